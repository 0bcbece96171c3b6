using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Serenity.Services;
using Serenity.ViewModels;

namespace Serenity.Core.Tests;

/// <summary>
/// Sign-in from the settings and scrobbling of started tracks, against a loopback server that
/// answers as the Last.fm API does.
/// </summary>
public class LastFmTests
{
    [Fact]
    public void SignInShowsTheUserScrobblesStartedTracksAndSignOutClearsIt() => Ui.Run(async () =>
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

        var vm = h.Main();
        await vm.AddDroppedFilesAsync([h.Wav("Band - Tune.wav")]);
        vm.PlayCommand.Execute(null);
        await Ui.Until(() => calls.Count == 4);
        Assert.Contains("method=track.updateNowPlaying", calls.ElementAt(2));
        Assert.Contains("artist=Band&track=Tune&sk=k1", calls.ElementAt(3));
        Assert.Contains("method=track.scrobble", calls.ElementAt(3));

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
