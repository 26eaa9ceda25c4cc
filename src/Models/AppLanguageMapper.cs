/*
 * Maps the AppLanguage enum to and from two string forms, locale codes such as zh-CN and platform
 * names such as schinese, and plugs the locale form into System.Text.Json. Reading tries an enum
 * name, then a locale code, then a platform code, while writing always emits the locale code. Both
 * parsers share a normalization that drops dashes, underscores, outer whitespace and case, and
 * anything unrecognized falls back to English.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoAny.Models;

/// <summary>
/// JSON converter that reads and writes AppLanguage as a locale string.
/// </summary>
public sealed class AppLanguageJsonConverter : JsonConverter<AppLanguage>
{
    public override AppLanguage Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A non-string token, such as a number or null, yields English instead of throwing.
        if (reader.TokenType != JsonTokenType.String)
        {
            return AppLanguage.English;
        }

        var value = reader.GetString();
        // Enum names match case-insensitively first, so "japanese" resolves here, and the locale
        // and platform tables then catch forms like "ja-JP" and "koreana".
        if (Enum.TryParse<AppLanguage>(value, true, out var enumResult))
        {
            return enumResult;
        }

        if (AppLanguageMapper.TryFromLocaleCode(value, out var localeResult))
        {
            return localeResult;
        }

        if (AppLanguageMapper.TryFromPlatformLanguageCode(value, out var platformResult))
        {
            return platformResult;
        }

        return AppLanguage.English;
    }

    public override void Write(
        Utf8JsonWriter writer,
        AppLanguage value,
        JsonSerializerOptions options)
    {
        // Always writes the locale code, so a value read from a platform code such as "schinese"
        // is saved back as "zh-CN".
        writer.WriteStringValue(AppLanguageMapper.ToLocaleCode(value));
    }
}

/// <summary>
/// Bidirectional converter between locale strings and AppLanguage enum.
/// </summary>
public static class AppLanguageMapper
{
    /// <summary>Converts AppLanguage to Windows locale string (e.g. "zh-CN").</summary>
    public static string ToLocaleCode(AppLanguage language) => language switch
    {
        AppLanguage.ChineseSimplified => "zh-CN",
        AppLanguage.Japanese => "ja-JP",
        AppLanguage.Korean => "ko-KR",
        _ => "en-US",
    };

    /// <summary>Converts AppLanguage to platform language code (e.g. "schinese").</summary>
    public static string ToPlatformLanguageCode(AppLanguage language) => language switch
    {
        AppLanguage.ChineseSimplified => "schinese",
        AppLanguage.Japanese => "japanese",
        AppLanguage.Korean => "koreana",
        _ => "english",
    };

    /// <summary>Converts a platform language code to AppLanguage.</summary>
    public static AppLanguage FromPlatformLanguageCode(string platformLanguageCode)
    {
        return TryFromPlatformLanguageCode(platformLanguageCode, out var language)
            ? language
            : AppLanguage.English;
    }

    /// <summary>Tries parsing a platform language code into AppLanguage.</summary>
    public static bool TryFromPlatformLanguageCode(
        string platformLanguageCode,
        out AppLanguage language)
    {
        // Normalizing first lets "zh_Hans", "ZH-hans" and " zh-hans " all reach the same "zhhans"
        // case.
        var normalized = Normalize(platformLanguageCode);
        language = normalized switch
        {
            "schinese" or "zhcn" or "zhhans" or "zhhanscn" or "chinese" or "chinesesimplified"
                or "simplifiedchinese" or "zh" => AppLanguage.ChineseSimplified,
            "english" or "en" => AppLanguage.English,
            "japanese" or "ja" => AppLanguage.Japanese,
            "koreana" or "korean" or "ko" => AppLanguage.Korean,
            _ => AppLanguage.English,
        };

        // Repeats the matched codes so that the fallback English assignment is reported as a
        // failure; the out value is English whenever nothing matches.
        return normalized is "schinese" or "zhcn" or "zhhans" or "zhhanscn" or "chinese"
            or "chinesesimplified" or "simplifiedchinese" or "zh" or "english" or "en" or "japanese"
            or "ja" or "koreana" or "korean" or "ko";
    }

    /// <summary>Converts a Windows locale string to AppLanguage (defaults to English).</summary>
    public static AppLanguage FromLocaleCode(string localeCode)
    {
        return TryFromLocaleCode(localeCode, out var language)
            ? language
            : AppLanguage.English;
    }

    /// <summary>Tries parsing a locale string into AppLanguage.</summary>
    public static bool TryFromLocaleCode(string localeCode, out AppLanguage language)
    {
        var normalized = Normalize(localeCode);
        // Accepts the platform names as well as locale codes, so "koreana" parses here too; the
        // locale-only extras are the joined forms "enus", "jajp" and "kokr".
        language = normalized switch
        {
            "zhcn" or "zhhans" or "zhhanscn" or "schinese" or "chinese" or "chinesesimplified"
                or "simplifiedchinese" or "zh" => AppLanguage.ChineseSimplified,
            "enus" or "english" or "en" => AppLanguage.English,
            "jajp" or "japanese" or "ja" => AppLanguage.Japanese,
            "kokr" or "koreana" or "korean" or "ko" => AppLanguage.Korean,
            _ => AppLanguage.English,
        };

        return normalized is "zhcn" or "zhhans" or "zhhanscn" or "schinese" or "chinese"
            or "chinesesimplified" or "simplifiedchinese" or "zh" or "enus" or "english" or "en" or "jajp"
            or "japanese" or "ja" or "kokr" or "koreana" or "korean" or "ko";
    }

    private static string Normalize(string code)
    {
        // Null, empty and whitespace-only input normalize to an empty string, which no case
        // matches, giving English with a false result.
        if (string.IsNullOrWhiteSpace(code))
        {
            return string.Empty;
        }

        // Example: " zh-Hans_CN " trims to "zh-Hans_CN", loses the dash and underscore to give
        // "zhHansCN", then lowercases to "zhhanscn", which maps to ChineseSimplified.
        return code.Trim()
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();
    }
}
