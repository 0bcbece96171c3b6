/*
 * Tests the launcher's pure rules: the updates page over local release notes, entitlement state
 * and best-licence choice, remaining-time and date text, licence key cleanup, and lenient JSON
 * mapping. A fixed Now keeps time-based results the same on every run. The License and Product
 * helpers build records with only the fields each test varies.
 */
using System.Text.Json;
using Serenity.Launcher.Infrastructure;
using Serenity.Launcher.Models;
using Serenity.Launcher.Services;
using Serenity.Launcher.Services.AuthServer;
using Serenity.Launcher.ViewModels;

namespace Serenity.Launcher.Tests;

/// <summary>The updates page, then the rules the launcher's jobs rest on.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Fixed reference time: the helper's licences start here and expire expiresInDays later.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 5, 12, 0, 0, TimeSpan.Zero);

    private static License License(string slug, LicenseStatus status, bool lifetime = false, int expiresInDays = 30)
        => new("id", slug, "Aurora", ProductAvailability.Available, "30 days", "ABCD", status, lifetime,
            Now, Now.AddDays(expiresInDays), false, false, null, null);

    private static Product Product(ProductAvailability availability)
        => new("aurora", "Aurora", "", availability, "", "1.0", []);

    [Fact]
    public async Task UpdatesShowNotesNewestFirstAndTheCheckAnswers()
    {
        var updates = new UpdatesViewModel(new LocalReleaseNotesService());
        await updates.EnsureLoadedAsync();
        // Notes come out newest version first.
        Assert.Equal(["0.3.0", "0.2.0", "0.1.0"], updates.Notes.Select(n => n.Version));
        Assert.Equal(AppInfo.Version, updates.CurrentVersion);

        await updates.CheckCommand.ExecuteAsync(null);
        // The check reports the newest known version, 0.3.0, and records when it ran.
        Assert.Contains("version 0.3.0", updates.CheckResult);
        Assert.StartsWith("Checked ", updates.LastChecked);
    }

    /// <summary>
    /// Each row gives the licence status (null for none), the product availability and the expected
    /// state. An active licence still shows Unavailable under maintenance, while an unredeemed one
    /// keeps its own state even when the product is discontinued.
    /// </summary>
    [Theory]
    [InlineData(null, ProductAvailability.Available, EntitlementState.Locked)]
    [InlineData(LicenseStatus.Active, ProductAvailability.Available, EntitlementState.Active)]
    [InlineData(LicenseStatus.Active, ProductAvailability.Maintenance, EntitlementState.Unavailable)]
    [InlineData(LicenseStatus.Unredeemed, ProductAvailability.Discontinued, EntitlementState.Unredeemed)]
    [InlineData(LicenseStatus.Expired, ProductAvailability.Available, EntitlementState.Expired)]
    [InlineData(LicenseStatus.Suspended, ProductAvailability.Available, EntitlementState.Restricted)]
    public void EntitlementStateFollowsLicenseThenAvailability(LicenseStatus? status, ProductAvailability availability, EntitlementState expected)
        => Assert.Equal(expected, Entitlements.StateOf(Product(availability), status is { } s ? License("aurora", s) : null));

    [Fact]
    public void BestLicenseIsActiveLongestLivedThenUnredeemedThenExpired()
    {
        var expired = License("aurora", LicenseStatus.Expired);
        var unredeemed = License("aurora", LicenseStatus.Unredeemed);
        var shortActive = License("aurora", LicenseStatus.Active, expiresInDays: 2);
        var longActive = License("aurora", LicenseStatus.Active, expiresInDays: 90);
        // Lifetime beats the 90-day licence even though its own expiry is only one day away.
        var lifetime = License("aurora", LicenseStatus.Active, lifetime: true, expiresInDays: 1);
        var other = License("nova", LicenseStatus.Active, lifetime: true);

        // The lifetime licence for nova is ignored when choosing for aurora.
        Assert.Same(lifetime, Entitlements.BestFor("aurora", [expired, shortActive, lifetime, longActive, other]));
        Assert.Same(longActive, Entitlements.BestFor("aurora", [unredeemed, shortActive, longActive]));
        // Without an active licence, unredeemed beats expired.
        Assert.Same(unredeemed, Entitlements.BestFor("aurora", [expired, unredeemed]));
        // No licence for the slug gives null.
        Assert.Null(Entitlements.BestFor("vega", [other]));
    }

    [Theory]
    [InlineData(null, false, "—")]
    [InlineData(null, true, "Lifetime")]
    [InlineData(-60, false, "Expired")]
    [InlineData(30, false, "Less than a minute left")]
    [InlineData(60, false, "1 minute left")]
    [InlineData(2 * 3600 + 59 * 60, false, "2 hours left")]
    [InlineData(10 * 86400 + 3600, false, "10 days left")]
    public void RemainingNamesTheLargestWholeUnit(int? secondsLeft, bool lifetime, string expected)
        => Assert.Equal(expected, TimeText.Remaining(secondsLeft is { } s ? Now.AddSeconds(s) : null, lifetime, Now));

    [Fact]
    public void DatesReadInLocalTimeAndADashWhenMissing()
    {
        // Parsed without an offset, so it takes the local zone, and DateTime still shows local
        // 14:07 when given the UTC form.
        var local = DateTimeOffset.Parse("2026-03-05T14:07:00");
        Assert.Equal(("Mar 5, 2026", "Mar 5, 2026 at 14:07"), (TimeText.Date(local), TimeText.DateTime(local.ToUniversalTime())));
        Assert.Equal(("—", "—"), (TimeText.Date(null), TimeText.DateTime(null)));
    }

    [Theory]
    [InlineData("abcd – efgh—ijkl", "ABCD-EFGH-IJKL")]
    [InlineData("\"-ABCD--EFGH.\u200b-\"", "ABCD-EFGH")]
    public void LicenseKeysNormalize(string typed, string expected) => Assert.Equal(expected, LicenseKey.Normalize(typed));

    [Fact]
    public void MapFallsBackToTheCautiousValue()
        => Assert.Equal((ProductAvailability.Unavailable, LicenseStatus.Revoked), (Map.Availability("available"), Map.Status("active")));

    [Fact]
    public void MapReadsLicensesAndProductsLeniently()
    {
        // EXPIRED and UPDATING map to Expired and Updating. The lifetime, canActivate, pcLocked
        // and nextSelfResetAt fields come through, and one field absent from the JSON becomes
        // null.
        var license = Map.License(JsonDocument.Parse(TestData.License("EXPIRED", "UPDATING")).RootElement);
        Assert.Equal(
            new License("L1", "aurora", "Aurora", ProductAvailability.Updating, "30 days", "ABCD", LicenseStatus.Expired, false,
                new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 1, 31, 0, 0, 0, TimeSpan.Zero),
                true, false, null, new DateTimeOffset(2026, 1, 8, 0, 0, 0, TimeSpan.Zero)),
            license);

        // The product JSON lacks a description, a status and a plan duration, so these map to an
        // empty description, Unavailable and null.
        var product = Map.Product(JsonDocument.Parse("""{"slug":"nova","name":"Nova","plans":[{"slug":"life","label":"Lifetime"}]}""").RootElement);
        Assert.Equal(("nova", "", ProductAvailability.Unavailable, "Lifetime", null), (product.Slug, product.Description, product.Availability, product.Plans[0].Label, product.Plans[0].DurationSeconds));
    }
}
