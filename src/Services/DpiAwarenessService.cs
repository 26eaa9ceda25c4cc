using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PhotoAny.Services;

/// <summary>
/// Makes the process per-monitor DPI aware (version 2), so windows stay sharp when moved between
/// monitors with different scale factors and screen captures map one to one onto physical pixels.
/// </summary>
public static class DpiAwarenessService
{
    /// <summary>
    /// DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.
    /// </summary>
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);
    private const int ErrorAccessDenied = 5;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

    /// <summary>
    /// The awareness can be set once per process; when a manifest or an earlier call already set
    /// it, Windows answers "access denied", which is logged as information. Any other failure,
    /// including a Windows version without the function, is logged as an error and the program
    /// runs with whatever awareness it has.
    /// </summary>
    public static void EnablePerMonitorV2()
    {
        try
        {
            if (SetProcessDpiAwarenessContext(PerMonitorAwareV2))
            {
                AppLogService.Info("DPI awareness set to per-monitor v2.");
                return;
            }

            var error = Marshal.GetLastWin32Error();
            if (error == ErrorAccessDenied)
            {
                AppLogService.Info("DPI awareness was already set for this process; per-monitor v2 not applied.");
                return;
            }

            AppLogService.Error("设置 DPI 感知失败。", new Win32Exception(error));
        }
        catch (Exception ex)
        {
            AppLogService.Error("设置 DPI 感知失败。", ex);
        }
    }
}
