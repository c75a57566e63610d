/*
 * Name and full path of one PDF in the merge list.
 */
namespace MyAPP.Models;

/// <summary>合并列表中的一个 PDF 文件。</summary>
public class MergeFileItem
{
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
}
