/*
 * Handles the watermark tab's run and cancel buttons and opens the output folder in Explorer
 * afterwards. The run handler reads and checks the form, stopping with a message at the first
 * problem. It then builds text and/or image options and an optional zero-based page list, and
 * calls PdfWatermarkService.AddWatermark on a thread-pool task. The result is marshalled back
 * through the dispatcher to restore the controls and report. Run and cancel share _watermarkCts,
 * so cancel affects only the run started most recently.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using Microsoft.Win32;
using MyAPP;
using MyAPP.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MyAPP;

public partial class MainWindow : Window
{
    /// <summary>添加水印：执行</summary>
    private void WatermarkExecute_Click(object sender, RoutedEventArgs e)
    {
        var src = WatermarkSourcePath?.Text?.Trim();
        var outputPath = WatermarkOutputPath?.Text?.Trim();

        if (string.IsNullOrEmpty(src) || !File.Exists(src))
        {
            MessageBox.Show("请先选择有效的源 PDF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (string.IsNullOrEmpty(outputPath))
        {
            // An empty output box is first given a default and then read again; only if it is
            // still empty does the user get a message.
            UpdateWatermarkDefaultOutput();
            outputPath = WatermarkOutputPath?.Text?.Trim();
        }
        if (string.IsNullOrEmpty(outputPath))
        {
            MessageBox.Show("请选择或输入输出路径。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The three type flags are read independently, so a missing or unchecked radio set leaves
        // both option objects null, which the check further down reports.
        bool isText = WatermarkTypeText?.IsChecked == true;
        bool isImage = WatermarkTypeImage?.IsChecked == true;
        bool isBoth = WatermarkTypeBoth?.IsChecked == true;

        PdfWatermarkService.TextWatermarkOptions? textOpt = null;
        if (isText || isBoth)
        {
            var content = WatermarkTextContent?.Text ?? "";
            if (string.IsNullOrWhiteSpace(content))
            {
                MessageBox.Show("请输入文字水印内容。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            textOpt = new PdfWatermarkService.TextWatermarkOptions
            {
                Text = content,
                FontName = WatermarkFontName?.SelectedItem?.ToString() ?? "Microsoft YaHei",
                FontSizePt = double.TryParse(WatermarkFontSize?.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var fontSize) ? Math.Clamp(fontSize, 6, 200) : 48,
                Opacity = WatermarkTextOpacitySlider != null ? Math.Clamp(WatermarkTextOpacitySlider.Value / 100.0, 0, 1) : 0.4,
                RotationDegrees = _watermarkTextRotationDegrees,
                TileSpacingHorizontalPt = double.TryParse(WatermarkTextSpacingH?.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var textSpacingH) ? textSpacingH : 120,
                TileSpacingVerticalPt = double.TryParse(WatermarkTextSpacingV?.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var textSpacingV) ? textSpacingV : 120
            };
            // The selected colour item's Tag is expected as comma-separated bytes, e.g. "255,0,0"
            // sets R=255, G=0, B=0. Fewer than three parts or any value outside 0–255 leaves the
            // option's own default colour untouched.
            if (WatermarkTextColor?.SelectedItem is ComboBoxItem colorItem && colorItem.Tag?.ToString() is { } rgb)
            {
                var parts = rgb.Split(',');
                if (parts.Length >= 3 && byte.TryParse(parts[0], out var r) && byte.TryParse(parts[1], out var g) && byte.TryParse(parts[2], out var b))
                {
                    textOpt.R = r;
                    textOpt.G = g;
                    textOpt.B = b;
                }
            }
            // A missing position box counts as index 0. The custom offsets are copied only in
            // Custom mode; other modes ignore the stored values.
            var (posMode, gridPosition) = GetPositionFromIndex(WatermarkTextPosition?.SelectedIndex ?? 0);
            textOpt.PositionMode = posMode;
            textOpt.NineGridPosition = gridPosition;
            if (posMode == PdfWatermarkService.PositionMode.Custom)
            {
                textOpt.CustomLeftPt = _watermarkCustomTextLeftPt;
                textOpt.CustomBottomPt = _watermarkCustomTextBottomPt;
            }
        }

        PdfWatermarkService.ImageWatermarkOptions? imageOpt = null;
        if (isImage || isBoth)
        {
            var imgPath = WatermarkImagePath?.Text?.Trim();
            if (string.IsNullOrEmpty(imgPath) || !File.Exists(imgPath))
            {
                MessageBox.Show("请选择有效的图片文件（PNG、JPG、JPEG）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            imageOpt = new PdfWatermarkService.ImageWatermarkOptions
            {
                ImagePath = imgPath,
                MaxWidthPt = 0,
                MaxHeightPt = 0,
                Opacity = WatermarkImageOpacitySlider != null ? Math.Clamp(WatermarkImageOpacitySlider.Value / 100.0, 0, 1) : 0.5,
                RotationDegrees = _watermarkImageRotationDegrees,
                TileSpacingHorizontalPt = double.TryParse(WatermarkImageSpacingH?.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var imageSpacingH) ? imageSpacingH : 80,
                TileSpacingVerticalPt = double.TryParse(WatermarkImageSpacingV?.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var imageSpacingV) ? imageSpacingV : 80
            };
            var (posMode, gridPosition) = GetPositionFromIndex(WatermarkImagePosition?.SelectedIndex ?? 0);
            imageOpt.PositionMode = posMode;
            imageOpt.NineGridPosition = gridPosition;
            if (posMode == PdfWatermarkService.PositionMode.Custom)
            {
                imageOpt.CustomLeftPt = _watermarkCustomImageLeftPt;
                imageOpt.CustomBottomPt = _watermarkCustomImageBottomPt;
                // The custom box size is kept in preview pixels and scaled to page points per
                // axis. For example, 150 px on a 300 px wide preview of a 595 pt page gives 297.5
                // pt. Without a positive width and height, no custom size is set.
                if (_watermarkCustomImageWidthPx > 0 && _watermarkCustomImageHeightPx > 0)
                {
                    imageOpt.CustomWidthPt = _watermarkCustomImageWidthPx * _watermarkPreviewPageWidthPt / _watermarkPreviewW;
                    imageOpt.CustomHeightPt = _watermarkCustomImageHeightPx * _watermarkPreviewPageHeightPt / _watermarkPreviewH;
                }
            }
        }

        if (textOpt == null && imageOpt == null)
        {
            MessageBox.Show("请至少选择「仅文字」或「仅图片」或「文字+图片」并填写内容。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IReadOnlyList<int>? pageIndices = null;
        if (WatermarkPageRange?.IsChecked == true && !string.IsNullOrWhiteSpace(WatermarkPageRangeText?.Text))
        {
            var range = WatermarkPageRangeText.Text.Trim();
            // The range parser's page numbers are shifted down by one to zero-based indices, so
            // pages 2 and 3 become 1 and 2. An empty result is rejected rather than passed on,
            // because a null list (box unchecked or blank) is what means all pages.
            pageIndices = PdfService.GetPageIndicesFromRange(range).Select(i => i - 1).ToList();
            if (pageIndices.Count == 0)
            {
                MessageBox.Show("指定的页码范围无效，请检查后重试。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // The button is disabled before the background task starts, so a second click cannot start
        // an overlapping run. Only the dispatcher callback below enables it again.
        WatermarkExecuteButton.IsEnabled = false;
        WatermarkCancelButton.Visibility = Visibility.Visible;
        WatermarkProgressBar.Visibility = Visibility.Visible;
        WatermarkProgressBar.IsIndeterminate = false;
        WatermarkProgressBar.Maximum = 100;
        WatermarkProgressBar.Value = 0;
        WatermarkStatusText.Text = "正在添加水印…";
        // A fresh token source is created for each run and replaces the field, so the cancel
        // button targets this run.
        _watermarkCts = new CancellationTokenSource();

        var options = new PdfWatermarkService.WatermarkOptions
        {
            TextWatermark = textOpt,
            ImageWatermark = imageOpt,
            PageIndices = pageIndices,
            Opacity = 0.4
        };

        var token = _watermarkCts.Token;

        // The task is not awaited; the handler returns at once and the UI stays responsive while
        // the PDF is written.
        _ = Task.Run(() =>
        {
            var ok = PdfWatermarkService.AddWatermark(src, outputPath, options, token);
            // WPF controls may only be touched on the UI thread, so all resetting and reporting is
            // invoked through the application dispatcher. If Application.Current is null, nothing
            // is reset.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                WatermarkExecuteButton.IsEnabled = true;
                WatermarkCancelButton.Visibility = Visibility.Collapsed;
                WatermarkProgressBar.Visibility = Visibility.Collapsed;
                // A false result covers both failure and cancellation, and the user sees one
                // combined message for them.
                if (ok)
                {
                    WatermarkStatusText.Text = $"已生成：{outputPath}";
                    if (MessageBox.Show("水印已添加成功。是否打开输出文件夹？", "完成", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // A bare file name has no directory part, and then Explorer is not opened.
                        var dir = Path.GetDirectoryName(outputPath);
                        if (!string.IsNullOrEmpty(dir)) OpenFolderInExplorer(dir);
                    }
                }
                else
                {
                    WatermarkStatusText.Text = "添加水印失败或已取消。";
                    MessageBox.Show("添加水印失败或已取消。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });
        });
    }

    /// <summary>取消水印</summary>
    private void WatermarkCancel_Click(object sender, RoutedEventArgs e)
    {
        // Before the first run the field is null and the click does nothing. Cancelling only
        // signals the token; whether and when the work stops depends on AddWatermark observing it.
        _watermarkCts?.Cancel();
    }

    /// <summary>用资源管理器打开文件夹；启动失败时忽略。</summary>
    private static void OpenFolderInExplorer(string dir)
    {
        // The folder is wrapped in quotes so a path containing spaces reaches Explorer as a single
        // argument.
        try { System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
    }

}
