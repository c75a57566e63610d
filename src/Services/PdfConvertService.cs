using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Core;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;
using DrawingML = DocumentFormat.OpenXml.Drawing;
using Pictures = DocumentFormat.OpenXml.Drawing.Pictures;
using Diag = System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace MyAPP.Services
{
    /// <summary>
    /// PDF to other format conversion services (Word, Excel, text, images, HTML)
    /// </summary>
    public static class PdfConvertService
    {
        /// <summary>
        /// Requested render size passed to RenderPage by both ToImages and ToHtml, so both exports
        /// request pages at the same size.
        /// </summary>
        private const int ExportImageWidth = 1200;
        private const int ExportImageHeight = 1600;

        /// <summary>
        /// Page text extraction with reading order and spacing (for export*).
        /// Uses PdfPig TextExtractor when available; falls back to word order only.
        /// </summary>
        private static string GetPageText(Page page)
        {
            // Any exception from the extractor is swallowed, and the fallback joins words with
            // single spaces, so line breaks within that page are lost.
            try
            {
                return UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page, true);
            }
            catch
            {
                return string.Join(" ", page.GetWords().Select(w => w.Text));
            }
        }

        /// <summary>
        /// PDF转文本
        /// </summary>
        public static void ToTxt(string pdfPath, string outputPath)
        {
            using var document = PdfDocument.Open(pdfPath);
            var sb = new System.Text.StringBuilder();

            // Pages are separated by one line break, added only once the builder has content;
            // leading pages whose text is empty therefore add no blank lines.
            foreach (var page in document.GetPages())
            {
                var text = GetPageText(page);
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(text);
            }

            // Encoding.UTF8 makes File.WriteAllText emit a byte order mark before the text.
            File.WriteAllText(outputPath, sb.ToString(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// PDF转Word - preserves formatting (font size, family, bold/italic) and images inline.
        /// </summary>
        public static void ToDocx(string pdfPath, string outputPath)
        {
            using var document = PdfDocument.Open(pdfPath);

            using var wordDoc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
            MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
            mainPart.Document = new W.Document();
            var body = mainPart.Document.AppendChild(new W.Body());
            // This counter is incremented once for each image placed, so ids stay unique across
            // pages.
            uint docPropId = 1;

            // Font size: half-points = points * 2. Min 1 half-point.
            foreach (var page in document.GetPages())
            {
                // A null Letters collection is treated as a page with no text, so only its images
                // are placed.
                var letters = page.Letters ?? Array.Empty<Letter>();
                var images = page.GetImages().ToList();

                // Build content items with Y (descending), X (ascending) = reading order; more exact: compare Y then X
                var items = new List<(double y, double x, bool isLetter, Letter letter, IPdfImage image)>();
                foreach (var letter in letters)
                    items.Add((letter.Location.Y, letter.Location.X, true, letter, null));
                foreach (var img in images)
                {
                    var b = img.Bounds;
                    // An image is keyed by its top-left corner, so it sorts among the text at the
                    // height of its top edge.
                    items.Add((b.Top, b.Left, false, null, img));
                }
                // Example: items at (y 700, x 50), (700, 10) and (680, 5) come out as x 10, x 50,
                // then the y 680 item. Y is compared exactly, so a superscript raised by a
                // fraction of a unit sorts before its whole line.
                items.Sort((a, b) =>
                {
                    int c = b.y.CompareTo(a.y);  // descending Y = top to bottom
                    if (c != 0) return c;
                    return a.x.CompareTo(b.x);    // left to right
                });

                // An empty page adds nothing to the body; no page break or empty paragraph marks
                // it.
                if (items.Count == 0) continue;

                // Starts 3 units above the first item, so the first letter differs by more than
                // the 2-unit tolerance and opens the page's first paragraph.
                double lastY = items[0].y + 2 + 1;
                // The run* variables describe the style of the text pending in runText; FlushRun
                // writes them out together.
                Paragraph currentParagraph = null;
                decimal runPointSize = 0;
                string runFontName = null;
                bool runBold = false;
                bool runItalic = false;
                var runText = new System.Text.StringBuilder();

                // Writes the pending text as one styled run in the current paragraph; it does
                // nothing when there is no text or no paragraph, so extra calls are harmless.
                void FlushRun()
                {
                    if (runText.Length == 0 || currentParagraph == null) return;
                        var run = new W.Run();
                        var props = new RunProperties();
                        // Word sizes are in half-points: 10.5 pt becomes 21, and 0.3 pt truncates
                        // to 0 and is raised to 1.
                        props.AppendChild(new FontSize { Val = Math.Max(1, (int)(runPointSize * 2)).ToString() });
                        if (!string.IsNullOrEmpty(runFontName))
                            props.AppendChild(new RunFonts { Ascii = runFontName, EastAsia = runFontName, HighAnsi = runFontName });
                        if (runBold) props.AppendChild(new Bold());
                        if (runItalic) props.AppendChild(new Italic());
                        run.AppendChild(props);
                    // Preserve keeps leading and trailing spaces in the run, which Word would
                    // otherwise trim.
                    run.AppendChild(new W.Text(runText.ToString()) { Space = SpaceProcessingModeValues.Preserve });
                        currentParagraph.AppendChild(run);
                    // Only the text is cleared; the style fields stay so the next letter can be
                    // compared against them.
                    runText.Clear();
                    }

                foreach (var item in items)
                {
                    double itemY = item.y;
                    bool isLetter = item.isLetter;
                    Letter letter = item.letter;
                    IPdfImage image = item.image;

                    if (isLetter && letter != null)
                    {
                        // A baseline more than 2 units from the line's first letter starts a new
                        // paragraph. After y 700, a letter at 698.5 stays, but one at 697 opens a
                        // paragraph. lastY changes only here, so every check is against the first
                        // letter of the line.
                        if (Math.Abs(itemY - lastY) > 2)
                        {
                            FlushRun();
                            currentParagraph = new Paragraph();
                            body.AppendChild(currentParagraph);
                            lastY = itemY;
                        }

                        // Guard so the run always has a paragraph to go into, even if the
                        // tolerance check above did not open one.
                        if (currentParagraph == null)
                        {
                            currentParagraph = new Paragraph();
                            body.AppendChild(currentParagraph);
                        }

                        decimal pt = GetLetterPointSize(letter);
                        string fontName = GetLetterFontName(letter);
                        var (bold, italic) = InferBoldItalic(fontName);
                        // A change in any of the four style values closes the pending run first.
                        // For example, a bold letter after regular text of the same size and font
                        // ends the regular run.
                        if (runText.Length > 0 &&
                            (pt != runPointSize || fontName != runFontName || bold != runBold || italic != runItalic))
                            FlushRun();
                        runPointSize = pt;
                        runFontName = fontName;
                        runBold = bold;
                        runItalic = italic;

                        // A null or empty value adds no text, but the style fields above are still
                        // updated from this letter.
                        var value = letter.Value ?? "";
                        if (!string.IsNullOrEmpty(value))
                            runText.Append(value);
                    }
                    else if (image != null)
                    {
                        // Pending text is written first so it precedes the image paragraph in the
                        // body.
                        FlushRun();
                        if (TryGetImageBytes(image, out byte[] imageBytes, out bool isPng))
                        {
                            // The image's sample dimensions are used as pixel sizes; unknown or
                            // zero sizes fall back to 200 by 200.
                            int widthPx = image.WidthInSamples;
                            int heightPx = image.HeightInSamples;
                            if (widthPx <= 0) widthPx = 200;
                            if (heightPx <= 0) heightPx = 200;
                            // Post-increment passes the current id and advances the counter for
                            // the next image.
                            AppendImageToBody(mainPart, body, imageBytes, isPng, widthPx, heightPx, docPropId++);
                        }
                    }
                }

                // Writes the text left pending at the end of the page, which no later letter or
                // image would flush.
                FlushRun();
            }

            // Saving the document part here writes the body before the using declaration disposes
            // the package.
            mainPart.Document.Save();
        }

        private static bool TryGetImageBytes(IPdfImage image, out byte[] bytes, out bool isPng)
        {
            // The out values are set first, so a false result always comes with an empty array.
            bytes = Array.Empty<byte>();
            isPng = false;
            try
            {
                // PNG output is preferred. Raw stream bytes are the fallback only when they are JPEG
                // data (FF D8); otherwise, or on any exception, false is returned and the image is
                // skipped.
                if (image.TryGetPng(out byte[] png) && png != null && png.Length > 0)
                {
                    bytes = png;
                    isPng = true;
                    return true;
                }
                var raw = image.RawBytes;
                if (raw.Length > 1 && raw[0] == 0xFF && raw[1] == 0xD8)
                {
                    // The raw stream bytes are copied into a new array so the image part gets its
                    // own byte array.
                    bytes = raw.ToArray();
                    isPng = false;
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static void AppendImageToBody(MainDocumentPart mainPart, Body body, byte[] imageBytes, bool isPng, int widthPx, int heightPx, uint docPropId)
        {
            // The part type follows the source: PNG from TryGetPng, or JPEG when the raw bytes had
            // the JPEG header.
            PartTypeInfo partType = isPng ? ImagePartType.Png : ImagePartType.Jpeg;
            ImagePart imagePart = mainPart.AddImagePart(partType);
            using (var stream = new MemoryStream(imageBytes))
            {
                imagePart.FeedData(stream);
            }
            // This relationship id is what the drawing's Blip embeds to find the image data.
            string relationshipId = mainPart.GetIdOfPart(imagePart);

            double maxWidthInches = 6.5;
            // Pixels are read at 96 per inch, and wider images are scaled to a 6.5-inch (624 px)
            // width. Example: 1248 by 800 px gives scale 0.5, so cx = 624 × 9525 = 5,943,600 EMU
            // and cy = 400 × 9525 = 3,810,000 EMU.
            double scale = widthPx > maxWidthInches * 96 ? (maxWidthInches * 96 / widthPx) : 1.0;
            long cx = (long)(widthPx * scale * 914400 / 96);
            long cy = (long)(heightPx * scale * 914400 / 96);
            // 1,905,000 EMU equals 200 px at 9525 EMU per pixel, matching the fallback size used
            // by the caller.
            if (cx <= 0) cx = 1905000L;
            if (cy <= 0) cy = 1905000L;

            // Each image gets its own paragraph, appended to the body after any text paragraphs
            // already written.
            var drawing = CreateInlineImageDrawing(relationshipId, cx, cy, docPropId, "Image");
            body.AppendChild(new W.Paragraph(new W.Run(drawing)));
        }

        private static W.Drawing CreateInlineImageDrawing(string relationshipId, long cx, long cy, uint docPropId, string name)
        {
            // The same cx and cy are set on both the inline Extent and the Transform2D extents, so
            // the layout size and the picture size agree. NoChangeAspect locks the aspect ratio
            // when the image is resized in Word.
            var element = new W.Drawing(
                new DrawingML.Wordprocessing.Inline(
                    new DrawingML.Wordprocessing.Extent { Cx = cx, Cy = cy },
                    new DrawingML.Wordprocessing.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
                    new DrawingML.Wordprocessing.DocProperties { Id = docPropId, Name = name },
                    new DrawingML.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                        new DrawingML.GraphicFrameLocks { NoChangeAspect = true }),
                    new DrawingML.Graphic(
                        new DrawingML.GraphicData(
                            new Pictures.Picture(
                                new Pictures.NonVisualPictureProperties(
                                    new Pictures.NonVisualDrawingProperties { Id = docPropId - 1, Name = name + ".img" },
                                    new Pictures.NonVisualPictureDrawingProperties()),
                                new Pictures.BlipFill(
                                    new DrawingML.Blip(
                                        new DrawingML.BlipExtensionList(
                                            new DrawingML.BlipExtension { Uri = "{28A0092B-C50C-407E-A947-70E740481C1C}" })
                                    )
                                    {
                                        // Embed must be a relationship id of an image part on the
                                        // same main part, as returned by GetIdOfPart in
                                        // AppendImageToBody.
                                        Embed = relationshipId,
                                        CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.Print
                                    },
                                    new DrawingML.Stretch(
                                        new DrawingML.FillRectangle())),
                                new DrawingML.Pictures.ShapeProperties(
                                    new DrawingML.Transform2D(
                                        new DrawingML.Offset { X = 0L, Y = 0L },
                                        new DrawingML.Extents { Cx = cx, Cy = cy }),
                                    new DrawingML.PresetGeometry(
                                        new DrawingML.AdjustValueList())
                                    { Preset = DrawingML.ShapeTypeValues.Rectangle })
                            )
                        )
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })
                )
                { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U }
            );
            return element;
        }

        private static decimal GetLetterPointSize(Letter letter)
        {
            double s = letter.FontSize;
            // This check rejects zero, negative and NaN sizes, falling back to 12 pt.
            if (!(s > 0)) return 12;
            return (decimal)s;
        }

        private static string GetLetterFontName(Letter letter)
        {
            try
            {
                // Any failure while reading the font name yields an empty name. InferBoldItalic
                // then reports plain style, and FlushRun omits RunFonts.
                return letter.FontName ?? "";
            }
            catch { return ""; }
        }

        private static (bool bold, bool italic) InferBoldItalic(string fontName)
        {
            if (string.IsNullOrWhiteSpace(fontName)) return (false, false);
            // Matching is by substring: "Arial-BoldItalicMT" gives bold and italic,
            // "Times-Oblique" gives italic, and "SemiBold" also counts as bold.
            var upper = fontName.ToUpperInvariant();
            return (upper.Contains("BOLD"), upper.Contains("ITALIC") || upper.Contains("OBLIQUE"));
        }

        /// <summary>
        /// Writes plain text to a DOCX file with one paragraph per line.
        /// </summary>
        public static void WriteTextToDocx(string outputPath, string text)
        {
            using var wordDoc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
            MainDocumentPart mainPart = wordDoc.AddMainDocumentPart();
            mainPart.Document = new W.Document();
            var body = mainPart.Document.AppendChild(new W.Body());

            // Null or empty text still produces a valid document with a single empty paragraph.
            if (string.IsNullOrEmpty(text))
            {
                body.AppendChild(new W.Paragraph());
                mainPart.Document.Save();
                return;
            }

            // "\r\n" is listed first so a Windows line break counts as one break rather than two.
            // Example: "a\r\nb\n" splits into "a", "b" and "", giving three paragraphs including a
            // trailing empty one.
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            foreach (var ln in lines)
            {
                var paragraph = new W.Paragraph();
                var run = paragraph.AppendChild(new W.Run());
                var t = new W.Text(ln) { Space = SpaceProcessingModeValues.Preserve };
                run.AppendChild(t);
                body.AppendChild(paragraph);
            }

            mainPart.Document.Save();
        }

        /// <summary>
        /// PDF转Excel
        /// </summary>
        public static void ToXlsx(string pdfPath, string outputPath)
        {
            // The workbook has one sheet: a two-column header in row 1, then one row per page
            // starting at row 2.
            using var document = PdfDocument.Open(pdfPath);

            using var spreadsheetDocument = SpreadsheetDocument.Create(outputPath, SpreadsheetDocumentType.Workbook);

            WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
            workbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();

            WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            DocumentFormat.OpenXml.Spreadsheet.SheetData sheetData = new DocumentFormat.OpenXml.Spreadsheet.SheetData();
            worksheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(sheetData);

            // The Sheet entry links the workbook to the worksheet part through the part's
            // relationship id.
            DocumentFormat.OpenXml.Spreadsheet.Sheets sheets = workbookPart.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets());
            DocumentFormat.OpenXml.Spreadsheet.Sheet sheet = new DocumentFormat.OpenXml.Spreadsheet.Sheet()
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = "PDF内容"
            };
            sheets.AppendChild(sheet);

            // 添加表头
            DocumentFormat.OpenXml.Spreadsheet.Row headerRow = new DocumentFormat.OpenXml.Spreadsheet.Row() { RowIndex = 1 };
            var pageHeaderCell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
            {
                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.InlineString
            };
            pageHeaderCell.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text("页码")));
            headerRow.AppendChild(pageHeaderCell);
            var contentHeaderCell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
            {
                DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.InlineString
            };
            contentHeaderCell.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text("内容")));
            headerRow.AppendChild(contentHeaderCell);
            sheetData.AppendChild(headerRow);

            // Row indexes follow the header, so page N lands in row N + 1 when pages arrive in
            // order.
            uint rowIndex = 2;
            foreach (var page in document.GetPages())
            {
                var text = GetPageText(page) ?? "";
                DocumentFormat.OpenXml.Spreadsheet.Row dataRow = new DocumentFormat.OpenXml.Spreadsheet.Row() { RowIndex = rowIndex++ };
                // The page number is stored as a numeric cell, so it sorts as a number.
                dataRow.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Cell()
                {
                    CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(page.Number.ToString()),
                    DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Number
                });
                var textCell = new DocumentFormat.OpenXml.Spreadsheet.Cell()
                {
                    DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.InlineString
                };
                // The page's whole text goes into one inline-string cell; its line breaks stay
                // inside that cell.
                textCell.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(text)));
                dataRow.AppendChild(textCell);
                sheetData.AppendChild(dataRow);
            }

            workbookPart.Workbook.Save();
        }

        /// <summary>
        /// PDF转图片
        /// </summary>
        public static void ToImages(string pdfPath, string outputPathOrDir, string format = "png")
        {
            // Page indexes passed to RenderPage are zero-based, while file names use i + 1.
            var pageCount = PdfService.GetPageCount(pdfPath);
            // An existing directory, or any path without an extension, is treated as an output
            // directory. For example, "out/pages" is a directory and "out/page.png" is a file.
            // Only directory mode creates the directory.
            var isDir = Directory.Exists(outputPathOrDir) || string.IsNullOrEmpty(Path.GetExtension(outputPathOrDir));
            var outDir = isDir ? outputPathOrDir : (Path.GetDirectoryName(outputPathOrDir) ?? ".");
            if (isDir) Directory.CreateDirectory(outDir);
            // In directory mode the names come from the PDF's file name; in file mode they come
            // from the given file name.
            var baseName = Path.GetFileNameWithoutExtension(isDir ? pdfPath : outputPathOrDir);

            for (int i = 0; i < pageCount; i++)
            {
                var rs = PdfThumbnailService.RenderPage(pdfPath, i, ExportImageWidth, ExportImageHeight);
                // A page that fails to render is skipped, but numbering keeps using i, so the page
                // numbers of the other files are unchanged.
                if (rs == null) continue;

                // Only a one-page PDF in file mode uses the given name as is. Otherwise each page
                // gets the base name plus a page suffix, written in the directory of the given
                // path.
                var fileName = pageCount == 1 && !isDir
                    ? Path.GetFileName(outputPathOrDir)
                    : $"{baseName}_第{i + 1}页.{format}";
                var filePath = Path.Combine(outDir, fileName);
                SaveBitmapToFile(rs, filePath, format);
            }
        }

        private static void SaveBitmapToFile(ImageSource imageSource, string filePath, string format)
        {
            // Sources that are not BitmapSource instances are skipped without writing a file.
            var bitmapSource = imageSource as BitmapSource;
            if (bitmapSource == null) return;

            // Matching ignores case, and unknown formats fall back to PNG encoding. The file name
            // keeps whatever extension it was given.
            BitmapEncoder encoder = format.ToLowerInvariant() switch
            {
                "jpg" or "jpeg" => new JpegBitmapEncoder { QualityLevel = 90 },
                "bmp" => new BmpBitmapEncoder(),
                "tiff" or "tif" => new TiffBitmapEncoder(),
                _ => new PngBitmapEncoder()
            };

            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            // File.Create replaces any existing file at this path.
            using var stream = File.Create(filePath);
            encoder.Save(stream);
        }

        /// <summary>
        /// PDF转HTML
        /// </summary>
        public static void ToHtml(string pdfPath, string outputPath, bool embedImages = true)
        {
            // Page images are written beside the HTML file and named from its base name, so the
            // img tags can use bare file names.
            var dir = Path.GetDirectoryName(outputPath) ?? ".";
            var baseName = Path.GetFileNameWithoutExtension(outputPath);

            using var document = PdfDocument.Open(pdfPath);
            var html = new System.Text.StringBuilder();
            html.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>").Append(Path.GetFileName(pdfPath)).AppendLine("</title></head><body>");

            // The zero-based index drives RenderPage, while the one-based page.Number labels
            // headings and file names.
            int index = 0;
            foreach (var page in document.GetPages())
            {
                var text = GetPageText(page);
                html.Append("<div class=\"page\"><h3>第").Append(page.Number).AppendLine("页</h3>");
                if (embedImages)
                {
                    var imgPath = Path.Combine(dir, $"{baseName}_第{page.Number}页.png");
                    // Each page is rendered from the PDF path independently of the PdfPig document
                    // opened above.
                    var rs = PdfThumbnailService.RenderPage(pdfPath, index, ExportImageWidth, ExportImageHeight);
                    if (rs != null)
                    {
                        SaveBitmapToFile(rs, imgPath, "png");
                        html.Append("<img src=\"").Append(Path.GetFileName(imgPath)).AppendLine("\" alt=\"第").Append(page.Number).AppendLine("页\"/>");
                    }
                }
                // HTML-encoding makes characters like < and & display literally, and pre keeps the
                // extracted line breaks and spacing.
                html.Append("<pre>").Append(WebUtility.HtmlEncode(text)).AppendLine("</pre></div>");
                index++;
            }

            html.AppendLine("</body></html>");
            // The file is written as UTF-8, matching the charset declared in the head.
            File.WriteAllText(outputPath, html.ToString(), System.Text.Encoding.UTF8);
        }
    }
}
