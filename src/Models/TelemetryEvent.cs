/*
 * Holds one telemetry event in JSON-ready form, with snake_case names, plus two attempt fields
 * that stay out of the JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PhotoAny.Models;

internal sealed class TelemetryEvent
{
    [JsonPropertyName("event_id")]
    public string EventId { get; init; } = Guid.NewGuid().ToString("D");

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("occurred_at")]
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("properties")]
    public Dictionary<string, object?> Properties { get; init; } =
        new(StringComparer.Ordinal);

    [JsonIgnore]
    public int AttemptCount { get; set; }

    [JsonIgnore]
    public DateTimeOffset NextAttemptAtUtc { get; set; }
}
