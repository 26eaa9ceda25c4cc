/*
 * Lets the user pick one material library folder, or create a new one, and hands the chosen folder
 * id back through SelectedFolderId with a true dialog result. The folder list is filled on Loaded
 * and filled again after each creation, with the new folder preselected. When there are no
 * folders, the empty hint shows and confirming is disabled.
 */
namespace PhotoAny.Windows;

using System.Windows;
using PhotoAny.Models;
using PhotoAny.Services;
using MessageBox = System.Windows.MessageBox;

public partial class MaterialLibraryFolderSelectDialog : Window
{
    private static string L(string key) => LocalizationService.Get(key, LocalizationService.CurrentLanguage);
    /// <summary>
    /// Owned by this dialog and used both to list folder options and to create folders.
    /// </summary>
    private readonly MaterialLibraryStore _store = new();

    /// <summary>
    /// Set only by the confirm and cancel handlers, and reset to null on cancel.
    /// </summary>
    public string? SelectedFolderId { get; private set; }

    public MaterialLibraryFolderSelectDialog()
    {
        InitializeComponent();
        WindowBoundsService.PrepareDialog(this, null);
        ThemeService.ApplyToWindow(this, GeneralSettingsService.Load().ThemeMode);
        LocalizationService.ApplyToVisualTree(this, LocalizationService.CurrentLanguage);
        Title = L("MaterialLibrary.SelectFolderDescription");
        Loaded += (_, _) => ReloadFolders();
    }

    /// <summary>
    /// Rebinds the combo box to a fresh option list. With no id passed, the first option is
    /// selected, or null when the list is empty; after a creation, the new folder's id is passed so
    /// it becomes the selection.
    /// </summary>
    private void ReloadFolders(string? selectedFolderId = null)
    {
        var options = _store.ListFolderOptions();
        FolderComboBox.ItemsSource = options;
        FolderComboBox.SelectedValue = string.IsNullOrWhiteSpace(selectedFolderId) ? options.FirstOrDefault()?.Id : selectedFolderId;
        EmptyHintText.Visibility = options.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ConfirmButton.IsEnabled = options.Count > 0;
    }

    private void CreateFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var name = AppDialogService.ShowInput(this, L("MaterialLibrary.CreateFolderTitle"), L("MaterialLibrary.FolderNamePrompt"), string.Empty, L("MaterialLibrary.CreateFolderButton"), L("Buttons.Cancel"));
        // A blank or whitespace-only name creates no folder and leaves the list unchanged.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var folder = _store.CreateFolder(name);
        ReloadFolders(folder.Id);
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedFolderId = FolderComboBox.SelectedValue?.ToString();
        // With nothing selected the dialog stays open because DialogResult is not set, although
        // SelectedFolderId keeps the blank value.
        if (string.IsNullOrWhiteSpace(SelectedFolderId))
        {
            return;
        }

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedFolderId = null;
        DialogResult = false;
    }
}
