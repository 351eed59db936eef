/*
 * Runs the disk-partition view's handlers for finishing or undoing an interrupted partition move,
 * restoring boot state after a failed boot relocation, building the right-click menus for
 * partition blocks and disk headers, and switching between a side-by-side and a stacked layout by
 * width. The resume and rollback handlers disable their buttons, resolve the move target, and run
 * the journal-driven mover off the UI thread. They gather each logged step into a StringBuilder
 * for the final message, then call Start(true) whether the work succeeded or threw.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views;

public partial class DiskPartitionView : System.Windows.Controls.UserControl
{
    /// <summary>Takes the pending boot outcome, logging its steps into <paramref name="lines"/>.</summary>
    private static NativeBootService.Outcome TakeBootOutcome(StringBuilder lines)
        => NativeBootService.TakeOutcome(l => lines.AppendLine(l));

    /// <summary>Re-arms pending BitLocker and puts the recovery environment back after a failed boot relocation.</summary>
    private static async Task RestoreBootAsync(NativeBootService.Outcome o)
    {
        // The pending BitLocker is resumed before the recovery environment is restored, both on a
        // worker thread, and both log to PartitionLog rather than to a caller buffer.
        await Task.Run(() =>
        {
            DiskPartitionSafetyGuard.ResumePendingBitLocker(l => PartitionLog.Line(l));
            // Passes the boot operations followed by the remaining ones, so restoration sees every
            // operation the outcome holds.
            WinReGuard.Restore(o.BootOps.Concat(o.Remaining), l => PartitionLog.Line(l));
        });
    }

    /// <summary>Places the side panel next to or below the main area depending on width.</summary>
    private void ApplySplit(ColumnDefinition side, ColumnDefinition gap, StackPanel right, double w)
    {
        bool stacked = PartitionLayoutMath.IsStacked(w);
        // When stacked, the side column and the gap both collapse to zero, leaving only the first
        // column with width.
        side.Width = stacked ? new GridLength(0) : new GridLength(PartitionLayoutMath.SideWidth(w));
        gap.Width = new GridLength(stacked ? 0 : 12);
        Grid.SetRow(_leftHost, 0);
        Grid.SetColumn(_leftHost, 0);
        // Columns are left (0), gap (1) and side (2); when stacked, the left host and the right
        // panel each span all three, and the right panel drops to row 1.
        Grid.SetColumnSpan(_leftHost, stacked ? 3 : 1);
        Grid.SetRow(right, stacked ? 1 : 0);
        Grid.SetColumn(right, stacked ? 0 : 2);
        Grid.SetColumnSpan(right, stacked ? 3 : 1);
    }

    private void SplitSizeChanged(ColumnDefinition side, ColumnDefinition gap, StackPanel right, SizeChangedEventArgs e)
    {
        // Reapplies only when the width crosses the stacked threshold, or when the side column
        // differs from its expected width by more than 0.5. For example, a current width of 300
        // against an expected 300.3 is left alone.
        if (PartitionLayoutMath.IsStacked(e.NewSize.Width) != PartitionLayoutMath.IsStacked(e.PreviousSize.Width)
            || Math.Abs(side.Width.Value - (PartitionLayoutMath.IsStacked(e.NewSize.Width) ? 0 : PartitionLayoutMath.SideWidth(e.NewSize.Width))) > 0.5)
            ApplySplit(side, gap, right, e.NewSize.Width);
    }

    /// <summary>Continues an interrupted move from its journal, off the UI thread.</summary>
    private async void Resume_Click(Button go, MoveJournal j, string jp)
    {
        // Disabled before the first await, so a second click cannot start another resume while
        // this one runs.
        go.IsEnabled = false;
        var lines = new StringBuilder();
        // Collects lines from both MoveTarget and the mover; the text appears in the message on
        // success and on failure.
        Action<string> sink = l => lines.AppendLine(l);
        try
        {
            var (info, vol) = await Task.Run(() => MoveTarget(j, sink));

            await Task.Run(() => PartitionMover.Resume(jp, vol, info.Item1, info.Item2, sink));
            Info("Đã chạy tiếp xong:\n" + lines);
        }
        catch (Exception ex) { Info(L("Chạy tiếp lỗi: ", "Resume failed: ") + Diag.UserReason(ex) + "\n" + lines + L("\nNhật ký: ", "\nLog: ") + jp); }
        // Runs after both success and failure, so the view restarts either way.
        Start(true);
    }

    /// <summary>Puts the moved data back per the journal. Confirmed first; runs off the UI thread.</summary>
    private async void Rollback_Click(Button back, Button go, MoveJournal j, string jp)
    {
        // Declining the confirmation returns before any button or data is touched.
        if (!Ask("Trả toàn bộ phần dữ liệu đã dời về vị trí cũ (theo nhật ký, xác minh từng khối)?")) return;
        back.IsEnabled = go.IsEnabled = false;
        var lines = new StringBuilder();
        Action<string> sink = l => lines.AppendLine(l);
        try
        {
            var (info, vol) = await Task.Run(() => MoveTarget(j, sink));

            await Task.Run(() => PartitionMover.RollbackMove(jp, vol, info.Item1, info.Item2, sink));
            Info("Đã hoàn tác:\n" + lines);
        }
        catch (Exception ex) { Info(L("Hoàn tác lỗi: ", "Undo failed: ") + Diag.UserReason(ex) + L("\nNhật ký: ", "\nLog: ") + jp); }
        Start(true);
    }

    #region Details

    // Partition block: selection on click and the right-click menu
    private void PMenu(PartInfo p, FrameworkElement block, ContextMenu m)
    {
        // Both buttons select the partition, so menu commands act on the block under the pointer.
        block.MouseLeftButtonDown += (s, e) => Select(p);
        block.MouseRightButtonDown += (s, e) => Select(p);
        void add(string t, Action a)
        {
            var mi = new MenuItem { Header = PartitionText.T(t) };
            // Selects again on click, so the action targets p even if the selection changed after
            // the menu opened.
            mi.Click += (ss, ee) => { Select(p); a(); };
            m.Items.Add(mi);
        }
        // Unallocated space gets only surface test, fix raw and view property.
        if (p.Kind != PartKind.Unallocated)
        {
            add("DELETE VOLUME", () => DoDestroy(true));
            add("DELETE VOLUME, KEEP FORMAT", () => DoDestroy(false));
            add("RESIZE (don hay giup)", () => DoResize(false));
            add("MOVE / RESIZE", () => DoResize(true));
            add("OPEN IN EXPLORER", () => { try { var L = p.Letter; ShellLaunch.OpenFolder(L + ":\\"); } catch (Exception ex) { Diag.Silent("DiskPartitionView.Catch", ex); } });
            add("FORMAT", () => DoKeepFormat(false));
            add("FORMAT (QUICK)", () => DoKeepFormat(true));
        }
        add("SURFACE TEST", () =>
        {
            // If no disk has a matching number, no test window opens.
            var disk = _vm.Disks.FirstOrDefault(x => x.Number == p.DiskNumber);
            if (disk != null) new Partition.SurfaceTestWindow(Owner, disk).Show();
        });
        // FixRaw acts on what _vm.SimDisk returns for this partition's disk number.
        add("FIX RAW", () => FixRaw(_vm.SimDisk(p.DiskNumber)));
        add("VIEW PROPERTY", () => ShowPartProps(p));
    }

    // Disk header: selection on click and the right-click menu
    private void DMenu(DiskLayout d, FrameworkElement block, ContextMenu m)
    {
        block.MouseLeftButtonDown += (s, e) => SelectDisk(d);
        block.MouseRightButtonDown += (s, e) => SelectDisk(d);
        void add(string t, Action a)
        {
            var mi = new MenuItem { Header = PartitionText.T(t) };
            // These items do not reselect; selection comes only from the header's click handlers.
            mi.Click += (ss, ee) => a();
            m.Items.Add(mi);
        }
        add("DELETE ALL PARTITIONS", () => DiskOp(d, OpKind.DeleteAll));
        // Falls back to the layout d itself when _vm.Disks has no match, so the window always
        // opens.
        add("SURFACE TEST", () => new Partition.SurfaceTestWindow(Owner, _vm.Disks.FirstOrDefault(x => x.Number == d.Number) ?? d).Show());
        add("FIX RAW", () => FixRaw(d));
        add("WIPE DISK", () => DiskOp(d, OpKind.WipeDisk));
        add("INITIALIZE DISK", () => DiskOp(d, OpKind.InitDisk));
        add("CONVERT MBR/GPT", () => DiskOp(d, OpKind.ConvertStyle));
        add("PROPERTIES", () => DiskProps(d));
    }

    #endregion
}
