/*
 * Handles two page-editing views for PDF files in the main window: one drops checked pages from a
 * preview and saves the remainder, the other shows every page of a file as a thumbnail that can be
 * reordered. The reorder view keeps its state in shared fields: the page list, the last clicked
 * index used as the Shift anchor, the pending drop index, the drag start point, the floating drag
 * preview and an auto-scroll timer. Thumbnails are rendered on a background task and assigned back
 * on the UI thread. Reordering goes through either drag and drop or a context-menu dialog, and
 * both remove the chosen pages and reinsert them as one block. The rest of the file clamps wheel
 * scrolling to fixed steps.
 */
using MyAPP.Models;
using MyAPP.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MyAPP
{
    public partial class MainWindow
    {
        // --- RemovePages (Deletion) ---
        private void RemoveDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only the preview list changes here. The source file is not touched until the save
            // handler writes the remaining pages.
            var selected = _removePreviewPages.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0) { MessageBox.Show("请先勾选要删除的页面。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            foreach (var s in selected) _removePreviewPages.Remove(s);
            SetStatus($"已从预览中移除 {selected.Count} 页，剩余 {_removePreviewPages.Count} 页");
        }

        private void RemoveSave_Click(object sender, RoutedEventArgs e)
        {
            // The save reads the source path from the text box each time, so an edited or stale
            // path is checked again against the file system before any dialog opens.
            var src = RemoveSourcePath.Text?.Trim();
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) { MessageBox.Show("请先选择有效的源 PDF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (_removePreviewPages.Count == 0) { MessageBox.Show("没有剩余页面可保存（已全部删除）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dir = Path.GetDirectoryName(src) ?? ""; var name = Path.GetFileName(src);
            // The dialog opens on the source file's own folder and name, so accepting it unchanged
            // targets the original path.
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "PDF 文件|*.pdf|所有文件|*.*", FileName = name, InitialDirectory = dir, Title = "选择保存位置（默认源文件路径，可直接覆盖原文）" };
            if (dlg.ShowDialog() != true) return;
            var outPath = dlg.FileName;
            // Page numbers go out 1-based and in the preview's current order. For example,
            // remaining items with file indices 0, 2 and 3 become "1,3,4".
            var pagesToKeep = string.Join(",", _removePreviewPages.Select(x => (x.PageIndexInFile + 1).ToString()));
            // Any exception from the extraction is caught and shown to the user. The status line
            // reports the failure, and the preview list is left as it was.
            try { PdfService.ExtractPages(src, outPath, pagesToKeep); SetStatus("保存完成：" + outPath); MessageBox.Show("保存完成。", "成功", MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex) { SetStatus("保存失败"); MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // --- 页面调整 (File Ordering) ---
        private void FileAdjustBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PDF 文件|*.pdf|所有文件|*.*" };
            if (dlg.ShowDialog() != true) return;
            FileAdjustSourcePath.Text = dlg.FileName;
            int n = PdfService.GetPageCount(dlg.FileName);
            SetStatus($"已选：{dlg.FileName}，共 {n} 页");
            // This replaces whatever pages were shown before with the newly picked file's pages.
            RebuildFileAdjustPreview(dlg.FileName);
        }

        private void RebuildFileAdjustPreview(string pdfPath)
        {
            // The list and the Shift anchor are reset before the path is checked, so a missing or
            // empty path leaves an empty preview rather than the previous file's pages.
            _fileAdjustPages.Clear();
            _lastFileAdjustSelectedIndex = -1;
            if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) return;
            int n = PdfService.GetPageCount(pdfPath);
            var name = Path.GetFileName(pdfPath);
            for (int i = 0; i < n; i++)
            {
                // Each item records its 0-based page index within the file. Later reordering moves
                // items but never changes this index.
                _fileAdjustPages.Add(new ExtractPreviewItem { FullPath = pdfPath, FileName = name, PageIndexInFile = i });
            }
            StartLoadingFileAdjustThumbnails();
            FileAdjustPreviewBorder?.Focus();
        }

        private void StartLoadingFileAdjustThumbnails()
        {
            // A snapshot is taken so the background loop is not affected when the live collection
            // is cleared or reordered while rendering runs.
            var items = _fileAdjustPages.ToList();
            if (items.Count == 0) return;
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            Task.Run(() =>
            {
                try
                {
                    foreach (var item in items)
                    {
                        try
                        {
                            // Pages render one at a time in file order, and each result is posted
                            // to the UI thread as soon as it is ready. A page that throws or
                            // yields null is skipped, and the loop carries on with the next one.
                            var thumb = PdfThumbnailService.RenderPage(item.FullPath, item.PageIndexInFile);
                            if (thumb == null) continue;
                            dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                // The Contains check drops thumbnails for items that are no longer
                                // in the list, for example after another file was loaded
                                // mid-render.
                                try { if (_fileAdjustPages.Contains(item)) item.ThumbnailSource = thumb; }
                                catch { }
                            }));
                        }
                        catch { }
                    }
                }
                catch { }
            });
        }

        // 页面调整项：单击选中页、双击打开大图
        private void FileAdjustItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as ExtractPreviewItem;
            if (item == null) return;
            int idx = _fileAdjustPages.IndexOf(item);
            if (idx < 0) return;
            // A double-click opens the large preview and returns early, so it neither changes the
            // selection nor moves the Shift anchor.
            if (e.ClickCount == 2)
            {
                e.Handled = true;
                ShowPagePreviewLarge(item, _fileAdjustPages);
                return;
            }
            bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
            bool shift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;
            if (ctrl)
            {
                item.IsSelected = !item.IsSelected;
            }
            else if (shift)
            {
                // The anchor is the last clicked index, or the clicked item itself if nothing was
                // clicked since loading. For example, with anchor 2, a Shift-click on 5 selects
                // pages 2 to 5 and clears every other page.
                int anchor = _lastFileAdjustSelectedIndex >= 0 ? _lastFileAdjustSelectedIndex : idx;
                int start = Math.Min(anchor, idx), end = Math.Max(anchor, idx);
                for (int i = 0; i < _fileAdjustPages.Count; i++)
                {
                    _fileAdjustPages[i].IsSelected = i >= start && i <= end;
                }
            }
            else
            {
                // A plain click on an item that is already part of a multi-selection keeps the
                // group, so a drag started from it carries all selected pages. Otherwise the click
                // selects only this page.
                if (!item.IsSelected || _fileAdjustPages.Count(p => p.IsSelected) <= 1)
                {
                    foreach (var p in _fileAdjustPages) p.IsSelected = false;
                    item.IsSelected = true;
                }
            }
            // Every non-double click moves the anchor, including Shift-clicks, so a second
            // Shift-click ranges from the previous click.
            _lastFileAdjustSelectedIndex = idx;
            FileAdjustPreviewBorder?.Focus();
        }

        // 记录按下位置，MouseMove 里判断是否拖动
        private void FileAdjustItem_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The position is relative to the window. MouseMove compares against it to tell a
            // click from a drag.
            _fileAdjustDragStartPoint = e.GetPosition(null);
        }

        private void FileAdjustItem_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var p = e.GetPosition(null);
            // Movement under 4 units on both axes is not a drag. Moving 4 or more units along
            // either axis starts one.
            if (Math.Abs(p.X - _fileAdjustDragStartPoint.X) < 4 && Math.Abs(p.Y - _fileAdjustDragStartPoint.Y) < 4) return;
            var item = (sender as FrameworkElement)?.DataContext as ExtractPreviewItem;
            if (item == null) return;
            int idx = _fileAdjustPages.IndexOf(item);
            if (idx < 0) return;
            var indices = _fileAdjustPages.Select((it, i) => (it, i)).Where(x => x.it.IsSelected).Select(x => x.i).ToList();
            // With nothing selected, only the page under the pointer is dragged.
            if (indices.Count == 0) indices.Add(idx);
            var thumbs = indices.Select(i => _fileAdjustPages[i].ThumbnailSource).ToList();
            // The cursor is read in physical pixels and turned into device-independent units for the
            // window position.
            var toDip = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var start = toDip.Transform(new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y));
            _fileAdjustDragPreviewWindow = new DragPreviewWindow { Owner = this, Left = start.X + 12, Top = start.Y + 12 };
            _fileAdjustDragPreviewWindow.SetImages(thumbs);
            _fileAdjustDragPreviewWindow.Show();
            // The payload is the list positions of the dragged pages, joined with commas.
            // PerformFileAdjustDrop parses it back.
            var data = new System.Windows.DataObject(FileAdjustDragDataKey, string.Join(",", indices));
            // The timer keeps auto-scroll running every 50 ms, even when no drag event arrives
            // while the pointer rests near an edge.
            _fileAdjustDragScrollTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
            _fileAdjustDragScrollTimer.Tick += (_, _) => FileAdjustScrollViewer_AutoScrollWhileDragging();
            _fileAdjustDragScrollTimer.Start();
            // DoDragDrop blocks until the drag ends. The finally block then tears down the timer,
            // the preview window and the indicator, and resets the drop index, whether or not a
            // drop happened.
            try { DragDrop.DoDragDrop(sender as DependencyObject, data, System.Windows.DragDropEffects.Move); }
            finally { _fileAdjustDragScrollTimer.Stop(); _fileAdjustDragScrollTimer = null; _fileAdjustDragPreviewWindow?.Close(); _fileAdjustDragPreviewWindow = null; FileAdjustDropIndicator.Visibility = Visibility.Collapsed; _fileAdjustDropIndex = -1; }
        }

        private void FileAdjustItem_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // The size-all cursor replaces the system drag cursors for the whole drag.
            e.UseDefaultCursors = false;
            System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.SizeAll);
            // The preview window sits 12 units below and to the right of the pointer, whose screen
            // pixels are turned into device-independent units first.
            if (_fileAdjustDragPreviewWindow != null) { var toDip = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity; var cursor = toDip.Transform(new Point(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y)); _fileAdjustDragPreviewWindow.Left = cursor.X + 12; _fileAdjustDragPreviewWindow.Top = cursor.Y + 12; }
            // Auto-scroll is also tried on each feedback event, in addition to the timer and the
            // DragOver handlers.
            FileAdjustScrollViewer_AutoScrollWhileDragging();
            e.Handled = true;
        }

        private void FileAdjustItem_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Drags that do not carry the page-list payload are left for other handlers.
            if (!e.Data.GetDataPresent(FileAdjustDragDataKey)) return;
            e.Effects = System.Windows.DragDropEffects.Move;
            e.Handled = true;
            if (sender is not FrameworkElement fe || FileAdjustPreviewBorder == null) return;
            int idx = _fileAdjustPages.IndexOf(fe.DataContext as ExtractPreviewItem);
            if (idx < 0) return;
            Point posInContainer = fe.TranslatePoint(new Point(0, 0), FileAdjustPreviewBorder);
            Point posInItem = e.GetPosition(fe);
            double itemW = fe.ActualWidth, itemH = fe.ActualHeight;
            // The pointer's half of the item picks the slot. For example, on item 3 with width
            // 160, pointer X 100 is in the right half, so the drop index becomes 4 and the
            // indicator sits on the item's right edge.
            bool insertBefore = posInItem.X < itemW / 2;
            _fileAdjustDropIndex = insertBefore ? idx : idx + 1;
            double indicatorX = insertBefore ? posInContainer.X : posInContainer.X + itemW;
            FileAdjustDropIndicator.Margin = new Thickness(indicatorX, posInContainer.Y, 0, 0);
            // The indicator uses a height of 220 while the item has not been measured yet
            // (ActualHeight 0).
            FileAdjustDropIndicator.Height = itemH > 0 ? itemH : 220;
            FileAdjustDropIndicator.Visibility = Visibility.Visible;
            FileAdjustScrollViewer_AutoScrollWhileDragging(e);
        }

        private void FileAdjustScrollViewer_AutoScrollWhileDragging(System.Windows.DragEventArgs? e = null)
        {
            var viewer = FileAdjustScrollViewer;
            var container = FileAdjustPreviewBorder;
            if (viewer == null || container == null) return;
            // If the pointer is within 80 pixels of the container's top or bottom edge, the view
            // scrolls 28 per call. For example, with top 300, pointer Y 350 and offset 50, the
            // view moves up to 22. Offsets are clamped at 0 and ScrollableHeight.
            const double bandPx = 80, stepPx = 28;
            try
            {
                int cursorY = System.Windows.Forms.Cursor.Position.Y;
                // The container's origin is taken relative to the window and then converted to
                // screen coordinates, so it can be compared with the screen cursor position.
                var containerPos = container.TransformToAncestor(this).Transform(new System.Windows.Point(0, 0));
                var screenTopLeft = this.PointToScreen(containerPos);
                double top = screenTopLeft.Y, bottom = top + container.ActualHeight;
                if (cursorY < top + bandPx && viewer.VerticalOffset > 0) viewer.ScrollToVerticalOffset(Math.Max(viewer.VerticalOffset - stepPx, 0));
                else if (cursorY > bottom - bandPx && viewer.VerticalOffset < viewer.ScrollableHeight) viewer.ScrollToVerticalOffset(Math.Min(viewer.VerticalOffset + stepPx, viewer.ScrollableHeight));
            }
            catch { }
        }

        private void FileAdjustItem_Drop(object sender, System.Windows.DragEventArgs e)
        {
            FileAdjustDropIndicator.Visibility = Visibility.Collapsed;
            // The pending index is read and then cleared, so the next drag starts from -1 and
            // never reuses an old slot.
            int insertIndex = _fileAdjustDropIndex;
            _fileAdjustDropIndex = -1;
            PerformFileAdjustDrop(e, insertIndex);
        }

        private void PerformFileAdjustDrop(System.Windows.DragEventArgs e, int insertIndex)
        {
            if (!e.Data.GetDataPresent(FileAdjustDragDataKey)) return;
            var data = e.Data.GetData(FileAdjustDragDataKey) as string;
            if (string.IsNullOrEmpty(data)) return;
            var parts = data.Split(',');
            // Entries that are not numbers or are negative are dropped, and the rest are sorted
            // ascending. The block removal and index adjustment below depend on this order.
            var indices = parts.Select(s => { return int.TryParse(s.Trim(), out var v) ? v : -1; }).Where(i => i >= 0).OrderBy(i => i).ToList();
            if (indices.Count == 0) return;
            // The target is clamped to 0..Count, where Count means after the last page.
            if (insertIndex < 0) insertIndex = 0;
            if (insertIndex > _fileAdjustPages.Count) insertIndex = _fileAdjustPages.Count;
            var first = indices.Min(); var last = indices.Max();
            // A drop right before the first dragged page, or right after the last one, leaves the
            // order as it is and returns.
            if (insertIndex == first || insertIndex == last + 1) return;
            var toMove = indices.Select(i => _fileAdjustPages[i]).ToList();
            // Removing from the highest index down keeps the lower indices still to be removed
            // valid.
            foreach (var i in indices.OrderByDescending(x => x)) _fileAdjustPages.RemoveAt(i);
            int adjusted = insertIndex;
            // Every removed page that sat before the target shifts the target left by one. For
            // example, with pages 0 to 5, moving [1,2] to slot 5 gives adjusted 3, and the order
            // becomes 0,3,4,1,2,5.
            foreach (var i in indices) { if (i < insertIndex) adjusted--; }
            adjusted = Math.Max(0, Math.Min(adjusted, _fileAdjustPages.Count));
            // The moved pages are inserted as one block, in their original relative order.
            for (int k = 0; k < toMove.Count; k++) _fileAdjustPages.Insert(adjusted + k, toMove[k]);
            SetStatus($"已调整顺序，共 {_fileAdjustPages.Count} 页");
        }

        private void FileAdjustContentArea_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // The scroll viewer is the sender's direct visual parent if that parent is one;
            // otherwise the named file-adjust viewer is used.
            var viewer = sender is DependencyObject content ? VisualTreeHelper.GetParent(content) as ScrollViewer : null;
            if (viewer == null) viewer = FileAdjustScrollViewer;
            if (viewer == null) return;
            // Each event moves a fixed 60 units, whatever the wheel delta's size. A positive delta
            // (wheel up) lowers the offset, and the result is clamped to 0..ScrollableHeight.
            double delta = viewer.VerticalOffset - (e.Delta > 0 ? 60 : -60);
            viewer.ScrollToVerticalOffset(Math.Max(0, Math.Min(delta, viewer.ScrollableHeight)));
            e.Handled = true;
        }

        private void FileAdjustPreviewBorder_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (FileAdjustScrollViewer == null) return;
            var viewer = FileAdjustScrollViewer;
            double delta = viewer.VerticalOffset - (e.Delta > 0 ? 60 : -60);
            viewer.ScrollToVerticalOffset(Math.Max(0, Math.Min(delta, viewer.ScrollableHeight)));
            e.Handled = true;
        }

        private bool IsMouseOverFileAdjustPreviewPane()
        {
            var container = FileAdjustPreviewBorder;
            var viewer = FileAdjustScrollViewer;
            // This is only true while ToolList's selected index is 4.
            if (container == null || viewer == null || ToolList.SelectedIndex != 4) return false;
            try
            {
                var mousePos = System.Windows.Input.Mouse.GetPosition(this);
                var containerPos = container.TransformToAncestor(this).Transform(new System.Windows.Point(0, 0));
                // The rectangle is in window coordinates, as is the mouse position it is tested
                // against.
                var screenRect = new Rect(containerPos.X, containerPos.Y, container.ActualWidth, container.ActualHeight);
                return screenRect.Contains(mousePos);
            }
            catch { return false; }
        }

        private void TryHandleFileAdjustWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            // The wheel is handled only over the preview pane. Elsewhere the event goes on to its
            // normal targets.
            if (!IsMouseOverFileAdjustPreviewPane() || FileAdjustScrollViewer == null) return;
            try
            {
                var viewer = FileAdjustScrollViewer;
                double delta = viewer.VerticalOffset - (e.Delta > 0 ? 60 : -60);
                viewer.ScrollToVerticalOffset(Math.Max(0, Math.Min(delta, viewer.ScrollableHeight)));
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// This runs on the tunneling pass, so the pane scrolls before any child control sees the
        /// wheel.
        /// </summary>
        private void MainWindow_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) => TryHandleFileAdjustWheel(e);

        private void MainWindow_MouseWheelBubble(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // On the bubbling pass, events that some element already handled are left alone.
            if (e.Handled) return;
            TryHandleFileAdjustWheel(e);
        }

        private static bool IsAncestorOf(DependencyObject ancestor, DependencyObject child)
        {
            // Walks up the visual tree from the child. The method returns true if the child is the
            // ancestor itself.
            while (child != null)
            {
                if (child == ancestor) return true;
                child = VisualTreeHelper.GetParent(child);
            }
            return false;
        }

        private void WatermarkLeftScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (MainContentScrollViewer == null) return;
            if (e.Delta == 0) return;
            var viewer = MainContentScrollViewer;
            // The main content scrolls a fixed 48 units per event in the wheel's direction, and
            // the inner viewer is skipped because the event is marked handled.
            double delta = e.Delta > 0 ? -48 : 48;
            double newOffset = Math.Max(0, Math.Min(viewer.VerticalOffset + delta, viewer.ScrollableHeight));
            viewer.ScrollToVerticalOffset(newOffset);
            e.Handled = true;
        }

        private void FileAdjustScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            var viewer = sender as ScrollViewer;
            if (viewer == null || e.Delta == 0) return;
            // Here the viewer is the sender itself, and a zero delta leaves the offset unchanged.
            double delta = viewer.VerticalOffset - (e.Delta > 0 ? 60 : -60);
            viewer.ScrollToVerticalOffset(Math.Max(0, Math.Min(delta, viewer.ScrollableHeight)));
            e.Handled = true;
        }

        private void FileAdjustScrollViewer_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (e.Delta == 0) return;
            var viewer = FileAdjustScrollViewer;
            if (viewer == null) return;
            double delta = viewer.VerticalOffset - (e.Delta > 0 ? 60 : -60);
            viewer.ScrollToVerticalOffset(Math.Max(0, Math.Min(delta, viewer.ScrollableHeight)));
            e.Handled = true;
        }

        private void FileAdjustContentBorder_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(FileAdjustDragDataKey)) return;
            e.Effects = System.Windows.DragDropEffects.Move;
            e.Handled = true;
            // Outside any single item, the drop slot is estimated from the pointer position
            // instead of from an item's bounds.
            UpdateDropIndicatorFromPosition(e);
            FileAdjustScrollViewer_AutoScrollWhileDragging(e);
        }

        private void FileAdjustContentBorder_Drop(object sender, System.Windows.DragEventArgs e)
        {
            FileAdjustDropIndicator.Visibility = Visibility.Collapsed;
            int insertIndex = _fileAdjustDropIndex;
            _fileAdjustDropIndex = -1;
            // A drop with no slot computed (-1) does nothing.
            if (insertIndex >= 0)
                PerformFileAdjustDrop(e, insertIndex);
        }

        private void UpdateDropIndicatorFromPosition(System.Windows.DragEventArgs e)
        {
            var container = FileAdjustContentBorder;
            var viewer = FileAdjustScrollViewer;
            if (container == null || viewer == null || _fileAdjustPages.Count == 0) return;
            try
            {
                const double itemW = 170;
                const double itemH = 230;
                var posInContainer = e.GetPosition(container);
                int totalItems = _fileAdjustPages.Count;
                // The layout is assumed to be a grid five columns wide, with 170 by 230 cells. For
                // example, pointer (400, 500) gives row 2 and column 2, so the slot is 12, capped
                // at Count.
                int row = (int)(posInContainer.Y / itemH);
                int col = (int)(posInContainer.X / itemW);
                row = Math.Max(0, row);
                // The column is limited to 0..4, so a point right of the fifth column still maps
                // into that row.
                col = Math.Max(0, Math.Min(col, 4));
                int nearestIndex = row * 5 + col;
                nearestIndex = Math.Max(0, Math.Min(nearestIndex, totalItems));
                _fileAdjustDropIndex = nearestIndex;
                // The scroll offsets are subtracted so the indicator lines up with the visible
                // cell rather than with its unscrolled position.
                double indicatorX = col * itemW - viewer.HorizontalOffset;
                double indicatorY = row * itemH - viewer.VerticalOffset;
                FileAdjustDropIndicator.Margin = new Thickness(indicatorX, indicatorY, 0, 0);
                FileAdjustDropIndicator.Height = itemH;
                FileAdjustDropIndicator.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void FileAdjustPreviewBorder_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(FileAdjustDragDataKey)) return;
            e.Effects = System.Windows.DragDropEffects.Move;
            e.Handled = true;
            FileAdjustScrollViewer_AutoScrollWhileDragging(e);
        }

        private void FileAdjustItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // A right-click with nothing selected selects the clicked page, so the menu's move
            // command has something to act on. An existing selection is kept as it is.
            if (_fileAdjustPages.Count(x => x.IsSelected) == 0)
            {
                var item = (sender as FrameworkElement)?.DataContext as ExtractPreviewItem;
                if (item != null)
                {
                    foreach (var p in _fileAdjustPages) p.IsSelected = false;
                    item.IsSelected = true;
                }
            }
        }

        private void FileAdjustContextMove_Click(object sender, RoutedEventArgs e)
        {
            var selected = _fileAdjustPages.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("请先选择要移动的页面。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The dialog is told the page count, presumably to bound its choices. A negative
            // TargetIndex is treated as "append at the end".
            var dlg = new MovePageDialog(_fileAdjustPages.Count) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            int targetIndex = dlg.TargetIndex;
            if (targetIndex < 0) targetIndex = _fileAdjustPages.Count;
            // Selected items are mapped to their current positions and sorted, which puts the
            // moved block in list order whatever order they were selected in.
            var indices = selected.Select(_fileAdjustPages.IndexOf).OrderBy(i => i).ToList();
            var toMove = indices.Select(i => _fileAdjustPages[i]).ToList();
            foreach (var i in indices.OrderByDescending(x => x)) _fileAdjustPages.RemoveAt(i);
            int adjusted = targetIndex;
            // This uses the same adjustment as a drop, but without the no-op check. Choosing the
            // block's own position reinserts it unchanged. For example, moving [3] to 0 gives
            // adjusted 0, and page 3 comes first.
            foreach (var i in indices) { if (i < targetIndex) adjusted--; }
            adjusted = Math.Max(0, Math.Min(adjusted, _fileAdjustPages.Count));
            for (int k = 0; k < toMove.Count; k++) _fileAdjustPages.Insert(adjusted + k, toMove[k]);
            SetStatus($"已移动 {toMove.Count} 页，共 {_fileAdjustPages.Count} 页");
        }
    }
}
