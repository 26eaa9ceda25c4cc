/*
 * Runs the workbench's batch workflows, handles its window and tab lifecycle, and drives the crop,
 * background-removal and adjustment controls. The two workflow runners check their settings, ask
 * for a ZIP path, build every output, and only then write the archive through
 * WriteWorkflowZipAtomically. While they run, _saveInProgress is set, and OnClosing uses it to
 * block closing the window. The interactive handlers share flags such as _isInitializing,
 * _isBackgroundRemovalEnabled and _useCustomBackgroundColor, along with the seed list and the
 * normalized crop. Most of them end by calling QueueRender, which performs the actual re-render.
 */
using System.IO;
using PhotoAny.Models;
using PhotoAny.Services;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoAny.Windows;

public partial class ImageWorkbenchDialog
{
    /// <summary>
    /// Removes the background from each item, trims transparent margins and packs the PNG results
    /// into one ZIP. If any item fails, the exception skips the ZIP write, so no partial archive is
    /// written. The color is checked before the save dialog opens, so a bad setting never prompts
    /// for a path.
    /// </summary>
    private async Task RunTransparentTrimWorkflowAsync(WorkbenchWorkflowItem workflow, IReadOnlyList<WorkbenchImageItem> items)
    {
        if (!TryParseWorkflowColor(workflow.BackgroundColorHex, out var backgroundColor))
        {
            SetWorkbenchStatus("ImageWorkbench.WorkflowInvalidColor");
            return;
        }

        var dialog = CreateWorkflowZipDialog("transparent-trim");
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Set before any await so OnClosing refuses to close the window while the work is running,
        // and cleared in finally on every path.
        _saveInProgress = true;
        UpdateActionAvailability();
        SetWorkbenchStatus("ImageWorkbench.WorkflowRunning");
        try
        {
            // All per-item processing runs on a thread-pool thread. Each result is kept as encoded
            // bytes, so the archive step needs no bitmap access.
            var outputs = await Task.Run(() =>
            {
                var generatedOutputs = new List<(string Name, byte[] Content)>(items.Count);
                for (var index = 0; index < items.Count; index++)
                {
                    var source = CreateStableBitmap(items[index].WorkingImage);
                    // The seed list is empty, so no clicked seed points take part in batch
                    // removal. The color comes from the workflow setting, not from the dialog's
                    // interactive state.
                    var processed = BackgroundRemovalProcessor.Apply(
                        source,
                        DefaultBackgroundTolerance,
                        1,
                        true,
                        Array.Empty<BackgroundRemovalProcessor.Seed>(),
                        backgroundColor,
                        CancellationToken.None);
                    var trimmed = TrimTransparentImage(processed);
                    // A result with no visible pixels throws here, which stops the whole workflow
                    // instead of archiving a blank PNG.
                    EnsureWorkflowBitmapHasContent(trimmed, items[index].Name);
                    var baseName = SanitizeArchiveName(Path.GetFileNameWithoutExtension(items[index].Name));
                    // Entry names get a one-based, zero-padded prefix: item 0 named "cat.jpg"
                    // becomes "01_cat.png". The prefix keeps names unique when two items share a
                    // base name and preserves list order. From the hundredth item on, the prefix
                    // has three digits.
                    generatedOutputs.Add(($"{index + 1:00}_{baseName}.png", EncodeBitmap(trimmed, ".png")));
                }

                return generatedOutputs;
            });
            await Task.Run(() => WriteWorkflowZipAtomically(dialog.FileName, outputs));
            SetWorkbenchStatus("ImageWorkbench.WorkflowDownloaded");
        }
        catch (Exception exception)
        {
            PhotoAny.Services.AppLogService.Error("Transparent trim workflow failed.", exception);
            SetWorkbenchStatus("ImageWorkbench.WorkflowFailed");
        }
        finally
        {
            _saveInProgress = false;
            UpdateActionAvailability();
        }
    }

    /// <summary>
    /// Cuts each item into tiles in reading order and turns them into an animated GIF. The GIFs are
    /// written to a private temporary folder, then read back, checked and zipped. Delays under 10
    /// ms are rejected, and larger values are capped at 60,000 ms.
    /// </summary>
    private async Task RunSpriteSheetGifWorkflowAsync(WorkbenchWorkflowItem workflow, IReadOnlyList<WorkbenchImageItem> items)
    {
        if (!int.TryParse(workflow.TileWidth, NumberStyles.Integer, CultureInfo.CurrentCulture, out var tileWidth)
            || !int.TryParse(workflow.TileHeight, NumberStyles.Integer, CultureInfo.CurrentCulture, out var tileHeight)
            || !int.TryParse(workflow.FrameDelayMilliseconds, NumberStyles.Integer, CultureInfo.CurrentCulture, out var delay)
            || tileWidth <= 0
            || tileHeight <= 0
            || delay < 10)
        {
            SetWorkbenchStatus("ImageWorkbench.WorkflowInvalidGifSettings");
            return;
        }

        // Only the upper bound changes anything here: 100000 becomes 60000, while 120 stays 120.
        delay = Math.Clamp(delay, 10, 60_000);
        var dialog = CreateWorkflowZipDialog("sprite-sheet-gif");
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The folder is created only after the dialog is accepted, so cancelling leaves nothing to
        // clean up. The GUID keeps concurrent runs apart.
        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "PhotoAny-workflow-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryDirectory);
        _saveInProgress = true;
        UpdateActionAvailability();
        SetWorkbenchStatus("ImageWorkbench.WorkflowRunning");
        try
        {
            var generatedFiles = new List<(string Path, string Name)>();
            for (var index = 0; index < items.Count; index++)
            {
                var source = items[index].WorkingImage;
                // WPF only allows a Freezable to be used from another thread once it is frozen. An
                // unfrozen source is therefore cloned and frozen before it is handed to Task.Run.
                if (!source.IsFrozen)
                {
                    source = source.Clone();
                    source.Freeze();
                }

                // Tiling runs on the thread pool for each item in turn; the GIF encoding itself is
                // awaited from this context.
                var frames = await Task.Run(() => CreateTilesLeftToRightTopToBottom(source, tileWidth, tileHeight));
                var baseName = SanitizeArchiveName(Path.GetFileNameWithoutExtension(items[index].Name));
                var gifPath = Path.Combine(temporaryDirectory, $"{index + 1:00}_{baseName}.gif");
                await GifProcessingService.CreateAsync(frames, gifPath, delay, workflow.Loop);
                generatedFiles.Add((gifPath, Path.GetFileName(gifPath)));
            }

            await Task.Run(() =>
            {
                var outputs = generatedFiles.Select(generated =>
                {
                    var bytes = File.ReadAllBytes(generated.Path);
                    // A file shorter than 14 bytes or not starting with the ASCII letters "GIF" is
                    // rejected, which aborts the ZIP write.
                    if (bytes.Length < 14 || bytes[0] != (byte)'G' || bytes[1] != (byte)'I' || bytes[2] != (byte)'F')
                    {
                        throw new InvalidDataException("Workflow generated an invalid GIF: " + generated.Name);
                    }

                    return (generated.Name, bytes);
                }).ToArray();
                WriteWorkflowZipAtomically(dialog.FileName, outputs);
            });
            SetWorkbenchStatus("ImageWorkbench.WorkflowDownloaded");
        }
        catch (Exception exception)
        {
            AppLogService.Error("Sprite sheet GIF workflow failed.", exception);
            SetWorkbenchStatus("ImageWorkbench.WorkflowFailed");
        }
        finally
        {
            // Cleanup deletes only the top-level files, then the folder itself. Any failure is
            // logged and swallowed so that it cannot hide the workflow's own status or skip
            // resetting _saveInProgress.
            try
            {
                foreach (var file in Directory.EnumerateFiles(temporaryDirectory))
                {
                    File.Delete(file);
                }
                Directory.Delete(temporaryDirectory);
            }
            catch (Exception exception)
            {
                PhotoAny.Services.AppLogService.Error("Cleaning workflow temporary files failed.", exception);
            }

            _saveInProgress = false;
            UpdateActionAvailability();
        }
    }

    /// <summary>
    /// Proposes a name made of the given prefix plus a local timestamp in yyyyMMdd_HHmmss form.
    /// AddExtension and DefaultExt append .zip when the user types a name without it.
    /// </summary>
    private Microsoft.Win32.SaveFileDialog CreateWorkflowZipDialog(string fileName)
    {
        return new Microsoft.Win32.SaveFileDialog
        {
            Title = L("ImageWorkbench.RunWorkflow"),
            FileName = $"{fileName}_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
            Filter = "ZIP (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true
        };
    }

    /// <summary>
    /// Accepts any string that WPF's ColorConverter can read once a leading '#' is ensured, so bare
    /// hex such as "FF8800" parses as "#FF8800". Null or blank text becomes "#", which fails. On
    /// any exception the method returns false with white as the output.
    /// </summary>
    private static bool TryParseWorkflowColor(string? text, out Color color)
    {
        try
        {
            var value = text?.Trim() ?? "";
            if (!value.StartsWith('#'))
            {
                value = "#" + value;
            }

            color = (Color)ColorConverter.ConvertFromString(value)!;
            return true;
        }
        catch
        {
            color = Colors.White;
            return false;
        }
    }

    /// <summary>
    /// Crops to the bounds found by FindContentBounds. When those bounds are empty or already cover
    /// the whole image, the source is returned as it is, with no extra CroppedBitmap.
    /// </summary>
    private static BitmapSource TrimTransparentImage(BitmapSource source)
    {
        var bounds = FindContentBounds(source);
        if (bounds.IsEmpty || (bounds.X == 0 && bounds.Y == 0 && bounds.Width == source.PixelWidth && bounds.Height == source.PixelHeight))
        {
            return source;
        }

        var cropped = new CroppedBitmap(source, bounds);
        // Freezing lets the cropped result be read on other threads; the encoding step runs on the
        // same worker thread.
        if (cropped.CanFreeze)
        {
            cropped.Freeze();
        }

        return cropped;
    }

    /// <summary>
    /// Wraps each rectangle from WorkbenchPixelMath as a frozen CroppedBitmap over the shared
    /// source. The tiles therefore hold no pixel copies until they are rendered.
    /// </summary>
    private static IReadOnlyList<BitmapSource> CreateTilesLeftToRightTopToBottom(BitmapSource source, int requestedWidth, int requestedHeight)
    {
        var tiles = new List<BitmapSource>();
        foreach (var (x, y, width, height) in WorkbenchPixelMath.TilesLeftToRightTopToBottom(source.PixelWidth, source.PixelHeight, requestedWidth, requestedHeight))
        {
            var tile = new CroppedBitmap(source, new Int32Rect(x, y, width, height));
            if (tile.CanFreeze)
            {
                tile.Freeze();
            }
            tiles.Add(tile);
        }

        return tiles;
    }

    /// <summary>
    /// Encodes through SaveBitmapToStream into memory. A zero-length result is treated as an error,
    /// so an empty entry never reaches the archive.
    /// </summary>
    private static byte[] EncodeBitmap(BitmapSource image, string extension)
    {
        using var stream = new MemoryStream();
        SaveBitmapToStream(image, stream, extension);
        var bytes = stream.ToArray();
        if (bytes.Length == 0)
        {
            throw new InvalidDataException("Workflow image encoder produced an empty payload.");
        }

        return bytes;
    }

    /// <summary>
    /// Converts the image with PrepareSource and reads it as 4 bytes per pixel, with alpha at
    /// offset 3 of each pixel. It returns as soon as any alpha byte is non-zero. For a 2x1 image
    /// the buffer is 8 bytes and alpha sits at indexes 3 and 7. The checked arithmetic throws on
    /// sizes that would overflow an int.
    /// </summary>
    private static void EnsureWorkflowBitmapHasContent(BitmapSource image, string itemName)
    {
        var prepared = ImageEditProcessor.PrepareSource(image);
        if (prepared.PixelWidth <= 0 || prepared.PixelHeight <= 0)
        {
            throw new InvalidDataException("Workflow produced invalid dimensions for " + itemName + ".");
        }

        var stride = checked(prepared.PixelWidth * 4);
        var pixels = new byte[checked(stride * prepared.PixelHeight)];
        prepared.CopyPixels(pixels, stride, 0);
        for (var alphaIndex = 3; alphaIndex < pixels.Length; alphaIndex += 4)
        {
            if (pixels[alphaIndex] > 0)
            {
                return;
            }
        }

        throw new InvalidDataException("Workflow produced a fully transparent image for " + itemName + ".");
    }

    /// <summary>
    /// Writes the archive to a hidden temporary file beside the target and then moves it over the
    /// target. A failure during writing therefore leaves any existing file at the target untouched.
    /// An empty output list, or any empty entry, is rejected before anything is created.
    /// </summary>
    private static void WriteWorkflowZipAtomically(string outputPath, IReadOnlyList<(string Name, byte[] Content)> outputs)
    {
        if (outputs.Count == 0 || outputs.Any(output => output.Content.Length == 0))
        {
            throw new InvalidDataException("Workflow did not generate any valid output files.");
        }

        var directory = Path.GetDirectoryName(outputPath)
            ?? throw new InvalidOperationException("The workflow output has no parent directory.");
        Directory.CreateDirectory(directory);
        // Placing the temporary file in the same directory as the target keeps the final move on
        // one volume. The GUID, combined with FileMode.CreateNew, means the file can never clash
        // with a leftover temporary file.
        var temporaryPath = Path.Combine(directory, "." + Path.GetFileName(outputPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Both using blocks end before the move, so the ZIP's central directory is flushed and
            // the file handle is released before the rename.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var output in outputs)
                {
                    using var entryStream = archive.CreateEntry(output.Name, CompressionLevel.Optimal).Open();
                    entryStream.Write(output.Content);
                }
            }

            File.Move(temporaryPath, outputPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this only deletes a
            // file that a failed write or move left behind.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Shows "checked of total" and enables the bulk buttons. With 3 items and 1 checked, all three
    /// buttons are enabled; with all 3 checked, Select All is disabled. It returns without changes
    /// while the count text element is null.
    /// </summary>
    private void UpdateImageListActions()
    {
        if (WorkbenchImageCountText == null)
        {
            return;
        }

        var items = GetListItems();
        var checkedCount = items.Count(item => item.IsChecked);
        WorkbenchImageCountText.Text = string.Format(
            CultureInfo.CurrentCulture,
            L("ImageWorkbench.SelectedCountFormat"),
            checkedCount,
            items.Count);
        ClearWorkbenchImagesButton.IsEnabled = checkedCount > 0;
        SelectAllWorkbenchImagesButton.IsEnabled = items.Count > 0 && checkedCount < items.Count;
        UnselectAllWorkbenchImagesButton.IsEnabled = checkedCount > 0;
    }

    /// <summary>
    /// Used as the list filter: on the GIF split tab only GIF items pass, and on any other tab
    /// every WorkbenchImageItem passes. Objects of any other type never pass.
    /// </summary>
    private bool ShouldShowWorkbenchItem(object item)
    {
        return item is WorkbenchImageItem workbenchItem && (SelectedWorkbenchTab != ImageWorkbenchTab.GifSplit || workbenchItem.IsGif);
    }

    private void UpdateWindowTitle()
    {
        if (WorkbenchTabs == null)
        {
            return;
        }

        Title = L("ImageWorkbench.Title");
    }

    /// <summary>
    /// Stops the debounce timers and cancels any background operations that are still running.
    /// Unsubscribing from the static LanguageChanged event matters because the static event would
    /// otherwise keep a reference to this closed window.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _renderDebounceTimer.Stop();
        _lineArtDebounceTimer.Stop();
        _renderCancellation?.Cancel();
        _renderCancellation = null;
        _ocrCancellation?.Cancel();
        _ocrCancellation?.Dispose();
        _ocrCancellation = null;
        _lineArtCancellation?.Cancel();
        _lineArtCancellation?.Dispose();
        _lineArtCancellation = null;
        _colorPaletteCancellation?.Cancel();
        _colorPaletteCancellation?.Dispose();
        _colorPaletteCancellation = null;
        _svgCancellation?.Cancel();
        _svgCancellation?.Dispose();
        _svgCancellation = null;
        LocalizationService.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// The order of checks matters. _closeWithoutConfirmation bypasses everything. A running
    /// workflow always blocks the close. The active item's state is saved before HasUnsavedChanges
    /// is read, so edits in progress are counted.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closeWithoutConfirmation)
        {
            return;
        }

        if (_saveInProgress)
        {
            e.Cancel = true;
            SetWorkbenchStatus("ImageWorkbench.OperationInProgress");
            return;
        }

        SaveActiveItemState();
        if (!HasUnsavedChanges)
        {
            return;
        }

        if (!AppDialogService.ShowConfirm(
                this,
                L("ImageWorkbench.DiscardTitle"),
                L("ImageWorkbench.DiscardMessage"),
                L("ImageWorkbench.DiscardButton"),
                L("Buttons.Cancel"),
                danger: true,
                364d))
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// SelectionChanged is a bubbling routed event, so selection changes in nested lists or combo
    /// boxes also reach this handler; the source check ignores them. The null check skips calls
    /// made before the status text exists.
    /// </summary>
    private void WorkbenchTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, WorkbenchTabs) || WorkbenchStatusText == null)
        {
            return;
        }

        var selectedTab = SelectedWorkbenchTab;
        // Reloads the active item's state only when the tab has really changed.
        if (_lastSelectedWorkbenchTab != selectedTab && _activeItem != null)
        {
            LoadActiveItemState();
        }

        _lastSelectedWorkbenchTab = selectedTab;
        UpdateWindowTitle();
        // Re-applies ShouldShowWorkbenchItem. If the active item is now hidden, for example a
        // non-GIF item on the GIF split tab, the first item from GetListItems is selected in its
        // place.
        _imageListView?.Refresh();
        if (_activeItem == null || !ShouldShowWorkbenchItem(_activeItem))
        {
            var firstVisibleItem = GetListItems().FirstOrDefault();
            if (firstVisibleItem != null)
            {
                SelectWorkbenchItem(firstVisibleItem);
            }
        }

        // Crop and background-removal overlays follow the tab: entering one tab turns its mode on
        // and turns the other off.
        SetCropMode(SelectedWorkbenchTab == ImageWorkbenchTab.Crop);
        SetBackgroundRemovalMode(SelectedWorkbenchTab == ImageWorkbenchTab.BackgroundRemoval);
        UpdateGifSplitEstimate();
        UpdateImageListActions();
        UpdateFooterForSelectedTab();
        UpdateStatusForCurrentState();
    }

    /// <summary>
    /// Does nothing when crop mode is already on. Otherwise it turns off background-removal mode
    /// first, so the two overlays are never active together.
    /// </summary>
    private void CropToolButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isCropModeActive)
        {
            return;
        }

        SetBackgroundRemovalMode(false);
        SetCropMode(true);
        // The crop overlay lives on the crop tab, so the tool opens it there.
        SelectTab(ImageWorkbenchTab.Crop);
    }

    /// <summary>
    /// Resets the draft crop to the committed _normalizedCrop and disables the edit controls while
    /// cropping. UpdateCropVisuals is queued at Loaded priority so that it runs after the layout
    /// pass that follows the overlay's visibility change.
    /// </summary>
    private void SetCropMode(bool isActive)
    {
        _isCropModeActive = isActive;
        if (isActive)
        {
            _draftCrop = _normalizedCrop;
        }
        else
        {
            _draftCrop = _normalizedCrop;
        }

        CropOverlayCanvas.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
        CropWindowDimmingOverlay.Visibility = Visibility.Collapsed;
        EditControlsPanel.IsEnabled = !isActive;
        ApplyToolButtonState(CropToolButton, isActive);
        UpdateEditPreviewSource();
        UpdateActionAvailability();
        Dispatcher.BeginInvoke(
            UpdateCropVisuals,
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void WorkbenchRootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateCropWindowDimmingGeometry();
    }

    private void UpdateCropWindowDimmingGeometry()
    {
        CropWindowDimmingOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Leaves crop mode if it is active, then turns on removal and queues a fresh render.
    /// </summary>
    private void BackgroundRemovalToolButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isCropModeActive)
        {
            SetCropMode(false);
        }

        _isBackgroundRemovalEnabled = true;
        SetBackgroundRemovalMode(true);
        QueueRender(refreshOutput: true);
    }

    private void SetBackgroundRemovalMode(bool isActive)
    {
        _isBackgroundRemovalModeActive = isActive;
        BackgroundRemovalOverlayCanvas.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
        UpdateEditPreviewSource();
        UpdateBackgroundRemovalMarkers();
    }

    /// <summary>
    /// While _isInitializing is set, for example during a reset, value changes neither re-enable
    /// removal nor queue renders. Events raised before the debounce timer exists are also ignored.
    /// </summary>
    private void BackgroundRemovalSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing || _renderDebounceTimer == null)
        {
            return;
        }

        _isBackgroundRemovalEnabled = true;
        QueueRender(refreshOutput: true);
    }

    private void BackgroundRemovalOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing || _renderDebounceTimer == null)
        {
            return;
        }

        _isBackgroundRemovalEnabled = true;
        QueueRender(refreshOutput: true);
    }

    /// <summary>
    /// Index 1 means a custom color, and any other index means the automatic mode. Leaving custom
    /// mode also ends color picking, so the overlay goes back to placing seeds.
    /// </summary>
    private void BackgroundColorModeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _useCustomBackgroundColor = BackgroundColorModeComboBox.SelectedIndex == 1;
        if (!_useCustomBackgroundColor)
        {
            _isBackgroundColorPicking = false;
        }

        UpdateBackgroundColorControls();
        if (!_isInitializing)
        {
            _isBackgroundRemovalEnabled = true;
            QueueRender(refreshOutput: true);
        }
    }

    /// <summary>
    /// Uses the Windows Forms color dialog, seeded with the current custom color. Only RGB is
    /// carried across in both directions, so the chosen color is always opaque.
    /// </summary>
    private void ChooseBackgroundColorButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = System.Drawing.Color.FromArgb(_customBackgroundColor.R, _customBackgroundColor.G, _customBackgroundColor.B)
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        _customBackgroundColor = Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
        _useCustomBackgroundColor = true;
        BackgroundColorModeComboBox.SelectedIndex = 1;
        _isBackgroundColorPicking = false;
        UpdateBackgroundColorControls();
        _isBackgroundRemovalEnabled = true;
        QueueRender(refreshOutput: true);
    }

    /// <summary>
    /// Toggles picking mode. While it is on, the next click on the overlay samples a color instead
    /// of adding a seed.
    /// </summary>
    private void PickBackgroundColorButton_Click(object sender, RoutedEventArgs e)
    {
        _useCustomBackgroundColor = true;
        BackgroundColorModeComboBox.SelectedIndex = 1;
        _isBackgroundColorPicking = !_isBackgroundColorPicking;
        UpdateBackgroundColorControls();
    }

    /// <summary>
    /// Returns early while any of the named elements is still null. The highlight uses resource
    /// references, so it follows theme changes. ClearValue returns the button to its style's
    /// defaults.
    /// </summary>
    private void UpdateBackgroundColorControls()
    {
        if (CustomBackgroundColorPanel == null || BackgroundColorSwatch == null
            || PickBackgroundColorButton == null || BackgroundRemovalOverlayCanvas == null)
        {
            return;
        }

        CustomBackgroundColorPanel.Visibility = _useCustomBackgroundColor ? Visibility.Visible : Visibility.Collapsed;
        BackgroundColorSwatch.Background = new SolidColorBrush(_customBackgroundColor);
        BackgroundRemovalOverlayCanvas.Cursor = _isBackgroundColorPicking ? System.Windows.Input.Cursors.Cross : System.Windows.Input.Cursors.Hand;
        if (_isBackgroundColorPicking)
        {
            PickBackgroundColorButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "BrandSoft");
            PickBackgroundColorButton.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "BrandBorder");
            PickBackgroundColorButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "BrandDark");
        }
        else
        {
            PickBackgroundColorButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            PickBackgroundColorButton.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            PickBackgroundColorButton.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
        }
    }

    /// <summary>
    /// Maps the click to 0..1 within the displayed image, then into whole-image coordinates through
    /// the crop rectangle. Example: crop X 0.2 with width 0.5 and a click at local X 0.4 gives 0.2
    /// + 0.4 × 0.5 = 0.4. Clicks outside the image are ignored.
    /// </summary>
    private void BackgroundRemovalOverlay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_isBackgroundRemovalModeActive)
        {
            return;
        }

        var imageRect = GetBackgroundDisplayedImageRect();
        var point = e.GetPosition(BackgroundRemovalOverlayCanvas);
        if (imageRect.IsEmpty || !imageRect.Contains(point))
        {
            return;
        }

        var localX = Math.Clamp((point.X - imageRect.X) / imageRect.Width, 0, 1);
        var localY = Math.Clamp((point.Y - imageRect.Y) / imageRect.Height, 0, 1);
        if (_isBackgroundColorPicking)
        {
            if (TrySampleOriginalColor(localX, localY, out var sampledColor))
            {
                _customBackgroundColor = sampledColor;
                _useCustomBackgroundColor = true;
                _isBackgroundColorPicking = false;
                BackgroundColorModeComboBox.SelectedIndex = 1;
                UpdateBackgroundColorControls();
                _isBackgroundRemovalEnabled = true;
                QueueRender(refreshOutput: true);
            }

            // In picking mode the click is always consumed, even if sampling fails, so it never
            // adds a seed.
            e.Handled = true;
            return;
        }

        _backgroundRemovalSeeds.Add(new BackgroundRemovalProcessor.Seed(
            _normalizedCrop.X + localX * _normalizedCrop.Width,
            _normalizedCrop.Y + localY * _normalizedCrop.Height));
        _isBackgroundRemovalEnabled = true;
        UpdateBackgroundRemovalMarkers();
        QueueRender(refreshOutput: true);
        e.Handled = true;
    }

    /// <summary>
    /// Samples one pixel of the original, uncropped image. The pixel bytes are read in blue, green,
    /// red order, and alpha is dropped. Example: normalized X 0.4 on a 201-pixel-wide image gives
    /// round(0.4 × 200) = 80. Clamping keeps indexes inside the image.
    /// </summary>
    private bool TrySampleOriginalColor(double localX, double localY, out Color color)
    {
        color = Colors.White;
        if (_originalImage.PixelWidth <= 0 || _originalImage.PixelHeight <= 0)
        {
            return false;
        }

        var sourceImage = ImageEditProcessor.PrepareSource(_originalImage);
        var normalizedX = _normalizedCrop.X + localX * _normalizedCrop.Width;
        var normalizedY = _normalizedCrop.Y + localY * _normalizedCrop.Height;
        var sampleX = Math.Clamp((int)Math.Round(normalizedX * Math.Max(0, sourceImage.PixelWidth - 1)), 0, Math.Max(0, sourceImage.PixelWidth - 1));
        var sampleY = Math.Clamp((int)Math.Round(normalizedY * Math.Max(0, sourceImage.PixelHeight - 1)), 0, Math.Max(0, sourceImage.PixelHeight - 1));
        var pixel = new byte[4];
        sourceImage.CopyPixels(new Int32Rect(sampleX, sampleY, 1, 1), pixel, 4, 0);
        color = Color.FromRgb(pixel[2], pixel[1], pixel[0]);
        return true;
    }

    /// <summary>
    /// _isInitializing stays set while controls are reset, so their change handlers skip queueing
    /// renders. After it is cleared, the mode is restored for the current tab and exactly one
    /// render is queued here.
    /// </summary>
    private void ResetBackgroundRemovalButton_Click(object sender, RoutedEventArgs e)
    {
        _isInitializing = true;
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
        _isInitializing = false;
        SetBackgroundRemovalMode(SelectedWorkbenchTab == ImageWorkbenchTab.BackgroundRemoval);
        QueueRender(refreshOutput: true);
    }

    /// <summary>
    /// Gives a selected tool button the same brand highlight that the color-pick button uses, and
    /// clears it otherwise.
    /// </summary>
    private static void ApplyToolButtonState(System.Windows.Controls.Button button, bool selected)
    {
        if (selected)
        {
            button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "BrandSoft");
            button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "BrandBorder");
            button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "BrandDark");
            return;
        }

        button.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
        button.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
        button.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
    }

    /// <summary>
    /// Adds a magnetic snap: while the slider is dragged with the left button held, a value within
    /// 2 of 50 but not already at 50 jumps to 50. For example, 51.5 snaps and 52.5 does not. The
    /// flag stops the nested ValueChanged raised by the snap from snapping again.
    /// </summary>
    private void AdjustmentSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isInitializing || _renderDebounceTimer == null)
        {
            return;
        }

        if (!_isApplyingMagneticSnap)
        {
            if (sender is System.Windows.Controls.Slider slider
                && System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed
                && slider.IsMouseCaptureWithin
                && Math.Abs(slider.Value - 50d) <= 2d
                && Math.Abs(slider.Value - 50d) > 0.01d)
            {
                _isApplyingMagneticSnap = true;
                slider.Value = 50d;
                _isApplyingMagneticSnap = false;
            }
        }

        QueueRender(refreshOutput: true);
    }
}

internal static partial class WorkbenchPixelMath
{
    /// <summary>
    /// Sprite sheet frames, read left to right and top to bottom. A tile larger than the sheet is
    /// clamped to the sheet size; edge tiles keep whatever is left over, so the last row and
    /// column can be smaller. Example: a 100x50 sheet with 32x32 tiles gives columns of width 32,
    /// 32, 32 and 4, and rows of height 32 and 18, which makes 8 frames.
    /// </summary>
    internal static IReadOnlyList<(int X, int Y, int Width, int Height)> TilesLeftToRightTopToBottom(int sourceWidth, int sourceHeight, int requestedWidth, int requestedHeight)
    {
        // Math.Clamp throws when its minimum is above its maximum, so a source with zero width or
        // height throws here instead of returning an empty list.
        var tileWidth = Math.Clamp(requestedWidth, 1, sourceWidth);
        var tileHeight = Math.Clamp(requestedHeight, 1, sourceHeight);
        var tiles = new List<(int X, int Y, int Width, int Height)>();
        // The outer loop walks rows and the inner loop walks columns, which gives reading order;
        // the step size is always at least 1.
        for (var y = 0; y < sourceHeight; y += tileHeight)
        {
            var height = Math.Min(tileHeight, sourceHeight - y);
            for (var x = 0; x < sourceWidth; x += tileWidth)
            {
                tiles.Add((x, y, Math.Min(tileWidth, sourceWidth - x), height));
            }
        }

        return tiles;
    }
}
