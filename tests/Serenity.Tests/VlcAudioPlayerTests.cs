using Serenity.Services;

namespace Serenity.Tests;

public class VlcAudioPlayerTests
{
    [Fact]
    public async Task PlaysAFileThroughLibvlcPausesResumesStopsAndReportsItsEnd()
    {
        var song = Support.Wav(Path.Combine(Support.TempFolder(), "tone.wav"), 4);
        using var noSoundCard = new Support.Environment(("SERENITY_VLC_AOUT", "adummy"));
        using var player = new VlcAudioPlayer();
        // libvlc raises its events on its own thread, which must not run the rest of the test.
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        player.MediaEnded += (s, e) => ended.TrySetResult();

        player.Open(new Uri(song), "tone", "test", null);
        player.Play();
        await Support.Until(() => player.IsPlaying && player.Position > TimeSpan.Zero);
        Assert.Equal(4, player.Duration.TotalSeconds, 1);

        player.Pause();
        await Support.Until(() => !player.IsPlaying);
        var pausedAt = player.Position;
        await Task.Delay(300);
        Assert.Equal(pausedAt, player.Position);

        player.Play();
        await Support.Until(() => player.IsPlaying && player.Position > pausedAt);

        player.Stop();
        Assert.False(player.IsPlaying);
        Assert.Equal(TimeSpan.Zero, player.Position);

        player.Play();
        Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(10000)));
    }
}
