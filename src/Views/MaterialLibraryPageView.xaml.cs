/*
 * Shows a library of imported images as a sidebar of folders and a grid of cards for the selected
 * folder, grouped by import day and filtered by a search box. Every change goes through
 * MaterialLibraryStore: create, rename, pin, delete, reorder and import. After a successful
 * change, Reload replaces _state with a fresh load and rebuilds both panes. _selectedFolderId is
 * the only view state kept across reloads, and Reload falls back to the first folder in display
 * order when that id has gone. Images arrive from a file dialog, from files dropped on the grid or
 * on a folder row, or from a modeless web import dialog, and a card's Import button raises
 * ImportSelectedToWorkspaceRequested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PhotoAny.Models;
using PhotoAny.Services;
using PhotoAny.Views.Components;
using PhotoAny.Windows;

namespace PhotoAny.Views;

public partial class MaterialLibraryPageView : UserControl
{
    /// <summary>
    /// Holds the open web import dialog so a second click brings it forward instead of opening
    /// another one; the dialog's Closed handler clears it.
    /// </summary>
    private WebImageImportDialog? _webImageImportWindow;
    private readonly MaterialLibraryStore _store = new();
    /// <summary>
    /// Snapshot of the library from the last Reload. Ordering, selection and drag checks read it,
    /// and only Reload assigns it.
    /// </summary>
    private MaterialLibraryState _state = new();
    /// <summary>
    /// Id of the folder whose images the grid shows, compared case-insensitively everywhere; empty
    /// means no folder is selected.
    /// </summary>
    private string _selectedFolderId = string.Empty;
    /// <summary>
    /// A folder reorder drag carries the folder id under this format, so it is never mistaken for
    /// a file drop or for text dragged in from elsewhere.
    /// </summary>
    private const string FolderDragFormat = "PhotoAny.MaterialLibraryFolder";
    /// <summary>
    /// Set on every left press on a row, whether or not the press was on the handle.
    /// </summary>
    private Point _folderDragStartPoint;
    /// <summary>
    /// The folder whose handle was pressed; a drag starts only while it is set.
    /// </summary>
    private string _folderDragSourceId = string.Empty;

    /// <summary>
    /// Raised with a one-element list holding the card's source path when that card's Import button
    /// is clicked.
    /// </summary>
    public event Action<IReadOnlyList<string>>? ImportSelectedToWorkspaceRequested;

    public MaterialLibraryPageView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, because the elements it localizes only exist once the
        // XAML has been loaded.
        LocalizationService.ApplyToVisualTree(this, LocalizationService.CurrentLanguage);
    }

    /// <summary>
    /// Looks up a localized string in the current language; MaterialFolderRow uses it too, since it
    /// is static.
    /// </summary>
    private static string L(string key) => LocalizationService.Get(key, LocalizationService.CurrentLanguage);

    /// <summary>
    /// Every successful change in this view ends here. If loading or rebuilding throws, the error
    /// is logged and the item grid is replaced with a load-failed message; the handler leaves the
    /// folder list alone.
    /// </summary>
    public void Reload()
    {
        try
        {
            _state = _store.Load();
            // If no folder still has the selected id (it was deleted or never set), select the
            // first folder in display order, or none when the library is empty.
            if (_state.Folders.All(folder => !string.Equals(folder.Id, _selectedFolderId, StringComparison.OrdinalIgnoreCase)))
            {
                _selectedFolderId = GetOrderedFolders()
                    .Select(folder => folder.Id)
                    .FirstOrDefault() ?? string.Empty;
            }

            RefreshFolders();
            RefreshItems();
        }
        catch (Exception ex)
        {
            AppLogService.Error("刷新素材库页面失败。", ex);
            MaterialItemsPanel.Children.Clear();
            MaterialItemsPanel.Children.Add(new TextBlock
            {
                Text = L("MaterialLibrary.LoadFailed"),
                Foreground = TryFindResource("TextSub") as Brush ?? Brushes.Gray,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 80, 0, 0)
            });
        }
    }

    /// <summary>
    /// Rows capture their MaterialFolderRow and selection state when built, so any change to
    /// selection or data rebuilds every row rather than updating one.
    /// </summary>
    private void RefreshFolders()
    {
        var folderRows = GetOrderedFolders()
            .Select(folder => new MaterialFolderRow(folder))
            .ToList();
        FolderListPanel.Children.Clear();
        foreach (var rowData in folderRows)
        {
            FolderListPanel.Children.Add(BuildMaterialFolderManageRow(rowData));
        }

        MaterialLibraryListFooterText.Text = string.Format(L("MaterialLibrary.FolderCountFormat"), folderRows.Count);
    }

    /// <summary>
    /// Pinned folders always come first. Once any folder has a saved DisplayOrder, folders in each
    /// pin group are sorted by it; folders without one go after them, sorted by name. Otherwise
    /// both groups are sorted by name in the current culture. Example: pinned B (order 2), unpinned
    /// A (no order) and unpinned C (order 1) give B, C, A.
    /// </summary>
    private List<MaterialLibraryFolder> GetOrderedFolders()
    {
        var folders = _state.Folders.ToList();

        if (folders.Any(folder => folder.DisplayOrder.HasValue))
        {
            return folders
                .OrderByDescending(folder => folder.IsPinned)
                .ThenBy(folder => folder.DisplayOrder ?? int.MaxValue)
                .ThenBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        return folders
            .OrderByDescending(folder => folder.IsPinned)
            .ThenBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds one sidebar row. Clicking the row body selects the folder, but clicks that land
    /// inside a button or text box are left to that control. Files dropped on a row are imported
    /// straight into that folder; a row dragged by its handle onto another moves before or after it.
    /// </summary>
    private UIElement BuildMaterialFolderManageRow(MaterialFolderRow rowData)
    {
        var rowView = new MaterialLibraryManageRowView();
        // The row shows the selected highlight only when its id matches _selectedFolderId,
        // ignoring case.
        rowView.Configure(
            rowData.Id,
            rowData.Name,
            rowData.CountText,
            string.Equals(rowData.Id, _selectedFolderId, StringComparison.OrdinalIgnoreCase),
            rowData.IsPinned,
            showReorderHandle: true);

        var row = rowView.Root;
        // Needed for both kinds of drop the row accepts: image files and another row's folder
        // drag.
        row.AllowDrop = true;
        row.ContextMenu = CreateMaterialFolderRowContextMenu(rowData);

        // Only a press on the handle arms a reorder drag, and any release disarms it. The press
        // point is measured against the page and compared in HandleFolderRowMouseMove against the
        // system drag thresholds.
        row.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _folderDragStartPoint = e.GetPosition(this);
            _folderDragSourceId = rowView.ReorderHandle.IsMouseOver ? rowData.Id : string.Empty;
        };
        row.PreviewMouseLeftButtonUp += (_, _) => _folderDragSourceId = string.Empty;
        row.PreviewMouseMove += (_, e) => HandleFolderRowMouseMove(row, rowData.Id, e);
        row.DragEnter += (_, e) => HandleFolderRowDragOver(row, rowData, e);
        row.DragOver += (_, e) => HandleFolderRowDragOver(row, rowData, e);
        row.DragLeave += (_, e) =>
        {
            // A folder drag leaves the dragged row dimmed; only the file-drop highlight is undone.
            ShowFolderDropIndicator(row, null);
            if (!e.Data.GetDataPresent(FolderDragFormat))
                row.Opacity = 1;
        };
        row.Drop += (_, e) => HandleFolderRowDrop(row, rowData, e);
        // Selecting rebuilds all rows, so this row element is replaced by a new one. Clicks that
        // land inside a button or text box are ignored here, so the row's rename and pin controls
        // do not also select the folder.
        row.MouseLeftButtonUp += (_, e) =>
        {
            if (IsInsideMaterialFolderRowControl(e.OriginalSource))
                return;

            _selectedFolderId = rowData.Id;
            RefreshFolders();
            RefreshItems();
        };
        // Selects on the right press, before the context menu opens, so the grid shows the folder
        // the menu will act on.
        row.PreviewMouseRightButtonDown += (_, e) =>
        {
            if (IsInsideMaterialFolderRowControl(e.OriginalSource))
                return;

            _selectedFolderId = rowData.Id;
            RefreshFolders();
            RefreshItems();
        };
        // Rename and pin come from the row's own controls; delete is reachable only through the
        // context menu.
        rowView.RenameRequested += HandleFolderRenameRequested;
        rowView.PinRequested += HandleFolderPinRequested;
        return rowView;
    }

    /// <summary>
    /// A drag starts only while the button is still down, the press was on this row's handle, and
    /// the pointer has moved past the system threshold on either axis. Example: with thresholds of
    /// 4, a move of 3 right and 2 down starts nothing, but 5 right does.
    /// </summary>
    private void HandleFolderRowMouseMove(Border row, string folderId, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed
            || !string.Equals(_folderDragSourceId, folderId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var position = e.GetPosition(this);
        if (Math.Abs(position.X - _folderDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _folderDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Dims the source row while it is being dragged.
        row.Opacity = 0.72;
        try
        {
            // Blocks until the drop ends; a successful drop has already reloaded the list.
            DragDrop.DoDragDrop(row, new DataObject(FolderDragFormat, folderId), DragDropEffects.Move);
        }
        finally
        {
            // Runs after a cancelled drop as well. Clearing the source id stops further moves
            // during the same press from starting a second drag.
            row.Opacity = 1;
            _folderDragSourceId = string.Empty;
        }
    }

    /// <summary>
    /// Anything but this page's folder drag goes to the file-drop handling. A folder may move only
    /// among folders with its own pinned state, since pinned folders always sort first.
    /// </summary>
    private void HandleFolderRowDragOver(Border row, MaterialFolderRow target, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(FolderDragFormat))
        {
            HandleFolderFileDrag(row, e);
            return;
        }

        // The source id is not needed here; the drop handler reads it again.
        var canMove = CanMoveFolderOnto(e, target, out _);
        // The lower half of the row means insert after the target, the upper half before it.
        ShowFolderDropIndicator(row, canMove ? e.GetPosition(row).Y > row.ActualHeight / 2 : null);
        // None shows the no-drop cursor when the source is this row itself or has a different
        // pinned state.
        e.Effects = canMove ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// The move check and the before/after half are recomputed from the drop position, not taken
    /// from the last DragOver.
    /// </summary>
    private void HandleFolderRowDrop(Border row, MaterialFolderRow target, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(FolderDragFormat))
        {
            HandleFolderFileDrop(row, target.Id, e);
            return;
        }

        ShowFolderDropIndicator(row, null);
        if (CanMoveFolderOnto(e, target, out var sourceId))
        {
            ReorderFolderRelative(sourceId, target.Id, e.GetPosition(row).Y > row.ActualHeight / 2);
        }

        e.Handled = true;
    }

    /// <summary>
    /// sourceId is set even when the result is false. Returns true only when the source differs
    /// from the target and a folder in _state with that id has the target's pinned state. A payload
    /// that is not a string becomes empty and fails unless a folder has that id.
    /// </summary>
    private bool CanMoveFolderOnto(DragEventArgs e, MaterialFolderRow target, out string sourceId)
    {
        var id = e.Data.GetData(FolderDragFormat) as string ?? string.Empty;
        sourceId = id;
        return !string.Equals(id, target.Id, StringComparison.OrdinalIgnoreCase)
            && _state.Folders.Any(folder => string.Equals(folder.Id, id, StringComparison.OrdinalIgnoreCase)
                && folder.IsPinned == target.IsPinned);
    }

    /// <summary>
    /// A 2-pixel brand line on the row's bottom (insert after) or top (insert before) edge; null
    /// clears it.
    /// </summary>
    private void ShowFolderDropIndicator(Border row, bool? insertAfter)
    {
        // If the Brand resource is missing the line falls back to transparent, so the thickness
        // still changes but nothing shows.
        row.BorderBrush = insertAfter is null ? Brushes.Transparent : TryFindResource("Brand") as Brush ?? Brushes.Transparent;
        row.BorderThickness = insertAfter switch
        {
            true => new Thickness(0, 0, 0, 2),
            false => new Thickness(0, 2, 0, 0),
            null => new Thickness(0)
        };
    }

    /// <summary>
    /// Reorders the displayed order, so the folders the user does not move keep their places, and
    /// saves it as every folder's DisplayOrder. The source is removed before the target's index is
    /// looked up: with A B C, dragging A after C gives B C A.
    /// </summary>
    private void ReorderFolderRelative(string sourceId, string targetId, bool insertAfter)
    {
        var ordered = GetOrderedFolders().Select(folder => folder.Id).ToList();
        // The source is removed first, so the target's index below refers to the list without it.
        ordered.RemoveAll(id => string.Equals(id, sourceId, StringComparison.OrdinalIgnoreCase));
        var targetIndex = ordered.FindIndex(id => string.Equals(id, targetId, StringComparison.OrdinalIgnoreCase));
        // A target that is not found puts the source at the end. Example: with A B C, dragging C
        // before A removes C to give A B, finds A at index 0, and inserts there to give C A B.
        ordered.Insert(targetIndex < 0 ? ordered.Count : insertAfter ? targetIndex + 1 : targetIndex, sourceId);
        // The saved list holds every folder, pinned ones included; ordering still puts pinned
        // folders first. The view reloads only if the save succeeded.
        if (_store.SaveFolderSortOrder(ordered))
        {
            Reload();
        }
    }

    /// <summary>
    /// The grid uses tunnelling Preview events, so the whole area accepts drops even over cards,
    /// and the feedback is set before any child sees the event.
    /// </summary>
    private void MaterialItems_PreviewDragEnter(object sender, DragEventArgs e)
    {
        UpdateMaterialFileDropEffect(e);
    }

    private void MaterialItems_PreviewDragOver(object sender, DragEventArgs e)
    {
        UpdateMaterialFileDropEffect(e);
    }

    private void MaterialItems_PreviewDragLeave(object sender, DragEventArgs e)
    {
        // Undoes the highlight set by UpdateMaterialFileDropEffect.
        MaterialItemsDropTarget.Opacity = 1;
        e.Handled = true;
    }

    /// <summary>
    /// Files dropped on the grid go to the selected folder. With no folders,
    /// EnsureSelectedFolderForImport asks for a new one; when folders exist but none is selected,
    /// it shows a notice and the drop imports nothing. The effect is Copy only when at least one
    /// image was imported.
    /// </summary>
    private void MaterialItems_PreviewDrop(object sender, DragEventArgs e)
    {
        MaterialItemsDropTarget.Opacity = 1;
        if (!TryGetDroppedImagePaths(e, out var paths))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        var folderId = EnsureSelectedFolderForImport();
        var importedCount = string.IsNullOrWhiteSpace(folderId)
            ? 0
            : ImportDroppedImages(paths, folderId);
        e.Effects = importedCount > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void UpdateMaterialFileDropEffect(DragEventArgs e)
    {
        var supported = TryGetDroppedImagePaths(e, out _);
        // Opacity 0.88 is the grid's highlight for a drop it can accept; anything else restores
        // full opacity.
        MaterialItemsDropTarget.Opacity = supported ? 0.88 : 1;
        e.Effects = supported ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Drop feedback for files over a folder row; the row's DragLeave and Drop handlers reset the
    /// opacity.
    /// </summary>
    private void HandleFolderFileDrag(Border row, DragEventArgs e)
    {
        var supported = TryGetDroppedImagePaths(e, out _);
        row.Opacity = supported ? 0.78 : 1;
        e.Effects = supported ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void HandleFolderFileDrop(Border row, string folderId, DragEventArgs e)
    {
        row.Opacity = 1;
        if (!TryGetDroppedImagePaths(e, out var paths))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // The selection moves to the target folder before the import, so the reload that follows a
        // successful import shows that folder. When nothing is imported there is no reload, and
        // the panes keep showing the previous folder.
        _selectedFolderId = folderId;
        var importedCount = ImportDroppedImages(paths, folderId);
        e.Effects = importedCount > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Returns the count from the store, which the callers turn into the drop effect; the view
    /// reloads only when at least one image was added.
    /// </summary>
    private int ImportDroppedImages(IEnumerable<string> paths, string folderId)
    {
        var importedCount = _store.AddImageFiles(paths, folderId);
        if (importedCount > 0)
        {
            Reload();
        }

        return importedCount;
    }

    /// <summary>
    /// Called on every DragEnter and DragOver as well as on Drop, so a dragged directory is listed
    /// again each time. Supported image files are accepted directly; a directory adds its supported
    /// files at the top level only, not those in subfolders. Paths are de-duplicated ignoring case.
    /// Example: dropping X\a.png together with folder X gives X\a.png once.
    /// </summary>
    private static bool TryGetDroppedImagePaths(DragEventArgs e, out string[] paths)
    {
        paths = Array.Empty<string>();
        // Data without a file list, or with a file list that is not a string array, yields false
        // and an empty array.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] droppedPaths)
        {
            return false;
        }

        var candidates = new List<string>();
        foreach (var droppedPath in droppedPaths)
        {
            if (ImageFileService.IsSupportedImageFile(droppedPath))
            {
                candidates.Add(droppedPath);
                continue;
            }

            // Anything that is neither a supported image nor an existing directory is skipped.
            if (!Directory.Exists(droppedPath))
            {
                continue;
            }

            // A directory that cannot be listed is skipped, and the other dropped paths are still
            // used.
            try
            {
                candidates.AddRange(Directory
                    .EnumerateFiles(droppedPath, "*", SearchOption.TopDirectoryOnly)
                    .Where(ImageFileService.IsSupportedImageFile));
            }
            catch
            {
                // 跳过无权限或临时不可访问的文件夹。
            }
        }

        paths = candidates
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return paths.Length > 0;
    }

    /// <summary>
    /// Also runs on every search text change, which is why it toggles the search placeholder. Items
    /// whose source file no longer exists are hidden but stay in the store. The keyword is trimmed
    /// and matched against the file name ignoring case in the current culture; a blank keyword
    /// shows every item.
    /// </summary>
    private void RefreshItems()
    {
        var folder = GetSelectedFolder();
        MaterialItemsPanel.Children.Clear();
        SearchPlaceholderText.Visibility = string.IsNullOrWhiteSpace(SearchTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        if (folder == null)
        {
            CurrentFolderTitleText.Text = L("MaterialLibrary.Name");
            MaterialItemsPanel.Children.Add(new TextBlock
            {
                Text = _state.Folders.Count == 0 ? L("MaterialLibrary.CreateFirst") : L("MaterialLibrary.SelectToView"),
                Foreground = TryFindResource("TextSub") as Brush ?? Brushes.Gray,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 80, 0, 0)
            });
            return;
        }

        CurrentFolderTitleText.Text = folder.Name;
        var keyword = SearchTextBox.Text.Trim();
        var items = folder.Items
            .Where(item => File.Exists(item.SourcePath))
            .Where(item => string.IsNullOrWhiteSpace(keyword) || item.FileName.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(item => item.ImportedAt)
            .ToList();

        if (items.Count == 0)
        {
            MaterialItemsPanel.Children.Add(new TextBlock
            {
                Text = L("MaterialLibrary.NoMatchingImages"),
                Foreground = TryFindResource("TextSub") as Brush ?? Brushes.Gray,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 80, 0, 0)
            });
            return;
        }

        // Groups go newest date first. GroupBy keeps the earlier newest-first order within each
        // group. Example: items at 10:00 on the 3rd, and at 09:00 and 18:00 on the 5th, give a
        // heading for the 5th with 18:00 then 09:00, then one for the 3rd.
        foreach (var group in items.GroupBy(item => item.ImportedAt.Date).OrderByDescending(group => group.Key))
        {
            MaterialItemsPanel.Children.Add(new TextBlock
            {
                Text = group.Key.ToString("yyyy-MM-dd"),
                Foreground = (Brush)FindResource("TextMain"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Margin = new Thickness(0, 4, 0, 8)
            });

            var wrapPanel = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 16)
            };

            foreach (var item in group)
            {
                wrapPanel.Children.Add(CreateItemCard(folder.Id, item));
            }

            MaterialItemsPanel.Children.Add(wrapPanel);
        }
    }

    /// <summary>
    /// The buttons capture folderId and item when the card is built, so each action targets this
    /// item. FindResource throws if a required brush is missing, whereas the placeholders use
    /// TryFindResource with a gray fallback.
    /// </summary>
    private FrameworkElement CreateItemCard(string folderId, MaterialLibraryItem item)
    {
        var border = new Border
        {
            Width = 204,
            MinHeight = 240,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(8),
            BorderBrush = (Brush)FindResource("BorderSoft"),
            BorderThickness = new Thickness(1),
            Background = (Brush)FindResource("SurfaceSubtle"),
            CornerRadius = new CornerRadius(4),
            Tag = (folderId, item.Id)
        };

        var panel = new StackPanel();

        var image = new Image
        {
            Width = 186,
            Height = 108,
            Stretch = Stretch.UniformToFill,
            Source = TryLoadThumbnail(item.SourcePath)
        };
        panel.Children.Add(image);

        panel.Children.Add(new TextBlock
        {
            Text = item.FileName,
            Foreground = (Brush)FindResource("TextMain"),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Width = 186,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = item.FileName,
            Margin = new Thickness(0, 7, 0, 2)
        });

        panel.Children.Add(new TextBlock
        {
            Text = FormatItemTimestamp(item.ImportedAt),
            Foreground = (Brush)FindResource("TextSub"),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // Import spans both columns of the first row; rename and delete share the second row
        // equally.
        var actions = new Grid
        {
            Width = 186
        };
        actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var importButton = CreateSmallButton(L("Buttons.Import"), (_, _) =>
        {
            ImportSelectedToWorkspaceRequested?.Invoke(new[] { item.SourcePath });
        });
        var renameButton = CreateSmallButton(L("MaterialLibrary.Rename"), (_, _) => RenameItem(folderId, item));
        var deleteButton = CreateSmallButton(L("Buttons.Delete"), (_, _) => DeleteItem(folderId, item));

        // These margins replace the right margin that CreateSmallButton gives every button.
        importButton.Margin = new Thickness(0, 0, 0, 6);
        renameButton.Margin = new Thickness(0, 0, 6, 0);
        deleteButton.Margin = new Thickness(0);

        Grid.SetColumnSpan(importButton, 2);
        Grid.SetRow(renameButton, 1);
        Grid.SetRow(deleteButton, 1);
        Grid.SetColumn(deleteButton, 1);

        actions.Children.Add(importButton);
        actions.Children.Add(renameButton);
        actions.Children.Add(deleteButton);
        panel.Children.Add(actions);

        border.Child = panel;

        return border;
    }

    /// <summary>
    /// FindResource throws if the WorkspaceTextButton style is missing.
    /// </summary>
    private Button CreateSmallButton(string text, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = text,
            Height = 28,
            MinWidth = 0,
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(0, 0, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = (Style)FindResource("WorkspaceTextButton")
        };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// English uses the invariant culture. Japanese, Korean and any other language use the current
    /// culture with literal date markers, and any other language falls to the default pattern.
    /// </summary>
    private static string FormatItemTimestamp(DateTime timestamp)
    {
        return LocalizationService.CurrentLanguage switch
        {
            AppLanguage.English => timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            AppLanguage.Japanese => timestamp.ToString("yyyy年M月d日 HH:mm:ss"),
            AppLanguage.Korean => timestamp.ToString("yyyy년 M월 d일 HH:mm:ss"),
            _ => timestamp.ToString("yyyy年M月d日 HH:mm:ss")
        };
    }

    /// <summary>
    /// A null result leaves the card's image empty.
    /// </summary>
    private static BitmapSource? TryLoadThumbnail(string path) =>
        ThumbnailCacheService.TryLoadThumbnail(path, 220);

    private MaterialLibraryFolder? GetSelectedFolder()
    {
        return _state.Folders.FirstOrDefault(folder => string.Equals(folder.Id, _selectedFolderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies the folder fields when the rows are rebuilt. The count covers all items, including
    /// those whose files are missing and that the grid hides.
    /// </summary>
    private sealed class MaterialFolderRow
    {
        public MaterialFolderRow(MaterialLibraryFolder folder)
        {
            Id = folder.Id;
            Name = folder.Name;
            CountText = string.Format(L("MaterialLibrary.ImageCountFormat"), folder.Items.Count);
            IsPinned = folder.IsPinned;
        }

        public string Id { get; }

        public string Name { get; }

        public string CountText { get; }

        public bool IsPinned { get; }
    }

    /// <summary>
    /// Walks the visual parents from the click source and returns true at the first Button or
    /// TextBox.
    /// </summary>
    private static bool IsInsideMaterialFolderRowControl(object source)
    {
        for (var current = source as DependencyObject; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Button || current is TextBox)
                return true;
        }

        return false;
    }

    private void CreateFolderButton_Click(object sender, RoutedEventArgs e)
    {
        CreateFolderFromDialog();
    }

    /// <summary>
    /// A cancelled or blank name changes nothing. The store returns the id to select after the
    /// rename, and an empty id means the rename failed, so the view does not reload.
    /// </summary>
    private void RenameFolder(MaterialLibraryFolder folder)
    {
        var folderName = AppDialogService.ShowInput(
            Window.GetWindow(this),
            L("MaterialLibrary.RenameFolderTitle"),
            L("MaterialLibrary.RenamePrompt"),
            folder.Name,
            L("Buttons.Confirm"),
            L("Buttons.Cancel"));
        if (string.IsNullOrWhiteSpace(folderName))
        {
            return;
        }

        var folderId = _store.RenameFolder(folder.Id, folderName);
        if (!string.IsNullOrWhiteSpace(folderId))
        {
            _selectedFolderId = folderId;
            Reload();
        }
    }

    /// <summary>
    /// The prompt shows the file name without its extension. On failure the view simply does not
    /// reload, and no message is shown.
    /// </summary>
    private void RenameItem(string folderId, MaterialLibraryItem item)
    {
        var owner = Window.GetWindow(this);
        var currentName = Path.GetFileNameWithoutExtension(item.FileName);
        var newName = AppDialogService.ShowInput(
            owner,
            L("MaterialLibrary.RenameImageTitle"),
            L("MaterialLibrary.RenamePrompt"),
            currentName,
            L("Buttons.Confirm"),
            L("Buttons.Cancel"));
        if (string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        if (_store.RenameItem(folderId, item.Id, newName))
        {
            Reload();
        }
    }

    /// <summary>
    /// On failure the store's LastError is looked up as a localization key, with a generic
    /// delete-failed message when it is blank.
    /// </summary>
    private void DeleteFolder(MaterialLibraryFolder folder)
    {
        var owner = Window.GetWindow(this);
        if (!AppDialogService.ShowConfirm(
                owner,
                L("MaterialLibrary.DeleteFolderTitle"),
                L("MaterialLibrary.DeleteFolderConfirm"),
                L("Buttons.Delete"),
                L("Buttons.Cancel"),
                danger: true))
        {
            return;
        }

        if (!_store.DeleteFolder(folder.Id))
        {
            AppDialogService.ShowInfo(
                owner,
                L("MaterialLibrary.DeleteFolderTitle"),
                L(string.IsNullOrWhiteSpace(_store.LastError) ? "MaterialLibrary.DeleteFailed" : _store.LastError),
                L("Buttons.OK"));
            return;
        }

        // Picks the next selection from the pre-delete _state, leaving out the deleted folder and
        // sorting by name rather than by display order. Reload then keeps it because it still
        // exists.
        _selectedFolderId = _state.Folders
            .Where(item => !string.Equals(item.Id, folder.Id, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(item => item.Id)
            .FirstOrDefault() ?? string.Empty;

        Reload();
    }

    /// <summary>
    /// Same confirm, delete and report flow as DeleteFolder, for one item of the given folder.
    /// </summary>
    private void DeleteItem(string folderId, MaterialLibraryItem item)
    {
        var owner = Window.GetWindow(this);
        if (!AppDialogService.ShowConfirm(
                owner,
                L("MaterialLibrary.DeleteItemTitle"),
                L("MaterialLibrary.DeleteConfirm"),
                L("Buttons.Delete"),
                L("Buttons.Cancel"),
                danger: true))
        {
            return;
        }

        if (!_store.DeleteItem(folderId, item.Id))
        {
            AppDialogService.ShowInfo(
                owner,
                L("MaterialLibrary.DeleteItemTitle"),
                L(string.IsNullOrWhiteSpace(_store.LastError) ? "MaterialLibrary.DeleteFailed" : _store.LastError),
                L("Buttons.OK"));
            return;
        }

        Reload();
    }

    /// <summary>
    /// The selection moves to the folder before the dialog opens, so it stays moved even if the
    /// rename is cancelled; the panes are rebuilt only after a successful rename.
    /// </summary>
    private void HandleFolderRenameRequested(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return;

        _selectedFolderId = folderId;
        var folder = GetSelectedFolder();
        if (folder == null)
            return;

        RenameFolder(folder);
    }

    private void HandleFolderDeleteRequested(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return;

        _selectedFolderId = folderId;
        var folder = GetSelectedFolder();
        if (folder == null)
            return;

        DeleteFolder(folder);
    }

    /// <summary>
    /// Selects the folder and reloads only when the store reports that the toggle succeeded.
    /// </summary>
    private void HandleFolderPinRequested(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            return;

        _selectedFolderId = folderId;
        if (_store.ToggleFolderPinned(folderId))
        {
            Reload();
        }
    }

    /// <summary>
    /// Each item captures the row's id. Each click handler marks the event handled so it does not
    /// bubble up to the row.
    /// </summary>
    private ContextMenu CreateMaterialFolderRowContextMenu(MaterialFolderRow rowData)
    {
        var contextMenu = new ContextMenu();
        var openItem = new MenuItem
        {
            Header = L("MaterialLibrary.OpenFolder"),
            Icon = CreateMaterialFolderMenuIcon("IconOpenFolderGeometry")
        };
        openItem.Click += (_, e) =>
        {
            e.Handled = true;
            AppLogService.OpenDirectory(rowData.Id);
        };

        var pinItem = new MenuItem
        {
            Header = rowData.IsPinned ? L("MaterialLibrary.Unpin") : L("MaterialLibrary.Pin"),
            Icon = CreateMaterialFolderMenuIcon("IconPinTopGeometry")
        };
        pinItem.Click += (_, e) =>
        {
            e.Handled = true;
            HandleFolderPinRequested(rowData.Id);
        };

        var renameItem = new MenuItem
        {
            Header = L("MaterialLibrary.Rename"),
            Icon = CreateMaterialFolderMenuIcon("IconEditNameGeometry")
        };
        renameItem.Click += (_, e) =>
        {
            e.Handled = true;
            HandleFolderRenameRequested(rowData.Id);
        };

        var deleteItem = new MenuItem
        {
            Header = L("MaterialLibrary.DeleteFolder"),
            Icon = CreateMaterialFolderMenuIcon("IconDeleteGeometry")
        };
        deleteItem.Click += (_, e) =>
        {
            e.Handled = true;
            HandleFolderDeleteRequested(rowData.Id);
        };

        contextMenu.Items.Add(openItem);
        contextMenu.Items.Add(pinItem);
        contextMenu.Items.Add(renameItem);
        contextMenu.Items.Add(deleteItem);
        return contextMenu;
    }

    private System.Windows.Shapes.Path CreateMaterialFolderMenuIcon(string resourceKey)
    {
        var icon = new System.Windows.Shapes.Path
        {
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            Data = TryFindResource(resourceKey) as Geometry
        };
        // A resource reference rather than a copied brush, so the fill follows a later change of
        // the TextSub resource; a missing geometry leaves the icon blank.
        icon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextSub");
        return icon;
    }

    private void FilterInput_Changed(object sender, TextChangedEventArgs e)
    {
        RefreshItems();
    }

    /// <summary>
    /// The folder is resolved before the file dialog opens, so cancelling folder creation stops the
    /// import early. The telemetry result is success when every chosen file was imported, partial
    /// when some were, and failed when none were; for example, 3 of 5 gives partial. The view
    /// reloads either way.
    /// </summary>
    private void ImportImagesButton_Click(object sender, RoutedEventArgs e)
    {
        var folderId = EnsureSelectedFolderForImport();
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = L("MaterialLibrary.ChooseImagesTitle"),
            Filter = $"{L("FileDialog.ImageFiles")}|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|{L("FileDialog.AllFiles")}|*.*",
            Multiselect = true,
            CheckFileExists = true
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true || dialog.FileNames.Length == 0)
        {
            return;
        }

        TelemetryService.Track(
            "image_import_started",
            new Dictionary<string, object?>
            {
                ["source"] = "local",
                ["destination"] = "library"
            });
        var importedCount = _store.AddImageFiles(dialog.FileNames, folderId);
        TelemetryService.Track(
            "image_import_completed",
            new Dictionary<string, object?>
            {
                ["source"] = "local",
                ["destination"] = "library",
                ["result"] = importedCount == dialog.FileNames.Length ? "success" : importedCount > 0 ? "partial" : "failed",
                ["count_bucket"] = TelemetryService.BucketCount(importedCount)
            });
        Reload();
    }

    private void WebImageImportButton_Click(object sender, RoutedEventArgs e)
    {
        // Reuses the open dialog, restoring it if it is minimized; no folder check is made on this
        // path.
        if (_webImageImportWindow is { IsLoaded: true } existingDialog)
        {
            if (existingDialog.WindowState == WindowState.Minimized)
            {
                existingDialog.WindowState = WindowState.Normal;
            }

            existingDialog.Show();
            existingDialog.Activate();
            return;
        }

        if (string.IsNullOrWhiteSpace(EnsureSelectedFolderForImport()))
        {
            return;
        }

        var owner = Window.GetWindow(this);
        TelemetryService.Track("web_import_opened", "destination", "library");
        TelemetryService.Track(
            "image_import_started",
            new Dictionary<string, object?>
            {
                ["source"] = "web",
                ["destination"] = "library"
            });
        // Passes a callback rather than an id, so the dialog reads the page's selection whenever
        // it calls it, not only at opening.
        var dialog = new WebImageImportDialog(
            LocalizationService.CurrentLanguage,
            WebImageImportTarget.MaterialLibrary,
            () => GetSelectedFolder()?.Id);
        _webImageImportWindow = dialog;
        WindowBoundsService.PrepareModelessWindow(dialog, owner);
        // Belongs to this dialog instance; the Closed handler uses it to report a cancellation
        // only when no completion event arrived.
        var webImportCompleted = false;
        dialog.MaterialLibraryImportCompleted += (imported, failed) =>
        {
            webImportCompleted = true;
            TelemetryService.Track(
                "web_import_completed",
                new Dictionary<string, object?>
                {
                    ["destination"] = "library",
                    ["result"] = imported == 0 ? "failed" : failed > 0 ? "partial" : "success",
                    ["count_bucket"] = TelemetryService.BucketCount(imported)
                });
            TelemetryService.Track(
                "image_import_completed",
                new Dictionary<string, object?>
                {
                    ["source"] = "web",
                    ["destination"] = "library",
                    ["result"] = imported == 0 ? "failed" : failed > 0 ? "partial" : "success",
                    ["count_bucket"] = TelemetryService.BucketCount(imported)
                });
            Reload();
            // No images imported counts as failure, some failures as partial, and none as done.
            // Example: 4 imported and 1 failed gives the partial message with a warning toast.
            var message = imported == 0
                ? L("MaterialLibrary.WebImportFailed")
                : failed > 0
                    ? string.Format(L("MaterialLibrary.WebImportPartialFormat"), imported, failed)
                    : string.Format(L("MaterialLibrary.WebImportDoneFormat"), imported);
            var notice = imported == 0
                ? UserNotificationType.Error
                : failed > 0
                    ? UserNotificationType.Warning
                    : UserNotificationType.Success;
            UserNotificationService.ShowScreenToast(
                message,
                notice,
                $"material-library.web-import:{imported}:{failed}",
                owner);
        };
        dialog.Closed += (_, _) =>
        {
            // Clears the field only if it still points to this dialog, so a newer dialog is not
            // forgotten.
            if (ReferenceEquals(_webImageImportWindow, dialog))
            {
                _webImageImportWindow = null;
            }

            if (!webImportCompleted)
            {
                TelemetryService.Track(
                    "web_import_completed",
                    new Dictionary<string, object?>
                    {
                        ["destination"] = "library",
                        ["result"] = "cancelled",
                        ["count_bucket"] = "1"
                    });
                TelemetryService.Track(
                    "image_import_completed",
                    new Dictionary<string, object?>
                    {
                        ["source"] = "web",
                        ["destination"] = "library",
                        ["result"] = "cancelled",
                        ["count_bucket"] = "1"
                    });
            }
        };

        dialog.Show();
        dialog.Activate();
    }

    /// <summary>
    /// Returns null on cancel or a blank name; otherwise selects the new folder and reloads before
    /// returning it.
    /// </summary>
    private MaterialLibraryFolder? CreateFolderFromDialog()
    {
        var folderName = AppDialogService.ShowInput(
            Window.GetWindow(this),
            L("MaterialLibrary.CreateFolderTitle"),
            L("MaterialLibrary.FolderNamePrompt"),
            initialValue: string.Empty,
            confirmText: L("MaterialLibrary.CreateFolderButton"),
            cancelText: L("Buttons.Cancel"));
        if (string.IsNullOrWhiteSpace(folderName))
        {
            return null;
        }

        var folder = _store.CreateFolder(folderName);
        _selectedFolderId = folder.Id;
        Reload();
        return folder;
    }

    /// <summary>
    /// Returns the id to import into. With no folders it asks for a new one; with folders but none
    /// selected it shows a notice. Callers treat an empty result as a reason to stop.
    /// </summary>
    private string EnsureSelectedFolderForImport()
    {
        var folder = GetSelectedFolder();
        if (folder != null)
        {
            return folder.Id;
        }

        if (_state.Folders.Count == 0)
        {
            folder = CreateFolderFromDialog();
            return folder?.Id ?? string.Empty;
        }

        AppDialogService.ShowInfo(
            Window.GetWindow(this),
            L("MaterialLibrary.ImportTitle"),
            L("MaterialLibrary.SelectFolderFirst"),
            L("Buttons.OK"));
        return string.Empty;
    }
}
