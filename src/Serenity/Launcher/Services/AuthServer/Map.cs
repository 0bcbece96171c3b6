/*
 * Turns auth-server JSON elements into License and Product models. The small helpers return "",
 * null or false when a property is missing or has the wrong JSON kind, and unknown status strings
 * fall to Unavailable or Revoked, so most bad fields degrade instead of throwing. The exceptions
 * are the "product" and "plan" objects a license needs: they are read with GetProperty and throw
 * when absent.
 */
using System.Text.Json;

using Serenity.Launcher.Models;

namespace Serenity.Launcher.Services.AuthServer;

/// <summary>
/// Wire document to the launcher's models. Known strings map through; anything unrecognized falls back
/// to the caution value rather than throwing, so a newer server can't crash an older launcher.
/// </summary>
internal static class Map
{
    /// <summary>
    /// Null, or any value not listed here, including a different casing such as "available",
    /// becomes Unavailable.
    /// </summary>
    public static ProductAvailability Availability(string? s) => s switch
    {
        "AVAILABLE" => ProductAvailability.Available,
        "UPDATING" => ProductAvailability.Updating,
        "MAINTENANCE" => ProductAvailability.Maintenance,
        "DISCONTINUED" => ProductAvailability.Discontinued,
        _ => ProductAvailability.Unavailable,
    };

    /// <summary>
    /// An unknown or missing status maps to Revoked.
    /// </summary>
    public static LicenseStatus Status(string? s) => s switch
    {
        "UNREDEEMED" => LicenseStatus.Unredeemed,
        "ACTIVE" => LicenseStatus.Active,
        "EXPIRED" => LicenseStatus.Expired,
        "SUSPENDED" => LicenseStatus.Suspended,
        _ => LicenseStatus.Revoked,
    };

    /// <summary>
    /// A missing or non-string value gives "" rather than null.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    private static string? StrOrNull(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static DateTimeOffset? Date(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetDateTimeOffset() : null;

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 gives false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;

    public static License License(JsonElement e)
    {
        var product = e.GetProperty("product");
        var plan = e.GetProperty("plan");
        return new License(
            Str(e, "id"),
            Str(product, "slug"), Str(product, "name"), Availability(StrOrNull(product, "status")),
            Str(plan, "label"),
            Str(e, "keyHint"), Status(StrOrNull(e, "status")), Bool(e, "lifetime"),
            Date(e, "redeemedAt"), Date(e, "expiresAt"),
            Bool(e, "canActivate"), Bool(e, "pcLocked"), Date(e, "pcLockedAt"),
            Date(e, "nextSelfResetAt"));
    }

    public static Product Product(JsonElement e)
    {
        // A missing or non-array "plans" gives an empty list, and a durationSeconds that is absent
        // or not a number gives null.
        var plans = e.TryGetProperty("plans", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray()
                .Select(x => new Plan(Str(x, "slug"), Str(x, "label"),
                    x.TryGetProperty("durationSeconds", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt64() : (long?)null))
                .ToList()
            : [];
        return new Product(Str(e, "slug"), Str(e, "name"), Str(e, "description"), Availability(StrOrNull(e, "status")),
            StrOrNull(e, "statusNote"), StrOrNull(e, "latestVersion"), plans);
    }
}
