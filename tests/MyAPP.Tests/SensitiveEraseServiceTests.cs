/*
 * Tests SensitiveEraseService in two steps. Detect scans a generated two-page PDF for the enabled
 * kinds and returns matches with page boxes in PDF points. Erase then blacks out boxes from both
 * the detected and the hand-drawn lists. PdfPig reads the letters back, and Docnet renders pixels
 * to check the black fill. A cancelled token must throw and must leave no output file.
 */
using Docnet.Core;
using Docnet.Core.Models;
using MyAPP.Models;
using MyAPP.Services;

namespace MyAPP.Tests;

public class SensitiveEraseServiceTests
{
    private const string IdNumber = "11010119900307451X";
    private const string Phone = "13800138000";
    private const string BankCard = "6222021234567890123";
    /// <summary>
    /// Enables all three kinds that Detect knows; each test passes a subset or all of them.
    /// </summary>
    private static readonly List<string> AllTypes = new() { "身份证号", "手机号", "银行卡号" };

    /// <summary>Page 1 holds an ID and a mobile number; page 2 a bank card, a longer number and a short one.</summary>
    private static string CreateSource(TestPdf t) => t.Create("doc.pdf",
        $"身份证号：{IdNumber}\n手机：{Phone}",
        $"银行卡号：{BankCard}\n订单 {Phone}123456789\n编号 {Phone[..10]}");

    /// <summary>
    /// Turns a match into the (page, left, bottom, width, height) tuple shape that Erase takes for
    /// its regions.
    /// </summary>
    private static (int PageIndex, double Left, double Bottom, double Width, double Height) Region(SensitiveMatchItem m) =>
        (m.PageIndex, m.Left, m.Bottom, m.Width, m.Height);

    [Fact]
    public void Detect_FindsEachKindWithItsPageAndABoxOverItsDigits()
    {
        using var t = new TestPdf();
        var src = CreateSource(t);

        var hits = SensitiveEraseService.Detect(src, AllTypes);

        // Only three hits, in page order, are expected. The 20-digit number that starts with Phone
        // and the 10-digit prefix of Phone on page 2 must match no kind.
        Assert.Equal(new[] { ("身份证号", IdNumber, 0), ("手机号", Phone, 0), ("银行卡号", BankCard, 1) },
            hits.Select(h => (h.TypeName, h.Text, h.PageIndex)));
        // Hits start unselected.
        Assert.All(hits, h => Assert.False(h.IsSelected));
        using var doc = UglyToad.PdfPig.PdfDocument.Open(src);
        foreach (var hit in hits)
        {
            // On the hit's line, the letters inside its box are exactly its digits.
            var inside = doc.GetPage(hit.PageIndex + 1).Letters
                .Where(l => l.Location.Y > hit.Bottom && l.Location.Y < hit.Bottom + hit.Height)
                .Where(l => l.BoundingBox.Centroid.X > hit.Left && l.BoundingBox.Centroid.X < hit.Left + hit.Width);
            Assert.Equal(hit.Text, string.Concat(inside.Select(l => l.Value)));
        }
    }

    [Fact]
    public void Detect_LeavesOutTypesThatAreNotEnabled()
    {
        using var t = new TestPdf();

        var hits = SensitiveEraseService.Detect(CreateSource(t), new List<string> { "手机号" });

        // With only the mobile kind enabled, the page-0 phone is the single hit.
        Assert.Equal(new[] { Phone }, hits.Select(h => h.Text));
    }

    [Fact]
    public void Erase_RemovesTheDigitsUnderRegionsAndKeepsOtherPages()
    {
        using var t = new TestPdf();
        var src = CreateSource(t);
        var hits = SensitiveEraseService.Detect(src, AllTypes);
        var output = t.PathOf("doc_已擦除.pdf");
        var id = hits.Single(h => h.TypeName == "身份证号");
        // A hand-drawn box around the phone number, a little larger than its letters.
        var phone = hits.Single(h => h.TypeName == "手机号");
        // Grows the detected box by 2 points on every side: left and bottom move by −2, and width
        // and height grow by +4.
        var manual = new List<(int, double, double, double, double)> { (0, phone.Left - 2, phone.Bottom - 2, phone.Width + 4, phone.Height + 4) };

        SensitiveEraseService.Erase(src, output, new List<(int, double, double, double, double)> { Region(id) }, manual, null, CancellationToken.None);

        var before = TestPdf.PageTexts(src);
        var after = TestPdf.PageTexts(output);
        Assert.Equal(2, after.Count);
        Assert.DoesNotContain(IdNumber, after[0]);
        Assert.DoesNotContain(Phone, after[0]);
        // No region points at page index 1, so its text must come through unchanged.
        Assert.Equal(before[1], after[1]);

        // The erased region shows black where the ID number stood.
        using var reader = DocLib.Instance.GetDocReader(output, new PageDimensions(1));
        using var page = reader.GetPageReader(0);
        var pixels = page.GetImage();
        var width = page.GetPageWidth();
        // Flips from PDF's bottom-up Y to image rows counted from the top. For example, page
        // height 842, bottom 750 and height 12 give row 80.
        var top = (int)(page.GetPageHeight() - id.Bottom - id.Height);
        var dark = 0;
        var all = 0;
        // Skips the outer row and column of the box on each side, so only its interior is sampled.
        for (var y = top + 1; y < top + (int)id.Height - 1; y++)
            for (var x = (int)id.Left + 1; x < (int)(id.Left + id.Width) - 1; x++, all++)
                if (pixels[(y * width + x) * 4 + 3] > 200 && pixels[(y * width + x) * 4] < 40) dark++;
        Assert.True(dark > all * 0.95, $"{dark} of {all} pixels are black");
    }

    [Fact]
    public void Erase_StopsOnACancelledTokenWithoutOutput()
    {
        using var t = new TestPdf();
        var src = CreateSource(t);
        var output = t.PathOf("doc_已擦除.pdf");
        var regions = new List<(int, double, double, double, double)> { (0, 10, 10, 50, 50) };

        // Unlike AddWatermark, Erase reports cancellation by throwing. ThrowsAny also accepts
        // types derived from OperationCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            SensitiveEraseService.Erase(src, output, regions, regions, null, new CancellationToken(true)));
        // Cancellation must also leave no output file behind.
        Assert.False(File.Exists(output));
    }
}
