/*
 * Modal dialog that shows the license state and lets the user activate, continue a trial, open the
 * purchase page or cancel. Every state it shows comes from LicenseService. DialogResult true means
 * activation succeeded or the trial is still running, and false means the user closed the dialog.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace MyAPP;

public partial class LicenseWindow {
    public LicenseWindow() {
        InitializeComponent();
        // PurchaseUrl must be an absolute URI, or new Uri throws here during construction.
        BuyLink.NavigateUri = new Uri(LicenseService.PurchaseUrl);
        RefreshUi();
    }

    private void RefreshUi() {
        var status = LicenseService.GetStatus();
        // This is read before branching but shown only in the Trial case.
        var remainDays = LicenseService.GetTrialRemainingDays();

        if (status == LicenseStatus.Activated) {
            StatusText.Text = "已激活：感谢你的支持。";
            TrialBadge.Text = "";
            TrialButton.IsEnabled = false;
            TrialButton.Visibility = Visibility.Collapsed;
            return;
        }

        if (status == LicenseStatus.Trial) {
            TrialBadge.Text = $"试用剩余：{remainDays} 天";
            StatusText.Text = "当前为试用模式，输入序列号可立即激活。";
            TrialButton.IsEnabled = true;
            TrialButton.Content = "继续试用";
        } else {
            TrialBadge.Text = "试用期已结束";
            StatusText.Text = "试用期已结束，请输入序列号激活后继续使用。";
            TrialButton.IsEnabled = false;
            TrialButton.Content = "试用已到期";
        }
    }

    private void Activate_Click(object sender, System.Windows.RoutedEventArgs e) {
        if (LicenseService.Activate(SerialTextBox.Text, out var error)) {
            StatusText.Text = "激活成功：即将进入程序。";
            DialogResult = true;
            Close();
        } else {
            StatusText.Text = error ?? "激活失败。";
        }
    }

    private void ContinueTrial_Click(object sender, System.Windows.RoutedEventArgs e) {
        var status = LicenseService.GetStatus();
        // Status is checked again because the trial may have ended while the dialog was open. In
        // that case the UI switches to the expired state instead of closing.
        if (status == LicenseStatus.Trial) {
            DialogResult = true;
            Close();
        } else {
            RefreshUi();
        }
    }

    private void BuyLink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
        try {
            // UseShellExecute lets the system's default handler open the URL. Any failure is
            // swallowed so the dialog stays usable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        } catch {
            // ignore
        }
        // Marking the event handled stops the hyperlink from attempting its own navigation.
        e.Handled = true;
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) {
        DialogResult = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        // DragMove throws unless the left button is down, which is why the state is checked and
        // the call is wrapped in a catch.
        if (e.ButtonState == MouseButtonState.Pressed) {
            try { DragMove(); } catch { /* ignore */ }
        }
    }
}
