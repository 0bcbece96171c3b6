/*
 * Plays one current track at a time through the injected audio player and mirrors its state into
 * PlayerStatus, where IsPlaying, IsPaused and IsStopped are set together as a group. Play reads
 * tags and cover art, opens the player, appends to PlayedList and saves the track as last played.
 * Pause, Resume and Stop then move between the three states. A one-second DispatcherTimer runs
 * only while playing: it copies the position, fills in a missing duration, detects the end of the
 * track and refreshes Discord presence. Player events are posted to the UI thread. The owner must
 * assign NextCommand before a track can end, because both the end event and the timer call it
 * directly.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Serenity.Models;
using Serenity.Services;
using Serenity.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace Serenity.ViewModels;

public class PlaybackViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IAudioPlayer _player;
    /// <summary>
    /// Polls the player once per second; it is started by Play, Resume and external playback, and
    /// stopped by Pause, Stop and external pauses.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// A single instance reused by GetRandomIndex for every draw.
    /// </summary>
    private readonly Random random = new();
    private readonly ISettingsService _settings;
    private readonly IDiscordService _discordService;
    private readonly IMediaFileSystem _fileSystem;

    public IAudioPlayer Player => _player;
    public PlayerStatus PlayerStatus { get; }
    /// <summary>
    /// Sources in the order Play started them, including repeats; Play sets CanGoToPrevious once it
    /// holds more than one entry.
    /// </summary>
    public List<string> PlayedList { get; } = new();

    // External dependencies wired up by the owning view
    public Action? SelectSongIfNeeded { get; set; }
    public event EventHandler<Audio>? ScrollToSongRequested;
    public event EventHandler<Audio>? TrackStarted;

    public RelayCommand PlayCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand StopCommand { get; }
    /// <summary>
    /// Assigned by the owner; MediaEnded and Timer_Tick execute it with a null-forgiving
    /// dereference, so it must be set before any track reaches its end.
    /// </summary>
    public RelayCommand? NextCommand { get; set; }
    public RelayCommand? PreviousCommand { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public PlaybackViewModel(ISettingsService settings, IDiscordService discordService,
        IAudioPlayer audioPlayer, IMediaFileSystem fileSystem)
    {
        _settings = settings;
        _discordService = discordService;
        _player = audioPlayer;
        _fileSystem = fileSystem;

        // Auto-advance when the current song finishes
        _player.MediaEnded += (s, e) =>
        {
            // Posting moves the advance onto the UI thread, where the commands and PlayerStatus
            // are changed.
            Dispatcher.UIThread.Post(() => NextCommand!.Execute(null));
        };

        // Keep UI in sync when playback changes (e.g., keyboard shortcuts)
        _player.IsPlayingChanged += (s, e) =>
        {
            // Compares the player's real state with PlayerStatus on the UI thread instead of
            // trusting the event's sender.
            Dispatcher.UIThread.Post(SyncPlaybackState);
        };

        // Initialize PlayerStatus with basic data
        PlayerStatus = new PlayerStatus
        {
            CurrentSong = new Audio { Filename = "", Duration = TimeSpan.Zero },
            TotalDuration = TimeSpan.Zero,
            Random = _settings.Random,
            IsPlaying = false,
            IsPaused = false,
            IsStopped = true
        };

        // Initialize timer
        _timer = new DispatcherTimer();
        // Position display, end detection and Discord updates all advance at this one-second
        // granularity.
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += Timer_Tick;

        // Initialize commands
        PlayCommand = new RelayCommand(() =>
        {
            // A click resumes paused playback instead of restarting the
            // selected track from position 0.
            if (PlayerStatus.IsPaused)
            {
                Resume();
                return;
            }
            // Selecting a track while playing switches tracks
            if (PlayerStatus.IsPlaying)
            {
                // Stop resets the timer, the position and presence before the newly selected track
                // is opened by Play.
                Stop();
                SelectSongIfNeeded?.Invoke();
                Play();
                return;
            }

            SelectSongIfNeeded?.Invoke();
            Play();
        }, () => PlayerStatus.IsPlayListPopulated);

        PauseCommand = new RelayCommand(
            () => Pause(),
            () => PlayerStatus.IsPlaying);

        StopCommand = new RelayCommand(
            () => Stop(),
            () => PlayerStatus.IsPlaying || PlayerStatus.IsPaused);

        // Initialize Discord service
        _discordService.Initialize();

        // Set default album art
        SetDefaultAlbumArt();
    }

    /// <summary>
    /// Returns silently when there is no source. A missing file is marked invalid and returns with
    /// all state flags untouched. Passing false leaves PlayedList and CanGoToPrevious as they were.
    /// </summary>
    public void Play(bool addToPlayed = true)
    {
        if (PlayerStatus.CurrentSong == null || string.IsNullOrEmpty(PlayerStatus.CurrentSong.Source))
        {
            return;
        }

        if (!_fileSystem.Exists(PlayerStatus.CurrentSong.Source))
        {
            PlayerStatus.CurrentSong.IsValid = false;
            return;
        }

        // Runs before Open so that TrackName, TrackArtist and RawImageData are filled in for the
        // system media controls.
        LoadSongMetadata(PlayerStatus.CurrentSong);

        var audio = PlayerStatus.CurrentSong;
        // This fallback applies when tag loading failed and left the name blank: a Filename of
        // "Artist - Song.mp3" yields "Artist - Song".
        string trackName = string.IsNullOrWhiteSpace(audio.TrackName)
            ? Path.GetFileNameWithoutExtension(audio.Filename)
            : audio.TrackName;

        // System Media Transport Controls
        _player.Open(_fileSystem.ToPlaybackUri(audio.Source), trackName, audio.TrackArtist, audio.RawImageData);

        PlayerStatus.CurrentSong.HasPlayed = true;
        PlayerStatus.CurrentSong.IsValid = true;
        PlayerStatus.CurrentSongTime = TimeSpan.Zero;

        if (addToPlayed)
        {
            // Track the played song for back navigation
            PlayedList.Add(PlayerStatus.CurrentSong.Source);
            // After the first Play the count is 1, so this is false; the second Play makes it 2,
            // so it becomes true.
            PlayerStatus.CanGoToPrevious = PlayedList.Count > 1;
            PreviousCommand?.RaiseCanExecuteChanged();
        }

        // LastPlayed is written and saved on every track start, not only at shutdown.
        _settings.LastPlayed = PlayerStatus.CurrentSong.Source;
        _settings.Save();

        PlayerStatus.IsPlaying = true;
        PlayerStatus.IsPaused = false;
        PlayerStatus.IsStopped = false;

        PlayCommand.RaiseCanExecuteChanged();
        PauseCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();

        ScrollToSongRequested?.Invoke(this, PlayerStatus.CurrentSong);

        // The timer starts only after the player is told to play, so the first tick reads a live
        // position.
        _player.Play();
        _timer.Start();

        TrackStarted?.Invoke(this, PlayerStatus.CurrentSong);
    }

    /// <summary>
    /// Does not check the current state: calling it while stopped still sets IsPaused and stops the
    /// timer.
    /// </summary>
    public void Pause()
    {
        _player.Pause();
        _timer.Stop();

        PlayerStatus.IsPlaying = false;
        PlayerStatus.IsPaused = true;
        PlayerStatus.IsStopped = false;

        // Update Discord presence to show paused state
        if (_settings.DiscordEnabled && PlayerStatus.CurrentSong != null)
        {
            _discordService.UpdatePresenceAsync(PlayerStatus.CurrentSong, PlayerStatus.CurrentSongTime, false);
        }

        PlayCommand.RaiseCanExecuteChanged();
        PauseCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
    }

    public void Resume()
    {
        // Only a paused track resumes; the player continues from its position without reopening
        // the file or touching PlayedList.
        if (!PlayerStatus.IsPaused)
        {
            return;
        }

        PlayerStatus.IsPlaying = true;
        PlayerStatus.IsPaused = false;
        PlayerStatus.IsStopped = false;

        PlayCommand.RaiseCanExecuteChanged();
        PauseCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();

        _player.Play();
        _timer.Start();
    }

    /// <summary>
    /// Reconciles UI state with the player when playback is toggled outside
    /// the app's own buttons (system media keys, Android notification).
    /// </summary>
    private void SyncPlaybackState()
    {
        if (PlayerStatus.CurrentSong == null)
        {
            return;
        }

        // Acts only when the player and PlayerStatus disagree; the final else returns without
        // raising any command changes.
        bool playing = _player.IsPlaying;
        if (playing && !PlayerStatus.IsPlaying)
        {
            PlayerStatus.IsPlaying = true;
            PlayerStatus.IsPaused = false;
            PlayerStatus.IsStopped = false;

            // When playback starts externally, make sure the current track
            // becomes the first entry in PlayedList so that "Previous" can
            // return to it.
            if (PlayedList.Count == 0 && PlayerStatus.CurrentSong != null
                && !string.IsNullOrEmpty(PlayerStatus.CurrentSong.Source))
            {
                // Seeds the history only when it is empty, so an externally started first track
                // becomes the target for Previous.
                PlayedList.Add(PlayerStatus.CurrentSong.Source);
                PreviousCommand?.RaiseCanExecuteChanged();
            }

            _timer.Start();
        }
        else if (!playing && PlayerStatus.IsPlaying)
        {
            // IsStopped is left as it was, since an external pause keeps the track loaded.
            PlayerStatus.IsPlaying = false;
            PlayerStatus.IsPaused = true;
            _timer.Stop();

            if (_settings.DiscordEnabled)
            {
                _discordService.UpdatePresenceAsync(PlayerStatus.CurrentSong, PlayerStatus.CurrentSongTime, false);
            }
        }
        else
        {
            return;
        }

        PlayCommand.RaiseCanExecuteChanged();
        PauseCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
    }

    public void Stop()
    {
        _player.Stop();
        _timer.Stop();

        PlayerStatus.IsPlaying = false;
        PlayerStatus.IsPaused = false;
        PlayerStatus.IsStopped = true;
        // Resetting the time here means a later Play or Timer_Tick starts reporting from zero.
        PlayerStatus.CurrentSongTime = TimeSpan.Zero;

        if (_settings.DiscordEnabled)
        {
            _discordService.ClearPresence();
        }

        PlayCommand.RaiseCanExecuteChanged();
        PauseCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
    }

    public void Seek(double seconds)
    {
        // PlayerStatus.CurrentSongTime is not changed here; it picks up the new position on the
        // next tick.
        _player.Position = TimeSpan.FromSeconds(seconds);
    }

    public void LoadSongMetadata(Audio audio)
    {
        // On any failure only the shared image is reset to the default; fields already set on the
        // Audio keep their values.
        if (audio == null || string.IsNullOrEmpty(audio.Source))
        {
            SetDefaultAlbumArt();
            return;
        }

        try
        {
            using var file = _fileSystem.OpenTags(audio.Source);

            if (file is null)
            {
                SetDefaultAlbumArt();
                return;
            }

            // Tags are applied before the artwork, so if decoding the cover throws, the tag fields
            // stay set and the catch only resets the image.
            LoadTagData(file, audio);
            SetAlbumArt(file, audio);
        }
        catch (Exception)
        {
            SetDefaultAlbumArt();
        }
    }

    private void LoadTagData(TagLib.File file, Audio audio)
    {
        // The filename is split on every '-': "Artist - Title.mp3" gives ["Artist ", " Title"],
        // and part 0 is the artist fallback.
        string[]? parsedFilename = Path.GetFileNameWithoutExtension(file.Name)?.Split('-');

        audio.AlbumArtist = file.Tag.AlbumArtists.Length == 0 ? parsedFilename?[0] ?? string.Empty : file.Tag.AlbumArtists[0];
        audio.AlbumName = file.Tag.Album ?? string.Empty;
        audio.TrackArtist = file.Tag.Performers.Length == 0 ? parsedFilename?[0] ?? string.Empty : file.Tag.Performers[0];

        // Track title: tag title > filename split > first filename part
        if (!string.IsNullOrEmpty(file.Tag.Title))
        {
            audio.TrackName = file.Tag.Title;
        }
        else if (parsedFilename != null && parsedFilename.Length == 2)
        {
            // Only an exact two-part split is used this way: "A - B - C" has three parts and falls
            // through to the trimmed first part, "A".
            audio.TrackName = parsedFilename[1].Trim();
        }
        else
        {
            audio.TrackName = parsedFilename?[0]?.Trim() ?? string.Empty;
        }

        audio.TrackNumber = file.Tag.Track;
    }

    private void SetAlbumArt(TagLib.File? file, Audio audio)
    {
        byte[]? pictureData = null;

        if (file != null && file.Tag.Pictures.Length > 0)
        {
            // Only the first embedded picture is used.
            pictureData = file.Tag.Pictures[0].Data.Data;
        }

        Bitmap image;
        if (pictureData != null)
        {
            using var stream = new MemoryStream(pictureData);
            image = new Bitmap(stream);
        }
        else
        {
            // Default image from the app's assets
            var assetUri = new Uri("avares://Serenity.Core/Resources/Icon.ico");
            // Without an embedded cover the app icon is used, and RawImageData ends up null.
            image = new Bitmap(AssetLoader.Open(assetUri));
        }

        // The same Bitmap instance is assigned to both the status and the track.
        PlayerStatus.Image = image;
        audio.Image = image;

        // Raw embedded cover bytes are handed on to the system media controls.
        audio.RawImageData = pictureData;
    }

    /// <summary>
    /// Unlike SetAlbumArt, this sets only PlayerStatus.Image and leaves the track's own Image as it
    /// was.
    /// </summary>
    private void SetDefaultAlbumArt()
    {
        try
        {
            var assetUri = new Uri("avares://Serenity.Core/Resources/Icon.ico");
            var image = new Bitmap(AssetLoader.Open(assetUri));
            PlayerStatus.Image = image;
        }
        catch
        {
            // If default image fails, just leave it null - UI should handle gracefully
        }
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        if (PlayerStatus.CurrentSong == null || !PlayerStatus.IsPlaying)
        {
            return;
        }

        // Update current position from player
        PlayerStatus.CurrentSongTime = _player.Position;

        // Fill in duration from the native player if tag metadata was unavailable
        if (PlayerStatus.CurrentSong.Duration <= TimeSpan.Zero && _player.Duration > TimeSpan.Zero)
        {
            // Applies only while the track's duration is zero or negative and the player reports a
            // positive one.
            PlayerStatus.CurrentSong.Duration = _player.Duration;
        }

        // Check if song has ended by polling the position against the duration
        if (PlayerStatus.CurrentSong.Duration > TimeSpan.Zero
            && ReachedEnd(PlayerStatus.CurrentSongTime, PlayerStatus.CurrentSong.Duration))
        {
            // Runs synchronously inside the tick, so the rest of this tick reports on whatever
            // CurrentSong is after the advance.
            NextCommand!.Execute(null);
        }

        // Update Discord presence
        if (_settings.DiscordEnabled)
        {
            // Fired on every tick while playing; the returned task is not awaited.
            _discordService.UpdatePresenceAsync(PlayerStatus.CurrentSong, PlayerStatus.CurrentSongTime, true);
        }
    }

    // Within half a second of the end counts as finished.
    internal static bool ReachedEnd(TimeSpan position, TimeSpan duration)
    {
        // For a 180 s track, any position at or beyond 179.5 s counts as the end.
        return position.TotalSeconds >= duration.TotalSeconds - 0.5;
    }

    public int GetRandomIndex(int count)
    {
        // Returns a value from 0 to count - 1. A count of 0 returns 0, and a negative count makes
        // Random.Next throw.
        return random.Next(count);
    }

    public void Cleanup()
    {
        // Stop playback if active
        if (Player != null && PlayerStatus.IsPausedOrPlaying)
        {
            Stop();
        }

        // Save settings
        PersistSettings();
    }

    /// <summary>
    /// Saves the Random toggle to disk immediately.
    /// </summary>
    public void PersistSettings()
    {
        // Copies the toggle back into settings; the constructor reads it from there.
        _settings.Random = PlayerStatus.Random;
        _settings.Save();
    }

    public void Dispose()
    {
        // Stops the timer before disposing the player so that no further tick reads the disposed
        // player.
        _timer?.Stop();
        _player?.Dispose();
        _discordService?.Dispose();
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
