/*
 * Runs the startup sequence: installs the PDF font resolver, asks once per user for the agreement,
 * checks the license and may show the license dialog, sends a usage report without waiting, then
 * shows a splash that fades out before the main window opens. Declining the agreement or leaving
 * the license dialog without success exits with code 0, and an exception during startup shows a
 * message and exits with code 1. After startup, the main window's Closed handler is what ends the
 * application.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PdfSharp.Fonts;
using MyAPP.Services;

namespace MyAPP
{
    /// <summary>启动流程：设置字体 → 协议 → 授权 → 闪屏 → 主窗口。失败时 Shutdown(1)。</summary>
    public partial class App : Application
    {
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            try
            {
                // Set first so the resolver is in place before any PDF work done by the later
                // windows.
                GlobalFontSettings.FontResolver = new WindowsFontResolver();

                // ① 先显示用户协议（每人每台电脑一次，需同意才可使用）
                if (!AgreementRegistry.HasCurrentUserAgreed())
                {
                    var agreementWindow = new AgreementWindow();
                    var ok = agreementWindow.ShowDialog();
                    // A true dialog result alone is not enough: UserAgreed must also be true, and
                    // only the agree button sets it.
                    if (ok != true || !agreementWindow.UserAgreed)
                    {
                        Shutdown(0);
                        return;
                    }
                    AgreementRegistry.SetCurrentUserAgreed();
                }

                // ② 授权检查：未正式激活则弹授权窗，关掉则退出
                var licenseStatus = LicenseService.GetStatus();
                // Any status other than Activated leads to the license dialog; only a true result
                // from it lets startup continue.
                if (licenseStatus != LicenseStatus.Activated)
                {
                    var licenseWindow = new LicenseWindow();
                    var ok = licenseWindow.ShowDialog();
                    if (ok != true)
                    {
                        Shutdown(0);
                        return;
                    }
                }

                // The discarded task keeps startup from waiting on the network; it reports the
                // status read before the license dialog, not any result from it.
                _ = ReportUsageAsync(licenseStatus);

                var splash = new SplashWindow();
                splash.Show();

                // 闪屏显示 1.5 秒后淡出，再打开主窗口并关闭闪屏
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.5)
                };
                timer.Tick += (_, _) =>
                {
                    // Stopping the timer first makes this handler run only once.
                    timer.Stop();
                    // With FillBehavior.Stop, opacity returns to its base value when the fade
                    // ends; the splash is closed in the Completed handler right after.
                    var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.4))
                    {
                        FillBehavior = FillBehavior.Stop
                    };
                    fade.Completed += (_, _) =>
                    {
                        try
                        {
                            var main = new MainWindow();
                            main.Closed += (_, _) => Shutdown();
                            main.Show();
                            splash.Close();
                        }
                        catch (Exception ex)
                        {
                            splash.Close();
                            MessageBox.Show("启动主窗口失败：\n" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                            Shutdown(1);
                        }
                    };
                    splash.BeginAnimation(UIElement.OpacityProperty, fade);
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动失败：\n" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        private static async Task ReportUsageAsync(LicenseStatus licenseStatus)
        {
            try
            {
                var statusText = licenseStatus switch
                {
                    LicenseStatus.Activated => "Activated",
                    LicenseStatus.Trial => "Trial",
                    LicenseStatus.Expired => "Expired",
                    _ => "Unknown"
                };

                var payload = new
                {
                    computer_name = Environment.MachineName,
                    device_guid = LicenseRegistry.EnsureDeviceGuid(),
                    login_time = statusText
                };

                // A three-second timeout bounds how long the report can run; any failure,
                // including a timeout, is swallowed below.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                await client.PostAsync("https://stats.example/pdfedit_collector.php", content);
            }
            catch
            {
                // 静默失败，避免影响用户操作
            }
        }
    }
}
