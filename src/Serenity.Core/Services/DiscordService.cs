using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;
using Serenity.Models;

namespace Serenity.Services;

/// <summary>
/// Service for managing Discord Rich Presence updates.
/// </summary>
public class DiscordService : IDiscordService
{
    private const string DefaultImageKey = "serenity";
    private const int MaxCacheSize = 1000;
    private readonly IRichPresenceClient _client;
    private readonly Func<Audio, Task<string>> _albumArtResolver;
    private DateTime startTime;

    // When presence has been cleared (playback stopped), suppress later SetPresence calls so a
    // pending/future update can't re-publish activity. Reset on the next UpdatePresenceAsync.
    private bool presenceSuppressed;
    private readonly HttpClient httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="DiscordService"/> class.
    /// </summary>
    public DiscordService(IRichPresenceClient client)
        : this(client, new HttpClient { Timeout = TimeSpan.FromMilliseconds(500) })
    {
    }

    // Existence cache: image hash -> CDN url when present on the CDN, otherwise DefaultImageKey (oldest evicted first)
    private readonly Dictionary<string, string> imageCache = new();
    private readonly LinkedList<string> imageCacheOrder = new();

    // Mapping cache: filename -> MD5 hash (oldest evicted first)
    private readonly Dictionary<string, string> filenameToHashCache = new();
    private readonly LinkedList<string> filenameCacheOrder = new();

    // Injects an HttpClient so the network can be stubbed out; Dispose disposes it.
    internal DiscordService(IRichPresenceClient client, HttpClient httpClient)
    {
        _client = client;
        this.httpClient = httpClient;
        _albumArtResolver = GetAlbumArtImageKeyAsync;
    }

    // Injects a deterministic art-key resolver so presence payloads don't depend on the CDN probe.
    internal DiscordService(IRichPresenceClient client, Func<Audio, Task<string>> albumArtResolver)
    {
        _client = client;
        httpClient = new HttpClient();
        _albumArtResolver = albumArtResolver;
    }

    public void Initialize()
    {
        _client.Initialize();
    }

    /// <summary>
    /// Applies the supplied playback state to the Discord Rich Presence.
    /// </summary>
    public async Task UpdatePresenceAsync(Audio currentSong, TimeSpan currentTime, bool isPlaying)
    {
        if (currentSong == null)
        {
            return;
        }

        // The caller has declared playback is live again — lift any prior clear so the
        // (re)published presence is shown. Must be reset BEFORE the first post-decision
        // SetPresence call so the suppression check sees the correct state.
        presenceSuppressed = false;

        startTime = DateTime.UtcNow - currentTime;

        var imageKey = await _albumArtResolver(currentSong);

        var filename = Path.GetFileNameWithoutExtension(currentSong.Filename);
        ParseArtistAndSong(filename, out var artist, out var song);

        var presenceInfo = new RichPresenceInfo
        {
            Details = song,
            State = artist,
            Start = isPlaying ? startTime : null,
            End = isPlaying ? startTime + currentSong.Duration : null,
            LargeImageKey = imageKey,
            LargeImageText = filename
        };

        // Re-check after the await above: ClearPresence may have landed during the CDN
        // lookup and must not be overwritten.
        if (presenceSuppressed)
        {
            return;
        }

        _client.SetPresence(presenceInfo);
    }

    public void ClearPresence()
    {
        presenceSuppressed = true;
        _client.ClearPresence();
    }

    public void Dispose()
    {
        _client.Dispose();
        httpClient.Dispose();
    }

    /// <summary>
    /// Gets the Discord Rich Presence image key for album art
    /// </summary>
    private async Task<string> GetAlbumArtImageKeyAsync(Audio currentSong)
    {
        if (currentSong.RawImageData == null)
        {
            return DefaultImageKey;
        }

        if (filenameToHashCache.TryGetValue(currentSong.Filename, out var md5Hash) &&
            imageCache.TryGetValue(md5Hash, out var cachedUrl))
        {
            return cachedUrl;
        }

        var computedHash = ComputeImageHash(currentSong.RawImageData);

        // A filename already cached (its hash evicted from the image cache) keeps its place.
        var isNewFilename = !filenameToHashCache.ContainsKey(currentSong.Filename);
        if (isNewFilename && filenameToHashCache.Count >= MaxCacheSize)
        {
            var oldestKey = filenameCacheOrder.First!.Value;
            filenameCacheOrder.RemoveFirst();
            filenameToHashCache.Remove(oldestKey);
        }

        filenameToHashCache[currentSong.Filename] = computedHash;
        if (isNewFilename)
        {
            filenameCacheOrder.AddLast(currentSong.Filename);
        }

        if (imageCache.TryGetValue(computedHash, out var existingImageKey))
        {
            return existingImageKey;
        }

        // SERENITY_DISCORD_IMAGES points the lookup at another server of <MD5>.png files.
        var imageRoot = Environment.GetEnvironmentVariable("SERENITY_DISCORD_IMAGES") ?? "https://fenvenia.com/fenvenia/serenity";
        var imageUrl = $"{imageRoot}/{computedHash}.png";
        var finalImageKey = await CheckImageExistsAsync(imageUrl) ? imageUrl : DefaultImageKey;

        if (imageCache.Count >= MaxCacheSize)
        {
            var oldestKey = imageCacheOrder.First!.Value;
            imageCacheOrder.RemoveFirst();
            imageCache.Remove(oldestKey);
        }

        imageCache[computedHash] = finalImageKey;
        imageCacheOrder.AddLast(computedHash);

        return finalImageKey;
    }

    /// <summary>
    /// Computes the hash of an image as an upper-case MD5 hex string
    /// </summary>
    private string ComputeImageHash(byte[] imageData)
    {
        var hash = MD5.HashData(imageData);

        return BitConverter.ToString(hash).Replace("-", "").ToUpper();
    }

    /// <summary>
    /// Checks whether the image exists at the given URL
    /// </summary>
    private async Task<bool> CheckImageExistsAsync(string imageUrl)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, imageUrl);
            
            using var response = await httpClient.SendAsync(request);

            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the filename into artist and song supporting filenames containing " - "
    /// </summary>
    internal static void ParseArtistAndSong(string filename, out string artist, out string song)
    {
        var separatorIndex = filename.IndexOf(" - ", StringComparison.Ordinal);

        if (separatorIndex == -1)
        {
            artist = filename;
            song = filename;
            return;
        }

        artist = filename[..separatorIndex];
        song = filename[(separatorIndex + 3)..];
    }
}
