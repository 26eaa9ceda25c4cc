using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PhotoAny.Models;
using PhotoAny.Services;
using PhotoAny.Windows;

namespace PhotoAny;

/// <summary>
/// The windows this panel opens beside itself: the floating dock with its quick actions, the web
/// image import for the workspace, the PDF workbench with its capture, and the screen colour
/// picker. Also the watch on session and display changes that recovers the reference windows.
/// </summary>
public partial class MainWindow
{
    private FloatingDockWindow? _floatingDock;
    private PdfWorkbenchWindow? _pdfWorkbenchWindow;
    private WebImageImportDialog? _workspaceWebImageImportDialog;
    private bool _isColorPickerOpening;
    private WindowEnvironmentEventSource? _windowEnvironmentEventSource;

    // ----- Floating dock -----

    /// <summary>
    /// Shows, expands or hides the dock as the settings ask. Nothing shows before the access gate
    /// has let the program in.
    /// </summary>
    private void ApplyFloatingDockState()
    {
        if (!_canAcceptAuthorizedCommands || _isRealExit)
        {
            return;
        }

        // The shortcut dock needs the window too, expanded, even with the floating dock turned off.
        if (!_generalSettings.ShowFloatingDock && !_generalSettings.ShowShortcutDock)
        {
            _floatingDock?.Hide();
            return;
        }

        var dock = EnsureFloatingDock();
        dock.SetExpanded(_generalSettings.ShowShortcutDock);
        dock.Show();
    }

    private FloatingDockWindow EnsureFloatingDock()
    {
        if (_floatingDock is not null)
        {
            return _floatingDock;
        }

        var dock = new FloatingDockWindow(() => _inputSettings);
        dock.ScreenshotRequested += (_, _) => _ = CaptureScreenshotAsync();
        dock.PasteRequested += (_, _) => _ = _referenceCreationController.CreateFromClipboardAsync(showWorkspaceAfterCreate: false);
        dock.WebImageImportRequested += (_, _) => OpenWorkspaceWebImageImport();
        dock.LockToggleRequested += (_, _) => _referenceRuntimeController.ToggleTraceAssistMode();
        dock.HideWorkspaceRequested += (_, _) => _referenceRuntimeController.ToggleWorkspaceHidden();
        dock.PreviousWorkspaceRequested += (_, _) => _workspacePageController.SwitchToPreviousWorkspaceByShortcut();
        dock.NextWorkspaceRequested += (_, _) => _workspacePageController.SwitchToNextWorkspaceByShortcut();
        dock.PdfWorkbenchRequested += (_, _) => OpenPdfWorkbench();
        dock.ColorPickerRequested += (_, _) => OpenScreenColorPicker();
        dock.OpenControlPanelRequested += (_, _) => ShowControlPanel();
        dock.ShortcutDockToggleRequested += SetShortcutDockExpanded;
        dock.Closed += (_, _) =>
        {
            if (ReferenceEquals(_floatingDock, dock))
            {
                _floatingDock = null;
            }
        };
        _floatingDock = dock;
        return dock;
    }

    /// <summary>
    /// The dock steps aside while the screen is captured, so it is not in the picture; the
    /// creation controller hides and brings back the panel itself.
    /// </summary>
    private async Task<bool> CaptureScreenshotAsync()
    {
        var dockWasVisible = _floatingDock?.IsVisible == true;
        _floatingDock?.Hide();
        try
        {
            return await _referenceCreationController.CaptureScreenshotAsync();
        }
        finally
        {
            if (dockWasVisible && !_isRealExit)
            {
                _floatingDock?.Show();
            }
        }
    }

    /// <summary>
    /// The toggle-dock shortcut: expands the dock into the shortcut dock, or folds it back.
    /// </summary>
    private void ToggleShortcutDock()
    {
        SetShortcutDockExpanded(!(_floatingDock is { IsVisible: true, IsExpanded: true }));
    }

    private void SetShortcutDockExpanded(bool expanded)
    {
        if (_generalSettings.ShowShortcutDock != expanded)
        {
            _generalSettings.ShowShortcutDock = expanded;
            GeneralSettingsService.Save(_generalSettings);
        }

        ApplyFloatingDockState();
    }

    // ----- Web image import into the workspace -----

    /// <summary>
    /// One modeless dialog at a time; a second request brings the open one back. Imported images
    /// become references of the current workspace.
    /// </summary>
    private void OpenWorkspaceWebImageImport()
    {
        if (_workspaceWebImageImportDialog is { IsLoaded: true } existingDialog)
        {
            BringToFront(existingDialog);
            return;
        }

        TelemetryService.Track(TelemetryEventNames.WebImportOpened, "destination", "workspace");
        TelemetryService.Track(TelemetryEventNames.ImageImportStarted, new Dictionary<string, object?>
        {
            ["source"] = "web",
            ["destination"] = "workspace"
        });
        var dialog = new WebImageImportDialog(LocalizationService.CurrentLanguage, WebImageImportTarget.Workspace);
        WindowBoundsService.PrepareModelessWindow(dialog, this);
        var completed = false;
        dialog.ImportCompleted += async images =>
        {
            completed = true;
            var imported = await _referenceCreationController.CreateFromBitmapSourcesAsync(images, showWorkspaceAfterImport: false);
            var result = imported == 0 ? "failed" : imported < images.Count ? "partial" : "success";
            TrackWebImportCompleted(result, TelemetryService.BucketCount(imported));
        };
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(_workspaceWebImageImportDialog, dialog))
            {
                _workspaceWebImageImportDialog = null;
            }

            // A close with no import behind it counts as cancelled, once.
            if (!completed)
            {
                TrackWebImportCompleted("cancelled", "1");
            }
        };
        _workspaceWebImageImportDialog = dialog;
        dialog.Show();
        dialog.Activate();
    }

    private static void TrackWebImportCompleted(string result, string countBucket)
    {
        TelemetryService.Track(TelemetryEventNames.WebImportCompleted, new Dictionary<string, object?>
        {
            ["destination"] = "workspace",
            ["result"] = result,
            ["count_bucket"] = countBucket
        });
        TelemetryService.Track(TelemetryEventNames.ImageImportCompleted, new Dictionary<string, object?>
        {
            ["source"] = "web",
            ["destination"] = "workspace",
            ["result"] = result,
            ["count_bucket"] = countBucket
        });
    }

    // ----- PDF workbench -----

    private void OpenPdfWorkbench()
    {
        if (_pdfWorkbenchWindow is { IsLoaded: true } existingWindow)
        {
            BringToFront(existingWindow);
            return;
        }

        var window = new PdfWorkbenchWindow(CapturePdfPageAsync, _generalSettings.ThemeMode);
        WindowBoundsService.PrepareModelessWindow(window, this);
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_pdfWorkbenchWindow, window))
            {
                _pdfWorkbenchWindow = null;
            }
        };
        _pdfWorkbenchWindow = window;
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// The PDF workbench's capture. References only: the visible references composed as laid out
    /// (null when none is visible). Current screen: the panel, dock and workbench step aside, the
    /// screen is captured and the user picks an area. Exclude references: the same with the
    /// visible references hidden until the area is picked. Null when the pick is cancelled.
    /// </summary>
    private async Task<BitmapSource?> CapturePdfPageAsync(PdfCaptureMode mode)
    {
        if (mode == PdfCaptureMode.ReferencesOnly)
        {
            return _referenceImageManager.CaptureCurrentReferenceLayout();
        }

        var pdfWindow = _pdfWorkbenchWindow;
        var pdfWasVisible = pdfWindow?.IsVisible == true;
        var panelWasVisible = IsVisible && WindowState != WindowState.Minimized;
        var dockWasVisible = _floatingDock?.IsVisible == true;
        IDisposable? hiddenReferences = null;
        try
        {
            pdfWindow?.Hide();
            if (panelWasVisible)
            {
                Hide();
            }

            _floatingDock?.Hide();
            if (mode == PdfCaptureMode.ExcludeReferences)
            {
                hiddenReferences = _referenceImageManager.TemporarilyHideVisibleReferencesForCapture();
            }

            await ScreenshotService.WaitForHiddenWindowsToLeaveDesktopAsync(Dispatcher);
            var snapshot = ScreenshotService.CaptureVirtualScreen();
            var overlay = new ScreenshotOverlayWindow(snapshot, ScreenshotOverlayMode.PdfImport);
            return overlay.ShowDialog() == true ? overlay.ResultImage : null;
        }
        finally
        {
            hiddenReferences?.Dispose();
            if (dockWasVisible)
            {
                _floatingDock?.Show();
            }

            if (panelWasVisible)
            {
                Show();
            }

            if (pdfWasVisible && pdfWindow is not null)
            {
                pdfWindow.Show();
                pdfWindow.Activate();
            }
        }
    }

    // ----- Screen colour picker -----

    /// <summary>
    /// The picker captures the screen as it is built, so the panel and the dock step aside first
    /// and come back when it closes.
    /// </summary>
    private async void OpenScreenColorPicker()
    {
        if (_isColorPickerOpening)
        {
            return;
        }

        _isColorPickerOpening = true;
        var panelWasVisible = IsVisible && WindowState != WindowState.Minimized;
        var dockWasVisible = _floatingDock?.IsVisible == true;
        try
        {
            if (panelWasVisible)
            {
                Hide();
            }

            _floatingDock?.Hide();
            await ScreenshotService.WaitForHiddenWindowsToLeaveDesktopAsync(Dispatcher);
            var picker = new ColorPickerOverlayWindow();
            picker.ShowDialog();
        }
        catch (Exception ex)
        {
            AppLogService.Error("Screen colour picker failed.", ex);
            NotifyUser(L("Dialog.ScreenshotFailedMessage"), UserNotificationType.Error, "color-picker.failed");
        }
        finally
        {
            if (dockWasVisible)
            {
                _floatingDock?.Show();
            }

            if (panelWasVisible)
            {
                Show();
                Activate();
            }

            _isColorPickerOpening = false;
        }
    }

    // ----- Session and display changes -----

    private void InitializeWindowEnvironmentWatch()
    {
        _windowEnvironmentEventSource = new WindowEnvironmentEventSource(this);
        _windowEnvironmentEventSource.Changed += WindowEnvironment_Changed;
    }

    private void DisposeWindowEnvironmentWatch()
    {
        if (_windowEnvironmentEventSource is null)
        {
            return;
        }

        _windowEnvironmentEventSource.Changed -= WindowEnvironment_Changed;
        _windowEnvironmentEventSource.Dispose();
        _windowEnvironmentEventSource = null;
    }

    /// <summary>
    /// After an unlock, a remote connect or disconnect, or a display or scale change, the
    /// reference windows are put back on screen in their intended state. Locking needs nothing.
    /// </summary>
    private void WindowEnvironment_Changed(WindowEnvironmentChangeKind kind)
    {
        if (kind == WindowEnvironmentChangeKind.SessionLock || _isRealExit)
        {
            return;
        }

        RunOnUiThread(() =>
        {
            try
            {
                _referenceImageManager.RecoverRuntimeWindows(kind);
                _uiRefreshCoordinator.Refresh(UiRefreshScope.WorkspacePage | UiRefreshScope.WorkspaceList);
            }
            catch (Exception ex)
            {
                AppLogService.Error($"Reference window recovery failed. Reason={kind}.", ex);
            }
        });
    }

    /// <summary>
    /// Session and display notices from the system, and scale changes of this window. System
    /// events arrive on their own thread; the handler above moves them to the UI thread.
    /// </summary>
    private sealed class WindowEnvironmentEventSource : IWindowEnvironmentEventSource
    {
        private readonly Window _window;
        private bool _disposed;

        public WindowEnvironmentEventSource(Window window)
        {
            _window = window;
            SystemEvents.SessionSwitch += OnSessionSwitch;
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            _window.DpiChanged += OnDpiChanged;
        }

        public event Action<WindowEnvironmentChangeKind>? Changed;

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            WindowEnvironmentChangeKind? kind = e.Reason switch
            {
                SessionSwitchReason.RemoteConnect or SessionSwitchReason.ConsoleConnect => WindowEnvironmentChangeKind.RemoteConnect,
                SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.ConsoleDisconnect => WindowEnvironmentChangeKind.RemoteDisconnect,
                SessionSwitchReason.SessionLock => WindowEnvironmentChangeKind.SessionLock,
                SessionSwitchReason.SessionUnlock or SessionSwitchReason.SessionLogon => WindowEnvironmentChangeKind.SessionUnlock,
                _ => null
            };
            if (kind is { } changeKind)
            {
                Raise(changeKind);
            }
        }

        private void OnDisplaySettingsChanged(object? sender, EventArgs e) => Raise(WindowEnvironmentChangeKind.DisplaySettingsChanged);

        private void OnDpiChanged(object sender, DpiChangedEventArgs e) => Raise(WindowEnvironmentChangeKind.DpiChanged);

        private void Raise(WindowEnvironmentChangeKind kind)
        {
            if (!_disposed)
            {
                Changed?.Invoke(kind);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            _window.DpiChanged -= OnDpiChanged;
        }
    }
}
