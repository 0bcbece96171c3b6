/*
 * Reads and changes the user's licenses through AuthServerApi and reports changes as RedeemResult
 * values instead of exceptions. Redeem and activate go through Mutate, which maps the returned
 * "license", raises LicensesChanged and formats a success line; the PC reset does the same without
 * a license. Failure turns every AuthServerException into a failed result, while other exceptions,
 * such as cancellation, still propagate. LicensesChanged fires only after a successful call, so
 * listeners reload only when something changed.
 */
using System.Text.Json;

using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.Services.AuthServer;

/// <summary>
/// <c>/v1/me/licenses</c>: the license list, key redemption, activating an owned license,
/// and the self-serve PC-lock reset.
/// </summary>
public sealed class AuthServerLicenseService : ILicenseService
{
    private readonly AuthServerApi _api;

    public AuthServerLicenseService(AuthServerApi api) => _api = api;

    /// <summary>
    /// Also raised from outside through RaiseChanged, as the launch service does after a first
    /// launch binds the PC.
    /// </summary>
    public event EventHandler? LicensesChanged;

    /// <inheritdoc cref="LicensesChanged" />
    internal void RaiseChanged() => LicensesChanged?.Invoke(this, EventArgs.Empty);

    public async Task<IReadOnlyList<License>> GetLicensesAsync(CancellationToken ct = default)
    {
        using var doc = await _api.GetAsync("v1/me/licenses", ct).ConfigureAwait(false);
        // Each entry goes through Map.License, which requires the "product" and "plan" objects to
        // be present.
        return doc.RootElement.GetProperty("licenses").EnumerateArray().Select(Map.License).ToList();
    }

    /// <summary>
    /// The key is sent as {"key": ...}; the success text takes the product name and plan label from
    /// the license the server returns.
    /// </summary>
    public Task<RedeemResult> RedeemAsync(string key, CancellationToken ct = default)
        => Mutate(() => _api.PostAsync("v1/me/redeem", new { key }, ct), l => $"{l.ProductName} ({l.PlanLabel}) is now on your account.");

    /// <summary>
    /// The null body is sent as "{}" by PostAsync, and the id is escaped so it stays a single path
    /// segment.
    /// </summary>
    public Task<RedeemResult> ActivateOwnedAsync(string licenseId, CancellationToken ct = default)
        => Mutate(() => _api.PostAsync($"v1/me/licenses/{Uri.EscapeDataString(licenseId)}/activate", null, ct), l => $"{l.ProductName} ({l.PlanLabel}) is now active.");

    /// <remarks>
    /// A second reset inside the 7-day cooldown comes back as RESET_COOLDOWN with the next eligible time.
    /// Success clears every product at once (the lock is account-wide).
    /// </remarks>
    public async Task<RedeemResult> ResetPcAsync(CancellationToken ct = default)
    {
        try
        {
            using var _ = await _api.PostAsync("v1/me/pc/reset", null, ct).ConfigureAwait(false);
            // Fired only after the POST succeeded, so a refused reset leaves listeners untouched.
            LicensesChanged?.Invoke(this, EventArgs.Empty);
            return new RedeemResult(RedeemOutcome.Success,
                "Your account is unlocked. It locks to the next PC you launch from.", null);
        }
        catch (AuthServerException ex)
        {
            return Failure(ex);
        }
    }

    private async Task<RedeemResult> Mutate(Func<Task<JsonDocument>> call, Func<License, string> success)
    {
        try
        {
            using var doc = await call().ConfigureAwait(false);
            // A success response without a "license" property throws KeyNotFoundException, which
            // is not caught here.
            var license = Map.License(doc.RootElement.GetProperty("license"));
            LicensesChanged?.Invoke(this, EventArgs.Empty);
            return new RedeemResult(RedeemOutcome.Success, success(license), license);
        }
        catch (AuthServerException ex)
        {
            return Failure(ex);
        }
    }

    private static RedeemResult Failure(AuthServerException ex)
    {
        // Only OFFLINE and TIMEOUT get their own outcomes; every server code, including
        // RESET_COOLDOWN, becomes Rejected.
        var outcome = ex.Code switch
        {
            "OFFLINE" => RedeemOutcome.Offline,
            "TIMEOUT" => RedeemOutcome.Timeout,
            _ => RedeemOutcome.Rejected,
        };
        // For RESET_COOLDOWN with a reset time, the server's message is replaced by one naming
        // that time; without a time, the server's message is kept.
        var message = ex.Code == "RESET_COOLDOWN" && ex.NextSelfResetAt is { } until
            ? $"You can reset the PC lock once every 7 days. Next reset: {TimeText.DateTime(until)}."
            : ex.Message;
        return new RedeemResult(outcome, message, null);
    }
}
