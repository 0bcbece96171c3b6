/*
 * Backs a sign-in form: the view binds identifier, password and remember-me, and the generated
 * sign-in command checks the two fields locally before passing them to the auth service. Each
 * field's change hook clears that field's error as soon as the user edits it. A failed result's
 * message goes to a form-wide error. The create-account and forgot-password commands hand off to
 * an injected callback and to the browser service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Services.Contracts;

namespace Serenity.Launcher.ViewModels;

/// <summary>Drives <see cref="Views.LoginView"/>: sign‑in, validation, forgot.</summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private readonly IAuthService auth;
    private readonly IBrowserService browser;
    private readonly LauncherConfig config;
    private readonly Action showRegister;

    public LoginViewModel(
        IAuthService auth,
        IBrowserService browser,
        LauncherConfig config,
        Action showRegister)
    {
        this.auth = auth;
        this.browser = browser;
        this.config = config;
        this.showRegister = showRegister;

        Identifier = string.Empty;
        Password = string.Empty;
        Remember = true;
    }

    public string ServerHost => config.DisplayHost;

    public string Version => AppInfo.Version;

    [ObservableProperty]
    private string identifier;

    [ObservableProperty]
    private string password;

    [ObservableProperty]
    private bool remember;

    [ObservableProperty]
    private string? identifierError;

    [ObservableProperty]
    private string? passwordError;

    [ObservableProperty]
    private string? formError;

    partial void OnIdentifierChanged(string value) => IdentifierError = null;

    partial void OnPasswordChanged(string value) => PasswordError = null;

    /// <summary>
    /// With concurrent executions off, the generated command stays disabled while a sign-in is
    /// pending, so repeated clicks do not send parallel requests; the token lets the command's
    /// cancellation end the wait.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SignInAsync(CancellationToken ct)
    {
        FormError = null;
        // A whitespace-only identifier counts as missing, but the password only has to be
        // non-empty, so a password of spaces passes this check as typed.
        IdentifierError = string.IsNullOrWhiteSpace(Identifier) ? "Enter your email or username." : null;
        PasswordError = string.IsNullOrEmpty(Password) ? "Enter your password." : null;
        if (IdentifierError is not null || PasswordError is not null)
        {
            return;
        }

        var result = await auth.SignInAsync(Identifier, Password, Remember, ct);
        if (result.Succeeded)
        {
            // Only the password is cleared on success; because the value changes, the change hook
            // also runs and resets its error.
            Password = string.Empty;
            return;
        }

        FormError = result.Message;
    }

    [RelayCommand]
    private void CreateAccount() => showRegister();

    [RelayCommand]
    private void ForgotPassword() => browser.OpenWebsite("/forgot-password");
}
