/*
 * Full-screen overlay that lets the user drag out a rectangle and reports it in screen
 * coordinates. The window covers the whole virtual screen, so a local mouse position maps to the
 * desktop by adding the window's Left and Top. A left-button press starts a drag and captures the
 * mouse, and each move redraws the visible rectangle. A release or a lost capture ends the drag
 * through CompleteSelection, which raises SelectionCompleted once and closes the window. Escape
 * closes the window without raising the event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PhotoAny.Windows;

public partial class ReferenceSelectionOverlayWindow : Window
{
    private Point _startPoint;
    private bool _isDragging;
    /// <summary>
    /// Set by Escape or by the first completion, so later release or capture-loss events, including
    /// those caused by closing, never raise SelectionCompleted a second time.
    /// </summary>
    private bool _hasCompleted;

    public ReferenceSelectionOverlayWindow()
    {
        InitializeComponent();
        // The window spans every monitor, so Left and Top can be negative when a monitor sits to
        // the left of or above the primary one.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        Loaded += (_, _) =>
        {
            PhotoAny.Services.LocalizationService.ApplyToVisualTree(this, PhotoAny.Services.LocalizationService.CurrentLanguage);
            // Takes keyboard focus so that Escape reaches Window_KeyDown without a click first.
            Focus();
        };
    }

    public event EventHandler<ReferenceSelectionCompletedEventArgs>? SelectionCompleted;

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape)
        {
            return;
        }

        _hasCompleted = true;
        Close();
        e.Handled = true;
    }

    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _startPoint = e.GetPosition(this);
        _isDragging = true;
        SelectionRectangle.Visibility = Visibility.Visible;
        UpdateSelectionRectangle(_startPoint, _startPoint);
        // Capture keeps move and release events arriving even if the pointer leaves the window,
        // and losing it ends the drag.
        CaptureMouse();
        e.Handled = true;
    }

    private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_isDragging || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            return;
        }

        UpdateSelectionRectangle(_startPoint, e.GetPosition(this));
        e.Handled = true;
    }

    private void Window_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CompleteSelection(e.GetPosition(this));
        e.Handled = true;
    }

    private void Window_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        CompleteSelection(e.GetPosition(this));
    }

    private void CompleteSelection(Point endPoint)
    {
        if (_hasCompleted)
        {
            return;
        }

        // The flags are set before ReleaseMouseCapture because releasing raises LostMouseCapture,
        // which would otherwise re-enter this method.
        _hasCompleted = true;
        _isDragging = false;
        ReleaseMouseCapture();

        Rect localRect = CreateNormalizedRect(_startPoint, endPoint);
        // Example: with the window at Left -1920, a local rectangle starting at X 50 becomes
        // screen X -1870.
        Rect screenRect = new(Left + localRect.Left, Top + localRect.Top, localRect.Width, localRect.Height);
        SelectionCompleted?.Invoke(this, new ReferenceSelectionCompletedEventArgs(screenRect));
        Close();
    }

    private void UpdateSelectionRectangle(Point startPoint, Point endPoint)
    {
        Rect rect = CreateNormalizedRect(startPoint, endPoint);
        Canvas.SetLeft(SelectionRectangle, rect.Left);
        Canvas.SetTop(SelectionRectangle, rect.Top);
        SelectionRectangle.Width = rect.Width;
        SelectionRectangle.Height = rect.Height;
    }

    private static Rect CreateNormalizedRect(Point startPoint, Point endPoint)
    {
        double left = Math.Min(startPoint.X, endPoint.X);
        double top = Math.Min(startPoint.Y, endPoint.Y);
        double right = Math.Max(startPoint.X, endPoint.X);
        double bottom = Math.Max(startPoint.Y, endPoint.Y);
        // Example: start (200,150) and end (50,300) give left 50, top 150, width 150 and height
        // 150, whichever direction the drag went.
        return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }
}

public sealed class ReferenceSelectionCompletedEventArgs : EventArgs
{
    public ReferenceSelectionCompletedEventArgs(Rect screenBounds)
    {
        ScreenBounds = screenBounds;
    }

    public Rect ScreenBounds { get; }
}
