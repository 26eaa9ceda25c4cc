/*
 * Extracts a dominant-color palette from a bitmap with k-means clustering and draws it as a
 * 960x640 swatch card. Analyze shrinks the image, reads BGRA bytes and drops nearly transparent
 * pixels. It then runs twelve fixed rounds of weighted-RGB k-means and returns each cluster's
 * share of the opaque samples, largest first. RenderCard lays that list out in a grid and labels
 * each cell with its hex code and percentage. Analyze checks the token between pixels and between
 * rounds.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoAny.Services;

internal sealed record ColorPaletteSwatch(
    Color Color,
    double Percentage)
{
    /// <summary>
    /// Alpha is left out, so only the RGB channels appear in the text.
    /// </summary>
    public string Hex => $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";
}

internal static class ColorPaletteProcessor
{
    public static IReadOnlyList<ColorPaletteSwatch> Analyze(BitmapSource source, int colorCount, CancellationToken cancellationToken)
    {
        // Out-of-range requests are clamped, so 20 becomes 12 and 2 becomes 4.
        colorCount = Math.Clamp(colorCount, 4, 12);
        // A 3600x2400 image gets scale 0.05 and becomes 180x120, while images already within 180
        // pixels keep scale 1 and are not resampled.
        var scale = Math.Min(1.0, 180.0 / Math.Max(source.PixelWidth, source.PixelHeight));
        BitmapSource working = source;
        if (scale < 1.0)
        {
            working = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            working.Freeze();
        }

        // Bgra32 fixes four bytes per pixel in B,G,R,A order, which the stride and the offsets
        // below depend on.
        var converted = new FormatConvertedBitmap(working, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        var stride = converted.PixelWidth * 4;
        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);

        var samples = new List<(double R, double G, double B)>(pixels.Length / 4);
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Pixels with alpha below 32 are skipped so transparent areas form no cluster; each
            // sample is stored as R,G,B.
            if (pixels[offset + 3] < 32) continue;
            samples.Add((pixels[offset + 2], pixels[offset + 1], pixels[offset]));
        }

        if (samples.Count == 0)
        {
            // A fully transparent image yields one transparent swatch at 100%.
            return [new ColorPaletteSwatch(Colors.Transparent, 1.0)];
        }

        var centers = new (double R, double G, double B)[colorCount];
        for (var i = 0; i < colorCount; i++)
        {
            // Seeds are spread evenly through the samples: 100 samples and 4 colors pick indices
            // 0, 33, 66 and 99.
            centers[i] = samples[(int)Math.Round(i * (samples.Count - 1.0) / Math.Max(1, colorCount - 1))];
        }

        var assignments = new int[samples.Count];
        var counts = new int[colorCount];
        // Exactly 12 rounds run with no convergence test, and the counts from the last round
        // become the percentages.
        for (var iteration = 0; iteration < 12; iteration++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Array.Clear(counts);
            var sums = new (double R, double G, double B)[colorCount];

            for (var sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
            {
                var sample = samples[sampleIndex];
                var bestIndex = 0;
                var bestDistance = double.MaxValue;
                for (var i = 0; i < centers.Length; i++)
                {
                    var deltaR = sample.R - centers[i].R;
                    var deltaG = sample.G - centers[i].G;
                    var deltaB = sample.B - centers[i].B;
                    // Squared channel differences are weighted 0.3/0.59/0.11, so green weighs
                    // most; on a tie the lower index wins because of the >= test.
                    var distance = deltaR * deltaR * 0.3 + deltaG * deltaG * 0.59 + deltaB * deltaB * 0.11;
                    if (distance >= bestDistance) continue;
                    bestDistance = distance;
                    bestIndex = i;
                }

                assignments[sampleIndex] = bestIndex;
                counts[bestIndex]++;
                var sum = sums[bestIndex];
                sums[bestIndex] = (sum.R + sample.R, sum.G + sample.G, sum.B + sample.B);
            }

            for (var i = 0; i < centers.Length; i++)
            {
                if (counts[i] == 0)
                {
                    // An empty cluster is reseeded from the sample at (i * 997) mod count so it
                    // can gather points next round. If this is the last round its count stays 0
                    // and it is filtered out below.
                    centers[i] = samples[(i * 997) % samples.Count];
                    continue;
                }

                centers[i] = (
                    sums[i].R / counts[i],
                    sums[i].G / counts[i],
                    sums[i].B / counts[i]);
            }
        }

        // Centers are rounded and clamped to bytes. The remaining percentages sum to 1.
        return centers
            .Select((center, index) => new ColorPaletteSwatch(
                Color.FromRgb(
                    (byte)Math.Clamp(Math.Round(center.R), 0, 255),
                    (byte)Math.Clamp(Math.Round(center.G), 0, 255),
                    (byte)Math.Clamp(Math.Round(center.B), 0, 255)),
                counts[index] / (double)samples.Count))
            .Where(item => item.Percentage > 0)
            .OrderByDescending(item => item.Percentage)
            .ToArray();
    }

    public static BitmapSource RenderCard(IReadOnlyList<ColorPaletteSwatch> palette)
    {
        // Six swatches give 4 columns and 2 rows of 240x320 cells, while an empty palette draws
        // nothing.
        var columns = Math.Min(4, Math.Max(1, palette.Count));
        var rows = (int)Math.Ceiling(palette.Count / (double)columns);
        var width = 960d / columns;
        var height = 640d / Math.Max(1, rows);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            for (var index = 0; index < palette.Count; index++)
            {
                var row = index / columns;
                var column = index % columns;
                var x = column * width;
                var y = row * height;
                var swatch = palette[index];
                var rectangle = new Rect(x, y, width, height);
                context.DrawRectangle(new SolidColorBrush(swatch.Color), null, rectangle);

                // Integer luma with weights 299/587/114 above 145 picks black labels, otherwise
                // white.
                var textBrush = (swatch.Color.R * 299 + swatch.Color.G * 587 + swatch.Color.B * 114) / 1000 > 145
                    ? Brushes.Black
                    : Brushes.White;
                var hexText = new FormattedText(
                    swatch.Hex,
                    CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Consolas"),
                    18,
                    textBrush,
                    1);
                var percentText = new FormattedText(
                    swatch.Percentage.ToString("P0"),
                    CultureInfo.CurrentUICulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    13,
                    textBrush,
                    1);
                context.DrawText(hexText, new Point(x + 16, y + height - 54));
                context.DrawText(percentText, new Point(x + 16, y + height - 29));
            }
        }

        // Rendering at 96 DPI keeps one layout unit per pixel, and freezing lets the bitmap cross
        // threads.
        var bitmap = new RenderTargetBitmap(960, 640, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
