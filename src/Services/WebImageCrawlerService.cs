using System.IO;
using System.Net.Http;
using PhotoAny.Models;

namespace PhotoAny.Services;

/// <summary>
/// Downloads the pictures listed by the web image import dialog, for thumbnails, originals and
/// "save as". Every download goes through PublicNetworkAccessPolicy (each hop and each dialed
/// address is checked) and keeps to the browser import link's rules: the same request headers and
/// same-scheme Referer, the same 20 MiB limit and the same image types.
/// </summary>
public sealed class WebImageCrawlerService
{
    /// <summary>
    /// Covers redirects, headers and body together, like the browser import link's download.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Shared by every dialog of this run, so the thumbnails loaded four at a time reuse pooled
    /// connections. The policy's connect callback still checks every new socket.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = PublicNetworkAccessPolicy.CreateHttpClient();

    /// <summary>
    /// Downloads and decodes one picture. A decode width makes a thumbnail; none keeps the full
    /// size. Cancellation by the caller throws; every other failure comes back as a status with no
    /// image.
    /// </summary>
    public async Task<WebImageLoadResult> LoadImageAsync(
        Uri imageUri,
        int? thumbnailDecodeWidth = null,
        Uri? sourcePageUri = null,
        CancellationToken cancellationToken = default)
    {
        var download = await DownloadImageBytesAsync(imageUri, sourcePageUri, cancellationToken).ConfigureAwait(false);
        if (!download.IsSuccess || download.Bytes is null)
        {
            return new WebImageLoadResult(null, download.Status);
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var stream = new MemoryStream(download.Bytes, writable: false);
        if (!ImageSafetyPolicy.TryDecodeStream(stream, thumbnailDecodeWidth, out var image, out var safetyMessage) || image is null)
        {
            AppLogService.Info($"Web image decode failed. Host={imageUri.Host}; Reason={safetyMessage}");
            return new WebImageLoadResult(null, WebImageLoadStatus.DecodeFailed);
        }

        // Decoded off the UI thread, so the image is frozen before the dialog's thread uses it.
        if (image.CanFreeze && !image.IsFrozen)
        {
            image.Freeze();
        }

        return new WebImageLoadResult(image, WebImageLoadStatus.Loaded);
    }

    /// <summary>
    /// Downloads the bytes as served. ContentType is the response's media type, which may be null
    /// when the address's extension alone identified the image.
    /// </summary>
    public async Task<WebImageBytesResult> DownloadImageBytesAsync(
        Uri imageUri,
        Uri? sourcePageUri,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(imageUri);

        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(DownloadTimeout);
            var effectiveToken = timeoutCts.Token;

            using var response = await PublicNetworkAccessPolicy.SendGetWithRedirectsAsync(
                SharedHttpClient,
                imageUri,
                targetUri => BrowserImportProtocolService.CreateImageRequest(targetUri, sourcePageUri),
                effectiveToken).ConfigureAwait(false);
            var rawResponse = response.Response;
            if (!rawResponse.IsSuccessStatusCode)
            {
                AppLogService.Info($"Web image download failed. HTTP={(int)rawResponse.StatusCode}; Host={imageUri.Host}");
                return Failure(WebImageLoadStatus.Failed);
            }

            var mediaType = rawResponse.Content.Headers.ContentType?.MediaType;
            // Judged by the final address after redirects, as the browser import link does.
            if (!BrowserImportProtocolService.TryResolveExtension(response.FinalUri, mediaType, out _))
            {
                AppLogService.Info($"Web image rejected unsupported content type. Type={mediaType ?? "unknown"}; Host={imageUri.Host}");
                return Failure(WebImageLoadStatus.UnsupportedFormat);
            }

            if (rawResponse.Content.Headers.ContentLength > BrowserImportProtocolService.MaxImageBytes)
            {
                AppLogService.Info($"Web image rejected oversized response. Bytes={rawResponse.Content.Headers.ContentLength}; Host={imageUri.Host}");
                return Failure(WebImageLoadStatus.TooLarge);
            }

            await using var source = await rawResponse.Content.ReadAsStreamAsync(effectiveToken).ConfigureAwait(false);
            using var body = new MemoryStream();
            var buffer = new byte[81920];
            long total = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), effectiveToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                total += read;
                // Checked before the chunk is kept, so no more than the limit is ever held.
                if (total > BrowserImportProtocolService.MaxImageBytes)
                {
                    AppLogService.Info($"Web image rejected oversized stream. Bytes={total}; Host={imageUri.Host}");
                    return Failure(WebImageLoadStatus.TooLarge);
                }

                body.Write(buffer, 0, read);
            }

            if (total == 0)
            {
                AppLogService.Info($"Web image download returned an empty body. Host={imageUri.Host}");
                return Failure(WebImageLoadStatus.Failed);
            }

            return new WebImageBytesResult(true, body.ToArray(), mediaType, WebImageLoadStatus.Loaded);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the download's own time limit ends here; a cancellation by the caller is
            // rethrown so the dialog can tell it apart.
            AppLogService.Info($"Web image download timed out. Host={imageUri.Host}");
            return Failure(WebImageLoadStatus.Timeout);
        }
        catch (HttpRequestException exception)
        {
            // Refused addresses, redirect limits, DNS and connection errors all arrive as this type.
            AppLogService.Info($"Web image download refused or failed. Type={exception.GetType().Name}; Host={imageUri.Host}");
            return Failure(WebImageLoadStatus.Failed);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            AppLogService.Error($"Web image download failed. Host={imageUri.Host}", exception);
            return Failure(WebImageLoadStatus.Failed);
        }
    }

    private static WebImageBytesResult Failure(WebImageLoadStatus status) => new(false, null, null, status);
}
