using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views;

// Right-click menus of the partition rows, map blocks and disk headers (Hook / HookDisk): each
// item runs the page's own action for that partition or disk.
public partial class DiskPartitionView
{
    private static void Item(ContextMenu m, string text, Action a)
    {
        // The header goes through PartitionText.T, so callers pass the source text.
        var mi = new MenuItem { Header = PartitionText.T(text) };
        mi.Click += (_, _) =>
        {
            // A failing action is logged and swallowed, so the menu click never throws.
            try { a(); }
            catch (Exception ex) { Diag.Log("Partition", "Warn", "Menu phân vùng lỗi: " + Diag.Reason(ex), ex); }
        };
        m.Items.Add(mi);
    }

    /// <summary>
    /// Each of these selects p first because the page action it calls works on the selected
    /// partition.
    /// </summary>
    private void DoFormat(PartInfo p) { Select(p); DoDestroy(true); }
    private void DoMove(PartInfo p) { Select(p); DoResize(false); }
    private void DoSplit(PartInfo p) { Select(p); DoResize(true); }
    private void DoClusterResize(PartInfo p) { Select(p); DoKeepFormat(false); }
    private void DoNtfsToFat32(PartInfo p) { Select(p); DoKeepFormat(true); }

    private void DoOpenFolder(PartInfo p)
    {
        // For a letter such as D this opens "D:\".
        try { ShellLaunch.OpenFolder(p.Letter + ":\\"); }
        catch (Exception ex) { Diag.Silent("DiskPartitionView.Catch", ex); }
    }

    private void DoSurfaceTestPart(PartInfo p)
    {
        var disk = _vm.Disks.FirstOrDefault(x => x.Number == p.DiskNumber);
        // When no disk has that number, nothing opens.
        if (disk != null) new Partition.SurfaceTestWindow(Owner, disk).Show();
    }

    private void DoSurfaceTest(DiskLayout d) =>
        new Partition.SurfaceTestWindow(Owner, _vm.Disks.FirstOrDefault(x => x.Number == d.Number) ?? d).Show();

    /// <summary>RAW repair for the disk of p, or of the selected disk header.</summary>
    private void DoRecoverRaw(PartInfo? p = null)
    {
        // With p, the disk holding p is used; without it, the selected disk header. With neither,
        // a hint is shown instead.
        var d = p != null ? _vm.SimDisk(p.DiskNumber) : CurDisk();
        if (d == null) { Info("Hãy chọn ổ cần sửa (bấm dòng tiêu đề ổ)."); return; }
        FixRaw(d);
    }

    private void DoDeleteAll(DiskLayout d) => DiskOp(d, OpKind.DeleteAll);
    private void DoWipe(DiskLayout d) => DiskOp(d, OpKind.WipeDisk);
    private void DoInitDisk(DiskLayout d) => DiskOp(d, OpKind.InitDisk);
    private void DoConvert(DiskLayout d) => DiskOp(d, OpKind.ConvertStyle);
    private void DoDiskProps(DiskLayout d) => DiskProps(d);
}
