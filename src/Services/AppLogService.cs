using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace PhotoAny.Services;

/// <summary>
/// The runtime log: one text file per day under DataDirectory\Logs. It is called from exception
/// handlers and from any thread, so every entry point is serialized by one lock and swallows its
/// own failures; a line that cannot be written is only sent to the debugger output.
/// </summary>
public static class AppLogService
{
    private const string LogFolderName = "Logs";
    private const string LogFilePrefix = "app-";
    private const string LogFileExtension = ".log";

    private static readonly object Sync = new();
    private static readonly Encoding LogEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// The program's data folder, the same as ApplicationDataPaths.Root. Update downloads and the
    /// update policy cache are kept here.
    /// </summary>
    public static string DataDirectory => ApplicationDataPaths.Root;

    internal static string LogDirectory => Path.Combine(DataDirectory, LogFolderName);

    /// <summary>
    /// The day file the next line goes to, named by local date.
    /// </summary>
    internal static string CurrentLogFilePath =>
        Path.Combine(LogDirectory, LogFilePrefix + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + LogFileExtension);

    public static void Info(string message)
    {
        Write("INFO", message, null);
    }

    /// <summary>
    /// The exception, when given, is written in full (type, message, stack and inner exceptions)
    /// on the lines after the message.
    /// </summary>
    public static void Error(string message, Exception? exception = null)
    {
        Write("ERROR", message, exception);
    }

    public static void OpenLogDirectory()
    {
        try
        {
            var directory = LogDirectory;
            Directory.CreateDirectory(directory);
            OpenInShell(directory);
        }
        catch (Exception ex)
        {
            Error("打开日志目录失败。", ex);
        }
    }

    /// <summary>
    /// Opens an existing folder in the shell. A blank or missing path is logged and ignored, so
    /// no folder is created on the caller's behalf.
    /// </summary>
    public static void OpenDirectory(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                Info("Open directory skipped: the folder does not exist. Folder=" + DescribePath(path));
                return;
            }

            OpenInShell(Path.GetFullPath(path));
        }
        catch (Exception ex)
        {
            Error("打开目录失败。Folder=" + DescribePath(path), ex);
        }
    }

    // The clipboard and web-import helpers below write one line each. Addresses are reduced to
    // scheme and host, as ClipboardImageService does for its own log lines.

    public static void ClipboardNetworkImageUnsupportedFormat(Uri uri, string format)
    {
        Info($"Clipboard network image rejected: unsupported format. Host={DescribeUri(uri)}; Format={format}");
    }

    public static void ClipboardNetworkImageDownloadFailed(Uri uri, string reason)
    {
        Info($"Clipboard network image download failed. Host={DescribeUri(uri)}; Reason={reason}");
    }

    public static void ClipboardNetworkImageTooLarge(Uri uri, long actualBytes, long maxBytes)
    {
        Info($"Clipboard network image rejected: too large. Host={DescribeUri(uri)}; Bytes={actualBytes}; Limit={maxBytes}");
    }

    public static void ClipboardNetworkImageDecodeFailed(Uri uri)
    {
        Info($"Clipboard network image could not be decoded. Host={DescribeUri(uri)}");
    }

    public static void ClipboardNetworkImageTimeout(Uri uri)
    {
        Info($"Clipboard network image cancelled or timed out. Host={DescribeUri(uri)}");
    }

    public static void ClipboardImageUrlPasted(Uri? uri)
    {
        Info($"Clipboard image pasted from a network address. Host={DescribeUri(uri)}");
    }

    public static void ClipboardImagePasted(string sourceKind)
    {
        Info($"Clipboard image pasted. Source={sourceKind}");
    }

    public static void WebImageImportSelectionCount(int count)
    {
        Info($"Web image import started. Selected={count}");
    }

    public static void WebImageImportSuccessCount(int count)
    {
        Info($"Web image import finished. Imported={count}");
    }

    private static void Write(string level, string message, Exception? exception)
    {
        string text;
        try
        {
            var builder = new StringBuilder();
            builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(" [").Append(level).Append("] ")
                .Append("[T").Append(Environment.CurrentManagedThreadId.ToString(CultureInfo.InvariantCulture)).Append("] ")
                .Append(message);
            if (exception is not null)
            {
                builder.AppendLine().Append(exception);
            }

            builder.AppendLine();
            text = builder.ToString();
        }
        catch
        {
            // Formatting can only fail in an exception's own ToString; the message alone is kept.
            text = $"[{level}] {message}{Environment.NewLine}";
        }

        Debug.Write(text);

        lock (Sync)
        {
            try
            {
                var path = CurrentLogFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                // ReadWrite sharing lets a second instance of the program append to the same day
                // file while this one has it open.
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var bytes = LogEncoding.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Writing the runtime log failed: " + ex.Message);
            }
        }
    }

    private static void OpenInShell(string directory)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = directory,
            UseShellExecute = true
        });
    }

    private static string DescribeUri(Uri? uri)
    {
        if (uri is null)
        {
            return "[none]";
        }

        return uri.IsAbsoluteUri && !string.IsNullOrWhiteSpace(uri.Host)
            ? $"{uri.Scheme}://{uri.Host}"
            : "[web-image-url]";
    }

    private static string DescribePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "[empty]";
        }

        try
        {
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            return string.IsNullOrWhiteSpace(name) ? "[folder]" : name;
        }
        catch
        {
            return "[folder]";
        }
    }
}
