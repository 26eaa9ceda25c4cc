using PhotoAny.Models;

namespace PhotoAny.Services;

/// <summary>
/// Decides whether a reference window is shown, from the app-wide visibility flag and the
/// reference's own hidden flag.
/// </summary>
public static class ReferenceVisibilityPolicy
{
    /// <summary>
    /// A reference is masked when all images are hidden app-wide or when it is hidden on its own.
    /// </summary>
    public static bool IsMasked(bool imagesVisible, bool hidden)
    {
        return !imagesVisible || hidden;
    }

    /// <summary>
    /// The hidden flag to store for a reference when its window is saved. While images are shown
    /// app-wide, a window that is not visible was hidden on its own. While they are hidden
    /// app-wide, every window is invisible for that reason alone, so the stored flag is kept.
    /// </summary>
    public static bool IndividualHiddenAfterSave(bool imagesVisible, bool previousHidden, bool windowIsVisible)
    {
        return imagesVisible ? !windowIsVisible : previousHidden;
    }
}

/// <summary>
/// One-time migration of the app-wide reference visibility setting. Settings written before the
/// setting existed derive it from the old per-workspace hidden flag.
/// </summary>
public static class ReferenceVisibilityMigration
{
    public static ReferenceVisibilityMigrationResult Resolve(
        bool imagesVisible,
        bool imagesVisibleWasPresent,
        int migrationVersion,
        bool workspaceIsHidden)
    {
        // Settings already migrated keep their stored value, and nothing needs persisting.
        if (migrationVersion >= GeneralSettings.CurrentReferenceVisibilityMigrationVersion)
        {
            return new ReferenceVisibilityMigrationResult(imagesVisible, migrationVersion, false);
        }

        // A stored visibility key wins. Without it the legacy workspace flag decides. Either way
        // the result is reported as changed, so the new version is written once.
        var visible = imagesVisibleWasPresent ? imagesVisible : !workspaceIsHidden;
        return new ReferenceVisibilityMigrationResult(
            visible,
            GeneralSettings.CurrentReferenceVisibilityMigrationVersion,
            true);
    }
}
