using Serenity.Models;

namespace Serenity.Services;

public interface IDiscordService : IDisposable
{
    void Initialize();

    Task UpdatePresenceAsync(Audio currentSong, TimeSpan currentTime, bool isPlaying);

    void ClearPresence();
}

/// <summary>
/// The connection to the Discord client that carries the presence.
/// </summary>
public interface IRichPresenceClient : IDisposable
{
    void Initialize();

    void SetPresence(RichPresenceInfo presence);

    void ClearPresence();
}
