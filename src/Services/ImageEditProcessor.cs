using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoAny.Services;

/// <summary>
/// Colour adjustments for the image workbench. The pixel work runs over Bgra32 byte arrays
/// (B, G, R, A; stride at least width * 4); the BitmapSource methods only copy pixels in and out.
/// </summary>
public static class ImageEditProcessor
{
    /// <summary>
    /// Hue is in degrees (-180..180); saturation, brightness and contrast run -100..100 with 0 as
    /// neutral; sharpen runs 0..100. All zero is the identity.
    /// </summary>
    public sealed record Settings(double HueDegrees, double Saturation, double Brightness, double Contrast, double Sharpen)
    {
        /// <summary>
        /// Values closer to zero than 0.01 change no pixel, so they count as neutral; slider
        /// drags that stop a hair away from the centre still leave the image untouched.
        /// </summary>
        public bool IsIdentity =>
            Math.Abs(HueDegrees) < 0.01 &&
            Math.Abs(Saturation) < 0.01 &&
            Math.Abs(Brightness) < 0.01 &&
            Math.Abs(Contrast) < 0.01 &&
            Math.Abs(Sharpen) < 0.01;
    }

    /// <summary>
    /// Returns a frozen Bgra32 bitmap with the source's DPI (96 where the source has none). A
    /// frozen Bgra32 source is already in that form and comes back as it is, so repeated calls
    /// cost nothing; anything else is converted and copied once into memory, which also makes the
    /// result safe to read from worker threads.
    /// </summary>
    public static BitmapSource PrepareSource(BitmapSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.IsFrozen && source.Format == PixelFormats.Bgra32)
        {
            return source;
        }

        BitmapSource converted = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        return CreateFrozen(CopyPixels(converted), converted.PixelWidth, converted.PixelHeight, checked(converted.PixelWidth * 4), source.DpiX, source.DpiY);
    }

    /// <summary>
    /// Applies the settings to a copy of the source. Identity settings return the source itself;
    /// otherwise the result is a new frozen Bgra32 bitmap with the alpha channel unchanged.
    /// </summary>
    public static BitmapSource ApplyAdjustments(BitmapSource source, Settings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        if (settings.IsIdentity)
        {
            return source;
        }

        BitmapSource prepared = PrepareSource(source);
        int width = prepared.PixelWidth;
        int height = prepared.PixelHeight;
        int stride = checked(width * 4);
        byte[] pixels = CopyPixels(prepared);
        byte[] adjusted = AdjustPixels(pixels, width, height, stride, settings, cancellationToken);
        return CreateFrozen(adjusted, width, height, stride, prepared.DpiX, prepared.DpiY);
    }

    /// <summary>
    /// The pixel core of ApplyAdjustments. Identity settings return the same array; otherwise a
    /// new array is returned and the input is left as it was. Order: hue rotation and saturation
    /// (one colour matrix), then brightness and contrast (one lookup table), then an unsharp mask.
    /// </summary>
    internal static byte[] AdjustPixels(byte[] pixels, int width, int height, int stride, Settings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        if (settings.IsIdentity)
        {
            return pixels;
        }

        byte[] output = (byte[])pixels.Clone();
        double[] matrix = CreateColorMatrix(
            Math.Clamp(settings.HueDegrees, -180d, 180d),
            Math.Clamp(settings.Saturation, -100d, 100d));
        byte[] toneTable = CreateToneTable(
            Math.Clamp(settings.Brightness, -100d, 100d),
            Math.Clamp(settings.Contrast, -100d, 100d));
        bool colorChanges = Math.Abs(settings.HueDegrees) >= 0.01 || Math.Abs(settings.Saturation) >= 0.01;

        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                int offset = row + x * 4;
                int blue = output[offset];
                int green = output[offset + 1];
                int red = output[offset + 2];
                if (colorChanges)
                {
                    int newRed = ClampToByte(matrix[0] * red + matrix[1] * green + matrix[2] * blue);
                    int newGreen = ClampToByte(matrix[3] * red + matrix[4] * green + matrix[5] * blue);
                    int newBlue = ClampToByte(matrix[6] * red + matrix[7] * green + matrix[8] * blue);
                    red = newRed;
                    green = newGreen;
                    blue = newBlue;
                }

                output[offset] = toneTable[blue];
                output[offset + 1] = toneTable[green];
                output[offset + 2] = toneTable[red];
            }
        }

        double amount = Math.Clamp(settings.Sharpen, 0d, 100d) / 100d;
        if (amount >= 0.0001)
        {
            Sharpen(output, width, height, stride, amount, cancellationToken);
        }

        return output;
    }

    /// <summary>
    /// Row-major 3x3 matrix (output R, G, B from input R, G, B): the luminance-preserving hue
    /// rotation followed by saturation scaled by 1 + s/100, so -100 gives grey and 100 doubles
    /// the distance from grey.
    /// </summary>
    private static double[] CreateColorMatrix(double hueDegrees, double saturation)
    {
        double radians = hueDegrees * Math.PI / 180d;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double[] hue =
        [
            0.213 + cos * 0.787 - sin * 0.213, 0.715 - cos * 0.715 - sin * 0.715, 0.072 - cos * 0.072 + sin * 0.928,
            0.213 - cos * 0.213 + sin * 0.143, 0.715 + cos * 0.285 + sin * 0.140, 0.072 - cos * 0.072 - sin * 0.283,
            0.213 - cos * 0.213 - sin * 0.787, 0.715 - cos * 0.715 + sin * 0.715, 0.072 + cos * 0.928 + sin * 0.072
        ];
        double s = 1d + saturation / 100d;
        double[] saturate =
        [
            0.213 + 0.787 * s, 0.715 - 0.715 * s, 0.072 - 0.072 * s,
            0.213 - 0.213 * s, 0.715 + 0.285 * s, 0.072 - 0.072 * s,
            0.213 - 0.213 * s, 0.715 - 0.715 * s, 0.072 + 0.928 * s
        ];
        double[] combined = new double[9];
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                combined[row * 3 + column] =
                    saturate[row * 3] * hue[column] +
                    saturate[row * 3 + 1] * hue[3 + column] +
                    saturate[row * 3 + 2] * hue[6 + column];
            }
        }

        return combined;
    }

    /// <summary>
    /// Brightness moves a channel towards white (positive) or black (negative) by b/100 of the
    /// way; contrast then scales around 128 with the usual 259-based factor, from flat grey at
    /// -100 to a near threshold at 100.
    /// </summary>
    private static byte[] CreateToneTable(double brightness, double contrast)
    {
        double c = contrast * 2.55d;
        double factor = 259d * (c + 255d) / (255d * (259d - c));
        byte[] table = new byte[256];
        for (int value = 0; value < 256; value++)
        {
            double tone = brightness >= 0
                ? value + (255d - value) * brightness / 100d
                : value * (1d + brightness / 100d);
            tone = factor * (tone - 128d) + 128d;
            table[value] = (byte)ClampToByte(tone);
        }

        return table;
    }

    /// <summary>
    /// Unsharp mask: each colour channel moves away from its 3x3 Gaussian blur by the amount
    /// (0..1). Edge pixels blur with their clamped neighbours, so flat areas never change.
    /// </summary>
    private static void Sharpen(byte[] pixels, int width, int height, int stride, double amount, CancellationToken cancellationToken)
    {
        byte[] source = (byte[])pixels.Clone();
        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int up = Math.Max(0, y - 1) * stride;
            int row = y * stride;
            int down = Math.Min(height - 1, y + 1) * stride;
            for (int x = 0; x < width; x++)
            {
                int left = Math.Max(0, x - 1) * 4;
                int center = x * 4;
                int right = Math.Min(width - 1, x + 1) * 4;
                for (int channel = 0; channel < 3; channel++)
                {
                    int blurred =
                        source[up + left + channel] + 2 * source[up + center + channel] + source[up + right + channel] +
                        2 * source[row + left + channel] + 4 * source[row + center + channel] + 2 * source[row + right + channel] +
                        source[down + left + channel] + 2 * source[down + center + channel] + source[down + right + channel];
                    double original = source[row + center + channel];
                    pixels[row + center + channel] = (byte)ClampToByte(original + (original - blurred / 16d) * amount);
                }
            }
        }
    }

    private static int ClampToByte(double value) => (int)Math.Clamp(Math.Round(value), 0d, 255d);

    /// <summary>
    /// The pixels of a Bgra32 bitmap, with stride width * 4.
    /// </summary>
    internal static byte[] CopyPixels(BitmapSource bgra32)
    {
        int stride = checked(bgra32.PixelWidth * 4);
        byte[] pixels = new byte[checked(stride * bgra32.PixelHeight)];
        bgra32.CopyPixels(pixels, stride, 0);
        return pixels;
    }

    internal static BitmapSource CreateFrozen(byte[] pixels, int width, int height, int stride, double dpiX, double dpiY)
    {
        BitmapSource bitmap = BitmapSource.Create(
            width,
            height,
            dpiX > 0 ? dpiX : 96,
            dpiY > 0 ? dpiY : 96,
            PixelFormats.Bgra32,
            null,
            pixels,
            stride);
        bitmap.Freeze();
        return bitmap;
    }
}
