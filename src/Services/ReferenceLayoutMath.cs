using System;
using System.Collections.Generic;

namespace PhotoAny.Services;

/// <summary>
/// A rectangle in DIPs (or pixels, where stated) for layout arithmetic that must not depend on
/// WPF types.
/// </summary>
internal readonly record struct LayoutBox(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;

    public double Bottom => Top + Height;
}

/// <summary>
/// The pixel canvas that holds every captured reference at its screen position.
/// </summary>
internal readonly record struct CompositionPlan(double OriginLeft, double OriginTop, int PixelWidth, int PixelHeight, double Scale);

/// <summary>
/// Layout arithmetic for reference windows, the screenshot overlay and the layout composer.
/// </summary>
internal static class ReferenceLayoutMath
{
    private const double MinimumOpacity = 0.15;
    private const double MaximumOpacity = 1.0;
    private const double WheelNotch = 120.0;

    /// <summary>
    /// Moves the box so that its nearest edge lies on an edge of a target when the gap is within
    /// the threshold. Each axis snaps on its own. A target counts for one axis only when the boxes
    /// overlap or nearly touch on the other axis, so a far-away window never pulls.
    /// </summary>
    public static (double Left, double Top) SnapPosition(LayoutBox moving, IReadOnlyList<LayoutBox> targets, double threshold)
    {
        double? bestDx = null;
        double? bestDy = null;
        foreach (var target in targets)
        {
            if (target.Width <= 0 || target.Height <= 0)
            {
                continue;
            }

            if (moving.Top <= target.Bottom + threshold && moving.Bottom >= target.Top - threshold)
            {
                bestDx = Closer(bestDx, target.Left - moving.Left, threshold);
                bestDx = Closer(bestDx, target.Right - moving.Left, threshold);
                bestDx = Closer(bestDx, target.Left - moving.Right, threshold);
                bestDx = Closer(bestDx, target.Right - moving.Right, threshold);
            }

            if (moving.Left <= target.Right + threshold && moving.Right >= target.Left - threshold)
            {
                bestDy = Closer(bestDy, target.Top - moving.Top, threshold);
                bestDy = Closer(bestDy, target.Bottom - moving.Top, threshold);
                bestDy = Closer(bestDy, target.Top - moving.Bottom, threshold);
                bestDy = Closer(bestDy, target.Bottom - moving.Bottom, threshold);
            }
        }

        return (moving.Left + (bestDx ?? 0), moving.Top + (bestDy ?? 0));
    }

    private static double? Closer(double? best, double candidate, double threshold)
    {
        if (Math.Abs(candidate) > threshold)
        {
            return best;
        }

        return best is null || Math.Abs(candidate) < Math.Abs(best.Value) ? candidate : best;
    }

    /// <summary>
    /// Size of the box that holds a width × height image turned by the given angle. Example: 200 ×
    /// 100 turned 90 degrees gives 100 × 200.
    /// </summary>
    public static (double Width, double Height) RotatedSize(double width, double height, double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        var cos = Math.Abs(Math.Cos(radians));
        var sin = Math.Abs(Math.Sin(radians));
        // Rounding noise from cos(90°) would otherwise leave a sliver of the old width.
        if (cos < 1e-9) cos = 0;
        if (sin < 1e-9) sin = 0;
        return ((width * cos) + (height * sin), (width * sin) + (height * cos));
    }

    public static double ClampOpacity(double opacity)
    {
        return double.IsFinite(opacity) ? Math.Clamp(opacity, MinimumOpacity, MaximumOpacity) : MaximumOpacity;
    }

    /// <summary>
    /// One wheel notch (120) changes opacity by one step; finer wheels change it proportionally.
    /// Example: 0.5 with +120 and step 0.05 gives 0.55.
    /// </summary>
    public static double OpacityAfterWheel(double current, int wheelDelta, double step)
    {
        return ClampOpacity(current + (wheelDelta / WheelNotch * step));
    }

    /// <summary>
    /// Keeps a window reachable. When less than minVisible of it (or all of it, if smaller) lies in
    /// the area on either axis, it is moved inside the area; a window larger than the area is
    /// aligned to the area's top-left corner.
    /// </summary>
    public static (LayoutBox Box, bool Moved) BringIntoArea(LayoutBox box, LayoutBox area, double minVisible)
    {
        var visibleWidth = Math.Min(box.Right, area.Right) - Math.Max(box.Left, area.Left);
        var visibleHeight = Math.Min(box.Bottom, area.Bottom) - Math.Max(box.Top, area.Top);
        var needWidth = Math.Min(minVisible, Math.Min(box.Width, area.Width));
        var needHeight = Math.Min(minVisible, Math.Min(box.Height, area.Height));
        if (visibleWidth >= needWidth && visibleHeight >= needHeight)
        {
            return (box, false);
        }

        var left = Math.Max(area.Left, Math.Min(box.Left, area.Right - box.Width));
        var top = Math.Max(area.Top, Math.Min(box.Top, area.Bottom - box.Height));
        return (box with { Left = left, Top = top }, true);
    }

    /// <summary>
    /// Plans one canvas for all boxes: its origin is the top-left of their union, and its scale is
    /// the highest pixel density among the captures (at least 1), lowered when a side would pass
    /// maxPixelSide. Returns null when there is nothing with an area to draw.
    /// </summary>
    public static CompositionPlan? PlanComposition(IReadOnlyList<LayoutBox> boxes, IReadOnlyList<double> pixelDensities, int maxPixelSide)
    {
        double left = double.PositiveInfinity, top = double.PositiveInfinity;
        double right = double.NegativeInfinity, bottom = double.NegativeInfinity;
        var scale = 1.0;
        for (var i = 0; i < boxes.Count; i++)
        {
            var box = boxes[i];
            if (!(box.Width > 0) || !(box.Height > 0))
            {
                continue;
            }

            left = Math.Min(left, box.Left);
            top = Math.Min(top, box.Top);
            right = Math.Max(right, box.Right);
            bottom = Math.Max(bottom, box.Bottom);
            if (i < pixelDensities.Count && double.IsFinite(pixelDensities[i]))
            {
                scale = Math.Max(scale, pixelDensities[i]);
            }
        }

        if (double.IsInfinity(left))
        {
            return null;
        }

        var width = right - left;
        var height = bottom - top;
        var largestSide = Math.Max(width, height) * scale;
        if (largestSide > maxPixelSide)
        {
            scale = maxPixelSide / Math.Max(width, height);
        }

        return new CompositionPlan(
            left,
            top,
            Math.Max(1, (int)Math.Ceiling(width * scale)),
            Math.Max(1, (int)Math.Ceiling(height * scale)),
            scale);
    }

    /// <summary>
    /// Maps a selection drawn on a view that shows a pixelWidth × pixelHeight image stretched to
    /// viewWidth × viewHeight onto whole image pixels, kept inside the image. Example: a 1920 DIP
    /// wide view of a 3840 px snapshot maps x = 100 to pixel 200.
    /// </summary>
    public static (int X, int Y, int Width, int Height) MapSelectionToPixels(
        LayoutBox selection,
        double viewWidth,
        double viewHeight,
        int pixelWidth,
        int pixelHeight)
    {
        var scaleX = pixelWidth / Math.Max(1, viewWidth);
        var scaleY = pixelHeight / Math.Max(1, viewHeight);
        var x = Math.Clamp((int)Math.Floor(selection.Left * scaleX), 0, pixelWidth);
        var y = Math.Clamp((int)Math.Floor(selection.Top * scaleY), 0, pixelHeight);
        var right = Math.Clamp((int)Math.Ceiling(selection.Right * scaleX), x, pixelWidth);
        var bottom = Math.Clamp((int)Math.Ceiling(selection.Bottom * scaleY), y, pixelHeight);
        return (x, y, right - x, bottom - y);
    }
}
