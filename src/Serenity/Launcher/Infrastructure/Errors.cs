using Serenity.Launcher.Services.AuthServer;

namespace Serenity.Launcher.Infrastructure;

/// <summary>What to tell the user about a failure.</summary>
public static class Errors
{
    /// <summary>A server's answer is already worded for people; anything else gets the caller's fallback.</summary>
    public static string For(Exception ex, string fallback) => ex is AuthServerException server ? server.Message : fallback;
}
