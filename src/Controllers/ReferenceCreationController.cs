/*
 * Turns images from several sources into reference images and reports each outcome to the user.
 * Clipboard creation first tries a file selected in Explorer and then the clipboard through
 * ClipboardImageService, and it hands the bitmap to ReferenceImageManager. Screenshot capture
 * hides the windows, shows an overlay over a snapshot of the virtual screen, and then restores the
 * windows. File imports from a dialog, the material library, a generated GIF or a drop all go
 * through one private import routine that notifies the user, refreshes the UI and records
 * telemetry. The host window supplies every UI effect as a delegate, so the only state this class
 * keeps is the re-entry flags, the clipboard cancellation source and the open overlay.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using PhotoAny.Services;
using PhotoAny.Models;
using PhotoAny.Windows;

namespace PhotoAny.Controllers;

internal sealed class ReferenceCreationController
{
    private readonly Window _owner;
    private readonly ReferenceImageManager _referenceImageManager;
    private readonly GeneralSettings _generalSettings;
    /// <summary>
    /// Called on each lookup through CurrentLanguage, so a language change applies to the next
    /// message without rebuilding the controller.
    /// </summary>
    private readonly Func<AppLanguage> _getLanguage;
    private readonly Action<string, UserNotificationType> _notifyUser;
    private readonly Action _refreshReferenceUi;
    private readonly Action<bool> _setClipboardImportUiState;
    private readonly Action _showWorkspacePage;
    private readonly Action _hideToTray;
    /// <summary>
    /// Exists only while a clipboard creation runs. Its token is passed to the file load, the
    /// clipboard read and the reference creation, and the finally block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _clipboardReferenceCreationCts;
    /// <summary>
    /// Blocks overlapping clipboard runs: a second call while this is set only shows the loading
    /// message and returns false.
    /// </summary>
    private bool _isClipboardReferenceCreationRunning;
    /// <summary>
    /// Set from the start of CaptureScreenshotAsync until it returns, including while the overlay
    /// dialog is open. A repeat call before any overlay is visible gets the opening-tool notice.
    /// </summary>
    private bool _isScreenshotCaptureStarting;
    /// <summary>
    /// Cleared by the overlay's Closed handler, but only if it still refers to that same overlay;
    /// the catch block also clears it.
    /// </summary>
    private ScreenshotOverlayWindow? _activeScreenshotOverlay;

    public ReferenceCreationController(
        Window owner,
        ReferenceImageManager referenceImageManager,
        GeneralSettings generalSettings,
        Func<AppLanguage> getLanguage,
        Action<string, UserNotificationType> notifyUser,
        Action refreshReferenceUi,
        Action<bool> setClipboardImportUiState,
        Action showWorkspacePage,
        Action hideToTray)
    {
        _owner = owner;
        _referenceImageManager = referenceImageManager;
        _generalSettings = generalSettings;
        _getLanguage = getLanguage;
        _notifyUser = notifyUser;
        _refreshReferenceUi = refreshReferenceUi;
        _setClipboardImportUiState = setClipboardImportUiState;
        _showWorkspacePage = showWorkspacePage;
        _hideToTray = hideToTray;
    }

    private AppLanguage CurrentLanguage => _getLanguage();

    private string L(string key) => LocalizationService.Get(key, CurrentLanguage);

    /// <summary>
    /// Returns true only when a reference was created. Sources are tried in order: the Explorer
    /// selection snapshot, then the live Explorer selection, then the clipboard. If a selected file
    /// fails to load, the call ends with an error and does not fall back to the clipboard.
    /// </summary>
    public async Task<bool> CreateFromClipboardAsync(bool showWorkspaceAfterCreate = true)
    {
        if (_isClipboardReferenceCreationRunning)
        {
            _notifyUser(L("ClipboardNetwork.Loading"), UserNotificationType.Info);
            return false;
        }

        _isClipboardReferenceCreationRunning = true;
        _clipboardReferenceCreationCts?.Cancel();
        _clipboardReferenceCreationCts?.Dispose();
        // The new source cancels itself after 10 seconds. Whatever an awaited step does on
        // cancellation, the finally block still resets the flag, the source and the UI state.
        _clipboardReferenceCreationCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Switches the host UI into its importing state; the finally block switches it back on
        // every exit path.
        _setClipboardImportUiState(true);

        try
        {
            BitmapSource? bitmap = null;
            var selectedImagePath = ExplorerSelectionService.TryConsumeSelectionSnapshot()
                ?? ExplorerSelectionService.TryGetSelectedImageFile();
            if (!string.IsNullOrWhiteSpace(selectedImagePath))
            {
                // Decoding runs on a thread-pool thread. The token only stops the work from
                // starting if it is already cancelled; it does not interrupt a load in progress.
                bitmap = await Task.Run(
                    () => ImageFileService.TryLoadBitmapSourceFromFile(selectedImagePath),
                    _clipboardReferenceCreationCts.Token);
                if (bitmap == null)
                {
                    _notifyUser(L("Clipboard.FailedReadImage"), UserNotificationType.Error);
                    return false;
                }
            }

            if (bitmap == null)
            {
                var clipboardBitmap = await TryGetBitmapSourceFromClipboardWithPolicyAsync(_clipboardReferenceCreationCts.Token);
                bitmap = clipboardBitmap.Bitmap;
                // Handled with no bitmap means the clipboard helper has already told the user what
                // went wrong, so the generic no-image warning below is skipped.
                if (clipboardBitmap.Handled && bitmap == null)
                {
                    return false;
                }
            }

            // Reached with null when nothing was selected and the clipboard status fell to the
            // helper's default branch, so no message has been shown yet.
            if (bitmap == null)
            {
                _notifyUser(L("Clipboard.NoImage"), UserNotificationType.Warning);
                return false;
            }

            return await CreateFromBitmapAsync(bitmap, showWorkspaceAfterCreate, _clipboardReferenceCreationCts.Token);
        }
        finally
        {
            _isClipboardReferenceCreationRunning = false;
            _clipboardReferenceCreationCts?.Dispose();
            _clipboardReferenceCreationCts = null;
            _setClipboardImportUiState(false);
        }
    }

    /// <summary>
    /// Synchronous variant. It calls CreateFromImage and always reports success, with no count
    /// check as CreateFromBitmapAsync has.
    /// </summary>
    public void CreateFromBitmap(BitmapSource bitmapSource, bool showPanelAfterCreate)
    {
        _referenceImageManager.CreateFromImage(bitmapSource);
        _notifyUser(L("ReferenceCreate.Done"), UserNotificationType.Success);
        _refreshReferenceUi();
        if (showPanelAfterCreate)
        {
            _showWorkspacePage();
        }
    }

    public async Task<bool> CreateFromBitmapAsync(BitmapSource bitmapSource, bool showPanelAfterCreate, CancellationToken cancellationToken = default)
    {
        // A count of zero or less means nothing was created. The method then returns false without
        // notifying, so the caller decides what to report.
        var createdCount = await _referenceImageManager.CreateFromImagesAsync(new[] { bitmapSource }, cancellationToken);
        if (createdCount <= 0)
        {
            return false;
        }

        _notifyUser(L("ReferenceCreate.Done"), UserNotificationType.Success);
        _refreshReferenceUi();
        if (showPanelAfterCreate)
        {
            _showWorkspacePage();
        }

        return true;
    }

    /// <summary>
    /// Null entries are dropped before the manager sees them. If 3 of 5 sources import, the done
    /// message is formatted with 3; if none import, the all-failed warning is shown instead.
    /// </summary>
    public async Task<int> CreateFromBitmapSourcesAsync(IEnumerable<BitmapSource> bitmapSources, bool showWorkspaceAfterImport = true)
    {
        var sources = bitmapSources.Where(source => source != null).ToList();
        var importedCount = await _referenceImageManager.CreateFromImagesAsync(sources);
        // Logged on every call, including when the count is zero.
        AppLogService.WebImageImportSuccessCount(importedCount);
        if (importedCount > 0)
        {
            TelemetryService.Track("floating_image_created", "source", "workspace");
            _notifyUser(string.Format(L("WebImageImport.ImportDoneFormat"), importedCount), UserNotificationType.Success);
            _refreshReferenceUi();
            if (showWorkspaceAfterImport)
            {
                _showWorkspacePage();
            }
        }
        else
        {
            _notifyUser(L("WebImageImport.ImportFailedAll"), UserNotificationType.Warning);
        }

        return importedCount;
    }

    /// <summary>
    /// Returns (image, false) on success and (null, true) when a problem has already been reported
    /// to the user. Any status not listed returns (null, false), so the caller shows its own
    /// no-image warning.
    /// </summary>
    private async Task<(BitmapSource? Bitmap, bool Handled)> TryGetBitmapSourceFromClipboardWithPolicyAsync(CancellationToken cancellationToken)
    {
        // Clipboard URLs are fetched only when AllowClipboardNetworkImages is on; the byte limit
        // is the service default.
        var result = await ClipboardImageService.LoadImageFromClipboardAsync(
            new ClipboardImageLoadOptions(_generalSettings.AllowClipboardNetworkImages, ClipboardImageService.DefaultMaxNetworkImageBytes),
            cancellationToken);
        if (result.Image is not null)
        {
            // Images from a URL log the source URI; other kinds log only the kind name.
            if (result.SourceKind == ClipboardImageSourceKind.NetworkImageUrl)
            {
                AppLogService.ClipboardImageUrlPasted(result.SourceUri);
            }
            else
            {
                AppLogService.ClipboardImagePasted(result.SourceKind.ToString());
            }

            return (result.Image, false);
        }

        switch (result.Status)
        {
            case ClipboardImageLoadStatus.NetworkImageBlocked:
                return await HandleBlockedClipboardNetworkImageAsync(cancellationToken);
            case ClipboardImageLoadStatus.UnsupportedUrlScheme:
                _notifyUser(L("ClipboardNetwork.OnlyHttpHttpsMessage"), UserNotificationType.Warning);
                return (null, true);
            case ClipboardImageLoadStatus.NetworkImageTooLarge:
                _notifyUser(string.Format(L("ClipboardNetwork.TooLargeMessage"), 20), UserNotificationType.Warning);
                return (null, true);
            case ClipboardImageLoadStatus.NetworkImageCancelled:
                _notifyUser(L("ClipboardNetwork.TimeoutMessage"), UserNotificationType.Warning);
                return (null, true);
            case ClipboardImageLoadStatus.NetworkImageUnsupportedFormat:
                _notifyUser(L("ClipboardNetwork.UnsupportedFormatMessage"), UserNotificationType.Warning);
                return (null, true);
            case ClipboardImageLoadStatus.NetworkImageDecodeFailed:
                _notifyUser(L("ClipboardNetwork.NotRecognizableImageMessage"), UserNotificationType.Warning);
                return (null, true);
            case ClipboardImageLoadStatus.NetworkImageFailed:
                _notifyUser(L("ClipboardNetwork.DownloadFailedMessage"), UserNotificationType.Error);
                return (null, true);
            case ClipboardImageLoadStatus.ImageReadFailed:
                _notifyUser(L("Clipboard.FailedReadImage"), UserNotificationType.Error);
                return (null, true);
            default:
                return (null, false);
        }
    }

    /// <summary>
    /// Throws OperationCanceledException if the token is already cancelled. Otherwise it warns that
    /// network images are disabled and marks the case as handled.
    /// </summary>
    private Task<(BitmapSource? Bitmap, bool Handled)> HandleBlockedClipboardNetworkImageAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _notifyUser(L("Clipboard.NetworkDisabled"), UserNotificationType.Warning);
        return Task.FromResult<(BitmapSource? Bitmap, bool Handled)>((null, true));
    }

    /// <summary>
    /// Returns true only when the overlay dialog closes with true and produces an image. If
    /// transientWindowToHide was visible, it is hidden for the capture and shown again afterwards.
    /// </summary>
    public async Task<bool> CaptureScreenshotAsync(Window? transientWindowToHide = null)
    {
        // When an overlay is already on screen, it is asked to reselect instead of a second
        // overlay being opened.
        if (_activeScreenshotOverlay is { IsVisible: true } activeScreenshotOverlay)
        {
            activeScreenshotOverlay.RequestReselect();
            return false;
        }

        if (_isScreenshotCaptureStarting)
        {
            _notifyUser(L("Screenshot.OpeningTool"), UserNotificationType.Info);
            return false;
        }

        _isScreenshotCaptureStarting = true;
        // A minimized owner counts as not visible, so a cancelled capture then sends the app to
        // the tray rather than showing the workspace.
        var wasVisible = _owner.IsVisible && _owner.WindowState != WindowState.Minimized;
        var transientWasVisible = transientWindowToHide?.IsVisible == true;
        try
        {
            _owner.Hide();
            transientWindowToHide?.Hide();
            // Waits, on the owner's dispatcher, until the hidden windows have left the desktop,
            // and only then captures the virtual screen.
            await WaitForScreenshotSurfaceReadyAsync();

            var snapshot = ScreenshotService.CaptureVirtualScreen();
            var overlay = new ScreenshotOverlayWindow(snapshot, ScreenshotOverlayMode.ReferenceImage);
            _activeScreenshotOverlay = overlay;
            // The reference check stops a late Closed event from clearing a newer overlay that has
            // replaced this one.
            overlay.Closed += (_, _) =>
            {
                if (ReferenceEquals(_activeScreenshotOverlay, overlay))
                {
                    _activeScreenshotOverlay = null;
                }
            };

            // ShowDialog blocks here until the overlay closes; _isScreenshotCaptureStarting stays
            // set the whole time.
            var result = overlay.ShowDialog();
            var success = result == true && overlay.ResultImage is not null;

            if (success && overlay.ResultImage is not null)
            {
                _referenceImageManager.CreateFromImage(overlay.ResultImage);
                _notifyUser(L("Screenshot.ReferenceCreated"), UserNotificationType.Success);
            }
            else
            {
                _notifyUser(L("Screenshot.Cancelled"), UserNotificationType.Info);
            }

            // The reference list is refreshed on both the created and the cancelled path.
            _refreshReferenceUi();
            RestoreAfterScreenshotCapture(wasVisible, transientWasVisible, transientWindowToHide, success);
            return success;
        }
        catch (Exception ex)
        {
            // Any failure while hiding, capturing, showing the overlay or creating the reference
            // ends here. The overlay reference is dropped and the windows are restored as for a
            // cancelled capture, then the error is logged and shown.
            _activeScreenshotOverlay = null;
            RestoreAfterScreenshotCapture(wasVisible, transientWasVisible, transientWindowToHide, false);
            AppLogService.Error("截图流程失败。", ex);
            _notifyUser(L("Dialog.ScreenshotFailedMessage"), UserNotificationType.Error);
            return false;
        }
        finally
        {
            _isScreenshotCaptureStarting = false;
        }
    }

    private async Task WaitForScreenshotSurfaceReadyAsync()
    {
        await ScreenshotService.WaitForHiddenWindowsToLeaveDesktopAsync(_owner.Dispatcher);
    }

    /// <summary>
    /// A transient window that was visible takes priority: it is shown and activated, and the owner
    /// stays hidden. Otherwise the workspace page opens if a reference was created or the owner was
    /// visible; if neither, the app goes to the tray.
    /// </summary>
    private void RestoreAfterScreenshotCapture(bool wasVisible, bool transientWasVisible, Window? transientWindowToHide, bool createdReference)
    {
        if (transientWasVisible && transientWindowToHide is not null)
        {
            transientWindowToHide.Show();
            transientWindowToHide.Activate();
            return;
        }

        if (createdReference || wasVisible)
        {
            _showWorkspacePage();
        }
        else
        {
            _hideToTray();
        }
    }

    /// <summary>
    /// Returns -1 when the source dialog is not confirmed; otherwise it returns the imported count.
    /// The started event is sent before the dialog opens, so a cancel still pairs with a completed
    /// event whose result is cancelled.
    /// </summary>
    public async Task<int> ImportReferenceImagesAsync(Window? owner = null, bool showWorkspaceAfterImport = true)
    {
        TelemetryService.Track("image_import_started", new Dictionary<string, object>
        {
            ["source"] = "local",
            ["destination"] = "workspace"
        });

        var dialog = new ImportSourceChoiceDialog();
        // Uses the controller's own window as the dialog owner when no owner is passed.
        WindowBoundsService.PrepareDialog(dialog, owner ?? _owner);
        var result = dialog.ShowDialog();
        if (result != true)
        {
            TrackImportCompleted("local", "cancelled", 0);
            return -1;
        }

        return await ImportReferenceImageFilesAsync(dialog.SelectedImagePaths, showWorkspaceAfterImport, "local");
    }

    /// <summary>
    /// Library imports never switch to the workspace page. They are tagged library, which also sets
    /// the source on the floating_image_created event.
    /// </summary>
    public async Task<int> ImportReferenceImageFilesFromMaterialLibraryAsync(IEnumerable<string> filePaths)
    {
        TelemetryService.Track("image_import_started", new Dictionary<string, object>
        {
            ["source"] = "library",
            ["destination"] = "workspace"
        });
        return await ImportReferenceImageFilesAsync(filePaths, showWorkspaceAfterImport: false, source: "library");
    }

    /// <summary>
    /// A generated GIF is imported as a single local file without switching pages.
    /// </summary>
    public async Task<int> ImportGeneratedGifAsync(string filePath)
    {
        TelemetryService.Track("image_import_started", new Dictionary<string, object>
        {
            ["source"] = "local",
            ["destination"] = "workspace"
        });
        return await ImportReferenceImageFilesAsync(new[] { filePath }, showWorkspaceAfterImport: false, source: "local");
    }

    /// <summary>
    /// Dropped paths are expanded and filtered first. If none remain, the user is warned, 0 is
    /// returned and no telemetry is sent.
    /// </summary>
    public async Task<int> ImportDroppedReferenceImagesAsync(IEnumerable<string> droppedPaths, bool showWorkspaceAfterImport = true)
    {
        var imagePaths = ResolveImportableImagePaths(droppedPaths).ToList();
        if (imagePaths.Count == 0)
        {
            _notifyUser(L("Import.Empty"), UserNotificationType.Warning);
            return 0;
        }

        TelemetryService.Track("image_import_started", new Dictionary<string, object>
        {
            ["source"] = "drag_drop",
            ["destination"] = "workspace"
        });
        return await ImportReferenceImageFilesAsync(imagePaths, showWorkspaceAfterImport, "drag_drop");
    }

    /// <summary>
    /// Every import path ends here. Shows the result, refreshes the list, opens the workspace only
    /// if something was imported, then records completion and, on success, a creation event.
    /// </summary>
    private async Task<int> ImportReferenceImageFilesAsync(IEnumerable<string> filePaths, bool showWorkspaceAfterImport, string source)
    {
        var importedCount = await _referenceImageManager.ImportImagesAsync(filePaths);
        // For example, 4 imported gives the done message with 4 as a success; 0 gives the failed
        // text as a warning.
        _notifyUser(importedCount > 0 ? string.Format(L("Import.DoneFormat"), importedCount) : L("Import.Failed"), importedCount > 0 ? UserNotificationType.Success : UserNotificationType.Warning);
        _refreshReferenceUi();

        if (showWorkspaceAfterImport && importedCount > 0)
        {
            _showWorkspacePage();
        }

        TrackImportCompleted(source, importedCount > 0 ? "success" : "failed", importedCount);
        if (importedCount > 0)
        {
            // Every source other than library is reported as workspace here.
            TelemetryService.Track("floating_image_created", "source", source == "library" ? "library" : "workspace");
        }

        return importedCount;
    }

    /// <summary>
    /// The count is sent as a bucket from TelemetryService.BucketCount rather than as a raw number.
    /// </summary>
    private static void TrackImportCompleted(string source, string result, int count)
    {
        TelemetryService.Track("image_import_completed", new Dictionary<string, object>
        {
            ["source"] = source,
            ["destination"] = "workspace",
            ["result"] = result,
            ["count_bucket"] = TelemetryService.BucketCount(count)
        });
    }

    /// <summary>
    /// Lazily yields supported image files. A file path is kept if its type is supported, a
    /// directory contributes its supported files from the top level only, and blank or missing
    /// paths are skipped. A path string already yielded, compared ignoring case, is not yielded
    /// again.
    /// </summary>
    private static IEnumerable<string> ResolveImportableImagePaths(IEnumerable<string> paths)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            if (File.Exists(path))
            {
                if (ImageFileService.IsSupportedImageFile(path) && seen.Add(path))
                {
                    yield return path;
                }

                continue;
            }

            if (!Directory.Exists(path))
            {
                continue;
            }

            IEnumerable<string> files;
            try
            {
                // A directory that cannot be listed is skipped, and the rest of the drop is still
                // processed.
                files = Directory.EnumerateFiles(path, "*.*", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                continue;
            }

            foreach (var filePath in files)
            {
                if (ImageFileService.IsSupportedImageFile(filePath) && seen.Add(filePath))
                {
                    yield return filePath;
                }
            }
        }
    }
}
