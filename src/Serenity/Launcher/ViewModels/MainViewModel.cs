using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Services;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

/// <summary>
/// The window's screen: Startup while a remembered session is restored, then Login (or Register)
/// while signed out and the Shell while signed in, following the session. Also hands the window
/// its one dialog and the toasts.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly IBrowserService _browser;
    private readonly LauncherConfig _config;
    private readonly Func<ShellViewModel> _createShell;

    public MainViewModel(
        IAuthService auth,
        IBrowserService browser,
        LauncherConfig config,
        DialogService dialogs,
        ToastService toasts,
        Func<ShellViewModel> createShell)
    {
        _auth = auth;
        _browser = browser;
        _config = config;
        _createShell = createShell;
        Dialogs = dialogs;
        Toasts = toasts;
        Current = new StartupViewModel();

        auth.SessionChanged += (_, _) => Application.Current.Dispatcher.Invoke(FollowSession);
    }

    public DialogService Dialogs { get; }

    public ToastService Toasts { get; }

    [ObservableProperty]
    public partial object Current { get; private set; }

    /// <summary>Shows Startup while a remembered session is restored, then the screen for the session.</summary>
    public async Task StartAsync()
    {
        try
        {
            await _auth.RestoreAsync();
        }
        finally
        {
            FollowSession();
        }
    }

    private void FollowSession()
    {
        if (_auth.CurrentAccount is { } account)
        {
            if (Current is not ShellViewModel shell || shell.Account != account)
                Current = _createShell();
        }
        else if (Current is not (LoginViewModel or RegisterViewModel))
        {
            ShowLogin();
        }
    }

    private void ShowLogin() => Current = new LoginViewModel(_auth, _browser, _config, ShowRegister);

    private void ShowRegister() => Current = new RegisterViewModel(_auth, _browser, _config, ShowLogin);
}
