/*
 * Renders single PDF pages to frozen WPF bitmaps through Docnet.Core's PDFium binding. Both
 * shorter entry points call the four-argument RenderPage, which opens the file under a shared
 * static lock and reads one page's BGRA pixels. It then blends transparency onto white, inverts
 * the colours when the average brightness is low, and wraps the bytes in a BitmapSource. Every
 * failure, from a missing file to a bad index or a rendering exception, returns null instead of
 * throwing.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;

namespace MyAPP.Services;

/// <summary>
/// PDF 缩略图生成，基于 PDFium (Docnet.Core) 渲染页面为 ImageSource，确保各类 PDF 均能正确预览。
/// </summary>
public static class PdfThumbnailService
{
    /// <summary>
    /// These sizes go to Docnet as PageDimensions; the bitmap itself takes the width and height the
    /// page reader reports.
    /// </summary>
    private const int ThumbWidth = 120;
    private const int ThumbHeight = 170;
    private const int LargeViewMaxWidth = 800;
    private const int LargeViewMaxHeight = 1100;
    /// <summary>
    /// Shared by every call, so only one render through this class runs at a time.
    /// </summary>
    private static readonly object RenderLock = new object();

    /// <summary>
    /// 渲染指定 PDF 页为缩略图，用于界面预览。使用 PDFium 渲染确保各类 PDF（标准、压缩流、多字体等）均能正确显示。
    /// </summary>
    public static ImageSource? RenderPage(string pdfPath, int pageIndexZeroBased)
    {
        return RenderPage(pdfPath, pageIndexZeroBased, ThumbWidth, ThumbHeight);
    }

    /// <summary>
    /// 渲染指定 PDF 页为指定尺寸的预览图。透明背景会与白色合成并做暗背景自动适配。
    /// 由于 PDFium 非线程安全，使用锁保证串行渲染。
    /// </summary>
    public static ImageSource? RenderPage(string pdfPath, int pageIndexZeroBased, int width, int height)
    {
        if (string.IsNullOrEmpty(pdfPath) || !File.Exists(pdfPath)) return null;
        lock (RenderLock)
        {
            try
            {
                var dimensions = new PageDimensions(width, height);
                using (var docReader = DocLib.Instance.GetDocReader(pdfPath, dimensions))
                {
                    if (pageIndexZeroBased < 0 || pageIndexZeroBased >= docReader.GetPageCount())
                        return null;
                    using (var pageReader = docReader.GetPageReader(pageIndexZeroBased))
                    {
                        var pixels = pageReader.GetImage();
                        var w = pageReader.GetPageWidth();
                        var h = pageReader.GetPageHeight();
                        // At least four bytes per pixel for w*h pixels must be present before the
                        // loops index the buffer by stride.
                        if (w <= 0 || h <= 0 || pixels == null || pixels.Length < w * h * 4) return null;
                        var stride = w * 4;
                        var composite = CompositeOnWhiteBg(pixels, w, h, stride);
                        // Brightness is judged after compositing, so transparent areas already
                        // count as white.
                        if (IsMostlyDark(composite))
                            InvertRgb(composite);
                        var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, composite, stride);
                        // Freezing lets the bitmap be used from a thread other than the one that
                        // rendered it.
                        bitmap.Freeze();
                        return bitmap;
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// 渲染指定 PDF 页为较大图像，用于「全屏预览」对话框。
    /// </summary>
    public static ImageSource? RenderPageLarge(string pdfPath, int pageIndexZeroBased)
    {
        return RenderPage(pdfPath, pageIndexZeroBased, LargeViewMaxWidth, LargeViewMaxHeight);
    }

    /// <summary>
    /// 将带 alpha 的 BGRA 像素与白色合成为不透明图，避免透明背景在预览中显示为黑色。
    /// </summary>
    private static byte[] CompositeOnWhiteBg(byte[] bgra, int width, int height, int stride)
    {
        var result = new byte[bgra.Length];
        // Blends each channel over white as (a*c + (255-a)*255)/255; for example a=0 gives 255,
        // a=255 keeps c, and a=128 with c=0 gives 127.
        for (var i = 0; i < stride * height; i += 4)
        {
            var b = bgra[i];
            var g = bgra[i + 1];
            var r = bgra[i + 2];
            var a = bgra[i + 3];
            var inverse = 255 - a;
            result[i] = (byte)((a * b + inverse * 255) / 255);
            result[i + 1] = (byte)((a * g + inverse * 255) / 255);
            result[i + 2] = (byte)((a * r + inverse * 255) / 255);
            result[i + 3] = 255;
        }
        return result;
    }

    /// <summary>
    /// 判断渲染结果是否整体偏暗（加载失败/未渲染常见），用于自动做一次反色以适配暗背景。
    /// </summary>
    private static bool IsMostlyDark(byte[] bgra)
    {
        long sum = 0;
        var n = bgra.Length / 4;
        for (var i = 0; i < bgra.Length; i += 4)
            sum += (bgra[i] + bgra[i + 1] + bgra[i + 2]) / 3;
        // Averages each pixel's integer mean of B, G and R; below 140 on the 0-255 scale counts as
        // dark, so an all-black image averages 0 and is then inverted.
        return n > 0 && (sum / n) < 140;
    }

    /// <summary>
    /// 对 RGB 通道做反色（255 - v），用于显示效果异常时的兜底。
    /// </summary>
    private static void InvertRgb(byte[] bgra)
    {
        // Only B, G and R are flipped; the alpha byte at i+3 is left untouched.
        for (var i = 0; i < bgra.Length; i += 4)
        {
            bgra[i] = (byte)(255 - bgra[i]);
            bgra[i + 1] = (byte)(255 - bgra[i + 1]);
            bgra[i + 2] = (byte)(255 - bgra[i + 2]);
        }
    }
}
