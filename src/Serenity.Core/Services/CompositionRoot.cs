using Microsoft.Extensions.DependencyInjection;
using Serenity.Utilities;
using Serenity.ViewModels;

namespace Serenity.Services;

/// <summary>
/// The registrations every platform shares. The platform adds the audio player, the rich
/// presence client, dialogs, window state, hotkeys, file associations and the media file system.
/// </summary>
public static class CompositionRoot
{
    public static IServiceCollection AddSerenityServices(IServiceCollection services, SettingsFile settingsFile)
    {
        services.AddSingleton<ISettingsService>(_ => new SettingsService(settingsFile));
        services.AddSingleton<IPlaylistService>(_ => new PlaylistService());
        services.AddSingleton<IDiscordService, DiscordService>();
        services.AddSingleton<ILastFmAuthService, LastFmAuthService>();
        services.AddSingleton<IOnlineLyricsService>(_ => new LrcLibLyricsService(new HttpClient()));

        services.AddSingleton<PlaybackViewModel>();
        services.AddSingleton<PlaylistViewModel>();
        services.AddSingleton<LyricsViewModel>();
        services.AddSingleton<MainViewModel>();
        return services;
    }
}
