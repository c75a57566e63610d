/*
 * Exports, imports, deletes and resets the main window's watermark presets, and draws a scaled
 * preview of the source PDF's first page with text and image overlays on a canvas. Export clones
 * each preset, replaces each existing image path with an entry name such as image_0, and writes
 * the JSON and the image files into one zip. Import reads that JSON back, extracts each referenced
 * image into a per-user folder and points ImagePath at the extracted file. LoadWatermarkPreview
 * stores the page size in points and the preview size in pixels in shared fields, and
 * RefreshWatermarkPreviewOverlays scales custom positions by those stored sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO.Compression;
using MyAPP.Services;
using MyAPP.Models;
using PdfSharp.Fonts;

// WPF 与 WinForms 共用类型名，WPF 优先使用
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Window = System.Windows.Window;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace MyAPP
{
    public partial class MainWindow
    {
        private void WatermarkPresetExport_Click(object sender, RoutedEventArgs e)
		{
			// With no presets the user gets a notice and the save dialog is never shown.
			if (_watermarkPresets.Count == 0)
			{
				MessageBox.Show("当前没有可导出的水印预设。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			var dialog = new Microsoft.Win32.SaveFileDialog
			{
				Filter = "水印预设（含图片）|*.pdfwm|所有文件|*.*",
				DefaultExt = "pdfwm",
				FileName = "水印预设.pdfwm"
			};
			// ShowDialog returns a nullable bool, so both cancel (false) and a closed dialog
			// (null) stop here.
			if (dialog.ShowDialog() != true)
				return;
			// Any exception from export, such as an unreadable image or a locked target file, is
			// shown in a message box instead of propagating.
			try
			{
				ExportWatermarkPresetsToBinary(dialog.FileName);
				MessageBox.Show("导出成功，已包含图片水印的图片数据。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// 导出为二进制压缩包（.pdfwm，内部为 zip）：JSON 中图片路径替换为包内文件名，图片文件一并写入，
		/// 接收方导入后无需单独带图片文件。
		/// </summary>
		private void ExportWatermarkPresetsToBinary(string filePath)
		{
			// The counter only advances for presets whose image file exists, so entry names stay
			// contiguous: presets [with image, without, with] become image_0 and image_1.
			var imageIndex = 0;
			var tempPaths = new List<string>(); // 原路径，用于读取文件后写入 zip
			var exportPresets = new List<WatermarkPreset>();
			foreach (var p in _watermarkPresets)
			{
				// The clone gets its ImagePath rewritten, so the live presets keep their local
				// paths.
				var copy = CloneWatermarkPreset(p);
				// A preset whose image file is missing keeps its original path in the JSON, and no
				// image entry is written for it.
				if (!string.IsNullOrWhiteSpace(copy.ImagePath) && File.Exists(copy.ImagePath))
				{
					var ext = Path.GetExtension(copy.ImagePath);
					// An image with no extension gets a .png entry name; the write loop below
					// applies the same rule so the names match.
					if (string.IsNullOrEmpty(ext)) ext = ".png";
					// tempPaths[i] pairs with image_i because both are appended in the same order
					// under the same condition.
					tempPaths.Add(copy.ImagePath);
					copy.ImagePath = "image_" + imageIndex + ext;
					imageIndex++;
				}
				exportPresets.Add(copy);
			}
			var json = System.Text.Json.JsonSerializer.Serialize(exportPresets, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
			var jsonBytes = System.Text.Encoding.UTF8.GetBytes(json);
			// An existing file is removed first, because ZipArchiveMode.Create opens the file with
			// FileMode.CreateNew and would fail on an existing file.
			if (File.Exists(filePath))
				File.Delete(filePath);
			using (var archive = System.IO.Compression.ZipFile.Open(filePath, System.IO.Compression.ZipArchiveMode.Create))
			{
				// The JSON entry uses the same name constant that import looks up, so the two
				// methods must keep it shared.
				var entry = archive.CreateEntry(WatermarkExportJsonName, System.IO.Compression.CompressionLevel.Fastest);
				using (var s = entry.Open())
					s.Write(jsonBytes, 0, jsonBytes.Length);
				// The entry name is derived again from i and the extension, and it must equal the
				// name written into the JSON at the rename step.
				for (var i = 0; i < tempPaths.Count; i++)
				{
					var path = tempPaths[i];
					var imageExt = Path.GetExtension(path);
					if (string.IsNullOrEmpty(imageExt)) imageExt = ".png";
					var name = "image_" + i + imageExt;
					var entry2 = archive.CreateEntry(name, System.IO.Compression.CompressionLevel.Fastest);
					// Image bytes are copied unchanged from the original file into the entry.
					using (var s = entry2.Open())
					using (var fs = File.OpenRead(path))
						fs.CopyTo(s);
				}
			}
		}

		/// <summary>
		/// A field-by-field copy: any property later added to WatermarkPreset must also be listed
		/// here, or it will be missing from exported presets.
		/// </summary>
		private static WatermarkPreset CloneWatermarkPreset(WatermarkPreset p)
		{
			return new WatermarkPreset
			{
				Name = p.Name,
				CreatedAt = p.CreatedAt,
				TextOnly = p.TextOnly,
				ImageOnly = p.ImageOnly,
				Both = p.Both,
				TextContent = p.TextContent,
				FontName = p.FontName,
				FontSizePt = p.FontSizePt,
				TextColorTag = p.TextColorTag,
				TextOpacityPercent = p.TextOpacityPercent,
				TextRotationDegrees = p.TextRotationDegrees,
				TextPositionIndex = p.TextPositionIndex,
				TextCustomLeftPt = p.TextCustomLeftPt,
				TextCustomBottomPt = p.TextCustomBottomPt,
				TextTileSpacingH = p.TextTileSpacingH,
				TextTileSpacingV = p.TextTileSpacingV,
				TextCustomWidthPx = p.TextCustomWidthPx,
				TextCustomHeightPx = p.TextCustomHeightPx,
				ImagePath = p.ImagePath,
				ImageOpacityPercent = p.ImageOpacityPercent,
				ImageRotationDegrees = p.ImageRotationDegrees,
				ImagePositionIndex = p.ImagePositionIndex,
				ImageCustomLeftPt = p.ImageCustomLeftPt,
				ImageCustomBottomPt = p.ImageCustomBottomPt,
				ImageCustomWidthPx = p.ImageCustomWidthPx,
				ImageCustomHeightPx = p.ImageCustomHeightPx,
				ImageTileSpacingH = p.ImageTileSpacingH,
				ImageTileSpacingV = p.ImageTileSpacingV,
				PageRangeAll = p.PageRangeAll,
				PageRangeText = p.PageRangeText
			};
		}

		// ============ 删除/清除/导入 ============

		private void WatermarkPresetDelete_Click(object sender, RoutedEventArgs e)
		{
			// A missing combo box, or a selection that is not a WatermarkPreset, counts as nothing
			// selected.
			var selected = WatermarkPresetCombo?.SelectedItem as WatermarkPreset;
			if (selected == null)
			{
				MessageBox.Show("请先选择要删除的水印预设。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}
			if (MessageBox.Show($"确定要删除水印预设「{selected.Name}」吗？", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				return;
			// The index is taken before removal so the selection stays at the same position:
			// deleting index 2 of 3 leaves 2 items and selects Math.Min(2, 1) = 1.
			var idx = WatermarkPresetCombo.SelectedIndex;
			_watermarkPresets.Remove(selected);
			// The deletion is saved to file at once, before the selection changes.
			SaveWatermarkPresetsToFile();
			if (_watermarkPresets.Count > 0)
				WatermarkPresetCombo.SelectedIndex = Math.Max(0, Math.Min(idx, _watermarkPresets.Count - 1));
			else
				WatermarkPresetCombo.SelectedIndex = -1;
			MessageBox.Show("已删除。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		private void WatermarkPresetClear_Click(object sender, RoutedEventArgs e)
		{
			// Resets every control and backing field to its default: text 48 pt at 40% opacity,
			// image at 50%, tile spacing 120 for text and 80 for image, and custom origin 200/400
			// pt. A width or height of 0 makes the overlay use its default size at refresh.
			WatermarkPresetCombo.SelectedIndex = -1;
			WatermarkTypeText.IsChecked = true;
			WatermarkTypeImage.IsChecked = false;
			WatermarkTypeBoth.IsChecked = false;
			WatermarkTextContent.Text = "";
			if (WatermarkFontName != null)
				WatermarkFontName.SelectedIndex = 0;
			WatermarkFontSize.Text = "48";
			if (WatermarkTextColor != null)
				WatermarkTextColor.SelectedIndex = 0;
			if (WatermarkTextOpacitySlider != null)
				WatermarkTextOpacitySlider.Value = 40;
			if (WatermarkTextOpacityLabel != null)
				WatermarkTextOpacityLabel.Text = "40%";
			_watermarkTextRotationDegrees = 0;
			if (WatermarkTextRotation != null)
				WatermarkTextRotation.SelectedIndex = 0;
			if (WatermarkTextPosition != null)
				WatermarkTextPosition.SelectedIndex = 0;
			_watermarkCustomTextLeftPt = 200;
			_watermarkCustomTextBottomPt = 400;
			_watermarkCustomTextWidthPx = 0;
			_watermarkCustomTextHeightPx = 0;
			WatermarkTextSpacingH.Text = "120";
			WatermarkTextSpacingV.Text = "120";
			WatermarkImagePath.Text = "";
			if (WatermarkImageOpacitySlider != null)
				WatermarkImageOpacitySlider.Value = 50;
			if (WatermarkImageOpacityLabel != null)
				WatermarkImageOpacityLabel.Text = "50%";
			_watermarkImageRotationDegrees = 0;
			if (WatermarkImageRotation != null)
				WatermarkImageRotation.SelectedIndex = 0;
			if (WatermarkImagePosition != null)
				WatermarkImagePosition.SelectedIndex = 0;
			_watermarkCustomImageLeftPt = 200;
			_watermarkCustomImageBottomPt = 400;
			_watermarkCustomImageWidthPx = 0;
			_watermarkCustomImageHeightPx = 0;
			WatermarkImageSpacingH.Text = "80";
			WatermarkImageSpacingV.Text = "80";
			WatermarkPageAll.IsChecked = true;
			WatermarkPageRange.IsChecked = false;
			WatermarkPageRangeText.Text = "";
			WatermarkPageRangeText.IsEnabled = false;
			// Overlays are redrawn with the reset values, then the page image is reloaded only
			// when the source file still exists.
			RefreshWatermarkPreviewOverlays();
			if (!string.IsNullOrEmpty(WatermarkSourcePath?.Text) && File.Exists(WatermarkSourcePath.Text))
				LoadWatermarkPreview();
			MessageBox.Show("已清除当前水印设置。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		private void WatermarkPresetImport_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new OpenFileDialog
			{
				Filter = "水印预设（含图片）|*.pdfwm|JSON 文件|*.json|所有文件|*.*",
				DefaultExt = "pdfwm",
			};
			if (dialog.ShowDialog() != true)
				return;
			try
			{
				// The extension picks the format: .pdfwm or .zip is read as an archive, and
				// anything else is parsed as a plain JSON list whose image paths are used
				// unchanged.
				var ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
				List<WatermarkPreset> loaded;
				if (ext == ".pdfwm" || ext == ".zip")
				{
					loaded = ImportWatermarkPresetsFromBinary(dialog.FileName);
				}
				else
				{
					var json = File.ReadAllText(dialog.FileName);
					// A JSON literal null deserializes to null, so it becomes an empty list.
					loaded = System.Text.Json.JsonSerializer.Deserialize<List<WatermarkPreset>>(json) ?? new List<WatermarkPreset>();
				}
				// An empty result shows a notice and saves nothing.
				if (loaded == null || loaded.Count == 0)
				{
					MessageBox.Show("文件中没有有效的水印预设。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}
				// The set starts with the existing names and is compared case-insensitively. Each
				// imported name is added to it, so duplicates within the same file are also
				// renamed.
				var usedNames = new HashSet<string>(_watermarkPresets.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
				foreach (var preset in loaded)
				{
					var name = preset.Name;
					if (string.IsNullOrWhiteSpace(name)) name = "未命名";
					// The suffix is appended until the name is free: with "A" and "A (导入)" taken,
					// an incoming "A" becomes "A (导入) (导入)".
					while (usedNames.Contains(name))
						name += " (导入)";
					preset.Name = name;
					usedNames.Add(name);
					_watermarkPresets.Add(preset);
				}
				// The file is saved once, after all imported presets have been added.
				SaveWatermarkPresetsToFile();
				MessageBox.Show($"已导入 {loaded.Count} 个水印预设。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Each call creates the folder under the roaming application data directory if it is
		/// missing.
		/// </summary>
		private static string GetWatermarkImagesFolder()
		{
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PdfTool", "WatermarkImages");
			if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// 从二进制压缩包（.pdfwm）导入：解压到应用数据目录并更新 ImagePath 为本地路径。
		/// </summary>
		private static List<WatermarkPreset> ImportWatermarkPresetsFromBinary(string filePath)
		{
			// The using declaration keeps the archive open until the method returns, after all
			// extractions are done.
			using var archive = System.IO.Compression.ZipFile.OpenRead(filePath);
			var jsonEntry = archive.GetEntry(WatermarkExportJsonName);
			// This exception reaches the catch in WatermarkPresetImport_Click and is shown as an
			// import failure.
			if (jsonEntry == null)
				throw new InvalidOperationException("压缩包内缺少 presets.json。");
			string json;
			using (var s = jsonEntry.Open())
			using (var reader = new StreamReader(s, System.Text.Encoding.UTF8))
				json = reader.ReadToEnd();
			var loaded = System.Text.Json.JsonSerializer.Deserialize<List<WatermarkPreset>>(json) ?? new List<WatermarkPreset>();
			var destDir = GetWatermarkImagesFolder();
			foreach (var preset in loaded)
			{
				// Only names starting with image_ are looked up in the archive. Other paths, such
				// as the original path of a preset whose image was missing at export, are left as
				// they are, as are names with no matching entry.
				if (!string.IsNullOrWhiteSpace(preset.ImagePath) && preset.ImagePath.StartsWith("image_", StringComparison.Ordinal))
				{
					var entry = archive.GetEntry(preset.ImagePath);
					if (entry != null)
					{
						// A GUID file name means repeated imports of the same package never
						// overwrite earlier extracted images.
						var fileName = "import_" + Guid.NewGuid().ToString("N") + Path.GetExtension(preset.ImagePath);
						var destPath = Path.Combine(destDir, fileName);
						entry.ExtractToFile(destPath, true);
						preset.ImagePath = destPath;
					}
				}
			}
			return loaded;
		}

		// ============ 预览相关 ============

        private void UpdateWatermarkDefaultOutput()
		{
			// Without an existing source file the output path is left untouched. Otherwise it
			// becomes the source name plus _水印.pdf in the same folder.
			var path = WatermarkSourcePath?.Text?.Trim();
			if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
			var dir = Path.GetDirectoryName(path) ?? "";
			var baseName = Path.GetFileNameWithoutExtension(path);
			if (WatermarkOutputPath != null)
				WatermarkOutputPath.Text = Path.Combine(dir, baseName + "_水印.pdf");
		}

		private void LoadWatermarkPreview()
		{
			if (WatermarkPreviewImage == null) return;
			var path = WatermarkSourcePath?.Text?.Trim();
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
			{
				WatermarkPreviewImage.Source = null;
				return;
			}
			// Uses the size of page index 0 in points. A non-positive size returns early, leaving
			// the previous preview image and stored sizes in place.
			var (pageW, pageH) = PdfService.GetPageSize(path, 0);
			if (pageW <= 0 || pageH <= 0) return;
			_watermarkPreviewPageWidthPt = pageW;
			_watermarkPreviewPageHeightPt = pageH;
			var previewW = 400;
			// Width is fixed at 400 px and height follows the page aspect ratio, clamped to
			// 300–900: an A4 page of 595×842 pt gives 400*842/595 ≈ 566, while a landscape 842×595
			// page gives 282.6, which is raised to 300.
			var previewH = (int)Math.Max(300, Math.Min(900, previewW * pageH / pageW));
			_watermarkPreviewW = previewW;
			_watermarkPreviewH = previewH;
			if (WatermarkPreviewHost != null)
			{
				WatermarkPreviewHost.Width = _watermarkPreviewW;
				WatermarkPreviewHost.Height = _watermarkPreviewH;
			}
			if (WatermarkPreviewCanvas != null)
			{
				WatermarkPreviewCanvas.Width = _watermarkPreviewW;
				WatermarkPreviewCanvas.Height = _watermarkPreviewH;
			}
			// The page is rendered at exactly the host and canvas size, so overlay pixel
			// coordinates line up with the image.
			var bitmap = PdfThumbnailService.RenderPage(path, 0, previewW, previewH);
			WatermarkPreviewImage.Source = bitmap;
			RefreshWatermarkPreviewOverlays();
		}

		private void RefreshWatermarkPreviewOverlays()
		{
			if (WatermarkPreviewCanvas == null || WatermarkPreviewTextOverlay == null || WatermarkPreviewImageOverlay == null)
				return;
			// Choosing Both shows the text and image overlays together.
			var showText = WatermarkTypeText?.IsChecked == true || WatermarkTypeBoth?.IsChecked == true;
			var showImage = WatermarkTypeImage?.IsChecked == true || WatermarkTypeBoth?.IsChecked == true;
			var textPosIndex = WatermarkTextPosition?.SelectedIndex ?? 0;
			var imagePosIndex = WatermarkImagePosition?.SelectedIndex ?? 0;
			// A position index of 10 hides that overlay in the preview even when its watermark
			// type is selected.
			var showTextOverlay = showText && textPosIndex != 10;
			var showImageOverlay = showImage && imagePosIndex != 10;

			// ---------- 文本覆盖层 ----------
			if (showTextOverlay)
			{
				WatermarkPreviewTextOverlay.Visibility = Visibility.Visible;
				var textContent = WatermarkTextContent?.Text?.Trim();
				if (WatermarkPreviewTextBlock != null)
				{
					// Text longer than 20 characters is cut to 20 plus an ellipsis, and empty text
					// shows the placeholder "水印".
					var displayText = !string.IsNullOrEmpty(textContent) ? (textContent.Length > 20 ? textContent.Substring(0, 20) + "…" : textContent) : "水印";
					WatermarkPreviewTextBlock.Text = displayText;
					var fontName = WatermarkFontName?.SelectedItem?.ToString() ?? "Microsoft YaHei";
					// An invalid font name is ignored and the block keeps its previous font.
					try { WatermarkPreviewTextBlock.FontFamily = new FontFamily(fontName); } catch { }
					// Font size is parsed with the invariant culture and falls back to 48. The
					// preview uses 0.4 times that value, clamped to 8–24: 48 → 19.2, 100 → 24, 10
					// → 8.
					var fontSizePt = double.TryParse(WatermarkFontSize?.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var fs) ? fs : 48;
					// 预览用缩放后的字号
					WatermarkPreviewTextBlock.FontSize = Math.Max(8, Math.Min(24, fontSizePt * 0.4));
					// The item Tag is expected to hold "r,g,b". If it does not parse, the previous
					// foreground stays in place.
					if (WatermarkTextColor?.SelectedItem is ComboBoxItem colorItem && colorItem.Tag != null)
					{
						var parts = colorItem.Tag.ToString()?.Split(',');
						if (parts?.Length >= 3 && byte.TryParse(parts[0], out var r) && byte.TryParse(parts[1], out var g) && byte.TryParse(parts[2], out var b))
							WatermarkPreviewTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(r, g, b));
					}
					var opacity = WatermarkTextOpacitySlider != null ? Math.Clamp(WatermarkTextOpacitySlider.Value / 100.0, 0, 1) : 0.4;
					WatermarkPreviewTextBlock.Opacity = opacity;
				}
				// A custom size of 0 or less falls back to a default box of 120×28 px.
				var tw = _watermarkCustomTextWidthPx > 0 ? _watermarkCustomTextWidthPx : 120;
				var th = _watermarkCustomTextHeightPx > 0 ? _watermarkCustomTextHeightPx : 28;
				WatermarkPreviewTextOverlay.Width = tw;
				WatermarkPreviewTextOverlay.Height = th;
				WatermarkPreviewTextOverlay.RenderTransform = new RotateTransform(_watermarkTextRotationDegrees);
				double wx, wy;
				// Index 11 uses the custom position in points, scaled to pixels per axis: 200 pt
				// on a 595 pt wide page shown 400 px wide gives about 134.5 px, and 400 pt on an
				// 842 pt page shown 566 px high gives about 268.9 px.
				if (textPosIndex == 11)
				{
					wx = _watermarkCustomTextLeftPt * _watermarkPreviewW / _watermarkPreviewPageWidthPt;
					wy = _watermarkCustomTextBottomPt * _watermarkPreviewH / _watermarkPreviewPageHeightPt;
				}
				else
				{
					var (gx, gy) = GetPreviewPosition(textPosIndex, _watermarkPreviewW, _watermarkPreviewH, tw, th);
					wx = gx;
					wy = gy;
				}
				// The position is clamped so the box stays on the canvas. If the box is larger
				// than the canvas, Min goes negative and Max pins it to 0.
				Canvas.SetLeft(WatermarkPreviewTextOverlay, Math.Max(0, Math.Min(_watermarkPreviewW - tw, wx)));
				Canvas.SetTop(WatermarkPreviewTextOverlay, Math.Max(0, Math.Min(_watermarkPreviewH - th, wy)));
			}
			else
			{
				WatermarkPreviewTextOverlay.Visibility = Visibility.Collapsed;
			}

			// ---------- 图片覆盖层 ----------
			if (showImageOverlay)
			{
				WatermarkPreviewImageOverlay.Visibility = Visibility.Visible;
				var imgPath = WatermarkImagePath?.Text?.Trim();
				// A new bitmap is loaded only for an existing file. Otherwise the previous image
				// remains, and load errors are ignored.
				if (!string.IsNullOrEmpty(imgPath) && File.Exists(imgPath))
				{
					try
					{
						var uri = new Uri(imgPath, UriKind.Absolute);
						WatermarkPreviewImageOverlayImg.Source = new System.Windows.Media.Imaging.BitmapImage(uri);
					}
					catch { }
				}
				// The image box defaults to 100×60 px when no custom size is set.
				var iw = _watermarkCustomImageWidthPx > 0 ? _watermarkCustomImageWidthPx : 100;
				var ih = _watermarkCustomImageHeightPx > 0 ? _watermarkCustomImageHeightPx : 60;
				WatermarkPreviewImageOverlay.Width = iw;
				WatermarkPreviewImageOverlay.Height = ih;
				WatermarkPreviewImageOverlay.RenderTransform = new RotateTransform(_watermarkImageRotationDegrees);
				// Unlike the text branch, opacity is set on the whole image overlay element.
				var opacity = WatermarkImageOpacitySlider != null ? Math.Clamp(WatermarkImageOpacitySlider.Value / 100.0, 0, 1) : 0.5;
				WatermarkPreviewImageOverlay.Opacity = opacity;
				double wx, wy;
				if (imagePosIndex == 11)
				{
					wx = _watermarkCustomImageLeftPt * _watermarkPreviewW / _watermarkPreviewPageWidthPt;
					wy = _watermarkCustomImageBottomPt * _watermarkPreviewH / _watermarkPreviewPageHeightPt;
				}
				else
				{
					var (gx, gy) = GetPreviewPosition(imagePosIndex, _watermarkPreviewW, _watermarkPreviewH, iw, ih);
					wx = gx;
					wy = gy;
				}
				Canvas.SetLeft(WatermarkPreviewImageOverlay, Math.Max(0, Math.Min(_watermarkPreviewW - iw, wx)));
				Canvas.SetTop(WatermarkPreviewImageOverlay, Math.Max(0, Math.Min(_watermarkPreviewH - ih, wy)));
			}
			else
			{
				WatermarkPreviewImageOverlay.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// 按九宫格位置计算预览中的坐标（24 边距）。
		/// </summary>
        private static (double x, double y) GetPreviewPosition(int index, double cw, double ch, double itemW, double itemH)
		{
			// Index 0 is the exact center. Indices 1–9 form a 3×3 grid in reading order with a 24
			// px margin, and any other index falls back to the center. For a 400 px canvas and a
			// 120 px item, left, center and right are 24, 140 and 256.
			if (index == 0) return ((cw - itemW) / 2, (ch - itemH) / 2);
			var m = 24.0;
			double left = m, centerX = (cw - itemW) / 2, right = cw - m - itemW;
			double top = m, centerY = (ch - itemH) / 2, bottom = ch - m - itemH;
            return index switch
			{
				1 => (left, top), 2 => (centerX, top), 3 => (right, top),
				4 => (left, centerY), 5 => (centerX, centerY), 6 => (right, centerY),
                7 => (left, bottom), 8 => (centerX, bottom), 9 => (right, bottom),
				_ => (centerX, centerY),
			};
		}

		// ============ 画布上的拖拽/旋转/缩放 ============

		private void WatermarkPreviewTextOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A drag cannot start while a rotate or resize gesture is in progress, so only one
			// gesture runs at a time.
			if (WatermarkPreviewTextOverlay == null || _watermarkRotatingText || _watermarkResizingText)
				return;
			// The start point is recorded in canvas coordinates. Capturing the mouse keeps move
			// and release events coming to the overlay when the pointer leaves it.
			_watermarkDraggingText = true;
			_watermarkDragStart = e.GetPosition(WatermarkPreviewCanvas);
			WatermarkPreviewTextOverlay.CaptureMouse();
		}
    }
}
