/*
 * Tracks the on-screen anchor of a floating dock as a right edge and a top, using NaN for unset.
 * Every normalization pins the right edge to the work area's right and clamps the top inside it,
 * 16 units in from each edge. Both bounds methods build rectangles that grow leftward from the
 * anchor, either a 67-square compact one or a clamped expanded one. Both also record whether an
 * already-set anchor had to move.
 */
using System;
using System.Windows;

namespace PhotoAny.Windows;

internal sealed class FloatingDockPlacement
{
    public const double CompactSize = 67;
    private const double DefaultTopOffset = 96;
    private const double TopPadding = 16;

    /// <summary>
    /// This is set only by CompactBounds and ExpandedBounds. It is true when an anchor that was
    /// already set moved by 0.5 or more during that call.
    /// </summary>
    public bool LastBoundsRecoveryApplied { get; private set; }

    private double _anchorRight = double.NaN;
    private double _anchorTop = double.NaN;

    public void ResetToDefaultRightEdge(Rect workArea, double height = CompactSize)
    {
        _anchorRight = workArea.Right;
        _anchorTop = workArea.Top + DefaultTopOffset;
        NormalizeAnchor(workArea, height);
    }

    public void EnsureInitialized(Rect workArea, double height = CompactSize)
    {
        if (!IsFinite(_anchorRight) || !IsFinite(_anchorTop))
        {
            ResetToDefaultRightEdge(workArea, height);
            return;
        }

        NormalizeAnchor(workArea, height);
    }

    /// <summary>
    /// NormalizeAnchor overwrites the right edge with workArea.Right, so only the captured top
    /// lasts.
    /// </summary>
    public void CaptureFromWindow(double left, double top, double width, Rect workArea, double height)
    {
        _anchorRight = left + width;
        _anchorTop = top;
        NormalizeAnchor(workArea, height);
    }

    public void StickToRightEdge(double top, Rect workArea, double height)
    {
        _anchorRight = workArea.Right;
        _anchorTop = top;
        NormalizeAnchor(workArea, height);
    }

    public Rect CompactBounds(Rect workArea)
    {
        workArea = NormalizeWorkArea(workArea);
        LastBoundsRecoveryApplied = NormalizeForBounds(workArea, CompactSize);
        return new Rect(_anchorRight - CompactSize, _anchorTop, CompactSize, CompactSize);
    }

    public Rect ExpandedBounds(Rect workArea, double width, double height)
    {
        workArea = NormalizeWorkArea(workArea);
        // A non-finite or non-positive size becomes 67. Otherwise the size is clamped to [67,
        // work-area size]: a width of 5000 on a 1920-wide area gives 1920.
        var safeWidth = SafeDimension(width, CompactSize, Math.Max(CompactSize, workArea.Width));
        var safeHeight = SafeDimension(height, CompactSize, Math.Max(CompactSize, workArea.Height));
        LastBoundsRecoveryApplied = NormalizeForBounds(workArea, safeHeight);
        return new Rect(_anchorRight - safeWidth, _anchorTop, safeWidth, safeHeight);
    }

    private bool NormalizeForBounds(Rect workArea, double height)
    {
        var wasInitialized = IsFinite(_anchorRight) && IsFinite(_anchorTop);
        var previousRight = _anchorRight;
        var previousTop = _anchorTop;
        EnsureInitialized(workArea, height);
        NormalizeAnchor(workArea, height);
        // The first initialization from NaN does not count as a recovery.
        return wasInitialized && (!AreClose(previousRight, _anchorRight) || !AreClose(previousTop, _anchorTop));
    }

    private void NormalizeAnchor(Rect workArea, double height)
    {
        _anchorRight = workArea.Right;
        // For a work area from 0 to 1040 with height 67, the top is kept in [16, 957], so a top of
        // 1000 becomes 957.
        _anchorTop = Clamp(_anchorTop, workArea.Top + TopPadding, workArea.Bottom - height - TopPadding);
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static Rect NormalizeWorkArea(Rect workArea)
    {
        if (IsFinite(workArea.Left) &&
            IsFinite(workArea.Top) &&
            IsFinite(workArea.Width) &&
            IsFinite(workArea.Height) &&
            workArea.Width > 0 &&
            workArea.Height > 0)
        {
            return workArea;
        }

        var fallback = SystemParameters.WorkArea;
        // If the system work area is also empty, a fixed 1024 by 768 area at the origin is used.
        return fallback.Width > 0 && fallback.Height > 0 ? fallback : new Rect(0, 0, 1024, 768);
    }

    private static double SafeDimension(double value, double minimum, double maximum)
    {
        if (!IsFinite(value) || value <= 0)
        {
            return minimum;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    private static bool AreClose(double left, double right) => Math.Abs(left - right) < 0.5;

    private static double Clamp(double value, double min, double max)
    {
        // A work area shorter than the height plus both paddings gives max < min. In that case the
        // top sticks to the upper padding.
        if (max < min)
        {
            return min;
        }

        return Math.Min(Math.Max(value, min), max);
    }
}
