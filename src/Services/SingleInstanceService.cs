using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using PhotoAny.Models;

namespace PhotoAny.Services;

/// <summary>
/// Keeps one running copy per user. The first process to create the named mutex is the primary
/// and runs the pipe server; any later process sends its start arguments over the pipe and exits.
/// A message is a 4-byte little-endian length followed by a UTF-8 JSON array of strings, and the
/// server answers one byte once the list is read.
/// </summary>
public class SingleInstanceService : IDisposable
{
    /// <summary>
    /// A secondary waits this long for the primary's pipe, which covers the gap between the
    /// primary's single-instance check and its server start.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Start arguments are a handful of paths or flags; a longer frame is treated as garbage
    /// rather than allocated.
    /// </summary>
    internal const int MaxMessageBytes = 1024 * 1024;
    private const byte Acknowledgement = 1;

    private readonly string _pipeName;
    private readonly Mutex? _instanceMutex;
    private CancellationTokenSource? _serverCancellation;
    private Task? _serverTask;
    private bool _disposed;

    public SingleInstanceService()
        : this(DefaultInstanceName)
    {
    }

    internal SingleInstanceService(string instanceName)
    {
        _pipeName = PipeNameFor(instanceName);
        try
        {
            // The mutex is not owned, only held open: createdNew tells whether another process of
            // this user already holds it, and the handle closes with the process however it ends.
            _instanceMutex = new Mutex(false, MutexNameFor(instanceName), out var createdNew);
            IsPrimaryInstance = createdNew;
        }
        catch (Exception ex)
        {
            // Without a usable mutex this process cannot tell, so it runs as the primary rather
            // than refusing to start.
            AppLogService.Error("Single instance mutex could not be opened; running as primary.", ex);
            IsPrimaryInstance = true;
        }
    }

    public bool IsPrimaryInstance { get; }

    /// <summary>
    /// The per-user part is a hash of the account name, so the names carry no user name and one
    /// user's copy never answers another's.
    /// </summary>
    private static string DefaultInstanceName
    {
        get
        {
            var account = Environment.UserDomainName + "\\" + Environment.UserName;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(account.ToLowerInvariant()));
            return AppVersionInfo.ProductId + "-" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
        }
    }

    private static string MutexNameFor(string instanceName) => "Local\\" + instanceName + ".instance";

    private static string PipeNameFor(string instanceName) => instanceName + ".args";

    /// <summary>
    /// Sends the list even when it is empty, so relaunching the program brings up the running
    /// copy's panel. True only when the primary confirmed it read the list.
    /// </summary>
    public static bool SendArgsToPrimaryInstance(string[] args)
    {
        return SendArgsToPrimaryInstance(args, DefaultInstanceName, ConnectTimeout);
    }

    internal static bool SendArgsToPrimaryInstance(string[] args, string instanceName, TimeSpan connectTimeout)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeNameFor(instanceName), PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            client.Connect((int)connectTimeout.TotalMilliseconds);
            // The running copy resolves paths in its own working folder, so an argument naming a file
            // here is sent as its full path.
            var message = EncodeMessage((args ?? Array.Empty<string>()).Select(arg => File.Exists(arg) ? Path.GetFullPath(arg) : arg).ToArray());
            client.Write(message, 0, message.Length);
            client.Flush();
            return client.ReadByte() == Acknowledgement;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            AppLogService.Error("Forwarding start arguments to the running instance failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// Each received list is handed to the dispatcher with BeginInvoke, so the handler runs on
    /// the UI thread and the server goes straight back to waiting.
    /// </summary>
    public void StartServer(Dispatcher dispatcher, Action<string[]> onArgumentsReceived)
    {
        StartListening(action => dispatcher.BeginInvoke(action), onArgumentsReceived);
    }

    /// <summary>
    /// The server core with the UI-thread hop passed in, so it runs without a WPF dispatcher.
    /// </summary>
    internal void StartListening(Action<Action> marshalToUiThread, Action<string[]> onArgumentsReceived)
    {
        if (_disposed || !IsPrimaryInstance || _serverTask is not null)
        {
            return;
        }

        _serverCancellation = new CancellationTokenSource();
        var token = _serverCancellation.Token;
        _serverTask = Task.Run(() => RunServerAsync(marshalToUiThread, onArgumentsReceived, token));
        AppLogService.Info("Single instance pipe server started.");
    }

    private async Task RunServerAsync(Action<Action> marshalToUiThread, Action<string[]> onArgumentsReceived, CancellationToken token)
    {
        NamedPipeServerStream? listening = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    listening ??= CreateServerStream();
                    await listening.WaitForConnectionAsync(token).ConfigureAwait(false);
                    var connected = listening;
                    listening = null;
                    await using (connected)
                    {
                        // The next instance is opened before this client is served, so the pipe
                        // name never lapses between two senders (a sender arriving in a gap would
                        // be refused, or on Unix reset with the closing socket).
                        listening = CreateServerStream();
                        await ServeClientAsync(connected, marshalToUiThread, onArgumentsReceived, token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    AppLogService.Error("Single instance pipe server error.", ex);
                    listening?.Dispose();
                    listening = null;
                    // A fault that repeats at once (the pipe name taken, say) is not spun on.
                    await Task.Delay(TimeSpan.FromMilliseconds(500), token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            listening?.Dispose();
        }
    }

    private NamedPipeServerStream CreateServerStream()
    {
        return new NamedPipeServerStream(
            _pipeName,
            PipeDirection.InOut,
            2,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    private static async Task ServeClientAsync(NamedPipeServerStream client, Action<Action> marshalToUiThread, Action<string[]> onArgumentsReceived, CancellationToken token)
    {
        string[]? args;
        using (var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            readTimeout.CancelAfter(ReadTimeout);
            try
            {
                args = await ReadMessageAsync(client, readTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                args = null;
            }
        }

        if (args is null)
        {
            // A client that sends no valid list in time gets no answer and is dropped; the
            // server goes on to the next one.
            AppLogService.Info("Single instance pipe dropped a malformed message.");
            return;
        }

        client.WriteByte(Acknowledgement);
        await client.FlushAsync(token).ConfigureAwait(false);
        marshalToUiThread(() => onArgumentsReceived(args));
    }

    internal static byte[] EncodeMessage(string[] args)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(args);
        var message = new byte[sizeof(int) + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(message, json.Length);
        json.CopyTo(message, sizeof(int));
        return message;
    }

    /// <summary>
    /// Null for a short read, a length out of range, text that is not a JSON array of strings, or
    /// an array holding a null.
    /// </summary>
    internal static async Task<string[]?> ReadMessageAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[sizeof(int)];
        if (!await TryReadExactlyAsync(stream, header, token).ConfigureAwait(false))
        {
            return null;
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > MaxMessageBytes)
        {
            return null;
        }

        var body = new byte[length];
        if (!await TryReadExactlyAsync(stream, body, token).ConfigureAwait(false))
        {
            return null;
        }

        try
        {
            var args = JsonSerializer.Deserialize<string[]>(body);
            return args is null || Array.Exists(args, arg => arg is null) ? null : args;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task<bool> TryReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, token).ConfigureAwait(false);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_serverCancellation is not null)
        {
            _serverCancellation.Cancel();
            try
            {
                // The loop ends at its next await once cancelled; the wait is bounded so exit is
                // never held up by a stuck client.
                _serverTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException ex)
            {
                AppLogService.Error("Single instance pipe server stopped with an error.", ex);
            }

            _serverCancellation.Dispose();
        }

        _instanceMutex?.Dispose();
        GC.SuppressFinalize(this);
    }
}
