using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using PhotoAny.Models;

namespace PhotoAny.Services;

/// <summary>
/// Keeps InputSettings in input_settings.json in the data folder, beside
/// language_settings.json, with the same JSON options and the same fallback: a missing or
/// unreadable file gives the defaults. Shortcut strings are stored as given; callers normalize
/// them with InputSettings.NormalizeShortcut before use.
/// </summary>
public static class InputSettingsService
{
    private const string FileName = "input_settings.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new AppLanguageJsonConverter(), new JsonStringEnumConverter() }
    };

    internal static string SettingsPath => Path.Combine(ApplicationDataPaths.Root, FileName);

    public static InputSettings Load()
    {
        var path = SettingsPath;
        try
        {
            if (!File.Exists(path))
            {
                return InputSettings.CreateDefault();
            }

            string json = File.ReadAllText(path);
            // A JSON "null" deserializes to null and also gives the defaults.
            return JsonSerializer.Deserialize<InputSettings>(json, JsonOptions) ?? InputSettings.CreateDefault();
        }
        catch (Exception ex)
        {
            AppLogService.Error("读取输入设置失败：" + path, ex);
            return InputSettings.CreateDefault();
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so a failed save leaves the old file and the caller is
    /// not told.
    /// </summary>
    public static void Save(InputSettings settings)
    {
        try
        {
            string json = JsonSerializer.Serialize(settings, JsonOptions);
            AtomicFileService.WriteAllText(SettingsPath, json);
        }
        catch (Exception ex)
        {
            AppLogService.Error("保存输入设置失败。", ex);
        }
    }
}
