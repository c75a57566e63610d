/*
 * About dialog whose close button ends ShowDialog with a true result and whose header can be
 * dragged with the left mouse button to move the window.
 */
using System.Windows;
using System.Windows.Input;

namespace MyAPP
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // Any exception from DragMove is ignored, so a failed drag start cannot crash the
                // dialog.
                try { DragMove(); } catch { }
            }
        }
    }
}
