/*
 * Each test starts a FakeServer and an AccountClient pointed at it, then scripts the server's
 * answers by matching the logged request lines. It then drives LoginViewModel, RegisterViewModel
 * or the client directly. The server log shows whether any request was sent, so form validation
 * can be checked to stop before the network. Sign-in results are followed through the client's
 * CurrentAccount, its SessionChanged event and the session file at AppPaths.Session, which a
 * second client restores from and sign-out removes. Dispose shuts the client before the server.
 */
using System.IO;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Services.AccountServer;
using Serenity.Launcher.Services.Contracts;
using Serenity.Launcher.ViewModels;

namespace Serenity.Launcher.Tests;

/// <summary>Sign-in and account creation through their view models over the account client.</summary>
[Collection("Kept session")]   // both sign in, so both write or clear the one kept-session file
public sealed class AccountTests : IDisposable
{
    private readonly FakeServer _server = new();
    private readonly AccountClient _client;

    /// <summary>
    /// The client gets a config holding the fake server's address and a log that drops everything.
    /// </summary>
    public AccountTests() => _client = new AccountClient(new LauncherConfig(_server.Uri), new NullLog());

    [Fact]
    public async Task SignInValidatesThenSignsInKeepsRestoresAndSignsOut()
    {
        // Order matters here: the arm for the "wrong" password must come before the general login
        // arm, which would otherwise match it too.
        _server.Answer = line => line switch
        {
            _ when line.StartsWith("POST v1/auth/login") && line.Contains("\"wrong\"")
                => (401, TestData.Error("INVALID_CREDENTIALS", "Wrong email, username or password.")),
            _ when line.StartsWith("POST v1/auth/login") => (200, $$"""{"session":"s1","account":{{TestData.Account}}}"""),
            _ when line.StartsWith("GET v1/auth/me Bearer s1") => (200, $$"""{"account":{{TestData.Account}}}"""),
            _ => (200, "{}"),
        };
        var changes = 0;
        _client.SessionChanged += (_, _) => changes++;
        var login = new LoginViewModel(_client, new Browser(), new LauncherConfig(_server.Uri), () => { });

        // With empty fields, sign-in stops at validation and nothing reaches the server.
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Equal(("Enter your email or username.", "Enter your password."), (login.IdentifierError, login.PasswordError));
        Assert.Empty(_server.Log);

        (login.Identifier, login.Password) = (" mira ", "wrong");
        // The identifier is typed with spaces around it. The 401's message is shown as the form
        // error, and nobody is signed in.
        await login.SignInCommand.ExecuteAsync(null);
        Assert.Equal("Wrong email, username or password.", login.FormError);
        Assert.Null(_client.CurrentAccount);

        login.Password = "right";
        await login.SignInCommand.ExecuteAsync(null);
        // The identifier sent to the server is trimmed to "mira".
        Assert.Contains("""{"identifier":"mira","password":"right"}""", _server.Log.Last());
        // The handle and uid come from the account JSON and the password field is cleared.
        // SessionChanged has fired once across everything so far.
        Assert.Equal(("Mira", 42, "", 1), (_client.CurrentAccount?.Handle, _client.CurrentAccount?.Uid, login.Password, changes));
        Assert.Equal("s1", File.ReadAllText(AppPaths.Session));

        using var next = new AccountClient(new LauncherConfig(_server.Uri), new NullLog());
        // A second client reads the kept token and restores the same account, answered by the GET
        // v1/auth/me arm.
        Assert.True(await next.RestoreAsync());
        Assert.Equal(_client.CurrentAccount, next.CurrentAccount);

        // Sign-out sends one logout carrying the token and deletes the file, so a later restore
        // finds nothing.
        await next.SignOutAsync();
        Assert.Null(next.CurrentAccount);
        Assert.False(File.Exists(AppPaths.Session));
        Assert.Equal(1, _server.Count("POST v1/auth/logout Bearer s1"));
        Assert.False(await next.RestoreAsync());
    }

    [Fact]
    public async Task SignInWithoutRememberKeepsNothingAndAnUnverifiedEmailSaysSo()
    {
        _server.Answer = line => line.Contains("\"new\"")
            ? (403, TestData.Error("EMAIL_NOT_VERIFIED", "Verify your email first."))
            : (200, $$"""{"session":"s2","account":{{TestData.Account}}}""");

        // A 403 with EMAIL_NOT_VERIFIED maps to NeedsVerification and keeps the server's message.
        var unverified = await _client.SignInAsync("new", "pw", remember: true);
        Assert.Equal((AuthOutcome.NeedsVerification, "Verify your email first."), (unverified.Outcome, unverified.Message));
        // With remember set to false, a successful sign-in writes no session file.
        Assert.True((await _client.SignInAsync("mira", "pw", remember: false)).Succeeded);
        Assert.False(File.Exists(AppPaths.Session));
    }

    [Fact]
    public async Task RegisterValidatesFieldsThenReportsEachOutcome()
    {
        // The lambda captures the answer variable, so reassigning it below changes the later
        // responses.
        var answer = (200, $$"""{"session":null,"account":{{TestData.Account}}}""");
        _server.Answer = _ => answer;
        var register = new RegisterViewModel(_client, new Browser(), new LauncherConfig(_server.Uri), () => { });

        (register.Username, register.Email, register.Password, register.ConfirmPassword) = ("a!", "mira@", "short", "short");
        // Every field is invalid except the confirmation, which matches the password, and leaving
        // the terms unaccepted is also an error.
        await register.RegisterCommand.ExecuteAsync(null);
        Assert.NotNull(register.UsernameError);
        Assert.NotNull(register.EmailError);
        Assert.Equal("Use at least 12 characters.", register.PasswordError);
        Assert.Null(register.ConfirmError);
        Assert.NotNull(register.TermsError);

        (register.Username, register.Email, register.Password, register.ConfirmPassword, register.AcceptTerms)
            = ("mira_1", "mira@example.com", "long enough pw", "long enough pw!", true);
        // Now only the confirmation differs, by a trailing "!", and still no request is sent.
        await register.RegisterCommand.ExecuteAsync(null);
        Assert.Equal("Passwords don't match.", register.ConfirmError);
        Assert.Empty(_server.Log);

        register.ConfirmPassword = register.Password;
        await register.RegisterCommand.ExecuteAsync(null);
        // The confirmation and terms are not part of the request body.
        Assert.Contains("""{"username":"mira_1","email":"mira@example.com","password":"long enough pw"}""", _server.Log.Last());
        // A null session in the reply leaves no signed-in account and shows a message asking the
        // user to verify their email.
        Assert.Contains("verify your email", register.FormInfo);
        Assert.Null(_client.CurrentAccount);

        answer = (409, TestData.Error("USERNAME_TAKEN", "That username is taken."));
        (register.Password, register.ConfirmPassword) = ("long enough pw", "long enough pw");
        await register.RegisterCommand.ExecuteAsync(null);
        // The 409's message becomes the form error and clears the earlier info message.
        Assert.Equal(("That username is taken.", null), (register.FormError, register.FormInfo));

        answer = (200, $$"""{"session":"s3","account":{{TestData.Account}}}""");
        await register.RegisterCommand.ExecuteAsync(null);
        // With a session in the reply the client is signed in, the password is cleared and the
        // form error is reset.
        Assert.Equal(("mira", "", null), (_client.CurrentAccount?.Username, register.Password, register.FormError));
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
    }
}
