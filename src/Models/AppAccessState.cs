/*
 * Holds an init-only snapshot of application access: its kind, license outcome, trial window and
 * the reason use is blocked.
 */
namespace PhotoAny.Models;

internal sealed class AppAccessState
{
    internal AppAccessKind Kind { get; init; }
    /// <summary>
    /// Defaults to a failed Missing license, so a snapshot built without one carries no valid
    /// license.
    /// </summary>
    internal LicenseState LicenseState { get; init; } = LicenseState.Fail(LicenseStatus.Missing,
        string.Empty);
    internal string BlockReason { get; init; } = string.Empty;
    internal bool CanUseApplication => Kind is AppAccessKind.Formal or AppAccessKind.TrialActive;
    internal bool IsFormal => Kind == AppAccessKind.Formal;
    internal bool IsTrial => Kind == AppAccessKind.TrialActive;
    internal DateTimeOffset? TrialStartedAtUtc { get; init; }
    internal DateTimeOffset? TrialExpiresAtUtc { get; init; }
    internal int TrialRemainingDays { get; init; }
    internal DateTimeOffset EffectiveNowUtc { get; init; }
    internal DateTimeOffset? ActivatedAtUtc { get; init; }
}
