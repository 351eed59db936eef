using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Startup": what starts with Windows (StartupExtraService: Run,
/// RunOnce, logon tasks) and Windows' own startup apps list.</summary>
public sealed partial class ToolsWindow
{
    partial void BuildStartupPage(StackPanel p)
    {
        var log = Log(null);
        var row = Section(p, L("Ứng dụng khởi động", "Startup apps"),
            L("Liệt kê mọi thứ tự chạy khi đăng nhập; bật/tắt trong trang Khởi động của Windows.", "Lists everything that runs at sign-in; switch items on or off in Windows' Startup page."));
        Act(row, log, "BtnStartupReport", L("Liệt kê mục khởi động", "List startup items"), async () => await StartupExtraService.BuildReportAsync(), main: true);
        Opener(row, "BtnStartupSettings", L("Mở trang Khởi động của Windows", "Open Windows' Startup page"), () => ShellLaunch.Open("ms-settings:startupapps"));
        Opener(row, "BtnStartupTaskMgr", "Task Manager", () => ShellLaunch.Open("taskmgr.exe"));
        p.Children.Add(log);
    }
}
