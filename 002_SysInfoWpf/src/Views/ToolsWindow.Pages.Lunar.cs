using SysInfoWpf.Services.LunarClock;
using System.Threading.Tasks;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Lunar": install or remove the lunar calendar clock on the taskbar
/// (LunarClockHost), and open the lunar calendar and its tools.</summary>
public sealed partial class ToolsWindow
{
    partial void BuildLunarPage(StackPanel p)
    {
        // The log is added after the buttons, so results appear below them.
        var log = Log(null);
        var row = Section(p, L("Lịch âm trên thanh tác vụ", "Lunar calendar on the taskbar"),
            L("Chạy ngầm để hiện ngày âm lịch cạnh đồng hồ và gửi thẻ nhắc (ngày lễ, nhắc uống nước...).", "Runs in the background to show the lunar date by the clock and send reminder cards (holidays, drink water...)."));
        // IsInstalled runs on the UI thread. The completed task only fits the async shape that Act
        // expects.
        Act(row, log, "BtnLunarState", L("Trạng thái", "Status"), () => Task.FromResult<string?>(LunarClockHost.IsInstalled()
            ? L("Đồng hồ lịch âm đang được cài.", "The lunar clock is installed.") : L("Đồng hồ lịch âm chưa cài.", "The lunar clock is not installed.")), main: true);
        // On failure, Install's out message is shown after a cross. Uninstall reports the same
        // way.
        Act(row, log, "BtnLunarInstall", L("Cài đồng hồ lịch âm", "Install the lunar clock"), () => Task.FromResult<string?>(
            LunarClockHost.Install(out var msg) ? L("✔ Đã cài đồng hồ lịch âm.", "✔ Lunar clock installed.") : "✖ " + msg));
        Act(row, log, "BtnLunarUninstall", L("Gỡ đồng hồ lịch âm", "Remove the lunar clock"), () => Task.FromResult<string?>(
            LunarClockHost.Uninstall(out var msg) ? L("✔ Đã gỡ đồng hồ lịch âm.", "✔ Lunar clock removed.") : "✖ " + msg));
        p.Children.Add(log);
    }
}
