/*
 * Lets the user drag rectangles over a rendered PDF page, one page at a time, and returns them in
 * PDF point coordinates. Init stores the path and page numbers, then LoadPage gets the page size
 * in points and a rendered bitmap. LoadPage sizes the image and canvas to the bitmap's pixels and
 * restores that page's saved rectangles. The mouse handlers draw a preview in canvas units and
 * convert each finished drag to a PDF rectangle with a bottom-left origin. Each rectangle is
 * stored in the current-page list and in a per-page dictionary. Confirm flattens the dictionary
 * into ResultRegions, and closes with DialogResult true only if at least one region exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MyAPP.Models;
using MyAPP.Services;

namespace MyAPP
{
    public partial class RedactDrawWindow : Window
    {
        /// <summary>
        /// Set only by Init; LoadPage does nothing while it is null or empty.
        /// </summary>
        private string _pdfPath;
        /// <summary>
        /// Zero-based; the title and navigation text show it plus one.
        /// </summary>
        private int _currentPageIndex;
        private int _totalPages;

        /// <summary>渲染图像的实际像素宽高（WPF 单位）。</summary>
        private double _imgWidth;
        private double _imgHeight;
        /// <summary>PDF 页面实际尺寸（点）。</summary>
        private double _pdfWidth;
        /// <summary>
        /// Together with the image size, these give the scale factors for both coordinate
        /// conversions; each conversion returns all zeros while its divisors are not positive.
        /// </summary>
        private double _pdfHeight;

        /// <summary>
        /// Filled only by the confirm button: one item per drawn rectangle, ordered by page index
        /// and then by drawing order.
        /// </summary>
        public List<ManualRegionItem> ResultRegions { get; } = new();

        /// <summary>
        /// True only between a press inside the image and the matching release, leave or Escape; it
        /// is set and cleared together with _previewRect.
        /// </summary>
        private bool _isDrawing;
        private Point _drawStart;
        private Rectangle? _previewRect;
        /// <summary>
        /// Rectangles of the page now shown, in PDF points measured from the bottom-left;
        /// RedrawCanvas draws from this list only.
        /// </summary>
        private readonly List<(double left, double bottom, double width, double height)> _currentPageRects = new();
        /// <summary>
        /// Keyed by zero-based page index and kept across page changes; it is the only source for
        /// ResultRegions.
        /// </summary>
        private readonly Dictionary<int, List<(double left, double bottom, double width, double height)>> _allRects = new();

        public RedactDrawWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run after construction and before the window is used, since nothing is loaded until
        /// _pdfPath is set.
        /// </summary>
        public void Init(string pdfPath, int pageIndexZeroBased, int totalPages)
        {
            _pdfPath = pdfPath;
            _currentPageIndex = pageIndexZeroBased;
            _totalPages = totalPages;
            Title = $"绘制擦除区域 — 第 {pageIndexZeroBased + 1} / {totalPages} 页";
            LoadPage();
            // Runs even when LoadPage returned early, so the navigation text and buttons are still
            // set.
            UpdatePageNav();
        }

        private void LoadPage()
        {
            if (string.IsNullOrEmpty(_pdfPath)) return;

            var (pdfW, pdfH) = PdfService.GetPageSize(_pdfPath, _currentPageIndex);
            // A page without a positive size leaves the window unchanged.
            if (pdfW <= 0 || pdfH <= 0) return;
            _pdfWidth = pdfW;
            _pdfHeight = pdfH;

            // 使用较高分辨率渲染，确保缩略图足够清晰
            var src = PdfThumbnailService.RenderPage(_pdfPath, _currentPageIndex, 800, 1100);
            // Only a BitmapSource is accepted, because its pixel size becomes the display size.
            if (src is not BitmapSource bs) return;

            // The image and canvas both take the bitmap's pixel size as WPF units, so a mouse
            // position on the canvas is also a position on the image.
            _imgWidth = bs.PixelWidth;
            _imgHeight = bs.PixelHeight;
            PageImage.Source = src;
            PageImage.Width = _imgWidth;
            PageImage.Height = _imgHeight;
            DrawCanvas.Width = _imgWidth;
            DrawCanvas.Height = _imgHeight;

            // AddRange copies the saved entries into this separate list, so the dictionary's list
            // stays a distinct object.
            _currentPageRects.Clear();
            if (_allRects.TryGetValue(_currentPageIndex, out var existing))
                _currentPageRects.AddRange(existing);
            RedrawCanvas();
            UpdatePageNav();
        }

        private void UpdatePageNav()
        {
            PageNavText.Text = $"第 {_currentPageIndex + 1} / {_totalPages} 页";
            BtnPrev.IsEnabled = _currentPageIndex > 0;
            BtnNext.IsEnabled = _currentPageIndex < _totalPages - 1;
        }

        /// <summary>在 Canvas 上重建所有矩形预览。</summary>
        private void RedrawCanvas()
        {
            // Clearing removes every child, so all shapes are rebuilt from _currentPageRects each
            // time.
            DrawCanvas.Children.Clear();

            foreach (var (left, bottom, w, h) in _currentPageRects)
            {
                var (ix, iy, iw, ih) = PdfToImageRect(left, bottom, w, h);
                var rect = new Rectangle
                {
                    Width = iw,
                    Height = ih,
                    Fill = new SolidColorBrush(Color.FromArgb(120, 200, 80, 80)),
                    Stroke = new SolidColorBrush(Colors.DarkRed),
                    StrokeThickness = 1
                };
                Canvas.SetLeft(rect, ix);
                Canvas.SetTop(rect, iy);
                DrawCanvas.Children.Add(rect);
            }
        }

        /// <summary>PDF 矩形 → Canvas 图像坐标。</summary>
        private (double ix, double iy, double iw, double ih) PdfToImageRect(
            double leftPdf, double bottomPdf, double widthPdf, double heightPdf)
        {
            // Example: a 612×792 pt page rendered at 816×1056 gives a scale of 4/3; a rectangle
            // with left 72, bottom 72, width 144 and height 36 becomes ix 96, iy (792−108)×4/3 =
            // 912, iw 192, ih 48.
            if (_pdfWidth <= 0 || _pdfHeight <= 0) return (0, 0, 0, 0);
            var ix = leftPdf * _imgWidth / _pdfWidth;
            // PDF y grows upward from the bottom and canvas y grows downward from the top, so the
            // rectangle's top edge (bottom + height) is measured down from the page height.
            var iy = (_pdfHeight - (bottomPdf + heightPdf)) * _imgHeight / _pdfHeight;
            var iw = widthPdf * _imgWidth / _pdfWidth;
            var ih = heightPdf * _imgHeight / _pdfHeight;
            return (ix, iy, iw, ih);
        }

        /// <summary>Canvas 图像坐标 → PDF 矩形。</summary>
        private (double left, double bottom, double width, double height) ImageToPdfRect(
            double xImg, double yImg, double wImg, double hImg)
        {
            // Inverse of PdfToImageRect: with the same scale, 96, 912, 192, 48 gives top 684,
            // bottom 792 − (684 + 36) = 72, and so back to 72, 72, 144, 36.
            if (_imgWidth <= 0 || _imgHeight <= 0) return (0, 0, 0, 0);
            var left = xImg * _pdfWidth / _imgWidth;
            var top = yImg * _pdfHeight / _imgHeight;
            var bottom = _pdfHeight - (top + hImg * _pdfHeight / _imgHeight);
            var width = wImg * _pdfWidth / _imgWidth;
            var height = hImg * _pdfHeight / _imgHeight;
            return (left, bottom, width, height);
        }

        // ---------- 鼠标绘制 ----------

        private void DrawCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(DrawCanvas);
            // A press outside the image starts no drag.
            if (pos.X < 0 || pos.Y < 0 || pos.X > _imgWidth || pos.Y > _imgHeight) return;

            _isDrawing = true;
            _drawStart = pos;
            _previewRect = new Rectangle
            {
                Stroke = new SolidColorBrush(Colors.Red),
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(60, 255, 0, 0))
            };
            Canvas.SetLeft(_previewRect, pos.X);
            Canvas.SetTop(_previewRect, pos.Y);
            _previewRect.Width = 0;
            _previewRect.Height = 0;
            DrawCanvas.Children.Add(_previewRect);
            // Capture keeps the canvas receiving mouse move and release events for the rest of the
            // drag.
            DrawCanvas.CaptureMouse();
        }

        private void DrawCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDrawing || _previewRect == null) return;
            Point pos = e.GetPosition(DrawCanvas);
            // The rectangle is normalised so a drag in any direction has a positive size; for
            // example, a start at (100, 50) and a pointer at (40, 80) give x 40, y 50, w 60, h 30.
            var x = Math.Min(_drawStart.X, pos.X);
            var y = Math.Min(_drawStart.Y, pos.Y);
            var w = Math.Abs(pos.X - _drawStart.X);
            var h = Math.Abs(pos.Y - _drawStart.Y);
            // This 2-unit minimum affects only the preview, keeping it visible; the release
            // handler recomputes the real size.
            if (w < 2) w = 2;
            if (h < 2) h = 2;
            Canvas.SetLeft(_previewRect, x);
            Canvas.SetTop(_previewRect, y);
            _previewRect.Width = w;
            _previewRect.Height = h;
        }

        private void DrawCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDrawing || _previewRect == null) return;
            DrawCanvas.ReleaseMouseCapture();

            Point pos = e.GetPosition(DrawCanvas);
            var x = Math.Min(_drawStart.X, pos.X);
            var y = Math.Min(_drawStart.Y, pos.Y);
            var w = Math.Abs(pos.X - _drawStart.X);
            var h = Math.Abs(pos.Y - _drawStart.Y);

            // The preview is removed before saving; saved shapes come back only through
            // RedrawCanvas.
            DrawCanvas.Children.Remove(_previewRect);
            _previewRect = null;
            _isDrawing = false;

            // A drag under 3 units in either direction counts as a click: a 2.5 × 100 drag adds
            // nothing.
            if (w < 3 || h < 3) return;

            var (left, bottom, width, height) = ImageToPdfRect(x, y, w, h);
            // Stored twice: the current list for redrawing, and the dictionary so the shape
            // survives page changes and reaches ResultRegions.
            _currentPageRects.Add((left, bottom, width, height));
            if (!_allRects.ContainsKey(_currentPageIndex))
                _allRects[_currentPageIndex] = new List<(double, double, double, double)>();
            _allRects[_currentPageIndex].Add((left, bottom, width, height));
            RedrawCanvas();
        }

        private void DrawCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the canvas mid-drag cancels the rectangle without saving it.
            if (_isDrawing && _previewRect != null)
            {
                DrawCanvas.ReleaseMouseCapture();
                DrawCanvas.Children.Remove(_previewRect);
                _previewRect = null;
                _isDrawing = false;
            }
        }

        // ---------- 按钮事件 ----------

        private void BtnPrev_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the button's enabled check; LoadPage refreshes the navigation afterwards.
            if (_currentPageIndex <= 0) return;
            _currentPageIndex--;
            LoadPage();
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPageIndex >= _totalPages - 1) return;
            _currentPageIndex++;
            LoadPage();
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            ResultRegions.Clear();
            // Sorting by key groups the results by ascending page, whatever order the pages were
            // visited in.
            foreach (var (pageIdx, rects) in _allRects.OrderBy(x => x.Key))
            {
                foreach (var (left, bottom, w, h) in rects)
                {
                    ResultRegions.Add(new ManualRegionItem
                    {
                        PageIndex = pageIdx,
                        Left = left,
                        Bottom = bottom,
                        Width = w,
                        Height = h
                    });
                }
            }

            // With no rectangles on any page, the window stays open and shows a message instead.
            if (ResultRegions.Count == 0)
            {
                MessageBox.Show("请先在页面上拖拽绘制至少一个矩形区域。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // The first Escape cancels an active drag; only an Escape with no drag in progress
            // closes the window.
            if (e.Key == Key.Escape)
            {
                if (_isDrawing)
                {
                    // 放弃当前正在绘制的矩形
                    _isDrawing = false;
                    if (_previewRect != null)
                    {
                        DrawCanvas.Children.Remove(_previewRect);
                        _previewRect = null;
                    }
                    DrawCanvas.ReleaseMouseCapture();
                }
                else
                {
                    // 关闭窗口
                    Close();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Left && _currentPageIndex > 0)
            {
                _currentPageIndex--;
                LoadPage();
                e.Handled = true;
            }
            else if (e.Key == Key.Right && _currentPageIndex < _totalPages - 1)
            {
                _currentPageIndex++;
                LoadPage();
                e.Handled = true;
            }
        }
    }
}
