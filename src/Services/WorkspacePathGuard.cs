/*
 * Validates workspace identifiers and confines file paths to a storage root. The id helpers accept
 * only GUID text: the strict one requires the exact lowercase hyphenated form, and the legacy one
 * converts 32-digit hex into that form. ResolveDirectChild rejects any name that is not a single
 * plain segment and then calls ResolveDescendant. ResolveDescendant canonicalizes both paths,
 * rejects a target that is the root itself or lies outside it, and walks the existing components
 * from the root down, refusing any reparse point. Failures throw InvalidDataException or
 * IOException, and IsSafeDescendant turns any failure into false.
 */
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using PhotoAny.Models;

namespace PhotoAny.Services;

internal static class WorkspacePathGuard
{
    /// <summary>
    /// Prefix comparisons ignore case, matching Windows path names.
    /// </summary>
    private static readonly StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;

    internal static bool TryNormalizeWorkspaceId(string value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value) || !Guid.TryParseExact(value, "D", out Guid parsed))
        {
            return false;
        }

        // Guid.ToString("D") yields lowercase hex with hyphens, so the ordinal comparison rejects
        // uppercase spellings that TryParseExact accepted.
        string canonical = parsed.ToString("D");
        if (!string.Equals(value, canonical, StringComparison.Ordinal))
        {
            return false;
        }

        normalized = canonical;
        return true;
    }

    /// <summary>Accepts legacy 32-hex workspace ids and returns them in the hyphenated form.</summary>
    internal static bool TryNormalizeLegacyNWorkspaceId(string value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value) || !Guid.TryParseExact(value, "N", out Guid parsed))
        {
            return false;
        }

        // Hex digits may be in either case, and the output is always the lowercase hyphenated
        // form.
        normalized = parsed.ToString("D");
        return true;
    }

    internal static string ResolveDirectChild(string root, string childName)
    {
        // The name must be one plain segment, with no root, no separator of either kind, and not .
        // or .., so Path.Combine cannot leave root.
        if (string.IsNullOrWhiteSpace(childName) ||
            Path.IsPathRooted(childName) ||
            childName.IndexOfAny(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0 ||
            childName is "." or "..")
        {
            throw new InvalidDataException("Unsafe child path segment.");
        }

        string full = Path.Combine(root, childName);
        return ResolveDescendant(root, full, requireDirectChild: true);
    }

    internal static string ResolveDescendant(
        string root,
        string target,
        bool requireDirectChild = false)
    {
        // GetFullPath resolves . and .. segments, and trailing separators are removed. For
        // example, root C:\data and target C:\data\..\other compare as C:\data and C:\other,
        // giving the relative path ..\other, which is rejected.
        string canonicalRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string canonicalTarget = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));

        string relative = Path.GetRelativePath(canonicalRoot, canonicalTarget);
        // A relative path of "." means the target is the root itself, which is also refused, and a
        // rooted result means the target is on a different volume.
        if (string.IsNullOrWhiteSpace(relative) ||
            relative == "." ||
            Path.IsPathRooted(relative) ||
            relative.Equals("..", StringComparison.Ordinal) ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Path is outside the allowed storage root.");
        }

        // A direct child's relative path is one segment with no separator.
        if (requireDirectChild &&
            (relative.Contains(Path.DirectorySeparatorChar) ||
             relative.Contains(Path.AltDirectorySeparatorChar)))
        {
            throw new InvalidDataException("Path is not a direct child of the allowed storage root.");
        }

        // The trailing separator stops a sibling such as C:\data2 from passing as inside C:\data.
        string boundary = canonicalRoot + Path.DirectorySeparatorChar;
        if (!canonicalTarget.StartsWith(boundary, PathComparison))
        {
            throw new InvalidDataException("Path boundary check failed.");
        }

        EnsureNoReparsePoints(canonicalRoot, canonicalTarget);
        return canonicalTarget;
    }

    /// <summary>
    /// Any exception, including a file-system error while attributes are read, is reported as
    /// false.
    /// </summary>
    internal static bool IsSafeDescendant(string root, string target)
    {
        try
        {
            ResolveDescendant(root, target);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void EnsureNoReparsePoints(string canonicalRoot, string canonicalTarget)
    {
        // The root itself is checked first, then each existing component below it in order.
        ThrowIfReparsePoint(canonicalRoot);

        string relative = Path.GetRelativePath(canonicalRoot, canonicalTarget);
        string current = canonicalRoot;
        foreach (string segment in relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            // The walk stops at the first component that does not exist, since nothing beneath it
            // can exist either.
            if (!File.Exists(current) && !Directory.Exists(current))
            {
                break;
            }

            ThrowIfReparsePoint(current);
        }
    }

    private static void ThrowIfReparsePoint(string path)
    {
        // Missing paths are skipped, so targets that are not yet created can still be resolved.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return;
        }

        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("A reparse point was detected in the workspace storage path.");
        }
    }
}
