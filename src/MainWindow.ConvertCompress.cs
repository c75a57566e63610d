/*
 * These are the event handlers for four tool panels of the main window: page adjustment, PDF
 * conversion, compression, and password output setup. Page adjustment edits the shared
 * `_fileAdjustPages` list in place (delete, rotate) and then writes it out through
 * `PdfService.MergeWithPageOptions`, either over the source or to a new file. Conversion reads the
 * format tag from the selected combo item and uses it both to build a default output path and to
 * pick a `PdfConvertService` method. Compression runs on a worker thread with a cancellation
 * source kept in `_compressCts`, and every outcome restores the busy controls through the
 * `Dispatcher`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using MyAPP.Models;
using MyAPP.Services;

namespace MyAPP
{
    public partial class MainWindow : Window
    {
        // ---------- 文件调整：删除 / 旋转 ----------
        private void FileAdjustContextDelete_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied with `ToList` before anything is removed, because removing
            // items from `_fileAdjustPages` while the `Where` query is still enumerating it would
            // change the collection mid-iteration.
            var toRemove = _fileAdjustPages.Where(x => x.IsSelected).ToList();
            if (toRemove.Count == 0)
            {
                // Delete with nothing selected shows a hint, while the rotate handlers below just
                // return silently.
                MessageBox.Show("请先选择要删除的页面。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            foreach (var p in toRemove)
                _fileAdjustPages.Remove(p);
            SetStatus($"已删除 {toRemove.Count} 页，剩余 {_fileAdjustPages.Count} 页");
        }

        private void FileAdjustContextRotateLeft_Click(object sender, RoutedEventArgs e)
        {
            var selected = _fileAdjustPages.Where(x => x.IsSelected).ToList();
            // With no selection nothing happens and no message is shown.
            if (selected.Count == 0) return;
            foreach (var p in selected)
                p.Rotation = (p.Rotation + 270) % 360;
            SetStatus($"已向左旋转 {selected.Count} 页");
        }

        private void FileAdjustContextRotateRight_Click(object sender, RoutedEventArgs e)
        {
            var selected = _fileAdjustPages.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0) return;
            foreach (var p in selected)
                p.Rotation = (p.Rotation + 90) % 360;
            SetStatus($"已向右旋转 {selected.Count} 页");
        }

        private void FileAdjustPreview_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the Delete key is acted on, so all other keys pass through to the preview
            // control.
            if (e.Key != Key.Delete) return;
            var toRemove = _fileAdjustPages.Where(x => x.IsSelected).ToList();
            if (toRemove.Count == 0) return;
            // `Handled` is set only when pages are actually removed, so a Delete press with no
            // selection still reaches other handlers.
            e.Handled = true;
            foreach (var p in toRemove)
                _fileAdjustPages.Remove(p);
            SetStatus($"已删除 {toRemove.Count} 页，剩余 {_fileAdjustPages.Count} 页");
        }

        private void FileAdjustSave_Click(object sender, RoutedEventArgs e)
        {
            // Save writes back to the same path shown in the source box, replacing the original
            // file.
            var path = FileAdjustSourcePath.Text?.Trim();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                MessageBox.Show("请先选择有效的 PDF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_fileAdjustPages.Count == 0)
            {
                MessageBox.Show("没有页面可保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Each tuple records a page's own source file, its page index in that file, and its
            // rotation. The list order becomes the page order of the written PDF.
            var spec = _fileAdjustPages.Select(p => (p.FullPath, p.PageIndexInFile, p.Rotation)).ToList();
            try
            {
                // The renumbering loop after this call runs only if it returns normally, so a
                // thrown exception leaves every `PageIndexInFile` unchanged.
                PdfService.MergeWithPageOptions(path, spec);
                // The file now holds the pages in list order, so each item's index is its position.
                for (int i = 0; i < _fileAdjustPages.Count; i++) _fileAdjustPages[i].PageIndexInFile = i;
                SetStatus("已保存到原文件：" + path);
                MessageBox.Show("已保存到原文件。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("保存失败");
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void FileAdjustSaveAs_Click(object sender, RoutedEventArgs e)
        {
            var path = FileAdjustSourcePath.Text?.Trim();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                MessageBox.Show("请先选择有效的 PDF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_fileAdjustPages.Count == 0)
            {
                MessageBox.Show("没有页面可保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The dialog opens in the source file's folder with the source file name already
            // filled in.
            var dir = Path.GetDirectoryName(path) ?? "";
            var name = Path.GetFileName(path);
            var dlg = new SaveFileDialog
            {
                Filter = "PDF 文件|*.pdf|所有文件|*.*",
                FileName = name,
                InitialDirectory = dir,
                Title = "另存为（不影响源文件）"
            };
            if (dlg.ShowDialog() != true) return;
            var savePath = dlg.FileName;
            // Unlike Save, the page indexes are not renumbered after writing, because the items
            // still point at the unchanged source file.
            var spec = _fileAdjustPages.Select(p => (p.FullPath, p.PageIndexInFile, p.Rotation)).ToList();
            try
            {
                PdfService.MergeWithPageOptions(savePath, spec);
                SetStatus("已另存为：" + savePath);
                MessageBox.Show("另存为完成。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("另存为失败");
                MessageBox.Show("另存为失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---------- 转换 ----------
        private void ConvertFormatCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null checks let this handler run safely when the combo raises `SelectionChanged`
            // before the path boxes exist, which can happen while the window is still loading.
            if (ConvertSourcePath?.Text != null && ConvertOutputPath != null)
                UpdateConvertDefaultOutput();
        }

        private void ConvertBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "PDF 文件|*.pdf|所有文件|*.*",
                Title = "选择要转换的 PDF 文件"
            };
            if (dlg.ShowDialog() != true) return;
            ConvertSourcePath.Text = dlg.FileName;
            // Choosing a source always replaces whatever output path was there with the default
            // for the current format.
            UpdateConvertDefaultOutput();
        }

        private void ConvertOutputBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The format is the `Tag` string of the selected `ComboBoxItem`. If nothing is
            // selected or the tag is not a string, it falls back to "docx".
            // `UpdateConvertDefaultOutput` and `ConvertExecute_Click` use the same rule.
            var format = (ConvertFormatCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "docx";
            // The four image formats target a folder, and every other format targets a single
            // file, so each kind gets a different dialog.
            bool isImageOutput = format == "png" || format == "jpg" || format == "bmp" || format == "tiff";

            if (isImageOutput)
            {
                var folderDlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "选择图片输出文件夹",
                    UseDescriptionForTitle = true
                };
                var src = ConvertSourcePath.Text?.Trim();
                if (!string.IsNullOrEmpty(src) && File.Exists(src))
                    folderDlg.InitialDirectory = Path.GetDirectoryName(src) ?? "";
                if (folderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    ConvertOutputPath.Text = folderDlg.SelectedPath;
            }
            else
            {
                // Any tag outside the four document formats is treated as docx, so the extension
                // and the filter always match.
                var ext = format switch { "docx" => "docx", "xlsx" => "xlsx", "txt" => "txt", "html" => "html", _ => "docx" };
                var filter = ext switch { "docx" => "Word 文档|*.docx|所有文件|*.*", "xlsx" => "Excel 工作簿|*.xlsx|所有文件|*.*", "txt" => "文本文件|*.txt|所有文件|*.*", "html" => "网页|*.html;*.htm|所有文件|*.*", _ => "所有文件|*.*" };
                var saveDlg = new SaveFileDialog { Filter = filter, DefaultExt = ext, Title = "选择输出文件" };
                var src = ConvertSourcePath.Text?.Trim();
                if (!string.IsNullOrEmpty(src) && File.Exists(src))
                {
                    saveDlg.InitialDirectory = Path.GetDirectoryName(src) ?? "";
                    // The suggested name keeps the source's base name with the new extension, for
                    // example report.pdf becomes report.docx.
                    saveDlg.FileName = Path.GetFileNameWithoutExtension(src) + "." + ext;
                }
                if (saveDlg.ShowDialog() != true) return;
                ConvertOutputPath.Text = saveDlg.FileName;
            }
        }

        private void UpdateConvertDefaultOutput()
        {
            var src = ConvertSourcePath.Text?.Trim();
            // If the source is missing or does not exist, the output box is left as it is.
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) return;
            var dir = Path.GetDirectoryName(src) ?? "";
            var baseName = Path.GetFileNameWithoutExtension(src);
            var format = (ConvertFormatCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "docx";
            bool isImageOutput = format == "png" || format == "jpg" || format == "bmp" || format == "tiff";
            // For an image format the output is the source's own folder; otherwise it is the
            // source base name plus the format tag, for example report.pdf with xlsx gives
            // report.xlsx beside it.
            if (isImageOutput)
                ConvertOutputPath.Text = dir;
            else
                ConvertOutputPath.Text = Path.Combine(dir, baseName + "." + format);
        }

        private void ConvertExecute_Click(object sender, RoutedEventArgs e)
        {
            var src = ConvertSourcePath.Text?.Trim();
            if (string.IsNullOrEmpty(src) || !File.Exists(src))
            {
                MessageBox.Show("请先选择有效的 PDF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var output = ConvertOutputPath.Text?.Trim();
            var format = (ConvertFormatCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "docx";
            // An empty output box is filled with the default and read back. If the source is valid
            // this yields a path, and the check below catches the case where it does not.
            if (string.IsNullOrEmpty(output))
            {
                UpdateConvertDefaultOutput();
                output = ConvertOutputPath.Text?.Trim();
            }
            if (string.IsNullOrEmpty(output))
            {
                MessageBox.Show("请选择或输入输出路径。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            bool isImageOutput = format == "png" || format == "jpg" || format == "bmp" || format == "tiff";

            // Image output needs the folder itself to exist, so it is created here. A creation
            // failure stops the run before anything is converted.
            if (isImageOutput && !Directory.Exists(output))
            {
                try { Directory.CreateDirectory(output); }
                catch (Exception ex)
                {
                    MessageBox.Show("无法创建输出目录：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            if (!isImageOutput)
            {
                var parentDir = Path.GetDirectoryName(output) ?? "";
                // A bare file name has no parent folder (`parentDir` is empty), so nothing is
                // created and the file lands relative to the current directory.
                if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                {
                    try { Directory.CreateDirectory(parentDir); }
                    catch (Exception ex)
                    {
                        MessageBox.Show("无法创建输出目录：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }

            // The conversion calls below run on the UI thread, so the window does not respond
            // until they return.
            SetStatus("正在转换…");
            try
            {
                switch (format)
                {
                    case "txt":
                        PdfConvertService.ToTxt(src, output);
                        break;
                    case "docx":
                        PdfConvertService.ToDocx(src, output);
                        break;
                    case "xlsx":
                        PdfConvertService.ToXlsx(src, output);
                        break;
                    case "png":
                        PdfConvertService.ToImages(src, output, "png");
                        break;
                    case "jpg":
                        PdfConvertService.ToImages(src, output, "jpg");
                        break;
                    case "bmp":
                        PdfConvertService.ToImages(src, output, "bmp");
                        break;
                    case "tiff":
                        PdfConvertService.ToImages(src, output, "tiff");
                        break;
                    case "html":
                        PdfConvertService.ToHtml(src, output, true);
                        break;
                    // A tag outside the handled list returns here, after its own message, before
                    // the success message is shown.
                    default:
                        SetStatus("未支持的格式");
                        MessageBox.Show("未支持的输出格式。", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                }
                SetStatus("转换完成");
                MessageBox.Show("转换完成。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SetStatus("转换失败");
                MessageBox.Show("转换失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---------- 压缩 ----------
        private void CompressBrowseSource_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "PDF 文件|*.pdf|所有文件|*.*",
                Title = "选择要压缩的 PDF 文件"
            };
            if (dlg.ShowDialog() != true) return;
            CompressSourcePath.Text = dlg.FileName;
            var dir = Path.GetDirectoryName(dlg.FileName) ?? "";
            var baseName = Path.GetFileNameWithoutExtension(dlg.FileName);
            // Choosing a source always resets the output to a "_压缩" copy beside it, for example
            // report.pdf becomes report_压缩.pdf.
            CompressOutputPath.Text = Path.Combine(dir, baseName + "_压缩.pdf");
            // The page count is read right away, on the UI thread, only to show it in the status
            // bar.
            var count = PdfService.GetPageCount(dlg.FileName);
            SetStatus($"已选：{dlg.FileName}，共 {count} 页");
        }

        private void CompressOutputBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "PDF 文件|*.pdf|所有文件|*.*",
                FileName = Path.GetFileName(CompressOutputPath.Text ?? "压缩.pdf"),
                InitialDirectory = Path.GetDirectoryName(CompressOutputPath.Text ?? "") ?? "",
                Title = "选择压缩后的 PDF 保存位置"
            };
            if (dlg.ShowDialog() != true) return;
            CompressOutputPath.Text = dlg.FileName;
        }

        private void CompressExecute_Click(object sender, RoutedEventArgs e)
        {
            var src = CompressSourcePath.Text?.Trim();
            var output = CompressOutputPath.Text?.Trim();
            if (string.IsNullOrEmpty(src) || !File.Exists(src))
            {
                MessageBox.Show("请先选择有效的源 PDF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // An empty output box gets the same default name as the source browse handler, and the
            // box is updated to show it.
            if (string.IsNullOrEmpty(output))
            {
                var dir = Path.GetDirectoryName(src) ?? "";
                var baseName = Path.GetFileNameWithoutExtension(src);
                output = Path.Combine(dir, baseName + "_压缩.pdf");
                CompressOutputPath.Text = output;
            }

            // Deep mode depends on a Ghostscript executable. Its path is checked before any
            // control changes, so an early return leaves nothing to undo.
            bool isDeep = CompressModeDeep.IsChecked == true;
            if (isDeep && string.IsNullOrEmpty(PdfCompressService.ResolveGhostscriptPath()))
            {
                MessageBox.Show("未找到内嵌 Ghostscript。请将 Ghostscript 便携版置于程序目录下 Ghostscript\\bin\\gswin64c.exe。",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The start button stays disabled until one of the three outcome branches below runs,
            // which prevents a second compression starting from this button meanwhile.
            CompressStartButton.IsEnabled = false;
            CompressCancelButton.Visibility = Visibility.Visible;
            CompressProgressBar.Visibility = Visibility.Visible;
            CompressProgressBar.IsIndeterminate = true;
            CompressStatusText.Text = "正在压缩…";
            // A fresh token source is created for each run and stored in the field, so
            // `CompressCancel_Click` signals the current run.
            _compressCts = new System.Threading.CancellationTokenSource();
            var token = _compressCts.Token;
            // A file already at the output path (possibly the source itself) is not a leftover of
            // this run, so a failed or cancelled run leaves it alone.
            bool outputExisted = File.Exists(output);

            // `Progress` is created here on the UI thread and captures its synchronization
            // context, so the callback can set the status text directly. Only deep mode is given
            // this reporter; standard mode gets just the token.
            var progress = new Progress<PdfCompressService.CompressProgress>(p =>
            {
                CompressStatusText.Text = p.Message;
            });

            // Task.Run is not given the token, so the body always runs: a Cancel that lands
            // before it starts still ends in the OperationCanceledException handler below.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    if (isDeep)
                        PdfCompressService.CompressDeep(src, output, progress, token);
                    else
                        PdfCompressService.CompressStandard(src, output, token);

                    // `Dispatcher.Invoke` runs the UI updates on the UI thread and blocks the
                    // worker until they finish, including the time the message box stays open.
                    Dispatcher.Invoke(() =>
                    {
                        CompressStartButton.IsEnabled = true;
                        CompressCancelButton.Visibility = Visibility.Collapsed;
                        CompressProgressBar.Visibility = Visibility.Collapsed;
                        CompressStatusText.Text = "";
                        SetStatus("压缩完成：" + output);
                        var result = MessageBox.Show("压缩完成。\n\n保存位置：" + output + "\n\n是否打开所在文件夹？",
                            "成功", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        if (result == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // The /select switch opens Explorer with the output file
                                // highlighted. A failure to start Explorer is ignored, because the
                                // compression itself has already succeeded.
                                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + output + "\"");
                            }
                            catch { }
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // A cancelled or failed run can leave a partial output file behind, so a new
                    // one is deleted best-effort. A deletion error is swallowed so the UI reset
                    // below still happens.
                    try { if (!outputExisted && File.Exists(output)) File.Delete(output); } catch { }
                    Dispatcher.Invoke(() =>
                    {
                        CompressStartButton.IsEnabled = true;
                        CompressCancelButton.Visibility = Visibility.Collapsed;
                        CompressProgressBar.Visibility = Visibility.Collapsed;
                        CompressStatusText.Text = "";
                        SetStatus("已取消压缩");
                        MessageBox.Show("已取消压缩。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }
                catch (Exception ex)
                {
                    // A general failure gets the same cleanup of a newly created output file and
                    // the same UI reset as a cancel, but with the error message shown.
                    try { if (!outputExisted && File.Exists(output)) File.Delete(output); } catch { }
                    Dispatcher.Invoke(() =>
                    {
                        CompressStartButton.IsEnabled = true;
                        CompressCancelButton.Visibility = Visibility.Collapsed;
                        CompressProgressBar.Visibility = Visibility.Collapsed;
                        CompressStatusText.Text = "";
                        SetStatus("压缩失败");
                        MessageBox.Show("压缩失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
            });
        }

        private void CompressCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only signals the token. The run stops when the compression service observes
            // it, which then leads to the `OperationCanceledException` branch. The `?.` makes a
            // click before any run has started do nothing.
            _compressCts?.Cancel();
        }

        // ---------- 密码 ----------
        private void PasswordMode_Changed(object sender, RoutedEventArgs e)
        {
            // Each control is null-checked because this handler can fire from a radio button's
            // initial check before the other controls have been created.
            var isSet = PasswordModeSet?.IsChecked == true;
            var isChange = PasswordModeChange?.IsChecked == true;
            if (PasswordSetFields != null)
                PasswordSetFields.Visibility = isSet ? Visibility.Visible : Visibility.Collapsed;
            if (PasswordChangeFields != null)
                PasswordChangeFields.Visibility = isChange ? Visibility.Visible : Visibility.Collapsed;
            if (PasswordRemoveFields != null)
                PasswordRemoveFields.Visibility = PasswordModeRemove?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Changing the mode also refreshes the default output name, since the suffix depends
            // on the mode.
            UpdatePasswordDefaultOutput();
        }

        private void UpdatePasswordDefaultOutput()
        {
            var src = PasswordSourcePath?.Text?.Trim();
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) return;
            var dir = Path.GetDirectoryName(src) ?? "";
            var baseName = Path.GetFileNameWithoutExtension(src);
            // Remove mode gets the "_已解密" suffix, and Set and Change both get "_加密", for example
            // report.pdf becomes report_加密.pdf.
            if (PasswordModeRemove?.IsChecked == true)
                PasswordOutputPath.Text = Path.Combine(dir, baseName + "_已解密.pdf");
            else
                PasswordOutputPath.Text = Path.Combine(dir, baseName + "_加密.pdf");
        }

        private void PasswordBrowseSource_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "PDF 文件|*.pdf|所有文件|*.*",
                Title = "选择 PDF 文件"
            };
            if (dlg.ShowDialog() != true) return;
            PasswordSourcePath.Text = dlg.FileName;
            UpdatePasswordDefaultOutput();
            SetStatus("已选：" + dlg.FileName);
        }

        private void PasswordOutputBrowse_Click(object sender, RoutedEventArgs e)
        {
            // A null output box falls back to the default name "输出.pdf", and an empty directory
            // lets the dialog choose its own start folder.
            var name = Path.GetFileName(PasswordOutputPath?.Text ?? "输出.pdf");
            var dir = Path.GetDirectoryName(PasswordOutputPath?.Text ?? "") ?? "";
            var dlg = new SaveFileDialog
            {
                Filter = "PDF 文件|*.pdf|所有文件|*.*",
                FileName = name,
                InitialDirectory = dir,
                Title = "选择输出 PDF 保存位置"
            };
            if (dlg.ShowDialog() != true) return;
            if (PasswordOutputPath != null)
                PasswordOutputPath.Text = dlg.FileName;
        }
    }
}
