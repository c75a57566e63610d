namespace MyAPP;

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
        // Front and End take priority; when either is checked, the typed number is not read.
        if (RadioFront.IsChecked == true) { TargetIndex = 0; DialogResult = true; Close(); return; }
        if (RadioEnd.IsChecked == true) { TargetIndex = -1; DialogResult = true; Close(); return; }
        if (int.TryParse(PageNumberBox.Text?.Trim(), out int page) && page >= 1)
        {
            // Converts the one-based entry to a zero-based index: typing 3 gives TargetIndex 2,
            // which means before the third page.
            TargetIndex = page - 1;
            DialogResult = true;
            Close();
        }
        else
        {
            // For invalid input the dialog stays open and DialogResult stays unset.
            System.Windows.MessageBox.Show("请输入有效的页码（正整数）。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
