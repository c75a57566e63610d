/*
 * One detected number with its kind, text, 0-based page and box in PDF points. IsSelected starts
 * false, so nothing is erased until the user ticks it.
 */
namespace MyAPP.Models;

/// <summary>检测到的一处敏感信息；坐标为 PDF 点，左下角为原点。</summary>
public class SensitiveMatchItem
{
    /// <summary>身份证号 / 手机号 / 银行卡号</summary>
    public string TypeName { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>页码（0 起）</summary>
    public int PageIndex { get; set; }
    public double Left { get; set; }
    public double Bottom { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>用户勾选后才擦除</summary>
    public bool IsSelected { get; set; }

    /// <summary>
    /// The page number is shown 1-based.
    /// </summary>
    public override string ToString() => $"{TypeName}：{Text}（第 {PageIndex + 1} 页）";
}
