/*
 * Holds bindable view-model items for an image workbench. One item is a per-image record with
 * original, working and preview bitmaps plus crop, adjustment, background-removal and output
 * state. The other is a workflow card that exposes localized labels and editable settings as
 * strings. Both raise PropertyChanged so WPF bindings refresh, and derived texts are computed on
 * each read, so setters and the RefreshLocalizedText methods name them in change notices. Two
 * EventArgs types carry save and text-import requests, with settable result fields that the raiser
 * can read back after handlers run.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Windows;

/// <summary>
/// Most properties here are plain auto-properties that raise no notification; only IsChecked
/// announces itself, and after replacing WorkingImage a caller has to call RefreshPreview for bound
/// views to update.
/// </summary>
internal sealed class WorkbenchImageItem : INotifyPropertyChanged
{
    /// <summary>
    /// Starts true, so every new item begins checked.
    /// </summary>
    private bool _isChecked = true;

    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? ReferenceId { get; set; }
    public string? SourcePath { get; init; }
    public required BitmapSource OriginalImage { get; init; }
    public required BitmapSource WorkingImage { get; set; }
    public required BitmapSource AdjustedPreview { get; set; }
    public string? GeneratedFromSplitId { get; init; }
    public int DraftCropSplitTileWidth { get; set; }
    public int DraftCropSplitTileHeight { get; set; }
    public bool HasDraftCropSplit { get; set; }
    public ImageEditProcessor.Settings EditSettings { get; set; } = new(0, 0, 0, 0, 0);
    /// <summary>
    /// Crop rectangles are fractions of the image size, and (0,0,1,1) covers the whole image; for
    /// example X=0.25 and Width=0.5 on an 800 px wide image spans pixels 200 to 600.
    /// </summary>
    public Rect NormalizedCrop { get; set; } = new(0, 0, 1, 1);
    public Rect DraftNormalizedCrop { get; set; } = new(0, 0, 1, 1);
    public bool UseCustomBackgroundColor { get; set; }
    public bool BackgroundRemovalEnabled { get; set; }
    public double BackgroundTolerance { get; set; } = 18;
    public int BackgroundFeather { get; set; } = 1;
    public bool RemoveEnclosedBackground { get; set; } = true;
    public Color CustomBackgroundColor { get; set; } = Colors.White;
    /// <summary>
    /// Getter-only, so callers add and remove seeds in place rather than swapping in a new list.
    /// </summary>
    public List<BackgroundRemovalProcessor.Seed> BackgroundSeeds { get; } = new();

    public bool HasChanges { get; set; }
    public bool HasSvgOutput { get; set; }
    public bool HasOcrOutput { get; set; }
    public bool HasGifSplitOutput { get; set; }
    public string SvgContent { get; set; } = string.Empty;
    public string RecognizedText { get; set; } = string.Empty;
    public IReadOnlyList<GifDecodedFrame> GifFrames { get; set; } = Array.Empty<GifDecodedFrame>();
    /// <summary>
    /// Decided only from the source path's extension, ignoring case, so "anim.GIF" counts; a null
    /// SourcePath gives a null extension and the result is false.
    /// </summary>
    public bool IsGif => string.Equals(Path.GetExtension(SourcePath), ".gif", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Looked up in the current language on every read; RefreshLocalizedText tells bindings to read
    /// it again.
    /// </summary>
    public string DeleteActionText => LocalizationService.Get("Buttons.Delete", LocalizationService.CurrentLanguage);

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // An assignment of the same value returns here, so a no-op set raises no event.
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only WorkingImage is announced; a changed AdjustedPreview gets no notice from this method.
    /// </summary>
    public void RefreshPreview()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WorkingImage)));
    }

    public void RefreshLocalizedText()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DeleteActionText)));
    }
}

/// <summary>
/// Settings that look numeric are kept as strings so text boxes can bind to them directly; nothing
/// in this class parses or checks them.
/// </summary>
internal sealed class WorkbenchWorkflowItem : INotifyPropertyChanged
{
    private bool _isPinned;
    private string _backgroundColorHex = "#FFFFFF";
    private string _tileWidth = "180";
    private string _tileHeight = "180";
    private string _frameDelayMilliseconds = "100";
    private bool _loop = true;

    public required string Id { get; init; }
    public required WorkbenchWorkflowKind Kind { get; init; }
    public required string TitleKey { get; init; }
    public required string DescriptionKey { get; init; }
    public string Title => LocalizationService.Get(TitleKey, LocalizationService.CurrentLanguage);
    public string Description => LocalizationService.Get(DescriptionKey, LocalizationService.CurrentLanguage);
    /// <summary>
    /// Depends on IsPinned, which is why the IsPinned setter also raises a notice for this
    /// property.
    /// </summary>
    public string PinActionText => LocalizationService.Get(IsPinned ? "ImageWorkbench.UnpinWorkflow" : "ImageWorkbench.PinWorkflow", LocalizationService.CurrentLanguage);
    public string EditActionText => L("ImageWorkbench.EditWorkflow");
    public string DeleteActionText => L("Buttons.Delete");
    public string CurrentSettingsText => L("ImageWorkbench.WorkflowCurrentSettings");
    public string StartActionText => L("ImageWorkbench.StartWorkflow");
    public bool IsTransparentTrim => Kind == WorkbenchWorkflowKind.TransparentTrim;
    public bool IsSpriteSheetToGif => Kind == WorkbenchWorkflowKind.SpriteSheetToGif;

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            if (_isPinned == value)
            {
                return;
            }

            _isPinned = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPinned)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PinActionText)));
        }
    }

    public string BackgroundColorHex
    {
        get => _backgroundColorHex;
        set
        {
            // SetField raises the BackgroundColorHex notice itself; the summary notice follows
            // only when the value really changed.
            if (SetField(ref _backgroundColorHex, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackgroundColorSummary)));
            }
        }
    }

    public string BackgroundColorSummary
    {
        get
        {
            // The hex text is upper-cased before matching, so "#00ff00" still gets the
            // green-screen label, while any other value, such as "#123456", is shown exactly as
            // typed.
            var name = BackgroundColorHex.ToUpperInvariant() switch
            {
                "#00FF00" => L("ImageWorkbench.WorkflowGreenScreen") + " (#00FF00)",
                "#FFFFFF" => L("ImageWorkbench.WorkflowPureWhite") + " (#FFFFFF)",
                "#000000" => L("ImageWorkbench.WorkflowPureBlack") + " (#000000)",
                _ => BackgroundColorHex
            };
            return L("ImageWorkbench.WorkflowBackgroundColor") + ": " + name;
        }
    }

    public string TileWidth
    {
        get => _tileWidth;
        set
        {
            // A change to either tile dimension also refreshes GifTileSummary, since that text
            // embeds both values.
            if (SetField(ref _tileWidth, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GifTileSummary)));
            }
        }
    }

    public string TileHeight
    {
        get => _tileHeight;
        set
        {
            if (SetField(ref _tileHeight, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GifTileSummary)));
            }
        }
    }

    /// <summary>
    /// Shows the raw strings unformatted; with the defaults the value part reads "180 × 180 px".
    /// </summary>
    public string GifTileSummary => $"{L("ImageWorkbench.WorkflowTileSize")}: {TileWidth} × {TileHeight} px";

    public string FrameDelayMilliseconds
    {
        get => _frameDelayMilliseconds;
        set
        {
            // Delay and Loop both feed GifPlaybackSummary, so each setter raises its notice after
            // a real change.
            if (SetField(ref _frameDelayMilliseconds, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GifPlaybackSummary)));
            }
        }
    }

    public bool Loop
    {
        get => _loop;
        set
        {
            if (SetField(ref _loop, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GifPlaybackSummary)));
            }
        }
    }

    /// <summary>
    /// With the defaults this reads the localized frame-delay label, then "100 ms", then the
    /// loop-enabled label.
    /// </summary>
    public string GifPlaybackSummary => $"{L("GifWorkbench.FrameDelay")}: {FrameDelayMilliseconds} ms · {(Loop ? L("ImageWorkbench.WorkflowLoopEnabled") : L("ImageWorkbench.WorkflowLoopDisabled"))}";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Meant for a language change: every localized getter is built on read, so raising these ten
    /// names makes bindings fetch the new text.
    /// </summary>
    public void RefreshLocalizedText()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Description)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PinActionText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditActionText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DeleteActionText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentSettingsText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartActionText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackgroundColorSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GifTileSummary)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GifPlaybackSummary)));
    }

    private static string L(string key) => LocalizationService.Get(key, LocalizationService.CurrentLanguage);

    /// <summary>
    /// Returns whether the field changed so setters can chain notices for dependent summaries;
    /// CallerMemberName supplies the calling property's name, for example "TileWidth", as the
    /// notice name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}

/// <summary>
/// The constructor values are fixed; Message, Succeeded and CreatedReferenceId are settable so a
/// handler can report the outcome to the code that raised the event.
/// </summary>
public sealed class ImageWorkbenchSaveRequestedEventArgs(BitmapSource image, string? referenceId = null, string? sourcePath = null) : EventArgs
{
    public BitmapSource Image { get; } = image;
    public string? ReferenceId { get; } = referenceId;
    public string? SourcePath { get; } = sourcePath;
    public string Message { get; set; } = string.Empty;
    public bool Succeeded { get; set; }
    public string? CreatedReferenceId { get; set; }
}

/// <summary>
/// Succeeded defaults to false and stays so unless a handler sets it.
/// </summary>
public sealed class TextReferenceImportRequestedEventArgs(string text) : EventArgs
{
    public string Text { get; } = text;
    public bool Succeeded { get; set; }
}
