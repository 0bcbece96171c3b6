/*
 * Drives the signed-in window. It builds one view model per navigation section at construction,
 * picks the start section from settings, and maps the selected section to the displayed page.
 * Child pages receive this object as their INavigator so they can open product details, switch
 * sections or go back. Selecting Licenses or Products starts a reload of that page. Sign-out asks
 * for confirmation, then logs out on the server before clearing local auth.
 */
using Serenity.Launcher.Models;
using Serenity.Launcher.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Services;
using Serenity.Launcher.Services.AuthServer;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

/// <summary>The signed-in shell — the left navigation and whichever page is current.</summary>
public sealed partial class ShellViewModel : ObservableObject, INavigator
{
    private readonly IAuthService _auth;

    private readonly AuthServerApi _api;

    private readonly ILicenseService _licenses;

    private readonly ILaunchService _launch;

    private readonly IBrowserService _browser;

    private readonly IDialogService _dialogs;

    private readonly IToastService _toasts;

    private readonly TimeProvider _time;

    public ShellViewModel(
        IAuthService auth,
        AuthServerApi api,
        ICatalogService catalog,
        ILicenseService licenses,
        IReleaseNotesService releases,
        ILaunchService launch,
        IBrowserService browser,
        IDialogService dialogs,
        IToastService toasts,
        ILogService log,
        SettingsService settings,
        LauncherConfig config,
        TimeProvider time)
    {
        _auth = auth;
        _api = api;
        _licenses = licenses;
        _launch = launch;
        _browser = browser;
        _dialogs = dialogs;
        _toasts = toasts;
        _time = time;
        Config = config;
        // Throws if nobody is signed in, so the shell can only be built after authentication.
        Account = auth.CurrentAccount ?? throw new InvalidOperationException("Shell requires a signed-in account.");

        Products = new ProductsViewModel(catalog, licenses, toasts, time, this);
        Licenses = new LicensesViewModel(licenses, catalog, dialogs, toasts, browser, time, this);
        Updates = new UpdatesViewModel(releases);
        SettingsPage = new SettingsViewModel(settings.Settings, Account, config, browser, toasts, log, this);

        // Any start page other than Licenses falls back to Products.
        Section start = settings.Settings.StartPage == StartPage.Licenses ? Section.Licenses : Section.Products;
        // If start equals the enum's default value, the generated setter sees no change and skips
        // OnSelectedSectionChanged, so CurrentPage is assigned explicitly below. Otherwise the
        // handler also starts that page's load.
        SelectedSection = start;
        CurrentPage = PageFor(start);

        if (settings.Settings.CheckForUpdatesOnStart)
        {
            // The returned task is not awaited, so the update check runs while construction
            // finishes.
            Updates.CheckCommand.ExecuteAsync(null);
        }
    }

    public Account Account { get; }

    public LauncherConfig Config { get; }

    public string ConnectionText => $"Signed in · {Config.DisplayHost}";

    public ProductsViewModel Products { get; }

    public LicensesViewModel Licenses { get; }

    public UpdatesViewModel Updates { get; }

    public SettingsViewModel SettingsPage { get; }

    [ObservableProperty]
    public partial Section SelectedSection { get; set; }

    [ObservableProperty]
    public partial object CurrentPage { get; set; }

    /// <summary>
    /// Any section value without its own arm, Products included, shows the product list.
    /// </summary>
    private object PageFor(Section section) => section switch
    {
        Section.Licenses => Licenses,
        Section.Updates => Updates,
        Section.Settings => SettingsPage,
        _ => Products,
    };

    public void OpenProduct(Models.Product product)
    {
        SelectedSection = Section.Products;
        // If the section was not already Products, the change handler first shows and reloads the
        // product list. This line then replaces the page with a freshly built details view.
        CurrentPage = new ProductDetailsViewModel(product, _licenses, _launch, _dialogs, _toasts, _browser, _time, this);
    }

    public void ShowSection(Section section)
    {
        // Selecting the current section wouldn't fire the property change — switch the page directly.
        if (SelectedSection == section)
        {
            CurrentPage = PageFor(section);
            return;
        }

        // The change handler then sets CurrentPage and, for Licenses or Products, starts a reload.
        SelectedSection = section;
    }

    /// <summary>
    /// Always returns to the product list and leaves SelectedSection as it is.
    /// </summary>
    public void Back() => CurrentPage = Products;

    [RelayCommand]
    public async Task SignOutAsync()
    {
        bool confirmed = await _dialogs.ShowAsync(new DialogRequest(
            Title: "Sign out?",
            Message: "You'll need your email or username and password to sign back in. Your licenses stay on your account.",
            ConfirmText: "Sign out",
            CancelText: "Cancel",
            Destructive: true,
            Icon: "Icon.SignOut"));
        if (!confirmed)
        {
            return;
        }

        // Server-side logout is awaited before the local session is cleared, and the toast shows
        // only after both complete.
        await _api.LogoutAsync();
        await _auth.SignOutAsync();
        _toasts.Show("Signed out", kind: ToastKind.Info);
    }

    [RelayCommand]
    private void ManageAccount() => _browser.OpenWebsite("/account/settings");

    [RelayCommand]
    private void OpenSettings() => ShowSection(Section.Settings);

    [RelayCommand]
    private void OpenSupport() => _browser.OpenWebsite("/support");

    partial void OnSelectedSectionChanged(Section value)
    {
        CurrentPage = PageFor(value);

        // Licenses and Products reload whenever they're selected.
        if (value == Section.Licenses)
        {
            // The load task is discarded, so navigation does not wait for the reload.
            Licenses.LoadCommand.ExecuteAsync(null);
        }
        else if (value == Section.Products)
        {
            Products.LoadCommand.ExecuteAsync(null);
        }
    }
}
