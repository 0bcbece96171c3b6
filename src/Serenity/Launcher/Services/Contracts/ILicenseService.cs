using Serenity.Launcher.Models;

namespace Serenity.Launcher.Services.Contracts;

/// <summary>The user's licenses and what can be done with them.</summary>
public interface ILicenseService
{
    /// <summary>Raised after anything that changes the license list.</summary>
    event EventHandler? LicensesChanged;

    Task<IReadOnlyList<License>> GetLicensesAsync(CancellationToken ct = default);

    Task<RedeemResult> RedeemAsync(string key, CancellationToken ct = default);

    Task<RedeemResult> ActivateOwnedAsync(string licenseId, CancellationToken ct = default);

    Task<RedeemResult> ResetPcAsync(CancellationToken ct = default);
}

public enum RedeemOutcome
{
    Success,
    Offline,
    Timeout,
    Rejected,
}

/// <summary>How a license change went, worded for the user; the license when it now stands changed.</summary>
public sealed record RedeemResult(RedeemOutcome Outcome, string Message, License? License)
{
    public bool Succeeded => Outcome == RedeemOutcome.Success;
}
