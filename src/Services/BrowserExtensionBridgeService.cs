using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PhotoAny.Services;

/// <summary>
/// Lets a browser extension hand the running program an image without going through the
/// photoany:// link. It listens on the loopback address only, at http://127.0.0.1:27384/, and takes
/// one request shape:
///   POST /import?url=&lt;image address&gt;&amp;page=&lt;page address&gt;
/// The query is the same as the link's, and it is read by BrowserImportProtocolService.TryParse,
/// so the bridge accepts exactly the addresses the link accepts. The image is downloaded through
/// the link's own download, handed to the import delegate and the temporary file deleted.
/// Answers carry no body: 204 imported, 400 bad request or refused address, 403 refused origin or
/// not authorized, 404 other path, 405 other method, 413 body too large, 422 nothing imported,
/// 500 import error, 502 download failed.
/// </summary>
public sealed class BrowserExtensionBridgeService : IDisposable
{
    /// <summary>
    /// Fixed, so the extension knows where to call. Below the ephemeral port ranges of Windows and
    /// Linux, so outgoing connections never hold it.
    /// </summary>
    internal const int Port = 27384;
    internal const string ImportPath = "/import";
    private const int MaxHeaderBytes = 8 * 1024;
    private const int MaxBodyBytes = 16 * 1024;
    private static readonly TimeSpan HeaderReadTimeout = TimeSpan.FromSeconds(5);

    private readonly Func<string, Task<int>> _importDownloadedFile;
    private readonly Func<bool> _isAuthorized;
    private readonly Action _showAccessGate;
    private readonly object _sync = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _lifetimeCts;
    private bool _disposed;

    public BrowserExtensionBridgeService(
        Func<string, Task<int>> importDownloadedFile,
        Func<bool> isAuthorized,
        Action showAccessGate)
    {
        _importDownloadedFile = importDownloadedFile ?? throw new ArgumentNullException(nameof(importDownloadedFile));
        _isAuthorized = isAuthorized ?? throw new ArgumentNullException(nameof(isAuthorized));
        _showAccessGate = showAccessGate ?? throw new ArgumentNullException(nameof(showAccessGate));
    }

    /// <summary>
    /// Starts listening. A port already taken or any other start failure is logged and returns
    /// false; the program runs on without the bridge. Calling it again while running returns true.
    /// </summary>
    public bool TryStart()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return false;
            }

            if (_listener is not null)
            {
                return true;
            }

            var listener = new TcpListener(IPAddress.Loopback, Port);
            try
            {
                listener.Start();
            }
            catch (Exception exception)
            {
                listener.Stop();
                AppLogService.Error($"Browser extension bridge could not start. Port={Port}", exception);
                return false;
            }

            _listener = listener;
            _lifetimeCts = new CancellationTokenSource();
            _ = AcceptLoopAsync(listener, _lifetimeCts.Token);
            AppLogService.Info($"Browser extension bridge listening. Port={Port}");
            return true;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _lifetimeCts?.Cancel();
            _listener?.Stop();
            _lifetimeCts?.Dispose();
            _listener = null;
            _lifetimeCts = null;
        }
    }

    /// <summary>
    /// Requests are served one at a time, so a burst from the extension cannot start many
    /// downloads at once; waiting connections queue in the listener's backlog.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException ||
                cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException exception)
            {
                AppLogService.Info($"Browser extension bridge accept failed. Error={exception.SocketErrorCode}");
                continue;
            }

            using (client)
            {
                try
                {
                    await HandleClientAsync(client, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
                {
                    AppLogService.Info($"Browser extension bridge request dropped. Type={exception.GetType().Name}");
                }
                catch (Exception exception)
                {
                    AppLogService.Error("Browser extension bridge request failed.", exception);
                }
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        var stream = client.GetStream();
        BridgeRequest? request;
        using (var headerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            headerCts.CancelAfter(HeaderReadTimeout);
            request = await ReadRequestAsync(stream, headerCts.Token).ConfigureAwait(false);
        }

        var status = request is null
            ? HttpStatusCode.BadRequest
            : await ProcessAsync(request, cancellationToken).ConfigureAwait(false);
        await WriteResponseAsync(stream, status, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpStatusCode> ProcessAsync(BridgeRequest request, CancellationToken cancellationToken)
    {
        if (request.BodyTooLarge)
        {
            return HttpStatusCode.RequestEntityTooLarge;
        }

        var queryIndex = request.Target.IndexOf('?');
        var path = queryIndex >= 0 ? request.Target[..queryIndex] : request.Target;
        if (!string.Equals(path, ImportPath, StringComparison.OrdinalIgnoreCase))
        {
            return HttpStatusCode.NotFound;
        }

        if (!string.Equals(request.Method, "POST", StringComparison.Ordinal))
        {
            return HttpStatusCode.MethodNotAllowed;
        }

        // A web page can also reach a loopback port; its requests carry an http(s) or "null"
        // Origin. Only requests with no Origin or an extension's own (chrome-extension://,
        // moz-extension:// and the like) get through, and a refused page does not raise the gate.
        if (request.Headers.TryGetValue("Origin", out var origin) && !IsExtensionOrigin(origin))
        {
            AppLogService.Info("Browser extension bridge refused a request from a web page origin.");
            return HttpStatusCode.Forbidden;
        }

        if (!_isAuthorized())
        {
            AppLogService.Info("Browser extension bridge refused a request while not authorized.");
            _showAccessGate();
            return HttpStatusCode.Forbidden;
        }

        // The query is read as the photoany://import link would be, with the same address rules.
        var link = $"{BrowserImportProtocolService.Scheme}://{BrowserImportProtocolService.ImportHost}" +
            (queryIndex >= 0 ? request.Target[queryIndex..] : string.Empty);
        if (!BrowserImportProtocolService.TryParse(link, out var importRequest) || importRequest is null)
        {
            AppLogService.Info("Browser extension bridge refused an invalid or non-public image address.");
            return HttpStatusCode.BadRequest;
        }

        var tempPath = await BrowserImportProtocolService
            .DownloadToTemporaryFileAsync(importRequest, cancellationToken)
            .ConfigureAwait(false);
        if (tempPath is null)
        {
            return HttpStatusCode.BadGateway;
        }

        try
        {
            var importedCount = await _importDownloadedFile(tempPath).ConfigureAwait(false);
            AppLogService.Info($"Browser extension import finished. Imported={importedCount}; Host={importRequest.ImageUri.Host}");
            return importedCount > 0 ? HttpStatusCode.NoContent : HttpStatusCode.UnprocessableEntity;
        }
        catch (Exception exception)
        {
            AppLogService.Error("Browser extension import failed.", exception);
            return HttpStatusCode.InternalServerError;
        }
        finally
        {
            BrowserImportProtocolService.TryDelete(tempPath);
        }
    }

    private static bool IsExtensionOrigin(string origin)
    {
        var schemeEnd = origin.IndexOf("://", StringComparison.Ordinal);
        return schemeEnd > 0 && origin[..schemeEnd].EndsWith("-extension", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the request line and headers (at most 8 KiB) and drains a declared body of at most
    /// 16 KiB, which the bridge does not use; reading it lets the connection close cleanly. Returns
    /// null for anything that is not a plain HTTP/1.x request.
    /// </summary>
    private static async Task<BridgeRequest?> ReadRequestAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[MaxHeaderBytes];
        var length = 0;
        var headerEnd = -1;
        while (headerEnd < 0)
        {
            if (length == buffer.Length)
            {
                return null;
            }

            var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return null;
            }

            length += read;
            headerEnd = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
        }

        var lines = Encoding.ASCII.GetString(buffer, 0, headerEnd).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 ||
            !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal) ||
            !requestLine[1].StartsWith('/'))
        {
            return null;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var separator = line.IndexOf(':');
            if (separator <= 0)
            {
                return null;
            }

            headers[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }

        long bodyLength = 0;
        if (headers.ContainsKey("Transfer-Encoding") ||
            (headers.TryGetValue("Content-Length", out var declaredLength) &&
             (!long.TryParse(declaredLength, out bodyLength) || bodyLength < 0)))
        {
            return null;
        }

        var bodyTooLarge = bodyLength > MaxBodyBytes;
        var remaining = bodyTooLarge ? 0 : bodyLength - (length - headerEnd - 4);
        while (remaining > 0)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            remaining -= read;
        }

        return new BridgeRequest(requestLine[0], requestLine[1], headers, bodyTooLarge);
    }

    private static async Task WriteResponseAsync(NetworkStream stream, HttpStatusCode status, CancellationToken cancellationToken)
    {
        var allow = status == HttpStatusCode.MethodNotAllowed ? "Allow: POST\r\n" : string.Empty;
        var response = $"HTTP/1.1 {(int)status} {status}\r\n{allow}Content-Length: 0\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(response), cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private sealed record BridgeRequest(string Method, string Target, IReadOnlyDictionary<string, string> Headers, bool BodyTooLarge);
}
