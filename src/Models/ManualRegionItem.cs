/*
 * A user-drawn erase box on one page, measured in PDF points.
 */
namespace MyAPP.Models;

/// <summary>手动框选的擦除区域；坐标为 PDF 点，左下角为原点。</summary>
public class ManualRegionItem
{
    /// <summary>页码（0 起）</summary>
    public int PageIndex { get; set; }
    public double Left { get; set; }
    public double Bottom { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>
    /// F0 rounds each value to whole points, and the page number is shown 1-based.
    /// </summary>
    public override string ToString() => $"第 {PageIndex + 1} 页：({Left:F0}, {Bottom:F0}) {Width:F0}×{Height:F0}";
}
