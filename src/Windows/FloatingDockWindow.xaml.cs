using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Windows;

/// <summary>
/// The floating dock at the right screen edge: a small topmost tool window that never takes
/// focus. Compact it is one round button; expanded it is the shortcut dock, whose buttons raise
/// the quick-action events for the owner to run and show each action's bound shortcut. It can be
/// dragged up and down the edge; FloatingDockPlacement keeps it there.
/// </summary>
public sealed partial class FloatingDockWindow : Window
{
    private const double ExpandedWidth = 300;
    /// <summary>
    /// A press that moves less than this stays a click; more, and it becomes a drag.
    /// </summary>
    private const double DragThreshold = 4;
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;

    private readonly Func<InputSettings> _getInputSettings;
    private readonly FloatingDockPlacement _placement = new();
    private bool _isExpanded;
    private bool _closing;
    private bool _dragCandidate;
    private bool _dragging;
    private bool _capturedForDrag;
    private double _pressY;
    /// <summary>
    /// Set when a drag ends over a button, so the click that follows the release is not run.
    /// </summary>
    private bool _suppressClick;

    public FloatingDockWindow(Func<InputSettings> getInputSettings)
    {
        _getInputSettings = getInputSettings;
        InitializeComponent();
        FontFamily = PhotoAnyTypography.CreateFontFamily();
        ApplyTheme(GeneralSettingsService.Load().ThemeMode);
        RefreshTexts();
        ApplyBounds();
        IsVisibleChanged += OnIsVisibleChanged;
        // A moved taskbar or a new resolution changes the work area; the dock follows the edge.
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        Closed += OnClosed;
    }

    public event EventHandler? ScreenshotRequested, PasteRequested, WebImageImportRequested, LockToggleRequested, HideWorkspaceRequested, PreviousWorkspaceRequested, NextWorkspaceRequested, PdfWorkbenchRequested, ColorPickerRequested, OpenControlPanelRequested;

    /// <summary>
    /// The round button asks for the shortcut dock (true) and the collapse button folds it back
    /// (false); the owner keeps that in the settings and calls SetExpanded.
    /// </summary>
    public event Action<bool>? ShortcutDockToggleRequested;

    public bool IsExpanded => _isExpanded;

    public void SetExpanded(bool expanded)
    {
        if (_isExpanded == expanded)
        {
            return;
        }

        _isExpanded = expanded;
        ApplyBounds();
    }

    /// <summary>
    /// Re-reads the language and the bound shortcuts; the owner calls it after either changes.
    /// </summary>
    public void RefreshTexts()
    {
        var settings = _getInputSettings();
        Title = L("FloatingDock.Title");
        TitleText.Text = L("FloatingDock.Title");
        var toggleShortcut = FormatShortcut(settings.ToggleShortcutDockShortcut);
        CompactButton.ToolTip = WithShortcut(L("FloatingDock.Expand"), toggleShortcut);
        CollapseButton.ToolTip = WithShortcut(L("FloatingDock.Collapse"), toggleShortcut);
        OpenControlPanelButton.ToolTip = L("FloatingDock.OpenControlPanel");

        ScreenshotLabelText.Text = L("Shortcuts.Screenshot");
        ScreenshotShortcutText.Text = FormatShortcut(settings.CaptureScreenshotShortcut);
        // Paste import runs the same action as the create-reference shortcut.
        PasteLabelText.Text = L("Workspace.PasteImport");
        PasteShortcutText.Text = FormatShortcut(settings.CreateReferenceShortcut);
        WebImageImportLabelText.Text = L("Workspace.WebImageImport");
        WebImageImportShortcutText.Text = FormatShortcut(settings.WebImageImportShortcut);
        LockToggleLabelText.Text = L("Shortcuts.TraceMode");
        LockToggleShortcutText.Text = FormatShortcut(settings.ToggleTraceAssistShortcut);
        HideWorkspaceLabelText.Text = L("Shortcuts.ToggleWorkspace");
        HideWorkspaceShortcutText.Text = FormatShortcut(settings.ToggleWorkspaceHiddenShortcut);
        PreviousWorkspaceLabelText.Text = L("Shortcuts.PreviousWorkspace");
        PreviousWorkspaceShortcutText.Text = FormatShortcut(settings.PreviousWorkspaceShortcut);
        NextWorkspaceLabelText.Text = L("Shortcuts.NextWorkspace");
        NextWorkspaceShortcutText.Text = FormatShortcut(settings.NextWorkspaceShortcut);
        PdfWorkbenchLabelText.Text = L("Pdf.Title");
        ColorPickerLabelText.Text = L("FloatingDock.ColorPicker");

        // The expanded height follows the text, so the bounds are measured again.
        if (_isExpanded)
        {
            ApplyBounds();
        }
    }

    public void ApplyTheme(AppThemeMode themeMode)
    {
        ThemeService.ApplyToWindow(this, themeMode);
    }

    private static string L(string key) => LocalizationService.Get(key, LocalizationService.CurrentLanguage);

    private static string FormatShortcut(string? shortcut) => InputSettings.FormatShortcutDisplayName(shortcut, L);

    private static string WithShortcut(string text, string shortcut) =>
        string.IsNullOrWhiteSpace(shortcut) ? text : $"{text} ({shortcut})";

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // A tool window stays out of the taskbar and Alt+Tab, and no-activate keeps a click on the
        // dock from taking focus away from the program the user is working in.
        var handle = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLong(handle, GwlExStyle);
        SetWindowLong(handle, GwlExStyle, exStyle | WsExToolWindow | WsExNoActivate);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _closing = true;
        base.OnClosing(e);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            // The work area may have changed while the dock was hidden.
            ApplyBounds();
            TelemetryService.Track(TelemetryEventNames.FloatingDockShown, "expanded", _isExpanded);
        }
        else if (!_closing)
        {
            // Closing at exit also hides the window; only a hide the user or the setting asked for
            // is recorded.
            TelemetryService.Track(TelemetryEventNames.FloatingDockHidden, "expanded", _isExpanded);
        }
    }

    private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.WorkArea))
        {
            Dispatcher.BeginInvoke(ApplyBounds);
        }
    }

    /// <summary>
    /// Sizes and places the window for the current mode from the remembered anchor. The expanded
    /// height is the dock's measured height, which the placement clamps to the work area.
    /// </summary>
    private void ApplyBounds()
    {
        CompactPanel.Visibility = _isExpanded ? Visibility.Collapsed : Visibility.Visible;
        ExpandedPanel.Visibility = _isExpanded ? Visibility.Visible : Visibility.Collapsed;

        var workArea = SystemParameters.WorkArea;
        Rect bounds;
        if (_isExpanded)
        {
            ExpandedPanel.Measure(new Size(ExpandedWidth, double.PositiveInfinity));
            bounds = _placement.ExpandedBounds(workArea, ExpandedWidth, ExpandedPanel.DesiredSize.Height);
        }
        else
        {
            bounds = _placement.CompactBounds(workArea);
        }

        if (_placement.LastBoundsRecoveryApplied)
        {
            AppLogService.Info("Floating dock moved back inside the work area.");
        }

        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
    }

    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _suppressClick = false;
        _dragging = false;
        _dragCandidate = IsDragHandle(e.OriginalSource as DependencyObject, out var onButton);
        if (!_dragCandidate)
        {
            return;
        }

        _pressY = e.GetPosition(this).Y;
        // The round button captures the mouse itself while pressed; the header is a plain panel,
        // so the window captures for it.
        _capturedForDrag = !onButton && CaptureMouse();
    }

    private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragCandidate || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        // Positions are read relative to the window, which moves with each step, so the offset
        // from the press point is the step still to make.
        var offset = e.GetPosition(this).Y - _pressY;
        if (!_dragging && Math.Abs(offset) < DragThreshold)
        {
            return;
        }

        _dragging = true;
        _placement.StickToRightEdge(Top + offset, SystemParameters.WorkArea, Height);
        ApplyBounds();
    }

    private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragCandidate)
        {
            return;
        }

        if (_dragging)
        {
            // The anchor is taken from where the window actually ended up.
            _placement.CaptureFromWindow(Left, Top, Width, SystemParameters.WorkArea, Height);
            ApplyBounds();
            _suppressClick = true;
        }

        if (_capturedForDrag)
        {
            ReleaseMouseCapture();
        }

        _capturedForDrag = false;
        _dragCandidate = false;
        _dragging = false;
    }

    /// <summary>
    /// The round button and the expanded header (not its buttons) move the dock.
    /// </summary>
    private bool IsDragHandle(DependencyObject? source, out bool onButton)
    {
        onButton = false;
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (ReferenceEquals(current, CompactButton))
            {
                onButton = true;
                return true;
            }

            if (current is ButtonBase)
            {
                return false;
            }

            if (ReferenceEquals(current, DragHeader))
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? GetParent(DependencyObject element) =>
        element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);

    /// <summary>
    /// False for the click that ends a drag, which is consumed here.
    /// </summary>
    private bool TakeClick()
    {
        if (!_suppressClick)
        {
            return true;
        }

        _suppressClick = false;
        return false;
    }

    private void RunAction(string action, EventHandler? handler)
    {
        if (!TakeClick())
        {
            return;
        }

        TelemetryService.Track(TelemetryEventNames.FloatingDockActionUsed, "action", action);
        handler?.Invoke(this, EventArgs.Empty);
    }

    private void CompactButton_Click(object sender, RoutedEventArgs e)
    {
        if (TakeClick())
        {
            ShortcutDockToggleRequested?.Invoke(true);
        }
    }

    private void CollapseButton_Click(object sender, RoutedEventArgs e)
    {
        if (TakeClick())
        {
            ShortcutDockToggleRequested?.Invoke(false);
        }
    }

    private void OpenControlPanelButton_Click(object sender, RoutedEventArgs e) => RunAction("open_control_panel", OpenControlPanelRequested);

    private void ScreenshotButton_Click(object sender, RoutedEventArgs e) => RunAction("screenshot", ScreenshotRequested);

    private void PasteButton_Click(object sender, RoutedEventArgs e) => RunAction("paste", PasteRequested);

    private void WebImageImportButton_Click(object sender, RoutedEventArgs e) => RunAction("web_image_import", WebImageImportRequested);

    private void LockToggleButton_Click(object sender, RoutedEventArgs e) => RunAction("lock_toggle", LockToggleRequested);

    private void HideWorkspaceButton_Click(object sender, RoutedEventArgs e) => RunAction("hide_workspace", HideWorkspaceRequested);

    private void PreviousWorkspaceButton_Click(object sender, RoutedEventArgs e) => RunAction("previous_workspace", PreviousWorkspaceRequested);

    private void NextWorkspaceButton_Click(object sender, RoutedEventArgs e) => RunAction("next_workspace", NextWorkspaceRequested);

    private void PdfWorkbenchButton_Click(object sender, RoutedEventArgs e) => RunAction("pdf_workbench", PdfWorkbenchRequested);

    private void ColorPickerButton_Click(object sender, RoutedEventArgs e) => RunAction("color_picker", ColorPickerRequested);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
