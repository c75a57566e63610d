/*
 * Bindable model of one page in the merge and split previews, holding its file, 0-based page,
 * rotation and thumbnail. Setting Rotation, directly or through CycleRotation, notifies both
 * Rotation and its derived text, so bound labels stay in step.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace MyAPP.Models;

/// <summary>合并/拆分预览中的一页。</summary>
public class PreviewPageItem : INotifyPropertyChanged
{
    private int _rotation;
    private ImageSource? _thumbnailSource;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string FullPath { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>文件内页码（0 起）</summary>
    public int PageIndexInFile { get; set; }

    /// <summary>旋转角度：0/90/180/270</summary>
    public int Rotation
    {
        get => _rotation;
        set
        {
            _rotation = value;
            OnPropertyChanged(nameof(Rotation));
            // RotationLabel has no setter of its own, so it is announced here whenever Rotation
            // changes.
            OnPropertyChanged(nameof(RotationLabel));
        }
    }

    public ImageSource? ThumbnailSource
    {
        get => _thumbnailSource;
        set { _thumbnailSource = value; OnPropertyChanged(nameof(ThumbnailSource)); }
    }

    public string PageLabel => $"{FileName} 第 {PageIndexInFile + 1} 页";

    public string RotationLabel => $"{Rotation}°";

    /// <summary>0→90→180→270→0 循环</summary>
    public void CycleRotation() => Rotation = (Rotation + 90) % 360;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
