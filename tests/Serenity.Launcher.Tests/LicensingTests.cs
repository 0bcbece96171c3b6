using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services.AccountServer;
using Serenity.Launcher.Services.AuthServer;
using Serenity.Launcher.Services.Contracts;
using Serenity.Launcher.ViewModels;

namespace Serenity.Launcher.Tests;

/// <summary>The licensing jobs through AuthServerApi and its services, signed in through the account client as the app joins them.</summary>
[Collection("Kept session")]
public sealed class LicensingTests : IDisposable
{
    private readonly FakeServer _server = new();
    private readonly AccountClient _account;
    private readonly AuthServerApi _api;
    private readonly AuthServerLicenseService _licenses;
    private Uri _licensingServer;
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
        Assert.True((await _account.SignInAsync("mira", "pw", remember: false)).Succeeded);
    }

    [Fact]
    public async Task CatalogLicensesRedeemActivateLaunchAndResetShareOneToken()
    {
        await SignInAsync(line => line switch
        {
            _ when line.StartsWith("GET v1/me/products") => (200, """
                {"products":[{"slug":"aurora","name":"Aurora","status":"AVAILABLE","latestVersion":"1.2",
                  "plans":[{"slug":"month","label":"30 days","durationSeconds":2592000}]}]}
                """),
            _ when line.StartsWith("GET v1/me/licenses") => (200, $$"""{"licenses":[{{TestData.License()}}]}"""),
            _ when line.StartsWith("POST v1/me/redeem") || line.StartsWith("POST v1/me/licenses/L1/activate")
                => (200, $$"""{"license":{{TestData.License()}}}"""),
            _ => (200, "{}"),
        });
        var changes = 0;
        _licenses.LicensesChanged += (_, _) => changes++;

        var products = await new AuthServerCatalogService(_api).GetProductsAsync();
        Assert.Equal(("Aurora", 2592000L), (products[0].Name, products[0].Plans[0].DurationSeconds));
        var license = Assert.Single(await _licenses.GetLicensesAsync());
        Assert.Equal(("aurora", LicenseStatus.Active), (license.ProductSlug, license.Status));

        var redeemed = await _licenses.RedeemAsync("ABCD-EFGH");
        Assert.Equal((true, "Aurora (30 days) is now on your account."), (redeemed.Succeeded, redeemed.Message));
        Assert.Contains("""{"key":"ABCD-EFGH"}""", _server.Log.Last());
        Assert.Equal("Aurora (30 days) is now active.", (await _licenses.ActivateOwnedAsync("L1")).Message);

        var launch = await new AuthServerLaunchService(_api, _licenses).LaunchAsync(license);
        Assert.Equal(LaunchOutcome.Verified, launch.Outcome);
        Assert.Contains($$"""{"pc":"{{PcIdentity.Hash}}"}""", _server.Log.Last());
        Assert.True((await _licenses.ResetPcAsync()).Succeeded);

        Assert.Equal(4, changes);
        Assert.Equal(1, _minted);
        Assert.Equal(6, _server.Log.Count(l => l.Contains("v1/me/") && l.Contains(" Bearer t1 ")));
    }

    [Fact]
    public async Task A401MintsAFreshTokenAndRetriesOnce()
    {
        await SignInAsync(line => line.StartsWith("GET v1/me/licenses") && !line.Contains("Bearer t1 ")
            ? (200, """{"licenses":[]}""")
            : (401, TestData.Error("TOKEN_EXPIRED", "Your session expired.")));

        Assert.Empty(await _licenses.GetLicensesAsync());
        Assert.Equal(2, _minted);

        var ex = await Assert.ThrowsAsync<AuthServerException>(() => new AuthServerCatalogService(_api).GetProductsAsync());
        Assert.Equal((401, "TOKEN_EXPIRED", 3), (ex.Status, ex.Code, _minted));
    }

    [Fact]
    public async Task ErrorBodiesMapToOutcomesAndMessages()
    {
        var next = new DateTimeOffset(2026, 1, 8, 0, 0, 0, TimeSpan.Zero);
        await SignInAsync(line => line switch
        {
            _ when line.StartsWith("POST v1/me/redeem") => (404, TestData.Error("KEY_NOT_FOUND", "That key doesn't exist.")),
            _ when line.StartsWith("POST v1/me/pc/reset")
                => (429, """{"error":{"code":"RESET_COOLDOWN","message":"Too soon.","nextSelfResetAt":"2026-01-08T00:00:00Z"}}"""),
            _ when line.StartsWith("POST v1/me/licenses/L1/launch")
                => (403, """{"error":{"code":"PC_MISMATCH","message":"Locked to another PC.","nextSelfResetAt":"2026-01-08T00:00:00Z"}}"""),
            _ when line.StartsWith("POST v1/me/licenses/L2/launch") => (403, TestData.Error("ACCOUNT_BANNED", "This account is banned.")),
            _ => (500, "<html>oops</html>"),
        });

        Assert.Equal((RedeemOutcome.Rejected, "That key doesn't exist."), Pair(await _licenses.RedeemAsync("NOPE")));
        Assert.Equal((RedeemOutcome.Rejected, $"You can reset the PC lock once every 7 days. Next reset: {TimeText.DateTime(next)}."),
            Pair(await _licenses.ResetPcAsync()));
        Assert.Equal((RedeemOutcome.Rejected, "Something went wrong. Please try again."), Pair(await _licenses.ActivateOwnedAsync("L1")));

        var launches = new AuthServerLaunchService(_api, _licenses);
        var license = Map.License(System.Text.Json.JsonDocument.Parse(TestData.License()).RootElement);
        Assert.Equal(new LaunchResult(LaunchOutcome.PcMismatch, "Locked to another PC.", next), await launches.LaunchAsync(license));
        Assert.Equal(new LaunchResult(LaunchOutcome.Blocked, "This account is banned.", null), await launches.LaunchAsync(license with { Id = "L2" }));

        static (RedeemOutcome, string) Pair(RedeemResult r) => (r.Outcome, r.Message);
    }

    [Fact]
    public async Task AnUnreachableServerIsOfflineAndASilentOneTimesOut()
    {
        using (var gone = new FakeServer()) _licensingServer = gone.Uri;
        await SignInAsync(_ => (0, ""));
        var offline = await _licenses.ActivateOwnedAsync("L1");
        Assert.Equal((RedeemOutcome.Offline, "Can't reach the licensing server. Check your connection and try again."), (offline.Outcome, offline.Message));

        _licensingServer = _server.Uri;
        await _api.LogoutAsync();   // drops the token that names the unreachable server
        Assert.Equal(RedeemOutcome.Timeout, (await _licenses.RedeemAsync("ABCD")).Outcome);
    }

    [Fact]
    public async Task RedeemViewModelNormalizesTheKeyAndReportsTheAnswer()
    {
        await SignInAsync(line => line.Contains("\"ABCD-EFGH\"")
            ? (200, $$"""{"license":{{TestData.License()}}}""")
            : (404, TestData.Error("KEY_NOT_FOUND", "That key doesn't exist.")));
        var toasts = new Toasts();
        var redeem = new RedeemViewModel(_licenses, toasts);
        Assert.False(redeem.RedeemCommand.CanExecute(null));

        redeem.Key = " abcd efgh ";
        await redeem.RedeemCommand.ExecuteAsync(null);
        Assert.Equal(("", FeedbackKind.Success, "Aurora (30 days) is now on your account."), (redeem.Key, redeem.FeedbackKind, redeem.Feedback));
        Assert.Equal(("License redeemed", ToastKind.Success), (toasts.Shown[0].Title, toasts.Shown[0].Kind));

        redeem.Key = "wxyz";
        await redeem.RedeemCommand.ExecuteAsync(null);
        Assert.Equal(("WXYZ", FeedbackKind.Error, "That key doesn't exist."), (redeem.Key, redeem.FeedbackKind, redeem.Feedback));
        redeem.Key = "WXYZ-1";
        Assert.Equal((FeedbackKind.None, null), (redeem.FeedbackKind, redeem.Feedback));
        Assert.Single(toasts.Shown);
    }

    [Fact]
    public async Task ProductsPageShowsEachProductsLicenseStateAndOpensIt()
    {
        var catalogFails = false;
        await SignInAsync(line => line switch
        {
            _ when line.StartsWith("GET v1/me/products") => catalogFails ? (500, TestData.Error("INTERNAL", "Down for now.")) : (200, """
                {"products":[{"slug":"aurora","name":"Aurora","status":"AVAILABLE","latestVersion":"1.2","plans":[]},
                             {"slug":"borealis","name":"Borealis","status":"MAINTENANCE","latestVersion":"0.9","plans":[]}]}
                """),
            _ when line.StartsWith("GET v1/me/licenses") => (200, $$"""{"licenses":[{{TestData.License()}}]}"""),
            _ => (200, "{}"),
        });
        var nav = new Navigator();
        var products = new ProductsViewModel(new AuthServerCatalogService(_api), _licenses, new Toasts(), TimeProvider.System, nav);
        await products.LoadCommand.ExecuteAsync(null);

        Assert.Equal([("Aurora", EntitlementState.Active), ("Borealis", EntitlementState.Locked)], products.Cards.Select(c => (c.Name, c.State)));
        products.OpenCommand.Execute(products.Cards[1]);
        Assert.Equal("borealis", nav.Opened?.Slug);

        catalogFails = true;
        var failed = new ProductsViewModel(new AuthServerCatalogService(_api), _licenses, new Toasts(), TimeProvider.System, nav);
        await failed.LoadCommand.ExecuteAsync(null);
        Assert.Equal("Down for now.", failed.LoadError);
        Assert.False(failed.IsEmpty);
    }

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
        _api.Dispose();
        _account.Dispose();
        _server.Dispose();
    }
}
