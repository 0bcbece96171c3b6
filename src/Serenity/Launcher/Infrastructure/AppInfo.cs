namespace Serenity.Launcher.Infrastructure;

/// <summary>The launcher's own version and notice, as the UI and the servers see them.</summary>
public static class AppInfo
{
    /// <summary>The installed version; the newest entry of the release notes.</summary>
    public const string Version = "0.3.0";

    public const string Copyright = "© 2026 Serenity";
}
