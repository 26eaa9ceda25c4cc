/*
 * Runs the crop, whitespace trim, size-split and batch apply/reset commands of the image
 * workbench, and holds the pixel math they use. Crop edits live in a normalized 0..1 draft
 * rectangle (_draftCrop) over the adjusted preview until Save or Apply copies it into the item and
 * re-renders it. A render runs adjustments, then optional background removal, then the crop, and
 * every commit clears the item's derived SVG, OCR and GIF outputs. Commands that process items go
 * through ProcessItemsAsync, which holds _saveInProgress for the whole run so the handlers that
 * check that flag return early. _isInitializing is raised around code-driven text-box writes so
 * the TextChanged handlers ignore them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PhotoAny.Models;
using PhotoAny.Services;
using WinFramework = System.Windows;
using WinControls = System.Windows.Controls;
using WinMedia = System.Windows.Media;

namespace PhotoAny.Windows;

public partial class ImageWorkbenchDialog : Window
{
    private static void PositionCropHandle(WinFramework.FrameworkElement handle, double centerX, double centerY)
    {
        // Centres the handle on the given point, so the handle needs an explicit Width and Height;
        // an auto size is NaN in WPF and would make the position NaN.
        WinControls.Canvas.SetLeft(handle, centerX - handle.Width / 2);
        WinControls.Canvas.SetTop(handle, centerY - handle.Height / 2);
    }

    private static void SetCanvasRect(WinFramework.FrameworkElement element, double left, double top, double width, double height)
    {
        WinControls.Canvas.SetLeft(element, left);
        WinControls.Canvas.SetTop(element, top);
        // Negative sizes are clamped to zero because WPF rejects a negative Width or Height.
        element.Width = Math.Max(0, width);
        element.Height = Math.Max(0, height);
    }

    private void EditPreviewHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The crop overlay, background-removal markers and dimming geometry are all redrawn from
        // the host's new size.
        UpdateCropVisuals();
        UpdateBackgroundRemovalMarkers();
        UpdateCropWindowDimmingGeometry();
    }

    private async void CancelCropButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeItem == null || _saveInProgress)
        {
            return;
        }

        // Stops any debounced or running preview render before the restore so it cannot land on
        // top of the restored item.
        CancelPendingPreviewRender();
        // Restores only the part that belongs to the selected tab, then stays in crop mode.
        await ProcessItemsAsync(new[] { _activeItem }, RestoreWorkbenchItemForSelectedTabAsync, "ImageWorkbench.Restored");
        SetCropMode(true);
    }

    private async void SaveCropButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeItem == null)
            return;

        // The draft becomes the committed crop on both the dialog and the item before rendering,
        // because RenderWorkbenchItemAsync reads item.NormalizedCrop.
        _normalizedCrop = _draftCrop;
        _activeItem.NormalizedCrop = _normalizedCrop;

        await ProcessItemsAsync(new[] { _activeItem }, async (item, cancellationToken) =>
        {
            await RenderWorkbenchItemAsync(item, cancellationToken);
            CommitWorkbenchItemResult(item);
        }, "ImageWorkbench.SettingsApplied");
        SetCropMode(true);
    }

    private void TrimWhitespaceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeItem == null)
            return;

        // Only the draft crop changes here; nothing is committed until Save. Example: a 400x200
        // preview with content bounds (40,20,320,160) gives a draft of (0.1,0.1,0.8,0.8).
        var contentBounds = FindContentBounds(_adjustedPreview);
        if (contentBounds.IsEmpty)
        {
            SetWorkbenchStatus("ImageWorkbench.NoWhitespaceDetected");
            return;
        }

        _draftCrop = new Rect(
            (double)contentBounds.X / _adjustedPreview.PixelWidth,
            (double)contentBounds.Y / _adjustedPreview.PixelHeight,
            (double)contentBounds.Width / _adjustedPreview.PixelWidth,
            (double)contentBounds.Height / _adjustedPreview.PixelHeight);
        UpdateCropVisuals();
        SetWorkbenchStatus("ImageWorkbench.WhitespaceTrimmedPreview");
    }

    private void SizeSplitButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeItem == null)
        {
            return;
        }

        // The button toggles: a second press turns the split preview off and clears the tile size
        // on both the dialog and the item.
        if (_isCropSplitPreviewActive)
        {
            _isCropSplitPreviewActive = false;
            _draftCropSplitTileWidth = 0;
            _draftCropSplitTileHeight = 0;
            _activeItem.HasDraftCropSplit = false;
            _activeItem.DraftCropSplitTileWidth = 0;
            _activeItem.DraftCropSplitTileHeight = 0;
            UpdateCropVisuals();
            SetWorkbenchStatus("ImageWorkbench.SplitPreviewDisabled");
            return;
        }

        if (!TryReadCropSplitSize(out var tileWidth, out var tileHeight))
        {
            SetWorkbenchStatus("ImageWorkbench.InvalidSplitSize");
            return;
        }

        // Tile sizes are clamped against the cropped area, not the full image, so a tile can never
        // be larger than what will actually be split.
        var cropSource = CreateCroppedOutput(_adjustedPreview, _draftCrop);
        tileWidth = Math.Clamp(tileWidth, 1, cropSource.PixelWidth);
        tileHeight = Math.Clamp(tileHeight, 1, cropSource.PixelHeight);
        _draftCropSplitTileWidth = tileWidth;
        _draftCropSplitTileHeight = tileHeight;
        _isCropSplitPreviewActive = true;
        // The clamped sizes are written back with _isInitializing raised so
        // CropSplitSizeTextBox_TextChanged does not react to them; the prior value is restored so
        // an outer caller that raised it keeps it raised.
        var wasInitializing = _isInitializing;
        _isInitializing = true;
        CropSplitWidthTextBox.Text = tileWidth.ToString(CultureInfo.CurrentCulture);
        CropSplitHeightTextBox.Text = tileHeight.ToString(CultureInfo.CurrentCulture);
        _isInitializing = wasInitializing;
        UpdateCropVisuals();
        SetWorkbenchStatus("ImageWorkbench.SplitPreviewReady");
    }

    private void UpdateCropSplitPreviewButtonState()
    {
        if (PreviewCropSplitButton == null)
        {
            return;
        }

        PreviewCropSplitButton.Content = L(_isCropSplitPreviewActive
            ? "ImageWorkbench.StopSizeSplitPreview"
            : "ImageWorkbench.StartSizeSplit");
        if (_isCropSplitPreviewActive)
        {
            PreviewCropSplitButton.SetResourceReference(WinControls.Control.BackgroundProperty, "BrandSoft");
            PreviewCropSplitButton.SetResourceReference(WinControls.Control.BorderBrushProperty, "BrandBorder");
            PreviewCropSplitButton.SetResourceReference(WinControls.Control.ForegroundProperty, "BrandDark");
            return;
        }

        PreviewCropSplitButton.ClearValue(WinControls.Control.BackgroundProperty);
        PreviewCropSplitButton.ClearValue(WinControls.Control.BorderBrushProperty);
        PreviewCropSplitButton.ClearValue(WinControls.Control.ForegroundProperty);
    }

    private void CropSplitSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing only updates the preview while a split preview is active; invalid input leaves
        // the last valid tile size in place and only refreshes button availability.
        if (_isInitializing || !_isCropSplitPreviewActive || _activeItem == null)
        {
            return;
        }

        if (!TryReadCropSplitSize(out var tileWidth, out var tileHeight))
        {
            UpdateActionAvailability();
            return;
        }

        var cropSource = CreateCroppedOutput(_adjustedPreview, _draftCrop);
        _draftCropSplitTileWidth = Math.Clamp(tileWidth, 1, cropSource.PixelWidth);
        _draftCropSplitTileHeight = Math.Clamp(tileHeight, 1, cropSource.PixelHeight);
        UpdateCropVisuals();
    }

    private void ApplyCropSplitButton_Click(object sender, RoutedEventArgs e)
    {
        // A bad split size and a busy save both report the same invalid-size status.
        if (_activeItem == null || _saveInProgress
            || !TryReadCropSplitSize(out var requestedWidth, out var requestedHeight))
        {
            SetWorkbenchStatus("ImageWorkbench.InvalidSplitSize");
            return;
        }

        var parent = _activeItem;
        var cropSource = CreateCroppedOutput(_adjustedPreview, _draftCrop);
        requestedWidth = Math.Clamp(requestedWidth, 1, cropSource.PixelWidth);
        requestedHeight = Math.Clamp(requestedHeight, 1, cropSource.PixelHeight);
        // Tiles are cut from the draft crop of the adjusted preview, the same source the split
        // preview showed.
        var tiles = CreateTilesFromTopRight(cropSource, requestedWidth, requestedHeight);
        // Tiles from an earlier split of this parent are removed first, so re-splitting replaces
        // them instead of adding duplicates; ToArray snapshots the matches because _images is
        // changed inside the loop.
        foreach (var child in _images
            .Where(item => string.Equals(item.GeneratedFromSplitId, parent.Id, StringComparison.Ordinal))
            .ToArray())
        {
            _images.Remove(child);
        }

        _normalizedCrop = _draftCrop;
        parent.NormalizedCrop = _normalizedCrop;
        parent.DraftNormalizedCrop = _normalizedCrop;
        // The parent keeps the cropped image as its working result and loses its draft split, so
        // it is not offered for splitting again as a preview.
        parent.WorkingImage = cropSource;
        parent.DraftCropSplitTileWidth = 0;
        parent.DraftCropSplitTileHeight = 0;
        parent.HasDraftCropSplit = false;
        CommitWorkbenchItemResult(parent);

        var parentBaseName = Path.GetFileNameWithoutExtension(parent.Name);
        for (var index = 0; index < tiles.Count; index++)
        {
            // Each tile is copied into its own bitmap and added as a new changed item linked to
            // the parent by GeneratedFromSplitId; tile numbers in the name start at 1.
            var tile = ImageEditProcessor.PrepareSource(CreateStableBitmap(tiles[index]));
            _images.Add(new WorkbenchImageItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = string.Format(CultureInfo.CurrentCulture, L("ImageWorkbench.SplitTileNameFormat"), parentBaseName, index + 1),
                OriginalImage = tile,
                WorkingImage = tile,
                AdjustedPreview = tile,
                GeneratedFromSplitId = parent.Id,
                HasChanges = true
            });
        }

        _draftCropSplitTileWidth = 0;
        _draftCropSplitTileHeight = 0;
        _isCropSplitPreviewActive = false;
        _imageListView.Refresh();
        HasUnsavedChanges = true;
        UpdateImageListActions();
        LoadActiveItemState();
        UpdateActionAvailability();
        // The status is formatted with the tile count here instead of going through
        // SetWorkbenchStatus, and is tagged with LocalizationService.NoLocalizeTag.
        WorkbenchStatusText.Text = string.Format(
            CultureInfo.CurrentCulture,
            L("ImageWorkbench.SizeSplitCompleted"),
            tiles.Count);
        WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
    }

    private void CropAspectRatioComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // "custom" and any non-string item leave the crop alone; "original" keeps the full preview
        // size.
        if (_isInitializing || _activeItem == null || CropAspectRatioComboBox.SelectedItem is not ComboBoxItem item
            || item.DataContext is not string mode || string.Equals(mode, "custom", StringComparison.Ordinal))
        {
            return;
        }

        var sourceWidth = _adjustedPreview.PixelWidth;
        var sourceHeight = _adjustedPreview.PixelHeight;
        var width = sourceWidth;
        var height = sourceHeight;
        if (!string.Equals(mode, "original", StringComparison.Ordinal))
        {
            var parts = mode.Split(':');
            // Ratio strings are parsed with the invariant culture, and a malformed or non-positive
            // ratio is ignored.
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var ratioWidth)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var ratioHeight)
                || ratioWidth <= 0 || ratioHeight <= 0)
            {
                return;
            }

            var ratio = ratioWidth / ratioHeight;
            // The largest box of that ratio inside the source is kept, shrinking only one side.
            // Example: 1200x800 with 1:1 is wider than 1, so width becomes round(800 × 1) = 800;
            // 800x800 with 16:9 is narrower, so height becomes round(800 / 1.777…) = 450.
            if (sourceWidth / (double)sourceHeight > ratio)
            {
                width = Math.Max(1, (int)Math.Round(sourceHeight * ratio));
            }
            else
            {
                height = Math.Max(1, (int)Math.Round(sourceWidth / ratio));
            }
        }

        SetCropSizeInputs(width, height);
        ApplyCropPixelSize(width, height);
    }

    private void CropSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isInitializing && CropAspectRatioComboBox != null)
        {
            // Any typed size switches the ratio box back to its first entry.
            CropAspectRatioComboBox.SelectedIndex = 0;
            if (_activeItem != null && TryReadCropSize(out var width, out var height))
            {
                // updateInputs is false so the clamped size is not written back into the box the
                // user is typing in.
                ApplyCropPixelSize(width, height, false);
            }
        }

        UpdateActionAvailability();
    }

    private bool TryReadCropSize(out int width, out int height)
    {
        var widthParsed = int.TryParse(CropWidthTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out width);
        var heightParsed = int.TryParse(CropHeightTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out height);
        // Both fields must parse in the current culture and be positive; the out values may be set
        // even when this returns false.
        return widthParsed && heightParsed && width > 0 && height > 0;
    }

    private void SetCropSizeInputs(int width, int height)
    {
        var wasInitializing = _isInitializing;
        _isInitializing = true;
        CropWidthTextBox.Text = width.ToString(CultureInfo.CurrentCulture);
        CropHeightTextBox.Text = height.ToString(CultureInfo.CurrentCulture);
        _isInitializing = wasInitializing;
    }

    private void ApplyCropPixelSize(int requestedWidth, int requestedHeight, bool updateInputs = true)
    {
        // Example: a 1000x500 source with draft (0.5,0,0.5,1) has centre (0.75,0.5); a 600x500
        // request gives size (0.6,1), and left = clamp(0.45, 0, 0.4) = 0.4. The crop keeps its
        // centre unless that would push it past an edge.
        var sourceWidth = Math.Max(1, _adjustedPreview.PixelWidth);
        var sourceHeight = Math.Max(1, _adjustedPreview.PixelHeight);
        var width = Math.Clamp(requestedWidth, 1, sourceWidth);
        var height = Math.Clamp(requestedHeight, 1, sourceHeight);
        var normalizedWidth = width / (double)sourceWidth;
        var normalizedHeight = height / (double)sourceHeight;
        var centerX = _draftCrop.X + _draftCrop.Width / 2;
        var centerY = _draftCrop.Y + _draftCrop.Height / 2;
        var left = Math.Clamp(centerX - normalizedWidth / 2, 0, 1 - normalizedWidth);
        var top = Math.Clamp(centerY - normalizedHeight / 2, 0, 1 - normalizedHeight);
        _draftCrop = new Rect(left, top, normalizedWidth, normalizedHeight);
        if (updateInputs)
        {
            SetCropSizeInputs(width, height);
        }

        UpdateCropVisuals();
    }

    private bool TryReadCropSplitSize(out int tileWidth, out int tileHeight)
    {
        var widthParsed = int.TryParse(CropSplitWidthTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out tileWidth);
        var heightParsed = int.TryParse(CropSplitHeightTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out tileHeight);
        // Zero or negative tile sizes are rejected because the tiling loops step by these values.
        if (!widthParsed || !heightParsed || tileWidth <= 0 || tileHeight <= 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Cuts the source into the tiles laid out by WorkbenchPixelMath.TilesFromTopRight.
    /// </summary>
    private static IReadOnlyList<BitmapSource> CreateTilesFromTopRight(BitmapSource source, int requestedWidth, int requestedHeight)
    {
        var tiles = new List<BitmapSource>();
        foreach (var (x, top, width, height) in WorkbenchPixelMath.TilesFromTopRight(source.PixelWidth, source.PixelHeight, requestedWidth, requestedHeight))
        {
            var tile = new CroppedBitmap(source, new Int32Rect(x, top, width, height));
            // Freezing makes each tile read-only and usable from other threads.
            if (tile.CanFreeze)
            {
                tile.Freeze();
            }

            tiles.Add(tile);
        }

        return tiles;
    }

    private static Int32Rect FindContentBounds(BitmapSource source)
    {
        var image = ImageEditProcessor.PrepareSource(source);
        var width = image.PixelWidth;
        var height = image.PixelHeight;
        // The stride assumes four bytes per pixel, matching the Bgra32 layout the pixel scan
        // reads; checked arithmetic throws OverflowException on images too large for an int
        // buffer.
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        image.CopyPixels(pixels, stride, 0);
        return WorkbenchPixelMath.FindContentBounds(pixels, width, height, stride) is { } bounds
            ? new Int32Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height)
            : Int32Rect.Empty;
    }
    private void ResetAllButton_Click(object sender, RoutedEventArgs e)
    {
        ResetCurrentSettingsButton_Click(sender, e);
    }

    private void ApplySettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeItem == null || _saveInProgress)
            return;

        // On the background-removal tab with removal still off, removal is switched on and a
        // render is queued; _applyAfterRender defers the commit instead of committing the stale
        // preview now.
        if (SelectedWorkbenchTab == ImageWorkbenchTab.BackgroundRemoval && !_isBackgroundRemovalEnabled)
        {
            _isBackgroundRemovalEnabled = true;
            _applyAfterRender = true;
            QueueRender(true);
            return;
        }

        // While a render is running, the apply is only flagged so the preview being rendered is
        // the one committed.
        if (_isRendering)
        {
            _applyAfterRender = true;
            return;
        }

        CommitActivePreview();
        SetWorkbenchStatus("ImageWorkbench.SettingsApplied");
    }

    private void CommitActivePreview()
    {
        if (_activeItem == null)
            return;

        // The dialog's current _workingImage becomes the item's result, then derived outputs are
        // cleared and the item's state reloaded.
        _activeItem.WorkingImage = _workingImage;
        CommitWorkbenchItemResult(_activeItem);
        HasUnsavedChanges = true;
        LoadActiveItemState();
    }

    private static void CommitWorkbenchItemResult(WorkbenchImageItem item)
    {
        // Derived outputs are cleared on every commit because they were made from the previous
        // image.
        InvalidateDerivedOutputs(item);
        item.HasChanges = true;
        item.RefreshPreview();
    }

    private async void BatchApplySettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_saveInProgress)
            return;

        CancelPendingPreviewRender();
        // The active item's pending edits are stored first so the batch reads its current values.
        SaveActiveItemState();
        var items = GetCheckedItems();
        if (items.Count == 0)
        {
            SetWorkbenchStatus("ImageWorkbench.SelectImagesFirst");
            return;
        }

        // Edit settings are read once for the whole batch; background-removal values are read from
        // the controls for each item.
        var settings = GetCurrentEditSettings();
        await ProcessItemsAsync(items, async (item, cancellationToken) =>
        {
            if (SelectedWorkbenchTab == ImageWorkbenchTab.BackgroundRemoval)
            {
                item.BackgroundRemovalEnabled = true;
                item.BackgroundTolerance = BackgroundToleranceSlider.Value;
                item.BackgroundFeather = (int)Math.Round(BackgroundFeatherSlider.Value);
                item.RemoveEnclosedBackground = RemoveEnclosedBackgroundCheckBox.IsChecked == true;
                item.UseCustomBackgroundColor = _useCustomBackgroundColor;
                item.CustomBackgroundColor = _customBackgroundColor;
                // Seed points are cleared on every item, and only the active item receives the
                // dialog's current seeds.
                item.BackgroundSeeds.Clear();
                if (ReferenceEquals(item, _activeItem))
                {
                    item.BackgroundSeeds.AddRange(_backgroundRemovalSeeds);
                }
            }
            else
            {
                item.EditSettings = settings;
            }
            await RenderWorkbenchItemAsync(item, cancellationToken);
            CommitWorkbenchItemResult(item);
        }, "ImageWorkbench.BatchApplied");
    }

    private async void ResetCurrentSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_activeItem == null || _saveInProgress)
            return;

        CancelPendingPreviewRender();
        await ProcessItemsAsync(new[] { _activeItem }, RestoreWorkbenchItemForSelectedTabAsync, "ImageWorkbench.Restored");
    }

    private async void BatchResetSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_saveInProgress)
            return;

        CancelPendingPreviewRender();
        var items = GetCheckedItems();
        if (items.Count == 0)
        {
            SetWorkbenchStatus("ImageWorkbench.SelectImagesFirst");
            return;
        }

        await ProcessItemsAsync(items, RestoreWorkbenchItemForSelectedTabAsync, "ImageWorkbench.BatchRestored");
    }

    private void CancelPendingPreviewRender()
    {
        _renderDebounceTimer.Stop();
        _renderCancellation?.Cancel();
        _renderCancellation = null;
        // Stops the debounce timer, cancels the running render, advances the generation counter
        // and clears the pending apply and mark-changes flags.
        Interlocked.Increment(ref _renderGeneration);
        _isRendering = false;
        _applyAfterRender = false;
        _renderShouldMarkChanges = false;
        _renderPreserveActualSize = true;
    }

    private async Task RestoreWorkbenchItemForSelectedTabAsync(WorkbenchImageItem item, CancellationToken cancellationToken)
    {
        // Only the aspect owned by the selected tab is reset: crop returns to the full image,
        // background removal is switched off with a white custom colour and no seeds, and any
        // other tab gets all-zero edit settings.
        switch (SelectedWorkbenchTab)
        {
            case ImageWorkbenchTab.Crop:
                item.NormalizedCrop = new Rect(0, 0, 1, 1);
                break;
            case ImageWorkbenchTab.BackgroundRemoval:
                item.BackgroundRemovalEnabled = false;
                item.UseCustomBackgroundColor = false;
                item.CustomBackgroundColor = WinMedia.Colors.White;
                item.BackgroundSeeds.Clear();
                break;
            default:
                item.EditSettings = new ImageEditProcessor.Settings(0, 0, 0, 0, 0);
                break;
        }

        await RenderWorkbenchItemAsync(item, cancellationToken);
    }

    private IReadOnlyList<WorkbenchImageItem> GetListItems()
    {
        // On the GIF split tab only GIF items are listed, so checked and output items are limited
        // to GIFs there too.
        return SelectedWorkbenchTab == ImageWorkbenchTab.GifSplit
            ? _images.Where(item => item.IsGif).ToArray()
            : _images.ToArray();
    }

    private async Task RenderWorkbenchItemAsync(WorkbenchImageItem item, CancellationToken cancellationToken)
    {
        // The pixel work runs on the thread pool; the results are written back to the item after
        // the await.
        var rendered = await Task.Run(() =>
        {
            var edited = ImageEditProcessor.ApplyAdjustments(item.OriginalImage, item.EditSettings, cancellationToken);
            var adjusted = item.BackgroundRemovalEnabled
                ? BackgroundRemovalProcessor.Apply(
                    edited,
                    item.BackgroundTolerance,
                    item.BackgroundFeather,
                    item.RemoveEnclosedBackground,
                    item.BackgroundSeeds,
                    item.UseCustomBackgroundColor ? item.CustomBackgroundColor : (WinMedia.Color?)null,
                    cancellationToken)
                : edited;
            // The crop is taken from the adjusted image, so the crop always applies after
            // adjustments and background removal.
            return (adjusted, CreateCroppedOutput(adjusted, item.NormalizedCrop));
        }, cancellationToken);
        item.AdjustedPreview = rendered.adjusted;
        item.WorkingImage = rendered.Item2;
        InvalidateDerivedOutputs(item);
        // HasChanges is sticky: once true it stays true; otherwise it turns true when settings are
        // not identity, background removal is on, or the crop is not the full image.
        item.HasChanges = item.HasChanges || !item.EditSettings.IsIdentity || item.BackgroundRemovalEnabled || !IsFullCrop(item.NormalizedCrop);
        item.RefreshPreview();
    }

    private static void InvalidateDerivedOutputs(WorkbenchImageItem item)
    {
        // The SVG, OCR text and GIF frames are reset together with their flags so none of them
        // describes an older image.
        item.SvgContent = string.Empty;
        item.HasSvgOutput = false;
        item.RecognizedText = string.Empty;
        item.HasOcrOutput = false;
        item.GifFrames = Array.Empty<GifDecodedFrame>();
        item.HasGifSplitOutput = false;
    }

    private async Task ProcessItemsAsync(
        IReadOnlyList<WorkbenchImageItem> items,
        Func<WorkbenchImageItem, CancellationToken, Task> operation,
        string completedStatusKey)
    {
        // The flag stays raised for the whole run, so handlers that check _saveInProgress return
        // early until the finally block clears it.
        _saveInProgress = true;
        UpdateActionAvailability();
        using var cancellation = new CancellationTokenSource();
        try
        {
            // Items are processed one at a time in list order.
            foreach (var item in items)
                await operation(item, cancellation.Token);

            // The dialog reloads its state only when the active item was among those processed.
            if (_activeItem != null && items.Contains(_activeItem))
                LoadActiveItemState();
            // Unsaved changes are recomputed from every item, not only the processed ones.
            HasUnsavedChanges = _images.Any(item => item.HasChanges);
            SetWorkbenchStatus(completedStatusKey);
        }
        catch (Exception ex)
        {
            // A failure stops the run at that item; items already processed keep their new
            // results.
            AppLogService.Error("Batch image workbench operation failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.RenderFailed");
        }
        finally
        {
            _saveInProgress = false;
            UpdateActionAvailability();
        }
    }

    private IReadOnlyList<WorkbenchImageItem> GetCheckedItems()
    {
        // The active item's edits are saved first so its IsChecked and settings are current.
        SaveActiveItemState();
        return GetListItems().Where(item => item.IsChecked).ToArray();
    }

    private IReadOnlyList<WorkbenchImageItem> GetAllOutputItems()
    {
        SaveActiveItemState();
        return GetListItems().ToArray();
    }
}

internal static partial class WorkbenchPixelMath
{
    /// <summary>
    /// Cuts a width×height area into tiles row by row from the top, and within each row from the
    /// right edge leftwards, so any narrower remainder tile sits at the left edge and any shorter
    /// one in the bottom row. Example: 250x150 with 100x100 tiles gives, in order, x=150..250,
    /// 50..150, 0..50 for the top row, then the same columns at height 50. Callers clamp the sizes
    /// to at least 1, because a zero step would never advance either loop.
    /// </summary>
    internal static IReadOnlyList<(int X, int Y, int Width, int Height)> TilesFromTopRight(int sourceWidth, int sourceHeight, int requestedWidth, int requestedHeight)
    {
        var tiles = new List<(int X, int Y, int Width, int Height)>();
        for (var top = 0; top < sourceHeight; top += requestedHeight)
        {
            // The last row is shorter when the height is not a multiple of the tile height.
            var height = Math.Min(requestedHeight, sourceHeight - top);
            for (var right = sourceWidth; right > 0; right -= requestedWidth)
            {
                // When fewer than a tile width remains, x becomes 0 and the leftmost tile is only
                // as wide as what is left.
                var x = Math.Max(0, right - requestedWidth);
                tiles.Add((x, top, right - x, height));
            }
        }

        return tiles;
    }

    /// <summary>
    /// Finds the smallest pixel rectangle of Bgra32 pixels that differs from the border
    /// background. Returns null when no pixel counts as content, which the callers report as
    /// nothing to trim.
    /// </summary>
    internal static (int X, int Y, int Width, int Height)? FindContentBounds(byte[] pixels, int width, int height, int stride)
    {
        var transparentBorderPixels = 0;
        var opaqueBorderPixels = 0;
        var colorCounts = new int[16 * 16 * 16];
        void SampleBorder(int x, int y)
        {
            // Pixels are Bgra32: blue at offset 0, green at 1, red at 2, alpha at 3; alpha at or
            // below 12 counts as transparent.
            var offset = y * stride + x * 4;
            if (pixels[offset + 3] <= 12)
            {
                transparentBorderPixels++;
                return;
            }

            opaqueBorderPixels++;
            // Each opaque border colour goes into one of 4096 buckets built from the top four bits
            // of red, green and blue.
            var key = ((pixels[offset + 2] >> 4) << 8)
                | ((pixels[offset + 1] >> 4) << 4)
                | (pixels[offset] >> 4);
            colorCounts[key]++;
        }

        // The top and bottom rows are sampled first; the height check stops a one-row image from
        // sampling the same row twice.
        for (var x = 0; x < width; x++)
        {
            SampleBorder(x, 0);
            if (height > 1)
            {
                SampleBorder(x, height - 1);
            }
        }

        // The side columns skip the corner rows already sampled, and the width check stops a
        // one-column image from sampling the same column twice.
        for (var y = 1; y < height - 1; y++)
        {
            SampleBorder(0, y);
            if (width > 1)
            {
                SampleBorder(width - 1, y);
            }
        }

        // When the border is mostly transparent, any non-transparent pixel counts as content and
        // the colour test is not used.
        var detectTransparentContent = transparentBorderPixels > opaqueBorderPixels;
        var backgroundKey = 0;
        // The most frequent bucket is taken as background; ties keep the lower key, and with no
        // opaque border pixels key 0 remains.
        for (var key = 1; key < colorCounts.Length; key++)
        {
            if (colorCounts[key] > colorCounts[backgroundKey])
            {
                backgroundKey = key;
            }
        }

        // Each channel is rebuilt at the middle of its bucket. Example: red 200 falls in bucket
        // 200 >> 4 = 12, giving 12 × 16 + 8 = 200.
        var backgroundRed = (byte)(((backgroundKey >> 8) & 0x0F) * 16 + 8);
        var backgroundGreen = (byte)(((backgroundKey >> 4) & 0x0F) * 16 + 8);
        var backgroundBlue = (byte)(((backgroundKey & 0x0F) * 16) + 8);
        const int toleranceSquared = 1452;
        // The bounds start inverted, so right < left still holds after the scan when no content
        // pixel is found.
        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var x = 0; x < width; x++)
            {
                var offset = row + x * 4;
                var alpha = pixels[offset + 3];
                // In opaque mode a pixel is content only if it is not transparent and its squared
                // distance from the background colour is above toleranceSquared.
                var contentDetected = detectTransparentContent
                    ? alpha > 12
                    : alpha > 12 && ColorDistanceSquared(
                        pixels[offset + 2],
                        pixels[offset + 1],
                        pixels[offset],
                        backgroundRed,
                        backgroundGreen,
                        backgroundBlue) > toleranceSquared;
                if (!contentDetected)
                {
                    continue;
                }

                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        }

        // The bounds are inclusive, so the size adds one: content only in columns 10 to 19 gives
        // width 10.
        return right >= left && bottom >= top
            ? (left, top, right - left + 1, bottom - top + 1)
            : null;
    }

    private static int ColorDistanceSquared(byte red, byte green, byte blue, byte backgroundRed,
        byte backgroundGreen, byte backgroundBlue)
    {
        // Deltas are computed as ints, so negative differences square correctly and the sum cannot
        // overflow a byte.
        var redDelta = red - backgroundRed;
        var greenDelta = green - backgroundGreen;
        var blueDelta = blue - backgroundBlue;
        return redDelta * redDelta + greenDelta * greenDelta + blueDelta * blueDelta;
    }
}
