/*
 * Bindable model of one page in the extract, delete and page-adjust previews. It names the source
 * file and the 0-based page, and raises PropertyChanged whenever IsSelected, Rotation or
 * ThumbnailSource is set, even to the same value, so the bound checkbox, rotation and thumbnail
 * refresh.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace MyAPP.Models;

/// <summary>提取、删除页面与页面调整预览中的一页。</summary>
public class ExtractPreviewItem : INotifyPropertyChanged
{
    private bool _isSelected;
    private int _rotation;
    private ImageSource? _thumbnailSource;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string FullPath { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>文件内页码（0 起）</summary>
    public int PageIndexInFile { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    /// <summary>旋转角度：0/90/180/270</summary>
    public int Rotation
    {
        get => _rotation;
        set { _rotation = value; OnPropertyChanged(nameof(Rotation)); }
    }

    public ImageSource? ThumbnailSource
    {
        get => _thumbnailSource;
        set { _thumbnailSource = value; OnPropertyChanged(nameof(ThumbnailSource)); }
    }

    /// <summary>
    /// Shows the index 1-based: PageIndexInFile 2 gives 第 3 页.
    /// </summary>
    public string PageLabel => $"第 {PageIndexInFile + 1} 页";

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
