using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PhotoAny.Services;

/// <summary>
/// Short on-screen notices ("toasts"): a small topmost window at the bottom centre of the work
/// area that never takes focus, lets clicks through and closes itself after a few seconds. A toast
/// has no Owner, so it stays up when the window that asked for it closes at once (the colour
/// picker does). The owner only picks the monitor.
/// </summary>
public static class UserNotificationService
{
    private const double BottomMargin = 48;
    private const double StackGap = 8;

    /// <summary>
    /// Open toasts by key. UI thread only.
    /// </summary>
    private static readonly Dictionary<string, ToastWindow> OpenToasts = new(StringComparer.Ordinal);

    /// <summary>
    /// A toast whose key is already on screen is not shown twice: the open one takes the new text
    /// and type and its timer starts again. Toasts with other keys stack upwards. May be called
    /// from any thread; failures are logged, never thrown.
    /// </summary>
    public static void ShowScreenToast(string message, UserNotificationType type, string key, Window? owner = null)
    {
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                AppLogService.Info("Toast not shown: no application is running. Key=" + key);
                return;
            }

            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => ShowScreenToast(message, type, key, owner));
                return;
            }

            var toastKey = string.IsNullOrWhiteSpace(key) ? message : key;
            if (OpenToasts.TryGetValue(toastKey, out var openToast))
            {
                openToast.Update(message, type);
                return;
            }

            var workArea = WindowBoundsService.GetWorkArea(GetPlacementWindow(owner));
            // Stacked above the toasts already open, lowest first.
            var bottom = workArea.Bottom - BottomMargin - OpenToasts.Values.Sum(toast => toast.ActualHeight + StackGap);
            var toastWindow = new ToastWindow(message, type, workArea, Math.Max(workArea.Top, bottom));
            OpenToasts[toastKey] = toastWindow;
            toastWindow.Closed += (_, _) =>
            {
                if (OpenToasts.TryGetValue(toastKey, out var current) && ReferenceEquals(current, toastWindow))
                {
                    OpenToasts.Remove(toastKey);
                }
            };
            toastWindow.Show();
        }
        catch (Exception ex)
        {
            AppLogService.Error("显示屏幕提示失败。Key=" + key, ex);
        }
    }

    /// <summary>
    /// The owner when it is still on screen, else the visible main window, else none (the primary
    /// monitor).
    /// </summary>
    private static Window? GetPlacementWindow(Window? owner)
    {
        if (owner is not null && PresentationSource.FromVisual(owner) is not null)
        {
            return owner;
        }

        return Application.Current?.MainWindow is { IsVisible: true } mainWindow ? mainWindow : null;
    }

    private sealed class ToastWindow : Window
    {
        private const int GwlExStyle = -20;
        private const long WsExTransparent = 0x00000020;
        private const long WsExToolWindow = 0x00000080;
        private const long WsExNoActivate = 0x08000000;

        private readonly DispatcherTimer _closeTimer = new();
        private readonly TextBlock _messageText;
        private readonly Border _accentBar;
        private readonly double _centerX;
        private readonly double _bottom;
        private bool _isClosing;

        public ToastWindow(string message, UserNotificationType type, Rect workArea, double bottom)
        {
            _centerX = workArea.Left + workArea.Width / 2;
            _bottom = bottom;

            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            Topmost = true;
            FontFamily = PhotoAnyTypography.CreateFontFamily();
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            ThemeService.ApplyToElement(this, GeneralSettingsService.Load().ThemeMode);

            _accentBar = new Border
            {
                Width = 4,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 10, 0)
            };
            DockPanel.SetDock(_accentBar, Dock.Left);
            _messageText = new TextBlock
            {
                FontSize = PhotoAnyTypography.BodySmall,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = Math.Max(160, Math.Min(420, workArea.Width - 80)),
                VerticalAlignment = VerticalAlignment.Center
            };
            _messageText.SetResourceReference(TextBlock.ForegroundProperty, "ToastTextBrush");
            var layout = new DockPanel { LastChildFill = true };
            layout.Children.Add(_accentBar);
            layout.Children.Add(_messageText);

            var chrome = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 16, 10),
                // Room for the shadow inside the transparent window.
                Margin = new Thickness(12),
                Child = layout
            };
            chrome.SetResourceReference(Border.BackgroundProperty, "ToastBackgroundBrush");
            chrome.SetResourceReference(Border.BorderBrushProperty, "ToastBorder");
            chrome.SetResourceReference(UIElement.EffectProperty, "CardShadow");
            Content = chrome;

            SetMessage(message, type);

            // Measured before Show, so the first frame is already in place.
            chrome.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            PlaceFor(chrome.DesiredSize);
            SizeChanged += (_, e) => PlaceFor(e.NewSize);
            SourceInitialized += (_, _) => MakeNonActivatingAndClickThrough();
            _closeTimer.Tick += (_, _) => BeginClose();
            Loaded += (_, _) => _closeTimer.Start();
        }

        public void Update(string message, UserNotificationType type)
        {
            SetMessage(message, type);
            // A toast already fading out is brought back.
            _isClosing = false;
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            _closeTimer.Stop();
            _closeTimer.Start();
        }

        private void SetMessage(string message, UserNotificationType type)
        {
            _messageText.Text = message;
            _accentBar.SetResourceReference(Border.BackgroundProperty, type switch
            {
                UserNotificationType.Info => "ToastInfoAccent",
                UserNotificationType.Warning => "ToastWarningAccent",
                UserNotificationType.Error => "ToastErrorAccent",
                _ => "ToastSuccessAccent"
            });
            // Problems stay up longer than confirmations.
            _closeTimer.Interval = type is UserNotificationType.Warning or UserNotificationType.Error
                ? TimeSpan.FromSeconds(4)
                : TimeSpan.FromSeconds(2.5);
        }

        private void PlaceFor(Size size)
        {
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            Left = _centerX - size.Width / 2;
            Top = _bottom - size.Height;
        }

        private void BeginClose()
        {
            _closeTimer.Stop();
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
            fade.Completed += (_, _) =>
            {
                // An Update during the fade cancels the close.
                if (_isClosing)
                {
                    Close();
                }
            };
            BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// No activation, no Alt+Tab entry, and mouse input passes to the window below.
        /// </summary>
        private void MakeNonActivatingAndClickThrough()
        {
            try
            {
                var handle = new WindowInteropHelper(this).Handle;
                var style = GetWindowLong(handle, GwlExStyle).ToInt64();
                SetWindowLong(handle, GwlExStyle, new IntPtr(style | WsExNoActivate | WsExToolWindow | WsExTransparent));
            }
            catch (Exception ex)
            {
                AppLogService.Error("设置提示窗口样式失败。", ex);
            }
        }

        private static IntPtr GetWindowLong(IntPtr handle, int index)
        {
            return IntPtr.Size == 8 ? GetWindowLongPtr64(handle, index) : new IntPtr(GetWindowLong32(handle, index));
        }

        private static void SetWindowLong(IntPtr handle, int index, IntPtr value)
        {
            if (IntPtr.Size == 8)
            {
                SetWindowLongPtr64(handle, index, value);
            }
            else
            {
                SetWindowLong32(handle, index, value.ToInt32());
            }
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(IntPtr handle, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr handle, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr handle, int index, int value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr handle, int index, IntPtr value);
    }
}
