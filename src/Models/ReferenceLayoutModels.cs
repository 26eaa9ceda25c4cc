using System.Windows;
using System.Windows.Media.Imaging;

namespace PhotoAny.Models;

/// <summary>
/// One visible reference window's image and where it stands on the screen, in DIPs.
/// </summary>
public sealed record ReferenceLayoutCaptureItem(BitmapSource Image, Rect ScreenBounds);

public sealed record ReferenceVisibilityMigrationResult(bool Visible, int Version, bool Changed);
