/*
 * Tests the pure rules behind the main window. The diagnostics export zips the logs and selected
 * settings files while leaving other data out, and it reads a log that is still open for writing.
 * Window bounds are converted from device-independent units to pixels for MainWindowBoundsStore
 * and back, and come back as null when they fall off the screen or were never saved. A preference
 * reset restores page options while keeping values the program recorded itself, and the startup
 * command quotes the executable path once and adds the startup flag.
 */
using System.IO;
using System.IO.Compression;
using PhotoAny.Models;
using PhotoAny.Services;
using Xunit;

namespace PhotoAny.Tests;

public class MainWindowRulesTests
{
    [Fact]
    public void DiagnosticsArchive_TakesLogsAndNamedSettingsOnly_EvenWhileTheLogIsBeingWritten()
    {
        var root = Path.Combine(TestDataRoot.Path, "diagnostics-" + Guid.NewGuid().ToString("N"));
        var logs = Path.Combine(root, "Logs");
        Directory.CreateDirectory(logs);
        Directory.CreateDirectory(Path.Combine(root, "Config"));
        // The root also holds a licence record and a workspace image, which must not appear in the
        // archive.
        Directory.CreateDirectory(Path.Combine(root, "workspaces", "w1"));
        File.WriteAllText(Path.Combine(root, "general_settings.json"), "{\"ThemeMode\":\"Dark\"}");
        File.WriteAllText(Path.Combine(root, "Config", "main_window_bounds.json"), "{}");
        File.WriteAllText(Path.Combine(root, "license_record.json"), "secret");
        File.WriteAllText(Path.Combine(root, "workspaces", "w1", "image.png"), "png");
        var zipPath = Path.Combine(root, "out.zip");

        int copied;
        // The logger keeps today's file open for writing while the export reads it.
        using (var log = new FileStream(Path.Combine(logs, "today.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        {
            log.Write("line one\n"u8);
            log.Flush();
            // The return value counts copied files: the log and the two settings files make 3, and
            // summary.txt is not counted.
            copied = MainWindowRules.CreateDiagnosticsArchive(zipPath, logs, root, "Version=1");
        }

        using var archive = ZipFile.OpenRead(zipPath);
        var names = archive.Entries.Select(entry => entry.FullName).OrderBy(name => name).ToArray();
        // Settings keep their path relative to the data root under settings/, so
        // main_window_bounds.json stays inside Config.
        Assert.Equal(new[] { "logs/today.log", "settings/Config/main_window_bounds.json", "settings/general_settings.json", "summary.txt" }, names);
        Assert.Equal(3, copied);
        using var reader = new StreamReader(archive.GetEntry("logs/today.log")!.Open());
        Assert.Equal("line one\n", reader.ReadToEnd());
        // No .tmp file may be left beside the finished archive.
        Assert.False(File.Exists(zipPath + ".tmp"));
    }

    [Fact]
    public void WindowBounds_AreSavedInPixels_AndComeBackAtTheSameScaleUnlessOffScreenOrNeverSaved()
    {
        var screen = (Left: 0d, Top: 0d, Width: 1920d, Height: 1080d);
        // At a scale of 1.5, the bounds 100, 50, 1000 and 700 become 150, 75, 1500 and 1050
        // pixels, and dividing by 1.5 restores the input.
        MainWindowBoundsStore.Save(MainWindowRules.ToPixelBounds(100, 50, 1000, 700, 1.5, 1.5));
        var saved = MainWindowBoundsStore.Load();
        Assert.Equal((150, 75, 1500, 1050), (saved.LeftPixels, saved.TopPixels, saved.WidthPixels, saved.HeightPixels));
        Assert.Equal((100d, 50d, 1000d, 700d), MainWindowRules.ToDeviceIndependentBounds(saved, 1.5, 1.5, screen));

        // A window last seen on a monitor that is now unplugged opens at the default place.
        MainWindowBoundsStore.Save(MainWindowRules.ToPixelBounds(3000, 50, 800, 600, 1, 1));
        Assert.Null(MainWindowRules.ToDeviceIndependentBounds(MainWindowBoundsStore.Load(), 1, 1, screen));
        // A default state, as when nothing was ever saved, also gives null.
        Assert.Null(MainWindowRules.ToDeviceIndependentBounds(new MainWindowBoundsState(), 1, 1, screen));
    }

    [Fact]
    public void ResetToDefaults_SavesThePagePreferences_AndKeepsWhatTheProgramRecorded()
    {
        // The saved settings combine page preferences with values the program records on its own.
        GeneralSettingsService.Save(new GeneralSettings
        {
            ThemeMode = AppThemeMode.Dark,
            EnableLayoutSnap = false,
            ShowFloatingDock = false,
            ShowShortcutDock = true,
            EnableAnonymousUsageStatistics = true,
            FirstRunGuideDismissed = true,
            WorkspaceTutorialDismissed = true,
            ReferenceVisibilityMigrationVersion = 1,
            MaterialLibraryRootPath = @"D:\Library",
            LastWebImageImportUrl = "https://example.test/page"
        });

        // The settings page's reset hands its loaded settings to this one call.
        MainWindowRules.ResetPreferences(GeneralSettingsService.Load());

        var reloaded = GeneralSettingsService.Load();
        // Page preferences return to their defaults: System theme, snap and floating dock on,
        // shortcut dock and usage statistics off. The dismissed guides, the migration version, the
        // library path and the last web import URL are kept.
        Assert.Equal(AppThemeMode.System, reloaded.ThemeMode);
        Assert.True(reloaded.EnableLayoutSnap && reloaded.ShowFloatingDock);
        Assert.False(reloaded.ShowShortcutDock || reloaded.EnableAnonymousUsageStatistics);
        Assert.True(reloaded.FirstRunGuideDismissed && reloaded.WorkspaceTutorialDismissed);
        Assert.Equal(1, reloaded.ReferenceVisibilityMigrationVersion);
        Assert.Equal(@"D:\Library", reloaded.MaterialLibraryRootPath);
        Assert.Equal("https://example.test/page", reloaded.LastWebImageImportUrl);
    }

    [Fact]
    public void StartupCommand_QuotesThePathOnceAndAddsTheTrayFlag()
    {
        Assert.Equal("\"C:\\Program Files\\App\\Program.exe\" --startup", MainWindowRules.BuildStartupCommand("C:\\Program Files\\App\\Program.exe"));
        // A path that is already quoted is not quoted a second time.
        Assert.Equal("\"C:\\A B\\Program.exe\" --startup", MainWindowRules.BuildStartupCommand("\"C:\\A B\\Program.exe\""));
    }
}
