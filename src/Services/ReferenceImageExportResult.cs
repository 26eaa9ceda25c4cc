/*
 * Export outcomes; Cancelled is 0, so default(ReferenceImageExportResult) reads as Cancelled.
 */
namespace PhotoAny.Services;

internal enum ReferenceImageExportResult
{
    Cancelled,
    Saved,
    Failed
}
