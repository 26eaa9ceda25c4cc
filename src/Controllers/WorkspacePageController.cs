/*
 * Drives the workspace management page: a searchable, reorderable list of workspace rows, a header
 * and footer with counts and bulk buttons, and a grid of reference cards for whichever workspace
 * row is selected. Refreshes start from one WorkspaceUiState snapshot of ReferenceImageManager.
 * The header, footer and card grid are then redrawn from that snapshot, and the workspace list is
 * also rebuilt when asked. Every user action (rename, delete, hide, lock, import, reorder, switch)
 * is sent to the manager, and the page then refreshes through the host's refresh callback. The
 * selected workspace id, the batch selection and the drag/drop state persist between these
 * refreshes, so later refreshes keep the selection and only redraw cards when they must.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PhotoAny.Services;
using PhotoAny.Models;
using PhotoAny.Views;
using PhotoAny.Views.Components;

namespace PhotoAny.Controllers;

/// <summary>
/// Has no data source of its own: it reads and changes workspaces only through the manager and the
/// host callbacks, and the page's controls are passed in by the owner window.
/// </summary>
internal sealed class WorkspacePageController
{
    /// <summary>
    /// Parent for every dialog and toast, source of theme resources and icons, and the element that
    /// drag positions and outside clicks are measured against.
    /// </summary>
    private readonly Window _owner;
    private readonly ReferenceImageManager _referenceImageManager;
    /// <summary>
    /// Read on every lookup, so a language change shows on the next refresh without rebuilding the
    /// controller.
    /// </summary>
    private readonly Func<AppLanguage> _getLanguage;
    private readonly Func<string, string> _getWorkspaceDisplayName;
    /// <summary>
    /// Host callback that shows a status message, optionally anchored near a given element.
    /// </summary>
    private readonly Action<string, FrameworkElement?> _setStatusText;
    /// <summary>
    /// Host callback that refreshes the whole window; it is called after most actions that change
    /// data.
    /// </summary>
    private readonly Action _refreshAllUi;
    private readonly Action _showWorkspacePage;

    private readonly ToggleButton _askBeforeExitButton;
    private readonly StackPanel _workspaceListPanel;
    private readonly TextBlock _workspaceListFooterText;
    private readonly StackPanel _workspaceReferenceListPanel;
    private readonly TextBox _workspaceSearchTextBox;
    private readonly TextBlock _workspaceSearchPlaceholderText;
    private readonly StackPanel _workspaceHeaderNamePanel;
    private readonly TextBlock _workspaceHeaderProjectNameText;
    private readonly Button _workspaceHeaderShowAllReferencesButton;
    private readonly Button _workspaceHeaderHideAllReferencesButton;
    private readonly Button _workspaceHeaderLockAllButton;
    private readonly Button _workspaceHeaderUnlockAllButton;
    private readonly Button _workspaceHeaderBatchButton;
    private readonly StackPanel _workspaceHeaderBatchActionsPanel;
    private readonly Button _workspaceHeaderBatchHideButton;
    private readonly Button _workspaceHeaderBatchDeleteButton;
    private readonly Button _workspaceHeaderBatchCancelButton;
    private readonly TextBlock _workspaceReferenceListTitleText;
    private readonly TextBlock _workspaceFooterImageCountText;
    private readonly TextBlock _workspaceFooterVisibleCountText;
    private readonly MenuItem _workspaceHeaderDockMenuItem;

    /// <summary>
    /// WrapPanel holding the cards; null while the list shows the empty state or has not been built
    /// yet.
    /// </summary>
    private WrapPanel? _referenceCardsPanel;
    /// <summary>
    /// Pointer position in owner coordinates at left-button press, compared with later moves to
    /// decide when a drag begins.
    /// </summary>
    private Point _workspaceDragStartPoint;
    /// <summary>
    /// Set after a double-click or a started drag so the following button-up does not also act as a
    /// single-click selection.
    /// </summary>
    private bool _workspaceSuppressNextClick;
    /// <summary>
    /// Row that currently shows a drop highlight, so moving to another row can clear it first.
    /// </summary>
    private Border? _workspaceDropTargetRow;
    private bool _isReferenceBatchMode;
    /// <summary>
    /// References the card grid was last drawn from; the next refresh compares against them to
    /// decide between reuse and rebuild.
    /// </summary>
    private IReadOnlyList<WorkspaceReferenceState> _lastRenderedReferences = Array.Empty<WorkspaceReferenceState>();
    /// <summary>
    /// Live cards keyed by reference id, ignoring case; kept the same size as
    /// _lastRenderedReferences while the grid is attached.
    /// </summary>
    private readonly Dictionary<string, WorkspaceReferenceCardView> _referenceCards = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Workspace id the card grid was built for; a different selected id forces a rebuild.
    /// </summary>
    private string _renderedReferenceWorkspaceId = string.Empty;
    /// <summary>
    /// Id of the row under the current press; empty when no drag can start from that press.
    /// </summary>
    private string _workspaceDragSourceId = string.Empty;
    /// <summary>
    /// Workspace whose references the cards show; it can differ from the current workspace, and
    /// then the cards are read-only.
    /// </summary>
    private string _selectedWorkspaceId = string.Empty;
    /// <summary>
    /// Ids ticked in batch mode. Ids of locked or no-longer-listed references are dropped on each
    /// card refresh.
    /// </summary>
    private readonly HashSet<string> _batchSelectedReferenceIds = new(StringComparer.OrdinalIgnoreCase);

    public WorkspacePageController(
        Window owner,
        ReferenceImageManager referenceImageManager,
        Func<AppLanguage> getLanguage,
        Func<string, string> getWorkspaceDisplayName,
        Action<string, FrameworkElement?> setStatusText,
        Action refreshAllUi,
        Action showWorkspacePage,
        ToggleButton askBeforeExitButton,
        StackPanel workspaceListPanel,
        TextBlock workspaceListFooterText,
        StackPanel workspaceReferenceListPanel,
        TextBox workspaceSearchTextBox,
        TextBlock workspaceSearchPlaceholderText,
        StackPanel workspaceHeaderNamePanel,
        TextBlock workspaceHeaderProjectNameText,
        Button workspaceHeaderShowAllReferencesButton,
        Button workspaceHeaderHideAllReferencesButton,
        Button workspaceHeaderLockAllButton,
        Button workspaceHeaderUnlockAllButton,
        Button workspaceHeaderBatchButton,
        StackPanel workspaceHeaderBatchActionsPanel,
        Button workspaceHeaderBatchHideButton,
        Button workspaceHeaderBatchDeleteButton,
        Button workspaceHeaderBatchCancelButton,
        TextBlock workspaceReferenceListTitleText,
        TextBlock workspaceFooterImageCountText,
        TextBlock workspaceFooterVisibleCountText,
        MenuItem workspaceHeaderDockMenuItem)
    {
        _owner = owner;
        _referenceImageManager = referenceImageManager;
        _getLanguage = getLanguage;
        _getWorkspaceDisplayName = getWorkspaceDisplayName;
        _setStatusText = setStatusText;
        _refreshAllUi = refreshAllUi;
        _showWorkspacePage = showWorkspacePage;
        _askBeforeExitButton = askBeforeExitButton;
        _workspaceListPanel = workspaceListPanel;
        _workspaceListFooterText = workspaceListFooterText;
        _workspaceReferenceListPanel = workspaceReferenceListPanel;
        _workspaceSearchTextBox = workspaceSearchTextBox;
        _workspaceSearchPlaceholderText = workspaceSearchPlaceholderText;
        _workspaceHeaderNamePanel = workspaceHeaderNamePanel;
        _workspaceHeaderProjectNameText = workspaceHeaderProjectNameText;
        _workspaceHeaderShowAllReferencesButton = workspaceHeaderShowAllReferencesButton;
        _workspaceHeaderHideAllReferencesButton = workspaceHeaderHideAllReferencesButton;
        _workspaceHeaderLockAllButton = workspaceHeaderLockAllButton;
        _workspaceHeaderUnlockAllButton = workspaceHeaderUnlockAllButton;
        _workspaceHeaderBatchButton = workspaceHeaderBatchButton;
        _workspaceHeaderBatchActionsPanel = workspaceHeaderBatchActionsPanel;
        _workspaceHeaderBatchHideButton = workspaceHeaderBatchHideButton;
        _workspaceHeaderBatchDeleteButton = workspaceHeaderBatchDeleteButton;
        _workspaceHeaderBatchCancelButton = workspaceHeaderBatchCancelButton;
        _workspaceReferenceListTitleText = workspaceReferenceListTitleText;
        _workspaceFooterImageCountText = workspaceFooterImageCountText;
        _workspaceFooterVisibleCountText = workspaceFooterVisibleCountText;
        _workspaceHeaderDockMenuItem = workspaceHeaderDockMenuItem;

        // The placeholder hides while the box has focus even when empty, so focus changes must
        // redraw it as well as text changes.
        _workspaceSearchTextBox.GotKeyboardFocus += (_, _) => RefreshSearchPlaceholder();
        _workspaceSearchTextBox.LostKeyboardFocus += (_, _) => RefreshSearchPlaceholder();
        // Sets the placeholder's starting visibility before any focus or text event has fired.
        RefreshSearchPlaceholder();
    }

    private AppLanguage CurrentLanguage => _getLanguage();
    /// <summary>
    /// Looks up a localized string for the language in effect at call time.
    /// </summary>
    private string L(string key) => LocalizationService.Get(key, CurrentLanguage);

    private void SetStatusText(string message, FrameworkElement? target = null) => _setStatusText(message, target);

    /// <summary>
    /// Copies every value the page displays from the manager into one object, so a refresh pass
    /// reads consistent values instead of querying the manager repeatedly part-way through.
    /// </summary>
    internal WorkspaceUiState CaptureWorkspaceState()
    {
        var workspace = _referenceImageManager.CurrentWorkspace;
        return new WorkspaceUiState
        {
            CurrentWorkspaceId = workspace.Id,
            CurrentWorkspaceName = workspace.Name,
            CurrentWorkspaceDisplayName = _getWorkspaceDisplayName(workspace.Name),
            AskBeforeExit = workspace.AskBeforeExit,
            IsWorkspaceHidden = _referenceImageManager.IsWorkspaceHidden,
            IsRightDockCollapsed = _referenceImageManager.IsRightDockCollapsed,
            IsTraceAssistEnabled = _referenceImageManager.IsTraceAssistEnabled,
            IsTraceAssistMousePassthroughEnabled = _referenceImageManager.IsTraceAssistMousePassthroughEnabled,
            IsTraceAssistAutoOpacityEnabled = _referenceImageManager.IsTraceAssistAutoOpacityEnabled,
            AreAllReferenceImagesLocked = _referenceImageManager.AreAllReferenceImagesLocked,
            HasLockedReferences = _referenceImageManager.HasLockedReferences,
            HasUnlockedReferences = _referenceImageManager.HasUnlockedReferences,
            ReferenceCount = _referenceImageManager.ReferenceCount,
            HiddenReferenceCount = _referenceImageManager.HiddenReferenceCount,
            LastSavedAt = _referenceImageManager.LastSavedAt,
            WorkspaceSummaries = _referenceImageManager.GetWorkspaceSummariesSnapshot(),
            CurrentReferences = _referenceImageManager.GetCurrentReferenceStates()
        };
    }

    public void RefreshWorkspaceStatus()
        => RefreshWorkspaceStatus(CaptureWorkspaceState());

    /// <summary>
    /// Redraws the header, footer and cards but leaves the workspace rows alone;
    /// RefreshWorkspaceList is the variant that also rebuilds the rows.
    /// </summary>
    public void RefreshWorkspaceStatus(WorkspaceUiState state)
    {
        // Must run first: the card refresh below reads _selectedWorkspaceId, which may point at a
        // workspace that no longer exists.
        EnsureSelectedWorkspace(state);
        _askBeforeExitButton.IsChecked = state.AskBeforeExit;
        RefreshWorkspaceHeader(state);
        RefreshWorkspaceFooter(state);
        RefreshReferenceCards(GetSelectedWorkspaceReferences(state));
    }

    public void RefreshWorkspaceList()
        => RefreshWorkspaceList(CaptureWorkspaceState());

    /// <summary>
    /// Rebuilds the workspace rows from scratch on every call, then redraws header, footer and
    /// cards from the same snapshot.
    /// </summary>
    public void RefreshWorkspaceList(WorkspaceUiState state)
    {
        EnsureSelectedWorkspace(state);
        _askBeforeExitButton.IsChecked = state.AskBeforeExit;
        _workspaceListPanel.Children.Clear();

        IEnumerable<WorkspaceSummary> filtered = state.WorkspaceSummaries;
        // Matching is a case-insensitive substring test on the stored Name, not on the display
        // name from _getWorkspaceDisplayName.
        var keyword = _workspaceSearchTextBox.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            filtered = filtered.Where(item => item.Name.IndexOf(keyword, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        var orderedSummaries = GetOrderedWorkspaceSummaries(filtered);
        // The footer counts every workspace even when the search hides some; with 5 workspaces and
        // 2 matches it still shows 5.
        var totalWorkspaceCount = state.WorkspaceSummaries.Count;
        var visibleCount = 0;

        foreach (var workspace in orderedSummaries)
        {
            _workspaceListPanel.Children.Add(BuildWorkspaceManageRow(workspace));
            visibleCount++;
        }

        // The empty-state text tells apart no matches for a search from no workspaces to show at
        // all.
        if (visibleCount == 0)
        {
            _workspaceListPanel.Children.Add(CreateWorkspaceEmptyState(
                string.IsNullOrWhiteSpace(keyword)
                    ? L("Workspace.EmptyOther")
                    : L("Workspace.EmptySearch")));
        }

        _workspaceListFooterText.Text = FormatWorkspaceCount(totalWorkspaceCount);
        RefreshWorkspaceHeader(state);
        RefreshWorkspaceFooter(state);
        RefreshReferenceCards(GetSelectedWorkspaceReferences(state));
    }

    /// <summary>
    /// Ordering rule: with no DisplayOrder set anywhere, rows sort by display name descending. Once
    /// any row has an order, rows sort by DisplayOrder ascending with unordered rows last (treated
    /// as int.MaxValue), and ties fall back to display name descending. Example: orders 2, none, 0
    /// give 0, 2, then the unordered row.
    /// </summary>
    private List<WorkspaceSummary> GetOrderedWorkspaceSummaries(IEnumerable<WorkspaceSummary> summaries)
    {
        var ordered = summaries.ToList();
        var hasExplicitOrder = ordered.Any(item => item.DisplayOrder.HasValue);
        if (!hasExplicitOrder)
        {
            return ordered
                .OrderByDescending(item => _getWorkspaceDisplayName(item.Name), StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        return ordered
            .OrderBy(item => item.DisplayOrder ?? int.MaxValue)
            .ThenByDescending(item => _getWorkspaceDisplayName(item.Name), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Keeps the selection while it still names a listed workspace; otherwise it falls back to the
    /// workspace flagged IsCurrent, then the first summary, then the current workspace id.
    /// </summary>
    private void EnsureSelectedWorkspace(WorkspaceUiState state)
    {
        if (!string.IsNullOrWhiteSpace(_selectedWorkspaceId)
            && state.WorkspaceSummaries.Any(item => string.Equals(item.Id, _selectedWorkspaceId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _selectedWorkspaceId = state.WorkspaceSummaries.FirstOrDefault(item => item.IsCurrent)?.Id
                               ?? state.WorkspaceSummaries.FirstOrDefault()?.Id
                               ?? state.CurrentWorkspaceId;
    }

    /// <summary>
    /// The current workspace's references are already in the snapshot; any other selected workspace
    /// is fetched separately from the manager.
    /// </summary>
    private IReadOnlyList<WorkspaceReferenceState> GetSelectedWorkspaceReferences(WorkspaceUiState state)
    {
        if (string.IsNullOrWhiteSpace(_selectedWorkspaceId) || string.Equals(_selectedWorkspaceId, state.CurrentWorkspaceId, StringComparison.OrdinalIgnoreCase))
        {
            return state.CurrentReferences;
        }

        return _referenceImageManager.GetWorkspaceReferenceStatesSnapshot(_selectedWorkspaceId);
    }

    /// <summary>
    /// A blank selection counts as the current workspace, matching the fallback in
    /// GetSelectedWorkspaceReferences.
    /// </summary>
    private bool IsSelectedWorkspaceCurrent()
        => string.IsNullOrWhiteSpace(_selectedWorkspaceId)
           || string.Equals(_selectedWorkspaceId, _referenceImageManager.CurrentWorkspace.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads a fresh summary list from the manager rather than a snapshot, and returns null when
    /// the selected id is not among the summaries.
    /// </summary>
    private WorkspaceSummary? GetSelectedWorkspaceSummary()
        => _referenceImageManager.GetWorkspaceSummariesSnapshot()
            .FirstOrDefault(item => string.Equals(item.Id, _selectedWorkspaceId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Falls back to the current workspace's name when the selected id is not found.
    /// </summary>
    private string GetSelectedWorkspaceDisplayName()
    {
        var selected = GetSelectedWorkspaceSummary();
        return selected == null
            ? _getWorkspaceDisplayName(_referenceImageManager.CurrentWorkspace.Name)
            : _getWorkspaceDisplayName(selected.Name);
    }

    /// <summary>
    /// The default arm covers any language value not listed.
    /// </summary>
    private string FormatWorkspaceCount(int count)
        => CurrentLanguage switch
        {
            AppLanguage.English => $"{count} workspace(s)",
            AppLanguage.Japanese => $"{count} 個のワークスペース",
            AppLanguage.Korean => $"작업공간 {count}개",
            _ => $"{count} 个工作区"
        };

    /// <summary>
    /// Ignores text changes raised before the window has loaded.
    /// </summary>
    public void HandleWorkspaceSearchTextChanged()
    {
        if (!_owner.IsLoaded)
        {
            return;
        }

        RefreshSearchPlaceholder();
        RefreshWorkspaceList();
    }

    public void RefreshSearchPlaceholder()
    {
        var hasText = !string.IsNullOrWhiteSpace(_workspaceSearchTextBox.Text);
        _workspaceSearchPlaceholderText.Visibility = hasText || _workspaceSearchTextBox.IsKeyboardFocusWithin
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Saves, reports success, then refreshes so the last-saved time and other values are reread.
    /// </summary>
    public void SaveCurrentWorkspace()
    {
        _referenceImageManager.SaveCurrentWorkspace();
        SetStatusText(L("Workspace.Saved"));
        _refreshAllUi();
    }

    /// <summary>
    /// Selects the new workspace before the refresh so the list highlights it and the cards show
    /// its (initially returned) references.
    /// </summary>
    public void NewWorkspace()
    {
        _referenceImageManager.NewWorkspace();
        TelemetryService.Track("workspace_created");
        _selectedWorkspaceId = _referenceImageManager.CurrentWorkspace.Id;
        SetStatusText(L("Workspace.NewCreated"));
        _refreshAllUi();
        _showWorkspacePage();
    }

    /// <summary>
    /// Flips the flag on the current workspace and saves straight away; the refresh then moves the
    /// toggle to match the saved value.
    /// </summary>
    public void ToggleAskBeforeExit()
    {
        _referenceImageManager.CurrentWorkspace.AskBeforeExit = !_referenceImageManager.CurrentWorkspace.AskBeforeExit;
        _referenceImageManager.SaveCurrentWorkspace();
        _refreshAllUi();
    }

    /// <summary>
    /// Opens the current workspace's own folder (folder path joined with its id). Creating it first
    /// means the shell is always given a folder that exists; shell execute on a folder path opens
    /// it in the system file browser.
    /// </summary>
    public void OpenWorkspaceRootFolder()
    {
        var path = Path.Combine(_referenceImageManager.WorkspaceFolderPath, _referenceImageManager.CurrentWorkspace.Id);
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }

    private string FormatReferenceCount(int count)
        => CurrentLanguage switch
        {
            AppLanguage.English => $"{count} reference(s)",
            AppLanguage.Japanese => $"{count} 枚の参考画像",
            AppLanguage.Korean => $"참고 이미지 {count}장",
            _ => $"{count} 张参考图"
        };

    /// <summary>
    /// Differences under 30 seconds read as just now, including times in the future, where the
    /// difference is negative. Minutes and hours are truncated but never below 1: 45 seconds gives
    /// 1 minute and 150 minutes gives 2 hours. From 24 hours on, a month-day-time format is used,
    /// fixed to invariant culture for English and to the current culture otherwise.
    /// </summary>
    private string FormatRelativeTime(DateTime time)
    {
        var delta = DateTime.Now - time;
        if (delta.TotalSeconds < 30)
        {
            return L("Common.JustNow");
        }

        if (delta.TotalMinutes < 60)
        {
            var minutes = Math.Max(1, (int)delta.TotalMinutes);
            return CurrentLanguage switch
            {
                AppLanguage.English => $"{minutes} minute(s) ago",
                AppLanguage.Japanese => $"{minutes} 分前",
                AppLanguage.Korean => $"{minutes}분 전",
                _ => $"{minutes} 分钟前"
            };
        }

        if (delta.TotalHours < 24)
        {
            var hours = Math.Max(1, (int)delta.TotalHours);
            return CurrentLanguage switch
            {
                AppLanguage.English => $"{hours} hour(s) ago",
                AppLanguage.Japanese => $"{hours} 時間前",
                AppLanguage.Korean => $"{hours}시간 전",
                _ => $"{hours} 小时前"
            };
        }

        return CurrentLanguage switch
        {
            AppLanguage.English => time.ToString("MMM d HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            AppLanguage.Japanese => time.ToString("M月d日 HH:mm"),
            AppLanguage.Korean => time.ToString("M월 d일 HH:mm"),
            _ => time.ToString("M月d日 HH:mm")
        };
    }

    /// <summary>
    /// Header state comes from the current workspace even when another workspace is selected in the
    /// list.
    /// </summary>
    private void RefreshWorkspaceHeader(WorkspaceUiState state)
    {
        var currentName = state.CurrentWorkspaceDisplayName;
        _workspaceHeaderProjectNameText.Text = currentName;
        _workspaceHeaderProjectNameText.ToolTip = currentName;

        // All hidden needs at least one reference: with 3 references and 3 hidden, Hide all is
        // disabled and Show all is enabled; with 0 references both are disabled.
        var allHidden = state.ReferenceCount > 0 && state.HiddenReferenceCount >= state.ReferenceCount;
        _workspaceHeaderShowAllReferencesButton.IsEnabled = state.HiddenReferenceCount > 0;
        _workspaceHeaderHideAllReferencesButton.IsEnabled = state.ReferenceCount > 0 && !allHidden;
        _workspaceHeaderShowAllReferencesButton.ToolTip = L("Workspace.ShowAllImagesTooltip");
        _workspaceHeaderHideAllReferencesButton.ToolTip = L("Workspace.HideAllImagesTooltip");

        var references = state.CurrentReferences;
        var hasAnyImages = references.Count > 0;
        // Both flags are false for an empty list, so an empty workspace disables lock and unlock
        // through hasAnyImages instead.
        var allReferencesLocked = hasAnyImages && references.All(item => item.IsLocked);
        var allReferencesUnlocked = hasAnyImages && references.All(item => !item.IsLocked);
        _workspaceHeaderLockAllButton.IsEnabled = hasAnyImages && !allReferencesLocked;
        _workspaceHeaderUnlockAllButton.IsEnabled = hasAnyImages && !allReferencesUnlocked;
        _workspaceHeaderLockAllButton.ToolTip = L("Workspace.LockAll");
        _workspaceHeaderUnlockAllButton.ToolTip = L("Workspace.UnlockAll");
        _workspaceHeaderDockMenuItem.Header = L("LayoutTools.Dock");
        _workspaceHeaderDockMenuItem.ToolTip = L("LayoutTools.DockTooltip");
        UpdateBatchControls();
    }

    private void RefreshWorkspaceFooter(WorkspaceUiState state)
    {
        // Clamped so a hidden count above the total can never show a negative number; 5 images
        // with 2 hidden shows Visible: 3.
        var visibleCount = Math.Max(0, state.ReferenceCount - state.HiddenReferenceCount);
        _workspaceFooterImageCountText.Text = CurrentLanguage switch
        {
            AppLanguage.English => $"Images: {state.ReferenceCount}",
            AppLanguage.Japanese => $"画像数：{state.ReferenceCount}",
            AppLanguage.Korean => $"이미지 수: {state.ReferenceCount}",
            _ => $"图片数：{state.ReferenceCount}"
        };
        _workspaceFooterVisibleCountText.Text = CurrentLanguage switch
        {
            AppLanguage.English => $"Visible: {visibleCount}",
            AppLanguage.Japanese => $"表示：{visibleCount}",
            AppLanguage.Korean => $"표시: {visibleCount}",
            _ => $"显示：{visibleCount}"
        };
    }

    /// <summary>
    /// The title names the selected workspace and counts the references actually being shown, which
    /// may belong to a workspace other than the current one.
    /// </summary>
    private void RefreshReferenceListTitle(IReadOnlyList<WorkspaceReferenceState> references)
    {
        var workspaceName = GetSelectedWorkspaceDisplayName();
        _workspaceReferenceListTitleText.Text = CurrentLanguage switch
        {
            AppLanguage.English => $"Current workspace · {workspaceName} ({references.Count} images)",
            AppLanguage.Japanese => $"現在のワークスペース · {workspaceName}（{references.Count} 枚）",
            AppLanguage.Korean => $"현재 작업공간 · {workspaceName} ({references.Count}장)",
            _ => $"当前工作区 · {workspaceName}（{references.Count} 张图片）"
        };
    }

    /// <summary>
    /// Batch actions are offered only for the current workspace with at least one shown card. If
    /// that stops being true while batch mode is on, the mode is left and the selection cleared
    /// here.
    /// </summary>
    private void UpdateBatchControls()
    {
        var available = IsSelectedWorkspaceCurrent() && _lastRenderedReferences.Count > 0;
        if (!available && _isReferenceBatchMode)
        {
            _isReferenceBatchMode = false;
            _batchSelectedReferenceIds.Clear();
        }

        // Batch mode swaps the batch button for its action panel.
        _workspaceHeaderBatchButton.Visibility = _isReferenceBatchMode ? Visibility.Collapsed : Visibility.Visible;
        _workspaceHeaderBatchActionsPanel.Visibility = _isReferenceBatchMode ? Visibility.Visible : Visibility.Collapsed;
        _workspaceHeaderBatchButton.IsEnabled = available;
        // Hide and delete need at least one ticked card; Cancel stays available for as long as
        // batch mode is on.
        _workspaceHeaderBatchHideButton.IsEnabled = _batchSelectedReferenceIds.Count > 0;
        _workspaceHeaderBatchDeleteButton.IsEnabled = _batchSelectedReferenceIds.Count > 0;
        _workspaceHeaderBatchCancelButton.IsEnabled = true;
    }

    /// <summary>
    /// Edits the name in place in the header, with a 320-pixel maximum width and 18-point text.
    /// </summary>
    public void BeginInlineRenameCurrentWorkspaceHeader()
    {
        var current = _referenceImageManager.CurrentWorkspace;
        BeginInlineRename(current.Id, current.Name, _workspaceHeaderNamePanel, _workspaceHeaderProjectNameText, 320, 18, true);
    }

    /// <summary>
    /// Chooses among three update paths. Append: same workspace, list only grew, and the old ids
    /// are its prefix (e.g. [a,b] to [a,b,c]), so existing cards are reconfigured and new ones
    /// added at the end. Reconfigure: same id sequence (e.g. only hidden or locked flags changed),
    /// so each card is updated. Rebuild: anything else, such as a reorder, removal or workspace
    /// change, clears and recreates the grid.
    /// </summary>
    private void RefreshReferenceCards(IReadOnlyList<WorkspaceReferenceState> references)
    {
        var next = references.ToList();
        // The attached-panel and card-count checks make sure the append path only runs when the
        // existing grid still matches _lastRenderedReferences.
        var canUpdateInPlace = string.Equals(_renderedReferenceWorkspaceId, _selectedWorkspaceId, StringComparison.OrdinalIgnoreCase)
                               && next.Count > _lastRenderedReferences.Count
                               && HasSameReferencePrefix(_lastRenderedReferences, next)
                               && _referenceCardsPanel is not null
                               && _referenceCardsPanel.Parent is not null
                               && _referenceCards.Count == _lastRenderedReferences.Count;
        // A growing list also counts as structural, so the append check below must come before the
        // structural check.
        var hasStructuralChange = !string.Equals(_renderedReferenceWorkspaceId, _selectedWorkspaceId, StringComparison.OrdinalIgnoreCase)
                                  || !HasSameReferenceSequence(_lastRenderedReferences, next)
                                  || (next.Count > 0 && (_referenceCardsPanel is null || _referenceCardsPanel.Parent is null || _referenceCards.Count != next.Count))
                                  || (next.Count == 0 && _workspaceReferenceListPanel.Children.Count != 1);

        _lastRenderedReferences = next;
        // Drops ticked ids that disappeared or became locked, so batch actions never reach cards
        // that cannot be ticked.
        _batchSelectedReferenceIds.RemoveWhere(id => !_lastRenderedReferences.Any(item =>
            string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase) && !item.IsLocked));
        RefreshReferenceListTitle(_lastRenderedReferences);
        UpdateBatchControls();
        if (canUpdateInPlace && _referenceCardsPanel is not null)
        {
            for (var index = 0; index < next.Count; index++)
            {
                var reference = next[index];
                if (_referenceCards.TryGetValue(reference.Id, out var existing))
                {
                    // Display indexes are 1-based, so the fallback titles read 1, 2, 3 in grid
                    // order.
                    ConfigureReferenceCard(existing, reference, index + 1);
                    continue;
                }

                var card = CreateReferenceCard(reference, index + 1);
                _referenceCards[reference.Id] = card;
                _referenceCardsPanel.Children.Add(card);
            }

            return;
        }

        if (!hasStructuralChange)
        {
            for (var index = 0; index < next.Count; index++)
            {
                if (_referenceCards.TryGetValue(next[index].Id, out var card))
                {
                    ConfigureReferenceCard(card, next[index], index + 1);
                }
            }

            return;
        }

        // Rebuild path: record the workspace being drawn and discard every existing card before
        // creating new ones.
        _renderedReferenceWorkspaceId = _selectedWorkspaceId;
        _referenceCards.Clear();
        _referenceCardsPanel = null;
        _workspaceReferenceListPanel.Children.Clear();
        if (next.Count == 0)
        {
            _workspaceReferenceListPanel.Children.Add(CreateReferenceEmptyState());
            return;
        }

        // The negative margin cancels the outer spacing of the cards at the edges of the list.
        _referenceCardsPanel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-5)
        };

        foreach (var reference in next)
        {
            // Counting the cards already added gives the same 1-based index as the append path.
            var displayIndex = _referenceCardsPanel.Children.Count + 1;
            var card = CreateReferenceCard(reference, displayIndex);
            _referenceCards[reference.Id] = card;
            _referenceCardsPanel.Children.Add(card);
        }

        _workspaceReferenceListPanel.Children.Add(_referenceCardsPanel);
    }

    /// <summary>
    /// True only when both lists hold the same ids in the same order, ignoring case; other fields
    /// are not compared.
    /// </summary>
    private static bool HasSameReferenceSequence(IReadOnlyList<WorkspaceReferenceState> current, IReadOnlyList<WorkspaceReferenceState> next)
    {
        if (current.Count != next.Count)
        {
            return false;
        }

        for (var index = 0; index < current.Count; index++)
        {
            if (!string.Equals(current[index].Id, next[index].Id, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when every id of current appears at the same position in next; equal lists also pass,
    /// and an empty current is a prefix of any list.
    /// </summary>
    private static bool HasSameReferencePrefix(IReadOnlyList<WorkspaceReferenceState> current, IReadOnlyList<WorkspaceReferenceState> next)
    {
        if (current.Count > next.Count)
        {
            return false;
        }

        for (var index = 0; index < current.Count; index++)
        {
            if (!string.Equals(current[index].Id, next[index].Id, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Placeholder shown as the single child of the reference list when the shown workspace has no
    /// references.
    /// </summary>
    private UIElement CreateReferenceEmptyState()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        BindThemeResource(border, Border.BackgroundProperty, "Muted");
        BindThemeResource(border, Border.BorderBrushProperty, "BorderSoft");

        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 460
        };

        var titleText = new TextBlock
        {
            Text = L("Workspace.ReferenceEmptyTitle"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        BindThemeResource(titleText, TextBlock.ForegroundProperty, "TextMain");

        var descText = new TextBlock
        {
            Text = L("Workspace.ReferenceEmptyDesc"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };
        BindThemeResource(descText, TextBlock.ForegroundProperty, "TextSub");

        panel.Children.Add(titleText);
        panel.Children.Add(descText);
        border.Child = panel;

        return border;
    }

    /// <summary>
    /// Card events go back to the manager for the card's reference; the handlers read the reference
    /// state passed with the event, not the one the card was created with.
    /// </summary>
    private WorkspaceReferenceCardView CreateReferenceCard(WorkspaceReferenceState reference, int displayIndex)
    {
        var card = new WorkspaceReferenceCardView();
        ConfigureReferenceCard(card, reference, displayIndex);
        // Opens the image workbench on its edit tab for this reference.
        card.EditRequested += (_, item) => _referenceImageManager.RequestImageWorkbench(item.Id, ImageWorkbenchTab.Edit);
        card.HideRequested += (_, item) =>
        {
            // targetHidden is true when the card was visible and is now being hidden, which picks
            // the "hidden" status text.
            var targetHidden = !item.IsHidden;
            _referenceImageManager.SetReferenceHidden(item.Id, targetHidden);
            SetStatusText(targetHidden
                ? L("ReferenceList.RefHidden")
                : L("ReferenceList.RefVisible"), card);
            _refreshAllUi();
        };
        card.DeleteRequested += (_, item) => DeleteReferenceFromTable(item);
        // The card itself is the anchor for the status message about the lock change.
        card.LockRequested += (_, item) => ToggleReferenceLock(item, card);
        card.SelectionChanged += (_, item) => ToggleReferenceBatchSelection(item.Id);
        return card;
    }

    /// <summary>
    /// On a failed save, an error toast is shown and the UI refreshed, so the card's lock state
    /// goes back to what the manager reports.
    /// </summary>
    private void ToggleReferenceLock(WorkspaceReferenceState reference, FrameworkElement notificationTarget)
    {
        var targetLocked = !reference.IsLocked;
        if (!_referenceImageManager.SetReferenceLocked(reference.Id, targetLocked))
        {
            UserNotificationService.ShowScreenToast(L("ReferenceLock.SaveFailed"), UserNotificationType.Error, "reference-lock-save-failed", _owner);
            _refreshAllUi();
            return;
        }

        _setStatusText(L(targetLocked ? "ReferenceLock.ImageLocked" : "ReferenceLock.ImageUnlocked"), notificationTarget);
        _refreshAllUi();
    }

    /// <summary>
    /// Used both for new cards and for reused ones, so every per-card setting must be applied here
    /// and not only at creation.
    /// </summary>
    private void ConfigureReferenceCard(WorkspaceReferenceCardView card, WorkspaceReferenceState reference, int displayIndex)
    {
        var title = BuildReferenceTitle(reference, displayIndex);
        card.Configure(
            reference,
            title,
            reference.IsHidden ? L("ReferenceList.StateHidden") : L("ReferenceList.StateVisible"),
            reference.IsLocked ? L("ReferenceList.StateLocked") : L("ReferenceList.StateUnlocked"),
            L(reference.IsLocked ? "ReferenceMenu.UnlockImage" : "ReferenceMenu.LockImage"),
            L("ReferenceMenu.EditImage"),
            reference.IsHidden ? L("ReferenceList.CurrentlyHiddenShow") : L("ReferenceList.CurrentlyVisibleHide"),
            L(reference.IsTextBox ? "ReferenceMenu.DeleteTextBox" : "ReferenceMenu.Delete"));
        // Cards of a workspace other than the current one show their data but have their actions
        // disabled.
        card.SetActionsEnabled(IsSelectedWorkspaceCurrent());
        // The tick box appears only for unlocked cards of the current workspace in batch mode, and
        // is ticked only when the id is in the batch selection.
        card.SetBatchMode(_isReferenceBatchMode && IsSelectedWorkspaceCurrent() && !reference.IsLocked, !reference.IsLocked && _batchSelectedReferenceIds.Contains(reference.Id));
    }

    /// <summary>
    /// Titles come from the file name, cut to 16 characters plus an ellipsis: a 20-character name
    /// keeps its first 16. Text boxes get a fixed label. Missing or hash-like names fall back to a
    /// generic label, numbered only when an index is given.
    /// </summary>
    private string BuildReferenceTitle(WorkspaceReferenceState reference, int? displayIndex = null)
    {
        if (reference.IsTextBox)
        {
            return L("ReferenceList.TextBox");
        }

        if (!string.IsNullOrWhiteSpace(reference.SourcePath))
        {
            var fileName = Path.GetFileName(reference.SourcePath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                if (IsLikelyTechnicalFileName(fileName))
                {
                    return displayIndex.HasValue
                        ? $"{L("Workspace.ReferenceFallback")} {displayIndex.Value}"
                        : L("Workspace.ReferenceFallback");
                }

                return fileName.Length > 16 ? fileName[..16] + "…" : fileName;
            }
        }

        return displayIndex.HasValue
            ? $"{L("Workspace.ReferenceFallback")} {displayIndex.Value}"
            : L("Workspace.ReferenceFallback");
    }

    /// <summary>
    /// Flags stems of 24 characters or more of which at least 85% are hex digits, dashes or
    /// underscores. For a 36-character stem the limit is 30.6, so 31 such characters pass and 30 do
    /// not.
    /// </summary>
    private static bool IsLikelyTechnicalFileName(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        if (string.IsNullOrWhiteSpace(stem) || stem.Length < 24)
        {
            return false;
        }

        var hexLikeCount = 0;

        foreach (var ch in stem)
        {
            if (Uri.IsHexDigit(ch) || ch == '-' || ch == '_')
            {
                hexLikeCount++;
            }
        }

        return hexLikeCount >= stem.Length * 0.85;
    }

    /// <summary>
    /// Asks first; the dialog uses the un-numbered title because no display index is passed here.
    /// </summary>
    private void DeleteReferenceFromTable(WorkspaceReferenceState reference)
    {
        if (!AppDialogService.ShowConfirm(
                _owner,
                L(reference.IsTextBox ? "ReferenceList.DeleteTextBoxTitle" : "ReferenceList.DeleteTitle"),
                reference.IsTextBox
                    ? L("ReferenceList.DeleteTextBoxConfirm")
                    : string.Format(L("ReferenceList.DeleteConfirmFormat"), BuildReferenceTitle(reference)),
                L("Buttons.Delete"),
                L("Buttons.Cancel"),
                danger: true))
        {
            return;
        }

        // When the delete fails, the manager's message is shown as a blocking dialog instead of a
        // status line.
        if (!_referenceImageManager.DeleteReference(reference.Id, out var message))
        {
            AppDialogService.ShowInfo(_owner, "PhotoAny", message, L("Buttons.OK"));
            return;
        }

        SetStatusText(message);
        _refreshAllUi();
    }

    /// <summary>
    /// Does nothing when there is nothing to select or the cards belong to another workspace.
    /// Redrawing from _lastRenderedReferences reuses the existing cards and only switches their
    /// tick boxes on or off.
    /// </summary>
    public void ToggleReferenceBatchMode()
    {
        if (!IsSelectedWorkspaceCurrent() || _lastRenderedReferences.Count == 0)
        {
            return;
        }

        _isReferenceBatchMode = !_isReferenceBatchMode;
        if (!_isReferenceBatchMode)
        {
            _batchSelectedReferenceIds.Clear();
        }

        RefreshReferenceCards(_lastRenderedReferences);
    }

    /// <summary>
    /// Leaves batch mode without acting on the selection; a call outside batch mode does nothing.
    /// </summary>
    public void CancelReferenceBatchMode()
    {
        if (!_isReferenceBatchMode)
        {
            return;
        }

        _isReferenceBatchMode = false;
        _batchSelectedReferenceIds.Clear();
        RefreshReferenceCards(_lastRenderedReferences);
    }

    /// <summary>
    /// Works from a copy of the selection and counts only the ids the manager reports as changed,
    /// so the status shows how many were actually hidden. Batch mode ends before the refresh
    /// whether or not all succeeded.
    /// </summary>
    public void HideSelectedReferences()
    {
        if (!IsSelectedWorkspaceCurrent() || _batchSelectedReferenceIds.Count == 0)
        {
            return;
        }

        var ids = _batchSelectedReferenceIds.ToList();
        var affected = 0;
        foreach (var id in ids)
        {
            if (_referenceImageManager.SetReferenceHidden(id, true))
            {
                affected++;
            }
        }

        _isReferenceBatchMode = false;
        _batchSelectedReferenceIds.Clear();
        SetStatusText(string.Format(L("ReferenceList.BatchHiddenFormat"), affected), _workspaceHeaderBatchHideButton);
        _refreshAllUi();
    }

    /// <summary>
    /// One confirmation covers the whole selection, and it shows the number ticked, not the number
    /// that will succeed.
    /// </summary>
    public void DeleteSelectedReferences()
    {
        if (!IsSelectedWorkspaceCurrent() || _batchSelectedReferenceIds.Count == 0)
        {
            return;
        }

        var ids = _batchSelectedReferenceIds.ToList();
        if (!AppDialogService.ShowConfirm(
            _owner,
            L("ReferenceList.DeleteTitle"),
                string.Format(L("ReferenceSelection.DeleteSelectedConfirmFormat"), ids.Count),
                L("Buttons.Delete"),
                L("Buttons.Cancel"),
                danger: true))
        {
            return;
        }

        var deleted = 0;
        foreach (var id in ids)
        {
            // Per-item messages are discarded; only the success count reaches the status line.
            if (_referenceImageManager.DeleteReference(id, out _))
            {
                deleted++;
            }
        }

        _isReferenceBatchMode = false;
        _batchSelectedReferenceIds.Clear();
        SetStatusText(string.Format(L("ReferenceList.BatchDeletedFormat"), deleted), _workspaceHeaderBatchDeleteButton);
        _refreshAllUi();
    }

    /// <summary>
    /// Locked references cannot be ticked. Add returns false when the id is already present, and it
    /// is then removed, so each call toggles one id.
    /// </summary>
    private void ToggleReferenceBatchSelection(string referenceId)
    {
        if (string.IsNullOrWhiteSpace(referenceId)
            || _lastRenderedReferences.Any(item => string.Equals(item.Id, referenceId, StringComparison.OrdinalIgnoreCase) && item.IsLocked))
        {
            return;
        }

        if (!_batchSelectedReferenceIds.Add(referenceId))
        {
            _batchSelectedReferenceIds.Remove(referenceId);
        }

        // Only the header buttons need updating; the card has already changed its own tick box.
        UpdateBatchControls();
    }

    /// <summary>
    /// Uses a resource reference, so the element picks up theme brush changes made after it is
    /// created.
    /// </summary>
    private static void BindThemeResource(FrameworkElement element, System.Windows.DependencyProperty property, string resourceKey)
        => element.SetResourceReference(property, resourceKey);

    /// <summary>
    /// Builds one row with its selection, drag, drop, double-click and context-menu behaviour. The
    /// press and release handlers share _workspaceDragSourceId and _workspaceSuppressNextClick with
    /// the drag handler, and that shared state decides whether a gesture ends as a select, an open
    /// or a reorder.
    /// </summary>
    private UIElement BuildWorkspaceManageRow(WorkspaceSummary summary)
    {
        var isSelected = string.Equals(summary.Id, _selectedWorkspaceId, StringComparison.OrdinalIgnoreCase);
        var displayName = _getWorkspaceDisplayName(summary.Name);
        var referenceText = FormatReferenceCount(summary.ReferenceCount);
        var row = new WorkspaceManageRowView();
        row.Configure(
            summary,
            displayName,
            referenceText,
            isSelected,
            L("Workspace.CurrentChip"),
            L("Workspace.SwitchToChip"));
        var rootRow = row.Root;
        // The tag lets drop handling find this row by walking up from whatever element sits under
        // the pointer.
        rootRow.Tag = new WorkspaceFileDropTarget(summary.Id);
        rootRow.AllowDrop = true;

        rootRow.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Presses on the row's buttons or text boxes cancel any pending drag or suppression so
            // those controls act alone.
            if (IsInsideWorkspaceRowControl(e.OriginalSource))
            {
                _workspaceDragSourceId = string.Empty;
                _workspaceSuppressNextClick = false;
                return;
            }

            // A double-click opens the workspace on the press itself, and the matching release is
            // suppressed so it does not also select.
            if (e.ClickCount >= 2)
            {
                _workspaceDragSourceId = string.Empty;
                _workspaceSuppressNextClick = true;
                OpenWorkspaceSummary(summary, keepCurrentPage: false);
                e.Handled = true;
                return;
            }

            _workspaceDragStartPoint = e.GetPosition(_owner);
            _workspaceDragSourceId = summary.Id;
            _workspaceSuppressNextClick = false;
        };

        rootRow.PreviewMouseMove += (_, e) => HandleWorkspaceRowMouseMove(rootRow, summary, e);
        rootRow.DragEnter += (_, e) => HandleWorkspaceRowDragOver(rootRow, summary, e);
        rootRow.DragOver += (_, e) => HandleWorkspaceRowDragOver(rootRow, summary, e);
        rootRow.DragLeave += (_, _) => ClearWorkspaceDropIndicator(rootRow);
        rootRow.Drop += (_, e) => HandleWorkspaceRowDrop(rootRow, summary, e);
        rootRow.ContextMenu = CreateWorkspaceRowContextMenu(summary);

        // The release completes a single click; it is skipped after a double-click press or a
        // drag, and on the row's own controls.
        rootRow.MouseLeftButtonUp += (_, e) =>
        {
            if (_workspaceSuppressNextClick)
            {
                _workspaceSuppressNextClick = false;
                return;
            }

            if (IsInsideWorkspaceRowControl(e.OriginalSource))
            {
                return;
            }

            if (e.ClickCount >= 2)
            {
                OpenWorkspaceSummary(summary, keepCurrentPage: false);
                e.Handled = true;
                return;
            }

            SelectWorkspaceSummary(summary);
        };

        row.RenameRequested += (_, item) => RenameWorkspaceWithDialog(item);
        row.SwitchRequested += (_, item) => OpenWorkspaceSummary(item, keepCurrentPage: false);

        return row;
    }

    /// <summary>
    /// Row tag naming the workspace that files dropped on the row go to.
    /// </summary>
    private sealed record WorkspaceFileDropTarget(string WorkspaceId);

    /// <summary>
    /// Lets the window's own drop handling send a drop to a row. Returns false when the pointer is
    /// not over any row. With import false it only highlights the row (drag over); with import true
    /// it imports the supported images from the given paths and reports the count through imported.
    /// </summary>
    public bool TryHandleWorkspaceFileDropTarget(object? originalSource, IEnumerable<string> droppedPaths, bool import, out int imported)
    {
        imported = 0;
        var dropBorder = FindWorkspaceFileDropTarget(originalSource, out var dropTarget);
        if (dropBorder is null || dropTarget is null)
        {
            return false;
        }

        if (_workspaceDropTargetRow is not null && !ReferenceEquals(_workspaceDropTargetRow, dropBorder))
        {
            ClearWorkspaceDropIndicator(_workspaceDropTargetRow);
        }

        _workspaceDropTargetRow = dropBorder;
        dropBorder.BorderBrush = _owner.TryFindResource("Brand") as Brush ?? Brushes.Transparent;
        dropBorder.BorderThickness = new Thickness(2);

        if (!import)
        {
            return true;
        }

        var paths = ResolveDroppedImagePaths(droppedPaths);
        ClearWorkspaceDropIndicator(dropBorder);
        imported = _referenceImageManager.ImportImagesToWorkspace(dropTarget.WorkspaceId, paths);
        _refreshAllUi();
        SetStatusText(imported > 0
            ? string.Format(L("Import.DoneFormat"), imported)
            : L("Import.Failed"), dropBorder);
        return true;
    }

    public void ClearWorkspaceFileDropTarget() => ClearWorkspaceDropIndicator();

    /// <summary>
    /// Walks up the visual tree from the hit element and returns the first Border tagged as a drop
    /// target, or null with no target.
    /// </summary>
    private static Border? FindWorkspaceFileDropTarget(object? originalSource, out WorkspaceFileDropTarget? target)
    {
        target = null;
        var current = originalSource as DependencyObject;
        while (current is not null)
        {
            if (current is Border border && border.Tag is WorkspaceFileDropTarget workspaceTarget)
            {
                target = workspaceTarget;
                return border;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Keeps supported image files, expands dropped folders to their supported files at the top
    /// level only, and removes duplicates ignoring case, so the same file dropped twice is imported
    /// once.
    /// </summary>
    private static string[] ResolveDroppedImagePaths(IEnumerable<string> droppedPaths)
    {
        var paths = new List<string>();
        foreach (var path in droppedPaths)
        {
            if (ImageFileService.IsSupportedImageFile(path))
            {
                paths.Add(path);
                continue;
            }

            if (!Directory.Exists(path))
            {
                continue;
            }

            try
            {
                paths.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly)
                    .Where(ImageFileService.IsSupportedImageFile));
            }
            catch
            {
                // Ignore inaccessible folders during drop resolution.
            }
        }

        return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Each menu handler marks the click handled before acting.
    /// </summary>
    private ContextMenu CreateWorkspaceRowContextMenu(WorkspaceSummary summary)
    {
        var menu = new ContextMenu();
        var openFolderItem = new MenuItem
        {
            Header = L("Workspace.OpenFolder"),
            Icon = CreateMenuIcon("IconOpenFolderGeometry")
        };
        openFolderItem.Click += (_, e) =>
        {
            e.Handled = true;
            OpenWorkspaceDirectory(summary);
        };

        var deleteItem = new MenuItem
        {
            Header = L("Workspace.Delete"),
            Icon = CreateMenuIcon("IconDeleteGeometry")
        };
        deleteItem.Click += (_, e) =>
        {
            e.Handled = true;
            DeleteWorkspaceSummary(summary);
        };

        menu.Items.Add(openFolderItem);
        menu.Items.Add(deleteItem);
        return menu;
    }

    /// <summary>
    /// The icon's shape comes from a named geometry resource; if none is found, Data stays null.
    /// </summary>
    private System.Windows.Shapes.Path CreateMenuIcon(string resourceKey)
    {
        var icon = new System.Windows.Shapes.Path
        {
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            Data = _owner.TryFindResource(resourceKey) as Geometry
        };
        BindThemeResource(icon, System.Windows.Shapes.Shape.FillProperty, "TextSub");

        return icon;
    }

    /// <summary>
    /// A null result means the dialog was cancelled. Input equal to the stored name or to the
    /// display name counts as no change. A blank name is rejected before the manager is asked.
    /// </summary>
    private void RenameWorkspaceWithDialog(WorkspaceSummary summary)
    {
        var currentDisplayName = _getWorkspaceDisplayName(summary.Name);
        var input = AppDialogService.ShowInput(
            _owner,
            L("Dialog.RenameWorkspace"),
            L("Dialog.WorkspaceName"),
            currentDisplayName,
            L("Buttons.OK"),
            L("Buttons.Cancel"));

        if (input == null)
        {
            return;
        }

        var newName = input.Trim();
        if (string.Equals(newName, summary.Name.Trim(), StringComparison.Ordinal)
            || string.Equals(newName, currentDisplayName.Trim(), StringComparison.Ordinal))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(newName))
        {
            AppDialogService.ShowInfo(_owner, L("Dialog.RenameWorkspace"), L("Dialog.WorkspaceNameRequired"), L("Buttons.OK"));
            return;
        }

        if (!_referenceImageManager.RenameWorkspace(summary.Id, newName, out var message))
        {
            AppDialogService.ShowInfo(_owner, "PhotoAny", message, L("Buttons.OK"));
            return;
        }

        SetStatusText(message);
        _refreshAllUi();
    }

    /// <summary>
    /// Clicking the selected row again only reloads its cards from a fresh snapshot. Selecting
    /// another row rebuilds the list so the highlight moves and that workspace's cards load.
    /// </summary>
    private void SelectWorkspaceSummary(WorkspaceSummary summary)
    {
        if (string.Equals(_selectedWorkspaceId, summary.Id, StringComparison.OrdinalIgnoreCase))
        {
            RefreshReferenceCards(_referenceImageManager.GetWorkspaceReferenceStatesSnapshot(summary.Id));
            return;
        }

        _selectedWorkspaceId = summary.Id;
        RefreshWorkspaceList();
    }

    /// <summary>
    /// A drag starts only while the left button is held, the press began on this row away from its
    /// controls, and the pointer has moved at least the system drag distance on either axis.
    /// </summary>
    private void HandleWorkspaceRowMouseMove(Border row, WorkspaceSummary summary, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed
            || !string.Equals(_workspaceDragSourceId, summary.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (IsInsideWorkspaceRowControl(e.OriginalSource))
        {
            return;
        }

        var position = e.GetPosition(_owner);
        if (Math.Abs(position.X - _workspaceDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _workspaceDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Set before the drag so the release that ends it does not select the row.
        _workspaceSuppressNextClick = true;
        row.Opacity = 0.72;
        try
        {
            // DoDragDrop blocks until the drop ends; the payload is the workspace id string that
            // the drop handlers read back.
            DragDrop.DoDragDrop(row, summary.Id, DragDropEffects.Move);
        }
        finally
        {
            row.Opacity = 1;
            _workspaceDragSourceId = string.Empty;
            ClearWorkspaceDropIndicator();
        }
    }

    /// <summary>
    /// Image files get a full highlight and the Copy effect. A row dragged onto another row gets a
    /// top or bottom line from the pointer's half of the row: with a row 40 high, y = 25 gives a
    /// bottom line (insert after). Dropping a row onto itself is refused.
    /// </summary>
    private void HandleWorkspaceRowDragOver(Border row, WorkspaceSummary target, DragEventArgs e)
    {
        if (TryGetDroppedImagePaths(e, out _))
        {
            if (_workspaceDropTargetRow is not null && !ReferenceEquals(_workspaceDropTargetRow, row))
            {
                ClearWorkspaceDropIndicator(_workspaceDropTargetRow);
            }

            _workspaceDropTargetRow = row;
            row.BorderBrush = _owner.TryFindResource("Brand") as Brush ?? Brushes.Transparent;
            row.BorderThickness = new Thickness(2);
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
            return;
        }

        var sourceId = GetDraggedWorkspaceId(e);
        if (string.IsNullOrWhiteSpace(sourceId) || string.Equals(sourceId, target.Id, StringComparison.OrdinalIgnoreCase))
        {
            e.Effects = DragDropEffects.None;
            ClearWorkspaceDropIndicator(row);
            e.Handled = true;
            return;
        }

        var insertAfter = e.GetPosition(row).Y > row.ActualHeight / 2;
        ShowWorkspaceDropIndicator(row, insertAfter);
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    /// <summary>
    /// Mirrors the drag-over decision: files import into the target workspace, and a row reorders
    /// relative to the target, using the same half-height test.
    /// </summary>
    private void HandleWorkspaceRowDrop(Border row, WorkspaceSummary target, DragEventArgs e)
    {
        if (TryGetDroppedImagePaths(e, out var paths))
        {
            ClearWorkspaceDropIndicator(row);
            var imported = _referenceImageManager.ImportImagesToWorkspace(target.Id, paths);
            _refreshAllUi();
            SetStatusText(imported > 0
                ? string.Format(L("Import.DoneFormat"), imported)
                : L("Import.Failed"), row);
            e.Effects = imported > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            return;
        }

        var sourceId = GetDraggedWorkspaceId(e);
        if (string.IsNullOrWhiteSpace(sourceId) || string.Equals(sourceId, target.Id, StringComparison.OrdinalIgnoreCase))
        {
            ClearWorkspaceDropIndicator(row);
            e.Handled = true;
            return;
        }

        var insertAfter = e.GetPosition(row).Y > row.ActualHeight / 2;
        ClearWorkspaceDropIndicator(row);
        ReorderWorkspaceRelative(sourceId, target.Id, insertAfter);
        e.Handled = true;
    }

    private static string GetDraggedWorkspaceId(DragEventArgs e)
        => e.Data.GetData(typeof(string)) as string ?? string.Empty;

    /// <summary>
    /// Reports false when the drop carries no file list or none of its paths resolve to supported
    /// images.
    /// </summary>
    private static bool TryGetDroppedImagePaths(DragEventArgs e, out string[] paths)
    {
        paths = [];
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return false;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedPaths)
        {
            return false;
        }

        paths = ResolveDroppedImagePaths(droppedPaths);
        return paths.Length > 0;
    }

    /// <summary>
    /// Moves the indicator to this row, clearing the previous one, and draws a 2-pixel line at the
    /// bottom for after and at the top for before.
    /// </summary>
    private void ShowWorkspaceDropIndicator(Border row, bool insertAfter)
    {
        if (_workspaceDropTargetRow is not null && !ReferenceEquals(_workspaceDropTargetRow, row))
        {
            ClearWorkspaceDropIndicator(_workspaceDropTargetRow);
        }

        _workspaceDropTargetRow = row;
        row.BorderBrush = _owner.TryFindResource("Brand") as Brush ?? Brushes.Transparent;
        row.BorderThickness = insertAfter
            ? new Thickness(0, 0, 0, 2)
            : new Thickness(0, 2, 0, 0);
    }

    /// <summary>
    /// With no argument it clears the tracked row; tracking is dropped only when the row cleared is
    /// the tracked one.
    /// </summary>
    private void ClearWorkspaceDropIndicator(Border? row = null)
    {
        var target = row ?? _workspaceDropTargetRow;
        if (target is null)
        {
            return;
        }

        target.BorderThickness = new Thickness(0);
        target.BorderBrush = Brushes.Transparent;
        if (ReferenceEquals(target, _workspaceDropTargetRow))
        {
            _workspaceDropTargetRow = null;
        }
    }

    /// <summary>
    /// True when the element or any visual ancestor is a Button or TextBox, so their clicks are not
    /// taken as row clicks or drags.
    /// </summary>
    private static bool IsInsideWorkspaceRowControl(object? source)
    {
        var current = source as DependencyObject;
        while (current is not null)
        {
            if (current is Button or System.Windows.Controls.TextBox)
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Builds the order from every workspace, not the filtered list, so a reorder during a search
    /// keeps the hidden rows in the saved order.
    /// </summary>
    private List<string> GetCurrentWorkspaceOrderIds()
        => GetOrderedWorkspaceSummaries(_referenceImageManager.GetWorkspaceSummariesSnapshot())
            .Select(item => item.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToList();

    /// <summary>
    /// Moves the workspace to the front of the full order and saves it.
    /// </summary>
    private void PinWorkspaceToTop(WorkspaceSummary summary)
    {
        var ordered = GetCurrentWorkspaceOrderIds();
        ordered.RemoveAll(id => string.Equals(id, summary.Id, StringComparison.OrdinalIgnoreCase));
        ordered.Insert(0, summary.Id);
        SaveWorkspaceOrder(ordered);
    }

    /// <summary>
    /// Removes the source, then inserts it beside the target. Example: [A,B,C,D] dragging D to the
    /// lower half of B leaves [A,B,C], finds B at 1 and inserts at 2, giving [A,B,D,C]. A missing
    /// target puts the source at the end.
    /// </summary>
    private void ReorderWorkspaceRelative(string sourceId, string targetId, bool insertAfter)
    {
        var ordered = GetCurrentWorkspaceOrderIds();
        ordered.RemoveAll(id => string.Equals(id, sourceId, StringComparison.OrdinalIgnoreCase));

        var targetIndex = ordered.FindIndex(id => string.Equals(id, targetId, StringComparison.OrdinalIgnoreCase));
        if (targetIndex < 0)
        {
            ordered.Add(sourceId);
        }
        else
        {
            ordered.Insert(insertAfter ? targetIndex + 1 : targetIndex, sourceId);
        }

        SaveWorkspaceOrder(ordered);
    }

    /// <summary>
    /// On success only the workspace list is refreshed, not the whole window; on failure the
    /// manager's message is shown and nothing is redrawn.
    /// </summary>
    private void SaveWorkspaceOrder(IReadOnlyList<string> orderedIds)
    {
        if (!_referenceImageManager.SaveWorkspaceSortOrder(orderedIds, out var message))
        {
            SetStatusText(message);
            return;
        }

        SetStatusText(L("Workspace.SortSaved"));
        RefreshWorkspaceList();
    }

    /// <summary>
    /// Placeholder row for the workspace list, with text telling an empty search apart from an
    /// empty list.
    /// </summary>
    private System.Windows.UIElement CreateWorkspaceEmptyState(string text)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 12)
        };
        BindThemeResource(border, Border.BackgroundProperty, "Muted");
        BindThemeResource(border, Border.BorderBrushProperty, "BorderSoft");

        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindThemeResource(label, TextBlock.ForegroundProperty, "TextSub");

        border.Child = label;
        return border;
    }

    /// <summary>
    /// Opens the folder of the given workspace, creating it first when it is missing.
    /// </summary>
    private void OpenWorkspaceDirectory(WorkspaceSummary summary)
    {
        var path = Path.Combine(_referenceImageManager.WorkspaceFolderPath, summary.Id);
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Swaps a TextBlock for a TextBox at the same position in its panel and restores it when
    /// editing ends. Enter, focus loss and a click outside commit; Escape cancels. A second call
    /// while an editor is already in the panel does nothing.
    /// </summary>
    private void BeginInlineRename(
        string workspaceId,
        string currentName,
        Panel hostPanel,
        TextBlock displayText,
        double maxWidth,
        double fontSize,
        bool isHeader)
    {
        if (hostPanel.Children.OfType<TextBox>().Any())
        {
            return;
        }

        var originalIndex = hostPanel.Children.IndexOf(displayText);
        if (originalIndex < 0)
        {
            return;
        }

        // Without a measured width, width is estimated from length: 10 characters at 18 pt gives
        // 111.6, kept within 42 and maxWidth. Adding 8 gives 119.6 for the editor.
        var editorWidth = displayText.ActualWidth > 0
            ? displayText.ActualWidth
            : Math.Min(maxWidth, Math.Max(42, currentName.Length * fontSize * 0.62));
        var compactWidth = Math.Min(maxWidth, Math.Max(42, editorWidth + 8));

        var editor = new System.Windows.Controls.TextBox
        {
            Text = string.IsNullOrWhiteSpace(currentName) ? _getWorkspaceDisplayName(currentName) : currentName,
            Width = compactWidth,
            MaxWidth = maxWidth,
            Height = Math.Max(22, displayText.ActualHeight > 0
                ? displayText.ActualHeight + 4
                : isHeader ? 26 : 22),
            FontSize = fontSize,
            FontWeight = FontWeights.SemiBold,
            FontFamily = PhotoAnyTypography.CreateFontFamily(),
            Padding = new Thickness(2, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            Style = _owner.TryFindResource("InlineRenameTextBox") as Style
        };

        // Enter, focus loss and an outside click can all fire for one edit; this flag lets only
        // the first one finish it.
        var isClosed = false;
        System.Windows.Input.MouseButtonEventHandler? outsideClickHandler = null;

        void DetachOutsideClickHandler()
        {
            if (outsideClickHandler is not null)
            {
                _owner.PreviewMouseDown -= outsideClickHandler;
                outsideClickHandler = null;
            }
        }

        // The index is clamped in case the panel has fewer children than when editing started.
        void RestoreDisplayText()
        {
            DetachOutsideClickHandler();

            if (!hostPanel.Children.Contains(editor))
            {
                return;
            }

            var insertIndex = Math.Min(originalIndex, hostPanel.Children.Count);
            hostPanel.Children.Remove(editor);
            hostPanel.Children.Insert(insertIndex, displayText);
        }

        void CommitAbort()
        {
            if (isClosed)
            {
                return;
            }

            isClosed = true;
            RestoreDisplayText();
        }

        // Unchanged text (ignoring surrounding spaces) is handled as a cancel, without calling the
        // manager.
        void CommitRename()
        {
            if (string.Equals(editor.Text.Trim(), currentName.Trim(), StringComparison.Ordinal))
            {
                CommitAbort();
                return;
            }

            CommitRenameCore();
        }

        void CommitRenameCore()
        {
            if (isClosed)
            {
                return;
            }

            isClosed = true;
            var newName = editor.Text.Trim();
            // A blank name puts the old label back without renaming.
            if (string.IsNullOrWhiteSpace(newName))
            {
                RestoreDisplayText();
                return;
            }

            if (!_referenceImageManager.RenameWorkspace(workspaceId, newName, out var message))
            {
                RestoreDisplayText();
                AppDialogService.ShowInfo(_owner, "PhotoAny", message, L("Buttons.OK"));
                return;
            }

            RestoreDisplayText();
            SetStatusText(message);
            _refreshAllUi();
        }

        outsideClickHandler = (_, e) =>
        {
            var source = e.OriginalSource as DependencyObject;
            if (source is not null && IsElementInside(editor, source))
            {
                return;
            }

            CommitRename();
        };

        // Replaces the label with the editor at the same index so the layout does not shift.
        hostPanel.Children.Remove(displayText);
        hostPanel.Children.Insert(originalIndex, editor);

        editor.LostKeyboardFocus += (_, _) => CommitRename();
        editor.Loaded += (_, _) =>
        {
            editor.Focus();
            editor.SelectAll();
            // Subscribes to outside clicks only after input already queued at this point is
            // processed, and only if the edit is still open, so the press that began the edit is
            // not taken as a click outside.
            _owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (outsideClickHandler is not null && !isClosed)
                {
                    _owner.PreviewMouseDown += outsideClickHandler;
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        };
        editor.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                CommitRename();
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                CommitAbort();
            }
        };
    }

    /// <summary>
    /// True when child is parent or lies under it in the visual tree.
    /// </summary>
    private static bool IsElementInside(DependencyObject parent, DependencyObject child)
    {
        var current = child;
        while (current is not null)
        {
            if (ReferenceEquals(current, parent))
            {
                return true;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Selecting the current workspace again only reports that it is already active.
    /// keepCurrentPage true stops the workspace page from being shown afterwards.
    /// </summary>
    private void OpenWorkspaceSummary(WorkspaceSummary summary, bool keepCurrentPage = false)
    {
        if (summary.IsCurrent)
        {
            SetStatusText(string.Format(L("Workspace.AlreadyActiveFormat"), _getWorkspaceDisplayName(summary.Name)));
            if (!keepCurrentPage)
            {
                _showWorkspacePage();
            }
            return;
        }

        // On failure the message goes both to the status line and to a dialog, and the UI is
        // refreshed.
        if (!_referenceImageManager.SwitchToWorkspace(summary.Id, out var message))
        {
            SetStatusText(message);
            AppDialogService.ShowInfo(_owner, "PhotoAny", message, L("Buttons.OK"));
            _refreshAllUi();
            return;
        }

        TelemetryService.Track("workspace_switched");
        SetStatusText(message);
        if (!keepCurrentPage)
        {
            _showWorkspacePage();
        }
    }

    public void SwitchToPreviousWorkspaceByShortcut()
    {
        SwitchWorkspaceByShortcut(false);
    }

    public void SwitchToNextWorkspaceByShortcut()
    {
        SwitchWorkspaceByShortcut(true);
    }

    /// <summary>
    /// The manager picks the previous or next workspace; this method only reports the outcome.
    /// </summary>
    private void SwitchWorkspaceByShortcut(bool moveNext)
    {
        if (!_referenceImageManager.SwitchToAdjacentWorkspace(moveNext, out var message))
        {
            SetStatusText(message);
            return;
        }

        TelemetryService.Track("workspace_switched");
        SetStatusText(message);
    }

    /// <summary>
    /// Whether the workspace was current is read before deleting, so the page can be shown again
    /// after the current workspace is removed.
    /// </summary>
    private void DeleteWorkspaceSummary(WorkspaceSummary summary)
    {
        if (!AppDialogService.ShowConfirm(
                _owner,
                L("Dialog.DeleteWorkspace"),
                string.Format(L("Workspace.DeleteConfirmFormat"), _getWorkspaceDisplayName(summary.Name)),
                L("Buttons.Delete"),
                L("Buttons.Cancel"),
                danger: true))
        {
            return;
        }

        var wasCurrent = summary.IsCurrent;
        if (!_referenceImageManager.DeleteWorkspace(summary.Id, out var message))
        {
            SetStatusText(message);
            AppDialogService.ShowInfo(_owner, "PhotoAny", message, L("Buttons.OK"));
            _refreshAllUi();
            return;
        }

        SetStatusText(message);
        _refreshAllUi();
        if (wasCurrent)
        {
            _showWorkspacePage();
        }
    }
}
