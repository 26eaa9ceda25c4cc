/*
 * Drives the main window's panel. It shows the window from the tray or from minimized, hides it
 * back to the tray instead of closing, and switches among four pages while restyling the matching
 * nav buttons. Work that belongs to the window is reached through the injected delegates, so this
 * class mostly decides the order of those calls. Page switches store the requested workspace-list
 * visibility and content minimum width in fields. ApplyResponsiveLayout reapplies those fields
 * when the available width crosses the compact threshold, so both paths read and write the same
 * state.
 */
using System.Windows;
using System.Windows.Controls;
using PhotoAny.Services;
using Button = System.Windows.Controls.Button;

namespace PhotoAny.Controllers;

internal sealed class MainPanelNavigationController(
    MainWindow owner,
    ReferenceImageManager referenceImageManager,
    Action reloadLanguageSettingsFromDisk,
    Action<bool> reloadLanguageAndRefreshAllSurfaces,
    Action refreshAllUi,
    Action applyLanguageToUi,
    Action applyThemeToUi,
    Action performRealExit,
    Func<bool> showExitConfirmDialog,
    Func<bool> isRealExit,
    Func<bool> isRestoringWindowState,
    Action<bool> setRestoringWindowState,
    Func<TrayIconService?> getTrayIconService,
    Action prepareMainPanelForShow,
    Action prepareMainPanelForTrayStay,
    Action completeMainPanelTrayTransition,
    ColumnDefinition navigationColumnDefinition,
    ColumnDefinition workspaceListColumnDefinition,
    ColumnDefinition mainContentColumnDefinition,
    FrameworkElement workspaceListSurface,
    FrameworkElement workspacePage,
    FrameworkElement shortcutPage,
    FrameworkElement materialLibraryPage,
    FrameworkElement settingsPage,
    Button navWorkspaceButton,
    Button navShortcutButton,
    Button navMaterialLibraryButton,
    Button navSettingsButton)
{
    private readonly GridLength _workspaceListExpandedWidth = new(226);
    private readonly GridLength _workspaceListCompactWidth = new(190);
    private readonly GridLength _workspaceListCollapsedWidth = new(0);
    private const double WorkspaceContentMinWidth = 560;
    private const double MaterialLibraryContentMinWidth = 640;
    /// <summary>
    /// An available width above 0 but below 1040 counts as compact. A width of 0 or less, as before
    /// any layout pass, counts as non-compact.
    /// </summary>
    private const double CompactThreshold = 1040;
    private bool _compactLayout;
    /// <summary>
    /// Remembers what the current page asked for, so a later compact switch can rebuild the column
    /// widths without knowing which page is shown.
    /// </summary>
    private bool _workspaceListRequestedVisible = true;
    private double _requestedContentMinWidth = WorkspaceContentMinWidth;

    public void ShowControlPanel()
    {
        ShowControlPanel(TargetPage.Workspaces);
    }

    public void ShowControlPanel(TargetPage targetPage)
    {
        reloadLanguageSettingsFromDisk();
        // Captured before Show, because afterwards the window is always visible and every call
        // would count as a first show.
        var firstShow = !owner.IsVisible || owner.WindowState == WindowState.Minimized;

        prepareMainPanelForShow();
        // While this flag is true, OnClosing returns early and does not cancel a close. It is
        // cleared again right after the window is shown and restored.
        setRestoringWindowState(true);

        owner.Show();
        owner.WindowState = WindowState.Normal;

        setRestoringWindowState(false);
        owner.Activate();
        owner.Focus();

        if (firstShow)
            TelemetryService.Track("main_window_opened");

        // Theme and language are refreshed before the page switch, so the page's own refresh runs
        // against current settings.
        applyThemeToUi();
        reloadLanguageAndRefreshAllSurfaces(false);
        ShowTargetPage(targetPage);

        RefreshTrayIconState();
    }

    public void OpenWorkspacePage()
    {
        ShowControlPanel(TargetPage.Workspaces);
    }

    public void OpenSettingsPage()
    {
        ShowControlPanel(TargetPage.Settings);
    }

    public void HideToTray(bool showFirstDockTip = false)
    {
        prepareMainPanelForTrayStay();
        // The workspace is saved on every hide, including hides triggered by a cancelled close.
        referenceImageManager.SaveCurrentWorkspace();

        // Checked before Hide so the hidden event is tracked only when the window was actually on
        // screen.
        var wasVisible = owner.IsVisible;
        owner.Hide();

        if (wasVisible)
            TelemetryService.Track("main_window_hidden");

        RefreshTrayIconState();

        completeMainPanelTrayTransition();
    }

    public void ExitApplication()
    {
        // When AskBeforeExit is false, the app exits with no dialog. When it is true, exit happens
        // only if the dialog returns true.
        if (referenceImageManager.CurrentWorkspace.AskBeforeExit && !showExitConfirmDialog())
            return;

        performRealExit();
    }

    public void RefreshTrayIconState()
    {
        getTrayIconService()?.Refresh();
    }

    public void ShowWorkspacePage()
    {
        SetMainContentMinWidth(WorkspaceContentMinWidth);
        SetWorkspaceListVisible(true);
        ShowPage(workspacePage);
        SetActiveNavButton(navWorkspaceButton);
        refreshAllUi();
    }

    public void ShowShortcutPage()
    {
        SetMainContentMinWidth(WorkspaceContentMinWidth);
        SetWorkspaceListVisible(false);
        ShowPage(shortcutPage);
        SetActiveNavButton(navShortcutButton);
        applyLanguageToUi();
    }

    public void ShowMaterialLibraryPage()
    {
        // If preparation fails, nothing changes: the previous page, its nav button style and its
        // column layout stay as they were.
        if (!owner.PrepareMaterialLibraryPageForDisplay())
            return;

        SetMainContentMinWidth(MaterialLibraryContentMinWidth);
        SetWorkspaceListVisible(false);
        ShowPage(materialLibraryPage);
        SetActiveNavButton(navMaterialLibraryButton);
        applyLanguageToUi();
    }

    public void ShowSettingsPage()
    {
        SetMainContentMinWidth(WorkspaceContentMinWidth);
        SetWorkspaceListVisible(false);
        ShowPage(settingsPage);
        SetActiveNavButton(navSettingsButton);
        applyLanguageToUi();
    }

    public void ShowSettingsContentPage()
    {
        ShowSettingsPage();
    }

    public void HandleWindowStateChanged()
    {
        OnStateChanged();
    }

    /// <summary>
    /// Returns true when the close was cancelled, which means it was turned into a hide to the
    /// tray.
    /// </summary>
    public bool TryHandleClosing(System.ComponentModel.CancelEventArgs e)
    {
        OnClosing(e);
        return e.Cancel;
    }

    public void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A real exit, or a close that happens during a show or restore, goes through unchanged.
        // Every other close is cancelled and turned into a hide.
        if (isRealExit() || isRestoringWindowState())
            return;

        e.Cancel = true;
        HideToTray();
    }

    public void OnStateChanged()
    {
        RefreshTrayIconState();
    }

    private void ShowTargetPage(TargetPage targetPage)
    {
        switch (targetPage)
        {
            case TargetPage.Workspaces:
                ShowWorkspacePage();
                break;
            case TargetPage.Shortcuts:
                ShowShortcutPage();
                break;
            case TargetPage.MaterialLibrary:
                ShowMaterialLibraryPage();
                break;
            case TargetPage.Settings:
                ShowSettingsPage();
                break;
            default:
                // Any value outside the four named pages falls back to the workspace page.
                ShowWorkspacePage();
                break;
        }
    }

    private void SetWorkspaceListVisible(bool visible)
    {
        _workspaceListRequestedVisible = visible;
        workspaceListColumnDefinition.Width = visible
            ? (_compactLayout ? _workspaceListCompactWidth : _workspaceListExpandedWidth)
            : _workspaceListCollapsedWidth;
        workspaceListSurface.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetMainContentMinWidth(double minWidth)
    {
        _requestedContentMinWidth = minWidth;
        // In compact layout the minimum is dropped to 0, but the requested value is kept so it can
        // return when the window widens.
        mainContentColumnDefinition.MinWidth = _compactLayout ? 0 : minWidth;
    }

    internal void ApplyResponsiveLayout(double availableWidth)
    {
        var compact = availableWidth > 0 && availableWidth < CompactThreshold;
        // Returns early while the mode is unchanged, so repeated size changes within one mode do
        // not reset the columns. Example: widths 900 then 950 are both compact, so the second call
        // does nothing. A move to 1100 then switches back to the expanded 226 width.
        if (_compactLayout == compact)
            return;

        _compactLayout = compact;
        // The navigation column is reset to 164 on every mode change.
        navigationColumnDefinition.Width = new GridLength(164);
        workspaceListColumnDefinition.Width = _workspaceListRequestedVisible
            ? (compact ? _workspaceListCompactWidth : _workspaceListExpandedWidth)
            : _workspaceListCollapsedWidth;
        mainContentColumnDefinition.MinWidth = compact ? 0 : _requestedContentMinWidth;
    }

    private void ShowPage(FrameworkElement page)
    {
        // At most one page ends up visible. A page that is none of the four collapses them all.
        workspacePage.Visibility = page == workspacePage ? Visibility.Visible : Visibility.Collapsed;
        shortcutPage.Visibility = page == shortcutPage ? Visibility.Visible : Visibility.Collapsed;
        materialLibraryPage.Visibility = page == materialLibraryPage ? Visibility.Visible : Visibility.Collapsed;
        settingsPage.Visibility = page == settingsPage ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetActiveNavButton(Button activeButton)
    {
        foreach (var button in new[] { navWorkspaceButton, navShortcutButton, navMaterialLibraryButton, navSettingsButton })
        {
            // Both styles come from window resources. FindResource throws if either key is
            // missing.
            button.Style = (Style)(button == activeButton
                ? owner.FindResource("ActiveNavButton")
                : owner.FindResource("NavButton"));
        }
    }

    internal enum TargetPage
    {
        Workspaces,
        Shortcuts,
        MaterialLibrary,
        Settings
    }
}
