/*
 * Builds a small stacked-thumbnail preview for a drag: up to three page images are drawn as
 * bordered cards, each shifted further down and right, and a label shows how many more were left
 * out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MyAPP
{
    /// <summary>
    /// 拖拽时跟随鼠标的「多张缩略图堆叠」预览窗口：1 张显示 1 张，多张错开堆叠并带数量角标。
    /// </summary>
    public partial class DragPreviewWindow : Window
    {
        /// <summary>
        /// Pixels by which each later card is shifted right and down, so three visible cards span
        /// 12 extra pixels.
        /// </summary>
        private const int StackOffset = 6;
        private const int ThumbWidth = 40;
        private const int ThumbHeight = 54;
        private const int MaxVisible = 3;

        public DragPreviewWindow()
        {
            InitializeComponent();
        }

        /// <summary>设置要预览的缩略图列表，会生成堆叠层并显示数量角标（>3 时显示 +N）</summary>
        public void SetImages(IList<ImageSource> sources)
        {
            // Clearing first lets the same window be refilled on each call without layers piling
            // up.
            StackCanvas.Children.Clear();
            // Null or empty input leaves an empty canvas with the label hidden.
            if (sources == null || sources.Count == 0)
            {
                CountLabel.Visibility = Visibility.Collapsed;
                return;
            }

            int total = sources.Count;
            var list = sources.Take(MaxVisible).ToList();
            // Later cards are added later, so they draw on top of earlier ones.
            for (int i = 0; i < list.Count; i++)
            {
                var img = new Image
                {
                    Source = list[i],
                    Width = ThumbWidth,
                    Height = ThumbHeight,
                    Stretch = Stretch.Uniform
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Linear);
                var border = new Border
                {
                    Child = img,
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(2)
                };
                Canvas.SetLeft(border, i * StackOffset);
                Canvas.SetTop(border, i * StackOffset);
                StackCanvas.Children.Add(border);
            }

            if (total > MaxVisible)
            {
                // Example: 7 sources show 3 thumbnails and the label "+4".
                CountLabel.Text = $"+{total - MaxVisible}";
                CountLabel.Visibility = Visibility.Visible;
            }
            else
            {
                CountLabel.Visibility = Visibility.Collapsed;
            }
        }
    }
}
