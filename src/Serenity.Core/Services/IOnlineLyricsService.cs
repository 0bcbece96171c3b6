namespace Serenity.Services;

public interface IOnlineLyricsService
{
    /// <summary>Null when nothing is found or the lookup fails.</summary>
    Task<OnlineLyricsResult?> FetchAsync(LyricsQuery query, CancellationToken cancellationToken);
}
