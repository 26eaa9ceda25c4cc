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
            copied = MainWindowRules.CreateDiagnosticsArchive(zipPath, logs, root, "Version=1");
        }

        using var archive = ZipFile.OpenRead(zipPath);
        var names = archive.Entries.Select(entry => entry.FullName).OrderBy(name => name).ToArray();
        Assert.Equal(new[] { "logs/today.log", "settings/Config/main_window_bounds.json", "settings/general_settings.json", "summary.txt" }, names);
        Assert.Equal(3, copied);
        using var reader = new StreamReader(archive.GetEntry("logs/today.log")!.Open());
        Assert.Equal("line one\n", reader.ReadToEnd());
        Assert.False(File.Exists(zipPath + ".tmp"));
    }

    [Fact]
    public void WindowBounds_RoundTripThroughPixelsAtTheSameScale_AndOffScreenOrUnsavedBoundsAreIgnored()
    {
        var screen = (Left: 0d, Top: 0d, Width: 1920d, Height: 1080d);
        var saved = MainWindowRules.ToPixelBounds(100, 50, 1000, 700, 1.5, 1.5);
        Assert.Equal((150, 75, 1500, 1050), (saved.LeftPixels, saved.TopPixels, saved.WidthPixels, saved.HeightPixels));

        Assert.Equal((100d, 50d, 1000d, 700d), MainWindowRules.ToDeviceIndependentBounds(saved, 1.5, 1.5, screen));
        var offScreen = MainWindowRules.ToPixelBounds(3000, 50, 800, 600, 1, 1);
        Assert.Null(MainWindowRules.ToDeviceIndependentBounds(offScreen, 1, 1, screen));
        Assert.Null(MainWindowRules.ToDeviceIndependentBounds(new MainWindowBoundsState(), 1, 1, screen));
    }

    [Fact]
    public void ResetPreferences_RestoresPagePreferences_AndKeepsWhatTheProgramRecorded()
    {
        var settings = new GeneralSettings
        {
            ThemeMode = AppThemeMode.Dark,
            EnableLayoutSnap = false,
            ShowFloatingDock = false,
            ShowShortcutDock = true,
            EnableAnonymousUsageStatistics = true,
            AllowClipboardNetworkImages = false,
            FirstRunGuideDismissed = true,
            WorkspaceTutorialDismissed = true,
            OnboardingTraceAssistCompleted = true,
            ReferenceVisibilityMigrationVersion = 1,
            MaterialLibraryRootPath = @"D:\Library",
            LastWebImageImportUrl = "https://example.test/page",
            MainPanelWidth = 1200
        };

        MainWindowRules.ResetPreferences(settings);

        Assert.Equal(AppThemeMode.System, settings.ThemeMode);
        Assert.True(settings.EnableLayoutSnap);
        Assert.True(settings.ShowFloatingDock);
        Assert.False(settings.ShowShortcutDock);
        Assert.False(settings.EnableAnonymousUsageStatistics);
        Assert.True(settings.AllowClipboardNetworkImages);
        Assert.True(settings.FirstRunGuideDismissed && settings.WorkspaceTutorialDismissed && settings.OnboardingTraceAssistCompleted);
        Assert.Equal(1, settings.ReferenceVisibilityMigrationVersion);
        Assert.Equal(@"D:\Library", settings.MaterialLibraryRootPath);
        Assert.Equal("https://example.test/page", settings.LastWebImageImportUrl);
        Assert.Equal(1200, settings.MainPanelWidth);
    }

    [Fact]
    public void StartupCommand_QuotesThePathOnceAndAddsTheTrayFlag()
    {
        Assert.Equal("\"C:\\Program Files\\App\\Program.exe\" --startup", MainWindowRules.BuildStartupCommand("C:\\Program Files\\App\\Program.exe"));
        Assert.Equal("\"C:\\A B\\Program.exe\" --startup", MainWindowRules.BuildStartupCommand("\"C:\\A B\\Program.exe\""));
    }

    [Fact]
    public void Onboarding_CurrentStepIsTheFirstUnfinishedOne()
    {
        var settings = new GeneralSettings { OnboardingAdjustReferenceCompleted = true };
        Assert.Equal(0, MainWindowRules.BuildOnboardingState(settings, referenceCount: 0).CurrentStep);
        Assert.Equal(2, MainWindowRules.BuildOnboardingState(settings, referenceCount: 3).CurrentStep);

        settings.OnboardingTraceAssistCompleted = true;
        settings.OnboardingHideWorkspaceCompleted = true;
        var done = MainWindowRules.BuildOnboardingState(settings, referenceCount: 1);
        Assert.Equal(4, done.CurrentStep);
        Assert.True(done.HasReference && done.HideWorkspaceCompleted);
    }
}
