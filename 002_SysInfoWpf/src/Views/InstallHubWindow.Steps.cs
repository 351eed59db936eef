/*
 * Handles the install hub's uninstall undo, the real-icon loading for installed-app rows, the
 * pinned winget install route, and the build and paint code for the app filter row, the
 * advanced-options popup, the pick footer and the three wizard steps. Undo and icon loading do
 * their slow work with Task.Run, then apply the results back on the window after the await. A busy
 * flag stops a second undo from starting, and a generation counter makes older icon loads drop
 * their results. SetStep changes the step: it may switch to the apps page, close side panels,
 * repaint, and move focus once layout has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.Uninstall;
using SysInfoWpf.Services.Wizard;
using UninstallEntry = SysInfoWpf.Services.UninstallEntry;

namespace SysInfoWpf.Views
{
    internal sealed partial class InstallHubWindow
    {
        /// <summary>
        /// Asks for confirmation, restores every held backup folder on a background task, then
        /// rebuilds the backup list from the engine's pending backups and reports the totals in the
        /// status line.
        /// </summary>
        private async Task UndoLeftoversAsync()
        {
            // Leaves without prompting when an undo is already running or no backups are held, so
            // extra clicks are ignored.
            if (_unBusy || _unBackups.Count == 0) { return; }
            // Lists only undo-store entries whose Dir matches a held backup, compared
            // case-insensitively, and passes their app names to UndoAppList.
            string apps = UninstallLogic.UndoAppList(UninstallUndoStore.List().Where(u => _unBackups.Contains(u.Dir, StringComparer.OrdinalIgnoreCase)).Select(u => u.App), 8);
            // The leftover line is added only when the name list is non-empty; otherwise the
            // dialog shows just the question.
            MessageBoxResult go = AppDialog.Show(this, L("Nhập lại registry, dịch vụ và tác vụ lịch đã sao lưu trước khi xoá? Thư mục / lối tắt khôi phục từ Thùng rác.",
                                                               "Restore the registry, services and scheduled tasks backed up before deletion? Restore folders / shortcuts from the Recycle Bin.") +
                                               (apps.Length > 0 ? "\n\n" + L("Tàn dư đã xoá của: " + apps, "Deleted leftovers of: " + apps) : ""),
                                             L("Hoàn tác", "Undo"), MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (go != MessageBoxResult.OK) { return; }
            // The flag is set before the await, so the guard at the top turns away a second click
            // while the restore runs.
            _unBusy = true; PaintUnRun();                      // Chống bấm lần hai.
            try
            {
                // Copies the list so the background loop never enumerates _unBackups, which the UI
                // thread clears afterwards.
                List<string> dirs = _unBackups.ToList();
                (int done, int failed) = await Task.Run(() =>
                {
                    // Sums the counts per folder; for example, folders returning (3, 0) and (2, 1)
                    // give done 5 and failed 1.
                    int d = 0, f = 0;
                    foreach (string dir in dirs)
                    {
                        (int a, int b) = UnRestore(dir);
                        d += a; f += b;
                    }
                    return (d, f);
                });
                // The list is rebuilt from the engine's pending backups rather than being trimmed,
                // so folders that failed to restore stay offered for another undo.
                _unBackups.Clear();
                _unBackups.AddRange(UninstallEngine.PendingUndoBackups());   // phần hỏng vẫn chờ
                // The failure clause appears only when failed is above zero.
                _unStatus.Text = L($"Đã hoàn tác {done} mục" + (failed > 0 ? $", {failed} mục lỗi" : "") + ". Thư mục / lối tắt khôi phục từ Thùng rác.",
                                   $"Restored {done} items" + (failed > 0 ? $", {failed} failed" : "") + ". Restore folders / shortcuts from the Recycle Bin.");
                // Outside the Run step the result is also shown in a dialog.
                if (_unWiz.Step != WizardStep.Run) { AppDialog.Show(this, _unStatus.Text, L("Hoàn tác", "Undo"), MessageBoxButton.OK, MessageBoxImage.Information); }
            }
            catch (Exception ex)
            {
                // If the background restore throws, the clear and rebuild above never run, so the
                // old backup list is kept.
                Diag.Log("Uninstall", "Error", "undo", ex);
                _unStatus.Text = L("Hoàn tác không chạy được do lỗi ngoài dự kiến — chi tiết đã ghi vào nhật ký chẩn đoán.",
                                   "Undo failed due to an unexpected error — details were written to the diagnostic log.");
            }
            finally
            {
                // Runs on success and on error, so the busy flag can never stay set.
                _unBusy = false; PaintUnRun();
                // The reload is started without awaiting, and only when the uninstall wizard is
                // not running.
                if (!_unWiz.IsRunning) { LoadUninstallAsync(); }   // về trang → xem có gì để quét/gỡ
            }
        }

        /// <summary>Mở cửa sổ MỚI ở trang Gỡ cài đặt (từ Công cụ). Đã mở sẵn thì chuyển vào đúng trang.</summary>
        internal static void OpenUninstall(Window owner)
        {
            // Reuses a loaded window only when ShowExisting succeeds, and then only switches it to
            // the uninstall page; the license check applies to new windows only.
            InstallHubWindow w = Current;
            if (w != null && w.IsLoaded && ShowExisting()) { w.GoNav("*uninstall"); return; }
            // If the license gate refuses, no window is created.
            if (!ShopLicenseUi.EnsureAllowed(owner, "tools.page.repair")) { return; }
            // GoNav runs before Show so the window first appears on the uninstall page; any
            // failure is logged and reported with the owner as parent.
            try { InstallHubWindow win = new InstallHubWindow(owner); win.GoNav("*uninstall"); win.Show(); }
            catch (Exception ex) { Diag.Log("InstallHub", "Error", "open-uninstall", ex); AppDialog.Show(owner, L("Không mở được trình gỡ cài đặt do lỗi ngoài dự kiến — chi tiết đã ghi vào nhật ký chẩn đoán.", "Could not open the uninstaller due to an unexpected error — details were written to the diagnostic log."), "QA98", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Gives the type-icon key from the store, runtime and system-component flags plus the name
        /// and publisher; it is used as a placeholder until a real icon is read.
        /// </summary>
        private static string UnKindKey(InstalledApp a)
        { return AppIconMap.Installed(a.Store, a.Runtime, a.SystemComp, a.Name, a.Publisher); }

        /// <summary>
        /// Draws the type icon at scale 0.62 and records the border under its app, so a real icon
        /// found later replaces it.
        /// </summary>
        private void UnDefaultIcon(Border b, InstalledApp a)
        {
            PutIcon(b, Icons.Get(UnKindKey(a)), 0.62);
            // Creates the list on the app's first border; one app can have several borders
            // waiting.
            if (!_unLogos.TryGetValue(a, out List<Border> list)) { _unLogos[a] = list = new List<Border>(); }
            list.Add(b);
        }

        private async Task UnLoadIconsAsync(List<InstalledApp> apps)
        {
            // Each call takes a new generation number; an earlier load still reading sees the
            // mismatch after its await and discards its results.
            int gen = ++_unIconGen;
            var live = new HashSet<InstalledApp>(apps);
            // Drops the waiting borders of apps missing from the new list; ToList is needed
            // because removing keys while enumerating them would throw.
            foreach (InstalledApp gone in _unLogos.Keys.Where(a => !live.Contains(a)).ToList()) { _unLogos.Remove(gone); }  // quét lại: bỏ ô logo của mục đã mất
            // Only apps still without an icon are read; when none remain, the method returns after
            // the pruning.
            List<InstalledApp> todo = apps.Where(a => a.Icon == null).ToList();
            if (todo.Count == 0) { return; }
            // Filled by the parallel workers, so every Add happens under the gate lock.
            var found = new List<(InstalledApp App, System.Windows.Media.ImageSource Img)>();   // app → nguồn icon tìm được (đọc trên luồng nền)
            object gate = new object();
            try
            {
                await Task.Run(() =>
                {
                    // At most four icon reads run at once, all off the UI thread inside Task.Run.
                    Parallel.ForEach(todo, new ParallelOptions { MaxDegreeOfParallelism = 4 }, a =>
                    {
                        System.Windows.Media.ImageSource img = UnReadIcon(a);
                        if (img != null) { lock (gate) { found.Add((a, img)); } }
                    });
                });
            }
            catch (Exception ex) { Diag.Silent("Uninstall.icons", ex); }
            // For example, scan A holds generation 1 and scan B raises it to 2 while A is reading;
            // A resumes, sees 1 ≠ 2 and applies nothing.
            if (gen != _unIconGen) { return; }                   // quét mới đã lên thay — bỏ kết quả cũ
            // Runs after the await on the window's thread, so UnApplyIcon can touch the UI.
            foreach ((InstalledApp a, System.Windows.Media.ImageSource img) in found) { UnApplyIcon(a, img); }
        }

        /// <summary>Đọc icon THẬT của một dòng; null nếu không đọc được hoặc lỗi → giữ icon theo loại.
        /// Chỉ ĐỌC — KHÔNG đụng UI (gọi ở luồng nền).</summary>
        private static System.Windows.Media.ImageSource UnReadIcon(InstalledApp a)
        {
            // Store apps read from the package folder, registry uninstall entries from
            // DisplayIcon, Location and Uninstall, and anything else from the exe path; an empty
            // folder or exe gives null, and any exception also gives null, so one bad row does not
            // stop the others.
            try
            {
                if (a.Store) { return a.InstallDir.Length > 0 ? AppIconResolver.FromAppx(a.InstallDir) : null; }
                if (a.Entry is UninstallEntry e) { return AppIconResolver.FromWin32(e.DisplayIcon, e.Location, e.Uninstall); }
                return a.Exe.Length > 0 ? AppIconResolver.FromIconPath(a.Exe) : null;   // Catalog: chỉ có ExePath
            }
            catch (Exception) { return null; }
        }

        /// <summary>Gắn icon vào <see cref="InstalledApp.Icon"/>, thẻ đã dựng trong <see cref="_unItemOf"/>
        /// và các ô logo đang chờ trong <see cref="_unLogos"/>.</summary>
        private void UnApplyIcon(InstalledApp a, System.Windows.Media.ImageSource img)
        {
            // Fills the app's and the card's icon only when they are still null, so an icon that
            // is already set is never replaced.
            if (a.Icon == null) { a.Icon = img; }
            if (_unItemOf.TryGetValue(a, out var it) && it.Icon == null) { it.Icon = img; }   // thẻ đã dựng: chèn tay
            // Remove with out both fetches and unregisters the borders, so each is painted once,
            // at scale 0.72.
            if (_unLogos.Remove(a, out List<Border> logos))
            { foreach (Border lb in logos) { PutIcon(lb, img, 0.72); } }
        }

        /// <summary>Cài qua tuyến winget ghim phiên bản đã duyệt. false → để đường cài thường xử lý.</summary>
        private async Task<bool> TryWingetPinned(AppItem a)
        {
            // Returns false, meaning the normal install path takes over, for direct, remove,
            // locale-specific or unapproved items; true means this route handled the item
            // (stopped, blocked or run).
            if (a.Direct || a.Remove || a.Catalog?.ApprovedWinget == null || (a.Locale ?? "").Length > 0) { return false; }
            // Cancellation during the route lookup marks the item stopped and returns true, so the
            // normal path does not start it.
            WingetRouteDecision d;
            try
            {
                d = await AppCenterService.PinnedRouteAsync(a.Catalog.ApprovedWingetPackage, a.Catalog.ApprovedWinget,
                                                            a.Action == WingetAction.Upgrade, ItemToken);
            }
            catch (OperationCanceledException) { MarkStopped(a); return true; }
            // Covers a stop requested during the await that did not surface as an exception.
            if (ItemStopped) { MarkStopped(a); return true; }
            // A default Kind means no route was decided, so the normal path is used.
            if (d.Kind == default(WingetRouteKind)) { return false; }
            if (d.Kind == WingetRouteKind.Blocked)
            {
                // A blocked route fails the item with the decision's localized reason, clears the
                // exit code, and logs the decision code as a warning.
                a.State = ItemState.Failed;
                a.ResultOk = false;
                a.ExitCode = null;
                a.SetResult(() => L(d.Vi, d.En));
                Diag.Log("InstallHub", "Warn", "winget-pinned " + a.Id + " blocked: " + d.Code, null);
                return true;
            }
            // The pinned request lives only while RunDirect runs; the finally resets it even if
            // RunDirect throws. The work folder name is cut from a fresh GUID, and in-app terms
            // count as accepted only for non-interactive catalog items.
            _pinnedReq = new SoftwareInstallRequest
            {
                Package = d.Package,
                Version = d.Pinned,
                WorkDir = Path.Combine(SoftwareCenterService.WorkRoot, Guid.NewGuid().ToString("N").Substring(0, ExtRowsBatch)),
                PortableRoot = SoftwareCenterService.PortableRoot,
                UserConsented = true,
                AcceptedTermsInApp = !a.Catalog.Interactive
            };
            SoftwareInstallResult res;
            try { res = await RunDirect(a); }
            finally { _pinnedReq = null; }
            // When not stopped and FallBackToWinget accepts the error, the item is reset to
            // Running with its result fields cleared, so the ordinary winget path starts clean.
            if (!ItemStopped && WingetRoute.FallBackToWinget(d, res?.Error))
            {
                Diag.Log("InstallHub", "Warn", "winget-pinned " + a.Id + " " + res?.Error + " -> winget --version", null);
                a.State = ItemState.Running;
                a.Result = "";
                a.ExitCode = null;
                a.DirectError = null;
                a.DirectStage = null;
                return false;
            }
            // The item is recorded in _pinnedRun for every outcome that is not a fallback.
            _pinnedRun.Add(a);
            return true;
        }

        // ---------- Thanh lọc ứng dụng ----------
        // Một dải chip lọc (bấm để lọc) + nút chuyển kiểu xem; sắp xếp ở «Tuỳ chọn nâng cao…».

        private Border BuildNavRow()
        {
            // Chip keys have the form "page|status" and are split at the first '|'; for example
            // "apps|upd" gives page "apps" and status "upd", and "apps|" gives an empty status.
            _chipBar.ChipChanged += key =>
            {
                int cut = key.IndexOf('|');
                PickChip(key.Substring(0, cut), key.Substring(cut + 1));
            };
            // The toggle is docked right and added first, so the chip bar, as the last child,
            // fills the remaining width.
            DockPanel row = new DockPanel { LastChildFill = true };
            FrameworkElement toggle = ViewToggle();
            toggle.Margin = new Thickness(10, 0, 0, 0);
            toggle.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(toggle, Dock.Right);
            row.Children.Add(toggle);
            row.Children.Add(_chipBar);
            _navRow = new Border
            {
                Child = row,
                Margin = new Thickness(20, 10, 20, 2)
            };
            // Gives the row a name for screen readers.
            AutomationProperties.SetName(_navRow, L("Lọc ứng dụng", "App filters"));
            return _navRow;
        }

        /// <summary>Vẽ lại dải chip lọc kèm số đếm; chỉ trang ứng dụng có dải lọc.</summary>
        private void PaintNavRow()
        {
            // Counts come from the current filtered rows; the chip keys use the same "page|status"
            // form that the handler in BuildNavRow splits.
            if (_navRow == null || PageKind(_navKey) != "apps") { return; }
            IEnumerable<HubCountRow> rows = Filtered().Select(CountRow);
            HubChipCounts ch = HubCountLogic.Chips(rows, InventoryKnown);
            var chips = new List<ChipItem>
            {
                new ChipItem(_navKey + "|", "Tất cả", "All", ch.All),
                new ChipItem(_navKey + "|new", "Chưa cài", "Not installed", ch.NotInstalled),
                new ChipItem(_navKey + "|inst", "Đã cài", "Installed", ch.Installed),
                new ChipItem(_navKey + "|upd", "Có bản mới", "Updates", ch.Updates)
            };
            // Marks as selected the chip that matches the current page and status.
            _chipBar.SetChips(chips, _navKey + "|" + _status);
        }

        /// <summary>
        /// The status is stored first, so both Render and GoNav use the new filter.
        /// </summary>
        private void PickChip(string key, string status)
        {
            _status = status;
            if (key == _navKey) { Render(); }            // cùng trang: chỉ dựng lại
            else { GoNav(key); }
        }

        private FrameworkElement BuildPickFooter()
        {
            // The popup is built around this button and opened or closed by its click.
            _btnAdvanced = new Button
            {
                Content = L("Tuỳ chọn nâng cao…", "Advanced options…"),
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L("Sắp xếp, lọc theo giấy phép, ngôn ngữ trình cài.",
                            "Sort, filter by license, installer language.")
            };
            _btnAdvanced.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
            _advPopup = BuildAdvancedPopup(_btnAdvanced);
            _btnAdvanced.Click += (_, __) => { _advPopup.IsOpen = !_advPopup.IsOpen; };
            // Stays collapsed until PaintPickBar sees a running batch.
            _btnProgress = new Button
            {
                Content = L("Xem tiến độ cài đặt", "View install progress"),
                Visibility = Visibility.Collapsed
            };
            _btnProgress.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
            _btnProgress.Click += (_, __) => SetStep(HubStep.Run);
            SelectionBar bar = new SelectionBar(_selInfo, _pickNames);
            _btnNext = bar.Primary;
            // SetStep falls back to Pick if nothing is picked, so this click cannot open an empty
            // review.
            _btnNext.Click += (_, __) => SetStep(HubStep.Review);

            // Gives the three buttons the same padding, margin and alignment, and adds them to the
            // bar in this order.
            foreach (Button b in new[] { _btnProgress, _btnPopular, _btnRemove })
            {
                b.Padding = new Thickness(14, 6, 14, 6);
                b.Margin = new Thickness(8, 0, 0, 0);
                b.VerticalAlignment = VerticalAlignment.Center;
                bar.Buttons.Children.Add(b);
            }
            // Hosts the popup in the same grid as its target button.
            Grid leftActions = new Grid();
            leftActions.Children.Add(_btnAdvanced);
            leftActions.Children.Add(_advPopup);
            bar.LeftHost.Content = leftActions;
            return bar;
        }

        /// <summary>«Tuỳ chọn nâng cao…» — Sắp xếp / Lọc theo giấy phép / Ngôn ngữ trình cài
        /// và phần giữ bộ đệm, gom trong một popup phía trên nút.</summary>
        private Popup BuildAdvancedPopup(UIElement target)
        {
            // Local helper for the muted section headings; the first heading's top margin is
            // removed just below.
            TextBlock Label(string text)
            {
                return Muted(new TextBlock { Text = text, FontSize = 12.5, Margin = new Thickness(0, 10, 0, 4) });
            }
            StackPanel panel = new StackPanel { Width = 320 };
            TextBlock sortLabel = Label(L("Sắp xếp", "Sort"));
            sortLabel.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(sortLabel);
            _sort.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Children.Add(_sort);
            panel.Children.Add(Label(L("Lọc theo giấy phép", "Filter by license")));
            panel.Children.Add(_licBar);
            panel.Children.Add(Label(L("Ngôn ngữ trình cài (theo các ứng dụng đang chọn)",
                                       "Installer language (for the selected apps)")));
            panel.Children.Add(_lang);
            panel.Children.Add(BuildKeepCacheSection());
            Border card = new Border
            {
                Child = panel,
                Padding = new Thickness(16, 14, 16, 16),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1)
            };
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            AutomationProperties.SetName(card, L("Tuỳ chọn nâng cao", "Advanced options"));
            // Opens above its target, 6 pixels higher; StaysOpen false closes it on any click
            // outside.
            return new Popup
            {
                Child = card,
                PlacementTarget = target,
                Placement = PlacementMode.Top,
                StaysOpen = false,
                AllowsTransparency = true,
                VerticalOffset = -6
            };
        }

        /// <summary>Thanh tóm tắt: tên các ứng dụng đã chọn, nút «Tiếp tục →» và «Xem tiến độ cài đặt»
        /// khi đang có lô chạy.</summary>
        private void PaintPickBar(List<AppItem> sel, bool busy)
        {
            // Does nothing until the footer has been built.
            if (_btnNext == null) { return; }
            int n = sel.Count;
            _btnNext.Content = n == 0 ? L("Chọn ứng dụng để cài", "Select apps to install")
                                      : L("Tiếp tục", "Continue");
            // Enabled only when something is selected and LoadBlocks is false.
            _btnNext.IsEnabled = n > 0 && !LoadBlocks;
            _btnNext.ToolTip = n == 0
                ? L("Bấm vào thẻ để chọn ứng dụng (chọn nhiều cũng được).",
                    "Click cards to select apps (several at once is fine).")
                : L("Sang bước 2: xem lại và đồng ý điều khoản.",
                    "Go to step 2: review and accept the terms.");
            _pickNames.Text = string.Join(", ", sel.Select(a => a.Name));
            _btnProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Thanh 3 bước của trình cài.</summary>
        private StepHeader BuildStepBar()
        {
            // The fourth name is passed along with the three step names; BackToFirst returns to
            // the Pick step.
            _stepBar.SetNames(L("1 Chọn", "1 Select"),
                              L("2 Xem lại và đồng ý", "2 Review and accept"),
                              L("3 Đang cài", "3 Installing"),
                              L("Quay lại lưới chọn ứng dụng", "Back to the app grid"));
            _stepBar.BackToFirst += () => SetStep(HubStep.Pick);
            return _stepBar;
        }

        /// <summary>Nạp font icon của Wpf.Ui vào tài nguyên của phần tử.</summary>
        private static void AddIconFont(FrameworkElement el)
        {
            // Merges the Wpf.Ui Fonts.xaml dictionary, through a pack URI, into this element's own
            // resources.
            el.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Wpf.Ui;component/Resources/Fonts.xaml")
            });
        }

        /// <summary>Trang 2 — CHỈ xem lại + đồng ý.</summary>
        private FrameworkElement BuildReviewPage()
        {
            // The admin host starts collapsed and sits above the selection list. UseParts hands
            // the body, terms box, Go button and hint to the review wizard, and the back button
            // and footer are then taken from it.
            _reviewPage = _reviewWiz;
            AddIconFont(_reviewWiz);
            _selPanel.Margin = new Thickness(24, 16, 24, 16);
            _reviewAdminHost.Margin = new Thickness(24, 16, 24, 0);
            _reviewAdminHost.Visibility = Visibility.Collapsed;
            var body = new StackPanel();
            body.Children.Add(_reviewAdminHost);
            body.Children.Add(_selPanel);
            _reviewWiz.UseParts(body, _termsBox, _btnGo, _goHint);
            _btnBack = _reviewWiz.Back;
            _btnBack.ToolTip = L("Về lưới chọn ứng dụng (giữ nguyên các mục đã chọn).",
                                 "Back to the app grid (your selection is kept).");
            _reviewWiz.BackRequested += () => SetStep(HubStep.Pick);
            _reviewFoot = _reviewWiz.Foot;
            return _reviewWiz;
        }

        /// <summary>
        /// Trang 3: tiến độ cài và kết quả kiểm chứng, kèm lời giải thích vì sao có bước kiểm chứng.
        /// </summary>
        private FrameworkElement BuildRunPage()
        {
            // The explanation box starts collapsed until PaintRunHead shows it. Done returns to
            // Pick and re-renders.
            _runPage = _runWiz;
            AddIconFont(_runWiz);

            _runTitle = _runWiz.Title;
            _runStack = _runWiz.Body;
            _btnDone = _runWiz.Done;
            _runWiz.DoneRequested += () => { SetStep(HubStep.Pick); Render(); };
            _runFoot = _runWiz.Foot;
            _runWhy = WizardLook.InfoBox(
                L("Vì sao có bước kiểm chứng?", "Why the verification step?"),
                L("Nhiều phần mềm báo “cài xong” dù thực tế chưa cài được. QA98 kiểm tra lại trên máy sau "
                + "khi cài; chưa thấy thì ghi “Chưa xác minh”, không báo xong.",
                  "Many apps report “installed” even when they are not. QA98 checks the PC again after "
                + "installing; if the app is not found it shows “Not verified” instead of done."));
            _runWhy.Margin = new Thickness(24, 0, 24, 16);
            _runWhy.Visibility = Visibility.Collapsed;
            _runStack.Children.Add(_runWhy);
            return _runWiz;
        }

        /// <summary>
        /// Trang 3: tiêu đề, lời giải thích và nút Xong theo lô đang chạy.
        /// </summary>
        private void PaintRunHead(bool active)
        {
            if (_btnDone == null) { return; }
            // An empty batch gives uninstall false here, because the n > 0 test blocks All, which
            // returns true on an empty list.
            int n = _batch.Count;
            bool uninstall = n > 0 && _batch.All(x => x.Remove);   // cả lô đều là gỡ cài đặt
            // Lời giải thích bước kiểm chứng chỉ có nghĩa khi lô có cài đặt.
            if (_runWhy != null)
            {
                _runWhy.Visibility = n > 0 && !uninstall ? Visibility.Visible : Visibility.Collapsed;
            }
            // For example, one active install shows "Installing 1 app" and three show "Installing
            // 3 apps"; only the English text changes with the count.
            _runTitle.Text = n == 0 ? L("Chưa có app nào đang cài", "No apps installing yet")
                : active ? (uninstall ? L($"Đang gỡ {n} ứng dụng", n == 1 ? "Uninstalling 1 app" : $"Uninstalling {n} apps")
                                      : L($"Đang cài {n} ứng dụng", n == 1 ? "Installing 1 app" : $"Installing {n} apps"))
                         : L("Kết quả", "Results");
            // Done stays disabled while the batch is active.
            _btnDone.IsEnabled = !active;                // chưa chạy xong thì chưa cho về
            _btnDone.ToolTip = active
                ? L("Đang cài — chờ xong, hoặc bấm “Dừng tất cả”. Bấm “1 Chọn” ở trên để chọn thêm ứng dụng trong lúc chờ.",
                    "Installing — wait for it to finish, or press “Stop all”. Press “1 Select” above to pick more apps meanwhile.")
                : L("Về lưới chọn ứng dụng.", "Back to the app grid.");
        }

        /// <summary>Đổi bước của trình cài.</summary>
        private void SetStep(HubStep s)
        {
            // A request for Review with nothing picked becomes Pick; entering is true only when
            // the step actually changes.
            if (s == HubStep.Review && Picked().Count == 0) { s = HubStep.Pick; }   // chưa chọn gì thì không sang bước 2
            bool entering = s != _step;
            _step = s;
            // Bước 2–3 chỉ hiện ở trang ứng dụng.
            if (s != HubStep.Pick && PageKind(_navKey) != "apps") { GoNav(_appsKey); if (PageKind(_navKey) != "apps") { GoNav(""); } }
            // Leaving Pick closes the dock and the advanced popup.
            if (s != HubStep.Pick) { SetDockOpen(false); if (_advPopup != null) { _advPopup.IsOpen = false; } }
            PlaceProgress();
            PaintSteps();
            if (entering)
            {
                // Entering Review repaints the item states and starts a recheck of the picked
                // items without awaiting it.
                if (s == HubStep.Review) { RenderStates(); RecheckPickedForReviewAsync(); }
            }
            // Đưa tiêu điểm sang điều khiển chính của bước vừa tới.
            if (!entering) { return; }
            // Focus is set at Loaded priority, after the new step's controls are shown. Review
            // focuses the agree box; Run focuses Stop while Done is disabled, otherwise Done; Pick
            // focuses Next if visible, otherwise _planGo. Focus is set only on a visible, enabled
            // control.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Control focusTarget = s == HubStep.Review ? (Control)_agree :
                                      s == HubStep.Run ? (!_btnDone.IsEnabled ? (Control)_btnStop : (Control)_btnDone)
                                                       : (Control)(_btnNext.IsVisible ? (Control)_btnNext : _planGo);
                if (focusTarget.IsVisible && focusTarget.IsEnabled) { focusTarget.Focus(); }
            }), DispatcherPriority.Loaded);
        }
    }
}
