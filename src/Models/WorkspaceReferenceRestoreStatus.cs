/*
 * Restore states from Pending through Visible, followed by other outcomes; Pending is 0 and the
 * default.
 */
namespace PhotoAny.Models;

public enum WorkspaceReferenceRestoreStatus
{
    Pending,
    Decoded,
    WindowCreated,
    Visible,
    Masked,
    OffscreenRecovered,
    Missing,
    DecodeFailed,
    NativeStyleFailed,
    Cancelled,
    StaleDiscarded
}
