/*
 * Loads hardware information in two phases and renders it into the main window's pages. LoadAsync
 * runs the quick collection on a worker thread while it animates the progress overlay, stores the
 * rows in _all and fills _pageCache. It then shows the current page and hands the collector to
 * FinishRestAsync, which loads the background sections and renders the page again. ShowPageAsync
 * either switches to a dedicated panel (partition, sensors, battery test) or binds the shared grid
 * through BindGrid. _loading and the refresh button are released only when the whole load ends,
 * and _showGen lets a newer page switch abandon an older one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SysInfoWpf.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Views;

namespace SysInfoWpf;

// MainWindow - load/collect and page render.


public partial class MainWindow
{
    #region Load & Render

    private async Task LoadAsync()
    {
        // Re-entry guard: a refresh clicked while a load (including its background phase) is still
        // running is ignored.
        if (_loading) return;
        _loading = true;
        // The full overlay is shown only on the first load; later refreshes keep the current page
        // visible behind the status text.
        bool showOverlay = !_firstLoadDone;
        BtnRefresh.IsEnabled = false;
        TxtStatus.Text = LanguageManager.Translate("Đang thu thập thông tin phần cứng...");
        ShowOverlay(showOverlay);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Collector? collector = null;
        try
        {
            var prog = new Progress<(int done, int total)>(u =>
            {
                // Maps collector progress into the 40–90 band: before any section is done it
                // reports 40, otherwise 40 + 50·done/total, e.g. 3 of 6 gives 65; Math.Max keeps a
                // zero total from dividing by zero.
                var f = u.done <= 0 ? 40.0 : 40.0 + 50.0 * u.done / Math.Max(1, u.total);
                SetProgress(f);
            });
            BatteryService.InvalidateCache();
            // Storage signature and the first collection phase run on a thread-pool thread; the
            // cast is needed because Progress<T> implements Report only explicitly through
            // IProgress<T>.
            var beginTask = Task.Run(() => {
                _storageSignature = DeviceWatcherService.ComputeStorageSignature();
                return Collector.Begin((d, t) => ((IProgress<(int, int)>)prog).Report((d, t)));
            });
            var init = App.Sensors.InitTask;
            // Waits at most 1.5 s while neither sensor init nor the collector has finished, easing
            // the bar toward 24: after 0.5 s it shows about 4.4, and at 1.5 s about 10.8; each
            // pass waits at most 120 ms.
            while (!init.IsCompleted && !beginTask.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(1.5))
            {
                double g = clock.Elapsed.TotalSeconds;
                SetProgress(24.0 * (1 - Math.Exp(-g / 2.5)), StepDriver);
                await Task.WhenAny(init, beginTask, Task.Delay(120));
            }
            SetProgress(70, StepCpuBoard);
            // If Begin threw, the exception surfaces here and the catch below leaves collector
            // null.
            collector = await beginTask;
            _all = collector.Rows.ToList();
            // The cache is cleared and refilled from the new rows so no page keeps rows or a
            // grouped view from the previous scan.
            _pageCache.Clear();
            foreach (var kv in PrewarmPages(_all)) _pageCache[kv.Key] = kv.Value;
            UpdateServiceTagBadge();
            var w = System.Diagnostics.Stopwatch.StartNew();
            // Gives the sensor service up to 800 ms to publish its first readings, moving the bar
            // from 90 to 98, e.g. 400 ms shows 94.
            while (App.Sensors.Latest.Length == 0 && w.ElapsedMilliseconds < 800)
            {
                SetProgress(90 + 8.0 * Math.Min(1.0, w.ElapsedMilliseconds / 800.0), StepSensors);
                await Task.Delay(80);
            }
            SetProgress(98, StepSensors);
        }
        catch (Exception ex)
        {
            // On failure the error is logged and reported in the status bar, but the method
            // continues so the page still renders whatever _all holds.
            Diag.Log("MainWindow", "Error", "Thu thập thất bại: " + Diag.Reason(ex), ex);
            TxtStatus.Text = LanguageManager.Translate("Lỗi khi thu thập - xem mục Kiểm tra lỗi");
        }
        // Set even after a failure, so later refreshes never show the blocking overlay again.
        _firstLoadDone = true;
        // Render errors are only logged so the overlay is always hidden afterwards.
        try { await ShowPageAsync(_page); } catch (Exception ex) { Diag.Silent("MainWindow.ShowPageFast", ex); }
        await HideOverlayAsync();
        UpdateQuickSpecs(_page == "sum");
        // When a collector exists, FinishRestAsync releases _loading and the button in its finally
        // block; otherwise they are released right here.
        if (collector != null)
            _ = FinishRestAsync(collector);
        else
        {
            _loading = false;
            BtnRefresh.IsEnabled = true;
        }
        _ = RunSelfHealAsync(0);
        _ = AskAreaConsentAsync();
    }

    private async Task FinishRestAsync(Collector collector)
    {
        try
        {
            // total comes from the background section list; done is only changed inside the
            // dispatcher callback, so it is touched solely on the UI thread.
            int total = Collector.BackgroundSectionNames.Length;
            int done = 0;
            // FinishRest runs on a worker thread and calls back once per section name; BeginInvoke
            // posts each status update without blocking the worker.
            var rows = await Task.Run(() => collector.FinishRest(name =>
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    done++;
                    var section = LanguageManager.Translate(name);
                    TxtStatus.Text = L($"Đang nạp ngầm ({done}/{total}): {section}…", $"Loading in background ({done}/{total}): {section}…");
                }))));
            // The full row set replaces the quick one, the cache is rebuilt, and the current page
            // is rendered again with the complete data.
            _all = rows.ToList();
            _pageCache.Clear();
            foreach (var kv in PrewarmPages(_all)) _pageCache[kv.Key] = kv.Value;
            await ShowPageAsync(_page);
            UpdateQuickSpecs(_page == "sum");
            TxtStatus.Text = LanguageManager.Translate($"Đã tải {_all.Count} thuộc tính lúc {DateTime.Now:HH:mm:ss}");
        }
        catch (Exception ex) { Diag.Log("MainWindow", "Error", "Nạp ngầm lỗi: " + Diag.Reason(ex), ex); }
        finally { _loading = false; BtnRefresh.IsEnabled = true; }
    }

    private void ShowPage(string key)
    {
        // The detail host is closed before switching; the page switch itself is fire-and-forget
        // and guarded by _showGen.
        ValrolioDetailHost.Close();
        _ = ShowPageAsync(key);
    }
    /// <summary>
    /// The glance panel belongs only to the sum and dmi pages and is hidden whenever search text is
    /// present; TxtSearch may still be null during startup.
    /// </summary>
    private bool ShouldShowGlance() => (_page == "sum" || _page == "dmi") && (TxtSearch == null || TxtSearch.Text.Trim().Length == 0);
    public void OpenPartitionPage() => ShowPage("part");
    // Pre-build all row collections + group headers off the UI thread right after a scan, so the first
    // click on every tab is instant (no visible flicker). Rows here are freshly built, so it is safe to
    // share them with the per-page cache.
    private static Dictionary<string, PageCacheEntry> PrewarmPages(List<InfoRow> all)
    {
        // One cache entry per page key; rows whose page is null or starts with "_" are left out.
        // View stays null until BindGrid creates and stores it on first display.
        var byPage = new Dictionary<string, PageCacheEntry>();
        foreach (var g in all.Where(r => r.Page != null && !r.Page.StartsWith("_")).GroupBy(r => r.Page))
        {
            var rows = g.ToList();
            AssignGroupIcons(rows);
            byPage[g.Key] = new PageCacheEntry { Rows = rows };
        }
        return byPage;
    }
    private static PageCacheEntry BuildEntry(List<InfoRow> all, string key)
    {
        // Used when a key has no prewarmed entry; unlike PrewarmPages it does not exclude "_"
        // pages, so any requested key can be built.
        var rows = all.Where(r => r.Page == key).ToList();
        AssignGroupIcons(rows);
        return new PageCacheEntry { Rows = rows };
    }
    private static List<InfoRow> SearchRows(List<InfoRow> all, string q, Dictionary<string, string> titles)
    {
        // A row matches when the query is found in its field, value or section. Each match is
        // cloned with the section prefixed by its page title, e.g. page "cpu" titled "CPU" and
        // section "Cache" becomes "CPU  ›  Cache", so results from different pages group
        // separately.
        var rows = all.Where(r => r.Page != null && !r.Page.StartsWith("_") &&
            (Has(r.Field, q) || Has(r.Value, q) || Has(r.Section, q)))
            .Select(r => r.CloneWithSection((titles.TryGetValue(r.Page, out var tt) ? tt : r.Page) + "  ›  " + r.Section)).ToList();
        AssignGroupIcons(rows);
        return rows;
    }

    private static void AssignGroupIcons(List<InfoRow> rows)
    {
        // Each section gets a single icon, chosen by GroupIcon from the section name and its first
        // row's icon, and it is written to every row so the group header can bind to any of them.
        foreach (var sec in rows.GroupBy(r => r.Section))
        {
            string icon = GroupIcon(sec.Key, sec.First().Icon);
            foreach (var r in sec) r.SectionIcon = icon;
        }
    }
    private void SetHeaderCompact(bool compact)
    {
        // Compact mode, used by the sensors and battery test pages, shrinks margins, icon and
        // title and hides the subtitle; it then updates the battery buttons and workspace height.
        WorkspaceGrid.Margin = compact ? new Thickness(18, 8, 18, 8) : new Thickness(18, 14, 18, 12);
        HdrGrid.Margin = compact ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 0, 14);
        HdrIconBox.Width = HdrIconBox.Height = compact ? 30 : 48;
        HdrIconBox.Margin = compact ? new Thickness(0, 0, 10, 0) : new Thickness(0, 0, 14, 0);
        HdrIcon.Width = HdrIcon.Height = compact ? 18 : 28;
        TxtTitle.FontSize = compact ? 16 : 20;
        TxtSubtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        UpdateBatHeaderButtons(_page);
        QueueWorkspaceHeight();
    }
    private void UpdateBatHeaderButtons(string pageKey)
    {
        // Battery header buttons show on both battery pages; the Windows report button shows only
        // on the battery test page.
        bool pwr = pageKey == "pwr" || pageKey == "pwrtest";
        bool pwrtest = pageKey == "pwrtest";
        if (BatHdrButtons != null) BatHdrButtons.Visibility = pwr ? Visibility.Visible : Visibility.Collapsed;
        if (BtnHdrBatSaver != null) BtnHdrBatSaver.Visibility = pwr ? Visibility.Visible : Visibility.Collapsed;
        if (BtnHdrWinReport != null) BtnHdrWinReport.Visibility = pwrtest ? Visibility.Visible : Visibility.Collapsed;
    }
    private void ApplyBatHeaderTexts()
    {
        if (TxtHdrBatSaver != null) TxtHdrBatSaver.Text = Tr("bt.saverBtn");
        TxtHdrWinReport.Text = Tr("bt.reportWin");
    }
    public void OpenBatterySaverPopup()
    {
        try
        {
            BatterySaverWindow.Open(this);
            // Battery data is refreshed immediately after the popup opens; errors from either step
            // are only logged.
            _ = RefreshBatteryAsync(true);
        }
        catch (Exception ex) { Diag.Silent("MainWindow.OpenBatterySaverPopup", ex); }
    }
    private void BtnHdrBatSaver_Click(object sender, System.Windows.RoutedEventArgs e) => OpenBatterySaverPopup();
    private async void BtnHdrWinReport_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Disabled during report generation so it cannot be started twice; finally re-enables it
        // even after a failure.
        BtnHdrWinReport.IsEnabled = false;
        try { await BatteryTestPage.OpenWindowsReportAsync(); }
        catch (Exception ex)
        {
            Diag.Silent("MainWindow.WinReport", ex);
            try { TxtStatus.Text = "Không tạo được báo cáo pin Windows (cần quyền ghi / máy có pin)."; }
            catch { }
        }
        finally { BtnHdrWinReport.IsEnabled = true; }
    }
    /// <summary>
    /// Zero or negative counts give empty text, so the pill shows nothing instead of a zero.
    /// </summary>
    private static string SensorCountText(int n) => n <= 0 ? "" : L($"{n} cảm biến", $"{n} sensors");
    private async Task ShowPageAsync(string key)
    {
        // "pwrsaver" is not a page of its own: it makes sure a battery page is shown and then
        // opens the saver popup.
        if (key == "pwrsaver")
        {
            if (_page != "pwr" && _page != "pwrtest") await ShowPageAsync("pwr");
            OpenBatterySaverPopup();
            return;
        }
        UiStallWatch.Mark("Mở trang " + key);
        // "stogrp" is an alias for the storage page; both "sto" and "part" show the storage tab
        // strip.
        if (key == "stogrp") key = "sto";
        bool isSto = key == "sto" || key == "part";
        StoTabs.Visibility = isSto ? Visibility.Visible : Visibility.Collapsed;
        if (isSto)
        {
            BuildStoTabs(key == "part" ? "part" : _stoBench ? "bench" : "info");
            if (key == "sto") Models.DiskViewModel.BenchTab = _stoBench;
        }
        // Each call takes a new generation number; after each await, a mismatch means a newer
        // switch started and this one stops.
        int gen = ++_showGen;
        if (key != _page) AppTelemetryService.TrackFeature("page." + key);
        _page = key;
        try
        {
            string q = TxtSearch.Text.Trim();
            bool searching = q.Length > 0;
            // The partition, sensors and battery test panels replace the grid only when no search
            // is active; a search always falls through to the grid.
            if (key == "part" && !searching)
            {
                BatteryTestPage.Visibility = Visibility.Collapsed;
                if (SensorsPage.Visibility == Visibility.Visible) SensorsPage.Stop();
                SensorsPage.Visibility = Visibility.Collapsed;
                PartitionPage.Visibility = Visibility.Visible;
                // Subscribed only once, guarded by the flag, so repeated visits do not stack
                // handlers; a bench request switches to the storage page with the bench tab.
                if (!_partBenchHooked) { _partBenchHooked = true; PartitionPage.BenchRequested += () => 
                    
            { _stoBench = true; _ = ShowPageAsync("sto"); } 
        ; }
                SetHeaderCompact(false);
                BatHdrButtons.Visibility = Visibility.Collapsed;
                InfoCard.Visibility = Visibility.Collapsed;
                StorageScroll.Visibility = Visibility.Collapsed;
                GpuScroll.Visibility = Visibility.Collapsed;
                GlancePanel.Visibility = Visibility.Collapsed;
                QuickSpecsCard.Visibility = Visibility.Collapsed;
                PageHeroCard.Visibility = Visibility.Collapsed;
                _heroTimer?.Stop();
                _qsWanted = false;
                HdrIcon.Source = Icons.Get("disk");
                TxtTitle.Text = Tr("nav.sto");
                TxtSubtitle.Text = Tr("desc.sto");
                TxtCount.Text = "";
                CountPill.Visibility = Visibility.Collapsed;
                _liveRows = new List<InfoRow>();
                SetSensorsFast(false);
                PartitionPage.Start(false);
                if (LanguageManager.IsEnglish) ToolsI18n.ApplyIn(PartitionPage);
                return;
            }
            // Leaving the partition panel restores the grid card, count pill and normal header.
            if (PartitionPage.Visibility == Visibility.Visible)
            {
                PartitionPage.Visibility = Visibility.Collapsed;
                CountPill.Visibility = Visibility.Visible;
                SetHeaderCompact(false);
                BatHdrButtons.Visibility = Visibility.Collapsed;
                InfoCard.Visibility = Visibility.Visible;
                GlancePanel.Visibility = ShouldShowGlance() ? Visibility.Visible : Visibility.Collapsed;
            }
            if (key == "sens" && !searching)
            {
                BatteryTestPage.Visibility = Visibility.Collapsed;
                PartitionPage.Visibility = Visibility.Collapsed;
                SensorsPage.Visibility = Visibility.Visible;
                SetHeaderCompact(true);
                InfoCard.Visibility = Visibility.Collapsed;
                StorageScroll.Visibility = Visibility.Collapsed;
                GpuScroll.Visibility = Visibility.Collapsed;
                GlancePanel.Visibility = Visibility.Collapsed;
                QuickSpecsCard.Visibility = Visibility.Collapsed;
                PageHeroCard.Visibility = Visibility.Collapsed;
                _heroTimer?.Stop();
                _qsWanted = false;
                HdrIcon.Source = Icons.Get("temp");
                TxtTitle.Text = _titles.TryGetValue(key, out var ta) ? ta : key;
                TxtSubtitle.Text = _descs.TryGetValue(key, out var da) ? da : "";
                // Hooked once; the count pill is updated only while the sensors page is still
                // current and the search box is empty.
                if (!_sensCountHooked) { _sensCountHooked = true; SensorsPage.CountChanged += n => 
                    
            { 
                        if (_page == "sens" && TxtSearch.Text.Trim().Length == 0) { CountPill.Visibility = Visibility.Visible; TxtCount.Text = SensorCountText(n); }
                        UpdateSensorsPageSummary(SensorsPage.CurrentRows);
                    } 
        ; }
                CountPill.Visibility = Visibility.Visible;
                TxtCount.Text = SensorCountText(SensorsPage.SensorCount);
                _liveRows = new List<InfoRow>();
                SetSensorsFast(false);
                SensorsPage.Start();
                if (LanguageManager.IsEnglish) ToolsI18n.ApplyIn(SensorsPage);
                return;
            }
            // Leaving the sensors page stops its updates before the grid is shown again.
            if (SensorsPage.Visibility == Visibility.Visible) { SensorsPage.Stop(); SensorsPage.Visibility = Visibility.Collapsed; SetHeaderCompact(false); InfoCard.Visibility = Visibility.Visible; GlancePanel.Visibility = ShouldShowGlance() ? Visibility.Visible : Visibility.Collapsed; SetSensorsFast(false); }
            if (key == "pwrtest" && !searching)
            {
                BatteryTestPage.Visibility = Visibility.Visible;
                SetHeaderCompact(true);
                InfoCard.Visibility = Visibility.Collapsed;
                StorageScroll.Visibility = Visibility.Collapsed;
                GpuScroll.Visibility = Visibility.Collapsed;
                GlancePanel.Visibility = Visibility.Collapsed;
                QuickSpecsCard.Visibility = Visibility.Collapsed;
                PageHeroCard.Visibility = Visibility.Collapsed;
                _heroTimer?.Stop();
                _qsWanted = false;
                HdrIcon.Source = Icons.Get(_icons.TryGetValue(key, out var bi) ? bi : "info");
                TxtTitle.Text = _titles.TryGetValue(key, out var bt) ? bt : key;
                TxtSubtitle.Text = _descs.TryGetValue(key, out var bd) ? bd : "";
                TxtCount.Text = "";
                CountPill.Visibility = Visibility.Collapsed;
                _liveRows = new List<InfoRow>();
                // The battery test page polls battery data every 3 seconds.
                _batTimer.Interval = System.TimeSpan.FromSeconds(3);
                SetSensorsFast(false);
                return;
            }
            if (BatteryTestPage.Visibility == Visibility.Visible) { BatteryTestPage.Visibility = Visibility.Collapsed; CountPill.Visibility = Visibility.Visible; SetHeaderCompact(false); InfoCard.Visibility = Visibility.Visible; GlancePanel.Visibility = ShouldShowGlance() ? Visibility.Visible : Visibility.Collapsed; }
            UpdateBatHeaderButtons(key);
            string icon = searching ? "search" : (_icons.TryGetValue(key, out var ic) ? ic : "info");
            HdrIcon.Source = Icons.Get(icon);
            TxtSubtitle.Text = searching ? Tr("desc.search") : (_descs.TryGetValue(key, out var d) ? d : "");
            if (!searching) TxtTitle.Text = key == "diag" ? Tr("nav.diag") : (_titles.TryGetValue(key, out var tt2) ? tt2 : key);
            // Yields at Background priority so the new header renders before the rows are built; a
            // newer switch may have started meanwhile.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            if (gen != _showGen) return;
            // _all and _titles are captured so worker code uses one consistent snapshot even if a
            // reload replaces _all.
            PageCacheEntry? entry = null; var all = _all; var titles = _titles;
            List<InfoRow> rows;
            string title;
            if (searching)
            {
                rows = await Task.Run(() => SearchRows(all, q, titles));
                title = LanguageManager.T(rows.Count == 1 ? "hdr.searchresult.1" : "hdr.searchresult", q, rows.Count);
            }
            else if (key == "diag")
            {
                rows = DiagRows(); AssignGroupIcons(rows); title = Tr("nav.diag");
            }
            else if (!_pageCache.TryGetValue(key, out entry))
            {
                var filled = await Task.Run(() => BuildEntry(all, key));
                // The result is dropped if a newer switch started or a reload replaced _all; the
                // second lookup keeps any entry stored in the meantime, so its grouped view is
                // reused.
                if (gen != _showGen || !ReferenceEquals(all, _all)) return;
                if (!_pageCache.TryGetValue(key, out entry)) _pageCache[key] = entry = filled;
                rows = entry.Rows; title = _titles.TryGetValue(key, out var tt3) ? tt3 : key;
            }
            else { rows = entry.Rows; title = _titles.TryGetValue(key, out var tt4) ? tt4 : key; }
            if (gen != _showGen) return;
            var perf = System.Diagnostics.Stopwatch.StartNew();
            var slow = new List<string>();
            // Records only steps slower than 50 ms, e.g. "BindGrid 120ms", and restarts the timer
            // so each step is measured on its own.
            void Mark(string step)
            {
                long ms = perf.ElapsedMilliseconds;
                if (ms > 50) slow.Add($"{step} {ms}ms");
                perf.Restart();
            }
            TxtTitle.Text = title;
            TxtCount.Text = LanguageManager.T(rows.Count == 1 ? "hdr.props.1" : "hdr.props", rows.Count);
            _liveRows = rows.Where(r => r.Live != null).ToList();
            RefreshLive();
            Mark("RefreshLive");
            // Fast sensor polling is turned on only for live rows that are not light, and only
            // while the window is visible and not minimized.
            SetSensorsFast(_liveRows.Any(r => !r.LiveLight) && WindowState != WindowState.Minimized && IsVisible);
            Mark("Sensors.SetActive");
            // The battery timer runs every second on the power page and every 3 seconds elsewhere.
            _batTimer.Interval = (key == "pwr" && !searching) ? System.TimeSpan.FromSeconds(1) : System.TimeSpan.FromSeconds(3);
            if (_liveRows.Any(r => r.LiveLight)) _ = RefreshBatteryAsync(true);
            BindGrid(rows, entry);
            Mark("BindGrid");
            ShowStorageView(key == "sto" && !searching);
            ShowGpuView(key == "gpu" && !searching);
            ShowRamView(key == "ram" && !searching);
            Mark("Sto/Gpu/RamView");
            GlancePanel.Visibility = !searching && (key == "sum" || key == "dmi") ? Visibility.Visible : Visibility.Collapsed;
            UpdateQuickSpecs(key == "sum" && !searching);
            Mark("Glance+QuickSpecs");
            ShowPageHero(key, rows, !searching);
            if (LanguageManager.IsEnglish) ToolsI18n.ApplyIn(this);
            Mark("PageHero");
            // Waiting until Loaded priority lets layout and render finish, so the last Mark
            // measures them.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            Mark("Layout+Render");
            if (slow.Count > 0) Diag.Log("Perf", "Info", $"Mở trang {key} chậm: " + string.Join(", ", slow));
        }
        catch (Exception ex) { Diag.Log("MainWindow", "Error", $"Chuyển trang '{key}' lỗi: " + Diag.Reason(ex), ex); }
    }
    // Reuse a cached ListCollectionView for the page (already grouped) instead of rebuilding 100+ group
    // headers every time you click a tab — that per-click rebuild was the visible flicker.
    private void BindGrid(List<InfoRow> rows, PageCacheEntry? entry)
    {
        // A cached page reuses its grouped view; search and diag rows pass no entry, so they get a
        // new view each time. The view is reassigned only when it differs, so the grid is not
        // reset when it is already bound.
        var view = entry?.View;
        if (view == null)
        {
            view = new ListCollectionView(rows);
            view.GroupDescriptions.Add(new PropertyGroupDescription("Section"));
            if (entry != null) entry.View = view;
        }
        if (!ReferenceEquals(InfoGrid.ItemsSource, view)) InfoGrid.ItemsSource = view;
    }
    #endregion
}
