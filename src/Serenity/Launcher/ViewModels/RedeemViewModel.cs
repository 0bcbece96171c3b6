/*
 * Backs the license-key redeem form. The Redeem command is enabled only for non-blank input. It
 * normalizes the key, sends it to the license service, and shows the result as inline feedback,
 * plus a toast on success. Typing again clears an error message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

/// <summary>The redeem input.</summary>
public sealed partial class RedeemViewModel : ObservableObject
{
    private readonly ILicenseService fm;

    private readonly IToastService fn;

    public RedeemViewModel(ILicenseService licenses, IToastService toasts)
    {
        fm = licenses;
        fn = toasts;
        Key = string.Empty;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RedeemCommand))]
    public partial string Key { get; set; }

    [ObservableProperty]
    public partial string? Feedback { get; set; }

    [ObservableProperty]
    public partial FeedbackKind FeedbackKind { get; set; }

    private bool CanRedeem() => !string.IsNullOrWhiteSpace(Key);

    [RelayCommand(CanExecute = nameof(CanRedeem), AllowConcurrentExecutions = false)]
    private async Task RedeemAsync(CancellationToken ct)
    {
        Feedback = null;
        FeedbackKind = FeedbackKind.None;

        // Normalize before sending so the field reads cleanly after redeeming too.
        string normalized = LicenseKey.Normalize(Key);
        // Writes back only a changed, non-empty normalized key, so if normalizing empties the
        // input the user's text stays in the field.
        if (normalized != Key && normalized.Length > 0)
        {
            // Setting Key raises OnKeyChanged, which does nothing here because the feedback was
            // already reset above.
            Key = normalized;
        }

        RedeemResult result = await fm.RedeemAsync(normalized, ct);
        Feedback = result.Message;
        FeedbackKind = result.Succeeded ? FeedbackKind.Success : FeedbackKind.Error;

        if (result.Succeeded)
        {
            // Clearing Key disables the command through CanRedeem. OnKeyChanged keeps the success
            // feedback because it only clears errors.
            Key = string.Empty;
            fn.Show("License redeemed", result.Message, ToastKind.Success);
        }
    }

    partial void OnKeyChanged(string value)
    {
        if (FeedbackKind == FeedbackKind.Error)
        {
            Feedback = null;
            FeedbackKind = FeedbackKind.None;
        }
    }
}
