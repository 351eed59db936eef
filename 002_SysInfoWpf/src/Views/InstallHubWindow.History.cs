/*
 * Temporarily hides catalog packages whose approved download source no longer serves the expected
 * installer, and builds and fills the install/uninstall history page. ApplyHealth keeps each
 * item's Paused flag in step with LinkHealthService's hidden set. SkipIfHiddenAtStart and
 * NewPcHiddenResult check again right before a package runs and turn a hidden one into a failed or
 * unsupported result, using the bilingual text from HiddenText. BuildHistoryPage creates the page
 * once, ShowHistoryPage toggles it, and PaintHistory rebuilds its chips, stats and rows from the
 * stored and unsynced jobs each time a filter changes. UninstallFromHistory narrows the selection
 * to one item around ConfirmRemove and then restores the previous selection.
 */
using System.Management;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.History;
using SysInfoWpf.Services.NewPc;


namespace SysInfoWpf.Views;

// ── lịch sử cài đặt ───────────────────────────────────────────────────────────
internal sealed partial class InstallHubWindow
{
    // ════════════════════════════════════════════════════════════════════════════
    // Ẩn tạm theo sức khoẻ liên kết: gói có nguồn tải không còn khớp NGUỒN
    // ĐÃ DUYỆT thì tạm ẩn. Không được bỏ gói khỏi mã.
    // ════════════════════════════════════════════════════════════════════════════
    private void ApplyHealth()
    {
        // The hidden set is computed in one call over the catalogs of every item that has one;
        // items without a catalog are never paused or unpaused here.
        var hidden = LinkHealthService.HiddenApps(
            (from a in _apps where a.Catalog != null select a.Catalog).ToList());
        int changed = 0;
        foreach (var a in from x in _apps where x.Catalog != null select x)
        {
            bool want = hidden.Contains(a.Catalog!);
            // Items whose Paused flag already matches are left alone, so only real transitions are
            // counted in changed.
            if (want == a.Paused) continue;
            // một gói đang được người dùng chọn/cài thì không bị khoá giữa chừng
            if (want && (a.Selected || a.State is not (ItemState.Idle or ItemState.Done or ItemState.Failed))) continue;
            a.Paused = want;
            if (want) a.Available = "";
            changed++;
        }
        // When no flag flipped, the update list, navigation and cards are not rebuilt.
        if (changed == 0) return;
        // The update list is recomputed before BuildNav and Render so both work from the items'
        // new Paused state.
        _updates = (from a in _apps where a.HasUpdate select a).ToList();
        BuildNav();
        Render();
    }

    // Văn bản tiếng Việt/Anh cho một gói tạm ẩn.
    private static (string vi, string en) HiddenText(string reason)
    {
        // An empty reason is shown as "?", so the parentheses in the message are never empty.
        string r = reason.Length > 0 ? reason : "?";
        return ("Tạm ẩn: nguồn tải đã duyệt hiện không phục vụ đúng bộ cài (" + r + "). "
                + "Chưa cài gói này; các gói khác vẫn cài bình thường.",
               "Temporarily hidden: the approved download source no longer serves the expected "
               + "installer (" + r + "). This package was not installed; other packages continue "
               + "normally.");
    }

    // Ngay trước khi mỗi gói bắt đầu: nếu nguồn tải đã bị ẩn thì ghi gói là thất bại
    // kèm lý do và bỏ qua gói đó.
    private bool SkipIfHiddenAtStart(AppItem a)
    {
        // Removals and items without a catalog are never skipped. IsHidden is checked at the
        // moment the package starts, so a source hidden after the queue was built still stops it.
        if (a.Remove || a.Catalog == null || !LinkHealthService.IsHidden(a.Catalog, out string reason))
            return false;

        var (vi, en) = HiddenText(reason);
        a.State = ItemState.Failed;
        a.ResultOk = false;
        a.SetResult(() => L(vi, en));
        // The skipped package counts toward _queueDone and goes through JobFinish, PaintCard and
        // UpdateOverall like a finished job, so overall progress still advances; returning true
        // tells the caller not to run it.
        _queueDone++;
        JobFinish(a);
        PaintCard(a);
        UpdateOverall();
        return true;
    }

    // Kết quả cho luồng máy mới khi nguồn tải của gói đang bị ẩn; null nếu không ẩn.
    private NewPcResult? NewPcHiddenResult(AppItem? a)
    {
        // A null item or a null catalog returns null, which means the new-PC flow carries on
        // normally.
        if (a?.Catalog is null || !LinkHealthService.IsHidden(a.Catalog, out string reason))
            return null;
        var (vi, en) = HiddenText(reason);
        return new NewPcResult(NewPcState.Unsupported, vi, en);
    }

    // ════════════════════════════════════════════════════════════════════════════
    // LỊCH SỬ CÀI ĐẶT / CẬP NHẬT — trang riêng
    // ════════════════════════════════════════════════════════════════════════════
    private bool IsHistory => _navKey == "*history";
    private FrameworkElement BuildHistoryPage()
    {
        // The status line is docked on top and the scrolling list fills the rest of the body; the
        // side column holds the 30-day stats, the result and time chips, and an info box.
        var body = new DockPanel { Margin = new Thickness(22, 12, 16, 12) };
        _histStatus.FontSize = 12.5;
        _histStatus.TextWrapping = TextWrapping.Wrap;
        _histStatus.Margin = new Thickness(2, 0, 2, 4);
        Muted(_histStatus);
        DockPanel.SetDock(_histStatus, Dock.Top);
        body.Children.Add(_histStatus);
        // Horizontal scrolling is disabled so rows take the viewer's width instead of growing
        // sideways.
        body.Children.Add(new ScrollViewer { Content = _histList,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });

        var side = new StackPanel();
        side.Children.Add(HubPageLook.SideTitle(L("30 ngày qua", "Last 30 days")));
        side.Children.Add(_histStats);
        side.Children.Add(Muted(new TextBlock
        {
            Text = L("Kết quả", "Result"), FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 16, 0, 0)
        }));
        side.Children.Add(_histChips);
        side.Children.Add(Muted(new TextBlock
        {
            Text = L("Thời gian", "Time"), FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 6)
        }));
        side.Children.Add(_histRangeChips);
        side.Children.Add(HubPageLook.InfoBox(
            L("Mã lỗi kỹ thuật ở đâu?", "Where is the technical error code?"),
            L("Bấm Chi tiết ở từng dòng để xem mã lỗi gốc, nguồn tải và tệp cài còn trong bộ nhớ đệm — "
              + "danh sách chỉ nói bằng lời dễ hiểu.",
              "Press Details on any row to see the original error code, the download source and the cached "
              + "installer — the list itself stays in plain words."),
            new Thickness(0, 14, 0, 0)));
        var page = HubPageLook.TwoColumns(body, HubPageLook.Side(side));
        // The page starts collapsed and becomes visible only through ShowHistoryPage(true).
        page.Visibility = Visibility.Collapsed;
        return _histPage = page;
    }

    private void ShowHistoryPage(bool on)
    {
        // Does nothing until BuildHistoryPage has run.
        if (_histPage == null) return;
        _histPage.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Showing the page hides the card list and the empty box; hiding the page leaves them as
        // they are.
        if (on) _cardsScroll.Visibility = _emptyBox.Visibility = Visibility.Collapsed;
    }

    private void PaintHistory()
    {
        // Both chip rows are rebuilt on every paint so the highlighted chip matches the current
        // filter; each chip's click sets its field and repaints.
        _histChips.Children.Clear();
        _histRangeChips.Children.Clear();
        foreach (var (key, label) in InstallHistoryLogic.ResultChips(LanguageManager.IsEnglish))
        {
            // A per-iteration copy is captured so each chip's click handler keeps its own key.
            var resultKey = key;
            _histChips.Children.Add(FilterChip(label, _histResult == resultKey, () =>
            {
                _histResult = resultKey;
                PaintHistory();
            }));
        }
        foreach (var (key, label) in new (HistoryRange, string)[]
        {
            (HistoryRange.All, L("Mọi lúc", "Any time")), (HistoryRange.Today, L("Hôm nay", "Today")),
            (HistoryRange.Days7, L("7 ngày", "7 days")), (HistoryRange.Days30, L("30 ngày", "30 days"))
        })
        {
            var rangeKey = key;
            _histRangeChips.Children.Add(FilterChip(label, _histRange == rangeKey, () =>
            {
                _histRange = rangeKey;
                PaintHistory();
            }, small: true));
        }

        InstallJobStore store;
        // A load failure is logged and treated as an empty store, so the page shows the "nothing
        // recorded" message instead of throwing.
        try { store = HistoryLoad(); } catch (Exception e) { Diag.Log("InstallHub", "Warn", "history load", e); store = new InstallJobStore(); }
        // Stored jobs are merged with unsynced ones, and only finished states are kept; both the
        // filter and the 30-day stats work from this full list.
        var jobs = InstallHistoryLogic.Merge(store.Jobs, UnsyncedJobs())
            .Where(j => InstallJobStore.IsFinished(j.State)).ToList();
        var shown = InstallHistoryLogic.Filter(jobs, _histResult, _histRange, _query.Text, DateTime.Now);
        // The stats use every finished job rather than the filtered list, so the side totals do
        // not change when chips or search change.
        var stats = InstallHistoryLogic.Stats30(jobs, DateTime.Now);
        _histStats.Children.Clear();
        _histStats.Children.Add(HubPageLook.SumRow(L("Tổng số lượt", "Total entries"),
            new TextBlock { Text = stats.total.ToString(System.Globalization.CultureInfo.InvariantCulture) }));
        _histStats.Children.Add(HubPageLook.SumRow(L("Thành công", "Succeeded"),
            new TextBlock { Text = stats.succeeded.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            stats.succeeded > 0 ? "OkBrush" : null));
        _histStats.Children.Add(HubPageLook.SumRow(L("Chưa thành công", "Not successful"),
            new TextBlock { Text = stats.unsuccessful.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            stats.unsuccessful > 0 ? "ErrBrush" : null));
        _histStats.Children.Add(HubPageLook.SumRow(L("Đã gỡ", "Uninstalled"),
            new TextBlock { Text = stats.uninstalled.ToString(System.Globalization.CultureInfo.InvariantCulture) }));

        // With no jobs, a fixed explanation is shown; otherwise, for example 3 matches out of 12
        // jobs reads "3 of 12 entries match".
        _histStatus.Text = jobs.Count == 0
            ? L("Chưa có lượt cài / gỡ nào được ghi lại. Mỗi lượt cài, cập nhật, cài lại, "
                + "gỡ qua cửa sổ này sẽ hiện ở đây (giữ 200 lượt gần nhất).",
                "No installs or uninstalls recorded yet. Every install, update, reinstall and "
                + "uninstall from this window shows up here (the latest 200 are kept).")
            : L($"{shown.Count} / {jobs.Count} lượt khớp bộ lọc · mới nhất ở trên · "
                + $"đọc lúc {DateTime.Now:HH:mm}",
                $"{shown.Count} of {jobs.Count} entries match · newest first · read at "
                + $"{DateTime.Now:HH:mm}");

        _histList.Children.Clear();
        var query = _query.Text.Trim();
        // The no-match row appears only when jobs exist, nothing is shown and the search box has
        // text; an empty result caused only by the chips gets no such row.
        if (shown.Count == 0 && jobs.Count > 0 && query.Length > 0)
            _histList.Children.Add(HistoryNoMatch(query));
        foreach (var (day, group) in InstallHistoryLogic.GroupByDay(shown))
        {
            var dayHead = new TextBlock
            {
                Text = DayCap(day), FontSize = 12.5, FontWeight = FontWeights.Bold,
                Margin = new Thickness(2, 14, 0, 8)
            };
            Muted(dayHead);
            _histList.Children.Add(dayHead);
            foreach (var j in group)
            {
                // FixedLater gets the whole finished list, not just the shown rows, so a later
                // success hidden by the filters still counts.
                _histList.Children.Add(HistoryRow(j,
                    InstallHistoryLogic.FixedLater(j, jobs)));
            }
        }
    }

    // Tìm ra nhưng không có lượt khớp → nói lịch sử CÓ dữ liệu, và để bấm 1 phát xoá lọc
    // (tìm không ra lượt vừa lỗi là cái bẫy lớn nhất của màn này).
    private FrameworkElement HistoryNoMatch(string q)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(2, 12, 0, 0)
        };
        row.Children.Add(new TextBlock
        {
            Text = L("Không có lượt nào khớp \"" + q + "\"", "No entries match \"" + q + "\""),
            FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center
        });
        var clear = new System.Windows.Controls.Button
        {
            Content = L("Xoá tìm kiếm", "Clear search"),
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(12, 0, 0, 0),
            FontSize = 12.5
        };
        clear.SetResourceReference(StyleProperty, "HubBtnSoft");
        // Clearing the search also stops the pending search timer so a delayed search cannot run
        // after the text was emptied, then re-renders.
        clear.Click += (_, _) => { _query.Text = ""; _searchTimer.Stop(); Render(); };
        row.Children.Add(clear);
        return row;
    }

    // nhãn nhóm ngày: "HÔM NAY · 13/08/2026"
    private static string DayCap(DateTime day)
    {
        var today = DateTime.Today;
        string d = day.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // The day is compared for equality with DateTime.Today, so it only matches when it carries
        // no time part; other days show just the formatted date.
        if (day == today) return L("HÔM NAY · " + d, "TODAY · " + d);
        if (day == today.AddDays(-1)) return L("HÔM QUA · " + d, "YESTERDAY · " + d);
        return d;
    }

    // Gỡ một gói từ trang lịch sử: tạm chỉ chọn gói đó, hỏi xác nhận, rồi trả lại lựa chọn cũ.
    private void UninstallFromHistory(AppItem item)
    {
        if (item == null || !item.IsInstalled) return;
        // The current selection is saved so it can be restored once the confirmation is over,
        // whatever ConfirmRemove does.
        var before = AllItems().Where(x => x.Selected).ToList();
        foreach (var x in AllItems()) x.Selected = false;
        item.Selected = true;
        try
        {
            // ConfirmRemove sees this item as the only selected one, so only it can be offered for
            // removal.
            ConfirmRemove();
        }
        finally
        {
            // Removing is true when, after ConfirmRemove, the item is marked Remove and is no
            // longer selected; in that case its selection is left as ConfirmRemove set it, while
            // every other item gets its old selection back.
            bool removing = item.Remove && !item.Selected;
            foreach (var x in AllItems())
            {
                if (!ReferenceEquals(x, item) || !removing)
                    x.Selected = before.Contains(x);
            }
            RenderStates();
            // The history is repainted only while the history page is the current view.
            if (IsHistory) PaintHistory();
        }
    }

}
