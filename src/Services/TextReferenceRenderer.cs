using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoAny.Models;

namespace PhotoAny.Services;

/// <summary>
/// Renders a text reference as an image card: the stored asset of a text box, shown in previews
/// and thumbnails. The card always uses the light palette, since the file outlives theme changes.
/// </summary>
public static class TextReferenceRenderer
{
    private const double Padding = 16;
    private const double CornerRadius = 8;

    /// <summary>
    /// Width and height are DIPs, clamped to the text box ranges 240..1200 × 120..900. The card is
    /// drawn at twice that in pixels for sharp text, or at 1× if the safety policy turns the larger
    /// one down. The result is frozen.
    /// </summary>
    public static BitmapSource Render(string text, double width, double height)
    {
        var cardWidth = Math.Clamp(double.IsFinite(width) ? width : 520, 240, 1200);
        var cardHeight = Math.Clamp(double.IsFinite(height) ? height : 240, 120, 900);
        var visual = BuildCard(text ?? string.Empty, cardWidth, cardHeight);

        foreach (var scale in new[] { 2.0, 1.0 })
        {
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(cardWidth * scale),
                (int)Math.Ceiling(cardHeight * scale),
                96 * scale,
                96 * scale,
                PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            if (ImageSafetyPolicy.IsBitmapSourceAllowed(bitmap, out var reason))
            {
                return bitmap;
            }

            AppLogService.Info($"Text reference render rejected by safety policy. Scale={scale}, Reason={reason}");
        }

        throw new InvalidDataException("The text reference image was rejected by the image safety policy.");
    }

    private static DrawingVisual BuildCard(string text, double width, double height)
    {
        var background = ThemeService.Brush(ThemeService.ColorFor(AppThemeMode.Light, "CardBg"));
        var border = new Pen(ThemeService.Brush(ThemeService.ColorFor(AppThemeMode.Light, "BorderSoft")), 1);
        var foreground = ThemeService.Brush(ThemeService.ColorFor(AppThemeMode.Light, "TextMain"));
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(PhotoAnyTypography.CreateFontFamily(), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            PhotoAnyTypography.Body,
            foreground,
            1.0)
        {
            MaxTextWidth = Math.Max(1, width - (Padding * 2)),
            MaxTextHeight = Math.Max(1, height - (Padding * 2)),
            // Text that does not fit ends in an ellipsis instead of being cut mid-line.
            Trimming = TextTrimming.CharacterEllipsis
        };

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRoundedRectangle(background, border, new Rect(0.5, 0.5, width - 1, height - 1), CornerRadius, CornerRadius);
            context.DrawText(formatted, new Point(Padding, Padding));
        }

        return visual;
    }
}
