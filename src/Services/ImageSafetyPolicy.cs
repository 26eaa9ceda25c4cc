using System.Buffers.Binary;
using System.IO;
using System.Windows.Media.Imaging;

namespace PhotoAny.Services;

/// <summary>
/// The size rules every image passes before the program decodes or keeps it: at most 100 MiB of
/// encoded data (the clipboard's data-URL cap is the same 100 MiB in base64), at most 32768 pixels
/// on a side and at most 100 million pixels in all (about 400 MB once decoded to 32-bit pixels).
/// Encoded data must also start with the signature of a format the program imports. Rejections
/// for size carry the word "limit", which ClipboardImageService reports as "too large".
/// The rule checks themselves (byte length, pixel size, header) use no WPF type.
/// </summary>
public static class ImageSafetyPolicy
{
    private const long MaxEncodedBytes = 100L * 1024 * 1024;
    private const int MaxPixelSide = 32_768;
    private const long MaxPixelCount = 100_000_000;
    /// <summary>
    /// Enough for every signature below and for the dimensions of PNG, GIF, BMP and WebP.
    /// </summary>
    private const int HeaderLength = 32;

    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly byte[] JpegSignature = [0xFF, 0xD8, 0xFF];

    public static bool IsBitmapSourceAllowed(BitmapSource source, out string reason)
    {
        if (source is null)
        {
            reason = "No image.";
            return false;
        }

        try
        {
            return CheckPixelSize(source.PixelWidth, source.PixelHeight, out reason);
        }
        catch (Exception ex)
        {
            // An unfrozen bitmap read from another thread throws here.
            reason = "The image could not be inspected: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks the file length and its first bytes without decoding, so it is cheap enough for
    /// listing a folder. Dimensions are checked here only for formats that state them in the
    /// header; the decode path checks them for all formats.
    /// </summary>
    public static bool TryInspectFile(string path, out string reason)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                reason = "The file does not exist.";
                return false;
            }

            if (!CheckByteLength(info.Length, out reason))
            {
                return false;
            }

            var header = new byte[HeaderLength];
            int read;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                read = ReadHeader(stream, header);
            }

            return CheckHeader(header.AsSpan(0, read), out reason);
        }
        catch (Exception ex)
        {
            reason = "The file could not be inspected: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Decodes the first frame (the first frame of a GIF) into a frozen bitmap, fully loaded so
    /// the stream can be closed afterwards. A decodePixelWidth smaller than the image scales it
    /// down while decoding; a larger one is ignored, so nothing is scaled up. The pixel size is
    /// read from the decoder's metadata and checked before any pixels are decoded.
    /// </summary>
    public static bool TryDecodeStream(Stream stream, int? decodePixelWidth, out BitmapSource? image, out string message)
    {
        image = null;
        try
        {
            if (stream is null || !stream.CanRead)
            {
                message = "No image data.";
                return false;
            }

            if (!stream.CanSeek)
            {
                // The rules need the length and a second pass, so the data is buffered, no
                // further than one byte past the limit.
                var buffered = new MemoryStream();
                var buffer = new byte[81920];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    buffered.Write(buffer, 0, count);
                    if (buffered.Length > MaxEncodedBytes)
                    {
                        break;
                    }
                }

                buffered.Position = 0;
                stream = buffered;
            }

            var start = stream.Position;
            if (!CheckByteLength(stream.Length - start, out message))
            {
                return false;
            }

            var header = new byte[HeaderLength];
            var read = ReadHeader(stream, header);
            if (!CheckHeader(header.AsSpan(0, read), out message))
            {
                return false;
            }

            stream.Position = start;
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            if (decoder.Frames.Count == 0)
            {
                message = "The image has no frames.";
                return false;
            }

            var frame = decoder.Frames[0];
            var sourceWidth = frame.PixelWidth;
            if (!CheckPixelSize(sourceWidth, frame.PixelHeight, out message))
            {
                return false;
            }

            stream.Position = start;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            if (decodePixelWidth is int width && width > 0 && width < sourceWidth)
            {
                bitmap.DecodePixelWidth = width;
            }

            bitmap.EndInit();
            if (!IsBitmapSourceAllowed(bitmap, out message))
            {
                return false;
            }

            if (bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }

            image = bitmap;
            message = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            image = null;
            message = "The image could not be decoded: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Encoded data must be neither empty nor over MaxEncodedBytes.
    /// </summary>
    private static bool CheckByteLength(long byteLength, out string reason)
    {
        if (byteLength <= 0)
        {
            reason = "The image data is empty.";
            return false;
        }

        if (byteLength > MaxEncodedBytes)
        {
            reason = $"The image data is {byteLength} bytes, over the limit of {MaxEncodedBytes} bytes.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Both sides must be positive, neither over MaxPixelSide, and their product not over
    /// MaxPixelCount.
    /// </summary>
    private static bool CheckPixelSize(long width, long height, out string reason)
    {
        if (width <= 0 || height <= 0)
        {
            reason = $"The image has no pixels ({width}x{height}).";
            return false;
        }

        if (width > MaxPixelSide || height > MaxPixelSide)
        {
            reason = $"The image is {width}x{height} pixels; a side is over the limit of {MaxPixelSide} pixels.";
            return false;
        }

        if (width * height > MaxPixelCount)
        {
            reason = $"The image is {width}x{height} pixels, over the limit of {MaxPixelCount} pixels.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// The data must start with a PNG, JPEG, GIF, BMP, TIFF or WebP signature. Where the header
    /// states the pixel size (PNG, GIF, BMP, WebP), that size must pass CheckPixelSize.
    /// </summary>
    private static bool CheckHeader(ReadOnlySpan<byte> header, out string reason)
    {
        if (!TryReadHeader(header, out var format, out var width, out var height))
        {
            reason = "The data is not in a supported image format.";
            return false;
        }

        if (width is null || height is null)
        {
            reason = string.Empty;
            return true;
        }

        if (!CheckPixelSize(width.Value, height.Value, out reason))
        {
            reason = format + ": " + reason;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Recognises the format by its signature. Width and height are null when the format keeps
    /// them outside the first bytes (JPEG, TIFF) or when the header is cut short.
    /// </summary>
    private static bool TryReadHeader(ReadOnlySpan<byte> header, out string format, out long? width, out long? height)
    {
        width = null;
        height = null;

        if (header.StartsWith(PngSignature))
        {
            format = "PNG";
            // The IHDR chunk comes first: length (4), type (4), then width and height, big-endian.
            if (header.Length >= 24 && header.Slice(12, 4).SequenceEqual("IHDR"u8))
            {
                width = BinaryPrimitives.ReadUInt32BigEndian(header.Slice(16, 4));
                height = BinaryPrimitives.ReadUInt32BigEndian(header.Slice(20, 4));
            }

            return true;
        }

        if (header.StartsWith(JpegSignature))
        {
            format = "JPEG";
            return true;
        }

        if (header.StartsWith("GIF87a"u8) || header.StartsWith("GIF89a"u8))
        {
            format = "GIF";
            // The logical screen size, little-endian. Some encoders write 0 there and size only
            // the frames, so a zero is left to the decode path.
            if (header.Length >= 10)
            {
                var screenWidth = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(6, 2));
                var screenHeight = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(8, 2));
                if (screenWidth > 0 && screenHeight > 0)
                {
                    width = screenWidth;
                    height = screenHeight;
                }
            }

            return true;
        }

        if (header.StartsWith("BM"u8))
        {
            format = "BMP";
            if (header.Length >= 26)
            {
                var infoHeaderSize = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(14, 4));
                if (infoHeaderSize == 12)
                {
                    // The old OS/2 core header has 16-bit sizes.
                    width = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(18, 2));
                    height = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(20, 2));
                }
                else
                {
                    // A negative height marks a top-down bitmap; the size is its magnitude.
                    width = BinaryPrimitives.ReadInt32LittleEndian(header.Slice(18, 4));
                    height = Math.Abs((long)BinaryPrimitives.ReadInt32LittleEndian(header.Slice(22, 4)));
                }
            }

            return true;
        }

        if (header.StartsWith("II*\0"u8) || header.StartsWith("MM\0*"u8))
        {
            format = "TIFF";
            return true;
        }

        if (header.Length >= 16 && header.StartsWith("RIFF"u8) && header.Slice(8, 4).SequenceEqual("WEBP"u8))
        {
            format = "WebP";
            var chunk = header.Slice(12, 4);
            if (chunk.SequenceEqual("VP8X"u8) && header.Length >= 30)
            {
                // Extended format: 24-bit canvas width and height, each stored minus one.
                width = ReadUInt24LittleEndian(header.Slice(24, 3)) + 1L;
                height = ReadUInt24LittleEndian(header.Slice(27, 3)) + 1L;
            }
            else if (chunk.SequenceEqual("VP8L"u8) && header.Length >= 25 && header[20] == 0x2F)
            {
                // Lossless: 14-bit width and height, each stored minus one, after the signature.
                var bits = BinaryPrimitives.ReadUInt32LittleEndian(header.Slice(21, 4));
                width = (bits & 0x3FFF) + 1L;
                height = ((bits >> 14) & 0x3FFF) + 1L;
            }
            else if (chunk.SequenceEqual("VP8 "u8) && header.Length >= 30
                && header[23] == 0x9D && header[24] == 0x01 && header[25] == 0x2A)
            {
                // Lossy: 14-bit width and height after the key frame start code.
                width = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(26, 2)) & 0x3FFF;
                height = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(28, 2)) & 0x3FFF;
            }

            return true;
        }

        format = string.Empty;
        return false;
    }

    private static long ReadUInt24LittleEndian(ReadOnlySpan<byte> bytes)
    {
        return bytes[0] | (bytes[1] << 8) | (bytes[2] << 16);
    }

    /// <summary>
    /// Reads up to buffer.Length bytes; fewer only at the end of the data.
    /// </summary>
    private static int ReadHeader(Stream stream, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read <= 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }
}
