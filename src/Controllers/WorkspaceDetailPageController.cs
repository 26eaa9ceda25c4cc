/*
 * Writes the current workspace's state into the workspace detail page's controls. State comes
 * either from a snapshot built here from ReferenceImageManager, used by the parameterless methods,
 * or from the Workspace part of an AppUiState passed in. The second path lets a coordinator-wide
 * refresh reuse its own capture. Fixed text comes from LocalizationService keys in the language
 * the injected delegate returns, while reference counts and relative times are formatted inline
 * per language. The first-run guide card's visibility follows GeneralSettings, which
 * DismissFirstRunGuide updates and saves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Controllers;

internal sealed class WorkspaceDetailPageController
{
    private readonly ReferenceImageManager _referenceImageManager;
    private readonly GeneralSettings _generalSettings;
    /// <summary>
    /// Called on every lookup rather than cached, so a language switch shows up on the next refresh
    /// without rebuilding the controller.
    /// </summary>
    private readonly System.Func<AppLanguage> _getLanguage;
    private readonly System.Action _refreshShortcutSummary;
    private readonly Border _firstRunGuideCard;
    private readonly Button _createFromClipboardButton;
    private readonly TextBlock _createFromClipboardSubtitleText;
    private readonly TextBlock _currentWorkspaceNameText;
    private readonly TextBlock _currentWorkspaceSummaryText;
    private readonly TextBlock _currentWorkspaceAssistBadgeText;
    private readonly TextBlock _currentWorkspaceVisibilityBadgeText;
    private readonly TextBlock _openReferenceCountText;
    private readonly ToggleButton _toggleWorkspaceHiddenButton;
    private readonly ToggleButton _traceAssistEnabledSwitch;
    private readonly ToggleButton _traceMousePassthroughSwitch;
    private readonly ToggleButton _traceAutoOpacitySwitch;
    /// <summary>
    /// The settings page has its own passthrough and auto-opacity switches. RefreshTraceState sets
    /// them from the same values as the workspace page pair, so both pages stay in step.
    /// </summary>
    private readonly ToggleButton _settingsTraceMousePassthroughSwitch;
    private readonly ToggleButton _settingsTraceAutoOpacitySwitch;

    public WorkspaceDetailPageController(
        ReferenceImageManager referenceImageManager,
        GeneralSettings generalSettings,
        System.Func<AppLanguage> getLanguage,
        System.Action refreshShortcutSummary,
        Border firstRunGuideCard,
        Button createFromClipboardButton,
        TextBlock createFromClipboardSubtitleText,
        TextBlock currentWorkspaceNameText,
        TextBlock currentWorkspaceSummaryText,
        TextBlock currentWorkspaceAssistBadgeText,
        TextBlock currentWorkspaceVisibilityBadgeText,
        TextBlock openReferenceCountText,
        ToggleButton toggleWorkspaceHiddenButton,
        ToggleButton traceAssistEnabledSwitch,
        ToggleButton traceMousePassthroughSwitch,
        ToggleButton traceAutoOpacitySwitch,
        ToggleButton settingsTraceMousePassthroughSwitch,
        ToggleButton settingsTraceAutoOpacitySwitch)
    {
        _referenceImageManager = referenceImageManager;
        _generalSettings = generalSettings;
        _getLanguage = getLanguage;
        _refreshShortcutSummary = refreshShortcutSummary;
        _firstRunGuideCard = firstRunGuideCard;
        _createFromClipboardButton = createFromClipboardButton;
        _createFromClipboardSubtitleText = createFromClipboardSubtitleText;
        _currentWorkspaceNameText = currentWorkspaceNameText;
        _currentWorkspaceSummaryText = currentWorkspaceSummaryText;
        _currentWorkspaceAssistBadgeText = currentWorkspaceAssistBadgeText;
        _currentWorkspaceVisibilityBadgeText = currentWorkspaceVisibilityBadgeText;
        _openReferenceCountText = openReferenceCountText;
        _toggleWorkspaceHiddenButton = toggleWorkspaceHiddenButton;
        _traceAssistEnabledSwitch = traceAssistEnabledSwitch;
        _traceMousePassthroughSwitch = traceMousePassthroughSwitch;
        _traceAutoOpacitySwitch = traceAutoOpacitySwitch;
        _settingsTraceMousePassthroughSwitch = settingsTraceMousePassthroughSwitch;
        _settingsTraceAutoOpacitySwitch = settingsTraceAutoOpacitySwitch;
    }

    private AppLanguage CurrentLanguage => _getLanguage();
    private string L(string key) => LocalizationService.Get(key, CurrentLanguage);

    /// <summary>
    /// Same steps as the AppUiState overload, but builds its own snapshot from the manager. Both
    /// end by updating the guide card and calling the shortcut summary delegate.
    /// </summary>
    public void RefreshWorkspaceDetail()
    {
        var state = CaptureWorkspaceState();
        RefreshReferenceCount(state);
        RefreshCurrentWorkspaceDashboard(state);
        RefreshTraceState(state);
        RefreshFirstRunGuideVisibility();
        _refreshShortcutSummary();
    }

    public void RefreshWorkspaceDetail(AppUiState state)
    {
        RefreshReferenceCount(state.Workspace);
        RefreshCurrentWorkspaceDashboard(state.Workspace);
        RefreshTraceState(state.Workspace);
        RefreshFirstRunGuideVisibility();
        _refreshShortcutSummary();
    }

    public void RefreshReferenceCount()
    {
        RefreshReferenceCount(CaptureWorkspaceState());
    }

    private void RefreshReferenceCount(WorkspaceUiState state)
    {
        // The format string receives the raw count as its only argument; for example, 3 open
        // references fills {0} with 3.
        _openReferenceCountText.Text = string.Format(L("WorkspaceDetail.ReferenceCountFormat"), state.ReferenceCount);
    }

    private void RefreshCurrentWorkspaceDashboard(WorkspaceUiState state)
    {
        _currentWorkspaceNameText.Text = state.CurrentWorkspaceDisplayName;
        // The arguments are, in order, the localized count phrase, the hidden count as a plain
        // number and the relative save time. For example, 4 references with 1 hidden, saved 10
        // minutes ago in English, gives "4 reference(s)", 1 and "10 minute(s) ago".
        _currentWorkspaceSummaryText.Text = string.Format(
            L("WorkspaceDashboard.SummaryFormat"),
            FormatReferenceCount(state.ReferenceCount),
            state.HiddenReferenceCount,
            FormatRelativeTime(state.LastSavedAt));
        _currentWorkspaceAssistBadgeText.Text = state.IsTraceAssistEnabled
            ? L("WorkspaceDashboard.AssistOn")
            : L("WorkspaceDashboard.AssistOff");
        _currentWorkspaceVisibilityBadgeText.Text = state.IsWorkspaceHidden
            ? L("WorkspaceDashboard.Hidden")
            : L("WorkspaceDashboard.Visible");
    }

    private string FormatReferenceCount(int count)
    {
        // Any language not listed falls to the last arm.
        return CurrentLanguage switch
        {
            AppLanguage.English => $"{count} reference(s)",
            AppLanguage.Japanese => $"{count} 枚の参考画像",
            AppLanguage.Korean => $"참고 이미지 {count}장",
            _ => $"{count} 张参考图",
        };
    }

    private string FormatRelativeTime(DateTime time)
    {
        // A save time later than now gives a negative delta, which is below 30 seconds and so
        // reads as just now.
        var delta = DateTime.Now - time;
        if (delta.TotalSeconds < 30)
        {
            return L("Common.JustNow");
        }

        if (delta.TotalMinutes < 60)
        {
            // Truncates the minutes and floors them at 1. At 45 seconds TotalMinutes is 0.75,
            // which casts to 0 and is shown as 1; at 59.9 minutes it shows 59.
            var minutes = Math.Max(1, (int)delta.TotalMinutes);
            return CurrentLanguage switch
            {
                AppLanguage.English => $"{minutes} minute(s) ago",
                AppLanguage.Japanese => $"{minutes} 分前",
                AppLanguage.Korean => $"{minutes}분 전",
                _ => $"{minutes} 分钟前",
            };
        }

        if (delta.TotalHours < 24)
        {
            // Hours truncate the same way: 90 minutes is TotalHours 1.5 and is shown as 1 hour,
            // and 23 hours 59 minutes shows 23.
            var hours = Math.Max(1, (int)delta.TotalHours);
            return CurrentLanguage switch
            {
                AppLanguage.English => $"{hours} hour(s) ago",
                AppLanguage.Japanese => $"{hours} 時間前",
                AppLanguage.Korean => $"{hours}시간 전",
                _ => $"{hours} 小时前",
            };
        }

        // From 24 hours on, an absolute date is shown instead. The English arm fixes the invariant
        // culture so the month abbreviation is always English, while the other arms format with
        // the thread's current culture.
        return CurrentLanguage switch
        {
            AppLanguage.English => time.ToString("MMM d HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            AppLanguage.Japanese => time.ToString("M月d日 HH:mm"),
            AppLanguage.Korean => time.ToString("M월 d일 HH:mm"),
            _ => time.ToString("M月d日 HH:mm"),
        };
    }

    public void RefreshTraceState()
    {
        RefreshTraceState(CaptureWorkspaceState());
    }

    private void RefreshTraceState(WorkspaceUiState state)
    {
        // In WPF, setting IsChecked raises Checked or Unchecked when the value changes, so any
        // handlers on these switches can run during a refresh.
        _toggleWorkspaceHiddenButton.IsChecked = state.IsWorkspaceHidden;
        _traceAssistEnabledSwitch.IsChecked = state.IsTraceAssistEnabled;
        _traceMousePassthroughSwitch.IsChecked = state.IsTraceAssistMousePassthroughEnabled;
        _traceAutoOpacitySwitch.IsChecked = state.IsTraceAssistAutoOpacityEnabled;
        _settingsTraceMousePassthroughSwitch.IsChecked = state.IsTraceAssistMousePassthroughEnabled;
        _settingsTraceAutoOpacitySwitch.IsChecked = state.IsTraceAssistAutoOpacityEnabled;
    }

    public void RefreshFirstRunGuideVisibility()
    {
        // Reads only the in-memory settings; nothing is loaded from disk here.
        _firstRunGuideCard.Visibility = _generalSettings.FirstRunGuideDismissed
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    public void DismissFirstRunGuide()
    {
        // The flag is saved through GeneralSettingsService before the card is collapsed.
        _generalSettings.FirstRunGuideDismissed = true;
        GeneralSettingsService.Save(_generalSettings);
        RefreshFirstRunGuideVisibility();
    }

    public void SetClipboardImportUiState(bool isLoading)
    {
        // While loading, the button is disabled, so it cannot start another import until the
        // caller passes false again. The subtitle switches between the loading text and the normal
        // description.
        _createFromClipboardButton.IsEnabled = !isLoading;
        _createFromClipboardSubtitleText.Text = isLoading
            ? L("ClipboardNetwork.Loading")
            : L("WorkspaceDetail.ClipboardCreateDesc");
    }

    private WorkspaceUiState CaptureWorkspaceState()
    {
        var workspace = _referenceImageManager.CurrentWorkspace;
        // An empty or whitespace-only name shows the localized unnamed label. Other names are
        // trimmed for display only: "  Sketch " shows as "Sketch", while CurrentWorkspaceName
        // keeps the raw value.
        var displayName = string.IsNullOrWhiteSpace(workspace.Name) ? L("Workspace.Unnamed") : workspace.Name.Trim();

        // Each call reads every value from the manager afresh, and the workspace summaries and
        // reference states come from its snapshot methods.
        return new WorkspaceUiState
        {
            CurrentWorkspaceId = workspace.Id,
            CurrentWorkspaceName = workspace.Name,
            CurrentWorkspaceDisplayName = displayName,
            AskBeforeExit = workspace.AskBeforeExit,
            IsWorkspaceHidden = _referenceImageManager.IsWorkspaceHidden,
            IsTraceAssistEnabled = _referenceImageManager.IsTraceAssistEnabled,
            IsTraceAssistMousePassthroughEnabled = _referenceImageManager.IsTraceAssistMousePassthroughEnabled,
            IsTraceAssistAutoOpacityEnabled = _referenceImageManager.IsTraceAssistAutoOpacityEnabled,
            ReferenceCount = _referenceImageManager.ReferenceCount,
            HiddenReferenceCount = _referenceImageManager.HiddenReferenceCount,
            LastSavedAt = _referenceImageManager.LastSavedAt,
            WorkspaceSummaries = _referenceImageManager.GetWorkspaceSummariesSnapshot(),
            CurrentReferences = _referenceImageManager.GetCurrentReferenceStates(),
        };
    }
}
