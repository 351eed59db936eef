/*
 * Turns selected tasks into the rows of a cart. Lines keeps tasks that are selected and are not
 * groups, and keeps only the first task for each id, ignoring case. It then tags each row with a
 * group from GroupOf and sorts by group, then by selection order. Groups buckets those rows into
 * sections. The other methods give each task a Vietnamese and English label or a tone string.
 * Remove and RemoveAll clear Selected and set Touched.
 */
using SysInfoWpf.Services.BrowserExt;

namespace SysInfoWpf.Services.NewPc;

/// <summary>The cart, grouped.</summary>
public static class NewPcCart
{
    /// <summary>
    /// The checks run in a fixed order, and the first match wins. After the two special cases, the
    /// tab decides, and any tab not listed falls to Tweaks.
    /// </summary>
    public static NewPcCartGroup GroupOf(NewPcTask t)
    {
        // This runs before the tab check, so a battery task shows under Windows whatever its tab.
        // The prefix match is case-sensitive.
        if (t.Id.StartsWith("battery:", StringComparison.Ordinal)) return NewPcCartGroup.Windows;
        if (NewPcBrowserExt.IsChild(t)) return NewPcCartGroup.BrowserExt;
        return t.Tab switch
        {
            NewPcTab.Software => NewPcCartGroup.Software,
            NewPcTab.BrowserExt => NewPcCartGroup.BrowserExt,
            NewPcTab.Components => NewPcCartGroup.Components,
            NewPcTab.Windows => NewPcCartGroup.Windows,
            NewPcTab.Office => NewPcCartGroup.Office,
            _ => NewPcCartGroup.Tweaks,
        };
    }

    /// <summary>The rows the cart shows, by group, then in selection order.</summary>
    public static List<NewPcCartLine> Lines(IEnumerable<NewPcTask> tasks) => (tasks ?? [])
        .Where(t => t != null && t.Selected && !t.IsGroup)
        .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
        .Select(g => g.First())
        .Select((t, i) => (line: new NewPcCartLine(t, GroupOf(t)), order: i))
        .OrderBy(x => x.line.Group)
        .ThenBy(x => x.order)
        .Select(x => x.line)
        .ToList();

    /// <summary>
    /// Sections sort by the group's enum value. GroupBy keeps input order, so each section keeps
    /// the order Lines produced.
    /// </summary>
    public static List<(NewPcCartGroup Group, List<NewPcCartLine> Lines)> Groups(IEnumerable<NewPcCartLine> lines)
        => (lines ?? [])
            .GroupBy(l => l.Group)
            .OrderBy(g => g.Key)
            .Select(g => (g.Key, g.ToList()))
            .ToList();

    /// <summary>
    /// This counts rows after duplicates are removed. For example, selected tasks "app:X" and
    /// "APP:x" count as 1.
    /// </summary>
    public static int Count(IEnumerable<NewPcTask> tasks) => Lines(tasks).Count;

    /// <summary>
    /// Any group value not listed gets the Office labels.
    /// </summary>
    public static (string Vi, string En) GroupName(NewPcCartGroup g) => g switch
    {
        NewPcCartGroup.Software => ("Phần mềm", "Software"),
        NewPcCartGroup.BrowserExt => ("Tiện ích trình duyệt", "Browser extensions"),
        NewPcCartGroup.Components => ("Thành phần", "Components"),
        NewPcCartGroup.Windows => ("Thiết lập Windows", "Windows settings"),
        NewPcCartGroup.Tweaks => ("Tinh chỉnh", "Tweaks"),
        _ => ("Office", "Office"),
    };

    /// <summary>The current condition of the item, stated facts only.</summary>
    public static (string Vi, string En) Status(NewPcTask t)
    {
        // A toggle task reports the direction it will switch to, from WantOn, and its State is not
        // read.
        if (t.Toggle) return t.WantOn ? ("Sẽ bật", "Will turn on") : ("Sẽ tắt", "Will turn off");
        // A state not listed reads as "To install", or "Will apply" for a system task.
        return t.State switch
        {
            NewPcState.Present => ("Đã có", "Already installed"),
            NewPcState.Success => ("Đã xong", "Done"),
            NewPcState.UpdateAvailable => ("Có bản mới hơn", "Newer version"),
            NewPcState.NeedsAction => t.AwaitingTerms
                ? ("Chờ đồng ý điều khoản", "Awaiting terms")
                : ("Cần thao tác", "Needs action"),
            NewPcState.Waiting => ("Đang chờ", "Waiting"),
            NewPcState.Failed => ("Lỗi lần trước", "Failed last time"),
            NewPcState.NeedsReboot => ("Cần khởi động lại", "Restart required"),
            NewPcState.Unsupported => ("Chưa có sẵn", "Not available yet"),
            NewPcState.Running => ("Đang xử lý", "In progress"),
            NewPcState.Skipped => ("Bỏ qua", "Skipped"),
            _ => t.SystemTask ? ("Sẽ áp dụng", "Will apply") : ("Cần cài", "To install"),
        };
    }

    /// <summary>The dot's tone.</summary>
    public static string Tone(NewPcTask t) => t.Toggle ? "" : t.State switch
    {
        NewPcState.Present or NewPcState.Success => "ok",
        NewPcState.NeedsAction or NewPcState.Failed or NewPcState.Unsupported => "warn",
        _ => "",
    };

    /// <summary>
    /// Only browser extension child tasks get a target text. If there is no "target" option, or it
    /// gives neither Edge nor Both, the text names Chrome. Other tasks get two empty strings.
    /// </summary>
    public static (string Vi, string En) TargetText(NewPcTask t) =>
        NewPcBrowserExt.IsChild(t) ? (t.Options.TryGetValue("target", out var target) ? BrowserExtTarget.Parse(target) : null) switch
        {
            ExtTarget.Edge => ("Cài vào Edge", "Install to Edge"),
            ExtTarget.Both => ("Cài vào Chrome và Edge", "Install to Chrome and Edge"),
            _ => ("Cài vào Chrome", "Install to Chrome"),
        } : ("", "");

    /// <summary>
    /// Remove one item and mark it as touched. Returns whether the item was selected.
    /// </summary>
    public static bool Remove(NewPcTask t)
    {
        // A null task or a task that is not selected returns false and is not marked touched.
        if (t == null || !t.Selected) return false;
        t.Selected = false;
        t.Touched = true;
        return true;
    }

    /// <summary>Clear all: every selected task is removed; the removed tasks are returned.</summary>
    public static List<NewPcTask> RemoveAll(IEnumerable<NewPcTask> tasks)
    {
        // ToList takes the snapshot before Remove clears Selected, so the returned list still
        // holds every removed task. Unlike Lines, repeated ids are all kept here.
        var chosen = (tasks ?? []).Where(t => t != null && t.Selected && !t.IsGroup).ToList();
        foreach (var t in chosen) Remove(t);
        return chosen;
    }
}
