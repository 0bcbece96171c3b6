/*
 * Checks the player's MPRIS presence against a private session bus started with dbus-run-session,
 * so no desktop bus is needed or touched. The player is composed from Program's
 * RegisterPlatformServices plus CompositionRoot.AddSerenityServices. One tagged song is started,
 * and a separate DBusConnection reads PlaybackStatus and Metadata through
 * org.freedesktop.DBus.Properties. A Pause call sent over the bus must then reach both the view
 * model and the underlying player. Call wraps property reads and method calls in one blocking
 * helper.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Serenity.Models;
using Serenity.Services;
using Serenity.Utilities;
using Serenity.ViewModels;
using Tmds.DBus.Protocol;

namespace Serenity.Tests;

public class MprisTests
{
    [Fact]
    public void ThePlayingSongReachesTheSessionBusAndPauseFromItPausesThePlayer()
    {
        var folder = Support.TempFolder();
        var song = Support.Wav(Path.Combine(folder, "tone.wav"), 10);
        var cover = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        using (var tags = TagLib.File.Create(song))
        {
            tags.Tag.Title = "Tone";
            tags.Tag.Performers = new[] { "Tester" };
            tags.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(cover)) };
            tags.Save();
        }
        // A private session bus, which dbus-run-session ends when cat sees this process's end of its input.
        using var bus = Process.Start(new ProcessStartInfo("dbus-run-session", new[] { "--", "sh", "-c", "echo $DBUS_SESSION_BUS_ADDRESS; cat" })
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        // The shell prints the bus address as its first line, and cat then blocks on standard
        // input, which keeps the bus alive until the finally block closes that input.
        var address = bus.StandardOutput.ReadLine()!;
        try
        {
            using var environment = new Support.Environment(("DBUS_SESSION_BUS_ADDRESS", address), ("SERENITY_VLC_AOUT", "adummy"));
            Support.OnUi(async () =>
            {
                // The player as Program.RegisterPlatformServices and the composition root join it.
                var services = new ServiceCollection();
                // RegisterPlatformServices is private and static, so it is reached by reflection,
                // with the collection as its only argument.
                typeof(Program).GetMethod("RegisterPlatformServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { services });
                using var provider = CompositionRoot.AddSerenityServices(services, new SettingsFile(Path.Combine(folder, "settings.ini"))).BuildServiceProvider();
                var playback = provider.GetRequiredService<PlaybackViewModel>();
                // Sets the song directly on PlayerStatus instead of adding it to a playlist;
                // Source and Filename are both the file path.
                playback.PlayerStatus.CurrentSong = new Audio { Source = song, Filename = song };
                playback.Play();

                using var client = new DBusConnection(address);
                await client.ConnectAsync();
                // Polls until the player has taken its bus name and reports Playing; Call returns
                // null while the name is not yet owned.
                await Support.Until(() => Call(client, "Get", "PlaybackStatus")?.GetString() == "Playing");
                var metadata = Call(client, "Get", "Metadata")!.Value.GetDictionary<string, VariantValue>();
                Assert.Equal("Tone", metadata["xesam:title"].GetString());
                Assert.Equal(new[] { "Tester" }, metadata["xesam:artist"].GetArray<string>());
                // mpris:artUrl is a file URI, and the file it names must hold exactly the embedded
                // cover bytes.
                Assert.Equal(cover, File.ReadAllBytes(new Uri(metadata["mpris:artUrl"].GetString()).LocalPath));

                Call(client, "Pause");
                // Both sides must agree: the view model marks the song paused and the bus property
                // reads Paused.
                await Support.Until(() => playback.PlayerStatus.IsPaused && Call(client, "Get", "PlaybackStatus")?.GetString() == "Paused");
                Assert.False(playback.Player.IsPlaying);
            });
        }
        finally
        {
            // Closing standard input ends cat, after which dbus-run-session shuts the bus down;
            // WaitForExit waits for that.
            bus.StandardInput.Close();
            bus.WaitForExit();
        }
    }

    /// <summary>A Player property's value (Get; null while the player has not taken its name), or a Player method.</summary>
    private static VariantValue? Call(DBusConnection client, string method, string? property = null)
    {
        // Property reads call Properties.Get with signature ss (the interface name, then the
        // property name); Player methods go to the Player interface with no body.
        using var writer = client.GetMessageWriter();
        writer.WriteMethodCallHeader("org.mpris.MediaPlayer2.serenity", "/org/mpris/MediaPlayer2",
            property == null ? "org.mpris.MediaPlayer2.Player" : "org.freedesktop.DBus.Properties", method, property == null ? null : "ss");
        if (property != null)
        {
            writer.WriteString("org.mpris.MediaPlayer2.Player");
            writer.WriteString(property);
        }
        try
        {
            // Result blocks the calling thread until the reply arrives; for Player methods the
            // reply body is not read.
            return client.CallMethodAsync(writer.CreateMessage(), (message, state) =>
                property == null ? default : message.GetBodyReader().ReadVariantValue()).Result;
        }
        catch (AggregateException e) when (property != null && e.InnerException is DBusErrorReplyException)
        {
            // Only property reads swallow an error reply, which is how a bus name not yet taken
            // shows up; errors from method calls still surface.
            return null;
        }
    }
}
