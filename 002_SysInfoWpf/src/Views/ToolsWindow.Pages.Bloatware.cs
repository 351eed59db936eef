using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Bloatware": finds preinstalled junk apps (BloatwareService) and
/// removes them through the install hub's uninstall page; the app restore part is in
/// ToolsWindow.Pages.AppRestore.cs.</summary>
public sealed partial class ToolsWindow
{
    partial void BuildBloatwarePage(StackPanel p)
    {
        var log = Log(null);
        var row = Section(p, L("Gỡ Bloatware", "Remove bloatware"),
            L("Quét ứng dụng cài sẵn không cần thiết, rồi gỡ sạch ở trang Gỡ cài đặt.", "Scans for preinstalled apps you don't need, then removes them cleanly in the Uninstall page."));
        Act(row, log, "BtnBloatScan", L("Quét Bloatware", "Scan for bloatware"), async () =>
        {
            var items = await BloatwareService.ScanBloatwareAsync(new Progress<string>(s => { }), true);
            if (items.Count == 0) return L("Không thấy Bloatware.", "No bloatware found.");
            var sb = new StringBuilder(items.Count + L(" ứng dụng:", " apps:"));
            foreach (var it in items.OrderBy(i => i.Category).ThenBy(i => i.Name))
                sb.Append("\n   [").Append(it.Safety).Append("] ").Append(it.Name).Append("  ·  ").Append(it.PublisherAndVersion);
            return sb.ToString();
        }, main: true);
        AddBloatUninstallButton(row);
        AddAppRestore(p, log);
        p.Children.Add(log);
    }
}
