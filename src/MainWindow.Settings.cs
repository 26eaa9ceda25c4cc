using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using PhotoAny.Models;
using PhotoAny.Services;
using PhotoAny.Windows;

namespace PhotoAny;

/// <summary>
/// The settings page: each handler saves its setting and applies it at once. The page holds only
/// bare controls, so their labels and states are written here on every settings refresh.
/// </summary>
public partial class MainWindow
{
    private const string StartupRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Set while the panel writes control states, so the SelectionChanged that writing raises is
    /// not taken for a user choice.
    /// </summary>
    private bool _isRefreshingSettingsPanel;
    private bool _isDownloadingUpdate;

    private void RefreshSettingsPanel()
    {
        var page = SettingsPage;
        _isRefreshingSettingsPanel = true;
        try
        {
            page.StartWithWindowsButton.Content = L("Settings.StartWithWindows");
            page.StartWithWindowsButton.IsChecked = IsStartWithWindowsEnabled();
            page.FloatingDockEnabledButton.Content = L("Settings.FloatingDock");
            page.FloatingDockEnabledButton.IsChecked = _generalSettings.ShowFloatingDock;
            page.TelemetryEnabledButton.Content = L("Settings.UsageStatistics");
            page.TelemetryEnabledButton.IsChecked = _generalSettings.EnableAnonymousUsageStatistics;
            page.LayoutSnapEnabledButton.Content = L("Settings.LayoutSnap");
            page.LayoutSnapEnabledButton.IsChecked = _generalSettings.EnableLayoutSnap;
            // Their checked states come from the workspace through the workspace and detail
            // controllers.
            page.AskBeforeExitButton.Content = L("Settings.AskBeforeExit");
            page.SettingsTraceAutoOpacitySwitch.Content = L("MainWindow.AutoOpacity");
            page.ChangeMaterialLibraryRootPathButton.Content = L("MaterialLibrary.PathDialogTitle");
            page.ChangeMaterialLibraryRootPathButton.ToolTip = GetMaterialLibraryRootPath();

            SetThemeButton(page.ThemeLightButton, "Settings.ThemeLight", AppThemeMode.Light);
            SetThemeButton(page.ThemeDarkButton, "Settings.ThemeDark", AppThemeMode.Dark);
            SetThemeButton(page.ThemeSystemButton, "Settings.ThemeSystem", AppThemeMode.System);
            RefreshLanguageComboBox(page.LanguageComboBox);
            RefreshReleasePanel(UpdateCheckService.Current);
        }
        finally
        {
            _isRefreshingSettingsPanel = false;
        }

        _shortcutSettingsController.RefreshSettingsPanel();
        RefreshShortcutPageLabels();
    }

    private void SetThemeButton(Button button, string labelKey, AppThemeMode mode)
    {
        button.Content = L(labelKey);
        button.Style = TryFindResource(_generalSettings.ThemeMode == mode ? "PhotoAny.Button.Primary" : "PhotoAny.Button.Secondary") as Style;
        button.Margin = new Thickness(0, 0, 6, 0);
    }

    /// <summary>
    /// Each language is listed in its own name (the fixed-language tags keep the translator away
    /// from them), tagged with its locale code.
    /// </summary>
    private static void RefreshLanguageComboBox(ComboBox comboBox)
    {
        if (comboBox.Items.Count == 0)
        {
            foreach (var (language, name) in new[]
                     {
                         (AppLanguage.ChineseSimplified, "简体中文"),
                         (AppLanguage.English, "English"),
                         (AppLanguage.Japanese, "日本語"),
                         (AppLanguage.Korean, "한국어")
                     })
            {
                comboBox.Items.Add(new ComboBoxItem { Content = name, Tag = AppLanguageMapper.ToLocaleCode(language) });
            }
        }

        var current = AppLanguageMapper.ToLocaleCode(LocalizationService.CurrentLanguage);
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, current, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The version line, the update state and the two update buttons: the action button checks
    /// again, or opens the release page once an update is known; the download button appears only
    /// for an available update.
    /// </summary>
    private void RefreshReleasePanel(UpdateCheckState state)
    {
        var page = SettingsPage;
        page.ReleaseCurrentVersionText.Tag = LocalizationService.NoLocalizeTag;
        page.ReleaseCurrentVersionText.Text = AppVersionInfo.FullDisplayName;
        page.ReleaseRuntimeBadgeText.Tag = LocalizationService.NoLocalizeTag;
        page.ReleaseRuntimeBadgeText.Text = string.Join(" · ", new[] { AppVersionInfo.ReleaseLabel, AppVersionInfo.ReleaseChannel, AppVersionInfo.ReleaseDate }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        page.ReleaseRuntimeStatusText.Tag = LocalizationService.NoLocalizeTag;
        page.ReleaseRuntimeDetailText.Tag = LocalizationService.NoLocalizeTag;
        if (!_isDownloadingUpdate)
        {
            page.ReleaseRuntimeStatusText.Text = state switch
            {
                { IsChecking: true } => L("Settings.UpdateChecking"),
                { IsUpdateAvailable: true } => string.Format(L("Settings.UpdateAvailableFormat"),
                    string.IsNullOrWhiteSpace(state.DisplayLatestVersion) ? state.LatestVersion : state.DisplayLatestVersion),
                { IsFailed: true } => L("Settings.UpdateCheckFailed"),
                { HasChecked: true } => L("Settings.UpdateUpToDate"),
                _ => L("Settings.UpdateNotChecked")
            };
        }

        page.ReleaseRuntimeDetailText.Text = state.IsUpdateAvailable ? state.ReleaseNotes : string.Empty;
        page.ReleaseUpdateActionButton.Content = state.IsUpdateAvailable ? L("Settings.ViewRelease") : L("Settings.CheckForUpdates");
        page.ReleaseUpdateActionButton.IsEnabled = !state.IsChecking && !_isDownloadingUpdate;
        page.ReleaseUpdateDownloadButton.Content = L("UpdateGate.UpdateNow");
        page.ReleaseUpdateDownloadButton.Visibility = state.IsUpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
        page.ReleaseUpdateDownloadButton.IsEnabled = !_isDownloadingUpdate;
    }

    /// <summary>
    /// The shortcut page's bind buttons carry the action they rebind; the shortcut itself is
    /// written beside them by the shortcut controller.
    /// </summary>
    private void RefreshShortcutPageLabels()
    {
        var page = ShortcutPage;
        page.CreateBindButton.Content = L("Shortcuts.CreateReference");
        page.ScreenshotBindButton.Content = L("Shortcuts.Screenshot");
        page.WebImageImportBindButton.Content = L("Workspace.WebImageImport");
        page.LockBindButton.Content = L("Shortcuts.TraceMode");
        page.HideWorkspaceBindButton.Content = L("Shortcuts.ToggleWorkspace");
        page.PreviousWorkspaceBindButton.Content = L("Shortcuts.PreviousWorkspace");
        page.NextWorkspaceBindButton.Content = L("Shortcuts.NextWorkspace");
        page.ToggleShortcutDockBindButton.Content = L("Shortcuts.ToggleShortcutDock");
        page.OpacityIncreaseBindButton.Content = L("Shortcuts.OpacityIncrease");
        page.OpacityDecreaseBindButton.Content = L("Shortcuts.OpacityDecrease");
        page.OpenShortcutDockButton.Content = L("Settings.OpenShortcutDock");
        // Copying has no binding target in the shortcut controller (its StartCopyBinding does
        // nothing), so its button stays out of view.
        page.CopyBindButton.Visibility = Visibility.Collapsed;
    }

    private static bool ReadToggleRequest(object sender, bool current)
        => (sender as ToggleButton)?.IsChecked ?? !current;

    internal void ThemeLightButton_Click(object sender, RoutedEventArgs e) => ApplyThemeSelection(AppThemeMode.Light);

    internal void ThemeDarkButton_Click(object sender, RoutedEventArgs e) => ApplyThemeSelection(AppThemeMode.Dark);

    internal void ThemeSystemButton_Click(object sender, RoutedEventArgs e) => ApplyThemeSelection(AppThemeMode.System);

    private void ApplyThemeSelection(AppThemeMode mode)
    {
        if (_generalSettings.ThemeMode != mode)
        {
            _generalSettings.ThemeMode = mode;
            GeneralSettingsService.Save(_generalSettings);
            TelemetryService.Track(TelemetryEventNames.SettingsChanged, "theme", mode.ToString());
        }

        ApplyThemeEverywhere();
    }

    /// <summary>
    /// The panel and the reference windows through the refresh coordinator, then every other open
    /// window this panel owns.
    /// </summary>
    private void ApplyThemeEverywhere()
    {
        var mode = _generalSettings.ThemeMode;
        _uiRefreshCoordinator.Refresh(UiRefreshScope.Theme | UiRefreshScope.Settings);
        ThemeService.ApplyToContextMenu(WorkspacePage.WorkspaceHeaderMoreMenu, mode);
        _floatingDock?.ApplyTheme(mode);
        _pdfWorkbenchWindow?.RefreshTheme(mode);
        if (_workspaceWebImageImportDialog is { } webImportDialog)
        {
            ThemeService.ApplyToWindow(webImportDialog, mode);
        }

        ApplyThemeToWorkbenches(mode);
    }

    internal void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshingSettingsPanel || (sender as ComboBox)?.SelectedItem is not ComboBoxItem { Tag: string localeCode })
        {
            return;
        }

        var language = AppLanguageMapper.FromLocaleCode(localeCode);
        if (language == LocalizationService.CurrentLanguage)
        {
            return;
        }

        // Saves the language, makes it current and redraws every surface; the language-changed
        // event then reaches the dock, the tray and the open tool windows.
        _uiRefreshCoordinator.SetLanguage(language);
        TelemetryService.Track(TelemetryEventNames.SettingsChanged, "language", localeCode);
    }

    internal void StartWithWindowsButton_Click(object sender, RoutedEventArgs e)
    {
        var requested = ReadToggleRequest(sender, IsStartWithWindowsEnabled());
        try
        {
            SetStartWithWindows(requested);
            TelemetryService.Track(TelemetryEventNames.SettingsChanged, "start_with_windows", requested);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Changing start with Windows failed.", ex);
            NotifyUser(L("Settings.StartWithWindowsFailed"), UserNotificationType.Error, "settings.start-with-windows");
        }

        RefreshSettingsPanel();
    }

    private static bool IsStartWithWindowsEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StartupRunKeyPath);
            return key?.GetValue(AppVersionInfo.ProductName) is string command && !string.IsNullOrWhiteSpace(command);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Reading start with Windows failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// The per-user Run key starts the program at sign-in with --startup, which keeps it in the
    /// tray.
    /// </summary>
    private static void SetStartWithWindows(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Start with Windows needs the Windows registry.");
        }

        using var key = Registry.CurrentUser.CreateSubKey(StartupRunKeyPath, writable: true);
        if (enabled)
        {
            var executablePath = Environment.ProcessPath
                                 ?? throw new InvalidOperationException("The program path is unknown.");
            key.SetValue(AppVersionInfo.ProductName, MainWindowRules.BuildStartupCommand(executablePath));
        }
        else
        {
            key.DeleteValue(AppVersionInfo.ProductName, throwOnMissingValue: false);
        }
    }

    /// <summary>
    /// Turning statistics off stops recording before anything else; turning them on records the
    /// change as the first event of the new choice.
    /// </summary>
    internal void TelemetryEnabledButton_Click(object sender, RoutedEventArgs e)
    {
        var requested = ReadToggleRequest(sender, _generalSettings.EnableAnonymousUsageStatistics);
        _generalSettings.EnableAnonymousUsageStatistics = requested;
        GeneralSettingsService.Save(_generalSettings);
        TelemetryService.Initialize(requested, LocalizationService.CurrentLanguage);
        if (requested)
        {
            TelemetryService.Track(TelemetryEventNames.SettingsChanged, "usage_statistics", true);
        }

        RefreshSettingsPanel();
    }

    /// <summary>
    /// Turning the dock off also closes the shortcut dock, which would otherwise keep the window
    /// on screen.
    /// </summary>
    internal void FloatingDockEnabledButton_Click(object sender, RoutedEventArgs e)
    {
        var requested = ReadToggleRequest(sender, _generalSettings.ShowFloatingDock);
        _generalSettings.ShowFloatingDock = requested;
        if (!requested)
        {
            _generalSettings.ShowShortcutDock = false;
        }

        GeneralSettingsService.Save(_generalSettings);
        TelemetryService.Track(TelemetryEventNames.SettingsChanged, "floating_dock", requested);
        ApplyFloatingDockState();
        RefreshSettingsPanel();
    }

    /// <summary>
    /// Ask-before-exit belongs to the workspace; the workspace controller flips and saves it, so
    /// it is flipped only when the switch asks for the other state.
    /// </summary>
    internal void AskBeforeExitButton_Click(object sender, RoutedEventArgs e)
    {
        var current = _referenceImageManager.CurrentWorkspace.AskBeforeExit;
        if (ReadToggleRequest(sender, current) == current)
        {
            _uiRefreshCoordinator.RefreshAllUi();
            return;
        }

        _workspacePageController.ToggleAskBeforeExit();
        TelemetryService.Track(TelemetryEventNames.SettingsChanged, "ask_before_exit", !current);
    }

    internal void LayoutSnapEnabledButton_Click(object sender, RoutedEventArgs e)
    {
        var requested = ReadToggleRequest(sender, _generalSettings.EnableLayoutSnap);
        _generalSettings.EnableLayoutSnap = requested;
        GeneralSettingsService.Save(_generalSettings);
        _referenceImageManager.SetLayoutSnapEnabled(requested);
        TelemetryService.Track(TelemetryEventNames.SettingsChanged, "layout_snap", requested);
        RefreshSettingsPanel();
    }

    /// <summary>
    /// Puts the settings-page preferences and the current workspace's display preferences back to
    /// their defaults and applies them. Shortcuts have their own reset; language stays.
    /// </summary>
    internal void ResetDefaultSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AppDialogService.ShowConfirm(
                this,
                L("Settings.ResetDefaults"),
                L("Settings.ResetDefaultsConfirm"),
                L("Shortcuts.ResetConfirmButton"),
                L("Buttons.Cancel")))
        {
            return;
        }

        MainWindowRules.ResetPreferences(_generalSettings);
        TelemetryService.Initialize(_generalSettings.EnableAnonymousUsageStatistics, LocalizationService.CurrentLanguage);
        _referenceImageManager.SetLayoutSnapEnabled(_generalSettings.EnableLayoutSnap);
        // Also resets and saves the app-wide visibility through PersistImagesVisible.
        _referenceImageManager.ResetCurrentWorkspaceDisplayPreferencesToDefault();
        ApplyFloatingDockState();
        ApplyThemeEverywhere();
        _uiRefreshCoordinator.RefreshAllUi();
        AppLogService.Info("Settings were reset to their defaults.");
    }

    /// <summary>
    /// Exits for real, after the workspace's ask-before-exit confirmation.
    /// </summary>
    internal void ExitPhotoAnyButton_Click(object sender, RoutedEventArgs e)
    {
        _navigationController.ExitApplication();
    }

    internal void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
    {
        AppLogService.OpenDirectory(AppLogService.DataDirectory);
    }

    internal void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        AppLogService.OpenLogDirectory();
    }

    internal void OpenTrashFolderButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderCreatingIt(_referenceImageManager.TrashFolderPath);
    }

    internal void OpenMaterialLibraryTrashButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderCreatingIt(MaterialLibraryStore.GetDefaultTrashFolder());
    }

    /// <summary>
    /// A trash folder only exists once something was deleted; it is created so the shell always
    /// opens a folder.
    /// </summary>
    private static void OpenFolderCreatingIt(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Creating a folder to open failed.", ex);
        }

        AppLogService.OpenDirectory(path);
    }

    /// <summary>
    /// Saves a zip of the log folder, the settings files and a short summary of this machine and
    /// run where the user chooses.
    /// </summary>
    internal async void ExportDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = L("Settings.ExportDiagnostics"),
            Filter = "ZIP (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = $"PhotoAny-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var zipPath = dialog.FileName;
        var summary = BuildDiagnosticsSummary();
        try
        {
            var copied = await Task.Run(() => MainWindowRules.CreateDiagnosticsArchive(zipPath, AppLogService.LogDirectory, AppLogService.DataDirectory, summary));
            AppLogService.Info($"Diagnostics exported. Files={copied}.");
            NotifyUser(string.Format(L("Settings.DiagnosticsExportedFormat"), Path.GetFileName(zipPath)), UserNotificationType.Success, "settings.diagnostics");
        }
        catch (Exception ex)
        {
            AppLogService.Error("Diagnostics export failed.", ex);
            NotifyUser(L("Settings.DiagnosticsExportFailed"), UserNotificationType.Error, "settings.diagnostics");
        }
    }

    /// <summary>
    /// Facts about the program and machine, without paths, names or images.
    /// </summary>
    private string BuildDiagnosticsSummary()
    {
        var update = UpdateCheckService.Current;
        var summary = new StringBuilder();
        summary.AppendLine($"Product={AppVersionInfo.ProductName}");
        summary.AppendLine($"Version={AppVersionInfo.InformationalVersion}");
        summary.AppendLine($"Channel={AppVersionInfo.ReleaseChannel}");
        summary.AppendLine($"ExportedAtUtc={DateTimeOffset.UtcNow:O}");
        summary.AppendLine($"StartedAtUtc={App.StartedAtUtc:O}");
        summary.AppendLine($"OS={RuntimeInformation.OSDescription}");
        summary.AppendLine($"Runtime={RuntimeInformation.FrameworkDescription}");
        summary.AppendLine($"Architecture={RuntimeInformation.ProcessArchitecture}");
        summary.AppendLine($"SafeMode={_safeMode}");
        summary.AppendLine($"AccessGranted={_canAcceptAuthorizedCommands}");
        summary.AppendLine($"Language={AppLanguageMapper.ToLocaleCode(LocalizationService.CurrentLanguage)}");
        summary.AppendLine($"Theme={_generalSettings.ThemeMode}");
        summary.AppendLine($"Workspaces={_referenceImageManager.GetWorkspaceSummariesSnapshot().Count}");
        summary.AppendLine($"References={_referenceImageManager.ReferenceCount}, Hidden={_referenceImageManager.HiddenReferenceCount}");
        summary.AppendLine($"RuntimeDegraded={_referenceImageManager.HasRuntimeDegradation}");
        summary.AppendLine($"InputHook={_globalInputHookService is not null}");
        summary.AppendLine($"FloatingDock={_generalSettings.ShowFloatingDock}, ShortcutDock={_generalSettings.ShowShortcutDock}");
        summary.AppendLine($"VirtualScreen={SystemParameters.VirtualScreenLeft:0},{SystemParameters.VirtualScreenTop:0},{SystemParameters.VirtualScreenWidth:0},{SystemParameters.VirtualScreenHeight:0}");
        summary.AppendLine($"RemoteSession={SystemParameters.IsRemoteSession}");
        summary.AppendLine($"Update={update.PolicyStatus}, Latest={update.LatestVersion}, Failure={update.FailureKind}");
        return summary.ToString();
    }

    private string GetMaterialLibraryRootPath()
        => string.IsNullOrWhiteSpace(_generalSettings.MaterialLibraryRootPath)
            ? MaterialLibraryStore.GetDefaultRootFolder()
            : _generalSettings.MaterialLibraryRootPath;

    internal void ChangeMaterialLibraryRootPathButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new MaterialLibraryPathDialog(GetMaterialLibraryRootPath(), TryApplyMaterialLibraryRootPath);
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (MaterialLibraryPage.IsVisible)
        {
            MaterialLibraryPage.Reload();
        }

        RefreshSettingsPanel();
    }

    /// <summary>
    /// The chosen folder is created and must take a file before it becomes the library root; the
    /// store reads the root from the saved settings.
    /// </summary>
    private bool TryApplyMaterialLibraryRootPath(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            Directory.CreateDirectory(fullPath);
            var probePath = Path.Combine(fullPath, "." + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probePath, string.Empty);
            File.Delete(probePath);
            _generalSettings.MaterialLibraryRootPath = fullPath;
            GeneralSettingsService.Save(_generalSettings);
            TelemetryService.Track(TelemetryEventNames.SettingsChanged, "material_library_root", "custom");
            AppLogService.Info("Material library root changed.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // Only the exception type is logged, not the path.
            AppLogService.Info($"Material library root rejected. Type={ex.GetType().Name}");
            return false;
        }
    }

    internal async void ReleaseUpdateActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (UpdateCheckService.Current.IsUpdateAvailable)
        {
            UpdateCheckService.OpenProductPage(LicenseSettingsService.Load());
            return;
        }

        await CheckForUpdatesAsync(force: true);
    }

    /// <summary>
    /// Downloads the verified installer, starts it and exits so it can replace the program.
    /// </summary>
    internal async void ReleaseUpdateDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isDownloadingUpdate || !UpdateCheckService.Current.IsUpdateAvailable)
        {
            return;
        }

        TelemetryService.Track(TelemetryEventNames.UpdateDownloadClicked);
        _isDownloadingUpdate = true;
        RefreshSettingsPanel();
        SettingsPage.ReleaseRuntimeStatusText.Text = L("UpdateGate.Downloading");
        // Created on the UI thread, so its reports arrive there.
        var progress = new Progress<UpdateDownloadProgress>(value =>
            SettingsPage.ReleaseRuntimeStatusText.Text = value.Percent.HasValue
                ? string.Format(L("UpdateGate.ProgressFormat"), Math.Round(value.Percent.Value))
                : L("UpdateGate.Downloading"));
        try
        {
            var installerPath = await UpdateCheckService.DownloadInstallerAsync(LicenseSettingsService.Load(), progress);
            if (string.IsNullOrWhiteSpace(installerPath))
            {
                throw new InvalidOperationException("The update download returned no installer.");
            }

            SettingsPage.ReleaseRuntimeStatusText.Text = L("UpdateGate.StartingInstaller");
            UpdateCheckService.StartInstallerAfterCurrentProcessExit(installerPath);
            PerformRealExit();
        }
        catch (Exception ex)
        {
            AppLogService.Error("Update download or launch failed.", ex);
            NotifyUser(L("UpdateGate.Failed"), UserNotificationType.Error, "update.download-failed");
        }
        finally
        {
            _isDownloadingUpdate = false;
            if (!_isRealExit)
            {
                RefreshSettingsPanel();
            }
        }
    }

    /// <summary>
    /// A required update opens the update gate, and closing it, by exit or by a started installer,
    /// ends the program. A check the user asked for reports its result.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool force)
    {
        TelemetryService.Track(TelemetryEventNames.UpdateCheckStarted, "trigger", force ? "manual" : "startup");
        var settings = LicenseSettingsService.Load();
        UpdateCheckState state;
        try
        {
            var check = UpdateCheckService.CheckOnceAsync(settings, force);
            // The service publishes its checking state before its first wait.
            RefreshSettingsPanel();
            state = await check;
        }
        catch (Exception ex)
        {
            AppLogService.Error("Update check failed.", ex);
            RefreshSettingsPanel();
            return;
        }

        if (_isRealExit)
        {
            return;
        }

        _uiRefreshCoordinator.Refresh(UiRefreshScope.Settings);
        if (state.IsUpdateAvailable)
        {
            TelemetryService.Track(TelemetryEventNames.UpdateAvailable, "required", state.PolicyStatus == UpdatePolicyStatus.RequiredUpdate);
        }

        if (state.PolicyStatus == UpdatePolicyStatus.RequiredUpdate)
        {
            ShowRequiredUpdateWindow(settings, state);
            return;
        }

        if (force)
        {
            NotifyUser(SettingsPage.ReleaseRuntimeStatusText.Text,
                state.IsFailed ? UserNotificationType.Warning : UserNotificationType.Info,
                "update.check");
        }
    }

    private void ShowRequiredUpdateWindow(LicenseSettings settings, UpdateCheckState state)
    {
        var window = new RequiredUpdateWindow(this, settings, state);
        window.ShowDialog();
        AppLogService.Info($"Required update gate closed. InstallerStarted={window.InstallerStarted}.");
        PerformRealExit();
    }
}
