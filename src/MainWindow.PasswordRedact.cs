/*
 * Code-behind handlers for three tool panels of the main window: PDF passwords, redaction of
 * sensitive data, and watermark controls. The password handler checks paths and the fields of the
 * chosen mode, then makes one synchronous call into PdfPasswordService. Redaction has three steps.
 * Detect fills _redactMatches, the draw window adds entries to _redactManualRegions, and Execute
 * passes the selected entries of both lists to SensitiveEraseService.Erase on a worker task.
 * Progress and the outcome are marshalled back through the Dispatcher, and cancellation goes
 * through the shared _redactCts. The watermark part fills the option combos and wires them so each
 * change refreshes the preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.IO.Compression;
using System.Windows.Controls;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelSheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using ExcelRow = DocumentFormat.OpenXml.Spreadsheet.Row;
using ExcelCell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using ExcelColumn = DocumentFormat.OpenXml.Spreadsheet.Column;
using ExcelColumns = DocumentFormat.OpenXml.Spreadsheet.Columns;
using ExcelHorizontalAlignmentValues = DocumentFormat.OpenXml.Spreadsheet.HorizontalAlignmentValues;
using ExcelSheetDimension = DocumentFormat.OpenXml.Spreadsheet.SheetDimension;
using ExcelSheetFormatProperties = DocumentFormat.OpenXml.Spreadsheet.SheetFormatProperties;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Security;
using PdfSharp.Pdf.IO;
using MyAPP.Models;
using MyAPP.Services;

namespace MyAPP;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks the source and output paths first, then dispatches on the mode radio buttons: set,
    /// change, or, when neither is checked, remove. Any exception from the service lands in the
    /// outer catch and is shown as a failure.
    /// </summary>
    private void PasswordExecute_Click(object sender, RoutedEventArgs e)
    {
        var src = PasswordSourcePath?.Text?.Trim();
        var outPath = PasswordOutputPath?.Text?.Trim();
        if (string.IsNullOrEmpty(src) || !File.Exists(src))
        {
            MessageBox.Show("请先选择有效的源 PDF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // An empty output box is filled from the source path by UpdatePasswordDefaultOutput. The
        // text is then read again, and if it is still empty the next check stops the run.
        if (string.IsNullOrEmpty(outPath))
        {
            UpdatePasswordDefaultOutput();
            outPath = PasswordOutputPath?.Text?.Trim();
        }
        if (string.IsNullOrEmpty(outPath))
        {
            MessageBox.Show("请选择或输入输出路径。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            if (PasswordModeSet?.IsChecked == true)
            {
                // A missing control reads as an empty string, so it fails the empty-password
                // checks below instead of passing null to the service.
                var userPass = PasswordSetUser?.Password ?? "";
                var userConfirm = PasswordSetUserConfirm?.Password ?? "";
                var ownerPass = PasswordSetOwner?.Password ?? "";
                var ownerConfirm = PasswordSetOwnerConfirm?.Password ?? "";
                // Each check returns on the first problem, so the user sees one warning at a time
                // and the service is only called when both passwords are non-empty and each
                // matches its confirmation.
                if (string.IsNullOrEmpty(userPass))
                {
                    MessageBox.Show("请输入打开密码。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (userPass != userConfirm)
                {
                    MessageBox.Show("两次输入的打开密码不一致。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (string.IsNullOrEmpty(ownerPass))
                {
                    MessageBox.Show("请输入权限密码。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (ownerPass != ownerConfirm)
                {
                    MessageBox.Show("两次输入的权限密码不一致。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Each permission is granted only when its checkbox is explicitly checked; an
                // unchecked or missing checkbox both give false.
                var perms = new PdfPasswordService.PermissionFlags
                {
                    PermitPrint = PasswordPermitPrint?.IsChecked == true,
                    PermitCopy = PasswordPermitCopy?.IsChecked == true,
                    PermitEdit = PasswordPermitEdit?.IsChecked == true
                };
                PdfPasswordService.SetPassword(src, outPath, userPass, ownerPass, perms);
            }
            else if (PasswordModeChange?.IsChecked == true)
            {
                var curUser = PasswordChangeCurrentUser?.Password ?? "";
                var curOwner = PasswordChangeCurrentOwner?.Password ?? "";
                var newUser = PasswordChangeNewUser?.Password ?? "";
                var newUserConfirm = PasswordChangeNewUserConfirm?.Password ?? "";
                var newOwner = PasswordChangeNewOwner?.Password ?? "";
                var newOwnerConfirm = PasswordChangeNewOwnerConfirm?.Password ?? "";
                // Change mode requires the current open password and both new passwords with
                // matching confirmations. The current permission password is not checked here and
                // is passed to the service as typed, even if empty.
                if (string.IsNullOrEmpty(curUser))
                {
                    MessageBox.Show("请输入当前打开密码。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (string.IsNullOrEmpty(newUser))
                {
                    MessageBox.Show("请输入新打开密码。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (newUser != newUserConfirm)
                {
                    MessageBox.Show("两次输入的新打开密码不一致。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (string.IsNullOrEmpty(newOwner))
                {
                    MessageBox.Show("请输入新权限密码。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (newOwner != newOwnerConfirm)
                {
                    MessageBox.Show("两次输入的新权限密码不一致。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var perms = new PdfPasswordService.PermissionFlags
                {
                    PermitPrint = PasswordChangePermitPrint?.IsChecked == true,
                    PermitCopy = PasswordChangePermitCopy?.IsChecked == true,
                    PermitEdit = PasswordChangePermitEdit?.IsChecked == true
                };
                PdfPasswordService.ChangePassword(src, outPath, curUser, curOwner, newUser, newOwner, perms);
            }
            else
            {
                // Remove mode needs only the current open password.
                var curUser = PasswordRemoveCurrentUser?.Password ?? "";
                if (string.IsNullOrEmpty(curUser))
                {
                    MessageBox.Show("请输入当前打开密码。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                PdfPasswordService.RemovePassword(src, outPath, curUser);
            }

            SetStatus("已完成：" + outPath);
            if (MessageBox.Show("操作完成。\n\n保存位置：" + outPath + "\n\n是否打开所在文件夹？", "成功", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // Opening Explorer with the file selected is best-effort. Its errors are
                // swallowed, because otherwise the outer catch would report a failure for a file
                // that was already written.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + outPath + "\""); } catch { }
            }
        }
        catch (Exception ex)
        {
            SetStatus("操作失败");
            MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Derives the redaction output name from the source: a source of C:\docs\a.pdf gives
    /// C:\docs\a_已擦除.pdf in the same folder. If the source is missing or does not exist, it returns
    /// and leaves the output box unchanged.
    /// </summary>
    private void UpdateRedactDefaultOutput()
    {
        var src = RedactSourcePath?.Text?.Trim();
        if (string.IsNullOrEmpty(src) || !File.Exists(src)) return;
        var dir = Path.GetDirectoryName(src) ?? "";
        var baseName = Path.GetFileNameWithoutExtension(src);
        RedactOutputPath.Text = Path.Combine(dir, baseName + "_已擦除.pdf");
    }

    private void RedactBrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PDF 文件|*.pdf|所有文件|*.*", Title = "选择要擦除敏感信息的 PDF" };
        if (dlg.ShowDialog() != true) return;
        RedactSourcePath.Text = dlg.FileName;
        // Detected matches and manual regions hold page indexes and coordinates from the previous
        // file, so both lists are cleared whenever a new source is picked.
        _redactMatches.Clear();
        _redactManualRegions.Clear();
        UpdateRedactDefaultOutput();
        SetStatus("已选：" + dlg.FileName);
    }

    private void RedactOutputBrowse_Click(object sender, RoutedEventArgs e)
    {
        // The save dialog starts from the current output text. If that is null, it uses a default
        // file name and an empty initial directory.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF 文件|*.pdf|所有文件|*.*",
            FileName = Path.GetFileName(RedactOutputPath?.Text ?? "已擦除.pdf"),
            InitialDirectory = Path.GetDirectoryName(RedactOutputPath?.Text ?? "") ?? "",
            Title = "选择输出 PDF 保存位置"
        };
        if (dlg.ShowDialog() != true) return;
        if (RedactOutputPath != null) RedactOutputPath.Text = dlg.FileName;
    }

    private void RedactDetect_Click(object sender, RoutedEventArgs e)
    {
        var src = RedactSourcePath?.Text?.Trim();
        if (string.IsNullOrEmpty(src) || !File.Exists(src))
        {
            MessageBox.Show("请先选择有效的源 PDF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The checked type boxes become a list of type labels that is handed to Detect. At least
        // one must be checked.
        var enabledTypes = new List<string>();
        if (RedactTypeIdCard?.IsChecked == true) enabledTypes.Add("身份证号");
        if (RedactTypePhone?.IsChecked == true) enabledTypes.Add("手机号");
        if (RedactTypeBankCard?.IsChecked == true) enabledTypes.Add("银行卡号");
        if (enabledTypes.Count == 0)
        {
            MessageBox.Show("请至少勾选一种要检测的类型。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            SetStatus("正在检测…");
            // Detection runs synchronously on the UI thread. Its results replace the whole match
            // list instead of being appended, so each run starts from a clean set that the user
            // then reviews and selects.
            var matches = SensitiveEraseService.Detect(src, enabledTypes);
            _redactMatches.Clear();
            foreach (var m in matches) _redactMatches.Add(m);
            SetStatus($"检测完成，共 {matches.Count} 处。请人工核对并勾选要擦除的项。");
        }
        catch (Exception ex)
        {
            SetStatus("检测失败");
            MessageBox.Show("检测失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RedactRemoveManual_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when there is no selection or the selected item is not a
        // ManualRegionItem.
        if (RedactManualList?.SelectedItem is ManualRegionItem selected)
        {
            _redactManualRegions.Remove(selected);
            SetStatus($"已移除 1 处手动区域，剩余 {_redactManualRegions.Count} 处。");
        }
    }

    private void RedactAddManual_Click(object sender, RoutedEventArgs e)
    {
        var src = RedactSourcePath?.Text?.Trim();
        if (string.IsNullOrEmpty(src) || !File.Exists(src))
        {
            MessageBox.Show("请先选择源 PDF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A page count of zero or less is treated as an unreadable file, and the draw window is
        // not opened.
        int pageCount = PdfService.GetPageCount(src);
        if (pageCount <= 0)
        {
            MessageBox.Show("无法读取该 PDF 页数。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var drawWin = new RedactDrawWindow { Owner = this };
        drawWin.Init(src, 0, pageCount);
        // Regions are kept only when the dialog returns true and produced at least one region.
        // They are appended, so earlier manual regions stay.
        if (drawWin.ShowDialog() == true && drawWin.ResultRegions.Count > 0)
        {
            foreach (var item in drawWin.ResultRegions)
                _redactManualRegions.Add(item);
            SetStatus($"已添加 {drawWin.ResultRegions.Count} 处手动区域，共 {_redactManualRegions.Count} 处。");
        }
    }

    /// <summary>
    /// Validation and confirmation happen on the UI thread. The erase itself runs on a Task.Run
    /// worker, and every UI change from that worker goes through Dispatcher.Invoke.
    /// </summary>
    private void RedactExecute_Click(object sender, RoutedEventArgs e)
    {
        var src = RedactSourcePath?.Text?.Trim();
        var outPath = RedactOutputPath?.Text?.Trim();
        if (string.IsNullOrEmpty(src) || !File.Exists(src))
        {
            MessageBox.Show("请先选择有效的源 PDF 文件。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (string.IsNullOrEmpty(outPath))
        {
            UpdateRedactDefaultOutput();
            outPath = RedactOutputPath?.Text?.Trim();
        }
        if (string.IsNullOrEmpty(outPath))
        {
            MessageBox.Show("请选择或输入输出路径。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Only matches the user ticked are erased. For example, 3 ticked matches and 2 manual
        // regions give a total of 5; with zero the run stops.
        var selected = _redactMatches.Where(m => m.IsSelected).ToList();
        var manualList = _redactManualRegions.ToList();
        int totalCount = selected.Count + manualList.Count;
        if (totalCount == 0)
        {
            MessageBox.Show("请先执行检测并勾选要擦除的项，或添加手动区域。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show($"即将擦除共 {totalCount} 处（自动识别 {selected.Count} 处 + 手动框选 {manualList.Count} 处）。是否继续？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Both lists are projected here, on the UI thread, into plain tuples of page index, left,
        // bottom, width and height. The worker therefore receives a snapshot instead of the bound
        // collection items.
        var autoRegions = selected.Select(m => (m.PageIndex, m.Left, m.Bottom, m.Width, m.Height)).ToList();
        var manualRegions = manualList.Select(r => (r.PageIndex, r.Left, r.Bottom, r.Width, r.Height)).ToList();

        // The disabled execute button also acts as the "run in progress" marker that the progress
        // handler checks. Each exit path below restores it together with the cancel button and
        // progress bar.
        RedactExecuteButton.IsEnabled = false;
        RedactCancelButton.Visibility = Visibility.Visible;
        RedactProgressBar.Visibility = Visibility.Visible;
        RedactProgressBar.IsIndeterminate = false;
        RedactProgressBar.Maximum = 100;
        RedactProgressBar.Value = 0;
        RedactStatusText.Text = "正在擦除…";
        // A fresh token source is created for each run, and RedactCancel_Click cancels whichever
        // one is current.
        _redactCts = new System.Threading.CancellationTokenSource();

        Task.Run(() =>
        {
            try
            {
                // The Progress instance is created on a worker thread, so its callback does not
                // run on the UI thread. That is why the handler wraps its UI updates in
                // Dispatcher.Invoke.
                var progress = new Progress<SensitiveEraseService.EraseProgress>(p =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // A report that arrives after the run has ended (button enabled again) is
                        // stale and dropped.
                        if (RedactExecuteButton.IsEnabled) return;
                        RedactStatusText.Text = p.Message;
                        // Reports without a page total only update the message. Reports with one
                        // rescale the bar: TotalPages 12 and CurrentPage 3 show as 3 of 12,
                        // replacing the initial 0 of 100.
                        if (p.TotalPages > 0)
                        {
                            RedactProgressBar.Maximum = p.TotalPages;
                            RedactProgressBar.Value = p.CurrentPage;
                        }
                    });
                });
                // Erase blocks this worker thread until it finishes, throws, or observes the
                // cancellation token.
                SensitiveEraseService.Erase(src, outPath, autoRegions, manualRegions, progress, _redactCts.Token);
                Dispatcher.Invoke(() =>
                {
                    RedactExecuteButton.IsEnabled = true;
                    RedactCancelButton.Visibility = Visibility.Collapsed;
                    RedactProgressBar.Visibility = Visibility.Collapsed;
                    RedactStatusText.Text = "";
                    SetStatus("擦除完成：" + outPath);
                    if (MessageBox.Show("操作完成。\n\n保存位置：" + outPath + "\n\n是否打开所在文件夹？", "成功", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + outPath + "\""); } catch { }
                    }
                });
            }
            catch (OperationCanceledException)
            {
                Dispatcher.Invoke(() =>
                {
                    RedactExecuteButton.IsEnabled = true;
                    RedactCancelButton.Visibility = Visibility.Collapsed;
                    RedactProgressBar.Visibility = Visibility.Collapsed;
                    RedactStatusText.Text = "";
                    SetStatus("已取消");
                    MessageBox.Show("已取消擦除。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    RedactExecuteButton.IsEnabled = true;
                    RedactCancelButton.Visibility = Visibility.Collapsed;
                    RedactProgressBar.Visibility = Visibility.Collapsed;
                    RedactStatusText.Text = "";
                    SetStatus("擦除失败");
                    MessageBox.Show("擦除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        });
    }

    private void RedactCancel_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no run has created a token source yet. Otherwise it signals the
        // running Erase, which ends in the OperationCanceledException branch.
        _redactCts?.Cancel();
    }

    /// <summary>
    /// Fills the font, colour, rotation and position combos and then attaches the change handlers
    /// that refresh the preview. It returns early, with _watermarkInitialized still unset, if any
    /// of the four checked controls is missing.
    /// </summary>
    private void InitWatermarkControls()
    {
        if (WatermarkFontName == null || WatermarkTextColor == null || WatermarkTextPosition == null || WatermarkImagePosition == null) return;
        _watermarkInitialized = true;
        WatermarkFontName.Items.Clear();
        foreach (var f in new[] { "Microsoft YaHei", "微软雅黑", "宋体", "SimSun", "黑体", "SimHei", "Arial", "Times New Roman" })
            WatermarkFontName.Items.Add(f);
        WatermarkFontName.SelectedIndex = 0;
        WatermarkTextColor.Items.Clear();
        // Each colour item keeps its RGB triple as a comma-separated string in Tag. The item text
        // is only the display label.
        WatermarkTextColor.Items.Add(new ComboBoxItem { Content = "浅灰", Tag = "180,180,180" });
        WatermarkTextColor.Items.Add(new ComboBoxItem { Content = "深灰", Tag = "120,120,120" });
        WatermarkTextColor.Items.Add(new ComboBoxItem { Content = "红色", Tag = "200,80,80" });
        WatermarkTextColor.Items.Add(new ComboBoxItem { Content = "黑色", Tag = "0,0,0" });
        WatermarkTextColor.SelectedIndex = 0;
        WatermarkTextRotation.Items.Clear();
        foreach (var r in new[] { "0°", "-30°", "-45°", "-60°", "30°", "45°", "60°" })
            WatermarkTextRotation.Items.Add(r);
        WatermarkTextRotation.SelectedIndex = 0;
        WatermarkTextPosition.Items.Clear();
        foreach (var p in new[] { "居中", "左上", "中上", "右上", "左中", "正中", "右中", "左下", "中下", "右下", "平铺", "自定义（拖拽定位）" })
            WatermarkTextPosition.Items.Add(p);
        WatermarkTextPosition.SelectedIndex = 0;
        WatermarkImageRotation.Items.Clear();
        foreach (var r in new[] { "0°", "-30°", "-45°", "30°", "45°" })
            WatermarkImageRotation.Items.Add(r);
        WatermarkImageRotation.SelectedIndex = 0;
        WatermarkImagePosition.Items.Clear();
        foreach (var p in new[] { "居中", "左上", "中上", "右上", "左中", "正中", "右中", "左下", "中下", "右下", "平铺", "自定义（拖拽定位）" })
            WatermarkImagePosition.Items.Add(p);
        WatermarkImagePosition.SelectedIndex = 0;
        // The rotation fields are seeded from the first entry of each list, so the preview has a
        // value before any selection change happens.
        _watermarkTextRotationDegrees = ParseRotationFromCombo(WatermarkTextRotation);
        _watermarkImageRotationDegrees = ParseRotationFromCombo(WatermarkImageRotation);
        if (WatermarkTextContent != null)
            WatermarkTextContent.TextChanged += (_, _) => RefreshWatermarkPreviewOverlays();
        if (WatermarkFontName != null)
            WatermarkFontName.SelectionChanged += (_, _) => RefreshWatermarkPreviewOverlays();
        if (WatermarkFontSize != null)
            WatermarkFontSize.TextChanged += (_, _) => RefreshWatermarkPreviewOverlays();
        if (WatermarkTextColor != null)
            WatermarkTextColor.SelectionChanged += (_, _) => RefreshWatermarkPreviewOverlays();
        if (WatermarkTextRotation != null)
            WatermarkTextRotation.SelectionChanged += (s, _) =>
            {
                // SelectedIndex is -1 while the list has no selection, for example after
                // Items.Clear. In that case the last parsed angle is kept and only the preview is
                // refreshed.
                if (WatermarkTextRotation.SelectedIndex >= 0) _watermarkTextRotationDegrees = ParseRotationFromCombo(WatermarkTextRotation);
                RefreshWatermarkPreviewOverlays();
            };
        if (WatermarkImageRotation != null)
            WatermarkImageRotation.SelectionChanged += (s, _) =>
            {
                if (WatermarkImageRotation.SelectedIndex >= 0) _watermarkImageRotationDegrees = ParseRotationFromCombo(WatermarkImageRotation);
                RefreshWatermarkPreviewOverlays();
            };
        if (WatermarkPresetCombo != null)
        {
            // The preset combo is bound to _watermarkPresets before LoadWatermarkPresetsFromFile
            // is called.
            WatermarkPresetCombo.ItemsSource = _watermarkPresets;
            LoadWatermarkPresetsFromFile();
        }
    }
}
