/*
 * Finds ID, mobile and bank card numbers in a PDF's text and blacks out chosen boxes by turning
 * whole pages into pictures. Detect reads letters with PdfPig, rebuilds each page's text, matches
 * digit runs, classes each run with GetTypeName and boxes it in PDF points. Erase takes those
 * boxes plus manual ones and renders each affected page with PDFium through Docnet. FillBlack
 * paints the boxes black, ToBmp wraps the pixels as a BMP, and PdfSharp draws that as the new
 * page, while other pages are copied unchanged. The output file is written only after every page
 * is done.
 */
using System.Text;
using System.Text.RegularExpressions;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using MyAPP.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace MyAPP.Services;

/// <summary>
/// 删除敏感信息：检测身份证号、手机号、银行卡号，并把选中区域从页面中物理擦除（基于 PdfPig、PDFium 与 PdfSharp）。
/// </summary>
public static class SensitiveEraseService
{
    /// <summary>
    /// Progress for one page; CurrentPage runs from 1 to TotalPages.
    /// </summary>
    public sealed class EraseProgress
    {
        public int CurrentPage { get; init; }
        public int TotalPages { get; init; }
        public string Message { get; init; } = "";
    }

    /// <summary>擦除页的渲染倍率：2 倍即 144 DPI。</summary>
    private const double RenderScale = 2;

    // A whole run of digits is one candidate; an ID number may end in X.
    private static readonly Regex NumberRun = new(@"(?<!\d)(\d{17}[\dXx]|\d+)(?!\d)");

    /// <summary>
    /// 检测 PDF 中的敏感信息。enabledTypes 可含「身份证号」「手机号」「银行卡号」；结果默认不勾选。
    /// </summary>
    public static List<SensitiveMatchItem> Detect(string pdfPath, List<string> enabledTypes)
    {
        if (!File.Exists(pdfPath))
            throw new FileNotFoundException("源文件不存在。", pdfPath);
        var result = new List<SensitiveMatchItem>();
        using var document = PigDocument.Open(pdfPath);
        foreach (var page in document.GetPages())
        {
            // The page text is built letter by letter, remembering which letter each character
            // came from, so a match can be boxed by its letters.
            var letters = page.Letters;
            var text = new StringBuilder();
            var letterOfChar = new List<int>();
            for (var i = 0; i < letters.Count; i++)
            {
                // A new line or a wide gap separates two numbers that no space glyph divides.
                if (i > 0 && (Math.Abs(letters[i].StartBaseLine.Y - letters[i - 1].StartBaseLine.Y) > 1
                    || letters[i].StartBaseLine.X - letters[i - 1].EndBaseLine.X > letters[i - 1].Width))
                {
                    text.Append('\n');
                    // The separator is given the index of the letter after it, so letterOfChar
                    // keeps exactly one entry per character of text.
                    letterOfChar.Add(i);
                }
                // A letter's Value can hold more than one character, or be null and count as
                // empty; each of its characters maps back to the same letter.
                foreach (var ch in letters[i].Value ?? "")
                {
                    text.Append(ch);
                    letterOfChar.Add(i);
                }
            }

            // Example: 18 digits side by side on one line give one 18-character match, classed as
            // an ID. A 20-digit run still matches whole, and GetTypeName then drops it.
            foreach (Match m in NumberRun.Matches(text.ToString()))
            {
                var typeName = GetTypeName(m.Value);
                if (typeName == null || !enabledTypes.Contains(typeName)) continue;
                // A match never contains the inserted newline, so first and last are real letters.
                // The box is the union of every letter between them; a match over letters 40 to 57
                // spans from the leftmost to the rightmost and the lowest to the highest edge
                // among them.
                var first = letterOfChar[m.Index];
                var last = letterOfChar[m.Index + m.Length - 1];
                double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
                for (var i = first; i <= last; i++)
                {
                    var r = letters[i].BoundingBox;
                    left = Math.Min(left, r.Left);
                    bottom = Math.Min(bottom, r.Bottom);
                    right = Math.Max(right, r.Right);
                    top = Math.Max(top, r.Top);
                }
                // PdfPig numbers pages from 1, while the model counts from 0.
                result.Add(new SensitiveMatchItem
                {
                    TypeName = typeName,
                    Text = m.Value,
                    PageIndex = page.Number - 1,
                    Left = left,
                    Bottom = bottom,
                    Width = right - left,
                    Height = top - bottom
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Each number gets one kind by its shape, so an 18-digit ID is not also a bank card.
    /// </summary>
    private static string? GetTypeName(string number)
    {
        // Checks run in order. Length 18 wins first, and only it can end in X. Next comes an
        // 11-digit number starting with 1 whose second digit is 3 to 9. Any other length from 16
        // to 19 (16, 17 or 19) is a card. A 12-digit run, for example, returns null and is
        // skipped.
        if (number.Length == 18)
            return "身份证号";
        if (number.Length == 11 && number[0] == '1' && number[1] >= '3' && number[1] <= '9')
            return "手机号";
        if (number.Length >= 16 && number.Length <= 19)
            return "银行卡号";
        return null;
    }

    /// <summary>
    /// 擦除指定区域：有区域的页面渲染为图片，区域涂黑后替换原页面内容，原文字不再保留；其余页面保持不变。
    /// 区域坐标为 PDF 点，左下角为原点。
    /// </summary>
    public static void Erase(string sourcePath, string outputPath,
        IReadOnlyList<(int PageIndex, double Left, double Bottom, double Width, double Height)> autoRegions,
        IReadOnlyList<(int PageIndex, double Left, double Bottom, double Width, double Height)> manualRegions,
        IProgress<EraseProgress>? progress, CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);
        // Automatic and manual boxes are grouped by page, so a page with several boxes is rendered
        // once and all of them are painted on it. A region whose page index is past the last page
        // is never looked up.
        var regionsByPage = autoRegions.Concat(manualRegions).ToLookup(r => r.PageIndex);
        // This is decided before anything is written: when the output names the source file,
        // saving goes to a temporary file first.
        var writePath = GetWritePathAvoidingLock(sourcePath, outputPath);
        // The source is read into memory once, and both PdfSharp and Docnet work from these bytes,
        // so the source file is not held open while the output is written.
        var bytes = File.ReadAllBytes(sourcePath);

        using var inStream = new MemoryStream(bytes);
        // Import mode allows pages of inDoc to be added to outDoc.
        using var inDoc = PdfReader.Open(inStream, PdfDocumentOpenMode.Import);
        using var outDoc = new PdfDocument();
        // Docnet renders at RenderScale, so each page's pixel size follows from this factor.
        using var docReader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(RenderScale));
        var totalPages = inDoc.PageCount;
        for (var i = 0; i < totalPages; i++)
        {
            // Cancellation is checked before each page and again before saving, so a cancel never
            // creates or replaces the output file.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new EraseProgress { Message = $"正在处理第 {i + 1} / {totalPages} 页…", CurrentPage = i + 1, TotalPages = totalPages });
            var inPage = inDoc.Pages[i];
            // Pages without regions are copied as they are, keeping their text and vector content.
            if (!regionsByPage.Contains(i))
            {
                outDoc.AddPage(inPage);
                continue;
            }

            double pageWidth = inPage.Width.Point, pageHeight = inPage.Height.Point;
            using var pageReader = docReader.GetPageReader(i);
            int w = pageReader.GetPageWidth(), h = pageReader.GetPageHeight();
            var pixels = pageReader.GetImage(new NaiveTransparencyRemover(255, 255, 255));
            // Regions flip from bottom-left points to top-left pixels. On a 595×842-point page
            // rendered at 1190×1684, a box with Left 100, Bottom 700, Width 50 and Height 20
            // becomes x 200..300 and y 244..284.
            foreach (var r in regionsByPage[i])
                FillBlack(pixels, w, h, r.Left * w / pageWidth, (pageHeight - r.Bottom - r.Height) * h / pageHeight,
                    (r.Left + r.Width) * w / pageWidth, (pageHeight - r.Bottom) * h / pageHeight);

            // The rendered page replaces the original, so no text or drawing under a region is left.
            var outPage = outDoc.AddPage();
            // The new page keeps the original size in points, and the image is stretched over it,
            // so the page looks the same apart from the black boxes.
            outPage.Width = XUnit.FromPoint(pageWidth);
            outPage.Height = XUnit.FromPoint(pageHeight);
            using var bmp = new MemoryStream(ToBmp(pixels, w, h));
            using var image = XImage.FromStream(bmp);
            using var gfx = XGraphics.FromPdfPage(outPage);
            gfx.DrawImage(image, 0, 0, pageWidth, pageHeight);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Saving happens only after every page is built. With a temporary write path, the finished
        // file then replaces outputPath, so a failure while saving leaves the source as it was.
        using (var fs = File.Create(writePath))
            outDoc.Save(fs, false);
        if (writePath != outputPath)
            File.Move(writePath, outputPath, true);
    }

    /// <summary>把像素矩形（左上角为原点）涂黑，超出图片的部分被裁掉。</summary>
    private static void FillBlack(byte[] bgra, int width, int height, double x0, double y0, double x1, double y1)
    {
        // Coordinates round outward (floor on the start, ceiling on the end) and are clamped to
        // the image, so x 199.4..300.2 fills columns 199 to 300. A box fully outside the image, or
        // one whose end is not past its start, fills nothing.
        int left = Math.Max(0, (int)Math.Floor(x0)), right = Math.Min(width, (int)Math.Ceiling(x1));
        int top = Math.Max(0, (int)Math.Floor(y0)), bottom = Math.Min(height, (int)Math.Ceiling(y1));
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++)
            {
                // There are four bytes per pixel in row-major order, and alpha is set to opaque.
                var p = (y * width + x) * 4;
                bgra[p] = bgra[p + 1] = bgra[p + 2] = 0;
                bgra[p + 3] = 255;
            }
    }

    /// <summary>BGRA 像素写成 24 位 BMP（行自下而上，每行补齐到 4 字节）。</summary>
    private static byte[] ToBmp(byte[] bgra, int width, int height)
    {
        // Each BMP row holds 3 bytes per pixel, padded to a multiple of 4: a width of 1190 needs
        // 3570 bytes and is stored as 3572.
        var stride = (width * 3 + 3) & ~3;
        // The first 54 bytes are the 14-byte file header plus the 40-byte info header, and pixel
        // data follows them.
        var bmp = new byte[54 + stride * height];
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        // The fields written are file size, data offset, info header size, width, height, one
        // plane, 24 bits per pixel and data size; compression and the remaining fields stay zero.
        BitConverter.TryWriteBytes(bmp.AsSpan(2), bmp.Length);
        BitConverter.TryWriteBytes(bmp.AsSpan(10), 54);
        BitConverter.TryWriteBytes(bmp.AsSpan(14), 40);
        BitConverter.TryWriteBytes(bmp.AsSpan(18), width);
        BitConverter.TryWriteBytes(bmp.AsSpan(22), height);
        BitConverter.TryWriteBytes(bmp.AsSpan(26), (short)1);
        BitConverter.TryWriteBytes(bmp.AsSpan(28), (short)24);
        BitConverter.TryWriteBytes(bmp.AsSpan(34), stride * height);
        for (var y = 0; y < height; y++)
        {
            // A positive height means rows are stored bottom-up, so source row y goes to row
            // height-1-y.
            var row = 54 + (height - 1 - y) * stride;
            for (var x = 0; x < width; x++)
            {
                var p = (y * width + x) * 4;
                // Alpha is dropped, and the B, G and R bytes copy straight across because BMP
                // stores them in that order.
                bmp[row + x * 3] = bgra[p];
                bmp[row + x * 3 + 1] = bgra[p + 1];
                bmp[row + x * 3 + 2] = bgra[p + 2];
            }
        }
        return bmp;
    }

    /// <summary>
    /// Returns outputPath unless it names the same file as sourcePath, compared as full paths
    /// ignoring case. In that case it returns a random .pdf name in the output's folder, which
    /// Erase later moves over outputPath. For a bare file name the folder part is empty, so the
    /// temporary file goes to the current folder.
    /// </summary>
    private static string GetWritePathAvoidingLock(string sourcePath, string outputPath)
    {
        var fullSource = Path.GetFullPath(sourcePath);
        var fullOutput = Path.GetFullPath(outputPath);
        if (string.Equals(fullSource, fullOutput, StringComparison.OrdinalIgnoreCase))
            return Path.Combine(Path.GetDirectoryName(outputPath) ?? Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
        return outputPath;
    }
}
