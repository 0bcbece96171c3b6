using System.IO;

namespace Serenity.Launcher.Infrastructure;

/// <summary>Where the launcher keeps its files, under the user's local application data.</summary>
public static class AppPaths
{
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Serenity", "Launcher");

    public static string Logs { get; } = Path.Combine(Root, "Logs");

    public static string Settings { get; } = Path.Combine(Root, "settings.json");

    /// <summary>The remembered sign-in session, present only while "remember me" is on.</summary>
    public static string Session { get; } = Path.Combine(Root, "session");

    public static void Ensure()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Logs);
    }
}
