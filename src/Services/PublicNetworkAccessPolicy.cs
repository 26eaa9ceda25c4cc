/*
 * Limits outbound HTTP for webpage import to public hosts on standard ports. A URI first passes
 * syntax checks (http or https, no user info, not a local or machine name, standard port), then
 * every resolved address must lie outside the blocked IPv4 and IPv6 ranges. Clients from
 * CreateHttpClient repeat the address check at connect time and dial only checked addresses, while
 * SendGetWithRedirectsAsync follows redirects by hand and validates each hop. A connection to an
 * endpoint other than the request's host is allowed only when it matches the system proxy
 * configuration. ValidatedHttpResponse hands the final response and URI to the caller.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace PhotoAny.Services;

/// <summary>
/// Pairs a response whose headers have been read with the URI that produced it after redirects; the
/// holder owns the response, and disposing this disposes it.
/// </summary>
internal sealed class ValidatedHttpResponse : IDisposable
{
    internal ValidatedHttpResponse(HttpResponseMessage response, Uri finalUri)
    {
        Response = response;
        FinalUri = finalUri;
    }

    internal HttpResponseMessage Response { get; }
    internal Uri FinalUri { get; }

    public void Dispose() => Response.Dispose();
}

internal static class PublicNetworkAccessPolicy
{
    /// <summary>
    /// With the limit at 5, one call issues at most six requests: the initial one and five
    /// redirected ones.
    /// </summary>
    internal const int MaxRedirects = 5;
    internal const int HttpPort = 80;
    internal const int HttpsPort = 443;

    // Probe URLs passed only to the system proxy configuration; neither URL is requested.
    private static readonly Uri[] ProxyDiscoveryUris =
    [
        new("https://example.com/"),
        new("http://example.com/")
    ];

    /// <summary>
    /// Built once per process on first use. The machine name is always present; the DNS host name
    /// is added only when that lookup succeeds, and comparisons ignore case.
    /// </summary>
    private static readonly Lazy<HashSet<string>> LocalHostNames = new(() =>
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Environment.MachineName };
        try
        {
            names.Add(Dns.GetHostName());
        }
        catch (SocketException exception)
        {
            AppLogService.Info($"Local hostname lookup failed. Type={exception.GetType().Name}");
        }

        return names;
    });

    /// <summary>
    /// Rejects the host if DNS returns nothing or if any one of its addresses is blocked, not only
    /// when all of them are; literal IP hosts skip DNS.
    /// </summary>
    internal static async Task ValidateUriAsync(Uri uri, CancellationToken cancellationToken)
    {
	    ValidateUriSyntax(uri);
        var addresses = await ResolveAllAsync(uri.DnsSafeHost, cancellationToken).ConfigureAwait(false);
        if (addresses.Length == 0 || addresses.Any(IsBlockedAddress))
        {
            throw new HttpRequestException("The destination is not a permitted public Internet address.");
        }
    }

    /// <summary>
    /// Redirects are off so SendGetWithRedirectsAsync can validate each hop itself, and cookies are
    /// off so no cookie state carries between requests.
    /// </summary>
    internal static HttpClient CreateHttpClient()
    {
        // ConnectCallback supplies a newly dialed socket, so every pooled HTTP/1.1
        // or HTTP/2 connection (including reconnects after idle expiry) is resolved
        // through the same public-address validation path used by the initial URL.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
	        ConnectCallback = ConnectToValidatedAddressAsync,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            MaxConnectionsPerServer = 6,
            UseCookies = false
        };

        // With an infinite client timeout, callers end slow requests through the cancellation
        // token.
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// Each hop is validated before it is sent, and requestFactory builds a fresh request for every
    /// hop. Responses that are not redirects are returned whatever their status, with only the
    /// headers read. Example: after five redirects, the sixth request at redirectCount 5 is
    /// returned if it is final; if it redirects again, the check below throws.
    /// </summary>
    internal static async Task<ValidatedHttpResponse> SendGetWithRedirectsAsync(HttpClient client, Uri initialUri, Func<Uri, HttpRequestMessage> requestFactory, CancellationToken cancellationToken)
    {
        var current = initialUri;
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var redirectCount = 0; redirectCount <= MaxRedirects; redirectCount++)
        {
            await ValidateUriAsync(current, cancellationToken).ConfigureAwait(false);
	        // Visited URIs compare case-insensitively by AbsoluteUri, so a hop back to any earlier
	        // URI throws.
	        if (!visited.Add(current.AbsoluteUri)) throw new HttpRequestException("A redirect loop was blocked.");

            HttpResponseMessage response;
            using (var httpRequest = requestFactory(current))
            {
                response = await client.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (!IsRedirect(response.StatusCode)) return new ValidatedHttpResponse(response, current);

                var location = response.Headers.Location;
                response.Dispose();
                if (location is null || redirectCount == MaxRedirects) throw new HttpRequestException("The redirect limit was exceeded or Location was missing.");
                // A relative Location is resolved against the current URI.
                if (!location.IsAbsoluteUri && !Uri.TryCreate(current, location, out location)) throw new HttpRequestException("The redirect target was invalid.");
                current = location;
            }
        }

        throw new HttpRequestException("The redirect limit was exceeded.");
    }

    /// <summary>
    /// Checks syntax only, without DNS; any exception, including one from a relative URI, yields
    /// false.
    /// </summary>
    internal static bool IsSyntacticallyAllowed(Uri uri)
    {
        try
        {
	        if (uri is null) return false;
	        ValidateUriSyntax(uri);
	        return true;
        }
        catch
        {
	        return false;
        }
    }

    private static void ValidateUriSyntax(Uri uri)
    {
        // Trailing dots are trimmed so a fully qualified form such as "localhost." matches the
        // name checks.
        var host = uri.DnsSafeHost.TrimEnd('.');
        // The path is unescaped first, so an encoded asterisk is rejected like a literal one.
        var decodedPath = Uri.UnescapeDataString(uri.AbsolutePath);
        var invalid = !uri.IsAbsoluteUri || uri.IsFile ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            !string.IsNullOrEmpty(uri.UserInfo) || string.IsNullOrWhiteSpace(uri.DnsSafeHost) ||
            uri.HostNameType == UriHostNameType.Unknown ||
            host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
            LocalHostNames.Value.Contains(host) || decodedPath.Contains('*');
        if (invalid) throw new HttpRequestException("The URL is not permitted for webpage import.");

        // An explicit port must equal the scheme's standard one: https with 443 passes, while
        // https with 8443 throws.
        var expectedPort = uri.Scheme == Uri.UriSchemeHttps ? HttpsPort : HttpPort;
        if (!uri.IsDefaultPort && uri.Port != expectedPort)
        {
            throw new HttpRequestException("Only standard HTTP and HTTPS ports are permitted.");
        }
    }

    /// <summary>
    /// Called for every new pooled connection. The host is the endpoint being dialled, which is the
    /// proxy's host when a proxy is used. Addresses are tried in resolver order and the first
    /// connected socket is returned, owned by the stream; only socket errors move on to the next
    /// address, so cancellation stops the loop.
    /// </summary>
    private static async ValueTask<Stream> ConnectToValidatedAddressAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var addresses = await ResolveAllAsync(context.DnsEndPoint.Host, cancellationToken).ConfigureAwait(false);
        if (addresses.Length == 0 || addresses.Any(IsBlockedAddress)) throw new HttpRequestException("The connection destination was not public.");

        if (IsProxyConnection(context) && !await IsConfiguredProxyEndpointAsync(context, addresses, cancellationToken).ConfigureAwait(false))
        {
            throw new HttpRequestException("The proxy endpoint was not public.");
        }

        SocketException? lastSocketException = null;
        foreach (var address in addresses)
        {
            Socket? socket = null;
            try
            {
                socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };
                await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (SocketException exception)
            {
                lastSocketException = exception;
                socket?.Dispose();
            }
        }

        throw new HttpRequestException("Unable to connect to the public destination.", lastSocketException);
    }

    /// <summary>
    /// Treats any mismatch between the request's host or effective port and the dialled endpoint as
    /// a proxy connection. Example: an https URI without a port means 443, so dialling port 8080
    /// counts as a proxy.
    /// </summary>
    private static bool IsProxyConnection(SocketsHttpConnectionContext context)
    {
        var requestUri = context.InitialRequestMessage?.RequestUri;
        if (requestUri is null) return false;

        var requestPort = requestUri.IsDefaultPort
            ? requestUri.Scheme == Uri.UriSchemeHttps ? HttpsPort : HttpPort
            : requestUri.Port;

        return requestPort != context.DnsEndPoint.Port ||
            !string.Equals(requestUri.DnsSafeHost.TrimEnd('.'), context.DnsEndPoint.Host.TrimEnd('.'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts the endpoint only if the system proxy for one of the probe URIs has the same port
    /// and resolves to an address shared with the connection. That proxy must not be bypassed,
    /// null, or the probe itself. The listed exception types, including DNS failures from
    /// ResolveAllAsync, are logged and give false; others propagate.
    /// </summary>
    private static async Task<bool> IsConfiguredProxyEndpointAsync(SocketsHttpConnectionContext context, IReadOnlyCollection<IPAddress> connectionAddresses, CancellationToken cancellationToken)
    {
        try
        {
            var proxy = HttpClient.DefaultProxy;
            foreach (var probe in ProxyDiscoveryUris)
            {
                if (proxy.IsBypassed(probe)) continue;

                var proxyUri = proxy.GetProxy(probe);
                if (proxyUri is null || proxyUri.Equals(probe) || proxyUri.Port != context.DnsEndPoint.Port) continue;

                var proxyAddresses = await ResolveAllAsync(proxyUri.DnsSafeHost, cancellationToken).ConfigureAwait(false);
                if (connectionAddresses.Any(connectionAddress => proxyAddresses.Any(proxyAddress => AddressesEqual(connectionAddress, proxyAddress))))
                {
                    return true;
                }
            }
        }
        catch (Exception exception) when (exception is UriFormatException or InvalidOperationException or NotSupportedException or HttpRequestException)
        {
            AppLogService.Info($"Configured proxy endpoint discovery failed. Type={exception.GetType().Name}");
        }

        return false;
    }

    /// <summary>
    /// IPv4-mapped IPv6 addresses are unwrapped so a mapped address equals its plain IPv4 form.
    /// </summary>
    private static bool AddressesEqual(IPAddress first, IPAddress second)
    {
        if (first.IsIPv4MappedToIPv6) first = first.MapToIPv4();
        if (second.IsIPv4MappedToIPv6) second = second.MapToIPv4();
        return first.Equals(second);
    }

    /// <summary>
    /// DNS failures are wrapped in HttpRequestException so callers handle one exception type;
    /// cancellation is not caught.
    /// </summary>
    private static async Task<IPAddress[]> ResolveAllAsync(string host, CancellationToken cancellationToken)
    {
        if (IPAddress.TryParse(host, out var literalAddress)) return [literalAddress];
        try { return await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is SocketException or ArgumentException)
        {
            throw new HttpRequestException("DNS resolution failed for the webpage import destination.", exception);
        }
    }

    /// <summary>
    /// Status codes 304 and 305 are not treated as redirects and come back as final responses.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode statusCode)
    {
        var status = (int)statusCode;
        return status is 300 or 301 or 302 or 303 or 307 or 308;
    }

    private static bool IsBlockedAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            var first = bytes[0];
            var second = bytes[1];
            return first is 0 or 10 or 127 ||
                (first == 100 && second is >= 64 and <= 127) ||
                (first == 169 && second == 254) ||
                (first == 172 && second is >= 16 and <= 31) ||
                (first == 192 && second == 0 && bytes[2] == 0) ||
                (first == 192 && second == 0 && bytes[2] == 2) ||
                (first == 192 && second == 88 && bytes[2] == 99) ||
                (first == 192 && second == 168) ||
                (first == 198 && second is 18 or 19) ||
                (first == 198 && second == 51 && bytes[2] == 100) ||
                (first == 203 && second == 0 && bytes[2] == 113) || first >= 224;
        }

        if (address.AddressFamily != AddressFamily.InterNetworkV6) return true;

        var ipv6 = address.GetAddressBytes();
        // (ipv6[0] & 0xe0) != 0x20 blocks every address whose top three bits are not 001; a first
        // byte of 0xfd hits the 0xfc test because 0xfd & 0xfe is 0xfc.
        return address.Equals(IPAddress.IPv6None) || address.Equals(IPAddress.IPv6Loopback) ||
            address.IsIPv6LinkLocal || address.IsIPv6Multicast || address.IsIPv6SiteLocal ||
            (ipv6[0] & 0xfe) == 0xfc || (ipv6[0] & 0xe0) != 0x20 ||
            IsPrefix(ipv6, [0x20, 0x01, 0x00, 0x00], 32) ||
            IsPrefix(ipv6, [0x20, 0x01, 0x0d, 0xb8], 32) ||
            IsPrefix(ipv6, [0x20, 0x01, 0x00, 0x02], 48) ||
            IsPrefix(ipv6, [0x20, 0x01, 0x00, 0x10], 28) ||
            IsPrefix(ipv6, [0x20, 0x02], 16);
    }

    /// <summary>
    /// Compares leading bits most significant first, so bits need not be a multiple of 8. With bits
    /// 28 the fourth byte is compared only on its high nibble, so 0x1f matches 0x10.
    /// </summary>
    private static bool IsPrefix(byte[] address, byte[] prefix, int bits)
    {
        for (var bit = 0; bit < bits; bit++)
        {
            var mask = 1 << (7 - bit % 8);
            if ((address[bit / 8] & mask) != (prefix[bit / 8] & mask)) return false;
        }

        return true;
    }
}
