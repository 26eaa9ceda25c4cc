/*
 * Persisted record of the current workspace id, schema version and local update time.
 */
namespace PhotoAny.Models;

public sealed class AppState
{
    public int SchemaVersion { get; set; } = 1;

    public string CurrentWorkspaceId { get; set; } = string.Empty;

    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
