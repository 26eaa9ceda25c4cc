/*
 * Modal gate that keeps the user from continuing until a required update is installed or the user
 * exits. The constructor fills localized text from the update state. Update downloads the
 * installer with progress, schedules it to run after this process exits and closes with
 * DialogResult true, and callers can also read InstallerStarted. Exit during a download only
 * cancels the shared token, and the window closes once the awaited download reports cancellation.
 * OnClosing rejects every close unless a button path has set _allowClose first.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Windows;

internal partial class RequiredUpdateWindow : Window
{
    private readonly LicenseSettings _settings;
    private readonly CancellationTokenSource _downloadCancellation = new();
    /// <summary>
    /// Only the code paths that decide the outcome set this flag; OnClosing cancels all other close
    /// attempts, such as the title-bar button or Alt+F4.
    /// </summary>
    private bool _allowClose;
    private bool _installerStarted;
    private bool _downloadInProgress;
    /// <summary>
    /// Separates a cancellation caused by Exit, which closes the window, from any other
    /// cancellation, which returns the dialog to its ready state.
    /// </summary>
    private bool _exitRequested;

    internal RequiredUpdateWindow(Window owner, LicenseSettings settings, UpdateCheckState state)
    {
        InitializeComponent();
        WindowBoundsService.PrepareDialog(this, owner);
        _settings = settings;
        Title = L("UpdateGate.Title");
        TitleText.Text = L("UpdateGate.Title");
        // Shows DisplayLatestVersion when it is non-empty, otherwise the raw LatestVersion.
        VersionText.Text = string.Format(L("UpdateGate.VersionFormat"), state.CurrentVersion, state.DisplayLatestVersion.Length > 0 ? state.DisplayLatestVersion : state.LatestVersion);
        ReasonText.Text = state.IsFromTrustedCache ? L("UpdateGate.CachedReason") : L("UpdateGate.Reason");
        NotesText.Text = string.IsNullOrWhiteSpace(state.ReleaseNotes) ? L("UpdateGate.NotesFallback") : state.ReleaseNotes;
        StatusText.Text = L("UpdateGate.Ready");
        ExitButton.Content = L("UpdateGate.Exit");
        UpdateButton.Content = L("UpdateGate.UpdateNow");
    }

    internal bool InstallerStarted => _installerStarted;

    private static string L(string key)
    {
        return LocalizationService.Get(key, LocalizationService.CurrentLanguage);
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        _downloadInProgress = true;
        DownloadProgress.Visibility = Visibility.Visible;
        DownloadProgress.IsIndeterminate = false;
        StatusText.Text = L("UpdateGate.Downloading");

        // A Progress created here raises its callback on the UI thread, so the callback may update
        // controls; a report without a percent leaves the bar at its last value.
        var progress = new Progress<UpdateDownloadProgress>(value =>
        {
            if (value.Percent.HasValue)
            {
                DownloadProgress.Value = value.Percent.Value;
            }

            StatusText.Text = value.Percent.HasValue
                ? string.Format(L("UpdateGate.ProgressFormat"), value.Percent.Value)
                : L("UpdateGate.Downloading");
        });

        try
        {
            string installerPath = await UpdateCheckService.DownloadInstallerAsync(_settings, progress, _downloadCancellation.Token);
            // Catches an Exit click that arrived after the download finished, so the installer is
            // not scheduled once exit was requested.
            _downloadCancellation.Token.ThrowIfCancellationRequested();
            StatusText.Text = L("UpdateGate.StartingInstaller");
            UpdateCheckService.StartInstallerAfterCurrentProcessExit(installerPath);
            _installerStarted = true;
            // _allowClose must be set before DialogResult, because assigning DialogResult closes
            // the modal window and runs OnClosing.
            _allowClose = true;
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            _downloadInProgress = false;
            if (_exitRequested)
            {
                _allowClose = true;
                DialogResult = false;
                return;
            }

            StatusText.Text = L("UpdateGate.Ready");
            UpdateButton.IsEnabled = true;
            ExitButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            _downloadInProgress = false;
            AppLogService.Error("Required update download or launch failed.", ex);
            StatusText.Text = L("UpdateGate.Failed");
            UpdateButton.Content = L("UpdateGate.Retry");
            UpdateButton.IsEnabled = true;
            ExitButton.IsEnabled = true;
        }
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        if (_downloadInProgress)
        {
            _exitRequested = true;
            ExitButton.IsEnabled = false;
            StatusText.Text = L("UpdateGate.Cancelling");
            // The window stays open here; the cancellation branch of the awaiting click handler
            // closes it after the download stops.
            _downloadCancellation.Cancel();
            return;
        }

        _allowClose = true;
        DialogResult = false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _downloadCancellation.Dispose();
        base.OnClosed(e);
    }
}
