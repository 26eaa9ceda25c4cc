/*
 * Carries out runtime commands on the open reference images (locking, hiding, docking, opacity,
 * selection and deletion) by calling ReferenceImageManager and then reporting the outcome. Many
 * commands return early when the manager reports no change, so nothing is tracked or announced.
 * Otherwise telemetry is recorded, a localized notification with a key or a status line is shown,
 * and the host UI is usually refreshed through a delegate. Lock and workspace events go through a
 * guarded refresh that ignores nested calls.
 */
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Controllers;

internal sealed class ReferenceRuntimeController
{
    private readonly ReferenceImageManager _referenceImageManager;
    private readonly Func<AppLanguage> _getLanguage;
    private readonly Action<string> _setStatusText;
    /// <summary>
    /// The third argument tags each notification with a fixed key such as reference-lock.all.
    /// </summary>
    private readonly Action<string, UserNotificationType, string> _notifyUser;
    private readonly Action _refreshAllUi;
    /// <summary>
    /// True only while RefreshFromRuntimeEvent is running the refresh delegate.
    /// </summary>
    private bool _isRefreshingFromRuntimeEvent;

    public ReferenceRuntimeController(
        ReferenceImageManager referenceImageManager,
        Func<AppLanguage> getLanguage,
        Action<string> setStatusText,
        Action<string, UserNotificationType, string> notifyUser,
        Action refreshAllUi)
    {
        _referenceImageManager = referenceImageManager;
        _getLanguage = getLanguage;
        _setStatusText = setStatusText;
        _notifyUser = notifyUser;
        _refreshAllUi = refreshAllUi;
    }

    private AppLanguage CurrentLanguage => _getLanguage();

    private string L(string key) => LocalizationService.Get(key, CurrentLanguage);

    public IReadOnlyList<WorkspaceReferenceState> GetCurrentReferenceStates() => _referenceImageManager.GetCurrentReferenceStates();

    /// <summary>
    /// Reports through the status line rather than a notification.
    /// </summary>
    public void CloseAllReferenceWindows()
    {
        _referenceImageManager.CloseAll();
        _setStatusText(L("ReferenceList.ClearAllMovedToTrash"));
        _refreshAllUi();
    }

    /// <summary>
    /// If the toggle changes nothing, nothing is reported. A degraded click-through state gives a
    /// warning and skips telemetry; otherwise the resulting all-locked state picks both the message
    /// and its key.
    /// </summary>
    public void ToggleTraceAssistMode()
    {
        if (!_referenceImageManager.ToggleTraceAssist())
        {
            return;
        }

        if (_referenceImageManager.ClickThroughAppliedState == AppliedState.Degraded)
        {
            _notifyUser(L("Runtime.NativeApplyDegraded"), UserNotificationType.Warning, "reference-lock.apply-degraded");
            _refreshAllUi();
            return;
        }

        TelemetryService.Track("mouse_passthrough_changed", "enabled", _referenceImageManager.AreAllReferenceImagesLocked);
        _notifyUser(_referenceImageManager.AreAllReferenceImagesLocked ? L("ReferenceLock.AllLocked") : L("ReferenceLock.AllUnlocked"), UserNotificationType.Success, _referenceImageManager.AreAllReferenceImagesLocked ? "reference-lock.all" : "reference-unlock.all");
        _refreshAllUi();
    }

    /// <summary>
    /// Behaves the same as ToggleTraceAssistMode.
    /// </summary>
    public void ToggleGlobalLock()
    {
        ToggleTraceAssistMode();
    }

    /// <summary>
    /// Unlike the toggle, lock and unlock neither refresh the UI nor check the degraded state.
    /// </summary>
    public void LockAllReferenceWindows()
    {
        if (!_referenceImageManager.SetAllReferenceImagesLocked(true))
        {
            return;
        }

        TelemetryService.Track("mouse_passthrough_changed", "enabled", true);
        _notifyUser(L("ReferenceLock.AllLocked"), UserNotificationType.Success, "reference-lock.all");
    }

    public void UnlockAllReferenceWindows()
    {
        if (!_referenceImageManager.SetAllReferenceImagesLocked(false))
        {
            return;
        }

        TelemetryService.Track("mouse_passthrough_changed", "enabled", false);
        _notifyUser(L("ReferenceLock.AllUnlocked"), UserNotificationType.Success, "reference-unlock.all");
    }

    public void ToggleWorkspaceHidden()
    {
        if (!_referenceImageManager.ToggleWorkspaceHidden())
        {
            return;
        }

        // Telemetry records visibility, which is the inverse of the hidden flag read after the
        // toggle.
        TelemetryService.Track("floating_image_visibility_changed", "visible", !_referenceImageManager.IsWorkspaceHidden);
        _notifyUser(_referenceImageManager.IsWorkspaceHidden ? L("Workspace.Collapsed") : L("Workspace.Expanded"), UserNotificationType.Success, _referenceImageManager.IsWorkspaceHidden ? "images.hidden" : "images.visible");
        _refreshAllUi();
    }

    public void ToggleAllWorkspacesHidden()
    {
        if (!_referenceImageManager.ToggleAllWorkspacesHidden())
        {
            return;
        }

        TelemetryService.Track("floating_image_visibility_changed", "visible", !_referenceImageManager.IsAllWorkspacesHidden);
        _notifyUser(_referenceImageManager.IsAllWorkspacesHidden ? L("Workspace.GlobalHidden") : L("Workspace.GlobalVisible"), UserNotificationType.Success, _referenceImageManager.IsAllWorkspacesHidden ? "images.hidden" : "images.visible");
        _refreshAllUi();
    }

    public void RestoreHiddenReferenceWindows()
    {
        var restoredCount = _referenceImageManager.RestoreHiddenReferences();
        // For example, restoring 2 references gives the restored message with 2 as a success; 0
        // gives the nothing-hidden info.
        _notifyUser(restoredCount > 0 ? string.Format(L("Runtime.RestoredHiddenFormat"), restoredCount) : L("Runtime.NoHiddenReferences"), restoredCount > 0 ? UserNotificationType.Success : UserNotificationType.Info, restoredCount > 0 ? "images.restored" : "images.none-hidden");
        _refreshAllUi();
    }

    public void DockReferencesToRightEdge()
    {
        var dockedCount = _referenceImageManager.DockVisibleReferencesToRightEdge();
        var message = dockedCount > 0
            ? L("Runtime.RightDockCollapsed")
            : L("Runtime.RightDockNoVisibleReferences");
        _notifyUser(message, dockedCount > 0 ? UserNotificationType.Success : UserNotificationType.Info, dockedCount > 0 ? "layout.docked" : "layout.none-visible");
        _refreshAllUi();
    }

    public void SetCurrentWorkspaceReferenceOpacity(double opacity)
    {
        var updatedCount = _referenceImageManager.SetCurrentWorkspaceReferenceOpacity(opacity);
        // Opacity is a fraction shown as a rounded percentage; for example, 0.456 becomes 46. The
        // status is set even when nothing changed, but the UI refreshes only when at least one
        // reference was updated.
        _setStatusText(string.Format(L("ReferenceStatus.OpacityFormat"), Math.Round(opacity * 100)));

        if (updatedCount > 0)
        {
            _refreshAllUi();
        }
    }

    public void ToggleTraceAutoOpacitySetting()
    {
        _referenceImageManager.ToggleTraceAutoOpacityConfig();
        _setStatusText(_referenceImageManager.IsTraceAssistAutoOpacityEnabled
            ? L("Runtime.AutoOpacityEnabled")
            : L("Runtime.AutoOpacityDisabled"));
        _refreshAllUi();
    }

    /// <summary>
    /// Telemetry is sent only on a real change, but the status text and refresh always happen.
    /// Returns whether anything changed.
    /// </summary>
    public bool SetReferenceHidden(string referenceId, bool hidden)
    {
        var changed = _referenceImageManager.SetReferenceHidden(referenceId, hidden);
        if (changed)
        {
            TelemetryService.Track("floating_image_visibility_changed", "visible", !hidden);
        }
        _setStatusText(hidden ? L("ReferenceList.RefHidden") : L("ReferenceList.RefVisible"));
        _refreshAllUi();
        return changed;
    }

    public void SetAllReferencesHidden(bool hidden)
    {
        if (!_referenceImageManager.SetAllReferenceImagesHidden(hidden))
        {
            return;
        }

        // Telemetry is recorded before the degraded check, so a degraded apply is still counted.
        TelemetryService.Track("floating_image_visibility_changed", "visible", !hidden);
        if (_referenceImageManager.VisibilityAppliedState == AppliedState.Degraded)
        {
            _notifyUser(L("Runtime.NativeApplyDegraded"), UserNotificationType.Warning, "images.apply-degraded");
            _refreshAllUi();
            return;
        }

        _notifyUser(hidden ? L("ReferenceList.HideAllDone") : L("ReferenceList.ShowAllDone"), UserNotificationType.Success, hidden ? "images.hidden" : "images.visible");
        _refreshAllUi();
    }

    public void BeginReferenceBoxSelection()
    {
        // The callback receives the selected count once the manager finishes the box selection.
        _referenceImageManager.BeginReferenceBoxSelection(selectedCount =>
        {
            var message = selectedCount > 0
                ? string.Format(L("ReferenceSelection.SelectedFormat"), selectedCount)
                : L("ReferenceSelection.None");
            _notifyUser(message, selectedCount > 0 ? UserNotificationType.Success : UserNotificationType.Info, "selection.completed");
        });
    }

    /// <summary>
    /// The manager's message goes to the status line and back to the caller, whether or not the
    /// deletion succeeded.
    /// </summary>
    public bool DeleteReference(string referenceId, out string message)
    {
        var deleted = _referenceImageManager.DeleteReference(referenceId, out message);
        _setStatusText(message);
        _refreshAllUi();
        return deleted;
    }

    /// <summary>
    /// Both runtime handlers run the same guarded refresh, whatever isLocked is.
    /// </summary>
    public void HandleGlobalLockChanged(bool isLocked)
    {
        RefreshFromRuntimeEvent();
    }

    public void HandleWorkspaceChanged()
    {
        RefreshFromRuntimeEvent();
    }

    /// <summary>
    /// Drops any call that arrives while a refresh is already running, for example one raised by
    /// the refresh itself, so the refresh cannot recurse. The finally block clears the flag even if
    /// the refresh throws.
    /// </summary>
    private void RefreshFromRuntimeEvent()
    {
        if (_isRefreshingFromRuntimeEvent)
        {
            return;
        }

        try
        {
            _isRefreshingFromRuntimeEvent = true;
            _refreshAllUi();
        }
        finally
        {
            _isRefreshingFromRuntimeEvent = false;
        }
    }
}
