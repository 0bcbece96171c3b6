/*
 * Holds every loaded track in PlayList, kept in filename order, and the tracks that match
 * SearchText in FilteredPlayList. The view binds to FilteredPlayList. Tracks come from file or
 * folder dialogs or from a saved playlist. Each new load cancels the previous one through a shared
 * token source. Loading reads tags on the thread pool, skips sources that are already present,
 * adds tracks on the UI thread in batches of 25, then sorts and refilters the list. Search edits
 * are debounced by 100 ms. The owning view supplies the playback callbacks, the selection and the
 * current song, and it carries out the selection requests raised here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Serenity.Models;
using Serenity.Services;
using Serenity.Utilities;

namespace Serenity.ViewModels;

public class PlaylistViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly ISettingsService _settings;
    private readonly IDialogService _dialogService;
    private readonly IPlaylistService _playlistService;
    private readonly IMediaFileSystem _fileSystem;
    /// <summary>
    /// Restarted on each change to the text, so filtering runs once, 100 ms after the last
    /// keystroke.
    /// </summary>
    private readonly DispatcherTimer _searchDebounceTimer;
    private string _searchText = string.Empty;
    private string _currentDirectory = string.Empty;
    /// <summary>
    /// Shared by all load paths; starting a new load cancels the one in flight.
    /// </summary>
    private CancellationTokenSource? _loadCancellationTokenSource;

    /// <summary>
    /// Compared against the lowercased extension, so ".MP3" also matches.
    /// </summary>
    private static readonly string[] SupportedExtensions =
    {
        ".mp3", ".flac", ".wav", ".m4a", ".aac", ".ogg", ".wma"
    };

    // External dependencies wired up by the owning view
    public Action? StopPlayback { get; set; }
    public Action? PlayNext { get; set; }
    public Func<bool>? IsPlaying { get; set; }
    public IList<Audio>? SelectedSongs { get; set; }
    public Audio? CurrentSong { get; set; }
    /// <summary>
    /// True only while FilterPlaylist empties and refills FilteredPlayList; it is reset in a
    /// finally block even if that throws.
    /// </summary>
    public bool IsFiltering { get; private set; }

    public event Action<Audio?>? SelectionRequested;
    public event Action<Audio>? SelectionRestoreRequested;

    // Collections
    public ObservableCollection<Audio> PlayList { get; } = new();
    public ObservableCollection<Audio> FilteredPlayList { get; } = new();

    // Properties
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText != value)
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                OnPropertyChanged(nameof(HasSearchText));

                // Debounce search to avoid filtering on every keystroke
                _searchDebounceTimer.Stop();
                // Stopping and then starting the timer restarts its interval from zero.
                _searchDebounceTimer.Start();
            }
        }
    }

    public bool HasSearchText => !string.IsNullOrEmpty(_searchText);

    public string CurrentDirectory
    {
        get => _currentDirectory;
        set
        {
            _currentDirectory = value;
            OnPropertyChanged(nameof(CurrentDirectory));
        }
    }

    // Commands
    public RelayCommand AddAudioCommand { get; }
    public RelayCommand AddDirectoryCommand { get; }
    public RelayCommand RemoveAudioCommand { get; }
    public RelayCommand ClearPlaylistCommand { get; }
    public RelayCommand SavePlaylistCommand { get; }
    public RelayCommand LoadPlaylistCommand { get; }
    public RelayCommand ClearSearchCommand { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public PlaylistViewModel(ISettingsService settings, IDialogService dialogService,
        IPlaylistService playlistService, IMediaFileSystem fileSystem)
    {
        _settings = settings;
        _dialogService = dialogService;
        _playlistService = playlistService;
        _fileSystem = fileSystem;

        _searchDebounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _searchDebounceTimer.Tick += (s, e) =>
        {
            // The timer stops itself, so a burst of typing produces a single filter pass.
            _searchDebounceTimer.Stop();
            FilterPlaylist();
        };

        // Initialize commands
        AddAudioCommand = new RelayCommand(
            () => ExecuteAddAudio(),
            () => true);

        AddDirectoryCommand = new RelayCommand(
            () => ExecuteAddDirectory(),
            () => true);

        RemoveAudioCommand = new RelayCommand(
            () => ExecuteRemoveAudio(),
            () => FilteredPlayList.Count > 0);

        ClearPlaylistCommand = new RelayCommand(
            () => ExecuteClearPlaylist(),
            () => PlayList.Count > 0);

        SavePlaylistCommand = new RelayCommand(
            () => ExecuteSavePlaylist(),
            () => PlayList.Count > 0);

        LoadPlaylistCommand = new RelayCommand(
            () => ExecuteLoadPlaylist(),
            () => true);

        // Goes through the setter, so clearing the search is also debounced and refilters
        // afterwards.
        ClearSearchCommand = new RelayCommand(
            () => { SearchText = string.Empty; });
    }

    // Command implementations
    private async Task ExecuteAddAudio()
    {
        var files = await _dialogService.OpenFilesAsync(_settings.LastPath);
        if (files is null || files.Length == 0)
        {
            return;
        }

        _loadCancellationTokenSource?.Cancel();
        _loadCancellationTokenSource = new CancellationTokenSource();

        // LastPath is taken from the directory of the first chosen file only.
        string? directory = Path.GetDirectoryName(files[0]);
        if (!string.IsNullOrEmpty(directory))
        {
            _settings.LastPath = directory;
            _settings.Save();
        }

        await LoadAudioFilesAsync(files, _loadCancellationTokenSource.Token);
    }

    private async Task ExecuteAddDirectory()
    {
        string? directory = await _dialogService.OpenFolderAsync(_settings.LastPath);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return;
        }

        _loadCancellationTokenSource?.Cancel();
        _loadCancellationTokenSource = new CancellationTokenSource();

        _settings.LastPath = directory;
        _settings.Save();
        await LoadDirectoryAsync(directory, _loadCancellationTokenSource.Token);
    }

    private void ExecuteRemoveAudio()
    {
        if (SelectedSongs is null || SelectedSongs.Count == 0)
        {
            return;
        }

        // Snapshot the selection — SelectedItems in the owning view is live.
        var selected = SelectedSongs.ToList();

        // Remember where the removed track was, so selection can move to its
        // neighbor instead of falling back to the first track.
        int previousIndex = FilteredPlayList.IndexOf(selected[0]);
        bool removedCurrentSong = false;

        // Unfiltered: the row leaves the playlist entirely, so dispose its
        // cover art. While searching, the file stays in the playlist.
        if (FilteredPlayList.Count == PlayList.Count || _settings.DeleteRemovesFromPlaylist)
        {
            if (CurrentSong != null && selected.Contains(CurrentSong))
            {
                removedCurrentSong = true;
            }

            foreach (var audio in selected)
            {
                PlayList.Remove(audio);
                FilteredPlayList.Remove(audio);
                audio.Dispose();
            }
        }
        else
        {
            foreach (var audio in selected)
            {
                // Hidden rows stay in PlayList and reappear on the next FilterPlaylist.
                FilteredPlayList.Remove(audio);
            }
        }

        // removedCurrentSong can only be set in the deleting branch, so merely hiding the playing
        // track never stops it.
        if (removedCurrentSong && IsPlaying?.Invoke() == true)
        {
            StopPlayback?.Invoke();

            // Move on to the next track if any remain
            if (FilteredPlayList.Any())
            {
                PlayNext?.Invoke();
            }
        }
        else if (FilteredPlayList.Count > 0)
        {
            int next = previousIndex < FilteredPlayList.Count
                ? previousIndex
                : FilteredPlayList.Count - 1;
            SelectionRequested?.Invoke(FilteredPlayList[next]);
        }

        RefreshCommandStates();
    }

    private void ExecuteClearPlaylist()
    {
        // Playback stops and the selection is cleared before the tracks are disposed and the lists
        // emptied.
        StopPlayback?.Invoke();
        SelectionRequested?.Invoke(null);

        foreach (var audio in PlayList)
        {
            audio.Dispose();
        }

        PlayList.Clear();
        FilteredPlayList.Clear();
        RefreshCommandStates();
    }

    private async Task ExecuteSavePlaylist()
    {
        var fileName = await _dialogService.SavePlaylistFileAsync(_settings.LastPath);
        if (!string.IsNullOrEmpty(fileName))
        {
            // Saves the full PlayList, including tracks hidden by the search.
            _playlistService.Save(fileName, PlayList);
        }
    }

    private async Task ExecuteLoadPlaylist()
    {
        var fileName = await _dialogService.LoadPlaylistFileAsync(_settings.LastPath);
        if (!string.IsNullOrEmpty(fileName))
        {
            // Loading replaces the playlist: the current contents are stopped, disposed and
            // cleared before the new files are read.
            ExecuteClearPlaylist();
            _loadCancellationTokenSource?.Cancel();
            _loadCancellationTokenSource = new CancellationTokenSource();
            await LoadAudioFilesAsync(_playlistService.Load(fileName), _loadCancellationTokenSource.Token);
        }
    }

    internal async Task LoadDirectoryAsync(string directory, CancellationToken cancellationToken)
    {
        CurrentDirectory = directory;
        // Searches every subfolder on the thread pool, so a large tree does not block the UI
        // thread.
        string[] files = await Task.Run(
            () => Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories)
                .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLower()))
                .ToArray(), cancellationToken);

        await LoadAudioFilesAsync(files, cancellationToken);
    }

    public async Task LoadAudioFilesAsync(string[] files, CancellationToken cancellationToken)
    {
        // Track existing sources to avoid duplicates
        var seen = new HashSet<string>(PlayList.Select(a => a.Source), StringComparer.Ordinal);

        // Batch items for efficient dispatch
        var batch = new List<Audio>();

        foreach (string file in files)
        {
            // Cancellation raises OperationCanceledException to the command. Batches already
            // dispatched remain in the playlist, and the final sort is skipped.
            cancellationToken.ThrowIfCancellationRequested();

            // A path is marked as seen before its tags are read, so a file that fails to load is
            // not retried later in the same call.
            if (!seen.Add(file))
            {
                continue;
            }

            var audio = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // A null result or any exception drops that file silently.
                    using var tagFile = _fileSystem.OpenTags(file);

                    if (tagFile is null)
                    {
                        return null;
                    }

                    return new Audio
                    {
                        Filename = _fileSystem.GetDisplayName(file),
                        Source = file,
                        Duration = tagFile.Properties.Duration,
                        IsValid = true
                    };
                }
                catch
                {
                    return null;
                }
            }, cancellationToken);

            if (audio != null)
            {
                batch.Add(audio);

                // Dispatch in batches of 25 to reduce UI dispatcher load
                if (batch.Count >= 25)
                {
                    // The batch is cleared inside DispatchBatchAsync, so the count starts over
                    // from zero.
                    await DispatchBatchAsync(batch);
                }
            }
        }

        // Dispatch remaining items
        await DispatchBatchAsync(batch);

        // Sorting runs once, after the final batch, and refilters the list through SortByFilename.
        await Dispatcher.UIThread.InvokeAsync(() => SortByFilename());
        RefreshCommandStates();
    }

    private async Task DispatchBatchAsync(List<Audio> batch)
    {
        if (batch.Count == 0)
        {
            return;
        }

        // Copies the batch before clearing it, because the caller goes on refilling the same list
        // after the await.
        var toAdd = batch.ToList();
        batch.Clear();

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var audio in toAdd)
            {
                PlayList.Add(audio);
                // New tracks are checked against the current search as they arrive, so an active
                // filter stays correct during a load.
                if (MatchesSearch(audio.Filename, SearchText))
                {
                    FilteredPlayList.Add(audio);
                }
            }
        });
    }

    internal static bool MatchesSearch(string filename, string searchText)
    {
        // Blank or whitespace text matches everything. The extension is ignored, so "love" matches
        // "Lovesong.mp3" but a search for "mp3" does not match the extension.
        return string.IsNullOrWhiteSpace(searchText)
            || Path.GetFileNameWithoutExtension(filename).Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    public void SortByFilename()
    {
        // Sorts by name without the extension, ignoring case under the current culture; the
        // collection is then rebuilt in place so that bound views keep the same instance.
        var sorted = PlayList.OrderBy(a => Path.GetFileNameWithoutExtension(a.Filename), StringComparer.CurrentCultureIgnoreCase).ToList();
        PlayList.Clear();
        foreach (var audio in sorted)
        {
            PlayList.Add(audio);
        }
        // Refilters because FilteredPlayList would otherwise keep the old order.
        FilterPlaylist();
    }

    internal void FilterPlaylist()
    {
        // Remember the selection across the rebuild.
        Audio? currentSong = CurrentSong;

        IsFiltering = true;
        try
        {
            FilteredPlayList.Clear();

            // Whitespace-only search text shows the whole playlist, the same as empty text.
            IEnumerable<Audio> filtered = string.IsNullOrWhiteSpace(SearchText)
                ? PlayList
                : PlayList.Where(a => MatchesSearch(a.Filename, SearchText));

            foreach (var audio in filtered)
            {
                FilteredPlayList.Add(audio);
            }
        }
        finally
        {
            IsFiltering = false;
        }

        // Hand the restore to the view.
        if (currentSong != null && FilteredPlayList.Contains(currentSong))
        {
            SelectionRestoreRequested?.Invoke(currentSong);
        }
    }

    public void RefreshCommandStates()
    {
        AddAudioCommand.RaiseCanExecuteChanged();
        AddDirectoryCommand.RaiseCanExecuteChanged();
        RemoveAudioCommand.RaiseCanExecuteChanged();
        ClearPlaylistCommand.RaiseCanExecuteChanged();
        SavePlaylistCommand.RaiseCanExecuteChanged();
        LoadPlaylistCommand.RaiseCanExecuteChanged();
    }

    public void Dispose()
    {
        // Cancels any load that is still running so it adds no more batches after disposal.
        _loadCancellationTokenSource?.Cancel();
        _loadCancellationTokenSource?.Dispose();
        _searchDebounceTimer?.Stop();
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
