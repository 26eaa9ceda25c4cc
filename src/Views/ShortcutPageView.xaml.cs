/*
 * Code-behind for the shortcut page, which forwards each button click to the MainWindow method of
 * the same name with the original sender and args. It keeps no state, and the hosting MainWindow
 * is found on every click through OwnerWindow, so clicks made while the page is outside a
 * MainWindow do nothing.
 */
using System.Windows;
using System.Windows.Controls;


namespace PhotoAny.Views;

public partial class ShortcutPageView : UserControl
{
    public ShortcutPageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Same per-call lookup as the settings page: null when the page is not yet in a window or its
    /// window is not a MainWindow.
    /// </summary>
    private MainWindow? OwnerWindow
        => Window.GetWindow(this) as MainWindow;

    private void CopyBindButton_Click(object sender, RoutedEventArgs e)
    {
        // MainWindow receives the original sender, so it gets the exact button that was pressed.
        OwnerWindow?.CopyBindButton_Click(sender, e);
    }

    private void CreateBindButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.CreateBindButton_Click(sender, e);
    }

    private void HideWorkspaceBindButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.HideWorkspaceBindButton_Click(sender, e);
    }

    private void LockBindButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.LockBindButton_Click(sender, e);
    }

    private void NextWorkspaceBindButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.NextWorkspaceBindButton_Click(sender, e);
    }

    private void OpacityDecreaseBindButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.OpacityDecreaseBindButton_Click(sender, e);
    }

    private void OpacityIncreaseBindButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.OpacityIncreaseBindButton_Click(sender, e);
    }

    private void PreviousWorkspaceBindButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.PreviousWorkspaceBindButton_Click(sender, e);
    }

    private void ResetKeyBindingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Like every forwarder here, this returns at once when OwnerWindow is null, so no reset
        // happens for a page shown outside MainWindow.
        OwnerWindow?.ResetKeyBindingsButton_Click(sender, e);
    }

    private void ToggleShortcutDockBindButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ToggleShortcutDockBindButton_Click(sender, e);
    }

    private void OpenShortcutDockButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.OpenShortcutDockButton_Click(sender, e);
    }

    private void ScreenshotBindButton_Click(object sender, RoutedEventArgs e)
    {
        OwnerWindow?.ScreenshotBindButton_Click(sender, e);
    }

    private void WebImageImportBindButton_Click(object sender, RoutedEventArgs e)
    {
        // New shortcut buttons follow this pattern: a handler named in the XAML here and a
        // reachable method of the same name on MainWindow.
        OwnerWindow?.WebImageImportBindButton_Click(sender, e);
    }

}
