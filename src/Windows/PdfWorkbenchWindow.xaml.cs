/*
 * Collects PDF pages from two sources into two observable lists shown on separate tabs: image
 * files that the user picks or drops, and bitmaps returned by a capture delegate supplied by the
 * caller. It then exports the pages of the current tab. Both lists raise CollectionChanged into
 * RefreshState, which enables or disables the controls from the shared _operationInProgress flag
 * and the item counts. Capture and export are async handlers that set that flag before awaiting
 * and clear it in finally, so the other handlers return early while either one runs. A single page
 * is saved directly as one PDF, while several pages are each saved as a separate PDF in a
 * temporary folder that is then zipped into the chosen file. PdfPageItem holds each page's
 * preview, export input, status and localized status text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PhotoAny.Models;
using PhotoAny.Services;

namespace PhotoAny.Windows;

/// <summary>
/// 展示 PDF 工作台窗口
/// </summary>
public partial class PdfWorkbenchWindow : Window
{
    #region 常量

    /// <summary>
    /// Compared case-insensitively, so ".PNG" and ".png" both match; IsSupportedFile also requires
    /// the file to exist, so a listed extension alone is not enough.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"
    };

    #endregion

    #region 字段

    /// <summary>
    /// Caller-supplied capture routine; a null result means nothing was captured, and the click
    /// handler reports that instead of adding a page.
    /// </summary>
    private readonly Func<PdfCaptureMode, Task<BitmapSource?>> _capturePage;
    /// <summary>
    /// Pages for the images tab; GetCurrentPages chooses between this list and the capture list by
    /// the selected tab.
    /// </summary>
    private readonly ObservableCollection<PdfPageItem> _imagePages = [];
    private readonly ObservableCollection<PdfPageItem> _capturePages = [];
    /// <summary>
    /// Shared busy flag checked by every user-facing handler, so a second capture or export cannot
    /// start and the lists cannot change while one is awaited.
    /// </summary>
    private bool _operationInProgress;
    /// <summary>
    /// Only ever increases, so capture numbers stay unique after deletes or clears: with pages 1 to
    /// 3 added and page 2 deleted, the next capture is still numbered 4.
    /// </summary>
    private int _captureSequence;

    #endregion

    #region 初始化

    /// <summary>
    /// 初始化 PDF 工作台窗口
    /// </summary>
    /// <param name="capturePage">PDF 页面截取委托</param>
    /// <param name="themeMode">应用主题模式</param>
    public PdfWorkbenchWindow(Func<PdfCaptureMode, Task<BitmapSource?>> capturePage, AppThemeMode themeMode = AppThemeMode.System)
    {
        InitializeComponent();
        _capturePage = capturePage;
        ImagePagesList.ItemsSource = _imagePages;
        CapturePagesList.ItemsSource = _capturePages;
        // Any add, remove or clear in either list re-runs RefreshState, so the export and clear
        // buttons follow the counts.
        _imagePages.CollectionChanged += (_, _) => RefreshState();
        _capturePages.CollectionChanged += (_, _) => RefreshState();
        ThemeService.ApplyToWindow(this, themeMode);
        LocalizationService.ApplyToVisualTree(this, LocalizationService.CurrentLanguage);
        Title = L("Pdf.Title");
        // Static event subscription; OnClosed removes it so the service stops calling into a
        // closed window.
        LocalizationService.LanguageChanged += OnLanguageChanged;
        Closed += OnClosed;
        // Initial pass so the buttons start disabled for the empty lists.
        RefreshState();
    }

    /// <summary>
    /// 应用窗口主题
    /// </summary>
    /// <param name="themeMode">应用主题模式</param>
    public void RefreshTheme(AppThemeMode themeMode)
    {
        ThemeService.ApplyToWindow(this, themeMode);
    }

    private string L(string key)
    {
        return LocalizationService.Get(key, LocalizationService.CurrentLanguage);
    }

    private void OnLanguageChanged(AppLanguage language)
    {
        // Queued through the Dispatcher so the visual-tree updates run on the window's thread,
        // whichever thread raised the event.
        Dispatcher.BeginInvoke(() =>
        {
            LocalizationService.ApplyToVisualTree(this, language);
            Title = LocalizationService.Get("Pdf.Title", language);
            // Items keep their Status; only their labels are re-read in the new language.
            RefreshPageStatusLabels();
            UpdateCaptureButtonLabel();
        });
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        LocalizationService.LanguageChanged -= OnLanguageChanged;
    }

    #endregion

    #region 页面事件

    /// <summary>
    /// 选择图片按钮点击后打开文件选择器
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">路由事件参数</param>
    private void ChooseImagesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operationInProgress)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = L("Pdf.ImageFilter"),
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            AddImageFiles(dialog.FileNames);
        }
    }

    /// <summary>
    /// 图片拖拽区域接受文件拖入
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">拖拽事件参数</param>
    private void ImageDropArea_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered when at least one dragged path is supported; AddImageFiles later drops
        // the unsupported ones.
        e.Effects = !_operationInProgress && HasSupportedFiles(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// 接收拖入的图片文件
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">拖拽事件参数</param>
    private void ImageDropArea_Drop(object sender, DragEventArgs e)
    {
        // Drops that carry no file list are ignored, but the event is still marked handled.
        if (!_operationInProgress && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            AddImageFiles(paths);
        }
        e.Handled = true;
    }

    private static bool HasSupportedFiles(IDataObject data)
    {
        return data.GetData(DataFormats.FileDrop) is string[] paths && paths.Any(IsSupportedFile);
    }

    private static bool IsSupportedFile(string path)
    {
        return File.Exists(path) && SupportedExtensions.Contains(Path.GetExtension(path));
    }

    private void AddImageFiles(IEnumerable<string> paths)
    {
        var addedCount = 0;
        // Unsupported or missing paths are skipped without a message, and duplicates are not
        // checked, so the same file can become two pages.
        foreach (var path in paths.Where(IsSupportedFile))
        {
            var fullPath = Path.GetFullPath(path);
            // The thumbnail is only for display; export reads the file through the full path
            // stored in PdfPageInput.
            var preview = ThumbnailCacheService.TryLoadThumbnail(fullPath, 640);
            _imagePages.Add(new PdfPageItem(Path.GetFileName(fullPath), fullPath, preview, new PdfPageInput(Path.GetFileName(fullPath), fullPath), L("Pdf.StatusPending")));
            addedCount++;
        }
        if (addedCount > 0)
        {
            WorkbenchTabs.SelectedItem = ImagesTab;
            // Selects the first newly added item: with 3 existing and 2 added, Count is 5 and
            // index 3 is chosen.
            ImagePagesList.SelectedIndex = _imagePages.Count - addedCount;
            StatusText.Text = string.Format(L("Pdf.AddedImagesFormat"), addedCount);
        }
    }

    /// <summary>
    /// 捕获一页并添加到当前标签页
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">路由事件参数</param>
    private async void CapturePageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operationInProgress)
        {
            return;
        }
        // Set before the await so clicks made during the capture are ignored.
        _operationInProgress = true;
        RefreshState();
        try
        {
            var mode = GetCaptureMode();
            StatusText.Text = mode == PdfCaptureMode.ReferencesOnly ? L("Pdf.ComposingReferences") : L("Pdf.SelectCaptureArea");
            var preview = await _capturePage(mode);
            if (preview is null)
            {
                StatusText.Text = mode == PdfCaptureMode.ReferencesOnly ? L("Pdf.NoVisibleReferences") : L("Pdf.CaptureCancelled");
                return;
            }
            // Freezing makes the bitmap read-only and usable from other threads; CanFreeze is
            // checked because Freeze throws on bitmaps that cannot be frozen.
            if (preview.CanFreeze && !preview.IsFrozen)
            {
                preview.Freeze();
            }
            // Incremented only after a non-null result, so cancelled captures use up no number.
            _captureSequence++;
            var pageName = mode == PdfCaptureMode.ReferencesOnly
                ? string.Format(L("Pdf.ReferenceLayoutFormat"), _captureSequence)
                : string.Format(L("Pdf.CapturePageFormat"), _captureSequence);
            // Unlike image-file pages, the input carries the bitmap itself with a null path, and
            // the detail line shows the pixel size.
            _capturePages.Add(new PdfPageItem(pageName, $"{preview.PixelWidth} × {preview.PixelHeight}", preview, new PdfPageInput(pageName, null, preview), L("Pdf.StatusPending")));
            CapturePagesList.SelectedIndex = _capturePages.Count - 1;
            StatusText.Text = L("Pdf.PageAdded");
        }
        catch (Exception ex)
        {
            AppLogService.Error("PDF page capture failed.", ex);
            StatusText.Text = L("Pdf.CaptureFailed");
        }
        finally
        {
            _operationInProgress = false;
            RefreshState();
        }
    }

    /// <summary>
    /// 将当前标签页中的页面导出为 PDF
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">路由事件参数</param>
    private async void GeneratePdfButton_Click(object sender, RoutedEventArgs e)
    {
        // Snapshot of the current tab, so later tab switches do not change what is exported.
        var source = GetCurrentPages().ToList();
        if (_operationInProgress || source.Count == 0)
        {
            return;
        }
        // One page yields a .pdf, while two or more yield a .zip holding one PDF per page.
        var isBatch = source.Count > 1;
        var dialog = new SaveFileDialog
        {
            Filter = isBatch ? L("Pdf.ZipFilter") : "PDF (*.pdf)|*.pdf",
            DefaultExt = isBatch ? ".zip" : ".pdf",
            AddExtension = true,
            FileName = $"PhotoAny_{DateTime.Now:yyyyMMddHHmm}{(isBatch ? ".zip" : ".pdf")}",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Set only after the dialog is confirmed, so cancelling the dialog leaves the window
        // usable.
        _operationInProgress = true;
        ExportProgress.Visibility = Visibility.Visible;
        ExportProgress.Value = 0;
        RefreshState();
        try
        {
            // Resets every page to Pending so a repeated export does not start with labels left at
            // Completed from the last run.
            foreach (var item in source)
            {
                SetPageStatus(item, PdfPageStatus.Pending);
            }
            if (isBatch)
            {
                await ExportPdfArchiveAsync(dialog.FileName, source);
            }
            else
            {
                await ExportSinglePdfAsync(dialog.FileName, source[0], 0, 1);
            }
            ExportProgress.Value = 100;
            StatusText.Text = isBatch
                ? string.Format(L("Pdf.ZipExportCompletedFormat"), source.Count, Path.GetFileName(dialog.FileName))
                : string.Format(L("Pdf.ExportCompletedFormat"), Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            AppLogService.Error("PDF export failed.", ex);
            // Every page goes back to Pending, including those finished before the error, so no
            // page stays marked Completed after a failed export.
            foreach (var item in source)
            {
                SetPageStatus(item, PdfPageStatus.Pending);
            }
            StatusText.Text = L("Pdf.ExportFailed");
        }
        finally
        {
            _operationInProgress = false;
            ExportProgress.Visibility = Visibility.Collapsed;
            RefreshState();
        }
    }

    private async Task ExportPdfArchiveAsync(string archivePath, IReadOnlyList<PdfPageItem> source)
    {
        // Each batch gets its own folder under this root, named by a GUID in "N" format, which is
        // 32 hex digits with no hyphens.
        var temporaryRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "PhotoAny", "PdfExport"));
        var temporaryDirectory = Path.GetFullPath(Path.Combine(
            temporaryRoot,
            Guid.NewGuid().ToString("N")));
        // Checks that the combined path still lies inside the root; the trailing separator keeps a
        // sibling such as "PdfExportX" from matching.
        if (!temporaryDirectory.StartsWith(temporaryRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Invalid temporary PDF export path.");
        }
        Directory.CreateDirectory(temporaryDirectory);
        try
        {
            for (var i = 0; i < source.Count; i++)
            {
                // The index prefix keeps the archive in list order and stops two pages with the
                // same display name from overwriting each other.
                var pdfFileName = BuildArchivePdfFileName(source[i], i);
                var outputPath = Path.Combine(temporaryDirectory, pdfFileName);
                await ExportSinglePdfAsync(outputPath, source[i], i, source.Count);
            }
            // ZipFile.CreateFromDirectory throws if the destination exists, so a file the user
            // already agreed to overwrite is deleted first.
            if (File.Exists(archivePath))
            {
                File.Delete(archivePath);
            }
            // Runs on the thread pool to keep the window responsive; includeBaseDirectory false
            // puts the PDFs at the archive root.
            await Task.Run(() => ZipFile.CreateFromDirectory(temporaryDirectory, archivePath, CompressionLevel.Optimal, false));
        }
        finally
        {
            // The temporary folder is removed whether zipping succeeded or threw.
            if (Directory.Exists(temporaryDirectory))
            {
                Directory.Delete(temporaryDirectory, true);
            }
        }
    }

    /// <summary>
    /// Progress spans one slice per page: index 1 of 4 moves the bar from 25 to 50, and a single
    /// export (index 0 of 1) moves it from 0 to 100.
    /// </summary>
    private async Task ExportSinglePdfAsync(string outputPath, PdfPageItem item, int index, int total)
    {
        SetPageStatus(item, PdfPageStatus.Processing);
        StatusText.Text = string.Format(L("Pdf.ExportQueueProgressFormat"), index + 1, total);
        ExportProgress.Value = index * 100d / total;
        // A one-element list is passed, so each output file holds exactly one page.
        await PdfDocumentService.SaveAsync(outputPath, [item.Input]);
        SetPageStatus(item, PdfPageStatus.Completed);
        ExportProgress.Value = (index + 1) * 100d / total;
    }

    private static string BuildArchivePdfFileName(PdfPageItem item, int index)
    {
        // Drops any extension from the display name, so "scan.jpg" becomes "scan".
        var sourceName = Path.GetFileNameWithoutExtension(item.DisplayName);
        var invalidCharacters = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names become '_' and outer spaces are trimmed; a name
        // left blank falls back to "PhotoAny".
        var safeName = new string(sourceName
            .Select(character => invalidCharacters.Contains(character) ? '_' : character)
            .ToArray())
            .Trim();
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "PhotoAny";
        }
        // The "00" format pads to two digits, so index 0 gives "01_scan.pdf"; from index 99 the
        // prefix grows to three digits, e.g. "100_scan.pdf".
        return $"{index + 1:00}_{safeName}.pdf";
    }

    /// <summary>
    /// 删除单个版块中的页面
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">路由事件参数</param>
    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operationInProgress)
        {
            return;
        }
        // The delete button sits inside an item template, so its DataContext is the page it
        // belongs to.
        if ((sender as FrameworkElement)?.DataContext is PdfPageItem item)
        {
            // An item not found in the image list is removed from the capture list; removing an
            // absent item just returns false.
            GetCollectionFor(item).Remove(item);
        }
    }

    /// <summary>
    /// 清空当前标签页
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">路由事件参数</param>
    private void ClearListButton_Click(object sender, RoutedEventArgs e)
    {
        if (_operationInProgress)
        {
            return;
        }
        // Clearing raises CollectionChanged, which runs RefreshState and disables export and
        // clear.
        GetCurrentPages().Clear();
        StatusText.Text = L("Pdf.Waiting");
    }

    private ObservableCollection<PdfPageItem> GetCollectionFor(PdfPageItem item)
    {
        return _imagePages.Contains(item) ? _imagePages : _capturePages;
    }

    private void SetPageStatus(PdfPageItem item, PdfPageStatus status)
    {
        // Status and its label are set together so the label always matches the current language.
        item.SetStatus(status, GetStatusText(status));
    }

    private string GetStatusText(PdfPageStatus status)
    {
        // Any status other than Processing or Completed, Pending included, maps to the pending
        // text.
        return status switch
        {
            PdfPageStatus.Processing => L("Pdf.StatusProcessing"),
            PdfPageStatus.Completed => L("Pdf.StatusCompleted"),
            _ => L("Pdf.StatusPending")
        };
    }

    private void RefreshPageStatusLabels()
    {
        foreach (var item in _imagePages.Concat(_capturePages))
        {
            item.SetStatus(item.Status, GetStatusText(item.Status));
        }
    }

    private ObservableCollection<PdfPageItem> GetCurrentPages()
    {
        // Any tab other than ImagesTab counts as the capture tab.
        return WorkbenchTabs.SelectedItem == ImagesTab ? _imagePages : _capturePages;
    }

    /// <summary>
    /// 页面列表选中项变化后更新对应预览
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">选择变化事件参数</param>
    private void PageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Both page lists share this handler; the sender decides which preview pane and
        // empty-state marker to update.
        if (sender == ImagePagesList)
        {
            var preview = (ImagePagesList.SelectedItem as PdfPageItem)?.Preview;
            ImageTabPreview.Source = preview;
            ImagePreviewEmpty.Visibility = preview is null ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        var capturePreview = (CapturePagesList.SelectedItem as PdfPageItem)?.Preview;
        CaptureTabPreview.Source = capturePreview;
        CapturePreviewEmpty.Visibility = capturePreview is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 切换标签页后刷新状态
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">选择变化事件参数</param>
    private void WorkbenchTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the page lists inside the tabs, so only changes raised
        // by the tab control itself refresh the state.
        if (ReferenceEquals(e.Source, WorkbenchTabs))
        {
            RefreshState();
        }
    }

    /// <summary>
    /// 捕获模式切换后刷新按钮文案
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">路由事件参数</param>
    private void CaptureModeRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, when the controls it reads may not be
        // assigned yet; the constructor's RefreshState sets the label afterwards.
        if (IsLoaded)
        {
            UpdateCaptureButtonLabel();
        }
    }

    private PdfCaptureMode GetCaptureMode()
    {
        // ReferencesOnly takes priority, and CurrentScreen is the result when neither of the other
        // two radios is checked.
        if (ReferencesOnlyRadio.IsChecked == true)
        {
            return PdfCaptureMode.ReferencesOnly;
        }
        return ExcludeReferencesRadio.IsChecked == true ? PdfCaptureMode.ExcludeReferences : PdfCaptureMode.CurrentScreen;
    }

    private void UpdateCaptureButtonLabel()
    {
        CapturePageButton.Content = GetCaptureMode() == PdfCaptureMode.ReferencesOnly
            ? L("Pdf.GetReferenceLayout")
            : L("Pdf.CaptureAndAdd");
    }

    private void RefreshState()
    {
        // Export depends on the visible tab's count only, which is why tab changes call this
        // method.
        GeneratePdfButton.IsEnabled = !_operationInProgress && GetCurrentPages().Count > 0;
        CapturePageButton.IsEnabled = !_operationInProgress;
        ChooseImagesButton.IsEnabled = !_operationInProgress;
        ImageDropArea.AllowDrop = !_operationInProgress;
        ClearImageListButton.IsEnabled = !_operationInProgress && _imagePages.Count > 0;
        ClearCaptureListButton.IsEnabled = !_operationInProgress && _capturePages.Count > 0;
        ImagePagesList.IsEnabled = !_operationInProgress;
        CapturePagesList.IsEnabled = !_operationInProgress;
        UpdateCaptureButtonLabel();
    }

    /// <summary>
    /// 关闭窗口
    /// </summary>
    /// <param name="sender">事件来源</param>
    /// <param name="e">路由事件参数</param>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    #endregion
}

/// <summary>
/// 表示 PDF 工作台中的单页条目
/// </summary>
public sealed class PdfPageItem : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Backing field that lets the setter skip notification when the text is unchanged.
    /// </summary>
    private string _statusText;

    /// <summary>
    /// 初始化 PDF 页面条目
    /// </summary>
    /// <param name="displayName">展示名称</param>
    /// <param name="detail">补充说明</param>
    /// <param name="preview">预览图片</param>
    /// <param name="input">导出输入</param>
    /// <param name="statusText">状态文本</param>
    public PdfPageItem(string displayName, string detail, BitmapSource? preview, PdfPageInput input, string statusText)
    {
        DisplayName = displayName;
        Detail = detail;
        Preview = preview;
        Input = input;
        _statusText = statusText;
    }

    /// <summary>
    /// 获取页面名称
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// 获取页面说明
    /// </summary>
    public string Detail { get; }

    /// <summary>
    /// 获取页面预览
    /// </summary>
    public BitmapSource? Preview { get; }

    /// <summary>
    /// 获取页面导出输入
    /// </summary>
    public PdfPageInput Input { get; }

    /// <summary>
    /// 获取页面状态
    /// </summary>
    public PdfPageStatus Status { get; private set; }

    /// <summary>
    /// 获取或设置状态文本
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set
        {
            // Equal text raises no PropertyChanged; Status itself never notifies, so bindings only
            // see changes to this text.
            if (_statusText == value)
            {
                return;
            }
            _statusText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// 属性变更通知
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// 更新页面状态
    /// </summary>
    /// <param name="status">页面状态</param>
    /// <param name="statusText">状态文本</param>
    public void SetStatus(PdfPageStatus status, string statusText)
    {
        // Status is stored first and raises no notification; only the StatusText assignment can
        // notify.
        Status = status;
        StatusText = statusText;
    }

    /// <summary>
    /// CallerMemberName supplies "StatusText" when this is called from that property's setter.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
