using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PhotoAny.Services;

namespace PhotoAny.Windows;

/// <summary>
/// Full-screen overlay over a frozen snapshot of the virtual screen. The user drags a rectangle;
/// the dialog then closes with DialogResult true and ResultImage holding that region of the
/// snapshot in physical pixels. Escape, or a right click with nothing selected, cancels.
/// </summary>
public partial class ScreenshotOverlayWindow : Window
{
    /// <summary>
    /// A drag under this many DIPs on either side is treated as a click and selects nothing.
    /// </summary>
    private const double MinimumSelectionSize = 4;

    private readonly BitmapSource _snapshot;
    private readonly ScreenshotOverlayMode _mode;
    /// <summary>
    /// Drag anchor in window-local DIPs.
    /// </summary>
    private Point _startPoint;
    private bool _isDragging;
    private bool _hasCompleted;

    public ScreenshotOverlayWindow(BitmapSource snapshot, ScreenshotOverlayMode mode)
    {
        InitializeComponent();
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _mode = mode;
        // Only the overlay's own resources are themed; the window is not a dialog, so it gets no
        // dialog sizing.
        ThemeService.ApplyToElement(this, GeneralSettingsService.Load().ThemeMode);
        ScreenImage.Source = _snapshot;
        // Spans the virtual screen like the snapshot, so every monitor shows its own pixels under
        // the overlay.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        HintText.Text = LocalizationService.Get("Pdf.SelectCaptureArea", LocalizationService.CurrentLanguage);

        Loaded += (_, _) =>
        {
            UpdateSelectionVisuals(null);
            PlaceHint();
            Activate();
            // Focus is needed so Escape reaches the KeyDown handler.
            Focus();
        };
        SizeChanged += (_, _) => UpdateSelectionVisuals(_isDragging ? CreateNormalizedRect(_startPoint, Mouse.GetPosition(this)) : null);
    }

    /// <summary>
    /// The selected region, frozen; null until a selection completes.
    /// </summary>
    public BitmapSource? ResultImage { get; private set; }

    /// <summary>
    /// Drops the current selection so the user can drag a new one, and brings the overlay back to
    /// the front.
    /// </summary>
    public void RequestReselect()
    {
        if (_hasCompleted)
        {
            return;
        }

        ResetSelection();
        Activate();
        Focus();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        Finish(false);
        e.Handled = true;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_hasCompleted)
        {
            return;
        }

        _startPoint = e.GetPosition(this);
        _isDragging = true;
        UpdateSelectionVisuals(new Rect(_startPoint, _startPoint));
        // Capture keeps move and release events arriving even when the pointer leaves the window.
        CaptureMouse();
        e.Handled = true;
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        UpdateSelectionVisuals(CreateNormalizedRect(_startPoint, e.GetPosition(this)));
        e.Handled = true;
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        CompleteSelection(e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// Capture lost mid-drag completes the selection at the last known position instead of leaving
    /// the overlay stuck in a drag.
    /// </summary>
    private void Window_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_isDragging)
        {
            CompleteSelection(e.GetPosition(this));
        }
    }

    /// <summary>
    /// A right click drops a selection in progress; with nothing selected it cancels the capture.
    /// </summary>
    private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_isDragging || SelectionRectangle.Visibility == Visibility.Visible)
        {
            ResetSelection();
        }
        else
        {
            Finish(false);
        }

        e.Handled = true;
    }

    private void CompleteSelection(Point endPoint)
    {
        // Cleared before releasing capture, because the release raises LostMouseCapture.
        _isDragging = false;
        ReleaseMouseCapture();

        var selection = CreateNormalizedRect(_startPoint, endPoint);
        if (selection.Width < MinimumSelectionSize || selection.Height < MinimumSelectionSize)
        {
            ResetSelection();
            return;
        }

        var pixels = ReferenceLayoutMath.MapSelectionToPixels(
            new LayoutBox(selection.Left, selection.Top, selection.Width, selection.Height),
            ActualWidth,
            ActualHeight,
            _snapshot.PixelWidth,
            _snapshot.PixelHeight);
        if (pixels.Width <= 0 || pixels.Height <= 0)
        {
            ResetSelection();
            return;
        }

        var cropped = new CroppedBitmap(_snapshot, new Int32Rect(pixels.X, pixels.Y, pixels.Width, pixels.Height));
        cropped.Freeze();
        ResultImage = cropped;
        AppLogService.Info($"Screenshot region selected. Mode={_mode}, Pixels={pixels.Width}x{pixels.Height}.");
        Finish(true);
    }

    private void Finish(bool accepted)
    {
        if (_hasCompleted)
        {
            return;
        }

        _hasCompleted = true;
        if (!accepted)
        {
            ResultImage = null;
        }

        try
        {
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = accepted;
        }
        catch (InvalidOperationException)
        {
            // Shown without ShowDialog: there is no dialog result to report, so it just closes.
            Close();
        }
    }

    private void ResetSelection()
    {
        _isDragging = false;
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }

        UpdateSelectionVisuals(null);
    }

    /// <summary>
    /// Dims everything but the selection and shows its size in snapshot pixels above it. Null
    /// hides the selection and dims the whole screen.
    /// </summary>
    private void UpdateSelectionVisuals(Rect? selection)
    {
        MaskFullGeometry.Rect = new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight));
        if (selection is not { } rect)
        {
            MaskHoleGeometry.Rect = Rect.Empty;
            SelectionRectangle.Visibility = Visibility.Collapsed;
            SizeBadge.Visibility = Visibility.Collapsed;
            return;
        }

        MaskHoleGeometry.Rect = rect;
        Canvas.SetLeft(SelectionRectangle, rect.Left);
        Canvas.SetTop(SelectionRectangle, rect.Top);
        SelectionRectangle.Width = rect.Width;
        SelectionRectangle.Height = rect.Height;
        SelectionRectangle.Visibility = Visibility.Visible;

        var pixels = ReferenceLayoutMath.MapSelectionToPixels(
            new LayoutBox(rect.Left, rect.Top, rect.Width, rect.Height),
            ActualWidth,
            ActualHeight,
            _snapshot.PixelWidth,
            _snapshot.PixelHeight);
        SizeText.Text = $"{pixels.Width} × {pixels.Height}";
        SizeBadge.Visibility = Visibility.Visible;
        // Sits just above the selection, or inside its top edge when there is no room above.
        Canvas.SetLeft(SizeBadge, rect.Left);
        Canvas.SetTop(SizeBadge, rect.Top >= 28 ? rect.Top - 28 : rect.Top + 4);
    }

    /// <summary>
    /// Centres the hint near the top of the primary work area, which is where the overlay's
    /// coordinates start from the virtual screen origin.
    /// </summary>
    private void PlaceHint()
    {
        HintBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var workArea = SystemParameters.WorkArea;
        Canvas.SetLeft(HintBadge, workArea.Left - Left + ((workArea.Width - HintBadge.DesiredSize.Width) / 2));
        Canvas.SetTop(HintBadge, workArea.Top - Top + 24);
    }

    /// <summary>
    /// Orders the corners so dragging up or left still yields a positive size.
    /// </summary>
    private static Rect CreateNormalizedRect(Point startPoint, Point endPoint)
    {
        var left = Math.Min(startPoint.X, endPoint.X);
        var top = Math.Min(startPoint.Y, endPoint.Y);
        return new Rect(left, top, Math.Abs(endPoint.X - startPoint.X), Math.Abs(endPoint.Y - startPoint.Y));
    }
}
