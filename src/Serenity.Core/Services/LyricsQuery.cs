using System;

namespace Serenity.Services;

/// <summary>
/// Pure DTOs for the network lyrics pipeline.
/// </summary>
// Artist + Title are the primary lookup key. Album and Duration let LrcLib's /api/get
// match against its track index; when /api/get misses, /api/search is used instead.
public sealed record LyricsQuery(string Artist, string Title, string Album, TimeSpan Duration);

/// <summary>
/// Result of a network lyrics lookup. <c>SyncedLrc</c> mirrors LrcLib's <c>syncedLyrics</c>
/// (an LRC string, possibly <c>null</c>); <c>PlainText</c> is the unsynced fallback. A result is
/// considered usable when at least one of the two carries content.
/// </summary>
public sealed record OnlineLyricsResult(string? SyncedLrc, string? PlainText)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(SyncedLrc) && string.IsNullOrWhiteSpace(PlainText);
}

/// <summary>
/// Rich-presence model carrying timestamps and an album-art image key.
/// </summary>
public sealed class RichPresenceInfo
{
    public string Details { get; init; } = string.Empty;

    public string State { get; init; } = string.Empty;

    public string LargeImageKey { get; init; } = string.Empty;

    public string LargeImageText { get; init; } = string.Empty;

    /// <summary>UTC start timestamp; emitted as the Discord "start" field so the elapsed timer counts up.</summary>
    public DateTime? Start { get; init; }

    /// <summary>UTC end timestamp; emitted as the Discord "end" field so the remaining-time timer counts down.</summary>
    public DateTime? End { get; init; }
}
