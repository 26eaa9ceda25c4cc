/*
 * Tests the access gate formed by the seven-day trial, stored licence records and licence server
 * calls. IsolatedDataRoot points XDG_DATA_HOME at a new folder for one test and restores the
 * previous value on dispose, so each test starts without trial, licence or settings files. The
 * licence tests run a local server whose RequestCount shows whether activation or validation sent
 * a request. They load the refusing settings from a stub file with that server's authority
 * substituted in. The trial tests drive TrialLicenseStore with shifted clock readings to show that
 * neither a clock set back nor a deleted trial file reopens an expired trial.
 */
using System.Text.Json;
using PhotoAny.Models;
using PhotoAny.Services;
using PhotoAny.Stubs;
using Xunit;

namespace PhotoAny.Tests;

/// <summary>
/// Gives one test its own data root (LocalApplicationData follows XDG_DATA_HOME), so trials,
/// licences and settings never carry over between tests.
/// </summary>
internal sealed class IsolatedDataRoot : IDisposable
{
    /// <summary>
    /// A field initialiser runs before the constructor body sets the variable, so this captures the
    /// caller's value. Dispose puts that value back, and a null value removes the variable.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public IsolatedDataRoot()
    {
        Path = System.IO.Path.Combine(TestDataRoot.Path, "root-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
    }

    public string Path { get; }

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
}

public class LicenceTests
{
    /// <summary>
    /// Every test here uses this one key; no assert checks its text.
    /// </summary>
    private const string Code = "AB-1234-5678-9ABC-DEF0";

    private static LicenseSettings RefusingSettings(LicenseServerStandIn server)
    {
        // The stub file names the server's default authority. Replacing it with this instance's
        // authority sends requests to the server this test started.
        string json = File.ReadAllText(StubFiles.Path("license_settings.refusing.json"))
            .Replace(LicenseServerStandIn.DefaultAuthority, server.Authority);
        // Case-insensitive matching lets the stub file's property names differ in case from the C#
        // property names.
        return JsonSerializer.Deserialize<LicenseSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    /// <summary>
    /// An unsigned licence for this device, confirmed by a server a moment ago.
    /// </summary>
    private static void StoreUnsignedRecord()
    {
        // The record has no signature but a current validation time. It is recent enough for the
        // effective state to be Grace, yet verification with default settings rejects it as
        // InvalidSignature.
        LicenseService.WriteRecord(new LicenseRecord
        {
            LicenseKey = Code,
            LicenseId = "stored",
            DeviceId = LicenseService.CurrentDeviceId,
            LastValidatedAt = DateTimeOffset.UtcNow
        });
    }

    [Fact]
    public void StartingTheTrialOpensTheProgramForSevenDays()
    {
        using var root = new IsolatedDataRoot();
        // A fresh root has no trial file, so the first Refresh reports the trial as not started,
        // and Current reflects that result.
        Assert.Equal(AppAccessKind.TrialNotStarted, AppAccessService.Refresh().Kind);
        Assert.False(AppAccessService.Current.CanUseApplication);

        AppAccessState started = AppAccessService.StartTrial();

        Assert.Equal(AppAccessKind.TrialActive, started.Kind);
        Assert.Equal(7, started.TrialRemainingDays);
        // Expiry minus start is exactly seven days, which matches the seven remaining days.
        Assert.Equal(TimeSpan.FromDays(7), started.TrialExpiresAtUtc - started.TrialStartedAtUtc);
        Assert.True(AppAccessService.Refresh().CanUseApplication);
    }

    [Fact]
    public void AnExpiredTrialCannotBeRestartedEvenWhenItsRecordIsLost()
    {
        using var root = new IsolatedDataRoot();
        // A trial started eight days ago with a seven-day duration is already over, yet StartOnce
        // still returns a record the first time it is called.
        Assert.NotNull(TrialLicenseStore.StartOnce(DateTimeOffset.UtcNow.AddDays(-8), AppAccessService.TrialDuration));

        Assert.Equal(AppAccessKind.TrialExpired, AppAccessService.Refresh().Kind);
        Assert.Equal(AppAccessKind.TrialExpired, AppAccessService.StartTrial().Kind);
        // Once a trial exists, StartOnce returns null whatever start time is offered.
        Assert.Null(TrialLicenseStore.StartOnce(DateTimeOffset.UtcNow, AppAccessService.TrialDuration));

        // Even after trial.json is deleted, StartTrial still reports the trial as expired, so the
        // expiry is known from more than this file.
        File.Delete(Path.Combine(ApplicationDataPaths.Root, "trial.json"));
        AppAccessState afterLoss = AppAccessService.StartTrial();
        Assert.Equal(AppAccessKind.TrialExpired, afterLoss.Kind);
        Assert.False(afterLoss.CanUseApplication);
    }

    [Fact]
    public void SettingTheClockBackDoesNotGiveTheTrialMoreTime()
    {
        using var root = new IsolatedDataRoot();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        TrialLicenseStore.StartOnce(now.AddDays(-3), AppAccessService.TrialDuration);

        // The clock once read 3.5 days later; back at the real time, the trial counts from then.
        TrialLicenseStore.ReadAndAdvance(now.AddDays(3.5));
        Assert.Equal(now.AddDays(3.5), TrialLicenseStore.ReadAndAdvance(now.AddDays(-1))!.LastObservedUtc);
        AppAccessState state = AppAccessService.Refresh();
        Assert.Equal(AppAccessKind.TrialActive, state.Kind);
        Assert.Equal(1, state.TrialRemainingDays);

        // Once a time past the end was seen, going back does not reopen the trial.
        TrialLicenseStore.ReadAndAdvance(now.AddDays(5));
        Assert.Equal(AppAccessKind.TrialExpired, AppAccessService.Refresh().Kind);
    }

    [Fact]
    public async Task ActivationRefusedByTheServerStoresNothingAndLeavesTheGateClosed()
    {
        using var root = new IsolatedDataRoot();
        using var server = new LicenseServerStandIn();

        LicenseState result = await LicenseService.Instance.ActivateAsync(RefusingSettings(server), Code, CancellationToken.None);

        // One request reached the server, and its refusal gives an unusable Missing state.
        Assert.Equal(1, server.RequestCount);
        Assert.Equal(LicenseStatus.Missing, result.Status);
        Assert.False(result.IsUsable);
        // Nothing was stored, so there is no local record and the gate falls back to the trial
        // state, which is not started.
        Assert.Null(LicenseService.Instance.GetLocalLicenseRecordSnapshot());
        AppAccessState access = AppAccessService.Refresh();
        Assert.Equal(AppAccessKind.TrialNotStarted, access.Kind);
        Assert.Equal(LicenseStatus.Missing, access.LicenseState.Status);
    }

    [Fact]
    public async Task ActivationWithoutAConfiguredEndpointFailsAsServerUnavailable()
    {
        using var root = new IsolatedDataRoot();
        // The defaults' endpoints are empty.
        LicenseState result = await LicenseService.Instance.ActivateAsync(new LicenseSettings(), Code, CancellationToken.None);

        // The activation dialog shows this status as "the activation server is unavailable".
        Assert.Equal(LicenseStatus.ServerUnavailable, result.Status);
        Assert.Null(LicenseService.Instance.GetLocalLicenseRecordSnapshot());
    }

    [Fact]
    public async Task OnlyHttpsOrLoopbackHttpWhenAllowedReachesALicenceServer()
    {
        using var root = new IsolatedDataRoot();
        using var server = new LicenseServerStandIn();

        // BaseUrl is plain http to loopback, which is refused while insecure local endpoints are
        // not allowed. The second endpoint allows them, but its host is not loopback. Both calls
        // fail before any request, as RequestCount of 0 shows.
        LicenseState plainHttp = await LicenseService.Instance.ActivateAsync(
            new LicenseSettings { ActivationEndpoint = server.BaseUrl }, Code, CancellationToken.None);
        LicenseState remoteHttp = await LicenseService.Instance.ActivateAsync(
            new LicenseSettings { ActivationEndpoint = "http://licence.invalid", AllowInsecureLocalLicenseEndpoints = true }, Code, CancellationToken.None);

        Assert.Equal(LicenseStatus.Failed, plainHttp.Status);
        Assert.Equal(LicenseStatus.Failed, remoteHttp.Status);
        Assert.Equal(0, server.RequestCount);
    }

    [Fact]
    public void DeveloperSwitchesAndRequireLicenseOffDoNotOpenTheProgram()
    {
        using var root = new IsolatedDataRoot();
        // Every relaxing switch is on, yet with no stored record verification reports Missing and
        // the gate stays at trial not started.
        LicenseSettings settings = new() { RequireLicense = false, AllowLocalDeveloperBypass = true, AllowUnsignedLicenseResponses = true };

        Assert.Equal(LicenseStatus.Missing, LicenseService.Instance.VerifyCachedLicense(settings).Status);
        AppAccessState access = AppAccessService.Refresh();
        Assert.Equal(AppAccessKind.TrialNotStarted, access.Kind);
        Assert.False(access.CanUseApplication);
    }

    [Fact]
    public void AStoredLicenceWithoutAValidSignatureDoesNotOpenTheProgram()
    {
        using var root = new IsolatedDataRoot();
        StoreUnsignedRecord();

        // Default settings do not accept unsigned responses, so the unsigned stored record fails
        // as InvalidSignature.
        Assert.Equal(LicenseStatus.InvalidSignature, LicenseService.Instance.VerifyCachedLicense(new LicenseSettings()).Status);
        Assert.False(AppAccessService.Refresh().CanUseApplication);
    }

    [Fact]
    public void AStoredLicenceTheServerRefusesAtValidationDoesNotOpenTheProgram()
    {
        using var root = new IsolatedDataRoot();
        using var server = new LicenseServerStandIn();
        LicenseSettings settings = RefusingSettings(server);
        // Unsigned responses are allowed here, so the signature does not decide the result. The
        // record counts as Grace until the server is asked.
        settings.AllowUnsignedLicenseResponses = true;
        StoreUnsignedRecord();
        Assert.Equal(LicenseStatus.Grace, LicenseService.Instance.GetEffectiveLicenseState(settings).Status);

        // Verification sends one request; the refusal makes the state unusable and removes the
        // stored record.
        LicenseState state = LicenseService.Instance.VerifyCachedLicense(settings);

        Assert.Equal(1, server.RequestCount);
        Assert.False(state.IsUsable);
        Assert.Null(LicenseService.Instance.GetLocalLicenseRecordSnapshot());
    }
}
