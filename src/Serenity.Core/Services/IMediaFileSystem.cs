namespace Serenity.Services;

/// <summary>
/// Access to the media files a playlist names, by their source strings.
/// </summary>
public interface IMediaFileSystem
{
    bool Exists(string source);

    TagLib.File? OpenTags(string source);

    Uri ToPlaybackUri(string source);

    /// <summary>Text of the file beside the source with the given extension, or null.</summary>
    string? ReadSiblingText(string source, string extension);

    bool TryWriteSiblingText(string source, string extension, string content);

    string GetDisplayName(string source);
}
