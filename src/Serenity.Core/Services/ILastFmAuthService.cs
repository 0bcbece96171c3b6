using Serenity.Models;

namespace Serenity.Services;

public interface ILastFmAuthService
{
    /// <summary>Gets a request token and opens the page where the user authorizes it.</summary>
    Task BeginSignInAsync();

    /// <summary>Exchanges the authorized token for a session, saves it and returns the user name.</summary>
    Task<string?> CompleteSignInAsync();

    /// <summary>Deletes the saved session of the user.</summary>
    void SignOut(string username);

    void LoadSession(string lastFMUser, string sessionFile);

    Task ScrobbleAsync(Audio audio);

    Task UpdateNowPlayingAsync(Audio audio);
}
