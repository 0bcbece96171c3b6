using System.Globalization;

namespace Serenity.Launcher.Infrastructure;

/// <summary>Dates and durations as the launcher words them, in the user's local time.</summary>
public static class TimeText
{
    private const string None = "—";

    /// <summary>"Mar 5, 2026", or a dash when there is no date.</summary>
    public static string Date(DateTimeOffset? value)
        => value is { } v ? v.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.InvariantCulture) : None;

    /// <summary>"Mar 5, 2026 at 14:07", or a dash when there is no date.</summary>
    public static string DateTime(DateTimeOffset? value)
        => value is { } v ? v.ToLocalTime().ToString("MMM d, yyyy 'at' HH:mm", CultureInfo.InvariantCulture) : None;

    /// <summary>Time left on a license in its largest whole unit: "3 days left", "1 hour left".</summary>
    public static string Remaining(DateTimeOffset? expiresAt, bool isLifetime, DateTimeOffset now)
    {
        if (isLifetime) return "Lifetime";
        if (expiresAt is not { } end) return None;

        var left = end - now;
        if (left <= TimeSpan.Zero) return "Expired";
        if (left.TotalDays >= 1) return Count((int)left.TotalDays, "day");
        if (left.TotalHours >= 1) return Count((int)left.TotalHours, "hour");
        return left.TotalMinutes >= 1 ? Count((int)left.TotalMinutes, "minute") : "Less than a minute left";
    }

    private static string Count(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")} left";
}
