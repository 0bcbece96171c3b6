/*
 * Checks three desktop integrations of the player end to end: a second launch passing its command
 * line to the first through SingleInstanceEnforcer, registration of audio file associations under
 * a temporary HOME, and global media keys faked on a real X display through XTest. The last two
 * tests build the program's own services with Support.ProgramServices and drive them on the
 * headless UI thread through Support.OnUi, so the windows and view models are the ones the program
 * composes. The hotkey test needs an X server. There, Press turns a keysym into a keycode and
 * sends press/release pairs through the libX11 and libXtst imports at the end of the class.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Serenity.Services;
using Serenity.Utilities;
using Serenity.ViewModels;
using Serenity.Views;

namespace Serenity.Tests;

public class DesktopServicesTests
{
    [Fact]
    public async Task SecondLaunchHandsItsArgumentsToTheFirstAndGetsItsAnswer()
    {
        // Collects each forwarded command line in the order it arrives. Each PassCommandLine call
        // below is awaited before the next starts, so index 0 is the launch with a song and index
        // 1 is the bare launch.
        var received = new List<string[]>();
        // This process becomes the first instance. The handler answers only an empty command line
        // and returns null for anything else.
        Assert.True(SingleInstanceEnforcer.IsFirst(args =>
        {
            received.Add(args);
            return Task.FromResult<string?>(args.Length == 0 ? "No audio is currently playing." : null);
        }));

        // A launch with a song path gets no answer; one without asks what is playing.
        Assert.Equal(string.Empty, await Task.Run(() => SingleInstanceEnforcer.PassCommandLine(new[] { "/music/a b.mp3" })));
        // A null answer from the handler reaches the second launch as an empty string, as the
        // assertion above shows; only the bare launch gets the handler's text back.
        Assert.Equal("No audio is currently playing.", await Task.Run(() => SingleInstanceEnforcer.PassCommandLine(Array.Empty<string>())));
        Assert.Equal(new[] { "/music/a b.mp3" }, received[0]);
        Assert.Empty(received[1]);
    }

    [Fact]
    public void RegisteringFileAssociationsInTheSettingsMakesAudioFilesOpenWithThePlayer()
    {
        var home = Support.TempFolder();
        // Clearing XDG_DATA_HOME and XDG_CONFIG_HOME makes the XDG base-directory defaults,
        // HOME/.local/share and HOME/.config, apply, so every file the program writes lands in the
        // temp folder.
        using var user = new Support.Environment(("HOME", home), ("XDG_DATA_HOME", null), ("XDG_CONFIG_HOME", null), ("SERENITY_VLC_AOUT", "adummy"));
        var mimeApps = Path.Combine(home, ".config", "mimeapps.list");
        Directory.CreateDirectory(Path.GetDirectoryName(mimeApps)!);
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        // Seeds an unrelated default that must survive and an audio/mpeg default held by another
        // application that registration must replace.
        File.WriteAllLines(mimeApps, new[] { "[Default Applications]", "text/plain=editor.desktop", "audio/mpeg=other.desktop" });

        Support.OnUi(async () =>
        {
            using var services = Support.ProgramServices();
            var window = services.GetRequiredService<MainWindow>();
            window.Show();
            services.GetRequiredService<SettingsViewModel>().RegisterExtensionsCommand.Execute(null);
            // The player says so in a message over the main window.
            await Support.Until(() => window.OwnedWindows.Count == 1);
            Assert.Contains(Properties.Resources.AssociationsRegistered, window.OwnedWindows[0].GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text));
            window.OwnedWindows[0].Close();
            window.Close();
        });

        // Read after OnUi has returned, so the command has finished writing. Exec quotes the
        // program path and ends with %f, the desktop-entry code for a single file argument, which
        // is how an opened audio file reaches the player.
        var entry = File.ReadAllLines(Path.Combine(home, ".local", "share", "applications", "serenity.desktop"));
        Assert.Contains(entry, line => line.StartsWith("Exec=\"") && line.EndsWith(" %f"));
        Assert.Contains(entry, line => line.StartsWith("MimeType=") && line.Contains("audio/mpeg;") && line.Contains("audio/flac;"));
        // Registration edits mimeapps.list in place: text/plain stays, audio/mpeg is taken over,
        // and audio/x-wav, absent before, is added.
        var defaults = File.ReadAllLines(mimeApps);
        Assert.Contains("text/plain=editor.desktop", defaults);
        Assert.Contains("audio/mpeg=serenity.desktop", defaults);
        Assert.DoesNotContain("audio/mpeg=other.desktop", defaults);
        Assert.Contains("audio/x-wav=serenity.desktop", defaults);
    }

    [Fact]
    public void MediaKeysFromAnywhereOnTheDisplayPlayPauseStopAndChangeTheSong()
    {
        // Fails rather than skips when DISPLAY is unset, because the keys go through a real X
        // server.
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "run under an X display, e.g. xvfb-run");
        var data = Support.TempFolder();
        using var user = new Support.Environment(("XDG_DATA_HOME", data), ("SERENITY_VLC_AOUT", "adummy"));
        Support.OnUi(async () =>
        {
            using var services = Support.ProgramServices();
            var window = services.GetRequiredService<MainWindow>();
            var vm = (MainViewModel)window.DataContext!;
            await vm.AddDroppedFilesAsync([Support.Wav(Path.Combine(data, "a.wav"), 4), Support.Wav(Path.Combine(data, "b.wav"), 4)]);
            // Set from the service's own PreviousPressed event, so it shows the key grab is live
            // even when the key has no effect on playback.
            bool grabbed = false;
            services.GetRequiredService<IGlobalHotkeyService>().PreviousPressed += (s, e) => grabbed = true;
            window.Show();

            // A separate client connection to the same display, used only to send the fake key
            // events; it is closed in finally even when a press is never seen.
            var display = XOpenDisplay(IntPtr.Zero);
            try
            {
                // Previous does nothing before a song has played; it is pressed again until seen,
                // as the grab is taken on the service's own thread.
                await Press(display, 0x1008FF16, () => grabbed, times: 50);
                // Each later key is pressed once and then awaited. This one starts playback, the
                // next changes CurrentSong, the previous key brings the first song back, this same
                // key then pauses, and the last key stops.
                await Press(display, 0x1008FF14, () => vm.PlayerStatus.IsPlaying);
                var first = vm.PlayerStatus.CurrentSong;
                await Press(display, 0x1008FF17, () => vm.PlayerStatus.CurrentSong != first);
                await Press(display, 0x1008FF16, () => vm.PlayerStatus.CurrentSong == first);
                await Press(display, 0x1008FF14, () => vm.PlayerStatus.IsPaused);
                await Press(display, 0x1008FF15, () => vm.PlayerStatus.IsStopped);
            }
            finally
            {
                XCloseDisplay(display);
                window.Close();
            }
        });
    }

    /// <summary>
    /// Sends up to times press/release pairs 100 ms apart and stops early once seen holds, then
    /// waits up to Support.Until's default 5 s for it. With times: 50, a grab that is not yet taken
    /// is retried for about 5 s before that wait.
    /// </summary>
    private static async Task Press(IntPtr display, int keysym, Func<bool> seen, int times = 1)
    {
        int keycode = XKeysymToKeycode(display, keysym);
        for (int i = 0; i < times && !seen(); i++)
        {
            // A delay of 0 makes XTest send the event at once; XFlush pushes both queued requests
            // to the server before the pause.
            XTestFakeKeyEvent(display, keycode, true, 0);
            XTestFakeKeyEvent(display, keycode, false, 0);
            XFlush(display);
            await Task.Delay(100);
        }
        await Support.Until(seen);
    }

    /// <summary>
    /// Native entry points are loaded by soname, so these tests run only where libX11 and libXtst
    /// are installed.
    /// </summary>
    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(IntPtr display);

    [DllImport("libX11.so.6")]
    private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);

    [DllImport("libX11.so.6")]
    private static extern int XFlush(IntPtr display);

    [DllImport("libXtst.so.6")]
    private static extern int XTestFakeKeyEvent(IntPtr display, int keycode, bool isPress, ulong delay);
}
