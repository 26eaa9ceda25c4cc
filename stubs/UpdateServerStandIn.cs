// STAND-IN, NOT PART OF THE PROGRAM: an update server on loopback HTTPS.
// Serves a release manifest in the shape UpdateCheckService reads (latestVersion, downloadUrl,
// sha256, fileSizeBytes, minSupportedVersion, releaseNotes, forceUpdate) at ManifestPath, worked out
// from the installer file and version it is given (size and SHA-256 computed from the file when the
// stand-in starts), and the installer file itself at InstallerPath (read from disk per request).
// Any other path gets 404. Its TLS certificate (CN=127.0.0.1, SAN 127.0.0.1 and localhost) is made
// for this run and trusted for it by adding it to the current user's Root certificate store, which
// .NET's chain building honours on Linux; Dispose removes it again. Tests point HOME at a temporary
// folder first, so the store they change is not the real profile's. On Windows adding to that store
// asks the user for confirmation. update_settings.json beside this file points the update settings
// at https://127.0.0.1:48443; tests start the stand-in on a free loopback port and put that port in
// instead.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PhotoAny.Stubs;

public sealed class UpdateServerStandIn : IDisposable
{
    public const string DefaultAuthority = "127.0.0.1:48443";
    public const string ManifestPath = "/updates/photoany_windows_buyout.json";
    public const string InstallerPath = "/download/windows/PhotoAnySetup.exe";

    private readonly string _installerFile;
    private readonly byte[] _manifest;
    private readonly X509Certificate2 _serverCertificate;
    private readonly X509Certificate2 _trustedCertificate;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public UpdateServerStandIn(string installerFile, string version, string? minSupportedVersion = null)
    {
        _installerFile = installerFile;
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;

        byte[] installer = File.ReadAllBytes(installerFile);
        _manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            latestVersion = version,
            displayVersion = version,
            downloadUrl = InstallerUrl,
            releaseNotes = "Stand-in release " + version + ".",
            forceUpdate = false,
            sha256 = Convert.ToHexString(SHA256.HashData(installer)),
            fileSizeBytes = installer.LongLength,
            minSupportedVersion = minSupportedVersion ?? string.Empty
        });

        (_serverCertificate, _trustedCertificate) = CreateCertificate();
        using (X509Store store = new(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_trustedCertificate);
        }

        _loop = Task.Run(ServeAsync);
    }

    private int Port { get; }

    public string Authority => $"127.0.0.1:{Port}";

    public string InstallerUrl => $"https://{Authority}{InstallerPath}";

    private static (X509Certificate2 Server, X509Certificate2 PublicOnly) CreateCertificate()
    {
        using RSA key = RSA.Create(2048);
        CertificateRequest request = new("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder names = new();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        return (X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null),
            X509CertificateLoader.LoadCertificate(created.RawData));
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return;
            }

            _ = Task.Run(() => AnswerAsync(client));
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                using SslStream ssl = new(client.GetStream());
                await ssl.AuthenticateAsServerAsync(_serverCertificate).ConfigureAwait(false);
                string target = await ReadRequestTargetAsync(ssl).ConfigureAwait(false);
                string path = target.Split('?', 2)[0];
                (int status, string type, byte[] body) = path switch
                {
                    ManifestPath => (200, "application/json; charset=utf-8", _manifest),
                    InstallerPath => (200, "application/octet-stream", File.ReadAllBytes(_installerFile)),
                    _ => (404, "text/plain", Encoding.ASCII.GetBytes("Not found."))
                };
                string head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await ssl.WriteAsync(Encoding.ASCII.GetBytes(head)).ConfigureAwait(false);
                await ssl.WriteAsync(body).ConfigureAwait(false);
                await ssl.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A client that rejected the certificate or went away does not stop the stand-in.
            }
        }
    }

    /// <summary>Reads the request head and returns the target of its request line.</summary>
    private static async Task<string> ReadRequestTargetAsync(Stream stream)
    {
        StringBuilder head = new();
        byte[] one = new byte[1];
        while (head.Length < 16 * 1024)
        {
            if (await stream.ReadAsync(one).ConfigureAwait(false) == 0)
            {
                break;
            }

            head.Append((char)one[0]);
            if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
            {
                break;
            }
        }

        string[] requestLine = head.ToString().Split("\r\n", 2)[0].Split(' ');
        return requestLine.Length >= 2 ? requestLine[1] : string.Empty;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        try
        {
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        {
        }

        using (X509Store store = new(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_trustedCertificate);
        }

        _serverCertificate.Dispose();
        _trustedCertificate.Dispose();
        _stop.Dispose();
    }
}
