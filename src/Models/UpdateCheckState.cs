using System;

namespace PhotoAny.Models;

/// <summary>
/// One immutable snapshot of the update check; UpdateCheckService replaces it whole.
/// </summary>
public sealed class UpdateCheckState
{
    public static UpdateCheckState NotChecked { get; } = new();

    public bool IsChecking { get; init; }
    public bool HasChecked { get; init; }
    public bool IsFailed { get; init; }
    public bool IsFromTrustedCache { get; init; }
    public bool IsUpdateAvailable { get; init; }
    public bool ForceUpdate { get; init; }
    public UpdatePolicyStatus PolicyStatus { get; init; }
    public UpdateCheckFailureKind FailureKind { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    public string DisplayLatestVersion { get; init; } = string.Empty;
    public string MinSupportedVersion { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public string ReleaseNotes { get; init; } = string.Empty;
    public string InstallerFileName { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public long FileSizeBytes { get; init; }
    public DateTimeOffset CheckedAt { get; init; }
}
