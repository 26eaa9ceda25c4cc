/*
 * Shows the images of one material library folder as checkable cards and returns the checked file
 * paths to the caller. On Loaded, Reload reads the whole library state, lists folders with pinned
 * ones first and then by name, selects the first folder, and builds the cards. Each filter change
 * rebuilds the cards from the cached state, applying the search text and the date. Each rebuild
 * also records the cards' check boxes, and Import reads only those check boxes.
 */
namespace PhotoAny.Windows;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoAny.Models;
using PhotoAny.Services;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;

public partial class MaterialLibraryPickerWindow : Window
{
    private static string L(string key) => LocalizationService.Get(key, LocalizationService.CurrentLanguage);
    private readonly MaterialLibraryStore _store = new();
    /// <summary>
    /// A snapshot taken in Reload. RefreshItems filters this copy and does not read the store
    /// again.
    /// </summary>
    private MaterialLibraryState _state = new();
    /// <summary>
    /// Rebuilt along with the cards on every refresh, and the new check boxes start unchecked.
    /// Picks made before a folder or filter change are therefore dropped.
    /// </summary>
    private readonly List<CheckBox> _checkBoxes = [];

    /// <summary>
    /// Assigned by Import even when nothing is checked, so an empty list is possible.
    /// </summary>
    public IReadOnlyList<string> SelectedImagePaths { get; private set; } = Array.Empty<string>();

    public MaterialLibraryPickerWindow()
    {
        InitializeComponent();
        WindowBoundsService.PrepareDialog(this, null);
        ThemeService.ApplyToWindow(this, GeneralSettingsService.Load().ThemeMode);
        LocalizationService.ApplyToVisualTree(this, LocalizationService.CurrentLanguage);
        Title = L("MaterialLibrary.PickerTitle");
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        try
        {
            _state = _store.Load();
            // OrderByDescending on a bool puts true first, so a pinned folder named Zoo comes
            // before an unpinned folder named Art. Ties are then sorted by name.
            var folders = _state.Folders
                .OrderByDescending(folder => folder.IsPinned)
                .ThenBy(folder => folder.Name)
                .Select(folder => new MaterialLibraryFolderOption
                {
                    Id = folder.Id,
                    Name = folder.Name,
                    IsSystemImportedFolder = folder.IsSystemImportedFolder
                })
                .ToList();

            FolderComboBox.ItemsSource = folders;
            FolderComboBox.SelectedValue = folders.FirstOrDefault()?.Id;
            RefreshItems();
        }
        catch (Exception ex)
        {
            // Any failure while loading or binding is logged and the card panel is emptied.
            AppLogService.Error("打开素材库导入弹窗失败。", ex);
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
            // Ids are matched case-insensitively. When nothing is selected there is no match, and
            // the no-folders hint is shown instead.
            var folder = _state.Folders.FirstOrDefault(item => string.Equals(item.Id, folderId, StringComparison.OrdinalIgnoreCase));
            if (folder == null)
            {
                ItemsPanel.Children.Add(new TextBlock
                {
                    Text = L("MaterialLibrary.NoImportFolders"),
                    Foreground = (Brush)FindResource("TextSub"),
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0)
                });
                return;
            }

            var keyword = SearchTextBox.Text.Trim();
            var date = DatePicker.SelectedDate?.Date;
            // Items whose file is gone from disk are skipped. The keyword matches anywhere in the
            // file name, ignoring case. The date check compares calendar days only, so an item
            // imported at 23:59 on the picked day still matches. Results are ordered pinned first,
            // then newest import first.
            var items = folder.Items
                .Where(item => File.Exists(item.SourcePath))
                .Where(item => string.IsNullOrWhiteSpace(keyword) || item.FileName.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))
                .Where(item => !date.HasValue || item.ImportedAt.Date == date.Value)
                .OrderByDescending(item => item.IsPinned)
                .ThenByDescending(item => item.ImportedAt)
                .ToList();

            foreach (var item in items)
            {
                var card = new Border
                {
                    Width = 152,
                    MinHeight = 178,
                    Margin = new Thickness(0, 0, 10, 10),
                    Padding = new Thickness(7),
                    Background = (Brush)FindResource("SurfaceSubtle"),
                    BorderBrush = (Brush)FindResource("BorderSoft"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4)
                };

                var stack = new StackPanel();
                var checkBox = new CheckBox
                {
                    Tag = item.SourcePath,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // Kept in step with the cards so Import sees exactly the check boxes now shown.
                _checkBoxes.Add(checkBox);
                stack.Children.Add(checkBox);
                stack.Children.Add(new Image
                {
                    Source = TryLoadThumbnail(item.SourcePath),
                    Width = 136,
                    Height = 96,
                    Stretch = Stretch.UniformToFill
                });
                stack.Children.Add(new TextBlock
                {
                    Text = item.FileName,
                    Width = 136,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = item.FileName,
                    FontSize = 12,
                    Margin = new Thickness(0, 6, 0, 0)
                });
                stack.Children.Add(new TextBlock
                {
                    Text = item.ImportedAt.ToString("yyyy-MM-dd HH:mm"),
                    FontSize = 12,
                    Foreground = (Brush)FindResource("TextSub")
                });
                card.Child = stack;
                ItemsPanel.Children.Add(card);
            }
        }
        catch (Exception ex)
        {
            // Both the cards and the check box list are cleared, so Import cannot return paths
            // from a list that was only partly built.
            AppLogService.Error("刷新素材库导入弹窗列表失败。", ex);
            ItemsPanel.Children.Clear();
            _checkBoxes.Clear();
        }
    }

    private static BitmapSource? TryLoadThumbnail(string path)
    {
        return ThumbnailCacheService.TryLoadThumbnail(path, 180);
    }

    /// <summary>
    /// Shared by the filter controls. It rebuilds the cards from the cached state without reloading
    /// it.
    /// </summary>
    private void Filter_Changed(object sender, EventArgs e)
    {
        RefreshItems();
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        // Only check boxes that are explicitly checked count. Paths are checked for existence
        // again because files can be removed after the cards were built. A missing Tag becomes an
        // empty string, which File.Exists rejects.
        SelectedImagePaths = _checkBoxes
            .Where(item => item.IsChecked == true)
            .Select(item => item.Tag?.ToString() ?? string.Empty)
            .Where(File.Exists)
            .ToList();
        // When nothing is selected, DialogResult is set to false, which still closes the window
        // just like Cancel.
        DialogResult = SelectedImagePaths.Count > 0;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
