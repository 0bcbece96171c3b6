namespace Serenity.Launcher.Infrastructure;

/// <summary>Whether animations are skipped; the app keeps it in step with the Reduced motion setting.</summary>
public static class Motion
{
    public static bool Reduced { get; set; }
}
