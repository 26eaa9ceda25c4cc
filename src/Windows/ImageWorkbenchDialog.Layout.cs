/*
 * Builds the workbench window's whole visual tree in code: InitializeComponent creates every
 * control field, wires its handlers and lays out a two-column grid. The image list sits on the
 * left, a tab control of tools on the right, and a status and action footer spans both columns
 * underneath. The static factories below give controls shared sizes, theme brushes through
 * resource references and a Tag that either holds a localisation key or excludes the control from
 * translation. The image list entries, workflow cards and GIF frame tiles use
 * FrameworkElementFactory templates that bind to model properties and pass the bound item to their
 * click handlers as CommandParameter. Several helpers fix layout details that other methods rely
 * on, such as the uniform centred preview image and the handle Tag names.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PhotoAny.Models;
using PhotoAny.Services;
using Path = System.Windows.Shapes.Path;

namespace PhotoAny.Windows;

public partial class ImageWorkbenchDialog : Window
{
    /// <summary>
    /// Two columns (a fixed 280-pixel image list and the tools) over two rows (content and an
    /// auto-height footer); the crop dimming path is added last and spans all four cells, so it
    /// draws above everything else.
    /// </summary>
    internal Grid WorkbenchRootGrid;
    internal Button ChooseWorkbenchImagesButton;
    internal Button ClearWorkbenchImagesButton;
    /// <summary>
    /// Horizontal scrolling is disabled so each entry gets a finite width, which lets the name in
    /// the item template trim with an ellipsis instead of widening the list.
    /// </summary>
    internal ListBox WorkbenchImageList;
    internal Button SelectAllWorkbenchImagesButton;
    internal Button UnselectAllWorkbenchImagesButton;
    internal TextBlock WorkbenchImageCountText;
    internal TabControl WorkbenchTabs;
    internal TabItem HomeTab;
    internal ItemsControl WorkflowItemsControl;
    internal TabItem CropTab;
    internal Grid CropPreviewHost;
    internal Image CropPreviewImage;
    /// <summary>
    /// Children draw in the order they are added: dims, then the selection border, then the
    /// handles, so the handles sit on top and receive the mouse before the border does;
    /// ClipToBounds stops parts dragged past the edge from drawing outside the preview.
    /// </summary>
    internal Canvas CropOverlayCanvas;
    internal Border CropDimTop;
    internal Border CropDimLeft;
    internal Border CropDimRight;
    internal Border CropDimBottom;
    internal Border CropSelectionBorder;
    internal Thumb CropHandleTopLeft;
    internal Thumb CropHandleTop;
    internal Thumb CropHandleTopRight;
    internal Thumb CropHandleLeft;
    internal Thumb CropHandleRight;
    internal Thumb CropHandleBottomLeft;
    internal Thumb CropHandleBottom;
    internal Thumb CropHandleBottomRight;
    internal TextBlock CropOriginalSizeText;
    internal TextBlock CropCurrentSizeText;
    internal Grid CropResultPreviewHost;
    internal Image CropResultPreviewImage;
    /// <summary>
    /// Not hit-testable, so it only draws lines over the result preview and never takes the mouse.
    /// </summary>
    internal Canvas CropResultSplitOverlayCanvas;
    internal TextBox CropSplitWidthTextBox;
    internal TextBox CropSplitHeightTextBox;
    internal Button PreviewCropSplitButton;
    internal Button ApplyCropSplitButton;
    internal ComboBox CropAspectRatioComboBox;
    internal TextBox CropWidthTextBox;
    internal TextBox CropHeightTextBox;
    internal Button SaveCropButton;
    internal Button CancelCropButton;
    internal TabItem EditTab;
    internal StackPanel EditControlsPanel;
    internal Slider HueSlider;
    internal Slider SaturationSlider;
    internal Slider BrightnessSlider;
    internal Slider ContrastSlider;
    internal Slider SharpenSlider;
    internal Button CropToolButton;
    internal Button ApplyEditButton;
    internal Button RestoreEditButton;
    internal Button BatchApplyEditButton;
    internal Button RestoreAllEditButton;
    internal Image EditOriginalPreviewImage;
    internal Grid EditPreviewHost;
    internal Image EditPreviewImage;
    internal TabItem BackgroundRemovalTab;
    internal ComboBox BackgroundColorModeComboBox;
    /// <summary>
    /// Starts collapsed because the colour mode combo starts at index 0, the automatic mode.
    /// </summary>
    internal Grid CustomBackgroundColorPanel;
    internal Button ChooseBackgroundColorButton;
    internal Border BackgroundColorSwatch;
    internal Button PickBackgroundColorButton;
    internal Slider BackgroundToleranceSlider;
    internal CheckBox RemoveEnclosedBackgroundCheckBox;
    internal Slider BackgroundFeatherSlider;
    internal Button ApplyBackgroundRemovalButton;
    internal Button RestoreBackgroundButton;
    internal Button BatchApplyBackgroundButton;
    internal Button RestoreAllBackgroundButton;
    internal Image BackgroundOriginalPreviewImage;
    internal Grid BackgroundRemovalPreviewHost;
    internal Image BackgroundRemovalPreviewImage;
    /// <summary>
    /// The transparent background makes the whole preview area clickable for its
    /// MouseLeftButtonDown handler, not only drawn children; the hand cursor marks it as clickable.
    /// </summary>
    internal Canvas BackgroundRemovalOverlayCanvas;
    internal TabItem TextRecognitionTab;
    internal Image TextRecognitionPreviewImage;
    internal ComboBox OcrModeComboBox;
    internal TextBox OcrResultTextBox;
    internal Button CopyRecognizedTextButton;
    internal Button RecognizeAllTextButton;
    internal Button RecognizeTextButton;
    internal TabItem LineArtTab;
    internal Slider LineArtSensitivitySlider;
    internal Slider LineArtStrengthSlider;
    internal Image LineArtPreviewImage;
    internal TabItem ColorPaletteTab;
    internal Slider ColorCountSlider;
    internal Image ColorPalettePreviewImage;
    internal TabItem SvgTraceTab;
    internal Image SvgSourcePreviewImage;
    internal TextBox SvgCodeTextBox;
    internal Button CopySvgButton;
    internal Button GenerateAllSvgButton;
    internal Button GenerateSvgButton;
    internal TabItem GifSplitTab;
    /// <summary>
    /// Uses a WrapPanel as its items panel, and its ScrollViewer disables horizontal scrolling, so
    /// tiles wrap onto new rows instead of running off to the right.
    /// </summary>
    internal ItemsControl GifSplitFramesItemsControl;
    /// <summary>
    /// Both radio buttons share one GroupName, so checking one unchecks the other; only Checked is
    /// subscribed, so each switch raises one settings event, from the newly checked button.
    /// </summary>
    internal RadioButton WorkbenchGifMaximumModeRadioButton;
    internal TextBox WorkbenchGifMaximumOutputTextBox;
    internal RadioButton WorkbenchGifIntervalModeRadioButton;
    internal TextBox WorkbenchGifFrameIntervalTextBox;
    internal TextBlock WorkbenchGifEstimateText;
    internal TextBlock WorkbenchStatusText;
    /// <summary>
    /// Indeterminate and collapsed at first, so it shows an animation of no particular progress
    /// whenever code makes it visible.
    /// </summary>
    internal ProgressBar WorkbenchProgressBar;
    internal Button ExportWorkbenchButton;
    internal Button ImportRecognizedTextButton;
    internal Button SaveWorkbenchButton;
    internal Button SaveAndCreateReferencesButton;
    internal Button SaveLineArtAsButton;
    internal Button ImportLineArtButton;
    internal Button SaveColorPaletteAsButton;
    internal Button ImportColorPaletteButton;
    /// <summary>
    /// Hit testing is off so clicks pass through to the controls beneath; it starts collapsed, and
    /// its geometry is not set here.
    /// </summary>
    internal Path CropWindowDimmingOverlay;

    /// <summary>
    /// Builds the whole visual tree in code, and every internal field must be assigned here before
    /// any handler that reads it can fire. Texts are localisation keys in Tag (the language pass
    /// fills Content, Header or Text from them) or fixed phrases the pass translates. The footer is
    /// built last: UpdateActionAvailability only looks past its null checks once those buttons
    /// exist, so everything it reads is created before them.
    /// </summary>
    private void InitializeComponent()
    {
        Width = 1180;
        Height = 780;
        MinWidth = 960;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(ForegroundProperty, "TextMain");
        // Named sliders are found again by FindName from the adjustment rows' Tag, which needs a
        // name scope on the window because no XAML reader creates one.
        NameScope.SetNameScope(this, new NameScope());
        PreviewKeyDown += ImageWorkbenchDialog_PreviewKeyDown;

        WorkbenchRootGrid = new Grid { Margin = new Thickness(12) };
        WorkbenchRootGrid.SizeChanged += WorkbenchRootGrid_SizeChanged;
        WorkbenchRootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        WorkbenchRootGrid.ColumnDefinitions.Add(new ColumnDefinition());
        WorkbenchRootGrid.RowDefinitions.Add(new RowDefinition());
        WorkbenchRootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Image list with drag and drop
        ChooseWorkbenchImagesButton = CreateButton("loc:ImageWorkbench.ChooseImages", ChooseWorkbenchImagesButton_Click);
        ClearWorkbenchImagesButton = CreateButton("loc:ImageWorkbench.DeleteSelected", ClearWorkbenchImagesButton_Click);
        SelectAllWorkbenchImagesButton = CreateButton("loc:WebImageImport.SelectAll", SelectAllWorkbenchImagesButton_Click);
        UnselectAllWorkbenchImagesButton = CreateButton("loc:WebImageImport.ClearSelection", UnselectAllWorkbenchImagesButton_Click);
        WorkbenchImageCountText = new TextBlock
        {
            Tag = LocalizationService.NoLocalizeTag,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        WorkbenchImageCountText.SetResourceReference(TextBlock.ForegroundProperty, "TextSub");
        WorkbenchImageList = new ListBox
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = CreateImageItemTemplate(),
            Margin = new Thickness(0, 8, 0, 8)
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(WorkbenchImageList, ScrollBarVisibility.Disabled);
        WorkbenchImageList.SelectionChanged += WorkbenchImageList_SelectionChanged;
        var dropHint = new TextBlock { Text = "Drop images here", TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
        dropHint.SetResourceReference(TextBlock.ForegroundProperty, "TextSub");

        var imageListPanel = new DockPanel { LastChildFill = true };
        AddDocked(imageListPanel, CreateRow(ChooseWorkbenchImagesButton, ClearWorkbenchImagesButton), Dock.Top);
        AddDocked(imageListPanel, CreateRow(SelectAllWorkbenchImagesButton, UnselectAllWorkbenchImagesButton), Dock.Top);
        AddDocked(imageListPanel, WorkbenchImageCountText, Dock.Top);
        AddDocked(imageListPanel, dropHint, Dock.Bottom);
        imageListPanel.Children.Add(WorkbenchImageList);
        var imageListBorder = CreateCard(imageListPanel);
        imageListBorder.AllowDrop = true;
        imageListBorder.Margin = new Thickness(0, 0, 12, 0);
        imageListBorder.DragEnter += WorkbenchImageList_DragEnter;
        imageListBorder.DragOver += WorkbenchImageList_DragEnter;
        imageListBorder.Drop += WorkbenchImageList_Drop;
        AddToGrid(WorkbenchRootGrid, imageListBorder, 0, 0);

        WorkbenchTabs = new TabControl();
        WorkbenchTabs.SelectionChanged += WorkbenchTabs_SelectionChanged;

        // Home: the workflows, plus sending the active GIF to the GIF workbench
        WorkflowItemsControl = new ItemsControl { ItemTemplate = CreateWorkflowItemTemplate() };
        var openGifSplitButton = CreateButton("loc:ImageWorkbench.OpenGifSplit", OpenGifSplitButton_Click);
        openGifSplitButton.HorizontalAlignment = HorizontalAlignment.Left;
        var homePanel = new DockPanel { Margin = new Thickness(12) };
        AddDocked(homePanel, CreateRow(openGifSplitButton), Dock.Top);
        homePanel.Children.Add(new ScrollViewer { Content = WorkflowItemsControl, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        HomeTab = CreateTab("loc:ImageWorkbench.HomeTab", homePanel);

        // Crop
        CropPreviewImage = CreatePreviewImage();
        CropDimTop = CreateCropDim();
        CropDimLeft = CreateCropDim();
        CropDimRight = CreateCropDim();
        CropDimBottom = CreateCropDim();
        CropSelectionBorder = new Border { BorderThickness = new Thickness(2), Background = Brushes.Transparent, Cursor = Cursors.SizeAll };
        CropSelectionBorder.SetResourceReference(Border.BorderBrushProperty, "Brand");
        CropSelectionBorder.MouseLeftButtonDown += CropSelection_MouseLeftButtonDown;
        CropHandleTopLeft = CreateCropHandle("TopLeft", Cursors.SizeNWSE);
        CropHandleTop = CreateCropHandle("Top", Cursors.SizeNS);
        CropHandleTopRight = CreateCropHandle("TopRight", Cursors.SizeNESW);
        CropHandleLeft = CreateCropHandle("Left", Cursors.SizeWE);
        CropHandleRight = CreateCropHandle("Right", Cursors.SizeWE);
        CropHandleBottomLeft = CreateCropHandle("BottomLeft", Cursors.SizeNESW);
        CropHandleBottom = CreateCropHandle("Bottom", Cursors.SizeNS);
        CropHandleBottomRight = CreateCropHandle("BottomRight", Cursors.SizeNWSE);

        // The transparent background lets a drag start anywhere over the image, not only on
        // drawn children.
        CropOverlayCanvas = new Canvas { Background = Brushes.Transparent, Cursor = Cursors.Cross, ClipToBounds = true };
        CropOverlayCanvas.MouseLeftButtonDown += CropOverlay_MouseLeftButtonDown;
        CropOverlayCanvas.MouseMove += CropOverlay_MouseMove;
        CropOverlayCanvas.MouseLeftButtonUp += CropOverlay_MouseLeftButtonUp;
        AddChildren(CropOverlayCanvas,
            CropDimTop, CropDimLeft, CropDimRight, CropDimBottom,
            CropSelectionBorder,
            CropHandleTopLeft, CropHandleTop, CropHandleTopRight,
            CropHandleLeft, CropHandleRight,
            CropHandleBottomLeft, CropHandleBottom, CropHandleBottomRight);

        CropPreviewHost = CreatePreviewHost(CropPreviewImage, CropOverlayCanvas);
        CropOriginalSizeText = CreateInfoText();
        CropCurrentSizeText = CreateInfoText();

        CropResultPreviewImage = CreatePreviewImage();
        CropResultSplitOverlayCanvas = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        CropResultPreviewHost = CreatePreviewHost(CropResultPreviewImage, CropResultSplitOverlayCanvas);

        var trimWhitespaceButton = CreateButton("loc:ImageWorkbench.TrimWhitespace", TrimWhitespaceButton_Click);
        CropSplitWidthTextBox = new TextBox { Text = "180", Width = 72 };
        CropSplitWidthTextBox.TextChanged += CropSplitSizeTextBox_TextChanged;
        CropSplitHeightTextBox = new TextBox { Text = "180", Width = 72 };
        CropSplitHeightTextBox.TextChanged += CropSplitSizeTextBox_TextChanged;
        PreviewCropSplitButton = CreateButton(null, SizeSplitButton_Click);
        PreviewCropSplitButton.Content = L("ImageWorkbench.StartSizeSplit");
        ApplyCropSplitButton = CreateButton("loc:ImageWorkbench.ApplySplit", ApplyCropSplitButton_Click);
        // The handler reads each entry's DataContext: "custom", "original" or a "W:H" ratio, with
        // "custom" first because typing a size selects index 0.
        CropAspectRatioComboBox = new ComboBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        CropAspectRatioComboBox.Items.Add(new ComboBoxItem { DataContext = "custom", Tag = "loc:ImageWorkbench.AspectCustom" });
        CropAspectRatioComboBox.Items.Add(new ComboBoxItem { DataContext = "original", Tag = "loc:ImageWorkbench.AspectOriginal" });
        foreach (var ratio in new[] { "1:1", "4:3", "3:4", "16:9", "9:16" })
        {
            CropAspectRatioComboBox.Items.Add(new ComboBoxItem { DataContext = ratio, Content = ratio, Tag = LocalizationService.NoLocalizeTag });
        }

        CropAspectRatioComboBox.SelectedIndex = 0;
        CropAspectRatioComboBox.SelectionChanged += CropAspectRatioComboBox_SelectionChanged;
        CropWidthTextBox = new TextBox { Width = 72 };
        CropWidthTextBox.TextChanged += CropSizeTextBox_TextChanged;
        CropHeightTextBox = new TextBox { Width = 72 };
        CropHeightTextBox.TextChanged += CropSizeTextBox_TextChanged;
        SaveCropButton = CreateButton("loc:ImageWorkbench.ApplyCrop", SaveCropButton_Click);
        CancelCropButton = CreateButton("loc:Buttons.Cancel", CancelCropButton_Click);
        var restoreCropButton = CreateButton("loc:ImageWorkbench.RestoreButton", ResetAllButton_Click);

        var cropControls = CreateStack(
            CreateLabel("loc:ImageWorkbench.CropTab", header: true),
            CropOriginalSizeText,
            CropCurrentSizeText,
            CreateLabel("loc:ImageWorkbench.AspectRatio"),
            CropAspectRatioComboBox,
            CreateRow(CreateLabel("loc:ImageWorkbench.CropWidth"), CropWidthTextBox, CreateLabel("loc:ImageWorkbench.CropHeight"), CropHeightTextBox),
            CreateRow(trimWhitespaceButton),
            CreateRow(SaveCropButton, CancelCropButton, restoreCropButton),
            CreateLabel("loc:ImageWorkbench.SizeSplitTitle", header: true),
            CreateRow(CreatePhrase("Tile width"), CropSplitWidthTextBox, CreatePhrase("Tile height"), CropSplitHeightTextBox),
            CreateRow(PreviewCropSplitButton, ApplyCropSplitButton),
            CreateLabel("loc:ImageWorkbench.ResultPreview"),
            CropResultPreviewHost);
        CropResultPreviewHost.Height = 200;
        CropTab = CreateTab("loc:ImageWorkbench.CropTab", CreateToolLayout(CropPreviewHost, cropControls));

        // Edit: slider ranges are 0..100 around the neutral 50 that GetCurrentEditSettings maps to
        // signed settings; sharpen starts at 0.
        HueSlider = CreateSlider(nameof(HueSlider), 0, 100, 50);
        SaturationSlider = CreateSlider(nameof(SaturationSlider), 0, 100, 50);
        BrightnessSlider = CreateSlider(nameof(BrightnessSlider), 0, 100, 50);
        ContrastSlider = CreateSlider(nameof(ContrastSlider), 0, 100, 50);
        SharpenSlider = CreateSlider(nameof(SharpenSlider), 0, 100, 0);

        EditControlsPanel = CreateStack(
            CreateAdjustmentRow("loc:ImageWorkbench.Hue", HueSlider),
            CreateAdjustmentRow("loc:ImageWorkbench.Saturation", SaturationSlider),
            CreateAdjustmentRow("loc:ImageWorkbench.Brightness", BrightnessSlider),
            CreateAdjustmentRow("loc:ImageWorkbench.Contrast", ContrastSlider),
            CreateAdjustmentRow("loc:ImageWorkbench.Sharpen", SharpenSlider));

        CropToolButton = CreateButton("loc:ImageWorkbench.CropTab", CropToolButton_Click);
        ApplyEditButton = CreateButton("loc:ImageWorkbench.ApplyButton", ApplySettingsButton_Click);
        RestoreEditButton = CreateButton("loc:ImageWorkbench.RestoreButton", ResetCurrentSettingsButton_Click);
        BatchApplyEditButton = CreateButton("loc:ImageWorkbench.BatchApply", BatchApplySettingsButton_Click);
        RestoreAllEditButton = CreateButton("loc:ImageWorkbench.RestoreAll", BatchResetSettingsButton_Click);
        EditOriginalPreviewImage = CreatePreviewImage();
        EditPreviewImage = CreatePreviewImage();
        EditPreviewHost = CreatePreviewHost(EditPreviewImage);

        var editControls = CreateStack(
            CreateLabel("loc:ImageWorkbench.EditTab", header: true),
            EditControlsPanel,
            CreateRow(ApplyEditButton, RestoreEditButton),
            CreateRow(BatchApplyEditButton, RestoreAllEditButton),
            CreateRow(CropToolButton));
        EditTab = CreateTab("loc:ImageWorkbench.EditTab", CreateToolLayout(CreateComparison(EditOriginalPreviewImage, EditPreviewHost), editControls));

        // Background removal: index 0 of the colour mode is automatic, 1 the custom colour.
        BackgroundColorModeComboBox = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        BackgroundColorModeComboBox.Items.Add(new ComboBoxItem { Tag = "loc:ImageWorkbench.BackgroundAuto" });
        BackgroundColorModeComboBox.Items.Add(new ComboBoxItem { Tag = "loc:ImageWorkbench.BackgroundCustom" });
        BackgroundColorModeComboBox.SelectedIndex = 0;
        BackgroundColorModeComboBox.SelectionChanged += BackgroundColorModeComboBox_SelectionChanged;
        ChooseBackgroundColorButton = CreateButton("loc:ImageWorkbench.ChooseColor", ChooseBackgroundColorButton_Click);
        BackgroundColorSwatch = new Border
        {
            Width = 24,
            Height = 24,
            Margin = new Thickness(8, 0, 8, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center
        };
        BackgroundColorSwatch.SetResourceReference(Border.BorderBrushProperty, "BorderSoft");
        PickBackgroundColorButton = CreateButton("loc:ImageWorkbench.PickColor", PickBackgroundColorButton_Click);
        CustomBackgroundColorPanel = new Grid { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        CustomBackgroundColorPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        CustomBackgroundColorPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        CustomBackgroundColorPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AddToGrid(CustomBackgroundColorPanel, ChooseBackgroundColorButton, 0, 0);
        AddToGrid(CustomBackgroundColorPanel, BackgroundColorSwatch, 0, 1);
        AddToGrid(CustomBackgroundColorPanel, PickBackgroundColorButton, 0, 2);

        // Tolerance runs 0..100 as BackgroundRemovalProcessor expects, feather 0..24 pixels.
        BackgroundToleranceSlider = CreateSlider(nameof(BackgroundToleranceSlider), 0, 100, DefaultBackgroundTolerance);
        BackgroundToleranceSlider.ValueChanged += BackgroundRemovalSlider_ValueChanged;
        RemoveEnclosedBackgroundCheckBox = new CheckBox { Tag = "loc:ImageWorkbench.RemoveEnclosed", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        RemoveEnclosedBackgroundCheckBox.Checked += BackgroundRemovalOption_Changed;
        RemoveEnclosedBackgroundCheckBox.Unchecked += BackgroundRemovalOption_Changed;
        BackgroundFeatherSlider = CreateSlider(nameof(BackgroundFeatherSlider), 0, 24, DefaultBackgroundFeather);
        BackgroundFeatherSlider.ValueChanged += BackgroundRemovalSlider_ValueChanged;
        var previewRemovalButton = CreateButton("loc:ImageWorkbench.PreviewRemoval", BackgroundRemovalToolButton_Click);
        var resetRemovalButton = CreateButton("loc:ImageWorkbench.ResetParameters", ResetBackgroundRemovalButton_Click);
        ApplyBackgroundRemovalButton = CreateButton("loc:ImageWorkbench.ApplyButton", ApplySettingsButton_Click);
        RestoreBackgroundButton = CreateButton("loc:ImageWorkbench.RestoreButton", ResetCurrentSettingsButton_Click);
        BatchApplyBackgroundButton = CreateButton("loc:ImageWorkbench.BatchApply", BatchApplySettingsButton_Click);
        RestoreAllBackgroundButton = CreateButton("loc:ImageWorkbench.RestoreAll", BatchResetSettingsButton_Click);
        BackgroundOriginalPreviewImage = CreatePreviewImage();
        BackgroundRemovalPreviewImage = CreatePreviewImage();
        BackgroundRemovalOverlayCanvas = new Canvas { Background = Brushes.Transparent, Cursor = Cursors.Hand, ClipToBounds = true };
        BackgroundRemovalOverlayCanvas.MouseLeftButtonDown += BackgroundRemovalOverlay_MouseLeftButtonDown;
        BackgroundRemovalPreviewHost = CreatePreviewHost(BackgroundRemovalPreviewImage, BackgroundRemovalOverlayCanvas);
        // A checkerboard behind the result shows which parts became transparent.
        BackgroundRemovalPreviewHost.Background = CreateCheckerBrush();

        var seedHint = CreateLabel("loc:ImageWorkbench.SeedHint");
        seedHint.TextWrapping = TextWrapping.Wrap;
        seedHint.SetResourceReference(TextBlock.ForegroundProperty, "TextSub");
        var backgroundControls = CreateStack(
            CreateLabel("loc:ImageWorkbench.BackgroundRemovalTab", header: true),
            CreatePhrase("Background color"),
            BackgroundColorModeComboBox,
            CustomBackgroundColorPanel,
            CreateLabel("loc:ImageWorkbench.Tolerance"),
            BackgroundToleranceSlider,
            CreateLabel("loc:ImageWorkbench.Feather"),
            BackgroundFeatherSlider,
            RemoveEnclosedBackgroundCheckBox,
            seedHint,
            CreateRow(previewRemovalButton, resetRemovalButton),
            CreateRow(ApplyBackgroundRemovalButton, RestoreBackgroundButton),
            CreateRow(BatchApplyBackgroundButton, RestoreAllBackgroundButton));
        BackgroundRemovalTab = CreateTab(
            "loc:ImageWorkbench.BackgroundRemovalTab",
            CreateToolLayout(CreateComparison(BackgroundOriginalPreviewImage, BackgroundRemovalPreviewHost), backgroundControls));

        // Text recognition: the mode order matches GetSelectedOcrMode.
        TextRecognitionPreviewImage = CreatePreviewImage();
        OcrModeComboBox = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var key in new[] { "loc:ImageWorkbench.OcrModeAuto", "loc:ImageWorkbench.OcrModeChinese", "loc:ImageWorkbench.OcrModeEnglish", "loc:ImageWorkbench.OcrModeNumbers" })
        {
            OcrModeComboBox.Items.Add(new ComboBoxItem { Tag = key });
        }

        OcrModeComboBox.SelectedIndex = 0;
        OcrResultTextBox = CreateOutputTextBox(readOnly: false);
        OcrResultTextBox.TextChanged += OcrResultTextBox_TextChanged;
        CopyRecognizedTextButton = CreateButton("loc:ImageWorkbench.CopyText", CopyRecognizedTextButton_Click);
        RecognizeAllTextButton = CreateButton("loc:ImageWorkbench.RecognizeSelected", RecognizeAllTextButton_Click);
        RecognizeTextButton = CreateButton("loc:ImageWorkbench.Recognize", RecognizeTextButton_Click);

        var ocrControls = new DockPanel();
        AddDocked(ocrControls, CreateStack(
            CreateLabel("loc:ImageWorkbench.TextRecognitionTab", header: true),
            CreateLabel("loc:ImageWorkbench.OcrMode"),
            OcrModeComboBox,
            CreateRow(RecognizeTextButton, RecognizeAllTextButton),
            CreateRow(CopyRecognizedTextButton)), Dock.Top);
        ocrControls.Children.Add(OcrResultTextBox);
        TextRecognitionTab = CreateTab("loc:ImageWorkbench.TextRecognitionTab", CreateToolLayout(CreatePreviewHost(TextRecognitionPreviewImage), ocrControls));

        // Line art and colour palette are produced from the reference menu; their tabs stay
        // hidden here, as do their footer buttons.
        LineArtSensitivitySlider = CreateSlider(nameof(LineArtSensitivitySlider), 0, 100, 58);
        LineArtSensitivitySlider.ValueChanged += LineArtSlider_ValueChanged;
        LineArtStrengthSlider = CreateSlider(nameof(LineArtStrengthSlider), 0, 100, 64);
        LineArtStrengthSlider.ValueChanged += LineArtSlider_ValueChanged;
        LineArtPreviewImage = CreatePreviewImage();
        LineArtTab = CreateTab("loc:ImageWorkbench.LineArtTab", CreateToolLayout(
            CreatePreviewHost(LineArtPreviewImage),
            CreateStack(
                CreateLabel("loc:ImageWorkbench.LineArtSensitivity"),
                LineArtSensitivitySlider,
                CreateLabel("loc:ImageWorkbench.LineArtStrength"),
                LineArtStrengthSlider)));
        LineArtTab.Visibility = Visibility.Collapsed;

        ColorCountSlider = CreateSlider(nameof(ColorCountSlider), 4, 12, 8);
        ColorCountSlider.IsSnapToTickEnabled = true;
        ColorCountSlider.TickFrequency = 1;
        ColorCountSlider.ValueChanged += ColorCountSlider_ValueChanged;
        ColorPalettePreviewImage = CreatePreviewImage();
        ColorPaletteTab = CreateTab("loc:ImageWorkbench.ColorPaletteTab", CreateToolLayout(
            CreatePreviewHost(ColorPalettePreviewImage),
            CreateStack(CreateLabel("loc:ImageWorkbench.ColorCount"), ColorCountSlider)));
        ColorPaletteTab.Visibility = Visibility.Collapsed;

        // SVG trace
        SvgSourcePreviewImage = CreatePreviewImage();
        SvgCodeTextBox = CreateOutputTextBox(readOnly: true);
        SvgCodeTextBox.FontFamily = new FontFamily("Consolas");
        CopySvgButton = CreateButton("loc:ImageWorkbench.CopySvg", CopySvgButton_Click);
        GenerateAllSvgButton = CreateButton("loc:ImageWorkbench.GenerateSelectedSvg", GenerateAllSvgButton_Click);
        GenerateSvgButton = CreateButton("loc:ImageWorkbench.GenerateSvg", GenerateSvgButton_Click);

        var svgControls = new DockPanel();
        AddDocked(svgControls, CreateStack(
            CreateLabel("loc:ImageWorkbench.SvgTraceTab", header: true),
            CreateRow(GenerateSvgButton, GenerateAllSvgButton),
            CreateRow(CopySvgButton)), Dock.Top);
        svgControls.Children.Add(SvgCodeTextBox);
        SvgTraceTab = CreateTab("loc:ImageWorkbench.SvgTraceTab", CreateToolLayout(CreatePreviewHost(SvgSourcePreviewImage), svgControls));

        // GIF split: maximum-frame mode is the default; the handlers enable the matching box.
        GifSplitFramesItemsControl = new ItemsControl { ItemTemplate = CreateGifFrameTemplate() };
        GifSplitFramesItemsControl.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        WorkbenchGifMaximumModeRadioButton = new RadioButton { GroupName = "WorkbenchGifSplitMode", Tag = "loc:ImageWorkbench.GifMaximumMode", IsChecked = true };
        WorkbenchGifMaximumOutputTextBox = new TextBox { Text = "20", Width = 72, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(22, 4, 0, 8) };
        WorkbenchGifIntervalModeRadioButton = new RadioButton { GroupName = "WorkbenchGifSplitMode", Tag = "loc:ImageWorkbench.GifIntervalMode" };
        WorkbenchGifFrameIntervalTextBox = new TextBox { Text = "2", Width = 72, IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(22, 4, 0, 8) };
        WorkbenchGifEstimateText = CreateInfoText();
        WorkbenchGifEstimateText.TextWrapping = TextWrapping.Wrap;
        WorkbenchGifMaximumModeRadioButton.Checked += WorkbenchGifSplitSettings_Changed;
        WorkbenchGifMaximumOutputTextBox.TextChanged += WorkbenchGifSplitSettings_Changed;
        WorkbenchGifIntervalModeRadioButton.Checked += WorkbenchGifSplitSettings_Changed;
        WorkbenchGifFrameIntervalTextBox.TextChanged += WorkbenchGifSplitSettings_Changed;
        var splitAllGifButton = CreateButton("loc:ImageWorkbench.SplitSelectedGifs", SplitAllGifButton_Click);
        var splitCurrentGifButton = CreateButton("loc:ImageWorkbench.SplitGif", SplitCurrentGifButton_Click);

        var gifControls = CreateStack(
            CreateLabel("loc:ImageWorkbench.GifSplitTab", header: true),
            WorkbenchGifMaximumModeRadioButton,
            WorkbenchGifMaximumOutputTextBox,
            WorkbenchGifIntervalModeRadioButton,
            WorkbenchGifFrameIntervalTextBox,
            WorkbenchGifEstimateText,
            CreateRow(splitCurrentGifButton, splitAllGifButton));
        var framesView = CreateCard(new ScrollViewer
        {
            Content = GifSplitFramesItemsControl,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        GifSplitTab = CreateTab("loc:ImageWorkbench.GifSplitTab", CreateToolLayout(framesView, gifControls));

        WorkbenchTabs.Items.Add(HomeTab);
        WorkbenchTabs.Items.Add(CropTab);
        WorkbenchTabs.Items.Add(EditTab);
        WorkbenchTabs.Items.Add(BackgroundRemovalTab);
        WorkbenchTabs.Items.Add(TextRecognitionTab);
        WorkbenchTabs.Items.Add(LineArtTab);
        WorkbenchTabs.Items.Add(ColorPaletteTab);
        WorkbenchTabs.Items.Add(SvgTraceTab);
        WorkbenchTabs.Items.Add(GifSplitTab);
        AddToGrid(WorkbenchRootGrid, WorkbenchTabs, 0, 1);

        // Status and actions
        WorkbenchStatusText = new TextBlock
        {
            Tag = LocalizationService.NoLocalizeTag,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        WorkbenchProgressBar = new ProgressBar
        {
            IsIndeterminate = true,
            Width = 120,
            Height = 6,
            Margin = new Thickness(8, 0, 8, 0),
            Visibility = Visibility.Collapsed
        };
        var closeButton = CreateButton(null, CancelButton_Click);
        closeButton.Content = "Close";
        ExportWorkbenchButton = CreateButton("loc:ImageWorkbench.Export", ExportWorkbenchButton_Click);
        ImportRecognizedTextButton = CreateButton("loc:ImageWorkbench.ImportToWorkspace", ImportRecognizedTextButton_Click);
        SaveWorkbenchButton = CreateButton("loc:ImageWorkbench.SaveButton", SaveWorkbenchButton_Click);
        SaveAndCreateReferencesButton = CreateButton("loc:ImageWorkbench.SaveAsNew", SaveAndCreateReferencesButton_Click);
        SaveLineArtAsButton = CreateButton("loc:ImageWorkbench.SaveAs", SaveLineArtAsButton_Click);
        ImportLineArtButton = CreateButton("loc:ImageWorkbench.ImportToWorkspace", ImportLineArtButton_Click);
        SaveColorPaletteAsButton = CreateButton("loc:ImageWorkbench.SaveAs", SaveColorPaletteAsButton_Click);
        ImportColorPaletteButton = CreateButton("loc:ImageWorkbench.ImportToWorkspace", ImportColorPaletteButton_Click);

        var footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = true };
        var actions = CreateRow(
            closeButton,
            ExportWorkbenchButton,
            ImportRecognizedTextButton,
            SaveLineArtAsButton,
            ImportLineArtButton,
            SaveColorPaletteAsButton,
            ImportColorPaletteButton,
            SaveAndCreateReferencesButton,
            SaveWorkbenchButton);
        actions.Margin = new Thickness(0);
        AddDocked(footer, actions, Dock.Right);
        AddDocked(footer, WorkbenchProgressBar, Dock.Right);
        footer.Children.Add(WorkbenchStatusText);
        AddToGrid(WorkbenchRootGrid, footer, 1, 0);
        Grid.SetColumnSpan(footer, 2);

        CropWindowDimmingOverlay = new Path { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        AddToGrid(WorkbenchRootGrid, CropWindowDimmingOverlay, 0, 0);
        Grid.SetRowSpan(CropWindowDimmingOverlay, 2);
        Grid.SetColumnSpan(CropWindowDimmingOverlay, 2);

        Content = WorkbenchRootGrid;
    }

    /// <summary>
    /// One labelled slider row: the label, a value box and -/+ step buttons above the slider. The
    /// buttons and the box name the slider in Tag (FindName looks it up), the buttons carry their
    /// step in CommandParameter, and the box shows the slider value through a binding that
    /// CommitAdjustmentValue refreshes.
    /// </summary>
    private Grid CreateAdjustmentRow(string labelKey, Slider slider)
    {
        // Tag carries the slider's registered name, the same string the step buttons carry, so
        // both can find the slider through FindName.
        var valueTextBox = new TextBox { Tag = slider.Name, Width = 48, TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center };
        // StringFormat "0" shows whole numbers, so a value of 57.6 displays as 58; the binding is
        // one-way, so text typed into the box does not flow back to the slider through it.
        valueTextBox.SetBinding(TextBox.TextProperty, new Binding(nameof(Slider.Value)) { Source = slider, Mode = BindingMode.OneWay, StringFormat = "0" });
        // These two handlers are the path a typed value takes, on leaving the box or on a key
        // press.
        valueTextBox.LostKeyboardFocus += AdjustmentValueTextBox_LostKeyboardFocus;
        valueTextBox.PreviewKeyDown += AdjustmentValueTextBox_PreviewKeyDown;
        // Steps are strings, -1 and 1, matching the slider's SmallChange of 1.
        var decreaseButton = CreateStepButton("-", slider.Name, "-1");
        var increaseButton = CreateStepButton("+", slider.Name, "1");
        // Only the five edit sliders pass through this row builder, so only they get this handler;
        // it is attached after CreateSlider set the starting value, so that value raises nothing
        // here.
        slider.ValueChanged += AdjustmentSlider_ValueChanged;

        // The label takes the stretching first column and the three auto columns hold -, value and
        // +; the slider goes on a second row across all four columns.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = CreateLabel(labelKey);
        label.VerticalAlignment = VerticalAlignment.Center;
        AddToGrid(row, label, 0, 0);
        AddToGrid(row, decreaseButton, 0, 1);
        AddToGrid(row, valueTextBox, 0, 2);
        AddToGrid(row, increaseButton, 0, 3);
        AddToGrid(row, slider, 1, 0);
        Grid.SetColumnSpan(slider, 4);
        return row;
    }

    /// <summary>
    /// Builds one of the - or + buttons; it has no localisation key, so its text is set directly.
    /// </summary>
    private Button CreateStepButton(string text, string sliderName, string step)
    {
        var button = CreateButton(null, AdjustmentStepButton_Click);
        button.Content = text;
        // Tag is overwritten here with the slider name that the click handler looks up.
        button.Tag = sliderName;
        // No Command is set; CommandParameter only carries the step string for the click handler
        // to read.
        button.CommandParameter = step;
        button.Width = 26;
        button.Margin = new Thickness(4, 0, 4, 0);
        return button;
    }

    /// <summary>
    /// Named so FindName can reach it from the adjustment rows; the range and value are set before
    /// any handler is attached, so building the tree raises no render.
    /// </summary>
    private Slider CreateSlider(string name, double minimum, double maximum, double value)
    {
        // IsMoveToPointEnabled makes a click on the track jump the thumb to that point;
        // SmallChange and LargeChange set the arrow and page key steps.
        var slider = new Slider
        {
            Name = name,
            Minimum = minimum,
            Maximum = maximum,
            Value = value,
            SmallChange = 1,
            LargeChange = 10,
            IsMoveToPointEnabled = true,
            Margin = new Thickness(0, 4, 0, 4)
        };
        // Registers in the name scope that InitializeComponent sets on the window before any
        // slider is created; NameScope throws ArgumentException on a duplicate name, so each name
        // is passed once, via nameof.
        RegisterName(name, slider);
        return slider;
    }

    /// <summary>
    /// Every preview host, not only the edit one, subscribes EditPreviewHost_SizeChanged, so one
    /// handler reacts to resizing of all of them.
    /// </summary>
    private Grid CreatePreviewHost(params UIElement[] children)
    {
        var host = new Grid { MinHeight = 160 };
        host.SizeChanged += EditPreviewHost_SizeChanged;
        // All children share the grid's single cell, so later children draw on top: the image
        // first, then any overlay canvas at the same size.
        AddChildren(host, children);
        return host;
    }

    /// <summary>
    /// Uniform stretch centred in the host, which is the layout CalculateDisplayedImageRect
    /// assumes when it maps overlay points to image pixels.
    /// </summary>
    private static Image CreatePreviewImage()
    {
        var image = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // High-quality scaling smooths large images when they are shrunk to fit the preview.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }

    /// <summary>
    /// Original on the left, result on the right, each under its caption.
    /// </summary>
    private Grid CreateComparison(UIElement original, UIElement result)
    {
        // Two equal star columns with a fixed 12-pixel gutter between them, under a row of
        // captions.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        AddToGrid(grid, CreateLabel("loc:ImageWorkbench.OriginalImage"), 0, 0);
        AddToGrid(grid, CreateLabel("loc:ImageWorkbench.ResultPreview"), 0, 2);
        // Both sides are wrapped in cards here, so CreateToolLayout, which sees a grid with
        // columns, places this comparison without wrapping it again.
        AddToGrid(grid, CreateCard(original), 1, 0);
        AddToGrid(grid, CreateCard(result), 1, 2);
        return grid;
    }

    /// <summary>
    /// A tab body: the preview fills the left and the controls sit in a fixed column on the right.
    /// </summary>
    private static Grid CreateToolLayout(UIElement preview, UIElement controls)
    {
        // The preview takes whatever width is left after a fixed 320-pixel controls column.
        var grid = new Grid { Margin = new Thickness(12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        // A DockPanel (the OCR and SVG columns) is used directly so its last child, the output
        // text box, fills the leftover height and scrolls on its own; inside a ScrollViewer it
        // would be measured with unlimited height.
        var controlsHost = controls is DockPanel
            ? controls
            : new ScrollViewer { Content = controls, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ((FrameworkElement)controlsHost).Margin = new Thickness(12, 0, 0, 0);
        // Cards and the side-by-side comparison (the only previews with columns) are placed as
        // they are; a bare preview gets a card.
        AddToGrid(grid, preview is Border or Grid { ColumnDefinitions.Count: > 0 } ? preview : CreateCard(preview), 0, 0);
        AddToGrid(grid, controlsHost, 0, 1);
        return grid;
    }

    /// <summary>
    /// Wraps any element in the padded, rounded, themed frame used around lists and previews.
    /// </summary>
    private static Border CreateCard(UIElement child)
    {
        var border = new Border
        {
            Child = child,
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
        // Resource references are resolved dynamically, so the card follows a change to these
        // theme brushes while the window is open.
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtle");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderSoft");
        return border;
    }

    private static Border CreateCropDim()
    {
        // Alpha 0x80 is 128 of 255, about half-transparent black; hit testing is off so a press on
        // a dim reaches the canvas beneath and can start a new selection.
        return new Border { Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)), IsHitTestVisible = false };
    }

    /// <summary>
    /// The Tag names the edges the handle moves (CropHandle_DragDelta reads it), and the fixed
    /// size is what PositionCropHandle centres on the selection corner or edge.
    /// </summary>
    private Thumb CreateCropHandle(string edges, Cursor cursor)
    {
        // Thumb marks its own MouseLeftButtonDown as handled, so pressing a handle resizes through
        // DragDelta instead of also starting a new selection on the canvas.
        var handle = new Thumb { Tag = edges, Width = 12, Height = 12, Cursor = cursor };
        handle.SetResourceReference(Control.BackgroundProperty, "Brand");
        handle.DragDelta += CropHandle_DragDelta;
        handle.DragCompleted += CropHandle_DragCompleted;
        return handle;
    }

    private static TextBox CreateOutputTextBox(bool readOnly)
    {
        // AcceptsReturn allows multi-line text, while AcceptsTab false leaves Tab for moving focus
        // out of the box.
        return new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = false,
            IsReadOnly = readOnly,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top,
            MinHeight = 160,
            Margin = new Thickness(0, 8, 0, 0)
        };
    }

    private static DrawingBrush CreateCheckerBrush()
    {
        // Two 8-pixel grey squares at the top-left and bottom-right of a white 16-pixel tile give
        // a two-by-two checker.
        var squares = new GeometryGroup();
        squares.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8)));
        squares.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
        drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)), null, squares));
        // An absolute viewport keeps the squares 8 device-independent pixels wide whatever the
        // host's size, instead of stretching them to fill it.
        var brush = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 16, 16),
            ViewportUnits = BrushMappingMode.Absolute
        };
        // Freezing makes the brush read-only, so WPF no longer tracks it for changes.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Image list entry: check box, thumbnail, name and remove button. Bound texts carry the
    /// NoLocalize tag so the language pass does not overwrite their bindings.
    /// </summary>
    private DataTemplate CreateImageItemTemplate()
    {
        // Docked left to right: check box, thumbnail; the remove button on the right; the name
        // fills what is left.
        var row = new FrameworkElementFactory(typeof(DockPanel));
        // A small margin keeps neighbouring entries from touching.
        row.SetValue(MarginProperty, new Thickness(2));
        row.SetValue(DockPanel.LastChildFillProperty, true);

        var checkBox = new FrameworkElementFactory(typeof(CheckBox));
        checkBox.SetValue(DockPanel.DockProperty, Dock.Left);
        checkBox.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // By the time WorkbenchImageCheckBox_Click runs, the toggle has already changed IsChecked
        // and this two-way binding has written the new value to the item.
        checkBox.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(WorkbenchImageItem.IsChecked)) { Mode = BindingMode.TwoWay });
        checkBox.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(WorkbenchImageCheckBox_Click));
        row.AppendChild(checkBox);

        var thumbnail = new FrameworkElementFactory(typeof(Image));
        thumbnail.SetValue(DockPanel.DockProperty, Dock.Left);
        thumbnail.SetValue(WidthProperty, 44d);
        thumbnail.SetValue(HeightProperty, 44d);
        thumbnail.SetValue(MarginProperty, new Thickness(6, 0, 0, 0));
        thumbnail.SetValue(Image.StretchProperty, Stretch.Uniform);
        // The thumbnail is bound to WorkingImage and scaled uniformly into a 44-pixel square.
        thumbnail.SetBinding(Image.SourceProperty, new Binding(nameof(WorkbenchImageItem.WorkingImage)));
        row.AppendChild(thumbnail);

        var remove = new FrameworkElementFactory(typeof(Button));
        remove.SetValue(DockPanel.DockProperty, Dock.Right);
        remove.SetValue(TagProperty, LocalizationService.NoLocalizeTag);
        remove.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        remove.SetValue(PaddingProperty, new Thickness(6, 1, 6, 1));
        remove.SetBinding(ContentControl.ContentProperty, new Binding(nameof(WorkbenchImageItem.DeleteActionText)));
        // A Binding with no path binds to the DataContext itself, so the click handler receives
        // the WorkbenchImageItem of this row.
        remove.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandParameterProperty, new Binding());
        remove.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(RemoveWorkbenchImageButton_Click));
        row.AppendChild(remove);

        // Must stay the last child: LastChildFill gives it the width between the thumbnail and the
        // remove button, and its ellipsis trims within that width.
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetValue(TagProperty, LocalizationService.NoLocalizeTag);
        name.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        name.SetValue(MarginProperty, new Thickness(6, 0, 6, 0));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(WorkbenchImageItem.Name)));
        name.SetBinding(ToolTipProperty, new Binding(nameof(WorkbenchImageItem.Name)));
        row.AppendChild(name);
        return new DataTemplate(typeof(WorkbenchImageItem)) { VisualTree = row };
    }

    /// <summary>
    /// Workflow card: title, description, the settings that apply to its kind and the
    /// Pin/Edit/Delete/Start buttons, each passing the workflow as CommandParameter.
    /// </summary>
    private DataTemplate CreateWorkflowItemTemplate()
    {
        // Maps true to Visible and false to Collapsed; one instance serves all three optional
        // lines of the card.
        var visibility = new BooleanToVisibilityConverter();
        var card = new FrameworkElementFactory(typeof(Border));
        card.SetValue(Border.PaddingProperty, new Thickness(12));
        card.SetValue(MarginProperty, new Thickness(0, 0, 0, 10));
        card.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        card.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtle");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderSoft");

        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.AppendChild(CreateBoundText(nameof(WorkbenchWorkflowItem.Title), FontWeights.SemiBold, null));
        stack.AppendChild(CreateBoundText(nameof(WorkbenchWorkflowItem.Description), FontWeights.Normal, null));
        stack.AppendChild(CreateBoundText(nameof(WorkbenchWorkflowItem.CurrentSettingsText), FontWeights.SemiBold, null));
        // The background colour summary shows only for workflows whose IsTransparentTrim is true.
        stack.AppendChild(CreateBoundText(nameof(WorkbenchWorkflowItem.BackgroundColorSummary), FontWeights.Normal, new Binding(nameof(WorkbenchWorkflowItem.IsTransparentTrim)) { Converter = visibility }));
        // Both GIF summaries show only for sprite-sheet-to-GIF workflows.
        stack.AppendChild(CreateBoundText(nameof(WorkbenchWorkflowItem.GifTileSummary), FontWeights.Normal, new Binding(nameof(WorkbenchWorkflowItem.IsSpriteSheetToGif)) { Converter = visibility }));
        stack.AppendChild(CreateBoundText(nameof(WorkbenchWorkflowItem.GifPlaybackSummary), FontWeights.Normal, new Binding(nameof(WorkbenchWorkflowItem.IsSpriteSheetToGif)) { Converter = visibility }));

        var buttons = new FrameworkElementFactory(typeof(StackPanel));
        buttons.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        buttons.SetValue(MarginProperty, new Thickness(0, 8, 0, 0));
        // Button order on the card: pin, edit, delete, start.
        buttons.AppendChild(CreateBoundButton(nameof(WorkbenchWorkflowItem.PinActionText), PinWorkflowButton_Click));
        buttons.AppendChild(CreateBoundButton(nameof(WorkbenchWorkflowItem.EditActionText), EditWorkflowButton_Click));
        buttons.AppendChild(CreateBoundButton(nameof(WorkbenchWorkflowItem.DeleteActionText), DeleteWorkflowButton_Click));
        buttons.AppendChild(CreateBoundButton(nameof(WorkbenchWorkflowItem.StartActionText), RunWorkflowButton_Click));
        stack.AppendChild(buttons);
        card.AppendChild(stack);
        return new DataTemplate(typeof(WorkbenchWorkflowItem)) { VisualTree = card };
    }

    /// <summary>
    /// With a null visibility binding the text keeps its default, always visible.
    /// </summary>
    private static FrameworkElementFactory CreateBoundText(string path, FontWeight weight, Binding? visibility)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // The text is bound, so the NoLocalize tag keeps the language pass from replacing it.
        text.SetValue(TagProperty, LocalizationService.NoLocalizeTag);
        text.SetValue(TextBlock.FontWeightProperty, weight);
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetValue(MarginProperty, new Thickness(0, 2, 0, 2));
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        if (visibility is not null)
        {
            text.SetBinding(VisibilityProperty, visibility);
        }

        return text;
    }

    private static FrameworkElementFactory CreateBoundButton(string contentPath, RoutedEventHandler click)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(TagProperty, LocalizationService.NoLocalizeTag);
        button.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        button.SetValue(PaddingProperty, new Thickness(10, 3, 10, 3));
        button.SetBinding(ContentControl.ContentProperty, new Binding(contentPath));
        // As in the image list, a path-less binding hands the whole workflow item to the click
        // handler.
        button.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandParameterProperty, new Binding());
        button.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, click);
        return button;
    }

    /// <summary>
    /// GIF frame tile: the decoded full frame, shown at thumbnail size.
    /// </summary>
    private static DataTemplate CreateGifFrameTemplate()
    {
        // Each tile is 112 pixels of image plus 4-pixel padding and a 1-pixel border on each side,
        // 122 in all, plus an 8-pixel right margin, so the WrapPanel places tiles every 130
        // pixels.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(MarginProperty, new Thickness(0, 0, 8, 8));
        border.SetValue(Border.PaddingProperty, new Thickness(4));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetResourceReference(Border.BorderBrushProperty, "BorderSoft");
        var image = new FrameworkElementFactory(typeof(Image));
        image.SetValue(WidthProperty, 112d);
        image.SetValue(HeightProperty, 112d);
        image.SetValue(Image.StretchProperty, Stretch.Uniform);
        image.SetBinding(Image.SourceProperty, new Binding(nameof(GifDecodedFrame.Image)));
        border.AppendChild(image);
        return new DataTemplate(typeof(GifDecodedFrame)) { VisualTree = border };
    }

    /// <summary>
    /// A button whose text comes from the localisation key in Tag; null leaves the text to the
    /// caller.
    /// </summary>
    private static Button CreateButton(string? key, RoutedEventHandler click)
    {
        // MinWidth 64 gives short captions a common minimum width; the right margin of 8 spaces
        // buttons placed in a row.
        var button = new Button { Tag = key, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0), MinWidth = 64 };
        button.Click += click;
        return button;
    }

    private static TextBlock CreateLabel(string key, bool header = false)
    {
        // Headers are 15-point semibold with no top margin; ordinary labels are 12-point with 8
        // pixels above.
        return new TextBlock
        {
            Tag = key,
            Margin = new Thickness(0, header ? 0 : 8, 0, 4),
            FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
            FontSize = header ? 15 : 12,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// A label whose text is a fixed phrase the language pass translates.
    /// </summary>
    private static TextBlock CreatePhrase(string phrase)
    {
        // The right margin of 6 separates the phrase from the box that follows it in a row.
        return new TextBlock { Text = phrase, Margin = new Thickness(0, 8, 6, 4), VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// A text set by code (sizes, estimates); NoLocalize keeps the language pass off it.
    /// </summary>
    private static TextBlock CreateInfoText()
    {
        // Uses the subdued TextSub brush so figures read as secondary to labels.
        var text = new TextBlock { Tag = LocalizationService.NoLocalizeTag, Margin = new Thickness(0, 4, 0, 0) };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextSub");
        return text;
    }

    private static TabItem CreateTab(string headerKey, object content)
    {
        // Only Tag is set; the header text comes from the key in it.
        return new TabItem { Tag = headerKey, Content = content };
    }

    private static StackPanel CreateStack(params UIElement[] children)
    {
        var panel = new StackPanel();
        AddChildren(panel, children);
        return panel;
    }

    /// <summary>
    /// Wraps its children onto further lines when the column is too narrow, with 6 pixels above the
    /// row.
    /// </summary>
    private static WrapPanel CreateRow(params UIElement[] children)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var child in children)
        {
            // Non-button elements are centred vertically in the line; buttons keep their own
            // alignment. This changes the passed elements themselves, such as the crop size boxes.
            if (child is FrameworkElement element && element is not Button)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
            }

            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>
    /// Docking order matters: an element docked earlier takes its edge first, so later ones are
    /// placed inside what remains.
    /// </summary>
    private static void AddDocked(DockPanel panel, UIElement element, Dock dock)
    {
        DockPanel.SetDock(element, dock);
        panel.Children.Add(element);
    }

    /// <summary>
    /// WPF throws InvalidOperationException when adding an element that already has a parent, so
    /// each element may be passed to only one panel.
    /// </summary>
    private static void AddChildren(Panel panel, params UIElement[] children)
    {
        foreach (var child in children)
            panel.Children.Add(child);
    }

    /// <summary>
    /// Row and column are set before the element is added; an index beyond the defined rows or
    /// columns is clamped to the last one.
    /// </summary>
    private static void AddToGrid(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
