/*
 * A modal picker that asks where workbench images should come from: local disk, material library
 * or workspace. Each source button stores its choice in SelectedSource and closes the dialog with
 * a true result. Cancel closes with false and leaves SelectedSource unchanged.
 */
using System.Windows;
using PhotoAny.Services;

namespace PhotoAny.Windows;

public partial class ImageWorkbenchImportSourceDialog : Window
{
    public ImageWorkbenchImportSource SelectedSource { get; private set; }

    public ImageWorkbenchImportSourceDialog()
    {
        InitializeComponent();
        ThemeService.ApplyToWindow(this, GeneralSettingsService.Load().ThemeMode);
        LocalizationService.ApplyToVisualTree(this, LocalizationService.CurrentLanguage);
        Title = LocalizationService.Get("ImageWorkbench.ImportSourceTitle", LocalizationService.CurrentLanguage);
    }

    private void LocalButton_Click(object sender, RoutedEventArgs e)
    {
        Complete(ImageWorkbenchImportSource.Local);
    }

    private void MaterialLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        Complete(ImageWorkbenchImportSource.MaterialLibrary);
    }

    private void WorkspaceButton_Click(object sender, RoutedEventArgs e)
    {
        Complete(ImageWorkbenchImportSource.Workspace);
    }

    /// <summary>
    /// Setting DialogResult on a window shown with ShowDialog closes it, so SelectedSource is
    /// assigned first for the caller to read.
    /// </summary>
    private void Complete(ImageWorkbenchImportSource source)
    {
        SelectedSource = source;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
