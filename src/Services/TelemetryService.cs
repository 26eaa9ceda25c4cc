using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PhotoAny.Models;

namespace PhotoAny.Services;

/// <summary>
/// Anonymous usage statistics. Events are recorded only after Initialize was called with the
/// user's GeneralSettings.EnableAnonymousUsageStatistics set; until then, and whenever it is off,
/// Track does nothing. The program names no statistics server, so nothing is sent over the
/// network: each event is queued, with its retry bookkeeping, as one JSON line in a queue file in
/// the data folder. Recording never throws into the caller.
/// </summary>
public static class TelemetryService
{
    private const string QueueFileName = "telemetry_queue.jsonl";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    private static readonly Encoding QueueEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    private static readonly object Sync = new();
    private static volatile bool _enabled;
    private static AppLanguage _language = AppLanguage.English;

    internal static string QueueFilePath => Path.Combine(ApplicationDataPaths.Root, QueueFileName);

    /// <summary>
    /// May be called again when the user changes the setting; the new choice applies to the next
    /// Track call. Turning recording off leaves already queued events in place.
    /// </summary>
    public static void Initialize(bool enabled, AppLanguage language)
    {
        lock (Sync)
        {
            _language = language;
            _enabled = enabled;
        }

        AppLogService.Info($"Usage statistics {(enabled ? "enabled" : "disabled")}.");
    }

    public static void Track(string name, IReadOnlyDictionary<string, object?>? properties = null)
    {
        if (!_enabled || string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        try
        {
            var telemetryEvent = new TelemetryEvent
            {
                Name = name.Trim(),
                OccurredAt = DateTimeOffset.UtcNow
            };
            if (properties is not null)
            {
                foreach (var (key, value) in properties)
                {
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        telemetryEvent.Properties[key] = value;
                    }
                }
            }

            lock (Sync)
            {
                // Checked again under the lock, so an event racing a switch to off is dropped.
                if (!_enabled)
                {
                    return;
                }

                // The interface language from Initialize goes with every event; a caller key of the
                // same name wins.
                telemetryEvent.Properties.TryAdd("app_language", AppLanguageMapper.ToLocaleCode(_language));
                // A new event has never been attempted and is due at once.
                telemetryEvent.AttemptCount = 0;
                telemetryEvent.NextAttemptAtUtc = telemetryEvent.OccurredAt;
                Enqueue(telemetryEvent);
            }
        }
        catch (Exception ex)
        {
            AppLogService.Error("记录使用统计事件失败。Event=" + name, ex);
        }
    }

    public static void Track(string name, string key, object? value)
    {
        Track(name, new Dictionary<string, object?>(StringComparer.Ordinal) { [key] = value });
    }

    public static void TrackAppExit()
    {
        Track(TelemetryEventNames.AppExited);
    }

    /// <summary>
    /// Counts are reported only as ranges: "0", "1", "2-5", "6-10", "11-50" or "51+". Negative
    /// counts read as "0".
    /// </summary>
    public static string BucketCount(int count)
    {
        return count switch
        {
            <= 0 => "0",
            1 => "1",
            <= 5 => "2-5",
            <= 10 => "6-10",
            <= 50 => "11-50",
            _ => "51+"
        };
    }

    /// <summary>
    /// Caller holds Sync.
    /// </summary>
    private static void Enqueue(TelemetryEvent telemetryEvent)
    {
        var path = QueueFilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var line = JsonSerializer.Serialize(new QueuedTelemetryEvent(telemetryEvent), JsonOptions) + "\n";
        File.AppendAllText(path, line, QueueEncoding);
    }

    /// <summary>
    /// One line of the queue file. TelemetryEvent keeps its retry bookkeeping out of its own
    /// payload, so the queue entry carries it beside the payload.
    /// </summary>
    private sealed class QueuedTelemetryEvent
    {
        public QueuedTelemetryEvent(TelemetryEvent telemetryEvent)
        {
            Event = telemetryEvent;
            AttemptCount = telemetryEvent.AttemptCount;
            NextAttemptAtUtc = telemetryEvent.NextAttemptAtUtc;
        }

        [JsonPropertyName("attempt_count")]
        public int AttemptCount { get; }

        [JsonPropertyName("next_attempt_at_utc")]
        public DateTimeOffset NextAttemptAtUtc { get; }

        [JsonPropertyName("event")]
        public TelemetryEvent Event { get; }
    }
}
