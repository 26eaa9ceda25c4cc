/*
 * Shows a grid of tiles for workspace image references and returns the ones the user checks. Each
 * tile has a checkbox, a thumbnail and the file name. The checkbox's Tag holds its reference,
 * which lets import map checked boxes back to references. The Import button is enabled only while
 * at least one box is checked.
 */
using PhotoAny.Models;
using PhotoAny.Services;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PhotoAny.Windows;

public partial class WorkspaceImagePickerWindow : Window
{
    private readonly IReadOnlyList<WorkspaceReferenceState> _references;
    /// <summary>
    /// Kept in tile order so a selection can be collected without walking the visual tree.
    /// </summary>
    private readonly List<CheckBox> _checkBoxes = [];

    /// <summary>
    /// Stays empty unless Import is clicked with at least one item checked.
    /// </summary>
    public IReadOnlyList<WorkspaceReferenceState> SelectedReferences { get; private set; } = [];

    public WorkspaceImagePickerWindow(IReadOnlyList<WorkspaceReferenceState> references)
    {
        _references = references;
        InitializeComponent();
        ThemeService.ApplyToWindow(this, GeneralSettingsService.Load().ThemeMode);
        LocalizationService.ApplyToVisualTree(this, LocalizationService.CurrentLanguage);
        Title = L("ImageWorkbench.ImportWorkspaceTitle");
        // Tiles are built on Loaded, after the theme applied above, so FindResource resolves the
        // themed brushes.
        Loaded += (_, _) => PopulateItems();
    }

    private static string L(string key) => LocalizationService.Get(key, LocalizationService.CurrentLanguage);

    private void PopulateItems()
    {
        // Both collections are cleared first, so a repeated Loaded rebuilds the tiles instead of
        // duplicating them.
        ItemsPanel.Children.Clear();
        _checkBoxes.Clear();
        // With no references, a centred message replaces the tiles.
        if (_references.Count == 0)
        {
            ItemsPanel.Children.Add(new TextBlock
            {
                Text = L("ImageWorkbench.ImportWorkspaceEmpty"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextSub"),
                FontSize = 13,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(20, 50, 20, 0)
            });
            return;
        }

        foreach (WorkspaceReferenceState item in _references)
        {
            Border tile = new()
            {
                Width = 162,
                MinHeight = 160,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(8),
                Background = (System.Windows.Media.Brush)FindResource("SurfaceSubtle"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("BorderSoft"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5)
            };
            StackPanel stack = new();
            CheckBox check = new()
            {
                Tag = item,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            check.Checked += SelectionChanged;
            check.Unchecked += SelectionChanged;
            _checkBoxes.Add(check);
            stack.Children.Add(check);
            stack.Children.Add(new Image
            {
                Source = ThumbnailCacheService.TryLoadThumbnail(item.SourcePath, 180),
                Width = 144,
                Height = 104,
                Stretch = System.Windows.Media.Stretch.Uniform
            });
            string name = Path.GetFileName(item.SourcePath);
            stack.Children.Add(new TextBlock
            {
                Text = name,
                Width = 144,
                Margin = new Thickness(0, 7, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = name
            });
            tile.Child = stack;
            ItemsPanel.Children.Add(tile);
        }
    }

    private void SelectionChanged(object sender, RoutedEventArgs e)
    {
        // Rechecks every box, because a single uncheck must still leave Import enabled if any
        // other box is checked.
        ImportButton.IsEnabled = _checkBoxes.Any(item => item.IsChecked == true);
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedReferences = _checkBoxes
            .Where(item => item.IsChecked == true)
            .Select(item => item.Tag)
            .OfType<WorkspaceReferenceState>()
            .ToArray();
        // An empty selection gives a false result, so the caller sees the same outcome as Cancel.
        DialogResult = SelectedReferences.Count > 0;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
