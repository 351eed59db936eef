using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Bloat;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Bloatware": finds preinstalled junk apps (BloatwareService), removes
/// the Store ones for the scope it previews and keeps their history, and opens the install hub's
/// uninstall page for the rest; the app restore part is in ToolsWindow.Pages.AppRestore.cs.</summary>
public sealed partial class ToolsWindow
{
    partial void BuildBloatwarePage(StackPanel p)
    {
        var log = Log(null);
        var row = Section(p, L("Gỡ Bloatware", "Remove bloatware"),
            L("Quét ứng dụng cài sẵn không cần thiết, rồi gỡ sạch ở trang Gỡ cài đặt.", "Scans for preinstalled apps you don't need, then removes them cleanly in the Uninstall page."));
        // One tick box per Store package of the last scan, with its account / provisioning scope.
        var found = new List<(BloatwareItem Item, CheckBox Box)>();
        var rows = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        ((Panel)row.Parent).Children.Add(rows);
        Act(row, log, "BtnBloatScan", L("Quét Bloatware", "Scan for bloatware"), async () =>
        {
            var items = await BloatwareService.ScanBloatwareAsync(new Progress<string>(s => { }), true);
            rows.Children.Clear();
            found.Clear();
            if (items.Count == 0) return L("Không thấy Bloatware.", "No bloatware found.");
            var sb = new StringBuilder(items.Count + L(" ứng dụng:", " apps:"));
            foreach (var it in items.OrderBy(i => i.Category).ThenBy(i => i.Name))
            {
                sb.Append("\n   [").Append(it.Safety).Append("] ").Append(it.Name).Append("  ·  ").Append(it.PublisherAndVersion);
                if (!it.IsAppx) continue;
                var scope = BloatScopePlan.RowText(BloatScopePlan.Get(it.PackageFullName));
                if (scope.Length > 0) sb.Append("\n      ").Append(scope);
                var text = new TextBlock { Text = it.Name + (scope.Length > 0 ? "\n" + scope : ""), TextWrapping = TextWrapping.Wrap };
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                var box = new CheckBox { Content = text, IsChecked = it.IsSelected, Margin = new Thickness(0, 0, 0, 6) };
                rows.Children.Add(box);
                found.Add((it, box));
            }
            return sb.ToString();
        }, main: true);
        var allUsers = new CheckBox
        {
            Name = "ChkBloatAllUsers", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 8),
            Content = L("Mọi tài khoản + gói cấp sẵn", "All accounts + provisioned"),
        };
        allUsers.SetResourceReference(ForegroundProperty, "TextBrush");
        Act(row, log, "BtnBloatRemove", L("Gỡ gói Store đã chọn", "Remove the selected Store apps"), async () =>
        {
            var pick = found.Where(f => f.Box.IsChecked == true && f.Box.IsEnabled).ToList();
            if (pick.Count == 0) return L("Chưa chọn gói Store nào (bấm Quét trước).", "No Store app selected (scan first).");
            var scope = allUsers.IsChecked == true ? AppRestoreLogic.AppxScope.AllUsersAndProvisioned : AppRestoreLogic.AppxScope.ThisUserOnly;
            var preview = BloatScopePlan.PreviewBlock(pick.Select(f => BloatScopePlan.Get(f.Item.PackageFullName)), scope);
            if (preview.Length == 0) preview = string.Join("\n", pick.Select(f => "• " + f.Item.Name));
            if (!Ask(L("Gỡ Bloatware", "Remove bloatware"), preview, danger: true)) return null;
            var results = new List<(string Name, BloatRunResult Result)>();
            foreach (var f in pick)
            {
                var r = await BloatwareService.RemoveAppxAsync(f.Item, scope);
                if (r == BloatRunResult.Applied) { f.Box.IsChecked = false; f.Box.IsEnabled = false; }
                results.Add((f.Item.Name, r));
            }
            return BloatScopePlan.Summary(results);
        });
        row.Children.Add(allUsers);
        AddBloatUninstallButton(row);
        AddBloatHistory(p, log);
        AddAppRestore(p, log);
        p.Children.Add(log);
    }

    /// <summary>The Store packages removed on this page (bloatware_history.json), each with a
    /// button that puts it back through AppRestoreService.</summary>
    private void AddBloatHistory(StackPanel p, TextBox log)
    {
        var row = Section(p, L("Lịch sử gỡ Bloatware", "Bloatware removal history"),
            L("Gói Store đã gỡ ở trang này; lỡ tay gỡ thì cài lại từng gói.", "Store packages removed on this page; put one back if it was removed by mistake."), "PnlBloatHistory");
        var rows = new StackPanel();
        ((Panel)row.Parent).Children.Add(rows);
        Act(row, log, "BtnBloatHistory", L("Xem lịch sử gỡ", "Show removal history"), () => Task.FromResult(FillBloatHistory(rows, log)));
    }

    private string? FillBloatHistory(StackPanel rows, TextBox log)
    {
        rows.Children.Clear();
        if (BloatHistoryStore.Read(BloatwareService.HistoryPath, out List<RemovedBloatwareEntry> entries, out var err) == HistoryReadState.Error) return err;
        if (entries.Count == 0) return L("Chưa gỡ gói nào ở trang này.", "Nothing removed on this page yet.");
        foreach (var e in entries.OrderByDescending(x => x.RemovedAt))
        {
            var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var b = new Button { Content = L("Cài lại", "Reinstall"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand };
            b.SetResourceReference(StyleProperty, "HubBtnSoft");
            DockPanel.SetDock(b, Dock.Right);
            line.Children.Add(b);
            bool all = e.RemovedScope == nameof(AppRestoreLogic.AppxScope.AllUsersAndProvisioned);
            var t = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = e.Name + "  ·  " + e.RemovedAtFormatted + "  ·  " + (all ? L("mọi tài khoản + gói cấp sẵn", "all accounts + provisioned") : L("tài khoản này", "this account"))
                    + "\n" + e.RestoreMethodText,
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            line.Children.Add(t);
            b.Click += async (_, _) =>
            {
                b.IsEnabled = false;
                try
                {
                    var step = await BloatwareService.RestoreAsync(e, new Progress<string>(s => Write(log, s)));
                    Write(log, e.Name + ": " + step);
                    if (step == AppRestoreStep.Requested) rows.Children.Remove(line);
                }
                catch (Exception ex)
                {
                    Diag.Log("ToolsWindow", "Warn", "bloat restore " + e.Name + ": " + Diag.Reason(ex), ex);
                    Write(log, L("Lỗi: ", "Error: ") + Diag.UserReason(ex));
                }
                finally { b.IsEnabled = true; }
            };
            rows.Children.Add(line);
        }
        return entries.Count + L(" gói đã gỡ.", " packages removed.");
    }
}
