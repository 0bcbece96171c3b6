using System;

namespace Serenity.Launcher.Models;

public sealed record Account(
    string Id,
    string Username,
    string DisplayUsername,
    int Uid,
    string Email,
    bool EmailVerified)
{
    /// <summary>
    /// The name to show in the UI — the user's chosen display username when set,
    /// otherwise the username.
    /// </summary>
    public string Handle =>
        !string.IsNullOrWhiteSpace(DisplayUsername) ? DisplayUsername : Username;

    /// <summary>One-letter avatar initial (uppercase), falling back to "?".</summary>
    public string Initial => Handle.Length > 0 ? Handle[..1].ToUpperInvariant() : "?";

    /// <summary>The email with the local part obscured, e.g. "ab•••@example.com".</summary>
    public string MaskedEmail
    {
        get
        {
            var at = Email.IndexOf('@');
            if (at <= 0) return "•••";
            var local = Email[..at];
            var keep = local.Length <= 2 ? local[..1] : local[..2];
            return keep + "•••" + Email[at..];
        }
    }
}
