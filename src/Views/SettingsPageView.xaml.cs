/*
 * Code-behind for the settings page, which does no work of its own and forwards every click and
 * selection event to the MainWindow that hosts it. Each handler passes its original sender and
 * event args to the MainWindow method of the same name, so those methods must be reachable from
 * this class and hold the real logic and state. The host is looked up through OwnerWindow on every
 * event, and when the page is not inside a MainWindow the event is dropped. Adding a control means
 * adding a forwarder here and a matching method on MainWindow.
 */
using System.Windows;
using System.Windows.Controls;


namespace PhotoAny.Views;

public partial class SettingsPageView : UserControl
{
    public SettingsPageView()
    {
        // Loads the page's XAML, which attaches the Click and SelectionChanged handlers below by
        // their names, so renaming a handler here also needs the markup changed.
        InitializeComponent();
    }

    /// <summary>
    /// Resolved on each access rather than cached, so it follows the page into whatever window
    /// holds it now; it yields null before the page is placed in a window or when that window is
    /// not a MainWindow.
    /// </summary>
    private MainWindow? OwnerWindow
        => Window.GetWindow(this) as MainWindow;

    private void AskBeforeExitButton_Click(object sender, RoutedEventArgs e)
    {
        // Passes sender and args through unchanged, so MainWindow sees the same button it would
        // see if it handled the click itself; the null-conditional call makes the click a silent
        // no-op without a host.
        OwnerWindow?.AskBeforeExitButton_Click(sender, e);
    }

    private void ExitPhotoAnyButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ExitPhotoAnyButton_Click(sender, e);
    }

    private void ExportDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ExportDiagnosticsButton_Click(sender, e);
    }

    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while the page has no MainWindow host are dropped, not queued,
        // so MainWindow never learns of them.
        OwnerWindow?.LanguageComboBox_SelectionChanged(sender, e);
    }

    private void LayoutSnapEnabledButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.LayoutSnapEnabledButton_Click(sender, e);
    }

    private void FloatingDockEnabledButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.FloatingDockEnabledButton_Click(sender, e);
    }

    private void TelemetryEnabledButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.TelemetryEnabledButton_Click(sender, e);
    }

    private void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.OpenDataFolderButton_Click(sender, e);
    }

    private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.OpenLogFolderButton_Click(sender, e);
    }

    private void OpenTrashFolderButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.OpenTrashFolderButton_Click(sender, e);
    }

    private void ChangeMaterialLibraryRootPathButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ChangeMaterialLibraryRootPathButton_Click(sender, e);
    }

    private void OpenMaterialLibraryTrashButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.OpenMaterialLibraryTrashButton_Click(sender, e);
    }

    private void ReleaseUpdateActionButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ReleaseUpdateActionButton_Click(sender, e);
    }

    private void ReleaseUpdateDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ReleaseUpdateDownloadButton_Click(sender, e);
    }

    private void ResetDefaultSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ResetDefaultSettingsButton_Click(sender, e);
    }

    private void SettingsTraceAutoOpacitySwitch_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.SettingsTraceAutoOpacitySwitch_Click(sender, e);
    }

    private void StartWithWindowsButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.StartWithWindowsButton_Click(sender, e);
    }

    /// <summary>
    /// Each of the three theme buttons has its own forwarder, and the page keeps no theme state of
    /// its own.
    /// </summary>
    private void ThemeLightButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ThemeLightButton_Click(sender, e);
    }

    private void ThemeDarkButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ThemeDarkButton_Click(sender, e);
    }

    private void ThemeSystemButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ThemeSystemButton_Click(sender, e);
    }

}
