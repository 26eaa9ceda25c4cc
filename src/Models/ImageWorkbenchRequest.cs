/*
 * Bundles the workspace and reference ids, a bitmap, the starting tab and an optional source path.
 */
using System.Windows.Media.Imaging;

namespace PhotoAny.Models;

public sealed record ImageWorkbenchRequest(
    string WorkspaceId,
    string ReferenceId,
    BitmapSource Source,
    ImageWorkbenchTab InitialTab,
    string? SourcePath = null);
