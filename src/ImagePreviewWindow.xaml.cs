/*
 * Shows a page image in a zoomable window. With the PDF-aware constructor it also pages through
 * the document, rendering each newly chosen page on a worker thread, and when given the extract
 * list it mirrors and edits each page's selected flag through a checkbox and the space key. The
 * current page index is the shared state: navigation sets it, and it decides both which list item
 * the checkbox reflects and whether a finished render may still replace the image.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MyAPP.Models;
using MyAPP.Services;

namespace MyAPP
{
    public partial class ImagePreviewWindow : Window
    {
        private const double ZoomMin = 0.25;
        private const double ZoomMax = 4.0;
        /// <summary>
        /// Each wheel event multiplies or divides the scale by this step; from 1.0, four steps up
        /// give about 1.46.
        /// </summary>
        private const double ZoomStep = 1.1;

        /// <summary>
        /// Set only by the PDF constructor; while it is null, GoToPage does nothing, so the
        /// image-only window never changes page.
        /// </summary>
        private string? _pdfPath;
        private int _currentPageIndex;
        private int _totalPages;
        private ObservableCollection<ExtractPreviewItem>? _selectionSource;

        public ImagePreviewWindow(ImageSource source, string title = "页面预览")
        {
            InitializeComponent();
            Title = title;
            PreviewImage.Source = source;
            Focusable = true;
            Loaded += (_, _) => Focus();
        }

        /// <summary>PDF 多页预览：支持上一页/下一页与页码显示</summary>
        /// <param name="selectionSource">若传入（提取 PDF 时），预览中可显示当前页是否勾选，与左侧列表同步</param>
        public ImagePreviewWindow(ImageSource initialSource, string title, string pdfPath, int pageIndexZeroBased, int totalPages, ObservableCollection<ExtractPreviewItem>? selectionSource = null)
        {
            InitializeComponent();
            Title = title;
            _pdfPath = pdfPath;
            _currentPageIndex = pageIndexZeroBased;
            _totalPages = totalPages;
            _selectionSource = selectionSource;
            PreviewImage.Source = initialSource;
            Focusable = true;
            Loaded += (_, _) => Focus();

            // Navigation is shown for multi-page files, and also for a single page when a
            // selection list is given, where the text reads page 1 of 1.
            if (_totalPages > 1 || _selectionSource != null)
            {
                PageNavPanel.Visibility = Visibility.Visible;
                UpdatePageNav();
            }
            if (_selectionSource != null)
            {
                SelectionCheckBox.Visibility = Visibility.Visible;
                UpdateSelectionCheckBox();
            }
        }

        private ExtractPreviewItem? GetCurrentPageItem()
        {
            if (_selectionSource == null) return null;
            // Items are matched by their page index in the file and the first match wins; a page
            // with no item leaves the checkbox untouched.
            return _selectionSource.FirstOrDefault(x => x.PageIndexInFile == _currentPageIndex);
        }

        private void UpdateSelectionCheckBox()
        {
            var item = GetCurrentPageItem();
            if (item == null) return;
            SelectionCheckBox.IsChecked = item.IsSelected;
        }

        private void SelectionCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var item = GetCurrentPageItem();
            if (item == null) return;
            item.IsSelected = SelectionCheckBox.IsChecked == true;
        }

        private void UpdatePageNav()
        {
            PageNavText.Text = $"第 {_currentPageIndex + 1} / {_totalPages} 页";
            BtnPrev.IsEnabled = _currentPageIndex > 0;
            // Example: with 5 pages, index 4 shows page 5 of 5 and disables Next.
            BtnNext.IsEnabled = _currentPageIndex < _totalPages - 1;
            if (_selectionSource != null)
                UpdateSelectionCheckBox();
        }

        private void BtnPrev_Click(object? sender, RoutedEventArgs e)
        {
            if (_currentPageIndex <= 0) return;
            GoToPage(_currentPageIndex - 1);
        }

        private void BtnNext_Click(object? sender, RoutedEventArgs e)
        {
            if (_currentPageIndex >= _totalPages - 1) return;
            GoToPage(_currentPageIndex + 1);
        }

        /// <summary>
        /// Index and nav update at once; the large render runs off the UI thread and its image is
        /// swapped in afterwards, unless another page has been chosen meanwhile.
        /// </summary>
        private void GoToPage(int pageIndexZeroBased)
        {
            if (string.IsNullOrEmpty(_pdfPath) || pageIndexZeroBased < 0 || pageIndexZeroBased >= _totalPages) return;
            _currentPageIndex = pageIndexZeroBased;
            UpdatePageNav();
            // The dispatcher is captured on the UI thread so the worker can post the result back
            // to it.
            var dispatcher = Dispatcher;
            // Until the render arrives the previous page's image stays visible while the page text
            // already shows the new number; a null render leaves that image in place.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var large = PdfThumbnailService.RenderPageLarge(_pdfPath, pageIndexZeroBased);
                    if (large == null) return;
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { if (_currentPageIndex == pageIndexZeroBased) PreviewImage.Source = large; }
                        catch { }
                    }));
                }
                catch { }
            });
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                return;
            }
            // Space toggles the current page's selected flag and the checkbox together; if the
            // page has no item the key is left unhandled, but arrow handling is still skipped.
            if (e.Key == Key.Space && _selectionSource != null)
            {
                var item = GetCurrentPageItem();
                if (item != null)
                {
                    item.IsSelected = !item.IsSelected;
                    SelectionCheckBox.IsChecked = item.IsSelected;
                    e.Handled = true;
                }
                return;
            }
            // Arrow keys need at least two pages.
            if (_totalPages <= 1) return;
            if (e.Key == Key.Left && _currentPageIndex > 0)
            {
                GoToPage(_currentPageIndex - 1);
                return;
            }
            if (e.Key == Key.Right && _currentPageIndex < _totalPages - 1)
            {
                GoToPage(_currentPageIndex + 1);
                return;
            }
        }

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A zero delta is ignored; otherwise both axes get the same factor and limits, so the
            // aspect ratio holds.
            if (e.Delta == 0) return;
            var factor = e.Delta > 0 ? ZoomStep : 1.0 / ZoomStep;
            var newScaleX = ZoomTransform.ScaleX * factor;
            var newScaleY = ZoomTransform.ScaleY * factor;
            newScaleX = Math.Clamp(newScaleX, ZoomMin, ZoomMax);
            newScaleY = Math.Clamp(newScaleY, ZoomMin, ZoomMax);
            ZoomTransform.ScaleX = newScaleX;
            ZoomTransform.ScaleY = newScaleY;
            // Marking the event handled stops the wheel event from going on to other elements.
            e.Handled = true;
        }
    }
}
