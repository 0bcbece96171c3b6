using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;

namespace Serenity.Launcher.ViewModels;

/// <summary>One product card on the Products page, with the user's license state for it.</summary>
public sealed class ProductCardViewModel
{
    public ProductCardViewModel(Product product, License? license, DateTimeOffset now)
    {
        Product = product;
        License = license;
        RemainingText = license?.Status == LicenseStatus.Active
            ? TimeText.Remaining(license.ExpiresAt, license.IsLifetime, now)
            : string.Empty;
    }

    public Product Product { get; }

    public License? License { get; }

    public string Name => Product.Name;

    public string Description => Product.Description;

    public string AvailabilityText => Entitlements.AvailabilityLabel(Product.Availability);

    public string LicenseText => License is null ? "No license" : $"{License.PlanLabel} · {Entitlements.StatusLabel(License.Status)}";

    /// <summary>How long is left. Empty unless the license is running.</summary>
    public string RemainingText { get; }
}
