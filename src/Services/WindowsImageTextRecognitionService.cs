/*
 * Turns a WPF bitmap into recognized text by running Windows OCR twice and keeping the better
 * result. RecognizeAsync freezes the input and moves the work to a thread-pool task. There
 * RecognizeCoreAsync picks an engine for the mode and prepares a plain copy and a
 * contrast-enhanced copy. Each copy goes through RecognizeVariantAsync, which re-encodes the WPF
 * pixels as PNG so the Windows Runtime decoder can build a SoftwareBitmap. Score rates both texts
 * for the mode, with ties going to the plain copy, and CorrectAmbiguousCharacters then swaps O and
 * 0 inside ASCII letter-digit tokens. The cancellation token is checked between awaited steps, so
 * a cancelled call ends with OperationCanceledException instead of a result.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using PhotoAny.Models;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using WpfBitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using WpfBitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using WpfBitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using WpfBitmapSource = System.Windows.Media.Imaging.BitmapSource;
using WpfFormatConvertedBitmap = System.Windows.Media.Imaging.FormatConvertedBitmap;
using WpfPixelFormats = System.Windows.Media.PixelFormats;
using WpfPngBitmapEncoder = System.Windows.Media.Imaging.PngBitmapEncoder;
using WpfScaleTransform = System.Windows.Media.ScaleTransform;
using WpfTransformedBitmap = System.Windows.Media.Imaging.TransformedBitmap;
using WpfTransform = System.Windows.Media.Transform;

namespace PhotoAny.Services;

/// <summary>Runs Windows Runtime OCR on a worker task with explicit model and image limits.</summary>
internal sealed class WindowsImageTextRecognitionService : IImageTextRecognitionService
{
    /// <summary>
    /// Matches runs of ASCII letters and digits only, so the O/0 corrections never touch characters
    /// outside that range, such as Chinese text, which simply separates tokens.
    /// </summary>
    private static readonly Regex LatinAlphaNumericToken = new("[A-Za-z0-9]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public async Task<ImageTextRecognitionResult> RecognizeAsync(
        WpfBitmapSource source,
        ImageTextRecognitionMode mode,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();

        // A frozen WPF bitmap can be read from any thread, while an unfrozen one is tied to the
        // thread that created it, so the worker gets a frozen clone and the caller's object is
        // left as it was.
        WpfBitmapSource workerSource = source;
        if (!workerSource.IsFrozen)
        {
            workerSource = source.Clone();
            workerSource.Freeze();
        }

        // The token is also passed to Task.Run, so a token that is already cancelled before the
        // task starts gives a cancelled task without running OCR.
        return await Task.Run(() => RecognizeCoreAsync(workerSource, mode, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    private static async Task<ImageTextRecognitionResult> RecognizeCoreAsync(
        WpfBitmapSource source,
        ImageTextRecognitionMode mode,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null engine means neither the mode's language nor any user-profile language is
        // available for OCR, and this is reported as an exception rather than as empty text.
        OcrEngine engine = CreateEngine(mode)
            ?? throw new InvalidOperationException("Windows OCR is unavailable. Install the requested Windows OCR language pack.");

        // Both variants are built before either OCR pass, and the engine's MaxImageDimension caps
        // their scaled size.
        uint maximumDimension = OcrEngine.MaxImageDimension;
        WpfBitmapSource normal = PrepareForOcr(source, maximumDimension, enhanceContrast: false);
        WpfBitmapSource enhanced = PrepareForOcr(source, maximumDimension, enhanceContrast: true);
        string normalText = await RecognizeVariantAsync(engine, normal, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        string enhancedText = await RecognizeVariantAsync(engine, enhanced, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Strict greater-than keeps the plain text on a tie. For example, in Numbers mode "12a"
        // scores 5+5-2 = 8 and "12" scores 10, so "12" wins.
        string best = Score(enhancedText, mode) > Score(normalText, mode) ? enhancedText : normalText;
        // Correction runs only on the chosen text after scoring, so it cannot change which variant
        // wins.
        return new ImageTextRecognitionResult(CorrectAmbiguousCharacters(best.Trim(), mode));
    }

    private static OcrEngine? CreateEngine(ImageTextRecognitionMode mode)
    {
        // Numbers mode reuses the en-US engine, and any other mode value yields null here and
        // falls through to the user-profile languages.
        OcrEngine? preferred = mode switch
        {
            ImageTextRecognitionMode.Chinese => OcrEngine.TryCreateFromLanguage(new Language("zh-CN")),
            ImageTextRecognitionMode.English => OcrEngine.TryCreateFromLanguage(new Language("en-US")),
            ImageTextRecognitionMode.Numbers => OcrEngine.TryCreateFromLanguage(new Language("en-US")),
            _ => null
        };
        return preferred ?? OcrEngine.TryCreateFromUserProfileLanguages();
    }

    private static async Task<string> RecognizeVariantAsync(
        OcrEngine engine,
        WpfBitmapSource source,
        CancellationToken cancellationToken)
    {
        // The WPF bitmap and the Windows Runtime SoftwareBitmap share no type, so the pixels
        // travel as lossless PNG bytes through an in-memory stream.
        byte[] pngBytes;
        WpfPngBitmapEncoder encoder = new();
        encoder.Frames.Add(WpfBitmapFrame.Create(source));
        using (MemoryStream encoded = new())
        {
            encoder.Save(encoded);
            pngBytes = encoded.ToArray();
        }

        cancellationToken.ThrowIfCancellationRequested();
        using InMemoryRandomAccessStream stream = new();
        using (DataWriter writer = new(stream))
        {
            writer.WriteBytes(pngBytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // DetachStream keeps the writer's disposal from closing the in-memory stream, which
            // the decoder still reads below.
            writer.DetachStream();
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Writing left the position at the end of the data, so the stream is rewound for the
        // decoder to read from the start.
        stream.Seek(0);
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
        using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
        cancellationToken.ThrowIfCancellationRequested();
        OcrResult result = await engine.RecognizeAsync(bitmap);
        cancellationToken.ThrowIfCancellationRequested();
        // A null Text is treated as empty, so Score and the caller never see null.
        return result.Text?.Trim() ?? string.Empty;
    }

    private static WpfBitmapSource PrepareForOcr(
        WpfBitmapSource source,
        uint maximumDimension,
        bool enhanceContrast)
    {
        // Alpha is flattened first, so transparent areas become white background instead of
        // whatever colour their hidden channels hold.
        WpfBitmapSource opaque = CompositeOnWhite(source);
        int longestSide = Math.Max(opaque.PixelWidth, opaque.PixelHeight);
        // A reported maximum of zero is treated as no limit.
        int effectiveMaximum = maximumDimension == 0 ? int.MaxValue : unchecked((int)maximumDimension);
        // Images whose longest side is under 1400 pixels are enlarged toward 1400 by at most 2.5x,
        // and every image is then capped by the engine maximum. For example, a 700-pixel side
        // scales by 2.0, a 400-pixel side by 2.5, and a 2000-pixel side stays at 1.0 unless the
        // maximum is below 2000. Math.Max(1, …) avoids dividing by zero for an empty image.
        double scale = Math.Min(
            longestSide < 1400 ? Math.Min(2.5, 1400.0 / Math.Max(1, longestSide)) : 1.0,
            (double)effectiveMaximum / Math.Max(1, longestSide));
        WpfBitmapSource scaled = opaque;
        // A scale within 0.001 of 1 skips the transform, so no resampling is done.
        if (Math.Abs(scale - 1.0) > 0.001)
        {
            WpfTransformedBitmap transformed = new(opaque, new WpfScaleTransform(scale, scale));
            transformed.Freeze();
            scaled = transformed;
        }

        return enhanceContrast ? CreateContrastEnhancedGrayscale(scaled) : scaled;
    }

    private static WpfBitmapSource CompositeOnWhite(WpfBitmapSource source)
    {
        // Other formats are converted so each pixel is four bytes in blue, green, red, alpha
        // order, which the loop indexes by offset.
        WpfBitmapSource bgra = source.Format == WpfPixelFormats.Bgra32
            ? source
            : new WpfFormatConvertedBitmap(source, WpfPixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth;
        int height = bgra.PixelHeight;
        // checked makes an image too large for an int-sized buffer throw OverflowException instead
        // of wrapping around.
        int stride = checked(width * 4);
        byte[] pixels = new byte[checked(stride * height)];
        bgra.CopyPixels(pixels, stride, 0);

        // Transparent and antialiased pixels are composited over white.
        for (int offset = 0; offset < pixels.Length; offset += 4)
        {
            byte alpha = pixels[offset + 3];
            // Fully opaque pixels need no blending.
            if (alpha == 255) continue;
            pixels[offset] = CompositeChannel(pixels[offset], alpha);
            pixels[offset + 1] = CompositeChannel(pixels[offset + 1], alpha);
            pixels[offset + 2] = CompositeChannel(pixels[offset + 2], alpha);
            pixels[offset + 3] = 255;
        }

        return ImageEditProcessor.CreateFrozen(pixels, width, height, stride, bgra.DpiX, bgra.DpiY);
    }

    /// <summary>
    /// Blends a channel over white with rounding. Alpha 0 gives 255, alpha 255 keeps the channel,
    /// and channel 0 at alpha 128 gives (0 + 255*127 + 127) / 255 = 127.
    /// </summary>
    private static byte CompositeChannel(byte channel, byte alpha)
        => (byte)((channel * alpha + 255 * (255 - alpha) + 127) / 255);

    private static WpfBitmapSource CreateContrastEnhancedGrayscale(WpfBitmapSource source)
    {
        // Converts to the same four-byte layout as CompositeOnWhite.
        WpfBitmapSource bgra = source.Format == WpfPixelFormats.Bgra32
            ? source
            : new WpfFormatConvertedBitmap(source, WpfPixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth;
        int height = bgra.PixelHeight;
        int stride = checked(width * 4);
        byte[] pixels = new byte[checked(stride * height)];
        bgra.CopyPixels(pixels, stride, 0);

        // Counts the pixels at each gray level so the dark and light 2% cut-offs can be found.
        int[] histogram = new int[256];
        for (int offset = 0; offset < pixels.Length; offset += 4)
            histogram[ToGray(pixels[offset], pixels[offset + 1], pixels[offset + 2])]++;

        int pixelCount = checked(width * height);
        // low is the gray level where 2% of pixels are reached and high where 98% are. For
        // example, a 1000x1000 image uses targets 20,000 and 980,000. Math.Max(1, …) keeps a
        // target of at least one for images under 50 pixels.
        int low = FindPercentile(histogram, Math.Max(1, pixelCount / 50));
        int high = FindPercentile(histogram, Math.Max(1, pixelCount - pixelCount / 50));
        // A range narrower than 32 levels is widened by 16 on each side, clamped to 0–255, which
        // limits how far a near-uniform image is stretched.
        if (high - low < 32)
        {
            low = Math.Max(0, low - 16);
            high = Math.Min(255, high + 16);
        }
        // range is at least 1, so the division below can never be by zero.
        int range = Math.Max(1, high - low);

        for (int offset = 0; offset < pixels.Length; offset += 4)
        {
            // Linear stretch: with low 40 and high 200 (range 160), gray 120 becomes 80*255/160 =
            // 127. Gray at or below 40 becomes 0, and gray at or above 200 becomes 255.
            byte gray = (byte)Math.Clamp((ToGray(pixels[offset], pixels[offset + 1], pixels[offset + 2]) - low) * 255 / range, 0, 255);
            pixels[offset] = gray;
            pixels[offset + 1] = gray;
            pixels[offset + 2] = gray;
            pixels[offset + 3] = 255;
        }

        return ImageEditProcessor.CreateFrozen(pixels, width, height, stride, bgra.DpiX, bgra.DpiY);
    }

    /// <summary>
    /// Integer luminance with weights 77+150+29 = 256, so &gt;&gt;8 divides by 256 and +128 rounds.
    /// White gives (255*256 + 128) &gt;&gt; 8 = 255.
    /// </summary>
    private static byte ToGray(byte blue, byte green, byte red)
        => unchecked((byte)((red * 77 + green * 150 + blue * 29 + 128) >> 8));

    /// <summary>
    /// Returns the first gray level whose cumulative count reaches target, or 255 if none does.
    /// </summary>
    private static int FindPercentile(int[] histogram, int target)
    {
        int cumulative = 0;
        for (int value = 0; value < histogram.Length; value++)
        {
            cumulative += histogram[value];
            if (cumulative >= target) return value;
        }
        return 255;
    }

    /// <summary>
    /// Whitespace is ignored. In Numbers mode digits add 5, letters subtract 2 and other characters
    /// add 1. In other modes letters and digits add 3 and other characters add 1, so more
    /// recognized alphanumerics give a higher score.
    /// </summary>
    private static int Score(string text, ImageTextRecognitionMode mode)
    {
        int score = 0;
        foreach (char character in text)
        {
            if (char.IsWhiteSpace(character)) continue;
            if (mode == ImageTextRecognitionMode.Numbers)
                score += char.IsDigit(character) ? 5 : char.IsLetter(character) ? -2 : 1;
            else
                score += char.IsLetterOrDigit(character) ? 3 : 1;
        }
        return score;
    }

    private static string CorrectAmbiguousCharacters(string text, ImageTextRecognitionMode mode)
        => LatinAlphaNumericToken.Replace(
            text,
            match =>
            {
                string token = match.Value;
                // In Numbers mode, any token holding a digit has every O and o turned into 0, so
                // "1O5o" becomes "1050".
                if (mode == ImageTextRecognitionMode.Numbers && token.Any(char.IsDigit))
                    return token.Replace('O', '0').Replace('o', '0');

                char[] characters = token.ToCharArray();
                // Otherwise only interior characters change, judged by their neighbours: "B0X"
                // becomes "BOX" and "1O5" becomes "105", while the first and last characters are
                // never changed. Edits are made in place, so a corrected character is seen as the
                // left neighbour of the next one.
                for (int index = 1; index + 1 < characters.Length; index++)
                {
                    if (characters[index] == '0' && IsAsciiLetter(characters[index - 1]) && IsAsciiLetter(characters[index + 1]))
                        characters[index] = 'O';
                    else if ((characters[index] == 'O' || characters[index] == 'o') && char.IsDigit(characters[index - 1]) && char.IsDigit(characters[index + 1]))
                        characters[index] = '0';
                }
                return new string(characters);
            });

    private static bool IsAsciiLetter(char value)
        => value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}
