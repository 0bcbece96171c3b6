using System;
using System.Security.Cryptography;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Serenity.Services;
namespace Serenity;

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Must be set before the app starts, because OnFrameworkInitializationCompleted reads it
        // once when building the service provider.
        App.ConfigurePlatformServices = RegisterPlatformServices;
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    private static void RegisterPlatformServices(IServiceCollection services)
    {
        // Desktop: VLC-backed audio, full Discord RPC
        services.AddSingleton<IAudioPlayer, VlcAudioPlayer>();
        services.AddSingleton<IRichPresenceClient, DiscordRpcClientAdapter>();
        services.AddSingleton<IDialogService, DialogService>();
        // Built by a factory so it gets ISettingsService, which this method does not register,
        // from the container.
        services.AddSingleton<IWindowStateService>(sp => new WindowStateService(sp.GetRequiredService<ISettingsService>()));

        // Desktop: hotkeys + file association
        services.AddSingleton<IGlobalHotkeyService, GlobalHotkeyService>();
        services.AddSingleton<IFileAssociationService, FileAssociationService>();

        // Desktop: filesystem access
        services.AddSingleton<IMediaFileSystem, DesktopMediaFileSystem>();
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);
}
