using CommunityToolkit.Mvvm.ComponentModel;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;

namespace Serenity.Launcher.ViewModels;

/// <summary>One row in the Licenses list.</summary>
public sealed class LicenseRowViewModel : ObservableObject
{
    private DateTimeOffset _now;

    public LicenseRowViewModel(License license, DateTimeOffset now)
    {
        _now = now;
        License = license;
    }

    public License License { get; }

    public LicenseStatus Status => License.Status;

    /// <summary>Wording for the colored badge.</summary>
    public string StatusLabel => Entitlements.StatusLabel(Status);

    public string ActivatedText => License.RedeemedAt is { } r ? TimeText.Date(r) : "Not started";

    /// <summary>"Never" for lifetime, otherwise the day it ends.</summary>
    public string ExpiresText => License.IsLifetime ? "Never"
        : License.ExpiresAt is { } e ? TimeText.Date(e) : "After activation";

    /// <summary>How long is left. Empty unless the license is running.</summary>
    public string RemainingText => Status == LicenseStatus.Active
        ? TimeText.Remaining(License.ExpiresAt, License.IsLifetime, _now)
        : string.Empty;

    public bool CanActivate => License.CanActivate;
    public bool IsUnredeemed => Status == LicenseStatus.Unredeemed;
}
