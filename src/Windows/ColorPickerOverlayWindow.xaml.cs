/*
 * Shows a full-screen eyedropper over a single capture of the whole virtual desktop, and copies
 * the colour under the cursor to the clipboard. The capture is taken once in the constructor and
 * kept in `_snapshot`. It feeds both the displayed image and the magnifier brush, and every pixel
 * read uses it too. Mouse moves map window coordinates to snapshot pixels, then refresh the
 * magnifier viewbox, the hex readout and the lens position. A left click copies the hex value,
 * shows a toast and closes the window. A right click or Escape closes it without copying.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoAny.Services;

namespace PhotoAny.Windows;

public partial class ColorPickerOverlayWindow : Window
{
    private readonly BitmapSource _snapshot;

    public ColorPickerOverlayWindow()
    {
        InitializeComponent();
        LocalizationService.ApplyToVisualTree(this, LocalizationService.CurrentLanguage);
        // The capture runs in the constructor, before the window is shown, so the overlay itself
        // is not in the image.
        _snapshot = ScreenshotService.CaptureVirtualScreen();
        ScreenImage.Source = _snapshot;
        MagnifierBrush.ImageSource = _snapshot;
        // The window covers the full virtual desktop across all monitors, so Left and Top can be
        // negative.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(this);
        var (pixelX, pixelY) = GetPixelPosition(point);
        var hex = ReadHexColor(pixelX, pixelY);
        Clipboard.SetText(hex);
        UserNotificationService.ShowScreenToast(string.Format(
            LocalizationService.Get("ColorPicker.CopiedFormat", LocalizationService.CurrentLanguage), hex),
            UserNotificationType.Success, "color-picker-copied", this);
        Close();
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(this);
        var (pixelX, pixelY) = GetPixelPosition(point);
        var size = 17;
        var half = size / 2.0;
        // The clamps keep the 17-pixel square inside the snapshot. For example, pixelX 3 gives 3 -
        // 8.5 = -5.5, which is clamped to 0. The Math.Max and Math.Min calls also cover a snapshot
        // smaller than 17 pixels.
        MagnifierBrush.Viewbox = new Rect(
            Math.Clamp(pixelX - half, 0, Math.Max(0, _snapshot.PixelWidth - size)),
            Math.Clamp(pixelY - half, 0, Math.Max(0, _snapshot.PixelHeight - size)),
            Math.Min(size, _snapshot.PixelWidth),
            Math.Min(size, _snapshot.PixelHeight));
        MagnifierColorText.Text = ReadHexColor(pixelX, pixelY);

        // The lens sits 24 units below and right of the cursor and flips to the other side when it
        // would overflow the window. Math.Max(0, ...) keeps it from leaving the top or left edge.
        double magnifierX = point.X + 24;
        double magnifierY = point.Y + 24;
        if (magnifierX + MagnifierLens.Width > ActualWidth)
        {
            magnifierX = point.X - MagnifierLens.Width - 24;
        }

        if (magnifierY + MagnifierLens.Height > ActualHeight)
        {
            magnifierY = point.Y - MagnifierLens.Height - 24;
        }

        Canvas.SetLeft(MagnifierLens, Math.Max(0, magnifierX));
        Canvas.SetTop(MagnifierLens, Math.Max(0, magnifierY));
        MagnifierLens.Visibility = Visibility.Visible;
    }

    private (int X, int Y) GetPixelPosition(Point point)
    {
        // This scales window units to snapshot pixels, which also handles DPI scaling. With
        // ActualWidth 1920 and PixelWidth 3840, point.X 100 maps to pixel 200. Math.Max(1, ...)
        // avoids dividing by zero before layout.
        var x = Math.Clamp((int)(point.X / Math.Max(1, ActualWidth) * _snapshot.PixelWidth), 0, _snapshot.PixelWidth - 1);
        var y = Math.Clamp((int)(point.Y / Math.Max(1, ActualHeight) * _snapshot.PixelHeight), 0, _snapshot.PixelHeight - 1);
        return (x, y);
    }

    private string ReadHexColor(int pixelX, int pixelY)
    {
        var pixel = new byte[4];
        // This reads one pixel with a 4-byte stride and treats the bytes as blue, green, red,
        // alpha. Alpha is dropped from the hex string.
        _snapshot.CopyPixels(new Int32Rect(pixelX, pixelY, 1, 1), pixel, 4, 0);
        return "#" + pixel[2].ToString("X2") + pixel[1].ToString("X2") + pixel[0].ToString("X2");
    }

    private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
