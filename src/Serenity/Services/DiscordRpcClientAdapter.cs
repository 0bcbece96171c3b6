using DiscordRPC;

namespace Serenity.Services;

/// <summary>
/// Carries the presence to the local Discord client over its RPC pipe (DiscordRichPresence).
/// The Discord application id comes from the environment variable SERENITY_DISCORD_APP_ID; an
/// application id is public, not a secret. Without a running Discord client nothing is shown.
/// </summary>
public sealed class DiscordRpcClientAdapter : IRichPresenceClient
{
    /// <summary>Used when SERENITY_DISCORD_APP_ID is not set: no registered application.</summary>
    private const string DefaultApplicationId = "0";

    private readonly DiscordRpcClient _client;

    public DiscordRpcClientAdapter()
    {
        var applicationId = Environment.GetEnvironmentVariable("SERENITY_DISCORD_APP_ID");
        _client = new DiscordRpcClient(string.IsNullOrWhiteSpace(applicationId) ? DefaultApplicationId : applicationId);
    }

    public void Initialize() => _client.Initialize();

    public void SetPresence(RichPresenceInfo presence)
    {
        _client.SetPresence(new RichPresence
        {
            Details = presence.Details,
            State = presence.State,
            Timestamps = new Timestamps { Start = presence.Start, End = presence.End },
            Assets = new Assets
            {
                LargeImageKey = presence.LargeImageKey,
                LargeImageText = presence.LargeImageText
            }
        });
    }

    public void ClearPresence() => _client.ClearPresence();

    public void Dispose() => _client.Dispose();
}
