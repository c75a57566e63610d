/*
 * Drives the merge preview, split, extract and remove pages of the PDF tool window. For split,
 * extract and remove, a file dialog picks a source PDF, and that mode's observable collection is
 * rebuilt with one preview item per page, using zero-based page indices. Thumbnails are then
 * rendered on a background task, and each result is posted back through the dispatcher, where it
 * is applied only if its item is still in the collection. Extract and remove keep a per-page
 * IsSelected flag, which is set from range text, from click toggles, or from the large preview
 * window that receives the collection. Execute handlers check their inputs, ask where to write,
 * call PdfService, and report the result through the status bar and a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Win32;
using MyAPP.Models;
using MyAPP.Services;
using Path = System.IO.Path;

namespace MyAPP
{
    /// <summary>
    /// PDF 工具：合并、拆分、提取、删除
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// The clicked button's Tag carries the preview item. Removing the last remaining page of a
        /// file also drops that file from _mergeFiles.
        /// </summary>
        private void MergePreviewDelete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.Tag is not PreviewPageItem item) return;
            var fullPath = item.FullPath;
            // Records the removal as a (path, zero-based page index) pair before the item leaves
            // the preview.
            _previewDeletedPages.Add((fullPath, item.PageIndexInFile));
            _previewPages.Remove(item);
            UpdateMergePreviewTitle();
            // This status can be replaced straight away by the file-list message below when the
            // deleted page was that file's last one.
            SetStatus("已从预览中删除：" + item.PageLabel);
            // 若该文件已无页在预览中，同步从文件列表移除
            if (!_previewPages.Any(p => p.FullPath.Equals(fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                // FirstOrDefault removes only the first matching entry, so a file listed twice in
                // _mergeFiles keeps one entry. Paths are matched ignoring case, the same way as in
                // the check above.
                var toRemove = _mergeFiles.FirstOrDefault(f => f.FullPath.Equals(fullPath, StringComparison.OrdinalIgnoreCase));
                if (toRemove != null)
                {
                    _mergeFiles.Remove(toRemove);
                    SetStatus("已从文件列表移除（预览中已无页面）：" + toRemove.FileName);
                }
            }
        }

        /// <summary>
        /// Merges exactly the pages still shown in the preview, so deleted pages are left out.
        /// </summary>
        private void MergeExecute_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_previewPages.Count == 0)
            {
                System.Windows.MessageBox.Show("预览中无页面，请先添加 PDF 文件。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            var save = new SaveFileDialog { Filter = "PDF 文件|*.pdf|所有文件|*.*", FileName = "修文PDF.pdf", Title = "选择合并后的保存位置" };
            if (save.ShowDialog() != true) return;
            var output = save.FileName;
            // Takes a snapshot of the preview in its current order, with each page's zero-based
            // index and rotation, so later edits to the preview do not affect this merge.
            var pageSpecs = _previewPages.Select(p => (p.FullPath, p.PageIndexInFile, p.Rotation)).ToList();
            try
            {
                // Any exception from the service is caught below and shown as a message, and no
                // cleanup of a partly written output is done here.
                PdfService.MergeWithPageOptions(output, pageSpecs);
                SetStatus("合并完成：" + output);
                System.Windows.MessageBox.Show("合并完成。", "成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("合并失败");
                System.Windows.MessageBox.Show("合并失败：" + ex.Message, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        #region 拆分
        /// <summary>
        /// Sets the source path, proposes a timestamped output folder next to the source, and
        /// rebuilds the preview.
        /// </summary>
        private void SplitBrowseSource_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "PDF 文件|*.pdf|所有文件|*.*" };
            if (dialog.ShowDialog() == true)
            {
                SplitSourcePath.Text = dialog.FileName;
                // GetDirectoryName can return null, for example for a root path. The empty
                // fallback then makes Path.Combine produce a relative folder name.
                var dir = Path.GetDirectoryName(dialog.FileName) ?? "";
                var baseName = Path.GetFileNameWithoutExtension(dialog.FileName);
                SplitOutputFolder.Text = GetSplitOutputFolderWithTimestamp(dir, baseName);
                // The page count is read here for the status text and read again inside
                // RebuildSplitPreview.
                var count = PdfService.GetPageCount(dialog.FileName);
                SetStatus($"已选：{dialog.FileName}，共 {count} 页");
                RebuildSplitPreview(dialog.FileName);
            }
        }

        /// <summary>
        /// Does the same steps as SplitBrowseSource_Click but with a titled dialog, so the two must
        /// be kept in step when either changes.
        /// </summary>
        private void PromptSplitOpenFile()
        {
            var dialog = new OpenFileDialog { Title = "选择要拆分的 PDF 文件", Filter = "PDF 文件|*.pdf|所有文件|*.*" };
            if (dialog.ShowDialog() != true) return;
            SplitSourcePath.Text = dialog.FileName;
            var dir = Path.GetDirectoryName(dialog.FileName) ?? "";
            var baseName = Path.GetFileNameWithoutExtension(dialog.FileName);
            SplitOutputFolder.Text = GetSplitOutputFolderWithTimestamp(dir, baseName);
            var count = PdfService.GetPageCount(dialog.FileName);
            SetStatus($"已选：{dialog.FileName}，共 {count} 页");
            RebuildSplitPreview(dialog.FileName);
        }

        /// <summary>
        /// Clears the collection first, so an empty or missing path leaves an empty preview. For a
        /// 3-page file, items with indices 0, 1 and 2 are added.
        /// </summary>
        private void RebuildSplitPreview(string pdfPath)
        {
            _splitPreviewPages.Clear();
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) return;
            var count = PdfService.GetPageCount(pdfPath);
            var fileName = Path.GetFileName(pdfPath);
            for (var i = 0; i < count; i++)
                _splitPreviewPages.Add(new PreviewPageItem { FullPath = pdfPath, FileName = fileName, PageIndexInFile = i });
            // Started only after every item is added, so the thumbnail snapshot covers all pages.
            StartLoadingSplitThumbnails();
        }

        private void StartLoadingSplitThumbnails()
        {
            // Copies the collection so the background loop does not enumerate the
            // ObservableCollection while the UI thread may clear or refill it.
            var list = _splitPreviewPages.ToList();
            if (list.Count == 0) return;
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            Task.Run(() =>
            {
                try
                {
                    // Pages are rendered one after another on a single pool thread, and each
                    // finished thumbnail is posted as soon as it is ready.
                    foreach (var item in list)
                    {
                        // The per-page catch lets one failing page be skipped without stopping the
                        // rest.
                        try
                        {
                            var thumb = PdfThumbnailService.RenderPage(item.FullPath, item.PageIndexInFile);
                            // A null render leaves that page without a thumbnail.
                            if (thumb == null) continue;
                            // The assignment is marshalled to the UI thread, because the item
                            // belongs to a UI-bound collection.
                            dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // After a rebuild, the old items are no longer in the
                                    // collection. Thumbnails from an earlier file's still-running
                                    // task are therefore dropped instead of being applied.
                                    if (_splitPreviewPages.Contains(item))
                                        item.ThumbnailSource = thumb;
                                }
                                catch { }
                            }));
                        }
                        catch { }
                    }
                }
                catch { }
            });
        }

        private void MergePreviewItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a double-click opens the large preview, and single clicks fall through.
            if (e.ClickCount != 2) return;
            // The page item is taken from the clicked element's DataContext, not from the event
            // source.
            var item = (sender as System.Windows.FrameworkElement)?.DataContext as PreviewPageItem;
            if (item == null) return;
            ShowPagePreviewLarge(item);
        }

        private void SplitPreviewItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2) return;
            var item = (sender as System.Windows.FrameworkElement)?.DataContext as PreviewPageItem;
            if (item == null) return;
            ShowPagePreviewLarge(item);
        }

        private void ShowPagePreviewLarge(PreviewPageItem item)
        {
            ShowPagePreviewLarge(item.FullPath, item.PageIndexInFile, item.FileName);
        }

        /// <summary>
        /// Shows the title with a one-based page number, for example index 0 becomes "第 1 页". The
        /// page count is read on the UI thread before rendering starts.
        /// </summary>
        private void ShowPagePreviewLarge(string path, int pageIndex, string fileName)
        {
            var title = $"{fileName} - 第 {pageIndex + 1} 页";
            var totalPages = PdfService.GetPageCount(path);
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            Task.Run(() =>
            {
                try
                {
                    // Large rendering runs off the UI thread. The window is created on the UI
                    // thread through the dispatcher, because WPF windows must be created there.
                    var large = PdfThumbnailService.RenderPageLarge(path, pageIndex);
                    // If rendering returns null, no window opens and nothing is reported.
                    if (large == null) return;
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            ImagePreviewWindow win;
                            // A single-page file uses the short constructor. Multi-page files also
                            // get the path, index and page count, with a null selection source,
                            // unlike the extract/remove overload.
                            if (totalPages <= 1)
                            {
                                win = new ImagePreviewWindow(large, title);
                                win.Owner = this;
                            }
                            else
                            {
                                win = new ImagePreviewWindow(large, title, path, pageIndex, totalPages, null);
                                win.Owner = this;
                            }
                            win.Show();
                        }
                        catch { }
                    }));
                }
                catch { }
            });
        }

        /// <summary>提取预览/删除预览专用：传入选择源，预览窗口内「选择此页」会记录并回传。</summary>
        private void ShowPagePreviewLarge(ExtractPreviewItem item, ObservableCollection<ExtractPreviewItem> selectionSource)
        {
            // Always uses the full constructor, even for a single-page file, so that the selection
            // collection is passed through.
            var path = item.FullPath;
            var pageIndex = item.PageIndexInFile;
            var title = $"{item.FileName} - 第 {pageIndex + 1} 页";
            var totalPages = PdfService.GetPageCount(path);
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            Task.Run(() =>
            {
                try
                {
                    var large = PdfThumbnailService.RenderPageLarge(path, pageIndex);
                    if (large == null) return;
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            var win = new ImagePreviewWindow(large, title, path, pageIndex, totalPages, selectionSource);
                            win.Owner = this;
                            win.Show();
                        }
                        catch { }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// The stamp has one-second resolution. Two splits of the same file within the same second
        /// would therefore get the same folder name, such as "report_拆分_" followed by the stamp.
        /// </summary>
        private static string GetSplitOutputFolderWithTimestamp(string dir, string baseName)
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            return Path.Combine(dir, baseName + "_拆分_" + stamp);
        }

        private void SplitBrowseFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // This is the Windows Forms folder dialog. Cancelling leaves the current output folder
            // text unchanged.
            var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择拆分后的 PDF 保存文件夹" };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                SplitOutputFolder.Text = dialog.SelectedPath;
        }

        /// <summary>
        /// Checks the source, the output folder and the range text in that order, stopping at the
        /// first problem. The range text is parsed by PdfService.
        /// </summary>
        private void SplitByRange_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The null-conditional Trim turns a null Text into null, which the IsNullOrEmpty
            // checks below reject.
            var source = SplitSourcePath.Text?.Trim();
            var outputDir = SplitOutputFolder.Text?.Trim();
            var ranges = SplitRangeInput.Text?.Trim();

            if (string.IsNullOrEmpty(source) || !File.Exists(source))
            {
                System.Windows.MessageBox.Show("请先选择有效的源 PDF 文件（可点击「更换文件」）。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrEmpty(outputDir))
            {
                System.Windows.MessageBox.Show("请选择输出文件夹。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrEmpty(ranges))
            {
                System.Windows.MessageBox.Show("请输入页码或范围，例如：1, 2, 3-10", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                PdfService.SplitByRanges(source, outputDir, ranges);
                SetStatus("按范围拆分完成，输出到：" + outputDir);
                System.Windows.MessageBox.Show("拆分完成。", "成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("拆分失败");
                System.Windows.MessageBox.Show("拆分失败：" + ex.Message, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Splits the source into files of a fixed number of pages, read from SplitPagesPerFile.
        /// </summary>
        private void SplitByPageSize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var source = SplitSourcePath.Text?.Trim();
            var outputDir = SplitOutputFolder.Text?.Trim();

            if (string.IsNullOrEmpty(source) || !File.Exists(source))
            {
                System.Windows.MessageBox.Show("请先选择有效的源 PDF 文件（可点击「更换文件」）。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrEmpty(outputDir))
            {
                System.Windows.MessageBox.Show("请选择输出文件夹。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // Rejects text that is not a whole number, as well as zero and negative values, so
            // "abc", "0" and "-2" all show the prompt.
            if (!int.TryParse(SplitPagesPerFile.Text?.Trim(), out var perFile) || perFile < 1)
            {
                System.Windows.MessageBox.Show("请输入有效的每文件页数（至少为 1）。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                PdfService.SplitByPageSize(source, outputDir, perFile);
                SetStatus($"按每 {perFile} 页拆分完成，输出到：{outputDir}");
                System.Windows.MessageBox.Show("拆分完成。", "成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("拆分失败");
                System.Windows.MessageBox.Show("拆分失败：" + ex.Message, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        #endregion

        #region 提取
        /// <summary>
        /// Unlike split, no output location is proposed here, because extract asks for a save file
        /// only when it runs.
        /// </summary>
        private void PromptExtractOpenFile()
        {
            var dialog = new OpenFileDialog { Title = "选择要提取页面的 PDF 文件", Filter = "PDF 文件|*.pdf|所有文件|*.*" };
            if (dialog.ShowDialog() != true) return;
            ExtractSourcePath.Text = dialog.FileName;
            var count = PdfService.GetPageCount(dialog.FileName);
            SetStatus($"已选：{dialog.FileName}，共 {count} 页");
            RebuildExtractPreview(dialog.FileName);
        }

        private void ExtractBrowseSource_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "PDF 文件|*.pdf|所有文件|*.*" };
            if (dialog.ShowDialog() == true)
            {
                ExtractSourcePath.Text = dialog.FileName;
                var count = PdfService.GetPageCount(dialog.FileName);
                SetStatus($"已选：{dialog.FileName}，共 {count} 页");
                RebuildExtractPreview(dialog.FileName);
            }
        }

        /// <summary>
        /// Each rebuild creates new items, so any earlier selection is lost and stale thumbnail
        /// results are ignored by the Contains check.
        /// </summary>
        private void RebuildExtractPreview(string pdfPath)
        {
            _extractPreviewPages.Clear();
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) return;
            var count = PdfService.GetPageCount(pdfPath);
            var fileName = Path.GetFileName(pdfPath);
            for (var i = 0; i < count; i++)
                _extractPreviewPages.Add(new ExtractPreviewItem { FullPath = pdfPath, FileName = fileName, PageIndexInFile = i });
            StartLoadingExtractThumbnails();
        }

        private void StartLoadingExtractThumbnails()
        {
            // Snapshot copy, for the same reason as in the split thumbnail loader.
            var list = _extractPreviewPages.ToList();
            if (list.Count == 0) return;
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            Task.Run(() =>
            {
                try
                {
                    foreach (var item in list)
                    {
                        try
                        {
                            var thumb = PdfThumbnailService.RenderPage(item.FullPath, item.PageIndexInFile);
                            if (thumb == null) continue;
                            dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // Skips items that a later rebuild has removed from the
                                    // collection.
                                    if (_extractPreviewPages.Contains(item))
                                        item.ThumbnailSource = thumb;
                                }
                                catch { }
                            }));
                        }
                        catch { }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Empty text clears every selection. Otherwise the parsed pages replace the whole
        /// selection instead of adding to it.
        /// </summary>
        private void ExtractApplyRange_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var rangeText = ExtractPageRange.Text?.Trim();
            if (string.IsNullOrEmpty(rangeText))
            {
                foreach (var p in _extractPreviewPages)
                    p.IsSelected = false;
                SetStatus("已清空选择");
                return;
            }
            // The parsed numbers are compared with PageIndexInFile + 1, so they are one-based. If
            // "1,3-4" yields 1, 3 and 4, the items with indices 0, 2 and 3 are selected. Numbers
            // beyond the page count match nothing.
            var selectedOneBased = new HashSet<int>(PdfService.GetPageIndicesFromRange(rangeText));
            foreach (var p in _extractPreviewPages)
                p.IsSelected = selectedOneBased.Contains(p.PageIndexInFile + 1);
            var selectedCount = _extractPreviewPages.Count(p => p.IsSelected);
            SetStatus($"已根据输入勾选 {selectedCount} 页");
        }

        private void ExtractPreviewCheck_Toggle(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the event handled stops it bubbling to handlers on enclosing elements.
            e.Handled = true;
            var item = (sender as System.Windows.FrameworkElement)?.DataContext as ExtractPreviewItem;
            if (item == null) return;
            item.IsSelected = !item.IsSelected;
        }

        /// <summary>
        /// On a double-click, opens the large preview with the extract collection, so a page chosen
        /// in that window updates this selection.
        /// </summary>
        private void ExtractPreviewItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2) return;
            var item = (sender as System.Windows.FrameworkElement)?.DataContext as ExtractPreviewItem;
            if (item == null) return;
            e.Handled = true;
            ShowPagePreviewLarge(item, _extractPreviewPages);
        }

        /// <summary>
        /// Writes only the selected pages of the source to a file the user picks.
        /// </summary>
        private void ExtractExecute_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var source = ExtractSourcePath.Text?.Trim();
            if (string.IsNullOrEmpty(source) || !File.Exists(source))
            {
                System.Windows.MessageBox.Show("请先选择有效的源 PDF 文件。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            // Sorting by index keeps document order no matter in what order pages were ticked.
            var selected = _extractPreviewPages.Where(x => x.IsSelected).OrderBy(x => x.PageIndexInFile).ToList();
            if (selected.Count == 0)
            {
                System.Windows.MessageBox.Show("请至少勾选一页（输入页码点「应用选择」或在预览中点击勾选）。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var sourceDir = Path.GetDirectoryName(source) ?? "";
            var sourceFileName = Path.GetFileName(source);
            // The dialog defaults to the source's own name and folder, so accepting it targets the
            // source file itself.
            var save = new SaveFileDialog
            {
                Filter = "PDF 文件|*.pdf|所有文件|*.*",
                FileName = sourceFileName,
                InitialDirectory = sourceDir,
                Title = "选择提取后的 PDF 保存位置（默认源文件路径，可直接覆盖原文）"
            };
            if (save.ShowDialog() != true) return;
            var output = save.FileName;
            // The range string is built from the ticked items, not from the text box, so click
            // toggles are included. Indices 0, 2 and 3 become "1,3,4".
            var ranges = string.Join(",", selected.Select(x => (x.PageIndexInFile + 1).ToString()));

            try
            {
                PdfService.ExtractPages(source, output, ranges);
                SetStatus("提取完成：" + output);
                System.Windows.MessageBox.Show("提取完成。", "成功", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("提取失败");
                System.Windows.MessageBox.Show("提取失败：" + ex.Message, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        #endregion

        #region 删除（从选中文件移除指定页码）
        /// <summary>
        /// Same steps as the extract open prompt, but for the remove preview.
        /// </summary>
        private void PromptRemoveOpenFile()
        {
            var dialog = new OpenFileDialog { Title = "选择要删除页面的 PDF 文件", Filter = "PDF 文件|*.pdf|所有文件|*.*" };
            if (dialog.ShowDialog() != true) return;
            RemoveSourcePath.Text = dialog.FileName;
            var count = PdfService.GetPageCount(dialog.FileName);
            SetStatus($"已选：{dialog.FileName}，共 {count} 页");
            RebuildRemovePreview(dialog.FileName);
        }

        private void RemoveBrowseSource_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "PDF 文件|*.pdf|所有文件|*.*" };
            if (dialog.ShowDialog() == true)
            {
                RemoveSourcePath.Text = dialog.FileName;
                var count = PdfService.GetPageCount(dialog.FileName);
                SetStatus($"已选：{dialog.FileName}，共 {count} 页");
                RebuildRemovePreview(dialog.FileName);
            }
        }

        /// <summary>
        /// Builds remove items with the same item type as extract, so they share the IsSelected
        /// flag and the toggle logic. Here a ticked page means a page to delete.
        /// </summary>
        private void RebuildRemovePreview(string pdfPath)
        {
            _removePreviewPages.Clear();
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) return;
            var count = PdfService.GetPageCount(pdfPath);
            var fileName = Path.GetFileName(pdfPath);
            for (var i = 0; i < count; i++)
                _removePreviewPages.Add(new ExtractPreviewItem { FullPath = pdfPath, FileName = fileName, PageIndexInFile = i });
            StartLoadingRemoveThumbnails();
        }

        private void StartLoadingRemoveThumbnails()
        {
            // Snapshot copy, so the background loop is isolated from later rebuilds.
            var list = _removePreviewPages.ToList();
            if (list.Count == 0) return;
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            Task.Run(() =>
            {
                try
                {
                    foreach (var item in list)
                    {
                        try
                        {
                            var thumb = PdfThumbnailService.RenderPage(item.FullPath, item.PageIndexInFile);
                            if (thumb == null) continue;
                            dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // Drops thumbnails for items that are no longer in the remove
                                    // collection.
                                    if (_removePreviewPages.Contains(item))
                                        item.ThumbnailSource = thumb;
                                }
                                catch { }
                            }));
                        }
                        catch { }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Same range logic as extract. An empty box clears all ticks, and otherwise the one-based
        /// numbers replace the selection.
        /// </summary>
        private void RemoveApplyRange_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var rangeText = RemovePageList.Text?.Trim();
            if (string.IsNullOrEmpty(rangeText))
            {
                foreach (var p in _removePreviewPages)
                    p.IsSelected = false;
                SetStatus("已清空勾选");
                return;
            }
            var selectedOneBased = new HashSet<int>(PdfService.GetPageIndicesFromRange(rangeText));
            foreach (var p in _removePreviewPages)
                p.IsSelected = selectedOneBased.Contains(p.PageIndexInFile + 1);
            var selectedCount = _removePreviewPages.Count(p => p.IsSelected);
            SetStatus($"已勾选 {selectedCount} 页（将删除）");
        }

        private void RemovePreviewCheck_Toggle(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Handled, so the toggle click does not also reach the page's own mouse handler on an
            // enclosing element.
            e.Handled = true;
            var item = (sender as System.Windows.FrameworkElement)?.DataContext as ExtractPreviewItem;
            if (item == null) return;
            item.IsSelected = !item.IsSelected;
        }

        /// <summary>
        /// On a double-click, passes the remove collection, so choices made in the preview window
        /// apply to the remove selection.
        /// </summary>
        private void RemovePreviewItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2) return;
            var item = (sender as System.Windows.FrameworkElement)?.DataContext as ExtractPreviewItem;
            if (item == null) return;
            e.Handled = true;
            ShowPagePreviewLarge(item, _removePreviewPages);
        }
        #endregion
    }
}
