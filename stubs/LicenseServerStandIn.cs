// STAND-IN, NOT PART OF THE PROGRAM: a licence server that ALWAYS REFUSES.
// A small loopback HTTP server answering the licence protocol's activate, validate, status and
// deactivate paths (LicenseProtocol.*Path) with a refusal: ok=false, active=false, code
// "invalid_code" and a message, with HTTP 403. Any other path gets 404. It never grants a licence,
// so the activation dialog's failure path runs for real and the access gate stays closed.
// license_settings.refusing.json beside this file points the licence endpoints at
// http://127.0.0.1:48080 (with AllowInsecureLocalLicenseEndpoints); tests start the stand-in
// in-process on a free loopback port and put that port into the settings instead.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PhotoAny.Models;

namespace PhotoAny.Stubs;

public sealed class LicenseServerStandIn : IDisposable
{
    public const string DefaultAuthority = "127.0.0.1:48080";
    private const string RefusalCode = "invalid_code";

    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private int _requestCount;

    public LicenseServerStandIn()
    {
        Port = FindFreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    private int Port { get; }

    public string Authority => $"127.0.0.1:{Port}";

    public string BaseUrl => $"http://{Authority}";

    /// <summary>How many protocol requests were refused so far.</summary>
    public int RequestCount => Volatile.Read(ref _requestCount);

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }

            try
            {
                Answer(context);
            }
            catch (Exception)
            {
                // A client that went away mid-answer does not stop the stand-in.
            }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url?.AbsolutePath ?? string.Empty;
        bool known = path is LicenseProtocol.ActivatePath or LicenseProtocol.ValidatePath
            or LicenseProtocol.StatusPath or LicenseProtocol.DeactivatePath;
        byte[] body;
        if (known)
        {
            int number = Interlocked.Increment(ref _requestCount);
            body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                ok = false,
                active = false,
                code = RefusalCode,
                message = "This stand-in licence server refuses every request.",
                requestId = "stand-in-" + number
            });
            context.Response.StatusCode = 403;
        }
        else
        {
            body = Encoding.UTF8.GetBytes("{\"ok\":false,\"active\":false,\"code\":\"not_found\",\"message\":\"Unknown path.\"}");
            context.Response.StatusCode = 404;
        }

        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    private static int FindFreePort()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            _listener.Stop();
            _listener.Close();
            _loop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        {
        }

        _stop.Dispose();
    }
}
