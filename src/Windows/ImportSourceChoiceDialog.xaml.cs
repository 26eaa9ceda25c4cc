/*
 * A modal dialog that returns image file paths to import. The paths come either from a local file
 * dialog or from check boxes in one folder of the material library. On load it reads the library
 * state, fills the folder combo box and builds a card for each existing, name-matching image in
 * the chosen folder. The selection lives in a case-insensitive path set that survives folder and
 * search changes. Check boxes and card clicks both go through SetMaterialSelection, which keeps
 * the boxes in sync and updates the footer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Windows;

public partial class ImportSourceChoiceDialog : Window
{
    private readonly MaterialLibraryStore _store = new();
    private MaterialLibraryState _state = new();
    private readonly List<CheckBox> _checkBoxes = new();
    /// <summary>
    /// Rebuilt cards take their checked state from this set, so choices made in another folder or
    /// hidden by the search stay selected.
    /// </summary>
    private readonly HashSet<string> _selectedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards re-entry: when SetMaterialSelection sets IsChecked, the resulting Checked/Unchecked
    /// events call back into it and must be ignored.
    /// </summary>
    private bool _isSyncingSelection;

    /// <summary>
    /// The caller reads this after the dialog closes; it stays empty unless Import or a local pick
    /// produced paths.
    /// </summary>
    public IReadOnlyList<string> SelectedImagePaths { get; private set; } = Array.Empty<string>();

    public ImportSourceChoiceDialog()
    {
        InitializeComponent();
        WindowBoundsService.PrepareDialog(this);
        ThemeService.ApplyToWindow(this, GeneralSettingsService.Load().ThemeMode);
        LocalizationService.ApplyToVisualTree(this, LocalizationService.CurrentLanguage);
        Title = L("Import.DialogTitle");
        Loaded += (_, _) => Reload();
    }

    private static string L(string key)
    {
        return LocalizationService.Get(key, LocalizationService.CurrentLanguage);
    }

    private void Reload()
    {
        try
        {
            _state = _store.Load();
            // Folders are sorted by name, ignoring case in the current culture, and the first is
            // preselected. With no folders, SelectedValue is null and RefreshItems shows the
            // empty-folders message.
            var folders = _state.Folders
                .OrderBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(folder => new MaterialLibraryFolderOption
                {
                    Id = folder.Id,
                    Name = folder.Name,
                    IsSystemImportedFolder = false
                })
                .ToList();

            FolderComboBox.ItemsSource = folders;
            FolderComboBox.SelectedValue = folders.FirstOrDefault()?.Id;
            RefreshItems();
            RefreshFooterState();
        }
        catch (Exception exception)
        {
            AppLogService.Error("打开统一导入图片弹窗失败。", exception);
            // If loading fails, the error is logged and the dialog stays open with an empty grid.
            ItemsPanel.Children.Clear();
        }
    }

    private void RefreshItems()
    {
        try
        {
            ItemsPanel.Children.Clear();
            _checkBoxes.Clear();

            var folderId = FolderComboBox.SelectedValue?.ToString();
            // Matches the combo box's selected Id ignoring case; null when nothing is selected or
            // the id is not in the loaded state.
            var selectedFolder = _state.Folders.FirstOrDefault(item => string.Equals(item.Id, folderId, StringComparison.OrdinalIgnoreCase));
            if (selectedFolder == null)
            {
                SearchPlaceholderText.Visibility = string.IsNullOrWhiteSpace(SearchTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                ItemsPanel.Children.Add(new TextBlock
                {
                    Text = _state.Folders.Count == 0 ? L("MaterialLibrary.EmptyFolders") : L("MaterialLibrary.SelectFolder"),
                    Foreground = (System.Windows.Media.Brush)FindResource("TextSub"),
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                RefreshFooterState();
                return;
            }

            var keyword = SearchTextBox.Text.Trim();
            SearchPlaceholderText.Visibility = string.IsNullOrWhiteSpace(keyword) ? Visibility.Visible : Visibility.Collapsed;
            // Items whose file is gone from disk are hidden. The keyword is matched as a
            // case-insensitive substring of the file name, and a blank keyword keeps every item.
            // Newest imports come first; for example, keyword "cat" keeps "Cat01.png" but not
            // "dog.png".
            var items = selectedFolder.Items
                .Where(item => File.Exists(item.SourcePath))
                .Where(item => string.IsNullOrWhiteSpace(keyword)
                    || item.FileName.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(item => item.ImportedAt)
                .ToList();

            if (items.Count == 0)
            {
                ItemsPanel.Children.Add(new TextBlock
                {
                    Text = L("MaterialLibrary.NoMatchingImages"),
                    Foreground = (System.Windows.Media.Brush)FindResource("TextSub"),
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0)
                });
                RefreshFooterState();
                return;
            }

            foreach (var item in items)
            {
                var card = new Border
                {
                    Width = 162,
                    MinHeight = 190,
                    Margin = new Thickness(0, 0, 12, 12),
                    Padding = new Thickness(8),
                    Background = (System.Windows.Media.Brush)FindResource("CardBg"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("BorderSoft"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8)
                };

                var stack = new StackPanel();
                // Tag carries the path so SetMaterialSelection can find this box. IsChecked is set
                // before the handlers are attached, so restoring the state raises no selection
                // change.
                var check = new CheckBox
                {
                    Tag = item.SourcePath,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    IsChecked = _selectedPaths.Contains(item.SourcePath)
                };
                // Marks Click handled so it goes no further up the tree; the state change itself
                // arrives through Checked and Unchecked.
                check.Click += (_, e) => e.Handled = true;
                check.Checked += (_, _) => SetMaterialSelection(item.SourcePath, true);
                check.Unchecked += (_, _) => SetMaterialSelection(item.SourcePath, false);
                _checkBoxes.Add(check);
                stack.Children.Add(check);
                stack.Children.Add(new System.Windows.Controls.Image
                {
                    Source = TryLoadThumbnail(item.SourcePath),
                    Width = 146,
                    Height = 102,
                    Stretch = Stretch.UniformToFill
                });
                stack.Children.Add(new TextBlock
                {
                    Text = item.FileName,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 8, 0, 0)
                });
                stack.Children.Add(new TextBlock
                {
                    Text = item.ImportedAt.ToString("yyyy-MM-dd HH:mm"),
                    FontSize = 12,
                    Foreground = (System.Windows.Media.Brush)FindResource("TextSub")
                });
                // A click anywhere on the card toggles the item, except on the check box, whose
                // own events already change the selection; without this test a box click could
                // toggle twice.
                card.MouseLeftButtonUp += (_, e) =>
                {
                    if (IsInsideCheckBox(e.OriginalSource as DependencyObject))
                    {
                        return;
                    }

                    // The new state is the opposite of the card's box. SetMaterialSelection then
                    // updates both the set and the box.
                    SetMaterialSelection(item.SourcePath, !(check.IsChecked == true));
                    e.Handled = true;
                };
                card.Child = stack;
                ItemsPanel.Children.Add(card);
            }
            RefreshFooterState();
        }
        catch (Exception exception)
        {
            AppLogService.Error("刷新统一导入弹窗素材库列表失败。", exception);
            ItemsPanel.Children.Clear();
            _checkBoxes.Clear();
        }
    }

    /// <summary>
    /// The only path that changes the selection: it updates the set, then pushes the state onto
    /// every box tagged with the same path. While it does, the guard swallows the events this
    /// raises, and finally clears the guard even if an assignment throws. Example: clicking an
    /// unchecked card adds its path and checks its box, and that box's Checked call returns at the
    /// guard.
    /// </summary>
    private void SetMaterialSelection(string path, bool isSelected)
    {
        if (_isSyncingSelection)
        {
            return;
        }

        if (isSelected)
        {
            _selectedPaths.Add(path);
        }
        else
        {
            _selectedPaths.Remove(path);
        }

        try
        {
            _isSyncingSelection = true;
            foreach (var checkBox in _checkBoxes)
            {
                if (checkBox.Tag is string tag
                    && string.Equals(tag, path, StringComparison.OrdinalIgnoreCase)
                    && checkBox.IsChecked != isSelected)
                {
                    checkBox.IsChecked = isSelected;
                }
            }
        }
        finally
        {
            _isSyncingSelection = false;
        }

        RefreshFooterState();
    }

    private static bool IsInsideCheckBox(DependencyObject? source)
    {
        // Walks up the visual tree from the clicked element, including the element itself; a null
        // source returns false.
        for (var current = source; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is CheckBox)
            {
                return true;
            }
        }

        return false;
    }

    private void RefreshFooterState()
    {
        // The count covers the whole set, including paths in other folders or hidden by the
        // search, not just visible cards.
        SelectionCountText.Text = string.Format(
            L("MaterialLibrary.SelectedCountFormat"),
            _selectedPaths.Count);
        // Import is enabled only while at least one path is selected.
        ImportButton.IsEnabled = _selectedPaths.Count > 0;
    }

    private static BitmapSource? TryLoadThumbnail(string path)
    {
        return ThumbnailCacheService.TryLoadThumbnail(path, 180);
    }

    private void LocalButton_Click(object sender, RoutedEventArgs e)
    {
        // A local pick ignores the library selection and replaces the result with the chosen
        // files.
        var dialog = new OpenFileDialog
        {
            Title = L("MaterialLibrary.ImportTitle"),
            Filter = $"{L("FileDialog.ImageFiles")}|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp",
            Multiselect = true
        };
        // Cancelling the file dialog leaves this dialog open.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        SelectedImagePaths = dialog.FileNames.Where(File.Exists).ToList();
        // Closes the dialog: true if at least one chosen file exists, otherwise false with an
        // empty list.
        DialogResult = SelectedImagePaths.Count > 0;
    }

    private void Filter_Changed(object sender, EventArgs e)
    {
        // Handles both folder and search changes; it rebuilds the grid but keeps the selection
        // set.
        RefreshItems();
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        // Paths whose files were deleted after being checked are dropped; if none remain, the
        // dialog closes with false.
        SelectedImagePaths = _selectedPaths.Where(File.Exists).ToList();
        DialogResult = SelectedImagePaths.Count > 0;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears the result so the caller gets no paths on cancel.
        SelectedImagePaths = Array.Empty<string>();
        DialogResult = false;
    }
}
