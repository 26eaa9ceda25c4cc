using System;
using System.Windows;
using PhotoAny.Models;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace PhotoAny.Services;

/// <summary>
/// The notification-area icon that stays while the main window is hidden to the tray. Its menu
/// opens the control panel, hides it to the tray or exits; a double-click opens the panel. The
/// owner calls Refresh whenever the window is shown, hidden or changes state.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly Action _showControlPanel;
    private readonly Action _hideToTray;
    private readonly Action _exitApplication;
    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly Forms.ContextMenuStrip _menu;
    private readonly Forms.ToolStripMenuItem _showItem;
    private readonly Forms.ToolStripMenuItem _hideItem;
    private readonly Forms.ToolStripMenuItem _exitItem;
    private readonly Drawing.Icon _icon;
    private bool _disposed;

    public TrayIconService(Action showControlPanel, Action hideToTray, Action exitApplication)
    {
        _showControlPanel = showControlPanel;
        _hideToTray = hideToTray;
        _exitApplication = exitApplication;

        _showItem = new Forms.ToolStripMenuItem();
        _showItem.Click += (_, _) => _showControlPanel();
        _hideItem = new Forms.ToolStripMenuItem();
        _hideItem.Click += (_, _) => _hideToTray();
        _exitItem = new Forms.ToolStripMenuItem();
        _exitItem.Click += (_, _) => _exitApplication();
        _menu = new Forms.ContextMenuStrip();
        _menu.Items.AddRange(new Forms.ToolStripItem[] { _showItem, _hideItem, new Forms.ToolStripSeparator(), _exitItem });
        // The enabled states are read again as the menu opens, so they are right even when the
        // window changed without a Refresh.
        _menu.Opening += (_, _) => Refresh();

        _icon = LoadApplicationIcon();
        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = _icon,
            ContextMenuStrip = _menu
        };
        _notifyIcon.MouseDoubleClick += (_, args) =>
        {
            if (args.Button == Forms.MouseButtons.Left)
            {
                _showControlPanel();
            }
        };

        Refresh();
        _notifyIcon.Visible = true;
        AppLogService.Info("Tray icon created.");
    }

    /// <summary>
    /// Re-applies the texts in the current language and enables show or hide by whether the main
    /// window is on screen.
    /// </summary>
    public void Refresh()
    {
        if (_disposed)
        {
            return;
        }

        var language = LocalizationService.CurrentLanguage;
        // NotifyIcon.Text throws above 127 characters; the window title is far below that.
        _notifyIcon.Text = AppVersionInfo.WindowTitle;
        _showItem.Text = LocalizationService.Get("Tray.OpenControlPanel", language);
        _hideItem.Text = LocalizationService.Get("Tray.HideToTray", language);
        _exitItem.Text = LocalizationService.Get("Tray.Exit", language);

        var mainWindow = Application.Current?.MainWindow;
        var panelOnScreen = mainWindow is { IsVisible: true } && mainWindow.WindowState != WindowState.Minimized;
        _showItem.Enabled = !panelOnScreen;
        _hideItem.Enabled = mainWindow is { IsVisible: true };
    }

    /// <summary>
    /// The executable's own icon; a process without a readable executable path gets the system's
    /// application icon.
    /// </summary>
    private static Drawing.Icon LoadApplicationIcon()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                var icon = Drawing.Icon.ExtractAssociatedIcon(processPath);
                if (icon is not null)
                {
                    return icon;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogService.Error("Tray icon could not be read from the executable.", ex);
        }

        return (Drawing.Icon)Drawing.SystemIcons.Application.Clone();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Hidden first, so the icon leaves the notification area at once instead of lingering
        // until the mouse passes over it.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
        _icon.Dispose();
    }
}
