using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoAny.Models;

namespace PhotoAny.Services;

/// <summary>
/// Draws the visible reference windows into one image, each at its place on the screen, for the
/// PDF workbench's "references only" page.
/// </summary>
public static class ReferenceLayoutComposer
{
    /// <summary>
    /// No side of the composed page goes past this many pixels; the whole layout is scaled down
    /// instead.
    /// </summary>
    private const int MaxPixelSide = 8192;

    /// <summary>
    /// Returns null when there is no item with an image and an area. Items are drawn in list
    /// order, so a later item covers an earlier one where they overlap. The area between items
    /// stays transparent.
    /// </summary>
    public static BitmapSource? Compose(IReadOnlyList<ReferenceLayoutCaptureItem> items)
    {
        var drawable = (items ?? Array.Empty<ReferenceLayoutCaptureItem>())
            .Where(item => item?.Image is not null && item.ScreenBounds.Width > 0 && item.ScreenBounds.Height > 0)
            .ToList();
        // Each capture's own pixel density (pixels per DIP) sets the page scale, so a capture
        // taken on a 150% display keeps its detail.
        var plan = ReferenceLayoutMath.PlanComposition(
            drawable.Select(item => new LayoutBox(item.ScreenBounds.Left, item.ScreenBounds.Top, item.ScreenBounds.Width, item.ScreenBounds.Height)).ToList(),
            drawable.Select(item => item.Image.PixelWidth / item.ScreenBounds.Width).ToList(),
            MaxPixelSide);
        if (plan is not { } layout)
        {
            return null;
        }

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            foreach (var item in drawable)
            {
                var bounds = item.ScreenBounds;
                context.DrawImage(
                    item.Image,
                    new Rect(bounds.Left - layout.OriginLeft, bounds.Top - layout.OriginTop, bounds.Width, bounds.Height));
            }
        }

        // The drawing is in DIPs; the bitmap's DPI carries the scale, so one DIP becomes Scale
        // pixels.
        var bitmap = new RenderTargetBitmap(
            layout.PixelWidth,
            layout.PixelHeight,
            96 * layout.Scale,
            96 * layout.Scale,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        AppLogService.Info($"Reference layout composed. Items={drawable.Count}, Pixels={layout.PixelWidth}x{layout.PixelHeight}.");
        return bitmap;
    }
}
