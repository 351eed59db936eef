/*
 * Runs bulk install and remove jobs for browser extensions in the hub window, and keeps the
 * extension page's target picker, enable panel and search hooks in step with them. ExtRunOpsAsync
 * checks elevation and catalog expiry, asks about unreviewed items, and runs ExtBulkLogic.Execute
 * on a worker thread against the Win32 registry. It then reports the result, opens extension pages
 * for removals, clears picks, rescans and updates the enable panel. InitExtTarget reads _extTarget
 * once from prefs, and the picker, row targets and web-store targets all use it. The
 * catalog-backed properties fall back to empty lists or Off when no catalog is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow
{
    async Task ExtRunOpsAsync(List<ExtBulkItem> items, List<ExtBulkOp> ops, Dictionary<string, ExtWebItem> webOf,
        List<BrowserKind> targetBrowsers, bool clearPicks)
    {
        var en = LanguageManager.IsEnglish;
        // The elevation check applies only when at least one op installs, so a batch of removals
        // alone goes ahead without administrator rights.
        if (ops.Any(x => x.Install) && !ElevationService.IsElevated)
        {
            ExtSay(L("Cần chạy EVVOVO bằng quyền quản trị để cài / gỡ tiện ích.",
                   "EVVOVO must run as administrator to install / remove extensions."), true);
            return;
        }
        // These installs need a catalog that has not expired.
        var catKeys = ExtCatalog.Select(c => c.ChromeId).Where(id => id.Length > 0).ToHashSet(StringComparer.Ordinal);
        // The expiry check applies when an install op either has no web-search entry or has one
        // whose id is missing from the catalog's non-empty Chrome ids. With ExpiresAt 1000 and
        // UnixNow 1000 the catalog already counts as expired, because the test is <=.
        if (ops.Any(x => x.Install
                         && (!webOf.TryGetValue(x.ItemKey, out var w)
                             || !catKeys.Contains(w.Id)))
            && (_catalogModel is null || _catalogModel.ExpiresAt <= ApiSigner.UnixNow()))
        {
            ExtSay(L("Danh mục đã hết hạn — mở lại Cài phần mềm khi có mạng.",
                   "The catalog expired — reopen Install Software when online."), true);
            return;
        }
        // Warn before installing anything EVVOVO hasn't reviewed. Removals are never gated.
        var unreviewed = ExtBulkLogic.NeedsConfirm(items, ops);
        if (unreviewed.Count > 0)
        {
            var names     = NewPcBrowserExt.BrowserNames(targetBrowsers);
            // Unreviewed keys with no web entry are dropped here, which is why the null-forgiving
            // operator on the next lines is sound.
            var webUnrev  = unreviewed.Select(i => webOf.GetValueOrDefault(i.Key)).Where(w => w is not null).ToList();
            var hasWebInst = ops.Any(x => x.Install && webOf.ContainsKey(x.ItemKey));
            var msg       = ExtBulkLogic.ConfirmManyMessage(webUnrev!, en, names);
            // The three-way dialog with "Skip these" appears only when a web-store item is being
            // installed. Otherwise the bool from Confirm maps to Yes or Cancel, so No can only
            // come from Choice.
            var choice    = hasWebInst
                ? AppDialog.Choice(this, msg,
                      L("Cài tiện ích chưa qua EVVOVO duyệt", "Install extensions not reviewed by EVVOVO"),
                      L("Cài vào " + names, "Install to " + names),
                      L("Bỏ qua các mục này", "Skip these"),
                      L("Huỷ", "Cancel"), MessageBoxImage.Warning)
                : AppDialog.Confirm(this, msg,
                      L("Cài tiện ích chưa qua EVVOVO duyệt", "Install extensions not reviewed by EVVOVO"),
                      L("Cài vào " + names, "Install to " + names),
                      L("Huỷ", "Cancel"), MessageBoxImage.Warning)
                    ? MessageBoxResult.Yes : MessageBoxResult.Cancel;
            if (choice == MessageBoxResult.No)
            {
                // Skipping removes every op for an unreviewed key, including any removal op with
                // that key. If nothing is left, the method returns without showing a message.
                var skip = unreviewed.Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
                ops = [.. ops.Where(o => !skip.Contains(o.ItemKey))];
                if (ops.Count == 0) return;
            }
            else if (choice != MessageBoxResult.Yes) return;
        }
        // _extSnap must already be set at this point, or reading Is64 throws a
        // NullReferenceException.
        var is64 = _extSnap!.Is64;
        var n    = ExtBulkLogic.ItemCount(ops);
        // The busy flag and text are set and the list is repainted before the await, so progress
        // shows while the registry work runs off the UI thread.
        _extBusy = true; _extBusyText = L($"Đang xử lý {n} tiện ích…", $"Processing {n} extension(s)…"); PaintExtList();
        // Each exception passed to the callback is logged as a warning, together with the op's
        // kind and extension id.
        var res = await Task.Run(() => ExtBulkLogic.Execute(new Win32ExtRegistry(), items, ops, is64,
            (o, ex) => Diag.Log("InstallHub", "Warn", "browserext bulk " + o.Kind + " " + o.ExtId, ex)));
        _extBusy = false;
        // ToDictionary throws if two items share a key, so item keys must be unique under ordinal
        // comparison.
        var byKey = items.ToDictionary(i => i.Key, StringComparer.Ordinal);
        var lines = new List<string> { ExtBulkLogic.Summary(res.Installed.Count, res.Removed.Count, res.Failed.Count, en) + "." };
        if (res.Installed.Count > 0)
        {
            // Each installed entry maps to a list of browsers. These lists are merged and
            // de-duplicated, so every browser is named once.
            var bs = NewPcBrowserExt.BrowserNames(res.Installed.Values.SelectMany(x => x).Distinct());
            lines.Add(L($"Lần mở {bs} tới, trình duyệt sẽ hỏi bật tiện ích — bấm Bật tiện ích.",
                        $"Next time you open {bs}, the browser will ask to enable them — click Enable extension."));
        }
        if (res.Removed.Count > 0)
            lines.Add(L("Đóng hẳn rồi mở lại trình duyệt để trình duyệt gỡ tiện ích.",
                        "Close the browser completely and reopen it so it removes the extensions."));
        if (res.Failed.Count > 0)
            lines.Add(L("Chi tiết lỗi trong nhật ký chẩn đoán.", "Error details are in the diagnostic log."));
        // Removals are handed off to each browser's extensions page.
        foreach (var g in res.OpenPages.GroupBy(o => o.Browser))
        {
            var b    = g.Key;
            var name = BrowserName(b);
            var gl   = g.ToList();
            // A single removal in a browser opens the page for that one extension id. Two or more
            // removals open the general extensions page, and the user then finds each one listed
            // in who.
            var url  = gl.Count == 1 ? BrowserExtLogic.ExtensionsPageUrl(b, gl[0].ExtId) : BrowserExtLogic.ExtensionsPageUrl(b);
            // A browser with no known executable path is passed an empty string.
            var exe  = _extSnap!.Exe.TryGetValue(b, out var p) ? p : "";
            var who  = string.Join(", ", gl.Select(o => byKey.TryGetValue(o.ItemKey, out var i) ? i.Name : o.ExtId));
            // Any result other than the clipboard or failure cases gets the "type the address"
            // wording.
            lines.Add(ExtBrowserOpen.Open(b, exe, url, true) switch
            {
                ExtBrowserOpen.Result.BrowserOpenedUrlCopied =>
                    L($"Đã mở {name} và chép sẵn địa chỉ {url}. Dán (Ctrl+V) vào thanh địa chỉ, nhấn Enter rồi bấm Xoá ở: {who}.",
                      $"{name} is open and {url} was copied. Paste it (Ctrl+V) into the address bar, press Enter, then click Remove on: {who}."),
                ExtBrowserOpen.Result.Failed =>
                    L($"Không mở được {name}. Mở {name}, vào trang Tiện ích rồi xoá: {who}.",
                      $"Could not open {name}. Open {name}, go to Extensions and remove: {who}."),
                _ =>
                    L($"Đã mở {name}. Gõ {url} vào thanh địa chỉ, nhấn Enter rồi bấm Xoá ở: {who}.",
                      $"{name} is open. Type {url} in the address bar, press Enter, then click Remove on: {who}."),
            });
        }
        if (clearPicks)
        {
            // Each key is handled once. Web picks are matched by converting their stored value to
            // an extension and comparing its Id with the key.
            foreach (var k in ops.Select(o => o.ItemKey).ToHashSet(StringComparer.Ordinal))
            {
                _extPicked.Remove(k);
                foreach (var h in _extWebPicked.Where(kv => ExtWebSearchLogic.ToExtension(kv.Value)?.Id == k).Select(kv => kv.Key).ToList()) _extWebPicked.Remove(h);
                // An installed-row key such as "inst-abc" clears the installed pick "abc", because
                // the five-character prefix is stripped.
                if (k.StartsWith("inst-", StringComparison.Ordinal)) _extInstPicked.Remove(k[5..]);
            }
        }
        ExtSay(string.Join("\n", lines), res.Failed.Count > 0);
        // Only removal ops whose key is reported in res.Removed are dropped from the enable panel.
        // Failed removals stay where they are.
        var removedTargets = ops.Where(o => !o.Install && res.Removed.Contains(o.ItemKey))
            .Select(o => (o.Browser, o.ExtId))
            .ToList();
        if (removedTargets.Count > 0) ExtEnableDrop(removedTargets);
        // The rescan runs before ExtKnown, so the known-state check sees the new snapshot.
        await ExtRescanAsync();
        // Installs that ExtKnown does not already report go to the enable panel. When no item
        // matches the key, the key itself is used as the display name.
        var fresh = res.Installed.Where(kv => !ExtKnown(kv.Key, kv.Value))
                    .Select(kv => new ExtEnablePanel.Item(kv.Key, kv.Value, byKey.TryGetValue(kv.Key, out var i) ? i.Name : kv.Key))
                    .ToList();
        // When the host holds no ExtEnablePanel, the cast gives null and Accumulate receives null
        // in place of an existing panel.
        if (fresh.Count > 0) ExtEnableSet(ExtEnablePanel.Accumulate(_extEnableHost.Content as ExtEnablePanel, fresh, _extSnap!));
    }

    // Keeps the enable box in step after removals: drop only the exact {browser, id} pairs just removed.
    void ExtEnableDrop(IEnumerable<(BrowserKind Browser, string ExtId)> removed)
    {
        if (_extEnableHost.Content is ExtEnablePanel p)
            ExtEnableSet(ExtEnablePanel.Without(p, removed, _extSnap!));
    }

    bool IsBrowserExt => _navKey == ExtNavKey;

    // Which browsers a row's install/remove acts on, as the hub sees it: its hosting browsers, narrowed by
    // the one-browser picker.
    List<BrowserKind> ExtRowTargets(BrowserExtension e)
    {
        // With no snapshot, the present list is empty, so the row gets no targets.
        var present = _extSnap?.Present.ToList() ?? new();
        return BrowserExtTarget.Targets(e, _extTarget).Where(present.Contains).ToList();
    }

    void InitExtTarget()
    {
        // The ready flag is set before the prefs read, so this runs at most once per window. It
        // only runs once a snapshot exists.
        if (_extTargetReady || _extSnap is null) return;
        _extTargetReady = true;
        // The stored preference is written back only when HubInitial reports that it migrated the
        // value.
        var (target, migrated) = BrowserExtTarget.HubInitial(HubPrefs?.Get<string>("hub.ext_target"), _extSnap.Present);
        _extTarget = target;
        if (migrated) HubPrefs?.Set("hub.ext_target", BrowserExtTarget.HubKey(target));
    }

    /// <summary>
    /// Any ExtTarget value other than Edge or Both is shown as Chrome.
    /// </summary>
    static string TargetName(ExtTarget t) => t switch
    {
        ExtTarget.Edge => "Edge",
        ExtTarget.Both => L("Cả hai", "Both"),
        _              => "Chrome",
    };

    // Rebuilds the picker from what is actually installed; it is shown only when there is more than one choice.
    void PaintExtTargetBox()
    {
        if (_extTargetBox is null) return;
        var layout = _extSnap is null ? new List<ExtTarget>() : BrowserExtTarget.Choices(_extSnap.Present);
        // The sync flag stays raised while the items are rebuilt and is lowered in finally, so an
        // exception cannot leave it set.
        _extTargetSync = true;
        try
        {
            _extTargetBox.Items.Clear();
            foreach (var t in layout)
                _extTargetBox.Items.Add(new ComboBoxItem { Content = TargetName(t), Tag = t });
            // If _extTarget is not among the rebuilt choices, no item is selected.
            _extTargetBox.SelectedItem = _extTargetBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (ExtTarget)i.Tag == _extTarget);
            _extTargetBox.Visibility = layout.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _extTargetSync = false; }
    }

    // No catalog => empty lists, never null.
    IReadOnlyList<BrowserExtension> ExtCatalog => (IReadOnlyList<BrowserExtension>?)_catalogModel?.BrowserExtensions ?? Array.Empty<BrowserExtension>();
    /// <summary>
    /// With no catalog loaded, this returns an empty list rather than null.
    /// </summary>
    IReadOnlyList<BrowserExtensionGroup> ExtGroups => (IReadOnlyList<BrowserExtensionGroup>?)_catalogModel?.BrowserExtensionGroups ?? Array.Empty<BrowserExtensionGroup>();

    internal IReadOnlyList<BrowserExtension> NewPcBrowserExtensions => ExtCatalog;
    internal BrowserExtSearchConfig NewPcBrowserExtSearch => _catalogModel?.BrowserExtensionSearch
                                                             ?? BrowserExtSearchConfig.Off;
    /// <summary>The catalog's extension web-search settings (Off without a catalog).</summary>
    internal BrowserExtSearchConfig ExtWebConfig => NewPcBrowserExtSearch;

    /// <summary>The browsers a web-store install goes to: those of the "Install into" choice.</summary>
    private List<BrowserKind> ExtWebTargets() => BrowserExtTarget.BrowsersOf(_extTarget).ToList();

    internal IReadOnlyList<ExtSearchEntry> BrowserExtSearchEntries()
        => BrowserExtLogic.SearchEntries(ExtCatalog, ExtGroups, LanguageManager.IsEnglish);

    void RegisterExtAi(SoftwareCatalog? catalog)
    {
        if (catalog is null) return;
        // The catalog revision is captured as a string and handed to the search service together
        // with the item list built from the catalog's extensions and groups.
        var rev = catalog.Revision.ToString();
        RegisterAiInBackground(() =>
            Services.Ai.SemanticSearchService.Instance.Register(
                "hub.browserext",
                () => (rev, (IReadOnlyList<Services.AiSearch.SemanticItem>)
                    BrowserExtLogic.SemanticItems(catalog.BrowserExtensions, catalog.BrowserExtensionGroups))));
    }

    /// <summary>
    /// Results can arrive later. The callback repaints only if the extension page is still shown
    /// and the trimmed search text still equals q, so an outdated query does not repaint the list.
    /// </summary>
    IReadOnlyList<string> ExtAiHits(string q)
        => Services.Ai.SemanticSearchService.Instance.Hits("hub.browserext", q,
            () => { if (IsBrowserExt && (_extSearch?.Text ?? "").Trim() == q) PaintExtList(); });

    NavEntry ExtNavEntry() => new()
    {
        Key = ExtNavKey, Icon = "puzzle",
        Text = L("Tiện ích trình duyệt", "Browser extensions"),
        Count = ExtCatalog.Count > 0 ? ExtCatalog.Count : -1,
    };
}
