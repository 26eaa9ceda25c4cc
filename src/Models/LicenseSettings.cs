/*
 * Configures licensing and updates: whether a license is required, the product id, the license
 * endpoints, the signature verification key and switches, portal and product page addresses,
 * update-check and installer addresses with separate Zh variants, update signing requirements,
 * offline grace days and the request timeout. Properties map to JSON through System.Text.Json, and
 * the initializers apply whenever a key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PhotoAny.Models;

public sealed class LicenseSettings
{
    public bool RequireLicense { get; set; }

    /// <summary>
    /// Maps the JSON key "requireSubscription" onto RequireLicense, so settings written with that
    /// key still set the same flag; both properties share one stored value.
    /// </summary>
    [JsonPropertyName("requireSubscription")]
    public bool LegacyRequireSubscription
    {
        get => RequireLicense;
        set => RequireLicense = value;
    }

    public string ProductId { get; set; } = "photoany-desktop";

    public string ActivationEndpoint { get; set; } = string.Empty;

    public string ValidationEndpoint { get; set; } = string.Empty;

    public string DeactivationEndpoint { get; set; } = string.Empty;

    public string StatusEndpoint { get; set; } = string.Empty;

    public string LicenseSignaturePublicKey { get; set; } = string.Empty;

    /// <summary>
    /// This switch and the three after it default to false, so each must be turned on explicitly in
    /// settings.
    /// </summary>
    public bool EnforceLicenseSignature { get; set; } = false;

    public bool AllowUnsignedLicenseResponses { get; set; } = false;

    public bool AllowInsecureLocalLicenseEndpoints { get; set; } = false;

    public bool AllowLocalDeveloperBypass { get; set; } = false;

    public string AccountPortalUrl { get; set; } = string.Empty;

    public string ProductPageUrl { get; set; } = "https://www.vendor-site.example/pricing.html";

    public string ProductPageUrlZh { get; set; } = "https://cn.vendor-site.example/pricing.html";

    public string VersionCheckEndpoint { get; set; } = "https://www.vendor-site.example/updates/photoany_windows_buyout.json";

    public string VersionCheckEndpointZh { get; set; } = "https://cn.vendor-site.example/updates/photoany_windows_buyout.json";

    public string InstallerDownloadUrl { get; set; } = "https://www.vendor-site.example/download/windows/PhotoAnySetup.exe";

    public string InstallerDownloadUrlZh { get; set; } = "https://cn.vendor-site.example/download/windows/PhotoAnySetup.exe";

    public string DownloadPageUrl { get; set; } = "https://www.vendor-site.example/download/windows/PhotoAnySetup.exe";

    public bool RequireSignedUpdates { get; set; } = true;

    public string UpdatePublisherSubject { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so it is not null unless the JSON explicitly sets it to null.
    /// </summary>
    public List<string> UpdateCertificateThumbprints { get; set; } = [];

    public int AllowOfflineGraceDays { get; set; } = 7;

    public int RequestTimeoutSeconds { get; set; } = 10;
}
