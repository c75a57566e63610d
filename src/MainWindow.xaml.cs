/*
 * Code-behind for the main window. The constructor binds observable collections to the list
 * controls, and the tool list shows one panel at a time by its selected index. For the merge tool,
 * the file list is filled from an open dialog or a file drop, with duplicate paths skipped. It can
 * be reordered, and every change to it rebuilds the page preview through CollectionChanged. The
 * rebuild keeps each page's rotation, skips pages in _previewDeletedPages, and renders thumbnails
 * on a background task that posts results back to the UI dispatcher. During a file drag, DragOver
 * stores the insert index in _mergeDropIndex and Drop consumes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;
using Microsoft.Win32;
using MyAPP.Models;
using MyAPP.Services;

namespace MyAPP;

/// <summary>
/// PDF Tool - 主窗口逻辑（与 XAML 一一对应）
/// GUI 为 WPF（Windows Presentation Foundation），Windows 专用，无法在 macOS 上原生运行。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Any Add, Insert, Remove or Move on this collection raises CollectionChanged, which rebuilds
    /// the whole merge preview, so a batch of N additions causes N rebuilds.
    /// </summary>
    private readonly ObservableCollection<MergeFileItem> _mergeFiles = new();
    /// <summary>
    /// Cleared and refilled by RebuildMergePreview; each item's Rotation is carried over by its
    /// (path, page) key, so a rotation survives reordering or adding files.
    /// </summary>
    private readonly ObservableCollection<PreviewPageItem> _previewPages = new();
    private readonly ObservableCollection<PreviewPageItem> _splitPreviewPages = new();
    private readonly ObservableCollection<ExtractPreviewItem> _extractPreviewPages = new();
    private readonly ObservableCollection<ExtractPreviewItem> _removePreviewPages = new();
    private readonly ObservableCollection<ExtractPreviewItem> _fileAdjustPages = new();
    /// <summary>合并预览中已标记删除的页，仅预览不生成 PDF；用 (文件路径, 页码) 标识</summary>
    private readonly HashSet<(string FullPath, int PageIndexInFile)> _previewDeletedPages = new();
    /// <summary>合并文件列表拖放时的插入位置（-1 表示追加到末尾）</summary>
    private int _mergeDropIndex = -1;
    /// <summary>文件调整：鼠标按下位置，用于让选择在拖动时生效</summary>
    private Point _fileAdjustDragStartPoint;
    /// <summary>调整文件页面：上次选中项索引，用于实现序列选择</summary>
    private int _lastFileAdjustSelectedIndex = -1;
    /// <summary>调整文件列表拖放时的插入位置</summary>
    private int _fileAdjustDropIndex = -1;
    /// <summary>文件调整拖动时的透明预览窗口</summary>
    private DragPreviewWindow? _fileAdjustDragPreviewWindow;
    /// <summary>文件调整拖动自动滚动定时器</summary>
    private DispatcherTimer? _fileAdjustDragScrollTimer;
    private const string FileAdjustDragDataKey = "FileAdjustPageIndices";

    // 删除敏感信息：物理安全
    private readonly ObservableCollection<SensitiveMatchItem> _redactMatches = new();
    private readonly ObservableCollection<ManualRegionItem> _redactManualRegions = new();
    private CancellationTokenSource? _redactCts;

    private CancellationTokenSource? _watermarkCts;
    private CancellationTokenSource? _compressCts;

    // 预览水印：右侧区域大小（像素），与左侧区域一致
    private double _watermarkPreviewW = 360;
    private double _watermarkPreviewH = 500;
    // 预览中拖拽时当前页面尺寸（点），用于坐标换算
    private double _watermarkPreviewPageWidthPt = 595;
    /// <summary>
    /// 595 x 842 points is the A4 portrait page size.
    /// </summary>
    private double _watermarkPreviewPageHeightPt = 842;
    // 预览中水印切角位置（点）：文字=左上角，图片=左下角，用于刷新预览后保持偏移
    private double _watermarkCustomTextLeftPt = 200;
    private double _watermarkCustomTextBottomPt = 400;
    private double _watermarkCustomImageLeftPt = 200;
    private double _watermarkCustomImageBottomPt = 400;
    /// <summary>水印预设导出的 JSON 文件名。</summary>
    private const string WatermarkExportJsonName = "presets.json";
    // 预览位置记忆（像素）
    private double _watermarkCustomTextWidthPx;
    private double _watermarkCustomTextHeightPx;
    private double _watermarkCustomImageWidthPx = 100;
    private double _watermarkCustomImageHeightPx = 60;
    private double _watermarkTextRotationDegrees = 0;
    private double _watermarkImageRotationDegrees = 0;
    private readonly ObservableCollection<WatermarkPreset> _watermarkPresets = new();
    private bool _watermarkPresetsLoadFailed;
    private Point _watermarkDragStart;
    private bool _watermarkInitialized;

    // 拖拽互动
    private bool _watermarkDraggingText;
    private bool _watermarkDraggingImage;
    private bool _watermarkRotatingText;
    private bool _watermarkRotatingImage;
    private bool _watermarkResizingImage;
    private bool _watermarkResizingText;
    private double _watermarkDragStartAngle;
    private double _watermarkRotationStartValue;
    private Size _watermarkResizeStartSize;
    private Point _watermarkResizeStartPoint;

    /// <summary>
    /// InitializeComponent must come first because the named controls used below are created by it.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        SetWindowIcon();

        MergeFileList.ItemsSource = _mergeFiles;
        MergePreviewList.ItemsSource = _previewPages;
        SplitPreviewList.ItemsSource = _splitPreviewPages;
        ExtractPreviewList.ItemsSource = _extractPreviewPages;
        RemovePreviewList.ItemsSource = _removePreviewPages;
        FileAdjustPreviewList.ItemsSource = _fileAdjustPages;
        // Subscribed after ItemsSource is set; from here on, any file-list change regenerates the
        // preview pages.
        _mergeFiles.CollectionChanged += MergeFiles_CollectionChanged;
        RedactMatchList.ItemsSource = _redactMatches;
        RedactManualList.ItemsSource = _redactManualRegions;

        // Index 0 is the merge panel in ToolList_SelectionChanged.
        ToolList.SelectedIndex = 0;
        Loaded += (_, _) =>
        {
            // 预览区放大滚动：在窗口上用 PreviewMouseWheel 隧道捕获；用冒泡捕获靠近底部时与同步后的外层对比再分页。
            AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(MainWindow_PreviewMouseWheel), handledEventsToo: true);
            AddHandler(Mouse.MouseWheelEvent, new MouseWheelEventHandler(MainWindow_MouseWheelBubble), handledEventsToo: true);
        };
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Owner makes the dialog centre on and stay above this window; ShowDialog blocks until
            // it closes, and any failure is reported in a message box rather than thrown.
            var win = new AboutWindow { Owner = this };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开“关于”窗口失败：\n" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>从嵌入资源或程序目录加载 logo.ico / logo.jpg 并设置窗口图标。</summary>
    private void SetWindowIcon()
    {
        // Embedded resources are tried first, the .ico before the .jpg; the first one that decodes
        // becomes the icon and the method returns.
        const string embeddedIconName = "logo.ico";
        const string embeddedJpgName = "logo.jpg";
        foreach (var name in new[] { embeddedIconName, embeddedJpgName })
        {
            using var stream = EmbeddedResourceHelper.GetStreamByNameEndsWith(name);
            if (stream == null) continue;
            try
            {
                // The bytes are copied into memory and decoded with OnLoad, so the image is fully
                // read before both streams are disposed at the end of the iteration; Freeze makes
                // the bitmap usable from any thread.
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                ms.Position = 0;
                var source = new System.Windows.Media.Imaging.BitmapImage();
                source.BeginInit();
                source.StreamSource = ms;
                source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                source.EndInit();
                source.Freeze();
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(source);
                return;
            }
            catch { /* 若资源格式不支持则继续尝试下一项 */ }
        }

        // File fallback: six candidate paths are checked in order (program folder, then its
        // Resource subfolder, for logo.ico, logo16x16.ico and logo.jpg), and the first existing
        // one is used; if none exists or decoding fails, the default icon stays.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var iconPath = Path.Combine(baseDir, "logo.ico");
        if (!File.Exists(iconPath)) iconPath = Path.Combine(baseDir, "Resource", "logo.ico");
        if (!File.Exists(iconPath)) iconPath = Path.Combine(baseDir, "logo16x16.ico");
        if (!File.Exists(iconPath)) iconPath = Path.Combine(baseDir, "Resource", "logo16x16.ico");
        if (!File.Exists(iconPath)) iconPath = Path.Combine(baseDir, "logo.jpg");
        if (!File.Exists(iconPath)) iconPath = Path.Combine(baseDir, "Resource", "logo.jpg");
        if (File.Exists(iconPath))
        {
            try
            {
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(iconPath, UriKind.Absolute));
            }
            catch { /* 加载失败时保持默认图标 */ }
        }
    }

    /// <summary>合并文件列表变化时重新生成预览</summary>
    private void MergeFiles_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // The preview is always rebuilt in full, whatever kind of change occurred.
        RebuildMergePreview();
    }

    private void ToolList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the selection is cleared; returning then leaves the current
        // panel visible instead of collapsing all of them.
        if (ToolList.SelectedIndex < 0) return;
        MergePanel.Visibility = ToolList.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        SplitPanel.Visibility = ToolList.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        ExtractPanel.Visibility = ToolList.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        RemovePanel.Visibility = ToolList.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
        FileAdjustPanel.Visibility = ToolList.SelectedIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
        ConvertPanel.Visibility = ToolList.SelectedIndex == 5 ? Visibility.Visible : Visibility.Collapsed;
        CompressPanel.Visibility = ToolList.SelectedIndex == 6 ? Visibility.Visible : Visibility.Collapsed;
        PasswordPanel.Visibility = ToolList.SelectedIndex == 7 ? Visibility.Visible : Visibility.Collapsed;
        RedactPanel.Visibility = ToolList.SelectedIndex == 8 ? Visibility.Visible : Visibility.Collapsed;
        // The watermark controls are initialised only when that panel is first shown, and only
        // while _watermarkInitialized is false.
        if (WatermarkPanel != null)
        {
            if (ToolList.SelectedIndex == 9)
            {
                WatermarkPanel.Visibility = Visibility.Visible;
                if (!_watermarkInitialized)
                    InitWatermarkControls();
            }
            else
                WatermarkPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    /// <summary>合并预览区鼠标滚轮（备份）：与 MainWindow_PreviewMouseWheel 同样在窗口上拦截（PreviewMouseWheel 不冒泡）。</summary>
    private void MergePreview_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A positive Delta (wheel away from the user) scrolls up by 48 pixels, and a negative one
        // scrolls down. For example, offset 100 with Delta 120 gives 52; offset 20 gives -28,
        // which is clamped to 0.
        if (e.Delta == 0) return;
        var sv = MergePreviewScrollViewer;
        if (sv == null) return;
        const int step = 48;
        var v = sv.VerticalOffset - (e.Delta > 0 ? step : -step);
        sv.ScrollToVerticalOffset(Math.Max(0, v));
        // Marking the event handled keeps the list inside from scrolling it a second time.
        e.Handled = true;
    }

    /// <summary>根据当前文件列表重新生成预览每一页</summary>
    private void RebuildMergePreview()
    {
        // Rotations are captured before Clear so they can be restored onto the new items. For
        // example, if page 2 of a.pdf was at 90°, the rebuilt item for (a.pdf, 1) gets Rotation 90
        // again.
        var oldRotations = new Dictionary<(string FullPath, int PageIndexInFile), int>();
        foreach (var item in _previewPages)
        {
            oldRotations[(item.FullPath, item.PageIndexInFile)] = item.Rotation;
        }

        _previewPages.Clear();
        foreach (var file in _mergeFiles)
        {
            // The page count is read from each file on every rebuild; pages whose (path, index) is
            // in the deleted set get no item at all.
            var count = PdfService.GetPageCount(file.FullPath);
            for (var i = 0; i < count; i++)
            {
                var key = (file.FullPath, i);
                if (!_previewDeletedPages.Contains(key))
                {
                    // Pages not seen before miss the lookup and get rotation 0.
                    oldRotations.TryGetValue(key, out var rotation);
                    _previewPages.Add(new PreviewPageItem
                    {
                        FullPath = file.FullPath,
                        FileName = file.FileName,
                        PageIndexInFile = i,
                        Rotation = rotation
                    });
                }
            }
        }

        UpdateMergePreviewTitle();
        StartLoadingThumbnails();
    }

    private void StartLoadingThumbnails()
    {
        // The background task works on a copy, so the UI thread can clear or refill _previewPages
        // while rendering runs.
        var snapshot = _previewPages.ToList();
        if (snapshot.Count == 0) return;
        var dispatcher = Application.Current.Dispatcher;
        // Each rebuild starts a new task; an older task keeps rendering, but its results are
        // dropped for items that are no longer in the current collection.
        Task.Run(() =>
        {
            foreach (var item in snapshot)
            {
                try
                {
                    var thumb = PdfThumbnailService.RenderPage(item.FullPath, item.PageIndexInFile);
                    if (thumb == null) continue;
                    // Thumbnails are rendered off the UI thread, but the assignment is marshalled
                    // back to the dispatcher because the item is bound to the UI.
                    dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            if (_previewPages.Contains(item))
                                item.ThumbnailSource = thumb;
                        }
                        catch
                        {
                            // 界面已关闭或 UI 线程异常，忽略
                        }
                    });
                }
                catch
                {
                    // 单页缩略图失败不影响其他页，继续下一页
                }
            }
        });
    }

    private void UpdateMergePreviewTitle()
    {
        var total = _previewPages.Count;
        MergePreviewTitle.Text = total == 0 ? "预览（共 0 页）" : $"预览（共 {total} 页）";
        MergePreviewEmpty.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ----- 编辑：添加 / 移除 / 上移 / 下移 -----

    private void MergeAddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "PDF 文件|*.pdf|所有文件|*.*",
            Multiselect = true
        };
        // ShowDialog returns bool?, so a cancel (false) and a null result both exit.
        if (dlg.ShowDialog() != true) return;

        foreach (var path in dlg.FileNames)
        {
            // Paths already in the list are skipped using a case-insensitive comparison; each new
            // file triggers its own preview rebuild.
            if (_mergeFiles.Any(f => f.FullPath.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
            _mergeFiles.Add(new MergeFileItem
            {
                FileName = Path.GetFileName(path),
                FullPath = path
            });
        }
        SetStatus($"已添加文件，共 {_mergeFiles.Count} 个。");
    }

    private void MergeRemove_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing items changes SelectedItems during the
        // loop.
        var selected = MergeFileList.SelectedItems.Cast<MergeFileItem>().ToList();
        foreach (var item in selected)
        {
            // Clearing the file's deleted-page marks means that re-adding the same file shows all
            // of its pages again.
            _previewDeletedPages.RemoveWhere(t => string.Equals(t.FullPath, item.FullPath, StringComparison.OrdinalIgnoreCase));
            _mergeFiles.Remove(item);
        }
        SetStatus($"已移除，剩余 {_mergeFiles.Count} 个。");
    }

    private void MergeMoveUp_Click(object sender, RoutedEventArgs e)
    {
        var i = MergeFileList.SelectedIndex;
        // Covers both no selection (-1) and the top item, which cannot move up.
        if (i <= 0) return;
        _mergeFiles.Move(i, i - 1);
        MergeFileList.SelectedIndex = i - 1;
    }

    private void MergeMoveDown_Click(object sender, RoutedEventArgs e)
    {
        var i = MergeFileList.SelectedIndex;
        // Covers no selection and the last item, which cannot move down.
        if (i < 0 || i >= _mergeFiles.Count - 1) return;
        _mergeFiles.Move(i, i + 1);
        MergeFileList.SelectedIndex = i + 1;
    }

    // ----- 合并列表：拖放 PDF 文件添加 -----

    private void MergeFileList_OnDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted; for other data the event is left unhandled.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
        // The index is remembered here because Drop reads _mergeDropIndex rather than recomputing
        // it.
        var dropIndex = GetListBoxInsertIndex(MergeFileList, e);
        _mergeDropIndex = dropIndex;
    }

    private void MergeFileList_OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
        if (paths == null) return;
        // Files are filtered by the .pdf extension only; if no PDFs remain, nothing changes and
        // the stored drop index is kept.
        var pdfPaths = paths.Where(p => p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        if (pdfPaths.Count == 0) return;

        // -1 means no DragOver position was recorded, so files are appended.
        var insertAt = _mergeDropIndex;
        if (insertAt < 0) insertAt = _mergeFiles.Count;

        foreach (var path in pdfPaths)
        {
            if (_mergeFiles.Any(f => f.FullPath.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
            var newItem = new MergeFileItem { FileName = Path.GetFileName(path), FullPath = path };
            if (insertAt >= _mergeFiles.Count)
                _mergeFiles.Add(newItem);
            else
                _mergeFiles.Insert(insertAt, newItem);
            // Advancing after each insert keeps dropped files in their original order. For
            // example, two files dropped at index 1 land at 1 and 2. A skipped duplicate does not
            // advance the index.
            insertAt++;
        }
        // Reset so a later drop without a fresh DragOver appends instead of reusing a stale
        // position.
        _mergeDropIndex = -1;
        SetStatus($"已添加文件，共 {_mergeFiles.Count} 个。");
    }

    /// <summary>根据拖放位置计算列表中的插入索引（0 到 Count，Count 表示末尾）</summary>
    private static int GetListBoxInsertIndex(ListBox listBox, DragEventArgs e)
    {
        // The hit test finds the element under the pointer and walks up the visual tree to its
        // ListBoxItem; that item's index means "insert before it". A point over empty space, or no
        // container found, returns Count, which means append.
        var pos = e.GetPosition(listBox);
        var dependencyObject = listBox.InputHitTest(pos) as DependencyObject;
        while (dependencyObject != null)
        {
            if (dependencyObject is ListBoxItem item)
            {
                var index = listBox.ItemContainerGenerator.IndexFromContainer(item);
                if (index >= 0) return index;
            }
            dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
        }
        return listBox.Items.Count;
    }

    /// <summary>旋转合并预览中选中页：0→90°→180°→270°→0 循环</summary>
    private void MergePreviewRotate_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the page item; buttons without one are ignored. CycleRotation
        // updates the item in place, and RebuildMergePreview later preserves that rotation.
        if (sender is not Button btn || btn.Tag is not PreviewPageItem item) return;
        item.CycleRotation();
        SetStatus($"已旋转：{item.PageLabel} → {item.RotationLabel}");
    }
}
