using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoAny.Services;

internal static class BrowserImportProtocolService
{
    internal const string Scheme = "photoany";
    internal const string ImportHost = "import";
    /// <summary>
    /// The Content-Length check and the streaming count both use this cap: 20 × 1024 × 1024 =
    /// 20,971,520 bytes.
    /// </summary>
    internal const long MaxImageBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Keys compare case-insensitively, so "IMAGE/PNG" still maps to ".png". Aliases such as
    /// image/pjpeg collapse to one extension.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> MediaTypeExtensions =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["image/jpeg"] = ".jpg",
            ["image/pjpeg"] = ".jpg",
            ["image/png"] = ".png",
            ["image/x-png"] = ".png",
            ["image/gif"] = ".gif",
            ["image/webp"] = ".webp",
            ["image/bmp"] = ".bmp",
            ["image/x-ms-bmp"] = ".bmp"
        };

    /// <summary>
    /// Used only when the media type is missing or not in MediaTypeExtensions. ".jpeg" is accepted
    /// here but TryResolveExtension rewrites it to ".jpg".
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg",
            ".jpeg",
            ".png",
            ".gif",
            ".webp",
            ".bmp"
        };

    /// <summary>
    /// Best effort: any failure, including a registry access error, is logged and swallowed so that
    /// startup continues.
    /// </summary>
    internal static void TryRegisterForCurrentUser()
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            // Without a real executable path, no keys are written, so no launch command points at
            // nothing.
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                return;
            }

            using var protocolKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\photoany");
            protocolKey?.SetValue(string.Empty, "URL:PhotoAny Browser Import");
            // The empty "URL Protocol" value is what marks the key as a URL scheme handler for
            // Windows. The default value set above is only a display name.
            protocolKey?.SetValue("URL Protocol", string.Empty);

            using var iconKey = protocolKey?.CreateSubKey("DefaultIcon");
            iconKey?.SetValue(string.Empty, $"\"{executablePath}\",0");

            using var commandKey = protocolKey?.CreateSubKey(@"shell\open\command");
            commandKey?.SetValue(string.Empty, $"\"{executablePath}\" \"%1\"");
        }
        catch (Exception exception)
        {
            AppLogService.Error("PhotoAny browser import protocol registration failed.", exception);
        }
    }

    /// <summary>
    /// Accepts only absolute URIs whose scheme is "photoany" and host is "import", compared
    /// case-insensitively. The "url" query parameter must be an absolute URI that passes the
    /// policy's syntactic check. "page" is optional: if it is absent or fails the same checks, it
    /// becomes null instead of rejecting the request. On every false return, request is null.
    /// </summary>
    internal static bool TryParse(string argument, out ImportRequest? request)
    {
        request = null;
        if (string.IsNullOrWhiteSpace(argument) ||
            !Uri.TryCreate(argument.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, ImportHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Query keys match case-insensitively, and a repeated key keeps its last value.
        var parameters = ParseQuery(uri.Query);
        if (!parameters.TryGetValue("url", out var imageValue) ||
            !Uri.TryCreate(imageValue, UriKind.Absolute, out var imageUri) ||
            !PublicNetworkAccessPolicy.IsSyntacticallyAllowed(imageUri))
        {
            return false;
        }

        Uri? pageUri = null;
        if (parameters.TryGetValue("page", out var pageValue) &&
            Uri.TryCreate(pageValue, UriKind.Absolute, out var parsedPageUri) &&
            PublicNetworkAccessPolicy.IsSyntacticallyAllowed(parsedPageUri))
        {
            pageUri = parsedPageUri;
        }

        request = new ImportRequest(imageUri, pageUri);
        return true;
    }

    /// <summary>
    /// Returns the path of a new temp file holding the image, or null on an HTTP error status, an
    /// unsupported type, an oversized or empty body, or an HTTP, IO or cancellation exception.
    /// Other exception types propagate. The caller's token is linked with a 15-second limit, so
    /// either one cancels the whole download.
    /// </summary>
    internal static async Task<string?> DownloadToTemporaryFileAsync(
        ImportRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));
            var effectiveToken = timeoutCts.Token;

            using var httpClient = PublicNetworkAccessPolicy.CreateHttpClient();
            // Each redirect hop gets a fresh request from CreateImageRequest, which carries the
            // same page as the Referer candidate.
            using var response = await PublicNetworkAccessPolicy.SendGetWithRedirectsAsync(
                httpClient,
                request.ImageUri,
                targetUri => CreateImageRequest(targetUri, request.PageUri),
                effectiveToken).ConfigureAwait(false);
            var rawResponse = response.Response;
            if (!rawResponse.IsSuccessStatusCode)
            {
                AppLogService.Info(
                    $"Browser image import failed. HTTP={(int)rawResponse.StatusCode}; Host={request.ImageUri.Host}");
                return null;
            }

            var mediaType = rawResponse.Content.Headers.ContentType?.MediaType;
            // Uses the address after redirects. A link that redirects to a ".png" path can
            // therefore still be named by that extension when the type header is missing.
            if (!TryResolveExtension(response.FinalUri, mediaType, out var extension))
            {
                AppLogService.Info($"Browser image import rejected unsupported content type. Type={mediaType ?? "unknown"}");
                return null;
            }

            // Rejects early on the declared length. A missing header (null) passes this check, and
            // the streaming count below catches oversized bodies instead.
            if (rawResponse.Content.Headers.ContentLength > MaxImageBytes)
            {
                AppLogService.Info($"Browser image import rejected oversized response. Bytes={rawResponse.Content.Headers.ContentLength}");
                return null;
            }

            // A GUID-based name opened with FileMode.CreateNew means a name clash raises
            // IOException instead of overwriting an existing file.
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"photoany-browser-{Guid.NewGuid():N}{extension}");
            await using var source = await rawResponse.Content
                .ReadAsStreamAsync(effectiveToken).ConfigureAwait(false);
            await using var destination = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true);

            var buffer = new byte[81920];
            long total = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), effectiveToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                total += read;
                // The limit itself is allowed: 256 full reads of 81,920 bytes reach exactly
                // 20,971,520 bytes and pass, and one more byte is rejected.
                if (total > MaxImageBytes)
                {
                    // The file was opened with FileShare.None, so the handle is closed first for
                    // the delete to succeed.
                    destination.Close();
                    TryDelete(tempPath);
                    AppLogService.Info($"Browser image import rejected oversized stream. Bytes={total}");
                    return null;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), effectiveToken)
                    .ConfigureAwait(false);
            }

            // An empty body gives no usable image, so the zero-byte file is removed and null is
            // returned.
            if (total == 0)
            {
                destination.Close();
                TryDelete(tempPath);
                return null;
            }

            return tempPath;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or OperationCanceledException)
        {
            AppLogService.Error("Browser image import download failed.", exception);
            return null;
        }
    }

    /// <summary>
    /// Builds the GET for one hop of an image download; the web image import dialog's downloads use
    /// it too.
    /// </summary>
    internal static HttpRequestMessage CreateImageRequest(Uri targetUri, Uri? pageUri)
    {
        var httpRequest = new HttpRequestMessage(HttpMethod.Get, targetUri);
        httpRequest.Headers.Accept.ParseAdd(
            "image/avif,image/webp,image/png,image/jpeg,image/gif,image/bmp;q=0.9,*/*;q=0.1");
        httpRequest.Headers.UserAgent.ParseAdd(
            "PhotoAny/1.0 BrowserImport");

        if (pageUri is not null &&
            string.Equals(pageUri.Scheme, targetUri.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            httpRequest.Headers.Referrer = pageUri;
        }

        return httpRequest;
    }

    /// <summary>
    /// Silently ignores blank paths, missing files and delete errors, so cleanup code can call it
    /// without checks.
    /// </summary>
    internal static void TryDelete(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The Content-Type media type wins when it is mapped. Otherwise the lowercased extension of
    /// the URI path is tried. Example: with application/octet-stream and a path ending in
    /// "/photo.JPEG", the result is ".jpeg", which is then normalized to ".jpg". On false,
    /// extension is empty.
    /// </summary>
    internal static bool TryResolveExtension(Uri finalUri, string? mediaType, out string extension)
    {
        if (!string.IsNullOrWhiteSpace(mediaType) &&
            MediaTypeExtensions.TryGetValue(mediaType, out extension!))
        {
            return true;
        }

        extension = Path.GetExtension(finalUri.AbsolutePath).ToLowerInvariant();
        if (SupportedExtensions.Contains(extension))
        {
            if (extension is ".jpeg")
            {
                extension = ".jpg";
            }

            return true;
        }

        extension = string.Empty;
        return false;
    }

    /// <summary>
    /// Splits on '&amp;', turns '+' into a space before percent-decoding, and treats a pair without
    /// '=' as a key with an empty value. For example, "?url=a%2Fb&amp;x" gives url → "a/b" and x →
    /// "".
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split(
                     '&',
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = pair.IndexOf('=');
            var rawKey = separatorIndex >= 0 ? pair[..separatorIndex] : pair;
            var rawValue = separatorIndex >= 0 ? pair[(separatorIndex + 1)..] : string.Empty;
            var key = Uri.UnescapeDataString(rawKey.Replace('+', ' '));
            var value = Uri.UnescapeDataString(rawValue.Replace('+', ' '));
            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// The image address to fetch, plus the optional page that CreateImageRequest may send as
    /// Referer.
    /// </summary>
    internal sealed record ImportRequest(Uri ImageUri, Uri? PageUri);
}
