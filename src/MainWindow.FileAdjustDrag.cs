/*
 * Part of MainWindow for dragging pages in page adjust: it returns a page's thumbnail by list
 * index, and each auto-scroll timer tick runs the drag auto-scroll with a null argument.
 */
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
    private ImageSource GetFileAdjustThumbnail(int index) {
        return _fileAdjustPages[index].ThumbnailSource;
    }

    private void FileAdjustAutoScrollTimer_Tick(object sender, EventArgs e) {
        FileAdjustScrollViewer_AutoScrollWhileDragging(null);
    }
}
