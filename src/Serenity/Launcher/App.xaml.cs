using System.Windows;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Services;
using Serenity.Launcher.Services.AccountServer;
using Serenity.Launcher.Services.AuthServer;
using Serenity.Launcher.ViewModels;

namespace Serenity.Launcher;

/// <summary>Creates the launcher's services and view models and shows the main window.</summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = new SettingsService();
        var log = new LogService(settings);
        var config = LauncherConfig.FromEnvironment();
        var account = new AccountClient(config, log);
        var api = new AuthServerApi(account, account, log);
        var catalog = new AuthServerCatalogService(api);
        var licenses = new AuthServerLicenseService(api);
        var launch = new AuthServerLaunchService(api, licenses);
        var releases = new LocalReleaseNotesService();
        var browser = new BrowserService(config, log);
        var dialogs = new DialogService();
        var toasts = new ToastService();
        var time = TimeProvider.System;

        // Animations follow the Reduced motion setting as it changes.
        Motion.Reduced = settings.Settings.ReducedMotion;
        settings.Settings.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(LauncherSettings.ReducedMotion))
                Motion.Reduced = settings.Settings.ReducedMotion;
        };

        var main = new MainViewModel(account, browser, config, dialogs, toasts,
            () => new ShellViewModel(account, api, catalog, licenses, releases, launch, browser, dialogs, toasts, log, settings, config, time));
        MainWindow = new MainWindow { DataContext = main };
        MainWindow.Show();

        await main.StartAsync();
    }
}
