/*
 * Builds the store-category browsing panel and the bulk install/remove bar for browser extensions,
 * and turns ticked extensions into bulk operations. PaintExtBrowse rebuilds _extBrowseBox from the
 * cached load state of the chosen category slug, records the rows it draws in _extShownBrowse, and
 * starts ExtBrowseLoadAsync from its category and load-more buttons. BuildExtBulkBar creates the
 * bar's buttons once and keeps them in _extBulkBtns and _extBulkMore; PaintExtBulkBar later
 * enables or hides them from the picked count, _extBusy and _extSnap. ExtBulkItems merges the
 * three picked sets into one id-deduplicated list, which ExtBulkAsync and ExtRemoveBothAsync pass
 * through ExtBulkLogic.Plan before handing the resulting ops to ExtRunOpsAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using System.Windows.Automation;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow
{
    /// <summary>Khối duyệt danh mục Chrome Web Store: nút chọn danh mục, các dòng kết quả đã lọc
    /// và nút xem thêm / thử lại.</summary>
    private void PaintExtBrowse()
    {
        // Returns quietly when the box has not been built yet, so early repaints do nothing.
        if (_extBrowseBox == null) return;
        // The children and _extShownBrowse are cleared together, so "select all shown" only sees
        // the rows drawn in this pass.
        _extBrowseBox.Children.Clear();
        _extShownBrowse.Clear();
        // Browsing is hidden while the feature is off or while the search box holds text that
        // NormalizeQuery turns into a non-null query; search results use the space then.
        if (!ExtBrowseOn || ExtWebSearchLogic.NormalizeQuery(_extSearch?.Text) != null)
        {
            _extBrowseBox.Visibility = Visibility.Collapsed;
            return;
        }
        _extBrowseBox.Visibility = Visibility.Visible;
        bool en = LanguageManager.IsEnglish;
        // An unknown or unset slug falls back to the first category.
        ExtStoreCategory cat = ExtBrowseLogic.Find(_extBrowseSlug) ?? ExtBrowseLogic.Categories[0];
        ExtBrowseState state = ExtBrowseOf(cat.Slug);
        _extBrowseBox.Children.Add(ExtStoreHeader(L("Khám phá Chrome Web Store", "Browse Chrome Web Store"), state.Items.Count > 1));
        _extBrowseBox.Children.Add(Muted(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            Margin = new Thickness(2, 0, 0, 2),
            Text = ExtBrowseLogic.Intro(ExtCatalog.Count, en),
        }));
        _extBrowseBox.Children.Add(Muted(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12.5,
            Margin = new Thickness(2, 0, 0, 8),
            Text = L("Kết quả lấy thẳng từ cửa hàng của Google. Cài vào trình duyệt đã chọn ở ô Cài vào (Chrome / Edge).",
                "Results come straight from Google's store. Installs to the browser chosen in Install into (Chrome / Edge)."),
        }));

        var cats = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (ExtStoreCategory k in ExtBrowseLogic.Categories)
        {
            // The current category's button gets the HubBtnMain style and all others HubBtnSoft.
            bool on = k.Slug == cat.Slug;
            var cb = new Button
            {
                Content = k.Name(en),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 6, 6),
            };
            cb.SetResourceReference(FrameworkElement.StyleProperty, on ? "HubBtnMain" : "HubBtnSoft");
            AutomationProperties.SetName(cb, L("Danh mục " + k.NameVi, "Category " + k.NameEn));
            // Copies the slug into a local so each click handler captures its own category.
            string slug = k.Slug;
            // A click switches category, repaints at once from whatever state is cached, then
            // starts a load without awaiting it.
            cb.Click += (_, _) =>
            {
                _extBrowseSlug = slug;
                PaintExtBrowse();
                _ = ExtBrowseLoadAsync(false);
            };
            cats.Children.Add(cb);
        }
        _extBrowseBox.Children.Add(cats);

        // Catalog entries with an empty ChromeId are left out of the id list handed to the filter.
        List<string> known = ExtCatalog.Where(e => e.ChromeId.Length > 0).Select(e => e.ChromeId).ToList();
        // Filter takes the loaded items, the config, the known ids and 400, reports how many it
        // hid through hidden, and the survivors are then ordered by the current sort.
        List<ExtWebItem> shown = ExtRowLogic.Sort(
            ExtWebSearchLogic.Filter(state.Items, ExtWebConfig, known, out int hidden, 400), _extSort);
        // The count line appears once anything has loaded, even when the filter leaves zero rows.
        if (state.Items.Count > 0)
        {
            _extBrowseBox.Children.Add(Muted(new TextBlock
            {
                Text = ExtBrowseLogic.CountLine(shown.Count, cat.Name(en), en),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(2, 0, 0, 6),
            }));
        }

        // Any Err value other than its default counts as a failed load.
        bool failed = state.Err != default;
        // Message priority: loading with nothing yet, then the error, then a parse failure, then
        // the threshold note when rows were hidden, then "nothing passed"; otherwise empty.
        // Example: not loading, no error, parsed, NextView 1, shown 0, hidden 3 gives the
        // threshold text.
        string msg = state.Loading && state.Items.Count == 0
            ? L("Đang tải danh mục từ Chrome Web Store…", "Loading the category from the Chrome Web Store…")
            : failed
                ? ExtWebSearchLogic.ErrorText(state.Err, en)
                : state.ParseFailed
                    ? L("Không đọc được trang danh mục của cửa hàng — gõ tên tiện ích vào ô tìm để tìm.",
                        "Could not read the store's category page — type an extension name in the search box instead.")
                    : state.NextView > 0 && shown.Count == 0 && hidden > 0
                        ? ExtWebSearchLogic.ThresholdText(hidden, ExtWebConfig, en)
                        : state.NextView > 0 && shown.Count == 0
                            ? L("Không có tiện ích nào qua bộ lọc của EVVOVO trong danh mục này.",
                                "No extensions in this category pass EVVOVO's filter.")
                            : "";
        if (msg.Length > 0)
        {
            var note = new TextBlock
            {
                Text = msg,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(4, 2, 4, 8),
            };
            // Failures and parse problems use the warning brush; other notes stay muted.
            note.SetResourceReference(TextBlock.ForegroundProperty, failed || state.ParseFailed ? "WarnBrush" : "TextMutedBrush");
            _extBrowseBox.Children.Add(note);
        }

        if (shown.Count > 0)
        {
            // _extShownBrowse, cleared above, is handed to each ExtWebRow call, and ExtSelectShown
            // later reads it as the browse rows on screen.
            CardFlowPanel rows = ExtRowsGroup(_extBrowseBox);
            foreach (ExtWebItem r in shown)
                rows.Children.Add(ExtWebRow(r, _extShownBrowse));
        }
        // When some rows show and others were hidden, the threshold note goes below the rows
        // instead of replacing them.
        if (shown.Count > 0 && hidden > 0)
        {
            _extBrowseBox.Children.Add(Muted(new TextBlock
            {
                Text = ExtWebSearchLogic.ThresholdText(hidden, ExtWebConfig, en),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 2, 4, 6),
            }));
        }

        // More pages remain while NextView is positive and below the category's ViewCount; with a
        // ViewCount of 3, NextView 2 gives true and NextView 3 gives false.
        bool more = state.NextView > 0 && state.NextView < ExtBrowseLogic.ViewCount(cat.Slug);
        // Retry is offered only once loading has stopped.
        bool retry = failed && !state.Loading;
        // One button serves three roles; && binds tighter than ||, so a load in progress shows it,
        // disabled, only when items are already listed.
        if (more || retry || state.Loading && state.Items.Count > 0)
        {
            var moreBtn = new Button
            {
                Content = retry ? L("Thử lại", "Try again") : state.Loading ? L("Đang tải…", "Loading…") : L("Xem thêm", "Load more"),
                Padding = new Thickness(16, 6, 16, 6),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 8),
                IsEnabled = !state.Loading,
            };
            moreBtn.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
            AutomationProperties.SetName(moreBtn, L("Xem thêm tiện ích trong " + cat.NameVi, "Load more extensions in " + cat.NameEn));
            // retry is captured when the button is built: retry passes false and load-more passes
            // true.
            moreBtn.Click += (_, _) => _ = ExtBrowseLoadAsync(!retry);
            _extBrowseBox.Children.Add(moreBtn);
            // Returning here keeps the end-of-list note from showing beside the button.
            return;
        }
        // The end note appears only after a page has been fetched and nothing is loading.
        if (state.NextView > 0 && !state.Loading)
        {
            _extBrowseBox.Children.Add(Muted(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Margin = new Thickness(4, 6, 4, 8),
                Text = L("Đã hiện hết những gì trang danh mục của cửa hàng cho xem. Muốn tìm tiện ích khác, gõ tên hoặc công dụng vào ô tìm.",
                    "That's everything the store's category page shows. To find other extensions, type a name or purpose in the search box."),
            }));
        }
    }

    /// <summary>
    /// Sums the three picked sets without merging, so an id ticked in two sets counts twice here
    /// though ExtBulkItems merges it.
    /// </summary>
    private int ExtPickedCount => _extPicked.Count + _extWebPicked.Count + _extInstPicked.Count;

    private FrameworkElement BuildExtBulkBar()
    {
        var wrap = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(wrap, L("Thao tác với tiện ích đã chọn", "Actions for selected extensions"));
        // Clearing first keeps elements from an earlier build out of the show/hide list.
        _extBulkMore.Clear();
        string selAllName = L("Chọn tất cả (đang hiện)", "Select all (shown)");
        _extSelAll = Btn(selAllName, selAllName,
            L("Tick mọi tiện ích đang hiện trong danh sách.", "Ticks every extension shown in the list."), "HubBtnSoft");
        _extSelAll.Click += (_, _) => ExtSelectShown();
        wrap.Children.Add(_extSelAll);
        string selNoneName = L("Bỏ chọn", "Clear selection");
        _extSelNone = Btn(selNoneName, selNoneName,
            L("Bỏ tick mọi tiện ích đã chọn.", "Unticks every selected extension."), "HubBtnSoft");
        // Clear-selection empties all three picked sets before repainting the list.
        _extSelNone.Click += (_, _) => { _extPicked.Clear(); _extWebPicked.Clear(); _extInstPicked.Clear(); PaintExtList(); };
        wrap.Children.Add(_extSelNone);
        // Select-all is not added to _extBulkMore, so it stays visible with nothing picked while
        // clear-selection hides.
        _extBulkMore.Add(_extSelNone);
        _extBulkSel = new TextBlock { Margin = new Thickness(4, 0, 14, 6) };
        _extBulkSel.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        wrap.Children.Add(_extBulkSel);

        // The labels join _extBulkMore, so they hide with the buttons they name.
        var bar = new ExtBulkBar { wrap = wrap, owner = this };
        // The install row comes first; the remove row's label gets an 8-unit left margin to set it
        // apart.
        foreach (bool inst in new[] { true, false })
        {
            bar.AddLabel(inst ? L("Cài vào:", "Install into:") : L("Gỡ khỏi:", "Remove from:"),
                new Thickness(inst ? 0 : 8, 0, 6, 6));
            // Three targets per direction give six action buttons in all.
            foreach (ExtTarget t in new[] { ExtTarget.Chrome, ExtTarget.Edge, ExtTarget.Both })
            {
                string aName = inst
                    ? t switch
                    {
                        ExtTarget.Chrome => L("Cài vào Chrome", "Install to Chrome"),
                        ExtTarget.Edge => L("Cài vào Edge", "Install to Edge"),
                        _ => L("Cài vào cả hai", "Install to both"),
                    }
                    : t switch
                    {
                        ExtTarget.Chrome => L("Gỡ khỏi Chrome", "Remove from Chrome"),
                        ExtTarget.Edge => L("Gỡ khỏi Edge", "Remove from Edge"),
                        _ => L("Gỡ khỏi cả hai", "Remove from both"),
                    };
                string tip = inst
                    ? L("Cài các tiện ích đã tick vào trình duyệt này.", "Installs the ticked extensions into this browser.")
                    : L("Gỡ các tiện ích đã tick khỏi trình duyệt này (khoá của EVVOVO bị xoá; tiện ích bạn tự cài thì mở trang tiện ích để bạn bấm Xoá).",
                        "Removes the ticked extensions from this browser (EVVOVO's key is deleted; for ones you installed yourself, the extensions page opens so you can click Remove).");
                Button b = Btn(TargetName(t), aName, tip, "HubBtnSoft");
                ActionGlyph.Set(b, inst ? "\uE896" : "\uE74D");
                // Local copies so each handler captures its own direction and target.
                bool i = inst;
                ExtTarget tt = t;
                b.Click += (_, _) => _ = ExtBulkAsync(i, tt);
                wrap.Children.Add(b);
                // Keyed by (install, target) so PaintExtBulkBar can enable each button from its
                // own plan.
                _extBulkBtns[(inst, tt)] = b;
                _extBulkMore.Add(b);
            }
        }
        // Everything in _extBulkMore starts collapsed until PaintExtBulkBar sees a pick.
        foreach (UIElement el in _extBulkMore) el.Visibility = Visibility.Collapsed;
        return wrap;
    }
    /// <summary>Tick mọi tiện ích đang hiện trong danh sách: mục danh mục, kết quả web/duyệt
    /// và tiện ích đã cài.</summary>
    private void ExtSelectShown()
    {
        // Adds to the existing picks rather than replacing them, so ticks on rows no longer shown
        // survive.
        _extPicked.UnionWith(_extShownCat);
        // Web and browse results share _extWebPicked; a browse row with the same key as a web row
        // overwrites it.
        foreach (KeyValuePair<string, ExtWebItem> kv in _extShownWeb.Concat(_extShownBrowse))
            _extWebPicked[kv.Key] = kv.Value;
        foreach (KeyValuePair<string, string> kv in _extShownInst)
            _extInstPicked[kv.Key] = kv.Value;
        PaintExtList();
    }

    private void PaintExtBulkBar()
    {
        // Nothing to update before BuildExtBulkBar has run.
        if (_extBulkSel == null) return;
        int n = ExtPickedCount;
        _extBulkSel.Text = L($"Đã chọn {n}", $"{n} selected");
        // Select-all is enabled when not busy and any of the four shown collections is non-empty.
        _extSelAll.IsEnabled = !_extBusy && _extShownCat.Count + _extShownWeb.Count + _extShownBrowse.Count + _extShownInst.Count > 0;
        _extSelNone.IsEnabled = !_extBusy && n > 0;
        foreach (UIElement el in _extBulkMore) el.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Items are built only when something is picked and a snapshot exists; the web lookup is
        // not needed here.
        var items = n > 0 && _extSnap != null ? ExtBulkItems(out _) : new List<ExtBulkItem>();
        var present = _extSnap?.Present.ToList() ?? new List<BrowserKind>();
        // A button is enabled only when Plan yields at least one op for its direction and target
        // against the browsers present.
        foreach (KeyValuePair<(bool, ExtTarget), Button> kv in _extBulkBtns)
            kv.Value.IsEnabled = !_extBusy && _extSnap != null && items.Count > 0
                && ExtBulkLogic.Plan(items, kv.Key.Item1, kv.Key.Item2, present).Count > 0;
    }

    /// <summary>Có khoá registry (Chrome/Edge) cài id này trên máy hay không; lỗi đọc registry
    /// coi như không có.</summary>
    private bool ExtRegKey(BrowserKind b, string id)
    {
        // Uses the snapshot's Is64 when there is one, otherwise the OS bitness; I/O, access and
        // security errors read as no key, other exceptions propagate.
        try { return BrowserExtLogic.HasRegistryInstall(new Win32ExtRegistry(), b, id, _extSnap?.Is64 ?? Environment.Is64BitOperatingSystem); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { return false; }
    }

    /// <summary>ExtBulkItem cho mục đến từ danh mục.</summary>
    private ExtBulkItem ExtCatBulkItem(BrowserExtension e) => new()
    {
        Key = e.Id,
        Name = e.DisplayName,
        Ext = e,
        Curated = true,
        States = _extSnap.StatesOf(e.Id).ToDictionary(kv => kv.Key, kv => kv.Value),
    };

    /// <summary>ExtBulkItem cho mục KHÔNG có ánh xạ danh mục (web/duyệt/inst-) — mọi trình duyệt
    /// dùng cùng một id.</summary>
    private ExtBulkItem ExtLooseBulkItem(string key, string id, string name, BrowserExtension? ext, bool curated)
    {
        // Loose items use the same id for every browser kind.
        var item = new ExtBulkItem { Key = key, Name = name, Ext = ext, Curated = curated };
        foreach (BrowserKind b in BrowserExtSnapshot.Browsers)
        {
            item.Ids[b] = id;
            // Each state comes from whether the browser's exe is in the snapshot, whether a
            // registry key exists and whether the profile has the id.
            item.States[b] = ExtBulkLogic.StateOf(true, _extSnap!.Exe.ContainsKey(b),
                ExtRegKey(b, id), _extSnap.InProfile(b, id));
        }
        return item;
    }

    /// <summary>ExtBulkItem cho một kết quả web/duyệt (null khi không chuyển được thành tiện ích
    /// hoặc chưa có snapshot).</summary>
    private ExtBulkItem? ExtWebBulkItem(ExtWebItem w)
    {
        // The bulk key is the converted extension's Id while the per-browser ids use the result's
        // own Id.
        BrowserExtension? more = ExtWebSearchLogic.ToExtension(w);
        return more != null && _extSnap != null ? ExtLooseBulkItem(more.Id, w.Id, w.Name, more, w.Curated) : null;
    }

    /// <summary>Toàn bộ thứ đã tick, GỘP trùng theo id: danh mục trước, rồi web/duyệt, rồi tiện
    /// ích đã cài.</summary>
    private List<ExtBulkItem> ExtBulkItems(out Dictionary<string, ExtWebItem> webOf)
    {
        // Ordinal comparers make id matching case-sensitive.
        webOf = new Dictionary<string, ExtWebItem>(StringComparer.Ordinal);
        var items = new List<ExtBulkItem>();
        if (_extSnap == null) return items;
        var taken = new HashSet<string>(StringComparer.Ordinal);
        // Catalog picks flagged UsesZip are left out of bulk items.
        foreach (BrowserExtension e in ExtCatalog.Where(e => _extPicked.Contains(e.Id) && !e.UsesZip))
        {
            items.Add(ExtCatBulkItem(e));
            // Every non-empty per-browser id of a catalog pick is marked taken, so a web or
            // installed pick with a matching id is dropped.
            foreach (BrowserKind b in BrowserExtSnapshot.Browsers)
                if (e.IdFor(b).Length > 0) taken.Add(e.IdFor(b));
        }
        foreach (ExtWebItem w in _extWebPicked.Values)
        {
            if (taken.Contains(w.Id)) continue;
            ExtBulkItem? wi = ExtWebBulkItem(w);
            if (wi == null) continue;
            items.Add(wi);
            // webOf lets ExtRunOpsAsync map a bulk key back to its web result.
            webOf[wi.Key] = w;
            taken.Add(w.Id);
        }
        foreach (KeyValuePair<string, string> kv in _extInstPicked)
        {
            // Installed picks are keyed by id in a dictionary, so among themselves they cannot
            // repeat.
            if (taken.Contains(kv.Key)) continue;
            // The "inst-" prefix keeps these keys apart from catalog and web keys.
            items.Add(ExtLooseBulkItem("inst-" + kv.Key, kv.Key, kv.Value, null, true));
        }
        return items;
    }

    private async Task ExtBulkAsync(bool install, ExtTarget target)
    {
        // Ignored while busy or before a snapshot exists.
        if (_extBusy || _extSnap == null) return;
        List<ExtBulkItem> items = ExtBulkItems(out Dictionary<string, ExtWebItem> webOf);
        System.Collections.Generic.List<ExtBulkOp> ops = ExtBulkLogic.Plan(items, install, target, _extSnap.Present);
        if (ops.Count == 0) return;
        // Passes the present browsers and !install as the last argument.
        await ExtRunOpsAsync(items, ops, webOf, _extSnap.Present.ToList(), !install);
    }

    /// <summary>Gỡ một mục khỏi CẢ hai trình duyệt — cùng đường với gỡ hàng loạt, cố định Both.</summary>
    private Task ExtRemoveBothAsync(ExtBulkItem? item)
    {
        // Same guards as the bulk path, plus a null item.
        if (_extBusy || _extSnap == null || item == null) return Task.CompletedTask;
        System.Collections.Generic.List<ExtBulkOp> ops =
            ExtBulkLogic.Plan(new[] { item }, false, ExtTarget.Both, _extSnap.Present);
        // Unlike ExtBulkAsync, passes an empty web lookup, every browser kind rather than only the
        // present ones, and false as the last argument.
        return ops.Count == 0
            ? Task.CompletedTask
            : ExtRunOpsAsync(new List<ExtBulkItem> { item }, ops, new Dictionary<string, ExtWebItem>(), BrowserExtSnapshot.Browsers.ToList(), false);
    }
}
