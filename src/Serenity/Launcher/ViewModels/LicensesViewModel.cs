/*
 * Backs the license page by fetching the user's licenses, rebuilding a sorted row list, and
 * deriving the per-status counts and the PC lock card from that one fetch. The constructor starts
 * the first load without awaiting it. Each LicensesChanged event queues another load on the UI
 * dispatcher. Activate and reset only confirm with a dialog, call the service and show a toast;
 * they never touch the list themselves.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services;
using Serenity.Launcher.Services.AuthServer;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

/// <summary>
/// The license hub page: redeem a key, see what you own, activate unredeemed
/// licenses, reset the PC lock.
/// </summary>
public sealed partial class LicensesViewModel : ObservableObject
{
    private readonly ILicenseService _licenses;
    private readonly ICatalogService _catalog;
    private readonly IDialogService _dialogs;
    private readonly IToastService _toasts;
    private readonly IBrowserService _browser;
    private readonly TimeProvider _time;
    private readonly INavigator _nav;

    public LicensesViewModel(
        ILicenseService licenses,
        ICatalogService catalog,
        IDialogService dialogs,
        IToastService toasts,
        IBrowserService browser,
        TimeProvider time,
        INavigator nav)
    {
        _licenses = licenses;
        _catalog = catalog;
        _dialogs = dialogs;
        _toasts = toasts;
        _browser = browser;
        _time = time;
        _nav = nav;

        Redeem = new RedeemViewModel(licenses, toasts);

        // Redeeming or activating anything refetches the list.
        licenses.LicensesChanged += (_, _) => _ = Application.Current.Dispatcher.InvokeAsync(() => LoadCommand.ExecuteAsync(null));

        // This is not awaited, so the constructor returns at once and the load fills Rows and the
        // counts later.
        LoadCommand.ExecuteAsync(null);
    }

    public RedeemViewModel Redeem { get; }

    public ObservableCollection<LicenseRowViewModel> Rows { get; } = new();

    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? loadError;
    [ObservableProperty] private int activeCount;
    [ObservableProperty] private int unredeemedCount;
    [ObservableProperty] private int expiredCount;
    /// <summary>
    /// This is computed rather than stored, so it raises no change notification by itself;
    /// LoadAsync raises it explicitly once loading ends.
    /// </summary>
    public bool IsEmpty => !IsLoading && LoadError is null && Rows.Count == 0;

    [ObservableProperty] private bool showPcCard;
    [ObservableProperty] private bool pcLocked;
    [ObservableProperty] private string pcTitle = string.Empty;
    [ObservableProperty] private string pcDetail = string.Empty;

    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct)
    {
        // The spinner shows only while the list is empty, so a refetch keeps the old rows on
        // screen until the new ones replace them.
        IsLoading = Rows.Count == 0;
        LoadError = null;
        try
        {
            var licenses = await _licenses.GetLicensesAsync(ct);
            var now = _time.GetUtcNow();

            Rows.Clear();
            // Active licenses come first, then unredeemed ones, then every other status. Within a
            // group the newest redemption comes first, and a null RedeemedAt becomes MaxValue so
            // never-redeemed licenses head their group.
            foreach (var license in licenses
                .OrderBy(l => l.Status switch
                {
                    LicenseStatus.Active => 0,
                    LicenseStatus.Unredeemed => 1,
                    _ => 2,
                })
                .ThenByDescending(l => l.RedeemedAt ?? DateTimeOffset.MaxValue))
            {
                Rows.Add(new LicenseRowViewModel(license, now));
            }

            // Any locked license is preferred as the source of the lock date. With none locked it
            // falls back to the first license, and with no licenses at all PcLocked ends false.
            var lockSource = licenses.FirstOrDefault(l => l.PcLocked) ?? licenses.FirstOrDefault();
            PcLocked = lockSource?.PcLocked ?? false;
            // The PC card appears only when at least one license is active, whatever the lock
            // state.
            ShowPcCard = licenses.Any(l => l.Status == LicenseStatus.Active);
            PcTitle = PcLocked
                ? "Your account is locked to one PC"
                : "Your account isn't locked to a PC yet";
            // The null-forgiving operator relies on PcLocked being true only when lockSource was
            // found. A next-reset time is shown only if it is still in the future; a past or
            // missing one falls back to the weekly rule text.
            PcDetail = PcLocked
                ? $"Since {TimeText.Date(lockSource!.PcLockedAt)}. All your licenses only work on that PC."
                    + (lockSource.NextSelfResetAt is { } next && next > now
                        ? $" Next reset: {TimeText.Date(next)}."
                        : " You can move it once every 7 days.")
                : "It locks to the first PC you launch from, and all your licenses then work only there.";

            // These are counted from the rebuilt rows, so they match what the list shows.
            ActiveCount = Rows.Count(r => r.Status == LicenseStatus.Active);
            UnredeemedCount = Rows.Count(r => r.Status == LicenseStatus.Unredeemed);
            ExpiredCount = Rows.Count(r => r.Status == LicenseStatus.Expired);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and reaches the command; every other failure becomes
            // this page message.
            LoadError = Errors.For(ex, "We couldn't load your licenses. Check your connection and try again.");
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// Disallowing concurrent runs stops a second click from opening another dialog or sending a
    /// second activation while one is in progress.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ActivateAsync(LicenseRowViewModel row)
    {
        bool confirmed = await _dialogs.ShowAsync(new DialogRequest(
            Title: $"Activate {row.License.PlanLabel} now?",
            Message: $"Your {row.License.PlanLabel} of {row.License.ProductName} starts as soon as you activate it.",
            ConfirmText: "Activate")
        { Icon = "Icon.Licenses" });
        if (!confirmed)
        {
            return;
        }

        var result = await _licenses.ActivateOwnedAsync(row.License.Id);
        _toasts.Show(
            result.Succeeded ? "License activated" : "Couldn't activate",
            result.Message,
            result.Succeeded ? ToastKind.Success : ToastKind.Error);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ResetPcAsync()
    {
        bool confirmed = await _dialogs.ShowAsync(new DialogRequest(
            Title: "Reset PC lock?",
            Message: "Your account unlocks and locks again to the next PC you launch from, " +
                     "for all your licenses. You can do this once every 7 days.",
            ConfirmText: "Reset PC lock")
        { Icon = "Icon.Refresh" });
        if (!confirmed)
        {
            return;
        }

        var result = await _licenses.ResetPcAsync();
        _toasts.Show(
            result.Succeeded ? "PC lock reset" : "Couldn't reset",
            result.Message,
            result.Succeeded ? ToastKind.Success : ToastKind.Error);
    }

    /// <summary>Opens a license's product.</summary>
    [RelayCommand]
    private async Task OpenProductAsync(LicenseRowViewModel row)
    {
        try
        {
            // This loads the whole catalog and matches by slug. If no product matches, nothing
            // opens and no message is shown, and only AuthServerException is turned into a toast.
            var product = (await _catalog.GetProductsAsync()).FirstOrDefault(p => p.Slug == row.License.ProductSlug);
            if (product is not null)
            {
                _nav.OpenProduct(product);
            }
        }
        catch (AuthServerException ex)
        {
            _toasts.Show("Couldn't open product", ex.Message, ToastKind.Error);
        }
    }

    /// <summary>Opens the store.</summary>
    [RelayCommand]
    private void BuyLicense() => _browser.OpenWebsite("/store");
}
