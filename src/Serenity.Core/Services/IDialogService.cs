namespace Serenity.Services;

public enum DialogButtons
{
    Ok,
    OkCancel
}

public enum DialogIcon
{
    Information
}

public enum DialogResult
{
    Ok,
    Cancel
}

public interface IDialogService
{
    Task<string[]?> OpenFilesAsync(string lastPath);

    Task<string?> OpenFolderAsync(string lastPath);

    Task<string?> SavePlaylistFileAsync(string lastPath);

    Task<string?> LoadPlaylistFileAsync(string lastPath);

    Task<DialogResult> ShowMessage(string text, string caption, DialogButtons buttons, DialogIcon icon);
}
