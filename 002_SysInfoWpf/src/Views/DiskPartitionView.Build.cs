/*
 * Rebuilds the disk partition view from scratch each time Build runs. It clears the shared Root
 * and Top panels, refreshes a reused status hero, and resets the selection and table-row caches.
 * Without administrator rights it shows only a relaunch card. Otherwise it lays out banners, a
 * command bar, and a three-column grid: a side panel, a 12-pixel gap, and a right column holding
 * the optional map and table. The column split is reapplied whenever the grid resizes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.ViewModels;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views;

public partial class DiskPartitionView
{
    private void Build()
    {
        PrefetchSmart();
        // Set before any panels are built so that partition text generated below uses the current
        // language.
        SysInfoWpf.Services.Partition.PartitionText.English = SysInfoWpf.Services.LanguageManager.IsEnglish;
        Root.Children.Clear();
        Top.Children.Clear();
        SyncPartitionHero();                          // hero above the command bar
        // Cleared before the panels are rebuilt, because cached selection visuals and table rows
        // from the previous build would point at discarded elements.
        _selVisuals.Clear();
        _tblRows.Clear();
        HookKeys();
        Focusable = true;
        // Stops here without admin rights, so the toolbar, map and table are never built.
        if (!IsAdmin()) { BuildAdmin(); return; }

        BuildBanners();                               // banners, inserted ABOVE the command bar
        Top.Children.Add(ToolBarUi());                // command bar

        var grid = new Grid();
        var side = new ColumnDefinition { Width = new GridLength(PartitionLayoutMath.SideWidth(ActualWidth)) };
        var gap = new ColumnDefinition { Width = new GridLength(12) };
        grid.ColumnDefinitions.Add(side);
        grid.ColumnDefinitions.Add(gap);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _leftHost = new ContentControl { Content = LeftPanel() };
        grid.Children.Add(_leftHost);

        // RIGHT column: disk map, then the table.
        var right = new StackPanel();
        if (_showMap)  right.Children.Add(MapCard());
        if (_showList) right.Children.Add(TableCard());
        grid.Children.Add(right);
        // Before the first layout pass ActualWidth is 0, so 1000 is used as a starting width until
        // SizeChanged supplies the real one.
        ApplySplit(side, gap, right, ActualWidth > 0 ? ActualWidth : 1000);

        grid.SizeChanged += (_, _) => ApplySplit(side, gap, right, ActualWidth);
        Root.Children.Add(grid);
    }

    private void SyncPartitionHero()
    {
        try
        {
            // Created once and reused across rebuilds; only its texts and kind are refreshed.
            if (_heroPartition == null) _heroPartition = new Controls.HeroBanner { ShowAction = false, Percent = 100, Compact = true };
            bool en = LanguageManager.IsEnglish;
            int drives = _vm?.Disks?.Count ?? 0, pending = _vm?.PendingOperations?.Count ?? 0;
            bool admin = IsAdmin();
            _heroPartition.Title = en ? "Disk Partition Manager" : "Quản lý phân vùng ổ đĩa";
            // With 1 drive and 0 pending this reads "1 physical drive · 0 pending operations".
            _heroPartition.Subtitle = en ? $"{drives} physical {(drives == 1 ? "drive" : "drives")} · {pending} pending {(pending == 1 ? "operation" : "operations")} — nothing is written until you click Apply."
                                         : $"{drives} ổ vật lý · {pending} thao tác đang chờ — chưa ghi gì lên đĩa cho tới khi bạn bấm Áp dụng.";
            // A missing admin right outranks pending work: non-admin gives Danger, any pending
            // gives Warning, otherwise Ok.
            _heroPartition.Kind = !admin ? Controls.HeroKind.Danger : pending > 0 ? Controls.HeroKind.Warning : Controls.HeroKind.Ok;
            _heroPartition.StatusLine = !admin ? (en ? "Administrator rights required." : "Cần quyền Administrator.")
                : pending > 0 ? (en ? $"{pending} operation(s) waiting — click Apply to write to disk." : $"{pending} thao tác đang chờ — bấm Áp dụng để ghi lên đĩa.")
                : (en ? "No pending operations." : "Không có thao tác chờ.");
            _heroPartition.LiveText = (en ? "LIVE · " : "TRỰC TIẾP · ") + DateTime.Now.ToString("HH:mm:ss");
            _heroPartition.Percent = 100;
            // Build clears Top just before this call, so the hero is re-added first and sits above
            // the banners and command bar.
            if (!Top.Children.Contains(_heroPartition)) Top.Children.Add(_heroPartition);
        }
        catch (Exception ex) { SysInfoWpf.Services.Diag.Silent("DiskPartitionView.Hero", ex); }
    }

    private void BuildAdmin()
    {
        var c = Card(); var sp = (StackPanel)c.Child;
        sp.Children.Add(Title("🔐 Cần quyền Quản trị (Administrator)"));
        sp.Children.Add(Muted("Chia ổ cần quyền cao nhất của Windows. Bấm nút dưới để mở lại EVVOVO bằng quyền Quản trị (Windows sẽ hỏi xác nhận UAC)."));
        var relaunch = Btn("\uE7EF", "Mở lại bằng quyền Quản trị", accent: true);
        relaunch.Click += (_, __) =>
        {
            try
            {
                // If the UAC prompt is declined, Process.Start throws, and the catch keeps the app
                // running.
                Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName) { UseShellExecute = true, Verb = "runas" });
                // Reached only after the elevated copy has started.
                Application.Current.Shutdown();
            }
            catch (Exception ex) { SysInfoWpf.Services.Diag.Silent("Partition.Elevate", ex); }
        };
        sp.Children.Add(relaunch);
        Root.Children.Add(c);
    }
}
