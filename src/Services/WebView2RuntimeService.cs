using System.Diagnostics;
using Microsoft.Web.WebView2.Core;

namespace PhotoAny.Services;

/// <summary>
/// The web image import dialog needs the Evergreen WebView2 Runtime. Its presence is asked of the
/// WebView2 package itself rather than read from the registry, because a per-user install leaves no
/// machine-wide key.
/// </summary>
public static class WebView2RuntimeService
{
    private const string OfficialDownloadPageUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>
    /// True when a runtime version is reported. A missing runtime throws
    /// WebView2RuntimeNotFoundException; a missing or broken loader throws other types. Every
    /// failure ends in false with its message in error.
    /// </summary>
    public static bool IsAvailable(out string error)
    {
        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            if (string.IsNullOrWhiteSpace(version))
            {
                error = "No WebView2 Runtime version was reported.";
                return false;
            }

            error = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            error = $"{exception.GetType().Name}: {exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// Opens Microsoft's WebView2 page in the default browser. Errors reach the caller, which logs
    /// them.
    /// </summary>
    public static void OpenOfficialDownloadPage()
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = OfficialDownloadPageUrl,
            UseShellExecute = true
        });
    }
}
