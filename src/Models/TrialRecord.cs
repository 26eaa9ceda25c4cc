/*
 * Persisted trial data tied to a device id: start, expiry and last observed UTC times, with a
 * schema version defaulting to CurrentSchemaVersion.
 */
namespace PhotoAny.Models;

internal sealed class TrialRecord
{
    internal const int CurrentSchemaVersion = 1;

    public string DeviceId { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public DateTimeOffset StartedAtUtc { get; set; }

    public DateTimeOffset ExpiresAtUtc { get; set; }

    public DateTimeOffset LastObservedUtc { get; set; }
}
