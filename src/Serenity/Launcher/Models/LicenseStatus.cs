namespace Serenity.Launcher.Models;

/// <summary>Where a license stands on the licensing server.</summary>
public enum LicenseStatus
{
    Unredeemed,
    Active,
    Expired,
    Suspended,
    Revoked,
}
