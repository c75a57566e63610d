/*
 * Handles mouse interaction on a watermark preview canvas, so that text and image overlays can be
 * dragged, rotated and resized, and turns the final positions into PDF page points. Dragging runs
 * through handlers on the overlays themselves, each holding its own mouse capture. Rotation and
 * resizing start from handle PreviewMouseDown handlers that capture the canvas, so their moves go
 * through WatermarkPreviewCanvas_MouseMove and end in EndWatermarkCanvasDrag when the button is
 * released or the mouse leaves the canvas. The handlers share a drag-start point, a start angle, a
 * start rotation and a start size, and boolean mode flags decide which handler acts. Browse
 * handlers fill the path boxes and refresh the preview, and two static helpers map a position
 * combo index to service enums and parse a rotation label.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using MyAPP.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MyAPP
{
    public partial class MainWindow
    {
        private void WatermarkPreviewTextOverlay_MouseMove(object sender, MouseEventArgs e)
        {
            // Acts only while the text-drag flag is set, so plain mouse movement over the overlay
            // does nothing.
            if (!_watermarkDraggingText || WatermarkPreviewTextOverlay == null || WatermarkPreviewCanvas == null) return;
            var pos = e.GetPosition(WatermarkPreviewCanvas);
            // The delta is measured from the last processed point, not from the press point,
            // because the start is reset at the end of every move.
            var dx = pos.X - _watermarkDragStart.X;
            var dy = pos.Y - _watermarkDragStart.Y;
            var left = Canvas.GetLeft(WatermarkPreviewTextOverlay) + dx;
            var top = Canvas.GetTop(WatermarkPreviewTextOverlay) + dy;
            var w = WatermarkPreviewTextOverlay.Width;
            var h = WatermarkPreviewTextOverlay.Height;
            // Width and Height are NaN when they were never set explicitly, so the fallback size
            // of 120 by 28 is used for clamping.
            if (double.IsNaN(w) || w <= 0) w = 120;
            if (double.IsNaN(h) || h <= 0) h = 28;
            // Keeps the whole overlay inside the preview. For example, with a 400-wide preview, w
            // 120 and a new left of 350, the result is min(280, 350) = 280. If the preview is
            // narrower than w, Min goes negative and Max pins the overlay at 0.
            left = Math.Max(0, Math.Min(_watermarkPreviewW - w, left));
            top = Math.Max(0, Math.Min(_watermarkPreviewH - h, top));
            Canvas.SetLeft(WatermarkPreviewTextOverlay, left);
            Canvas.SetTop(WatermarkPreviewTextOverlay, top);
            // Resetting the start point to the current position makes the next move add only the
            // new movement.
            _watermarkDragStart = e.GetPosition(WatermarkPreviewCanvas);
        }

        private void WatermarkPreviewTextOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_watermarkDraggingText || WatermarkPreviewTextOverlay == null) return;
            _watermarkDraggingText = false;
            // Releasing capture lets other elements receive mouse input again.
            WatermarkPreviewTextOverlay.ReleaseMouseCapture();

            var left = Canvas.GetLeft(WatermarkPreviewTextOverlay);
            var top = Canvas.GetTop(WatermarkPreviewTextOverlay);

            // 记录拖拽后的位置（点）
            _watermarkCustomTextLeftPt = left * _watermarkPreviewPageWidthPt / _watermarkPreviewW;
            // Both values are scaled by page points per preview pixel. For example, left 100 on a
            // 400-px-wide preview of a 595-pt-wide page gives 148.75 pt. The vertical value scales
            // top by the height ratio in the same way.
            _watermarkCustomTextBottomPt = top * _watermarkPreviewPageHeightPt / _watermarkPreviewH;
            // 拖拽后使用「自定义」位置
            if (WatermarkTextPosition != null && WatermarkTextPosition.SelectedIndex != 11)
            {
                // Index 11 maps to PositionMode.Custom in GetPositionFromIndex. After switching to
                // it the method returns without calling RefreshWatermarkPreviewOverlays, so the
                // direct refresh below runs only when Custom was already selected.
                WatermarkTextPosition.SelectedIndex = 11;
                return;
            }
            RefreshWatermarkPreviewOverlays();
        }

        private void WatermarkPreviewImageOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A drag cannot start while the image is being rotated or resized, so two modes never
            // move the same overlay at once.
            if (WatermarkPreviewImageOverlay == null || _watermarkRotatingImage || _watermarkResizingImage) return;
            _watermarkDraggingImage = true;
            _watermarkDragStart = e.GetPosition(WatermarkPreviewCanvas);
            // Capture keeps MouseMove and button-up coming to the overlay even when the cursor
            // moves off it.
            WatermarkPreviewImageOverlay.CaptureMouse();
        }

        private void WatermarkPreviewImageOverlay_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_watermarkDraggingImage || WatermarkPreviewImageOverlay == null || WatermarkPreviewCanvas == null) return;
            var pos = e.GetPosition(WatermarkPreviewCanvas);
            var dx = pos.X - _watermarkDragStart.X;
            var dy = pos.Y - _watermarkDragStart.Y;
            var left = Canvas.GetLeft(WatermarkPreviewImageOverlay) + dx;
            var top = Canvas.GetTop(WatermarkPreviewImageOverlay) + dy;
            var w = WatermarkPreviewImageOverlay.Width;
            var h = WatermarkPreviewImageOverlay.Height;
            // The image overlay uses its own fallback size of 100 by 60 when no explicit size is
            // set.
            if (double.IsNaN(w) || w <= 0) w = 100;
            if (double.IsNaN(h) || h <= 0) h = 60;
            left = Math.Max(0, Math.Min(_watermarkPreviewW - w, left));
            top = Math.Max(0, Math.Min(_watermarkPreviewH - h, top));
            Canvas.SetLeft(WatermarkPreviewImageOverlay, left);
            Canvas.SetTop(WatermarkPreviewImageOverlay, top);
            _watermarkDragStart = e.GetPosition(WatermarkPreviewCanvas);
        }

        private void WatermarkPreviewImageOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_watermarkDraggingImage || WatermarkPreviewImageOverlay == null) return;
            _watermarkDraggingImage = false;
            WatermarkPreviewImageOverlay.ReleaseMouseCapture();

            var left = Canvas.GetLeft(WatermarkPreviewImageOverlay);
            var top = Canvas.GetTop(WatermarkPreviewImageOverlay);
            // This is the same pixel-to-point scaling as for text, using the image overlay's
            // clamped canvas position.
            _watermarkCustomImageLeftPt = left * _watermarkPreviewPageWidthPt / _watermarkPreviewW;
            _watermarkCustomImageBottomPt = top * _watermarkPreviewPageHeightPt / _watermarkPreviewH;
            if (WatermarkImagePosition != null && WatermarkImagePosition.SelectedIndex != 11)
            {
                // When the position is not yet Custom, switching to it replaces the direct
                // refresh, as in the text handler.
                WatermarkImagePosition.SelectedIndex = 11;
                return;
            }
            RefreshWatermarkPreviewOverlays();
        }

        private void WatermarkPreviewTextRotateHandle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (WatermarkPreviewTextOverlay == null || WatermarkPreviewCanvas == null) return;
            // Marking the preview event handled stops the bubbling mouse-down from reaching the
            // overlay, so grabbing the handle does not also start a drag.
            e.Handled = true;
            _watermarkRotatingText = true;
            var mousePos = e.GetPosition(WatermarkPreviewCanvas);
            var left = Canvas.GetLeft(WatermarkPreviewTextOverlay);
            var top = Canvas.GetTop(WatermarkPreviewTextOverlay);
            var w = WatermarkPreviewTextOverlay.Width;
            var h = WatermarkPreviewTextOverlay.Height;
            if (double.IsNaN(w) || w <= 0) w = 120;
            if (double.IsNaN(h) || h <= 0) h = 28;
            // The centre comes from the unrotated layout box, because a RenderTransform does not
            // change Canvas.Left, Canvas.Top or Width.
            var cx = left + w / 2;
            var cy = top + h / 2;
            // Atan2 gives the angle of the mouse around the centre, from -180 to 180 degrees.
            // Screen y grows downward, so an increasing angle is a clockwise turn, the same
            // direction RotateTransform uses.
            _watermarkDragStartAngle = Math.Atan2(mousePos.Y - cy, mousePos.X - cx) * 180 / Math.PI;
            // Stores the rotation at press time, so later moves add to it instead of snapping the
            // overlay to the absolute mouse angle.
            _watermarkRotationStartValue = _watermarkTextRotationDegrees;
            // The canvas captures the mouse, so WatermarkPreviewCanvas_MouseMove and its button-up
            // handler receive the rest of the gesture.
            WatermarkPreviewCanvas.CaptureMouse();
        }

        private void WatermarkPreviewImageRotateHandle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (WatermarkPreviewImageOverlay == null || WatermarkPreviewCanvas == null) return;
            e.Handled = true;
            _watermarkRotatingImage = true;
            var mousePos = e.GetPosition(WatermarkPreviewCanvas);
            var left = Canvas.GetLeft(WatermarkPreviewImageOverlay);
            var top = Canvas.GetTop(WatermarkPreviewImageOverlay);
            var w = WatermarkPreviewImageOverlay.Width;
            var h = WatermarkPreviewImageOverlay.Height;
            if (double.IsNaN(w) || w <= 0) w = 100;
            if (double.IsNaN(h) || h <= 0) h = 60;
            var cx = left + w / 2;
            var cy = top + h / 2;
            // The start-angle and start-value fields are shared with text rotation, which works
            // because only one rotation runs at a time.
            _watermarkDragStartAngle = Math.Atan2(mousePos.Y - cy, mousePos.X - cx) * 180 / Math.PI;
            _watermarkRotationStartValue = _watermarkImageRotationDegrees;
            WatermarkPreviewCanvas.CaptureMouse();
        }

        private void WatermarkPreviewImageResizeHandle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (WatermarkPreviewImageOverlay == null || WatermarkPreviewCanvas == null) return;
            e.Handled = true;
            _watermarkResizingImage = true;
            // The press point is the reference for the whole resize: later deltas are measured
            // from it, not from the previous move.
            _watermarkResizeStartPoint = e.GetPosition(WatermarkPreviewCanvas);
            var w = WatermarkPreviewImageOverlay.Width;
            var h = WatermarkPreviewImageOverlay.Height;
            if (double.IsNaN(w) || w <= 0) w = 100;
            if (double.IsNaN(h) || h <= 0) h = 60;
            // The fallback-adjusted size is stored, so a first resize of an auto-sized overlay
            // grows from 100 by 60.
            _watermarkResizeStartSize = new Size(w, h);
            WatermarkPreviewCanvas.CaptureMouse();
        }

        private void WatermarkPreviewTextResizeHandle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (WatermarkPreviewTextOverlay == null || WatermarkPreviewCanvas == null) return;
            e.Handled = true;
            _watermarkResizingText = true;
            _watermarkResizeStartPoint = e.GetPosition(WatermarkPreviewCanvas);
            var w = WatermarkPreviewTextOverlay.Width;
            var h = WatermarkPreviewTextOverlay.Height;
            if (double.IsNaN(w) || w <= 0) w = 120;
            if (double.IsNaN(h) || h <= 0) h = 28;
            _watermarkResizeStartSize = new Size(w, h);
            WatermarkPreviewCanvas.CaptureMouse();
        }

        private void WatermarkPreviewCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (WatermarkPreviewCanvas == null) return;
            var mousePos = e.GetPosition(WatermarkPreviewCanvas);
            // The modes are checked in the order text rotation, image rotation, image resize, text
            // resize, and the first active one handles the move and returns.
            if (_watermarkRotatingText && WatermarkPreviewTextOverlay != null)
            {
                var left = Canvas.GetLeft(WatermarkPreviewTextOverlay);
                var top = Canvas.GetTop(WatermarkPreviewTextOverlay);
                var w = WatermarkPreviewTextOverlay.Width;
                var h = WatermarkPreviewTextOverlay.Height;
                if (double.IsNaN(w) || w <= 0) w = 120;
                if (double.IsNaN(h) || h <= 0) h = 28;
                var cx = left + w / 2;
                var cy = top + h / 2;
                var angle = Math.Atan2(mousePos.Y - cy, mousePos.X - cx) * 180 / Math.PI;
                // For example, a start rotation of 30, a start angle of 10 and a current angle of
                // 40 give 60 degrees. When the mouse crosses the ±180 line the difference jumps by
                // 360, which draws the same rotation.
                _watermarkTextRotationDegrees = _watermarkRotationStartValue + (angle - _watermarkDragStartAngle);
                WatermarkPreviewTextOverlay.RenderTransform = new RotateTransform(_watermarkTextRotationDegrees);
                return;
            }
            if (_watermarkRotatingImage && WatermarkPreviewImageOverlay != null)
            {
                var left = Canvas.GetLeft(WatermarkPreviewImageOverlay);
                var top = Canvas.GetTop(WatermarkPreviewImageOverlay);
                var w = WatermarkPreviewImageOverlay.Width;
                var h = WatermarkPreviewImageOverlay.Height;
                if (double.IsNaN(w) || w <= 0) w = 100;
                if (double.IsNaN(h) || h <= 0) h = 60;
                var cx = left + w / 2;
                var cy = top + h / 2;
                var angle = Math.Atan2(mousePos.Y - cy, mousePos.X - cx) * 180 / Math.PI;
                _watermarkImageRotationDegrees = _watermarkRotationStartValue + (angle - _watermarkDragStartAngle);
                WatermarkPreviewImageOverlay.RenderTransform = new RotateTransform(_watermarkImageRotationDegrees);
                return;
            }
            if (_watermarkResizingImage && WatermarkPreviewImageOverlay != null)
            {
                var dx = mousePos.X - _watermarkResizeStartPoint.X;
                var dy = mousePos.Y - _watermarkResizeStartPoint.Y;
                // The size is kept between 24 and the preview size minus 20. For example, a start
                // width of 100 with dx +50 on a 400-wide preview gives min(380, 150) = 150.
                var minW = 24.0;
                var minH = 24.0;
                var maxW = _watermarkPreviewW - 20;
                var maxH = _watermarkPreviewH - 20;
                var newW = Math.Max(minW, Math.Min(maxW, _watermarkResizeStartSize.Width + dx));
                var newH = Math.Max(minH, Math.Min(maxH, _watermarkResizeStartSize.Height + dy));
                // Only the size changes, so the resize is anchored at the top-left corner. It is
                // not clamped against the overlay's offset, so the overlay can extend past the
                // canvas edge.
                WatermarkPreviewImageOverlay.Width = newW;
                WatermarkPreviewImageOverlay.Height = newH;
                return;
            }
            if (_watermarkResizingText && WatermarkPreviewTextOverlay != null)
            {
                var dx = mousePos.X - _watermarkResizeStartPoint.X;
                var dy = mousePos.Y - _watermarkResizeStartPoint.Y;
                var minW = 24.0;
                var minH = 24.0;
                var maxW = _watermarkPreviewW - 20;
                var maxH = _watermarkPreviewH - 20;
                var newW = Math.Max(minW, Math.Min(maxW, _watermarkResizeStartSize.Width + dx));
                var newH = Math.Max(minH, Math.Min(maxH, _watermarkResizeStartSize.Height + dy));
                WatermarkPreviewTextOverlay.Width = newW;
                WatermarkPreviewTextOverlay.Height = newH;
                return;
            }
        }

        private void WatermarkPreviewCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EndWatermarkCanvasDrag();
        }

        /// <summary>
        /// Button-up and MouseLeave both end here, so a gesture still stops when the cursor leaves
        /// the canvas. Each active flag is cleared and capture is released.
        /// </summary>
        private void EndWatermarkCanvasDrag()
        {
            if (WatermarkPreviewCanvas == null) return;
            if (_watermarkRotatingText)
            {
                _watermarkRotatingText = false;
                WatermarkPreviewCanvas.ReleaseMouseCapture();
            }
            if (_watermarkRotatingImage)
            {
                _watermarkRotatingImage = false;
                WatermarkPreviewCanvas.ReleaseMouseCapture();
            }
            if (_watermarkResizingImage && WatermarkPreviewImageOverlay != null)
            {
                _watermarkResizingImage = false;
                WatermarkPreviewCanvas.ReleaseMouseCapture();
                // The final pixel size is saved only when a resize ends. Rotation needs nothing
                // saved here because its degree fields were updated during each move.
                _watermarkCustomImageWidthPx = WatermarkPreviewImageOverlay.Width;
                _watermarkCustomImageHeightPx = WatermarkPreviewImageOverlay.Height;
            }
            if (_watermarkResizingText && WatermarkPreviewTextOverlay != null)
            {
                _watermarkResizingText = false;
                WatermarkPreviewCanvas.ReleaseMouseCapture();
                _watermarkCustomTextWidthPx = WatermarkPreviewTextOverlay.Width;
                _watermarkCustomTextHeightPx = WatermarkPreviewTextOverlay.Height;
            }
        }

        private void WatermarkPreviewCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            EndWatermarkCanvasDrag();
        }

        private void WatermarkBrowseSource_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "PDF 文件|*.pdf|所有文件|*.*",
                Title = "选择要添加水印的 PDF"
            };
            if (dlg.ShowDialog() != true) return;
            WatermarkSourcePath.Text = dlg.FileName;
            // The chosen path is written to the box first, then the default output path and the
            // preview are updated in that order.
            UpdateWatermarkDefaultOutput();
            LoadWatermarkPreview();
            SetStatus("已选：" + dlg.FileName);
        }

        private void WatermarkOutputBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "PDF 文件|*.pdf|所有文件|*.*",
                FileName = System.IO.Path.GetFileName(WatermarkOutputPath?.Text ?? "水印.pdf"),
                InitialDirectory = System.IO.Path.GetDirectoryName(WatermarkOutputPath?.Text ?? "") ?? "",
                Title = "选择输出 PDF 保存位置"
            };
            if (dlg.ShowDialog() != true) return;
            if (WatermarkOutputPath != null)
                WatermarkOutputPath.Text = dlg.FileName;
        }

        private void WatermarkBrowseImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "图片文件|*.png;*.jpg;*.jpeg|PNG|*.png|JPEG|*.jpg;*.jpeg|所有文件|*.*",
                Title = "选择水印图片"
            };
            if (dlg.ShowDialog() != true) return;
            WatermarkImagePath.Text = dlg.FileName;
            // Choosing an image only redraws the overlays and does not reload the preview page.
            RefreshWatermarkPreviewOverlays();
        }

        /// <summary>
        /// Index 0 is Center, 1 to 9 are the nine-grid cells row by row from top-left to
        /// bottom-right, 10 is Tiled and 11 is Custom. Any other index falls back to NineGrid
        /// Center.
        /// </summary>
        private static (PdfWatermarkService.PositionMode Mode, PdfWatermarkService.NineGridPosition Grid) GetPositionFromIndex(int index)
        {
            if (index == 0)
                return (PdfWatermarkService.PositionMode.Center, PdfWatermarkService.NineGridPosition.Center);
            if (index == 10)
                return (PdfWatermarkService.PositionMode.Tiled, PdfWatermarkService.NineGridPosition.Center);
            if (index == 11)
                return (PdfWatermarkService.PositionMode.Custom, PdfWatermarkService.NineGridPosition.Center);
            var grid = index switch
            {
                1 => PdfWatermarkService.NineGridPosition.TopLeft,
                2 => PdfWatermarkService.NineGridPosition.TopCenter,
                3 => PdfWatermarkService.NineGridPosition.TopRight,
                4 => PdfWatermarkService.NineGridPosition.MiddleLeft,
                5 => PdfWatermarkService.NineGridPosition.Center,
                6 => PdfWatermarkService.NineGridPosition.MiddleRight,
                7 => PdfWatermarkService.NineGridPosition.BottomLeft,
                8 => PdfWatermarkService.NineGridPosition.BottomCenter,
                9 => PdfWatermarkService.NineGridPosition.BottomRight,
                _ => PdfWatermarkService.NineGridPosition.Center
            };
            return (PdfWatermarkService.PositionMode.NineGrid, grid);
        }

        private static double ParseRotationFromCombo(ComboBox combo)
        {
            if (combo?.SelectedItem == null) return 0;
            // A ComboBoxItem's content is used when present; otherwise the item's own ToString is
            // used.
            var s = (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? combo.SelectedItem.ToString() ?? "";
            // The degree sign and whitespace are trimmed before parsing with the invariant
            // culture, so "45°" gives 45 and "-30°" gives -30. Unparsable text gives 0.
            return double.TryParse(s.TrimEnd('°').Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }
    }
}
