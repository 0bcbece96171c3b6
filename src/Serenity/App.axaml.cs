/*
 * On the desktop lifetime, creates a settings file under the local application data folder, builds
 * the dependency-injection container from it and then uses SingleInstanceEnforcer to decide this
 * process's role. The first instance resolves the main window and, if given a first argument,
 * loads it as a song once the window opens. A later launch forwards its absolute-path arguments to
 * the first instance, prints any reply and exits. The first instance handles those forwarded
 * arguments in ArgumentsReceived on the UI thread. It either replaces the playlist with the new
 * song or reports what is playing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serenity.Converters;
using Serenity.Services;
using Serenity.Utilities;
using Serenity.ViewModels;
using Serenity.Views;
namespace Serenity;

public class App : Application
{
    /// <summary>
    /// Assigned by InitializeApplication, which must run before ConfigureServices hands it to the
    /// composition root.
    /// </summary>
    internal static SettingsFile SettingsFile;
    /// <summary>
    /// Static so ArgumentsReceived can reach it, and null until the first instance resolves it;
    /// arguments arriving before then are answered with null.
    /// </summary>
    private static MainWindow mainWindow;
    private ServiceProvider serviceProvider;

    /// <summary>
    /// Optional platform-specific service registrations.
    /// Set this before OnFrameworkInitializationCompleted is called
    /// (i.e., before the first service is resolved).
    /// Desktop sets this in Program.Main.
    /// </summary>
    public static Action<IServiceCollection> ConfigurePlatformServices { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            InitializeApplication();
            // Runs after InitializeApplication because the service registrations receive
            // SettingsFile.
            ConfigureServices();

            // Paths are made absolute: the media file system's sources are, and a running first
            // instance has another working folder.
            string[] args = Array.ConvertAll(desktop.Args ?? Array.Empty<string>(), arg => arg == "" ? arg : Path.GetFullPath(arg));
            // Empty strings were left unconverted above because Path.GetFullPath rejects an empty
            // path; a false result here means this process only forwards its arguments.
            if (SingleInstanceEnforcer.IsFirst(ArgumentsReceived))
            {
                string starterSong = args != null && args.Length >= 1 ? args[0] : null;
                mainWindow = serviceProvider.GetRequiredService<MainWindow>();

                if (!string.IsNullOrEmpty(starterSong))
                {
                    // The song is loaded only once the window has opened, through the view model
                    // the window holds as its DataContext.
                    mainWindow.Opened += async (s, e) =>
                    {
                        await ((MainViewModel)mainWindow.DataContext).LoadStarterSong(starterSong);
                    };
                }

                desktop.MainWindow = mainWindow;
            }
            else
            {
                // The reply comes from the first instance's ArgumentsReceived, for example "No
                // audio is currently playing.", and is printed here.
                string response = SingleInstanceEnforcer.PassCommandLine(args ?? Array.Empty<string>());
                if (!string.IsNullOrEmpty(response))
                {
                    Console.WriteLine(response);
                }
                // Exits before any main window is assigned, so a second launch never shows a
                // window.
                Environment.Exit(0);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ConfigureServices()
    {
        var services = new ServiceCollection();
        CompositionRoot.AddSerenityServices(services, SettingsFile);
        ConfigurePlatformServices?.Invoke(services);

        services.AddTransient<SettingsViewModel>();
        services.AddTransient<SettingsWindow>();
        // Lets consumers open a fresh transient SettingsWindow on each call without holding the
        // provider.
        services.AddSingleton<Func<SettingsWindow>>(sp => () => sp.GetRequiredService<SettingsWindow>());
        // Singleton, so the static field and desktop.MainWindow refer to the same window.
        services.AddSingleton<MainWindow>();

        serviceProvider = services.BuildServiceProvider();
    }

    private void InitializeApplication()
    {
        // SpecialFolderOption.Create ensures the base folder exists; CreateDirectory below adds
        // the app-named subfolder.
        string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Serenity.Properties.Resources.AppName);
        Directory.CreateDirectory(appDataFolder);
        SettingsFile = new SettingsFile(Path.Combine(appDataFolder, "settings.ini"));
    }

    private async Task<string> ArgumentsReceived(string[] arguments)
    {
        if (mainWindow == null)
        {
            return null;
        }

        // Marshalled to the UI thread because it reads and changes the window and its view model.
        return await Dispatcher.UIThread.InvokeAsync<string>(async () =>
        {
            var viewModel = (MainViewModel)mainWindow.DataContext;

            if (arguments != null && arguments.Length > 0 && !string.IsNullOrEmpty(arguments[0]))
            {
                // The playlist is cleared first, so the forwarded song replaces what was queued.
                viewModel.Playlist.ClearPlaylistCommand.Execute(null);
                await viewModel.LoadStarterSong(arguments[0]);
                mainWindow.Activate();
                return null;
            }

            if (viewModel.PlayerStatus.IsPlaying)
            {
                var converter = new FullPathToFilenameNoExtConverter();
                // The converter turns the current song's full path into its file name without
                // extension.
                return "Now playing: " + converter.Convert(viewModel.Playlist.CurrentSong?.Filename, typeof(string), null, CultureInfo.InvariantCulture)?.ToString();
            }

            return "No audio is currently playing.";
        });
    }
}
