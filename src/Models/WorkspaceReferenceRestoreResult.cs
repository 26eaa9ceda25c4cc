/*
 * Value-compared record pairing a reference id with its restore status.
 */
namespace PhotoAny.Models;

public sealed record WorkspaceReferenceRestoreResult(
    string ReferenceId,
    WorkspaceReferenceRestoreStatus Status);
