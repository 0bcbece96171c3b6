using Serenity.Launcher.Models;

namespace Serenity.Launcher.Services.Contracts;

/// <summary>The check that lets a license launch on this PC.</summary>
public interface ILaunchService
{
    Task<LaunchResult> LaunchAsync(License license, CancellationToken ct = default);
}

public enum LaunchOutcome
{
    Verified,
    PcMismatch,
    Blocked,
}

/// <summary>The launch check's answer; on a PC mismatch, when the lock can next be reset.</summary>
public sealed record LaunchResult(LaunchOutcome Outcome, string Message, DateTimeOffset? NextSelfResetAt);
