using System.Text;
using Serenity.Models;
using Serenity.Properties;

namespace Serenity.Services;

/// <summary>
/// Persists playlists. M3u files are the interoperable text format; the default playlist is a
/// versioned binary file holding duration, source, filename and played
/// state for each track.
/// </summary>
public class PlaylistService : IPlaylistService
{
    /// <summary>
    /// Written first. LoadDefaultPlaylist returns an empty list for any other value.
    /// </summary>
    private const int FormatVersion = 1;
    private readonly string _defaultPlaylistPath;

    public PlaylistService()
        : this(DefaultDataDirectory())
    {
    }

    /// <summary>Test seam: store the default playlist inside an explicit data directory.</summary>
    public PlaylistService(string dataDirectory)
    {
        _defaultPlaylistPath = Path.Combine(dataDirectory, "Playlist.bin");
    }

    public void Save(string playlistFilename, IList<Audio> playlist)
    {
        var sources = playlist.Select(audio => audio.Source);
        // Writes one source per line. Load returns the lines as read, blank ones included.
        File.WriteAllLines(playlistFilename, sources, Encoding.UTF8);
    }

    public string[] Load(string playlistFilename) => File.ReadAllLines(playlistFilename);

    public void WriteDefaultPlaylist(IList<Audio> playlist)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_defaultPlaylistPath)!);

        // Keep the playlist's order, then fall back to an empty array if the caller has
        // nothing to save.
        var tracks = playlist is null
            ? Array.Empty<Audio>()
            : playlist.Where(audio => audio.IsValid).ToArray();

        // FileMode.Create truncates any existing file.
        using var stream = File.Open(_defaultPlaylistPath, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream);

        // Layout: int32 version, int32 count, then for each track a double of milliseconds, two
        // length-prefixed strings and a bool. LoadDefaultPlaylist reads in the same order.
        writer.Write(FormatVersion);
        writer.Write(tracks.Length);

        foreach (var audio in tracks)
        {
            writer.Write(audio.Duration.TotalMilliseconds);
            writer.Write(audio.Source);
            writer.Write(audio.Filename);
            writer.Write(audio.HasPlayed);
        }
    }

    public List<Audio> LoadDefaultPlaylist()
    {
        var playlist = new List<Audio>();

        if (!File.Exists(_defaultPlaylistPath))
        {
            return playlist;
        }

        // Any read failure, including a count larger than the data holds, discards the tracks
        // already read.
        try
        {
            using var stream = File.OpenRead(_defaultPlaylistPath);
            using var reader = new BinaryReader(stream);

            if (reader.ReadInt32() != FormatVersion)
            {
                return playlist;
            }

            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                // IsValid is restored as true because only valid tracks are written.
                playlist.Add(new Audio
                {
                    Duration = TimeSpan.FromMilliseconds(reader.ReadDouble()),
                    Source = reader.ReadString(),
                    Filename = reader.ReadString(),
                    HasPlayed = reader.ReadBoolean(),
                    IsValid = true
                });
            }
        }
        catch
        {
            // Corrupt playlist file: start from an empty playlist.
            playlist.Clear();
        }

        return playlist;
    }

    /// <summary>
    /// The folder name comes from a localized resource lookup.
    /// </summary>
    private static string DefaultDataDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        Resources.AppName);
}
