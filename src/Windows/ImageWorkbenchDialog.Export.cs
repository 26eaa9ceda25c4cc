/*
 * Splits GIFs into frames, exports workbench output to files and saves edited images back through
 * events. The export button picks a path by the selected tab: SVG or OCR text goes to one file or
 * to a folder, GIF frames go into a ZIP, and other tabs write one bitmap or a ZIP of PNGs. Each
 * long-running operation sets _saveInProgress and calls UpdateActionAvailability before starting,
 * and resets both in a finally block. File writing runs on the thread pool through
 * ExecuteFileExportAsync. Saving checked items either applies each one to its current reference or
 * raises events that create new references.
 */
using Microsoft.Win32;
using PhotoAny.Models;
using PhotoAny.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using Media = System.Windows.Media;

namespace PhotoAny.Windows;

public partial class ImageWorkbenchDialog : Window
{
    /// <summary>
    /// Reads the value from the box that matches the chosen mode, rejects text that does not parse
    /// or is not positive, then decodes each item's GIF and stores its frames on the item.
    /// </summary>
    private async Task SplitGifItemsAsync(IReadOnlyList<WorkbenchImageItem> items)
    {
        // IsChecked is a nullable bool, so an unset radio button counts as interval mode.
        var maximumMode = WorkbenchGifMaximumModeRadioButton.IsChecked == true;
        var valueText = maximumMode ? WorkbenchGifMaximumOutputTextBox.Text : WorkbenchGifFrameIntervalTextBox.Text;
        if (_saveInProgress || !int.TryParse(valueText, out var value) || value <= 0)
        {
            SetWorkbenchStatus("GifWorkbench.CheckSplitSettings");
            return;
        }

        // In maximum mode the value is capped, so 250 becomes 100. In interval mode only the lower
        // bound of 1 applies, so 3 stays 3.
        value = maximumMode ? Math.Clamp(value, 1, 100) : Math.Max(1, value);
        _saveInProgress = true;
        UpdateActionAvailability();
        try
        {
            foreach (var item in items)
            {
                // Items with no source path, or whose file is gone, are skipped and keep their
                // earlier frames and HasGifSplitOutput flag.
                if (string.IsNullOrWhiteSpace(item.SourcePath) || !File.Exists(item.SourcePath)) continue;
                var output = await GifProcessingService.DecodeFramesAsync(
                    item.SourcePath,
                    maximumMode ? GifSplitMode.MaximumFrameCount : GifSplitMode.FrameInterval,
                    value);
                // Keeps only the first frame for each SourceFrameIndex. Decoded frames with
                // indices 0, 0, 4 become 0, 4.
                item.GifFrames = [.. output.Frames
                    .GroupBy(frame => frame.SourceFrameIndex)
                    .Select(group => group.First())];
                item.HasGifSplitOutput = true;
            }

            // The preview is rebuilt from the active item only, even when the active item was not
            // among those split.
            _gifPreviewFrames.Clear();
            if (_activeItem is not null)
            {
                foreach (var frame in _activeItem.GifFrames)
                    _gifPreviewFrames.Add(frame);
            }
            SetWorkbenchStatus("ImageWorkbench.GifSplitCompleted");
        }
        catch (Exception ex)
        {
            // An exception stops the loop. Items processed before the failure keep their new
            // frames.
            AppLogService.Error("Batch GIF splitting failed.", ex);
            SetWorkbenchStatus("GifWorkbench.SplitFailed");
        }
        finally
        {
            _saveInProgress = false;
            UpdateActionAvailability();
        }
    }

    /// <summary>
    /// Runs as an async void event handler. The order of the tab checks decides which export runs,
    /// and every tab not tested here falls through to bitmap export.
    /// </summary>
    private async void ExportWorkbenchButton_Click(object sender, RoutedEventArgs e)
    {
        var items = GetAllOutputItems();
        if (items.Count == 0)
        {
            SetWorkbenchStatus("ImageWorkbench.ImportImagesFirst");
            return;
        }

        if (SelectedWorkbenchTab == ImageWorkbenchTab.SvgTrace)
        {
            await ExportTextOutputsAsync(items, ".svg", item => item.SvgContent);
            return;
        }

        if (SelectedWorkbenchTab == ImageWorkbenchTab.TextRecognition)
        {
            // Copies the OCR box text onto the active item first, so edits made in the box are
            // included in the export.
            if (_activeItem is not null)
                _activeItem.RecognizedText = OcrResultTextBox.Text;
            await ExportTextOutputsAsync(items, ".txt", item => item.RecognizedText);
            return;
        }

        if (SelectedWorkbenchTab == ImageWorkbenchTab.GifSplit)
        {
            await ExportGifFramesAsync(items);
            return;
        }

        // The suggested name comes from the active item and the current tab, not from each
        // exported item.
        var outputBaseName = CreateOutputBaseName();
        if (items.Count == 1)
        {
            var dialog = new SaveFileDialog
            {
                Title = L("ImageWorkbench.Export"),
                FileName = outputBaseName + ".png",
                Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg|Bitmap (*.bmp)|*.bmp",
                AddExtension = true,
                DefaultExt = ".png"
            };
            // If the dialog is cancelled, the method returns without changing the status.
            if (dialog.ShowDialog(this) != true) return;

            // SaveBitmapToFile picks the encoder from the extension of the chosen file, so "a.jpg"
            // is written as JPEG.
            await ExecuteFileExportAsync(() => SaveBitmapToFile(items[0].WorkingImage, dialog.FileName));
            return;
        }

        var archiveDialog = new SaveFileDialog
        {
            Title = L("ImageWorkbench.Export"),
            FileName = outputBaseName + ".zip",
            Filter = "ZIP (*.zip)|*.zip",
            AddExtension = true,
            DefaultExt = ".zip"
        };
        if (archiveDialog.ShowDialog(this) != true) return;

        await ExecuteFileExportAsync(() =>
        {
            using var archiveStream = File.Create(archiveDialog.FileName);
            using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create);
            for (var i = 0; i < items.Count; i++)
            {
                // The two-digit position prefix keeps the entries in order and makes them
                // distinct. Items named "cat.png" and "cat.jpg" become "01_cat.png" and
                // "02_cat.png". From the hundredth item on, the prefix has three digits.
                var itemBaseName = SanitizeArchiveName(Path.GetFileNameWithoutExtension(items[i].Name));
                var entryName = $"{i + 1:00}_{itemBaseName}.png";
                var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                using var entryStream = entry.Open();
                SaveBitmapToStream(items[i].WorkingImage, entryStream, ".png");
            }
        });
    }

    /// <summary>
    /// Needs generated output on every item. One item goes to a single file chosen in a save
    /// dialog. Several items go into a chosen folder, one file each.
    /// </summary>
    private async Task ExportTextOutputsAsync(
        IReadOnlyList<WorkbenchImageItem> items,
        string extension,
        Func<WorkbenchImageItem, string> contentSelector)
    {
        // Only ".svg" checks the SVG flag. Any other extension checks the OCR flag.
        var generated = items.Where(item => extension == ".svg" ? item.HasSvgOutput : item.HasOcrOutput).ToArray();
        if (generated.Length != items.Count)
        {
            SetWorkbenchStatus("ImageWorkbench.GenerateFirst");
            return;
        }

        var baseName = CreateOutputBaseName();
        if (generated.Length == 1)
        {
            var dialog = new SaveFileDialog
            {
                Title = L("ImageWorkbench.Export"),
                FileName = baseName + extension,
                Filter = extension == ".svg" ? "SVG (*.svg)|*.svg" : "Text (*.txt)|*.txt",
                DefaultExt = extension,
                AddExtension = true
            };
            if (dialog.ShowDialog(this) != true) return;
            // Writes UTF-8 without a byte order mark.
            await ExecuteFileExportAsync(() => File.WriteAllText(dialog.FileName, contentSelector(generated[0]), new UTF8Encoding(false)));
            return;
        }

        // Uses the Windows Forms folder picker, which the using statement disposes after the
        // export.
        using var folderDialog = new System.Windows.Forms.FolderBrowserDialog { Description = L("ImageWorkbench.ExportFolder") };
        if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        await ExecuteFileExportAsync(() =>
        {
            for (var index = 0; index < generated.Length; index++)
            {
                var itemBaseName = SanitizeArchiveName(Path.GetFileNameWithoutExtension(generated[index].Name));
                // The position index + 1 is only used as a suffix when the plain name is already
                // taken.
                var path = CreateUniqueFilePath(folderDialog.SelectedPath, itemBaseName, extension, index + 1);
                File.WriteAllText(path, contentSelector(generated[index]), new UTF8Encoding(false));
            }
        });
    }

    /// <summary>
    /// Every item must be a GIF that has split output and at least one frame. All frames are
    /// written as PNG entries in one ZIP, chosen in a save dialog.
    /// </summary>
    private async Task ExportGifFramesAsync(IReadOnlyList<WorkbenchImageItem> items)
    {
        var generated = items.Where(item => item.IsGif && item.HasGifSplitOutput && item.GifFrames.Count > 0).ToArray();
        if (generated.Length != items.Count)
        {
            SetWorkbenchStatus("ImageWorkbench.GenerateFirst");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = L("ImageWorkbench.Export"),
            FileName = CreateOutputBaseName() + ".zip",
            Filter = "ZIP (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true) return;

        await ExecuteFileExportAsync(() =>
        {
            using var archiveStream = File.Create(dialog.FileName);
            using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create);
            for (var itemIndex = 0; itemIndex < generated.Length; itemIndex++)
            {
                var item = generated[itemIndex];
                // With several items, each item's frames go into a folder of their own. For
                // example, the second item "anim.gif" gives "02_anim/photoany_frame_0001.png".
                // With a single item, the frames sit at the archive root.
                var prefix = generated.Length > 1
                    ? $"{itemIndex + 1:00}_{SanitizeArchiveName(Path.GetFileNameWithoutExtension(item.Name))}/"
                    : string.Empty;
                for (var frameIndex = 0; frameIndex < item.GifFrames.Count; frameIndex++)
                {
                    // Four-digit frame numbers keep the entry names in order up to frame 9999.
                    var entry = archive.CreateEntry($"{prefix}photoany_frame_{frameIndex + 1:0000}.png", CompressionLevel.Optimal);
                    using var entryStream = entry.Open();
                    SaveBitmapToStream(item.GifFrames[frameIndex].Image, entryStream, ".png");
                }
            }
        });
    }

    /// <summary>
    /// Replaces each character that Path reports as invalid in a file name with '_'. On Windows,
    /// "a?b" becomes "a_b". An empty or whitespace-only result becomes "gif", whatever kind of
    /// output is being named.
    /// </summary>
    private static string SanitizeArchiveName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "gif" : name;
    }

    /// <summary>
    /// Tries the plain name first. If that file exists, it counts up from the sequence number (at
    /// least 1) until it finds a free name. With "cat.txt" taken and sequence 3, it tries
    /// "cat_03.txt", then "cat_04.txt", and so on.
    /// </summary>
    private static string CreateUniqueFilePath(string directory, string baseName, string extension, int sequence)
    {
        var candidate = Path.Combine(directory, baseName + extension);
        if (!File.Exists(candidate))
            return candidate;

        var suffix = Math.Max(1, sequence);
        do
        {
            candidate = Path.Combine(directory, $"{baseName}_{suffix:00}{extension}");
            suffix++;
        }
        while (File.Exists(candidate));
        return candidate;
    }

    private async void SaveWorkbenchButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveCheckedItemsAsync(createNewReferences: false);
    }

    private async void SaveAndCreateReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveCheckedItemsAsync(createNewReferences: true);
    }

    /// <summary>
    /// Returns at once while a save or render is running. Each checked item is saved through one of
    /// three routes, and success is counted per item. An item skipped because its event has no
    /// handler counts as a failure in the partial status.
    /// </summary>
    private async Task SaveCheckedItemsAsync(bool createNewReferences)
    {
        if (_saveInProgress || _isRendering) return;
        var items = GetCheckedItems();
        if (items.Count == 0)
        {
            SetWorkbenchStatus("ImageWorkbench.SelectImagesFirst");
            return;
        }

        _saveInProgress = true;
        UpdateActionAvailability();
        var succeeded = 0;
        try
        {
            foreach (var item in items)
            {
                bool saved;
                if (createNewReferences && SelectedWorkbenchTab == ImageWorkbenchTab.GifSplit && item.HasGifSplitOutput && item.GifFrames.Count > 0)
                {
                    // A split GIF comes in as its frames, each a reference of its own.
                    if (GifFramesImportRequested is null) continue;
                    // Passes the images of all frames. The import counts as saved when at least
                    // one frame was imported.
                    var framesArgs = new GifFramesImportRequestedEventArgs([.. item.GifFrames.Select(frame => frame.Image)]);
                    await GifFramesImportRequested(this, framesArgs);
                    saved = framesArgs.ImportedCount > 0;
                }
                else if (createNewReferences)
                {
                    if (SaveAsNewRequested is null) continue;
                    var createArgs = new ImageWorkbenchSaveRequestedEventArgs(
                        item.WorkingImage,
                        item.ReferenceId,
                        item.SourcePath);
                    await SaveAsNewRequested(this, createArgs);
                    saved = createArgs.Succeeded;
                    // The item now points at the new reference, so a later apply-to-current save
                    // writes to that reference.
                    if (saved && !string.IsNullOrWhiteSpace(createArgs.CreatedReferenceId))
                        item.ReferenceId = createArgs.CreatedReferenceId;
                }
                else
                {
                    saved = await ApplyWorkbenchItemToCurrentReferenceAsync(item);
                }

                if (saved)
                {
                    item.HasChanges = false;
                    succeeded++;
                }
            }

            // Recomputed over all images, not just the checked ones, because unchecked items may
            // still hold changes.
            HasUnsavedChanges = _images.Any(item => item.HasChanges);
            // Reloads the active item's UI state only when that item was among those just saved.
            if (_activeItem is not null && items.Contains(_activeItem))
                LoadActiveItemState();

            if (succeeded == items.Count)
            {
                SetWorkbenchStatus(createNewReferences ? "ImageWorkbench.SavedAndCreated" : "ImageWorkbench.Saved");
            }
            else
            {
                // Takes the success count and the failure count. If 5 items are checked and 3 are
                // saved, this shows 3 and 2.
                WorkbenchStatusText.Text = string.Format(CultureInfo.CurrentCulture, L("ImageWorkbench.PartialSaveFormat"), succeeded, items.Count - succeeded);
                WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
            }
        }
        catch (Exception ex)
        {
            AppLogService.Error("Saving image workbench items failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.SaveFailed");
        }
        finally
        {
            _saveInProgress = false;
            UpdateActionAvailability();
        }
    }

    /// <summary>
    /// Returns false when the item has no reference ID or no handler is attached. Otherwise it
    /// returns the Succeeded value set by the handler.
    /// </summary>
    private async Task<bool> ApplyWorkbenchItemToCurrentReferenceAsync(WorkbenchImageItem item)
    {
        if (string.IsNullOrWhiteSpace(item.ReferenceId) || ApplyCurrentRequested is null)
            return false;
        var args = new ImageWorkbenchSaveRequestedEventArgs(
            item.WorkingImage,
            item.ReferenceId,
            item.SourcePath);
        await ApplyCurrentRequested(this, args);
        return args.Succeeded;
    }

    /// <summary>
    /// Builds "&lt;source&gt;_&lt;operation&gt;_&lt;timestamp&gt;" with the timestamp to the
    /// minute, so two exports in the same minute get the same suggested name. Without an active
    /// item, the source part is "photoany".
    /// </summary>
    private string CreateOutputBaseName()
    {
        var operation = SelectedWorkbenchTab switch
        {
            ImageWorkbenchTab.Home => "image",
            ImageWorkbenchTab.Crop => "crop",
            ImageWorkbenchTab.BackgroundRemoval => "background-removed",
            ImageWorkbenchTab.Edit => "edited",
            ImageWorkbenchTab.SvgTrace => "svg",
            ImageWorkbenchTab.GifSplit => "gif-frames",
            ImageWorkbenchTab.TextRecognition => "ocr",
            _ => "image"
        };
        var sourceName = SanitizeArchiveName(Path.GetFileNameWithoutExtension(_activeItem?.Name ?? "photoany"));
        return $"{sourceName}_{operation}_{DateTime.Now:yyyyMMddHHmm}";
    }

    /// <summary>
    /// The file stream is disposed when the method returns. The encoder is chosen from the path's
    /// extension.
    /// </summary>
    private static void SaveBitmapToFile(BitmapSource image, string filePath)
    {
        using var stream = File.Create(filePath);
        SaveBitmapToStream(image, stream, Path.GetExtension(filePath));
    }

    private static void SaveBitmapToStream(BitmapSource image, Stream stream, string extension)
    {
        // Matching ignores case, so ".JPEG" gives JPEG at quality 94. An unknown or empty
        // extension falls back to PNG.
        BitmapEncoder encoder = extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 94 },
            ".bmp" => new BmpBitmapEncoder(),
            ".gif" => new GifBitmapEncoder(),
            ".tif" or ".tiff" => new TiffBitmapEncoder(),
            _ => new PngBitmapEncoder()
        };
        // Each file or entry holds exactly one frame.
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(stream);
    }

    /// <summary>
    /// Marks a save as in progress and shows the exporting status while the action runs. A failure
    /// is logged and shown with the same status key as a failed save.
    /// </summary>
    private async Task ExecuteFileExportAsync(Action exportAction)
    {
        _saveInProgress = true;
        UpdateActionAvailability();
        SetWorkbenchStatus("ImageWorkbench.Exporting");
        try
        {
            // Runs the write off the UI thread. The await resumes on the caller's context, so the
            // status controls can be updated afterwards.
            await Task.Run(exportAction);
            SetWorkbenchStatus("ImageWorkbench.Exported");
        }
        catch (Exception ex)
        {
            AppLogService.Error("Exporting image workbench output failed.", ex);
            SetWorkbenchStatus("ImageWorkbench.SaveFailed");
        }
        finally
        {
            _saveInProgress = false;
            UpdateActionAvailability();
        }
    }

    /// <summary>
    /// Shows the localized text for the key. Like every status write in this file, it also sets the
    /// tag to LocalizationService.NoLocalizeTag.
    /// </summary>
    private void SetWorkbenchStatus(string localizationKey)
    {
        WorkbenchStatusText.Text = L(localizationKey);
        WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
    }

    /// <summary>
    /// Sends the dialog's _workingImage to the given handler, with no reference ID and no source
    /// path. The window closes on success. On failure, the status shows the handler's message, or a
    /// default text when the message is empty.
    /// </summary>
    private async void ExecuteSave(Func<object, ImageWorkbenchSaveRequestedEventArgs, Task>? handler)
    {
        if (_saveInProgress || _isRendering) return;
        if (handler is null)
        {
            WorkbenchStatusText.Text = L("ImageWorkbench.SaveUnavailable");
            WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
            return;
        }

        _saveInProgress = true;
        UpdateActionAvailability();
        try
        {
            var args = new ImageWorkbenchSaveRequestedEventArgs(_workingImage, null, null);
            await handler(this, args);
            if (args.Succeeded)
            {
                HasUnsavedChanges = false;
                // The flag is cleared before Close, so it already reads false while the window
                // closes.
                Close();
            }
            else
            {
                WorkbenchStatusText.Text = string.IsNullOrWhiteSpace(args.Message)
                    ? L("ImageWorkbench.SaveFailed")
                    : args.Message;
                WorkbenchStatusText.Tag = LocalizationService.NoLocalizeTag;
            }
        }
        finally
        {
            _saveInProgress = false;
            UpdateActionAvailability();
        }
    }
}
