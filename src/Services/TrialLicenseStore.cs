namespace PhotoAny.Services;

using System;
using System.IO;
using System.Text.Json;
using PhotoAny.Models;

/// <summary>
/// Keeps the one trial this device may run. The record lives in the data root; a separate marker in
/// the Config folder remembers that a trial was started even after the record is lost, so a trial
/// can never be started twice.
/// </summary>
internal static class TrialLicenseStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static readonly object SyncRoot = new();

    private static string RecordPath => Path.Combine(ApplicationDataPaths.Root, "trial.json");

    private static string MarkerPath => Path.Combine(ApplicationDataPaths.Config, "trial.marker");

    internal static bool HasEverStarted
    {
        get
        {
            lock (SyncRoot)
            {
                return File.Exists(MarkerPath) || File.Exists(RecordPath);
            }
        }
    }

    /// <summary>
    /// Returns null when a trial was ever started here, or when the record could not be written;
    /// in the second case nothing is left behind, so the start can be tried again.
    /// </summary>
    internal static TrialRecord? StartOnce(DateTimeOffset nowUtc, TimeSpan duration)
    {
        lock (SyncRoot)
        {
            if (File.Exists(MarkerPath) || File.Exists(RecordPath))
            {
                AppLogService.Info("Trial start refused because a trial was already started on this device.");
                return null;
            }

            var startedAt = nowUtc.ToUniversalTime();
            var record = new TrialRecord
            {
                DeviceId = LicenseService.CurrentDeviceId,
                Version = AppVersionInfo.InformationalVersion,
                StartedAtUtc = startedAt,
                ExpiresAtUtc = startedAt + duration,
                LastObservedUtc = startedAt
            };

            try
            {
                WriteRecord(record);
            }
            catch (Exception ex)
            {
                AppLogService.Error("Failed to store the trial record.", ex);
                return null;
            }

            // The record already proves the start; a marker that fails here is written again by
            // the next ReadAndAdvance.
            TryWriteMarker(startedAt);
            AppLogService.Info($"Trial started. ExpiresAt={record.ExpiresAtUtc:O}.");
            return record;
        }
    }

    /// <summary>
    /// LastObservedUtc only ever moves forward, so setting the clock back does not give the trial
    /// more time. A missing or unreadable record gives null.
    /// </summary>
    internal static TrialRecord? ReadAndAdvance(DateTimeOffset nowUtc)
    {
        lock (SyncRoot)
        {
            TrialRecord? record;
            try
            {
                if (!File.Exists(RecordPath))
                {
                    return null;
                }

                record = JsonSerializer.Deserialize<TrialRecord>(File.ReadAllText(RecordPath), JsonOptions);
            }
            catch (Exception ex)
            {
                AppLogService.Error("The trial record could not be read.", ex);
                return null;
            }

            if (record is null)
            {
                return null;
            }

            if (!File.Exists(MarkerPath))
            {
                TryWriteMarker(record.StartedAtUtc);
            }

            var observed = nowUtc.ToUniversalTime();
            if (observed < record.StartedAtUtc)
            {
                observed = record.StartedAtUtc;
            }

            if (observed > record.LastObservedUtc)
            {
                record.LastObservedUtc = observed;
                try
                {
                    WriteRecord(record);
                }
                catch (Exception ex)
                {
                    // The advanced time is still used for this answer; only its persistence failed.
                    AppLogService.Error("Failed to advance the trial record.", ex);
                }
            }

            return record;
        }
    }

    private static void WriteRecord(TrialRecord record)
    {
        AtomicFileService.WriteAllText(RecordPath, JsonSerializer.Serialize(record, JsonOptions));
    }

    private static void TryWriteMarker(DateTimeOffset startedAtUtc)
    {
        try
        {
            File.WriteAllText(MarkerPath, startedAtUtc.ToString("O"));
        }
        catch (Exception ex)
        {
            AppLogService.Error("Failed to store the trial marker.", ex);
        }
    }
}
