/*
 * Keeps a list of images for one workspace and works on one active image at a time. That image's
 * bitmaps and settings are copied into the dialog's own fields while it is active. Both
 * constructors and ImportRequest and ImportGifRequest funnel into AddRequest, which reuses a
 * listed image with the same reference id or source path and otherwise adds a new item. Switching
 * images goes through SelectWorkbenchItem, which calls CancelPendingPreviewRender, then
 * SaveActiveItemState on the old item, and only then changes _activeItem and calls
 * LoadActiveItemState. SelectTab and SelectedWorkbenchTab convert between ImageWorkbenchTab values
 * and the tab controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Windows;
public partial class ImageWorkbenchDialog : Window
{
    private const double DefaultBackgroundTolerance = 18d;
    private const double DefaultBackgroundFeather = 1d;
    /// <summary>
    /// Every image in the workbench, in the order it was added; the list control shows it through
    /// _imageListView rather than directly.
    /// </summary>
    private readonly ObservableCollection<WorkbenchImageItem> _images = [];
    private readonly ObservableCollection<WorkbenchWorkflowItem> _workflows = [];
    private readonly ObservableCollection<GifDecodedFrame> _gifPreviewFrames = [];
    /// <summary>
    /// Default collection view over _images, filtered by ShouldShowWorkbenchItem; created once in
    /// the main constructor, after InitializeComponent.
    /// </summary>
    private readonly ICollectionView _imageListView;
    /// <summary>
    /// Item whose state currently lives in the fields below; it is null after the workspace-only
    /// constructor has cleared the list.
    /// </summary>
    private WorkbenchImageItem? _activeItem;
    private BitmapSource? _originalImage;
    private readonly DispatcherTimer _renderDebounceTimer;
    private readonly DispatcherTimer _lineArtDebounceTimer;
    /// <summary>
    /// _workingImage and _adjustedPreview mirror the active item and are written back to it by
    /// SaveActiveItemState.
    /// </summary>
    private BitmapSource? _workingImage;
    private BitmapSource? _adjustedPreview;
    private BitmapSource? _lineArtImage;
    private BitmapSource? _colorPaletteImage;
    private CancellationTokenSource? _renderCancellation;
    private CancellationTokenSource? _ocrCancellation;
    private CancellationTokenSource? _lineArtCancellation;
    private CancellationTokenSource? _colorPaletteCancellation;
    private CancellationTokenSource? _svgCancellation;
    private long _renderGeneration;
    private bool _saveInProgress;
    private bool _isRendering;
    private bool _renderFailed;
    private bool _renderShouldMarkChanges;
    private bool _renderPreserveActualSize = true;
    private bool _isCropDragging;
    private bool _isCropModeActive;
    private bool _isBackgroundRemovalEnabled;
    private bool _isBackgroundRemovalModeActive;
    private bool _useCustomBackgroundColor;
    private bool _isBackgroundColorPicking;
    private bool _applyAfterRender;
    private bool _ocrInProgress;
    private bool _lineArtRendering;
    private bool _colorPaletteRendering;
    private bool _svgRendering;
    private bool _isApplyingMagneticSnap;
    /// <summary>
    /// Stays true until the end of the main constructor, so it covers everything done during setup,
    /// including InitializeComponent and AddRequest.
    /// </summary>
    private bool _isInitializing = true;
    private bool _closeWithoutConfirmation;
    /// <summary>
    /// Crop as fractions of the image size, where (0, 0, 1, 1) is the whole image.
    /// </summary>
    private Rect _normalizedCrop = new Rect(0, 0, 1, 1);
    /// <summary>
    /// Saved into DraftNormalizedCrop and compared with the item's NormalizedCrop to decide whether
    /// the item has changes.
    /// </summary>
    private Rect _draftCrop = new Rect(0, 0, 1, 1);
    private CropPointerMode _cropPointerMode;
    private Point _cropDragStart;
    private Rect _cropDragOrigin;
    /// <summary>
    /// Copied into the active item's BackgroundSeeds list each time its state is saved.
    /// </summary>
    private readonly List<BackgroundRemovalProcessor.Seed> _backgroundRemovalSeeds = [];
    private Color _customBackgroundColor = Colors.White;
    private ImageTextRecognitionResult _ocrResult = ImageTextRecognitionResult.Empty;
    private int _draftCropSplitTileWidth;
    private int _draftCropSplitTileHeight;
    private bool _isCropSplitPreviewActive;
    private ImageWorkbenchTab? _lastSelectedWorkbenchTab;

    /// <summary>
    /// Chains to the main constructor with a 1x1 placeholder request, then clears the placeholder
    /// item and every preview, so the dialog opens with no image listed, no unsaved changes and the
    /// Home tab selected.
    /// </summary>
    public ImageWorkbenchDialog(string workspaceId)
        : this(CreateEmptyWorkbenchRequest(workspaceId))
    {
        _activeItem = null;
        _images.Clear();
        WorkbenchImageList.SelectedItem = null;
        EditOriginalPreviewImage.Source = null;
        EditPreviewImage.Source = null;
        CropPreviewImage.Source = null;
        CropResultPreviewImage.Source = null;
        BackgroundOriginalPreviewImage.Source = null;
        BackgroundRemovalPreviewImage.Source = null;
        TextRecognitionPreviewImage.Source = null;
        SvgSourcePreviewImage.Source = null;
        _gifPreviewFrames.Clear();
        HasUnsavedChanges = false;
        SelectTab(ImageWorkbenchTab.Home);
        UpdateImageListActions();
        UpdateActionAvailability();
    }

    private static ImageWorkbenchRequest CreateEmptyWorkbenchRequest(string workspaceId)
    {
        // One Bgra32 pixel: a stride of 4 bytes is one pixel of four channels, backed by a 4-byte
        // buffer.
        var empty = BitmapSource.Create(
            1,
            1,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            new byte[4],
            4);
        // Freezing makes the bitmap immutable in WPF, so it can be used from other threads.
        empty.Freeze();
        // The request has an empty reference id and no source path, so AddRequest always adds it
        // as a new item.
        return new ImageWorkbenchRequest(
            workspaceId,
            string.Empty,
            empty,
            ImageWorkbenchTab.Home,
            null);
    }

    public ImageWorkbenchDialog(ImageWorkbenchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        WorkspaceId = request.WorkspaceId;
        // The working image and adjusted preview start as the same instance as the prepared
        // original.
        _originalImage = ImageEditProcessor.PrepareSource(CreateStableBitmap(request.Source)); _workingImage = _originalImage;
        _adjustedPreview = _originalImage;
        // The render timer (24 ms) and the line-art timer (80 ms) have different debounce
        // intervals; their Tick handlers do the actual work.
        _renderDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(24) };
        _renderDebounceTimer.Tick += RenderDebounceTimer_Tick;
        _lineArtDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        _lineArtDebounceTimer.Tick += LineArtDebounceTimer_Tick;
        // Named controls are only usable after this call, so nothing above it touches them.
        InitializeComponent();
        InitializeWorkflows();
        WorkflowItemsControl.ItemsSource = _workflows;
        ArrangeWorkbenchTabs();
        _imageListView = CollectionViewSource.GetDefaultView(_images);
        _imageListView.Filter = ShouldShowWorkbenchItem;
        WorkbenchImageList.ItemsSource = _imageListView;
        GifSplitFramesItemsControl.ItemsSource = _gifPreviewFrames;

        // With no active item yet, SaveActiveItemState returns at once, and the new item becomes
        // active.
        AddRequest(request, select: true);
        EditOriginalPreviewImage.Source = _originalImage;
        EditPreviewImage.Source = _workingImage;
        CropPreviewImage.Source = _originalImage;
        CropResultPreviewImage.Source = _workingImage;
        BackgroundOriginalPreviewImage.Source = _originalImage;
        BackgroundRemovalPreviewImage.Source = _workingImage;
        TextRecognitionPreviewImage.Source = _workingImage;
        LineArtPreviewImage.Source = _originalImage;
        SvgSourcePreviewImage.Source = _workingImage;
        SetCropMode(false);
        SetBackgroundRemovalMode(false);
        SelectTab(request.InitialTab);
        ThemeService.ApplyToWindow(this, GeneralSettingsService.Load().ThemeMode);
        LocalizationService.LanguageChanged += OnLanguageChanged;
        Closed += OnClosed;
        Closing += OnClosing;
        // Language and crop visuals are applied again once the window has loaded and has a layout.
        Loaded += (_, _) => { ApplyLanguageToUi(); UpdateCropVisuals(); };
        // Cleared before the last language pass, so that pass runs as a normal, non-initializing
        // update.
        _isInitializing = false;
        ApplyLanguageToUi();
    }

    private void ArrangeWorkbenchTabs()
    {
        // Each listed tab is removed and then appended in this order. A tab of WorkbenchTabs that
        // is not in the array is not moved, so it ends up ahead of these.
        TabItem[] orderedTabs = [HomeTab, BackgroundRemovalTab, CropTab, EditTab, SvgTraceTab, GifSplitTab, TextRecognitionTab];
        foreach (var tab in orderedTabs)
        {
            WorkbenchTabs.Items.Remove(tab);
        }

        foreach (var tab in orderedTabs)
        {
            WorkbenchTabs.Items.Add(tab);
        }
    }

    private void InitializeWorkflows()
    {
        // Title and description hold localization keys, not display text.
        _workflows.Add(new WorkbenchWorkflowItem
        {
            Id = "transparent-trim",
            Kind = WorkbenchWorkflowKind.TransparentTrim,
            TitleKey = "ImageWorkbench.WorkflowTransparentTrimTitle",
            DescriptionKey = "ImageWorkbench.WorkflowTransparentTrimDescription"
        });
        _workflows.Add(new WorkbenchWorkflowItem
        {
            Id = "sprite-sheet-gif",
            Kind = WorkbenchWorkflowKind.SpriteSheetToGif,
            TitleKey = "ImageWorkbench.WorkflowSpriteGifTitle",
            DescriptionKey = "ImageWorkbench.WorkflowSpriteGifDescription"
        });
    }

    public string WorkspaceId { get; }
    /// <summary>
    /// Empty when there is no active item or when the active item has no reference id.
    /// </summary>
    public string ReferenceId => _activeItem?.ReferenceId ?? string.Empty;
    public bool HasUnsavedChanges { get; private set; }
    /// <summary>
    /// Compares the selected tab by reference; any tab not matched here, including EditTab, reports
    /// Edit.
    /// </summary>
    public ImageWorkbenchTab SelectedWorkbenchTab =>
        ReferenceEquals(WorkbenchTabs.SelectedItem, HomeTab) ? ImageWorkbenchTab.Home :
        ReferenceEquals(WorkbenchTabs.SelectedItem, CropTab) ? ImageWorkbenchTab.Crop :
        ReferenceEquals(WorkbenchTabs.SelectedItem, SvgTraceTab) ? ImageWorkbenchTab.SvgTrace :
        ReferenceEquals(WorkbenchTabs.SelectedItem, GifSplitTab) ? ImageWorkbenchTab.GifSplit :
        ReferenceEquals(WorkbenchTabs.SelectedItem, ColorPaletteTab) ? ImageWorkbenchTab.ColorPalette :
        ReferenceEquals(WorkbenchTabs.SelectedItem, LineArtTab) ? ImageWorkbenchTab.LineArt :
        ReferenceEquals(WorkbenchTabs.SelectedItem, TextRecognitionTab) ? ImageWorkbenchTab.TextRecognition :
        ReferenceEquals(WorkbenchTabs.SelectedItem, BackgroundRemovalTab) ? ImageWorkbenchTab.BackgroundRemoval :
        ImageWorkbenchTab.Edit;

    internal IImageTextRecognitionService? TextRecognitionService { get; set; }
    public Func<IReadOnlyList<WorkspaceReferenceState>>? WorkspaceReferenceProvider { get; set; }
    public event Func<object?, ImageWorkbenchSaveRequestedEventArgs, Task>? ApplyCurrentRequested;
    public event Func<object?, ImageWorkbenchSaveRequestedEventArgs, Task>? SaveAsNewRequested;
    public event EventHandler<TextReferenceImportRequestedEventArgs>? ImportTextRequested;
    public event Func<object?, GifFramesImportRequestedEventArgs, Task>? GifFramesImportRequested;
    public event Action<GifWorkbenchRequest>? GifSplitRequested;

    public void ImportRequest(ImageWorkbenchRequest request, bool select = true)
    {
        // Requests for another workspace (compared case-insensitively) are dropped without
        // changing the selection or tab.
        if (!string.Equals(WorkspaceId, request.WorkspaceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        AddRequest(request, select);
        // The request's tab is selected even when AddRequest found the image already listed.
        SelectTab(request.InitialTab);
    }

    /// <summary>
    /// Opens an empty workbench for the workspace and then takes the GIF workbench request, as
    /// ImportGifRequest does.
    /// </summary>
    public ImageWorkbenchDialog(string workspaceId, GifWorkbenchRequest request)
        : this(workspaceId)
    {
        ImportGifRequest(request);
    }

    /// <summary>
    /// Takes a GIF workbench request into this dialog's workspace (the request carries no
    /// workspace of its own): Split shows the GIF on the GIF split tab; Merge shows the image
    /// beside the workflows, where the sprite sheet to GIF workflow builds an animation from it.
    /// An image already listed with the same file is selected rather than added again, whatever
    /// its reference id.
    /// </summary>
    public void ImportGifRequest(GifWorkbenchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Merge maps to Home; every other value maps to the GIF split tab.
        var tab = request.InitialTab == GifWorkbenchTab.Merge ? ImageWorkbenchTab.Home : ImageWorkbenchTab.GifSplit;
        // A blank source path never matches, so such a request always goes on to load or add.
        var existing = string.IsNullOrWhiteSpace(request.SourcePath)
            ? null
            : _images.FirstOrDefault(item => string.Equals(item.SourcePath, request.SourcePath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            SelectWorkbenchItem(existing);
            SelectTab(tab);
            return;
        }

        // An image carried in the request is used first; otherwise the file is loaded. If both
        // give null, nothing is added but the tab still changes.
        var source = request.Source ?? ImageFileService.TryLoadBitmapSourceFromFile(request.SourcePath);
        if (source is not null)
        {
            AddRequest(new ImageWorkbenchRequest(WorkspaceId, string.Empty, source, tab, request.SourcePath), select: true);
        }

        SelectTab(tab);
    }

    /// <summary>
    /// Values without a case of their own fall to EditTab; the title and footer are refreshed for
    /// the new tab.
    /// </summary>
    public void SelectTab(ImageWorkbenchTab tab)
    {
        WorkbenchTabs.SelectedItem = tab switch
        {
            ImageWorkbenchTab.Home => HomeTab,
            ImageWorkbenchTab.Crop => CropTab,
            ImageWorkbenchTab.TextRecognition => TextRecognitionTab,
            ImageWorkbenchTab.BackgroundRemoval => BackgroundRemovalTab,
            ImageWorkbenchTab.LineArt => LineArtTab,
            ImageWorkbenchTab.ColorPalette => ColorPaletteTab,
            ImageWorkbenchTab.SvgTrace => SvgTraceTab,
            ImageWorkbenchTab.GifSplit => GifSplitTab,
            _ => EditTab
        };
        UpdateWindowTitle();
        UpdateFooterForSelectedTab();
    }

    private void AddRequest(ImageWorkbenchRequest request, bool select)
    {
        // A request with a reference id matches only on that id, case-insensitively. A request
        // without one matches only an item that also has no id and the same non-blank path. For
        // example, two id-less requests for "a.png" give one item, but an id-less request never
        // matches an item that has an id.
        var existing = _images.FirstOrDefault(item =>
            (!string.IsNullOrWhiteSpace(request.ReferenceId) &&
             string.Equals(item.ReferenceId, request.ReferenceId, StringComparison.OrdinalIgnoreCase)) ||
            (string.IsNullOrWhiteSpace(request.ReferenceId) &&
             string.IsNullOrWhiteSpace(item.ReferenceId) &&
             !string.IsNullOrWhiteSpace(request.SourcePath) &&
             string.Equals(item.SourcePath, request.SourcePath, StringComparison.OrdinalIgnoreCase)));
        if (existing is not null)
        {
            // A duplicate with select false changes nothing at all.
            if (select)
            {
                SelectWorkbenchItem(existing);
            }
            return;
        }
        // Each new item gets its own prepared copy, with working image and preview starting as
        // that same instance.
        var source = ImageEditProcessor.PrepareSource(CreateStableBitmap(request.Source));
        var item = new WorkbenchImageItem
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = ResolveWorkbenchItemName(request.SourcePath, _images.Count + 1),
            ReferenceId = string.IsNullOrWhiteSpace(request.ReferenceId) ? null : request.ReferenceId,
            SourcePath = request.SourcePath,
            OriginalImage = source,
            WorkingImage = source,
            AdjustedPreview = source
        };
        _images.Add(item);
        // Even with select false, the first item added to an empty workbench becomes active.
        if (select || _activeItem is null) SelectWorkbenchItem(item);
        UpdateImageListActions();
    }

    private string ResolveWorkbenchItemName(string? sourcePath, int index)
    {
        // Path.GetFileName yields null or empty for a missing path, and either falls back to the
        // numbered default name.
        var fileName = Path.GetFileName(sourcePath);
        return string.IsNullOrWhiteSpace(fileName)
            ? string.Format(CultureInfo.CurrentCulture, L("ImageWorkbench.DefaultImageNameFormat"), index)
            : fileName;
    }

    private void SelectWorkbenchItem(WorkbenchImageItem item)
    {
        // Reselecting the active item only syncs the list selection; nothing is saved or reloaded.
        if (ReferenceEquals(_activeItem, item))
        {
            WorkbenchImageList.SelectedItem = item;
            return;
        }

        // Order matters: pending rendering is cancelled before the fields are saved, and they are
        // saved before _activeItem changes. Otherwise the fields would be written to the wrong
        // item.
        CancelPendingPreviewRender();
        SaveActiveItemState();
        _activeItem = item;
        WorkbenchImageList.SelectedItem = item;
        LoadActiveItemState();
    }

    private void SaveActiveItemState()
    {
        // Does nothing when no item is active, as during the first AddRequest.
        if (_activeItem is null) return;
        _activeItem.WorkingImage = _workingImage!;
        _activeItem.AdjustedPreview = _adjustedPreview;
        _activeItem.EditSettings = GetCurrentEditSettings();
        _activeItem.BackgroundRemovalEnabled = _isBackgroundRemovalEnabled;
        _activeItem.BackgroundTolerance = BackgroundToleranceSlider.Value;
        // The feather slider is stored as a whole number, rounded by Math.Round, so 2.6 becomes 3
        // and 2.5 becomes 2.
        _activeItem.BackgroundFeather = (int)Math.Round(BackgroundFeatherSlider.Value);
        _activeItem.RemoveEnclosedBackground = RemoveEnclosedBackgroundCheckBox.IsChecked == true;
        _activeItem.UseCustomBackgroundColor = _useCustomBackgroundColor;
        _activeItem.CustomBackgroundColor = _customBackgroundColor;
        // The item's seed list is cleared and refilled, so it holds the dialog's seeds as they are
        // now rather than sharing the dialog's list.
        _activeItem.BackgroundSeeds.Clear();
        _activeItem.BackgroundSeeds.AddRange(_backgroundRemovalSeeds);
        _activeItem.DraftNormalizedCrop = _draftCrop;
        _activeItem.DraftCropSplitTileWidth = _draftCropSplitTileWidth;
        _activeItem.DraftCropSplitTileHeight = _draftCropSplitTileHeight;
        _activeItem.HasDraftCropSplit = _isCropSplitPreviewActive;
        // An item counts as changed when its edit settings are not the identity, background
        // removal is on, or the draft crop differs from the applied crop.
        var parametersDirty = !_activeItem.EditSettings.IsIdentity ||
                              _activeItem.BackgroundRemovalEnabled ||
                              !AreSameCrop(_activeItem.DraftNormalizedCrop, _activeItem.NormalizedCrop);
        // Uses |=, so saving never clears a change flag that was already set.
        _activeItem.HasChanges |= parametersDirty;
        // Recomputed over all items, so one changed image anywhere keeps the dialog marked
        // unsaved.
        HasUnsavedChanges = _images.Any(item => item.HasChanges);
        _activeItem.RefreshPreview();
    }
}
