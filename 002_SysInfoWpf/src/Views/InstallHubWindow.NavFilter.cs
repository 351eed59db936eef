using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window {
    private async Task ReadInstalledAsync(IEnumerable<AppItem> items,
        Dictionary<string, WingetRow> installed, Dictionary<string, WingetRow> updates) {
        // The input is enumerated once, so the scan, the write-back and the stale check all see
        // the same rows.
        var snapshot = items.ToList();
        // Each probe is independent, so the scan runs in parallel (capped by ScanThreads)
        // and keeps the input order; the rows are written back only after it finishes.
        var cores = Environment.ProcessorCount;
        // Rows come back in input order, so scanned[i] belongs to snapshot[i] in the write-back
        // loop below. The lambda only reads the two dictionaries and the item; the items are
        // changed after the parallel part ends.
        var scanned = await Task.Run(() => snapshot.AsParallel().AsOrdered()
            .WithDegreeOfParallelism(HubStartLogic.ScanThreads(cores))
            .Select(a => {
                installed.TryGetValue(a.Id, out var inst);
                updates.TryGetValue(a.Id, out var upd);
                var d = a.Catalog?.Detection;
                var det = d != null ? _detector.Detect(null, d) : null;
                var vr = HubDecisionLogic.Decide(det, d?.Detect);
                var decision = vr.Item1;
                var reason = vr.Item2;
                // The registry is only read when winget has no row and the probe did not rule the app out.
                var regVer = inst != null || decision == HubDetectDecision.NotInstalled ? default
                    : AppIconFetcher.FindInstalled(a.Name, a.Catalog?.Name, Pub(a));
                // A winget row with an empty version still counts as installed and is shown as
                // "?".
                var installedVer = inst != null ? (inst.Version.Length > 0 ? inst.Version : "?")
                    : HubDecisionLogic.InstalledVersion(decision, reason, regVer.DisplayVersion);
                var installedName = inst?.Name ?? regVer.DisplayName ?? a.Name;
                // The update table wins over the installed row. An empty string means there is no
                // update.
                var available = upd?.Available ?? inst?.Available ?? "";
                // A remote app offers only its approved version, and only when it can be
                // installed and the installed copy is older.
                if (a.Remote) {
                    var approved = a.Catalog!.ApprovedVersion;
                    var upgradeable = a.CanInstall && !a.Paused;
                    var below = upgradeable
                        && SoftwareDetectLogic.CompareVersions(installedVer, approved) is < 0;
                    available = below ? approved : "";
                }
                var holdNote = "";
                var hold = HubListLogic.UpdateHold.None;
                if (available.Length > 0) {
                    // When the probe found the app, the per-user flag and matched name come from
                    // that detection. Otherwise the registry's per-user lookup is used and no
                    // matched name is passed.
                    var overOwned = decision == HubDetectDecision.Installed;
                    var perUser = overOwned ? det!.PerUser : AppIconFetcher.FindInstalledPerUser(
                        a.Name, a.Catalog?.Name, Pub(a));
                    var (scopeType, scopeKey, _) = ScopeKey(a);
                    var decided = HubListLogic.HoldUpdate(
                        perUser, scopeType, scopeKey,
                        overOwned ? det!.MatchedName : "",
                        new[] { a.Name, a.Catalog?.Name });
                    // A held update is removed from Available, so it is not offered, and the note
                    // says why it was held.
                    if (decided != HubListLogic.UpdateHold.None) {
                        var (tag, word) = HubListLogic.UpdateHoldText(decided);
                        holdNote = L(tag, word);
                        available = "";
                        hold = decided;
                    }
                }

                return (installedVer, installedName, available, holdNote, hold);
            }).ToList());
        for (var i = 0; i < snapshot.Count; i++) {
            var (installedVer, installedName, available, holdNote, hold) = scanned[i];
            var a = snapshot[i];
            a.Installed = installedVer;
            a.InstalledName = installedName;
            a.Available = available;
            a.HoldNote = holdNote;
            a.Hold = hold;
            a.ByWinget = installed.ContainsKey(a.Id);
            // Rows that can no longer be chosen lose their tick, so an earlier choice does not
            // reach the install queue.
            if (!a.Selectable) {
                a.Selected = false;
            }
        }
        // The stale flag is cleared only when this snapshot covers every row now listed.
        var snapshotSet = new HashSet<AppItem>(snapshot);
        // When _apps is empty this is true, so the flag is cleared.
        if (_apps.All(snapshotSet.Contains)) {
            _installStale = false;
        }
    }
    /// <summary>
    /// An app present in both lists is yielded once.
    /// </summary>
    private IEnumerable<AppItem> AllItems() =>
        _apps.Concat(_updates).Distinct();

    /// <summary>Paints the nav tree. Until the user has picked a page, the remembered apps
    /// page is reopened when it still has something to show.</summary>
    private void BuildNav() {
        string keep = _navKey;
        var nc = NavCounts();
        _navCountSig = nc.Signature;
        var popular = nc.Popular;
        // This runs only before any user pick and while no page is open. Reading the saved chip:
        // null means nothing was saved. "" is the All page, which always has something to show.
        // "*popular" needs at least one popular app. A "cat:" key needs a listed app in that
        // category. Any other value is not reopened.
        if (!_navPicked && keep.Length == 0) {
            var chip = HubPrefs?.Get<string>("hub.chip", null);
            bool chipLive = chip switch {
                null => false,
                "" => true,
                "*popular" when popular > 0 => true,
                _ => chip.StartsWith("cat:", StringComparison.Ordinal)
                     && _apps.Any(a => Listed(a) && "cat:" + a.CategoryKey == chip),
            };
            // With the branch folded and nothing live, _navPicked stays false, so the next build
            // tries again.
            if (!_appsOpen || chipLive || popular > 0) {
                keep = HubNavLogic.StartKey(_appsOpen, chip, chipLive, popular > 0);
                _navPicked = true;
            }
        }
        var appsOpen = HubNavLogic.AppsOpen(_appsOpen, keep);
        // Sub-pages hang off the branch, so they are indented rather than chevroned.
        var indent = new Thickness(8, 0, 0, 0);
        var entries = new List<NavEntry> {
            new() { Header = true, Text = L("ỨNG DỤNG", "APPS") },
            new() { Key = "", Icon = "apps", Text = L("Tất cả", "All"),
                      Count = nc.All, Chevron = appsOpen ? "▾" : "▸" } };
        if (appsOpen) {
            if (popular > 0) {
                entries.Add(new() { Key = "*popular", Icon = "rocket", Indent = indent,
                    Text = L("Phổ biến", "Popular"), Count = popular });
            }
            foreach (var g in _apps.Where(Listed).GroupBy(a => a.CategoryKey)) {
                entries.Add(new() { Key = "cat:" + g.Key, Indent = indent,
                    Icon = CategoryIcon(g.Key + " " + g.First().CategoryEn),
                    Text = g.First().Category, Count = nc.Of(g.Key) });
            }
        }
        entries.Add(ExtNavEntry());
        entries.Add(new() { Key = "*newpc", Icon = "rocket",
            Text = L("Thiết lập máy mới", "New PC setup") });
        entries.Add(new() { Key = "*history", Icon = "clock",
            Text = L("Lịch sử cài đặt", "Install history") });
        entries.Add(new() { Key = "*uninstall", Icon = "trash",
            Text = L("Gỡ cài đặt", "Uninstall") });
        entries.Add(new() { Header = true, Text = L("MICROSOFT OFFICE", "MICROSOFT OFFICE") });
        entries.Add(new() { Key = "*office:0", Icon = "sw", Text = L("Triển khai Office", "Deploy Office") });
        entries.Add(new() { Key = "*office:1", Icon = "tools", Text = L("Công cụ Office", "Office tools") });
        _nav.ItemsSource = entries;
        // Setting SelectedItem raises OnNav. While _syncNav is set, OnNav treats it as a repaint:
        // it does not mark a user pick, save the chip or send telemetry, and it stops early when
        // the key is unchanged. When the kept key has no entry, for example a folded category, the
        // "All" entry is selected instead.
        _syncNav = true;
        try {
            _nav.SelectedItem = entries.FirstOrDefault(i => !i.Header && i.Key == keep)
                                ?? entries.First(i => !i.Header && i.Key == "");
        } finally { _syncNav = false; }
        PaintNavBusy();
    }

    /// <summary>Refreshes the busy column of the nav tree without rebuilding it.</summary>
    private void PaintNavBusy() {
        if (_nav.ItemsSource is not System.Collections.Generic.List<NavEntry> entries) {
            return;
        }

        bool micro = _newPc is { Busy: true }, unin = _unWiz?.IsRunning == true,
             office = _office?.IsBusy == true;
        foreach (var e in entries.Where(i => !i.Header)) {
            (e.Busy, e.IsBusy) = e.Key switch {
                "" => AppsBusy && !micro
                    ? ($"{Math.Min(_queueDone, _queueTotal)}/{Math.Max(1, _queueTotal)}", true)
                    : ("", false),
                "*newpc" => ("", micro),
                "*uninstall" => (unin && _unWiz!.RunCounts is var (d, n) ? $"{d}/{n}" : "", unin || _unBusy),
                _ => ("", office && e.Key.StartsWith("*office", StringComparison.Ordinal)),
            };
        }
        // The status bar is repainted only while an uninstall is running or busy.
        if (unin || _unBusy) {
            PaintStatusBar();
        }
    }

    private static Services.Prefs.UserPrefs? HubPrefs {
        // Prefs that cannot be read give null, and every caller then skips saving or loading
        // through "?.".
        get { try { return Services.Prefs.UserPrefs.Current; } catch (Exception) { return null; } }
    }

    private void ToggleAppsBranch(bool? open = null) {
        // With no argument, the toggle works against the state currently shown, which also depends
        // on the open page.
        bool now = open ?? !HubNavLogic.AppsOpen(_appsOpen, _navKey);
        if (now == _appsOpen && HubNavLogic.AppsOpen(_appsOpen, _navKey) == now) {
            return;   // nothing to do: same state, and the page already agrees
        }
        _appsOpen = now;
        HubPrefs?.Set("hub.nav_open", now);
        // Folding the branch while one of its sub-pages is open moves back to "All".
        if (!now && _navKey.Length > 0 && PageKind(_navKey) == "apps") {
            GoNav("");
            return;
        }

        BuildNav();
    }
    private void OnNav() {
        if (_nav.SelectedItem is not NavEntry sel) {
            return;
        }

        if (sel.Header) {
            // Group headers are section labels, not destinations.
            _nav.SelectedItem = _nav.Items.Cast<NavEntry>()
                .FirstOrDefault(i => !i.Header && i.Key == _navKey);
            return;
        }

        // The new-PC page can refuse entry; the selection then goes back to the current page.
        if (sel.Key == "*newpc" && sel.Key != _navKey && !CanNewPc(false)) {
            _nav.SelectedItem = _nav.Items.Cast<NavEntry>().FirstOrDefault(i => !i.Header && i.Key == _navKey);
            // The refusal message is posted to the dispatcher so the selection reset finishes
            // first. It is not shown for repaints or while loading.
            if (!_syncNav && !_loading) {
                Dispatcher.BeginInvoke(() => { CanNewPc(true); });
            }
            return;
        }

        if (!_syncNav) {
            _navPicked = true;
        }

        // A repaint that reselects the current page needs no page switch.
        if (_syncNav && sel.Key == _navKey) {
            return;
        }

        // The search box is one control shared by every page, so its text is cleared
        // when moving to another kind of page.
        if (PageKind(sel.Key) != PageKind(_navKey) && _query.Text.Length > 0) {
            _query.Text = "";
        }
        // Moving between apps pages starts again at the pick step.
        if (!_syncNav && PageKind(sel.Key) == "apps" && PageKind(_navKey) == "apps") {
            _step = HubStep.Pick;
        }
        // Only a real move by the user counts, not a repaint of the nav tree.
        if (!_syncNav && sel.Key != _navKey) {
            Services.AppTelemetryService.TrackFeature("hub." + PageKind(sel.Key));
        }
        _navKey = sel.Key;
        if (PageKind(sel.Key) == "apps") {
            _appsKey = sel.Key;   // last apps page only
        }
        // Only a user's choice of an apps page is remembered.
        if (!_syncNav && PageKind(sel.Key) == "apps") {
            HubPrefs?.Set("hub.chip", sel.Key);
        }

        var office = IsOffice;
        if (office) {
            EnsureOffice();
            // The section index is the number after "*office:". It is skipped on repaints, because
            // SectionChanged selects the entry under _syncNav and must not call ShowSection back.
            if (!_syncNav && int.TryParse(sel.Key["*office:".Length..], out var i)) {
                _office?.ShowSection(i);
            }
        }
        _officeWrap.Visibility = office ? Visibility.Visible : Visibility.Collapsed;
        _appsPage.Visibility = office || IsBrowserExt ? Visibility.Collapsed : Visibility.Visible;
        ShowExtPage(IsBrowserExt);

        _queryHint.Text = IsHistory ? L("Tìm trong lịch sử…", "Search the history…") :
            IsUninstall ? UninstallSearchHint :
            L("Tìm trong danh mục…", "Search the catalog…");
        ShowHistoryPage(IsHistory);
        ShowNewPcPage(IsNewPc);
        ShowUninstallPage(IsUninstall);
        HookUninstallHost();
        if (_wingetCard != null) {
            _wingetCard.Visibility = office || IsHistory || IsUninstall || IsBrowserExt
                ? Visibility.Collapsed : Visibility.Visible;
        }
        SetDockOpen(false);   // a page change closes the panel
        ApplyDockMode();      // the mode follows the page
        PlaceProgress();
        PaintSteps();
        Render();
    }

    /// <summary>Page family of a nav key: "apps" for All, Popular and the category folders,
    /// "office" for the Office pages, otherwise the key itself.</summary>
    private static string PageKind(string key) =>
        key.Length == 0 || key == "*popular" || key.StartsWith("cat:", StringComparison.Ordinal)
            ? "apps"
            : key.StartsWith("*office", StringComparison.Ordinal)
                ? "office"
                : key;                     // *history, *newpc, *uninstall, …

    /// <summary>Creates the Office manager on first use and hosts its content in the right pane.</summary>
    private void EnsureOffice() {
        if (_office != null) {
            return;
        }

        try {
            _office = new OfficeManagerWindow(null);
            _officeHost.Content = _office.DetachContent();
            // A section chosen inside the Office manager highlights the matching nav entry
            // without running the page switch again.
            _office.SectionChanged += i => {
                var key = "*office:" + i;
                // This does nothing when the entry is missing or already selected.
                if (_nav.ItemsSource is List<NavEntry> entries
                    && entries.FirstOrDefault(n => n.Key == key) is { } target
                    && _nav.SelectedItem != target) {
                    _syncNav = true;
                    try {
                        _nav.SelectedItem = target;
                    } finally { _syncNav = false; }
                }
            };
        } catch (Exception ex) {
            SysInfoWpf.Services.Diag.Log("InstallHub", "Error", "office", ex);
            _officeHost.Content = Muted(new TextBlock {
                Text = L("Không mở được phần Microsoft Office. Đóng rồi mở lại cửa sổ này; chi tiết lỗi đã ghi vào nhật ký chẩn đoán.",
                         "Could not open the Microsoft Office section. Close and reopen this window; the error details were written to the diagnostic log."),
                Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    private bool IsOffice => _navKey.StartsWith("*office", StringComparison.Ordinal);

    /// <summary>Whether the app is listed. Count and filter both use this, so they agree.</summary>
    private bool Listed(AppItem a) =>
        HubCountLogic.Listed(a.Paused, a.IsInstalled, _query.Text.Trim().Length > 0);

    private static HubCountRow CountRow(AppItem a) =>
        new(a.CategoryKey, a.Package?.Popular ?? false, a.Paused, a.IsInstalled, a.HasUpdate);

    /// <summary>
    /// The same "search active" flag as Listed is used, so the counts match the rows shown.
    /// </summary>
    private HubNavCounts NavCounts() => HubCountLogic.Nav(_apps.Select(CountRow), _query.Text.Trim().Length > 0);

    /// <summary>True when the installed inventory is available, not being loaded and not stale.</summary>
    private bool InventoryKnown =>
        HubCountLogic.InventoryKnown(_inventoryAvailable, _loading, _installStale);

    private IEnumerable<AppItem> InGroup() {
        // The Office pages and "All" draw on every listed app.
        if (IsOffice || _navKey.Length == 0) {
            return _apps.Where(Listed);
        }

        IEnumerable<AppItem> byGroup = _navKey == "*popular"
            ? _apps.Where(a => a.Package?.Popular ?? false)
            : _apps.Where(a => "cat:" + a.CategoryKey == _navKey);
        return byGroup.Where(Listed);
    }

    /// <summary>Rows shown on an apps page: the filtered rows whose install status matches the
    /// status filter; none on the history and uninstall pages.</summary>
    private IEnumerable<AppItem> Visible() =>
        IsHistory || IsUninstall ? [] : Filtered().Where(a => MatchStatus(a, _status));

    private static bool MatchStatus(AppItem a, string status) =>
        HubWorkLogic.MatchStatus(status, a.IsInstalled, a.HasUpdate);

    /// <summary>Group + license label + search text; the status filter is not applied here.
    /// A semantic search hit counts like a text match.</summary>
    private IEnumerable<AppItem> Filtered() {
        // An app without a package is matched with the default license value.
        var pool = InGroup().Where(a => HubListLogic.LicenseMatch(a.Package?.License ?? default, _lic));
        string q = _query.Text.Trim();
        if (q.Length > 0) {
            var ai = AiHits(q);
            // AiOrder gives int.MaxValue for a key that is not among the hits, including when
            // there are no hits at all.
            pool = pool.Where(a => TextMatch(a, q) || SemanticRank.AiOrder(ai, AiKey(a)) != int.MaxValue);
        }

        return pool;
    }

    /// <summary>
    /// The package slug is used when it is non-empty, otherwise the app Id.
    /// </summary>
    private static string AiKey(AppItem a) => a.Package?.Slug is { Length: > 0 } s ? s : a.Id;

    private static bool TextMatch(AppItem a, string q) =>
        HubSearchLogic.Matches(q, a.Id, a.Name, a.Catalog, a.Package?.Publisher,
            a.Package == null ? null : a.Package.DescriptionVi + " " + a.Package.DescriptionEn);

    /// <summary>Hit order for <c>q</c> on the <c>"hub.catalog"</c> index.</summary>
    private IReadOnlyList<string>? AiHits(string q) => AiResult(q)?.Hits;

    /// <summary>
    /// Semantic search result for <paramref name="q"/> on the <c>"hub.catalog"</c> index. A result
    /// that completes later re-renders the page while the query is unchanged and the page is shown.
    /// </summary>
    private Services.AiSearch.AiResult? AiResult(string q) =>
        Services.Ai.SemanticSearchService.Instance.Result("hub.catalog", q, () => {
            // A late result only re-renders if its query is still typed and the page lists apps.
            // History and uninstall show no catalog rows.
            if (_query.Text.Trim() == q && !IsUninstall && !IsHistory) {
                Render();
            }
        });
}
