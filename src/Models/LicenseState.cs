/*
 * Describes the current license condition for the rest of the app: a status, a user-facing
 * message, plan, entitlement, device counts, expiry, source and refresh time. Static factories
 * build four common shapes (not required, active, offline grace and failure). Each factory fills
 * only the fields its shape needs and leaves the rest at their defaults.
 */
using System;

namespace PhotoAny.Models;

public sealed class LicenseState
{
    public LicenseStatus Status { get; set; } = LicenseStatus.Missing;

    public string Message { get; set; } = string.Empty;

    public string PlanName { get; set; } = string.Empty;

    public string Entitlement { get; set; } = string.Empty;

    public int DeviceLimit { get; set; }

    public int DeviceUsed { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public string Source { get; set; } = "Local";

    /// <summary>
    /// Set at construction, so every factory result is stamped with the UTC time it was built.
    /// </summary>
    public DateTimeOffset RefreshedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Grace counts as usable alongside Active and NotRequired; any other status blocks use.
    /// </summary>
    public bool IsUsable => Status is LicenseStatus.NotRequired or LicenseStatus.Active or LicenseStatus.Grace;

    /// <summary>
    /// Needs both the lifetime entitlement and no expiry, so a lifetime state that carries an
    /// ExpiresAt is not treated as lifetime.
    /// </summary>
    public bool IsLifetime => string.Equals(Entitlement, "lifetime", StringComparison.OrdinalIgnoreCase)
        && !ExpiresAt.HasValue;

    public static LicenseState NotRequired()
    {
        return new LicenseState
        {
            Status = LicenseStatus.NotRequired,
            Message = "当前版本可直接使用。",
        };
    }

    public static LicenseState Active(string planName, DateTimeOffset? expiresAt, string entitlement = "", int deviceLimit = 0, int deviceUsed = 0)
    {
        // A blank entitlement is inferred from the expiry: time_limited with a date and lifetime
        // without one. A supplied entitlement is kept exactly as given.
        var normalizedEntitlement = string.IsNullOrWhiteSpace(entitlement)
            ? expiresAt.HasValue ? "time_limited" : "lifetime"
            : entitlement;

        return new LicenseState
        {
            Status = LicenseStatus.Active,
            PlanName = string.IsNullOrWhiteSpace(planName) ? "Professional" : planName,
            Entitlement = normalizedEntitlement,
            DeviceLimit = deviceLimit,
            DeviceUsed = deviceUsed,
            ExpiresAt = expiresAt,
            Message = expiresAt.HasValue ? $"授权有效至 {expiresAt:yyyy-MM-dd}" : "正式版永久授权已激活。",
        };
    }

    /// <summary>
    /// Leaves PlanName empty and the device counts at 0, and derives the entitlement only from
    /// whether an expiry is given.
    /// </summary>
    public static LicenseState Grace(string message, DateTimeOffset? expiresAt)
    {
        return new LicenseState
        {
            Status = LicenseStatus.Grace,
            Source = "OfflineGrace",
            Entitlement = expiresAt.HasValue ? "time_limited" : "lifetime",
            ExpiresAt = expiresAt,
            Message = message,
        };
    }

    public static LicenseState Fail(LicenseStatus status, string message)
    {
        return new LicenseState
        {
            Status = status,
            Message = message,
        };
    }
}
