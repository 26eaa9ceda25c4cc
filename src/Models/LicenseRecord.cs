/*
 * Stores an activated license as the client keeps it: account and key data, server-issued
 * identifiers and token, plan and entitlement, device counts, signature and timestamps. The
 * defaults describe a lifetime Professional plan with the protocol's default device limit, so a
 * new record reads as that plan until its fields are filled in. LastValidatedAt is the only
 * non-nullable timestamp and starts at default(DateTimeOffset).
 */
using System;

namespace PhotoAny.Models;

public sealed class LicenseRecord
{
    public string Email { get; set; } = string.Empty;

    public string ProductId { get; set; } = "photoany-desktop";

    public string LicenseKey { get; set; } = string.Empty;

    public string LicenseKeyHash { get; set; } = string.Empty;

    public string LicenseId { get; set; } = string.Empty;

    public string Token { get; set; } = string.Empty;

    public string PlanName { get; set; } = LicenseProtocol.PlanProfessional;

    public string Entitlement { get; set; } = LicenseProtocol.EntitlementLifetime;

    public int DeviceLimit { get; set; } = LicenseProtocol.DefaultDeviceLimit;

    public int DeviceUsed { get; set; }

    public string DeviceId { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;

    public DateTimeOffset? ExpiresAt { get; set; }

    public DateTimeOffset? IssuedAt { get; set; }

    public DateTimeOffset? ActivatedAt { get; set; }

    public DateTimeOffset LastValidatedAt { get; set; }
}
