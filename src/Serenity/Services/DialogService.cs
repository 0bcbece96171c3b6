/*
 * Wraps Avalonia's storage provider for the player's file, folder and playlist dialogs, and builds
 * a small message box in code. SetMainWindow must run first: without a window each picker returns
 * null at once, and the message box falls back to an unowned window. Each picker opens in the last
 * used folder when that folder still exists. It returns local file-system paths, or null when
 * nothing was picked.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Serenity.Properties;

namespace Serenity.Services;

/// <summary>
/// File, folder and playlist pickers through the main window's storage provider, and a plain
/// message box owned by the main window.
/// </summary>
public class DialogService : IDialogService
{
    /// <summary>
    /// Filter patterns for the audio picker; the playlist pickers offer only m3u files.
    /// </summary>
    private static readonly string[] AudioPatterns =
    {
        "*.mp3", "*.flac", "*.wav", "*.m4a", "*.aac", "*.ogg", "*.wma"
    };

    private static readonly string[] PlaylistPatterns = { "*.m3u" };

    private Window? _mainWindow;

    public void SetMainWindow(Window window) => _mainWindow = window;

    public async Task<string[]?> OpenFilesAsync(string lastPath)
    {
        if (_mainWindow is null)
        {
            return null;
        }

        var files = await _mainWindow.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType(Resources.SupportedAudioFormats) { Patterns = AudioPatterns } },
            SuggestedStartLocation = await StartLocation(lastPath)
        });
        // Items with no local path are dropped, and an empty result becomes null, so callers test
        // for null alone.
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToArray();
        return paths.Length > 0 ? paths : null;
    }

    public async Task<string?> OpenFolderAsync(string lastPath)
    {
        if (_mainWindow is null)
        {
            return null;
        }

        var folders = await _mainWindow.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            SuggestedStartLocation = await StartLocation(lastPath)
        });
        // Only the first chosen folder is used.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task<string?> SavePlaylistFileAsync(string lastPath)
    {
        if (_mainWindow is null)
        {
            return null;
        }

        var file = await _mainWindow.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            DefaultExtension = "m3u",
            FileTypeChoices = new[] { new FilePickerFileType(Resources.SupportedPlaylistFormats) { Patterns = PlaylistPatterns } },
            SuggestedStartLocation = await StartLocation(lastPath)
        });
        // A cancelled save dialog gives a null file and so a null path.
        return file?.TryGetLocalPath();
    }

    public async Task<string?> LoadPlaylistFileAsync(string lastPath)
    {
        if (_mainWindow is null)
        {
            return null;
        }

        var files = await _mainWindow.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            FileTypeFilter = new[] { new FilePickerFileType(Resources.SupportedPlaylistFormats) { Patterns = PlaylistPatterns } },
            SuggestedStartLocation = await StartLocation(lastPath)
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public async Task<DialogResult> ShowMessage(string text, string caption, DialogButtons buttons, DialogIcon icon)
    {
        // Cancel is the default, so closing the window by any means other than OK, the title-bar
        // button included, reports Cancel.
        var result = DialogResult.Cancel;
        var window = new Window
        {
            Title = caption,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var ok = new Button { Content = Resources.OK, MinWidth = 70 };
        ok.Click += (_, _) => { result = DialogResult.Ok; window.Close(); };
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 5 };
        buttonRow.Children.Add(ok);
        // Any other buttons value shows OK alone.
        if (buttons == DialogButtons.OkCancel)
        {
            var cancel = new Button { Content = "Cancel", MinWidth = 70 };
            cancel.Click += (_, _) => window.Close();
            buttonRow.Children.Add(cancel);
        }

        var message = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Only the Information icon draws a glyph; other icons show the text alone.
        if (icon == DialogIcon.Information)
        {
            message.Children.Add(new TextBlock { Text = "ℹ", FontSize = 24 });
        }
        message.Children.Add(new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 400 });

        var content = new StackPanel { Margin = new Avalonia.Thickness(15), Spacing = 15 };
        content.Children.Add(message);
        content.Children.Add(buttonRow);
        window.Content = content;

        // With an owner the box is modal and centred on it, and ShowDialog completes when it
        // closes.
        if (_mainWindow is not null)
        {
            await window.ShowDialog(_mainWindow);
        }
        else
        {
            // ShowDialog needs an owner, so the window is shown plainly and its Closed event
            // completes the wait.
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }

        return result;
    }

    private async Task<IStorageFolder?> StartLocation(string lastPath)
    {
        // Every caller has already checked the main window, which is why the null-forgiving access
        // holds. An empty or missing path gives no suggested location, and the dialog then uses
        // its own default.
        return !string.IsNullOrEmpty(lastPath) && Directory.Exists(lastPath)
            ? await _mainWindow!.StorageProvider.TryGetFolderFromPathAsync(lastPath)
            : null;
    }
}
