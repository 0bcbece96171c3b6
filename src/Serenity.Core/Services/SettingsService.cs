/*
 * Keeps six user settings in memory, reads them from a SettingsFile when constructed and writes
 * them back only when Save is called. Load and Save must use the same section and key strings, or
 * a saved value would never be read back.
 */
using Serenity.Utilities;

namespace Serenity.Services;

internal class SettingsService : ISettingsService
{
    private readonly SettingsFile settingsFile;

    public SettingsFile SettingsFile => settingsFile;
    public int Random { get; set; }
    public bool DeleteRemovesFromPlaylist { get; set; }
    public bool DiscordEnabled { get; set; }
    public string LastPath { get; set; } = string.Empty;
    public string LastPlayed { get; set; } = string.Empty;
    public string LastFMUser { get; set; } = string.Empty;

    internal SettingsService(SettingsFile settingsFile)
    {
        this.settingsFile = settingsFile;
        // Because Load runs in the constructor, the properties already hold stored values, or the
        // fallbacks passed to ReadSetting, before any caller sees the instance.
        Load();
    }

    private void Load()
    {
        LastFMUser = settingsFile.ReadSetting<string>("LastFM", "User", string.Empty);
        LastPath = settingsFile.ReadSetting<string>("Reproduction", "Last path", string.Empty);
        LastPlayed = settingsFile.ReadSetting<string>("Reproduction", "Last played", string.Empty);
        Random = settingsFile.ReadSetting<int>("Reproduction", "Random", 0);
        DiscordEnabled = settingsFile.ReadSetting<bool>("Reproduction", "DiscordEnabled", false);
        DeleteRemovesFromPlaylist = settingsFile.ReadSetting<bool>("Reproduction", "DeleteRemovesFromPlaylist", false);
    }

    public void Save()
    {
        // Writes all six properties, whether they changed or not.
        settingsFile.WriteSetting("Reproduction", "DiscordEnabled", DiscordEnabled);
        settingsFile.WriteSetting("Reproduction", "Last path", LastPath);
        settingsFile.WriteSetting("Reproduction", "Last played", LastPlayed);
        settingsFile.WriteSetting("Reproduction", "DeleteRemovesFromPlaylist", DeleteRemovesFromPlaylist);
        settingsFile.WriteSetting("Reproduction", "Random", Random);
        settingsFile.WriteSetting("LastFM", "User", LastFMUser);
    }
}
