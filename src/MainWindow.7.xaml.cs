using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MyAPP.Models;
using MyAPP.Services;

namespace MyAPP;

public partial class MainWindow : Window
{
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "8.0.24.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
    switch (connectionId)
    {
    case 15:
    ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.MergePreviewItem_MouseLeftButtonDown);
    break;
    case 16:
    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MergePreviewRotate_Click);
    break;
    case 17:
    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MergePreviewDelete_Click);
    break;
    case 30:
    ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.SplitPreviewItem_MouseLeftButtonDown);
    break;
    case 37:
    ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ExtractPreviewItem_MouseLeftButtonDown);
    break;
    case 38:
    ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ExtractPreviewCheck_Toggle);
    break;
    case 39:
    ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ExtractPreviewCheck_Toggle);
    break;
    case 47:
    ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.RemovePreviewItem_MouseLeftButtonDown);
    break;
    case 48:
    ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.RemovePreviewCheck_Toggle);
    break;
    case 49:
    ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.RemovePreviewCheck_Toggle);
    break;
    case 59:
    System.Windows.Controls.Border fileAdjustItem = (System.Windows.Controls.Border)(target);
    fileAdjustItem.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.FileAdjustItem_MouseLeftButtonDown);
    fileAdjustItem.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.FileAdjustItem_PreviewMouseLeftButtonDown);
    fileAdjustItem.MouseMove += new System.Windows.Input.MouseEventHandler(this.FileAdjustItem_MouseMove);
    fileAdjustItem.GiveFeedback += new System.Windows.GiveFeedbackEventHandler(this.FileAdjustItem_GiveFeedback);
    fileAdjustItem.DragOver += new System.Windows.DragEventHandler(this.FileAdjustItem_DragOver);
    fileAdjustItem.Drop += new System.Windows.DragEventHandler(this.FileAdjustItem_Drop);
    fileAdjustItem.ContextMenuOpening += new System.Windows.Controls.ContextMenuEventHandler(this.FileAdjustItem_ContextMenuOpening);
    break;
    case 60:
    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.FileAdjustContextMove_Click);
    break;
    case 61:
    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.FileAdjustContextDelete_Click);
    break;
    case 62:
    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.FileAdjustContextRotateLeft_Click);
    break;
    case 63:
    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.FileAdjustContextRotateRight_Click);
    break;
    }
    }

    private ImageSource GetFileAdjustThumbnail(int index) {
        return _fileAdjustPages[index].ThumbnailSource;
    }

    private void FileAdjustAutoScrollTimer_Tick(object sender, EventArgs e) {
        FileAdjustScrollViewer_AutoScrollWhileDragging(null);
    }
}

public partial class MovePageDialog : System.Windows.Window
{
    /// <summary>
    /// 目标索引（0=最前，-1=最后，n=第 n+1 页前）。
    /// </summary>
    public int TargetIndex { get; private set; } = -1;

    public MovePageDialog(int maxPageCount)
    {
        InitializeComponent();
        PageNumberBox.Text = "1";
        PageNumberBox.ToolTip = $"1 到 {maxPageCount}";
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (RadioFront.IsChecked == true) { TargetIndex = 0; DialogResult = true; Close(); return; }
        if (RadioEnd.IsChecked == true) { TargetIndex = -1; DialogResult = true; Close(); return; }
        if (int.TryParse(PageNumberBox.Text?.Trim(), out int page) && page >= 1)
        {
            TargetIndex = page - 1;
            DialogResult = true;
            Close();
        }
        else
        {
            System.Windows.MessageBox.Show("请输入有效的页码（正整数）。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
