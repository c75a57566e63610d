/*
 * Tests the static AddWatermark call on small generated PDFs, reading the results back with
 * PdfPig. Each test builds a temporary source file, sets WatermarkOptions for text or image and
 * for a placement mode, and then checks the returned flag, the page texts or the page images. The
 * last test checks that a missing source or a cancelled token gives false and writes no output
 * file.
 */
using MyAPP.Services;
using static MyAPP.Services.PdfWatermarkService;

namespace MyAPP.Tests;

public class PdfWatermarkServiceTests
{
    /// <summary>
    /// Counts the non-overlapping copies of part in text by the length that removing them takes
    /// away. For example, "DRAFTxDRAFT" has 11 characters, removal leaves 1, and (11 − 1) / 5 = 2.
    /// </summary>
    private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    [Fact]
    public void TextWatermark_IsAddedToTheChosenPageOnly()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 3);
        var output = t.PathOf("doc_水印.pdf");
        // PageIndices is zero-based, so { 1 } picks the second of the three pages, which is why
        // only pages[1] must hold the text.
        var options = new WatermarkOptions
        {
            TextWatermark = new TextWatermarkOptions { Text = "机密", FontName = "Microsoft YaHei", RotationDegrees = -45 },
            PageIndices = new[] { 1 }
        };

        Assert.True(AddWatermark(src, output, options, CancellationToken.None));

        var pages = TestPdf.PageTexts(output);
        Assert.Equal(3, pages.Count);
        Assert.DoesNotContain("机密", pages[0]);
        Assert.Contains("机密", pages[1]);
        Assert.DoesNotContain("机密", pages[2]);
    }

    [Fact]
    public void TiledTextWatermark_CoversThePageWithSeveralCopies()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 1);
        var output = t.PathOf("doc_水印.pdf");
        var options = new WatermarkOptions
        {
            TextWatermark = new TextWatermarkOptions { Text = "DRAFT", FontName = "Arial", FontSizePt = 24, PositionMode = PositionMode.Tiled }
        };

        Assert.True(AddWatermark(src, output, options, CancellationToken.None));

        // More than one match on the single page shows that Tiled mode drew the text repeatedly.
        Assert.True(Count(TestPdf.PageTexts(output)[0], "DRAFT") > 1);
    }

    [Fact]
    public void ImageWatermark_AtFullOpacityAddsTheImage()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 2);
        var png = t.CreatePng("logo.png", 40, 20, (x, y) => (200, 30, 30));
        var output = t.PathOf("doc_水印.pdf");
        var options = new WatermarkOptions
        {
            ImageWatermark = new ImageWatermarkOptions { ImagePath = png, Opacity = 1, PositionMode = PositionMode.NineGrid, NineGridPosition = NineGridPosition.BottomRight }
        };

        Assert.True(AddWatermark(src, output, options, CancellationToken.None));

        using var doc = UglyToad.PdfPig.PdfDocument.Open(output);
        // The source pages hold only drawn text, so exactly one image per page must be the
        // watermark.
        Assert.All(doc.GetPages(), page => Assert.Single(page.GetImages()));
    }

    [Fact]
    public void AddWatermark_ReturnsFalseForAMissingSourceOrACancelledRun()
    {
        using var t = new TestPdf();
        var output = t.PathOf("out.pdf");
        var options = new WatermarkOptions { TextWatermark = new TextWatermarkOptions { Text = "机密" } };

        // The same output path is used for both calls, so the File.Exists check covers both
        // failures.
        Assert.False(AddWatermark(t.PathOf("missing.pdf"), output, options, CancellationToken.None));
        // The token is created already cancelled, so the run stops even though the source file
        // exists.
        Assert.False(AddWatermark(t.CreateNumbered("doc.pdf", 1), output, options, new CancellationToken(true)));
        Assert.False(File.Exists(output));
    }
}
