using Serenity.Models;

namespace Serenity.Services;

/// <summary>
/// Owns the playback queue and decides the next track for each random mode. The mode values
/// mirror RandomType: 0 = Next, 1 = Random, 2 = No-repeat.
/// </summary>
public sealed class PlaybackQueue
{
    /// <summary>
    /// Must return an index in [0, count). It is injectable so tests can fix the choice.
    /// </summary>
    private readonly Func<int, int> _randomIndex;
    private List<Audio> _tracks = [];
    private readonly List<string> _history = [];

    public PlaybackQueue(Func<int, int>? randomIndex = null)
    {
        var rng = new Random();
        _randomIndex = randomIndex ?? (count => rng.Next(count));
    }

    public IReadOnlyList<Audio> Tracks => _tracks;

    public Audio? Current { get; private set; }

    public int RandomMode { get; set; }

    public IReadOnlyList<string> History => _history;

    /// <summary>
    /// The last history entry is the current track, so going back needs a second entry.
    /// </summary>
    public bool CanGoToPrevious => _history.Count > 1;

    /// <summary>
    /// Copies the sequence, and null gives an empty queue.
    /// </summary>
    public void SetTracks(IEnumerable<Audio>? tracks) => _tracks = tracks?.ToList() ?? [];

    public void SetCurrent(Audio track) => Current = track;

    public void RecordStarted(Audio track, bool addToHistory = true)
    {
        Current = track;
        track.HasPlayed = true;

        if (addToHistory)
        {
            _history.Add(track.Source);
        }
    }

    public Audio? GetNext()
    {
        if (_tracks.Count == 0)
        {
            return null;
        }

        // Unknown modes return null.
        return RandomMode switch
        {
            (int)RandomType.Next => NextSequential(),
            (int)RandomType.Random => _tracks[_randomIndex(_tracks.Count)],
            (int)RandomType.NoRepeat => NextNoRepeat(),
            _ => null
        };
    }

    private Audio? NextSequential()
    {
        if (Current is null)
        {
            return _tracks[0];
        }

        // Audio does not override Equals, so this finds only the same instance.
        var currentIdx = _tracks.IndexOf(Current);

        // Unknown current or already at the end: wrap to the first track.
        if (currentIdx < 0 || currentIdx >= _tracks.Count - 1)
        {
            return _tracks[0];
        }

        return _tracks[currentIdx + 1];
    }

    private Audio NextNoRepeat()
    {
        // Once every track has been played, start a fresh round first. Done even for a single
        // queued track, where the loop below could never make progress.
        if (_tracks.All(t => t.HasPlayed))
        {
            foreach (var track in _tracks)
            {
                track.HasPlayed = false;
            }
        }

        // Best-effort avoidance of immediate repeats; bounded so it always terminates.
        var retries = 0;
        // After Count * 2 draws, the last pick is returned even if it was already played, so a
        // repeat is possible.
        var maxRetries = _tracks.Count * 2;
        Audio next;
        do
        {
            next = _tracks[_randomIndex(_tracks.Count)];
            retries++;
        }
        while (next.HasPlayed && retries < maxRetries);

        return next;
    }

    public Audio? GetPrevious()
    {
        if (_history.Count < 2)
        {
            return null;
        }

        // Both the current and the previous entries are dropped, so history [A, B, C] returns B
        // and leaves [A]. Returns null when B's source is no longer queued.
        _history.RemoveAt(_history.Count - 1);
        var previousSource = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        return _tracks.FirstOrDefault(t => t.Source == previousSource);
    }

    public void Reset()
    {
        foreach (var track in _tracks)
        {
            track.HasPlayed = false;
        }

        _history.Clear();
    }
}
