/*
 * Backs a create-account form: each input has a paired error property that its change hook clears
 * on edit. The register command fills every error at once, so all problems show together. Only
 * when all five checks pass are the trimmed username and email sent with the password to the auth
 * service. Success and pending verification both clear the password fields, with verification's
 * message shown as information; any other outcome shows its message as a form error.
 */
using System;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

/// <summary>Drives <see cref="Views.RegisterView"/>: create‑account validation and submit.</summary>
public sealed partial class RegisterViewModel : ObservableObject
{
    /// <summary>
    /// Whole-string match of 3 to 20 ASCII letters, digits or underscores: "ab" and "bob-1" fail,
    /// "bob_1" passes.
    /// </summary>
    private static readonly Regex UsernamePattern = new("^[A-Za-z0-9_]{3,20}$", RegexOptions.Compiled);

    private readonly IAuthService auth;
    private readonly IBrowserService browser;
    private readonly LauncherConfig config;
    private readonly Action showLogin;

    public RegisterViewModel(
        IAuthService auth,
        IBrowserService browser,
        LauncherConfig config,
        Action showLogin)
    {
        this.auth = auth;
        this.browser = browser;
        this.config = config;
        this.showLogin = showLogin;

        Username = string.Empty;
        Email = string.Empty;
        Password = string.Empty;
        ConfirmPassword = string.Empty;
    }

    public string ServerHost => config.DisplayHost;

    public string Version => AppInfo.Version;

    [ObservableProperty]
    private string username;

    [ObservableProperty]
    private string email;

    [ObservableProperty]
    private string password;

    [ObservableProperty]
    private string confirmPassword;

    [ObservableProperty]
    private bool acceptTerms;

    [ObservableProperty]
    private string? usernameError;

    [ObservableProperty]
    private string? emailError;

    [ObservableProperty]
    private string? passwordError;

    [ObservableProperty]
    private string? confirmError;

    [ObservableProperty]
    private string? termsError;

    [ObservableProperty]
    private string? formError;

    [ObservableProperty]
    private string? formInfo;

    partial void OnUsernameChanged(string value) => UsernameError = null;

    partial void OnEmailChanged(string value) => EmailError = null;

    partial void OnPasswordChanged(string value) => PasswordError = null;

    partial void OnConfirmPasswordChanged(string value) => ConfirmError = null;

    partial void OnAcceptTermsChanged(bool value) => TermsError = null;

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RegisterAsync(CancellationToken ct)
    {
        FormError = null;
        FormInfo = null;
        // The username is trimmed before matching and before sending, so " bob_1 " is accepted and
        // submitted as "bob_1".
        var username = Username.Trim();
        UsernameError = UsernamePattern.IsMatch(username)
            ? null
            : "Use 3–20 letters, numbers or underscores.";
        EmailError = IsEmail(Email) ? null : "Enter a valid email address.";
        // Length is taken from the raw password with no trimming: 11 characters fails, and
        // anything from 12 through 128 passes.
        PasswordError = Password.Length switch
        {
            < 12 => "Use at least 12 characters.",
            > 128 => "Use 128 characters or fewer.",
            _ => null,
        };

        // A mismatch is reported only once the password itself is valid, so a short password shows
        // just the length error.
        ConfirmError = PasswordError is null && ConfirmPassword != Password
            ? "Passwords don't match."
            : null;
        TermsError = AcceptTerms ? null : "Accept the Terms of Service to continue.";

        // Every field was evaluated above, so this chain only decides whether to submit; any
        // non-null error stops it before the service is called.
        if ((UsernameError ?? EmailError ?? PasswordError ?? ConfirmError ?? TermsError) is not null)
        {
            return;
        }

        var result = await auth.RegisterAsync(username, Email.Trim(), Password, ct);
        if (result.Succeeded)
        {
            Password = ConfirmPassword = string.Empty;
            return;
        }

        // A pending verification is not treated as a failure: its message goes to the info line
        // instead of the error line.
        if (result.Outcome == AuthOutcome.NeedsVerification)
        {
            Password = ConfirmPassword = string.Empty;
            FormInfo = result.Message;
            return;
        }

        FormError = result.Message;
    }

    [RelayCommand]
    private void BackToSignIn() => showLogin();

    [RelayCommand]
    private void OpenTerms() => browser.OpenWebsite("/legal/terms");

    [RelayCommand]
    private void OpenPrivacy() => browser.OpenWebsite("/legal/privacy");

    private static bool IsEmail(string value)
    {
        var trimmed = value.Trim();
        var length = trimmed.Length;
        return length >= 3 && length <= 254
            && trimmed.Contains('@')
            && MailAddress.TryCreate(trimmed, out var address)
            && address.Address == trimmed;
    }
}
