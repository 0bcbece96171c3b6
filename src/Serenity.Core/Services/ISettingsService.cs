using Serenity.Utilities;

namespace Serenity.Services;

public interface ISettingsService
{
    SettingsFile SettingsFile { get; }

    int Random { get; set; }

    bool DeleteRemovesFromPlaylist { get; set; }

    bool DiscordEnabled { get; set; }

    string LastPath { get; set; }

    string LastPlayed { get; set; }

    string LastFMUser { get; set; }

    void Save();
}
