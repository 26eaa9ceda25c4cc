/*
 * Drives the image workbench's live preview. Slider and text-box edits queue a debounced render,
 * which snapshots the current settings on the UI thread, runs adjustments and optional background
 * removal on a worker thread, then crops the result and hands it to the preview images and the
 * active item. QueueRender and the timer tick share a generation counter and a cancellation
 * source, so a newer request makes any older result be discarded. The crop editor keeps a
 * normalised draft rectangle (0 to 1 of the uncropped adjusted image). Mouse drags, moves and
 * handle drags update that rectangle, and UpdateCropVisuals maps it back onto the overlay's
 * letterboxed display area, where seed markers and tile split guides are also drawn.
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
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PhotoAny.Services;
using Path = System.IO.Path;

namespace PhotoAny.Windows;

public partial class ImageWorkbenchDialog
{
    /// <summary>
    /// The button's Tag names the target slider and its CommandParameter holds an integer step. For
    /// example, value 98, step +5 and maximum 100 give Clamp(103, min, 100) = 100.
    /// </summary>
    private void AdjustmentStepButton_Click(object sender, RoutedEventArgs e)
    {
        // Any missing piece, such as a non-string Tag, an unknown element name or a non-integer
        // parameter, makes the click a no-op instead of throwing.
        if (sender is not Button { Tag: string targetName } button ||
            button.CommandParameter is not string deltaText ||
            FindName(targetName) is not Slider slider ||
            !double.TryParse(deltaText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var delta))
        {
            return;
        }

        slider.Value = Math.Clamp(
            Math.Round(slider.Value + delta),
            slider.Minimum,
            slider.Maximum);
    }

    private void AdjustmentValueTextBox_LostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            CommitAdjustmentValue(textBox);
        }
    }

    private void AdjustmentValueTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox textBox)
        {
            return;
        }

        // Commits on Enter without waiting for focus loss. Selecting all lets the user type the
        // next value straight away.
        CommitAdjustmentValue(textBox);
        textBox.SelectAll();
        // Marks Enter as handled so it goes no further along the route.
        e.Handled = true;
    }

    /// <summary>
    /// Writes typed text into the slider named by the text box's Tag. Out-of-range values are
    /// clamped and fractions are rounded to whole numbers.
    /// </summary>
    private void CommitAdjustmentValue(TextBox textBox)
    {
        if (textBox.Tag is not string targetName ||
            FindName(targetName) is not Slider slider)
        {
            return;
        }

        // Tries the current culture first, then the invariant culture. In a culture with a comma
        // decimal separator, "12.5" fails the first parse (Float allows no group separators) and
        // the invariant parse reads 12.5, which Math.Round's default to-even rounding turns into
        // 12.
        if ((double.TryParse(
                 textBox.Text,
                 NumberStyles.Float,
                 CultureInfo.CurrentCulture,
                 out var value) ||
             double.TryParse(
                 textBox.Text,
                 NumberStyles.Float,
                 CultureInfo.InvariantCulture,
                 out value)))
        {
            slider.Value = Math.Clamp(Math.Round(value), slider.Minimum, slider.Maximum);
        }

        // Refreshes the text from its binding source, so unparsable, rounded or clamped input is
        // replaced by the value actually stored. This also runs when parsing failed.
        textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
    }

    /// <summary>
    /// refreshOutput asks for the rendered result to mark the item changed; immediate renders now
    /// instead of after the debounce; preserveActualSize false lets the previews re-measure, as
    /// after switching items.
    /// </summary>
    private void QueueRender(bool refreshOutput = true, bool immediate = false, bool preserveActualSize = true)
    {
        // Stops the worker of any render still in flight; its Task.Run and the processors observe
        // this token.
        _renderCancellation?.Cancel();
        // Each request bumps the generation. A tick compares its captured value after the await to
        // tell whether a newer request arrived meanwhile.
        Interlocked.Increment(ref _renderGeneration);
        _renderFailed = false;
        // OR-ed so that, while several requests merge into one debounced render, any request
        // asking to mark changes is kept.
        _renderShouldMarkChanges |= refreshOutput;
        // AND-ed in for the same reason: one queued request to re-measure survives later calls
        // that would keep the size.
        _renderPreserveActualSize &= preserveActualSize;
        // Stays true until the render matching the latest generation finishes; see the finally
        // block in the tick.
        _isRendering = true;
        UpdateActionAvailability();
        WorkbenchStatusText.Text = L("ImageWorkbench.RenderingPreview");
        WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
        // The immediate path stops the pending timer and runs the tick synchronously up to its
        // first await, so the debounce is skipped.
        if (immediate)
        {
            _renderDebounceTimer.Stop();
            RenderDebounceTimer_Tick(this, EventArgs.Empty);
            return;
        }

        // Starting only when stopped means repeated calls don't restart the interval: the render
        // fires one interval after the first of a burst of calls, not after the last.
        if (!_renderDebounceTimer.IsEnabled)
        {
            _renderDebounceTimer.Start();
        }
    }

    private async void RenderDebounceTimer_Tick(object? sender, EventArgs e)
    {
        // One-shot per debounce: QueueRender restarts the timer when it is needed again.
        _renderDebounceTimer.Stop();
        var cancellation = new CancellationTokenSource();
        _renderCancellation = cancellation;
        // Read after QueueRender's increment. If the value differs once the await resumes, this
        // render is stale.
        var generation = Volatile.Read(ref _renderGeneration);
        // Every input is copied into locals on the UI thread, because the worker lambda below must
        // not touch controls or fields that later edits may change.
        var renderItem = _activeItem;
        var source = _originalImage;
        var crop = _normalizedCrop;
        var settings = GetCurrentEditSettings();
        var removeBackground = _isBackgroundRemovalEnabled;
        var backgroundTolerance = BackgroundToleranceSlider.Value;
        var backgroundFeather = (int)Math.Round(BackgroundFeatherSlider.Value);
        var removeEnclosedBackground =
            RemoveEnclosedBackgroundCheckBox.IsChecked == true;
        // Copied so that seeds added or removed during the render don't alter the list the worker
        // reads.
        var backgroundSeeds = _backgroundRemovalSeeds.ToArray();
        var selectedBackgroundColor = _useCustomBackgroundColor
            ? _customBackgroundColor
            : (Color?)null;
        var markChanges = _renderShouldMarkChanges;
        // Captured before the reset below, so this render honours flags merged by every request it
        // absorbed.
        var preserveActualSize = _renderPreserveActualSize;
        // Reset before awaiting so a render queued during this one starts with fresh flags.
        _renderShouldMarkChanges = false;
        _renderPreserveActualSize = true;

        try
        {
            // Adjustments run on the uncropped source; cropping happens afterwards on the UI
            // thread, so crop mode can still show the whole adjusted image.
            var adjusted = await Task.Run(() =>
            {
                var processed = Services.ImageEditProcessor.ApplyAdjustments(
                    source,
                    settings,
                    cancellation.Token);
                if (!removeBackground)
                {
                    return processed;
                }

                return Services.BackgroundRemovalProcessor.Apply(
                    processed,
                    backgroundTolerance,
                    backgroundFeather,
                    removeEnclosedBackground,
                    backgroundSeeds,
                    selectedBackgroundColor,
                    cancellation.Token);
            }, cancellation.Token);
            // The continuation resumes on the dispatcher thread. A cancelled, superseded or
            // unloaded render drops its result here.
            if (cancellation.IsCancellationRequested ||
                generation != Volatile.Read(ref _renderGeneration) ||
                !IsLoaded)
            {
                return;
            }

            // Uses the crop snapshot taken before the await, matching the settings that produced
            // the adjusted image.
            var output = CreateCroppedOutput(adjusted, crop);
            // Discards the result if the user switched to another item during the render. A null
            // snapshot item skips this check.
            if (renderItem is not null && !ReferenceEquals(renderItem, _activeItem))
            {
                return;
            }

            // Marks the item changed only if some edit is still active. A render that returns
            // every slider to neutral doesn't flag the item, but an existing flag is never cleared
            // here.
            ApplyRenderedImages(output, adjusted, markChanges && HasActiveEdits(), preserveActualSize);
            // A pending apply request waits for this render so that it commits a preview built
            // from the latest settings.
            if (_applyAfterRender)
            {
                _applyAfterRender = false;
                CommitActivePreview();
                SetWorkbenchStatus("ImageWorkbench.SettingsApplied");
            }
        }
        catch (OperationCanceledException)
        {
            // A newer render was requested by continued slider adjustment.
        }
        catch (Exception ex)
        {
            // A failed render cancels any pending apply, so nothing is committed from the stale
            // preview.
            _applyAfterRender = false;
            Services.AppLogService.Error("Image workbench preview rendering failed.", ex);
            _renderFailed = true;
            WorkbenchStatusText.Text = L("ImageWorkbench.RenderFailed");
            WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
        }
        finally
        {
            // Clears the shared field only if it still points at this source; a later tick may
            // already have installed its own.
            cancellation.Dispose();
            if (ReferenceEquals(_renderCancellation, cancellation))
            {
                _renderCancellation = null;
            }

            // If a newer request arrived, the busy state and status stay as they are for the
            // render that request will produce.
            if (generation == Volatile.Read(ref _renderGeneration))
            {
                _isRendering = false;
                UpdateActionAvailability();
                UpdateStatusForCurrentState();
            }
        }
    }

    private BitmapSource CreateCroppedOutput(BitmapSource adjusted)
    {
        return CreateCroppedOutput(adjusted, _normalizedCrop);
    }

    /// <summary>
    /// Returns the input unchanged for a full crop, so no CroppedBitmap is built in the common
    /// uncropped case.
    /// </summary>
    private static BitmapSource CreateCroppedOutput(BitmapSource adjusted, Rect crop)
    {
        if (IsFullCrop(crop))
        {
            return adjusted;
        }

        var pixelCrop = ToPixelCrop(
            crop,
            adjusted.PixelWidth,
            adjusted.PixelHeight);
        var cropped = new CroppedBitmap(adjusted, pixelCrop);
        // Freezing makes the bitmap immutable, so it can be shared across threads and skips change
        // tracking.
        if (cropped.CanFreeze)
        {
            cropped.Freeze();
        }

        return cropped;
    }

    /// <summary>
    /// preserveActualSize true keeps the previews' laid-out size, so the overlays are redrawn at
    /// once; false (an item switch) lets the previews re-measure for the new image first and
    /// redraws the overlays after that layout pass.
    /// </summary>
    private void ApplyRenderedImages(
        BitmapSource output,
        BitmapSource adjustedPreview,
        bool markChanged = false,
        bool preserveActualSize = true)
    {
        _workingImage = output;
        _adjustedPreview = adjustedPreview;
        _renderFailed = false;
        // Copies the current settings and seeds onto the item, so reopening that item restores its
        // edits and rendered images.
        if (_activeItem is not null)
        {
            _activeItem.WorkingImage = output;
            _activeItem.AdjustedPreview = adjustedPreview;
            _activeItem.EditSettings = GetCurrentEditSettings();
            _activeItem.BackgroundRemovalEnabled = _isBackgroundRemovalEnabled;
            _activeItem.BackgroundTolerance = BackgroundToleranceSlider.Value;
            _activeItem.BackgroundFeather = (int)Math.Round(
                BackgroundFeatherSlider.Value);
            _activeItem.RemoveEnclosedBackground =
                RemoveEnclosedBackgroundCheckBox.IsChecked == true;
            _activeItem.UseCustomBackgroundColor = _useCustomBackgroundColor;
            _activeItem.CustomBackgroundColor = _customBackgroundColor;
            // Clear plus AddRange copies the seeds, keeping the item's list separate from the
            // dialog's working list.
            _activeItem.BackgroundSeeds.Clear();
            _activeItem.BackgroundSeeds.AddRange(_backgroundRemovalSeeds);
            _activeItem.HasChanges |= markChanged;
            _activeItem.RefreshPreview();
        }

        // Recomputed over every item, so the dialog's flag tracks whether any item still has
        // changes.
        HasUnsavedChanges = _images.Any(item => item.HasChanges);
        if (!preserveActualSize)
        {
            // Loaded priority runs after the pending layout pass, when the previews have measured
            // the new image. The direct calls below still draw once with the old sizes.
            Dispatcher.BeginInvoke(
                () =>
                {
                    UpdateCropVisuals();
                    UpdateBackgroundRemovalMarkers();
                },
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        BackgroundRemovalPreviewImage.Source = output;
        TextRecognitionPreviewImage.Source = output;
        SvgSourcePreviewImage.Source = output;
        // The "original" previews always show the unedited source; the others show the cropped
        // result.
        EditOriginalPreviewImage.Source = _originalImage;
        CropPreviewImage.Source = _originalImage;
        BackgroundOriginalPreviewImage.Source = _originalImage;
        UpdateEditPreviewSource();
        UpdateCropVisuals();
        UpdateBackgroundRemovalMarkers();
        UpdateStatusForCurrentState();
    }

    private void UpdateEditPreviewSource()
    {
        if (EditPreviewImage is null)
        {
            return;
        }

        // While cropping, the preview shows the uncropped adjusted image so the whole frame stays
        // selectable.
        EditPreviewImage.Source = _isCropModeActive
            ? _adjustedPreview
            : _workingImage;
    }

    private bool HasActiveEdits()
    {
        // Hue, saturation, brightness and contrast are neutral at 50 and sharpen at 0. A 0.01
        // tolerance absorbs floating-point drift in slider values.
        return Math.Abs(HueSlider.Value - 50d) > 0.01d ||
               Math.Abs(SaturationSlider.Value - 50d) > 0.01d ||
               Math.Abs(BrightnessSlider.Value - 50d) > 0.01d ||
               Math.Abs(ContrastSlider.Value - 50d) > 0.01d ||
               Math.Abs(SharpenSlider.Value) > 0.01d ||
               _isBackgroundRemovalEnabled ||
               !IsFullCrop(_normalizedCrop);
    }

    private static bool IsFullCrop(Rect crop)
    {
        // A tolerance of 0.00001 treats rectangles that are full except for rounding as uncropped.
        return crop.X <= 0.00001 &&
               crop.Y <= 0.00001 &&
               crop.Right >= 0.99999 &&
               crop.Bottom >= 0.99999;
    }

    /// <summary>
    /// The normalised crop in pixels of an image of the given size (see WorkbenchPixelMath).
    /// </summary>
    private static Int32Rect ToPixelCrop(Rect crop, int width, int height)
    {
        var (x, y, cropWidth, cropHeight) = WorkbenchPixelMath.ToPixelCrop(crop.X, crop.Y, crop.Right, crop.Bottom, width, height);
        return new Int32Rect(x, y, cropWidth, cropHeight);
    }

    private void CropOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var displayRect = GetDisplayedImageRect();
        // Presses outside the letterboxed image area are ignored, so a new selection always starts
        // on the picture.
        var point = e.GetPosition(CropOverlayCanvas);
        if (displayRect.IsEmpty || !displayRect.Contains(point))
        {
            return;
        }

        _isCropDragging = true;
        _cropPointerMode = CropPointerMode.Create;
        _cropDragStart = ClampPoint(point, displayRect);
        _cropDragOrigin = _draftCrop;
        // Capture keeps move and release events coming when the pointer leaves the canvas.
        CropOverlayCanvas.CaptureMouse();
        // Start and end are the same point, so the selection begins at the 2-pixel minimum
        // enforced in UpdateCropFromDisplayPoints.
        UpdateCropFromDisplayPoints(_cropDragStart, _cropDragStart);
        e.Handled = true;
    }

    private void CropOverlay_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isCropDragging || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (_cropPointerMode == CropPointerMode.Move)
        {
            MoveCropSelection(e.GetPosition(CropOverlayCanvas));
        }
        else
        {
            UpdateCropFromDisplayPoints(
                _cropDragStart,
                e.GetPosition(CropOverlayCanvas));
        }

        e.Handled = true;
    }

    private void CropOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isCropDragging)
        {
            return;
        }

        // The release position is applied once more, so the final rectangle matches where the
        // button was let go even if the last move event was missed.
        if (_cropPointerMode == CropPointerMode.Move)
        {
            MoveCropSelection(e.GetPosition(CropOverlayCanvas));
        }
        else
        {
            UpdateCropFromDisplayPoints(
                _cropDragStart,
                e.GetPosition(CropOverlayCanvas));
        }

        _isCropDragging = false;
        _cropPointerMode = CropPointerMode.None;
        CropOverlayCanvas.ReleaseMouseCapture();
        UpdateActionAvailability();
        e.Handled = true;
    }

    /// <summary>
    /// Dragging inside the existing selection moves it instead of drawing a new one. The origin is
    /// saved so each move is computed from the drag start, not accumulated.
    /// </summary>
    private void CropSelection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var displayRect = GetDisplayedImageRect();
        if (displayRect.IsEmpty)
        {
            return;
        }

        _isCropDragging = true;
        _cropPointerMode = CropPointerMode.Move;
        _cropDragStart = ClampPoint(e.GetPosition(CropOverlayCanvas), displayRect);
        _cropDragOrigin = _draftCrop;
        CropOverlayCanvas.CaptureMouse();
        // Handled stops the bubbling press from reaching ancestor handlers.
        e.Handled = true;
    }

    private void MoveCropSelection(Point currentPoint)
    {
        var displayRect = GetDisplayedImageRect();
        if (displayRect.IsEmpty)
        {
            return;
        }

        currentPoint = ClampPoint(currentPoint, displayRect);
        // The pointer offset is converted into fractions of the displayed image, so it is
        // independent of the preview's size.
        var dx = (currentPoint.X - _cropDragStart.X) / displayRect.Width;
        var dy = (currentPoint.Y - _cropDragStart.Y) / displayRect.Height;
        // The clamp keeps the rectangle inside 0 to 1 at its original size. For example, origin X
        // 0.6, width 0.3 and dx 0.2 give Clamp(0.8, 0, 0.7) = 0.7.
        _draftCrop = new Rect(
            Math.Clamp(_cropDragOrigin.X + dx, 0d, 1d - _cropDragOrigin.Width),
            Math.Clamp(_cropDragOrigin.Y + dy, 0d, 1d - _cropDragOrigin.Height),
            _cropDragOrigin.Width,
            _cropDragOrigin.Height);
        UpdateCropVisuals();
    }

    /// <summary>
    /// Turns two display-space points into the normalised draft crop. Callers pass a start point
    /// already clamped to the image area. For example, with a display area at X 10 and width 400,
    /// points 110 and 310 give X 0.25 and width 0.5.
    /// </summary>
    private void UpdateCropFromDisplayPoints(Point start, Point end)
    {
        var displayRect = GetDisplayedImageRect();
        if (displayRect.IsEmpty || displayRect.Width <= 0 || displayRect.Height <= 0)
        {
            return;
        }

        end = ClampPoint(end, displayRect);
        var left = Math.Min(start.X, end.X);
        var top = Math.Min(start.Y, end.Y);
        // A selection of at least 2 display pixels keeps a click or a zero-length drag from
        // producing an empty rectangle.
        var width = Math.Max(2d, Math.Abs(end.X - start.X));
        var height = Math.Max(2d, Math.Abs(end.Y - start.Y));
        if (left + width > displayRect.Right)
        {
            width = displayRect.Right - left;
        }

        if (top + height > displayRect.Bottom)
        {
            height = displayRect.Bottom - top;
        }

        _draftCrop = new Rect(
            Math.Clamp((left - displayRect.X) / displayRect.Width, 0d, 1d),
            Math.Clamp((top - displayRect.Y) / displayRect.Height, 0d, 1d),
            Math.Clamp(width / displayRect.Width, 1d / Math.Max(1, _originalImage.PixelWidth), 1d),
            Math.Clamp(height / displayRect.Height, 1d / Math.Max(1, _originalImage.PixelHeight), 1d));
        // The one-pixel minimum above can push the right edge past 1, so the width is trimmed back
        // to fit.
        if (_draftCrop.Right > 1d)
        {
            _draftCrop.Width = 1d - _draftCrop.X;
        }

        if (_draftCrop.Bottom > 1d)
        {
            _draftCrop.Height = 1d - _draftCrop.Y;
        }

        UpdateCropVisuals();
    }

    private void CropHandle_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // The Thumb's Tag names the handle. Corner tags contain two side names, so both of the if
        // blocks below apply to them.
        if (sender is not System.Windows.Controls.Primitives.Thumb { Tag: string handle })
        {
            return;
        }

        var displayRect = GetDisplayedImageRect();
        if (displayRect.IsEmpty)
        {
            return;
        }

        var dx = e.HorizontalChange / displayRect.Width;
        var dy = e.VerticalChange / displayRect.Height;
        var left = _draftCrop.Left;
        var top = _draftCrop.Top;
        var right = _draftCrop.Right;
        var bottom = _draftCrop.Bottom;
        // The minimum size is the larger of 12 display pixels or one source pixel. For example, a
        // 400-pixel-wide display of a 2000-pixel image gives max(0.03, 0.0005) = 0.03.
        var minWidth = Math.Max(12d / displayRect.Width, 1d / Math.Max(1, _originalImage.PixelWidth));
        var minHeight = Math.Max(12d / displayRect.Height, 1d / Math.Max(1, _originalImage.PixelHeight));

        if (handle.Contains("Left", StringComparison.Ordinal))
        {
            // Each edge moves alone and is clamped against the opposite edge plus the minimum
            // size, so edges can't cross.
            left = Math.Clamp(left + dx, 0d, Math.Max(0d, right - minWidth));
        }

        if (handle.Contains("Right", StringComparison.Ordinal))
        {
            right = Math.Clamp(right + dx, Math.Min(1d, left + minWidth), 1d);
        }

        if (handle.Contains("Top", StringComparison.Ordinal))
        {
            top = Math.Clamp(top + dy, 0d, Math.Max(0d, bottom - minHeight));
        }

        if (handle.Contains("Bottom", StringComparison.Ordinal))
        {
            bottom = Math.Clamp(bottom + dy, Math.Min(1d, top + minHeight), 1d);
        }

        _draftCrop = new Rect(left, top, right - left, bottom - top);
        UpdateCropVisuals();
        e.Handled = true;
    }

    private void CropHandle_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Availability is refreshed only when the drag ends, not on every delta.
        UpdateActionAvailability();
        e.Handled = true;
    }

    private Rect GetDisplayedImageRect()
    {
        // The crop overlay lays out the uncropped adjusted preview; the background overlay below
        // lays out the cropped working image.
        return CalculateDisplayedImageRect(CropOverlayCanvas, _adjustedPreview);
    }

    private Rect GetBackgroundDisplayedImageRect()
    {
        return CalculateDisplayedImageRect(BackgroundRemovalOverlayCanvas, _workingImage);
    }

    /// <summary>
    /// Computes where an image of the given aspect sits when fitted wholly inside the host and
    /// centred. For example, an 800×400 host and a 1000×1000 image give a width and height of 400
    /// at X 200, Y 0.
    /// </summary>
    private static Rect CalculateDisplayedImageRect(
        FrameworkElement host,
        BitmapSource image)
    {
        var hostWidth = host.ActualWidth;
        var hostHeight = host.ActualHeight;
        // Returns Rect.Empty before layout or for a zero-sized image; callers treat that as
        // "nothing to draw or hit".
        if (hostWidth <= 0 || hostHeight <= 0 ||
            image.PixelWidth <= 0 || image.PixelHeight <= 0)
        {
            return Rect.Empty;
        }

        var imageRatio = image.PixelWidth / (double)image.PixelHeight;
        var hostRatio = hostWidth / hostHeight;
        var width = hostRatio > imageRatio ? hostHeight * imageRatio : hostWidth;
        var height = hostRatio > imageRatio ? hostHeight : hostWidth / imageRatio;
        return new Rect(
            (hostWidth - width) / 2d,
            (hostHeight - height) / 2d,
            width,
            height);
    }

    private void UpdateBackgroundRemovalMarkers()
    {
        if (BackgroundRemovalOverlayCanvas is null)
        {
            return;
        }

        // Markers are rebuilt from scratch on every call, so repeated calls don't stack copies.
        BackgroundRemovalOverlayCanvas.Children.Clear();
        if (!_isBackgroundRemovalModeActive || _backgroundRemovalSeeds.Count == 0)
        {
            return;
        }

        var displayedRect = GetBackgroundDisplayedImageRect();
        if (displayedRect.IsEmpty ||
            _normalizedCrop.Width <= 0d ||
            _normalizedCrop.Height <= 0d)
        {
            return;
        }

        // Seeds are stored in coordinates of the whole image, while this overlay shows the cropped
        // image. Seeds outside the crop are skipped and the others are re-based onto it: a crop at
        // X 0.2 with width 0.5 maps a seed at 0.45 to 0.5.
        foreach (var seed in _backgroundRemovalSeeds)
        {
            if (seed.X < _normalizedCrop.Left ||
                seed.X > _normalizedCrop.Right ||
                seed.Y < _normalizedCrop.Top ||
                seed.Y > _normalizedCrop.Bottom)
            {
                continue;
            }

            var localX = (seed.X - _normalizedCrop.X) / _normalizedCrop.Width;
            var localY = (seed.Y - _normalizedCrop.Y) / _normalizedCrop.Height;
            var marker = new Ellipse
            {
                Width = 12,
                Height = 12,
                StrokeThickness = 2,
                IsHitTestVisible = false
            };
            marker.SetResourceReference(Shape.FillProperty, "Brand");
            marker.SetResourceReference(Shape.StrokeProperty, "CardBg");
            // Half the marker size is subtracted so the 12-pixel circle is centred on the seed.
            Canvas.SetLeft(
                marker,
                displayedRect.X + localX * displayedRect.Width - marker.Width / 2d);
            Canvas.SetTop(
                marker,
                displayedRect.Y + localY * displayedRect.Height - marker.Height / 2d);
            BackgroundRemovalOverlayCanvas.Children.Add(marker);
        }
    }

    private static Point ClampPoint(Point point, Rect bounds)
    {
        return new Point(
            Math.Clamp(point.X, bounds.Left, bounds.Right),
            Math.Clamp(point.Y, bounds.Top, bounds.Bottom));
    }

    private void UpdateCropVisuals()
    {
        // Named elements can still be null when this runs before the window's content has been
        // built.
        if (CropOverlayCanvas is null ||
            CropResultPreviewImage is null ||
            CropResultSplitOverlayCanvas is null)
        {
            return;
        }

        UpdateCropSplitPreviewButtonState();

        var displayRect = GetDisplayedImageRect();
        if (displayRect.IsEmpty)
        {
            ClearCropSplitGuides();
            return;
        }

        var selection = new Rect(
            displayRect.X + _draftCrop.X * displayRect.Width,
            displayRect.Y + _draftCrop.Y * displayRect.Height,
            _draftCrop.Width * displayRect.Width,
            _draftCrop.Height * displayRect.Height);

        SetCanvasRect(CropSelectionBorder, selection.X, selection.Y, selection.Width, selection.Height);
        // Four dimming rectangles cover the parts of the displayed image outside the selection.
        // Max(0, …) keeps their sizes non-negative when the selection touches an edge.
        SetCanvasRect(CropDimTop, displayRect.X, displayRect.Y, displayRect.Width, Math.Max(0d, selection.Top - displayRect.Top));
        SetCanvasRect(CropDimBottom, displayRect.X, selection.Bottom, displayRect.Width, Math.Max(0d, displayRect.Bottom - selection.Bottom));
        SetCanvasRect(CropDimLeft, displayRect.X, selection.Top, Math.Max(0d, selection.Left - displayRect.Left), selection.Height);
        SetCanvasRect(CropDimRight, selection.Right, selection.Top, Math.Max(0d, displayRect.Right - selection.Right), selection.Height);

        var croppedPreview = CreateCroppedOutput(_adjustedPreview, _draftCrop);
        CropResultPreviewImage.Source = croppedPreview;
        CropOriginalSizeText.Text = $"{L("ImageWorkbench.OriginalImage")}  {_originalImage.PixelWidth} × {_originalImage.PixelHeight}";
        CropCurrentSizeText.Text = $"{L("ImageWorkbench.CurrentSize")}  {croppedPreview.PixelWidth} × {croppedPreview.PixelHeight}";
        // The size boxes are left alone while either one has focus, so text the user is typing
        // isn't overwritten.
        if (!CropWidthTextBox.IsKeyboardFocusWithin && !CropHeightTextBox.IsKeyboardFocusWithin)
        {
            var wasInitializing = _isInitializing;
            // Set only for the duration of these writes; the previous value is restored so an
            // outer caller's setting is kept.
            _isInitializing = true;
            CropWidthTextBox.Text = croppedPreview.PixelWidth.ToString(CultureInfo.CurrentCulture);
            CropHeightTextBox.Text = croppedPreview.PixelHeight.ToString(CultureInfo.CurrentCulture);
            _isInitializing = wasInitializing;
        }

        PositionCropHandle(CropHandleTopLeft, selection.Left, selection.Top);
        PositionCropHandle(CropHandleTop, selection.Left + selection.Width / 2d, selection.Top);
        PositionCropHandle(CropHandleTopRight, selection.Right, selection.Top);
        PositionCropHandle(CropHandleLeft, selection.Left, selection.Top + selection.Height / 2d);
        PositionCropHandle(CropHandleRight, selection.Right, selection.Top + selection.Height / 2d);
        PositionCropHandle(CropHandleBottomLeft, selection.Left, selection.Bottom);
        PositionCropHandle(CropHandleBottom, selection.Left + selection.Width / 2d, selection.Bottom);
        PositionCropHandle(CropHandleBottomRight, selection.Right, selection.Bottom);
        UpdateCropSplitGuides(selection, croppedPreview);
        UpdateActionAvailability();
    }

    private void UpdateCropSplitGuides(
        Rect selection,
        BitmapSource croppedPreview)
    {
        // The crop overlay also holds the border, dimming and handles, so only lines tagged as
        // guides are removed. The result canvas holds nothing but guides and is cleared outright.
        RemoveCropSplitGuides(CropOverlayCanvas);
        CropResultSplitOverlayCanvas.Children.Clear();

        if (!_isCropSplitPreviewActive ||
            _draftCropSplitTileWidth <= 0 ||
            _draftCropSplitTileHeight <= 0)
        {
            return;
        }

        // Guides are drawn over the selection on the source view and again over the fitted result
        // preview, using the cropped image's pixel size.
        DrawCropSplitGuides(
            CropOverlayCanvas,
            selection,
            croppedPreview,
            _draftCropSplitTileWidth,
            _draftCropSplitTileHeight);

        var resultRect = CalculateDisplayedImageRect(
            CropResultSplitOverlayCanvas,
            croppedPreview);
        if (!resultRect.IsEmpty)
        {
            DrawCropSplitGuides(
                CropResultSplitOverlayCanvas,
                resultRect,
                croppedPreview,
                _draftCropSplitTileWidth,
                _draftCropSplitTileHeight);
        }
    }

    private void ClearCropSplitGuides()
    {
        if (CropOverlayCanvas is not null)
        {
            RemoveCropSplitGuides(CropOverlayCanvas);
        }

        CropResultSplitOverlayCanvas?.Children.Clear();
    }

    private static void RemoveCropSplitGuides(Canvas canvas)
    {
        // ToArray snapshots the matches so the children collection isn't modified while it is
        // being enumerated.
        foreach (var line in canvas.Children
                     .OfType<Line>()
                     .Where(line => string.Equals(line.Tag as string, "CropSplitGuide", StringComparison.Ordinal))
                     .ToArray())
        {
            canvas.Children.Remove(line);
        }
    }

    private static void DrawCropSplitGuides(
        Canvas canvas,
        Rect displayRect,
        BitmapSource source,
        int tileWidth,
        int tileHeight)
    {
        static Line CreateGuide(double x1, double y1, double x2, double y2)
        {
            var guide = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 5d, 3d },
                IsHitTestVisible = false,
                Tag = "CropSplitGuide"
            };
            guide.SetResourceReference(Shape.StrokeProperty, "Brand");
            return guide;
        }

        if (displayRect.IsEmpty || source.PixelWidth <= 0 || source.PixelHeight <= 0)
        {
            return;
        }

        // Vertical guides are counted leftward from the right edge, while horizontal guides below
        // are counted down from the top edge. For example, a width of 1000 with tiles of 300 gives
        // guides at x 700, 400 and 100, and a height of 1000 gives y 300, 600 and 900.
        for (var x = source.PixelWidth - tileWidth; x > 0; x -= tileWidth)
        {
            // Pixel offsets are scaled into the display rectangle, so the guides line up at any
            // preview size.
            var displayX =
                displayRect.X + (double)x / source.PixelWidth * displayRect.Width;
            canvas.Children.Add(CreateGuide(
                displayX,
                displayRect.Top,
                displayX,
                displayRect.Bottom));
        }

        for (var y = tileHeight; y < source.PixelHeight; y += tileHeight)
        {
            var displayY =
                displayRect.Y + (double)y / source.PixelHeight * displayRect.Height;
            canvas.Children.Add(CreateGuide(
                displayRect.Left,
                displayY,
                displayRect.Right,
                displayY));
        }
    }
}

/// <summary>
/// The workbench's crop, tile and trim arithmetic over plain numbers and Bgra32 bytes, kept out of
/// the window class so it needs no WPF type.
/// </summary>
internal static partial class WorkbenchPixelMath
{
    /// <summary>
    /// Left and top are floored and right and bottom are ceiled, so partly covered pixels are
    /// included. The clamps keep the origin inside the image and the result at least 1×1. For
    /// example, 0.25 to 0.755 of a width of 200 gives X 50 and width 101, and left = right = 0.5
    /// gives X 100 and width 1.
    /// </summary>
    internal static (int X, int Y, int Width, int Height) ToPixelCrop(double left, double top, double right, double bottom, int width, int height)
    {
        var x = Math.Clamp((int)Math.Floor(left * width), 0, Math.Max(0, width - 1));
        var y = Math.Clamp((int)Math.Floor(top * height), 0, Math.Max(0, height - 1));
        var pixelRight = Math.Clamp((int)Math.Ceiling(right * width), x + 1, width);
        var pixelBottom = Math.Clamp((int)Math.Ceiling(bottom * height), y + 1, height);
        return (x, y, pixelRight - x, pixelBottom - y);
    }
}
