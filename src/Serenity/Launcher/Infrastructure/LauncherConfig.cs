namespace Serenity.Launcher.Infrastructure;

/// <summary>
/// The account server the launcher signs in to and whose website pages it opens. Its address comes from
/// the SERENITY_ACCOUNT_SERVER environment variable; the licensing server's address comes with each launcher token.
/// </summary>
public sealed class LauncherConfig(Uri serverUri)
{
    public const string ServerVariable = "SERENITY_ACCOUNT_SERVER";

    private static readonly Uri DefaultServer = new("http://localhost:5000/");

    /// <summary>The server's base address, always ending in '/' so routes resolve beneath it.</summary>
    public Uri ServerUri { get; } = serverUri.AbsoluteUri.EndsWith('/') ? serverUri : new Uri(serverUri.AbsoluteUri + "/");

    /// <summary>Scheme, host and port: what a link must share to stay on the server.</summary>
    public string Origin => ServerUri.GetLeftPart(UriPartial.Authority);

    /// <summary>Host (and port when not the default) for "Signed in · ..." lines.</summary>
    public string DisplayHost => ServerUri.Authority;

    public static LauncherConfig FromEnvironment()
        => new(Uri.TryCreate(Environment.GetEnvironmentVariable(ServerVariable), UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https" ? uri : DefaultServer);
}
