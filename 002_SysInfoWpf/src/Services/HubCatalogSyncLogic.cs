using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>Khác biệt giữa danh mục đang hiện và danh mục mới.</summary>
internal sealed class HubCatalogDiff
{
    public bool Changed;
    public int AddedApps;
    public int AddedExts;
    public int RemovedApps;
    public int RemovedExts;
}

/// <summary>
/// Quyết định khi nào kiểm danh mục mới trực tiếp trên nguồn, chờ 429 và so khác
/// trước khi chạm store, và chép chữ thông báo từ cặp số thuần. Tách khỏi Hub.cs vì đó là
/// toán của thông báo danh mục; để lẫn vào shell 20k dòng, chặn phụ thuộc ngược.
/// Cặp đếm là đếm mục thiết bị; số mục Apps lịch sử lấy từ file sch.
/// </summary>
internal static class HubCatalogSyncLogic
{
    /// <summary>Chu kỳ trong lúc app ở nền; mở lại thì có ngay.</summary>
    public static readonly TimeSpan PeriodicEvery = TimeSpan.FromMinutes(5);

    public static HubSyncDecision Decide(HubSyncTrigger trigger, DateTime nowUtc, DateTime lastAskUtc, TimeSpan recheckEvery, bool busy, bool loading, bool inFlight)
    {
        // A load or a check already in flight suppresses every trigger, Force included.
        if (loading || inFlight) return HubSyncDecision.None;
        bool due = trigger is HubSyncTrigger.Force or HubSyncTrigger.Resume
            || lastAskUtc == default || nowUtc < lastAskUtc || (nowUtc - lastAskUtc) >= recheckEvery;
        if (!due) return HubSyncDecision.None;
        // A due check while busy is deferred rather than dropped.
        return busy ? HubSyncDecision.Defer : HubSyncDecision.Check;
    }

    /// <summary>So bằng tổng kiểm: rev trùng nghĩa là không đổi; otherChange ép coi là đã đổi dù rev trùng.</summary>
    public static HubCatalogDiff Diff(long shownRev, IEnumerable<string> shownApps, IEnumerable<string> shownExts,
        long newRev, IEnumerable<string> newApps, IEnumerable<string> newExts, bool otherChange = false)
    {
        var d = new HubCatalogDiff { Changed = shownRev != newRev || otherChange };
        // A matching revision with no other change returns early with all counts zero, without
        // reading the id lists.
        if (!d.Changed) return d;
        var (aA, aR) = Count(shownApps, newApps);
        var (eA, eR) = Count(shownExts, newExts);
        d.AddedApps = aA; d.RemovedApps = aR; d.AddedExts = eA; d.RemovedExts = eR;
        return d;
    }

    private static HashSet<string> Set(IEnumerable<string> ids)
        => new(from s in ids ?? Enumerable.Empty<string>() where !string.IsNullOrWhiteSpace(s) select s.Trim(), StringComparer.OrdinalIgnoreCase);

    private static (int added, int removed) Count(IEnumerable<string> oldIds, IEnumerable<string> newIds)
    {
        var cur = Set(oldIds); var nw = Set(newIds);
        return (nw.Count(x => !cur.Contains(x)), cur.Count(x => !nw.Contains(x)));
    }

    /// <summary>Mục đang tích mà id không còn trong danh mục; bỏ đi để nguồn giữ app đó biết mình đã bị bỏ, khỏi thiếu im.</summary>
    public static List<string> Dropped(IEnumerable<string> selectedIds, IEnumerable<string> newIds)
    {
        var nw = Set(newIds);
        return (selectedIds ?? Enumerable.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s) && !nw.Contains(s.Trim()))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Nhãn item đã bỏ đi, tiếng riêng phần còn lại để khỏi dính chữ Việt vào giao diện tiếng Anh.</summary>
    public static string DroppedText(int apps, int exts, bool en)
    {
        string L(string vi, string e) => en ? e : vi;
        int n = Math.Max(0, apps) + Math.Max(0, exts);
        // Negative counts count as zero, and nothing dropped yields an empty string.
        return n == 0 ? "" : L($"Đã bỏ chọn {n} mục không còn trong danh mục",
                               $"Deselected {n} items no longer in the catalog");
    }

    public static string NoticeText(HubCatalogDiff d, bool en)
    {
        string L(string vi, string e) => en ? e : vi;
        if (d is null || !d.Changed) return "";
        var p = new List<string>();
        if (d.AddedApps > 0) p.Add(L($"+{d.AddedApps} phần mềm", $"+{d.AddedApps} apps"));
        if (d.AddedExts > 0) p.Add(L($"+{d.AddedExts} tiện ích", $"+{d.AddedExts} extensions"));
        // Removed apps and extensions share one number.
        int rem = d.RemovedApps + d.RemovedExts;
        if (rem > 0) p.Add(L($"bỏ {rem} mục", $"{rem} removed"));
        // A revision change with no counted difference still shows the bare headline. Example: 3
        // apps added and 1 extension removed give "The catalog was just updated: +3 apps, 1
        // removed".
        return p.Count == 0
            ? L("Danh mục vừa cập nhật", "The catalog was just updated")
            : L("Danh mục vừa cập nhật: ", "The catalog was just updated: ") + string.Join(", ", p);
    }

    public static string RefreshTip(DateTime lastAskUtc, bool en)
    {
        string L(string vi, string e) => en ? e : vi;
        if (lastAskUtc == default) return L("Làm mới danh mục (chưa kiểm lần nào)", "Refresh catalog (not checked yet)");
        // The time is shown as 24-hour local time.
        string t = lastAskUtc.ToLocalTime().ToString("HH:mm");
        return L("Làm mới danh mục · kiểm gần nhất lúc " + t, "Refresh catalog · last checked at " + t);
    }
}
