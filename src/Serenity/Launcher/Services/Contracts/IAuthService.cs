using Serenity.Launcher.Models;

namespace Serenity.Launcher.Services.Contracts;

/// <summary>The signed-in account: sign in, create an account, sign out.</summary>
public interface IAuthService
{
    /// <summary>Raised when an account signs in or out, on the caller's context.</summary>
    event EventHandler? SessionChanged;

    Account? CurrentAccount { get; }

    /// <summary>Signs back in with the session kept by an earlier "remember me"; false when there is none or it no longer holds.</summary>
    Task<bool> RestoreAsync(CancellationToken ct = default);

    /// <param name="identifier">Email or username.</param>
    /// <param name="remember">Keep the session for the next start.</param>
    Task<AuthResult> SignInAsync(string identifier, string password, bool remember, CancellationToken ct = default);

    Task<AuthResult> RegisterAsync(string username, string email, string password, CancellationToken ct = default);

    Task SignOutAsync();
}

public enum AuthOutcome
{
    Success,
    Rejected,

    /// <summary>The account exists but its email must be verified before it can sign in.</summary>
    NeedsVerification,
}

public sealed record AuthResult(AuthOutcome Outcome, string Message)
{
    public bool Succeeded => Outcome == AuthOutcome.Success;
}
