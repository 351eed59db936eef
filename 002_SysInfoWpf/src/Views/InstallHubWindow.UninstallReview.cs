using System.Diagnostics;
using System.IO;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Win32;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.Uninstall;
using SysInfoWpf.Services.Wizard;
using SysInfoWpf.Views;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Controls.Panel;
using RadioButton = System.Windows.Controls.RadioButton;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using StackPanel = System.Windows.Controls.StackPanel;
using CornerRadius = System.Windows.CornerRadius;
using TextBlock = System.Windows.Controls.TextBlock;
using TextWrapping = System.Windows.TextWrapping;
using Thickness = System.Windows.Thickness;
using Visibility = System.Windows.Visibility;
using WrapPanel = System.Windows.Controls.WrapPanel;

namespace SysInfoWpf.Views;

/// <summary>Hub cài / gỡ phần mềm — một nơi: cài mới, gọi trình cài sẵn có, gỡ kể cả app từ chối gỡ.</summary>
internal sealed partial class InstallHubWindow
{
    // ― gỡ phần mềm (gắn vào Hub cài thống nhất: Thẳng → Duyệt → Thực thi) ―

    /// <summary>Trang duyệt của bước gỡ: chọn app (kèm phiên bản) + tuỳ chọn.</summary>
    private void BuildUnReview(ReviewPage page, List<InstalledApp> apps)
    {
        // Reset on every build so a new review starts with force off and the scan on.
        _unForce = false;
        _unScan = true;
        page.RequireAgree = true;
        if (page.Agree.Content is TextBlock agreeBlock) agreeBlock.Text = L("Tôi đã kiểm tra danh sách và đồng ý gỡ các phần mềm này khỏi máy.", "I have checked the list and agree to remove these apps from this PC.");
        page.Hint.Text = L("Tick ô xác nhận ở trên để bắt đầu gỡ.", "Tick the confirmation box above to start.");

        var body = new StackPanel();
        var how = new StackPanel();
        var stops = new StackPanel();
        var forceWarn = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Margin = new Thickness(0, 8, 0, 2),
            Text = L("⚠ Gỡ cưỡng bức xoá dịch vụ, tác vụ lịch, mục khởi động và thư mục của app theo tên / nhà phát hành. Kiểm tra kỹ bảng tàn dư trước khi xoá.", "⚠ Force uninstall removes the app's services, scheduled tasks, startup entries and folders by name / publisher. Review the leftover list carefully before deleting."),
        };
        forceWarn.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
        // Ghi rõ cách gỡ từng app: gõ ẩn thì chạy lệnh lặng + chụp snapshot; native/MSIX vẫn qua hộp thoại Windows.
        Sub(L("Cách gỡ", "How each app is removed"), null, true, 0);
        body.Children.Add(how);
        if (apps.Any(a => a.Runtime))
        {
            // Shown only when some picked app is flagged as a shared runtime.
            Sub(L("⚠ Có thư viện chạy dùng chung (VC++ / .NET / WebView2…): phần mềm khác cần nó có thể không mở được nữa.", "⚠ Includes a shared runtime (VC++ / .NET / WebView2…): other apps that need it may stop working."), "WarnBrush", false, 8);
        }
        body.Children.Add(forceWarn);
        body.Children.Add(stops);
        Sub(L("Tuỳ chọn", "Options"), null, true, 14);
        // The force option appears only when a non-Store app is present, since Store apps always
        // go through Windows.
        if (apps.Any(a => !a.Store))
        {
            var force = new CheckBox { IsChecked = false, Margin = new Thickness(0, 4, 0, 0) };
            force.Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = L("Ép gỡ: không chạy trình gỡ, dừng mọi thứ chạy từ thư mục cài rồi chỉ dọn tàn dư (dùng khi trình gỡ hỏng / treo)", "Force uninstall: skip the uninstaller, stop everything running from the install folder, then clean leftovers only (for broken / stuck uninstallers)") };
            force.Checked += (_, _) => { _unForce = true; Refresh(); };
            force.Unchecked += (_, _) => { _unForce = false; Refresh(); };
            body.Children.Add(force);
        }
        var scan = new CheckBox { IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        scan.Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = L("Quét tàn dư sau khi gỡ (thư mục, registry, lối tắt, dịch vụ) để bạn chọn xoá", "Scan for leftovers after uninstalling (folders, registry, shortcuts, services) for you to pick") };
        var levels = new WrapPanel { Margin = new Thickness(26, 4, 0, 0) };
        // The levels are labelled from LevelDefs, each with its tip.
        var opts = new UninstallReviewState { owner = this, levels = levels };
        opts.RenderLevels();
        // The level choices are hidden while the scan is off and keep the last chosen level.
        scan.Checked += (_, _) => { _unScan = true; levels.Visibility = Visibility.Visible; };
        scan.Unchecked += (_, _) => { _unScan = false; levels.Visibility = Visibility.Collapsed; };
        body.Children.Add(scan);
        body.Children.Add(levels);
        // Điểm khôi phục hệ thống tự tạo trước lượt gỡ: tạo 1 điểm gộp (không mỗi app 1 điểm, sẽ lấp đầy danh sách) — mặc định BẬT: gỡ là thao tác ảnh hưởng hệ thống nên có đường quay lại luôn được (xoá máy ko tính là undo). Bỏ qua khi chỉ gỡ app Store (MSIX không ghi registry/File/Services).
        var prefs = UnPrefs;
        // A saved preference wins. Otherwise it defaults on only when at least one non-Store app
        // is picked.
        var restoreDefault = prefs is not null && prefs.Has("uninstall.restore_point") ? prefs.Get("uninstall.restore_point", true) : apps.Any(a => !a.Store);
        var restore = new CheckBox { IsChecked = restoreDefault, Margin = new Thickness(0, 8, 0, 0) };
        restore.Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = L("Tạo điểm khôi phục hệ thống trước khi gỡ (khuyên dùng, mất khoảng 1 phút)", "Create a system restore point first (recommended, takes about a minute)") };
        // Without admin rights the option is forced off and locked.
        if (!ElevationService.RequireAdmin())
        {
            restore.IsChecked = false;
            restore.IsEnabled = false;
            restore.ToolTip = L("Cần chạy QA98 bằng quyền quản trị.", "QA98 must run as administrator.");
        }
        // Read after the admin override so the field matches what the checkbox shows.
        _unRestorePoint = restore.IsChecked == true;
        // The user's tick / untick is saved as the preference read above.
        opts.prefs = prefs;
        opts.restore = restore;
        restore.Checked += opts.OnRestoreChecked;
        restore.Unchecked += opts.OnRestoreUnchecked;
        body.Children.Add(restore);
        Sub(L("Sau khi gỡ, QA98 quét tàn dư để bạn chọn xoá: thư mục / lối tắt vào Thùng rác, registry và dịch vụ được sao lưu để Hoàn tác.", "After uninstalling, QA98 scans leftovers for you to pick: folders / shortcuts go to the Recycle Bin, registry and services are backed up for Undo."), "TextMutedBrush", false, 10);

        page.OptionsHost.Content = body;
        // Runs before the background scan finishes, so the stops frame starts empty.
        Refresh();

        // Hiện ngay app đang chạy từ thư mục cài (process/service/task/khởi động) trong khung "Sẽ dừng mấy thứ sau" để biết trước trong gỡ sẽ tắt gì. Quét ngầm vài giây (some app có 30 service).
        var need = apps.Where(a => !a.Store).ToList();
        // Store apps are left out. The scan runs off the UI thread, and results are merged on the
        // dispatcher before Refresh repaints the stops frame.
        if (need.Count > 0)
            Task.Run(() => need.Select(a => (App: a, Rel: UnReadRelated(a))).ToList()).ContinueWith(
                (Func<Task<List<(InstalledApp App, (string Dir, List<RelatedTarget> Rel) Rel)>>, DispatcherOperation>)(t =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Keyed by app, so a later scan overwrites an earlier one.
                        foreach (var x in t.Result) _unRel[x.App] = x.Rel;
                        Refresh();
                    }))), TaskScheduler.Default);

        void Sub(string text, string? brush, bool bold, double top)
        {
            var line = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                Margin = new Thickness(0, top, 0, 4),
            };
            if (brush is not null) line.SetResourceReference(TextBlock.ForegroundProperty, brush);
            body.Children.Add(line);
        }

        void Refresh()
        {
            // Rebuilt on every force toggle so each app's method line follows _unForce.
            forceWarn.Visibility = _unForce ? Visibility.Visible : Visibility.Collapsed;
            how.Children.Clear();
            foreach (var a in apps)
            {
                var way = a.Store
                    ? L("gỡ qua Windows", "removed through Windows")
                    : _unForce ? L("ép gỡ", "force removal") : L("trình gỡ của app", "the app's own uninstaller");
                how.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), Text = "   " + a.Name + " — " + way });
            }
            FillStops(stops, apps);
            UpdateUnHint(page);
        }
    }

    /// <summary>Thư mục cài + semantics + tàn dư related của 1 app — đọc registry/dir tốn vài chục ms nên chạy ngầm.</summary>
    private static (string Dir, List<RelatedTarget> Rel) UnReadRelated(InstalledApp a)
    {
        try
        {
            // The cast throws for a non-UninstallEntry, which lands in the catch and gives an
            // empty result.
            var d = UninstallEngine.GuessInstallDir((UninstallEntry)a.Entry!, a.SharedUninstaller);
            return (d, UninstallEngine.FindRelated(d));
        }
        catch (Exception ex)
        {
            Diag.Log("Uninstall", "Warn", "related", ex);
            // An empty dir and no targets mean "nothing found" to callers, so the review and run
            // go on.
            return ("", new List<RelatedTarget>());
        }
    }

    /// <summary>Khung trên trang duyệt liệt kê từng thứ QA98 sẽ tự tắt trước khi gỡ.</summary>
    private void FillStops(StackPanel host, List<InstalledApp> apps)
    {
        host.Children.Clear();
        // Only apps whose background scan has finished contribute. Until then nothing is shown.
        var all = apps.Where(a => _unRel.ContainsKey(a)).SelectMany(a => _unRel[a].Item2).ToList();
        if (all.Count == 0) return; // không có gì cần dừng hoặc chưa quét xong

        // This local Sub takes (text, bold, brush), a different order from the one in
        // BuildUnReview.
        Sub(L($"Sẽ dừng {all.Count} thứ đang chạy từ thư mục cài:", $"{all.Count} things running from the install folder will be stopped:"), true, null);
        // At most 30 lines are listed, while the header count above is the full total.
        foreach (var r in all.Take(30))
        {
            var what = r.Kind switch
            {
                RelatedKind.Process => L($"Tiến trình {r.Name} (PID {r.Pid})", $"Process {r.Name} (PID {r.Pid})"),
                RelatedKind.Service => L("Dịch vụ " + r.Name + " (dừng + tắt)", "Service " + r.Name + " (stop + disable)"),
                RelatedKind.Task => L("Tác vụ lịch " + r.Name + " (tắt)", "Scheduled task " + r.Name + " (disable)"),
                _ => L("Khởi động cùng Windows: " + r.Name, "Startup entry: " + r.Name),
            };
            Sub("   " + what, false, "TextMutedBrush");
        }

        void Sub(string text, bool bold, string? brush)
        {
            var line = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                Margin = new Thickness(0, bold ? 8 : 2, 0, 0),
            };
            if (brush is not null) line.SetResourceReference(TextBlock.ForegroundProperty, brush);
            host.Children.Add(line);
        }
    }

    /// <summary>Chạy gỡ hàng loạt các mục đã duyệt: trình gỡ → (lỗi / kẹt) snapshot để Hoàn tác → quét tàn dư cho mỗi app.</summary>
    private async Task RunUninstallAsync(IReadOnlyList<PickCardItem> picked,
                                         IProgress<WizardItemState> progress, CancellationToken ct)
    {
        // "Chạy song song ở nhiều tab" → CHẶN: một bộ gỡ chỉ xử lý xong khi nào khác.
        // Lý do: bộ nằm MỘT LÚC trong _unLeft (để quay lại màn A hiện tàn dư), mà Start() thì gỡ TỪ ĐẦU
        // → tab B bắt đầu thì tab A lẫn mục của chính mình vào list của B. Bấm Gỡ ở tab B mà không thấy gì
        // → tưởng bấm nhầm → bấm lại ở tab khác (chính user báo: "phải xong hết mới được bấm sang màn khác").
        if (_unBusy)
        {
            _unStatus.Text = L("Đang chờ xử lý xong tàn dư của lượt trước…", "Waiting for the previous run's leftover cleanup to finish…");
            PaintUnRun();
            while (_unBusy) await Task.Delay(200, ct);
        }
        // Set before the try so the finally always clears it, even on cancel or error.
        _unBusy = true;
        _unReboot = false;
        _unStatus.Text = "";
        PaintUnRun();
        try
        {
            // Điểm khôi phục tự tạo trước lượt gỡ (nếu bật): bỏ qua khi chỉ chạy app Store, vì trình gỡ MSIX không tạo chạm registry/File/Services nên không cần bảo vệ.
            if (_unRestorePoint && picked.Any(p => !((InstalledApp)p.Tag!).Store))
            {
                _unStatus.Text = L("Đang tạo điểm khôi phục hệ thống…", "Creating a system restore point…");
                PaintUnRun();
                _unStatus.Text = await Task.Run(() =>
                {
                    // Counted before creating so the result can be checked against the list
                    // afterwards.
                    var existing = AutoUpdateService.ListRestorePoints().Count;
                    var rp = RestorePointNative.Create("QA98 - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " (uninstall)");
                    // lệnh kernel trả true ngay cả khi System Restore TẮT (SrSetRestorePoint chỉ ra DllImport=0) → đối chiếu lại, và phân biệt với trường hợp cùng kết quả này vì bị giới hạn 24h của Windows
                    if (rp == RestorePointNative.Result.Disabled)
                        return L("System Restore đang tắt nên không tạo được điểm khôi phục — vẫn tiếp tục gỡ.", "System Restore is off, so no restore point was created — continuing.");
                    // A count that did not grow covers both System Restore being off and Windows
                    // declining a second point inside its 24-hour window.
                    if (AutoUpdateService.ListRestorePoints().Count <= existing)
                        return L("Không có điểm khôi phục mới (System Restore đang tắt, hoặc Windows vừa tạo một điểm trong 24 giờ qua) — vẫn tiếp tục gỡ.", "No new restore point (System Restore is off, or Windows already made one in the last 24 hours) — continuing.");
                    return L("Đã tạo điểm khôi phục.", "Restore point created.");
                });
                PaintUnRun();
            }
            foreach (var it in picked)
            {
                // Checked only between apps. The app in progress receives ct itself.
                ct.ThrowIfCancellationRequested();
                var app = (InstalledApp)it.Tag!;
                // Blocked apps are reported Skipped without touching _unRemoved or saving a job.
                if (app.NoRemove) // Windows cấm gỡ → bỏ qua
                {
                    progress.Report(new WizardItemState(it.Id, WizardItemKind.Skipped, L("Không gỡ được (Windows chặn gỡ)", "Cannot be removed (blocked by Windows)")));
                    continue;
                }
                progress.Report(new WizardItemState(it.Id, WizardItemKind.Running, L("Đang gỡ…", "Uninstalling…")));
                WizardItemKind kind; string vi, en;
                try
                {
                    // Read again just before removal rather than reused from the review-time
                    // _unRel, so the stop list matches what is running now.
                    var (dir, stopRel) = !app.Store && app.Entry is UninstallEntry
                        ? await Task.Run(() => UnReadRelated(app))
                        : ("", new List<RelatedTarget>());
                    (kind, vi, en) = await UninstallOne(app, it.Id, _unForce || app.Broken, dir, stopRel, note => progress.Report(new WizardItemState(it.Id, WizardItemKind.Running, note)), ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Diag.Log("Uninstall", "Error", "run " + app.Name, ex);
                    kind = WizardItemKind.Failed; vi = "Lỗi ngoài dự kiến — chi tiết đã ghi vào nhật ký chẩn đoán"; en = "Unexpected error — details were written to the diagnostic log";
                }
                _unRel.Remove(app);
                var done = kind == WizardItemKind.Done;
                // Every outcome except Failed is counted here, including Skipped and Stopped.
                if (kind != WizardItemKind.Failed) _unRemoved++;
                var msg = LanguageManager.IsEnglish ? en : vi;
                // The failure-detail field is filled only for Failed items.
                progress.Report(new WizardItemState(it.Id, kind, msg, kind == WizardItemKind.Failed ? msg : ""));
                SaveUninstallJob(app, done, vi, en);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Diag.Log("Uninstall", "Error", "run", ex);
            _unStatus.Text = L("Gỡ dừng giữa chừng do lỗi ngoài dự kiến — chi tiết đã ghi vào nhật ký chẩn đoán.", "Uninstall stopped due to an unexpected error — details were written to the diagnostic log.");
        }
        finally
        {
            // Sums every entry currently in _unLeft, not only this run's, because this method
            // never clears the list.
            var leftover = _unLeft.Sum(x => x.Items.Count);
            if (leftover > 0)
                _unStatus.Text = (_unStatus.Text.Length > 0 ? _unStatus.Text + " " : "") + L($"Còn {leftover} mục tàn dư — chọn mục muốn xoá bên dưới.", $"{leftover} leftovers found — pick what to delete below.");
            _unBusy = false;
            PaintUnRun();
        }
    }

    /// <summary>Gỡ 1 app: Start-Process trình gỡ + chờ → Windows Installer thật thì arg lặng + chụp snapshot registry; native/MSIX vẫn qua hộp thoại Windows.</summary>
    private async Task<(WizardItemKind, string, string)> UninstallOne(InstalledApp a, string itemId, bool force, string dir, List<RelatedTarget> related, Action<string> note, CancellationToken ct)
    {
        // Store apps return before the snapshot, AV prompt and process stopping.
        if (a.Store) return await UnStoreRemoveAsync(a, itemId); // Windows tự lo việc gỡ; không soạn thêm AppX Removal
        if (a.Entry is not UninstallEntry e) return (WizardItemKind.Failed, "Không có thông tin gỡ cài đặt", "No uninstall info");
        // "Ép gỡ" cũng phải xác minh phần mềm còn trên máy.
        var job = new UninstallRun { owner = this, entry = e, note = note, ct = ct };
        var entryGone = await Task.Run(() => !job.IsStillThere());
        if (entryGone) return (WizardItemKind.Skipped, "Phần mềm này không còn trên máy (đã gỡ từ trước)", "This app is no longer on this PC (already removed)");

        // Taken before anything is stopped or run, so Undo reflects the installed state.
        await UnSnapshotAsync(a, e); // chụp trước gỡ: dùng để Hoàn tác (Undo) sau

        // App cần AV tắt (Defender/AVG/Avast/Bitdefender/Kaspersky/Sophos/ESET/Norton) → hiện prompt song song với cửa sổ gỡ thay vì tạo process tạm tắt (timing kiểu tắt-trước-chụp-sau). Force-override (bỏ qua trình gỡ) bỏ qua prompt này vì override đã biết rõ mình làm gì.
        if (a.Av && !force)
            return await UnAvRunAsync(a, e);

        // Startup entries stay in the review list for display but are never stopped.
        var stop = related.Where(r => r.Kind != RelatedKind.Startup).ToList(); // dừng mọi thứ thuộc app (tiến trình, service, task) — không đụng khởi động cùng Windows
        if (stop.Count > 0)
        {
            await Task.Run(() => UninstallEngine.StopRelated(stop));
        }

        var reboot = false;
        if (!force)
        {
            var cmd = await Task.Run(() => UninstallEngine.BuildCommand(e));
            var inter = UninstallEngine.InteractiveCommand(e); // msiexec→fallback trình-gỡ-có-sẵn; IS's unins000 ≠ null→gỡ im
            var needsUi = HubWorkLogic.SilentMsiNeedsUi(true, e.Hive == RegistryHive.LocalMachine, ElevationService.IsElevated);
            // The skip token cancels only the running command through the linked token, while ct
            // stays the overall cancel.
            using var skip = new CancellationTokenSource();
            using var both = CancellationTokenSource.CreateLinkedTokenSource(ct, skip.Token);
            // A test's UnRunCmd replaces the engine; otherwise UninstallEngine.Run starts the uninstaller.
            var runner = new UninstallRunner { run = UnRunCmd, both = both, skip = skip, job = job };
            BeginUnSkipWatch(a.Name, skip);
            SysInfoWpf.Services.Uninstall.FlowResult res;
            try
            {
                res = await SysInfoWpf.Services.Uninstall.UninstallFlow.RunAsync(
                    cmd, inter, needsUi, runner.RunAsync, job.StillThereAsync, job.OnNeedsClicks, ct, 3, 1000);
            }
            finally { EndUnSkipWatch(); }
            // A user skip that is not an overall cancel is treated as Skipped whatever the flow
            // returned.
            if (skip.IsCancellationRequested && !ct.IsCancellationRequested) res = new SysInfoWpf.Services.Uninstall.FlowResult(UnFlowKind.Skipped, false, "", "");
            if (res.Kind == UnFlowKind.Skipped)
            {
                // Gỡ dở: trình gỡ bị bỏ qua khi thư mục cài vẫn còn.
                var stillInstalled = await Task.Run(job.IsStillThereAfter);
                var hasDir = !string.IsNullOrEmpty(dir);
                var hasDirDisk = hasDir && Directory.Exists(dir); // đĩa còn tồn tại (tách riêng cho log chẩn đoán — trước đây rút gọn)
                Diag.Log("Uninstall", "Info", $"skip {a.Name} still={stillInstalled} dir={hasDirDisk}", null);
                if (!SysInfoWpf.Services.Uninstall.UninstallFlow.ScanAfterSkip(_unScan, stillInstalled, hasDir, hasDirDisk))
                    return stillInstalled ? (WizardItemKind.Stopped, "Đã bỏ qua · phần mềm vẫn còn trên máy", "Skipped · the app is still on this PC") : (WizardItemKind.Stopped, "Đã bỏ qua", "Skipped");
                note(L("Đang quét tàn dư…", "Scanning for leftovers…"));
                var skipRel = await Task.Run(() => UninstallEngine.FindRelated(dir));
                var skipFound = await Task.Run(() => ScanLeftovers(dir, a.Name, skipRel));
                // Any earlier entry for the same app name (case-insensitive) is replaced, so
                // repeating a run does not duplicate leftovers. Apps that share a name share one
                // slot.
                _unLeft.RemoveAll(u => string.Equals(u.App.Name, a.Name, StringComparison.OrdinalIgnoreCase));
                if (skipFound.Count > 0)
                    _unLeft.Add(new UnLeft { App = a, ItemId = itemId, Entry = e, Dir = dir, Related = skipRel, Items = skipFound });
                return (WizardItemKind.Stopped, $"Đã bỏ qua · gỡ dở, {skipFound.Count} mục tàn dư chờ chọn", $"Skipped · partly removed, {skipFound.Count} leftovers to review");
            }
            if (res.Kind == UnFlowKind.Failed)
                return (WizardItemKind.Failed, res.Vi, res.En);
            if (res.Kind == UnFlowKind.Orphan) // app gỡ rồi (trình gỡ báo "không còn cài") nhưng rác còn lại ở Program Files / registry / AppData → nhường cho khung tàn dư tách bên dưới dọn, nhãn y như trường hợp gỡ bình thường
                force = true;
            reboot = res.Reboot;
        }

        // OR-ed across apps, so one app needing a restart keeps the flag set for the run.
        _unReboot |= reboot;
        var rbVi = reboot ? " · cần khởi động lại máy để hoàn tất" : "";
        var rbEn = reboot ? " · restart the PC to finish" : "";
        // Forced removals always scan, because the uninstaller did not run and leftovers are the
        // only clean-up.
        if (!_unScan && !force)
            return (WizardItemKind.Done, "Đã gỡ (không quét tàn dư)" + rbVi, "Removed (leftover scan off)" + rbEn);

        note(L("Đang quét tàn dư…", "Scanning for leftovers…"));
        var lev = force && !LeftoverRules.ForceNameOk(UninstallEngine.CleanName(e.Name)) ? LeftoverLevel.Safe : _unLevel; // force + tên app quá ngắn/chung chung → nhãn tàn dư đề nghị về "An toàn"; dòng do user chọn tay không động
        var rel = await Task.Run(() => UninstallEngine.FindRelated(dir));
        var found = await Task.Run(() => ScanLeftovers(dir, a.Name, rel, level: lev));
        _unLeft.RemoveAll(u => string.Equals(u.App.Name, a.Name, StringComparison.OrdinalIgnoreCase));
        if (found.Count > 0) // có gì còn sót mới lưu — khung tàn dư tách bên dưới hiển thị riêng từng thư mục/khoá
            _unLeft.Add(new UnLeft { App = a, ItemId = itemId, Entry = e, Dir = dir, Related = rel, Items = found, Force = force });
        // The forced label carries no restart suffix, although _unReboot still records it.
        return force
            ? (WizardItemKind.Done, $"Đã ép gỡ · {found.Count} mục tàn dư chờ chọn", $"Force-removed · {found.Count} leftovers to review")
            : (WizardItemKind.Done, (found.Count > 0 ? $"Đã gỡ · {found.Count} mục tàn dư chờ chọn" : "Đã gỡ sạch") + rbVi, (found.Count > 0 ? $"Removed · {found.Count} leftovers to review" : "Removed cleanly") + rbEn);
    }

}
