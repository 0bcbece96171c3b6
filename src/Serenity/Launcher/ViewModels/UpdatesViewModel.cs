/*
 * Backs the updates page by fetching release notes, sorting them newest first and showing them,
 * while a separate command asks the release service whether a newer version exists.
 * EnsureLoadedAsync skips the fetch after one successful load. A failed load leaves that flag
 * unset, so the next call tries again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

/// <summary>
/// The updates page: the installed version, its release notes and a check for
/// a newer one. Release notes are loaded once, on the first visit.
/// </summary>
public sealed partial class UpdatesViewModel : ObservableObject
{
    private readonly IReleaseNotesService _releases;
    private bool _loaded;

    public UpdatesViewModel(IReleaseNotesService releases)
    {
        _releases = releases;
        Notes = new ObservableCollection<ReleaseNote>();
    }

    public string CurrentVersion => _releases.CurrentVersion;
    public ObservableCollection<ReleaseNote> Notes { get; }
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? loadError;
    [ObservableProperty] private string? checkResult;
    [ObservableProperty] private string? lastChecked;

    public async Task EnsureLoadedAsync()
    {
        if (_loaded)
        {
            return;
        }

        await LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct)
    {
        IsLoading = true;
        LoadError = null;
        try
        {
            var notes = await _releases.GetReleaseNotesAsync(ct);
            Notes.Clear();
            // Sorting here puts the newest note first, whatever order the service returns them in.
            foreach (var note in notes.OrderByDescending(n => n.Date))
            {
                Notes.Add(note);
            }
            _loaded = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception text is dropped and every non-cancellation failure shows this same
            // message.
            LoadError = "Release notes couldn't be loaded.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CheckAsync(CancellationToken ct)
    {
        CheckResult = await _releases.CheckForUpdatesAsync(ct);
        // This uses local wall-clock time with hours and minutes only, so a check at 14:05 reads
        // "Checked 14:05".
        LastChecked = $"Checked {DateTime.Now:HH:mm}";
    }
}
