/*
 * Writes a smaller copy of a PDF in one of two ways: in-process with PdfSharp, or by running a
 * bundled Ghostscript console executable. Both ways first check that the source exists, then ask
 * GetWritePathAvoidingLock where to write. When the output resolves to the source file, writing
 * goes to a randomly named .pdf in the output folder, which is moved over the output at the end.
 * Standard reads the whole file into memory and imports its pages into a new document with
 * content-stream compression. Deep starts Ghostscript with the pdfwrite device, polls every 100 ms
 * until it exits, kills it on cancellation and throws on a non-zero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MyAPP.Services
{
    /// <summary>
    /// PDF 压缩：标准（PdfSharp 对象流压缩）与深度（内嵌 Ghostscript）双模式。
    /// </summary>
    public static class PdfCompressService
    {
        public enum CompressMode
        {
            /// <summary>标准压缩：PdfSharp 将内容流压缩为 Flate，通常无需外部依赖</summary>
            Standard,
            /// <summary>深度压缩：使用程序内嵌的 Ghostscript 进行深度压缩与优化</summary>
            Deep
        }

        /// <summary>
        /// Deep sends only one report, a message with TotalPages 1, before Ghostscript starts;
        /// CurrentPage is never set there.
        /// </summary>
        public sealed class CompressProgress
        {
            public int CurrentPage { get; init; }
            public int TotalPages { get; init; }
            public string Message { get; init; } = "";
        }

        /// <summary>
        /// 标准压缩：读取 PDF 并重新保存，启用 CompressContentStreams 以对象流方式压缩，无外部依赖。
        /// </summary>
        public static void CompressStandard(string sourcePath, string outputPath,
            CancellationToken cancellationToken = default)
        {
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException("源文件不存在。", sourcePath);

            cancellationToken.ThrowIfCancellationRequested();

            var writePath = GetWritePathAvoidingLock(sourcePath, outputPath);

            // File.ReadAllBytes closes the source before anything is written, so the reader holds
            // no handle on a path that may later be replaced.
            byte[] sourceBytes = File.ReadAllBytes(sourcePath);
            cancellationToken.ThrowIfCancellationRequested();

            // Import mode is what lets pages of this document be added to another document.
            using (var ms = new MemoryStream(sourceBytes))
            using (var document = PdfReader.Open(ms, PdfDocumentOpenMode.Import))
            using (var dest = new PdfDocument())
            {
                dest.Options.CompressContentStreams = true;
                for (int i = 0; i < document.PageCount; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    dest.AddPage(document.Pages[i]);
                }

                // A source with no pages throws before any output file is created.
                if (dest.PageCount == 0)
                    throw new InvalidOperationException("没有可压缩的页面。");

                cancellationToken.ThrowIfCancellationRequested();
                using (var fs = File.Create(writePath))
                    dest.Save(fs, closeStream: false);

                // The temporary file replaces the output only after Save has finished.
                if (writePath != outputPath)
                    File.Move(writePath, outputPath, overwrite: true);
            }
        }

        /// <summary>
        /// 深度压缩：调用程序内嵌的 Ghostscript（-dPDFSETTINGS=/ebook），DPI 最小约 150，尽量不损失质量。
        /// 若内嵌 Ghostscript 不存在则抛出异常。不显示子窗口，进度在主窗体进度条显示。
        /// </summary>
        public static void CompressDeep(string sourcePath, string outputPath,
            IProgress<CompressProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException("源文件不存在。", sourcePath);

            // Returns null when none of the fixed locations exists; the method then throws before
            // touching any file.
            string? gsPath = ResolveGhostscriptPath();
            if (string.IsNullOrEmpty(gsPath))
                throw new InvalidOperationException(
                    "未找到内嵌 Ghostscript。请将 Ghostscript 便携版置于程序目录下 Ghostscript\\bin\\gswin64c.exe。");

            string fullSource = Path.GetFullPath(sourcePath);
            string fullOutput = Path.GetFullPath(outputPath);
            string writePath = GetWritePathAvoidingLock(sourcePath, outputPath);

            // The output folder is created so Ghostscript can write there; it also serves as its
            // working directory.
            string outDir = Path.GetDirectoryName(Path.GetFullPath(writePath)) ?? "";
            Directory.CreateDirectory(outDir);

            if (progress != null)
                progress.Report(new CompressProgress { Message = "正在使用 Ghostscript 深度压缩…", TotalPages = 1 });

            // 仅通过主窗体进度条反映进度，不弹出独立进度子窗口（新建 ProcessStartInfo 避免重复使用 Arguments）
            var startInfo = new ProcessStartInfo
            {
                FileName = gsPath,
                ArgumentList = {
                    "-sDEVICE=pdfwrite",
                    "-dPDFSETTINGS=/ebook",   // 最小约 150 DPI 彩色/灰度图像，尽量不损失质量
                    "-dCompatibilityLevel=1.4",
                    "-dNOPAUSE",
                    "-dBATCH",
                    "-dSAFER",
                    "-dQUIET",
                    "-sOutputFile=" + writePath,
                    fullSource
                },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = outDir
            };

            using var process = new Process { StartInfo = startInfo };
            // The registration kills the process tree as soon as the token is cancelled; any
            // exception from Kill, for example because the process has already exited, is ignored.
            using var reg = cancellationToken.Register(() =>
            {
                try { process.Kill(entireProcessTree: true); } catch { }
            });

            process.Start();
            // Both redirected streams are drained in the background so Ghostscript cannot block on
            // a full pipe; the text read is discarded.
            process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();

            // Blocks the calling thread; cancellation is checked once per 100 ms poll.
            while (!process.HasExited)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    try { process.Kill(entireProcessTree: true); } catch { }
                    cancellationToken.ThrowIfCancellationRequested();
                }
                Thread.Sleep(100);
            }

            // A non-zero exit after cancellation is reported as cancellation, not as a Ghostscript
            // failure.
            if (process.ExitCode != 0 && cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException(cancellationToken);
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Ghostscript 执行失败，退出码：{process.ExitCode}。");

            if (writePath != fullOutput)
                File.Move(writePath, fullOutput, overwrite: true);
        }

        /// <summary>解析内嵌 Ghostscript 路径：优先 Ghostscript\bin，否则 Ghostscript 根目录，再否则 gs\bin。</summary>
        public static string? ResolveGhostscriptPath()
        {
            // The candidates are checked in order, and the first that exists is returned.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, "Ghostscript", "bin", "gswin64c.exe"),
                Path.Combine(baseDir, "Ghostscript", "gswin64c.exe"),
                Path.Combine(baseDir, "gs", "bin", "gswin64c.exe")
            };
            foreach (var p in candidates)
            {
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>避免输出与源文件为同一路径时的写入占用，先写入同目录临时文件再覆盖。</summary>
        private static string GetWritePathAvoidingLock(string sourcePath, string outputPath)
        {
            string fullSource = Path.GetFullPath(sourcePath);
            string fullOutput = Path.GetFullPath(outputPath);
            // The comparison ignores case, so C:\A\x.pdf and c:\a\X.PDF count as the same file,
            // and output goes to a random name with a .pdf suffix in the output's folder.
            if (string.Equals(fullSource, fullOutput, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(Path.GetDirectoryName(outputPath) ?? Path.GetTempPath(),
                    Path.GetRandomFileName() + ".pdf");
            return outputPath;
        }
    }
}
