/*
 * Builds the software tasks of the setup panel from the hub catalog and keeps them in step with
 * it. Each task has a base state stored in _swBase as well as the state it shows. Catalog reloads,
 * the C++ runtime inventory scan and approved-build updates rewrite these states only when no
 * session is Busy. They also leave tasks that are running, finished or holding a session result
 * alone, so progress on screen is not overwritten. Installs go through the hub only after the
 * consent signature matches the currently selected package set. The file also lazily loads icons,
 * draws the search box frame and turns catalog search hits into extra cards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Inventory;
using SysInfoWpf.Controls.Wizard;

namespace SysInfoWpf.Views
{
    internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
    {
        async Task DetectVcAsync(bool afterSession = false)
        {
            // The inventory is read on a worker thread. A failure is logged and leaves inv null,
            // so the installed version falls back to the catalog's own value.
            SoftwareInventory inv = null;
            try { inv = await Task.Run(InventoryService.Get); }
            catch (Exception ex) { Diag.Silent("NewPc.vcinv", ex); }
            // Checked after the await because a session may have started while the scan ran.
            if (Busy) return; // phiên đang chạy: không ghi đè tiến độ

            foreach (var (c, t) in _vc)
            {
                // Only chips that can be installed through the hub are patched; other entries of
                // _vc keep their state.
                if (!t.Options.ContainsKey("wingetId"))
                    continue;   // chỉ vá chip winget
                var app = Hub.NewPcApp(c.WingetId);
                var (baseSt, vi, en) = app == null
                    ? Base(NewPcState.Unsupported,
                           "EVVOVO chưa có bản cài cho phần mềm này",
                           "EVVOVO has no installer for this app yet")
                    : BaseState(app);
                // Prefers the inventory lookup when the scan read correctly, else the catalog's
                // Installed value unless it is empty or "?". Example: unreadable scan and catalog
                // "?" gives null, so Installed becomes "".
                var installed = (inv?.ReadOk == true ? VcRedistPlan.InstalledVersion(c, inv) : null)
                              ?? (app?.Installed is { Length: > 0 } inst && inst != "?" ? inst : null);
                t.Installed = installed ?? "";
                // Trạng thái thật của bộ C++ theo bản đã cài trên máy.
                if (baseSt is NewPcState.Pending or NewPcState.Present or NewPcState.UpdateAvailable)
                {
                    // For installable states the real state comes from comparing the installed
                    // version with the approved one. A Pending result is raised to Present when
                    // the catalog already sees the app, and the catalog detail text is cleared.
                    var fix = VcRedistPlan.Classify(installed, t.Approved);
                    if (fix == NewPcState.Pending && app?.Present == true)
                        fix = NewPcState.Present;
                    (baseSt, vi, en) = (fix, "", "");
                }
                // Running or succeeded tasks, and session tasks after a session that already show
                // a result, get only their stored base updated. Everything else is shown as well.
                if (t.State is NewPcState.Running or NewPcState.Success
                    || afterSession && _job.Contains(t)
                       && t.State is not (NewPcState.Pending or NewPcState.UpdateAvailable or NewPcState.Waiting))
                    _swBase[t.Id] = (baseSt, vi, en); // giữ trạng thái đang hiện, chỉ ghi base
                else
                    SetBase(t, (baseSt, vi, en));
            }
            // Remembered choices are applied only on the first, non-resumed detection, not after a
            // session.
            if (!Resumed && !afterSession) ApplyRemembered();
            QueueRefresh();
        }

        /// <summary>
        /// Non-basic ids missing from the catalog give null so no card is made. Basic ones become
        /// Unsupported markers named by fallbackName. The task starts selected when basic or defOn.
        /// </summary>
        NewPcTask AppTask(string id, string groupVi, string groupEn, NewPcStage stage, int order, bool basic, string fallbackName = null, bool defOn = false)
        {
            var a = Hub.NewPcApp(id);
            if (a == null && !basic) return null; // ngoài danh mục và không bắt buộc: bỏ qua

            // The subtitle joins group, publisher, the direct-download note and any
            // hardware-vendor note, in that order.
            var (basSt, vi, en) = a?.Direct == true
                ? Base(NewPcState.Pending,
                       "tải thẳng từ nhà phát hành", "direct from the publisher")
                : Base(NewPcState.Pending, "", "");
            var pub = a?.Publisher ?? "";
            var note = a?.HwVendorMismatch is { Count: > 0 } hv
                ? HwVendorLogic.OnlyForText(hv) : ("", "");
            var t = SwTask("app:" + id,
                a?.NameVi ?? fallbackName,
                a?.NameEn ?? fallbackName,
                JoinParts(groupVi, pub, vi, note.Item1),
                JoinParts(groupEn, pub, en, note.Item2),
                "app:" + id, stage, order, basic || defOn, "", false);
            // The hardware flag follows whether a vendor note was produced.
            t.HwMismatch = note.Item1.Length > 0;
            t.Installed = a?.Installed ?? "";
            t.Approved = a?.Approved ?? "";
            if (a == null)     // ngoài danh mục — giữ làm dấu, không cài được
            { t.Set(NewPcState.Unsupported, "EVVOVO chưa có bản cài cho phần mềm này", "EVVOVO has no installer for this app yet"); return t; }
            // The wingetId option marks a task as hub-installable; TermsIds, RefreshApproved and
            // DetectVcAsync all filter on it.
            t.Options["wingetId"] = id;
            SetBase(t, BaseState(a));            // trạng thái gốc từ catalog
            // While the hub is still loading, installable tasks show Waiting, but _swBase already
            // holds the catalog state, so TermsIds still counts them.
            if (Hub.NewPcLoading && (t.State is NewPcState.Pending or NewPcState.UpdateAvailable))
                t.Set(NewPcState.Waiting, "đang kiểm tra gói đã cài…", "checking installed packages…");
            return t;
        }

        /// <summary>
        /// Hub tải lại danh mục: vá lại trạng thái các chip phần mềm theo danh mục mới;
        /// mục không còn trong danh mục thì đánh dấu không cài được.
        /// </summary>
        internal void RefreshHubApps()
        {
            // During a session nothing is restated; DetectVcAsync is not started either.
            if (Busy) return; // phiên đang chạy: giữ nguyên

            foreach (var t in Tasks.Where(t => t.Id.StartsWith("app:", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // CanRestate decides from the stored base state and session membership whether
                // this task may be rewritten.
                if (!NewPcPlan.CanRestate(t, _swBase.TryGetValue(t.Id, out var b) ? b.State : (NewPcState?)null, _job.Contains(t)))
                    continue;
                // Strips the four-character "app:" prefix to get the package id.
                var id = t.Id.Substring(4);
                var a = Hub.NewPcApp(id);
                if (a == null)
                {
                    // A task already without wingetId was marked Unsupported earlier. Removing the
                    // option drops it from TermsIds and RefreshApproved.
                    if (!t.Options.ContainsKey("wingetId")) continue;
                    t.Options.Remove("wingetId");
                    SetBase(t, Base(NewPcState.Unsupported, "EVVOVO chưa có bản cài cho phần mềm này",
                        "EVVOVO has no installer for this app yet"));
                }
                else
                {
                    t.Options["wingetId"] = id;
                    t.Installed = a.Installed ?? ""; t.Approved = a.Approved ?? ""; t.HwMismatch = a.HwVendorMismatch is { Count: > 0 };
                    SetBase(t, BaseState(a));

                    // DirectX gets a further classification after its catalog base is set.
                    if (string.Equals(id, "Microsoft.DirectX", StringComparison.OrdinalIgnoreCase))
                        ClassifyDirectX(t);
                    // Runtime-stage tasks that match a known runtime get their impact text rebuilt
                    // from the new catalog descriptions.
                    if (t.Stage == NewPcStage.Runtime && NewPcRuntimes.All.FirstOrDefault(
                            r => string.Equals(r.WingetId, id, StringComparison.OrdinalIgnoreCase)) is { } run)
                        (t.ImpactVi, t.ImpactEn) = NewPcRuntimes.Describe(run, a.DescVi, a.DescEn);
                }

                NewPcPlan.DropUnplannable(t);
            }
            RefreshApproved();
            QueueRefresh();
            // Not awaited. afterSession is true so remembered choices are not reapplied and
            // session results stay visible.
            DetectVcAsync(afterSession: true);
        }

        /// <summary>
        /// Cập nhật bản được duyệt (Approved) và trạng thái gốc từ danh mục cho các mục
        /// không phải phần mềm hub hoặc đang nằm trong phiên, khi chưa chạy và chưa xong.
        /// </summary>
        void RefreshApproved()
        {
            // Hub app tasks outside the session are skipped, since RefreshHubApps handles them.
            // Running and finished tasks are skipped too. Session tasks are touched only in
            // Failed, Skipped, NeedsAction or Unsupported.
            foreach (var t in Tasks.Where(t => !t.IsGroup && t.Options.ContainsKey("wingetId")).ToList())
            {
                var inJob = _job.Contains(t);
                if (t.Id.StartsWith("app:", StringComparison.OrdinalIgnoreCase) && !inJob)
                    continue;
                if (t.State == NewPcState.Running || NewPcRunLogic.IsDone(t.State))
                    continue;
                if (inJob && t.State is not (NewPcState.Failed or NewPcState.Skipped or NewPcState.NeedsAction or NewPcState.Unsupported))
                    continue;
                var a = Hub.NewPcApp(t.Options["wingetId"]);
                if (a == null)
                    continue;
                t.Approved = a.Approved ?? "";
                // netfx48 takes the approved build only; its base state is left as it is.
                if (!string.Equals(t.Id, "netfx48", StringComparison.OrdinalIgnoreCase))
                    _swBase[t.Id] = BaseState(a);
            }
        }

        // Trạng thái gốc (Base) từ catalog.
        static (NewPcState State, string Detail, string DetailEn) BaseState(InstallHubWindow.NewPcAppInfo i)
        {
            // Checks run in order and the first match wins, so a paused app that is present falls
            // through to Present, and a busy one reports the queue before anything else.
            if (!i.CanInstall) // không tải được trên máy này
                return i.BlockVi.Length > 0 && i.BlockEn.Length > 0
                    ? Base(NewPcState.Unsupported, i.BlockVi, i.BlockEn)
                    : Base(NewPcState.Unsupported,
                        "danh mục chưa có bản được duyệt cài được trên máy này",
                        "the catalog has no approved build that installs on this PC");
            // Đường trực tiếp (Direct) tải thẳng từ nhà phát hành — App Installer KHÔNG cần.
            // Chỉ đường Winget mới cần Installer.
            if (!i.Direct && !i.HasWinget)
                return Base(NewPcState.Unsupported,
                    "máy thiếu công cụ cài phần mềm của Windows (App Installer)",
                    "this PC is missing the Windows app installer tool (App Installer)");
            if (i.Paused && !i.Present)
                return Base(NewPcState.Unsupported,
                    "tạm ngừng — link tải đang lỗi, tự mở lại khi sửa xong",
                    "paused — the download link is broken; it reopens automatically once fixed");
            if (i.Busy)
                return Base(NewPcState.NeedsAction,
                    "đang trong hàng đợi của Cài phần mềm", "already in the Install Software queue");
            if (i.Present)
            {
                // A present app may be held at an older version; the hold reason becomes its
                // detail text.
                var (hvi, hen) = HubListLogic.HoldReason(i.Hold); // giữ phiên bản cũ: nói ĐÚNG lý do
                return Base(NewPcState.Present, hvi, hen);
            }
            if (i.Interactive)
                return Base(NewPcState.NeedsAction,
                    "trình cài của hãng cần bạn thao tác — cài trong Cài phần mềm",
                    "the publisher's installer needs your input — install it from Install Software");
            return Base(i.HasUpdate ? NewPcState.UpdateAvailable : NewPcState.Pending, "", "");
        }

        /// <summary>
        /// Writes both the stored base and the shown state, unlike the places that update only
        /// _swBase.
        /// </summary>
        void SetBase(NewPcTask t, (NewPcState st, string vi, string en) b)
        {
            _swBase[t.Id] = b;
            t.Set(b.st, b.vi, b.en);
        }

        /// <summary>
        /// Selected hub tasks whose base, not shown state, is Pending or UpdateAvailable, with ids
        /// deduplicated case-insensitively.
        /// </summary>
        List<string> TermsIds() => _sw.Where(t => t.Selected && t.Options.ContainsKey("wingetId")
                && _swBase.TryGetValue(t.Id, out var b) && b.State is NewPcState.Pending or NewPcState.UpdateAvailable)
            .Select(t => t.Options["wingetId"]).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

        // Như TermsIds nhưng bỏ các mục đã xong.
        List<string> ReviewTermsIds() => _sw.Where(t => t.Selected && t.Options.ContainsKey("wingetId")
                && !NewPcRunLogic.IsDone(t.State)
                && _swBase.TryGetValue(t.Id, out var b) && b.State is NewPcState.Pending or NewPcState.UpdateAvailable)
            .Select(t => t.Options["wingetId"]).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Điều khoản đã được đồng ý cho đúng tập phần mềm đang chọn.</summary>
        bool SwConsented()
        {
            var ids = TermsIds();
            // An empty selection or empty stored signature is never consent. Otherwise the stored
            // signature must equal what the hub computes for the current id list.
            return ids.Count > 0 && _consentSig.Length > 0 && _consentSig == Hub.NewPcSignature(ids);
        }

        /// <summary>Cài một phần mềm qua Cài phần mềm của hub.</summary>
        async Task<NewPcResult> InstallViaHub(NewPcTask t, IProgress<string> log, CancellationToken ct)
        {
            // Consent is rechecked for every install, so a selection changed after agreeing stops
            // the install with NeedsAction.
            if (!SwConsented())
                return new NewPcResult(NewPcState.NeedsAction,
                    "chưa đồng ý điều khoản", "terms not accepted");
            // Declined antivirus is skipped, with text depending on whether the session runs
            // unattended.
            if (_avDeclined.Contains(t.Id))
                return _avUnattended
                    ? new NewPcResult(NewPcState.Skipped,
                        "phiên tự chạy không cài phần mềm diệt virus (nó có thể chặn EVVOVO khi không có ai cho phép) — cài tay sau khi phiên xong",
                        "the unattended session does not install antivirus (it may block EVVOVO with nobody there to allow it) — install it yourself after the session")
                    : new NewPcResult(NewPcState.Skipped,
                        "bạn đã chọn không cài phần mềm diệt virus ở lượt này",
                        "you chose not to install the antivirus in this run");
            var id = t.Options["wingetId"];
            // The approved build is passed so the hub installs that version.
            var r = await Hub.NewPcInstallAsync(id, t.Approved, log, ct);
            // For netfx48 the result and Installed come from the release read after the install,
            // not only from the hub result.
            if (t.Id == "netfx48") // 4.8: kiểm build thật sau khi cài
            {
                var upg = Release48();
                t.Installed = NetFxDetectLogic.VersionName(upg);
                return NetFxDetectLogic.After48Install(r, upg);
            }
            // Installed is refreshed from the catalog when it still knows the package.
            var after = Hub.NewPcApp(id);
            if (after != null)
                t.Installed = after.Installed;
            // trình cài chạy xong nhưng vẫn thiếu tệp DirectX: không tin Success
            if (id == "Microsoft.DirectX" && r.State == NewPcState.Success
                && !NewPcRuntimes.DirectXPresentNow())
                return new NewPcResult(NewPcState.Failed,
                    "trình cài chạy xong nhưng chưa thấy đủ tệp DirectX",
                    "the installer finished but the DirectX files are still missing");
            return r;
        }

        ImageSource SoftwareIcon(NewPcTask t)
        {
            // Only keys with the "app:" prefix have software icons; others get null.
            if (!t.IconKey.StartsWith("app:", StringComparison.OrdinalIgnoreCase))
                return null;

            var key = t.IconKey.Substring(4);
            // Lookup order: local dictionary, then the hub's cached icon, then a background load.
            if (_swIcons.TryGetValue(key, out var img))
                return img;

            if ((img = Hub.NewPcCachedIcon(key)) != null)
            {
                _swIcons[key] = img;
                return img;
            }

            // Chưa có: tải nền một lần cho mỗi gói.
            if (_swIconLoading.Add(key))
                LoadIconAsync(t.Id, key);
            return null;
        }

        async Task LoadIconAsync(string taskId, string id)
        {
            ImageSource img = null;
            try
            {
                // The bundled icon is tried first; the hub download is tried only if none was
                // found and the package is in the catalog.
                img = await Task.Run(() => InstallHubWindow.NewPcBundledIcon(id));
            }
            catch (Exception ex) { Diag.Silent("NewPc.icon.bundled", ex); }
            try
            {
                if (img == null && Hub.NewPcApp(id) != null)
                    img = await Hub.NewPcIconAsync(id);
            }
            catch (Exception ex) { Diag.Silent("NewPc.icon", ex); }

            // On failure the key leaves the loading set so a later SoftwareIcon call retries.
            if (img == null) { _swIconLoading.Remove(id); return; }
            _swIcons[id] = img;
            // The refresh redraws cards so they pick up the new icon.
            QueueRefresh();
        }

        static Button LinkButton(string text, Action click)
        {
            var b = new Button
            {
                Content = text, FontSize = 12,
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            // A resource reference, so the style follows theme changes. A null click leaves the
            // button without a handler.
            b.SetResourceReference(StyleProperty, "HubBtnSoft");
            if (click != null) b.Click += (_, __) => click();
            return b;
        }

        void OpenUrl(string url)
        {
            try { SoftwareCenterService.OpenUrl(url); }
            catch (Exception ex)
            { Diag.Silent("NewPc.link", ex); Say("Không mở được trang Microsoft.", "Could not open the Microsoft page."); }
        }

        void OpenWindowsFeatures()
        {
            try
            {
                var psi = new ProcessStartInfo("optionalfeatures.exe") { UseShellExecute = true };
                // Started through the shell; the returned process handle is disposed at once and
                // not waited on.
                Process.Start(psi)?.Dispose();
            }
            catch (Exception ex)
            { Diag.Silent("NewPc.optionalfeatures", ex); Say("Không mở được Tính năng Windows.", "Could not open Windows Features."); }
        }

        internal static Border SingleFrameSearch(TextBox box)
        {
            // Works only when the box sits directly in a Grid; otherwise nothing changes and null
            // is returned.
            if (box?.Parent is not Grid g) return null;
            var frame = new Border
            {
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            frame.SetResourceReference(Border.BackgroundProperty, "InputBgBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            // The frame spans every row and column, at least one, sits first with ZIndex −1 so it
            // draws under the box, and ignores hit tests so clicks reach the box.
            Grid.SetColumnSpan(frame, Math.Max(1, g.ColumnDefinitions.Count));
            Grid.SetRowSpan(frame, Math.Max(1, g.RowDefinitions.Count));
            Panel.SetZIndex(frame, -1);
            g.Children.Insert(0, frame);
            // Ô trong suốt nhưng vẫn nhận chuột/focus; khung phía sau vẽ nền và viền.
            box.BorderThickness = new Thickness(0);
            box.Background = Brushes.Transparent;
            box.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            // NaN means automatic height, so Stretch fills the row; MinHeight keeps it at button
            // height.
            box.Height = double.NaN;
            box.MinHeight = BtnH;
            // Focus and hover changes re-apply the frame's look.
            box.GotKeyboardFocus += (_, _) => ApplySearchFrameState(box, frame);
            box.LostKeyboardFocus += (_, _) => ApplySearchFrameState(box, frame);
            box.MouseEnter += (_, _) => ApplySearchFrameState(box, frame);
            box.MouseLeave += (_, _) => ApplySearchFrameState(box, frame);
            return frame;
        }

        void AttachSoftwareSearch()
        {
            SingleFrameSearch(Host.Search);
            Host.Searching = q =>      // tra catalog ngoài danh sách theo từ khoá
            {
                // The list is refreshed only when the result set changed.
                if (UpdateFound(q)) QueueRefresh();
            };
            Host.Reorder = ReorderFound;
        }

        // Tra catalog theo từ khoá; true khi kết quả đổi so với lần trước.
        bool UpdateFound(string q)
        {
            q = (q ?? "").Trim();
            var list = new List<NewPcFound>();
            var sw   = _chip == ChipSw;
            // Searches only on the software chip, with text, outside a session and with a hub.
            // Otherwise the empty list clears earlier results.
            if (sw && q.Length > 0 && !Busy && Hub != null)
            {
                try
                {
                    list = Hub.NewPcSearch(q,
                        () => { if (Alive && (Host?.Search.Text ?? "").Trim() == q) Host?.Refilter(); });
                }
                catch (Exception ex) { Diag.Silent("NewPc.search", ex); }
            }
            _foundQ    = q;
            _found     = list;
            _foundBy   = NewPcCatalogSearch.ByPackage(list);
            var sig = NewPcCatalogSearch.Signature(list);
            // The same results twice give the same signature, so the method returns false and no
            // refresh follows.
            if (sig == _foundSig) return false;
            _foundSig = sig;
            return true;
        }

        // Thứ hạng của thẻ trong kết quả tra — −1 = không thuộc kết quả.
        int FoundRank(PickCardItem it, string q)
        {
            // Results stored for another query never rank a card.
            if (_chip != ChipSw || q.Length == 0 || _foundQ != q) return -1;
            var id = NewPcCatalogSearch.PackageOf(it.Tag as NewPcTask);
            return id != null && _foundBy.TryGetValue(id, out var m) ? m.Order : -1;
        }

        // Thẻ dựng từ kết quả tra catalog.
        bool IsFoundCard(PickCardItem it)
        {
            var id = NewPcCatalogSearch.PackageOf(it.Tag as NewPcTask);
            // Compared by reference, so a regular task for the same package is not taken as a
            // found card.
            return id != null && _foundTasks.TryGetValue(id, out var r) && (object)r.Task == it.Tag;
        }

        IEnumerable<PickCardItem> FoundItems()
        {
            // Dựng thẻ từ _found khớp đúng từ khoá đang gõ.
            var q = (Host?.Search.Text ?? "").Trim();
            // Nothing is yielded unless the stored results belong to the text now in the box and
            // no session is running.
            if (_chip != ChipSw || q.Length == 0 || _foundQ != q) yield break;
            if (Busy) yield break;

            // At most 24 suggestions are asked for. Each found task is cached in _foundTasks by
            // id, so later enumerations reuse the same task while the suggestion data is replaced.
            foreach (var f in NewPcCatalogSearch.Suggestions(_found, Tasks, 24))
            {
                if (!_foundTasks.TryGetValue(f.Id, out var e))
                {
                    var nt = AppTask(f.Id, f.CategoryVi, f.CategoryEn, NewPcStage.App, 0, false, null, false);
                    if (nt == null) continue; // không có trong danh mục — không vẽ thẻ chết
                    _foundTasks[f.Id] = (nt, f);
                }
                else _foundTasks[f.Id] = (e.Task, f);

                var it = Fill(Item(_foundTasks[f.Id].Task.Id), _foundTasks[f.Id].Task);
                // The card is marked unselected after Fill.
                it.Selected = false;
                yield return it;
            }
        }
    }
}
