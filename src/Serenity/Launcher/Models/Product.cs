/*
 * Immutable records describing a product and the plans it lists.
 */
using System.Collections.Generic;

namespace Serenity.Launcher.Models;

/// <summary>
/// DurationSeconds is nullable, so a plan may carry no duration at all.
/// </summary>
public sealed record Plan(string Slug, string Label, long? DurationSeconds);

public sealed record Product(
    string Slug,
    string Name,
    string Description,
    ProductAvailability Availability,
    string AvailabilityNote,
    string LatestVersion,
    IReadOnlyList<Plan> Plans);
