/*
 * Immutable snapshots of UI state: AppUiState groups language, theme, workspace, update-check and
 * onboarding state with a capture time, and each type exposes a shared Empty instance built from
 * defaults. All properties are init-only, so a change means building a new snapshot rather than
 * mutating one.
 */
namespace PhotoAny.Models;

public sealed class AppUiState
{
    public AppLanguage Language { get; init; } = AppLanguage.English;

    public AppThemeMode ThemeMode { get; init; } = AppThemeMode.System;

    public WorkspaceUiState Workspace { get; init; } = WorkspaceUiState.Empty;
    public UpdateCheckState Update { get; init; } = UpdateCheckState.NotChecked;
    public OnboardingUiState Onboarding { get; init; } = OnboardingUiState.Empty;
    /// <summary>
    /// Set from local time when the snapshot is constructed, so Empty's value is fixed when that
    /// static instance is first created.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.Now;

    public static AppUiState Empty { get; } = new();
}

public sealed class WorkspaceUiState
{
    public string CurrentWorkspaceId { get; init; } = string.Empty;

    public string CurrentWorkspaceName { get; init; } = string.Empty;

    public string CurrentWorkspaceDisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to DateTime.MinValue when no save time is supplied.
    /// </summary>
    public DateTime LastSavedAt { get; init; } = DateTime.MinValue;

    public bool AskBeforeExit { get; init; }

    /// <summary>
    /// Lists default to empty arrays rather than null, so consumers can enumerate them without null
    /// checks unless a caller sets null explicitly.
    /// </summary>
    public IReadOnlyList<WorkspaceSummary> WorkspaceSummaries { get; init; }
        = Array.Empty<WorkspaceSummary>();
    public IReadOnlyList<WorkspaceReferenceState> CurrentReferences { get; init; }
        = Array.Empty<WorkspaceReferenceState>();

    public bool IsWorkspaceHidden { get; init; }

    public bool IsRightDockCollapsed { get; init; }

    public bool IsTraceAssistEnabled { get; init; }

    public bool IsTraceAssistMousePassthroughEnabled { get; init; }

    public bool IsTraceAssistAutoOpacityEnabled { get; init; }
    internal bool AreAllReferenceImagesLocked { get; init; }
    internal bool HasLockedReferences { get; init; }
    internal bool HasUnlockedReferences { get; init; }

    public int ReferenceCount { get; init; }

    public int HiddenReferenceCount { get; init; }

    public static WorkspaceUiState Empty { get; } = new();
}

public sealed class OnboardingUiState
{
    public bool WorkspaceTutorialDismissed { get; init; }

    public bool HasReference { get; init; }

    public bool AdjustReferenceCompleted { get; init; }

    public bool TraceAssistCompleted { get; init; }

    public bool HideWorkspaceCompleted { get; init; }

    public int CurrentStep { get; init; }

    public static OnboardingUiState Empty { get; } = new();
}
