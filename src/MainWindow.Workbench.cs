using System.Windows;
using PhotoAny.Models;
using PhotoAny.Services;
using PhotoAny.Windows;

namespace PhotoAny;

/// <summary>
/// The image workbench: one dialog per workspace, opened by the reference manager's workbench
/// requests (a reference's edit, crop, OCR... and its GIF split and merge) and saving back through
/// the manager.
/// </summary>
public partial class MainWindow
{
    private readonly Dictionary<string, ImageWorkbenchDialog> _imageWorkbenchDialogs = new(StringComparer.OrdinalIgnoreCase);

    private void InitializeWorkbenchHost()
    {
        _referenceImageManager.ImageWorkbenchRequested += request => RunOnUiThread(() => OpenImageWorkbench(request));
        _referenceImageManager.GifWorkbenchRequested += request => RunOnUiThread(() => OpenGifWorkbench(request));
    }

    private void ApplyThemeToWorkbenches(AppThemeMode themeMode)
    {
        foreach (var dialog in _imageWorkbenchDialogs.Values)
        {
            dialog.RefreshTheme(themeMode);
        }
    }

    /// <summary>
    /// On a real exit the dialogs close without their unsaved-changes question, which could not be
    /// answered while the application shuts down.
    /// </summary>
    private void CloseWorkbenchesForExit()
    {
        foreach (var dialog in _imageWorkbenchDialogs.Values.ToList())
        {
            dialog.CloseDiscardingChanges();
        }
    }

    /// <summary>
    /// An open dialog for the request's workspace takes the image in and switches to the asked
    /// tab; otherwise a new dialog opens on it.
    /// </summary>
    private void OpenImageWorkbench(ImageWorkbenchRequest request)
    {
        if (_imageWorkbenchDialogs.TryGetValue(request.WorkspaceId, out var existing))
        {
            existing.ImportRequest(request);
            BringToFront(existing);
            return;
        }

        ShowNewImageWorkbench(new ImageWorkbenchDialog(request));
    }

    /// <summary>
    /// A reference's GIF split or merge goes to the current workspace's dialog, which opens the
    /// GIF tab or the sprite-sheet-to-GIF workflow as the request asks.
    /// </summary>
    private void OpenGifWorkbench(GifWorkbenchRequest request)
    {
        var workspaceId = _referenceImageManager.CurrentWorkspace.Id;
        if (_imageWorkbenchDialogs.TryGetValue(workspaceId, out var existing))
        {
            existing.ImportGifRequest(request);
            BringToFront(existing);
            return;
        }

        ShowNewImageWorkbench(new ImageWorkbenchDialog(workspaceId, request));
    }

    private void ShowNewImageWorkbench(ImageWorkbenchDialog dialog)
    {
        var workspaceId = dialog.WorkspaceId;
        dialog.TextRecognitionService = new WindowsImageTextRecognitionService();
        dialog.WorkspaceReferenceProvider = () =>
            string.Equals(_referenceImageManager.CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase)
                ? _referenceImageManager.GetCurrentReferenceStates()
                : _referenceImageManager.GetWorkspaceReferenceStatesSnapshot(workspaceId);
        dialog.ApplyCurrentRequested += async (_, args) =>
        {
            if (string.IsNullOrWhiteSpace(args.ReferenceId))
            {
                args.Succeeded = false;
                args.Message = L("ImageWorkbench.ReferenceMissing");
                return;
            }

            var (success, message) = await _referenceImageManager.ApplyWorkbenchImageAsync(workspaceId, args.ReferenceId, args.Image);
            args.Succeeded = success;
            args.Message = message;
            if (success)
            {
                _uiRefreshCoordinator.RefreshAllUi();
            }
        };
        dialog.SaveAsNewRequested += async (_, args) =>
        {
            var (success, message, referenceId) = await _referenceImageManager.SaveWorkbenchImageAsNewAsync(workspaceId, args.Image);
            args.Succeeded = success;
            args.Message = message;
            args.CreatedReferenceId = referenceId;
            if (success)
            {
                _uiRefreshCoordinator.RefreshAllUi();
            }
        };
        dialog.ImportTextRequested += (_, args) =>
        {
            // Text references are added to the current workspace, so a dialog of another
            // workspace cannot add one.
            if (!string.Equals(_referenceImageManager.CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
            {
                args.Succeeded = false;
                NotifyUser(L("ImageWorkbench.WorkspaceChanged"), UserNotificationType.Warning, "image-workbench.text-import");
                return;
            }

            _referenceImageManager.CreateTextReference(args.Text);
            args.Succeeded = true;
            _uiRefreshCoordinator.RefreshAllUi();
        };
        dialog.GifFramesImportRequested += async (_, args) =>
        {
            // As with text, the frames are added to the current workspace only.
            if (!string.Equals(_referenceImageManager.CurrentWorkspace.Id, workspaceId, StringComparison.OrdinalIgnoreCase))
            {
                NotifyUser(L("ImageWorkbench.WorkspaceChanged"), UserNotificationType.Warning, "image-workbench.gif-import");
                return;
            }

            args.ImportedCount = await _referenceImageManager.CreateFromImagesAsync(args.Images);
            if (args.ImportedCount > 0)
            {
                _uiRefreshCoordinator.RefreshAllUi();
            }
        };
        // The dialog's own GIF split button opens the GIF tab of the same dialog.
        dialog.GifSplitRequested += dialog.ImportGifRequest;
        dialog.Closed += (_, _) =>
        {
            if (_imageWorkbenchDialogs.TryGetValue(workspaceId, out var current) && ReferenceEquals(current, dialog))
            {
                _imageWorkbenchDialogs.Remove(workspaceId);
            }
        };
        _imageWorkbenchDialogs[workspaceId] = dialog;
        WindowBoundsService.PrepareModelessWindow(dialog, this);
        dialog.Show();
        dialog.Activate();
    }

    private static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
    }
}
