/*
 * Tests PdfCompressService against PDFs built on the fly inside a TestPdf scope. Standard and deep
 * compression must both keep every page's text in order. Deep compression must at least halve a
 * PDF holding a large noisy image, accept a bare output file name, and stop on a token that is
 * already cancelled.
 */
using MyAPP.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace MyAPP.Tests;

public class PdfCompressServiceTests
{
    /// <summary>A two-page PDF whose first page holds a large photo-like image.</summary>
    private static string CreatePhotoPdf(TestPdf t)
    {
        // The fixed seed 7 keeps the noise, and so the source file, the same on every run.
        var random = new Random(7);
        var png = t.CreatePng("photo.png", 1600, 1600, (x, y) =>
            ((byte)(x * 200 / 1600 + random.Next(24)), (byte)(y * 200 / 1600 + random.Next(24)), (byte)((x + y) * 100 / 1600 + random.Next(24))));
        var path = t.PathOf("photo.pdf");
        using var doc = new PdfDocument();
        using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
        using (var image = XImage.FromFile(png))
            gfx.DrawImage(image, 0, 0, 595, 595);
        using (var gfx = XGraphics.FromPdfPage(doc.AddPage()))
            gfx.DrawString("P2", new XFont("Arial", 12), XBrushes.Black, 50, 80);
        doc.Save(path);
        return path;
    }

    [Fact]
    public void CompressStandard_WritesTheSamePages()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 3);
        var output = t.PathOf("doc_压缩.pdf");

        PdfCompressService.CompressStandard(src, output);

        Assert.Equal(new[] { "P1", "P2", "P3" }, TestPdf.PageTexts(output));
    }

    [Fact]
    public void CompressDeep_WritesASmallerPdfWithTheSamePages()
    {
        using var t = new TestPdf();
        var src = CreatePhotoPdf(t);
        var output = t.PathOf("photo_压缩.pdf");

        PdfCompressService.CompressDeep(src, output);

        // Page 1 holds only the image, so its text is empty.
        Assert.Equal(new[] { "", "P2" }, TestPdf.PageTexts(output));
        // The output must be strictly under half the source size, and the failure message shows
        // both sizes.
        Assert.True(new FileInfo(output).Length < new FileInfo(src).Length / 2,
            $"{new FileInfo(output).Length} is not under half of {new FileInfo(src).Length}");
    }

    [Fact]
    public void CompressDeep_WritesToABareFileNameInTheCurrentFolder()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 2);
        // The name has no folder part, so the file lands in the current directory and is deleted
        // in finally even if the assertion fails.
        var output = $"myapp-deep-{Guid.NewGuid():N}.pdf";
        try
        {
            PdfCompressService.CompressDeep(src, output);

            Assert.Equal(new[] { "P1", "P2" }, TestPdf.PageTexts(output));
        }
        finally
        {
            File.Delete(output);
        }
    }

    [Fact]
    public void CompressDeep_StopsOnACancelledToken()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 2);
        var output = t.PathOf("doc_压缩.pdf");

        // The token is cancelled from the start; ThrowsAny also accepts subclasses of
        // OperationCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            PdfCompressService.CompressDeep(src, output, null, new CancellationToken(true)));
    }
}
