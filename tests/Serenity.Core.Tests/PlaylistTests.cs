/*
 * Drives the main view model's playlist commands end to end. Each test builds a fresh Harness,
 * asks it for a view model, writes WAV files into the harness folder and feeds them in through
 * faked dialogs, dropped paths or direct calls. Where a command loads files after Execute returns,
 * the test waits with Ui.Until on a count or a file before asserting. Awaited calls such as
 * AddDroppedFilesAsync need no wait. Assertions compare file names, durations, totals and command
 * state across the playlist, its filtered view and the player status.
 */
using Microsoft.Extensions.DependencyInjection;
using Serenity.Models;
using Serenity.Services;

namespace Serenity.Core.Tests;

public class PlaylistTests
{
    /// <summary>
    /// Compares tracks by file name only, so assertions don't depend on where the harness folder
    /// lives.
    /// </summary>
    private static IEnumerable<string> Names(IEnumerable<Audio> list) => list.Select(a => Path.GetFileName(a.Source));

    [Fact]
    public void AddFilesAndFolder_ReadsTagsSortsAndSkipsDuplicates() => Ui.Run(async () =>
    {
        var h = new Harness();
        var vm = h.Main();
        // The second argument gives B a two-second length, which is checked below.
        string b = h.Wav("B - Two.wav", 2);
        // The files are handed over in B, A order, so the alphabetical order asserted later comes
        // from sorting, not from input order.
        h.Dialogs.Files = [b, h.Wav("A - One.wav")];
        vm.AddAudioCommand.Execute(null);
        await Ui.Until(() => vm.Playlist.PlayList.Count == 2);

        // C sits in a subfolder next to a text file. Adding the parent folder must therefore
        // recurse, skip the non-audio file, and not add A and B a second time, so the count stops
        // at 3.
        h.Wav("sub/C - Three.wav");
        File.WriteAllText(Path.Combine(h.Folder, "sub", "notes.txt"), "x");
        h.Dialogs.Folder = h.Folder;
        vm.AddDirectoryCommand.Execute(null);
        await Ui.Until(() => vm.Playlist.PlayList.Count == 3);

        Assert.Equal(["A - One.wav", "B - Two.wav", "C - Three.wav"], Names(vm.FilteredPlayList));
        Assert.Equal(TimeSpan.FromSeconds(2), vm.Playlist.PlayList[1].Duration);
        // The total is the sum over all three tracks: B's 2 s plus the other two files together
        // gives 4 s.
        Assert.Equal(TimeSpan.FromSeconds(4), vm.PlayerStatus.TotalDuration);
        Assert.True(vm.PlayerStatus.IsPlayListPopulated);
        Assert.True(vm.PlayCommand.CanExecute(null));
    });

    [Fact]
    public void DroppedFilesAndFolders_AreAdded() => Ui.Run(async () =>
    {
        var h = new Harness();
        var vm = h.Main();
        string file = h.Wav("A.wav");
        h.Wav("dropped/B.wav");
        // One command takes a mix of a file path and a folder path, and the WAV inside the folder
        // is found.
        vm.AddDroppedFilesCommand.Execute(new[] { file, Path.Combine(h.Folder, "dropped") });
        await Ui.Until(() => vm.Playlist.PlayList.Count == 2);
        Assert.Equal(["A.wav", "B.wav"], Names(vm.FilteredPlayList));
    });

    [Fact]
    public void Search_FiltersByFileNameAndClears() => Ui.Run(async () =>
    {
        var h = new Harness();
        var vm = h.Main();
        await vm.AddDroppedFilesAsync([h.Wav("Rock - Song.wav"), h.Wav("Jazz - Tune.wav")]);
        // Lowercase "tune" matches "Jazz - Tune.wav", so the filter ignores case and matches on
        // the file name.
        vm.Playlist.SearchText = "tune";
        await Ui.Until(() => vm.FilteredPlayList.Count == 1);
        Assert.Equal("Jazz - Tune.wav", Names(vm.FilteredPlayList).Single());

        vm.ClearSearchCommand.Execute(null);
        await Ui.Until(() => vm.FilteredPlayList.Count == 2);
    });

    [Theory]
    [InlineData(false, 2)]
    [InlineData(true, 1)]
    public void RemoveWhileFiltered_LeavesPlaylistUnlessSettingSaysOtherwise(bool deleteRemoves, int remaining) => Ui.Run(async () =>
    {
        var h = new Harness();
        var vm = h.Main();
        // The search is set before adding, so the filter applies to tracks as they arrive and only
        // a1.wav is visible.
        vm.Playlist.SearchText = "a";
        await vm.AddDroppedFilesAsync([h.Wav("a1.wav"), h.Wav("b1.wav")]);
        await Ui.Until(() => vm.FilteredPlayList.Count == 1);
        // The setting is changed after loading. Per the cases above, false leaves both tracks in
        // the playlist and true drops the removed one, while the filtered view is empty either
        // way.
        h.Services!.GetRequiredService<ISettingsService>().DeleteRemovesFromPlaylist = deleteRemoves;

        vm.SelectedSongs = vm.FilteredPlayList.ToList();
        vm.SubtractAudioCommand.Execute(null);

        Assert.Empty(vm.FilteredPlayList);
        Assert.Equal(remaining, vm.Playlist.PlayList.Count);
    });

    [Fact]
    public void ClearPlaylist_StopsPlaybackAndEmptiesEverything() => Ui.Run(async () =>
    {
        var h = new Harness();
        var vm = h.Main();
        await vm.AddDroppedFilesAsync([h.Wav("a.wav"), h.Wav("b.wav")]);
        // Playback is started so that clearing can be checked to stop it.
        vm.PlayCommand.Execute(null);
        vm.SubtractAllAudioCommand.Execute(null);

        Assert.Empty(vm.Playlist.PlayList);
        Assert.False(h.Player.IsPlaying);
        Assert.False(vm.PlayerStatus.IsPlayListPopulated);
        Assert.Equal(TimeSpan.Zero, vm.PlayerStatus.TotalDuration);
    });

    [Fact]
    public void SaveAndLoadPlaylistFile_RoundTrips() => Ui.Run(async () =>
    {
        var h = new Harness();
        var vm = h.Main();
        await vm.AddDroppedFilesAsync([h.Wav("a.wav"), h.Wav("b.wav")]);
        // The save dialog is faked to return a path inside the harness folder, and the test waits
        // for that file to appear.
        h.Dialogs.PlaylistFile = Path.Combine(h.Folder, "list.m3u");
        vm.SavePlaylistCommand.Execute(null);
        await Ui.Until(() => File.Exists(h.Dialogs.PlaylistFile));

        // A second harness gets the same file from its own load dialog, so its playlist is built
        // from the saved file rather than from the first view model.
        var other = new Harness { Dialogs = { PlaylistFile = h.Dialogs.PlaylistFile } }.Main();
        other.LoadPlaylistCommand.Execute(null);
        await Ui.Until(() => other.Playlist.PlayList.Count == 2);
        // Sources must match in the same order.
        Assert.Equal(vm.Playlist.PlayList.Select(a => a.Source), other.Playlist.PlayList.Select(a => a.Source));
    });
}
