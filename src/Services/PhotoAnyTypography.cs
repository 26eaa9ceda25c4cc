/*
 * Shared font fallback list and WPF font sizes (device-independent units) for the UI;
 * CreateFontFamily builds a new FontFamily from that list on each call.
 */
using System.Windows;
using System.Windows.Media;

namespace PhotoAny.Services;

internal static class PhotoAnyTypography
{
    public const string FontFamilyName = "HarmonyOS Sans SC, Microsoft YaHei UI, Segoe UI";

    public const double PageTitle = 20;
    public const double SectionTitle = 16;
    public const double CardTitle = 14;
    public const double Body = 14;
    public const double BodySmall = 13;
    public const double Caption = 12;
    public const double Chip = 12;

    public static FontFamily CreateFontFamily() => new(FontFamilyName);
}
