/*
 * Runs the product page's commands. Refresh reads all of the user's licenses, keeps the best one
 * for this product and derives the page state from it. Launch, Activate and Reset PC act on that
 * license through the services and report the result in dialogs or toasts. Launch always ends by
 * calling Refresh. Both the launch mismatch dialog and the Reset PC command end in the same core
 * reset step, and RaiseDerived tells bindings to reread the computed properties.
 */
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

public sealed partial class ProductDetailsViewModel
{
    /// <summary>Reads the user's license for this product.</summary>
    [RelayCommand]
    private async Task RefreshAsync(CancellationToken ct)
    {
        try
        {
            var licenses = await _licenses.GetLicensesAsync(ct);
            // BestFor receives every license the service returned and selects by this product's
            // slug, so one call serves any product page.
            License = Entitlements.BestFor(Product.Slug, licenses);
            State = Entitlements.StateOf(Product, License);
            LoadError = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other failures keep the previously loaded License and State and only set the error,
            // which LaunchBlockedReason then shows instead of its usual wording.
            LoadError = Errors.For(ex, "We couldn't load your license. Try again.");
        }

        // Reached after success or a handled failure. Cancellation propagates past the catch, so a
        // cancelled refresh leaves IsLoading and the derived text as they were.
        IsLoading = false;
        // License, State, IsLoading and LoadError notify on their own. The computed getters in the
        // State part update only through this call.
        RaiseDerived();
    }

    /// <summary>Verifies the license through the launch service and reports the outcome. PC-locks on first success.</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task LaunchAsync(CancellationToken ct)
    {
        if (License == null) return;
        RaiseDerived();

        try
        {
            var result = await _launch.LaunchAsync(License, ct);
            switch (result.Outcome)
            {
                case LaunchOutcome.Verified:
                    await _dialogs.ShowAsync(new DialogRequest(
                        "Ready on this PC", result.Message, "Done",
                        Tone: DialogTone.Success));
                    break;

                case LaunchOutcome.PcMismatch:
                    // With no NextSelfResetAt the user is offered the reset at once. With a date,
                    // the dialog only says when the self-reset opens.
                    if (result.NextSelfResetAt is null)
                    {
                        // Inaction is safe, so this is a plain confirm, not a destructive one.
                        var reset = await _dialogs.ShowAsync(new DialogRequest(
                            "Locked to another PC",
                            $"{result.Message} You can move your account to this PC once every 7 days.",
                            "Reset PC lock", "Cancel",
                            Tone: DialogTone.Warning,
                            Icon: "Icon.LockClosed"));
                        // Goes straight to the core step because this dialog already served as the
                        // confirmation.
                        if (reset) await ResetPcCoreAsync(ct);
                    }
                    else
                    {
                        await _dialogs.ShowAsync(new DialogRequest(
                            "Locked to another PC",
                            $"Your account is locked to another PC. Your next self-reset is available {TimeText.DateTime(result.NextSelfResetAt)}. Contact support if you need it sooner.",
                            "OK",
                            Tone: DialogTone.Warning,
                            Icon: "Icon.LockClosed"));
                    }
                    break;

                default:
                    await _dialogs.ShowAsync(new DialogRequest("Can't launch", result.Message, "OK",
                        Tone: DialogTone.Warning));
                    break;
            }
        }
        finally
        {
            // Runs for every outcome, and also when the launch or a dialog throws, so the page
            // rereads the license after each attempt.
            await RefreshAsync(ct);
        }
    }

    /// <summary>Starts an Unredeemed license's time. Asks first; it can't be undone.</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ActivateAsync(CancellationToken ct)
    {
        if (License == null) return;

        var confirmed = await _dialogs.ShowAsync(new DialogRequest(
            $"Activate {License.PlanLabel} now?",
            $"Your {License.PlanLabel} of {License.ProductName} starts as soon as you activate it.",
            "Activate", "Cancel",
            Destructive: false, Tone: DialogTone.Neutral, Icon: "Icon.Licenses"));
        if (!confirmed) return;

        // Only the license id is sent. The toast title and kind follow Succeeded, and the
        // service's message is shown either way.
        var result = await _licenses.ActivateOwnedAsync(License.Id, ct);
        _toasts.Show(result.Succeeded ? "License activated" : "Couldn't activate", result.Message,
            result.Succeeded ? ToastKind.Success : ToastKind.Error);
    }

    /// <summary>Clears the lock so the next launch locks to that PC instead.</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ResetPcAsync(CancellationToken ct)
    {
        if (License == null) return;

        var confirmed = await _dialogs.ShowAsync(new DialogRequest(
            "Reset PC lock?",
            "Your account unlocks and locks again to the next PC you launch from, for all your licenses. You can do this once every 7 days.",
            "Reset PC lock", "Cancel",
            Destructive: false, Tone: DialogTone.Neutral, Icon: "Icon.Refresh"));
        if (!confirmed) return;

        await ResetPcCoreAsync(ct);
    }

    /// <summary>
    /// Shared by ResetPcAsync, after its own confirm, and by the launch mismatch path, so neither
    /// asks twice.
    /// </summary>
    private async Task ResetPcCoreAsync(CancellationToken ct)
    {
        if (License == null) return;

        // No license id is passed, which matches the confirm text: the lock is per account and
        // covers all licenses.
        var result = await _licenses.ResetPcAsync(ct);
        _toasts.Show(result.Succeeded ? "PC lock reset" : "Couldn't reset", result.Message,
            result.Succeeded ? ToastKind.Success : ToastKind.Error);
    }

    [RelayCommand]
    private void Back() => _nav.Back();

    [RelayCommand]
    private void ViewLicense() => _nav.ShowSection(Section.Licenses);

    [RelayCommand]
    private void OpenStore() => _browser.OpenWebsite("/store");

    /// <summary>Recomputes values that depend on the license, after it changes.</summary>
    private void RaiseDerived()
    {
        // Keep this list in step with the computed properties in the State part, or a property
        // left out will show stale values after a refresh.
        foreach (var name in new[]
        {
            nameof(LicenseText), nameof(ActivatedText), nameof(ExpiresText), nameof(RemainingText),
            nameof(PcText), nameof(CanLaunch), nameof(HasLicense), nameof(CanActivate), nameof(CanResetPc),
            nameof(LaunchBlockedReason), nameof(ShowStoreLink),
        })
            OnPropertyChanged(name);
    }
}
