/*
 * Immutable record holding one license's product details, plan label, status flags and optional
 * timestamps; it only carries values and computes nothing from them.
 */
using System;

namespace Serenity.Launcher.Models;

public sealed record License(
    string Id,
    string ProductSlug,
    string ProductName,
    ProductAvailability ProductAvailability,
    string PlanLabel,
    string KeyHint,
    LicenseStatus Status,
    bool IsLifetime,
    DateTimeOffset? RedeemedAt,
    DateTimeOffset? ExpiresAt,
    bool CanActivate,
    bool PcLocked,
    DateTimeOffset? PcLockedAt,
    DateTimeOffset? NextSelfResetAt);
