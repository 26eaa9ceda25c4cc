/*
 * Derives product naming and version text from the running assembly's attributes. Metadata entries
 * are looked up by key with a fallback, and the display version is parsed from the informational
 * version, falling back to the assembly version. Each property re-reads the attributes on every
 * access; nothing is cached.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace PhotoAny.Models;

public static class AppVersionInfo
{
    public const string ProductName = "PhotoAny";
    public static string ProductId => GetMetadata("AppProductId", "photoany-desktop");
    public static string ReleaseLabel => GetMetadata("AppReleaseLabel", string.Empty);
    public static string ReleaseChannel => GetMetadata("AppReleaseChannel", string.Empty);
    public static string ReleaseDate => GetMetadata("AppReleaseDate", string.Empty);

    public static string InformationalVersion => GetInformationalVersion();

    public static string DisplayVersion => ToProductVersion(InformationalVersion);

    public static string FullDisplayName => "PhotoAny " + DisplayVersion;

    public static string WindowTitle => ProductName;

    public static string AboutLine => DisplayVersion;

    private static Assembly Assembly => typeof(AppVersionInfo).Assembly;

    private static string GetInformationalVersion()
    {
        var informationalVersion = Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            return informationalVersion.Trim();
        }

        var version = Assembly.GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private static string GetMetadata(string key, string fallback)
    {
        // Keys compare case-insensitively, the first matching attribute wins, and blank values
        // count as absent.
        var value = Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(
                attribute.Key,
                key,
                StringComparison.OrdinalIgnoreCase))
            ?.Value;

        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static string ToProductVersion(string version)
    {
        var normalized = version.Trim().TrimStart('v', 'V');
        var match = Regex.Match(
            normalized,
            @"^(?<version>\d+\.\d+(?:\.\d+)?)(?:\.(?<patch>\d+))?(?:-(?<label>[a-z]+\d*)(?:-(?<channel>[a-z0-9-]+))?)?",
            RegexOptions.IgnoreCase);

        // Unmatched text is returned as-is apart from removing any "-local-test" marker.
        if (!match.Success)
        {
            return normalized.Replace("-local-test", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        }

        var baseVersion = match.Groups["version"].Value;
        var label = match.Groups["label"].Value;
        if (string.IsNullOrWhiteSpace(label))
        {
            return baseVersion;
        }

        if (Regex.IsMatch(label, @"^rc\d+$", RegexOptions.IgnoreCase))
        {
            return baseVersion + " " + label.ToUpperInvariant();
        }

        // Other labels keep their case, so "2.0-beta1" shows as "2.0 beta1".
        return baseVersion + " " + label;
    }
}
