using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Serenity.Helpers;
using Serenity.Models;
using Serenity.Properties;

namespace Serenity.Services;

/// <summary>
/// Implementation of the Last.fm authentication service.
/// </summary>
public class LastFmAuthService : ILastFmAuthService
{
    private readonly LastFM lastFm;

    /// <summary>
    /// Initializes a new instance of the <see cref="LastFmAuthService"/> class.
    /// </summary>
    public LastFmAuthService()
    {
        this.lastFm = new LastFM();
    }

    /// <inheritdoc/>
    public Task BeginSignInAsync()
    {
        return lastFm.GetRequestTokenAsync();
    }

    /// <inheritdoc/>
    public async Task<string?> CompleteSignInAsync()
    {
        try
        {
            await lastFm.GetSessionAsync();
        }
        catch (HttpRequestException)
        {
            // Retry once after transient failure
            await lastFm.GetSessionAsync();
        }

        // Save the session
        string sessionPath = Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Resources.AppName),
            lastFm.SessionName);
        lastFm.SaveSession(sessionPath);

        return lastFm.SessionName;
    }

    /// <inheritdoc/>
    public void SignOut(string username)
    {
        string sessionPath = Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Resources.AppName),
            username);
        
        if (File.Exists(sessionPath))
        {
            File.Delete(sessionPath);
        }
    }

    /// <inheritdoc/>
    public void LoadSession(string lastFMUser, string sessionFile)
    {
        lastFm.LoadSession(lastFMUser, sessionFile);
    }

    /// <inheritdoc/>
    public async Task ScrobbleAsync(Audio audio)
    {
        await lastFm.ScrobbleAsync(audio);
    }

    /// <inheritdoc/>
    public async Task UpdateNowPlayingAsync(Audio audio)
    {
        await lastFm.UpdateNowPlayingAsync(audio);
    }
}
