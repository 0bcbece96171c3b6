namespace Serenity.Models;

/// <summary>A single lyric line starting at <paramref name="Time"/>.</summary>
public sealed record LyricLine(TimeSpan Time, string Text);

/// <summary>
/// Parsed lyrics: an ordered list of timed lines plus optional LRC metadata.
/// </summary>
public sealed class LrcLyrics
{
    /// <summary>
    /// Lines must be sorted by ascending time for IndexAt, and the list is kept as given.
    /// </summary>
    public LrcLyrics(IReadOnlyList<LyricLine> lines, string? title = null, string? artist = null, string? album = null)
    {
        Lines = lines;
        Title = title;
        Artist = artist;
        Album = album;
    }

    public IReadOnlyList<LyricLine> Lines { get; }

    public string? Title { get; }

    public string? Artist { get; }

    public string? Album { get; }

    /// <summary>True when at least one timed line exists.</summary>
    public bool HasTimedLines => Lines.Count > 0;

    /// <summary>
    /// Index of the line active at <paramref name="position"/> (the last line whose timestamp has
    /// passed), or -1 when there are no lines or playback has not reached the first one.
    /// </summary>
    public int IndexAt(TimeSpan position)
    {
        // The scan stops at the first future line. With lines at 0, 5 and 10 s, position 7 s gives
        // 1, and equal times resolve to the last of them.
        var index = -1;

        for (var i = 0; i < Lines.Count; i++)
        {
            if (Lines[i].Time <= position)
            {
                index = i;
            }
            else
            {
                break;
            }
        }

        return index;
    }
}
