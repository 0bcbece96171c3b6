/*
 * Maps each media source, an absolute file path, straight onto System.IO and TagLib calls. The two
 * sibling-file helpers swap the path's extension and turn any IO failure into null or false
 * instead of throwing, so callers only need to check the result.
 */
using System;
using System.IO;
using TagLib;
using File = System.IO.File;

namespace Serenity.Services
{
    /// <summary>
    /// Desktop implementation of <see cref="IMediaFileSystem"/>. Source strings are
    /// absolute filesystem paths; everything goes through standard .NET IO/TagLib.
    /// </summary>
    public sealed class DesktopMediaFileSystem : IMediaFileSystem
    {
        public bool Exists(string source) => File.Exists(source);

        public TagLib.File OpenTags(string source) => TagLib.File.Create(source);

        public Uri ToPlaybackUri(string source) => new Uri(source);

        public string? ReadSiblingText(string source, string extension)
        {
            try
            {
                // Path.ChangeExtension replaces only the last extension, so "music/song.mp3" with
                // ".lrc" becomes "music/song.lrc".
                var path = Path.ChangeExtension(source, extension);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch
            {
                return null;
            }
        }

        public bool TryWriteSiblingText(string source, string extension, string content)
        {
            try
            {
                // WriteAllText creates the sibling or overwrites it whole; a missing folder or
                // denied access ends up in the catch and yields false.
                File.WriteAllText(Path.ChangeExtension(source, extension), content);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public string GetDisplayName(string source) => source;
    }
}
