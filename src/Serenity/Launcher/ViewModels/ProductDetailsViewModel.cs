using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

/// <summary>
/// One product's page: its details, the user's license for it, and the
/// Play / Activate / Reset PC actions. Built from the product list the user picked it from, so
/// it shows at once and loads its own license second.
/// </summary>
public sealed partial class ProductDetailsViewModel : ObservableObject
{
    private readonly ILicenseService _licenses;
    private readonly ILaunchService _launch;
    private readonly IDialogService _dialogs;
    private readonly IToastService _toasts;
    private readonly IBrowserService _browser;
    private readonly TimeProvider _time;
    private readonly INavigator _nav;

    public ProductDetailsViewModel(
        Product product,
        ILicenseService licenses,
        ILaunchService launch,
        IDialogService dialogs,
        IToastService toasts,
        IBrowserService browser,
        TimeProvider time,
        INavigator nav)
    {
        Product = product;
        _licenses = licenses;
        _launch = launch;
        _dialogs = dialogs;
        _toasts = toasts;
        _browser = browser;
        _time = time;
        _nav = nav;

        licenses.LicensesChanged += (_, _) =>
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() => RefreshCommand.ExecuteAsync(null));

        // Derived wording refreshes on Refresh; load once we open.
        _ = RefreshCommand.ExecuteAsync(null);
    }

    /// <summary>The product this page is about.</summary>
    public Product Product { get; }

    /// <summary>The product's name in capitals, used as its monogram.</summary>
    public string Monogram => Product.Name.ToUpperInvariant();

    /// <summary>Whether the product can be launched right now, independent of the user's license.</summary>
    public string AvailabilityText => Entitlements.AvailabilityLabel(Product.Availability);

    /// <summary>True while the product can be launched (and so played).</summary>
    public bool IsAvailable => Product.Availability == ProductAvailability.Available;

    /// <summary>The released build, shown to the user.</summary>
    public string VersionText => Product.LatestVersion ?? "—";

    /// <summary>What the product is, or a placeholder when not provided.</summary>
    public string Description => string.IsNullOrWhiteSpace(Product.Description)
        ? "No description yet."
        : Product.Description;
}
