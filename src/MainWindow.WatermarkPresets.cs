/*
 * Drives the watermark panel: its event handlers show or hide the text, image and tile-spacing
 * sections, keep the opacity labels in step with their sliders, and redraw the preview after each
 * change. Named presets are kept in _watermarkPresets and stored as one indented JSON list under
 * the user's roaming application data folder. GetCurrentWatermarkPreset reads the controls, plus
 * the private rotation and custom position and size fields, into a WatermarkPreset, and
 * ApplyWatermarkPreset writes one back. Save overwrites the selected preset in place, while Save
 * As adds a new named one; both then rewrite the whole file. The _watermarkPresetsLoadFailed flag
 * passes a failed load on to the next save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MyAPP.Models;
using Microsoft.Win32;
using Docnet.Core;
using Docnet.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using WpfSizeToContent = System.Windows.SizeToContent;

namespace MyAPP
{
    // 水印工具的「水印预设」逻辑。
    public partial class MainWindow
    {
        // ==================== 水印预设 ====================

        private void WatermarkType_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early while either section is still null, so the handler does nothing before
            // both exist. The Both option turns on both sections; with no option checked, both
            // collapse.
            if (WatermarkTextSection == null || WatermarkImageSection == null)
                return;
            bool textEnabled = WatermarkTypeText?.IsChecked == true;
            bool imageEnabled = WatermarkTypeImage?.IsChecked == true;
            WatermarkTextSection.Visibility = (textEnabled || WatermarkTypeBoth?.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed;
            WatermarkImageSection.Visibility = (imageEnabled || WatermarkTypeBoth?.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed;
            RefreshWatermarkPreviewOverlays();
        }
        private void WatermarkPageRange_Changed(object sender, RoutedEventArgs e)
        {
            // The range text box is enabled only while the range option is checked; a null radio
            // counts as unchecked and disables it.
            if (WatermarkPageRangeText != null)
                WatermarkPageRangeText.IsEnabled = WatermarkPageRange?.IsChecked == true;
        }

        private void WatermarkTextPosition_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A SelectedIndex of -1 (no selection) leaves visibility and the preview as they are.
            if (WatermarkTextTileSpacing == null || WatermarkTextPosition == null || WatermarkTextPosition.SelectedIndex < 0)
                return;
            // Only index 10 of the text position list shows the tile spacing inputs; any other
            // index hides them.
            WatermarkTextTileSpacing.Visibility = WatermarkTextPosition.SelectedIndex == 10 ? Visibility.Visible : Visibility.Collapsed;
            RefreshWatermarkPreviewOverlays();
        }

        private void WatermarkImagePosition_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WatermarkImageTileSpacing == null || WatermarkImagePosition == null || WatermarkImagePosition.SelectedIndex < 0)
                return;
            // Uses the same index-10 rule as the text position list, but for the image list's own
            // spacing inputs.
            WatermarkImageTileSpacing.Visibility = WatermarkImagePosition.SelectedIndex == 10 ? Visibility.Visible : Visibility.Collapsed;
            RefreshWatermarkPreviewOverlays();
        }

        private void WatermarkTextOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (WatermarkTextOpacityLabel != null && WatermarkTextOpacitySlider != null)
                WatermarkTextOpacityLabel.Text = $"{(int)WatermarkTextOpacitySlider.Value}%";
            RefreshWatermarkPreviewOverlays();
        }

        private void WatermarkImageOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (WatermarkImageOpacityLabel != null && WatermarkImageOpacitySlider != null)
                WatermarkImageOpacityLabel.Text = $"{(int)WatermarkImageOpacitySlider.Value}%";
            // The preview is redrawn even when the label or slider is null, so an opacity change
            // always reaches the overlays.
            RefreshWatermarkPreviewOverlays();
        }

        private static string GetWatermarkPresetFilePath()
        {
            // Resolves to a "PdfTool" folder under the roaming application data folder of the
            // current user.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PdfTool");
            try
            {
                // A failure to create the folder is swallowed and the path is still returned; the
                // later read or write then fails in its own try block.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
            }
            catch { }
            return Path.Combine(dir, "watermark_presets.json");
        }

        private void LoadWatermarkPresetsFromFile()
        {
            // Clearing first means a reload replaces the list and never appends duplicates. If the
            // file is missing, the list stays empty and the failure flag is left untouched.
            _watermarkPresets.Clear();
            string path = GetWatermarkPresetFilePath();
            if (!File.Exists(path))
                return;
            try
            {
                string json = File.ReadAllText(path);
                // A locked file or malformed JSON throws before any item is added, leaving the list
                // empty; the file is then backed up before the next save overwrites it. A JSON
                // null gives a null list and also adds nothing.
                var list = System.Text.Json.JsonSerializer.Deserialize<List<WatermarkPreset>>(json);
                if (list != null)
                    foreach (var p in list)
                        _watermarkPresets.Add(p);
            }
            catch { _watermarkPresetsLoadFailed = true; }
        }

        private void SaveWatermarkPresetsToFile()
        {
            string path = GetWatermarkPresetFilePath();
            try
            {
                // The whole collection is written each time, and the file is overwritten. A file
                // that could not be read at load is first copied to .bak; if that fails too,
                // nothing is written.
                if (_watermarkPresetsLoadFailed && File.Exists(path))
                    File.Copy(path, path + ".bak", true);
                // The flag is cleared whether or not a backup was made, so later saves in this
                // session do not copy over the .bak again.
                _watermarkPresetsLoadFailed = false;
                // The collection is copied into a plain List so the serializer writes a JSON array
                // of WatermarkPreset objects.
                var list = _watermarkPresets.ToList();
                var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                string json = System.Text.Json.JsonSerializer.Serialize(list, opts);
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存水印预设失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Snapshot of the current controls as an unnamed preset. Numbers are read with the
        /// invariant culture, as ApplyWatermarkPreset writes them. Text that does not parse falls
        /// back to defaults: font size 48, text tile spacing 120, image tile spacing 80. A missing
        /// control gives null, or 0 for position, or 40 and 50 for the opacities.
        /// </summary>
        private WatermarkPreset GetCurrentWatermarkPreset()
        {
            // A null radio leaves PageRangeAll true, because only an explicit false counts as a
            // page range. With NumberStyles.Any under the invariant culture, a comma is read as a
            // thousands separator and not as a decimal point, so "1,5" in a size box becomes 15.
            return new WatermarkPreset
            {
                Name = "",
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                TextOnly = WatermarkTypeText?.IsChecked == true,
                ImageOnly = WatermarkTypeImage?.IsChecked == true,
                Both = WatermarkTypeBoth?.IsChecked == true,
                TextContent = WatermarkTextContent?.Text ?? "",
                FontName = WatermarkFontName?.SelectedItem?.ToString(),
                FontSizePt = double.TryParse(WatermarkFontSize?.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double fontSize) ? fontSize : 48,
                TextColorTag = (WatermarkTextColor?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString(),
                TextOpacityPercent = WatermarkTextOpacitySlider?.Value ?? 40,
                TextRotationDegrees = _watermarkTextRotationDegrees,
                TextPositionIndex = WatermarkTextPosition?.SelectedIndex ?? 0,
                TextCustomLeftPt = _watermarkCustomTextLeftPt,
                TextCustomBottomPt = _watermarkCustomTextBottomPt,
                TextTileSpacingH = double.TryParse(WatermarkTextSpacingH?.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double textSpacingH) ? textSpacingH : 120,
                TextTileSpacingV = double.TryParse(WatermarkTextSpacingV?.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double textSpacingV) ? textSpacingV : 120,
                TextCustomWidthPx = _watermarkCustomTextWidthPx,
                TextCustomHeightPx = _watermarkCustomTextHeightPx,
                ImagePath = WatermarkImagePath?.Text?.Trim(),
                ImageOpacityPercent = WatermarkImageOpacitySlider?.Value ?? 50,
                ImageRotationDegrees = _watermarkImageRotationDegrees,
                ImagePositionIndex = WatermarkImagePosition?.SelectedIndex ?? 0,
                ImageCustomLeftPt = _watermarkCustomImageLeftPt,
                ImageCustomBottomPt = _watermarkCustomImageBottomPt,
                ImageCustomWidthPx = _watermarkCustomImageWidthPx,
                ImageCustomHeightPx = _watermarkCustomImageHeightPx,
                ImageTileSpacingH = double.TryParse(WatermarkImageSpacingH?.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double imageSpacingH) ? imageSpacingH : 80,
                ImageTileSpacingV = double.TryParse(WatermarkImageSpacingV?.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double imageSpacingV) ? imageSpacingV : 80,
                PageRangeAll = WatermarkPageAll?.IsChecked != false,
                PageRangeText = WatermarkPageRangeText?.Text?.Trim()
            };
        }

        private void ApplyWatermarkPreset(WatermarkPreset p)
        {
            // A null preset changes nothing, including the preview.
            if (p == null) return;
            if (WatermarkTypeText != null) WatermarkTypeText.IsChecked = p.TextOnly;
            if (WatermarkTypeImage != null) WatermarkTypeImage.IsChecked = p.ImageOnly;
            if (WatermarkTypeBoth != null) WatermarkTypeBoth.IsChecked = p.Both;
            if (WatermarkTextContent != null) WatermarkTextContent.Text = p.TextContent ?? "";
            // Font names are matched without regard to case; when no item matches, or FontName is
            // empty, the current font selection stays as it is.
            if (!string.IsNullOrEmpty(p.FontName) && WatermarkFontName != null)
            {
                for (int i = 0; i < WatermarkFontName.Items.Count; i++)
                {
                    if (string.Equals(WatermarkFontName.Items[i]?.ToString(), p.FontName, StringComparison.OrdinalIgnoreCase))
                    {
                        WatermarkFontName.SelectedIndex = i;
                        break;
                    }
                }
            }
            if (WatermarkFontSize != null) WatermarkFontSize.Text = p.FontSizePt.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Color tags are compared as exact strings against each ComboBoxItem's Tag; items that
            // are not ComboBoxItem are skipped, and if none match the color stays unchanged.
            if (!string.IsNullOrEmpty(p.TextColorTag) && WatermarkTextColor != null)
            {
                for (int i = 0; i < WatermarkTextColor.Items.Count; i++)
                {
                    if (WatermarkTextColor.Items[i] is System.Windows.Controls.ComboBoxItem cbi && cbi.Tag?.ToString() == p.TextColorTag)
                    {
                        WatermarkTextColor.SelectedIndex = i;
                        break;
                    }
                }
            }
            // Opacity is clamped to 0–100 before it reaches the slider and label, so a stored 150
            // shows as 100 and "100%", and a stored -5 shows as 0.
            if (WatermarkTextOpacitySlider != null) WatermarkTextOpacitySlider.Value = Math.Clamp(p.TextOpacityPercent, 0, 100);
            if (WatermarkTextOpacityLabel != null) WatermarkTextOpacityLabel.Text = $"{(int)Math.Clamp(p.TextOpacityPercent, 0, 100)}%";
            // Rotation and the custom position and size values live in private fields and not in
            // controls, so they are copied back here directly.
            _watermarkTextRotationDegrees = p.TextRotationDegrees;
            // An index outside the list, such as -1 or one past the end, leaves the current
            // position selection unchanged, while the custom coordinates below are still applied.
            if (WatermarkTextPosition != null && p.TextPositionIndex >= 0 && p.TextPositionIndex < WatermarkTextPosition.Items.Count)
                WatermarkTextPosition.SelectedIndex = p.TextPositionIndex;
            _watermarkCustomTextLeftPt = p.TextCustomLeftPt;
            _watermarkCustomTextBottomPt = p.TextCustomBottomPt;
            if (WatermarkTextSpacingH != null) WatermarkTextSpacingH.Text = p.TextTileSpacingH.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (WatermarkTextSpacingV != null) WatermarkTextSpacingV.Text = p.TextTileSpacingV.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _watermarkCustomTextWidthPx = p.TextCustomWidthPx;
            _watermarkCustomTextHeightPx = p.TextCustomHeightPx;
            if (WatermarkImagePath != null) WatermarkImagePath.Text = p.ImagePath ?? "";
            if (WatermarkImageOpacitySlider != null) WatermarkImageOpacitySlider.Value = Math.Clamp(p.ImageOpacityPercent, 0, 100);
            if (WatermarkImageOpacityLabel != null) WatermarkImageOpacityLabel.Text = $"{(int)Math.Clamp(p.ImageOpacityPercent, 0, 100)}%";
            _watermarkImageRotationDegrees = p.ImageRotationDegrees;
            if (WatermarkImagePosition != null && p.ImagePositionIndex >= 0 && p.ImagePositionIndex < WatermarkImagePosition.Items.Count)
                WatermarkImagePosition.SelectedIndex = p.ImagePositionIndex;
            _watermarkCustomImageLeftPt = p.ImageCustomLeftPt;
            _watermarkCustomImageBottomPt = p.ImageCustomBottomPt;
            _watermarkCustomImageWidthPx = p.ImageCustomWidthPx;
            _watermarkCustomImageHeightPx = p.ImageCustomHeightPx;
            if (WatermarkImageSpacingH != null) WatermarkImageSpacingH.Text = p.ImageTileSpacingH.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (WatermarkImageSpacingV != null) WatermarkImageSpacingV.Text = p.ImageTileSpacingV.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Both radios are set explicitly from the one PageRangeAll flag, and the range text
            // box is enabled only when it is false, in the same way WatermarkPageRange_Changed
            // sets it.
            if (WatermarkPageAll != null) WatermarkPageAll.IsChecked = p.PageRangeAll;
            if (WatermarkPageRange != null) WatermarkPageRange.IsChecked = !p.PageRangeAll;
            if (WatermarkPageRangeText != null) WatermarkPageRangeText.Text = p.PageRangeText ?? "";
            if (WatermarkPageRangeText != null) WatermarkPageRangeText.IsEnabled = !p.PageRangeAll;
            // Each rotation item's label, which is the ComboBoxItem content or the item itself,
            // has a trailing "°" removed and is parsed. The first item within 0.1 degrees of the
            // stored value is selected: a stored 45.05 matches "45°", while 45.2 matches nothing
            // and leaves the selection unchanged.
            if (WatermarkTextRotation != null)
                for (int i = 0; i < WatermarkTextRotation.Items.Count; i++)
                    if (double.TryParse(((WatermarkTextRotation.Items[i] as System.Windows.Controls.ComboBoxItem)?.Content ?? WatermarkTextRotation.Items[i])?.ToString()?.TrimEnd('°').Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double rVal) && Math.Abs(rVal - p.TextRotationDegrees) < 0.1)
                    { WatermarkTextRotation.SelectedIndex = i; break; }
            // Image rotation is matched to its list by the same parse-and-tolerance rule used for
            // text rotation.
            if (WatermarkImageRotation != null)
                for (int i = 0; i < WatermarkImageRotation.Items.Count; i++)
                    if (double.TryParse(((WatermarkImageRotation.Items[i] as System.Windows.Controls.ComboBoxItem)?.Content ?? WatermarkImageRotation.Items[i])?.ToString()?.TrimEnd('°').Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double rVal) && Math.Abs(rVal - p.ImageRotationDegrees) < 0.1)
                    { WatermarkImageRotation.SelectedIndex = i; break; }
            // The overlays are redrawn once after every field has been set. The source preview is
            // reloaded only when WatermarkSourcePath holds the path of a file that exists.
            RefreshWatermarkPreviewOverlays();
            if (!string.IsNullOrEmpty(WatermarkSourcePath?.Text) && File.Exists(WatermarkSourcePath.Text))
                LoadWatermarkPreview();
        }

        private void WatermarkPresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not a WatermarkPreset, including null when the selection is
            // cleared, is ignored.
            if (WatermarkPresetCombo?.SelectedItem is WatermarkPreset p)
                ApplyWatermarkPreset(p);
        }

        private void WatermarkPresetSave_Click(object sender, RoutedEventArgs e)
        {
            // Save only updates an existing preset; with nothing selected the user is pointed to
            // Save As, and no file is written.
            if (WatermarkPresetCombo?.SelectedItem is not WatermarkPreset current)
            {
                MessageBox.Show("请先选择要保存到的水印预设，或使用「另存为」新建。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The snapshot is copied field by field onto the selected object, so its Name and
            // CreatedAt are kept, while the snapshot's empty name and new timestamp are thrown
            // away.
            var newSnap = GetCurrentWatermarkPreset();
            current.TextOnly = newSnap.TextOnly;
            current.ImageOnly = newSnap.ImageOnly;
            current.Both = newSnap.Both;
            current.TextContent = newSnap.TextContent;
            current.FontName = newSnap.FontName;
            current.FontSizePt = newSnap.FontSizePt;
            current.TextColorTag = newSnap.TextColorTag;
            current.TextOpacityPercent = newSnap.TextOpacityPercent;
            current.TextRotationDegrees = newSnap.TextRotationDegrees;
            current.TextPositionIndex = newSnap.TextPositionIndex;
            current.TextCustomLeftPt = newSnap.TextCustomLeftPt;
            current.TextCustomBottomPt = newSnap.TextCustomBottomPt;
            current.TextTileSpacingH = newSnap.TextTileSpacingH;
            current.TextTileSpacingV = newSnap.TextTileSpacingV;
            current.TextCustomWidthPx = newSnap.TextCustomWidthPx;
            current.TextCustomHeightPx = newSnap.TextCustomHeightPx;
            current.ImagePath = newSnap.ImagePath;
            current.ImageOpacityPercent = newSnap.ImageOpacityPercent;
            current.ImageRotationDegrees = newSnap.ImageRotationDegrees;
            current.ImagePositionIndex = newSnap.ImagePositionIndex;
            current.ImageCustomLeftPt = newSnap.ImageCustomLeftPt;
            current.ImageCustomBottomPt = newSnap.ImageCustomBottomPt;
            current.ImageCustomWidthPx = newSnap.ImageCustomWidthPx;
            current.ImageCustomHeightPx = newSnap.ImageCustomHeightPx;
            current.ImageTileSpacingH = newSnap.ImageTileSpacingH;
            current.ImageTileSpacingV = newSnap.ImageTileSpacingV;
            current.PageRangeAll = newSnap.PageRangeAll;
            current.PageRangeText = newSnap.PageRangeText;
            // The change is made on the same object held in _watermarkPresets, so writing the
            // whole collection saves it. A failed write shows its own warning, and the
            // confirmation below is then shown as well.
            SaveWatermarkPresetsToFile();
            MessageBox.Show("已保存到当前水印预设。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void WatermarkPresetSaveAs_Click(object sender, RoutedEventArgs e)
        {
            // The name prompt is built in code as a small modal window owned by this one, with a
            // default name filled in.
            var input = new System.Windows.Controls.TextBox
            {
                Text = "我的水印",
                Width = 260,
                Margin = new Thickness(0, 0, 0, 10)
            };
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "请输入水印预设名称：" });
            panel.Children.Add(input);
            var win = new Window
            {
                Title = "另存为",
                Content = panel,
                SizeToContent = WpfSizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };
            // IsDefault lets Enter press OK and IsCancel lets Esc press Cancel; only OK sets
            // DialogResult to true.
            var okBtn = new System.Windows.Controls.Button { Content = "确定", IsDefault = true, Width = 70, Margin = new Thickness(0, 0, 8, 0) };
            var cancelBtn = new System.Windows.Controls.Button { Content = "取消", IsCancel = true, Width = 70 };
            var btnPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);
            panel.Children.Add(btnPanel);
            okBtn.Click += (_, _) => { win.DialogResult = true; win.Close(); };
            cancelBtn.Click += (_, _) => win.Close();
            win.Loaded += (_, _) => input.Focus();
            // Closing by Cancel, Esc or the title bar makes ShowDialog return something other than
            // true, and nothing is saved.
            if (win.ShowDialog() != true) return;
            var name = input.Text?.Trim();
            // An empty or whitespace-only name is dropped without a message. Names are not checked
            // against the list, so two presets can share a name.
            if (string.IsNullOrWhiteSpace(name)) return;
            var p = GetCurrentWatermarkPreset();
            p.Name = name.Trim();
            p.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            // The new preset is added at the end of the collection and the whole list is rewritten
            // before it is selected in the combo box.
            _watermarkPresets.Add(p);
            SaveWatermarkPresetsToFile();
            WatermarkPresetCombo.SelectedItem = p;
            MessageBox.Show("已保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
