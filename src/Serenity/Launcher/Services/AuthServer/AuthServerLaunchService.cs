using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.Services.AuthServer;

/// <summary>
/// <c>/v1/me/licenses/:id/launch</c>: the ownership + PC gate for Launch. On an allowed launch this
/// verifies the entitlement server-side and stops short of actually launching the product.
/// </summary>
public sealed class AuthServerLaunchService : ILaunchService
{
    private readonly AuthServerApi _api;
    private readonly AuthServerLicenseService _licenses;

    public AuthServerLaunchService(AuthServerApi api, AuthServerLicenseService licenses)
    {
        _api = api;
        _licenses = licenses;
    }

    public async Task<LaunchResult> LaunchAsync(License license, CancellationToken ct = default)
    {
        try
        {
            using var _ = await _api.PostAsync($"v1/me/licenses/{Uri.EscapeDataString(license.Id)}/launch", new { pc = PcIdentity.Hash }, ct).ConfigureAwait(false);
            if (!license.PcLocked) _licenses.RaiseChanged();   // first launch binds this PC
            return new LaunchResult(LaunchOutcome.Verified,
                $"Your {license.ProductName} license is valid on this PC{(license.PcLocked ? "." : ", and your account is now locked to it.")} " +
                "Starting the product from the launcher isn't connected yet.", null);
        }
        catch (AuthServerException ex) when (ex.Code == "PC_MISMATCH")
        {
            return new LaunchResult(LaunchOutcome.PcMismatch, ex.Message, ex.NextSelfResetAt);
        }
        catch (AuthServerException ex)
        {
            return new LaunchResult(LaunchOutcome.Blocked, ex.Message, null);
        }
    }
}
