/*
 * Tests PdfConvertService's text, Word and Excel exports. Page text must appear in page order, and
 * each line of a page must become its own Word paragraph. Images drawn on separate pages must get
 * distinct drawing ids, and the sheet must hold a header row followed by one row per page.
 */
using DocumentFormat.OpenXml.Packaging;
using MyAPP.Services;

namespace MyAPP.Tests;

public class PdfConvertServiceTests
{
    [Fact]
    public void ToTxt_WritesEachPagesText()
    {
        using var t = new TestPdf();
        var src = t.Create("doc.pdf", "First page", "第二页");
        var output = t.PathOf("doc.txt");

        PdfConvertService.ToTxt(src, output);

        var text = File.ReadAllText(output);
        Assert.Contains("First page", text);
        Assert.Contains("第二页", text);
        // IndexOf checks order as well as presence: page 1's text must come before page 2's.
        Assert.True(text.IndexOf("First page") < text.IndexOf("第二页"));
    }

    [Fact]
    public void ToDocx_WritesEachPagesTextAsParagraphs()
    {
        using var t = new TestPdf();
        // The newline splits page 1 into two lines, which must come out as two paragraphs ahead of
        // page 2's.
        var src = t.Create("doc.pdf", "First page\nSecond line", "第二页");
        var output = t.PathOf("doc.docx");

        PdfConvertService.ToDocx(src, output);

        using var doc = WordprocessingDocument.Open(output, false);
        var paragraphs = doc.MainDocumentPart!.Document!.Body!
            .Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText).ToList();
        Assert.Equal(new[] { "First page", "Second line", "第二页" }, paragraphs);
    }

    [Fact]
    public void ToDocx_GivesEachImageItsOwnDrawingId()
    {
        using var t = new TestPdf();
        // An 8×8 PNG; the same file is drawn on both pages, so the two drawings come from
        // identical image data.
        var png = t.CreatePng("dot.png", 8, 8, (x, y) => (200, (byte)(x * 30), (byte)(y * 30)));
        var src = t.PathOf("images.pdf");
        using (var pdf = new PdfSharp.Pdf.PdfDocument())
        {
            for (var i = 0; i < 2; i++)
            {
                using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(pdf.AddPage());
                using var image = PdfSharp.Drawing.XImage.FromFile(png);
                gfx.DrawImage(image, 50, 50, 100, 100);
            }
            pdf.Save(src);
        }
        var output = t.PathOf("images.docx");

        PdfConvertService.ToDocx(src, output);

        using var doc = WordprocessingDocument.Open(output, false);
        var ids = doc.MainDocumentPart!.Document!.Body!
            .Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>().Select(d => d.Id!.Value).ToList();
        Assert.Equal(2, ids.Count);
        Assert.Equal(ids.Count, ids.Distinct().Count());
    }

    [Fact]
    public void ToXlsx_WritesAHeaderThenOneRowPerPage()
    {
        using var t = new TestPdf();
        var src = t.Create("doc.pdf", "First page", "第二页");
        var output = t.PathOf("doc.xlsx");

        PdfConvertService.ToXlsx(src, output);

        using var doc = SpreadsheetDocument.Open(output, false);
        // Single() also asserts that there is exactly one worksheet.
        var rows = doc.WorkbookPart!.WorksheetParts.Single().Worksheet!
            .Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>()
            .Select(r => r.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(c => c.InnerText).ToArray()).ToList();
        // The three rows are the header plus two pages. Page numbers are read as cell text "1" and
        // "2", and Contains allows extra text in the content cell.
        Assert.Equal(3, rows.Count);
        Assert.Equal(new[] { "页码", "内容" }, rows[0]);
        Assert.Equal("1", rows[1][0]);
        Assert.Contains("First page", rows[1][1]);
        Assert.Equal("2", rows[2][0]);
        Assert.Contains("第二页", rows[2][1]);
    }
}
