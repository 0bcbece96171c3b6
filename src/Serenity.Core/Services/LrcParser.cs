/*
 * Turns LRC text into an LrcLyrics whose lines are sorted by start time. Parse reads the text one
 * line at a time: lines carrying time tags become entries, and the others go to ApplyMetadata,
 * which fills title, artist, album or offset through ref parameters. The offset is applied only
 * after all lines are read, just before sorting.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Serenity.Models;

namespace Serenity.Services;

/// <summary>
/// Parses LRC karaoke files into an ordered, time-indexed line list. Supports classic line
/// timestamps (<c>[mm:ss.xx]</c>), enhanced per-word timestamps (<c>&lt;mm:ss.xx&gt;</c>, which
/// are stripped since the UI highlights per line), metadata tags (<c>[ti:]</c>, <c>[ar:]</c>,
/// <c>[al:]</c>, <c>[offset:]</c>), and multi-timestamp lines (a line may carry several start
/// times and is emitted once per timestamp). Pure and side-effect free.
/// </summary>
public static partial class LrcParser
{
    [GeneratedRegex(@"\[(\d{1,3}):([0-5]?\d)(?:[.:](\d{1,3}))?\]", RegexOptions.Compiled)]
    private static partial Regex TimeTagRegex();

    [GeneratedRegex(@"\[([a-zA-Z]+):(.*?)\]", RegexOptions.Compiled)]
    private static partial Regex MetaTagRegex();

    [GeneratedRegex(@"<\d{1,3}:[0-5]?\d(?:[.:]\d{1,3})?>", RegexOptions.Compiled)]
    private static partial Regex WordTagRegex();

    [GeneratedRegex(@"\s{2,}", RegexOptions.Compiled)]
    private static partial Regex ExtraSpaceRegex();

    public static LrcLyrics Parse(string? content)
    {
        var lines = new List<LyricLine>();
        string? title = null, artist = null, album = null;
        TimeSpan offset = TimeSpan.Zero;

        // Null or empty input gives no lines and no metadata.
        if (string.IsNullOrEmpty(content))
        {
            return new LrcLyrics(lines, null, null, null);
        }

        foreach (var raw in content.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var timeMatches = TimeTagRegex().Matches(line);

            if (timeMatches.Count == 0)
            {
                ApplyMetadata(line, ref title, ref artist, ref album, ref offset);
                continue;
            }

            // Time tags are removed first, then word tags, and the runs of whitespace left behind
            // collapse to one space; for example "[00:12.00]<00:12.10>Hello  <00:12.50>world"
            // becomes "Hello world".
            var text = WordTagRegex().Replace(TimeTagRegex().Replace(line, string.Empty), string.Empty);
            text = ExtraSpaceRegex().Replace(text, " ").Trim();

            foreach (Match match in timeMatches)
            {
                lines.Add(new LyricLine(ParseTime(match), text));
            }
        }

        if (offset != TimeSpan.Zero)
        {
            // A positive offset moves lines earlier: [offset:500] turns 00:01.2 into 0.7 s, and a
            // line at 0.3 s is clamped to zero rather than going negative.
            lines = lines.Select(l => new LyricLine(Clamp(l.Time - offset), l.Text)).ToList();
        }

        // OrderBy is stable, so lines that share a time keep their file order; the ascending order
        // lets IndexAt stop at the first later line.
        lines = lines.OrderBy(l => l.Time).ToList();
        return new LrcLyrics(lines, title, artist, album);
    }

    private static TimeSpan ParseTime(Match m)
    {
        var minutes = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var seconds = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        double fraction = 0;

        if (m.Groups[3].Success)
        {
            var frac = m.Groups[3].Value;
            // The fraction is scaled by its own digit count, so ".5" and ".500" both give 0.5 s
            // while ".05" gives 0.05 s; [01:23.45] becomes 60 + 23 + 0.45 = 83.45 s.
            fraction = int.Parse(frac, CultureInfo.InvariantCulture) / Math.Pow(10, frac.Length);
        }

        return TimeSpan.FromSeconds((minutes * 60) + seconds + fraction);
    }

    private static void ApplyMetadata(
        string line, ref string? title, ref string? artist, ref string? album, ref TimeSpan offset)
    {
        var match = MetaTagRegex().Match(line);
        if (!match.Success)
        {
            return;
        }

        var key = match.Groups[1].Value.ToLowerInvariant();
        var value = match.Groups[2].Value.Trim();

        switch (key)
        {
            case "ti":
                title = value;
                break;
            case "ar":
                artist = value;
                break;
            case "al":
                album = value;
                break;
            case "offset":
                // A later [offset:] tag replaces an earlier one, an unparsable value keeps the
                // previous one, and unknown keys are ignored.
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms))
                {
                    offset = TimeSpan.FromMilliseconds(ms);
                }
                break;
        }
    }

    private static TimeSpan Clamp(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : t;
}
