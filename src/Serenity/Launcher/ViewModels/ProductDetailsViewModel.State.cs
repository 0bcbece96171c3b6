using CommunityToolkit.Mvvm.ComponentModel;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;

namespace Serenity.Launcher.ViewModels;

public sealed partial class ProductDetailsViewModel
{
    [ObservableProperty]
    private License? _license;

    /// <summary>What this page lets the user do with this product.</summary>
    [ObservableProperty]
    private EntitlementState _state = EntitlementState.Locked;

    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    private string? _loadError;

    /// <summary>Plan label and status together.</summary>
    public string LicenseText =>
        License is null ? "No license" : $"{License.PlanLabel} · {Entitlements.StatusLabel(License.Status)}";

    public string ActivatedText => TimeText.DateTime(License?.RedeemedAt);

    /// <summary>"Never" for lifetime, otherwise the expiry date.</summary>
    public string ExpiresText => License is null
        ? "—"
        : License.IsLifetime
            ? "Never"
            : License.ExpiresAt is { } at ? TimeText.DateTime(at) : "After activation";

    /// <summary>How long until expiry, or a note when the license isn't running.</summary>
    public string RemainingText => License?.Status switch
    {
        null => "—",
        LicenseStatus.Unredeemed => "Starts when activated",
        LicenseStatus.Active => TimeText.Remaining(License.ExpiresAt, License.IsLifetime, _time.GetUtcNow()),
        _ => "—",
    };

    /// <summary>Whether the account is already locked to a PC, and since when.</summary>
    public string PcText =>
        License is null ? "—" :
        License.PcLocked ? $"Account locked · {License.PcLockedAt?.ToLocalTime():MMM d}" :
        "Locks on first launch";

    public bool CanLaunch => !IsLoading && State == EntitlementState.Active;
    public bool HasLicense => License is not null;
    public bool CanActivate => License?.CanActivate == true;
    public bool CanResetPc => License is { } l && l.PcLocked && l.Status == LicenseStatus.Active;

    /// <summary>Why launching is blocked right now; null when it can launch or nothing known yet.</summary>
    public string? LaunchBlockedReason
    {
        get
        {
            if (IsLoading) return null;
            if (LoadError is not null) return LoadError;
            return State switch
            {
                EntitlementState.Active => null,
                // Says what availability is and whether it actually blocks launching.
                // Derived from the product so the two can't disagree.
                EntitlementState.Unavailable
                    => Product.AvailabilityNote is { Length: > 0 } note
                        ? $"{AvailabilityText}: {note}"
                        : $"{AvailabilityText}. Launch is disabled until it's available again.",
                EntitlementState.Unredeemed => "Activate your license to start its time, then launch.",
                EntitlementState.Expired => "Your license has expired. Get a new one on the website.",
                EntitlementState.Restricted => "This license can't be used right now. Contact support.",
                _ => "You don't have a license for this product yet.",
            };
        }
    }

    /// <summary>Only when there's nothing to launch and buying would help.</summary>
    public bool ShowStoreLink => !IsLoading &&
        State is EntitlementState.Locked or EntitlementState.Expired;
}
