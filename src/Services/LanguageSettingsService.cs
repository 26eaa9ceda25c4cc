/*
 * Loads and saves the user's interface language as indented JSON under the local application data
 * folder. Load prefers that saved file; when the file is absent or unreadable, it derives a
 * language from the system UI cultures and falls back to English. Save and the read path log their
 * errors instead of throwing.
 */
namespace PhotoAny.Services;

using System;
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using PhotoAny.Models;

public static class LanguageSettingsService
{
    /// <summary>
    /// The custom AppLanguage converter is listed before the generic enum converter, and
    /// System.Text.Json uses the first converter that can handle a type, so AppLanguage values go
    /// through the custom one.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new AppLanguageJsonConverter(), new JsonStringEnumConverter() }
    };

    private static string AppDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoAny");

    private static string UserSettingsPath => Path.Combine(AppDataFolder, "language_settings.json");

    private static string DefaultSettingsPath => Path.Combine(AppContext.BaseDirectory, "Config", "language_settings.json");

    public static LanguageSettings Load()
    {
        LanguageSettings? userSettings = TryLoad(UserSettingsPath);
        if (userSettings is not null)
        {
            return userSettings;
        }

        return new LanguageSettings
        {
            Language = ResolveSystemLanguageOrEnglish()
        };
    }

    public static bool IsChineseLanguage(AppLanguage language)
    {
        return language == AppLanguage.ChineseSimplified;
    }

    /// <summary>
    /// Separators and spaces are removed and case is folded before comparing. For example,
    /// "zh-Hans-CN" becomes "zhhanscn" and matches, while "zh-TW" becomes "zhtw" and does not.
    /// </summary>
    public static bool IsChineseLanguage(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return false;
        }

        var normalized = languageCode.Trim()
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();

        return normalized is
            "zh" or
            "zhcn" or
            "zhhans" or
            "zhhanscn" or
            "schinese" or
            "chinese" or
            "chinesesimplified" or
            "simplifiedchinese";
    }

    public static void Save(LanguageSettings settings)
    {
        try
        {
            Directory.CreateDirectory(AppDataFolder);
            string json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(UserSettingsPath, json);
        }
        catch (Exception ex)
        {
            AppLogService.Error("保存语言设置失败。", ex);
        }
    }

    /// <summary>
    /// Tries the current UI culture, then the installed one, and returns English if neither maps or
    /// the lookup throws.
    /// </summary>
    private static AppLanguage ResolveSystemLanguageOrEnglish()
    {
        try
        {
            if (TryMapCulture(CultureInfo.CurrentUICulture, out var currentLanguage))
            {
                return currentLanguage;
            }

            if (TryMapCulture(CultureInfo.InstalledUICulture, out var installedLanguage))
            {
                return installedLanguage;
            }
        }
        catch (Exception ex)
        {
            AppLogService.Error("解析系统语言失败，已回退到英文。", ex);
        }

        return AppLanguage.English;
    }

    /// <summary>
    /// The out value starts as English, so every false return leaves a defined value. A full
    /// culture name the mapper accepts wins; otherwise only the two-letter code counts, so any
    /// culture whose code is "ja" gives Japanese.
    /// </summary>
    private static bool TryMapCulture(CultureInfo culture, out AppLanguage language)
    {
        language = AppLanguage.English;
        if (culture is null)
        {
            return false;
        }

        if (AppLanguageMapper.TryFromLocaleCode(culture.Name, out language))
        {
            return true;
        }

        return culture.TwoLetterISOLanguageName.ToLowerInvariant() switch
        {
            "zh" => SetLanguage(AppLanguage.ChineseSimplified, out language),
            "en" => SetLanguage(AppLanguage.English, out language),
            "ja" => SetLanguage(AppLanguage.Japanese, out language),
            "ko" => SetLanguage(AppLanguage.Korean, out language),
            _ => false
        };
    }

    /// <summary>
    /// Lets each switch arm set the out parameter and report success in a single expression.
    /// </summary>
    private static bool SetLanguage(AppLanguage value, out AppLanguage language)
    {
        language = value;
        return true;
    }

    /// <summary>
    /// Returns null for a missing file, for read or parse errors, and for JSON that is the literal
    /// null; Load treats all of these as no saved setting.
    /// </summary>
    private static LanguageSettings? TryLoad(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            string json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<LanguageSettings>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            AppLogService.Error("读取语言设置失败：" + path, ex);
            return null;
        }
    }
}
