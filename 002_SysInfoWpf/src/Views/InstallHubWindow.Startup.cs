using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter.Install;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SysInfoWpf.Services.Ai;
using SysInfoWpf.Services.AiSearch;
using System.Windows.Controls;
using System.Windows.Data;        // IMultiValueConverter
using System.Windows.Media.Effects; // DropShadowEffect
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Wpf.Ui.Controls;

using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Trust;
using SysInfoWpf.Services.SoftwareCenter.Inventory;

namespace SysInfoWpf.Views
{
    /// <summary>
    /// Trung tâm phần mềm kiểu Microsoft Store: chọn nhiều app → nhấn Cài là xong.
    /// Cài bằng winget với quyền của Windows, tải thẳng từ nơi nhà phát hành đã phát
    /// hành, winget tự kiểm mã băm trước khi cài.
    /// </summary>
    internal sealed partial class InstallHubWindow : Window
    {
        /// <summary>Thời gian từng bước lúc mở Cửa hàng phần mềm.</summary>
        internal HubStartTiming StartTiming => _startTiming;

        /// <summary>Ghi lại một mốc thời gian mở Cửa hàng phần mềm.</summary>
        private void LogStartTiming(string end)
        {
            // The summary logged is cumulative, so each mark repeats all earlier steps.
            _startTiming.Mark(end);
            Diag.Log("InstallHub.start", "Info", "timing " + _startTiming.Summary());
        }

        /// <summary>Bọc toàn bộ khởi động: bắt từng exception, vào nhánh lỗi thay vì chết trong im lặng.
        /// Mọi await nằm trong try → không mất exception.</summary>
        private async System.Threading.Tasks.Task StartSafeAsync(bool force = false)
        {
            try { await StartAsync(force); }
            catch (Exception ex)
            {
                Diag.Log("InstallHub", "Error", "start", ex);
                // All three flags are cleared so LoadBlocks turns false and the window shows the
                // error instead of staying on the spinner.
                _loading = false; _cachedReady = false; _wingetChecking = false;
                SetWingetInfo(L("Không đọc được danh sách phần mềm — bấm Thử lại.",
                    "Could not read the app list — press Try again."));
                Render();
            }
        }

        /// <summary>Cập nhật tooltip của thẻ winget: dòng trạng thái + dòng kỹ thuật (nếu có).</summary>
        private void SetWingetInfo(string text, string tech = null)
        {
            // A null tech keeps the previous technical line. Pass a string to replace it.
            if (tech != null) _wingetTech = tech;
            if (_wingetCard != null)
                _wingetCard.ToolTip = _wingetTech.Length > 0 ? text + "\n" + _wingetTech : text;
        }

        /// <summary>
        /// Các app nổi bật còn chọn được: hợp máy, chưa chọn, chưa cài hoặc có bản cập nhật.
        /// </summary>
        private List<AppItem> PopularPick() =>
            _apps.Where(a => a.Package?.Popular == true
                && !a.HwMismatch && a.Selectable && !a.Selected
                && (!a.IsInstalled || a.HasUpdate)).ToList();

        /// <summary>Giới hạn cỡ Cửa hàng phần mềm theo vùng làm việc của màn hình.</summary>
        internal void FitWorkArea(double waWidth, double waHeight)
        {
            // Each size keeps a 24 px margin inside the work area. For a 1366×728 area: Width
            // 1180, Height 704, MinWidth 760, MinHeight 500.
            Width = Math.Min(1180, waWidth - 24);
            Height = Math.Min(780, waHeight - 24);
            MinWidth = Math.Min(760, waWidth - 24);
            MinHeight = Math.Min(500, waHeight - 24);
        }

        /// <summary>Nhận danh sách app mới, tái dùng AppItem theo Winget ID — giữ nguyên trạng thái.</summary>
        /// <remarks>
        /// Quyết định tái dùng theo ID:
        ///   - Có trong danh mục + InFlight(old) → giữ nguyên (old).
        ///   - Có trong danh mục + !InFlight(old) → tái dùng (old) hoặc tạo mới, cập nhật field, bỏ card.
        ///   - Không trong danh mục nhưng InFlight(old) → giữ (cài/gỡ dở dang).
        ///   - Không trong danh mục + !InFlight(old) → bỏ, bỏ chọn.
        /// </remarks>
        private void SetCatalog(IEnumerable<CatalogApp> catalog)
        {
            // Chỉ lấy mục có Revision > 0.
            var src = catalog.Where(c => c.Revision > 0).ToList();
            var hidden = LinkHealthService.HiddenApps(src);
            // Distinct is needed because an item with an update sits in both _apps and _updates.
            var news = _apps.Concat(_updates).Distinct().ToList();

            // Reuse returns one slot per catalogue ID, in src order, so reuse[i] belongs to
            // src[i]. A null slot means no existing item has that ID.
            var reuse = HubDecisionLogic.Reuse(src.Select(c => c.Id).ToList(), news, x => x.Id);
            var kept = new List<AppItem>(src.Count);
            for (int i = 0; i < src.Count; i++)
            {
                CatalogApp c = src[i];
                AppItem item = reuse[i];
                // An item that is installing, uninstalling, queued or running is kept as it is.
                // Overwriting its fields or card mid-job would detach the job from what the user
                // sees.
                if (item != null && InFlight(item)) { kept.Add(item); continue; }
                if (item == null) item = new AppItem();
                // Link hỏng (bị ẩn) → tạm dừng app.
                item.Paused = hidden.Contains(c);
                item.Catalog = c;
                item.Id = c.Id;
                item.Name = L(c.NameVi.Length > 0 ? c.NameVi : c.Name, c.Name);
                item.Site = c.Site;
                item.CategoryKey = c.CategoryKey.Length > 0 ? c.CategoryKey : c.CategoryVi;
                item.CategoryVi = c.CategoryVi; item.CategoryEn = c.CategoryEn;
                item.Package = HubListLogic.PackageFor(c, _catalogModel);
                // Clearing the card and icon flag makes the next render build a fresh card and
                // reload the icon for the updated data.
                item.Card = null; item.IconLoaded = false;
                kept.Add(item);
            }
            var keptSet = new HashSet<AppItem>(kept);
            // In-flight items that dropped out of the catalogue are appended so a running install
            // or uninstall stays visible until it ends.
            kept.AddRange(news.Where(x => !keptSet.Contains(x) && InFlight(x)));
            _apps.Clear(); _apps.AddRange(kept);
            _installStale = true; _selRows.Clear();

            var live = new HashSet<AppItem>(kept);
            // _updates may only hold items still in _apps. Otherwise the update list would show
            // cards the catalogue no longer has.
            _updates = _updates.Where(live.Contains).ToList();
            foreach (var dropped in news.Where(x => !live.Contains(x)))
                dropped.Selected = false;
            if (_detailFor != null && !live.Contains(_detailFor)) _detailFor = null;
            // Resetting both signatures makes the next comparison see the selection and notice as
            // changed.
            _selSig = "\u0001"; _noticeSig = null;
        }

        private bool InFlight(AppItem a) =>
            a.State is ItemState.Installing or ItemState.Uninstalling
            || _queue.Contains(a) || ReferenceEquals(a, _running);

        /// <summary>Đang tải và chưa có bản cache dùng được để hiện.</summary>
        private bool LoadBlocks => _loading && !_cachedReady;
        private async Task<(bool ok, string ver)> CheckWingetAsync()
        {
            string ver = "";
            // The lambda writes the outer ver. It is read only after the await, so the value is
            // set by then.
            bool ok = await Task.Run(() => AppCenterService.IsAvailable(out ver));
            if (!ok)
            {
                SetWingetInfo(L("Đang bật công cụ cài có sẵn của Windows…",
                                    "Turning on the built-in Windows install tool…"),
                              L("winget chưa đăng ký - đang thử đăng ký App Installer (thiếu Windows App Runtime thì tải bản chính thức của Microsoft, có thể mất vài phút).",
                                    "winget not registered - trying to register App Installer (if Windows App Runtime is missing, the official Microsoft package is downloaded; this can take a few minutes)."));
                // IsAvailable is called only if TryRegister succeeded, so ver stays as before on a
                // failed register.
                ok = await Task.Run(() => AppCenterService.TryRegister() && AppCenterService.IsAvailable(out ver));
            }
            // Cleared before the bootstrap step, so success from the register step leaves no error
            // from an earlier start.
            _wingetBootstrapError = "";     // xoá lỗi của lần trước
            if (!ok)
            {
                SetWingetInfo(L("Đang tự cài công cụ cài của Windows (App Installer) từ Microsoft…",
                                    "Installing the Windows install tool (App Installer) from Microsoft…"),
                              L("Tải App Installer 1.29.380 chính thức (~300 MB), kiểm mã băm + chữ ký Microsoft rồi cài. Có thể mất vài phút.",
                                    "Downloading official App Installer 1.29.380 (~300 MB), checking hash + Microsoft signature, then installing. This can take a few minutes."));
                var err = await Task.Run(AppCenterService.TryBootstrap);
                // An empty error string means the bootstrap succeeded. Only then is winget probed
                // again.
                ok = err.Length == 0
                     && await Task.Run(() => AppCenterService.IsAvailable(out ver));
                // Three outcomes: a bootstrap error, success with no error, or an install that
                // worked while winget still fails.
                _wingetBootstrapError = err.Length > 0 ? err
                    : ok ? "" : L("Đã cài App Installer nhưng winget chưa chạy được.",
                                  "App Installer was installed but winget does not run yet.");
            }
            // ver can come back null from the out parameter. The caller concatenates it into text.
            return (ok, ver ?? "");
        }

        private async Task StartAsync(bool force = false)
        {
            // Dọn việc dở dang từ lần trước ở nền.
            _ = Task.Run(delegate
            {
                try { SoftwareCenterService.CleanupStaleWork(); }
                catch (Exception ex) { Diag.Silent("InstallHub.cleanupWork", ex); }
            });

            // Reset trạng thái. Hiển thị loading trước mọi I/O.
            _loading = true;
            _cachedReady = false;
            _wingetChecking = true;
            SetWingetInfo(L("Đang kiểm tra công cụ cài của Windows…",
                              "Checking the Windows install tool…"));
            // The loading state is painted before any I/O, so the window is never blank while the
            // tasks start.
            Render();

            OpenNewPcIfRequested();
            if (force) CatalogSourcePicker.RequestUserRetry();

            // Khởi chạy song song TRƯỚC mọi thứ khác để khỏi chờ tuần tự.
            var catalogTask = Task.Run(() => SoftwareCenterService.LoadCatalogAsync(force));
            // Làm mới danh sách link hỏng ở nền.
            var healthTask = Task.Run(LinkHealthService.RefreshAsync);
            // Hâm nóng quét phần mềm đã cài ở nền.
            _ = Task.Run(WarmInstalledScan);
            AcceptInstalledFingerprintInBackground();
            // Kiểm tra/bật winget song song.
            _startTiming.Mark("tasksStarted");
            // Called without Task.Run: its SetWingetInfo calls touch the card and must resume on
            // the UI thread. Its own slow parts run in Task.Run.
            var wingetTask = CheckWingetAsync();

            CatalogLoadResult shown = null;

            // Trải cache cũ nếu catalog chưa xong.
            if (!catalogTask.IsCompleted)
            {
                // Đọc cache ở nền để không chặn luồng UI.
                CatalogLoadResult cached;
                using (_startTiming.Step("cacheLoad"))
                    cached = await Task.Run(SoftwareCenterService.LoadCachedCatalog);
                // The cache is shown only if its signature checks out and the network load has not
                // finished meanwhile. This avoids painting an older list over a newer one.
                if ((cached.Trust?.Ok ?? false) && !catalogTask.IsCompleted)
                {
                    using (_startTiming.Step("showCatalog")) ShowCatalog(cached.Trust.Catalog);
                    shown = cached; _shownResult = cached;
                    using (_startTiming.Step("render")) Render();
                    _startTiming.Mark("cardsShown");          // hiển thị kể từ khi mở

                    // Đọc nhãn Đã cài từ registry (chưa có winget list).
                    using (_startTiming.Step("registryScan"))
                        await ReadInstalledAsync(AllItems(),
                            new Dictionary<string, WingetRow>(), new Dictionary<string, WingetRow>());
                    _inventoryAvailable = true;

                    // The cache lifts the loading block only while it has not expired. An expired
                    // cache stays visible but still blocks.
                    _cachedReady = HubDecisionLogic.CachedUsable(true, cached.Trust.Catalog.ExpiresAt,
                        ApiSigner.UnixNow());
                    SetWingetInfo(L("Đang tìm bản danh mục mới nhất…", "Looking for the latest catalog…"));
                    Render();
                }
            }

            // Chờ danh mục từ mạng.
            CatalogLoadResult loaded;
            using (_startTiming.Step("catalogWait")) loaded = await catalogTask;
            // Labelled "cache" only when the online fetch failed and the cache was the fallback.
            _catalogSource = loaded.FromCache && loaded.OnlineError.Length > 0
                ? "cache" : SoftwareCenterService.LastSource;
            // Awaited before SetCatalog or ApplyHealth, because both depend on the refreshed
            // hidden-link list.
            await healthTask;

            // Chỉ thay danh sách khi bản mới cần thay bản đang hiện.
            if ((loaded.Trust?.Ok ?? false) && (shown == null
                || HubDecisionLogic.NeedsSwap(shown.Trust.Catalog.Revision, shown.Freshness, shown.Blocked,
                                            loaded.Trust.Catalog.Revision, loaded.Freshness, loaded.Blocked)))
            {
                // A swap discards any pending sync offer, so its bar is hidden.
                _shownResult = loaded; _syncPending = null;
                if (_syncBar != null) _syncBar.Visibility = Visibility.Collapsed;
                using (_startTiming.Step("showCatalogNew")) ShowCatalog(loaded.Trust.Catalog);
                using (_startTiming.Step("renderNew")) Render();
                // Keeps the first-shown time when the cached list was already painted.
                if (_startTiming.FirstAt("cardsShown") < 0) _startTiming.Mark("cardsShown");
                // Đọc lại nhãn Đã cài cho danh sách mới.
                using (_startTiming.Step("registryScanNew"))
                    await ReadInstalledAsync(AllItems(),
                        new Dictionary<string, WingetRow>(), new Dictionary<string, WingetRow>());
                _inventoryAvailable = true;
                _cachedReady = HubDecisionLogic.CachedUsable(true, loaded.Trust.Catalog.ExpiresAt,
                    ApiSigner.UnixNow());
                // SetCatalog may have cleared _detailFor. A surviving detail view is redrawn with
                // the new data.
                if (_detailFor != null) ShowDetail(_detailFor);
            }
            else ApplyHealth();

            // Render để hiển thị loading indicator; The UI waits for winget.
            Render();

            // Chờ winget để quyết được/bật nút cài. Đã xong sẵn thì await trả về liền.
            bool hasWinget = false; string ver = "";
            using (_startTiming.Step("wingetWait"))
                (hasWinget, ver) = await wingetTask;
            _wingetChecking = false;

            // Trạng thái winget đổi sau khi danh mục đã hiện → dựng lại để cập nhật nút Cài.
            if (hasWinget != _hasWinget)
            {
                _hasWinget = hasWinget;
                if (_usingSignedCatalog && _catalogModel != null)
                {
                    ShowCatalog(_catalogModel);
                    // Đọc lại nhãn Đã cài sau khi dựng lại danh sách.
                    await ReadInstalledAsync(AllItems(),
                        new Dictionary<string, WingetRow>(), new Dictionary<string, WingetRow>());
                    if (_detailFor != null) ShowDetail(_detailFor);
                }
            }

            if (!hasWinget)
            {
                // Máy thiếu winget: đọc nhãn "Đã cài" từ registry.
                await ReadInstalledAsync(AllItems(),
                    new Dictionary<string, WingetRow>(), new Dictionary<string, WingetRow>());
                _inventoryAvailable = true;
                _loading = false;
                // Without winget the flow ends here, so the cache flag is cleared like on the
                // normal path.
                _cachedReady = false;
                RecoverJobs();
                LoadPoliciesAsync();
                NewPcHubReady();
                SetWingetInfo(L("Máy thiếu công cụ cài của Windows (App Installer). Phần mềm tải thẳng từ nhà phát hành vẫn cài được.",
                                    "This PC is missing the Windows install tool (App Installer). Apps downloaded straight from the publisher can still be installed."),
                              _wingetBootstrapError.Length > 0 ? _wingetBootstrapError
                                  : L("Không tìm thấy winget (App Installer).",
                                        "winget (App Installer) not found."));
                BuildNav(); Render();
                LogStartTiming("done");
                return;
            }
            SetWingetInfo(L("Đang đọc phần mềm đã cài…", "Reading installed apps…"),
                              L("winget " + ver + " · tải từ nguồn của nhà phát hành, kiểm mã băm trước khi cài.",
                                "winget " + ver + " · downloads from each publisher's source and checks the hash before installing."));
            // Trạng thái cài của các món đang chọn đổi sau khi đọc winget list thì bỏ tick đồng ý.
            var before = InstallStateSig(Picked());
            using (_startTiming.Step("wingetList")) await RefreshInstalled();
            if (_agree.IsChecked == true && InstallStateSig(Picked()) != before)
                _agree.IsChecked = false;
            _loading = false;
            _cachedReady = false;
            RecoverJobs();
            LoadPoliciesAsync();
            NewPcHubReady();
            // Xoá thông điệp tạm sau khi winget đọc xong.
            SetWingetInfo(L("Phần mềm chính hãng, đã kiểm tra an toàn trước khi cài.",
                                "Genuine software, safety-checked before installing."));
            // Dựng lại nav theo catalog
            BuildNav();
            Render();
            // Installed items have their icons reloaded now that the installed data is read.
            foreach (var x in _apps.Where(x => x.Card != null && x.IsInstalled)) { x.IconLoaded = false; LoadIcon(x); }
            LogStartTiming("done");
        }

        /// <summary>Trạng thái từng món đang chọn. Dùng để biết lựa chọn cũ còn đúng không.</summary>
        private static string InstallStateSig(IEnumerable<AppItem> pick) =>
            string.Join("|", pick.Select(a => a.Id + ":"
                + (a.HasUpdate ? "u" : a.IsInstalled ? "i" : "n"))
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase));

        /// <summary>Sau khi gỡ: xoá thông tin cũ về phần mềm đã cài rồi quét lại nhãn.</summary>
        internal async Task RefreshAfterUninstallAsync()
        {
            AppIconFetcher.ResetInstalled();
            _detector.Invalidate();
            AcceptInstalledFingerprintInBackground();
            // Caches are invalidated before the guard, so they are cleared even when a rescan is
            // skipped. The flag stops overlapping rescans.
            if (_afterUninstallBusy || _loading || _apps.Count == 0) return;
            _afterUninstallBusy = true;
            try
            {
                if (_hasWinget)
                {
                    await RefreshInstalled();
                }
                else
                {
                    await ReadInstalledAsync(AllItems(),
                        new Dictionary<string, WingetRow>(), new Dictionary<string, WingetRow>());
                    // Without winget the update list is rebuilt from the registry labels.
                    _updates = _apps.Where(a => a.HasUpdate).ToList();
                }
                BuildNav();
                if (IsUninstall) RenderStates();
                else Render();
                PaintDetail();    // Vẽ lại khung chi tiết.
            }
            catch (Exception ex) { Diag.Silent("InstallHub.afterUninstall", ex); }
            finally { _afterUninstallBusy = false; }
        }

        // ---------- Signed catalog ----------
        private void ShowCatalog(SoftwareCatalog catalog)
        {
            _usingSignedCatalog = true;
            _catalogModel = catalog;
            // Build the AI search registry off the UI thread; tasks stay serial.
            string aiRev;
            using (_startTiming.Step("aiRegister")) {
                // The revision string is taken now, so the registry entry matches this catalogue
                // even if another is shown later.
                aiRev = catalog.Revision.ToString();
                RegisterAiInBackground(() =>
                    SemanticSearchService.Instance.Register(
                        "hub.catalog",
                        () => (aiRev, (IReadOnlyList<SemanticItem>)CatalogSemanticSource.Items(catalog))));
            }
            List<CatalogApp> list; using (_startTiming.Step("plan")) list = AppCatalog.FromSignedCatalog(catalog, SoftwareCenterService.MachineArch,
                typeof(InstallHubWindow).Assembly.GetName().Version.ToString(),
                Environment.OSVersion.Version.Build, _installer, _hasWinget).ToList();
            using (_startTiming.Step("setCatalog")) SetCatalog(list);
            using (_startTiming.Step("nav")) BuildNav();
            using (_startTiming.Step("extCatalog")) ExtCatalogChanged();
            FocusExtIfRequested();
        }

        /// <summary>Nối việc đăng ký AI vào chuỗi chạy nền tuần tự — rời khỏi luồng UI.</summary>
        internal static void RegisterAiInBackground(Action register)
        {
            // The lock makes reading and replacing the chain one step. Two callers cannot both
            // continue the same task and run in parallel.
            lock (AiRegGate)
                _aiRegChain = _aiRegChain.ContinueWith(_ =>
                {
                    // The exception is swallowed so the chain stays unfaulted and later
                    // registrations still run.
                    try { register(); }
                    catch (Exception ex) { Diag.Silent("InstallHub.aiRegister", ex); }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        // Hâm nóng dữ liệu phần mềm đã cài (inventory + quét per-user) ở nền, không phụ thuộc winget.
        private static void WarmInstalledScan()
        {
            try
            {
                InventoryService.Get();
                AppIconFetcher.FindInstalledPerUser("\u0001", null, "");   // "\u0001" để không khớp chuỗi nào.
            }
            catch (Exception ex) { Diag.Silent("InstallHub.warmInstalled", ex); }
        }

        /// <summary>Đọc winget list (có thể dùng lại kết quả đã lưu) rồi cập nhật nhãn Đã cài và danh sách cập nhật.</summary>
        private async Task RefreshInstalled()
        {
            var (rows, proc, reused) = await Task.Run(AppCenterService.InstalledCached);
            if (reused) Diag.Log("InstallHub", "Info", "winget list: dung lai ket qua da luu (registry khong doi)");
            // Inventory counts as available only when winget list started, did not time out and
            // exited with 0.
            _inventoryAvailable = proc.Started && !proc.TimedOut && proc.ExitCode == 0;
            await ReadInstalledAsync(_apps, AppCatalog.IndexInstalled(rows),
                new Dictionary<string, WingetRow>());
            _updates = _apps.Where(a => a.HasUpdate).ToList();
        }

    }
}
