/*
 * Fills the browser-extension tab of the install hub. A guarded repaint entry point rebuilds the
 * grid for the selected group and hands row factories to a batched adder, which fills the panel
 * over several dispatcher turns. Each catalog row is described by an ExtRowSpec built from the
 * latest browser snapshot `_extSnap`, and the detail view derives its own install, remove and
 * enable-address actions from the same snapshot. While the snapshot is null, rows and details only
 * say that Chrome / Edge is being checked. The installed group instead lists extensions found in
 * the Chrome and Edge profiles, filtered by folded search words.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.ViewModels;


namespace SysInfoWpf.Views;

using SysInfoWpf.Services.BrowserExt;

/// <summary>Tab "Tiện ích trình duyệt": kiểm tra mọi tiện ích của máy theo từng trình duyệt, và gợi ý cài bộ tiện ích chính thức.</summary>
internal sealed partial class InstallHubWindow : Window
{
    /// <summary>
    /// Entry point for every repaint. A call that arrives while a paint is running is deferred to
    /// the dispatcher instead of nesting inside it.
    /// </summary>
    private void PaintExtList()
    {
        if (_extList is null) return;
        // Lưới ảnh được tính toán giữa hai Measure của bố cục — vẽ lại TRONG lúc đó thì chiều rộng lưới còn cũ, tụt
        // về 1 ô rồi đắp lại ngay, và 1.600 dòng phải dựng hai lần. Yêu cầu đến lúc đó thì chờ cho tới khi vẽ lại xong.
        if (_extPainting)
        {
            // However many requests arrive during one paint, only one deferred repaint is queued.
            // Its callback clears the flag first, so a request made during that later paint can
            // queue again.
            if (!_extRepaintQueued) { _extRepaintQueued = true; Dispatcher.BeginInvoke(() => { _extRepaintQueued = false; PaintExtList(); }); }
            return;
        }
        _extPainting = true;
        // The finally block resets the flag even if painting throws. Without it, every later call
        // would only re-queue itself and the list would never be drawn again.
        try { PaintExtListCore(); } finally { _extPainting = false; }
        if (_extListCard is not null) _extListCard.Visibility = _extList.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_extDetailSrc is not null) PaintExtDetail();   // tên rủi ro/yêu thích/ghi chú của tiện ích đang mở cũng theo dữ liệu mới
    }
    /// <summary>
    /// Adds rows from factories so that a long list painted from the top can appear in batches of
    /// ExtRowsBatch. When the view is scrolled down, everything is added at once so the scroll
    /// position has content to land on.
    /// </summary>
    private void ExtAddRows(List<Func<Border>> rows)
    {
        // This generation number belongs to the current list. PaintExtListCore also increments
        // `_extRowsGen`, so continuations left over from an older list see a mismatch and stop.
        var gen = ++_extRowsGen;
        var top = (_extScroll?.VerticalOffset ?? 0) < 1;        // vẽ lại từ đầu (đổi nhóm, tìm kiếm, đổi ngôn ngữ)?
        // Everything is added now when add-all was requested, when the view is not at the top, or
        // when the list fits in one batch. Otherwise only the first ExtRowsBatch rows are added
        // here.
        var first = _extAddAll || !top || rows.Count <= ExtRowsBatch ? rows.Count : ExtRowsBatch;
        // The add-all request is one-shot and applies only to this paint.
        _extAddAll = false;
        for (var i = 0; i < first; i++) _extList!.Children.Add(rows[i]());
        if (first < rows.Count) ExtMoreLater(first);

        // Each scheduled call adds the next batch and then schedules the following one, ending at
        // rows.Count.
        void ExtMoreLater(int i)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (gen != _extRowsGen) return;                  // dở chừng đã vẽ lại
                // If the user scrolled away from the top, or add-all was requested meanwhile, the
                // remaining rows are flushed in one go.
                if (_extAddAll || (_extScroll?.VerticalOffset ?? 0) >= 1) { for (; i < rows.Count; i++) _extList!.Children.Add(rows[i]()); return; }
                var to = Math.Min(i + ExtRowsBatch, rows.Count);
                for (; i < to; i++) _extList!.Children.Add(rows[i]());
                if (to < rows.Count) ExtMoreLater(to);
            });
        }
    }

    /// <summary>Dựng lại toàn bộ lưới tiện ích; mỗi dòng của danh mục được giữ theo id tiện ích.</summary>
    private void PaintExtListCore()
    {
        if (_extList is null) return;
        // This runs before Children.Clear, while the old rows are still in the panel.
        ExtKeepScroll();
        _extList.Children.Clear();
        // Bumping the generation cancels any batches still pending from the previous list.
        _extRowsGen++;
        _extShownCat.Clear();
        _extShownInst.Clear();
        var q = _extSearch.Text ?? "";
        // The installed group shows rows read from the browser profiles, not from the catalog.
        if (_extGroup == ExtGroupInstalled)
        {
            PaintExtWeb();
            PaintExtBrowse();
            PaintInstalledList(q);
            PaintExtFooter();
            return;
        }
        // The store group adds no rows to the grid itself. It hides the empty message and leaves
        // the page to PaintExtWeb, PaintExtBrowse and the footer.
        if (_extGroup == ExtGroupStore)
        {
            _extRowOf.Clear();
            _extEmpty.Visibility = Visibility.Collapsed;
            PaintExtWeb();
            PaintExtBrowse();
            PaintExtFooter();
            return;
        }
        // Keys are compared ordinally. A duplicate catalog id would make ToDictionary throw.
        var byId = ExtCatalog.ToDictionary(e => e.Id, StringComparer.Ordinal);
        // Ids come in the order ExtSearchKeys returns them, and ids missing from the catalog are
        // dropped. An empty group keeps every entry.
        var shown = ExtSearchKeys(q).Where(byId.ContainsKey).Select(k => byId[k])
            // "*other" là các tiện ích không thuộc nhóm nào của danh mục.
            .Where(e => _extGroup.Length == 0
                || (_extGroup == "*other" ? ExtGroups.All(g => g.Id != e.Group) : e.Group == _extGroup))
            .ToList();
        _extRowOf.Clear();
        var rows = new List<Func<Border>>(shown.Count);       // thứ tự dòng giữ nguyên
        foreach (var e in shown)
        {
            var spec = ExtRow(e);
            var eid = e.Id;
            // The id is registered right away with a null value, so `_extRowOf` lists every shown
            // id even before its row is built. The factory replaces the null once the Border
            // exists.
            _extRowOf[eid] = null!;
            // The spec is computed now for every row, which updates the picked and shown sets at
            // once. Only the Border is built lazily.
            rows.Add(() => _extRowOf[eid] = ExtListRow(spec));
        }
        ExtAddRows(rows);
        // An empty catalog reports either loading or a missing download. A non-empty catalog with
        // no shown rows reports that nothing matched.
        _extEmpty.Text = ExtCatalog.Count == 0
            ? (_loading ? L("Đang tải danh mục…", "Loading the catalog…")
                : L("Danh mục chưa có tiện ích trình duyệt (cần kết nối mạng để tải danh mục mới).", "The catalog has no browser extensions yet (an internet connection is needed to load the latest catalog)."))
            : L("Không có tiện ích nào khớp.", "No matching extensions.");
        _extEmpty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PaintExtWeb();
        PaintExtBrowse();
        PaintExtFooter();
    }
    /// <summary>
    /// Any browser other than Chrome is labeled Edge.
    /// </summary>
    private static string BrowserName(BrowserKind b) => b == BrowserKind.Chrome ? "Chrome" : "Edge";
    /// <summary>
    /// The default arm covers Installed and any state not listed above.
    /// </summary>
    private static string ExtStateText(BrowserKind b, ExtBrowserState s) => s switch
    {
        ExtBrowserState.NotSupported => L($"{BrowserName(b)}: không có bản", $"{BrowserName(b)}: not available"),
        ExtBrowserState.BrowserMissing => L($"{BrowserName(b)}: máy chưa có trình duyệt", $"{BrowserName(b)}: browser not installed"),
        ExtBrowserState.NotInstalled => L($"{BrowserName(b)}: chưa cài", $"{BrowserName(b)}: not installed"),
        ExtBrowserState.Pending => L($"{BrowserName(b)}: chờ bật ở lần mở tới", $"{BrowserName(b)}: waiting to be enabled on next launch"),
        ExtBrowserState.InstalledByQa => L($"{BrowserName(b)}: đã cài (EVVOVO)", $"{BrowserName(b)}: installed (EVVOVO)"),
        _ => L($"{BrowserName(b)}: đã cài", $"{BrowserName(b)}: installed"),
    };
    /// <summary>
    /// Produces one line per browser in BrowserExtSnapshot.Browsers. A pending enable takes
    /// precedence, an installed and enabled extension reads "on", and anything else falls back to
    /// ExtStateText.
    /// </summary>
    private List<string> ExtStatusLines(BrowserExtension e, IReadOnlyDictionary<BrowserKind, ExtBrowserState>? states)
    {
        var lines = new List<string>();
        if (_extSnap is null) { lines.Add(L("Đang kiểm tra Chrome / Edge…", "Checking Chrome / Edge…")); return lines; }
        foreach (var br in BrowserExtSnapshot.Browsers)
        {
            var name = BrowserName(br);
            // A browser missing from the states map counts as NotSupported.
            var st = states is not null && states.TryGetValue(br, out var x) ? x : ExtBrowserState.NotSupported;
            if (_extSnap.WaitingEnable(br, e)) lines.Add(L($"{name}: chờ bật — dán địa chỉ bên dưới vào {name} rồi gạt công tắc sang Bật", $"{name}: waiting to be enabled — paste the address below into {name}, then switch it on"));
            else if (st is ExtBrowserState.Installed or ExtBrowserState.InstalledByQa
                && _extSnap.EnableOf(br, e.IdFor(br)) == ExtEnableState.Enabled) lines.Add(L($"{name}: đang bật", $"{name}: on"));
            else lines.Add(ExtStateText(br, st));
        }
        return lines;
    }
    /// <summary>
    /// The executable path recorded in the snapshot is preferred; the fallback searches for the
    /// browser.
    /// </summary>
    private string ExtExeOf(BrowserKind b) => _extSnap is not null && _extSnap.Exe.TryGetValue(b, out var p) ? p : BrowserExtSnapshot.FindBrowserExe(b);
    /// <summary>Dòng địa chỉ mở trang tiện ích cho mỗi trình duyệt đang chờ bật hoặc đã có tiện ích trong hồ sơ.</summary>
    private void ExtEnableRows(List<FrameworkElement> into, BrowserExtension e, IEnumerable<BrowserKind> targets)
    {
        if (_extSnap is null) return;
        // Only browsers that support the extension and either await enabling or already hold it in
        // their profile get an address row.
        foreach (var b in targets.Where(b => e.Supports(b) && (_extSnap.WaitingEnable(b, e) || _extSnap.InProfile(b, e.IdFor(b)))))
        {
            var br = b;
            var row = ExtBrowserOpen.AddressRow(br, e, () => ExtExeOf(br), ExtSay);
            // AddressRow can return null, and such browsers are simply skipped.
            if (row is not null) into.Add(row);
        }
    }

    /// <summary>
    /// Besides building the spec, this prunes `_extPicked` and records pickable ids in
    /// `_extShownCat`, which PaintExtListCore cleared beforehand.
    /// </summary>
    private ExtRowSpec ExtRow(BrowserExtension e)
    {
        var snap = _extSnap;
        var states = snap?.StatesOf(e.Id);
        // A zip state is read only for zip-based extensions with a snapshot; otherwise the enum
        // default is used.
        var zip = e.UsesZip && snap is not null ? snap.ZipOf(e.Id) : default;
        var targets = ExtRowTargets(e);
        // Zip extensions stay pickable until installed. Store extensions are pickable when some
        // target browser lacks them or BrowserExtLogic finds something to install or remove. With
        // no snapshot, nothing can be picked.
        var canPick = snap is not null && (e.UsesZip
            ? zip != ExtZipState.Installed
            : targets.Any(b => states!.TryGetValue(b, out var st) && st == ExtBrowserState.NotInstalled)
                || BrowserExtLogic.Installable(states) || BrowserExtLogic.Removable(states));
        // A selection whose extension has nothing left to do is dropped, so the footer no longer
        // counts it.
        if (!canPick) _extPicked.Remove(e.Id);
        else _extShownCat.Add(e.Id);
        var id = e.Id;
        // CanPick is also false while `_extBusy` is set, and the Install action below is withheld
        // in that case too.
        var spec = new ExtRowSpec
        {
            Name = e.DisplayName,
            Publisher = e.Publisher,
            Desc = ExtRowLogic.OneLine(BrowserExtLogic.Description(e, LanguageManager.IsEnglish)),
            Icon = ExtIcon(e.IconUrl, 40),
            Picked = _extPicked.Contains(id),
            CanPick = canPick && !_extBusy,
            Zip = e.UsesZip,
            IconSource = () => ExtIconSourceAsync(e.IconUrl, null),
            ColorKey = e.Group + "|" + e.Id,
            OnPick = on =>
            {
                if (on) _extPicked.Add(id);
                else _extPicked.Remove(id);
                // Only the footer is repainted, so toggling a pick does not rebuild the rows.
                PaintExtFooter();
            },
            Detail = () => OpenExtDetail(() => ExtCatalog.FirstOrDefault(x => x.Id == id) is { } p ? ExtCatDetail(p) : null),
        };
        // Without a snapshot the row shows a note and offers no actions.
        if (snap is null)
            spec.Note = L("Đang kiểm tra Chrome / Edge…", "Checking Chrome / Edge…");
        else if (e.UsesZip)
        {
            spec.Note = ZipStateText(e, zip, snap.ZipVersionOf(id));
            if (zip != ExtZipState.Installed && !_extBusy)
                spec.Install = (zip == ExtZipState.UpdateAvailable ? L("Cập nhật", "Update") : L("Cài", "Install"),
                    L("Tải, kiểm rồi giải nén bản cá nhân", "Download, verify and unpack the personal build"),
                    () => ExtInstallAsync(new[] { e }), true);
            // Removal is offered for any zip state other than the enum default.
            if (zip != default)
                spec.Remove.Add((L("Xoá thư mục đã giải nén rồi mở trang tiện ích để bạn bấm Xoá", "Delete the unpacked folder, then open the extensions page so you can click Remove"),
                    () => ExtZipRemoveAsync(e)));
        }
        else
        {
            // Browsers that do not support the extension get a null chip.
            ExtAddChips(spec, b => e.Supports(b)
                ? ExtRowLogic.Chip(states!.TryGetValue(b, out var st) ? st : ExtBrowserState.NotSupported, snap.WaitingEnable(b, e))
                : null);
            var only = BrowserExtTarget.OnlyFor(e);
            // With no target browser on this PC, the note names the single browser the extension
            // targets, if there is one.
            if (targets.Count == 0)
                spec.Note = only is { } ob
                    ? L($"Chỉ có bản cho {BrowserName(ob)} — máy chưa có {BrowserName(ob)}", $"Only available for {BrowserName(ob)} — {BrowserName(ob)} is not on this PC")
                    : L("Máy chưa có Chrome hoặc Edge", "Neither Chrome nor Edge is on this PC");
            else if (only is { } ok && snap.Present.Count() > 1)
                spec.Note = L($"Chỉ có bản cho {BrowserName(ok)}", $"Only available for {BrowserName(ok)}");
            var item = ExtCatBulkItem(e);
            // The plan covers this one item, the current `_extTarget` and the browsers present. An
            // empty plan means no Install action.
            var ops = ExtBulkLogic.Plan(new[] { item }, true, _extTarget, snap.Present);
            if (ops.Count > 0)
            {
                // Each browser is named once, even when several operations target it.
                var names = NewPcBrowserExt.BrowserNames(ops.Select(o => o.Browser).Distinct());
                spec.Install = (L("Cài", "Install"), L("Cài vào " + names, "Install to " + names), () => ExtRunOne(item, ops, null), true);
            }
            // Each remove plan becomes its own action, labeled by its target.
            foreach (var (target, plan) in ExtRemovePlans(item))
                spec.Remove.Add((RemoveLabel(target), () => ExtRunOne(item, plan, null)));
        }
        return spec;
    }

    /// <summary>
    /// Builds the detail panel. Its zip branch mirrors ExtRow but does not check `_extBusy`, and
    /// store extensions get status lines, enable addresses and per-target install actions.
    /// </summary>
    private ExtDetailSpec ExtCatDetail(BrowserExtension e)
    {
        var states = _extSnap?.StatesOf(e.Id);
        // The store link is the first https URL among the Chrome store, Edge store and
        // ChromeId-derived URLs, or empty if none qualifies.
        var d = new ExtDetailSpec
        {
            Header = WithIcon(ExtIcon(e.IconUrl, 64), ExtDetailTitle(e.DisplayName, e.Publisher, "")),
            Desc = BrowserExtLogic.Description(e, LanguageManager.IsEnglish),
            StoreUrl = new[] { e.ChromeStoreUrl, e.EdgeStoreUrl, ExtWebSearchLogic.StoreUrl(e.ChromeId) }.FirstOrDefault(u => SoftwareCatalogUrl(u)) ?? "",
        };
        if (e.UsesZip)
        {
            var zip = _extSnap is not null ? _extSnap.ZipOf(e.Id) : default;
            d.Note = _extSnap is null ? L("Đang kiểm tra Chrome / Edge…", "Checking Chrome / Edge…") : ZipStateText(e, zip, _extSnap.ZipVersionOf(e.Id));
            if (_extSnap is not null && zip != ExtZipState.Installed)
                d.Actions.Add((zip == ExtZipState.UpdateAvailable ? L("Cập nhật", "Update") : L("Cài", "Install"),
                    L("Tải, kiểm rồi giải nén bản cá nhân", "Download, verify and unpack the personal build"),
                    () => ExtInstallAsync(new[] { e }), true));
            if (_extSnap is not null && zip != default)
                d.Actions.Add((L("Gỡ", "Remove"),
                    L("Xoá thư mục đã giải nén rồi mở trang tiện ích để bạn bấm Xoá", "Delete the unpacked folder, then open the extensions page so you can click Remove"),
                    () => ExtZipRemoveAsync(e), false));
            // Zip extensions stop here, without status lines or address rows.
            return d;
        }
        d.Status.AddRange(ExtStatusLines(e, states));
        if (_extSnap is null) return d;
        ExtEnableRows(d.Addresses, e, _extSnap.Present);
        var item = ExtCatBulkItem(e);
        foreach (var (target, plan) in ExtInstallPlans(item))
            d.Actions.Add((InstallLabel(target), InstallLabel(target), () => ExtRunOne(item, plan, null), true));
        foreach (var (target, plan) in ExtRemovePlans(item))
            d.Actions.Add((RemoveLabel(target), RemoveLabel(target), () => ExtRunOne(item, plan, null), false));
        return d;
    }

    /// <summary>
    /// Only absolute https URLs count; null, empty or http values are rejected.
    /// </summary>
    private static bool SoftwareCatalogUrl(string? u) => !string.IsNullOrEmpty(u) && u.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    internal static ImageSource DefaultExtIcon => SysInfoWpf.Controls.Icons.Get("puzzle");

    /// <summary>
    /// Bitmaps are cached per path, and a failed load is cached as null too, so a broken file is
    /// not read again. OnLoad reads the file fully during EndInit, and Freeze lets the image be
    /// shared across threads.
    /// </summary>
    private static ImageSource? LoadLocalExtIcon(string path) => _extLocalIcons.GetOrAdd(path, p =>
    {
        try
        {
            var b = new BitmapImage(); b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.DecodePixelWidth = 48;
            b.UriSource = new System.Uri(p, System.UriKind.Absolute);
            b.EndInit(); b.Freeze(); return (ImageSource?)b;
        }
        catch (Exception) { return null; }                             // file thiếu hoặc ảnh hỏng
    })!;

    /// <summary>
    /// Returns a square tile that starts with the puzzle glyph. With no URL but a local path, the
    /// local bitmap is swapped in synchronously; with a URL, a fetched image replaces the glyph
    /// when it arrives.
    /// </summary>
    internal static Border ExtIcon(string? iconUrl, double size, string? localPath = null)
    {
        if (string.IsNullOrEmpty(iconUrl) && !string.IsNullOrEmpty(localPath))
        {
            var c = ExtIcon(null, size);
            // The cast holds because the recursive call without a URL always builds an Image
            // child.
            var local = (Image)c.Child;
            Apply();
            return c;

            void Apply()
            {
                if (LoadLocalExtIcon(localPath!) is ImageSource ls) local.Source = ls;
            }
        }
        // The glyph fills 72% of the tile, so a 40-unit tile holds a 28.8-unit image.
        var im = new Image
        {
            Source = DefaultExtIcon, Width = size * 0.72, Height = size * 0.72,
            Stretch = System.Windows.Media.Stretch.Uniform,
        };
        RenderOptions.SetBitmapScalingMode(im, BitmapScalingMode.HighQuality);
        // The corner radius is size / 4 rounded, giving 10 for a 40-unit tile and 16 for a 64-unit
        // one.
        var tile = new Border
        {
            Width = size, Height = size, CornerRadius = new(Math.Round(size / 4)),
            BorderThickness = new Thickness(1), Child = im, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 12, 0),
        };
        // Resource references keep the brushes in step when the theme resources change.
        tile.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        tile.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        if (!string.IsNullOrEmpty(iconUrl)) LoadIcon();
        return tile;

        // This is fire-and-forget; a failed fetch is swallowed and leaves the puzzle glyph in
        // place.
        async void LoadIcon()
        {
            try
            {
                if (await AppIconFetcher.FromCatalogAsync(iconUrl!, 1) is ImageSource img) im.Source = img;
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The icon is docked left, and the text, added last, fills the remaining width.
    /// </summary>
    internal static DockPanel WithIcon(Border icon, UIElement text)
    {
        var p = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        p.Children.Add(icon);
        p.Children.Add(text);
        return p;
    }

    // Dòng tiện ích đã cài trong Chrome / Edge ở máy này.
    private void PaintInstalledList(string q)
    {
        // Extensions from every browser are gathered, and a browser with no entry contributes
        // nothing.
        var rows = new List<InstalledBrowserExtension>();
        if (_extSnap is not null)
            foreach (var b in BrowserExtSnapshot.Browsers)
                rows.AddRange(_extSnap.Installed.TryGetValue(b, out var list) ? list : new List<InstalledBrowserExtension>());

        // A row must contain every folded word in its folded name plus id. For example, "ad block"
        // needs both "ad" and "block".
        var words = BrowserExtLogic.Fold(q).Split(' ', StringSplitOptions.RemoveEmptyEntries);     // toàn bộ từ khoá
        rows = rows.Where(x => words.All(w => BrowserExtLogic.Fold(x.Name + " " + x.Id).Contains(w, StringComparison.Ordinal))).ToList();
        // These rows are built eagerly, and the factories just hand back the existing Borders.
        var cells = rows.Select(ExtInstalledRow).ToList();            // thứ tự dòng giữ nguyên
        ExtAddRows(cells.Select<Border, Func<Border>>(b => () => b).ToList());
        // Without a snapshot the message says checking. With one, a non-blank query reports no
        // match, and a blank query reports that no extensions were found.
        _extEmpty.Text = _extSnap is null
            ? L("Đang kiểm tra Chrome / Edge…", "Checking Chrome / Edge…")
            : (q.Trim().Length > 0 ? L("Không có tiện ích nào khớp.", "No matching extensions.")
                : L("Chưa thấy tiện ích nào trong Chrome / Edge trên máy này.", "No extensions found in Chrome / Edge on this PC."));
        _extEmpty.Visibility = cells.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
