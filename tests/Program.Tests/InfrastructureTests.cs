/*
 * Exercises the program's storage and safety helpers through their static APIs. General, input and
 * language settings round-trip through their JSON files and fall back to defaults when a file is
 * broken, and the log writes tagged lines to its current file. AtomicFileService replaces a file
 * whole and can keep the prior content as a backup, which MainWindowBoundsStore reads when its
 * main file is corrupt. TelemetryService queues events only while it is initialised as enabled,
 * and ImageSafetyPolicy judges files by the sizes their headers declare. The settings tests share
 * files under ApplicationDataPaths.Root, so each writes the state it then reads instead of relying
 * on what earlier tests left.
 */
using System.Buffers.Binary;
using System.Text.Json;
using PhotoAny.Models;
using PhotoAny.Services;
using Xunit;

namespace PhotoAny.Tests;

/// <summary>
/// Settings files, the runtime log, atomic writes, the telemetry queue and the image size rules.
/// Everything here lives in the test data root and touches no WPF type at run time.
/// </summary>
public class InfrastructureTests
{
    /// <summary>
    /// The path is built by joining the root with the file name. That name must match the file
    /// LanguageSettingsService reads, or the broken-file test would corrupt a file that no Load
    /// ever opens.
    /// </summary>
    private static string LanguageSettingsPath => Path.Combine(ApplicationDataPaths.Root, "language_settings.json");

    [Fact]
    public void Settings_AreSavedAndReadBack()
    {
        // A unique library path shows that the value read back came from this Save and not from an
        // earlier test's file.
        var root = "library-" + Guid.NewGuid().ToString("N");
        // Starting from Load keeps every other stored field as it is and changes only the fields
        // asserted below.
        var general = GeneralSettingsService.Load();
        general.ThemeMode = AppThemeMode.Dark;
        general.MaterialLibraryRootPath = root;
        general.MainPanelCloseBehavior = MainPanelCloseBehavior.ExitPhotoAny;
        GeneralSettingsService.Save(general);
        var input = InputSettings.CreateDefault();
        input.CaptureScreenshotShortcut = "CapsLock+S";
        input.OpacityStep = 0.1;
        InputSettingsService.Save(input);
        LanguageSettingsService.Save(new LanguageSettings { Language = AppLanguage.Japanese });

        var loaded = GeneralSettingsService.Load();
        // Each Load hands out its own copy, so an unsaved change stays with its caller.
        loaded.ThemeMode = AppThemeMode.Light;
        var reloaded = GeneralSettingsService.Load();

        Assert.Equal(AppThemeMode.Dark, reloaded.ThemeMode);
        Assert.Equal(root, reloaded.MaterialLibraryRootPath);
        Assert.Equal(MainPanelCloseBehavior.ExitPhotoAny, reloaded.MainPanelCloseBehavior);
        // Save writes the key, so after a round trip the flag reports it present; the theory below
        // shows that JSON without the key gives false.
        Assert.True(reloaded.ReferenceImagesVisibleWasPresent);
        Assert.Equal("CapsLock+S", InputSettingsService.Load().CaptureScreenshotShortcut);
        Assert.Equal(0.1, InputSettingsService.Load().OpacityStep);
        Assert.Equal(AppLanguage.Japanese, LanguageSettingsService.Load().Language);
    }

    [Fact]
    public void Settings_BrokenFilesFallBackToDefaults()
    {
        // With the file deleted first, this captures whatever language Load picks when there is no
        // file. The broken-file case is compared to that value, not to a fixed language.
        File.Delete(LanguageSettingsPath);
        var languageWithoutFile = LanguageSettingsService.Load().Language;
        // Non-default values are saved first, so a Load that ignored the broken text and kept
        // older data would fail the asserts below.
        GeneralSettingsService.Save(new GeneralSettings { ThemeMode = AppThemeMode.Dark, ReferenceImagesVisible = false });
        InputSettingsService.Save(new InputSettings { CaptureScreenshotShortcut = "CapsLock+S" });

        // One file stops partway through a value and another is not JSON at all, so a parse
        // failure both midway and at the first byte is covered.
        File.WriteAllText(GeneralSettingsService.SettingsPath, "{ \"ThemeMode\": ");
        File.WriteAllText(InputSettingsService.SettingsPath, "not json");
        File.WriteAllText(LanguageSettingsPath, "{ \"Language\": [");

        var general = GeneralSettingsService.Load();
        Assert.Equal(AppThemeMode.System, general.ThemeMode);
        Assert.True(general.ReferenceImagesVisible);
        // A fallback object never saw the key in any file, so the presence flag is false while
        // visibility takes its default of true.
        Assert.False(general.ReferenceImagesVisibleWasPresent);
        Assert.Equal(InputSettings.CreateDefault().CaptureScreenshotShortcut, InputSettingsService.Load().CaptureScreenshotShortcut);
        Assert.Equal(languageWithoutFile, LanguageSettingsService.Load().Language);
    }

    /// <summary>
    /// In the first row the key is absent, so the flag is false and visibility defaults to true. In
    /// the second row the key is present in camelCase and set to false, which also shows that the
    /// property name is matched without regard to case.
    /// </summary>
    [Theory]
    [InlineData("{ \"ThemeMode\": \"Dark\" }", false, true)]
    [InlineData("{ \"referenceImagesVisible\": false }", true, false)]
    public void GeneralSettings_ReferenceImagesVisibleWasPresent_FollowsTheKey(string json, bool wasPresent, bool visible)
    {
        File.WriteAllText(GeneralSettingsService.SettingsPath, json);

        var settings = GeneralSettingsService.Load();

        Assert.Equal(wasPresent, settings.ReferenceImagesVisibleWasPresent);
        Assert.Equal(visible, settings.ReferenceImagesVisible);
    }

    [Fact]
    public void Log_RecordsInfoAndErrorLinesInItsFile()
    {
        // The unique id lets the asserts find this test's lines in a log file that other tests
        // also write to.
        var id = Guid.NewGuid().ToString("N");

        AppLogService.Info("info " + id);
        AppLogService.Error("error " + id, new InvalidOperationException("boom " + id));

        var lines = File.ReadAllLines(AppLogService.CurrentLogFilePath);
        Assert.StartsWith(AppLogService.LogDirectory, AppLogService.CurrentLogFilePath);
        // EndsWith shows that the message is the last text on its line, after the level tag. The
        // exception's type and message are only checked with Contains.
        Assert.Contains(lines, line => line.Contains("[INFO]") && line.EndsWith("info " + id));
        Assert.Contains(lines, line => line.Contains("[ERROR]") && line.EndsWith("error " + id));
        Assert.Contains(lines, line => line.Contains("InvalidOperationException") && line.Contains("boom " + id));
    }

    [Fact]
    public void AtomicWrite_ReplacesTheWholeFileAndKeepsTheOldOneAsBackup()
    {
        var folder = Path.Combine(TestDataRoot.Path, "atomic-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "state.json");
        var backup = Path.Combine(folder, "state.json.previous");
        // The first write is 4096 bytes. If the shorter second write overwrote the file in place,
        // stale bytes would be left behind and the content would not equal "short".
        AtomicFileService.WriteAllText(path, new string('x', 4096));

        AtomicFileService.WriteAllText(path, "short", backup);

        Assert.Equal("short", File.ReadAllText(path));
        Assert.Equal(new string('x', 4096), File.ReadAllText(backup));
        // Only these two files may remain, so no temporary file from the write is left in the
        // folder. Ordinal ordering fixes the sequence for the array comparison.
        Assert.Equal(new[] { "state.json", "state.json.previous" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void MainWindowBounds_FallBackToTheBackupTheAtomicWriteLeft()
    {
        // There are two saves, and the width check confirms the second one is the main file. The
        // first save's values are what the fallback below must return.
        MainWindowBoundsStore.Save(new MainWindowBoundsState { Version = 1, LeftPixels = 10, TopPixels = 20, WidthPixels = 800, HeightPixels = 600 });
        MainWindowBoundsStore.Save(new MainWindowBoundsState { Version = 1, LeftPixels = 30, TopPixels = 40, WidthPixels = 900, HeightPixels = 700 });
        Assert.Equal(900, MainWindowBoundsStore.Load().WidthPixels);

        // A lone brace makes the main file unparsable, so Load falls back to the backup and
        // returns the first save's 10, 20, 800 and 600.
        File.WriteAllText(Path.Combine(ApplicationDataPaths.Config, "main_window_bounds.json"), "{");

        var restored = MainWindowBoundsStore.Load();
        Assert.Equal((10, 20, 800, 600), (restored.LeftPixels, restored.TopPixels, restored.WidthPixels, restored.HeightPixels));
    }

    [Fact]
    public void Telemetry_RecordsNothingWhenDisabled_AndQueuesTheEventWhenEnabled()
    {
        // The queue file is shared, so a unique event name marks this test's entry.
        var name = "test_event_" + Guid.NewGuid().ToString("N");
        try
        {
            // While disabled, a tracked event must not reach the queue.
            TelemetryService.Initialize(false, AppLanguage.English);
            TelemetryService.Track(name, "count_bucket", TelemetryService.BucketCount(3));
            Assert.DoesNotContain(ReadQueue(), line => line.Contains(name));

            // Simplified Chinese is chosen here because the queued event carries it as
            // app_language "zh-CN", as asserted below.
            TelemetryService.Initialize(true, AppLanguage.ChineseSimplified);
            TelemetryService.Track(name, "count_bucket", TelemetryService.BucketCount(3));
        }
        finally
        {
            // Resetting to disabled in finally stops later tests from queueing events even when
            // the assert inside the try throws.
            TelemetryService.Initialize(false, AppLanguage.English);
        }

        // Single proves that the enabled Track queued exactly one line for this name. Each queue
        // line parses as one JSON object.
        using var entry = JsonDocument.Parse(Assert.Single(ReadQueue(), line => line.Contains(name)));
        var queued = entry.RootElement;
        Assert.Equal(0, queued.GetProperty("attempt_count").GetInt32());
        Assert.Equal(name, queued.GetProperty("event").GetProperty("name").GetString());
        // BucketCount(3) gives the label "2-5", so a count of 3 falls in the range from two to
        // five.
        Assert.Equal("2-5", queued.GetProperty("event").GetProperty("properties").GetProperty("count_bucket").GetString());
        Assert.Equal("zh-CN", queued.GetProperty("event").GetProperty("properties").GetProperty("app_language").GetString());
        // The attempt count sits beside the event in the queue entry, not inside the event under
        // its C# property name.
        Assert.False(queued.GetProperty("event").TryGetProperty("AttemptCount", out _));
    }

    private static string[] ReadQueue()
    {
        // A queue file that was never written reads as empty instead of throwing.
        return File.Exists(TelemetryService.QueueFilePath) ? File.ReadAllLines(TelemetryService.QueueFilePath) : [];
    }

    [Fact]
    public void SafetyPolicy_InspectFile_RejectsOversizeImagesWithALimitMessage()
    {
        var folder = NewFolder("inspect");
        // A 1 × 1 PNG header passes, so a 32-byte file is enough for inspection.
        Assert.True(ImageSafetyPolicy.TryInspectFile(WriteFile(folder, "small.png", Header("png", 1, 1)), out _));

        // Each format's header states the size without a decode: 640 × 480 passes, 16000 × 9000
        // (144 million pixels) does not.
        foreach (var format in new[] { "png", "gif", "bmp", "webp-vp8x", "webp-vp8l" })
        {
            Assert.True(ImageSafetyPolicy.TryInspectFile(WriteFile(folder, format + "-ok", Header(format, 640, 480)), out _), format);
            // At 16000 × 9000 each side stays under 32768, so this rejection comes from the total
            // pixel count and not from a side limit.
            Assert.False(ImageSafetyPolicy.TryInspectFile(WriteFile(folder, format + "-big", Header(format, 16_000, 9_000)), out var reason), format);
            Assert.Contains("limit", reason);
        }

        // A side over 32768 pixels, and data over 100 MiB (a sparse file), are over the limit too.
        Assert.False(ImageSafetyPolicy.TryInspectFile(WriteFile(folder, "wide.png", Header("png", 32_769, 1)), out var sideReason));
        Assert.Contains("limit", sideReason);
        // SetLength grows the file by one byte past 100 MiB, to 104857601 bytes, without writing
        // data. The header still declares 1 × 1, so only the byte size can cause the rejection.
        var large = WriteFile(folder, "large.png", Header("png", 1, 1));
        using (var stream = new FileStream(large, FileMode.Open))
        {
            stream.SetLength(100L * 1024 * 1024 + 1);
        }

        Assert.False(ImageSafetyPolicy.TryInspectFile(large, out var bytesReason));
        Assert.Contains("limit", bytesReason);
    }

    [Fact]
    public void SafetyPolicy_InspectFile_RejectsWhatIsNoImage_WithoutALimitMessage()
    {
        // These must read as "not an image", not as "too large", where ClipboardImageService maps
        // the word "limit" to TooLarge.
        var folder = NewFolder("inspect");
        foreach (var (name, bytes) in new[] { ("empty.png", Array.Empty<byte>()), ("text.png", "<html><body>"u8.ToArray()), ("no-pixels.png", Header("png", 0, 10)) })
        {
            Assert.False(ImageSafetyPolicy.TryInspectFile(WriteFile(folder, name, bytes), out var reason), name);
            Assert.DoesNotContain("limit", reason);
        }

        // A missing file is rejected too; its reason is not checked.
        Assert.False(ImageSafetyPolicy.TryInspectFile(Path.Combine(folder, "missing.png"), out _));
    }

    private static string NewFolder(string prefix)
    {
        // The Guid suffix gives each call a new folder, so files from other runs never mix in.
        return Directory.CreateDirectory(Path.Combine(TestDataRoot.Path, prefix + "-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    private static string WriteFile(string folder, string name, byte[] bytes)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// The first 32 bytes of a file of the given format declaring the given size.
    /// </summary>
    private static byte[] Header(string format, int width, int height)
    {
        // Bytes that a case does not set stay zero, and an unrecognised format returns 32 zero
        // bytes.
        var header = new byte[32];
        var span = header.AsSpan();
        switch (format)
        {
            case "png":
                new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 }.CopyTo(span);
                "IHDR"u8.CopyTo(span[12..]);
                // The PNG case writes width and height as big-endian 32-bit values at offsets 16
                // and 20, after the IHDR tag.
                BinaryPrimitives.WriteInt32BigEndian(span[16..], width);
                BinaryPrimitives.WriteInt32BigEndian(span[20..], height);
                break;
            case "gif":
                "GIF89a"u8.CopyTo(span);
                // GIF sizes are 16-bit little-endian, so the cast keeps only the low 16 bits.
                // 16000 and 9000 fit, but a value over 65535 would wrap.
                BinaryPrimitives.WriteUInt16LittleEndian(span[6..], (ushort)width);
                BinaryPrimitives.WriteUInt16LittleEndian(span[8..], (ushort)height);
                break;
            case "bmp":
                "BM"u8.CopyTo(span);
                BinaryPrimitives.WriteInt32LittleEndian(span[14..], 40);
                BinaryPrimitives.WriteInt32LittleEndian(span[18..], width);
                // The BMP height is written negative, which the format uses for top-down rows. The
                // 640 × 480 pass and the 16000 × 9000 rejection both depend on inspection taking
                // the height's magnitude.
                BinaryPrimitives.WriteInt32LittleEndian(span[22..], -height);
                break;
            case "webp-vp8x":
                "RIFF"u8.CopyTo(span);
                "WEBPVP8X"u8.CopyTo(span[8..]);
                // VP8X stores each side minus one in three little-endian bytes, so a width of 640
                // is written as 639.
                WriteUInt24(span[24..], width - 1);
                WriteUInt24(span[27..], height - 1);
                break;
            case "webp-vp8l":
                "RIFF"u8.CopyTo(span);
                "WEBPVP8L"u8.CopyTo(span[8..]);
                span[20] = 0x2F;
                // VP8L packs width minus one into the low 14 bits and height minus one into the
                // next 14. For 640 × 480 this gives 639 | (479 << 14). 15999 and 8999 are both
                // under 16383, so the large case keeps its full size.
                BinaryPrimitives.WriteUInt32LittleEndian(span[21..], (uint)((width - 1) & 0x3FFF) | ((uint)((height - 1) & 0x3FFF) << 14));
                break;
        }

        return header;
    }

    private static void WriteUInt24(Span<byte> target, int value)
    {
        // The least significant byte comes first, and any bits above the 24th are dropped.
        target[0] = (byte)value;
        target[1] = (byte)(value >> 8);
        target[2] = (byte)(value >> 16);
    }
}
