using System.Windows.Media.Imaging;

namespace PhotoAny.Services;

/// <summary>
/// Turns an image into dark lines on white, drawn along its edges. The pixel work runs over Bgra32
/// byte arrays so it does not depend on WPF.
/// </summary>
public static class LineArtProcessor
{
    /// <summary>
    /// contourThreshold (0..100) is the sensitivity: higher values keep weaker edges. edgeExpansion
    /// (0..100) is the strength: higher values draw darker and wider lines. The result is a frozen,
    /// opaque Bgra32 bitmap of the same size and DPI.
    /// </summary>
    public static BitmapSource Apply(BitmapSource source, double contourThreshold, double edgeExpansion, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        BitmapSource prepared = ImageEditProcessor.PrepareSource(source);
        int width = prepared.PixelWidth;
        int height = prepared.PixelHeight;
        int stride = checked(width * 4);
        byte[] lines = RenderLines(ImageEditProcessor.CopyPixels(prepared), width, height, stride, contourThreshold, edgeExpansion, cancellationToken);
        return ImageEditProcessor.CreateFrozen(lines, width, height, stride, prepared.DpiX, prepared.DpiY);
    }

    /// <summary>
    /// The pixel core of Apply; returns a new opaque Bgra32 array with stride width * 4.
    /// Steps: grey on white (transparent areas count as white), a 3x3 Gaussian blur against noise,
    /// the Sobel gradient, a soft threshold from the sensitivity, widening by the strength, and
    /// ink drawn as grey levels on white.
    /// </summary>
    internal static byte[] RenderLines(byte[] pixels, int width, int height, int stride, double contourThreshold, double edgeExpansion, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        int count = checked(width * height);
        double[] gray = new double[count];
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                int offset = row + x * 4;
                double alpha = pixels[offset + 3] / 255d;
                double luma = 0.114 * pixels[offset] + 0.587 * pixels[offset + 1] + 0.299 * pixels[offset + 2];
                gray[y * width + x] = luma * alpha + 255d * (1d - alpha);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        double[] smooth = Blur(gray, width, height, cancellationToken);

        // A Sobel response of 4 * 255 is a full black-to-white step, so magnitudes are scaled
        // into 0..1 against that. Sensitivity 0 keeps only steps above 0.35 of it, 100 keeps
        // those above 0.05; sensitivity 58 gives 0.176.
        double sensitivity = Math.Clamp(contourThreshold, 0d, 100d) / 100d;
        double threshold = 0.35 - 0.30 * sensitivity;
        double[] ink = new double[count];
        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int up = Math.Max(0, y - 1) * width;
            int row = y * width;
            int down = Math.Min(height - 1, y + 1) * width;
            for (int x = 0; x < width; x++)
            {
                int left = Math.Max(0, x - 1);
                int right = Math.Min(width - 1, x + 1);
                double gx = smooth[up + right] + 2 * smooth[row + right] + smooth[down + right]
                    - smooth[up + left] - 2 * smooth[row + left] - smooth[down + left];
                double gy = smooth[down + left] + 2 * smooth[down + x] + smooth[down + right]
                    - smooth[up + left] - 2 * smooth[up + x] - smooth[up + right];
                double magnitude = Math.Sqrt(gx * gx + gy * gy) / (4d * 255d);
                // Responses from the threshold up to twice the threshold fade in, so lines keep
                // soft edges instead of stair steps.
                ink[row + x] = Math.Clamp((magnitude - threshold) / threshold, 0d, 1d);
            }
        }

        // Strength 0..100 widens lines by up to two pixels each side (64 gives one) and sets
        // their darkness from half to full ink.
        double strength = Math.Clamp(edgeExpansion, 0d, 100d) / 100d;
        int radius = (int)Math.Round(strength * 2d);
        if (radius > 0)
        {
            ink = Dilate(ink, width, height, radius, cancellationToken);
        }

        double darkness = 0.5 + 0.5 * strength;
        byte[] output = new byte[checked(count * 4)];
        for (int index = 0; index < count; index++)
        {
            byte value = (byte)Math.Clamp(Math.Round(255d * (1d - ink[index] * darkness)), 0d, 255d);
            int offset = index * 4;
            output[offset] = value;
            output[offset + 1] = value;
            output[offset + 2] = value;
            output[offset + 3] = 255;
        }

        return output;
    }

    private static double[] Blur(double[] values, int width, int height, CancellationToken cancellationToken)
    {
        double[] result = new double[values.Length];
        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int up = Math.Max(0, y - 1) * width;
            int row = y * width;
            int down = Math.Min(height - 1, y + 1) * width;
            for (int x = 0; x < width; x++)
            {
                int left = Math.Max(0, x - 1);
                int right = Math.Min(width - 1, x + 1);
                result[row + x] = (
                    values[up + left] + 2 * values[up + x] + values[up + right] +
                    2 * values[row + left] + 4 * values[row + x] + 2 * values[row + right] +
                    values[down + left] + 2 * values[down + x] + values[down + right]) / 16d;
            }
        }

        return result;
    }

    /// <summary>
    /// Maximum filter over a square of the given radius, done as a horizontal then a vertical
    /// pass.
    /// </summary>
    private static double[] Dilate(double[] values, int width, int height, int radius, CancellationToken cancellationToken)
    {
        double[] horizontal = new double[values.Length];
        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                double maximum = 0d;
                for (int nx = Math.Max(0, x - radius); nx <= Math.Min(width - 1, x + radius); nx++)
                {
                    maximum = Math.Max(maximum, values[row + nx]);
                }

                horizontal[row + x] = maximum;
            }
        }

        double[] result = new double[values.Length];
        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                double maximum = 0d;
                for (int ny = Math.Max(0, y - radius); ny <= Math.Min(height - 1, y + radius); ny++)
                {
                    maximum = Math.Max(maximum, horizontal[ny * width + x]);
                }

                result[y * width + x] = maximum;
            }
        }

        return result;
    }
}
