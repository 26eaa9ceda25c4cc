/*
 * Reads an image from the Windows clipboard in a fixed order: a bitmap first, then the first
 * loadable file in a dropped-file list, then text. The synchronous path treats text only as a data
 * URL or a local file path. The asynchronous path also accepts an http or https image link and
 * downloads it through PublicNetworkAccessPolicy under size, type and time limits, then decodes it
 * with ImageSafetyPolicy. Outcomes are reported as ClipboardImageLoadResult values; the only
 * exceptions that can escape are ones thrown inside the clipboard load methods' catch handlers.
 */
using System.Buffers;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PhotoAny.Services;

public static class ClipboardImageService
{
    /// <summary>
    /// The same 20,971,520-byte default that ClipboardImageLoadOptions.AllowAllDefault uses.
    /// </summary>
    public const long DefaultMaxNetworkImageBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Local files may also be TIFF; network links may not.
    /// </summary>
    private static readonly string[] SupportedImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];
    private static readonly string[] SupportedNetworkImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp"];
    /// <summary>
    /// A link with one of these extensions is reported as a webpage rather than as an unsupported
    /// image format.
    /// </summary>
    private static readonly string[] WebPageExtensions = [".html", ".htm", ".php", ".asp", ".aspx", ".jsp"];
    /// <summary>
    /// Accepted Content-Type values. IsClearlyUnsupportedMediaType treats application/octet-stream
    /// separately.
    /// </summary>
    private static readonly string[] SupportedImageMediaTypes =
    [
        "image/jpeg",
        "image/pjpeg",
        "image/png",
        "image/x-png",
        "image/bmp",
        "image/x-ms-bmp",
        "image/gif",
        "image/webp"
    ];

    /// <summary>
    /// 读取当前剪贴板中的图片。
    /// 优先直接返回位图内容；若没有位图，再尝试读取本地文件路径和 data url。
    /// </summary>
    public static BitmapSource? TryGetBitmapSourceFromClipboard()
    {
        // Keeps only the image and discards the status and detail.
        return LoadImageFromClipboard(ClipboardImageLoadOptions.AllowAllDefault).Image;
    }

    /// <summary>
    /// A clipboard bitmap that fails the safety check is skipped, and the file list and text are
    /// still tried. Text counts only if it is a data URL or an existing image file; otherwise the
    /// result is NoImage. Any exception becomes ReadFailed with its message.
    /// </summary>
    public static ClipboardImageLoadResult LoadImageFromClipboard(ClipboardImageLoadOptions options)
    {
        try
        {
            if (Clipboard.ContainsImage())
            {
                var clipboardImage = Clipboard.GetImage();
                if (clipboardImage is not null && ImageSafetyPolicy.IsBitmapSourceAllowed(clipboardImage, out _))
                {
                    return ClipboardImageLoadResult.Loaded(
                        FreezeIfPossible(clipboardImage),
                        ClipboardImageSourceKind.ClipboardBitmap);
                }
            }

            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                // Files that are missing, have an unsupported extension or fail to decode are
                // skipped, and the first file that loads wins.
                foreach (var file in files)
                {
                    if (!string.IsNullOrWhiteSpace(file))
                    {
                        var imageFromFile = TryLoadImageFromFile(file);
                        if (imageFromFile is not null)
                        {
                            return ClipboardImageLoadResult.Loaded(imageFromFile, ClipboardImageSourceKind.LocalFile);
                        }
                    }
                }
            }

            if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                var imageFromText = TryLoadLocalImageFromText(text);
                if (imageFromText is not null)
                {
                    return ClipboardImageLoadResult.Loaded(imageFromText, ClipboardImageSourceKind.LocalFile);
                }
            }

            return ClipboardImageLoadResult.NoImage();
        }
        catch (Exception exception)
        {
            AppLogService.Error("读取剪贴板图片失败。", exception);
            return ClipboardImageLoadResult.ReadFailed(exception.Message);
        }
    }

    /// <summary>
    /// Same order as LoadImageFromClipboard, but cancellation is checked at the start and between
    /// files. Text can also be a network link. Any text result other than NoImage, failures
    /// included, is returned as it is. A cancellation that reaches this method becomes NoImage,
    /// while a cancellation during a download comes back from TryLoadImageFromUrlAsync as
    /// NetworkCancelled.
    /// </summary>
    public static async System.Threading.Tasks.Task<ClipboardImageLoadResult> LoadImageFromClipboardAsync(
        ClipboardImageLoadOptions options,
        CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Clipboard.ContainsImage())
            {
                var clipboardImage = Clipboard.GetImage();
                if (clipboardImage is not null && ImageSafetyPolicy.IsBitmapSourceAllowed(clipboardImage, out _))
                {
                    return ClipboardImageLoadResult.Loaded(
                        FreezeIfPossible(clipboardImage),
                        ClipboardImageSourceKind.ClipboardBitmap);
                }
            }

            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                foreach (var file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!string.IsNullOrWhiteSpace(file))
                    {
                        var imageFromFile = TryLoadImageFromFile(file);
                        if (imageFromFile is not null)
                        {
                            return ClipboardImageLoadResult.Loaded(imageFromFile, ClipboardImageSourceKind.LocalFile);
                        }
                    }
                }
            }

            if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                var textResult = await TryLoadImageFromTextAsync(text, options, cancellationToken);
                if (textResult.Status != ClipboardImageLoadStatus.NoImage)
                {
                    return textResult;
                }
            }

            return ClipboardImageLoadResult.NoImage();
        }
        catch (OperationCanceledException)
        {
            AppLogService.Info("剪贴板图片读取已取消或超时。");
            return ClipboardImageLoadResult.NoImage();
        }
        catch (Exception exception)
        {
            AppLogService.Error("读取剪贴板图片失败。", exception);
            return ClipboardImageLoadResult.ReadFailed(exception.Message);
        }
    }

    /// <summary>
    /// Surrounding whitespace and double quotes are trimmed, so a path copied with quotes around it
    /// still resolves. Anything other than a data URL or an existing file gives null, with no
    /// network access.
    /// </summary>
    private static BitmapSource? TryLoadLocalImageFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var candidate = text.Trim().Trim('"');
        if (candidate.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            return TryLoadImageFromDataUrl(candidate);
        }

        return File.Exists(candidate)
            ? TryLoadImageFromFile(candidate)
            : null;
    }

    /// <summary>
    /// Decides what the text is, in this order: a data URL, an existing local file, then an
    /// absolute URI. Unlike the synchronous version, a data URL or file that fails to decode gives
    /// ReadFailed instead of falling through to NoImage.
    /// </summary>
    private static async System.Threading.Tasks.Task<ClipboardImageLoadResult> TryLoadImageFromTextAsync(
        string? text,
        ClipboardImageLoadOptions options,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return ClipboardImageLoadResult.NoImage();
        }

        cancellationToken.ThrowIfCancellationRequested();

        var candidate = text.Trim().Trim('"');
        if (candidate.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            var dataUrlImage = TryLoadImageFromDataUrl(candidate);
            return dataUrlImage is null
                ? ClipboardImageLoadResult.ReadFailed("Data URL image could not be decoded.")
                : ClipboardImageLoadResult.Loaded(dataUrlImage, ClipboardImageSourceKind.DataUrl);
        }

        if (File.Exists(candidate))
        {
            var localImage = TryLoadImageFromFile(candidate);
            return localImage is null
                ? ClipboardImageLoadResult.ReadFailed($"Local image could not be decoded: {candidate}")
                : ClipboardImageLoadResult.Loaded(localImage, ClipboardImageSourceKind.LocalFile);
        }

        // File.Exists runs first, so an existing path loads locally. A path that does not exist,
        // such as C:\x.png, parses as a file URI and is rejected just below.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
        {
            return ClipboardImageLoadResult.NoImage();
        }

        if (uri.IsFile)
        {
            AppLogService.Info("剪贴板文本包含 file:// 链接，已拒绝按图片链接读取。");
            return ClipboardImageLoadResult.UnsupportedUrlScheme(uri);
        }

        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            AppLogService.Info($"剪贴板文本包含非 http/https 链接，已拒绝读取：{uri.Scheme}");
            return ClipboardImageLoadResult.UnsupportedUrlScheme(uri);
        }

        // The extension check comes before the AllowNetworkImages check, so an unsupported link is
        // reported as such even when network loading is off. Example: a path ending in "/gallery/"
        // has no extension and counts as a webpage, while one ending in ".svg" is an unsupported
        // image format.
        if (!IsSupportedDirectImageUrl(uri))
        {
            if (LooksLikeWebPageUrl(uri))
            {
                AppLogService.ClipboardNetworkImageUnsupportedFormat(uri, "Web page URL");
                return ClipboardImageLoadResult.NetworkUnsupportedFormat(uri, "The URL points to a webpage rather than an image.");
            }

            AppLogService.ClipboardNetworkImageUnsupportedFormat(uri, GetUrlExtension(uri));
            return ClipboardImageLoadResult.NetworkUnsupportedFormat(uri, "The URL extension is not a supported image format.");
        }

        if (!options.AllowNetworkImages)
        {
            AppLogService.Info($"已阻止剪贴板图片链接读取：{DescribeUriForLog(uri)}");
            return ClipboardImageLoadResult.NetworkBlocked(uri);
        }

        return await TryLoadImageFromUrlAsync(uri, options.MaxNetworkImageBytes, cancellationToken);
    }

    /// <summary>
    /// Returns null for a blank or missing path, or for an extension outside
    /// SupportedImageExtensions (compared case-insensitively). Exceptions are logged with the file
    /// name only.
    /// </summary>
    private static BitmapSource? TryLoadImageFromFile(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            var extension = Path.GetExtension(path);
            if (!SupportedImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            return ImageFileService.TryLoadBitmapSourceFromFile(path);
        }
        catch (Exception exception)
        {
            AppLogService.Error($"从文件读取图片失败：{DescribePathForLog(path)}", exception);
            return null;
        }
    }

    /// <summary>
    /// Validates the address, downloads the body into memory, checks status, type and size, then
    /// decodes it. Any cancellation, by the caller or the timeout, gives NetworkCancelled. Other
    /// exceptions give NetworkFailed with the exception message.
    /// </summary>
    private static async System.Threading.Tasks.Task<ClipboardImageLoadResult> TryLoadImageFromUrlAsync(
        Uri uri,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        try
        {
            try
            {
                // An HttpRequestException from address validation is reported as NetworkBlocked,
                // not as a failed download.
                await PublicNetworkAccessPolicy.ValidateUriAsync(uri, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                AppLogService.Info("Clipboard network image blocked by public-address policy. Host=" + uri.Host);
                return ClipboardImageLoadResult.NetworkBlocked(uri);
            }

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 8-second timer starts only after validation, so validation time does not count
            // against it.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(8));
            var effectiveToken = timeoutCts.Token;

            using var httpClient = PublicNetworkAccessPolicy.CreateHttpClient();

            using var validatedResponse = await PublicNetworkAccessPolicy.SendGetWithRedirectsAsync(
                httpClient,
                uri,
                targetUri =>
                {
                    // A new message is built for each redirect hop, because HttpClient does not
                    // send the same request message twice.
                    var request = new HttpRequestMessage(HttpMethod.Get, targetUri);
                    request.Headers.Accept.ParseAdd("image/jpeg,image/png,image/bmp,image/gif,image/webp;q=0.9,*/*;q=0.1");
                    return request;
                },
                effectiveToken).ConfigureAwait(false);

            var response = validatedResponse.Response;
            if (!response.IsSuccessStatusCode)
            {
                AppLogService.ClipboardNetworkImageDownloadFailed(uri, $"HTTP {(int)response.StatusCode}");
                return ClipboardImageLoadResult.NetworkFailed(uri, $"HTTP {(int)response.StatusCode}");
            }

            var mediaType = response.Content.Headers.ContentType?.MediaType;
            if (LooksLikeHtmlContent(mediaType))
            {
                AppLogService.ClipboardNetworkImageUnsupportedFormat(uri, mediaType!);
                return ClipboardImageLoadResult.NetworkUnsupportedFormat(uri, "The URL returned HTML rather than an image.");
            }

            // A missing type, application/octet-stream, or a type outside the image/, text/ and
            // application/ families goes on to decoding. For example, image/svg+xml and
            // application/json stop here.
            if (!string.IsNullOrWhiteSpace(mediaType) && IsClearlyUnsupportedMediaType(mediaType))
            {
                AppLogService.ClipboardNetworkImageUnsupportedFormat(uri, mediaType);
                return ClipboardImageLoadResult.NetworkUnsupportedFormat(uri, $"Unsupported content type: {mediaType}");
            }

            var contentLength = response.Content.Headers.ContentLength;
            // A declared length over the cap is rejected before reading. Without the header, the
            // loop below enforces the cap.
            if (contentLength.HasValue && contentLength.Value > maxBytes)
            {
                AppLogService.ClipboardNetworkImageTooLarge(uri, contentLength.Value, maxBytes);
                return ClipboardImageLoadResult.NetworkTooLarge(uri, maxBytes);
            }

            using var networkStream = await response.Content.ReadAsStreamAsync(effectiveToken);
            using var memoryStream = new MemoryStream();
            var buffer = new byte[81920];
            long totalRead = 0;
            while (true)
            {
                var read = await networkStream.ReadAsync(buffer.AsMemory(0, buffer.Length), effectiveToken);
                if (read <= 0)
                {
                    break;
                }

                totalRead += read;
                // The count is checked before each write, so the buffer never holds more than
                // maxBytes. With the default cap, exactly 20,971,520 bytes pass and one more byte
                // fails.
                if (totalRead > maxBytes)
                {
                    AppLogService.ClipboardNetworkImageTooLarge(uri, totalRead, maxBytes);
                    return ClipboardImageLoadResult.NetworkTooLarge(uri, maxBytes);
                }

                await memoryStream.WriteAsync(buffer.AsMemory(0, read), effectiveToken);
            }

            if (memoryStream.Length == 0)
            {
                AppLogService.ClipboardNetworkImageDownloadFailed(uri, "Empty response body.");
                return ClipboardImageLoadResult.NetworkFailed(uri, "Empty response body.");
            }

            // Rewound because the writes left the position at the end of the stream.
            memoryStream.Position = 0;
            var image = ImageSafetyPolicy.TryDecodeStream(memoryStream, null, out var decodedImage, out var safetyMessage)
                ? decodedImage
                : null;
            if (image is null)
            {
                // A decode rejection whose message contains "limit" is reported as too large. This
                // depends on the wording of the ImageSafetyPolicy message.
                if (safetyMessage.Contains("limit", StringComparison.OrdinalIgnoreCase))
                {
                    AppLogService.ClipboardNetworkImageTooLarge(uri, memoryStream.Length, maxBytes);
                    return ClipboardImageLoadResult.NetworkTooLarge(uri, maxBytes);
                }

                AppLogService.ClipboardNetworkImageDecodeFailed(uri);
                return ClipboardImageLoadResult.NetworkDecodeFailed(uri, "The URL response is not a recognizable image.");
            }

            return ClipboardImageLoadResult.Loaded(image, ClipboardImageSourceKind.NetworkImageUrl, uri);
        }
        catch (OperationCanceledException)
        {
            AppLogService.ClipboardNetworkImageTimeout(uri);
            return ClipboardImageLoadResult.NetworkCancelled(uri, "Cancelled or timed out.");
        }
        catch (Exception exception)
        {
            AppLogService.ClipboardNetworkImageDownloadFailed(uri, exception.Message);
            AppLogService.Error($"从剪贴板图片链接读取失败：{DescribeUriForLog(uri)}", exception);
            return ClipboardImageLoadResult.NetworkFailed(uri, exception.Message);
        }
    }

    /// <summary>
    /// Everything after the first comma is taken as base64, and the header before it is not
    /// examined. A payload longer than the fixed character cap is refused before decoding. Invalid
    /// base64 throws, is logged, and gives null.
    /// </summary>
    private static BitmapSource? TryLoadImageFromDataUrl(string dataUrl)
    {
        try
        {
            var commaIndex = dataUrl.IndexOf(',');
            if (commaIndex < 0)
            {
                return null;
            }

            var base64Payload = dataUrl[(commaIndex + 1)..];
            if (base64Payload.Length > 139810149L)
            {
                AppLogService.Info("Clipboard data URL rejected by input-size policy.");
                return null;
            }

            var bytes = Convert.FromBase64String(base64Payload);
            using var stream = new MemoryStream(bytes);
            return LoadBitmapFromStream(stream);
        }
        catch (Exception exception)
        {
            AppLogService.Error("从剪贴板 data url 读取图片失败。", exception);
            return null;
        }
    }

    private static BitmapSource? LoadBitmapFromStream(Stream stream)
    {
        return ImageSafetyPolicy.TryDecodeStream(stream, null, out var image, out _)
            ? image
            : null;
    }

    /// <summary>
    /// Matches the path extension case-insensitively. Only AbsolutePath is read, so the query and
    /// fragment are ignored, and ".../a.PNG?size=2" counts as supported.
    /// </summary>
    private static bool IsSupportedDirectImageUrl(Uri uri)
    {
        var extension = GetUrlExtension(uri);
        return SupportedNetworkImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for a path with no extension, a path ending in "/", or a server-page extension such as
    /// ".php".
    /// </summary>
    private static bool LooksLikeWebPageUrl(Uri uri)
    {
        var absolutePath = uri.AbsolutePath;
        var extension = GetUrlExtension(uri);
        return string.IsNullOrWhiteSpace(extension) ||
               absolutePath.EndsWith("/", StringComparison.Ordinal) ||
               WebPageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    private static bool LooksLikeHtmlContent(string? mediaType)
    {
        return string.Equals(mediaType, "text/html", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mediaType, "application/xhtml+xml", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSupportedImageMediaType(string mediaType)
    {
        return SupportedImageMediaTypes.Contains(mediaType.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// False for supported image types and for application/octet-stream. True for any other image/,
    /// text/ or application/ type. False for every other family, which lets unknown types fall
    /// through to decoding.
    /// </summary>
    private static bool IsClearlyUnsupportedMediaType(string mediaType)
    {
        var normalized = mediaType.Trim();
        if (IsSupportedImageMediaType(normalized))
        {
            return false;
        }

        if (normalized.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return normalized.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("application/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any exception while reading the extension is treated as no extension.
    /// </summary>
    private static string GetUrlExtension(Uri uri)
    {
        try
        {
            return Path.GetExtension(uri.AbsolutePath) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Logs show only the file name, or "[local-image]" when there is none or it cannot be read.
    /// </summary>
    private static string DescribePathForLog(string path)
    {
        try
        {
            var fileName = Path.GetFileName(path);
            return string.IsNullOrWhiteSpace(fileName) ? "[local-image]" : fileName;
        }
        catch
        {
            return "[local-image]";
        }
    }

    /// <summary>
    /// Only the scheme and host are logged; the path and query are left out.
    /// </summary>
    private static string DescribeUriForLog(Uri uri)
    {
        if (!string.IsNullOrWhiteSpace(uri.Host))
        {
            return $"{uri.Scheme}://{uri.Host}";
        }

        return "[web-image-url]";
    }

    /// <summary>
    /// A frozen BitmapSource is read-only and can be used from threads other than the one that
    /// created it. An image that cannot be frozen is returned as it is.
    /// </summary>
    private static BitmapSource FreezeIfPossible(BitmapSource image)
    {
        if (image.CanFreeze)
        {
            image.Freeze();
        }

        return image;
    }
}
