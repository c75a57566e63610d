/*
 * Stamps text and image watermarks onto chosen pages of a PDF. AddWatermark reads the source into
 * memory and imports every page into a new document. For each page in the target set it opens an
 * XGraphics on the page and calls DrawTextWatermark and DrawImageWatermark; other pages are copied
 * unchanged. Both draw routines size the mark, pick a position by mode (center, nine-grid through
 * GetNineGridPoint, custom, or tiled) and rotate about the mark's center inside Save/Restore, so
 * no transform carries over to the next mark. Image opacity is applied by pre-rendering the
 * picture into a translucent PNG with WPF imaging, and a write over the source goes through a
 * randomly named side file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
namespace MyAPP.Services;
/// <summary>
/// 为 PDF 添加文字或图片水印：支持任意角度旋转、多种位置、逐页设置，以及单页/多页应用。
/// </summary>
public static class PdfWatermarkService
{
    /// <summary>水印位置模式。</summary>
    public enum PositionMode
    {
        /// <summary>居中</summary>
        Center,

        /// <summary>九宫格（按 NineGridPosition 指定）</summary>
        NineGrid,

        /// <summary>平铺</summary>
        Tiled,

        /// <summary>自定义坐标</summary>
        Custom
    }

    /// <summary>九宫格位置。</summary>
    public enum NineGridPosition
    {
        /// <summary>
        /// Listed row by row from the top; GetNineGridPoint turns each into a top-left point 36
        /// points in from the matching page edges, or centered on that axis.
        /// </summary>
        TopLeft, TopCenter, TopRight,
        MiddleLeft, Center, MiddleRight,
        BottomLeft, BottomCenter, BottomRight
    }

    /// <summary>
    /// Reported once per page, including pages left unmarked; CurrentPage is one-based, so it runs
    /// from 1 to TotalPages.
    /// </summary>
    public sealed class WatermarkProgress
    {
        public int CurrentPage { get; init; }
        public int TotalPages { get; init; }
        public string Message { get; init; } = "";
    }

    /// <summary>
    /// 为指定 PDF 的指定页（或全部）添加文字/图片水印，输出到 <paramref name="outputPath"/>。
    /// </summary>
    /// <param name="sourcePath">源 PDF 路径。</param>
    /// <param name="outputPath">输出 PDF 路径。</param>
    /// <param name="textOptions">文字水印参数；null 或 Text 空则不加文字水印。</param>
    /// <param name="imageOptions">图片水印参数；null 或路径无效则不加图片水印。</param>
    /// <param name="pageIndicesZeroBased">要加水印的页索引（0 基）。null 或空表示所有页。</param>
    /// <param name="progress">进度回调（可选）。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <exception cref="FileNotFoundException">源文件不存在。</exception>
    /// <exception cref="InvalidOperationException">页索引无效或没有可用页。</exception>
    /// <exception cref="OperationCanceledException">用户取消。</exception>
    public static void AddWatermark(
        string sourcePath,
        string outputPath,
        TextWatermarkOptions? textOptions,
        ImageWatermarkOptions? imageOptions,
        IReadOnlyList<int>? pageIndicesZeroBased,
        IProgress<WatermarkProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);
        // Only null is checked here: options that are present but have blank text or a missing
        // image pass, and the result is an unmarked copy of the PDF.
        if (textOptions == null && imageOptions == null)
            throw new ArgumentException("请至少启用文字水印或图片水印。");

        // Chosen before anything is written, so that writing over the source goes to a side file;
        // see GetWritePathAvoidingLock.
        var writePath = GetWritePathAvoidingLock(sourcePath, outputPath);
        // Reading the whole file into memory means the source is not read from disk again, so the
        // later save and move can replace that same path.
        var pdfBytes = File.ReadAllBytes(sourcePath);
        cancellationToken.ThrowIfCancellationRequested();

        using var inStream = new MemoryStream(pdfBytes);
        // Import mode is what allows these pages to be added to the separate outDoc below.
        using var inDoc = PdfReader.Open(inStream, PdfDocumentOpenMode.Import);
        var totalPages = inDoc.PageCount;
        var targetSet = GetTargetPageIndices(totalPages, pageIndicesZeroBased);
        // Reached when every requested index is out of range, e.g. [5, 9] on a 3-page file.
        if (targetSet.Count == 0)
            throw new InvalidOperationException("没有可应用水印的页面。");

        using var outDoc = new PdfDocument();
        for (int i = 0; i < inDoc.PageCount; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new WatermarkProgress { Message = $"正在处理第 {i + 1} / {totalPages} 页…", CurrentPage = i + 1, TotalPages = totalPages });

            var inPage = inDoc.Pages[i];
            // Drawing targets the page as it sits in outDoc, fetched on the next line as the last
            // page added, so inDoc is never drawn on.
            outDoc.AddPage(inPage);
            var outPage = outDoc.Pages[outDoc.PageCount - 1];
            // Page size in points; both draw routines place their marks in this space.
            double pageWidth = outPage.Width.Point;
            double pageHeight = outPage.Height.Point;

            if (targetSet.Contains(i))
            {
                // Disposed at the end of this if block, which finishes drawing on this page before
                // the next page is imported.
                using var gfx = XGraphics.FromPdfPage(outPage);
                if (textOptions != null && !string.IsNullOrWhiteSpace(textOptions.Text))
                    DrawTextWatermark(gfx, pageWidth, pageHeight, textOptions);
                if (imageOptions != null && !string.IsNullOrWhiteSpace(imageOptions.ImagePath) && File.Exists(imageOptions.ImagePath))
                    DrawImageWatermark(gfx, pageWidth, pageHeight, imageOptions);
            }
        }

        if (outDoc.PageCount == 0)
            throw new InvalidOperationException("没有可用的页面。");

        // A cancellation at any point before here leaves no output file, because the file is only
        // created on the next line.
        cancellationToken.ThrowIfCancellationRequested();
        using (var fs = File.Create(writePath))
            outDoc.Save(fs, closeStream: false);
        // True only when GetWritePathAvoidingLock chose a side file; the overwrite move then puts
        // the result at the output path, which is the source.
        if (Path.GetFullPath(writePath) != Path.GetFullPath(outputPath))
            File.Move(writePath, outputPath, true);
    }

    /// <summary>
    /// 按 <see cref="WatermarkOptions"/> 添加水印；失败或取消均返回 false。
    /// </summary>
    public static bool AddWatermark(string sourcePath, string outputPath, WatermarkOptions options, CancellationToken cancellationToken = default)
    {
        // Any exception, including cancellation or a null options object, becomes false, so the
        // caller does not learn the reason.
        try
        {
            AddWatermark(sourcePath, outputPath, options.TextWatermark, options.ImageWatermark, options.PageIndices, null, cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static HashSet<int> GetTargetPageIndices(int totalPages, IReadOnlyList<int>? pageIndicesZeroBased)
    {
        // Null and empty both mean every page, e.g. totalPages 3 gives {0, 1, 2}.
        if (pageIndicesZeroBased == null || pageIndicesZeroBased.Count == 0)
        {
            var all = new HashSet<int>();
            for (int i = 0; i < totalPages; i++) all.Add(i);
            return all;
        }

        var set = new HashSet<int>();
        foreach (int i in pageIndicesZeroBased)
        {
            // Out-of-range indices are dropped without error and duplicates collapse, so [1, 1, 7]
            // on a 3-page file gives {1}.
            if (i >= 0 && i < totalPages) set.Add(i);
        }

        return set;
    }

    private static void DrawTextWatermark(XGraphics gfx, double pageWidth, double pageHeight, TextWatermarkOptions opt)
    {
        var font = new XFont(opt.FontName, opt.FontSizePt);
        // Alpha comes from Opacity clamped to 0..1 and scaled to a byte, e.g. 0.4 gives 102.
        var brush = new XSolidBrush(XColor.FromArgb(
            (byte)(Math.Clamp(opt.Opacity, 0, 1) * 255),
            opt.R, opt.G, opt.B));
        // CRLF and a lone CR are turned into LF first, so every line-break form splits the same
        // way.
        var lines = (opt.Text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        if (lines.Length == 0) return;

        // Every row gets the height of "A", so the block height is that height times the line
        // count, while the block width is the widest line.
        double lineHeight = gfx.MeasureString("A", font).Height;
        double w = 0, h = 0;
        foreach (var line in lines)
        {
            var size = gfx.MeasureString(line, font);
            if (size.Width > w) w = size.Width;
        }

        h = lineHeight * lines.Length;
        var baseSize = new XSize(w, h);

        if (opt.PositionMode == PositionMode.Tiled)
        {
            // The gap is at least 30% of the block, and each step moves by block size plus gap;
            // e.g. width 200 and spacing 120 on a 595-point page give columns at x 120, 440 and
            // 760, the last one partly off the page.
            double stepX = Math.Max(opt.TileSpacingHorizontalPt, baseSize.Width * 0.3);
            double stepY = Math.Max(opt.TileSpacingVerticalPt, baseSize.Height * 0.3);
            // Both loops run one block past the page edge, so partly visible tiles still cover the
            // far sides.
            for (double ty = stepY; ty < pageHeight + baseSize.Height; ty += baseSize.Height + stepY)
            {
                // Each tile is rotated about its own center inside DrawTextBlock.
                for (double tx = stepX; tx < pageWidth + baseSize.Width; tx += baseSize.Width + stepX)
                    DrawTextBlock(gfx, font, brush, lines, lineHeight, baseSize.Width, tx, ty, opt.RotationDegrees);
            }
            return;
        }

        // Center is the default and also the result for any mode not handled below.
        double x = (pageWidth - baseSize.Width) / 2, y = (pageHeight - baseSize.Height) / 2;
        if (opt.PositionMode == PositionMode.Custom)
        {
            // Custom values are used as the block's x and y with no adjustment for its size.
            x = opt.CustomLeftPt;
            y = opt.CustomBottomPt;
        }
        else if (opt.PositionMode == PositionMode.NineGrid)
            (x, y) = GetNineGridPoint(pageWidth, pageHeight, baseSize.Width, baseSize.Height, opt.NineGridPosition);

        gfx.Save();
        // Translate, rotate and translate back turn the block about its own center instead of the
        // page origin; the block is then drawn with rotation 0 so the angle is not applied twice.
        gfx.TranslateTransform(x + baseSize.Width / 2, y + baseSize.Height / 2);
        gfx.RotateTransform(opt.RotationDegrees);
        gfx.TranslateTransform(-(x + baseSize.Width / 2), -(y + baseSize.Height / 2));
        DrawTextBlock(gfx, font, brush, lines, lineHeight, baseSize.Width, x, y, 0);
        gfx.Restore();
    }

    private static void DrawTextBlock(XGraphics gfx, XFont font, XSolidBrush brush, string[] lines, double lineHeight, double blockWidth, double x, double y, double rotationDegrees)
    {
        // Only the tiled path passes a nonzero angle here; the center-pivot transform is wrapped
        // in Save/Restore so it ends with this block.
        if (rotationDegrees != 0)
        {
            gfx.Save();
            gfx.TranslateTransform(x + blockWidth / 2, y + lineHeight * lines.Length / 2);
            gfx.RotateTransform(rotationDegrees);
            gfx.TranslateTransform(-(x + blockWidth / 2), -(y + lineHeight * lines.Length / 2));
        }
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Each line is centered in a row of the full block width, so shorter lines sit
            // centered under longer ones.
            var rect = new XRect(x, y + i * lineHeight, blockWidth, lineHeight);
            gfx.DrawString(line, font, brush, rect, XStringFormats.Center);
        }
        if (rotationDegrees != 0) gfx.Restore();
    }

    private static void DrawImageWatermark(XGraphics gfx, double pageWidth, double pageHeight, ImageWatermarkOptions opt)
    {
        XImage? image = null;
        Stream? imageStream = null;
        try
        {
            // Made absolute because TryCreateImageWithOpacity builds an absolute Uri from this
            // path.
            string fullPath = Path.GetFullPath(opt.ImagePath);
            if (!File.Exists(fullPath)) return;

            double opacity = Math.Clamp(opt.Opacity, 0, 1);
            double widthPt, heightPt;

            // Near-opaque values skip the WPF pass; if that pass fails, the file is loaded as it
            // is and drawn with no added transparency.
            if (opacity < 0.999 && TryCreateImageWithOpacity(fullPath, opacity, out imageStream, out widthPt, out heightPt) && imageStream != null)
            {
                image = XImage.FromStream(imageStream);
            }
            else
            {
                image = XImage.FromFile(fullPath);
                // Pixels to points at 96 DPI, e.g. 400 px becomes 300 points.
                widthPt = image.PixelWidth * 72.0 / 96.0;
                heightPt = image.PixelHeight * 72.0 / 96.0;
            }

            double itemW = widthPt, itemH = heightPt;
            // An explicit size wins only when both dimensions are positive, and it may stretch the
            // image; otherwise the Max limits shrink it with its aspect ratio kept.
            if (opt.CustomWidthPt > 0 && opt.CustomHeightPt > 0)
            {
                itemW = opt.CustomWidthPt;
                itemH = opt.CustomHeightPt;
            }
            else if (opt.MaxWidthPt > 0 || opt.MaxHeightPt > 0)
            {
                // The scale starts at 1, so the image is never enlarged; e.g. 300 × 150 points
                // with max 200 × 200 gives scale 0.667 and a 200 × 100 image.
                double scale = 1;
                if (opt.MaxWidthPt > 0 && widthPt > opt.MaxWidthPt)
                    scale = Math.Min(scale, opt.MaxWidthPt / widthPt);
                if (opt.MaxHeightPt > 0 && heightPt > opt.MaxHeightPt)
                    scale = Math.Min(scale, opt.MaxHeightPt / heightPt);
                itemW = widthPt * scale;
                itemH = heightPt * scale;
            }

            double x, y;
            if (opt.PositionMode == PositionMode.Custom)
            {
                x = opt.CustomLeftPt;
                y = opt.CustomBottomPt;
                DrawImageWithRotation(gfx, image, x, y, itemW, itemH, opt.RotationDegrees, opt.Opacity);
                return;
            }

            if (opt.PositionMode == PositionMode.Center)
            {
                x = (pageWidth - itemW) / 2;
                y = (pageHeight - itemH) / 2;
                DrawImageWithRotation(gfx, image, x, y, itemW, itemH, opt.RotationDegrees, opt.Opacity);
                return;
            }

            if (opt.PositionMode == PositionMode.NineGrid)
            {
                (x, y) = GetNineGridPoint(pageWidth, pageHeight, itemW, itemH, opt.NineGridPosition);
                DrawImageWithRotation(gfx, image, x, y, itemW, itemH, opt.RotationDegrees, opt.Opacity);
                return;
            }

            // Reached for Tiled and for any mode not matched above; the spacing is at least 20% of
            // the image size.
            double stepX = Math.Max(opt.TileSpacingHorizontalPt, itemW * 0.2);
            double stepY = Math.Max(opt.TileSpacingVerticalPt, itemH * 0.2);
            for (double ty = stepY; ty < pageHeight + itemH; ty += itemH + stepY)
            {
                for (double tx = stepX; tx < pageWidth + itemW; tx += itemW + stepX)
                    DrawImageWithRotation(gfx, image, tx, ty, itemW, itemH, opt.RotationDegrees, opt.Opacity);
            }
        }
        finally
        {
            // Disposed only here, after every tile is drawn, so the memory stream behind an image
            // made from it stays open for the whole drawing.
            image?.Dispose();
            imageStream?.Dispose();
        }
    }

    /// <summary>
    /// Bakes opacity into the pixels: it draws the bitmap through an ImageBrush with that Opacity
    /// onto a visual, renders the visual into a 96-DPI premultiplied-alpha bitmap of the same pixel
    /// size and encodes it as PNG in memory. On success the caller owns the returned stream,
    /// positioned at 0; any exception returns false with a null stream.
    /// </summary>
    private static bool TryCreateImageWithOpacity(string path, double opacity, out Stream? stream, out double widthPt, out double heightPt)
    {
        stream = null;
        widthPt = heightPt = 0;
        try
        {
            var bmp = new BitmapImage(new Uri(path, UriKind.Absolute));
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            // A zero-size image returns false, so the caller falls back to loading the file
            // directly.
            if (w <= 0 || h <= 0) return false;
            widthPt = w * 72.0 / 96.0;
            heightPt = h * 72.0 / 96.0;

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var brush = new ImageBrush(bmp) { Opacity = opacity };
                dc.DrawRectangle(brush, null, new System.Windows.Rect(0, 0, w, h));
            }

            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            var ms = new MemoryStream();
            enc.Save(ms);
            ms.Position = 0;
            stream = ms;
            return true;
        }
        catch { return false; }
    }

    private static void DrawImageWithRotation(XGraphics gfx, XImage image, double x, double y, double w, double h, double rotationDegrees, double opacity)
    {
        gfx.Save();
        // The transform is skipped for whole turns, e.g. 360 or -720 leave remainder 0;
        // Save/Restore still wraps the draw so the graphics state stays balanced.
        if (Math.Abs(rotationDegrees % 360) >= 0.01)
        {
            gfx.TranslateTransform(x + w / 2, y + h / 2);
            gfx.RotateTransform(rotationDegrees);
            gfx.TranslateTransform(-(x + w / 2), -(y + h / 2));
        }
        gfx.DrawImage(image, x, y, w, h);
        gfx.Restore();
    }

    private static (double x, double y) GetNineGridPoint(double pageWidth, double pageHeight, double itemW, double itemH, NineGridPosition pos)
    {
        // The gap in points kept from the edge for the outer cells; e.g. on a 595-point-wide page
        // with a 200-point item, right is 359 and centerX is 197.5.
        const double margin = 36;
        double left = margin;
        double right = pageWidth - margin - itemW;
        double centerX = (pageWidth - itemW) / 2;
        double top = margin;
        double bottom = pageHeight - margin - itemH;
        double centerY = (pageHeight - itemH) / 2;

        // Top and left are measured from the page's top-left origin, so y grows downward.
        return pos switch
        {
            NineGridPosition.TopLeft => (left, top),
            NineGridPosition.TopCenter => (centerX, top),
            NineGridPosition.TopRight => (right, top),
            NineGridPosition.MiddleLeft => (left, centerY),
            NineGridPosition.Center => (centerX, centerY),
            NineGridPosition.MiddleRight => (right, centerY),
            NineGridPosition.BottomLeft => (left, bottom),
            NineGridPosition.BottomCenter => (centerX, bottom),
            NineGridPosition.BottomRight => (right, bottom),
            _ => (centerX, centerY)
        };
    }

    private static string GetWritePathAvoidingLock(string sourcePath, string outputPath)
    {
        string fullSource = Path.GetFullPath(sourcePath);
        string fullOutput = Path.GetFullPath(outputPath);
        // The match ignores case, so paths that differ only in case count as the same file.
        if (string.Equals(fullSource, fullOutput, StringComparison.OrdinalIgnoreCase))
            return Path.Combine(Path.GetDirectoryName(outputPath) ?? Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
        return outputPath;
    }

    /// <summary>一次添加水印的全部参数。</summary>
    public sealed class WatermarkOptions
    {
        public TextWatermarkOptions? TextWatermark { get; set; }
        public ImageWatermarkOptions? ImageWatermark { get; set; }
        /// <summary>要加水印的页索引（0 基）；null 表示所有页。</summary>
        public IReadOnlyList<int>? PageIndices { get; set; }
        public double Opacity { get; set; } = 0.4;
    }

    /// <summary>文字水印参数。</summary>
    public sealed class TextWatermarkOptions
    {
        /// <summary>
        /// Blank or whitespace-only text makes AddWatermark skip the text mark on every page.
        /// </summary>
        public string Text { get; set; } = "";
        public string FontName { get; set; } = "Microsoft YaHei";
        public double FontSizePt { get; set; } = 48;
        /// <summary>
        /// Combined with Opacity into the ARGB brush color.
        /// </summary>
        public byte R { get; set; } = 180;
        public byte G { get; set; } = 180;
        public byte B { get; set; } = 180;
        public double Opacity { get; set; } = 0.4;
        /// <summary>
        /// Degrees applied about the block's center; the direction follows
        /// XGraphics.RotateTransform.
        /// </summary>
        public double RotationDegrees { get; set; } = 0;
        public PositionMode PositionMode { get; set; } = PositionMode.Center;
        public NineGridPosition NineGridPosition { get; set; } = NineGridPosition.Center;
        /// <summary>
        /// Read only in Custom mode, as the block's x and y.
        /// </summary>
        public double CustomLeftPt { get; set; } = 0;
        public double CustomBottomPt { get; set; } = 0;
        /// <summary>
        /// These are lower bounds, because the tiled gap is never less than 30% of the block size.
        /// </summary>
        public double TileSpacingHorizontalPt { get; set; } = 120;
        public double TileSpacingVerticalPt { get; set; } = 120;
    }

    /// <summary>图片水印参数。</summary>
    public sealed class ImageWatermarkOptions
    {
        /// <summary>
        /// An empty path or a missing file makes AddWatermark skip the image mark.
        /// </summary>
        public string ImagePath { get; set; } = "";
        /// <summary>
        /// These limits only shrink the image and keep its aspect ratio; they are ignored when both
        /// Custom sizes are positive, and 0 turns a limit off.
        /// </summary>
        public double MaxWidthPt { get; set; } = 200;
        public double MaxHeightPt { get; set; } = 200;
        public double CustomWidthPt { get; set; } = 0;
        public double CustomHeightPt { get; set; } = 0;
        /// <summary>
        /// Values at or above 0.999 draw the image unchanged; lower values go through the WPF
        /// pre-render.
        /// </summary>
        public double Opacity { get; set; } = 0.5;
        public double RotationDegrees { get; set; } = 0;
        public PositionMode PositionMode { get; set; } = PositionMode.Center;
        public NineGridPosition NineGridPosition { get; set; } = NineGridPosition.Center;
        public double CustomLeftPt { get; set; } = 0;
        public double CustomBottomPt { get; set; } = 0;
        /// <summary>
        /// These are lower bounds, because the tiled gap is at least 20% of the image size.
        /// </summary>
        public double TileSpacingHorizontalPt { get; set; } = 80;
        public double TileSpacingVerticalPt { get; set; } = 80;
    }
}
