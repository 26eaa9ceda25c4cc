/*
 * Totals for one workspace restore, with counters for each stage and outcome, and the result for
 * each reference. Every value is set through init accessors, so it cannot be reassigned after
 * construction.
 */
using System.Collections.Generic;

namespace PhotoAny.Models;

public sealed class WorkspaceRestoreResult
{
    public string WorkspaceId { get; init; } = string.Empty;
    public int Total { get; init; }
    public int Restored { get; init; }
    public int Decoded { get; init; }
    public int WindowCreated { get; init; }
    public int Visible { get; init; }
    public int Masked { get; init; }
    public int OffscreenRecovered { get; init; }
    public int Missing { get; init; }
    public int DecodeFailed { get; init; }
    public int Cancelled { get; init; }
    public int StaleDiscarded { get; init; }
    public int NativeStyleFailed { get; init; }
    public int MaxObservedConcurrency { get; init; }
    public bool IsCancelled { get; init; }

    /// <summary>
    /// Defaults to a shared empty array, so a result built without references still enumerates
    /// safely.
    /// </summary>
    public IReadOnlyList<WorkspaceReferenceRestoreResult> References { get; init; }
        = System.Array.Empty<WorkspaceReferenceRestoreResult>();
}
