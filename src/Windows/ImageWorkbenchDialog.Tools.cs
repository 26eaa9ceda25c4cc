/*
 * Drives the workbench dialog's tool tabs: it resets the edit controls, enables buttons from busy
 * flags and the checked list, sets footer visibility per tab, and runs text recognition, line art,
 * color palette, SVG tracing and GIF splitting. The long-running tools share one pattern: cancel
 * and dispose the previous CancellationTokenSource, store a new one, raise a busy flag, refresh
 * the buttons, await the work, then clear state in finally. Results leave the dialog through the
 * SaveAsNewRequested and ImportTextRequested events, with _saveInProgress held for the duration.
 * UpdateActionAvailability runs after nearly every state change, so button states always follow
 * the current flags.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using PhotoAny.Models;
using PhotoAny.Services;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace PhotoAny.Windows;

public partial class ImageWorkbenchDialog : Window
{
    /// <summary>
    /// Puts every edit, background-removal and crop control back to its default, then renders once.
    /// The slider handlers shown in this file return early while _isInitializing is true, so the
    /// resets do not queue a render each.
    /// </summary>
    private void RestoreLegacyControls()
    {
        // Raised first so that changing the slider values below does not trigger per-control work
        // in handlers that test this flag.
        _isInitializing = true;
        HueSlider.Value = 50;
        SaturationSlider.Value = 50;
        BrightnessSlider.Value = 50;
        ContrastSlider.Value = 50;
        SharpenSlider.Value = 0;
        BackgroundToleranceSlider.Value = DefaultBackgroundTolerance;
        BackgroundFeatherSlider.Value = DefaultBackgroundFeather;
        RemoveEnclosedBackgroundCheckBox.IsChecked = true;
        _useCustomBackgroundColor = false;
        _customBackgroundColor = Colors.White;
        BackgroundColorModeComboBox.SelectedIndex = 0;
        _isBackgroundColorPicking = false;
        UpdateBackgroundColorControls();
        _backgroundRemovalSeeds.Clear();
        _isBackgroundRemovalEnabled = false;
        // A rect of (0,0,1,1) covers the whole image in normalized coordinates. The draft crop is
        // set equal to it, so AreSameCrop reports no crop change and SaveCropButton stays
        // disabled.
        _normalizedCrop = new Rect(0, 0, 1, 1);
        _draftCrop = _normalizedCrop;
        // Zero tile sizes clear any pending crop-split draft, together with the preview flag
        // below.
        _draftCropSplitTileWidth = 0;
        _draftCropSplitTileHeight = 0;
        _isCropSplitPreviewActive = false;
        // The flag is cleared before the mode switch, visual update and render, so those steps run
        // normally and act on the reset values.
        _isInitializing = false;
        SetBackgroundRemovalMode(false);
        UpdateCropVisuals();
        QueueRender(immediate: true);
    }

    /// <summary>
    /// Recomputes IsEnabled for every footer and tool button from the busy flags, the list's
    /// checked state and the current outputs.
    /// </summary>
    private void UpdateActionAvailability()
    {
        // Any running render, OCR, line-art, palette, SVG or save job counts as busy. Busy shows
        // the progress bar and disables the workflow list.
        var busy = _isRendering || _ocrInProgress || _lineArtRendering || _colorPaletteRendering || _svgRendering || _saveInProgress;
        if (WorkbenchProgressBar != null)
        {
            WorkbenchProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }
        if (WorkflowItemsControl != null)
        {
            WorkflowItemsControl.IsEnabled = !busy;
        }

        // Exits without touching the buttons while any of these named controls is still null. The
        // progress bar and workflow list above are updated first because they have their own null
        // checks.
        if (ExportWorkbenchButton == null || SaveWorkbenchButton == null ||
            SaveAndCreateReferencesButton == null ||
            ApplyEditButton == null || BatchApplyEditButton == null ||
            ApplyBackgroundRemovalButton == null || BatchApplyBackgroundButton == null ||
            SaveCropButton == null || ApplyCropSplitButton == null ||
            CopyRecognizedTextButton == null ||
            ImportRecognizedTextButton == null ||
            RecognizeTextButton == null ||
            SaveLineArtAsButton == null || ImportLineArtButton == null ||
            SaveColorPaletteAsButton == null || ImportColorPaletteButton == null ||
            GenerateSvgButton == null || CopySvgButton == null)
        {
            return;
        }

        var hasCropChanges = !AreSameCrop(_draftCrop, _normalizedCrop);
        var hasCropSplitSize = TryReadCropSplitSize(out _, out _);
        var items = GetListItems();
        var hasImages = items.Count > 0;
        var checkedItems = items.Where(item => item.IsChecked).ToArray();
        var hasSelection = checkedItems.Length > 0;
        // canExport needs at least one checked item. canExportImages only needs the list to be
        // non-empty. Both need no busy job and no failed render.
        var canExport = hasImages && hasSelection && !busy && !_renderFailed;
        var canExportImages = hasImages && !busy && !_renderFailed;

        ChooseWorkbenchImagesButton.IsEnabled = !busy;
        ClearWorkbenchImagesButton.IsEnabled = !busy && hasSelection;
        SelectAllWorkbenchImagesButton.IsEnabled = !busy && hasImages && checkedItems.Length < items.Count;
        UnselectAllWorkbenchImagesButton.IsEnabled = !busy && hasSelection;
        ExportWorkbenchButton.IsEnabled = canExportImages;
        // Apply also needs a subscriber and a ReferenceId on every checked item. With three
        // checked items and one lacking an id, Save is disabled and its tooltip explains why
        // instead of showing Ctrl+S.
        var canApply = canExport && ApplyCurrentRequested != null && checkedItems.All(
            item => !string.IsNullOrWhiteSpace(item.ReferenceId));
        SaveWorkbenchButton.IsEnabled = canApply;
        SaveWorkbenchButton.ToolTip = canApply
            ? "Ctrl+S"
            : L("ImageWorkbench.ApplyRequiresReferences");
        SaveAndCreateReferencesButton.IsEnabled = canExport && SaveAsNewRequested != null;
        ApplyEditButton.IsEnabled = !busy && _activeItem != null;
        BatchApplyEditButton.IsEnabled = !busy && hasSelection;
        ApplyBackgroundRemovalButton.IsEnabled = !busy && _activeItem != null;
        BatchApplyBackgroundButton.IsEnabled = !busy && hasSelection;
        SaveCropButton.IsEnabled = !busy && _activeItem != null && hasCropChanges;
        ApplyCropSplitButton.IsEnabled = !busy && _activeItem != null && hasCropSplitSize;
        // The null-conditional lets the OCR box be missing; it then counts as having no text.
        var hasText = !string.IsNullOrWhiteSpace(OcrResultTextBox?.Text);
        RecognizeTextButton.IsEnabled = !busy && _activeItem != null;
        RecognizeAllTextButton.IsEnabled = !busy && hasSelection;
        // Copy and import of recognized text depend only on OCR being idle, not on the wider busy
        // state.
        CopyRecognizedTextButton.IsEnabled = !_ocrInProgress && hasText;
        ImportRecognizedTextButton.IsEnabled = !_ocrInProgress && hasText;
        var hasLineArt = !_lineArtRendering && _lineArtImage != null;
        SaveLineArtAsButton.IsEnabled = hasLineArt;
        // Saving and importing need a finished image. Import is also blocked while another save is
        // running, because it raises a save event itself.
        ImportLineArtButton.IsEnabled = hasLineArt && !_saveInProgress;
        var hasColorPalette = !_colorPaletteRendering && _colorPaletteImage != null;
        SaveColorPaletteAsButton.IsEnabled = hasColorPalette;
        ImportColorPaletteButton.IsEnabled = hasColorPalette && !_saveInProgress;
        // The SVG buttons ignore busy; the click handlers refuse to start while _svgRendering is
        // set.
        GenerateSvgButton.IsEnabled = _activeItem != null;
        GenerateAllSvgButton.IsEnabled = hasSelection;
        CopySvgButton.IsEnabled = !_svgRendering && !string.IsNullOrWhiteSpace(SvgCodeTextBox.Text);
    }

    /// <summary>
    /// Shows or hides footer buttons for the selected tab, then refreshes enabled states. Export is
    /// hidden on Home, and the two save buttons are hidden on Home and on the Edit, Crop and
    /// BackgroundRemoval tabs. The four line-art and palette footer buttons are collapsed on every
    /// tab here.
    /// </summary>
    private void UpdateFooterForSelectedTab()
    {
        // The rest of the footer buttons are used without checks once this one exists.
        if (ExportWorkbenchButton == null)
        {
            return;
        }

        var home = SelectedWorkbenchTab == ImageWorkbenchTab.Home;
        ExportWorkbenchButton.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
        ImportRecognizedTextButton.Visibility = SelectedWorkbenchTab == ImageWorkbenchTab.TextRecognition
            ? Visibility.Visible
            : Visibility.Collapsed;
        var editTab = SelectedWorkbenchTab is ImageWorkbenchTab.Edit or ImageWorkbenchTab.Crop
            or ImageWorkbenchTab.BackgroundRemoval;
        SaveWorkbenchButton.Visibility = editTab || home ? Visibility.Collapsed : Visibility.Visible;
        SaveAndCreateReferencesButton.Visibility = editTab || home ? Visibility.Collapsed : Visibility.Visible;
        SaveLineArtAsButton.Visibility = Visibility.Collapsed;
        ImportLineArtButton.Visibility = Visibility.Collapsed;
        SaveColorPaletteAsButton.Visibility = Visibility.Collapsed;
        ImportColorPaletteButton.Visibility = Visibility.Collapsed;
        UpdateActionAvailability();
    }

    /// <summary>
    /// Compares two normalized crops component by component with a tolerance of 0.00001. For
    /// example, X values 0.100000 and 0.100004 count as the same, and 0.10000 against 0.10002 does
    /// not.
    /// </summary>
    private static bool AreSameCrop(Rect first, Rect second)
    {
        return Math.Abs(first.X - second.X) < 0.00001 &&
               Math.Abs(first.Y - second.Y) < 0.00001 &&
               Math.Abs(first.Width - second.Width) < 0.00001 &&
               Math.Abs(first.Height - second.Height) < 0.00001;
    }

    /// <summary>
    /// Writes the idle status message for the current tab. It does nothing while a render, OCR,
    /// line-art, palette or SVG job runs, so their progress messages are not overwritten.
    /// </summary>
    private void UpdateStatusForCurrentState()
    {
        if (WorkbenchStatusText == null || _isRendering || _ocrInProgress ||
            _lineArtRendering || _colorPaletteRendering || _svgRendering)
        {
            return;
        }

        if (_renderFailed)
        {
            WorkbenchStatusText.Text = L("ImageWorkbench.RenderFailed");
            WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
            return;
        }

        // The four tool tabs have fixed ready messages. Every other tab reports either modified or
        // ready, depending on HasUnsavedChanges.
        var statusKey = SelectedWorkbenchTab switch
        {
            ImageWorkbenchTab.TextRecognition => "ImageWorkbench.OcrReadyStatus",
            ImageWorkbenchTab.LineArt => "ImageWorkbench.LineArtReadyStatus",
            ImageWorkbenchTab.ColorPalette => "ImageWorkbench.ColorPaletteReadyStatus",
            ImageWorkbenchTab.SvgTrace => "ImageWorkbench.SvgReadyStatus",
            _ => HasUnsavedChanges ? "ImageWorkbench.ModifiedStatus" : "ImageWorkbench.EditReadyStatus"
        };
        WorkbenchStatusText.Text = L(statusKey);
        WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Writes user edits of the OCR box back into the active item. It skips this during
    /// initialization, so programmatic fills do not mark the item as having OCR output.
    /// </summary>
    private void OcrResultTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isInitializing && _activeItem != null)
        {
            _activeItem.RecognizedText = OcrResultTextBox.Text;
            _activeItem.HasOcrOutput = true;
        }
        UpdateActionAvailability();
    }

    private async void RecognizeTextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_ocrInProgress || _activeItem == null)
        {
            return;
        }

        // The result is discarded; success or failure is already reported through the status text.
        _ = await RecognizeItemsAsync(new[] { _activeItem });
    }

    /// <summary>
    /// Recognizes every checked item, then exports their texts as .txt outputs, but only when
    /// recognition finished without cancellation or error.
    /// </summary>
    private async void RecognizeAllTextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_ocrInProgress)
        {
            return;
        }

        var items = GetCheckedItems();
        if (items.Count == 0)
        {
            SetWorkbenchStatus("ImageWorkbench.SelectImagesFirst");
            return;
        }

        var recognized = await RecognizeItemsAsync(items);
        if (!recognized)
        {
            return;
        }

        await ExportTextOutputsAsync(items, ".txt", item => item.RecognizedText);
    }

    /// <summary>
    /// Runs OCR over the given items one at a time and stores the trimmed plain text on each.
    /// Returns true when the loop completes, even if no text was found. Returns false when the
    /// service is missing, the run was cancelled, or recognition threw.
    /// </summary>
    private async Task<bool> RecognizeItemsAsync(IReadOnlyList<WorkbenchImageItem> items)
    {
        if (TextRecognitionService == null)
        {
            SetWorkbenchStatus("ImageWorkbench.OcrInterfacePending");
            return false;
        }

        // Cancels any earlier OCR run before starting this one, so only the newest run keeps
        // working.
        _ocrCancellation?.Cancel();
        _ocrCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _ocrCancellation = cancellation;
        _ocrInProgress = true;
        SetWorkbenchStatus("ImageWorkbench.OcrRecognizing");
        UpdateActionAvailability();
        try
        {
            var foundText = false;
            foreach (var item in items)
            {
                // The OCR mode is read from the combo box for each item, so a change made during a
                // batch affects the items not yet processed.
                var result = await TextRecognitionService.RecognizeAsync(
                    item.WorkingImage,
                    GetSelectedOcrMode(),
                    cancellation.Token);
                // A null result is treated as empty, so the item gets an empty string rather than
                // null.
                item.RecognizedText = (result ?? ImageTextRecognitionResult.Empty)
                    .PlainText.Trim();
                item.HasOcrOutput = true;
                // True if at least one item produced non-whitespace text; this chooses between the
                // succeeded and no-text messages.
                foundText |= !string.IsNullOrWhiteSpace(item.RecognizedText);
            }

            if (_activeItem != null)
            {
                // Setting this also fires OcrResultTextBox_TextChanged, which writes the same text
                // back to the active item.
                OcrResultTextBox.Text = _activeItem.RecognizedText;
            }
            SetWorkbenchStatus(foundText ? "ImageWorkbench.OcrSucceeded" : "ImageWorkbench.OcrNoText");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Items finished before the cancellation keep their recognized text.
            return false;
        }
        catch (Exception ex)
        {
            AppLogService.Error("Image workbench OCR failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.OcrFailed");
            return false;
        }
        finally
        {
            // Unlike the other tools, this flag is cleared unconditionally. The shared field is
            // only nulled when it still holds this run's source, so a newer run's source is not
            // lost.
            _ocrInProgress = false;
            if (ReferenceEquals(_ocrCancellation, cancellation))
            {
                _ocrCancellation = null;
            }

            cancellation.Dispose();
            UpdateActionAvailability();
        }
    }

    /// <summary>
    /// Index 1 selects Chinese, 2 English and 3 Numbers. Index 0, a missing combo box, or any other
    /// index selects Automatic.
    /// </summary>
    private ImageTextRecognitionMode GetSelectedOcrMode()
    {
        return OcrModeComboBox?.SelectedIndex switch
        {
            1 => ImageTextRecognitionMode.Chinese,
            2 => ImageTextRecognitionMode.English,
            3 => ImageTextRecognitionMode.Numbers,
            _ => ImageTextRecognitionMode.Automatic
        };
    }

    private void CopyRecognizedTextButton_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed text is what goes to the clipboard.
        var text = OcrResultTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Clipboard access can throw at run time; the failure is logged and shown as a status
        // instead.
        try
        {
            Clipboard.SetText(text);
            SetWorkbenchStatus("ImageWorkbench.OcrCopied");
        }
        catch (Exception ex)
        {
            AppLogService.Error("Copying OCR text failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.OcrCopyFailed");
        }
    }

    /// <summary>
    /// Hands the trimmed OCR text to the ImportTextRequested subscriber and reports the outcome the
    /// handler wrote into args.Succeeded.
    /// </summary>
    private void ImportRecognizedTextButton_Click(object sender, RoutedEventArgs e)
    {
        var text = OcrResultTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (ImportTextRequested == null)
        {
            SetWorkbenchStatus("ImageWorkbench.OcrImportInterfacePending");
            return;
        }

        // Marks a save in progress so the import buttons are disabled while the handler runs.
        _saveInProgress = true;
        UpdateActionAvailability();
        SetWorkbenchStatus("ImageWorkbench.OcrImporting");
        try
        {
            var args = new TextReferenceImportRequestedEventArgs(text);
            // The event is raised synchronously, so Succeeded is read only after the handler
            // returns.
            ImportTextRequested(this, args);
            SetWorkbenchStatus(args.Succeeded
                ? "ImageWorkbench.OcrImported"
                : "ImageWorkbench.OcrImportFailed");
        }
        catch (Exception ex)
        {
            AppLogService.Error("Importing OCR text failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.OcrImportFailed");
        }
        finally
        {
            _saveInProgress = false;
            UpdateActionAvailability();
        }
    }

    /// <summary>
    /// A null timer means the debounce timer has not been created yet; the change is then ignored.
    /// </summary>
    private void LineArtSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing || _lineArtDebounceTimer == null)
        {
            return;
        }

        QueueLineArtRender();
    }

    /// <summary>
    /// Stopping and restarting the timer resets its interval, so a burst of slider moves produces
    /// only one tick after the last change.
    /// </summary>
    private void QueueLineArtRender()
    {
        _lineArtDebounceTimer.Stop();
        _lineArtDebounceTimer.Start();
    }

    /// <summary>
    /// Regenerates the line-art preview from the original image on a pool thread. The timer is
    /// stopped at once, so each burst of changes gives exactly one render.
    /// </summary>
    private async void LineArtDebounceTimer_Tick(object? sender, EventArgs e)
    {
        _lineArtDebounceTimer.Stop();
        _lineArtCancellation?.Cancel();
        _lineArtCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _lineArtCancellation = cancellation;
        _lineArtRendering = true;
        SetWorkbenchStatus("ImageWorkbench.LineArtRendering");
        UpdateActionAvailability();

        // The slider values are read here on the UI thread, because WPF controls cannot be read
        // from inside Task.Run.
        var sensitivity = LineArtSensitivitySlider.Value;
        var strength = LineArtStrengthSlider.Value;
        try
        {
            var image = await Task.Run(
                () => LineArtProcessor.Apply(
                    _originalImage,
                    sensitivity,
                    strength,
                    cancellation.Token),
                cancellation.Token);
            // A result from a run that was superseded, or that finished after the window unloaded,
            // is dropped without updating the preview.
            if (cancellation.IsCancellationRequested || !IsLoaded)
            {
                return;
            }

            _lineArtImage = image;
            LineArtPreviewImage.Source = image;
            SetWorkbenchStatus("ImageWorkbench.LineArtReadyStatus");
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            AppLogService.Error("Generating line art failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.LineArtFailed");
        }
        finally
        {
            // Only the run that is still current clears the busy flag. A superseded run leaves it
            // set for the newer run that replaced it.
            if (ReferenceEquals(_lineArtCancellation, cancellation))
            {
                _lineArtCancellation = null;
                _lineArtRendering = false;
                UpdateActionAvailability();
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Sends the generated line art through SaveAsNewRequested as a new image, with the other two
    /// save arguments left null. It is ignored when there is no image, no subscriber, or a save
    /// already running.
    /// </summary>
    private async void ImportLineArtButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lineArtImage == null || SaveAsNewRequested == null || _saveInProgress)
        {
            return;
        }

        _saveInProgress = true;
        UpdateActionAvailability();
        try
        {
            var args = new ImageWorkbenchSaveRequestedEventArgs(_lineArtImage, null, null);
            // The handler is awaited, so _saveInProgress stays set until the whole save finishes.
            await SaveAsNewRequested(this, args);
            SetWorkbenchStatus(args.Succeeded
                ? "ImageWorkbench.LineArtImported"
                : "ImageWorkbench.LineArtImportFailed");
        }
        catch (Exception ex)
        {
            AppLogService.Error("Importing line art failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.LineArtImportFailed");
        }
        finally
        {
            _saveInProgress = false;
            UpdateActionAvailability();
        }
    }

    private void SaveLineArtAsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lineArtImage == null)
        {
            return;
        }

        // Only Saved and Failed change the status; any other result leaves the current message in
        // place.
        var result = ReferenceImageExportService.Save(this, _lineArtImage, "PhotoAny-line-art");
        if (result == ReferenceImageExportResult.Saved)
        {
            SetWorkbenchStatus("ImageWorkbench.LineArtSaved");
        }
        else if (result == ReferenceImageExportResult.Failed)
        {
            SetWorkbenchStatus("ImageWorkbench.LineArtSaveFailed");
        }
    }

    /// <summary>
    /// Regenerates the palette when the color count changes, but only while the palette tab is
    /// selected. The task is not awaited; GenerateColorPaletteAsync handles its own errors.
    /// </summary>
    private void ColorCountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing || ColorPaletteTab?.IsSelected != true)
        {
            return;
        }

        _ = GenerateColorPaletteAsync();
    }

    /// <summary>
    /// Follows the same cancel-and-replace pattern as the line-art render. Analysis runs on a pool
    /// thread and the swatch card is rendered afterwards on the UI thread.
    /// </summary>
    private async Task GenerateColorPaletteAsync()
    {
        _colorPaletteCancellation?.Cancel();
        _colorPaletteCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _colorPaletteCancellation = cancellation;
        _colorPaletteRendering = true;
        SetWorkbenchStatus("ImageWorkbench.ColorPaletteGenerating");
        UpdateActionAvailability();

        try
        {
            // The slider value is rounded to a whole color count, for example 7.6 becomes 8 and
            // 7.4 becomes 7.
            var count = (int)Math.Round(ColorCountSlider.Value);
            var swatches = await Task.Run(
                () => ColorPaletteProcessor.Analyze(_originalImage, count, cancellation.Token),
                cancellation.Token);
            if (cancellation.IsCancellationRequested || !IsLoaded)
            {
                return;
            }

            // The card is built only from the swatches of a run that was neither cancelled nor
            // unloaded.
            _colorPaletteImage = ColorPaletteProcessor.RenderCard(swatches);
            ColorPalettePreviewImage.Source = _colorPaletteImage;
            SetWorkbenchStatus("ImageWorkbench.ColorPaletteReadyStatus");
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            AppLogService.Error("Generating color palette failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.ColorPaletteFailed");
        }
        finally
        {
            if (ReferenceEquals(_colorPaletteCancellation, cancellation))
            {
                _colorPaletteCancellation = null;
                _colorPaletteRendering = false;
                UpdateActionAvailability();
            }
            cancellation.Dispose();
        }
    }

    private async void ImportColorPaletteButton_Click(object sender, RoutedEventArgs e)
    {
        // Reuses the shared import path with palette-specific status keys.
        await ImportIndependentImageAsync(
            _colorPaletteImage,
            "ImageWorkbench.ColorPaletteImported",
            "ImageWorkbench.ColorPaletteImportFailed");
    }

    private void SaveColorPaletteAsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_colorPaletteImage == null)
        {
            return;
        }

        var result = ReferenceImageExportService.Save(this, _colorPaletteImage, "PhotoAny-color-palette");
        // Unlike the line-art save, any result other than Saved or Failed resets the status to the
        // palette ready message.
        SetWorkbenchStatus(result switch
        {
            ReferenceImageExportResult.Saved => "ImageWorkbench.ColorPaletteSaved",
            ReferenceImageExportResult.Failed => "ImageWorkbench.ColorPaletteSaveFailed",
            _ => "ImageWorkbench.ColorPaletteReadyStatus"
        });
    }

    /// <summary>
    /// Raises SaveAsNewRequested for one standalone image and reports successKey or failedKey. It
    /// returns silently when there is no image, no subscriber, or a save already in progress.
    /// </summary>
    private async Task ImportIndependentImageAsync(
        System.Windows.Media.Imaging.BitmapSource? image,
        string successKey,
        string failedKey)
    {
        if (image == null || SaveAsNewRequested == null || _saveInProgress)
        {
            return;
        }

        _saveInProgress = true;
        UpdateActionAvailability();
        try
        {
            var args = new ImageWorkbenchSaveRequestedEventArgs(image, null, null);
            await SaveAsNewRequested(this, args);
            SetWorkbenchStatus(args.Succeeded ? successKey : failedKey);
        }
        catch (Exception ex)
        {
            AppLogService.Error("Importing independent workbench output failed.", ex);
            SetWorkbenchStatus(failedKey);
        }
        finally
        {
            _saveInProgress = false;
            UpdateActionAvailability();
        }
    }

    /// <summary>
    /// Traces only the active item and discards the result flag, because status is reported inside
    /// the trace routine.
    /// </summary>
    private async void GenerateSvgButton_Click(object sender, RoutedEventArgs e)
    {
        if (_svgRendering || _activeItem == null)
        {
            return;
        }

        _ = await GenerateSvgItemsAsync(new[] { _activeItem });
    }

    /// <summary>
    /// Traces every checked item, then exports each item's SvgContent as an .svg output if tracing
    /// completed.
    /// </summary>
    private async void GenerateAllSvgButton_Click(object sender, RoutedEventArgs e)
    {
        if (_svgRendering)
        {
            return;
        }

        var items = GetCheckedItems();
        if (items.Count == 0)
        {
            SetWorkbenchStatus("ImageWorkbench.SelectImagesFirst");
            return;
        }

        var generated = await GenerateSvgItemsAsync(items);
        if (!generated)
        {
            return;
        }

        await ExportTextOutputsAsync(items, ".svg", item => item.SvgContent);
    }

    /// <summary>
    /// Traces the items one after another on pool threads, storing the SVG text and output flag on
    /// each. Returns true only when the loop finishes; cancellation or an error returns false.
    /// </summary>
    private async Task<bool> GenerateSvgItemsAsync(IReadOnlyList<WorkbenchImageItem> items)
    {
        _svgCancellation?.Cancel();
        _svgCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _svgCancellation = cancellation;
        _svgRendering = true;
        SetWorkbenchStatus("ImageWorkbench.SvgGenerating");
        UpdateActionAvailability();
        try
        {
            foreach (var item in items)
            {
                // Each item gets its own Task.Run, so the UI thread stays free between items and a
                // cancellation stops the batch at the next await.
                var svg = await Task.Run(
                    () => SvgTraceProcessor.Trace(
                        item.WorkingImage,
                        62,
                        cancellation.Token),
                    cancellation.Token);
                item.SvgContent = svg;
                item.HasSvgOutput = true;
            }
            // Only the active item's SVG is shown; the other items keep theirs for export.
            if (_activeItem != null)
            {
                SvgCodeTextBox.Text = _activeItem.SvgContent;
            }
            SetWorkbenchStatus("ImageWorkbench.SvgGenerated");
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            AppLogService.Error("Tracing SVG failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.SvgFailed");
            return false;
        }
        finally
        {
            if (ReferenceEquals(_svgCancellation, cancellation))
            {
                _svgCancellation = null;
                _svgRendering = false;
                UpdateActionAvailability();
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// The SVG text is copied exactly as shown, without trimming.
    /// </summary>
    private void CopySvgButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SvgCodeTextBox.Text))
        {
            return;
        }

        try
        {
            Clipboard.SetText(SvgCodeTextBox.Text);
            SetWorkbenchStatus("ImageWorkbench.SvgCopied");
        }
        catch (Exception ex)
        {
            AppLogService.Error("Copying SVG failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.SvgCopyFailed");
        }
    }

    /// <summary>
    /// Hands the active GIF's path and original image to the GIF workbench, opened on its Split
    /// tab. Non-GIF items only produce a status message.
    /// </summary>
    private void OpenGifSplitButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeItem == null || !_activeItem.IsGif)
        {
            SetWorkbenchStatus("ImageWorkbench.GifRequired");
            return;
        }

        GifSplitRequested?.Invoke(new GifWorkbenchRequest(
            GifWorkbenchTab.Split,
            _activeItem.SourcePath,
            _activeItem.OriginalImage));
    }

    /// <summary>
    /// Enables the maximum-output box or the frame-interval box according to the selected radio
    /// button, then refreshes the estimate text.
    /// </summary>
    private void WorkbenchGifSplitSettings_Changed(object sender, RoutedEventArgs e)
    {
        if (WorkbenchGifMaximumOutputTextBox == null ||
            WorkbenchGifFrameIntervalTextBox == null)
        {
            return;
        }

        var useMaximum = WorkbenchGifMaximumModeRadioButton?.IsChecked == true;
        WorkbenchGifMaximumOutputTextBox.IsEnabled = useMaximum;
        WorkbenchGifFrameIntervalTextBox.IsEnabled = !useMaximum;
        UpdateGifSplitEstimate();
    }

    /// <summary>
    /// Builds the estimate text from whichever box is active. Text that is not a whole number, or a
    /// value of 0 or less, shows the settings hint instead.
    /// </summary>
    private void UpdateGifSplitEstimate()
    {
        if (WorkbenchGifEstimateText == null)
        {
            return;
        }

        var useMaximum = WorkbenchGifMaximumModeRadioButton?.IsChecked == true;
        var text = useMaximum
            ? WorkbenchGifMaximumOutputTextBox?.Text
            : WorkbenchGifFrameIntervalTextBox?.Text;
        if (!int.TryParse(text, out var value) || value <= 0)
        {
            WorkbenchGifEstimateText.Text = L("GifWorkbench.SplitSettingsHint");
            return;
        }

        // In maximum mode the shown count is clamped to 1..100, so an input of 250 displays 100.
        // The interval is shown as typed.
        WorkbenchGifEstimateText.Text = useMaximum
            ? string.Format(
                CultureInfo.CurrentCulture,
                L("ImageWorkbench.GifMaximumEstimateFormat"),
                Math.Clamp(value, 1, 100))
            : string.Format(
                CultureInfo.CurrentCulture,
                L("ImageWorkbench.GifIntervalEstimateFormat"),
                value);
    }

    /// <summary>
    /// Splits only the active item, and only when it is a GIF.
    /// </summary>
    private async void SplitCurrentGifButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeItem == null || !_activeItem.IsGif)
        {
            SetWorkbenchStatus("ImageWorkbench.GifRequired");
            return;
        }

        await SplitGifItemsAsync(new[] { _activeItem });
    }

    private async void SplitAllGifButton_Click(object sender, RoutedEventArgs e)
    {
        // Non-GIF checked items are skipped. When none of the checked items is a GIF, the same
        // select-images message is shown as for an empty selection.
        var items = GetCheckedItems().Where(item => item.IsGif).ToArray();
        if (items.Length == 0)
        {
            SetWorkbenchStatus("ImageWorkbench.SelectImagesFirst");
            return;
        }

        await SplitGifItemsAsync(items);
    }
}
