using System.Globalization;
using System.Text;
using System.Windows.Media.Imaging;

namespace PhotoAny.Services;

/// <summary>
/// Traces an image into SVG: colours are reduced to a few levels per channel, pixels of one colour
/// are merged into rectangles (runs along a row, stacked while the rows below repeat them), and each
/// colour becomes one path. Transparent areas stay empty.
/// </summary>
internal static class SvgTraceProcessor
{
    /// <summary>
    /// detail (0..100) sets both the grid resolution and the number of colour levels; the SVG keeps
    /// the image's pixel size as its width and height.
    /// </summary>
    public static string Trace(BitmapSource source, int detail, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        BitmapSource prepared = ImageEditProcessor.PrepareSource(source);
        return TracePixels(ImageEditProcessor.CopyPixels(prepared), prepared.PixelWidth, prepared.PixelHeight, checked(prepared.PixelWidth * 4), detail, cancellationToken);
    }

    /// <summary>
    /// The pixel core of Trace over Bgra32 bytes. Images larger than the grid for this detail are
    /// averaged down into cells first (detail 62 allows 272 cells on the longer side), and the
    /// viewBox is the grid, so path data stays in whole numbers while width and height keep the
    /// pixel size. Cells with alpha under 128 are left out.
    /// </summary>
    internal static string TracePixels(byte[] pixels, int width, int height, int stride, int detail, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        detail = Math.Clamp(detail, 0, 100);
        int maximumCells = 24 + detail * 4;
        // Level count per channel runs from 2 at detail 0 to 8 at detail 100 (6 at 62); levels
        // include 0 and 255, so pure colours survive unchanged.
        int levels = 2 + (int)Math.Round(detail * 6 / 100d);
        int longest = Math.Max(width, height);
        int gridWidth = width;
        int gridHeight = height;
        if (longest > maximumCells)
        {
            gridWidth = Math.Max(1, (int)Math.Round(width * (double)maximumCells / longest));
            gridHeight = Math.Max(1, (int)Math.Round(height * (double)maximumCells / longest));
        }

        // -1 marks a transparent cell; otherwise the quantised colour as 0xRRGGBB.
        int[] cells = new int[checked(gridWidth * gridHeight)];
        for (int cy = 0; cy < gridHeight; cy++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int top = (int)((long)cy * height / gridHeight);
            int bottom = Math.Max(top + 1, (int)((long)(cy + 1) * height / gridHeight));
            for (int cx = 0; cx < gridWidth; cx++)
            {
                int left = (int)((long)cx * width / gridWidth);
                int right = Math.Max(left + 1, (int)((long)(cx + 1) * width / gridWidth));
                long red = 0, green = 0, blue = 0, alpha = 0, opaque = 0, total = 0;
                for (int y = top; y < bottom; y++)
                {
                    int row = y * stride;
                    for (int x = left; x < right; x++)
                    {
                        int offset = row + x * 4;
                        total++;
                        alpha += pixels[offset + 3];
                        if (pixels[offset + 3] == 0)
                        {
                            continue;
                        }

                        opaque++;
                        blue += pixels[offset];
                        green += pixels[offset + 1];
                        red += pixels[offset + 2];
                    }
                }

                cells[cy * gridWidth + cx] = opaque == 0 || alpha / total < 128
                    ? -1
                    : Quantize(red / opaque, levels) << 16 | Quantize(green / opaque, levels) << 8 | Quantize(blue / opaque, levels);
            }
        }

        // Runs that repeat on the next row with the same span and colour extend an open rectangle;
        // any other open rectangle is closed into its colour's path.
        var paths = new Dictionary<int, StringBuilder>();
        var order = new List<int>();
        var open = new Dictionary<(int Left, int Right, int Color), (int Top, int Height)>();
        void Close((int Left, int Right, int Color) span, (int Top, int Height) rectangle)
        {
            if (!paths.TryGetValue(span.Color, out StringBuilder? path))
            {
                path = new StringBuilder();
                paths.Add(span.Color, path);
                order.Add(span.Color);
            }

            path.Append(CultureInfo.InvariantCulture, $"M{span.Left} {rectangle.Top}h{span.Right - span.Left}v{rectangle.Height}h-{span.Right - span.Left}z");
        }

        for (int cy = 0; cy < gridHeight; cy++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rowSpans = new HashSet<(int Left, int Right, int Color)>();
            int x = 0;
            while (x < gridWidth)
            {
                int color = cells[cy * gridWidth + x];
                int start = x;
                while (x < gridWidth && cells[cy * gridWidth + x] == color)
                {
                    x++;
                }

                if (color >= 0)
                {
                    rowSpans.Add((start, x, color));
                }
            }

            foreach (var span in open.Keys.ToArray())
            {
                if (rowSpans.Remove(span))
                {
                    var rectangle = open[span];
                    open[span] = (rectangle.Top, rectangle.Height + 1);
                }
                else
                {
                    Close(span, open[span]);
                    open.Remove(span);
                }
            }

            foreach (var span in rowSpans)
            {
                open.Add(span, (cy, 1));
            }
        }

        foreach (var pair in open)
        {
            Close(pair.Key, pair.Value);
        }

        var svg = new StringBuilder();
        svg.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {gridWidth} {gridHeight}\" preserveAspectRatio=\"none\" shape-rendering=\"crispEdges\">\n");
        foreach (int color in order)
        {
            svg.Append(CultureInfo.InvariantCulture, $"  <path fill=\"#{color:X6}\" d=\"{paths[color]}\"/>\n");
        }

        svg.Append("</svg>\n");
        return svg.ToString();
    }

    /// <summary>
    /// Snaps a channel to the nearest of the evenly spaced levels; with 6 levels these are 0, 51,
    /// 102, 153, 204 and 255.
    /// </summary>
    private static int Quantize(long value, int levels)
    {
        int step = (int)Math.Round(value * (levels - 1) / 255d);
        return (int)Math.Round(step * 255d / (levels - 1));
    }
}
