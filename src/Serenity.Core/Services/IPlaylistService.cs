using Serenity.Models;

namespace Serenity.Services;

public interface IPlaylistService
{
    void Save(string playlistFilename, IList<Audio> playlist);

    string[] Load(string playlistFilename);

    void WriteDefaultPlaylist(IList<Audio> playlist);

    List<Audio> LoadDefaultPlaylist();
}
