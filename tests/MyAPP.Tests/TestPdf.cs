using MyAPP.Services;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace MyAPP.Tests;

/// <summary>Makes small PDFs for the tests, with text drawn through the program's font resolver.</summary>
public sealed class TestPdf : IDisposable
{
    private static readonly object ResolverLock = new();

    public string Dir { get; } = Directory.CreateTempSubdirectory("myapp-tests-").FullName;

    public TestPdf()
    {
        // Set as App sets it; PdfSharp allows the resolver to be set only once per process.
        lock (ResolverLock)
            GlobalFontSettings.FontResolver ??= new WindowsFontResolver();
    }

    public string PathOf(string name) => System.IO.Path.Combine(Dir, name);

    /// <summary>Writes one page per text, each page showing its text in Arial (Chinese in Microsoft YaHei).</summary>
    public string Create(string name, params string[] pageTexts)
    {
        var path = PathOf(name);
        using var doc = new PdfDocument();
        foreach (var text in pageTexts)
        {
            var page = doc.AddPage();
            using var gfx = XGraphics.FromPdfPage(page);
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var font = new XFont(lines[i].Any(c => c > 127) ? "Microsoft YaHei" : "Arial", 12);
                gfx.DrawString(lines[i], font, XBrushes.Black, 50, 80 + i * 30);
            }
        }
        doc.Save(path);
        return path;
    }

    /// <summary>Pages named P1..Pn, so each page's text tells where it came from.</summary>
    public string CreateNumbered(string name, int pages) =>
        Create(name, Enumerable.Range(1, pages).Select(i => "P" + i).ToArray());

    /// <summary>Writes an RGB PNG whose pixels come from <paramref name="pixel"/>.</summary>
    public string CreatePng(string name, int width, int height, Func<int, int, (byte R, byte G, byte B)> pixel)
    {
        var raw = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Fastest, true))
            for (var y = 0; y < height; y++)
            {
                z.WriteByte(0);
                for (var x = 0; x < width; x++)
                {
                    var (r, g, b) = pixel(x, y);
                    z.Write(new[] { r, g, b });
                }
            }
        var path = PathOf(name);
        using var fs = File.Create(path);
        fs.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 2;
        WriteChunk(fs, "IHDR", header);
        WriteChunk(fs, "IDAT", raw.ToArray());
        WriteChunk(fs, "IEND", Array.Empty<byte>());
        return path;
    }

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var buffer = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        s.Write(buffer);
        s.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (var b in body)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buffer, ~crc);
        s.Write(buffer);
    }

    /// <summary>The text of every page, read back with PdfPig.</summary>
    public static List<string> PageTexts(string path, string? password = null)
    {
        using var doc = password == null
            ? UglyToad.PdfPig.PdfDocument.Open(path)
            : UglyToad.PdfPig.PdfDocument.Open(path, new UglyToad.PdfPig.ParsingOptions { Password = password });
        return doc.GetPages().Select(p => string.Concat(p.Letters.Select(l => l.Value))).ToList();
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch { }
    }
}
