namespace Serenity.Launcher.Services.Contracts;

/// <summary>Mints the short-lived token the licensing server accepts for the signed-in account.</summary>
public interface ILauncherTokenSource
{
    Task<LauncherToken> GetLauncherTokenAsync(CancellationToken ct);
}

/// <summary>A bearer token for the licensing server at <see cref="AuthServer"/>, good until <see cref="ExpiresAt"/>.</summary>
public sealed class LauncherToken(string token, DateTimeOffset expiresAt, Uri authServer)
{
    public string Token { get; } = token;

    public DateTimeOffset ExpiresAt { get; } = expiresAt;

    /// <summary>The licensing server's base address, ending in '/'.</summary>
    public Uri AuthServer { get; } = authServer;
}
