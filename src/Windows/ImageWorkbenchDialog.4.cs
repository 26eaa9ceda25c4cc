using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Path = System.Windows.Shapes.Path;

namespace PhotoAny.Windows;

public partial class ImageWorkbenchDialog : Window
{
    internal Grid WorkbenchRootGrid;
    internal Button ChooseWorkbenchImagesButton;
    internal Button ClearWorkbenchImagesButton;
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
    internal ItemsControl GifSplitFramesItemsControl;
    internal RadioButton WorkbenchGifMaximumModeRadioButton;
    internal TextBox WorkbenchGifMaximumOutputTextBox;
    internal RadioButton WorkbenchGifIntervalModeRadioButton;
    internal TextBox WorkbenchGifFrameIntervalTextBox;
    internal TextBlock WorkbenchGifEstimateText;
    internal TextBlock WorkbenchStatusText;
    internal ProgressBar WorkbenchProgressBar;
    internal Button ExportWorkbenchButton;
    internal Button ImportRecognizedTextButton;
    internal Button SaveWorkbenchButton;
    internal Button SaveAndCreateReferencesButton;
    internal Button SaveLineArtAsButton;
    internal Button ImportLineArtButton;
    internal Button SaveColorPaletteAsButton;
    internal Button ImportColorPaletteButton;
    internal Path CropWindowDimmingOverlay;

    public ImageWorkbenchDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the whole visual tree in code, and every internal field must be assigned here before
    /// any handler that reads it can fire.
    /// </summary>
    private void InitializeComponent()
    {
        PreviewKeyDown += ImageWorkbenchDialog_PreviewKeyDown;

        WorkbenchRootGrid = new Grid();
        WorkbenchRootGrid.SizeChanged += WorkbenchRootGrid_SizeChanged;
        WorkbenchRootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        WorkbenchRootGrid.ColumnDefinitions.Add(new ColumnDefinition());
        WorkbenchRootGrid.RowDefinitions.Add(new RowDefinition());
        WorkbenchRootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Image list with drag and drop
        ChooseWorkbenchImagesButton = CreateButton(ChooseWorkbenchImagesButton_Click);
        ClearWorkbenchImagesButton = CreateButton(ClearWorkbenchImagesButton_Click);
        WorkbenchImageList = new ListBox();
        WorkbenchImageList.SelectionChanged += WorkbenchImageList_SelectionChanged;
        SelectAllWorkbenchImagesButton = CreateButton(SelectAllWorkbenchImagesButton_Click);
        UnselectAllWorkbenchImagesButton = CreateButton(UnselectAllWorkbenchImagesButton_Click);
        WorkbenchImageCountText = new TextBlock();

        var imageListBorder = new Border
        {
            AllowDrop = true,
            Child = CreateStack(
                ChooseWorkbenchImagesButton,
                ClearWorkbenchImagesButton,
                WorkbenchImageList,
                SelectAllWorkbenchImagesButton,
                UnselectAllWorkbenchImagesButton,
                WorkbenchImageCountText)
        };
        imageListBorder.DragEnter += WorkbenchImageList_DragEnter;
        imageListBorder.DragOver += WorkbenchImageList_DragEnter;
        imageListBorder.Drop += WorkbenchImageList_Drop;
        AddToGrid(WorkbenchRootGrid, imageListBorder, 0, 0);

        WorkbenchTabs = new TabControl();
        WorkbenchTabs.SelectionChanged += WorkbenchTabs_SelectionChanged;

        // Home
        WorkflowItemsControl = new ItemsControl();
        HomeTab = CreateTab(WorkflowItemsControl);

        // Crop
        CropPreviewImage = new Image();
        CropDimTop = new Border();
        CropDimLeft = new Border();
        CropDimRight = new Border();
        CropDimBottom = new Border();
        CropSelectionBorder = new Border();
        CropSelectionBorder.MouseLeftButtonDown += CropSelection_MouseLeftButtonDown;
        CropHandleTopLeft = CreateCropHandle();
        CropHandleTop = CreateCropHandle();
        CropHandleTopRight = CreateCropHandle();
        CropHandleLeft = CreateCropHandle();
        CropHandleRight = CreateCropHandle();
        CropHandleBottomLeft = CreateCropHandle();
        CropHandleBottom = CreateCropHandle();
        CropHandleBottomRight = CreateCropHandle();

        CropOverlayCanvas = new Canvas();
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
        CropOriginalSizeText = new TextBlock();
        CropCurrentSizeText = new TextBlock();

        CropResultPreviewImage = new Image();
        CropResultSplitOverlayCanvas = new Canvas();
        CropResultPreviewHost = CreatePreviewHost(CropResultPreviewImage, CropResultSplitOverlayCanvas);

        var trimWhitespaceButton = CreateButton(TrimWhitespaceButton_Click);
        CropSplitWidthTextBox = new TextBox();
        CropSplitWidthTextBox.TextChanged += CropSplitSizeTextBox_TextChanged;
        CropSplitHeightTextBox = new TextBox();
        CropSplitHeightTextBox.TextChanged += CropSplitSizeTextBox_TextChanged;
        PreviewCropSplitButton = CreateButton(SizeSplitButton_Click);
        ApplyCropSplitButton = CreateButton(ApplyCropSplitButton_Click);
        CropAspectRatioComboBox = new ComboBox();
        CropAspectRatioComboBox.SelectionChanged += CropAspectRatioComboBox_SelectionChanged;
        CropWidthTextBox = new TextBox();
        CropWidthTextBox.TextChanged += CropSizeTextBox_TextChanged;
        CropHeightTextBox = new TextBox();
        CropHeightTextBox.TextChanged += CropSizeTextBox_TextChanged;
        SaveCropButton = CreateButton(SaveCropButton_Click);
        CancelCropButton = CreateButton(CancelCropButton_Click);

        CropTab = CreateTab(CreateStack(
            CropPreviewHost,
            CropOriginalSizeText,
            CropCurrentSizeText,
            CropResultPreviewHost,
            trimWhitespaceButton,
            CropSplitWidthTextBox,
            CropSplitHeightTextBox,
            PreviewCropSplitButton,
            ApplyCropSplitButton,
            CropAspectRatioComboBox,
            CropWidthTextBox,
            CropHeightTextBox,
            SaveCropButton,
            CancelCropButton));

        // Edit
        HueSlider = new Slider();
        SaturationSlider = new Slider();
        BrightnessSlider = new Slider();
        ContrastSlider = new Slider();
        SharpenSlider = new Slider();

        EditControlsPanel = CreateStack(
            CreateAdjustmentRow(HueSlider),
            CreateAdjustmentRow(SaturationSlider),
            CreateAdjustmentRow(BrightnessSlider),
            CreateAdjustmentRow(ContrastSlider),
            CreateAdjustmentRow(SharpenSlider));

        CropToolButton = CreateButton(CropToolButton_Click);
        ApplyEditButton = CreateButton(ApplySettingsButton_Click);
        RestoreEditButton = CreateButton(ResetCurrentSettingsButton_Click);
        BatchApplyEditButton = CreateButton(BatchApplySettingsButton_Click);
        RestoreAllEditButton = CreateButton(BatchResetSettingsButton_Click);
        EditOriginalPreviewImage = new Image();
        EditPreviewImage = new Image();
        EditPreviewHost = CreatePreviewHost(EditPreviewImage);

        EditTab = CreateTab(CreateStack(
            EditControlsPanel,
            CropToolButton,
            ApplyEditButton,
            RestoreEditButton,
            BatchApplyEditButton,
            RestoreAllEditButton,
            EditOriginalPreviewImage,
            EditPreviewHost));

        // Background removal
        BackgroundColorModeComboBox = new ComboBox();
        BackgroundColorModeComboBox.SelectionChanged += BackgroundColorModeComboBox_SelectionChanged;
        ChooseBackgroundColorButton = CreateButton(ChooseBackgroundColorButton_Click);
        BackgroundColorSwatch = new Border();
        PickBackgroundColorButton = CreateButton(PickBackgroundColorButton_Click);
        CustomBackgroundColorPanel = new Grid();
        CustomBackgroundColorPanel.ColumnDefinitions.Add(new ColumnDefinition());
        CustomBackgroundColorPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        CustomBackgroundColorPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AddToGrid(CustomBackgroundColorPanel, ChooseBackgroundColorButton, 0, 0);
        AddToGrid(CustomBackgroundColorPanel, BackgroundColorSwatch, 0, 1);
        AddToGrid(CustomBackgroundColorPanel, PickBackgroundColorButton, 0, 2);

        BackgroundToleranceSlider = new Slider();
        BackgroundToleranceSlider.ValueChanged += BackgroundRemovalSlider_ValueChanged;
        RemoveEnclosedBackgroundCheckBox = new CheckBox();
        RemoveEnclosedBackgroundCheckBox.Checked += BackgroundRemovalOption_Changed;
        RemoveEnclosedBackgroundCheckBox.Unchecked += BackgroundRemovalOption_Changed;
        BackgroundFeatherSlider = new Slider();
        BackgroundFeatherSlider.ValueChanged += BackgroundRemovalSlider_ValueChanged;
        ApplyBackgroundRemovalButton = CreateButton(ApplySettingsButton_Click);
        RestoreBackgroundButton = CreateButton(ResetCurrentSettingsButton_Click);
        BatchApplyBackgroundButton = CreateButton(BatchApplySettingsButton_Click);
        RestoreAllBackgroundButton = CreateButton(BatchResetSettingsButton_Click);
        BackgroundOriginalPreviewImage = new Image();
        BackgroundRemovalPreviewImage = new Image();
        BackgroundRemovalOverlayCanvas = new Canvas();
        BackgroundRemovalOverlayCanvas.MouseLeftButtonDown += BackgroundRemovalOverlay_MouseLeftButtonDown;
        BackgroundRemovalPreviewHost = CreatePreviewHost(BackgroundRemovalPreviewImage, BackgroundRemovalOverlayCanvas);

        BackgroundRemovalTab = CreateTab(CreateStack(
            BackgroundColorModeComboBox,
            CustomBackgroundColorPanel,
            BackgroundToleranceSlider,
            RemoveEnclosedBackgroundCheckBox,
            BackgroundFeatherSlider,
            ApplyBackgroundRemovalButton,
            RestoreBackgroundButton,
            BatchApplyBackgroundButton,
            RestoreAllBackgroundButton,
            BackgroundOriginalPreviewImage,
            BackgroundRemovalPreviewHost));

        // Text recognition
        TextRecognitionPreviewImage = new Image();
        OcrModeComboBox = new ComboBox();
        OcrResultTextBox = new TextBox();
        OcrResultTextBox.TextChanged += OcrResultTextBox_TextChanged;
        CopyRecognizedTextButton = CreateButton(CopyRecognizedTextButton_Click);
        RecognizeAllTextButton = CreateButton(RecognizeAllTextButton_Click);
        RecognizeTextButton = CreateButton(RecognizeTextButton_Click);

        TextRecognitionTab = CreateTab(CreateStack(
            TextRecognitionPreviewImage,
            OcrModeComboBox,
            OcrResultTextBox,
            CopyRecognizedTextButton,
            RecognizeAllTextButton,
            RecognizeTextButton));

        // Line art
        LineArtSensitivitySlider = new Slider();
        LineArtSensitivitySlider.ValueChanged += LineArtSlider_ValueChanged;
        LineArtStrengthSlider = new Slider();
        LineArtStrengthSlider.ValueChanged += LineArtSlider_ValueChanged;
        LineArtPreviewImage = new Image();

        LineArtTab = CreateTab(CreateStack(
            LineArtSensitivitySlider,
            LineArtStrengthSlider,
            LineArtPreviewImage));

        // Color palette
        ColorCountSlider = new Slider();
        ColorCountSlider.ValueChanged += ColorCountSlider_ValueChanged;
        ColorPalettePreviewImage = new Image();

        ColorPaletteTab = CreateTab(CreateStack(
            ColorCountSlider,
            ColorPalettePreviewImage));

        // SVG trace
        SvgSourcePreviewImage = new Image();
        SvgCodeTextBox = new TextBox();
        CopySvgButton = CreateButton(CopySvgButton_Click);
        GenerateAllSvgButton = CreateButton(GenerateAllSvgButton_Click);
        GenerateSvgButton = CreateButton(GenerateSvgButton_Click);

        SvgTraceTab = CreateTab(CreateStack(
            SvgSourcePreviewImage,
            SvgCodeTextBox,
            CopySvgButton,
            GenerateAllSvgButton,
            GenerateSvgButton));

        // GIF split
        GifSplitFramesItemsControl = new ItemsControl();
        WorkbenchGifMaximumModeRadioButton = new RadioButton();
        WorkbenchGifMaximumModeRadioButton.Checked += WorkbenchGifSplitSettings_Changed;
        WorkbenchGifMaximumOutputTextBox = new TextBox();
        WorkbenchGifMaximumOutputTextBox.TextChanged += WorkbenchGifSplitSettings_Changed;
        WorkbenchGifIntervalModeRadioButton = new RadioButton();
        WorkbenchGifIntervalModeRadioButton.Checked += WorkbenchGifSplitSettings_Changed;
        WorkbenchGifFrameIntervalTextBox = new TextBox();
        WorkbenchGifFrameIntervalTextBox.TextChanged += WorkbenchGifSplitSettings_Changed;
        WorkbenchGifEstimateText = new TextBlock();
        var splitAllGifButton = CreateButton(SplitAllGifButton_Click);
        var splitCurrentGifButton = CreateButton(SplitCurrentGifButton_Click);

        GifSplitTab = CreateTab(CreateStack(
            GifSplitFramesItemsControl,
            WorkbenchGifMaximumModeRadioButton,
            WorkbenchGifMaximumOutputTextBox,
            WorkbenchGifIntervalModeRadioButton,
            WorkbenchGifFrameIntervalTextBox,
            WorkbenchGifEstimateText,
            splitAllGifButton,
            splitCurrentGifButton));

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
        WorkbenchStatusText = new TextBlock();
        WorkbenchProgressBar = new ProgressBar();
        ExportWorkbenchButton = CreateButton(ExportWorkbenchButton_Click);
        ImportRecognizedTextButton = CreateButton(ImportRecognizedTextButton_Click);
        SaveWorkbenchButton = CreateButton(SaveWorkbenchButton_Click);
        SaveAndCreateReferencesButton = CreateButton(SaveAndCreateReferencesButton_Click);
        SaveLineArtAsButton = CreateButton(SaveLineArtAsButton_Click);
        ImportLineArtButton = CreateButton(ImportLineArtButton_Click);
        SaveColorPaletteAsButton = CreateButton(SaveColorPaletteAsButton_Click);
        ImportColorPaletteButton = CreateButton(ImportColorPaletteButton_Click);

        var statusPanel = CreateStack(
            WorkbenchStatusText,
            WorkbenchProgressBar,
            ExportWorkbenchButton,
            ImportRecognizedTextButton,
            SaveWorkbenchButton,
            SaveAndCreateReferencesButton,
            SaveLineArtAsButton,
            ImportLineArtButton,
            SaveColorPaletteAsButton,
            ImportColorPaletteButton);
        statusPanel.Orientation = Orientation.Horizontal;
        AddToGrid(WorkbenchRootGrid, statusPanel, 1, 0);
        Grid.SetColumnSpan(statusPanel, 2);

        CropWindowDimmingOverlay = new Path { IsHitTestVisible = false };
        AddToGrid(WorkbenchRootGrid, CropWindowDimmingOverlay, 0, 0);
        Grid.SetRowSpan(CropWindowDimmingOverlay, 2);
        Grid.SetColumnSpan(CropWindowDimmingOverlay, 2);

        Content = WorkbenchRootGrid;
    }

    private StackPanel CreateAdjustmentRow(Slider slider)
    {
        var valueTextBox = new TextBox();
        valueTextBox.LostKeyboardFocus += AdjustmentValueTextBox_LostKeyboardFocus;
        valueTextBox.PreviewKeyDown += AdjustmentValueTextBox_PreviewKeyDown;
        // Both step buttons share one click handler, so it has to tell decrease from increase by
        // the sender alone.
        var decreaseButton = CreateButton(AdjustmentStepButton_Click);
        var increaseButton = CreateButton(AdjustmentStepButton_Click);
        // The slider and its text box are not linked here; keeping the box and slider in step is
        // left to the shared handlers, which get no row reference from this method.
        slider.ValueChanged += AdjustmentSlider_ValueChanged;
        return CreateStack(valueTextBox, decreaseButton, increaseButton, slider);
    }

    private Grid CreatePreviewHost(params UIElement[] children)
    {
        var host = new Grid();
        // Every preview host shares one size handler, including the crop, background and
        // crop-result hosts, so that handler must cope with any of these grids as the sender.
        host.SizeChanged += EditPreviewHost_SizeChanged;
        AddChildren(host, children);
        return host;
    }

    private Thumb CreateCropHandle()
    {
        var handle = new Thumb();
        handle.DragDelta += CropHandle_DragDelta;
        handle.DragCompleted += CropHandle_DragCompleted;
        return handle;
    }

    private static Button CreateButton(RoutedEventHandler click)
    {
        var button = new Button();
        button.Click += click;
        return button;
    }

    private static TabItem CreateTab(object content)
    {
        return new TabItem { Content = content };
    }

    private static StackPanel CreateStack(params UIElement[] children)
    {
        var panel = new StackPanel();
        AddChildren(panel, children);
        return panel;
    }

    private static void AddChildren(Panel panel, params UIElement[] children)
    {
        foreach (var child in children)
            panel.Children.Add(child);
    }

    private static void AddToGrid(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private void ImageWorkbenchDialog_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Plain Tab (or Shift+Tab) is taken over for switching tabs; Ctrl or Alt combinations fall
        // through so the TabControl's own Ctrl+Tab handling and other shortcuts still work.
        if (e.Key != System.Windows.Input.Key.Tab ||
            (System.Windows.Input.Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt)) != 0)
            return;

        // Marking the key handled stops normal focus traversal, so Tab never moves keyboard focus
        // between controls anywhere in this window, text boxes included.
        e.Handled = true;
        var delta = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift ? -1 : 1;
        // Adding Items.Count before the modulo keeps the index non-negative when going back from
        // the first tab: with 9 tabs and index 0, Shift+Tab gives (0 - 1 + 9) % 9 = 8. With no
        // selection (-1) Tab gives (-1 + 1 + 9) % 9 = 0.
        var nextIndex = (WorkbenchTabs.SelectedIndex + delta + WorkbenchTabs.Items.Count) % WorkbenchTabs.Items.Count;
        WorkbenchTabs.SelectedIndex = nextIndex;
    }
}
