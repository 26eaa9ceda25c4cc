using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PhotoAny.Models;

namespace PhotoAny.Services;

/// <summary>
/// Keeps GeneralSettings in general_settings.json in the data folder, beside
/// language_settings.json, with the same JSON options and the same fallback: a missing or
/// unreadable file gives the defaults. Load is called often (every dialog reads ThemeMode and
/// MaterialLibraryStore reads its root on every access), so the parsed file is cached until the
/// file's timestamp or size changes. Every call returns its own copy, so a caller that changes
/// the object without saving does not change what others load.
/// </summary>
public static class GeneralSettingsService
{
    private const string FileName = "general_settings.json";
    private const string ReferenceImagesVisibleKey = nameof(GeneralSettings.ReferenceImagesVisible);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new AppLanguageJsonConverter(), new JsonStringEnumConverter() }
    };

    private static readonly object Sync = new();
    private static CachedSettings? _cache;

    internal static string SettingsPath => Path.Combine(ApplicationDataPaths.Root, FileName);

    /// <summary>
    /// ReferenceImagesVisibleWasPresent tells whether the stored JSON had the
    /// ReferenceImagesVisible key; it is false for a missing or unreadable file.
    /// </summary>
    public static GeneralSettings Load()
    {
        lock (Sync)
        {
            var path = SettingsPath;
            var stamp = FileStamp.Read(path);
            if (_cache is null || !string.Equals(_cache.Path, path, StringComparison.OrdinalIgnoreCase) || _cache.Stamp != stamp)
            {
                _cache = ReadFile(path, stamp);
            }

            return _cache.CreateCopy();
        }
    }

    /// <summary>
    /// The cache takes the saved values first, so they hold for this run even when the write
    /// fails. Failures are logged and swallowed, as LanguageSettingsService.Save does.
    /// </summary>
    public static void Save(GeneralSettings settings)
    {
        lock (Sync)
        {
            var path = SettingsPath;
            string json;
            try
            {
                json = JsonSerializer.Serialize(settings, JsonOptions);
            }
            catch (Exception ex)
            {
                AppLogService.Error("保存常规设置失败。", ex);
                return;
            }

            try
            {
                AtomicFileService.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                AppLogService.Error("保存常规设置失败。", ex);
            }

            // The key is always written, so the saved settings count as having it.
            _cache = new CachedSettings(path, FileStamp.Read(path), json, ReferenceImagesVisibleWasPresent: true);
        }
    }

    private static CachedSettings ReadFile(string path, FileStamp stamp)
    {
        if (!stamp.Exists)
        {
            return new CachedSettings(path, stamp, null, false);
        }

        try
        {
            var json = File.ReadAllText(path);
            // Parsed once here to catch a broken file; a JSON "null" also falls back to defaults.
            var settings = JsonSerializer.Deserialize<GeneralSettings>(json, JsonOptions);
            if (settings is null)
            {
                return new CachedSettings(path, stamp, null, false);
            }

            return new CachedSettings(path, stamp, json, HasReferenceImagesVisibleKey(json));
        }
        catch (Exception ex)
        {
            AppLogService.Error("读取常规设置失败：" + path, ex);
            return new CachedSettings(path, stamp, null, false);
        }
    }

    /// <summary>
    /// Names match case-insensitively, as the serializer reads them.
    /// </summary>
    private static bool HasReferenceImagesVisibleKey(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        return document.RootElement.EnumerateObject()
            .Any(property => string.Equals(property.Name, ReferenceImagesVisibleKey, StringComparison.OrdinalIgnoreCase));
    }

    private sealed record CachedSettings(string Path, FileStamp Stamp, string? Json, bool ReferenceImagesVisibleWasPresent)
    {
        public GeneralSettings CreateCopy()
        {
            GeneralSettings? settings = null;
            if (Json is not null)
            {
                try
                {
                    settings = JsonSerializer.Deserialize<GeneralSettings>(Json, JsonOptions);
                }
                catch (Exception ex)
                {
                    AppLogService.Error("读取常规设置失败。", ex);
                }
            }

            settings ??= GeneralSettings.CreateDefault();
            settings.ReferenceImagesVisibleWasPresent = Json is not null && ReferenceImagesVisibleWasPresent;
            return settings;
        }
    }

    /// <summary>
    /// Write time and length of the file; a change in either makes Load read the file again.
    /// </summary>
    private readonly record struct FileStamp(bool Exists, DateTime LastWriteTimeUtc, long Length)
    {
        public static FileStamp Read(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists
                    ? new FileStamp(true, info.LastWriteTimeUtc, info.Length)
                    : default;
            }
            catch
            {
                return default;
            }
        }
    }
}
