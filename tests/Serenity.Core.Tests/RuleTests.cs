/*
 * Unit tests for core rules that need no view model: LRC lyric parsing, the PlaybackQueue's next
 * and previous choices, INI-style settings, the binary default playlist, the Last.fm request
 * signature, and the value converters used for display. Each test builds its object directly,
 * often with a fresh temporary folder from Temp or an injected pick function in place of
 * randomness. Results are checked against values worked out by hand.
 */
using System.Globalization;
using Serenity.Converters;
using Serenity.Helpers;
using Serenity.Models;
using Serenity.Services;
using Serenity.Utilities;

namespace Serenity.Core.Tests;

public class LrcParserTests
{
    [Fact]
    public void Parse_SortsMultiTimestampLinesAndStripsWordTags()
    {
        // The first lyric line carries two timestamps, so it yields two entries, and with the
        // third line the times sort to 1, 3.05 and 5.5 seconds. The [ti:] tag sets the title
        // instead of becoming a line. The <00:01.20> word tag is removed, and the text ends up
        // with a single space.
        var lyrics = LrcParser.Parse("[ti:Song]\r\n[00:05.5][00:01]chorus  <00:01.20>word\n[00:03.05]verse");
        Assert.Equal("Song", lyrics.Title);
        Assert.Equal([1, 3.05, 5.5], lyrics.Lines.Select(l => l.Time.TotalSeconds));
        Assert.Equal("chorus word", lyrics.Lines[0].Text);
        // IndexAt gives -1 before the first line. At 4 s the latest line already started is the
        // one at 3.05, which is index 1.
        Assert.Equal(-1, lyrics.IndexAt(TimeSpan.FromSeconds(0.5)));
        Assert.Equal(1, lyrics.IndexAt(TimeSpan.FromSeconds(4)));
    }

    [Fact]
    public void Parse_AppliesOffsetAnywhereAndClampsAtZero()
    {
        // The offset comes after the lines yet still applies, and the unparsable second offset is
        // ignored. Shifting 1500 ms earlier clamps 1.0 s to 0 and turns 4.0 s into 2.5 s.
        var lyrics = LrcParser.Parse("[00:01.00]a\n[00:04.00]b\n[offset:1500]\n[offset:bad]");
        Assert.Equal([0, 2.5], lyrics.Lines.Select(l => l.Time.TotalSeconds));
    }
}

public class PlaybackQueueTests
{
    /// <summary>
    /// Tracks are named 0.mp3, 1.mp3 and so on, so History can be checked by file name.
    /// </summary>
    private static List<Audio> Tracks(int count) =>
        Enumerable.Range(0, count).Select(i => new Audio { Filename = $"{i}.mp3" }).ToList();

    [Fact]
    public void NoRepeat_SkipsPlayedTracksAndStartsANewRoundWhenAllPlayed()
    {
        var tracks = Tracks(3);
        // The pick function ignores its argument and returns these scripted indices in order.
        // Track 0 was already started, so picks 0 and 0 are rejected and 2 is returned. Once every
        // track is marked played, the queue clears the flags and takes the last pick, 1.
        var picks = new Queue<int>([0, 0, 2, 1]);
        var queue = new PlaybackQueue(_ => picks.Dequeue()) { RandomMode = (int)RandomType.NoRepeat };
        queue.SetTracks(tracks);
        queue.RecordStarted(tracks[0]);
        Assert.Same(tracks[2], queue.GetNext());

        tracks.ForEach(t => t.HasPlayed = true);
        Assert.Same(tracks[1], queue.GetNext());
        // The flags are still false after tracks[1] was picked, so choosing a track does not mark
        // it played.
        Assert.All(tracks, t => Assert.False(t.HasPlayed));
    }

    [Fact]
    public void GetPrevious_DropsCurrentAndReturnsTheOneBefore()
    {
        var tracks = Tracks(3);
        var queue = new PlaybackQueue();
        queue.SetTracks(tracks);
        // All three are started in order, so track 2 is current.
        tracks.ForEach(t => queue.RecordStarted(t));

        // GetPrevious returns track 1, after which History lists only 0.mp3, and a further call
        // returns null.
        Assert.Same(tracks[1], queue.GetPrevious());
        Assert.Equal(["0.mp3"], queue.History);
        Assert.Null(queue.GetPrevious());
    }

    [Fact]
    public void Sequential_WrapsAtTheEndAndUnknownModeGivesNothing()
    {
        var tracks = Tracks(2);
        var queue = new PlaybackQueue();
        queue.SetTracks(tracks);
        // With no current track set, sequential mode starts at the first track.
        Assert.Same(tracks[0], queue.GetNext());
        queue.SetCurrent(tracks[1]);
        // From the last track it wraps around to the first.
        Assert.Same(tracks[0], queue.GetNext());
        // A mode value outside the known ones yields null.
        queue.RandomMode = 7;
        Assert.Null(queue.GetNext());
    }
}

public class StorageTests
{
    /// <summary>
    /// Each call creates a new temp directory, so tests never share files.
    /// </summary>
    private static string Temp() => Directory.CreateTempSubdirectory("serenity-rules-").FullName;

    [Fact]
    public void SettingsFile_UpdatesKeysInTheirOwnSectionOnly()
    {
        string path = Path.Combine(Temp(), "s.ini");
        var file = new SettingsFile(path);
        // Writing A, then B, then A again must update A's key in place: there is one [A] section,
        // and B's key of the same name is untouched.
        file.WriteSetting("A", "Key", 1);
        file.WriteSetting("B", "Key", 2);
        file.WriteSetting("A", "Key", 3);
        // A key with a space and a value containing '=' must both survive the round trip.
        file.WriteSetting("A", "Other key", "x=y");

        Assert.Equal(3, file.ReadSetting("A", "Key", 0));
        Assert.Equal(2, file.ReadSetting("B", "Key", 0));
        Assert.Equal("x=y", file.ReadSetting("A", "Other key", ""));
        // A missing section gives the supplied default.
        Assert.Equal(5, file.ReadSetting("C", "Key", 5));
        Assert.Equal(1, File.ReadAllLines(path).Count(l => l == "[A]"));
    }

    [Fact]
    public void SettingsFile_UnreadableValueGivesDefault()
    {
        var file = new SettingsFile(Path.Combine(Temp(), "s.ini"));
        // A non-numeric string read back as an int falls back to the default.
        file.WriteSetting("A", "Number", "many");
        Assert.Equal(4, file.ReadSetting("A", "Number", 4));
    }

    [Fact]
    public void DefaultPlaylist_KeepsOnlyValidTracksAndDropsBadFiles()
    {
        string folder = Temp();
        var service = new PlaylistService(folder);
        // Of the two tracks, only the one marked IsValid is written and read back, with its
        // source, name, duration and played flag intact.
        service.WriteDefaultPlaylist(
        [
            new Audio { Filename = "b", Source = "/b.mp3", Duration = TimeSpan.FromSeconds(61), HasPlayed = true, IsValid = true },
            new Audio { Filename = "bad", Source = "/bad.mp3" }
        ]);
        var loaded = Assert.Single(service.LoadDefaultPlaylist());
        Assert.Equal(("/b.mp3", "b", 61d, true), (loaded.Source, loaded.Filename, loaded.Duration.TotalSeconds, loaded.HasPlayed));

        string file = Path.Combine(folder, "Playlist.bin");
        // Cutting off the last three bytes leaves a truncated file, and loading it gives an empty
        // list instead of throwing.
        File.WriteAllBytes(file, File.ReadAllBytes(file)[..^3]);
        Assert.Empty(service.LoadDefaultPlaylist());
        // An eight-byte file with other content also loads as empty.
        File.WriteAllBytes(file, [2, 0, 0, 0, 0, 0, 0, 0]);
        Assert.Empty(service.LoadDefaultPlaylist());
    }

    [Fact]
    public void LastFmSignature_SortsParametersAndAppendsSecret() =>
        Assert.Equal("1d0396bcbc2c54e569e7af9cf9c4685e", LastFM.Sign(new Dictionary<string, string> { ["b"] = "2", ["a"] = "1" }, "s"));
}

public class ConverterTests
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    [Fact]
    public void Duration_IsMinutesAndSeconds() =>
        Assert.Equal("62:05", new TimeSpanToDurationConverter().Convert(TimeSpan.FromSeconds(3725), typeof(string), null, Culture));

    [Fact]
    public void RandomMode_RoundTripsThroughTheThreeStateToggle()
    {
        var converter = new ByteToBoolConverter();
        // Each of the three modes must survive Convert followed by ConvertBack.
        foreach (int mode in new[] { 0, 1, 2 })
        {
            Assert.Equal(mode, converter.ConvertBack(converter.Convert(mode, typeof(bool?), null, Culture), typeof(int), null, Culture));
        }

        var slider = new TimeSpanToSliderConverter();
        // The slider converter round-trips fractional seconds such as 12.5.
        Assert.Equal(TimeSpan.FromSeconds(12.5), slider.ConvertBack(slider.Convert(TimeSpan.FromSeconds(12.5), typeof(double), null, Culture), typeof(TimeSpan), null, Culture));
    }

    [Fact]
    public void PlayedTracksAreDimmedOnlyInNoRepeatMode()
    {
        var converter = new RandomToBrushesConverter();
        // Only NoRepeat with a played track gives a different brush. NoRepeat with an unplayed
        // track and Next with a played one give the same brush.
        var dim = converter.Convert([(int)RandomType.NoRepeat, true], typeof(object), null, Culture);
        Assert.NotEqual(dim, converter.Convert([(int)RandomType.Random, true], typeof(object), null, Culture));
        Assert.Equal(converter.Convert([(int)RandomType.NoRepeat, false], typeof(object), null, Culture), converter.Convert([(int)RandomType.Next, true], typeof(object), null, Culture));
    }
}
