/*
 * Plain settings bag for one watermark preset, with mode flags, text watermark settings, image
 * watermark settings and the page range, all as settable properties. TextOnly, ImageOnly and Both
 * are three separate flags, and nothing in this class stops more than one of them from being true.
 */
namespace MyAPP.Models;

/// <summary>水印预设：保存为 watermark_presets.json，或导出到 .pdfwm 内的 presets.json。</summary>
public class WatermarkPreset
{
    public string Name { get; set; } = "";
    /// <summary>
    /// CreatedAt is kept as a string, not as a date type.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public bool TextOnly { get; set; }
    public bool ImageOnly { get; set; }
    public bool Both { get; set; }

    // 文字水印
    public string TextContent { get; set; } = "";
    public string? FontName { get; set; }
    public double FontSizePt { get; set; }
    public string? TextColorTag { get; set; }
    public double TextOpacityPercent { get; set; }
    public double TextRotationDegrees { get; set; }
    public int TextPositionIndex { get; set; }
    public double TextCustomLeftPt { get; set; }
    public double TextCustomBottomPt { get; set; }
    public double TextTileSpacingH { get; set; }
    public double TextTileSpacingV { get; set; }
    public double TextCustomWidthPx { get; set; }
    public double TextCustomHeightPx { get; set; }

    // 图片水印
    public string? ImagePath { get; set; }
    public double ImageOpacityPercent { get; set; }
    public double ImageRotationDegrees { get; set; }
    public int ImagePositionIndex { get; set; }
    public double ImageCustomLeftPt { get; set; }
    public double ImageCustomBottomPt { get; set; }
    public double ImageCustomWidthPx { get; set; }
    public double ImageCustomHeightPx { get; set; }
    public double ImageTileSpacingH { get; set; }
    public double ImageTileSpacingV { get; set; }

    // 页码范围
    public bool PageRangeAll { get; set; }
    /// <summary>
    /// PageRangeText is nullable and is stored apart from the PageRangeAll flag.
    /// </summary>
    public string? PageRangeText { get; set; }
}
