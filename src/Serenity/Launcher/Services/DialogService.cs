using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.Services;

/// <summary>
/// The launcher's one and only dialog.
/// Shared by whichever page needs to ask a question.
/// So every confirmation looks and behaves identically, and lives in one place.
/// A page never opens its own window.
/// It hands a request to this service, which shows its single <see cref="Current"/> request.
/// The launcher binds its own styled overlay to it and nothing else does.
/// </summary>
public sealed partial class DialogService : ObservableObject, IDialogService
{
    private TaskCompletionSource<bool>? _pending;

    [ObservableProperty]
    public partial DialogRequest? Current { get; private set; }

    public Task<bool> ShowAsync(DialogRequest request)
    {
        // An earlier question still dangling counts as No.
        // One overlay, asked one at a time.
        _pending?.TrySetResult(false);
        _pending = new TaskCompletionSource<bool>();
        Current = request;
        return _pending.Task;
    }

    [RelayCommand]
    private void Confirm() => Close(true);

    [RelayCommand]
    private void Cancel() => Close(false);

    private void Close(bool result)
    {
        Current = null;
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(result);
    }
}
