using Serenity.Launcher.Models;

namespace Serenity.Launcher.Infrastructure;

/// <summary>The rules that turn a product and the user's licenses into what the launcher shows and allows.</summary>
public static class Entitlements
{
    public static string StatusLabel(LicenseStatus status) => status switch
    {
        LicenseStatus.Unredeemed => "Not activated",
        LicenseStatus.Active => "Active",
        LicenseStatus.Expired => "Expired",
        LicenseStatus.Suspended => "Suspended",
        _ => "Revoked",
    };

    public static string AvailabilityLabel(ProductAvailability availability) => availability switch
    {
        ProductAvailability.Available => "Available",
        ProductAvailability.Updating => "Updating",
        ProductAvailability.Maintenance => "Under maintenance",
        ProductAvailability.Discontinued => "Discontinued",
        _ => "Unavailable",
    };

    /// <summary>
    /// The license that speaks for a product: an active one first (lifetime, then the latest expiry),
    /// then one waiting to be activated, then an expired one, then any other.
    /// </summary>
    public static License? BestFor(string slug, IReadOnlyList<License> licenses) => licenses
        .Where(l => l.ProductSlug == slug)
        .OrderBy(l => l.Status switch
        {
            LicenseStatus.Active => 0,
            LicenseStatus.Unredeemed => 1,
            LicenseStatus.Expired => 2,
            _ => 3,
        })
        .ThenByDescending(l => l.IsLifetime)
        .ThenByDescending(l => l.ExpiresAt ?? DateTimeOffset.MinValue)
        .FirstOrDefault();

    /// <summary>Only an active license on an available product can launch.</summary>
    public static EntitlementState StateOf(Product product, License? license) => license?.Status switch
    {
        null => EntitlementState.Locked,
        LicenseStatus.Unredeemed => EntitlementState.Unredeemed,
        LicenseStatus.Expired => EntitlementState.Expired,
        LicenseStatus.Active => product.Availability == ProductAvailability.Available
            ? EntitlementState.Active
            : EntitlementState.Unavailable,
        _ => EntitlementState.Restricted,
    };
}
