/*
 * Lets the user edit one workbench workflow's settings: a background color for the
 * transparent-trim kind, or tile size, frame delay and looping for the other kind. The constructor
 * copies the workflow's values into the text boxes and shows only the panel that applies. OK
 * validates only the fields for the stored kind and closes with a true result. The caller then
 * reads the trimmed values through the internal properties.
 */
using PhotoAny.Services;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PhotoAny.Windows;

public partial class WorkflowSettingsDialog : Window
{
    /// <summary>
    /// Chooses which rule set OkButton_Click applies; the panels shown come from the workflow's own
    /// flags instead.
    /// </summary>
    private readonly WorkbenchWorkflowKind _kind;

    internal WorkflowSettingsDialog(WorkbenchWorkflowItem workflow)
    {
        InitializeComponent();
        _kind = workflow.Kind;
        // Theme and localization are applied before the title is set, so the localized title is
        // the one that stays.
        WindowBoundsService.PrepareDialog(this, owner: null);
        ThemeService.ApplyToWindow(this, GeneralSettingsService.Load().ThemeMode);
        LocalizationService.ApplyToVisualTree(this, LocalizationService.CurrentLanguage);
        Title = LocalizationService.Get("ImageWorkbench.EditWorkflow", LocalizationService.CurrentLanguage);
        TransparentSettingsPanel.Visibility = workflow.IsTransparentTrim ? Visibility.Visible : Visibility.Collapsed;
        GifSettingsPanel.Visibility = workflow.IsSpriteSheetToGif ? Visibility.Visible : Visibility.Collapsed;
        BackgroundColorTextBox.Text = workflow.BackgroundColorHex;
        TileWidthTextBox.Text = workflow.TileWidth;
        TileHeightTextBox.Text = workflow.TileHeight;
        FrameDelayTextBox.Text = workflow.FrameDelayMilliseconds;
        LoopCheckBox.IsChecked = workflow.Loop;
        // Text assignments above already raise TextChanged, but this call also covers the case
        // where the hex value is unchanged.
        UpdateColorPreview();
    }

    /// <summary>
    /// These properties return trimmed text; OK checks them in the same form the caller will read.
    /// </summary>
    internal string BackgroundColorHex => BackgroundColorTextBox.Text.Trim();
    internal string TileWidth => TileWidthTextBox.Text.Trim();
    internal string TileHeight => TileHeightTextBox.Text.Trim();
    internal string FrameDelayMilliseconds => FrameDelayTextBox.Text.Trim();
    internal bool Loop => LoopCheckBox.IsChecked == true;

    private void PresetColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { CommandParameter: string hex })
        {
            BackgroundColorTextBox.Text = hex;
        }
    }

    private void BackgroundColorTextBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateColorPreview();

    private void UpdateColorPreview()
    {
        // Guards against a TextChanged raised before both named controls are assigned, for example
        // while the XAML is still loading.
        if (ColorPreview is null || BackgroundColorTextBox is null)
        {
            return;
        }
        // Any text that fails to parse shows a transparent swatch instead of raising an error
        // while the user is typing.
        ColorPreview.Background = TryParseColor(BackgroundColorTextBox.Text, out Color c)
            ? new SolidColorBrush(c)
            : Brushes.Transparent;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Every kind other than TransparentTrim is checked against the GIF rules.
        if (_kind == WorkbenchWorkflowKind.TransparentTrim)
        {
            if (!TryParseColor(BackgroundColorHex, out _))
            {
                ValidationText.Text = LocalizationService.Get("ImageWorkbench.WorkflowInvalidColor", LocalizationService.CurrentLanguage);
                return;
            }
        }
        else
        {
            if (!int.TryParse(TileWidth, NumberStyles.Integer, CultureInfo.CurrentCulture, out int w) ||
                !int.TryParse(TileHeight, NumberStyles.Integer, CultureInfo.CurrentCulture, out int h) ||
                !int.TryParse(FrameDelayMilliseconds, NumberStyles.Integer, CultureInfo.CurrentCulture, out int delay) ||
                w <= 0 || h <= 0 || delay < 10)
            {
                ValidationText.Text = LocalizationService.Get("ImageWorkbench.WorkflowInvalidGifSettings", LocalizationService.CurrentLanguage);
                return;
            }
        }
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Adds a leading '#' when it is missing, so "FF0000" becomes "#FF0000" (red). Any parse
    /// failure, including null or malformed text, is caught and yields false with a transparent
    /// color.
    /// </summary>
    private static bool TryParseColor(string text, out Color color)
    {
        try
        {
            string value = text.Trim();
            if (!value.StartsWith('#'))
            {
                value = "#" + value;
            }
            color = (Color)ColorConverter.ConvertFromString(value);
            return true;
        }
        catch
        {
            color = Colors.Transparent;
            return false;
        }
    }
}
