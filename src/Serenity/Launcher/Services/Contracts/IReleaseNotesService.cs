using Serenity.Launcher.Models;

namespace Serenity.Launcher.Services.Contracts;

/// <summary>The launcher's version, its changelog and the update check.</summary>
public interface IReleaseNotesService
{
    string CurrentVersion { get; }

    Task<IReadOnlyList<ReleaseNote>> GetReleaseNotesAsync(CancellationToken ct = default);

    /// <summary>What the check found, worded for the user.</summary>
    Task<string> CheckForUpdatesAsync(CancellationToken ct = default);
}
