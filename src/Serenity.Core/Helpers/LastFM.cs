using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Serenity.Models;

namespace Serenity.Helpers;

/// <summary>
/// Last.fm web API client: desktop sign-in (request token, the user authorizes it in the
/// browser, then a session), now playing and scrobbles. Every call is signed with the API secret.
/// The API root, key and secret come from the environment; no key is shipped.
/// </summary>
public class LastFM
{
    private static readonly HttpClient Http = new();

    private readonly string apiRoot;
    private readonly string authPage;
    private readonly string apiKey;
    private readonly string apiSecret;
    private string? token;
    private string? sessionKey;
    private long startedAt;

    public LastFM()
    {
        apiRoot = Environment.GetEnvironmentVariable("SERENITY_LASTFM_API") ?? "https://ws.audioscrobbler.com/2.0/";
        authPage = Environment.GetEnvironmentVariable("SERENITY_LASTFM_AUTH") ?? "https://www.last.fm/api/auth/";
        apiKey = Environment.GetEnvironmentVariable("SERENITY_LASTFM_KEY") ?? string.Empty;
        apiSecret = Environment.GetEnvironmentVariable("SERENITY_LASTFM_SECRET") ?? string.Empty;
    }

    /// <summary>User name of the current session; empty until a session is made or loaded.</summary>
    public string SessionName { get; private set; } = string.Empty;

    /// <summary>
    /// Gets a request token and opens the page where the user authorizes it.
    /// </summary>
    public async Task GetRequestTokenAsync()
    {
        JObject answer = await CallAsync("auth.getToken", new Dictionary<string, string>(), post: false);
        token = answer.Value<string>("token");

        try
        {
            Process.Start(new ProcessStartInfo($"{authPage}?api_key={apiKey}&token={token}") { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No browser here: the token can still be authorized elsewhere.
        }
    }

    /// <summary>
    /// Exchanges the authorized request token for a session.
    /// </summary>
    public async Task GetSessionAsync()
    {
        JObject answer = await CallAsync("auth.getSession", new Dictionary<string, string> { ["token"] = token ?? string.Empty }, post: false);
        var session = (JObject)answer["session"]!;
        sessionKey = session.Value<string>("key");
        SessionName = session.Value<string>("name") ?? string.Empty;
    }

    public void SaveSession(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, sessionKey);
    }

    public void LoadSession(string user, string file)
    {
        if (File.Exists(file))
        {
            SessionName = user;
            sessionKey = File.ReadAllText(file).Trim();
        }
    }

    /// <summary>Sent when a track starts; a later scrobble carries this time as the track's start.</summary>
    public Task UpdateNowPlayingAsync(Audio audio)
    {
        startedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return CallAsync("track.updateNowPlaying", TrackParameters(audio), post: true);
    }

    public Task ScrobbleAsync(Audio audio)
    {
        var parameters = TrackParameters(audio);
        parameters["timestamp"] = startedAt.ToString();
        return CallAsync("track.scrobble", parameters, post: true);
    }

    private Dictionary<string, string> TrackParameters(Audio audio)
    {
        var parameters = new Dictionary<string, string>
        {
            ["artist"] = audio.TrackArtist.Trim(),
            ["track"] = string.IsNullOrWhiteSpace(audio.TrackName) ? Path.GetFileNameWithoutExtension(audio.Filename) : audio.TrackName,
            ["sk"] = sessionKey ?? string.Empty
        };

        if (!string.IsNullOrEmpty(audio.AlbumName))
        {
            parameters["album"] = audio.AlbumName;
        }

        if (audio.Duration > TimeSpan.Zero)
        {
            parameters["duration"] = ((int)audio.Duration.TotalSeconds).ToString();
        }

        return parameters;
    }

    private async Task<JObject> CallAsync(string method, Dictionary<string, string> parameters, bool post)
    {
        parameters["method"] = method;
        parameters["api_key"] = apiKey;
        parameters["api_sig"] = Sign(parameters, apiSecret);
        parameters["format"] = "json";

        using HttpResponseMessage response = post
            ? await Http.PostAsync(apiRoot, new FormUrlEncodedContent(parameters))
            : await Http.GetAsync(apiRoot + "?" + string.Join("&", parameters.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}")));

        var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
        if (answer["error"] != null)
        {
            throw new HttpRequestException($"Last.fm error {answer["error"]}: {answer.Value<string>("message")}");
        }

        response.EnsureSuccessStatusCode();
        return answer;
    }

    /// <summary>
    /// The API signature: the parameters sorted by name, each name followed by its value, then
    /// the secret, as a lower-case MD5 hex string of the UTF-8 bytes.
    /// </summary>
    internal static string Sign(IDictionary<string, string> parameters, string secret)
    {
        var text = new StringBuilder();
        foreach (var pair in parameters.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            text.Append(pair.Key).Append(pair.Value);
        }

        text.Append(secret);
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
