/*
 * Value record of completed, failed and total counts, plus a cancellation flag.
 */
namespace PhotoAny.Models;

public sealed record WorkspaceRestoreProgress(
    int Completed,
    int Total,
    int Failed,
    bool IsCancelled);
