/*
 * Tests for playback navigation through the main view model's commands. WithSongs drops generated
 * WAVs named by index, and Current reduces the playing song to its file name, so each test can
 * check the playing order with plain strings. The tests cover player state changed outside the
 * app, next in order with wrap-around, going back through played tracks, and the two random modes.
 */
using Serenity.Services;
using Serenity.ViewModels;

namespace Serenity.Core.Tests;

public class PlaybackTests
{
    /// <summary>
    /// Files are named 0.wav up to count-1.wav in drop order.
    /// </summary>
    private static async Task<(Harness, MainViewModel)> WithSongs(int count)
    {
        var h = new Harness();
        var vm = h.Main();
        await vm.AddDroppedFilesAsync(Enumerable.Range(0, count).Select(i => h.Wav($"{i}.wav")).ToArray());
        return (h, vm);
    }

    /// <summary>
    /// The null-forgiving operator means callers must already have started playback.
    /// </summary>
    private static string Current(MainViewModel vm) => Path.GetFileName(vm.PlayerStatus.CurrentSong!.Source);

    [Fact]
    public void PlayerToggledOutsideTheApp_StateFollowsIt() => Ui.Run(async () =>
    {
        var (h, vm) = await WithSongs(1);
        vm.PlayCommand.Execute(null);
        // Toggled on the player directly, bypassing the commands, so the view model state only
        // catches up later and the test waits.
        h.Player.Toggle();
        await Ui.Until(() => vm.PlayerStatus.IsPaused && !vm.PlayerStatus.IsPlaying);
        h.Player.Toggle();
        await Ui.Until(() => vm.PlayerStatus.IsPlaying && !vm.PlayerStatus.IsPaused);
        Assert.True(vm.PauseCommand.CanExecute(null));
    });

    [Fact]
    public void NextInOrder_WrapsAtTheEnd() => Ui.Run(async () =>
    {
        var (_, vm) = await WithSongs(3);
        vm.PlayCommand.Execute(null);
        Assert.Equal("0.wav", Current(vm));
        vm.NextCommand.Execute(null);
        Assert.Equal("1.wav", Current(vm));
        vm.NextCommand.Execute(null);
        Assert.Equal("2.wav", Current(vm));
        // With three songs, Next after 2.wav wraps around to 0.wav.
        vm.NextCommand.Execute(null);
        Assert.Equal("0.wav", Current(vm));
        // The selection follows the song that is playing.
        Assert.Same(vm.PlayerStatus.CurrentSong, vm.SelectedSong);
    });

    [Fact]
    public void Previous_GoesBackThroughPlayedTracks() => Ui.Run(async () =>
    {
        var (_, vm) = await WithSongs(3);
        // Nothing has been played yet, so there is no history to go back to.
        Assert.False(vm.PreviousCommand.CanExecute(null));
        vm.PlayCommand.Execute(null);
        vm.NextCommand.Execute(null);
        vm.NextCommand.Execute(null);
        Assert.True(vm.PreviousCommand.CanExecute(null));

        // The history is 0, 1, 2, so Previous goes to 1 and then to 0, which is the start of the
        // history.
        vm.PreviousCommand.Execute(null);
        Assert.Equal("1.wav", Current(vm));
        vm.PreviousCommand.Execute(null);
        Assert.Equal("0.wav", Current(vm));
        Assert.False(vm.PlayerStatus.CanGoToPrevious);
    });

    [Fact]
    public void RandomModes_PickFromThePlaylistAndNoRepeatStartsANewRound() => Ui.Run(async () =>
    {
        var (_, vm) = await WithSongs(3);
        vm.PlayerStatus.Random = (int)RandomType.Random;
        // Next works here without Play; in Random mode it picks some song from the filtered
        // playlist.
        vm.NextCommand.Execute(null);
        Assert.Contains(vm.PlayerStatus.CurrentSong, vm.FilteredPlayList);

        foreach (var song in vm.FilteredPlayList)
        {
            // Marking every song as played leaves NoRepeat with no unplayed song to choose.
            song.HasPlayed = true;
        }

        vm.PlayerStatus.Random = (int)RandomType.NoRepeat;
        vm.NextCommand.Execute(null);
        // Single throws unless exactly one song is marked. Passing shows the played flags were
        // reset for a new round and only the new pick was marked.
        Assert.Same(vm.PlayerStatus.CurrentSong, vm.FilteredPlayList.Single(s => s.HasPlayed));
    });
}
