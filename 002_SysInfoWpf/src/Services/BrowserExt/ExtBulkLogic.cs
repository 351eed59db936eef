using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.BrowserExt;

// One row of the bulk tab: a catalog extension (or bare ids when there is
// none) with its state in each browser.
public sealed class ExtBulkItem
{
    /// <summary>
    /// Null for a row built from bare ids; IdFor then reads Ids instead.
    /// </summary>
    public BrowserExtension Ext;
    public string Key = "";
    public string Name = "";
    /// <summary>
    /// Only rows set to false can come back from NeedsConfirm.
    /// </summary>
    public bool Curated = true;
    public Dictionary<BrowserKind, ExtBrowserState> States = new();
    public Dictionary<BrowserKind, string> Ids = new();

    /// <summary>
    /// A null entry in Ids reads as "", so callers always get a string to validate.
    /// </summary>
    public string IdFor(BrowserKind b) =>
        Ext != null ? Ext.IdFor(b) : Ids.TryGetValue(b, out var id) ? id ?? "" : "";

    /// <summary>
    /// A browser with no entry reads as NotSupported, which makes Plan skip installing there.
    /// </summary>
    public ExtBrowserState StateOf(BrowserKind b) =>
        States.TryGetValue(b, out var s) ? s : ExtBrowserState.NotSupported;
}

// ONE operation for one item in one browser.
public readonly record struct ExtBulkOp(string Key, BrowserKind Browser, string ExtId, ExtBulkOpKind Kind)
{
    /// <summary>The item's key (the window reads it under this name).</summary>
    public string ItemKey => Key;
    /// <summary>True for an install (a key write).</summary>
    public bool Install => Kind == ExtBulkOpKind.WriteKey;
}

public sealed class ExtBulkResult
{
    // key → the browsers its id was written to.
    public readonly Dictionary<string, List<BrowserKind>> Installed = new(StringComparer.Ordinal);
    // key → removed from the registry.
    public readonly HashSet<string> Removed = new(StringComparer.Ordinal);
    // key → at least one of its writes/deletes failed.
    public readonly HashSet<string> Failed = new(StringComparer.Ordinal);
    // The operations whose remedy is the browser's own extensions page.
    public readonly List<ExtBulkOp> OpenPages = new();
}

// The pure half of the tab: which items a bulk operation covers, and what
// running its plan did. No registry handle, no window.
public static class ExtBulkLogic
{
    // ONE mapping from what is on disk to the state of an item.
    public static ExtBrowserState StateOf(bool supported, bool browserPresent, bool regKey, bool inProfile)
    {
        if (!supported) return ExtBrowserState.NotSupported;
        // The profile is checked before browser presence, so an extension found in a profile reads
        // as installed even when the browser is not reported present.
        if (inProfile) return regKey ? ExtBrowserState.InstalledByQa : ExtBrowserState.Installed;
        if (!browserPresent) return ExtBrowserState.BrowserMissing;
        // A registry key with nothing in the profile yet reads as Pending.
        return regKey ? ExtBrowserState.Pending : ExtBrowserState.NotInstalled;
    }

    // The operations for one "install all"/"remove all" over the whole view. One
    // pass, so several selections of the same item and browser collapse to one
    // operation. `present` = the browsers actually on this PC.
    // REMOVE decides on the STATE alone.
    public static List<ExtBulkOp> Plan(IEnumerable<ExtBulkItem> items, bool install, ExtTarget target, IEnumerable<BrowserKind> present)
    {
        var ops = new List<ExtBulkOp>();
        // A null `present` means no browser counts as present, so an install plans nothing.
        var here = (present ?? Enumerable.Empty<BrowserKind>()).ToHashSet();
        // Keyed on (Key, browser), so the same item listed twice yields at most one operation per
        // browser.
        var seen = new HashSet<(string, BrowserKind)>();
        foreach (var i in items ?? Enumerable.Empty<ExtBulkItem>())
        {
            if (i is null) continue;
            foreach (var b in BrowserExtTarget.BrowsersOf(target))
            {
                var id = i.IdFor(b);
                // The id is validated before seen.Add, so an invalid id does not claim the pair.
                if (!BrowserExtensionParser.IsExtensionId(id) || !seen.Add((i.Key, b))) continue;
                var st = i.StateOf(b);
                if (install)
                {
                    // Bare-id rows, zip-based extensions, absent browsers and any state other than
                    // NotInstalled get no write.
                    if (i.Ext != null && !i.Ext.UsesZip && here.Contains(b) && st == ExtBrowserState.NotInstalled)
                        ops.Add(new(i.Key, b, id, ExtBulkOpKind.WriteKey));
                }
                else
                {
                    // The per-card rule: managed → delete, otherwise possibly
                    // point at the browser's own page, or do nothing.
                    var act = BrowserExtLogic.RemoveAction(st);
                    // The `here` set is not consulted, so a key left behind for a missing browser
                    // can still be deleted.
                    if (act == ExtRemoveAction.DeleteRegistry)
                        ops.Add(new(i.Key, b, id, ExtBulkOpKind.DeleteKey));
                    else if (act == ExtRemoveAction.OpenExtensionsPage)
                        ops.Add(new(i.Key, b, id, ExtBulkOpKind.OpenPage));
                }
            }
        }
        return ops;
    }

    // Items touched — NOT ops — so the confirmation reads "9 extensions × 2
    // browsers", never "18".
    public static int ItemCount(IEnumerable<ExtBulkOp> ops) =>
        (ops ?? Enumerable.Empty<ExtBulkOp>()).Select(o => o.Key).Distinct(StringComparer.Ordinal).Count();

    // Uncurated items with at least one WRITE: only these need the warning dialog.
    public static List<ExtBulkItem> NeedsConfirm(IEnumerable<ExtBulkItem> items, IEnumerable<ExtBulkOp> ops)
    {
        // Only writes count, so a plan made only of removals never needs the warning.
        var writes = (ops ?? Enumerable.Empty<ExtBulkOp>()).Where(o => o.Kind == ExtBulkOpKind.WriteKey).Select(o => o.Key)
            .ToHashSet(StringComparer.Ordinal);
        return (items ?? Enumerable.Empty<ExtBulkItem>()).Where(i => i is not null && !i.Curated && writes.Contains(i.Key)).ToList();
    }

    // Apply the operations. Result collections are keyed by Key; onError reports
    // each failed operation.
    public static ExtBulkResult Execute(IExtRegistry reg, IEnumerable<ExtBulkItem> items, IEnumerable<ExtBulkOp> ops, bool is64, Action<ExtBulkOp, Exception> onError = null)
    {
        var by = new Dictionary<string, ExtBulkItem>(StringComparer.Ordinal);
        // When two items share a Key, the later one wins.
        foreach (var i in items ?? Enumerable.Empty<ExtBulkItem>()) { if (i != null) by[i.Key] = i; }
        var res = new ExtBulkResult();
        foreach (var o in ops ?? Enumerable.Empty<ExtBulkOp>())
        {
            try
            {
                switch (o.Kind)
                {
                    case ExtBulkOpKind.WriteKey:
                        // An unknown key or a row without Ext yields no writes.
                        var writes = by.TryGetValue(o.Key, out var it) && it.Ext != null
                            ? BrowserExtLogic.InstallWrites(it.Ext, new[] { o.Browser }, is64) : new List<ExtRegWrite>();
                        // This marks the key failed without an exception, so onError is not called
                        // for it.
                        if (writes.Count == 0) { res.Failed.Add(o.Key); break; }
                        BrowserExtLogic.Apply(reg, writes);
                        // The list is created on the first successful browser. A key can appear in
                        // both Installed and Failed when one browser succeeded and another threw.
                        if (!res.Installed.TryGetValue(o.Key, out var what)) res.Installed[o.Key] = what = new();
                        what.Add(o.Browser);
                        break;
                    case ExtBulkOpKind.DeleteKey:
                        BrowserExtLogic.RemoveRegistry(reg, o.Browser, o.ExtId, is64);
                        // Added only after RemoveRegistry returns without throwing.
                        res.Removed.Add(o.Key);
                        break;
                    // Nothing is done here; the caller opens the pages.
                    default: // OpenPage
                        res.OpenPages.Add(o);
                        break;
                }
            }
            catch (Exception e) { res.Failed.Add(o.Key); onError?.Invoke(o, e); }
        }
        return res;
    }

    public static string Summary(int installed, int removed, int failed, bool english) => english
        ? $"Installed {installed}, removed {removed}, failed {failed}"
        : $"Đã cài {installed}, gỡ {removed}, lỗi {failed}";

    // The bulk version of the search confirmation: ONE dialog that still names
    // every item and what it asks for — never one dialog per item.
    public static string ConfirmManyMessage(IEnumerable<ExtWebItem> items, bool english, string browsers)
    {
        // Nulls are dropped. An empty list falls through to the many-item text, with a count of 0.
        var list = (items ?? Enumerable.Empty<ExtWebItem>()).Where(i => i is not null).ToList();
        // One item reuses the single-search dialog word for word. It gets `browsers` before the
        // "Chrome" default is applied.
        if (list.Count == 1) return ExtWebSearchLogic.ConfirmMessage(list[0], english, browsers);
        browsers = string.IsNullOrEmpty(browsers) ? "Chrome" : browsers;
        var s = new System.Text.StringBuilder();
        s.Append(english
            ? $"{list.Count} extensions have not been reviewed by EVVOVO. They come straight from the Chrome Web Store."
            : $"{list.Count} tiện ích chưa qua EVVOVO duyệt. Tiện ích lấy thẳng từ Chrome Web Store.");
        foreach (var it in list)
        {
            // The same mapping a single search uses, across the item's own API names.
            var risky = it.Permissions.Select(p => ExtWebSearchLogic.Permission(p, english)).Where(x => x.Risky)
                .Select(x => x.Label).Distinct().ToList();
            s.Append("\n\n• ").Append(it.Name);
            if (risky.Count == 0) s.Append(english ? ": no risky permissions." : ": không xin quyền rủi ro.");
            else foreach (var r in risky) s.Append("\n   – ").Append(r);
        }
        s.Append("\n\n").Append(english
            ? "Only install them if you trust the developers. Install to " + browsers + "?"
            : "Chỉ cài nếu bạn tin nhà phát triển. Cài vào " + browsers + "?");
        return s.ToString();
    }
}
