namespace PhotoAny.Services;

using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PhotoAny.Models;

/// <summary>
/// Activates a licence against the licence server, has the server confirm the stored licence once
/// at startup, and judges the licence stored on this device. Only a server's answer creates or
/// renews a stored licence, and unless EnforceLicenseSignature is off and
/// AllowUnsignedLicenseResponses is on, only with a signature that verifies with
/// LicenseSignaturePublicKey; no setting turns a missing or refused licence into a usable one. A
/// failed state carries no text of its own (a refusal carries the server's): the activation dialog
/// words each status.
/// </summary>
public sealed class LicenseService
{
    private const string RecordFileName = "license.dat";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static readonly Lazy<string> DeviceIdValue = new(ResolveDeviceId);

    private readonly object _syncRoot = new();
    private string? _sessionConfirmedKey;

    private LicenseService()
    {
    }

    public static LicenseService Instance { get; } = new();

    /// <summary>
    /// A hash of the machine's identity, so the raw identifier never leaves the device.
    /// </summary>
    internal static string CurrentDeviceId => DeviceIdValue.Value;

    private static string RecordPath => Path.Combine(ApplicationDataPaths.Root, RecordFileName);

    /// <summary>
    /// Checks the stored licence once at startup and logs the outcome. A stored licence is sent to
    /// the validation endpoint: an accepted answer renews it and makes it Active for this session,
    /// a refusal deletes it, and no answer leaves it on its offline grace. The request blocks the
    /// calling (UI) thread for at most the request timeout.
    /// </summary>
    public LicenseState VerifyCachedLicense(LicenseSettings settings)
    {
        if (settings.AllowLocalDeveloperBypass)
        {
            AppLogService.Info("AllowLocalDeveloperBypass is set; it grants no access, a server-issued licence or a trial is still required.");
        }

        if (!RequiresSignature(settings))
        {
            AppLogService.Info("AllowUnsignedLicenseResponses is set and EnforceLicenseSignature is off: licence answers and the stored licence are accepted without a signature.");
        }

        if (ReadRecord() is { } stored)
        {
            Validate(settings, stored);
        }

        LicenseState state = GetEffectiveLicenseState(settings);
        AppLogService.Info($"Cached licence verified. Status={state.Status}, Source={state.Source}, ExpiresAt={state.ExpiresAt:O}.");
        return state;
    }

    /// <summary>
    /// The state the program acts on: a stored licence that the server confirmed in this session is
    /// Active; one carried over from an earlier session runs on its offline grace.
    /// </summary>
    public LicenseState GetEffectiveLicenseState(LicenseSettings settings)
    {
        try
        {
            LicenseRecord? record = ReadRecord();
            bool confirmed;
            lock (_syncRoot)
            {
                confirmed = record is not null && string.Equals(_sessionConfirmedKey, ConfirmationKey(record), StringComparison.Ordinal);
            }

            LicenseState state = Evaluate(record, settings, DateTimeOffset.UtcNow);
            return state.Status == LicenseStatus.Active && !confirmed
                ? LicenseState.Grace(state.Message, state.ExpiresAt)
                : state;
        }
        catch (Exception ex)
        {
            AppLogService.Error("Effective licence check failed.", ex);
            return LicenseState.Fail(LicenseStatus.Failed, string.Empty);
        }
    }

    /// <summary>
    /// The state of the stored record alone: Active while it is within its offline grace.
    /// </summary>
    public LicenseState GetLocalLicenseState(LicenseSettings settings)
    {
        try
        {
            return Evaluate(ReadRecord(), settings, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Local licence check failed.", ex);
            return LicenseState.Fail(LicenseStatus.Failed, string.Empty);
        }
    }

    /// <summary>
    /// Each call reads the store anew, so the caller owns the returned copy.
    /// </summary>
    public LicenseRecord? GetLocalLicenseRecordSnapshot()
    {
        return ReadRecord();
    }

    /// <summary>
    /// Posts the code to the activation endpoint. The record is stored only when the server accepts
    /// the code and the answer passes the signature, device and expiry checks; every other outcome
    /// leaves the stored licence as it was.
    /// </summary>
    public async Task<LicenseState> ActivateAsync(LicenseSettings settings, string activationCode, CancellationToken token)
    {
        string code = (activationCode ?? string.Empty).Trim().ToUpperInvariant();
        if (code.Length == 0)
        {
            return LicenseState.Fail(LicenseStatus.Missing, string.Empty);
        }

        if (!TryResolveEndpoint(settings.ActivationEndpoint, LicenseProtocol.ActivatePath, settings, out Uri? endpoint, out LicenseState? rejected))
        {
            return rejected!;
        }

        ActivationRequest request = new()
        {
            ProductId = settings.ProductId,
            ActivationCode = code,
            DeviceId = CurrentDeviceId,
            DeviceName = Environment.MachineName,
            AppVersion = AppVersionInfo.InformationalVersion,
            ProtocolVersion = LicenseProtocol.Version,
            SignatureAlgorithm = LicenseProtocol.SignatureAlgorithm,
            SignaturePayloadVersion = LicenseProtocol.SignaturePayloadVersion
        };

        (LicenseEntitlementResponse? response, LicenseStatus failure) = await PostAsync(settings, endpoint!, request, "activation", token).ConfigureAwait(false);
        if (response is null)
        {
            return LicenseState.Fail(failure, string.Empty);
        }

        if (!response.IsOk)
        {
            LicenseStatus status = MapRefusal(response.Code);
            AppLogService.Info($"Licence activation refused. Code={response.Code}, Status={status}, RequestId={response.RequestId}, Message={response.Message}.");
            return LicenseState.Fail(status, response.Message ?? string.Empty);
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        LicenseRecord record = CreateRecord(settings, code, response, now);
        LicenseState state = Evaluate(record, settings, now);
        if (state.Status != LicenseStatus.Active)
        {
            AppLogService.Info($"Licence activation answer rejected locally. Status={state.Status}, RequestId={response.RequestId}.");
            return state;
        }

        try
        {
            WriteRecord(record);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Failed to store the activated licence.", ex);
            return LicenseState.Fail(LicenseStatus.Failed, string.Empty);
        }

        lock (_syncRoot)
        {
            _sessionConfirmedKey = ConfirmationKey(record);
        }

        AppLogService.Info($"Licence activated. LicenseId={record.LicenseId}, Entitlement={record.Entitlement}, ExpiresAt={record.ExpiresAt:O}.");
        return state;
    }

    /// <summary>
    /// Asks the validation endpoint about the stored licence. Only a readable refusal (other than
    /// "unavailable") deletes it; an accepted answer is stored only when the renewed record passes
    /// the same checks as an activation answer. Anything else leaves the stored licence as it was.
    /// </summary>
    private void Validate(LicenseSettings settings, LicenseRecord stored)
    {
        if (!TryResolveEndpoint(settings.ValidationEndpoint, LicenseProtocol.ValidatePath, settings, out Uri? endpoint, out _))
        {
            return;
        }

        ValidationRequest request = new()
        {
            ProductId = settings.ProductId,
            LicenseId = stored.LicenseId,
            LicenseKeyHash = stored.LicenseKeyHash,
            Token = stored.Token,
            DeviceId = CurrentDeviceId,
            AppVersion = AppVersionInfo.InformationalVersion,
            ProtocolVersion = LicenseProtocol.Version,
            SignatureAlgorithm = LicenseProtocol.SignatureAlgorithm,
            SignaturePayloadVersion = LicenseProtocol.SignaturePayloadVersion
        };

        // Run off the calling thread so a UI synchronisation context cannot deadlock the wait.
        LicenseEntitlementResponse? response = Task.Run(() => PostAsync(settings, endpoint!, request, "validation", CancellationToken.None))
            .GetAwaiter().GetResult().Response;
        if (response is null)
        {
            return;
        }

        try
        {
            if (!response.IsOk)
            {
                // A refusal that only says the server is unavailable counts as no answer.
                if (MapRefusal(response.Code) != LicenseStatus.ServerUnavailable)
                {
                    AppLogService.Info($"Licence validation refused; the stored licence is removed. Code={response.Code}, RequestId={response.RequestId}, Message={response.Message}.");
                    File.Delete(RecordPath);
                }

                return;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            LicenseRecord renewed = CreateRecord(settings, stored.LicenseKey, response, now);
            renewed.ActivatedAt = stored.ActivatedAt;
            LicenseState state = Evaluate(renewed, settings, now);
            if (state.Status != LicenseStatus.Active)
            {
                AppLogService.Info($"Licence validation answer rejected locally. Status={state.Status}, RequestId={response.RequestId}.");
                return;
            }

            WriteRecord(renewed);
            lock (_syncRoot)
            {
                _sessionConfirmedKey = ConfirmationKey(renewed);
            }

            AppLogService.Info($"Licence validated. LicenseId={renewed.LicenseId}, ExpiresAt={renewed.ExpiresAt:O}.");
        }
        catch (Exception ex)
        {
            AppLogService.Error("Failed to apply the licence validation answer.", ex);
        }
    }

    /// <summary>
    /// Posts a request to a licence endpoint and gives the server's answer, or null and the status
    /// for no answer: ServerUnavailable when the server cannot be reached, times out or fails with a
    /// 5xx status and no readable body, Failed otherwise. A refusal may come with a 4xx status and a
    /// JSON body, so only a reply without a readable body is judged by its status code.
    /// </summary>
    private static async Task<(LicenseEntitlementResponse? Response, LicenseStatus Failure)> PostAsync<TRequest>(
        LicenseSettings settings, Uri endpoint, TRequest request, string action, CancellationToken token)
    {
        try
        {
            using HttpClient client = new()
            {
                Timeout = TimeSpan.FromSeconds(Math.Clamp(settings.RequestTimeoutSeconds, 3, 10))
            };

            using HttpRequestMessage message = new(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(request, JsonOptions), Encoding.UTF8, "application/json")
            };
            message.Headers.Add("X-License-Protocol", LicenseProtocol.Version);

            using HttpResponseMessage httpResponse = await client.SendAsync(message, token).ConfigureAwait(false);
            string body = await httpResponse.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            LicenseEntitlementResponse? response = TryParseResponse(body);
            if (response is null)
            {
                int statusCode = (int)httpResponse.StatusCode;
                AppLogService.Error($"Licence {action} returned no readable answer. HttpStatus={statusCode}.");
                return (null, statusCode >= 500 ? LicenseStatus.ServerUnavailable : LicenseStatus.Failed);
            }

            return (response, LicenseStatus.Failed);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            AppLogService.Error($"Licence {action} could not reach the server.", ex);
            return (null, LicenseStatus.ServerUnavailable);
        }
        catch (Exception ex)
        {
            // The callers handle only cancellation, so any other fault is a failure.
            AppLogService.Error($"Unexpected licence {action} failure.", ex);
            return (null, LicenseStatus.Failed);
        }
    }

    /// <summary>
    /// The canonical text the server signs with RSA-SHA256 and PKCS#1 v1.5 padding (the signature is
    /// sent base64-encoded): the payload version, product id, licence id, key hash, device id, plan,
    /// entitlement and device limit, then the issue, validation and expiry times as Unix seconds
    /// (empty when absent), joined by "\n". The values are those of the stored record, so a blank
    /// plan reads "Professional", the entitlement is normalised, a missing device limit is the
    /// default, a missing key hash is the lowercase SHA-256 of the code and a missing device id is
    /// the one this device sent. A signing server sends the validation time it signed.
    /// </summary>
    private static string BuildSignaturePayload(LicenseRecord record)
    {
        return string.Join("\n",
            LicenseProtocol.SignaturePayloadVersion,
            record.ProductId,
            record.LicenseId,
            record.LicenseKeyHash,
            record.DeviceId,
            record.PlanName,
            record.Entitlement,
            record.DeviceLimit.ToString(CultureInfo.InvariantCulture),
            FormatTime(record.IssuedAt),
            FormatTime(record.LastValidatedAt),
            FormatTime(record.ExpiresAt));
    }

    /// <summary>
    /// Judges a record in a fixed order: presence, product, device, signature, expiry, then the
    /// offline grace counted from the last time the server confirmed it.
    /// </summary>
    private static LicenseState Evaluate(LicenseRecord? record, LicenseSettings settings, DateTimeOffset now)
    {
        if (record is null || !string.Equals(record.ProductId, settings.ProductId, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseState.Fail(LicenseStatus.Missing, string.Empty);
        }

        if (!string.Equals(record.DeviceId, CurrentDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseState.Fail(LicenseStatus.InvalidDevice, string.Empty);
        }

        if (RequiresSignature(settings) && !VerifySignature(record, settings.LicenseSignaturePublicKey))
        {
            return LicenseState.Fail(LicenseStatus.InvalidSignature, string.Empty);
        }

        if (record.ExpiresAt is { } expiresAt && expiresAt <= now)
        {
            return LicenseState.Fail(LicenseStatus.Expired, string.Empty);
        }

        // Past its offline grace the licence needs the server's confirmation again.
        if (now - record.LastValidatedAt > TimeSpan.FromDays(Math.Max(0, settings.AllowOfflineGraceDays)))
        {
            return LicenseState.Fail(LicenseStatus.ServerUnavailable, string.Empty);
        }

        return LicenseState.Active(record.PlanName, record.ExpiresAt, record.Entitlement, record.DeviceLimit, record.DeviceUsed);
    }

    /// <summary>
    /// Unsigned answers and records pass only when EnforceLicenseSignature is off and
    /// AllowUnsignedLicenseResponses is on; the defaults require a signature.
    /// </summary>
    private static bool RequiresSignature(LicenseSettings settings)
    {
        return settings.EnforceLicenseSignature || !settings.AllowUnsignedLicenseResponses;
    }

    private static bool VerifySignature(LicenseRecord record, string publicKey)
    {
        if (string.IsNullOrWhiteSpace(record.Signature) || string.IsNullOrWhiteSpace(publicKey))
        {
            return false;
        }

        try
        {
            using RSA rsa = RSA.Create();
            if (publicKey.Contains("-----BEGIN", StringComparison.Ordinal))
            {
                rsa.ImportFromPem(publicKey);
            }
            else
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out _);
            }

            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(BuildSignaturePayload(record)),
                Convert.FromBase64String(record.Signature.Trim()),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            AppLogService.Error($"Licence signature ({LicenseProtocol.SignatureAlgorithm}) could not be checked.", ex);
            return false;
        }
    }

    /// <summary>
    /// An empty endpoint fails as unavailable, since this build has no server to ask. Only HTTPS is
    /// accepted, and plain HTTP only to a loopback host when AllowInsecureLocalLicenseEndpoints is
    /// set. An endpoint given without a path gets the protocol path for the call.
    /// </summary>
    private static bool TryResolveEndpoint(string? configured, string protocolPath, LicenseSettings settings, out Uri? endpoint, out LicenseState? failure)
    {
        endpoint = null;
        failure = null;
        if (string.IsNullOrWhiteSpace(configured))
        {
            AppLogService.Error("Licence endpoint is not configured.");
            failure = LicenseState.Fail(LicenseStatus.ServerUnavailable, string.Empty);
            return false;
        }

        if (!Uri.TryCreate(configured.Trim(), UriKind.Absolute, out Uri? uri)
            || !(uri.Scheme == Uri.UriSchemeHttps
                || (settings.AllowInsecureLocalLicenseEndpoints && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            AppLogService.Error("Licence security validation rejected the endpoint.");
            failure = LicenseState.Fail(LicenseStatus.Failed, string.Empty);
            return false;
        }

        endpoint = uri.AbsolutePath is "" or "/" ? new Uri(uri, protocolPath) : uri;
        return true;
    }

    private static LicenseEntitlementResponse? TryParseResponse(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<LicenseEntitlementResponse>(body, JsonOptions);
        }
        catch (JsonException ex)
        {
            AppLogService.Error("Licence server answer is not valid JSON.", ex);
            return null;
        }
    }

    /// <summary>
    /// Refusal codes name a status in snake or Pascal case ("device_limit_exceeded",
    /// "InvalidDevice"), plus a few server aliases. A usable status or an unknown code counts as a
    /// plain failure, since a refusal can never grant use.
    /// </summary>
    private static LicenseStatus MapRefusal(string? code)
    {
        string normalized = (code ?? string.Empty).Trim().Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
        switch (normalized)
        {
            case "notfound" or "invalidcode" or "invalid":
                return LicenseStatus.Missing;
            case "devicelimit":
                return LicenseStatus.DeviceLimitExceeded;
            case "unavailable" or "maintenance":
                return LicenseStatus.ServerUnavailable;
        }

        return normalized.Length > 0
            && char.IsLetter(normalized[0])
            && Enum.TryParse(normalized, ignoreCase: true, out LicenseStatus status)
            && status is not (LicenseStatus.NotRequired or LicenseStatus.Active or LicenseStatus.Grace)
                ? status
                : LicenseStatus.Failed;
    }

    private static LicenseRecord CreateRecord(LicenseSettings settings, string code, LicenseEntitlementResponse response, DateTimeOffset now)
    {
        return new LicenseRecord
        {
            ProductId = settings.ProductId,
            LicenseKey = code,
            LicenseKeyHash = string.IsNullOrWhiteSpace(response.LicenseKeyHash)
                ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code))).ToLowerInvariant()
                : response.LicenseKeyHash.Trim(),
            LicenseId = response.LicenseId?.Trim() ?? string.Empty,
            Token = response.Token ?? string.Empty,
            PlanName = string.IsNullOrWhiteSpace(response.PlanName) ? LicenseProtocol.PlanProfessional : response.PlanName.Trim(),
            Entitlement = LicenseProtocol.NormalizeEntitlement(response.Entitlement, response.ExpiresAt),
            DeviceLimit = response.DeviceLimit > 0 ? response.DeviceLimit : LicenseProtocol.DefaultDeviceLimit,
            DeviceUsed = response.DeviceUsed,
            DeviceId = string.IsNullOrWhiteSpace(response.DeviceId) ? CurrentDeviceId : response.DeviceId.Trim(),
            Signature = response.Signature?.Trim() ?? string.Empty,
            ExpiresAt = response.ExpiresAt,
            IssuedAt = response.IssuedAt,
            ActivatedAt = now,
            LastValidatedAt = response.ValidatedAt ?? now
        };
    }

    private static string ConfirmationKey(LicenseRecord record)
    {
        return string.Join("|", record.LicenseId, record.DeviceId, record.LastValidatedAt.UtcTicks.ToString(CultureInfo.InvariantCulture), record.Signature);
    }

    private static string FormatTime(DateTimeOffset? value)
    {
        return value?.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// An absent, undecryptable or unreadable record gives null, which reads as no licence.
    /// </summary>
    private static LicenseRecord? ReadRecord()
    {
        try
        {
            string path = RecordPath;
            if (!File.Exists(path))
            {
                return null;
            }

            byte[] data = File.ReadAllBytes(path);
            byte[] json = OperatingSystem.IsWindows() ? Unprotect(data) : data;
            return JsonSerializer.Deserialize<LicenseRecord>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Stored licence could not be read and has been ignored.", ex);
            return null;
        }
    }

    /// <summary>
    /// Written to a temp file and then moved, as the update policy cache is, so a crash never
    /// leaves a half-written licence. DPAPI protects it where Windows provides it.
    /// </summary>
    internal static void WriteRecord(LicenseRecord record)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions);
        byte[] data = OperatingSystem.IsWindows() ? Protect(json) : json;
        Directory.CreateDirectory(ApplicationDataPaths.Root);
        string path = RecordPath;
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, overwrite: true);
    }

    // DPAPI lives in a Windows-only assembly, so it is touched only from these methods.
    [SupportedOSPlatform("windows")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] Protect(byte[] data)
    {
        return ProtectedData.Protect(data, Encoding.UTF8.GetBytes("PhotoAny.License.v1"), DataProtectionScope.CurrentUser);
    }

    [SupportedOSPlatform("windows")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static byte[] Unprotect(byte[] data)
    {
        return ProtectedData.Unprotect(data, Encoding.UTF8.GetBytes("PhotoAny.License.v1"), DataProtectionScope.CurrentUser);
    }

    private static string ResolveDeviceId()
    {
        string source = string.Empty;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                source = ReadMachineGuid();
            }
        }
        catch (Exception ex)
        {
            AppLogService.Error("Machine id could not be read; the machine name is used instead.", ex);
        }

        if (string.IsNullOrWhiteSpace(source))
        {
            source = Environment.MachineName;
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("photoany-device|" + source.Trim()))).ToLowerInvariant();
    }

    [SupportedOSPlatform("windows")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string ReadMachineGuid()
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? string.Empty;
    }

    private sealed class ActivationRequest
    {
        public string ProductId { get; set; } = string.Empty;
        public string ActivationCode { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string ProtocolVersion { get; set; } = string.Empty;
        public string SignatureAlgorithm { get; set; } = string.Empty;
        public string SignaturePayloadVersion { get; set; } = string.Empty;
    }

    private sealed class ValidationRequest
    {
        public string ProductId { get; set; } = string.Empty;
        public string LicenseId { get; set; } = string.Empty;
        public string LicenseKeyHash { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string ProtocolVersion { get; set; } = string.Empty;
        public string SignatureAlgorithm { get; set; } = string.Empty;
        public string SignaturePayloadVersion { get; set; } = string.Empty;
    }
}
