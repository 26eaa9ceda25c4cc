/*
 * Holds constants shared by the license protocol: payload and signature identifiers, entitlement
 * names, the default plan and device limit, and the relative paths of the activate, validate,
 * deactivate and status endpoints.
 */
using System;

namespace PhotoAny.Models;

public static class LicenseProtocol
{
    public const string Version = "2026-05-26";
    public const string SignaturePayloadVersion = "photoany-license-v1";
    public const string SignatureAlgorithm = "RSA-SHA256-PKCS1";
    public const string EntitlementLifetime = "lifetime";
    public const string EntitlementTimeLimited = "time_limited";
    public const string PlanProfessional = "Professional";
    public const int DefaultDeviceLimit = 3;
    public const string ActivatePath = "/api/license/activate.php";
    public const string ValidatePath = "/api/license/validate.php";
    public const string DeactivatePath = "/api/license/deactivate.php";
    public const string StatusPath = "/api/license/status.php";

    /// <summary>
    /// The names "perpetual", "buyout" and "lifetime" in any case map to lifetime, as does a blank
    /// entitlement with no expiry; anything else, including an unknown name or a blank entitlement
    /// with an expiry, becomes time_limited. For example, (null, null) gives lifetime and (null, a
    /// date) gives time_limited.
    /// </summary>
    public static string NormalizeEntitlement(string? entitlement, DateTimeOffset? expiresAt)
    {
        if (string.Equals(entitlement, "perpetual", StringComparison.OrdinalIgnoreCase)
            || string.Equals(entitlement, "buyout", StringComparison.OrdinalIgnoreCase)
            || string.Equals(entitlement, EntitlementLifetime, StringComparison.OrdinalIgnoreCase)
            || (!expiresAt.HasValue && string.IsNullOrWhiteSpace(entitlement)))
        {
            return EntitlementLifetime;
        }

        return EntitlementTimeLimited;
    }
}
