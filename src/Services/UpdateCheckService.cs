/*
 * Checks a remote JSON manifest for a newer release over HTTPS, turns it into an UpdateCheckState,
 * and can then download, verify and start the installer. CheckOnceAsync fills the static Current,
 * and DownloadInstallerAsync and StartInstallerAfterCurrentProcessExit take their URL, SHA256 and
 * size from it, so a successful check must come first. Every check failure goes through SetFailed,
 * which can swap in a required-update policy from a per-user encrypted cache written after the
 * last valid manifest. A download is written to a temporary file and checked for size, hash and,
 * if the settings require it, signature before it is moved to the one fixed installer path that
 * the launcher accepts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PhotoAny.Models;

namespace PhotoAny.Services;

public static class UpdateCheckService
{
    /// <summary>
    /// The same fixed name builds the download path and is the only file name
    /// StartInstallerAfterCurrentProcessExit will run, so changing it changes both.
    /// </summary>
    private const string StableInstallerFileName = "PhotoAnySetup.exe";
    /// <summary>
    /// 1 GiB (1,073,741,824 bytes), checked against the manifest size, the Content-Length header
    /// and the running byte count of the download.
    /// </summary>
    private const long MaximumInstallerSizeBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// 1,048,576, compared with the Content-Length in bytes before reading and with the string
    /// length in characters after reading.
    /// </summary>
    private const int MaximumManifestCharacters = 1024 * 1024;
    /// <summary>
    /// A cached required policy is only honoured if it was retrieved within the last 24 hours.
    /// </summary>
    private static readonly TimeSpan PolicyCacheLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// Guards only the test-and-set of _hasStarted; the later assignments to Current happen outside
    /// the lock.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Case-insensitive, so "latestVersion" and "LatestVersion" both bind; the same options
    /// serialize and read the policy cache.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Set by the first call, so later calls without force return Current and make no request.
    /// </summary>
    private static bool _hasStarted;

    /// <summary>
    /// Replaced as a whole object at each step rather than changed field by field; readers see the
    /// placeholder, the final result or a failure state.
    /// </summary>
    public static UpdateCheckState Current { get; private set; } = UpdateCheckState.NotChecked;

    /// <summary>
    /// Runs the check at most once per process unless force is true, and returns a state on every
    /// path instead of throwing: configuration, HTTP, timeout, JSON and validation problems each
    /// map to a failure kind through SetFailed.
    /// </summary>
    public static async Task<UpdateCheckState> CheckOnceAsync(LicenseSettings settings, bool force = false)
    {
        lock (SyncRoot)
        {
            // A second caller that arrives while the first is still running gets Current as it
            // stands, which can still be NotChecked or the checking placeholder.
            if (_hasStarted && !force)
            {
                return Current;
            }

            _hasStarted = true;
        }

        string currentVersion = AppVersionInfo.InformationalVersion;
        // The endpoint is also the cache key, so a language change that picks a different endpoint
        // makes the stored policy cache unusable.
        string endpoint = ResolveVersionCheckEndpoint(settings);
        string configuredDownloadUrl = ResolveInstallerDownloadUrl(settings);
        // LatestVersion equals the current version here, so while IsChecking is true nothing looks
        // available.
        Current = new UpdateCheckState
        {
            IsChecking = true,
            CurrentVersion = currentVersion,
            LatestVersion = currentVersion,
            DownloadUrl = configuredDownloadUrl,
            InstallerFileName = StableInstallerFileName,
            Message = "Checking for updates.",
            CheckedAt = DateTimeOffset.UtcNow
        };

        // A failure here cannot fall back to the cache, because the cache lookup also needs a
        // parseable current version.
        if (!TryParseReleaseVersion(currentVersion, out _))
        {
            return SetFailed(currentVersion, configuredDownloadUrl, endpoint,
                UpdateCheckFailureKind.InvalidManifest, "The local application version is invalid.");
        }

        // Both values are required even though the manifest may give its own download URL, since
        // the configured URL is the fallback and is kept in failure states.
        if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(configuredDownloadUrl))
        {
            return SetFailed(currentVersion, configuredDownloadUrl, endpoint,
                UpdateCheckFailureKind.ConfigurationMissing, "Update configuration is missing.");
        }

        if (!IsHttpsUrl(endpoint) || !IsHttpsUrl(configuredDownloadUrl))
        {
            AppLogService.Error("Update security validation rejected a non-HTTPS endpoint.");
            return SetFailed(currentVersion, configuredDownloadUrl, endpoint,
                UpdateCheckFailureKind.SecurityRejected, "Update configuration failed security validation.");
        }

        try
        {
            using HttpClient client = new()
            {
                Timeout = TimeSpan.FromSeconds(Math.Clamp(settings.RequestTimeoutSeconds, 3, 10))
            };

            string requestUrl = BuildRequestUrl(endpoint, settings.ProductId, currentVersion);
            using HttpResponseMessage response = await client
                .GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                AppLogService.Error($"Update check HTTP failure. Status={(int)response.StatusCode}.");
                return SetFailed(currentVersion,
                    configuredDownloadUrl,
                    endpoint,
                    UpdateCheckFailureKind.HttpError,
                    $"Update service returned HTTP {(int)response.StatusCode}.");
            }

            // With no Content-Length header this check is skipped, and only the check after
            // reading limits the size.
            if (response.Content.Headers.ContentLength is { } contentLength and > MaximumManifestCharacters)
            {
                throw new InvalidDataException("Update manifest exceeds the configured size limit.");
            }

            string manifest = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The body is already fully in memory here; this catches chunked responses that gave
            // no length up front.
            if (manifest.Length > MaximumManifestCharacters)
            {
                throw new InvalidDataException("Update manifest exceeds the configured size limit.");
            }

            // A body of the JSON literal null deserializes to null, which is turned into a
            // JsonException and reported as InvalidJson.
            UpdateResponse result = JsonSerializer.Deserialize<UpdateResponse>(manifest, JsonOptions)
                ?? throw new JsonException("Update manifest is empty.");

            Current = ValidateAndCreateState(result, currentVersion, configuredDownloadUrl);
            // The cache is overwritten after every valid manifest, including NoUpdate results, so
            // a later failure only falls back to a policy that is still required for the running
            // version.
            SavePolicyCache(endpoint, Current);
            return Current;
        }
        catch (TaskCanceledException ex)
        {
            // A timeout from HttpClient.Timeout surfaces as TaskCanceledException, so it is caught
            // before the general handler.
            AppLogService.Error("Update check timed out.", ex);
            return SetFailed(currentVersion,
                configuredDownloadUrl,
                endpoint,
                UpdateCheckFailureKind.Timeout,
                "Update check timed out.");
        }
        catch (HttpRequestException ex)
        {
            AppLogService.Error($"Update service connection failed. HttpStatus={ex.StatusCode?.ToString() ?? "none"}.",
                ex);
            return SetFailed(currentVersion,
                configuredDownloadUrl,
                endpoint,
                UpdateCheckFailureKind.NetworkUnavailable,
                "The update service is unavailable.");
        }
        catch (JsonException ex)
        {
            AppLogService.Error("Update manifest JSON is invalid.", ex);
            return SetFailed(currentVersion,
                configuredDownloadUrl,
                endpoint,
                UpdateCheckFailureKind.InvalidJson,
                "The update manifest is invalid.");
        }
        catch (InvalidDataException ex)
        {
            AppLogService.Error("Update manifest field validation failed.", ex);
            return SetFailed(currentVersion,
                configuredDownloadUrl,
                endpoint,
                UpdateCheckFailureKind.InvalidManifest,
                "The update manifest is invalid.");
        }
        catch (Exception ex)
        {
            // Any other exception is reported as NetworkUnavailable, so callers cannot tell it
            // apart from a real connection failure.
            AppLogService.Error("Unexpected update check failure.", ex);
            return SetFailed(currentVersion,
                configuredDownloadUrl,
                endpoint,
                UpdateCheckFailureKind.NetworkUnavailable,
                "The update service is unavailable.");
        }
    }

    /// <summary>
    /// Needs Current to hold an HTTPS URL, a 64-digit hex hash and a size between 1 byte and 1 GiB,
    /// which a successful check or a cache fallback provides; otherwise it throws before any
    /// network access. Returns the final installer path, or throws after deleting the partial file.
    /// </summary>
    public static async Task<string?> DownloadInstallerAsync(LicenseSettings settings,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        string downloadUrl = Current.DownloadUrl;
        if (!IsHttpsUrl(downloadUrl))
        {
            throw new InvalidOperationException("Update download URL must use HTTPS.");
        }

        if (!IsValidSha256(Current.Sha256))
        {
            throw new InvalidOperationException("Update information does not contain a valid SHA256 value.");
        }

        if (Current.FileSizeBytes <= 0 || Current.FileSizeBytes > MaximumInstallerSizeBytes)
        {
            throw new InvalidOperationException("Update installer size is outside the allowed range.");
        }

        string updateDirectory = GetUpdatesDirectory();
        Directory.CreateDirectory(updateDirectory);
        string installerPath = Path.Combine(updateDirectory, StableInstallerFileName);
        string tempPath = installerPath + ".download";

        try
        {
            // Leftovers from an earlier attempt must go, because FileMode.CreateNew below throws
            // if the file already exists.
            TryDeleteFile(tempPath);

            using HttpClient client = new() { Timeout = TimeSpan.FromMinutes(10) };
            using HttpResponseMessage response = await client.GetAsync(
                downloadUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Update download failed with HTTP {(int)response.StatusCode}.");
            }

            // The property pattern is false when the header is absent, so a missing length does
            // not fail here.
            if (response.Content.Headers.ContentLength is > MaximumInstallerSizeBytes)
            {
                throw new InvalidOperationException("Update installer exceeds the allowed size limit.");
            }

            // A mismatch only fails when a positive length is sent; without one, the copy loop and
            // the file length check below enforce the size.
            if (response.Content.Headers.ContentLength is > 0 &&
                response.Content.Headers.ContentLength != Current.FileSizeBytes)
            {
                throw new InvalidOperationException("Update installer Content-Length does not match the manifest.");
            }

            // The nested using blocks close the file before FileInfo reads its length and the hash
            // is computed over it.
            await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false))
            await using (FileStream target = new(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                // The manifest size is passed as the total, so progress and the overrun check are
                // measured against the manifest and not the header.
                await CopyWithProgressAsync(source, target, Current.FileSizeBytes, progress, cancellationToken)
                    .ConfigureAwait(false);
            }

            FileInfo downloaded = new(tempPath);
            // The copy loop only stops overruns, so this catches a stream that ends early: with a
            // manifest size of 5,000,000 and a stream ending at 4,900,000 bytes, the lengths
            // differ and the download fails.
            if (!downloaded.Exists || downloaded.Length != Current.FileSizeBytes)
            {
                throw new InvalidOperationException("Update installer size validation failed.");
            }

            // Both checks run on the temporary file, so the installer path only receives a file
            // that has passed them.
            VerifySha256Required(tempPath, Current.Sha256);
            VerifyAuthenticodeWhenRequired(tempPath, settings);

            File.Move(tempPath, installerPath, overwrite: true);
            AppLogService.Info("Update installer download and security verification completed.");
            return installerPath;
        }
        catch
        {
            // Runs on every failure, including cancellation, and the bare throw keeps the original
            // exception and stack trace.
            TryDeleteFile(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Checks the file again right before launch because it may have changed since the download. It
    /// compares against Current.Sha256, so Current must still describe the release that was
    /// downloaded.
    /// </summary>
    public static void StartInstallerAfterCurrentProcessExit(string installerPath)
    {
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            throw new FileNotFoundException("Update installer does not exist.", installerPath);
        }

        // Full paths are compared case-insensitively, so a relative path to the same file passes,
        // but any other name or folder is rejected.
        string expectedFile = Path.GetFullPath(Path.Combine(GetUpdatesDirectory(), StableInstallerFileName));
        string actualFile = Path.GetFullPath(installerPath);
        if (!string.Equals(actualFile, expectedFile, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Update installer is outside the controlled update directory.");
        }

        // Settings are loaded fresh here, so the signature rule in force at launch can differ from
        // the one used at download.
        LicenseSettings settings = LicenseSettingsService.Load();
        VerifySha256Required(actualFile, Current.Sha256);
        VerifyAuthenticodeWhenRequired(actualFile, settings);

        // The "runas" verb asks the shell for elevation and only works with UseShellExecute true.
        // The process starts at once and nothing here waits for or ends the current process.
        ProcessStartInfo startInfo = new()
        {
            FileName = actualFile,
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = GetUpdatesDirectory()
        };

        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The update installer could not be started.");
    }

    /// <summary>
    /// An empty or non-HTTPS URL is silently ignored by OpenUrl.
    /// </summary>
    public static void OpenProductPage(LicenseSettings settings)
    {
        OpenUrl(ResolveProductPageUrl(settings));
    }

    /// <summary>
    /// When RequireSignedUpdates is false, only the SHA256 check from the manifest protects the
    /// installer, and the skip is logged each time.
    /// </summary>
    private static void VerifyAuthenticodeWhenRequired(string installerPath, LicenseSettings settings)
    {
        if (settings.RequireSignedUpdates)
        {
            AuthenticodeVerifier.Verify(installerPath, settings);
        }
        else
        {
            AppLogService.Info("Authenticode verification was skipped because this build explicitly allows unsigned updates.");
        }
    }

    /// <summary>
    /// Accepts alternate field names, where the first non-empty value wins, and throws
    /// InvalidDataException on any invalid field, which CheckOnceAsync reports as InvalidManifest.
    /// </summary>
    private static UpdateCheckState ValidateAndCreateState(UpdateResponse result,
        string currentVersion,
        string configuredDownloadUrl)
    {
        // If latestVersion is empty and version is " v2.1 ", the trimmed "v2.1" is used and parses
        // as 2.1.
        string? latestVersion = FirstNonEmpty(result.LatestVersion, result.Version);
        if (!TryParseReleaseVersion(latestVersion, out Version latest))
        {
            throw new InvalidDataException("latestVersion is missing or invalid.");
        }

        if (!TryParseReleaseVersion(currentVersion, out Version current))
        {
            throw new InvalidDataException("Current version is invalid.");
        }

        // A missing minimum leaves minimum null, so only ForceUpdate can make the update required.
        string? minSupported = FirstNonEmpty(result.MinSupportedVersion, result.MinimumSupportedVersion);
        Version? minimum = null;
        if (!string.IsNullOrWhiteSpace(minSupported))
        {
            if (!TryParseReleaseVersion(minSupported, out Version parsedMinimum))
            {
                throw new InvalidDataException("minSupportedVersion is invalid.");
            }

            minimum = parsedMinimum;
        }

        // A minimum of 3.0 with a latest of 2.5 is rejected, because no release could then meet
        // the minimum.
        if (minimum is not null && minimum > latest)
        {
            throw new InvalidDataException("minSupportedVersion cannot be greater than latestVersion.");
        }

        // A URL in the manifest overrides the configured one; the configured URL is used only when
        // both manifest fields are empty.
        string? downloadUrl = FirstNonEmpty(result.DownloadUrl, result.Url, configuredDownloadUrl);
        if (!IsHttpsUrl(downloadUrl))
        {
            throw new InvalidDataException("downloadUrl is missing or is not HTTPS.");
        }

        // Spaces and dashes are removed and the text is upper-cased, so "ab cd-..." grouped digits
        // become one 64-character uppercase string before validation.
        string sha256 = NormalizeSha256(FirstNonEmpty(result.Sha256, result.ChecksumSha256, result.InstallerSha256));
        if (!IsValidSha256(sha256))
        {
            throw new InvalidDataException("sha256 must contain 64 hexadecimal characters.");
        }

        long fileSize = ResolveFileSize(result);
        if (fileSize <= 0 || fileSize > MaximumInstallerSizeBytes)
        {
            throw new InvalidDataException("fileSizeBytes is outside the allowed range.");
        }

        bool available = current < latest;
        // Example: current 1.2, latest 1.5, minimum 1.3 gives required. With no minimum,
        // ForceUpdate counts only when a newer version exists, so ForceUpdate on 1.5 while running
        // 1.5 gives NoUpdate.
        bool required = (minimum is not null && current < minimum) || (result.ForceUpdate && available);
        // Since the minimum is never above latest, a current version below the minimum is also
        // below latest, so RequiredUpdate always comes with IsUpdateAvailable true.
        UpdatePolicyStatus status = required
            ? UpdatePolicyStatus.RequiredUpdate
            : available
                ? UpdatePolicyStatus.OptionalUpdate
                : UpdatePolicyStatus.NoUpdate;

        return new UpdateCheckState
        {
            HasChecked = true,
            IsUpdateAvailable = available,
            ForceUpdate = required,
            PolicyStatus = status,
            CurrentVersion = currentVersion,
            LatestVersion = latestVersion!,
            DisplayLatestVersion = FirstNonEmpty(result.DisplayVersion, latestVersion!) ?? latestVersion!,
            DownloadUrl = downloadUrl!,
            ReleaseNotes = FirstNonEmpty(result.ReleaseNotes, result.Notes) ?? string.Empty,
            InstallerFileName = StableInstallerFileName,
            Sha256 = sha256,
            FileSizeBytes = fileSize,
            MinSupportedVersion = minSupported ?? string.Empty,
            Message = status.ToString(),
            CheckedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// If the cache holds a required policy for this endpoint, that policy replaces the failure.
    /// The caller then gets RequiredUpdate with FailureKind NetworkUnavailable, whatever failure
    /// kind was passed in.
    /// </summary>
    private static UpdateCheckState SetFailed(
        string currentVersion,
        string downloadUrl,
        string endpoint,
        UpdateCheckFailureKind failureKind,
        string message)
    {
        if (TryLoadRequiredPolicyCache(endpoint, currentVersion, out UpdateCheckState trustedCache))
        {
            Current = trustedCache;
            return Current;
        }

        Current = new UpdateCheckState
        {
            HasChecked = true,
            IsFailed = true,
            PolicyStatus = UpdatePolicyStatus.CheckUnavailable,
            FailureKind = failureKind,
            CurrentVersion = currentVersion,
            LatestVersion = currentVersion,
            DownloadUrl = downloadUrl,
            InstallerFileName = StableInstallerFileName,
            Message = message,
            CheckedAt = DateTimeOffset.UtcNow
        };

        return Current;
    }

    private static string ResolveVersionCheckEndpoint(LicenseSettings settings)
    {
        return SelectByCurrentLanguage(settings.VersionCheckEndpoint, settings.VersionCheckEndpointZh);
    }

    /// <summary>
    /// Without Chinese, InstallerDownloadUrl is used, then DownloadPageUrl, then
    /// InstallerDownloadUrlZh; with Chinese, the Zh value comes first.
    /// </summary>
    private static string ResolveInstallerDownloadUrl(LicenseSettings settings)
    {
        string defaultValue = FirstNonEmpty(settings.InstallerDownloadUrl, settings.DownloadPageUrl);
        return SelectByCurrentLanguage(defaultValue, settings.InstallerDownloadUrlZh);
    }

    /// <summary>
    /// The account portal URL is the last fallback when neither language's product page is set.
    /// </summary>
    private static string ResolveProductPageUrl(LicenseSettings settings)
    {
        string current = SelectByCurrentLanguage(settings.ProductPageUrl, settings.ProductPageUrlZh);
        return FirstNonEmpty(current, settings.AccountPortalUrl);
    }

    /// <summary>
    /// Both orders fall back to the other value, so a missing localized setting never leaves an
    /// empty result while the other exists.
    /// </summary>
    private static string SelectByCurrentLanguage(string? defaultValue, string? chineseValue)
    {
        return LanguageSettingsService.IsChineseLanguage(LocalizationService.CurrentLanguage)
            ? FirstNonEmpty(chineseValue, defaultValue)
            : FirstNonEmpty(defaultValue, chineseValue);
    }

    private static string BuildRequestUrl(string endpoint, string productId, string currentVersion)
    {
        // An endpoint that already has a query string gets its parameters appended with "&"
        // instead of starting a second "?".
        string separator = endpoint.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        // Both values are escaped, so a version such as "1.2.0+abc" is sent with "+" as %2B and is
        // not read as a space.
        return $"{endpoint}{separator}productId={Uri.EscapeDataString(productId)}&currentVersion={Uri.EscapeDataString(currentVersion)}";
    }

    /// <summary>
    /// Returns false when either string does not parse, so an unreadable version never counts as
    /// newer.
    /// </summary>
    public static bool IsNewerVersion(string latestVersion, string currentVersion)
    {
        return TryParseReleaseVersion(latestVersion, out Version latest)
            && TryParseReleaseVersion(currentVersion, out Version current)
            && latest > current;
    }

    /// <summary>
    /// Accepts two to four numeric parts after optional leading v characters: " v1.2.3 " parses as
    /// 1.2.3, while "1", "1.2.0-beta" and "1.2.0+abc" fail. Version treats a missing part as lower,
    /// so 1.2 compares below 1.2.0.
    /// </summary>
    internal static bool TryParseReleaseVersion(string? value, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        string normalized = (value ?? string.Empty).Trim().TrimStart('v', 'V');
        if (!Regex.IsMatch(normalized, @"^\d+\.\d+(?:\.\d+){0,2}$", RegexOptions.CultureInvariant))
        {
            return false;
        }

        // The pattern allows any run of digits, but Version.TryParse still fails when a part is
        // larger than int.MaxValue.
        if (!Version.TryParse(normalized, out Version? parsed) || parsed is null)
        {
            return false;
        }

        version = parsed;
        return true;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, and an empty string (never
    /// null) when none qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// fileSizeBytes wins when it is positive; otherwise fileSize is used even if it is zero or
    /// negative, and the caller's range check then rejects it.
    /// </summary>
    private static long ResolveFileSize(UpdateResponse result)
    {
        return result.FileSizeBytes > 0 ? result.FileSizeBytes : result.FileSize;
    }

    /// <summary>
    /// Callers have already checked that totalBytes is positive, so the percentage division cannot
    /// divide by zero.
    /// </summary>
    private static async Task CopyWithProgressAsync(
        Stream source,
        Stream target,
        long totalBytes,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // 98,304-byte buffer.
        byte[] buffer = new byte[96 * 1024];
        long received = 0;
        progress?.Report(new UpdateDownloadProgress
        {
            TotalBytes = totalBytes,
            Percent = 0
        });

        while (true)
        {
            int read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            received += read;
            // Stops as soon as the stream goes past the manifest size instead of writing the whole
            // file first.
            if (received > totalBytes || received > MaximumInstallerSizeBytes)
            {
                throw new InvalidOperationException("Update installer exceeded the manifest size.");
            }

            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            progress?.Report(new UpdateDownloadProgress
            {
                BytesReceived = received,
                TotalBytes = totalBytes,
                Percent = Math.Min(100, received * 100.0 / totalBytes)
            });
        }
    }

    private static string GetUpdatesDirectory()
    {
        return Path.Combine(AppLogService.DataDirectory, "Updates");
    }

    private static string GetPolicyCachePath()
    {
        return Path.Combine(AppLogService.DataDirectory, "update-policy.cache");
    }

    /// <summary>
    /// Null becomes empty, which then fails IsValidSha256.
    /// </summary>
    private static string NormalizeSha256(string? value)
    {
        return (value ?? string.Empty)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToUpperInvariant();
    }

    /// <summary>
    /// Accepts either case, because cached or Current values are compared without changing them.
    /// </summary>
    internal static bool IsValidSha256(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && Regex.IsMatch(value, @"^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Null, relative and non-HTTPS strings all return false.
    /// </summary>
    internal static bool IsHttpsUrl(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps;
    }

    internal static void VerifySha256Required(string filePath, string expectedSha256)
    {
        if (!IsValidSha256(expectedSha256))
        {
            throw new InvalidOperationException("Update information does not contain a valid SHA256 value.");
        }

        using FileStream stream = File.OpenRead(filePath);
        // Convert.ToHexString produces uppercase hex, so the comparison ignores case to accept a
        // lowercase expected value.
        string actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Update installer SHA256 validation failed.");
        }
    }

    /// <summary>
    /// Encrypts the policy with DPAPI for the current user and writes a temporary file first, so an
    /// interrupted write leaves the previous cache in place. Failures are only logged, because a
    /// check that has succeeded must not fail over its cache.
    /// </summary>
    private static void SavePolicyCache(string source, UpdateCheckState state)
    {
        try
        {
            UpdatePolicyCache payload = new()
            {
                RetrievedAt = DateTimeOffset.UtcNow,
                Source = source,
                LatestVersion = state.LatestVersion,
                DisplayLatestVersion = state.DisplayLatestVersion,
                MinSupportedVersion = state.MinSupportedVersion,
                ForceUpdate = state.ForceUpdate,
                DownloadUrl = state.DownloadUrl,
                ReleaseNotes = state.ReleaseNotes,
                Sha256 = state.Sha256,
                FileSizeBytes = state.FileSizeBytes
            };

            byte[] json = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
            // The extra bytes act as DPAPI entropy and must be the same in
            // TryLoadRequiredPolicyCache, or decryption fails and the cache is ignored.
            byte[] protectedData = ProtectedData.Protect(
                json,
                Encoding.UTF8.GetBytes("PhotoAny.UpdatePolicy.v1"),
                DataProtectionScope.CurrentUser);

            Directory.CreateDirectory(AppLogService.DataDirectory);
            string path = GetPolicyCachePath();
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, protectedData);
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Failed to store the protected update policy cache.", ex);
        }
    }

    /// <summary>
    /// Returns true only when the cache belongs to the same endpoint, is at most 24 hours old and
    /// still makes an update required for the running version; any read, decrypt or parse error
    /// counts as no cache.
    /// </summary>
    private static bool TryLoadRequiredPolicyCache(
        string source,
        string currentVersion,
        out UpdateCheckState state)
    {
        state = UpdateCheckState.NotChecked;
        try
        {
            string path = GetPolicyCachePath();
            if (!File.Exists(path))
            {
                return false;
            }

            byte[] protectedData = File.ReadAllBytes(path);
            byte[] json = ProtectedData.Unprotect(
                protectedData,
                Encoding.UTF8.GetBytes("PhotoAny.UpdatePolicy.v1"),
                DataProtectionScope.CurrentUser);
            UpdatePolicyCache? cache = JsonSerializer.Deserialize<UpdatePolicyCache>(json, JsonOptions);
            // A timestamp in the future is rejected as well as an old one, so setting the clock
            // back cannot extend the 24-hour window; a cache retrieved 25 hours ago returns false.
            if (cache is null
                || !string.Equals(cache.Source, source, StringComparison.OrdinalIgnoreCase)
                || cache.RetrievedAt > DateTimeOffset.UtcNow
                || DateTimeOffset.UtcNow - cache.RetrievedAt > PolicyCacheLifetime)
            {
                return false;
            }

            if (!TryParseReleaseVersion(currentVersion, out Version current)
                || !TryParseReleaseVersion(cache.LatestVersion, out Version latest))
            {
                return false;
            }

            Version? minimum = null;
            if (!string.IsNullOrWhiteSpace(cache.MinSupportedVersion))
            {
                if (!TryParseReleaseVersion(cache.MinSupportedVersion, out Version parsedMinimum))
                {
                    return false;
                }

                minimum = parsedMinimum;
            }

            // The rule is worked out again against the running version, not taken from the stored
            // flag: a cache with ForceUpdate and latest 2.0 is not required once 2.0 is running.
            bool required = (minimum is not null && current < minimum) || (cache.ForceUpdate && current < latest);
            if (!required || !IsHttpsUrl(cache.DownloadUrl) || !IsValidSha256(cache.Sha256)
                || cache.FileSizeBytes <= 0 || cache.FileSizeBytes > MaximumInstallerSizeBytes)
            {
                return false;
            }

            // IsFailed stays true so callers know the check itself did not succeed even though
            // they get a required policy.
            state = new UpdateCheckState
            {
                HasChecked = true,
                IsFailed = true,
                IsFromTrustedCache = true,
                IsUpdateAvailable = current < latest,
                ForceUpdate = true,
                PolicyStatus = UpdatePolicyStatus.RequiredUpdate,
                FailureKind = UpdateCheckFailureKind.NetworkUnavailable,
                CurrentVersion = currentVersion,
                LatestVersion = cache.LatestVersion,
                DisplayLatestVersion = cache.DisplayLatestVersion,
                MinSupportedVersion = cache.MinSupportedVersion,
                DownloadUrl = cache.DownloadUrl,
                ReleaseNotes = cache.ReleaseNotes,
                Sha256 = cache.Sha256,
                FileSizeBytes = cache.FileSizeBytes,
                InstallerFileName = StableInstallerFileName,
                Message = "RequiredUpdateFromProtectedCache",
                CheckedAt = DateTimeOffset.UtcNow
            };
            return true;
        }
        catch (Exception ex)
        {
            // A file written by another Windows user, or changed bytes, fails in Unprotect and
            // ends up here.
            AppLogService.Error("Protected update policy cache was invalid and has been ignored.", ex);
            state = UpdateCheckState.NotChecked;
            return false;
        }
    }

    /// <summary>
    /// Errors are logged and swallowed so cleanup in a catch block cannot hide the original
    /// exception.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            AppLogService.Error("Failed to delete a temporary update file.", ex);
        }
    }

    private static void OpenUrl(string url)
    {
        if (!IsHttpsUrl(url))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            AppLogService.Error("Failed to open the product page.", ex);
        }
    }

    /// <summary>
    /// The shape of the encrypted cache; a renamed property reads back as its default, which then
    /// fails the source or version checks and the cache is ignored.
    /// </summary>
    private sealed class UpdatePolicyCache
    {
        public DateTimeOffset RetrievedAt { get; set; }
        public string Source { get; set; } = string.Empty;
        public string LatestVersion { get; set; } = string.Empty;
        public string DisplayLatestVersion { get; set; } = string.Empty;
        public string MinSupportedVersion { get; set; } = string.Empty;
        public bool ForceUpdate { get; set; }
        public string DownloadUrl { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }
    }

    /// <summary>
    /// Pairs such as latestVersion and version are aliases for one field; ValidateAndCreateState
    /// takes the first non-empty value of each pair.
    /// </summary>
    private sealed class UpdateResponse
    {
        public string? LatestVersion { get; set; }
        public string? Version { get; set; }
        public string? DisplayVersion { get; set; }
        public string? DownloadUrl { get; set; }
        public string? Url { get; set; }
        public string? ReleaseNotes { get; set; }
        public string? Notes { get; set; }
        public bool ForceUpdate { get; set; }
        public string? Sha256 { get; set; }
        public string? ChecksumSha256 { get; set; }
        public string? InstallerSha256 { get; set; }
        public long FileSizeBytes { get; set; }
        public long FileSize { get; set; }
        public string? MinSupportedVersion { get; set; }
        public string? MinimumSupportedVersion { get; set; }
    }
}
