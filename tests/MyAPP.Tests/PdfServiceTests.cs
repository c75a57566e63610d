/*
 * Tests PdfService page operations on numbered or labelled PDFs: merging and page adjustment from
 * (path, page index, rotation) lists, splitting by ranges or by fixed size, extracting and
 * deleting pages (including writing over the source), parsing page ranges, and counting pages.
 */
using MyAPP.Services;
using PdfSharp.Pdf.IO;

namespace MyAPP.Tests;

public class PdfServiceTests
{
    /// <summary>
    /// Reads each page's Rotate value in import mode, giving the rotation in degrees for each page
    /// in output order.
    /// </summary>
    private static int[] Rotations(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return Enumerable.Range(0, doc.PageCount).Select(i => doc.Pages[i].Rotate).ToArray();
    }

    [Fact]
    public void Merge_FollowsPreviewOrderWithDeletedAndRotatedPages()
    {
        using var t = new TestPdf();
        var a = t.Create("a.pdf", "A1", "A2");
        var b = t.Create("b.pdf", "B1", "B2");
        var output = t.PathOf("merged.pdf");

        // As MergeExecute_Click builds it: A2 deleted from the preview, B2 moved first, A1 rotated.
        PdfService.MergeWithPageOptions(output, new List<(string, int, int)> { (b, 1, 0), (a, 0, 90), (b, 0, 0) });

        Assert.Equal(new[] { "B2", "A1", "B1" }, TestPdf.PageTexts(output));
        Assert.Equal(new[] { 0, 90, 0 }, Rotations(output));
    }

    [Fact]
    public void SplitByRanges_WritesEachRangeThenTheRest()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 10);
        var dir = t.PathOf("out");

        // Ranges are 1-based: part 1 is page 2, part 2 is pages 5-6, and part 3 is every page
        // outside the ranges, in order. No other file is written.
        PdfService.SplitByRanges(src, dir, "2, 5-6");

        Assert.Equal(new[] { "P2" }, TestPdf.PageTexts(Path.Combine(dir, "doc_部分1.pdf")));
        Assert.Equal(new[] { "P5", "P6" }, TestPdf.PageTexts(Path.Combine(dir, "doc_部分2.pdf")));
        Assert.Equal(new[] { "P1", "P3", "P4", "P7", "P8", "P9", "P10" }, TestPdf.PageTexts(Path.Combine(dir, "doc_部分3.pdf")));
        Assert.Equal(3, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public void SplitByPageSize_WritesFullFilesAndARemainder()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 10);
        var dir = t.PathOf("out");

        // Ten pages in chunks of 4 give 4, 4 and a remainder of 2.
        PdfService.SplitByPageSize(src, dir, 4);

        Assert.Equal(new[] { "P1", "P2", "P3", "P4" }, TestPdf.PageTexts(Path.Combine(dir, "doc_部分1.pdf")));
        Assert.Equal(new[] { "P5", "P6", "P7", "P8" }, TestPdf.PageTexts(Path.Combine(dir, "doc_部分2.pdf")));
        Assert.Equal(new[] { "P9", "P10" }, TestPdf.PageTexts(Path.Combine(dir, "doc_部分3.pdf")));
    }

    [Fact]
    public void ExtractPages_KeepsTickedPagesAlsoOverTheSource()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 5);
        var output = t.PathOf("extracted.pdf");

        PdfService.ExtractPages(src, output, "1,3,4");
        Assert.Equal(new[] { "P1", "P3", "P4" }, TestPdf.PageTexts(output));

        // The save dialog defaults to the source file, which is then overwritten.
        PdfService.ExtractPages(src, src, "2,5");
        Assert.Equal(new[] { "P2", "P5" }, TestPdf.PageTexts(src));
        // Besides the first output, only the overwritten source remains, so no temporary PDF is
        // left in the folder.
        Assert.Single(Directory.GetFiles(t.Dir, "*.pdf"), f => f != output);
    }

    [Fact]
    public void DeletePages_KeepsTheRestAndRefusesToRemoveEveryPage()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 4);
        var output = t.PathOf("kept.pdf");

        // RemoveSave_Click saves the pages still in the preview.
        PdfService.ExtractPages(src, output, "1,4");
        Assert.Equal(new[] { "P1", "P4" }, TestPdf.PageTexts(output));

        // Removing pages 2-3 keeps the same pages as extracting 1,4.
        PdfService.RemovePages(src, output, "2-3");
        Assert.Equal(new[] { "P1", "P4" }, TestPdf.PageTexts(output));

        // Removing all four pages throws instead of writing a PDF with no pages.
        var ex = Assert.Throws<InvalidOperationException>(() => PdfService.RemovePages(src, output, "1-4"));
        Assert.Equal("删除后没有剩余页面。", ex.Message);
    }

    [Fact]
    public void PageAdjustSave_ReordersRotatesAndDropsOverTheSource()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 3);

        // FileAdjustSave_Click: P3 dragged first, P1 turned right twice, P2 deleted.
        PdfService.MergeWithPageOptions(src, new List<(string, int, int)> { (src, 2, 0), (src, 0, 180) });

        Assert.Equal(new[] { "P3", "P1" }, TestPdf.PageTexts(src));
        Assert.Equal(new[] { 0, 180 }, Rotations(src));
    }

    [Fact]
    public void GetPageIndicesFromRange_ReadsFullWidthCommasReversedRangesAndSkipsJunk()
    {
        // The full-width comma splits like a plain comma, 5-3 expands to 3, 4, 5, and "abc" and
        // "2-x" are skipped, giving 1,3,4,5,8. A blank string gives no pages.
        Assert.Equal(new[] { 1, 3, 4, 5, 8 }, PdfService.GetPageIndicesFromRange("1，5-3, abc, 2-x, 8"));
        Assert.Empty(PdfService.GetPageIndicesFromRange("  "));
    }

    [Fact]
    public void GetPageCount_IsZeroForAMissingOrNonPdfFile()
    {
        using var t = new TestPdf();
        var text = t.PathOf("note.pdf");
        File.WriteAllText(text, "not a pdf");

        // A missing file and a text file named .pdf both give 0 rather than throwing.
        Assert.Equal(0, PdfService.GetPageCount(t.PathOf("missing.pdf")));
        Assert.Equal(0, PdfService.GetPageCount(text));
        Assert.Equal(2, PdfService.GetPageCount(t.CreateNumbered("doc.pdf", 2)));
    }
}
