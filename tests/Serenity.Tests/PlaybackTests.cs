/*
 * Runs playback through the program's own composed services with real libvlc on a dummy audio
 * output. The first test drives PlaybackViewModel's commands over a two-song playlist. It watches
 * the VlcAudioPlayer's IsPlaying and Position, polling wherever libvlc responds asynchronously.
 * The second test swaps the rich-presence client for the recording Presence class and checks what
 * is shown, and what is cleared, as the Discord setting changes.
 */
using Microsoft.Extensions.DependencyInjection;
using Serenity.Services;
using Serenity.ViewModels;

namespace Serenity.Tests;

/// <summary>Playback as the program composes it: the real VlcAudioPlayer, libvlc without a sound card.</summary>
public class PlaybackTests
{
    [Fact]
    public void PlaybackThroughLibvlcPlaysPausesResumesStopsSeeksAndMovesOnAtTheEnd()
    {
        var data = Support.TempFolder();
        using var user = new Support.Environment(("XDG_DATA_HOME", data), ("SERENITY_VLC_AOUT", "adummy"));
        Support.OnUi(async () =>
        {
            using var services = Support.ProgramServices();
            await services.GetRequiredService<MainViewModel>().AddDroppedFilesAsync(
                [Support.Wav(Path.Combine(data, "a.wav"), 4), Support.Wav(Path.Combine(data, "b.wav"), 4)]);
            var playback = services.GetRequiredService<PlaybackViewModel>();
            var player = Assert.IsType<VlcAudioPlayer>(playback.Player);

            playback.PlayCommand.Execute(null);
            await Support.Until(() => player.IsPlaying && player.Position > TimeSpan.Zero);
            // The duration matches the 4 s WAV to one decimal place.
            Assert.Equal(4, player.Duration.TotalSeconds, 1);

            playback.PauseCommand.Execute(null);
            await Support.Until(() => !player.IsPlaying);
            var pausedAt = player.Position;
            // Position must not move during 300 ms of pause.
            await Task.Delay(300);
            Assert.Equal(pausedAt, player.Position);

            playback.PlayCommand.Execute(null);
            await Support.Until(() => player.IsPlaying && player.Position > pausedAt);

            // Stop takes effect at once: the checks below run without waiting.
            playback.StopCommand.Execute(null);
            Assert.False(player.IsPlaying);
            Assert.Equal(TimeSpan.Zero, player.Position);
            Assert.True(playback.PlayerStatus.IsStopped);

            playback.PlayCommand.Execute(null);
            await Support.Until(() => player.IsPlaying && player.Position > TimeSpan.Zero);
            var first = playback.PlayerStatus.CurrentSong;
            // Played on, 3 s would take longer than the 1.5 s allowed.
            playback.Seek(3);
            await Support.Until(() => player.Position >= TimeSpan.FromSeconds(3), 1500);
            // After the seek, the 4 s song ends within about a second, and playback moves on to
            // the other song by itself.
            await Support.Until(() => playback.PlayerStatus.CurrentSong != first && player.IsPlaying);
        });
    }

    [Fact]
    public void DiscordShowsTheStartedSongAndTurningItOffInTheSettingsClearsIt()
    {
        var data = Support.TempFolder();
        using var user = new Support.Environment(("XDG_DATA_HOME", data), ("SERENITY_VLC_AOUT", "adummy"));
        var presence = new Presence();
        Support.OnUi(async () =>
        {
            // Registered after the program's own client, so this Presence is the
            // IRichPresenceClient that resolution returns.
            using var services = Support.ProgramServices(s => s.AddSingleton<IRichPresenceClient>(presence));
            var settings = services.GetRequiredService<SettingsViewModel>();
            settings.DiscordEnabled = true;
            var main = services.GetRequiredService<MainViewModel>();
            // The WAV carries no tags, so the file name Band - Tune yields Details Tune, State
            // Band and the whole name as LargeImageText, as checked below.
            await main.AddDroppedFilesAsync([Support.Wav(Path.Combine(data, "Band - Tune.wav"), 5)]);

            main.PlayCommand.Execute(null);
            await Support.Until(() => presence.Shown != null);
            Assert.Equal(("Tune", "Band", "Band - Tune"), (presence.Shown!.Details, presence.Shown.State, presence.Shown.LargeImageText));

            settings.DiscordEnabled = false;
            // Turning the setting off clears the presence right away, with no wait.
            Assert.Null(presence.Shown);
        });
    }

    /// <summary>Records what the program hands to Discord.</summary>
    private sealed class Presence : IRichPresenceClient
    {
        /// <summary>
        /// The last presence handed over, or null after ClearPresence.
        /// </summary>
        public RichPresenceInfo? Shown { get; private set; }

        public void Initialize() { }

        public void SetPresence(RichPresenceInfo presence) => Shown = presence;

        public void ClearPresence() => Shown = null;

        public void Dispose() { }
    }
}
