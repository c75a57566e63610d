using System.Buffers.Binary;
using PdfSharp.Fonts;

namespace MyAPP.Services;

/// <summary>
/// PdfSharp 字体解析：把水印字体框中的字体名映射到系统字体目录里的 Windows 字体文件。
/// </summary>
public class WindowsFontResolver : IFontResolver
{
    /// <summary>未映射的字体名按水印默认字体（微软雅黑）解析。</summary>
    private const string DefaultFamily = "Microsoft YaHei";

    // 每个字体族：常规、粗体、斜体、粗斜体的文件名；null 表示 Windows 无此文件，由 PdfSharp 模拟
    private static readonly string?[] YaHei = { "msyh.ttc", "msyhbd.ttc", null, null };
    private static readonly string?[] SimSun = { "simsun.ttc", null, null, null };
    private static readonly string?[] SimHei = { "simhei.ttf", null, null, null };

    private static readonly Dictionary<string, string?[]> FamilyFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Microsoft YaHei"] = YaHei,
        ["微软雅黑"] = YaHei,
        ["宋体"] = SimSun,
        ["SimSun"] = SimSun,
        ["黑体"] = SimHei,
        ["SimHei"] = SimHei,
        ["Arial"] = new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" },
        ["Times New Roman"] = new[] { "times.ttf", "timesbd.ttf", "timesi.ttf", "timesbi.ttf" }
    };

    private static string FontsFolder => Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        if (!FamilyFiles.TryGetValue(familyName, out var files))
            files = FamilyFiles[DefaultFamily];
        var styled = files[(isBold ? 1 : 0) + (isItalic ? 2 : 0)];
        if (styled != null && File.Exists(Path.Combine(FontsFolder, styled)))
            return new FontResolverInfo(styled);
        // The style has no file of its own, so the regular face is simulated bold or italic.
        return new FontResolverInfo(files[0]!, isBold, isItalic);
    }

    public byte[]? GetFont(string faceName)
    {
        var path = Path.Combine(FontsFolder, faceName);
        if (!File.Exists(path)) return null;
        var bytes = File.ReadAllBytes(path);
        // PdfSharp cannot read a TrueType collection (.ttc), so the first font is taken out of it.
        return bytes.Length > 12 && bytes[0] == 't' && bytes[1] == 't' && bytes[2] == 'c' && bytes[3] == 'f'
            ? ExtractFirstFont(bytes)
            : bytes;
    }

    /// <summary>
    /// 从字体集合中取出第一个字体：复制其表目录与各表数据，并改写每个表的偏移。
    /// </summary>
    private static byte[] ExtractFirstFont(byte[] ttc)
    {
        // The 'ttcf' header holds the offset of each font's table directory; the first one is at 12.
        var start = (int)BinaryPrimitives.ReadUInt32BigEndian(ttc.AsSpan(12));
        var numTables = BinaryPrimitives.ReadUInt16BigEndian(ttc.AsSpan(start + 4));
        var headerLength = 12 + 16 * numTables;
        var total = headerLength;
        for (var i = 0; i < numTables; i++)
            total += ((int)BinaryPrimitives.ReadUInt32BigEndian(ttc.AsSpan(start + 12 + 16 * i + 12)) + 3) & ~3;

        var font = new byte[total];
        Array.Copy(ttc, start, font, 0, headerLength);
        var offset = headerLength;
        for (var i = 0; i < numTables; i++)
        {
            // Each record is tag, checksum, offset, length; tables are laid out 4-byte aligned.
            var record = font.AsSpan(12 + 16 * i);
            var tableOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(record.Slice(8));
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(record.Slice(12));
            Array.Copy(ttc, tableOffset, font, offset, length);
            BinaryPrimitives.WriteUInt32BigEndian(record.Slice(8), (uint)offset);
            offset += (length + 3) & ~3;
        }
        return font;
    }
}
