using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.Services;

/// <summary>
/// The past changelog is written by hand for each release, ordered newest first.
/// "Check for updates" has nothing to check yet, so it says so honestly instead of pretending.
/// Both get replaced by a real client once the services exist.
/// </summary>
public sealed class LocalReleaseNotesService : IReleaseNotesService
{
    public string CurrentVersion => AppInfo.Version;

    public Task<IReadOnlyList<ReleaseNote>> GetReleaseNotesAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ReleaseNote>>(
        [
            new ReleaseNote(
                "0.3.0", new DateTimeOffset(2026, 11, 29, 13, 0, 0, TimeSpan.Zero),
                "One PC per account",
                [
                    "Your account now locks to one PC, and every license on it works only on that PC.",
                    "Reset the PC lock for your whole account from the Licenses page, once every 7 days.",
                    "New Serenity bloom logo and app icon, matching the website.",
                ]),

            new ReleaseNote(
                "0.2.0", new DateTimeOffset(2026, 11, 29, 12, 0, 0, TimeSpan.Zero),
                "Real licenses",
                [
                    "Products and licenses now come from the Serenity licensing server.",
                    "Redeem keys, activate purchased licenses, and see time left.",
                    "Each license locks to the first PC it's launched on; reset it yourself once every 7 days.",
                    "Cleaner neutral design with frosted panels.",
                ]),

            new ReleaseNote(
                "0.1.0", new DateTimeOffset(2026, 11, 29, 0, 0, 0, TimeSpan.Zero),
                "First preview",
                [
                    "Sign in with your Serenity website account (email or username).",
                    "Create an account from the launcher.",
                    "Settings for petals, reduced motion, start page and diagnostic logging.",
                ]),
        ]);

    public async Task<string> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        // A visible beat so pressing the button clearly did something.
        await Task.Delay(500, ct).ConfigureAwait(false);
        return $"Automatic update checks aren't connected yet. You're running version {CurrentVersion}.";
    }
}
