using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Startup": the Run keys and Startup folders (StartupAppsService), each
/// switched on or off through StartupApproved as Task Manager does, and below them what starts from
/// elsewhere (StartupExtraService: RunOnce, logon tasks).</summary>
public sealed partial class ToolsWindow
{
    partial void BuildStartupPage(StackPanel p)
    {
        var log = Log(null);
        var apps = new StackPanel { Name = "PnlStartupApps", Margin = new Thickness(0, 0, 0, 10) };
        var list = Section(p, L("Ứng dụng khởi động", "Startup apps"),
            L("Mục trong Run (HKCU, HKLM, 32-bit) và thư mục Startup; gạt để bật/tắt — lệnh gốc giữ nguyên.", "Items in Run (HKCU, HKLM, 32-bit) and the Startup folders; switch them on or off — the original command stays."));
        Act(list, log, "BtnStartupScan", L("Quét mục khởi động", "Scan startup items"), async () =>
        {
            var items = await Task.Run(StartupAppsService.Read);
            apps.Children.Clear();
            foreach (var it in items)
            {
                var item = it;
                var cb = new CheckBox
                {
                    IsChecked = item.IsEnabled, Margin = new Thickness(0, 0, 0, 6), ToolTip = item.CommandDisplay + "\n" + item.PublisherDisplay + "\n" + item.RecommendationText,
                    Content = item.Name + "  ·  " + item.SourceDisplayName + "  ·  " + item.ImpactText + (item.ExistsOnDisk ? "" : "  ·  " + item.RecommendationText),
                };
                cb.SetResourceReference(ForegroundProperty, "TextBrush");
                cb.Click += (_, _) =>
                {
                    try { cb.IsChecked = StartupAppsService.SetEnabled(item, cb.IsChecked == true); Write(log, item.Name + ": " + item.StatusText); }
                    catch (System.Exception ex) { Diag.Log("ToolsWindow", "Warn", "startup toggle: " + Diag.Reason(ex), ex); cb.IsChecked = item.IsEnabled; Write(log, item.Name + ": " + Diag.UserReason(ex)); }
                };
                apps.Children.Add(cb);
            }
            return L("Đã đọc ", "Read ") + items.Count + L(" mục, ", " items, ") + items.Count(i => !i.IsEnabled) + L(" đang tắt.", " switched off.");
        }, main: true);
        Opener(list, "BtnStartupSettings", L("Mở trang Khởi động của Windows", "Open Windows' Startup page"), () => OpenUri("ms-settings:startupapps"));
        Opener(list, "BtnStartupTaskMgr", "Task Manager", () => ShellLaunch.Open("taskmgr.exe"));
        p.Children.Add(apps);

        var row = Section(p, L("Khởi động từ nơi khác", "Started from elsewhere"),
            L("RunOnce và tác vụ chạy lúc đăng nhập / khởi động.", "RunOnce and the tasks that run at sign-in / boot."));
        Act(row, log, "BtnStartupReport", L("Liệt kê mục khởi động khác", "List the other startup items"), async () => await StartupExtraService.BuildReportAsync());
        p.Children.Add(log);
    }
}
