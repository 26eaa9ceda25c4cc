/*
 * Holds the chosen application language, which defaults to English.
 */
using System.Text.Json.Serialization;

namespace PhotoAny.Models;

public sealed class LanguageSettings
{
    public AppLanguage Language { get; set; } = AppLanguage.English;
}
