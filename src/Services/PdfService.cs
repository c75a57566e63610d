/*
 * Page-level PDF editing built on PdfSharp's import mode: each operation opens one or more
 * sources, copies chosen pages into new PdfDocument instances with AddPage, and saves them.
 * Operations with a single output route writes through GetWritePathAvoidingLock and move a temp
 * file over the target when a source is also the output. Split operations write numbered files
 * into a folder instead. Page-selection strings are parsed by ParsePageRange into one flat list or
 * by ParsePageRanges into one list per segment, both 1-based, and numbers outside the document are
 * skipped when converting to 0-based indexes. GetPageCount and GetPageSize return zeros instead of
 * throwing.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MyAPP.Services;

/// <summary>
/// PDF 核心功能：合并、拆分、提取、裁剪、删除指定页（基于 PdfSharp）。
/// </summary>
public static class PdfService
{
    /// <summary>
    /// 合并多个 PDF 到一个文件（按给定顺序）。
    /// </summary>
    public static void Merge(string outputPath, IReadOnlyList<string> sourcePaths)
    {
        // Only an empty list fails here; a list of blank or missing paths passes and fails later
        // at the page-count check.
        if (sourcePaths.Count == 0)
            throw new ArgumentException("至少需要选择一个 PDF 文件。");
        // Every source is compared with the output, so merging a file into itself writes to a temp
        // file first.
        var writePath = GetWritePathAvoidingLock(sourcePaths, outputPath);
        using (var outDoc = new PdfDocument())
        {
            foreach (var path in sourcePaths)
            {
                // Blank or missing paths are skipped silently rather than failing the merge.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                using (var stream = File.OpenRead(path))
                using (var doc = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
                {
                    for (var i = 0; i < doc.PageCount; i++)
                        outDoc.AddPage(doc.Pages[i]);
                }
            }
            if (outDoc.PageCount == 0)
                throw new InvalidOperationException("没有可合并的页面。");
            using (var fs = File.Create(writePath))
                outDoc.Save(fs, false);
        }
        // Plain comparison works because the list overload returns outputPath itself unless it
        // picks a temp path.
        if (writePath != outputPath)
            File.Move(writePath, outputPath, true);
    }

    /// <summary>
    /// 按页合并：每元素为 (文件路径, 页码 0 起, 旋转角度 0/90/180/270)，按列表顺序输出。
    /// </summary>
    public static void MergeWithPageOptions(string outputPath, IReadOnlyList<(string FilePath, int PageIndex, int RotationDegrees)> pages)
    {
        if (pages.Count == 0)
            throw new ArgumentException("至少需要一页。");
        // Distinct only trims repeated paths for the lock check; page order is still taken from
        // the full list.
        var writePath = GetWritePathAvoidingLock(pages.Select(p => p.FilePath).Distinct().ToList(), outputPath);
        using (var outDoc = new PdfDocument())
        {
            // Each entry reopens its file, so three pages from one file mean three reads of it.
            foreach (var (path, pageIndex, rotation) in pages)
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                using (var stream = File.OpenRead(path))
                using (var doc = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
                {
                    // Page indexes outside the file are skipped, not reported.
                    if (pageIndex < 0 || pageIndex >= doc.PageCount) continue;
                    outDoc.AddPage(doc.Pages[pageIndex]);
                    // The page just added is the last one in outDoc; the rotation value is
                    // assigned as given.
                    outDoc.Pages[outDoc.PageCount - 1].Rotate = rotation;
                }
            }
            if (outDoc.PageCount == 0)
                throw new InvalidOperationException("没有可合并的页面。");
            using (var fs = File.Create(writePath))
                outDoc.Save(fs, false);
        }
        if (writePath != outputPath)
            File.Move(writePath, outputPath, true);
    }

    /// <summary>
    /// 按自定义页码范围拆分：每个范围生成一个 PDF。
    /// rangeSpec 格式：多段用逗号分隔，每段为「页码」或「起始-结束」，例如 "1, 2, 5-8, 14"。
    /// </summary>
    public static void SplitByRanges(string sourcePath, string outputFolder, string rangeSpec)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);
        // Example: "1, 2, 5-8" gives three sections [1], [2] and [5,6,7,8], each becoming one
        // output file.
        var sections = ParsePageRanges(rangeSpec);
        if (sections.Count == 0)
            throw new ArgumentException("未指定有效页码或范围，例如：1, 2, 3-10");
        Directory.CreateDirectory(outputFolder);
        var baseName = Path.GetFileNameWithoutExtension(sourcePath);
        using (var doc = OpenPdfFromPath(sourcePath))
        {
            var pageCount = doc.PageCount;
            // Gathers every page named by any section, including numbers beyond the document, so
            // leftovers can be found afterwards.
            var usedPages = new HashSet<int>();
            foreach (var range in sections)
                foreach (var oneBase in range)
                    usedPages.Add(oneBase);
            var fileIndex = 0;
            for (var r = 0; r < sections.Count; r++)
            {
                var range = sections[r];
                using (var newDoc = new PdfDocument())
                {
                    foreach (var oneBase in range)
                    {
                        // Section numbers are 1-based; zero, and anything past the last page, are
                        // skipped here.
                        var zeroBased = oneBase - 1;
                        if (zeroBased >= 0 && zeroBased < pageCount)
                            newDoc.AddPage(doc.Pages[zeroBased]);
                    }
                    // A section with no valid page produces no file and does not advance
                    // fileIndex, so file numbers stay consecutive.
                    if (newDoc.PageCount == 0) continue;
                    fileIndex++;
                    // Names differ only by fileIndex; File.Create replaces an existing file with
                    // the same name.
                    var filePath = Path.Combine(outputFolder, baseName + "_部分" + fileIndex + ".pdf");
                    using (var fs = File.Create(filePath))
                        newDoc.Save(fs, false);
                }
            }
            // 剩余未被任何范围涉及的页，单独输出一个文件
            var remaining = new List<int>();
            // Example: a 10-page document with "1, 2, 5-8" writes parts 1 to 3 from the sections
            // and part 4 holding pages 3, 4, 9 and 10.
            for (var p = 1; p <= pageCount; p++)
                if (!usedPages.Contains(p))
                    remaining.Add(p);
            if (remaining.Count > 0)
            {
                using (var newDoc = new PdfDocument())
                {
                    foreach (var oneBase in remaining)
                    {
                        var zeroBased = oneBase - 1;
                        // No bounds check is needed because p runs only over 1..pageCount.
                        newDoc.AddPage(doc.Pages[zeroBased]);
                    }
                    fileIndex++;
                    var filePath = Path.Combine(outputFolder, baseName + "_部分" + fileIndex + ".pdf");
                    using (var fs = File.Create(filePath))
                        newDoc.Save(fs, false);
                }
            }
        }
    }

    /// <summary>
    /// 按每 N 页拆分 PDF：每个输出文件最多包含 pagesPerFile 页，依次输出到指定目录。
    /// </summary>
    public static void SplitByPageSize(string sourcePath, string outputFolder, int pagesPerFile)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);
        if (pagesPerFile < 1)
            throw new ArgumentException("每文件页数至少为 1。");
        Directory.CreateDirectory(outputFolder);
        var baseName = Path.GetFileNameWithoutExtension(sourcePath);
        using (var doc = OpenPdfFromPath(sourcePath))
        {
            var totalPages = doc.PageCount;
            var fileIndex = 0;
            // Example: 10 pages with 4 per file gives indexes 0-3, 4-7 and 8-9 as parts 1 to 3,
            // the last one cut short by Math.Min; a page-less document writes nothing.
            for (var start = 0; start < totalPages; start += pagesPerFile, fileIndex++)
            {
                var end = Math.Min(start + pagesPerFile, totalPages);
                using (var newDoc = new PdfDocument())
                {
                    for (var i = start; i < end; i++)
                        newDoc.AddPage(doc.Pages[i]);
                    var filePath = Path.Combine(outputFolder, baseName + "_部分" + (fileIndex + 1) + ".pdf");
                    using (var fs = File.Create(filePath))
                        newDoc.Save(fs, false);
                }
            }
        }
    }

    /// <summary>
    /// 按每一页拆分：每页单独一个 PDF 文件，依次输出到指定目录。
    /// </summary>
    public static void SplitByPage(string sourcePath, string outputFolder)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);
        Directory.CreateDirectory(outputFolder);
        var baseName = Path.GetFileNameWithoutExtension(sourcePath);
        // The file stream is opened directly rather than via OpenPdfFromPath, so the handle stays
        // open until every page file is written.
        using (var stream = File.OpenRead(sourcePath))
        using (var doc = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
        {
            for (var i = 0; i < doc.PageCount; i++)
            {
                using (var newDoc = new PdfDocument())
                {
                    newDoc.AddPage(doc.Pages[i]);
                    // File numbers are 1-based to match the source page number.
                    var outName = baseName + "_第" + (i + 1) + "页.pdf";
                    var outPath = Path.Combine(outputFolder, outName);
                    using (var fs = File.Create(outPath))
                        newDoc.Save(fs, false);
                }
            }
        }
    }

    /// <summary>
    /// 提取指定页生成新 PDF。pageRange 如 "1,3,5-7"（1 起）。
    /// </summary>
    public static void ExtractPages(string sourcePath, string outputPath, string pageRange)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);
        // Spec order and duplicates are kept, so "3,1,1" outputs pages 3, 1 and 1 in that order.
        var indices = ParsePageRange(pageRange);
        if (indices.Count == 0)
            throw new ArgumentException("未指定有效页码。");
        var writePath = GetWritePathAvoidingLock(sourcePath, outputPath);
        // The source stream stays open through Save; when output equals source, the temp path
        // keeps File.Create from truncating the file being read.
        using (var stream = File.OpenRead(sourcePath))
        using (var doc = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
        using (var newDoc = new PdfDocument())
        {
            foreach (var oneBase in indices)
            {
                var zeroBased = oneBase - 1;
                if (zeroBased >= 0 && zeroBased < doc.PageCount)
                    newDoc.AddPage(doc.Pages[zeroBased]);
            }
            if (newDoc.PageCount == 0)
                throw new InvalidOperationException("没有可提取的页面。");
            using (var fs = File.Create(writePath))
                newDoc.Save(fs, false);
        }
        if (writePath != outputPath)
            File.Move(writePath, outputPath, true);
    }

    /// <summary>
    /// 删除指定页得到新 PDF。pagesToRemove 如 "2,4"（1 起）。
    /// </summary>
    public static void RemovePages(string sourcePath, string outputPath, string pagesToRemove)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);
        // The count is zero only for an empty or unparseable spec; "99" on a 5-page file passes
        // and the output keeps every page.
        var removeSet = new HashSet<int>(ParsePageRange(pagesToRemove));
        if (removeSet.Count == 0)
            throw new ArgumentException("未指定要删除的页码。");
        var writePath = GetWritePathAvoidingLock(sourcePath, outputPath);
        using (var stream = File.OpenRead(sourcePath))
        using (var doc = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
        using (var newDoc = new PdfDocument())
        {
            // Keeps each page whose 1-based number is not in the set, preserving source order.
            for (var i = 0; i < doc.PageCount; i++)
            {
                var oneBase = i + 1;
                if (!removeSet.Contains(oneBase))
                    newDoc.AddPage(doc.Pages[i]);
            }
            if (newDoc.PageCount == 0)
                throw new InvalidOperationException("删除后没有剩余页面。");
            using (var fs = File.Create(writePath))
                newDoc.Save(fs, false);
        }
        if (writePath != outputPath)
            File.Move(writePath, outputPath, true);
    }

    /// <summary>
    /// 根据页码范围字符串解析出页码列表（1 起）。如 "1, 2, 5-8, 14" 返回 [1,2,5,6,7,8,14]。
    /// </summary>
    public static IReadOnlyList<int> GetPageIndicesFromRange(string range) => ParsePageRange(range);

    /// <summary>
    /// 获取 PDF 文件的页数。文件不存在或无法读取时返回 0。
    /// </summary>
    public static int GetPageCount(string path)
    {
        // A missing file, a parse failure and a genuine page-less PDF all give 0 and cannot be
        // told apart by the caller.
        if (!File.Exists(path)) return 0;
        try
        {
            using (var doc = OpenPdfFromPath(path))
                return doc.PageCount;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// 获取 PDF 指定页的尺寸（0 起，单位：点 72/英寸）。
    /// </summary>
    public static (double Width, double Height) GetPageSize(string path, int pageIndexZeroBased)
    {
        // (0, 0) also stands for a missing file, a bad index and a parse failure.
        if (!File.Exists(path) || pageIndexZeroBased < 0)
            return (0, 0);
        try
        {
            using (var doc = OpenPdfFromPath(path))
            {
                if (pageIndexZeroBased >= doc.PageCount) return (0, 0);
                var page = doc.Pages[pageIndexZeroBased];
                // Sizes are read as points through PdfSharp's XUnit; an A4 page gives about 595 by
                // 842.
                return (page.Width.Point, page.Height.Point);
            }
        }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// 从文件读为内存再打开 PDF，保证关闭文件句柄并避免源文件仍被占用（PdfReader 可能保留句柄到 Save 时）。
    /// </summary>
    private static PdfDocument OpenPdfFromPath(string sourcePath)
    {
        var bytes = File.ReadAllBytes(sourcePath);
        // The MemoryStream is not disposed here; it stays with the returned document.
        var ms = new MemoryStream(bytes);
        return PdfReader.Open(ms, PdfDocumentOpenMode.Import);
    }

    /// <summary>
    /// 当输出路径与源路径相同时，先写入临时文件，避免 Save 时目标文件仍被 PdfReader 锁定。
    /// </summary>
    private static string GetWritePathAvoidingLock(string sourcePath, string outputPath)
    {
        // Full paths are compared ignoring case; Path.GetTempPath is used only when the output has
        // no directory name, such as a root path.
        var fullSource = Path.GetFullPath(sourcePath);
        var fullOutput = Path.GetFullPath(outputPath);
        if (string.Equals(fullSource, fullOutput, StringComparison.OrdinalIgnoreCase))
            return Path.Combine(Path.GetDirectoryName(outputPath) ?? Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
        return outputPath;
    }

    /// <summary>
    /// Returns a temp path if any non-blank source matches the output; blank entries are skipped
    /// before GetFullPath sees them.
    /// </summary>
    private static string GetWritePathAvoidingLock(IReadOnlyList<string> sourcePaths, string outputPath)
    {
        var fullOutput = Path.GetFullPath(outputPath);
        foreach (var src in sourcePaths)
        {
            if (string.IsNullOrWhiteSpace(src)) continue;
            if (string.Equals(Path.GetFullPath(src), fullOutput, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(Path.GetDirectoryName(outputPath) ?? Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
        }
        return outputPath;
    }

    /// <summary>
    /// 解析自定义页码范围字符串，返回每段对应的 1 起页码列表。
    /// 格式：多段用逗号分隔，每段为「页码」或「起始-结束」，例如 "1, 2, 5-8, 14"。
    /// </summary>
    private static List<List<int>> ParsePageRanges(string rangeSpec)
    {
        // Splits on ASCII and full-width commas, and each segment is a number or an a-b range;
        // segments that parse to nothing are dropped, so "1, x, 3-2" gives [[1], [2, 3]].
        var result = new List<List<int>>();
        if (string.IsNullOrWhiteSpace(rangeSpec))
            return result;
        var segments = rangeSpec.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            var s = segment.Trim();
            if (string.IsNullOrEmpty(s)) continue;
            var oneRange = new List<int>();
            if (s.Contains('-'))
            {
                // Any '-' switches to range parsing, so "-3" leaves an empty first part and
                // "1-2-3" has three parts; both are ignored.
                var parts = s.Split('-');
                if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out var a) && int.TryParse(parts[1].Trim(), out var b))
                {
                    // Reversed ranges are swapped, so "8-5" expands to 5, 6, 7, 8.
                    var start = Math.Min(a, b);
                    var end = Math.Max(a, b);
                    for (var p = start; p <= end; p++)
                        oneRange.Add(p);
                }
            }
            else if (int.TryParse(s, out var p))
            {
                oneRange.Add(p);
            }
            if (oneRange.Count > 0)
                result.Add(oneRange);
        }
        return result;
    }

    /// <summary>
    /// 解析如 "1,2,5-7" 为 1 起的页码列表。
    /// </summary>
    private static List<int> ParsePageRange(string range)
    {
        // Same grammar as ParsePageRanges but flattened, in input order with duplicates; zero can
        // appear (from "0" or "0-2") and callers filter it.
        var result = new List<int>();
        if (string.IsNullOrWhiteSpace(range))
            return result;
        foreach (var part in range.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var s = part.Trim();
            if (string.IsNullOrEmpty(s)) continue;
            if (s.Contains('-'))
            {
                var parts = s.Split('-');
                if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out var a) && int.TryParse(parts[1].Trim(), out var b))
                {
                    var start = Math.Min(a, b);
                    var end = Math.Max(a, b);
                    for (var p = start; p <= end; p++)
                        result.Add(p);
                }
            }
            else if (int.TryParse(s, out var p))
            {
                result.Add(p);
            }
        }
        return result;
    }
}
