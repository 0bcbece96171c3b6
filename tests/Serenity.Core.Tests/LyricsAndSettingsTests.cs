/*
 * Tests for lyrics and settings, driven through the main view model and the services the harness
 * starts. Lyrics come from a timed .lrc beside the song, or from a stubbed online lookup whose
 * synced text is then saved as that .lrc. A .lrc without timestamps is shown as plain text, and a
 * song with no lyrics reports a status message. Settings are saved, then read back by a second
 * start of the services.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Serenity.Services;

namespace Serenity.Core.Tests;

public class LyricsAndSettingsTests
{
    [Fact]
    public void Lyrics_FromSiblingLrcFollowThePosition() => Ui.Run(async () =>
    {
        var h = new Harness();
        var vm = h.Main();
        string song = h.Wav("song.wav", 3);
        // Two timed lines, at 0.5 s and 2.0 s, in a .lrc with the song's name.
        File.WriteAllText(Path.ChangeExtension(song, ".lrc"), "[00:00.50]first\n[00:02.00]second");
        await vm.AddDroppedFilesAsync([song]);
        vm.Lyrics.OpenView();
        vm.PlayCommand.Execute(null);

        // Lyrics appear only after playback starts and the view is open, so the test waits for
        // them instead of asserting at once.
        await Ui.Until(() => vm.Lyrics.HasLyrics);
        Assert.Equal(["first", "second"], vm.Lyrics.Lines.Select(l => l.Text));
        // 2.5 s is past the 2.0 s stamp, so the second line is current and its zero-based index is
        // 1.
        vm.Lyrics.UpdatePosition(TimeSpan.FromSeconds(2.5));
        Assert.Equal(1, vm.Lyrics.CurrentIndex);
    });

    [Fact]
    public void Lyrics_FromOnlineServiceAreSavedBesideTheSong() => Ui.Run(async () =>
    {
        var h = new Harness();
        Uri? asked = null;
        // The stub records the requested URI and answers with JSON that has both synced and plain
        // lyrics.
        h.Lyrics = request =>
        {
            asked = request.RequestUri;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"syncedLyrics":"[00:01.00]online line","plainLyrics":"online line"}""") };
        };
        var vm = h.Main();
        // The assertions below show that the artist comes from the text before " - " and the title
        // from the text after it.
        string song = h.Wav("Band - Tune.wav");
        await vm.AddDroppedFilesAsync([song]);
        vm.PlayCommand.Execute(null);
        vm.Lyrics.OpenView();

        await Ui.Until(() => vm.Lyrics.HasLyrics);
        Assert.Contains("track_name=Tune", asked!.Query);
        Assert.Contains("artist_name=Band", asked.Query);
        // Only the syncedLyrics value is written to the .lrc, not the plain text.
        Assert.Equal("[00:01.00]online line", File.ReadAllText(Path.ChangeExtension(song, ".lrc")));
    });

    [Fact]
    public void Lyrics_PlainTextOrStatusWhenNothingIsTimed() => Ui.Run(async () =>
    {
        var h = new Harness();
        var vm = h.Main();
        string plain = h.Wav("plain.wav");
        // This .lrc has no timestamps, so it can only be shown as plain text.
        File.WriteAllText(Path.ChangeExtension(plain, ".lrc"), "just words");
        await vm.AddDroppedFilesAsync([plain, h.Wav("zz.wav")]);
        vm.Lyrics.OpenView();
        vm.PlayCommand.Execute(null);
        await Ui.Until(() => vm.Lyrics.HasPlainText);
        Assert.Equal("just words", vm.Lyrics.PlainText);

        // Moves on to zz.wav, which has no .lrc beside it.
        vm.NextCommand.Execute(null);
        await Ui.Until(() => vm.Lyrics.Status == "No lyrics found.");
        // Neither timed nor plain lyrics from the previous song may remain.
        Assert.False(vm.Lyrics.HasLyrics || vm.Lyrics.HasPlainText);
    });

    [Fact]
    public void Settings_AreKeptInSettingsIni() => Ui.Run(() =>
    {
        var h = new Harness();
        var settings = h.Start().GetRequiredService<ISettingsService>();
        settings.LastPath = "/music/new folder";
        settings.Random = 2;
        settings.DeleteRemovesFromPlaylist = true;
        settings.Save();

        // A second, separate start has to read these values back, so they must have come through
        // Save and the ini file rather than from memory.
        var again = h.Start().GetRequiredService<ISettingsService>();
        Assert.Equal("/music/new folder", again.LastPath);
        Assert.Equal(2, again.Random);
        Assert.True(again.DeleteRemovesFromPlaylist);
        // The key is "Last path", with a space, and the value is written unquoted even though it
        // contains a space.
        Assert.Contains("Last path=/music/new folder", File.ReadAllLines(Path.Combine(h.Folder, "settings.ini")));
        // The lambda has no await, so it returns a completed task itself.
        return Task.CompletedTask;
    });
}
