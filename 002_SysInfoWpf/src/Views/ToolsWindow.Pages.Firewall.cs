using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Firewall": block or allow apps, outbound or inbound
/// (FirewallBlockerService), the whitelist mode, the ticked rules list and the network monitor window.</summary>
public sealed partial class ToolsWindow
{
    partial void BuildFirewallPage(StackPanel p)
    {
        var log = Log(null);
        // Captured by Add, ListRules and the direction handler. Changing the combo box changes the
        // direction for every later add and for the rules listed.
        int dir = FirewallBlockerLogic.DirOut;
        // The transparent (non-null) background lets the panel take hit tests, so a drop over
        // empty space still raises Drop.
        var ruleList = new StackPanel { Name = "PnlFwRules", MinHeight = 40, Margin = new Thickness(0, 0, 0, 10), AllowDrop = true, Background = Brushes.Transparent };
        // Hidden until "Pick a running app" fills it.
        var running = new ListBox { Name = "LstFwRunning", SelectionMode = SelectionMode.Extended, MaxHeight = 220, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
        running.SetResourceReference(BackgroundProperty, "HubCardBrush");
        running.SetResourceReference(ForegroundProperty, "TextBrush");

        // The count reported is added plus updated rules, and paths that failed are listed. The
        // rules list is re-read after every add.
        async Task<string?> Add(System.Collections.Generic.IList<string> exes, int action)
        {
            var r = await Task.Run(() => FirewallBlockerService.AddApplications(exes, dir, action));
            await ListRules();
            return (action == FirewallBlockerLogic.ActAllow ? L("Đã cho phép ", "Allowed ") : L("Đã chặn ", "Blocked "))
                + (r.Added + r.Updated) + (r.Failed.Count > 0 ? L(", lỗi: ", ", failed: ") + string.Join(", ", r.Failed) : "");
        }
        async Task<string?> PickAndAdd(int action)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Apps (*.exe)|*.exe", Multiselect = true, Title = L("Chọn ứng dụng", "Pick the apps") };
            // A cancelled dialog returns null instead of a message.
            return dlg.ShowDialog(this) == true ? await Add(dlg.FileNames, action) : null;
        }
        // The program's own rules of the chosen direction, one ticked row each.
        async Task<string?> ListRules()
        {
            // Read off the UI thread, then narrowed to the direction chosen at this moment.
            var list = FirewallBlockerLogic.FilterOwn(await Task.Run(FirewallBlockerService.ReadOwnRules), dir, null);
            // Rebuilding the list drops every tick.
            ruleList.Children.Clear();
            foreach (var r in list)
            {
                // Tag holds the rule that Ticked() reads back.
                var cb = new CheckBox { Tag = r, Margin = new Thickness(0, 0, 0, 4), Content = FirewallBlockerLogic.ActionLabel(r.Action) + (r.Enabled ? "  " : "  (off)  ") + r.ApplicationName };
                cb.SetResourceReference(ForegroundProperty, "TextBrush");
                ruleList.Children.Add(cb);
            }
            return list.Count == 0 ? L("Chưa có luật nào.", "No rules yet.") : list.Count + L(" luật.", " rules.");
        }
        System.Collections.Generic.List<FirewallBlockerLogic.RuleInfo> Ticked() =>
            ruleList.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (FirewallBlockerLogic.RuleInfo)c.Tag).ToList();
        async Task<string?> OnTicked(string done, Func<System.Collections.Generic.List<FirewallBlockerLogic.RuleInfo>, int> change)
        {
            // Ticks are read on the UI thread, before the worker call, because the check boxes
            // can't be read from a worker thread.
            var t = Ticked();
            if (t.Count == 0) return L("Tích các luật trong danh sách.", "Tick rules in the list.");
            // change returns how many rules it changed. That number goes into the message.
            var n = await Task.Run(() => change(t));
            await ListRules();
            return done + n + L(" luật.", " rules.");
        }

        var row = Section(p, L("Chặn hoặc cho phép ứng dụng vào mạng", "Block or allow apps on the network"),
            L("Chọn chiều, rồi chọn tệp .exe (hoặc cả thư mục, hoặc kéo thả vào danh sách luật) để chặn / cho phép bằng Windows Firewall.", "Pick the direction, then pick an .exe (or a whole folder, or drop them on the rules list) to block / allow with Windows Firewall."));
        var dirBox = new ComboBox { Name = "CmbFwDirection", MinWidth = 160, Margin = new Thickness(0, 0, 8, 8), SelectedIndex = 0 };
        dirBox.Items.Add(L("Chiều đi (Outbound)", "Outbound"));
        dirBox.Items.Add(L("Chiều đến (Inbound)", "Inbound"));
        // dir is set before ListRules runs, so the list shows the new direction.
        dirBox.SelectionChanged += async (_, _) => { dir = dirBox.SelectedIndex == 1 ? FirewallBlockerLogic.DirIn : FirewallBlockerLogic.DirOut; Write(log, await ListRules()); };
        row.Children.Add(dirBox);
        Act(row, log, "BtnFwStatus", L("Trạng thái Firewall", "Firewall status"), async () =>
        {
            var st = await Task.Run(FirewallBlockerService.ReadStatus);
            if (st.Error != null) return L("Lỗi: ", "Error: ") + st.Error;
            return "Firewall: " + (st.ServiceRunning ? L("đang chạy", "running") : st.ServiceState)
                + "  ·  " + string.Join(", ", st.FirewallEnabled.Select(k => k.Key + "=" + (k.Value ? "on" : "off")))
                + (st.WhitelistActive ? L("  ·  chế độ danh sách trắng BẬT", "  ·  whitelist mode ON") : "");
        }, main: true);
        Act(row, log, "BtnFwBlockExe", L("Chặn ứng dụng…", "Block an app…"), () => PickAndAdd(FirewallBlockerLogic.ActBlock));
        Act(row, log, "BtnFwAllowExe", L("Cho phép ứng dụng…", "Allow an app…"), () => PickAndAdd(FirewallBlockerLogic.ActAllow));
        Act(row, log, "BtnFwBlockFolder", L("Chặn cả thư mục…", "Block a whole folder…"), async () =>
        {
            var folder = PickFolder(L("Chọn thư mục có ứng dụng cần chặn", "Pick the folder of the apps to block"));
            if (folder == null) return null;
            var exes = await Task.Run(() => FirewallBlockerService.FindExeInFolder(folder, true));
            if (exes.Count == 0) return L("Không có tệp .exe trong ", "No .exe files in ") + folder;
            // Asks with the count and the folder before adding anything. No returns null.
            if (!Ask(L("Chặn thư mục", "Block folder"), L("Chặn ", "Block ") + exes.Count + L(" ứng dụng trong ", " apps in ") + folder + "?")) return null;
            return await Add(exes, FirewallBlockerLogic.ActBlock);
        });
        Act(row, log, "BtnFwRunning", L("Chọn ứng dụng đang chạy…", "Pick a running app…"), async () =>
        {
            var apps = await Task.Run(FirewallBlockerService.RunningApps);
            running.Items.Clear();
            // Tag holds the exe path. A count above 1 means several running processes share that
            // path.
            foreach (var a in apps) running.Items.Add(new ListBoxItem { Tag = a.ExePath, Content = a.Name + (a.Count > 1 ? " (" + a.Count + ")" : "") + "  ·  " + a.ExePath });
            running.Visibility = Visibility.Visible;
            return apps.Count + L(" ứng dụng đang chạy — chọn rồi bấm Chặn / Cho phép mục đã chọn.", " running apps — pick some, then Block / Allow the picked ones.");
        });
        // Extended selection lets several apps be picked at once.
        System.Collections.Generic.List<string> Picked() => running.SelectedItems.OfType<ListBoxItem>().Select(i => (string)i.Tag).ToList();
        Act(row, log, "BtnFwBlockRunning", L("Chặn mục đã chọn", "Block the picked apps"), async () =>
            Picked() is { Count: > 0 } x ? await Add(x, FirewallBlockerLogic.ActBlock) : L("Chọn ứng dụng đang chạy trong danh sách.", "Pick running apps in the list."));
        Act(row, log, "BtnFwAllowRunning", L("Cho phép mục đã chọn", "Allow the picked apps"), async () =>
            Picked() is { Count: > 0 } x ? await Add(x, FirewallBlockerLogic.ActAllow) : L("Chọn ứng dụng đang chạy trong danh sách.", "Pick running apps in the list."));
        p.Children.Add(running);

        // Dropped files and folders (a folder stands for the programs in it) are blocked.
        ruleList.Drop += async (_, e) =>
        {
            // Only file drops are handled. Any other dragged data is ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) return;
            // An exception escaping an async event handler is rethrown on the dispatcher, so it is
            // caught here, logged and shown in the log instead.
            try
            {
                var exes = await Task.Run(() => FirewallBlockerService.ExpandDroppedPaths(dropped, true));
                if (exes.Count == 0) { Write(log, L("Không có tệp .exe trong mục thả vào.", "No .exe files in what was dropped.")); return; }
                if (!Ask(L("Chặn ứng dụng", "Block apps"), L("Chặn ", "Block ") + exes.Count + L(" ứng dụng?", " apps?"))) return;
                Write(log, await Add(exes, FirewallBlockerLogic.ActBlock));
            }
            catch (Exception ex) { Diag.Log("ToolsWindow", "Warn", "firewall drop: " + Diag.Reason(ex), ex); Write(log, Diag.UserReason(ex)); }
        };

        var rules = Section(p, L("Luật đã tạo", "Rules made here"), L("Tích các dòng rồi bấm Bật / Tắt, Cho phép ↔ Chặn hoặc Gỡ.", "Tick rows, then Enable / Disable, Allow ↔ Block or Remove."));
        Act(rules, log, "BtnFwList", L("Xem luật", "List rules"), ListRules);
        Act(rules, log, "BtnFwEnable", L("Bật", "Enable"), () => OnTicked(L("Đã bật ", "Enabled "), t => FirewallBlockerService.SetEnabled(t, true)));
        Act(rules, log, "BtnFwDisable", L("Tắt", "Disable"), () => OnTicked(L("Đã tắt ", "Disabled "), t => FirewallBlockerService.SetEnabled(t, false)));
        // Block rules become allow rules, and every other action becomes block. The two counts are
        // added together.
        Act(rules, log, "BtnFwToggleAction", L("Cho phép ↔ Chặn", "Allow ↔ Block"), () => OnTicked(L("Đã đổi ", "Switched "), t =>
            FirewallBlockerService.SetAction(t.Where(r => r.Action == FirewallBlockerLogic.ActBlock), FirewallBlockerLogic.ActAllow)
            + FirewallBlockerService.SetAction(t.Where(r => r.Action != FirewallBlockerLogic.ActBlock), FirewallBlockerLogic.ActBlock)));
        Act(rules, log, "BtnFwRemove", L("Gỡ", "Remove"), async () =>
        {
            var t = Ticked();
            if (t.Count == 0) return L("Tích các luật trong danh sách.", "Tick rules in the list.");
            // Confirmed with the tick count taken here; OnTicked then reads the ticks again.
            if (!Ask(L("Gỡ luật", "Remove rules"), L("Gỡ ", "Remove ") + t.Count + L(" luật do EVVOVO tạo?", " rules made by EVVOVO?"))) return null;
            return await OnTicked(L("Đã gỡ ", "Removed "), FirewallBlockerService.RemoveRules);
        });
        Act(rules, log, "BtnFwWhitelistOn", L("Bật danh sách trắng", "Whitelist mode on"), async () =>
        {
            // Confirmation is required before whitelist mode, because it blocks every outbound
            // connection not allowed in the list.
            if (!Ask(L("Danh sách trắng", "Whitelist"), L("Chặn MỌI kết nối ra, chỉ cho phép ứng dụng đã thêm vào danh sách cho phép.", "Blocks EVERY outbound connection except the apps allowed in the list."), true)) return null;
            await Task.Run(FirewallBlockerService.EnableWhitelist);
            return L("Đã bật danh sách trắng.", "Whitelist mode is on.");
        });
        Act(rules, log, "BtnFwWhitelistOff", L("Tắt danh sách trắng", "Whitelist mode off"), async () =>
        {
            // Turning whitelist mode off asks nothing.
            await Task.Run(FirewallBlockerService.DisableWhitelist);
            return L("Đã tắt danh sách trắng.", "Whitelist mode is off.");
        });
        Opener(rules, "BtnFwAdvanced", "wf.msc", FirewallBlockerService.OpenAdvancedFirewall);
        AddNetMonitorButton(rules);
        // The rules list and the log go last, under the buttons.
        p.Children.Add(ruleList);
        p.Children.Add(log);
    }
}
