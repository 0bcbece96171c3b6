/*
 * Tests the licensing path with one FakeServer acting as both the account server and the licensing
 * server. Login and launcher-token requests get fixed replies, and every other line goes to the
 * licensing function each test supplies. Each launcher-token reply numbers a new token t1, t2 and
 * so on through _minted and names _licensingServer as the address to use. A test can therefore
 * count tokens, or point licensing at an address that no longer listens. Assertions cover
 * RedeemResult and LaunchResult outcomes, messages mapped from error bodies, the exact request
 * lines in the log, and the redeem and products view models.
 */
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.AccountServer;
using Serenity.Launcher.Services.AuthServer;
using Serenity.Launcher.Services.Contracts;
using Serenity.Launcher.ViewModels;

namespace Serenity.Launcher.Tests;

/// <summary>
/// The licensing jobs through AuthServerApi, its services and the view models compiled here, signed in through the account
/// client as the app joins them. As stubs/auth-server does, the licensing stand-in lists no licences and refuses the rest.
/// </summary>
[Collection("Kept session")]
public sealed class LicensingTests : IDisposable
{
    private const string Refusal = "This stand-in licensing server grants no licenses.";
    private const string NoLicenses = """{"licenses":[]}""";
    /// <summary>
    /// The common refusal: a 403 carrying code LICENSE_REFUSED and the Refusal message.
    /// </summary>
    private static readonly (int, string) Refused = (403, TestData.Error("LICENSE_REFUSED", Refusal));
    private readonly FakeServer _server = new();
    private readonly AccountClient _account;
    private readonly AuthServerApi _api;
    private readonly AuthServerLicenseService _licenses;
    /// <summary>
    /// Read each time a token is minted, so changing it before a token is fetched changes where
    /// licensing requests go.
    /// </summary>
    private Uri _licensingServer;
    /// <summary>
    /// Count of minted tokens, kept with Interlocked because requests are served on different
    /// tasks.
    /// </summary>
    private int _minted;

    public LicensingTests()
    {
        _licensingServer = _server.Uri;
        _account = new AccountClient(new LauncherConfig(_server.Uri), new NullLog());
        _api = new AuthServerApi(_account, _account, new NullLog());
        _licenses = new AuthServerLicenseService(_api);
    }

    /// <summary>Signs in, then lets <paramref name="licensing"/> answer the licensing server's requests.</summary>
    private async Task SignInAsync(Func<string, (int, string)> licensing)
    {
        _server.Answer = line => line switch
        {
            _ when line.StartsWith("POST v1/auth/login") => (200, $$"""{"session":"s1","account":{{TestData.Account}}}"""),
            _ when line.StartsWith("POST v1/auth/launcher-token Bearer s1")
                => (200, $$"""{"token":"t{{Interlocked.Increment(ref _minted)}}","expiresAt":"{{DateTimeOffset.UtcNow.AddHours(1):O}}","authServer":"{{_licensingServer}}"}"""),
            _ => licensing(line),
        };
        // Signing in with remember set to false leaves the session file shared with AccountTests
        // untouched.
        Assert.True((await _account.SignInAsync("mira", "pw", remember: false)).Succeeded);
    }

    [Fact]
    public async Task ActivateLaunchAndResetAreRefusedOnOneToken()
    {
        await SignInAsync(_ => Refused);
        var changes = 0;
        _licenses.LicensesChanged += (_, _) => changes++;

        // Activation, launch and PC reset are each refused with the server's message.
        Assert.Equal((RedeemOutcome.Rejected, Refusal), Pair(await _licenses.ActivateOwnedAsync("L1")));
        Assert.Equal(new LaunchResult(LaunchOutcome.Blocked, Refusal, null), await new AuthServerLaunchService(_api, _licenses).LaunchAsync(License()));
        Assert.Equal((RedeemOutcome.Rejected, Refusal), Pair(await _licenses.ResetPcAsync()));

        // No licence-change event fires on refusal, and all three calls share the single token t1.
        Assert.Equal((0, 1), (changes, _minted));
        // The first two log entries are the login and the token mint, so Skip(2) leaves the three
        // licensing requests, with the launch sending the PC hash as its body.
        Assert.Equal(["POST v1/me/licenses/L1/activate Bearer t1 {}", $$"""POST v1/me/licenses/L1/launch Bearer t1 {"pc":"{{PcIdentity.Hash}}"}""",
            "POST v1/me/pc/reset Bearer t1 {}"], _server.Log.Skip(2));
    }

    [Fact]
    public async Task A401MintsAFreshTokenAndRetriesOnce()
    {
        // Every request carrying t1 gets a 401. Later tokens can list licences, but nothing else
        // succeeds.
        await SignInAsync(line => line.StartsWith("GET v1/me/licenses") && !line.Contains("Bearer t1 ")
            ? (200, NoLicenses)
            : (401, TestData.Error("TOKEN_EXPIRED", "Your session expired.")));

        Assert.Empty(await _licenses.GetLicensesAsync());
        // The list request with t1 gets a 401, so token t2 is minted and the retry succeeds.
        Assert.Equal(2, _minted);

        var ex = await Assert.ThrowsAsync<AuthServerException>(() => new AuthServerCatalogService(_api).GetProductsAsync());
        // The catalog call fails with t2, mints t3, fails again and stops after that single retry,
        // surfacing the status and code in the exception.
        Assert.Equal((401, "TOKEN_EXPIRED", 3), (ex.Status, ex.Code, _minted));
    }

    [Fact]
    public async Task ErrorBodiesMapToOutcomesAndMessages()
    {
        // The cooldown instant named by both error bodies, kept for comparison.
        var next = new DateTimeOffset(2026, 1, 8, 0, 0, 0, TimeSpan.Zero);
        await SignInAsync(line => line switch
        {
            _ when line.StartsWith("POST v1/me/pc/reset")
                => (429, """{"error":{"code":"RESET_COOLDOWN","message":"Too soon.","nextSelfResetAt":"2026-01-08T00:00:00Z"}}"""),
            _ when line.StartsWith("POST v1/me/licenses/L1/launch")
                => (403, """{"error":{"code":"PC_MISMATCH","message":"Locked to another PC.","nextSelfResetAt":"2026-01-08T00:00:00Z"}}"""),
            _ => (500, "<html>oops</html>"),
        });

        // RESET_COOLDOWN gets a message built around nextSelfResetAt instead of the server's "Too
        // soon.".
        Assert.Equal((RedeemOutcome.Rejected, $"You can reset the PC lock once every 7 days. Next reset: {TimeText.DateTime(next)}."),
            Pair(await _licenses.ResetPcAsync()));
        // A 500 with an HTML body gives the generic message.
        Assert.Equal((RedeemOutcome.Rejected, "Something went wrong. Please try again."), Pair(await _licenses.ActivateOwnedAsync("L1")));
        // PC_MISMATCH becomes a PcMismatch result carrying the server's message and the next reset
        // time.
        Assert.Equal(new LaunchResult(LaunchOutcome.PcMismatch, "Locked to another PC.", next), await new AuthServerLaunchService(_api, _licenses).LaunchAsync(License()));
    }

    [Fact]
    public async Task AnUnreachableServerIsOfflineAndASilentOneTimesOut()
    {
        // The server is disposed as soon as its address is taken, so nothing answers at that
        // address.
        using (var gone = new FakeServer()) _licensingServer = gone.Uri;
        // Status 0 means the live server never replies to licensing requests.
        await SignInAsync(_ => (0, ""));
        var offline = await _licenses.ActivateOwnedAsync("L1");
        // The minted token names the closed address, so activation cannot connect and reports
        // Offline.
        Assert.Equal((RedeemOutcome.Offline, "Can't reach the licensing server. Check your connection and try again."), (offline.Outcome, offline.Message));

        _licensingServer = _server.Uri;
        await _api.LogoutAsync();   // drops the token that names the unreachable server
        // A freshly minted token now names the live server, which never answers, so redeem ends as
        // Timeout.
        Assert.Equal(RedeemOutcome.Timeout, (await _licenses.RedeemAsync("ABCD")).Outcome);
    }

    [Fact]
    public async Task RedeemViewModelNormalizesTheKeyAndReportsTheRefusal()
    {
        await SignInAsync(_ => Refused);
        var toasts = new Toasts();
        var redeem = new RedeemViewModel(_licenses, toasts);
        // Redeem is disabled before a key is typed.
        Assert.False(redeem.RedeemCommand.CanExecute(null));

        // The typed key is trimmed, uppercased and its groups joined with a dash before it is
        // sent.
        redeem.Key = " abcd efgh ";
        await redeem.RedeemCommand.ExecuteAsync(null);
        Assert.Contains("""{"key":"ABCD-EFGH"}""", _server.Log.Last());
        // The normalized key is written back to the field, and the refusal shows as inline error
        // feedback.
        Assert.Equal(("ABCD-EFGH", FeedbackKind.Error, Refusal), (redeem.Key, redeem.FeedbackKind, redeem.Feedback));
        redeem.Key = "ABCD-EFGH-1";
        // Editing the key clears the feedback.
        Assert.Equal((FeedbackKind.None, null), (redeem.FeedbackKind, redeem.Feedback));
        Assert.Empty(toasts.Shown);
    }

    [Fact]
    public async Task ProductsPageShowsEachProductWithoutALicenseAndOpensIt()
    {
        var catalogFails = false;
        // Every request except the products request answers with no licences.
        await SignInAsync(line => !line.StartsWith("GET v1/me/products") ? (200, NoLicenses)
            : catalogFails ? (500, TestData.Error("INTERNAL", "Down for now.")) : (200, """
                {"products":[{"slug":"aurora","name":"Aurora","status":"AVAILABLE","latestVersion":"1.2","plans":[]},
                             {"slug":"borealis","name":"Borealis","status":"MAINTENANCE","latestVersion":"0.9","plans":[]}]}
                """));
        var nav = new Navigator();
        var products = new ProductsViewModel(new AuthServerCatalogService(_api), _licenses, new Toasts(), TimeProvider.System, nav);
        await products.LoadCommand.ExecuteAsync(null);

        // With no licences, each card says "No license" and shows no remaining time, and
        // MAINTENANCE reads as "Under maintenance".
        Assert.Equal([("Aurora", "Available", "No license", ""), ("Borealis", "Under maintenance", "No license", "")],
            products.Cards.Select(c => (c.Name, c.AvailabilityText, c.LicenseText, c.RemainingText)));
        products.OpenCommand.Execute(products.Cards[1]);
        // Opening a card hands its product to the navigator.
        Assert.Equal("borealis", nav.Opened?.Slug);

        // Flipped before the second view model loads, so its catalog request fails.
        catalogFails = true;
        var failed = new ProductsViewModel(new AuthServerCatalogService(_api), _licenses, new Toasts(), TimeProvider.System, nav);
        await failed.LoadCommand.ExecuteAsync(null);
        Assert.Equal("Down for now.", failed.LoadError);
        // A failed load sets LoadError and is not reported as an empty catalog.
        Assert.False(failed.IsEmpty);
    }

    private static (RedeemOutcome, string) Pair(RedeemResult r) => (r.Outcome, r.Message);

    /// <summary>
    /// Builds a License from the shared JSON fixture through Map.License.
    /// </summary>
    private static License License() => Map.License(System.Text.Json.JsonDocument.Parse(TestData.License()).RootElement);

    /// <summary>
    /// Records the last product opened, and the other navigation calls do nothing.
    /// </summary>
    private sealed class Navigator : INavigator
    {
        public Product? Opened { get; private set; }

        public void OpenProduct(Product product) => Opened = product;

        public void ShowSection(Section section) { }

        public void Back() { }

        public Task SignOutAsync() => Task.CompletedTask;
    }

    public void Dispose()
    {
        // Disposed in the reverse of their creation order.
        _api.Dispose();
        _account.Dispose();
        _server.Dispose();
    }
}
