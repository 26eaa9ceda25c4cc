/*
 * Carries the fields a license server response can hold: outcome flags, error code and message,
 * license and device details, validity timestamps and a signature. IsOk treats the response as
 * successful when either Ok or Active is set, so a response with Active true and Ok false still
 * passes.
 */
using System;

namespace PhotoAny.Models;

public sealed class LicenseEntitlementResponse
{
    public bool Ok { get; set; }

    public bool Active { get; set; }

    public string? Code { get; set; }

    public string? Message { get; set; }

    public string? RequestId { get; set; }

    public string? LicenseId { get; set; }

    public string? Token { get; set; }

    public string? PlanName { get; set; }

    public string? Entitlement { get; set; }

    public int DeviceLimit { get; set; }

    public int DeviceUsed { get; set; }

    public string? DeviceId { get; set; }

    public string? LicenseKeyHash { get; set; }

    public DateTimeOffset? IssuedAt { get; set; }

    public DateTimeOffset? ValidatedAt { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public string? Signature { get; set; }

    public bool IsOk => Ok || Active;
}
