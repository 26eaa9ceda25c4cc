using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using PhotoAny.Services;
using Xunit;

namespace PhotoAny.Tests;

/// <summary>
/// The browser import link, the browser extension bridge and the web image downloads. Nothing here
/// reaches the internet: every address is refused before a request, and a loopback listener stands
/// for the image host to show that no request left.
/// </summary>
public class WebImportTests
{
    private static string ImportQuery(string imageAddress) => "?url=" + Uri.EscapeDataString(imageAddress);

    [Fact]
    public void TryParse_AcceptsAWellFormedImportLink()
    {
        var link = "photoany://import" + ImportQuery("https://images.example.com/cat.png?size=large") +
            "&page=" + Uri.EscapeDataString("https://example.com/gallery");

        Assert.True(BrowserImportProtocolService.TryParse(link, out var request));

        Assert.Equal(new Uri("https://images.example.com/cat.png?size=large"), request!.ImageUri);
        Assert.Equal(new Uri("https://example.com/gallery"), request.PageUri);
    }

    [Fact]
    public void TryParse_RejectsAnImageAddressThatIsNotPublic_AndDropsSuchAPage()
    {
        string[] refused =
        [
            "http://localhost/cat.png",
            "http://photos.localhost/cat.png",
            $"http://{Environment.MachineName}/cat.png",
            "http://127.0.0.1:8080/cat.png",
            "http://user@example.com/cat.png",
            "ftp://example.com/cat.png",
            "file:///C:/cat.png"
        ];
        foreach (var address in refused)
        {
            Assert.False(BrowserImportProtocolService.TryParse("photoany://import" + ImportQuery(address), out var request), address);
            Assert.Null(request);
        }

        Assert.False(BrowserImportProtocolService.TryParse("https://import" + ImportQuery("https://example.com/cat.png"), out _));
        Assert.True(BrowserImportProtocolService.TryParse(
            "photoany://import" + ImportQuery("https://example.com/cat.png") + "&page=" + Uri.EscapeDataString("http://localhost/"),
            out var kept));
        Assert.Null(kept!.PageUri);
    }

    [Fact]
    public async Task Crawler_RefusesANonPublicAddressBeforeAnyDownload()
    {
        var imageHost = new TcpListener(IPAddress.Loopback, 0);
        imageHost.Start();
        try
        {
            var port = ((IPEndPoint)imageHost.LocalEndpoint).Port;
            var crawler = new WebImageCrawlerService();
            foreach (var address in new[] { $"http://127.0.0.1:{port}/cat.png", "http://localhost/cat.png" })
            {
                var result = await crawler.DownloadImageBytesAsync(new Uri(address), new Uri("https://example.com/"), CancellationToken.None);

                Assert.False(result.IsSuccess, address);
                Assert.Null(result.Bytes);
                Assert.Equal(WebImageLoadStatus.Failed, result.Status);
            }

            Assert.False(imageHost.Pending());
        }
        finally
        {
            imageHost.Stop();
        }
    }

    private sealed class BridgeProbe
    {
        private int _imports;
        private int _gates;

        public BridgeProbe(bool authorized)
        {
            Bridge = new BrowserExtensionBridgeService(
                _ =>
                {
                    Interlocked.Increment(ref _imports);
                    return Task.FromResult(1);
                },
                () => authorized,
                () => Interlocked.Increment(ref _gates));
        }

        public BrowserExtensionBridgeService Bridge { get; }
        public int Imports => Volatile.Read(ref _imports);
        public int Gates => Volatile.Read(ref _gates);

        public static async Task<HttpStatusCode> SendAsync(HttpMethod method, string pathAndQuery, string? origin = null)
        {
            using var client = new HttpClient(new SocketsHttpHandler { UseProxy = false });
            using var request = new HttpRequestMessage(method, $"http://127.0.0.1:{BrowserExtensionBridgeService.Port}{pathAndQuery}");
            if (origin is not null)
            {
                request.Headers.TryAddWithoutValidation("Origin", origin);
            }

            using var response = await client.SendAsync(request);
            return response.StatusCode;
        }
    }

    [Fact]
    public async Task Bridge_RefusesWhileNotAuthorized_AndShowsTheGate()
    {
        var probe = new BridgeProbe(authorized: false);
        using var bridge = probe.Bridge;
        Assert.True(bridge.TryStart());

        var status = await BridgeProbe.SendAsync(HttpMethod.Post, "/import" + ImportQuery("https://images.example.com/cat.png"), "chrome-extension://abcdefghijklmnop");

        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal(1, probe.Gates);
        Assert.Equal(0, probe.Imports);
    }

    [Fact]
    public async Task DownloadPolicy_RefusesAPrivateAddressLiteral_AndPassesAPublicOne()
    {
        // An IP literal passes the link's syntax check, so the address ranges alone decide.
        foreach (var address in new[] { "http://10.0.0.1/cat.png", "http://192.168.1.5/cat.png", "http://[::ffff:172.16.0.1]/cat.png" })
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => PublicNetworkAccessPolicy.ValidateUriAsync(new Uri(address), CancellationToken.None));
        }

        await PublicNetworkAccessPolicy.ValidateUriAsync(new Uri("http://93.184.215.14/cat.png"), CancellationToken.None);
    }

    [Fact]
    public async Task Bridge_RefusesWebPagesAndOtherRequests_WithoutRaisingTheGate()
    {
        var probe = new BridgeProbe(authorized: false);
        using var bridge = probe.Bridge;
        Assert.True(bridge.TryStart());
        var import = "/import" + ImportQuery("https://images.example.com/cat.png");

        Assert.Equal(HttpStatusCode.Forbidden, await BridgeProbe.SendAsync(HttpMethod.Post, import, "https://example.com"));
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await BridgeProbe.SendAsync(HttpMethod.Get, import));
        Assert.Equal(HttpStatusCode.NotFound, await BridgeProbe.SendAsync(HttpMethod.Post, "/other"));

        Assert.Equal(0, probe.Gates);
        Assert.Equal(0, probe.Imports);
    }
}
