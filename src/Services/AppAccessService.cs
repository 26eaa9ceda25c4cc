/*
 * Decides whether the app runs under a formal license, an active trial, an expired trial or a
 * trial not yet started, and keeps the last decision in one static field guarded by SyncRoot.
 * RefreshCore does the work: it prefers an Active or Grace license state and only then consults
 * the trial store, whose read also advances it with the current UTC time. Current returns the
 * cached decision or computes a fresh one without storing it, while Refresh and StartTrial store
 * what they compute.
 */
using PhotoAny.Models;

namespace PhotoAny.Services;

internal static class AppAccessService
{
    internal static readonly TimeSpan TrialDuration = TimeSpan.FromDays(7);
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Stays null until Refresh or StartTrial runs, so every read of Current before then recomputes
    /// from settings and the trial store.
    /// </summary>
    private static AppAccessState? _current;

    internal static AppAccessState Current
    {
        get
        {
            lock (SyncRoot)
            {
                return _current ?? RefreshCore();
            }
        }
    }

    internal static AppAccessState Refresh()
    {
        lock (SyncRoot)
        {
            _current = RefreshCore();
            return _current;
        }
    }

    internal static AppAccessState StartTrial()
    {
        lock (SyncRoot)
        {
            // Re-evaluates first so that a formal license or an existing trial is never replaced;
            // only the TrialNotStarted case goes on to create a trial.
            var current = RefreshCore();
            if (current.Kind != AppAccessKind.TrialNotStarted)
            {
                _current = current;
                return current;
            }

            var trial = TrialLicenseStore.StartOnce(DateTimeOffset.UtcNow, TrialDuration);
            // The trial's LastObservedUtc is used as "now" rather than the clock; when StartOnce
            // returns null the whole state is recomputed instead.
            _current = trial is null ? RefreshCore() : CreateTrialState(trial, trial.LastObservedUtc);
            return _current;
        }
    }

    private static AppAccessState RefreshCore()
    {
        var settings = LicenseSettingsService.Load();
        var effectiveState = LicenseService.Instance.GetEffectiveLicenseState(settings);
        // When the effective check reports an error, a locally stored Active or Grace state
        // is used instead, so a failed check does not lock out a paying user.
        if (effectiveState.Status == LicenseStatus.Failed)
        {
            var localState = LicenseService.Instance.GetLocalLicenseState(settings);
            if (localState.Status is LicenseStatus.Active or LicenseStatus.Grace)
            {
                effectiveState = localState;
            }
        }

        if (effectiveState.Status is LicenseStatus.Active or LicenseStatus.Grace)
        {
            var localRecord = LicenseService.Instance.GetLocalLicenseRecordSnapshot();
            if (localRecord is not null)
            {
                // Only non-positive device counts are filled from the local record, and only when
                // such a record exists; positive values from the effective state win.
                if (effectiveState.DeviceLimit <= 0)
                {
                    effectiveState.DeviceLimit = localRecord.DeviceLimit;
                }

                if (effectiveState.DeviceUsed <= 0)
                {
                    effectiveState.DeviceUsed = localRecord.DeviceUsed;
                }
            }

            return new AppAccessState
            {
                Kind = AppAccessKind.Formal,
                LicenseState = effectiveState,
                ActivatedAtUtc = ResolveActivatedAt(localRecord)
            };
        }

        // Reached only when there is no Active or Grace license.
        var trial = TrialLicenseStore.ReadAndAdvance(DateTimeOffset.UtcNow);
        if (trial is not null)
        {
            return CreateTrialState(trial, trial.LastObservedUtc, effectiveState);
        }

        return new AppAccessState
        {
            Kind = TrialLicenseStore.HasEverStarted ? AppAccessKind.TrialExpired : AppAccessKind.TrialNotStarted,
            LicenseState = effectiveState,
            TrialRemainingDays = 0,
            BlockReason = effectiveState.Message
        };
    }

    private static AppAccessState CreateTrialState(TrialRecord trial, DateTimeOffset effectiveNow, LicenseState? licenseState = null)
    {
        // Remaining days round up and are at least 1 while any time is left: 6.2 days remaining
        // gives 7, and 0.01 days gives 1. Zero or negative time gives 0 and the expired kind.
        var remaining = trial.ExpiresAtUtc - effectiveNow;
        var hasRemainingTime = remaining > TimeSpan.Zero;

        return new AppAccessState
        {
            Kind = hasRemainingTime ? AppAccessKind.TrialActive : AppAccessKind.TrialExpired,
            TrialStartedAtUtc = trial.StartedAtUtc,
            TrialExpiresAtUtc = trial.ExpiresAtUtc,
            TrialRemainingDays = hasRemainingTime ? Math.Max(1, (int)Math.Ceiling(remaining.TotalDays)) : 0,
            EffectiveNowUtc = effectiveNow,
            LicenseState = licenseState ?? LicenseService.Instance.GetEffectiveLicenseState(LicenseSettingsService.Load()),
            BlockReason = hasRemainingTime ? string.Empty : "Trial expired"
        };
    }

    /// <summary>
    /// Falls back from ActivatedAt to IssuedAt, then to LastValidatedAt only when it is later than
    /// MinValue; a null record gives null.
    /// </summary>
    private static DateTimeOffset? ResolveActivatedAt(LicenseRecord? record)
    {
        if (record?.ActivatedAt is { } activatedAt)
        {
            return activatedAt;
        }

        if (record?.IssuedAt is { } issuedAt)
        {
            return issuedAt;
        }

        return record?.LastValidatedAt is { } lastValidatedAt && lastValidatedAt > DateTimeOffset.MinValue
            ? lastValidatedAt
            : null;
    }
}
