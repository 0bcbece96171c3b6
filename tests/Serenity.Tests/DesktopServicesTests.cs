using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Serenity.Services;
using Serenity.Utilities;

namespace Serenity.Tests;

public class DesktopServicesTests
{
    [Fact]
    public void WindowStateServiceKeepsEachWindowsPlaceInItsOwnSection()
    {
        var folder = Support.TempFolder();
        var settings = CompositionRoot.AddSerenityServices(new ServiceCollection(), new SettingsFile(Path.Combine(folder, "settings.ini")))
            .BuildServiceProvider().GetRequiredService<ISettingsService>();
        var service = new WindowStateService(settings);

        Support.OnUi(() =>
        {
            var window = new Window { Width = 300, Height = 200 };
            window.Show();
            window.Position = new PixelPoint(40, 50);
            service.Save(window, "LyricsWindow");
            window.Close();

            var restored = new Window();
            Assert.False(service.TryLoad(restored, "MainWindow"));
            Assert.True(service.TryLoad(restored, "LyricsWindow"));
            Assert.Equal(new PixelPoint(40, 50), restored.Position);
            Assert.Equal(300, restored.Width);
            Assert.Equal(200, restored.Height);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public async Task SecondLaunchHandsItsArgumentsToTheFirstAndGetsItsAnswer()
    {
        var received = new List<string[]>();
        Assert.True(SingleInstanceEnforcer.IsFirst(args =>
        {
            received.Add(args);
            return Task.FromResult<string?>(args.Length == 0 ? "No audio is currently playing." : null);
        }));

        // A launch with a song path gets no answer; one without asks what is playing.
        Assert.Equal(string.Empty, await Task.Run(() => SingleInstanceEnforcer.PassCommandLine(new[] { "/music/a b.mp3" })));
        Assert.Equal("No audio is currently playing.", await Task.Run(() => SingleInstanceEnforcer.PassCommandLine(Array.Empty<string>())));
        Assert.Equal(new[] { "/music/a b.mp3" }, received[0]);
        Assert.Empty(received[1]);
    }

    [Fact]
    public void AudioFilesOpenWithThePlayerForTheCurrentUser()
    {
        var home = Support.TempFolder();
        using var user = new Support.Environment(("HOME", home), ("XDG_DATA_HOME", null), ("XDG_CONFIG_HOME", null));
        var mimeApps = Path.Combine(home, ".config", "mimeapps.list");
        Directory.CreateDirectory(Path.GetDirectoryName(mimeApps)!);
        File.WriteAllLines(mimeApps, new[] { "[Default Applications]", "text/plain=editor.desktop", "audio/mpeg=other.desktop" });

        var service = new FileAssociationService();
        Assert.True(service.IsSupported);
        Assert.True(service.RegisterAudioFiles());

        var entry = File.ReadAllLines(Path.Combine(home, ".local", "share", "applications", "serenity.desktop"));
        Assert.Contains(entry, line => line.StartsWith("Exec=\"") && line.EndsWith(" %f"));
        Assert.Contains(entry, line => line.StartsWith("MimeType=") && line.Contains("audio/mpeg;") && line.Contains("audio/flac;"));
        var defaults = File.ReadAllLines(mimeApps);
        Assert.Contains("text/plain=editor.desktop", defaults);
        Assert.Contains("audio/mpeg=serenity.desktop", defaults);
        Assert.DoesNotContain("audio/mpeg=other.desktop", defaults);
        Assert.Contains("audio/x-wav=serenity.desktop", defaults);
    }

    [Fact]
    public async Task MediaKeysRaiseTheirEventsFromAnywhereOnTheDisplay()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "run under an X display, e.g. xvfb-run");
        using var hotkeys = new GlobalHotkeyService();
        var pressed = new List<string>();
        hotkeys.PlayPausePressed += (s, e) => { lock (pressed) pressed.Add("play"); };
        hotkeys.StopPressed += (s, e) => { lock (pressed) pressed.Add("stop"); };
        hotkeys.NextPressed += (s, e) => { lock (pressed) pressed.Add("next"); };
        hotkeys.PreviousPressed += (s, e) => { lock (pressed) pressed.Add("previous"); };
        hotkeys.Start();

        var display = XOpenDisplay(IntPtr.Zero);
        try
        {
            foreach (var (keysym, name) in new[] { (0x1008FF14, "play"), (0x1008FF15, "stop"), (0x1008FF17, "next"), (0x1008FF16, "previous") })
            {
                int keycode = XKeysymToKeycode(display, keysym);
                // Pressed again until seen: the grab is taken on the service's own thread.
                for (int i = 0; i < 50 && !Seen(pressed, name); i++)
                {
                    XTestFakeKeyEvent(display, keycode, true, 0);
                    XTestFakeKeyEvent(display, keycode, false, 0);
                    XFlush(display);
                    await Task.Delay(100);
                }
                Assert.True(Seen(pressed, name), name);
            }
        }
        finally
        {
            XCloseDisplay(display);
        }
    }

    private static bool Seen(List<string> pressed, string name)
    {
        lock (pressed) return pressed.Contains(name);
    }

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
