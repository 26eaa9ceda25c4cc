using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PhotoAny.Controllers;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny;

/// <summary>
/// The control panel every page, controller and service is joined to. It builds the reference
/// manager and the controllers over its own controls and the four pages, runs the access gate at
/// start, and hides to the tray instead of closing. The page handlers, the settings, the tools
/// (dock, tray, PDF workbench, colour picker, web import) and the image workbench live in the
/// partial files beside this one.
/// </summary>
public partial class MainWindow : Window
{
    private readonly bool _safeMode;
    private readonly GeneralSettings _generalSettings;
    private readonly LanguageSettings _languageSettings;
    private InputSettings _inputSettings;
    private readonly ReferenceImageManager _referenceImageManager;
    private readonly UiRefreshCoordinator _uiRefreshCoordinator;
    private readonly MainPanelNavigationController _navigationController;
    private readonly WorkspacePageController _workspacePageController;
    private readonly WorkspaceDetailPageController _workspaceDetailPageController;
    private readonly ReferenceCreationController _referenceCreationController;
    private readonly ReferenceRuntimeController _referenceRuntimeController;
    private readonly ShortcutSettingsController _shortcutSettingsController;
    private TrayIconService? _trayIconService;
    private GlobalInputHookService? _globalInputHookService;
    private bool _inputHookStoppedForCapture;

    /// <summary>
    /// Read by the browser bridge and the pipe server off the UI thread, so it is volatile.
    /// </summary>
    private volatile bool _canAcceptAuthorizedCommands;
    private bool _accessControlledStartupBegun;
    private Action? _pendingStartupContinuation;
    private bool _isAccessGateOpen;
    private bool _isRealExit;
    private bool _isRestoringWindowState;
    private bool _savedBoundsApplied;

    public MainWindow(bool safeMode)
    {
        _safeMode = safeMode;
        _generalSettings = GeneralSettingsService.Load();
        _languageSettings = LanguageSettingsService.Load();
        _inputSettings = InputSettingsService.Load();
        // The language must be current before InitializeComponent, so the pages translate their
        // fixed text into it while they are built.
        LocalizationService.Initialize(_languageSettings.Language);
        _referenceImageManager = new ReferenceImageManager(
            useTemporarySafeModeWorkspace: safeMode,
            imagesVisible: _generalSettings.ReferenceImagesVisible,
            imagesVisibleWasPresent: _generalSettings.ReferenceImagesVisibleWasPresent,
            visibilityMigrationVersion: _generalSettings.ReferenceVisibilityMigrationVersion,
            persistImagesVisible: PersistImagesVisible,
            themeMode: _generalSettings.ThemeMode);

        InitializeComponent();
        Title = AppVersionInfo.WindowTitle;
        AppVersionText.Text = AppVersionInfo.FullDisplayName;
        // Brushes are looked up with FindResource in several places, which throws until the theme
        // has been written once.
        ThemeService.ApplyToWindow(this, _generalSettings.ThemeMode);
        _referenceImageManager.SetLayoutSnapEnabled(_generalSettings.EnableLayoutSnap);

        _uiRefreshCoordinator = new UiRefreshCoordinator(
            this,
            _languageSettings,
            _generalSettings,
            _referenceImageManager,
            CaptureUiState,
            state => _workspaceDetailPageController.RefreshWorkspaceDetail(state),
            state => _workspacePageController.RefreshWorkspaceStatus(state.Workspace),
            state => _workspacePageController.RefreshWorkspaceList(state.Workspace),
            RefreshSettingsPanel,
            RefreshOnboarding,
            () => _trayIconService?.Refresh());

        _navigationController = new MainPanelNavigationController(
            this,
            _referenceImageManager,
            _uiRefreshCoordinator.ReloadLanguageSettingsFromDisk,
            _uiRefreshCoordinator.ReloadLanguageAndRefreshAllSurfaces,
            _uiRefreshCoordinator.RefreshAllUi,
            _uiRefreshCoordinator.ApplyLanguageToUi,
            _uiRefreshCoordinator.ApplyThemeToUi,
            PerformRealExit,
            ShowExitConfirmDialog,
            () => _isRealExit,
            () => _isRestoringWindowState,
            restoring => _isRestoringWindowState = restoring,
            () => _trayIconService,
            PrepareMainPanelForShow,
            PrepareMainPanelForTrayStay,
            CompleteMainPanelTrayTransition,
            NavigationColumnDefinition,
            WorkspaceListColumnDefinition,
            MainContentColumnDefinition,
            WorkspaceListSurface,
            WorkspacePage,
            ShortcutPage,
            MaterialLibraryPage,
            SettingsPage,
            NavWorkspaceButton,
            NavShortcutButton,
            NavMaterialLibraryButton,
            NavSettingsButton);

        _workspacePageController = new WorkspacePageController(
            this,
            _referenceImageManager,
            () => LocalizationService.CurrentLanguage,
            GetWorkspaceDisplayName,
            SetStatusText,
            _uiRefreshCoordinator.RefreshAllUi,
            _navigationController.ShowWorkspacePage,
            SettingsPage.AskBeforeExitButton,
            WorkspaceListPanel,
            WorkspaceListFooterText,
            WorkspacePage.WorkspaceReferenceListPanel,
            WorkspaceSearchTextBox,
            WorkspaceSearchPlaceholderText,
            WorkspacePage.WorkspaceHeaderNamePanel,
            WorkspacePage.WorkspaceHeaderProjectNameText,
            WorkspacePage.WorkspaceHeaderShowAllReferencesButton,
            WorkspacePage.WorkspaceHeaderHideAllReferencesButton,
            WorkspacePage.WorkspaceHeaderLockAllButton,
            WorkspacePage.WorkspaceHeaderUnlockAllButton,
            WorkspacePage.WorkspaceHeaderBatchButton,
            WorkspacePage.WorkspaceHeaderBatchActionsPanel,
            WorkspacePage.WorkspaceHeaderBatchHideButton,
            WorkspacePage.WorkspaceHeaderBatchDeleteButton,
            WorkspacePage.WorkspaceHeaderBatchCancelButton,
            WorkspacePage.WorkspaceReferenceListTitleText,
            WorkspaceFooterImageCountText,
            WorkspaceFooterVisibleCountText,
            WorkspacePage.WorkspaceHeaderDockMenuItem);

        _shortcutSettingsController = new ShortcutSettingsController(
            () => _inputSettings,
            settings => _inputSettings = settings,
            () => LocalizationService.CurrentLanguage,
            _navigationController.ShowShortcutPage,
            RestartGlobalInputHook,
            ShortcutPage.CreateBindButton,
            ShortcutPage.CopyBindButton,
            ShortcutPage.LockBindButton,
            ShortcutPage.HideWorkspaceBindButton,
            ShortcutPage.ScreenshotBindButton,
            ShortcutPage.WebImageImportBindButton,
            ShortcutPage.PreviousWorkspaceBindButton,
            ShortcutPage.NextWorkspaceBindButton,
            ShortcutPage.ToggleShortcutDockBindButton,
            ShortcutPage.OpacityIncreaseBindButton,
            ShortcutPage.OpacityDecreaseBindButton,
            ShortcutPage.ShortcutStatusText,
            BindingCapturePanel,
            BindingCaptureText);
        // Leaving the shortcut page by any route (a tray or dock command too) ends an open capture.
        ShortcutPage.IsVisibleChanged += (_, _) =>
        {
            if (!ShortcutPage.IsVisible)
            {
                _shortcutSettingsController.CancelPendingBinding();
                ResumeGlobalInputHookAfterCapture();
            }
        };

        _workspaceDetailPageController = new WorkspaceDetailPageController(
            _referenceImageManager,
            _generalSettings,
            () => LocalizationService.CurrentLanguage,
            _shortcutSettingsController.RefreshWorkspaceShortcutSummary,
            FirstRunGuideCard,
            WorkspacePage.CreateFromClipboardButton,
            WorkspacePage.CreateFromClipboardSubtitleText,
            CurrentWorkspaceNameText,
            CurrentWorkspaceSummaryText,
            CurrentWorkspaceAssistBadgeText,
            CurrentWorkspaceVisibilityBadgeText,
            OpenReferenceCountText,
            ToggleWorkspaceHiddenButton,
            TraceAssistEnabledSwitch,
            TraceMousePassthroughSwitch,
            TraceAutoOpacitySwitch,
            SettingsTraceMousePassthroughSwitch,
            SettingsPage.SettingsTraceAutoOpacitySwitch);

        _referenceCreationController = new ReferenceCreationController(
            this,
            _referenceImageManager,
            _generalSettings,
            () => LocalizationService.CurrentLanguage,
            (message, type) => NotifyUser(message, type, "reference-creation." + type),
            _uiRefreshCoordinator.RefreshAllUi,
            _workspaceDetailPageController.SetClipboardImportUiState,
            // Creating a reference from the tray or a shortcut surfaces the panel on the workspace
            // page, not only switches the page.
            _navigationController.OpenWorkspacePage,
            HideToTray);

        _referenceRuntimeController = new ReferenceRuntimeController(
            _referenceImageManager,
            () => LocalizationService.CurrentLanguage,
            message => SetStatusText(message, null),
            NotifyUser,
            _uiRefreshCoordinator.RefreshAllUi);

        _referenceImageManager.GlobalLockChanged += ReferenceImageManager_GlobalLockChanged;
        _referenceImageManager.WorkspaceChanged += ReferenceImageManager_WorkspaceChanged;
        _referenceImageManager.WorkspaceRestoreProgressChanged += ReferenceImageManager_WorkspaceRestoreProgressChanged;
        MaterialLibraryPage.ImportSelectedToWorkspaceRequested += MaterialLibraryPage_ImportSelectedToWorkspaceRequested;
        // Renaming in place has no handler in the page's markup.
        WorkspacePage.WorkspaceHeaderProjectNameText.MouseLeftButtonUp += WorkspaceHeaderProjectNameText_MouseLeftButtonUp;
        ThemeService.EnsureSystemThemeWatcher();
        ThemeService.SystemThemeChanged += ThemeService_SystemThemeChanged;
        LocalizationService.LanguageChanged += LocalizationService_LanguageChanged;
        InitializeWorkbenchHost();
        InitializeWindowEnvironmentWatch();

        _trayIconService = new TrayIconService(ShowControlPanel, HideToTray, _navigationController.ExitApplication);
        _workspaceDetailPageController.SetClipboardImportUiState(false);
        AppLogService.Info($"Main window created. SafeMode={safeMode}.");
    }

    /// <summary>
    /// True once the access gate has let the program in. The browser bridge reads it from its own
    /// thread.
    /// </summary>
    public bool CanAcceptAuthorizedCommands => _canAcceptAuthorizedCommands;

    private static string L(string key) => LocalizationService.Get(key, LocalizationService.CurrentLanguage);

    private string GetWorkspaceDisplayName(string? name)
        => string.IsNullOrWhiteSpace(name) ? L("Workspace.Unnamed") : name.Trim();

    public void ShowControlPanel()
    {
        _navigationController.ShowControlPanel();
    }

    public void HideToTray()
    {
        _navigationController.HideToTray();
    }

    /// <summary>
    /// Runs the access gate once the window has rendered. Without access the program really exits;
    /// with it, commands are accepted, the workspace is restored and the input hook started (both
    /// skipped in safe mode), updates are checked and the continuation runs, once.
    /// </summary>
    public void BeginAccessControlledStartup(Action continuation)
    {
        if (_accessControlledStartupBegun)
        {
            return;
        }

        _accessControlledStartupBegun = true;
        _pendingStartupContinuation = continuation;
        // Deferred so the panel is drawn behind the gate dialog before the gate's own loop runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RunAccessGate));
    }

    /// <summary>
    /// Surfaces the gate for a command that arrived without access. An open gate is brought to the
    /// front instead of stacking a second one.
    /// </summary>
    public void ShowAccessGateIfNeeded()
    {
        if (_canAcceptAuthorizedCommands)
        {
            return;
        }

        if (_isAccessGateOpen)
        {
            // The gate is modal over this window; activating its dialogs brings them forward.
            foreach (var window in OwnedWindows.OfType<Window>().Where(item => item.IsVisible))
            {
                window.Activate();
            }

            return;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RunAccessGate));
    }

    /// <summary>
    /// A second request that arrives while the gate is open returns at once; the startup
    /// continuation waits in its field until the open gate grants access.
    /// </summary>
    private void RunAccessGate()
    {
        if (!_canAcceptAuthorizedCommands)
        {
            if (_isAccessGateOpen || _isRealExit)
            {
                return;
            }

            bool granted;
            _isAccessGateOpen = true;
            try
            {
                granted = LicenseGateService.EnsureLicenseReady(this);
            }
            catch (Exception ex)
            {
                AppLogService.Error("Access gate failed.", ex);
                granted = false;
            }
            finally
            {
                _isAccessGateOpen = false;
            }

            if (!granted)
            {
                AppLogService.Info("Access was not granted; exiting.");
                PerformRealExit();
                return;
            }

            CompleteAuthorizedStartup();
        }

        var continuation = _pendingStartupContinuation;
        _pendingStartupContinuation = null;
        continuation?.Invoke();
    }

    private void CompleteAuthorizedStartup()
    {
        _canAcceptAuthorizedCommands = true;
        AppLogService.Info("Access granted; continuing startup.");
        if (!_safeMode)
        {
            _ = RestoreCurrentWorkspaceAtStartupAsync();
            StartGlobalInputHook();
        }

        ApplyFloatingDockState();
        _ = CheckForUpdatesAsync(force: false);
        TelemetryService.Track(TelemetryEventNames.AppReady, "safe_mode", _safeMode);
    }

    private async Task RestoreCurrentWorkspaceAtStartupAsync()
    {
        try
        {
            var result = await _referenceImageManager.RestoreCurrentWorkspaceAsync();
            AppLogService.Info($"Startup restore finished. Total={result.Total}, Visible={result.Visible}, Missing={result.Missing}, DecodeFailed={result.DecodeFailed}, Cancelled={result.IsCancelled}.");
        }
        catch (Exception ex)
        {
            AppLogService.Error("Startup workspace restore failed.", ex);
        }

        ShowStorageWarnings();
        _uiRefreshCoordinator.RefreshAllUi();
    }

    private void StartGlobalInputHook()
    {
        _globalInputHookService?.Dispose();
        _globalInputHookService = new GlobalInputHookService(
            this,
            _inputSettings,
            _referenceImageManager,
            () => _ = _referenceCreationController.CreateFromClipboardAsync(showWorkspaceAfterCreate: false),
            () => _ = CaptureScreenshotAsync(),
            OpenWorkspaceWebImageImport,
            _referenceRuntimeController.ToggleTraceAssistMode,
            _referenceRuntimeController.ToggleWorkspaceHidden,
            _workspacePageController.SwitchToPreviousWorkspaceByShortcut,
            _workspacePageController.SwitchToNextWorkspaceByShortcut,
            ToggleShortcutDock);
        _globalInputHookService.Start();
    }

    /// <summary>
    /// The hook reads its bindings when built, so a changed binding takes effect through a new
    /// hook. Before access is granted, or in safe mode, there is no hook to restart.
    /// </summary>
    private void RestartGlobalInputHook()
    {
        _floatingDock?.RefreshTexts();
        if (_globalInputHookService is null)
        {
            return;
        }

        StartGlobalInputHook();
    }

    /// <summary>
    /// Turns every close into hide-to-tray unless a real exit was asked, as the navigation
    /// controller decides.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (_navigationController.TryHandleClosing(e))
        {
            return;
        }

        SaveWindowBounds();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        ThemeService.SystemThemeChanged -= ThemeService_SystemThemeChanged;
        LocalizationService.LanguageChanged -= LocalizationService_LanguageChanged;
        _referenceImageManager.GlobalLockChanged -= ReferenceImageManager_GlobalLockChanged;
        _referenceImageManager.WorkspaceChanged -= ReferenceImageManager_WorkspaceChanged;
        _referenceImageManager.WorkspaceRestoreProgressChanged -= ReferenceImageManager_WorkspaceRestoreProgressChanged;
        MaterialLibraryPage.ImportSelectedToWorkspaceRequested -= MaterialLibraryPage_ImportSelectedToWorkspaceRequested;
        DisposeWindowEnvironmentWatch();
        base.OnClosed(e);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ApplySavedBounds();
    }

    /// <summary>
    /// Ends the program for real: the workspace is saved, the reference windows, hook, dock and
    /// tray icon are released, and the application shuts down. Runs once.
    /// </summary>
    private void PerformRealExit()
    {
        if (_isRealExit)
        {
            return;
        }

        _isRealExit = true;
        _canAcceptAuthorizedCommands = false;
        AppLogService.Info("Real exit requested.");
        SaveWindowBounds();
        RunShutdownStep("image workbench", CloseWorkbenchesForExit);
        RunShutdownStep("reference windows", _referenceImageManager.ShutdownRuntimeWindows);
        RunShutdownStep("input hook", () => _globalInputHookService?.Dispose());
        RunShutdownStep("floating dock", () => _floatingDock?.Close());
        RunShutdownStep("tray icon", () => _trayIconService?.Dispose());
        _globalInputHookService = null;
        _trayIconService = null;
        Application.Current.Shutdown();
    }

    private static void RunShutdownStep(string name, Action step)
    {
        try
        {
            step();
        }
        catch (Exception ex)
        {
            AppLogService.Error($"Shutdown step failed. Step={name}.", ex);
        }
    }

    /// <summary>
    /// An update installer asks the running program to close; this works without access too, so
    /// an unlicensed copy can still be updated.
    /// </summary>
    public void RequestExitForUpdate()
    {
        AppLogService.Info("Exit requested by the updater.");
        PerformRealExit();
    }

    /// <summary>
    /// Called before the fatal-error dialog: releases the global hook first, since a stalled
    /// process holding a low-level hook slows every key press, then saves the workspace and
    /// removes the tray icon so none is left behind. Every step is tried on its own.
    /// </summary>
    public void PrepareForFatalShutdown()
    {
        _isRealExit = true;
        _canAcceptAuthorizedCommands = false;
        RunShutdownStep("input hook", () => _globalInputHookService?.Dispose());
        _globalInputHookService = null;
        RunShutdownStep("workspace save", _referenceImageManager.SaveCurrentWorkspace);
        RunShutdownStep("floating dock", () => _floatingDock?.Close());
        RunShutdownStep("tray icon", () => _trayIconService?.Dispose());
        _trayIconService = null;
    }

    private bool ShowExitConfirmDialog()
    {
        return AppDialogService.ShowConfirm(
            this,
            L("Settings.Exit"),
            L("MainWindow.ExitConfirmMessage"),
            L("Settings.Exit"),
            L("Buttons.Cancel"),
            danger: true,
            preferredWidth: AppDialogService.ExitDialogPreferredWidth);
    }

    public Task<int> ImportDroppedReferenceImagesAsync(string[] paths, bool focusApplication)
    {
        return _referenceCreationController.ImportDroppedReferenceImagesAsync(paths, showWorkspaceAfterImport: focusApplication);
    }

    public Task<bool> CreateReferenceFromBitmapAsync(BitmapSource source, bool focusApplication, CancellationToken cancellationToken)
    {
        return _referenceCreationController.CreateFromBitmapAsync(source, focusApplication, cancellationToken);
    }

    /// <summary>
    /// Loads the material library before its page is shown. The page reports a load failure in
    /// its own item area, so the page can always be shown.
    /// </summary>
    public bool PrepareMaterialLibraryPageForDisplay()
    {
        MaterialLibraryPage.Reload();
        TelemetryService.Track(TelemetryEventNames.MaterialLibraryOpened);
        return true;
    }

    private void PersistImagesVisible(bool visible, int migrationVersion)
    {
        _generalSettings.ReferenceImagesVisible = visible;
        _generalSettings.ReferenceVisibilityMigrationVersion = migrationVersion;
        GeneralSettingsService.Save(_generalSettings);
    }

    /// <summary>
    /// One snapshot for every surface of a refresh pass.
    /// </summary>
    private AppUiState CaptureUiState()
    {
        return new AppUiState
        {
            Language = LocalizationService.CurrentLanguage,
            ThemeMode = _generalSettings.ThemeMode,
            Update = UpdateCheckService.Current,
            Onboarding = new OnboardingUiState { WorkspaceTutorialDismissed = _generalSettings.WorkspaceTutorialDismissed },
            Workspace = _workspacePageController.CaptureWorkspaceState()
        };
    }

    /// <summary>
    /// The tutorial card follows its own dismissed flag; the first-run guide follows its flag
    /// through the detail controller.
    /// </summary>
    private void RefreshOnboarding(AppUiState state)
    {
        WorkspacePage.WorkspaceTutorialCard.Visibility = state.Onboarding.WorkspaceTutorialDismissed
            ? Visibility.Collapsed
            : Visibility.Visible;
        _workspaceDetailPageController.RefreshFirstRunGuideVisibility();
    }

    /// <summary>
    /// Status lines go to the panel's status text; while the panel is hidden or minimised, as when
    /// a shortcut switches workspaces from the tray, they are shown as a screen toast instead.
    /// </summary>
    private void SetStatusText(string message, FrameworkElement? target)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        StatusText.Text = message;
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            UserNotificationService.ShowScreenToast(message, UserNotificationType.Info, "status");
        }
    }

    private void NotifyUser(string message, UserNotificationType type, string key)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        StatusText.Text = message;
        UserNotificationService.ShowScreenToast(message, type, key, IsVisible && WindowState != WindowState.Minimized ? this : null);
    }

    private void ShowStorageWarnings()
    {
        foreach (var warning in _referenceImageManager.ConsumeStorageWarnings())
        {
            NotifyUser(warning, UserNotificationType.Warning, "workspace.storage-warning");
        }
    }

    private void ReferenceImageManager_GlobalLockChanged(bool isLocked)
    {
        RunOnUiThread(() => _referenceRuntimeController.HandleGlobalLockChanged(isLocked));
    }

    private void ReferenceImageManager_WorkspaceChanged()
    {
        RunOnUiThread(() =>
        {
            _referenceRuntimeController.HandleWorkspaceChanged();
            ShowStorageWarnings();
        });
    }

    /// <summary>
    /// Restore progress is reported from the decode tasks, off the UI thread. The bar shows while
    /// a restore runs; the finished or cancelled report hides it and refreshes the workspace views.
    /// </summary>
    private void ReferenceImageManager_WorkspaceRestoreProgressChanged(WorkspaceRestoreProgress progress)
    {
        RunOnUiThread(() =>
        {
            var finished = progress.IsCancelled || progress.Completed >= progress.Total;
            WorkspaceRestoreProgressPanel.Visibility = finished ? Visibility.Collapsed : Visibility.Visible;
            WorkspaceRestoreProgressBar.Value = progress.Total > 0 ? (double)progress.Completed / progress.Total : 0;
            WorkspaceRestoreProgressText.Text = progress.Failed > 0
                ? $"{progress.Completed} / {progress.Total} (! {progress.Failed})"
                : $"{progress.Completed} / {progress.Total}";
            if (finished)
            {
                _uiRefreshCoordinator.Refresh(UiRefreshScope.Workspace);
            }
        });
    }

    private void MaterialLibraryPage_ImportSelectedToWorkspaceRequested(IReadOnlyList<string> paths)
    {
        _ = _referenceCreationController.ImportReferenceImageFilesFromMaterialLibraryAsync(paths);
    }

    private void ThemeService_SystemThemeChanged()
    {
        RunOnUiThread(() =>
        {
            if (_generalSettings.ThemeMode == AppThemeMode.System)
            {
                ApplyThemeEverywhere();
            }
        });
    }

    /// <summary>
    /// The panel itself is translated by the refresh coordinator, which raised this change and
    /// redraws every surface right after; the dock and the tray follow here.
    /// </summary>
    private void LocalizationService_LanguageChanged(AppLanguage language)
    {
        RunOnUiThread(() =>
        {
            TelemetryService.Initialize(_generalSettings.EnableAnonymousUsageStatistics, language);
            _floatingDock?.RefreshTexts();
            _trayIconService?.Refresh();
        });
    }

    private void RunOnUiThread(Action action)
    {
        if (Dispatcher.CheckAccess())
        {
            action();
            return;
        }

        if (!Dispatcher.HasShutdownStarted)
        {
            Dispatcher.BeginInvoke(action);
        }
    }

    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        _navigationController.ApplyResponsiveLayout(ActualWidth);
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        _navigationController.HandleWindowStateChanged();
    }

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        _shortcutSettingsController.HandlePreviewKeyDown(e);
        ResumeGlobalInputHookAfterCapture();
    }

    private void MainWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        _shortcutSettingsController.HandlePreviewMouseDown(e);
        ResumeGlobalInputHookAfterCapture();
    }

    private void MainWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        _shortcutSettingsController.HandlePreviewMouseWheel(e);
        ResumeGlobalInputHookAfterCapture();
    }

    /// <summary>
    /// A capture that ended without a save (Escape, a click elsewhere, leaving the page) closes the
    /// capture panel and leaves the hook stopped, so it is started again. After a save the hook was
    /// already rebuilt, and Start is then a no-op.
    /// </summary>
    private void ResumeGlobalInputHookAfterCapture()
    {
        if (_inputHookStoppedForCapture && BindingCapturePanel.Visibility != Visibility.Visible)
        {
            _inputHookStoppedForCapture = false;
            _globalInputHookService?.Start();
        }
    }

    private void NavWorkspaceButton_Click(object sender, RoutedEventArgs e) => _navigationController.ShowWorkspacePage();

    private void NavShortcutButton_Click(object sender, RoutedEventArgs e) => _navigationController.ShowShortcutPage();

    private void NavMaterialLibraryButton_Click(object sender, RoutedEventArgs e) => _navigationController.ShowMaterialLibraryPage();

    private void NavSettingsButton_Click(object sender, RoutedEventArgs e) => _navigationController.ShowSettingsPage();

    private void PrepareMainPanelForShow()
    {
        if (!_savedBoundsApplied)
        {
            ApplySavedBounds();
        }
    }

    private void PrepareMainPanelForTrayStay()
    {
        _shortcutSettingsController.CancelPendingBinding();
        ResumeGlobalInputHookAfterCapture();
        WorkspacePage.CloseTransientMenus();
        SaveWindowBounds();
    }

    /// <summary>
    /// The first time the panel goes to the tray, a toast tells where the program went.
    /// </summary>
    private void CompleteMainPanelTrayTransition()
    {
        if (_generalSettings.MainPanelDockTipShown || _isRealExit)
        {
            return;
        }

        _generalSettings.MainPanelDockTipShown = true;
        GeneralSettingsService.Save(_generalSettings);
        UserNotificationService.ShowScreenToast(L("MainWindow.TrayTip"), UserNotificationType.Info, "main-panel.tray-tip");
    }

    /// <summary>
    /// Saved device pixels are turned into this window's units at its current scale. Bounds that
    /// no longer touch the screen are ignored; without saved bounds, an older saved panel size is
    /// used when there is one.
    /// </summary>
    private void ApplySavedBounds()
    {
        if (_savedBoundsApplied || PresentationSource.FromVisual(this) is null)
        {
            return;
        }

        _savedBoundsApplied = true;
        var dpi = VisualTreeHelper.GetDpi(this);
        var bounds = MainWindowRules.ToDeviceIndependentBounds(
            MainWindowBoundsStore.Load(),
            dpi.DpiScaleX,
            dpi.DpiScaleY,
            (SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight));
        if (bounds is { } restored)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = restored.Left;
            Top = restored.Top;
            Width = Math.Max(MinWidth, restored.Width);
            Height = Math.Max(MinHeight, restored.Height);
            return;
        }

        if (_generalSettings.MainPanelWidth > 0 && _generalSettings.MainPanelHeight > 0)
        {
            Width = Math.Max(MinWidth, _generalSettings.MainPanelWidth);
            Height = Math.Max(MinHeight, _generalSettings.MainPanelHeight);
        }
    }

    private void SaveWindowBounds()
    {
        // Bounds of a window never shown are the XAML defaults, not the user's choice.
        if (!_savedBoundsApplied || PresentationSource.FromVisual(this) is null)
        {
            return;
        }

        try
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            var rect = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            MainWindowBoundsStore.Save(MainWindowRules.ToPixelBounds(rect.Left, rect.Top, rect.Width, rect.Height, dpi.DpiScaleX, dpi.DpiScaleY));
        }
        catch (Exception ex)
        {
            AppLogService.Error("Saving the main window bounds failed.", ex);
        }
    }
}
