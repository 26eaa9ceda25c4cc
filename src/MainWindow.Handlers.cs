using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny;

/// <summary>
/// Handlers the workspace page and the shortcut page forward here, and the workspace list and
/// dashboard controls of this window. Each runs through the controllers.
/// </summary>
public partial class MainWindow
{
    // ----- Workspace list and dashboard -----

    private void WorkspaceSearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _workspacePageController.HandleWorkspaceSearchTextChanged();
    }

    internal void NewWorkspaceButton_Click(object sender, RoutedEventArgs e)
    {
        _workspacePageController.NewWorkspace();
    }

    internal void SaveWorkspaceButton_Click(object sender, RoutedEventArgs e)
    {
        _workspacePageController.SaveCurrentWorkspace();
    }

    internal void OpenWorkspaceFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _workspacePageController.OpenWorkspaceRootFolder();
        }
        catch (Exception ex)
        {
            AppLogService.Error("Opening the workspace folder failed.", ex);
        }
    }

    private void DismissFirstRunGuideButton_Click(object sender, RoutedEventArgs e)
    {
        _workspaceDetailPageController.DismissFirstRunGuide();
    }

    /// <summary>
    /// The switch has already flipped when Click arrives, so its state is the request; a request
    /// that matches the current state only redraws.
    /// </summary>
    internal void ToggleWorkspaceHiddenButton_Click(object sender, RoutedEventArgs e)
    {
        var requestedHidden = (sender as ToggleButton)?.IsChecked ?? !_referenceImageManager.IsWorkspaceHidden;
        if (requestedHidden == _referenceImageManager.IsWorkspaceHidden)
        {
            _uiRefreshCoordinator.RefreshAllUi();
            return;
        }

        _referenceRuntimeController.ToggleWorkspaceHidden();
    }

    private void TraceAssistEnabledSwitch_Click(object sender, RoutedEventArgs e)
    {
        var requested = (sender as ToggleButton)?.IsChecked ?? !_referenceImageManager.IsTraceAssistEnabled;
        if (requested == _referenceImageManager.IsTraceAssistEnabled)
        {
            _uiRefreshCoordinator.RefreshAllUi();
            return;
        }

        _referenceRuntimeController.ToggleTraceAssistMode();
    }

    private void TraceAutoOpacitySwitch_Click(object sender, RoutedEventArgs e)
    {
        ApplyTraceAutoOpacityRequest(sender);
    }

    internal void SettingsTraceAutoOpacitySwitch_Click(object sender, RoutedEventArgs e)
    {
        ApplyTraceAutoOpacityRequest(sender);
    }

    private void ApplyTraceAutoOpacityRequest(object sender)
    {
        var requested = (sender as ToggleButton)?.IsChecked ?? !_referenceImageManager.IsTraceAssistAutoOpacityEnabled;
        if (requested == _referenceImageManager.IsTraceAssistAutoOpacityEnabled)
        {
            _uiRefreshCoordinator.RefreshAllUi();
            return;
        }

        _referenceRuntimeController.ToggleTraceAutoOpacitySetting();
    }

    // ----- Workspace page header -----

    internal async void ImportReferenceButton_Click(object sender, RoutedEventArgs e)
    {
        await _referenceCreationController.ImportReferenceImagesAsync(this);
    }

    internal async void CaptureScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        await CaptureScreenshotAsync();
    }

    internal async void CreateFromClipboardButton_Click(object sender, RoutedEventArgs e)
    {
        await _referenceCreationController.CreateFromClipboardAsync();
    }

    internal void WebImageImportButton_Click(object sender, RoutedEventArgs e)
    {
        OpenWorkspaceWebImageImport();
    }

    internal void LockAllReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        // The lock-all path of the runtime controller leaves the redraw to its caller.
        _referenceRuntimeController.LockAllReferenceWindows();
        _uiRefreshCoordinator.RefreshAllUi();
    }

    internal void UnlockAllReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        _referenceRuntimeController.UnlockAllReferenceWindows();
        _uiRefreshCoordinator.RefreshAllUi();
    }

    internal void ShowAllReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        _referenceRuntimeController.SetAllReferencesHidden(false);
    }

    internal void HideAllReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        _referenceRuntimeController.SetAllReferencesHidden(true);
    }

    internal void ToggleReferenceBatchModeButton_Click(object sender, RoutedEventArgs e)
    {
        _workspacePageController.ToggleReferenceBatchMode();
    }

    internal void HideSelectedReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        _workspacePageController.HideSelectedReferences();
    }

    internal void DeleteSelectedReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        _workspacePageController.DeleteSelectedReferences();
    }

    internal void CancelReferenceBatchModeButton_Click(object sender, RoutedEventArgs e)
    {
        _workspacePageController.CancelReferenceBatchMode();
    }

    /// <summary>
    /// The More button opens its menu below itself on a left click, themed and translated like the
    /// rest of the panel.
    /// </summary>
    internal void WorkspaceHeaderMoreButton_Click(object sender, RoutedEventArgs e)
    {
        var menu = WorkspacePage.WorkspaceHeaderMoreMenu;
        ThemeService.ApplyToContextMenu(menu, _generalSettings.ThemeMode);
        LocalizationService.ApplyToContextMenu(menu, LocalizationService.CurrentLanguage);
        menu.PlacementTarget = sender as UIElement ?? WorkspacePage.WorkspaceHeaderMoreButton;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
        e.Handled = true;
    }

    internal void DockReferencesToRightEdgeButton_Click(object sender, RoutedEventArgs e)
    {
        _referenceRuntimeController.DockReferencesToRightEdge();
    }

    internal void BoxSelectReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        _referenceRuntimeController.BeginReferenceBoxSelection();
    }

    /// <summary>
    /// Clearing moves every reference of the current workspace to the trash, so it asks first when
    /// there is anything to clear.
    /// </summary>
    internal void ClearCurrentProjectReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_referenceImageManager.ReferenceCount > 0 && !AppDialogService.ShowConfirm(
                this,
                L("Workspace.ToolbarClearReferences"),
                L("Workspace.ClearReferencesConfirm"),
                L("Buttons.Delete"),
                L("Buttons.Cancel"),
                danger: true))
        {
            return;
        }

        _referenceRuntimeController.CloseAllReferenceWindows();
    }

    internal void WorkspaceHeaderProjectNameText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _workspacePageController.BeginInlineRenameCurrentWorkspaceHeader();
        e.Handled = true;
    }

    internal void WorkspaceTutorialCloseButton_Click(object sender, RoutedEventArgs e)
    {
        _generalSettings.WorkspaceTutorialDismissed = true;
        GeneralSettingsService.Save(_generalSettings);
        _uiRefreshCoordinator.Refresh(UiRefreshScope.Onboarding);
    }

    // ----- File drops: on the workspace page they import into the current workspace; on a row of
    // the workspace list, into that row's workspace. -----

    internal void ReferenceImport_PreviewDragEnter(object sender, DragEventArgs e)
    {
        HandleReferenceFileDragOver(e);
    }

    internal void ReferenceImport_PreviewDragOver(object sender, DragEventArgs e)
    {
        HandleReferenceFileDragOver(e);
    }

    internal void ReferenceImport_PreviewDragLeave(object sender, DragEventArgs e)
    {
        _workspacePageController.ClearWorkspaceFileDropTarget();
    }

    internal async void ReferenceImport_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!TryGetDroppedFilePaths(e, out var paths))
        {
            return;
        }

        e.Handled = true;
        if (_workspacePageController.TryHandleWorkspaceFileDropTarget(e.OriginalSource, paths, import: true, out var imported))
        {
            e.Effects = imported > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            return;
        }

        _workspacePageController.ClearWorkspaceFileDropTarget();
        e.Effects = DragDropEffects.Copy;
        await _referenceCreationController.ImportDroppedReferenceImagesAsync(paths);
    }

    /// <summary>
    /// Only file drops are taken here; a workspace row being dragged to a new place carries its id
    /// as text and goes on to the row's own handlers.
    /// </summary>
    private void HandleReferenceFileDragOver(DragEventArgs e)
    {
        if (!TryGetDroppedFilePaths(e, out var paths))
        {
            return;
        }

        if (!_workspacePageController.TryHandleWorkspaceFileDropTarget(e.OriginalSource, paths, import: false, out _))
        {
            _workspacePageController.ClearWorkspaceFileDropTarget();
        }

        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private static bool TryGetDroppedFilePaths(DragEventArgs e, out string[] paths)
    {
        paths = e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] dropped
            ? dropped
            : [];
        return paths.Length > 0;
    }

    // ----- Shortcut page -----

    internal void CreateBindButton_Click(object sender, RoutedEventArgs e) => StartShortcutCapture(_shortcutSettingsController.StartCreateBinding);

    internal void CopyBindButton_Click(object sender, RoutedEventArgs e) => _shortcutSettingsController.StartCopyBinding();

    internal void LockBindButton_Click(object sender, RoutedEventArgs e) => StartShortcutCapture(_shortcutSettingsController.StartTraceModeBinding);

    internal void HideWorkspaceBindButton_Click(object sender, RoutedEventArgs e) => StartShortcutCapture(_shortcutSettingsController.StartToggleWorkspaceBinding);

    internal void ScreenshotBindButton_Click(object sender, RoutedEventArgs e) => StartShortcutCapture(_shortcutSettingsController.StartScreenshotBinding);

    internal void WebImageImportBindButton_Click(object sender, RoutedEventArgs e) => StartShortcutCapture(_shortcutSettingsController.StartWebImageImportBinding);

    internal void PreviousWorkspaceBindButton_Click(object sender, RoutedEventArgs e) => StartShortcutCapture(_shortcutSettingsController.StartPreviousWorkspaceBinding);

    internal void NextWorkspaceBindButton_Click(object sender, RoutedEventArgs e) => StartShortcutCapture(_shortcutSettingsController.StartNextWorkspaceBinding);

    internal void ToggleShortcutDockBindButton_Click(object sender, RoutedEventArgs e) => StartShortcutCapture(_shortcutSettingsController.StartToggleShortcutDockBinding);

    internal void OpacityIncreaseBindButton_Click(object sender, RoutedEventArgs e) => StartShortcutCapture(_shortcutSettingsController.StartOpacityIncreaseBinding);

    internal void OpacityDecreaseBindButton_Click(object sender, RoutedEventArgs e) => StartShortcutCapture(_shortcutSettingsController.StartOpacityDecreaseBinding);

    /// <summary>
    /// The global hook swallows CapsLock and every bound key before this window sees them, so it
    /// is stopped while a capture is open. A saved binding or a reset rebuilds it; a capture that
    /// ends otherwise starts it again (ResumeGlobalInputHookAfterCapture). Without a hook (safe
    /// mode, or before access is granted) nothing changes.
    /// </summary>
    private void StartShortcutCapture(Action startBinding)
    {
        _globalInputHookService?.Stop();
        _inputHookStoppedForCapture = true;
        startBinding();
    }

    /// <summary>
    /// Both reset buttons of the shortcut page reset every binding, after the controller's own
    /// confirmation.
    /// </summary>
    internal void ResetKeyBindingsButton_Click(object sender, RoutedEventArgs e) => _shortcutSettingsController.ResetToDefaults(this);

    /// <summary>
    /// Opens the shortcut dock: the floating dock, expanded, and remembered as open.
    /// </summary>
    internal void OpenShortcutDockButton_Click(object sender, RoutedEventArgs e)
    {
        SetShortcutDockExpanded(true);
        _floatingDock?.Activate();
    }
}
