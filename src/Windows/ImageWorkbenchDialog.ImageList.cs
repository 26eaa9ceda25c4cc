/*
 * Handles the image list side of the workbench window: loading one image's saved state into the
 * window, importing images, removing and checking list entries, keyboard shortcuts, language
 * refresh, and the workflow buttons. Every import path (local files, material library, workspace
 * references, drag-and-drop) ends in ImportWorkbenchCandidatesAsync. That method filters and
 * de-duplicates the candidates, loads each file on the thread pool, appends it to _images and
 * passes the last one added to SelectWorkbenchItem. _saveInProgress is shared as a busy flag:
 * imports and workflow runs both return early while it is set. _isInitializing makes list
 * selection events and the trailing render in LoadActiveItemState stand down.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Windows {
    
    
    /// <summary>
    /// ImageWorkbenchDialog
    /// </summary>
    public partial class ImageWorkbenchDialog : System.Windows.Window {
        
        /// <summary>
        /// Copies the active item's images, crop, background-removal settings, edit settings, GIF
        /// frames and text results into the window's fields and controls; with no active item it
        /// does nothing.
        /// </summary>
        private void LoadActiveItemState() {
            if (_activeItem == null)
            {
                return;
            }

            // The previous value is saved and restored rather than cleared, so a call made while
            // an outer initialization is running leaves that outer state in effect; while it is
            // set, WorkbenchImageList_SelectionChanged ignores changes made below.
            bool wasInitializing = _isInitializing;
            _isInitializing = true;
            _originalImage = _activeItem.OriginalImage;
            _workingImage = _activeItem.WorkingImage;
            _adjustedPreview = _activeItem.AdjustedPreview;
            _normalizedCrop = _activeItem.NormalizedCrop;
            _draftCrop = _activeItem.DraftNormalizedCrop;
            _draftCropSplitTileWidth = _activeItem.DraftCropSplitTileWidth;
            _draftCropSplitTileHeight = _activeItem.DraftCropSplitTileHeight;
            _isCropSplitPreviewActive = _activeItem.HasDraftCropSplit;
            // With no draft crop split on the item, both tile size boxes fall back to 180.
            CropSplitWidthTextBox.Text = (_isCropSplitPreviewActive
                ? _draftCropSplitTileWidth
                : 180).ToString(CultureInfo.CurrentCulture);
            CropSplitHeightTextBox.Text = (_isCropSplitPreviewActive
                ? _draftCropSplitTileHeight
                : 180).ToString(CultureInfo.CurrentCulture);
            // The crop size boxes show the draft crop converted to pixels of the adjusted preview,
            // not of the original image.
            Int32Rect pixelCrop = ToPixelCrop(_draftCrop, _adjustedPreview.PixelWidth, _adjustedPreview.PixelHeight);
            CropWidthTextBox.Text = pixelCrop.Width.ToString(CultureInfo.CurrentCulture);
            CropHeightTextBox.Text = pixelCrop.Height.ToString(CultureInfo.CurrentCulture);
            // The aspect ratio choice is not stored per item and goes back to the first entry on
            // every switch.
            CropAspectRatioComboBox.SelectedIndex = 0;
            _isBackgroundRemovalEnabled = _activeItem.BackgroundRemovalEnabled;
            _useCustomBackgroundColor = _activeItem.UseCustomBackgroundColor;
            _customBackgroundColor = _activeItem.CustomBackgroundColor;
            _isBackgroundColorPicking = false;
            // Clearing and refilling keeps the window's own list instance, so later edits to
            // _backgroundRemovalSeeds do not change the item's list itself.
            _backgroundRemovalSeeds.Clear();
            _backgroundRemovalSeeds.AddRange(_activeItem.BackgroundSeeds);
            BackgroundToleranceSlider.Value = _activeItem.BackgroundTolerance;
            BackgroundFeatherSlider.Value = _activeItem.BackgroundFeather;
            RemoveEnclosedBackgroundCheckBox.IsChecked = _activeItem.RemoveEnclosedBackground;
            BackgroundColorModeComboBox.SelectedIndex = _useCustomBackgroundColor ? 1 : 0;
            UpdateBackgroundColorControls();
            SetEditSettings(_activeItem.EditSettings);
            // The unsaved flag covers every image in the list, not only the one being loaded.
            HasUnsavedChanges = _images.Any(item => item.HasChanges);
            EditOriginalPreviewImage.Source = _originalImage;
            EditPreviewImage.Source = _workingImage;
            CropPreviewImage.Source = _originalImage;
            CropResultPreviewImage.Source = CreateCroppedOutput(_adjustedPreview, _draftCrop);
            BackgroundOriginalPreviewImage.Source = _originalImage;
            BackgroundRemovalPreviewImage.Source = _workingImage;
            TextRecognitionPreviewImage.Source = _workingImage;
            SvgSourcePreviewImage.Source = _workingImage;
            // The frame collection is refilled in place rather than replaced, so the same
            // collection instance stays in use.
            _gifPreviewFrames.Clear();
            foreach (GifDecodedFrame frame in _activeItem.GifFrames)
            {
                _gifPreviewFrames.Add(frame);
            }

            OcrResultTextBox.Text = _activeItem.RecognizedText;
            SvgCodeTextBox.Text = _activeItem.SvgContent;
            // Crop and background-removal modes follow the selected tab, so switching items while
            // on another tab turns both modes off.
            SetCropMode(SelectedWorkbenchTab == ImageWorkbenchTab.Crop);
            SetBackgroundRemovalMode(SelectedWorkbenchTab == ImageWorkbenchTab.BackgroundRemoval);
            // Restored before the Update calls so they run with the caller's initialization state.
            _isInitializing = wasInitializing;
            UpdateCropVisuals();
            UpdateActionAvailability();
            UpdateImageListActions();
            // A render is queued only outside initialization and only when the item has
            // non-identity edits or background removal on; otherwise the stored working image is
            // shown as is.
            if (!wasInitializing && (!_activeItem.EditSettings.IsIdentity || _activeItem.BackgroundRemovalEnabled))
            {
                QueueRender(preserveActualSize: false);
            }
        }

        /// <summary>
        /// Sliders run 0 to 100 with 50 as neutral; hue spans ±180 degrees, the other three ±100,
        /// and sharpen is passed through. Example: hue slider 75 gives (75 − 50) × 3.6 = 90
        /// degrees; brightness 20 gives (20 − 50) × 2 = −60.
        /// </summary>
        private ImageEditProcessor.Settings GetCurrentEditSettings() {
            return new ImageEditProcessor.Settings(
                (HueSlider.Value - 50d) * 3.6d,
                (SaturationSlider.Value - 50d) * 2d,
                (BrightnessSlider.Value - 50d) * 2d,
                (ContrastSlider.Value - 50d) * 2d,
                SharpenSlider.Value);
        }

        /// <summary>
        /// Inverse of GetCurrentEditSettings, clamped to the slider range. Example: 90 hue degrees
        /// gives 90 / 3.6 + 50 = 75; brightness 150 gives 125, which clamps to 100, so out-of-range
        /// settings do not round-trip.
        /// </summary>
        private void SetEditSettings(ImageEditProcessor.Settings settings) {
            HueSlider.Value = Math.Clamp(settings.HueDegrees / 3.6d + 50d, 0d, 100d);
            SaturationSlider.Value = Math.Clamp(settings.Saturation / 2d + 50d, 0d, 100d);
            BrightnessSlider.Value = Math.Clamp(settings.Brightness / 2d + 50d, 0d, 100d);
            ContrastSlider.Value = Math.Clamp(settings.Contrast / 2d + 50d, 0d, 100d);
            SharpenSlider.Value = Math.Clamp(settings.Sharpen, 0d, 100d);
        }

        public void RefreshTheme(AppThemeMode themeMode) {
            ThemeService.ApplyToWindow(this, themeMode);
        }

        /// <summary>
        /// The flag is set before Close so it is already in place when the closing events run.
        /// </summary>
        public void CloseDiscardingChanges() {
            _closeWithoutConfirmation = true;
            Close();
        }

        /// <summary>
        /// Throws on null. The prepared bitmap is passed as both images to ApplyRenderedImages,
        /// keeping the actual display size.
        /// </summary>
        public void SetWorkingImage(BitmapSource image) {
            ArgumentNullException.ThrowIfNull(image);

            BitmapSource preparedImage = ImageEditProcessor.PrepareSource(CreateStableBitmap(image));
            ApplyRenderedImages(preparedImage, preparedImage, preserveActualSize: true);
        }

        /// <summary>
        /// Frozen bitmaps are read-only and usable from any thread, which matters for images
        /// produced inside Task.Run; a source that is already frozen is returned unchanged, and a
        /// frame that cannot be frozen is returned unfrozen.
        /// </summary>
        private static BitmapSource CreateStableBitmap(BitmapSource source) {
            if (source.IsFrozen)
            {
                return source;
            }

            BitmapFrame frame = BitmapFrame.Create(source);
            if (frame.CanFreeze)
            {
                frame.Freeze();
            }

            return frame;
        }

        /// <summary>
        /// The language event may be raised off the UI thread; in that case the update is posted
        /// asynchronously to the dispatcher instead of running inline.
        /// </summary>
        private void OnLanguageChanged(AppLanguage language) {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ApplyLanguageToUi));
                return;
            }

            ApplyLanguageToUi();
        }

        /// <summary>
        /// The visual tree is relocalized first, then the workflow and image items, then the title,
        /// footer, status and crop visuals that are built from localized strings.
        /// </summary>
        private void ApplyLanguageToUi() {
            LocalizationService.ApplyToVisualTree(this, LocalizationService.CurrentLanguage);
            foreach (WorkbenchWorkflowItem workflow in _workflows)
            {
                workflow.RefreshLocalizedText();
            }

            foreach (WorkbenchImageItem image in _images)
            {
                image.RefreshLocalizedText();
            }

            UpdateWindowTitle();
            UpdateFooterForSelectedTab();
            UpdateStatusForCurrentState();
            UpdateCropVisuals();
        }

        /// <summary>
        /// Looks up a key in the current language.
        /// </summary>
        private string L(string key) {
            return LocalizationService.Get(key, LocalizationService.CurrentLanguage);
        }

        /// <summary>
        /// Ctrl shortcuts go through the buttons' click events so the same enabled checks and
        /// handlers apply as for a mouse click. Ctrl+Shift+S picks the save-and-create-references
        /// button. Plain Tab and Shift+Tab switch between the visible tabs.
        /// </summary>
        private void ImageWorkbenchDialog_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Ctrl+O and Ctrl+E act only when their button is enabled; otherwise the key is
                // left unhandled and falls through to the checks below.
                if (e.Key == Key.O && ChooseWorkbenchImagesButton.IsEnabled)
                {
                    ChooseWorkbenchImagesButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.E && ExportWorkbenchButton.IsEnabled)
                {
                    ExportWorkbenchButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.S)
                {
                    Button saveButton = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                        ? SaveAndCreateReferencesButton
                        : SaveWorkbenchButton;
                    if (saveButton.IsEnabled)
                    {
                        saveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        e.Handled = true;
                    }

                    // Ctrl+S returns whether or not the chosen button is enabled, leaving the key
                    // unhandled when it is disabled.
                    return;
                }
            }

            // Plain Tab (or Shift+Tab) is taken over for switching tabs; Ctrl or Alt combinations
            // fall through so the TabControl's own Ctrl+Tab handling and other shortcuts still work.
            // Marking the key handled stops normal focus traversal, so Tab never moves keyboard
            // focus between controls anywhere in this window, text boxes included.
            if (e.Key == Key.Tab && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == 0)
            {
                e.Handled = true;
                int delta = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1;
                int count = WorkbenchTabs.Items.Count;
                // Adding the count before the modulo keeps the index non-negative when going back
                // from the first tab; collapsed tabs are stepped over, and with no selection (-1)
                // Tab starts from the first tab.
                int index = WorkbenchTabs.SelectedIndex;
                for (int step = 0; step < count; step++)
                {
                    // Example with four tabs: going back from index 0 gives (0 − 1 + 4) % 4 = 3,
                    // and forward from no selection gives (−1 + 1 + 4) % 4 = 0. If no tab is
                    // visible, the loop ends after one full circle without changing the selection.
                    index = (index + delta + count) % count;
                    if (WorkbenchTabs.Items[index] is TabItem { Visibility: Visibility.Visible })
                    {
                        WorkbenchTabs.SelectedIndex = index;
                        break;
                    }
                }

                return;
            }

            // Escape closes the window whatever the modifiers, since the Ctrl branch returns only
            // for O, E and S.
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The import source dialog is modal; cancelling it or any source value not listed imports
        /// nothing.
        /// </summary>
        private async void ChooseWorkbenchImagesButton_Click(object sender, RoutedEventArgs e) {
            ImageWorkbenchImportSourceDialog sourceDialog = new();
            WindowBoundsService.PrepareDialog(sourceDialog, this);
            if (sourceDialog.ShowDialog() != true)
            {
                return;
            }

            switch (sourceDialog.SelectedSource)
            {
                case ImageWorkbenchImportSource.Local:
                    await ImportWorkbenchImagesFromLocalAsync();
                    break;
                case ImageWorkbenchImportSource.MaterialLibrary:
                    await ImportWorkbenchImagesFromMaterialLibraryAsync();
                    break;
                case ImageWorkbenchImportSource.Workspace:
                    await ImportWorkbenchImagesFromWorkspaceAsync();
                    break;
            }
        }

        /// <summary>
        /// On the GIF split tab the file filter offers only .gif files; otherwise it offers all
        /// listed image types. Multiple files can be chosen.
        /// </summary>
        private async Task ImportWorkbenchImagesFromLocalAsync() {
            bool gifSplit = SelectedWorkbenchTab == ImageWorkbenchTab.GifSplit;
            Microsoft.Win32.OpenFileDialog dialog = new() {
                Title = L("ImageWorkbench.ChooseImages"),
                Filter = gifSplit
                    ? "GIF (*.gif)|*.gif"
                    : "Images (*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.gif;*.tif;*.tiff",
                Multiselect = true,
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) == true)
            {
                await ImportWorkbenchFilesAsync(dialog.FileNames);
            }
        }

        private async Task ImportWorkbenchImagesFromMaterialLibraryAsync() {
            MaterialLibraryPickerWindow picker = new();
            WindowBoundsService.PrepareDialog(picker, this);
            if (picker.ShowDialog() == true)
            {
                await ImportWorkbenchFilesAsync(picker.SelectedImagePaths);
            }
        }

        /// <summary>
        /// A missing provider counts as no references. Text boxes, blank paths, missing files and
        /// unsupported extensions are dropped, and on the GIF split tab only .gif files remain.
        /// </summary>
        private async Task ImportWorkbenchImagesFromWorkspaceAsync() {
            IEnumerable<WorkspaceReferenceState> imageReferences =
                (WorkspaceReferenceProvider?.Invoke() ?? Array.Empty<WorkspaceReferenceState>())
                .Where(item => !item.IsTextBox
                    && !string.IsNullOrWhiteSpace(item.SourcePath)
                    && File.Exists(item.SourcePath)
                    && SupportedImageExtensions.Contains(Path.GetExtension(item.SourcePath))
                    && (SelectedWorkbenchTab != ImageWorkbenchTab.GifSplit
                        || string.Equals(Path.GetExtension(item.SourcePath), ".gif", StringComparison.OrdinalIgnoreCase)));
            // The reference list is materialized before the picker opens, so the picker gets a
            // fixed snapshot.
            WorkspaceImagePickerWindow picker = new(imageReferences.ToArray());
            WindowBoundsService.PrepareDialog(picker, this);
            if (picker.ShowDialog() != true)
            {
                return;
            }

            // Chosen references keep their id, which ImportWorkbenchCandidatesAsync uses for
            // duplicate detection instead of the path.
            await ImportWorkbenchCandidatesAsync(picker.SelectedReferences
                .Select(reference => new WorkbenchImportCandidate(reference.SourcePath, reference.Id)));
        }

        /// <summary>
        /// Only file drops are accepted, shown with the copy effect; any other data gets no effect.
        /// </summary>
        private void WorkbenchImageList_DragEnter(object sender, DragEventArgs e) {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private async void WorkbenchImageList_Drop(object sender, DragEventArgs e) {
            // Drops whose data is not a string array of paths import nothing.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                await ImportWorkbenchFilesAsync(files);
            }

            e.Handled = true;
        }

        private Task ImportWorkbenchFilesAsync(IEnumerable<string> files) {
            // Paths from files carry no reference id, so they are de-duplicated by path alone.
            return ImportWorkbenchCandidatesAsync(files.Select(path => new WorkbenchImportCandidate(path, null)));
        }

        /// <summary>
        /// Candidates go through the same file checks as the workspace picker, because the files
        /// can change between listing and import.
        /// </summary>
        private async Task ImportWorkbenchCandidatesAsync(IEnumerable<WorkbenchImportCandidate> candidates) {
            if (_saveInProgress)
            {
                return;
            }

            // Within one batch, paths are grouped case-insensitively and the first of each group
            // is kept. Against the existing list, a candidate with a reference id is a duplicate
            // if an item has the same id; one without an id is a duplicate only of an item that
            // also has no id and the same path. So a workspace reference and a local import of the
            // same file can both be listed.
            WorkbenchImportCandidate[] pending = candidates
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Path)
                    && File.Exists(candidate.Path)
                    && SupportedImageExtensions.Contains(Path.GetExtension(candidate.Path))
                    && (SelectedWorkbenchTab != ImageWorkbenchTab.GifSplit
                        || string.Equals(Path.GetExtension(candidate.Path), ".gif", StringComparison.OrdinalIgnoreCase)))
                .GroupBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Where(candidate => !_images.Any(item =>
                    (!string.IsNullOrWhiteSpace(candidate.ReferenceId)
                        && string.Equals(item.ReferenceId, candidate.ReferenceId, StringComparison.OrdinalIgnoreCase))
                    || (string.IsNullOrWhiteSpace(candidate.ReferenceId)
                        && string.IsNullOrWhiteSpace(item.ReferenceId)
                        && string.Equals(item.SourcePath, candidate.Path, StringComparison.OrdinalIgnoreCase))))
                .ToArray();
            if (pending.Length == 0)
            {
                SetWorkbenchStatus("ImageWorkbench.NoImagesImported");
                return;
            }

            // The busy flag is set for the whole import so a second import or a workflow run
            // started meanwhile returns at once.
            _saveInProgress = true;
            UpdateActionAvailability();
            WorkbenchImageItem? lastAdded = null;
            int failed = 0;
            try
            {
                for (int index = 0; index < pending.Length; index++)
                {
                    WorkbenchImportCandidate candidate = pending[index];
                    // Progress is shown one-based, for example "3 of 5" while the third file
                    // loads.
                    WorkbenchStatusText.Text = string.Format(
                        CultureInfo.CurrentCulture,
                        L("ImageWorkbench.ImportingImagesFormat"),
                        index + 1,
                        pending.Length);
                    WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
                    // Files are decoded on the thread pool; a null result counts as a failure and
                    // the file is skipped.
                    BitmapSource? loaded = await Task.Run(() => ImageFileService.TryLoadBitmapSourceFromFile(candidate.Path));
                    if (loaded == null)
                    {
                        failed++;
                        continue;
                    }

                    BitmapSource prepared = ImageEditProcessor.PrepareSource(CreateStableBitmap(loaded));
                    // The original, working and preview images start as the same prepared bitmap;
                    // the id is a GUID without dashes, and the name gets the one-based position
                    // the item will take.
                    lastAdded = new WorkbenchImageItem {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = ResolveWorkbenchItemName(candidate.Path, _images.Count + 1),
                        ReferenceId = candidate.ReferenceId,
                        SourcePath = candidate.Path,
                        OriginalImage = prepared,
                        WorkingImage = prepared,
                        AdjustedPreview = prepared
                    };
                    _images.Add(lastAdded);
                }
            }
            finally
            {
                // Clearing the flag and selecting in finally keeps the window usable if a load
                // throws part way; only the last image added is selected.
                _saveInProgress = false;
                if (lastAdded != null)
                {
                    SelectWorkbenchItem(lastAdded);
                }

                UpdateImageListActions();
                UpdateActionAvailability();
            }

            // Reports successes and failures; for example 5 pending with 2 failed shows 3 and 2.
            // This line is not reached if the loop threw.
            WorkbenchStatusText.Text = string.Format(
                CultureInfo.CurrentCulture,
                L("ImageWorkbench.ImportCompletedFormat"),
                pending.Length - failed,
                failed);
            WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
        }

        private void WorkbenchImageList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Selection changes caused while loading item state are ignored; a selection that is
            // not an image item is ignored too.
            if (_isInitializing)
            {
                return;
            }

            if (WorkbenchImageList.SelectedItem is WorkbenchImageItem item)
            {
                SelectWorkbenchItem(item);
            }
        }

        private void ClearWorkbenchImagesButton_Click(object sender, RoutedEventArgs e) {
            // Acts on the checked images, not on the highlighted list entry.
            WorkbenchImageItem[] selected = _images.Where(item => item.IsChecked).ToArray();
            if (selected.Length == 0)
            {
                SetWorkbenchStatus("ImageWorkbench.SelectImagesFirst");
                return;
            }

            // Confirmation is asked only when at least one checked image has changes; cancelling
            // removes nothing.
            if (selected.Any(item => item.HasChanges)
                && !AppDialogService.ShowConfirm(
                    this,
                    L("ImageWorkbench.DiscardTitle"),
                    L("ImageWorkbench.DeleteSelectedMessage"),
                    L("ImageWorkbench.DeleteSelected"),
                    L("Buttons.Cancel"),
                    true))
            {
                return;
            }

            // The pending render is cancelled before removal so it cannot finish against an item
            // that is no longer listed.
            CancelPendingPreviewRender();
            // Decided before the loop, since the removal below would make the check impossible
            // afterwards.
            bool clearingActiveItem = _activeItem != null && selected.Contains(_activeItem);
            foreach (WorkbenchImageItem item in selected)
            {
                _images.Remove(item);
            }

            if (clearingActiveItem)
            {
                _activeItem = null;
                // The first remaining list item takes over; with none left every preview and text
                // result is blanked.
                WorkbenchImageItem? next = GetListItems().FirstOrDefault();
                if (next != null)
                {
                    SelectWorkbenchItem(next);
                }
                else
                {
                    WorkbenchImageList.SelectedItem = null;
                    EditOriginalPreviewImage.Source = null;
                    EditPreviewImage.Source = null;
                    CropPreviewImage.Source = null;
                    CropResultPreviewImage.Source = null;
                    BackgroundOriginalPreviewImage.Source = null;
                    BackgroundRemovalPreviewImage.Source = null;
                    TextRecognitionPreviewImage.Source = null;
                    SvgSourcePreviewImage.Source = null;
                    OcrResultTextBox.Text = string.Empty;
                    SvgCodeTextBox.Text = string.Empty;
                    _gifPreviewFrames.Clear();
                }
            }

            HasUnsavedChanges = _images.Any(item => item.HasChanges);
            UpdateImageListActions();
            UpdateActionAvailability();
        }

        private void RemoveWorkbenchImageButton_Click(object sender, RoutedEventArgs e) {
            // Each row's remove button carries its image as CommandParameter; removal here asks no
            // confirmation even when the image has changes.
            if (sender is not Button { CommandParameter: WorkbenchImageItem item })
            {
                return;
            }

            CancelPendingPreviewRender();
            bool removingActiveItem = ReferenceEquals(item, _activeItem);
            _images.Remove(item);
            if (removingActiveItem)
            {
                _activeItem = null;
                WorkbenchImageItem? next = GetListItems().FirstOrDefault();
                if (next != null)
                {
                    SelectWorkbenchItem(next);
                }
                else
                {
                    WorkbenchImageList.SelectedItem = null;
                    EditOriginalPreviewImage.Source = null;
                    EditPreviewImage.Source = null;
                    CropPreviewImage.Source = null;
                    CropResultPreviewImage.Source = null;
                    BackgroundOriginalPreviewImage.Source = null;
                    BackgroundRemovalPreviewImage.Source = null;
                    TextRecognitionPreviewImage.Source = null;
                    SvgSourcePreviewImage.Source = null;
                    OcrResultTextBox.Text = string.Empty;
                    SvgCodeTextBox.Text = string.Empty;
                    _gifPreviewFrames.Clear();
                }
            }

            HasUnsavedChanges = _images.Any(image => image.HasChanges);
            UpdateImageListActions();
            UpdateActionAvailability();
            // Marking the click handled stops it bubbling further up the element tree.
            e.Handled = true;
        }

        private void SelectAllWorkbenchImagesButton_Click(object sender, RoutedEventArgs e) {
            // Only the items returned by GetListItems are checked.
            foreach (WorkbenchImageItem item in GetListItems())
            {
                item.IsChecked = true;
            }

            UpdateImageListActions();
        }

        private void UnselectAllWorkbenchImagesButton_Click(object sender, RoutedEventArgs e) {
            foreach (WorkbenchImageItem item in GetListItems())
            {
                item.IsChecked = false;
            }

            UpdateImageListActions();
        }

        private void WorkbenchImageCheckBox_Click(object sender, RoutedEventArgs e) {
            UpdateImageListActions();
        }

        private void PinWorkflowButton_Click(object sender, RoutedEventArgs e) {
            if (sender is not Button { CommandParameter: WorkbenchWorkflowItem item })
            {
                return;
            }

            // The pin flag is toggled even when the item is not found in the collection; in that
            // case it is not moved.
            item.IsPinned = !item.IsPinned;
            int oldIndex = _workflows.IndexOf(item);
            if (oldIndex < 0)
            {
                return;
            }

            // Pinned items go to the front and unpinned ones to the end. Example: with four
            // workflows, unpinning the item at index 0 moves it to index 3.
            int newIndex = item.IsPinned ? 0 : Math.Max(0, _workflows.Count - 1);
            if (oldIndex != newIndex)
            {
                _workflows.Move(oldIndex, newIndex);
            }
        }

        private void EditWorkflowButton_Click(object sender, RoutedEventArgs e) {
            if (sender is not Button { CommandParameter: WorkbenchWorkflowItem item })
            {
                return;
            }

            WorkflowSettingsDialog dialog = new(item);
            WindowBoundsService.PrepareDialog(dialog, this);
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Values are copied back only when the dialog is accepted; cancelling leaves the
            // workflow unchanged.
            item.BackgroundColorHex = dialog.BackgroundColorHex;
            item.TileWidth = dialog.TileWidth;
            item.TileHeight = dialog.TileHeight;
            item.FrameDelayMilliseconds = dialog.FrameDelayMilliseconds;
            item.Loop = dialog.Loop;
        }

        private void DeleteWorkflowButton_Click(object sender, RoutedEventArgs e) {
            // Workflows are deleted without confirmation.
            if (sender is Button { CommandParameter: WorkbenchWorkflowItem item })
            {
                _workflows.Remove(item);
            }
        }

        private async void RunWorkflowButton_Click(object sender, RoutedEventArgs e) {
            // Does nothing while an import or save holds the busy flag.
            if (_saveInProgress || sender is not Button { CommandParameter: WorkbenchWorkflowItem workflow })
            {
                return;
            }

            IReadOnlyList<WorkbenchImageItem> items = GetCheckedItems();
            if (items.Count == 0)
            {
                // The status tells apart an empty list and a list with nothing checked.
                SetWorkbenchStatus(_images.Count == 0 ? "ImageWorkbench.ImportImagesFirst" : "ImageWorkbench.SelectImagesFirst");
                return;
            }

            // Workflow kinds other than the two listed do nothing.
            switch (workflow.Kind)
            {
                case WorkbenchWorkflowKind.TransparentTrim:
                    await RunTransparentTrimWorkflowAsync(workflow, items);
                    break;
                case WorkbenchWorkflowKind.SpriteSheetToGif:
                    await RunSpriteSheetGifWorkflowAsync(workflow, items);
                    break;
            }
        }
    }
}
