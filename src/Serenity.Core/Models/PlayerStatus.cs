/*
 * Holds the player state that the UI binds to: the current track, position, total duration,
 * artwork and the paused, playing and stopped flags. Setters store a value and raise
 * PropertyChanged only when it differs from the stored one, so repeated writes from a timer cost
 * nothing. IsPausedOrPlaying has no field of its own and is refreshed by the IsPaused and
 * IsPlaying setters. IsSeeking raises no event itself; it only holds back the CurrentSongTime
 * notification while the slider is being dragged.
 */
using System.ComponentModel;
using Avalonia.Media.Imaging;

namespace Serenity.Models;

public class PlayerStatus : INotifyPropertyChanged
{
    private Audio? currentSong;
    private TimeSpan currentSongTime;
    private TimeSpan totalDuration;
    private Bitmap? image;
    private bool isPaused;
    private bool isPlaying;
    private bool isPlayListPopulated;
    private bool isStopped;
    private bool canGoToPrevious;
    private bool isSeeking;
    private int random;

    public Audio? CurrentSong
    {
        get => currentSong;

        set
        {
            // Audio does not override equality, so this compares references: assigning a different
            // Audio object with the same source still notifies.
            if (currentSong == value)
            {
                return;
            }

            currentSong = value;
            NotifyPropertyChanged(nameof(CurrentSong));
        }
    }

    /// <summary>
    /// Bound by the position slider. Notifications are suppressed mid-drag, so the slider only
    /// follows the timer while idle and re-syncs on release.
    /// </summary>
    public TimeSpan CurrentSongTime
    {
        get => currentSongTime;

        set
        {
            if (currentSongTime == value)
            {
                return;
            }

            // The value is stored even while seeking, so the getter always reports the latest
            // timer position; only the event is held back.
            currentSongTime = value;

            if (!isSeeking)
            {
                NotifyPropertyChanged(nameof(CurrentSongTime));
            }
        }
    }

    public bool IsSeeking
    {
        get => isSeeking;
        // This is a plain setter with no event, so clearing the flag does not republish
        // CurrentSongTime; the slider catches up on the next write that carries a different value.
        set => isSeeking = value;
    }

    public Bitmap? Image
    {
        get => image;

        set
        {
            // Compared by reference, so a new Bitmap decoded from the same bytes still counts as a
            // change.
            if (image == value)
            {
                return;
            }

            image = value;
            NotifyPropertyChanged(nameof(Image));
        }
    }

    public bool IsPaused
    {
        get => isPaused;

        set
        {
            if (isPaused == value)
            {
                return;
            }

            isPaused = value;
            NotifyPropertyChanged(nameof(IsPaused));
            // IsPausedOrPlaying is computed from both flags, so both setters must raise it or
            // bindings to it would go stale.
            NotifyPropertyChanged(nameof(IsPausedOrPlaying));
        }
    }

    /// <summary>
    /// For example, paused true and playing false gives true; only both false gives false.
    /// </summary>
    public bool IsPausedOrPlaying => IsPaused || IsPlaying;

    public bool CanGoToPrevious
    {
        get => canGoToPrevious;

        set
        {
            if (canGoToPrevious == value)
            {
                return;
            }

            canGoToPrevious = value;
            NotifyPropertyChanged(nameof(CanGoToPrevious));
        }
    }

    public bool IsPlaying
    {
        get => isPlaying;

        set
        {
            if (isPlaying == value)
            {
                return;
            }

            isPlaying = value;
            NotifyPropertyChanged(nameof(IsPlaying));
            NotifyPropertyChanged(nameof(IsPausedOrPlaying));
        }
    }

    public bool IsPlayListPopulated
    {
        get => isPlayListPopulated;

        set
        {
            if (isPlayListPopulated == value)
            {
                return;
            }

            isPlayListPopulated = value;
            NotifyPropertyChanged(nameof(IsPlayListPopulated));
        }
    }

    public bool IsStopped
    {
        get => isStopped;

        set
        {
            if (isStopped == value)
            {
                return;
            }

            isStopped = value;
            NotifyPropertyChanged(nameof(IsStopped));
        }
    }

    public int Random
    {
        get => random;

        set
        {
            if (random == value)
            {
                return;
            }

            random = value;
            NotifyPropertyChanged(nameof(Random));
        }
    }

    public TimeSpan TotalDuration
    {
        get => totalDuration;

        set
        {
            if (totalDuration == value)
            {
                return;
            }

            totalDuration = value;
            NotifyPropertyChanged(nameof(TotalDuration));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void NotifyPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
