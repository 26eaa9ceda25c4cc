using PhotoAny.Models;

namespace PhotoAny.Services;

/// <summary>
/// Sums up how a runtime change (visibility, click-through) took on the native windows it was
/// applied to.
/// </summary>
public static class RuntimeAppliedStatePolicy
{
    /// <summary>
    /// NotApplicable when no window was tried, Degraded when at least one failed, otherwise
    /// Applied.
    /// </summary>
    public static AppliedState Aggregate(int attempted, int failed)
    {
        if (attempted <= 0)
        {
            return AppliedState.NotApplicable;
        }

        return failed > 0 ? AppliedState.Degraded : AppliedState.Applied;
    }
}
