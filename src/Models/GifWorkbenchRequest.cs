using System.Windows.Media.Imaging;

namespace PhotoAny.Models;

/// <summary>Initial request for the multimedia workbench.</summary>
public sealed record GifWorkbenchRequest(GifWorkbenchTab InitialTab, string? SourcePath = null,
    BitmapSource? Source = null);

/// <summary>Progress of a workbench operation.</summary>
public readonly record struct GifOperationProgress(int Completed, int Total, string CurrentItem)
{
    /// <summary>
    /// Zero or negative totals give 0 rather than dividing by zero. The result is clamped to
    /// 0..100, so 12 of 10 shows 100 and 3 of 12 gives 25.
    /// </summary>
    public double Percentage => Total > 0
        ? Math.Clamp(Completed * 100.0 / Total, 0, 100)
        : 0;
}

/// <summary>One decoded source frame.</summary>
public sealed record GifDecodedFrame(int SourceFrameIndex, BitmapSource Image);
