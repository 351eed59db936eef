using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Firewall": block apps from the network (FirewallBlockerService),
/// the whitelist mode, the rules list and the network monitor window.</summary>
public sealed partial class ToolsWindow
{
    partial void BuildFirewallPage(StackPanel p)
    {
        var log = Log(null);
        var row = Section(p, L("Chặn ứng dụng vào mạng", "Block apps from the network"),
            L("Chọn tệp .exe (hoặc cả thư mục) để chặn kết nối ra Internet bằng Windows Firewall.", "Pick an .exe (or a whole folder) to block its outbound connections with Windows Firewall."));
        Act(row, log, "BtnFwStatus", L("Trạng thái Firewall", "Firewall status"), async () =>
        {
            var st = await Task.Run(FirewallBlockerService.ReadStatus);
            if (st.Error != null) return L("Lỗi: ", "Error: ") + st.Error;
            return "Firewall: " + (st.ServiceRunning ? L("đang chạy", "running") : st.ServiceState)
                + "  ·  " + string.Join(", ", st.FirewallEnabled.Select(k => k.Key + "=" + (k.Value ? "on" : "off")))
                + (st.WhitelistActive ? L("  ·  chế độ danh sách trắng BẬT", "  ·  whitelist mode ON") : "");
        }, main: true);
        Act(row, log, "BtnFwBlockExe", L("Chặn ứng dụng…", "Block an app…"), async () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Apps (*.exe)|*.exe", Multiselect = true, Title = L("Chọn ứng dụng cần chặn", "Pick the apps to block") };
            if (dlg.ShowDialog(this) != true) return null;
            var r = await Task.Run(() => FirewallBlockerService.AddApplications(dlg.FileNames, FirewallBlockerLogic.DirOut, FirewallBlockerLogic.ActBlock));
            return L("Đã chặn ", "Blocked ") + (r.Added + r.Updated) + (r.Failed.Count > 0 ? L(", lỗi: ", ", failed: ") + string.Join(", ", r.Failed) : "");
        });
        Act(row, log, "BtnFwBlockFolder", L("Chặn cả thư mục…", "Block a whole folder…"), async () =>
        {
            var dir = PickFolder(L("Chọn thư mục có ứng dụng cần chặn", "Pick the folder of the apps to block"));
            if (dir == null) return null;
            var exes = await Task.Run(() => FirewallBlockerService.FindExeInFolder(dir, true));
            if (exes.Count == 0) return L("Không có tệp .exe trong ", "No .exe files in ") + dir;
            if (!Ask(L("Chặn thư mục", "Block folder"), L("Chặn ", "Block ") + exes.Count + L(" ứng dụng trong ", " apps in ") + dir + "?")) return null;
            var r = await Task.Run(() => FirewallBlockerService.AddApplications(exes, FirewallBlockerLogic.DirOut, FirewallBlockerLogic.ActBlock));
            return L("Đã chặn ", "Blocked ") + (r.Added + r.Updated) + (r.Failed.Count > 0 ? L(", lỗi: ", ", failed: ") + string.Join(", ", r.Failed) : "");
        });

        var rules = Section(p, L("Luật đã tạo", "Rules made here"));
        Act(rules, log, "BtnFwList", L("Xem luật", "List rules"), async () =>
        {
            var list = await Task.Run(FirewallBlockerService.ReadOwnRules);
            if (list.Count == 0) return L("Chưa có luật nào.", "No rules yet.");
            var sb = new StringBuilder();
            foreach (var r in list) sb.Append(FirewallBlockerLogic.ActionLabel(r.Action)).Append(r.Direction == FirewallBlockerLogic.DirOut ? " ↑ " : " ↓ ").Append(r.Enabled ? "" : "(off) ").Append(r.ApplicationName).Append('\n');
            return sb.ToString();
        });
        Act(rules, log, "BtnFwRemoveAll", L("Gỡ mọi luật chặn", "Remove every block rule"), async () =>
        {
            var list = await Task.Run(FirewallBlockerService.ReadOwnRules);
            if (list.Count == 0) return L("Chưa có luật nào.", "No rules yet.");
            if (!Ask(L("Gỡ luật", "Remove rules"), L("Gỡ ", "Remove ") + list.Count + L(" luật do EVVOVO tạo?", " rules made by EVVOVO?"))) return null;
            return L("Đã gỡ ", "Removed ") + await Task.Run(() => FirewallBlockerService.RemoveRules(list)) + L(" luật.", " rules.");
        });
        Act(rules, log, "BtnFwWhitelistOn", L("Bật danh sách trắng", "Whitelist mode on"), async () =>
        {
            if (!Ask(L("Danh sách trắng", "Whitelist"), L("Chặn MỌI kết nối ra, chỉ cho phép ứng dụng đã thêm vào danh sách cho phép.", "Blocks EVERY outbound connection except the apps allowed in the list."), true)) return null;
            await Task.Run(FirewallBlockerService.EnableWhitelist);
            return L("Đã bật danh sách trắng.", "Whitelist mode is on.");
        });
        Act(rules, log, "BtnFwWhitelistOff", L("Tắt danh sách trắng", "Whitelist mode off"), async () =>
        {
            await Task.Run(FirewallBlockerService.DisableWhitelist);
            return L("Đã tắt danh sách trắng.", "Whitelist mode is off.");
        });
        Opener(rules, "BtnFwAdvanced", "wf.msc", FirewallBlockerService.OpenAdvancedFirewall);
        AddNetMonitorButton(rules);
        p.Children.Add(log);
    }
}
