using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Serenity.Services;
using Serenity.ViewModels;

namespace Serenity.Core.Tests;

/// <summary>
/// Sign-in from the settings and scrobbling of tracks played long enough, against a loopback server that
/// answers as the Last.fm API does.
/// </summary>
public class LastFmTests
{
    [Fact]
    public void SignInShowsTheUserScrobblesTracksPlayedLongEnoughAndSignOutClearsIt() => Ui.Run(async () =>
    {
        var calls = new ConcurrentQueue<string>();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                string query = context.Request.HttpMethod == "GET"
                    ? context.Request.Url!.Query
                    : await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                calls.Enqueue(Uri.UnescapeDataString(query));
                string answer = query.Contains("auth.getToken") ? """{"token":"t1"}"""
                    : query.Contains("auth.getSession") ? """{"session":{"name":"mira","key":"k1"}}"""
                    : "{}";
                await using var writer = new StreamWriter(context.Response.OutputStream);
                await writer.WriteAsync(answer);
            }
        });

        var h = new Harness();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", h.Folder);
        Environment.SetEnvironmentVariable("SERENITY_LASTFM_API", $"http://127.0.0.1:{port}/2.0/");
        Environment.SetEnvironmentVariable("SERENITY_LASTFM_AUTH", $"http://127.0.0.1:{port}/auth/");
        var services = h.Start();
        var settings = services.GetRequiredService<ISettingsService>();
        var view = new SettingsViewModel(settings, h.Dialogs, services.GetRequiredService<ILastFmAuthService>(), new Associations(), services.GetRequiredService<IDiscordService>());
        var changed = new List<string?>();
        view.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await view.SignInLastFm();
        Assert.Equal("mira", view.LastFMUser);
        Assert.Contains(nameof(view.LastFMUser), changed);
        Assert.True(view.SignOutCommand.CanExecute(null) && !view.SignInCommand.CanExecute(null));
        Assert.Contains("token=t1", calls.ElementAt(1));
        string session = Path.Combine(h.Folder, "Serenity", "mira");
        Assert.Equal("k1", File.ReadAllText(session));

        // A track skipped after 2 of its 31 seconds is not scrobbled; one played past its half is, once.
        var vm = h.Main();
        await vm.AddDroppedFilesAsync([h.Wav("Band - Skipped.wav", 31), h.Wav("Band - Tune.wav", 31)]);
        vm.PlayCommand.Execute(null);
        h.Player.Position = TimeSpan.FromSeconds(2);
        await Ui.Until(() => vm.PlayerStatus.CurrentSongTime == h.Player.Position);
        vm.NextCommand.Execute(null);
        h.Player.Position = TimeSpan.FromSeconds(16);
        await Ui.Until(() => calls.Count == 5);
        h.Player.Position = TimeSpan.FromSeconds(20);
        await Ui.Until(() => vm.PlayerStatus.CurrentSongTime == h.Player.Position);
        Assert.Equal(5, calls.Count);
        Assert.Contains("track=Skipped", calls.ElementAt(2));
        Assert.Contains("method=track.updateNowPlaying", calls.ElementAt(3));
        Assert.Contains("artist=Band&track=Tune&sk=k1", calls.ElementAt(4));
        Assert.Contains("method=track.scrobble", calls.ElementAt(4));

        view.SignOutLastFm();
        Assert.Equal("", settings.LastFMUser);
        Assert.False(File.Exists(session));
        server.Stop();
    });

    private sealed class Associations : IFileAssociationService
    {
        public bool IsSupported => false;

        public bool RegisterAudioFiles() => false;
    }
}
