using System.IO;
using System.IO.Compression;
using System.Text;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny;

/// <summary>
/// The main window's rules that touch no WPF type: the start-with-Windows command, the saved
/// window bounds, the diagnostics archive and the settings reset. MainWindow applies them to its
/// controls; keeping them here lets them run where no window can.
/// </summary>
internal static class MainWindowRules
{
    /// <summary>
    /// The argument App.xaml.cs reads to start in the tray.
    /// </summary>
    internal const string StartupArgument = "--startup";

    /// <summary>
    /// The settings files copied into the diagnostics archive. Only these named files are taken,
    /// so workspace images, licence and trial records never leave the machine with a diagnostics
    /// export.
    /// </summary>
    internal static readonly string[] DiagnosticSettingsFileNames =
    [
        "general_settings.json",
        "input_settings.json",
        "language_settings.json",
        "app_state.json",
        "main_window_bounds.json"
    ];

    /// <summary>
    /// The Run-key value: the quoted executable followed by the tray-start flag, so a path with
    /// spaces still starts the same program.
    /// </summary>
    internal static string BuildStartupCommand(string executablePath)
        => $"\"{executablePath.Trim().Trim('"')}\" {StartupArgument}";

    /// <summary>
    /// Turns saved device-pixel bounds into device-independent units at the given scale. Nothing
    /// comes back for bounds never saved (version 0) or for bounds that no longer touch the
    /// virtual screen, such as a window last seen on a monitor that is now unplugged.
    /// </summary>
    internal static (double Left, double Top, double Width, double Height)? ToDeviceIndependentBounds(
        MainWindowBoundsState state,
        double scaleX,
        double scaleY,
        (double Left, double Top, double Width, double Height) virtualScreen)
    {
        if (state.Version != MainWindowBoundsState.CurrentVersion || state.WidthPixels <= 0 || state.HeightPixels <= 0)
        {
            return null;
        }

        scaleX = scaleX > 0 ? scaleX : 1;
        scaleY = scaleY > 0 ? scaleY : 1;
        var left = state.LeftPixels / scaleX;
        var top = state.TopPixels / scaleY;
        var width = state.WidthPixels / scaleX;
        var height = state.HeightPixels / scaleY;
        var intersects = left < virtualScreen.Left + virtualScreen.Width
                         && left + width > virtualScreen.Left
                         && top < virtualScreen.Top + virtualScreen.Height
                         && top + height > virtualScreen.Top;
        return intersects ? (left, top, width, height) : null;
    }

    /// <summary>
    /// The reverse of ToDeviceIndependentBounds, rounded to whole pixels.
    /// </summary>
    internal static MainWindowBoundsState ToPixelBounds(double left, double top, double width, double height, double scaleX, double scaleY)
    {
        scaleX = scaleX > 0 ? scaleX : 1;
        scaleY = scaleY > 0 ? scaleY : 1;
        return new MainWindowBoundsState
        {
            Version = MainWindowBoundsState.CurrentVersion,
            LeftPixels = (int)Math.Round(left * scaleX),
            TopPixels = (int)Math.Round(top * scaleY),
            WidthPixels = (int)Math.Round(width * scaleX),
            HeightPixels = (int)Math.Round(height * scaleY)
        };
    }

    /// <summary>
    /// Writes a zip with every file of the log folder under logs/, the named settings files found
    /// in the data folder or its Config folder under settings/, and the summary text as
    /// summary.txt. Files are read with sharing for writers, so the log file being written is
    /// still copied. Returns how many files were copied besides the summary.
    /// </summary>
    internal static int CreateDiagnosticsArchive(string zipPath, string logDirectory, string dataDirectory, string summary)
    {
        var copied = 0;
        var tempPath = zipPath + ".tmp";
        File.Delete(tempPath);
        using (var archive = ZipFile.Open(tempPath, ZipArchiveMode.Create))
        {
            var summaryEntry = archive.CreateEntry("summary.txt");
            using (var writer = new StreamWriter(summaryEntry.Open(), new UTF8Encoding(false)))
            {
                writer.Write(summary);
            }

            if (Directory.Exists(logDirectory))
            {
                foreach (var path in Directory.EnumerateFiles(logDirectory, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(logDirectory, path).Replace('\\', '/');
                    copied += TryCopyIntoArchive(archive, path, "logs/" + relative) ? 1 : 0;
                }
            }

            foreach (var fileName in DiagnosticSettingsFileNames)
            {
                foreach (var folder in new[] { dataDirectory, Path.Combine(dataDirectory, "Config") })
                {
                    var path = Path.Combine(folder, fileName);
                    if (File.Exists(path))
                    {
                        var prefix = string.Equals(folder, dataDirectory, StringComparison.Ordinal) ? "settings/" : "settings/Config/";
                        copied += TryCopyIntoArchive(archive, path, prefix + fileName) ? 1 : 0;
                    }
                }
            }
        }

        // The archive is built beside the target and moved over it at the end, so a failed export
        // never leaves a half-written zip under the chosen name.
        File.Move(tempPath, zipPath, overwrite: true);
        return copied;
    }

    private static bool TryCopyIntoArchive(ZipArchive archive, string sourcePath, string entryName)
    {
        try
        {
            using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var target = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
            source.CopyTo(target);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // One unreadable file leaves its entry empty rather than failing the whole export.
            AppLogService.Error("Diagnostics export skipped a file. Entry=" + entryName, ex);
            return false;
        }
    }

    /// <summary>
    /// Puts the preferences the settings page shows back to their defaults. What the program
    /// records about the user's data and progress (guides seen, migration version, library
    /// location, last web address, panel size) is kept, and so is the language. The result is saved.
    /// </summary>
    internal static void ResetPreferences(GeneralSettings settings)
    {
        var defaults = GeneralSettings.CreateDefault();
        settings.ThemeMode = defaults.ThemeMode;
        settings.EnableLayoutSnap = defaults.EnableLayoutSnap;
        settings.ShowFloatingDock = defaults.ShowFloatingDock;
        settings.ShowShortcutDock = defaults.ShowShortcutDock;
        settings.EnableAnonymousUsageStatistics = defaults.EnableAnonymousUsageStatistics;
        settings.AllowClipboardNetworkImages = defaults.AllowClipboardNetworkImages;
        settings.MainPanelCloseBehavior = defaults.MainPanelCloseBehavior;
        GeneralSettingsService.Save(settings);
    }
}
