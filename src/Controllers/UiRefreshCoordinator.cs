/*
 * Coordinates redraws of the main window's surfaces after language, theme or workspace changes.
 * Each refresh first captures a fresh AppUiState through the injected delegate and stores it in
 * CurrentState. It then hands that state to the page, list, settings, onboarding and tray
 * callbacks chosen by the UiRefreshScope flags. A language change runs as a chain: persist or
 * reload the setting, set LocalizationService's current language, run a full refresh, localize the
 * visual tree, then queue one more pass at idle priority. Theme changes go to the owner window
 * and, through the manager, to the reference image windows.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using PhotoAny.Models;
using PhotoAny.Services;
using PhotoAny.Views;

namespace PhotoAny.Controllers;

internal sealed class UiRefreshCoordinator
{
    private readonly System.Windows.Window _owner;
    private readonly LanguageSettings _languageSettings;
    private readonly GeneralSettings _generalSettings;
    private readonly ReferenceImageManager _referenceImageManager;
    private readonly System.Func<AppUiState> _captureUiState;
    private readonly System.Action<AppUiState> _refreshWorkspacePage;
    private readonly System.Action<AppUiState> _refreshWorkspaceStatus;
    private readonly System.Action<AppUiState> _refreshWorkspaceList;
    private readonly System.Action _refreshSettingsPanel;
    private readonly System.Action<AppUiState> _refreshOnboarding;
    private readonly System.Action _refreshTrayIconState;
    /// <summary>
    /// Set only while ApplyLanguageToUi runs, so a callback that re-enters it during its refreshes
    /// returns at once instead of recursing.
    /// </summary>
    private bool _isApplyingLanguage;

    /// <summary>
    /// Latest snapshot from the capture delegate. It is replaced by every Refresh, ApplyThemeToUi
    /// and ReloadLanguageSettingsFromDisk call, and holds AppUiState.Empty until one of them runs.
    /// </summary>
    public AppUiState CurrentState { get; private set; } = AppUiState.Empty;

    public UiRefreshCoordinator(
        System.Windows.Window owner,
        LanguageSettings languageSettings,
        GeneralSettings generalSettings,
        ReferenceImageManager referenceImageManager,
        System.Func<AppUiState> captureUiState,
        System.Action<AppUiState> refreshWorkspacePage,
        System.Action<AppUiState> refreshWorkspaceStatus,
        System.Action<AppUiState> refreshWorkspaceList,
        System.Action refreshSettingsPanel,
        System.Action<AppUiState> refreshOnboarding,
        System.Action refreshTrayIconState)
    {
        _owner = owner;
        _languageSettings = languageSettings;
        _generalSettings = generalSettings;
        _referenceImageManager = referenceImageManager;
        _captureUiState = captureUiState;
        _refreshWorkspacePage = refreshWorkspacePage;
        _refreshWorkspaceStatus = refreshWorkspaceStatus;
        _refreshWorkspaceList = refreshWorkspaceList;
        _refreshSettingsPanel = refreshSettingsPanel;
        _refreshOnboarding = refreshOnboarding;
        _refreshTrayIconState = refreshTrayIconState;
    }

    private AppLanguage CurrentLanguage => LocalizationService.CurrentLanguage;

    /// <summary>
    /// Copies only the Language value from the loaded settings into the shared instance, so other
    /// fields of the held object stay as they are. It recaptures state without calling any refresh
    /// callbacks.
    /// </summary>
    public void ReloadLanguageSettingsFromDisk()
    {
        var reloadedLanguageSettings = LanguageSettingsService.Load();
        _languageSettings.Language = reloadedLanguageSettings.Language;
        LocalizationService.SetCurrentLanguage(reloadedLanguageSettings.Language);
        CurrentState = _captureUiState();
    }

    /// <summary>
    /// Memory and disk are both updated before the refresh, which is why reloadFromDisk is false:
    /// reading the file back would only return the value just saved.
    /// </summary>
    public void SetLanguage(AppLanguage language)
    {
        _languageSettings.Language = language;
        LanguageSettingsService.Save(_languageSettings);
        LocalizationService.SetCurrentLanguage(language);
        ReloadLanguageAndRefreshAllSurfaces(reloadFromDisk: false);
    }

    public void ReloadLanguageAndRefreshAllSurfaces(bool reloadFromDisk)
    {
        if (reloadFromDisk)
        {
            ReloadLanguageSettingsFromDisk();
        }

        // This scope leaves out Theme, so a language change does not reapply the theme.
        // ApplyLanguageToUi then runs the same scope again around the visual-tree pass.
        Refresh(
            UiRefreshScope.WorkspacePage |
            UiRefreshScope.WorkspaceList |
            UiRefreshScope.Settings |
            UiRefreshScope.Access |
            UiRefreshScope.Navigation |
            UiRefreshScope.Tray |
            UiRefreshScope.Language |
            UiRefreshScope.Onboarding);
        ApplyLanguageToUi();
        QueueDeferredLanguageRefresh();
    }

    public void QueueDeferredLanguageRefresh()
    {
        var dispatcher = _owner.Dispatcher;
        // Work queued on a dispatcher that is shutting down would never run, so the method returns
        // without queuing anything.
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        // ContextIdle runs this after higher-priority dispatcher work such as layout and
        // rendering, so controls created by the first pass are also refreshed and localized.
        // IsLoaded is checked when the item runs, not when it is queued.
        dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new System.Action(() =>
        {
            if (_owner.IsLoaded)
            {
                Refresh(
                    UiRefreshScope.WorkspacePage |
                    UiRefreshScope.WorkspaceList |
                    UiRefreshScope.Settings |
                    UiRefreshScope.Access |
                    UiRefreshScope.Navigation |
                    UiRefreshScope.Tray |
                    UiRefreshScope.Language |
                    UiRefreshScope.Onboarding);
                ApplyLanguageToUi();
            }
        }));
    }

    public void ApplyLanguageToUi()
    {
        // Skips the whole pass before the window is initialized, and also while a pass is already
        // in progress.
        if (!_owner.IsInitialized || _isApplyingLanguage)
        {
            return;
        }

        try
        {
            _isApplyingLanguage = true;

            Refresh(
                UiRefreshScope.WorkspacePage |
                UiRefreshScope.WorkspaceList |
                UiRefreshScope.Settings |
                UiRefreshScope.Access |
                UiRefreshScope.Navigation |
                UiRefreshScope.Tray |
                UiRefreshScope.Language |
                UiRefreshScope.Onboarding);

            LocalizationService.ApplyToVisualTree(_owner, CurrentLanguage);
            // This second refresh runs after ApplyToVisualTree, so the settings, onboarding and
            // tray callbacks write their values after the visual-tree pass. The finally block
            // clears the flag even if a callback throws.
            Refresh(
                UiRefreshScope.Settings |
                UiRefreshScope.Access |
                UiRefreshScope.Navigation |
                UiRefreshScope.Tray |
                UiRefreshScope.Onboarding);
        }
        finally
        {
            _isApplyingLanguage = false;
        }
    }

    public AppUiState Refresh(UiRefreshScope scope)
    {
        // State is captured once per call, so every callback in this pass sees the same snapshot.
        // Flags are tested in a fixed order with the theme first; for example, WorkspaceList |
        // Tray calls the status callback, then the list callback, then the tray callback.
        CurrentState = _captureUiState();
        if (scope.HasFlag(UiRefreshScope.Theme))
        {
            ApplyThemeToUi(CurrentState);
        }

        if (scope.HasFlag(UiRefreshScope.WorkspacePage))
        {
            _refreshWorkspacePage(CurrentState);
        }

        if (scope.HasFlag(UiRefreshScope.WorkspaceList))
        {
            _refreshWorkspaceStatus(CurrentState);
            _refreshWorkspaceList(CurrentState);
        }

        if (scope.HasFlag(UiRefreshScope.Settings))
        {
            _refreshSettingsPanel();
        }

        if (scope.HasFlag(UiRefreshScope.Onboarding))
        {
            _refreshOnboarding(CurrentState);
        }

        if (scope.HasFlag(UiRefreshScope.Tray))
        {
            _refreshTrayIconState();
        }

        return CurrentState;
    }

    public void RefreshAllUi()
    {
        Refresh(UiRefreshScope.All);
    }

    public void ApplyThemeToUi()
    {
        CurrentState = _captureUiState();
        ApplyThemeToUi(CurrentState);
    }

    /// <summary>
    /// Does nothing before the owner window is initialized. Otherwise it applies the snapshot's
    /// theme mode to the owner and passes it to the manager for its reference windows.
    /// </summary>
    private void ApplyThemeToUi(AppUiState state)
    {
        if (!_owner.IsInitialized)
        {
            return;
        }

        ThemeService.ApplyToWindow(_owner, state.ThemeMode);
        _referenceImageManager.ApplyThemeToWindows(state.ThemeMode);
    }

    /// <summary>
    /// Like any Refresh call, this recaptures CurrentState before it calls the tray callback.
    /// </summary>
    public void RefreshTrayIconState()
    {
        Refresh(UiRefreshScope.Tray);
    }
}
