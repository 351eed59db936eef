/*
 * Runs one windowless background update pass. It takes a per-session named mutex, checks machine
 * conditions and loads the signed catalog. It then decides for each installed app whether to
 * install it, queue it for approval or skip it, makes a restore point if the plan calls for one,
 * and upgrades the chosen apps one at a time through a direct installer or winget. RunAsync wraps
 * RunCoreAsync, and all per-run state lives in a Ctx, so both the normal path and the crash
 * handler end through Finish, which writes that state to the auto-update store in one update and
 * shows a toast. Each upgrade is tracked as an InstallJob, which ManualRunning also reads to yield
 * to an interactive install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Services.AutoUpdate;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.History;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services;

/// <summary>Phiên tự cập nhật chạy nền (`--auto-update`). Không có cửa sổ.</summary>
/// <remarks>
/// Một mình trong tiến trình, mọi lỗi phải nuốt gọn — lỗi ném ra khỏi đây là cả
/// tiến trình chết.
/// Mọi chữ cứ đi hai chiều Vi/En.
/// </remarks>
internal static class AutoUpdateRunner
{
    /// <summary>Tham số dòng lệnh kích hoạt phiên nền.</summary>
    public const string Arg = "--auto-update";

    /// <summary>Tên mutex — chỉ cho một phiên nền chạy cùng lúc.</summary>
    private const string MutexName = @"Local\EVVOVO.VALROLIO.AutoUpdate";

    /// <summary>Ngân sách tổng của phiên nền: 1 giờ 50 phút; kiểm tra trước MỖI mục,
    /// không hủy mục đang chạy.</summary>
    private static readonly TimeSpan Budget = TimeSpan.FromMinutes(110);

    /// <summary>Thời gian dự trù cho một mục trước khi hết ngân sách.</summary>
    private static readonly TimeSpan ItemReserve = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Serializes SaveJob writes, because the heartbeat timer callback saves from a pool thread
    /// while UpdateOne saves from the run's own flow.
    /// </summary>
    private static readonly object JobGate = new();

    /// <summary>
    /// Pairs a Vietnamese and an English text into the tuple shape that AddItem and AddNotRun take
    /// as a reason.
    /// </summary>
    private static (string vi, string en) Bi(string vi, string en) => (vi, en);

    /// <summary>Chạy toàn bộ phiên. Trả 0 khi ổn, 1 khi lỗi không lường trước.</summary>
    /// <remarks>Toàn bộ việc chạy nằm trên pool luồng: mutex kiểu Mutex phải được
    /// giữ và nhả trên CÙNG một luồng.</remarks>
    public static Task<int> RunAsync(string[] args)
        => Task.Run(() =>
        {
            // Process start time anchors the time budget, so time spent before this point counts
            // against it. If it can't be read, the current time is used instead, giving the
            // session the full budget from here.
            DateTime processStartUtc;
            try { using var p = Process.GetCurrentProcess(); processStartUtc = p.StartTime.ToUniversalTime(); }
            catch (Exception) { processStartUtc = DateTime.UtcNow; }

            // Created without initial ownership; WaitOne(0) below tries to take it without
            // waiting, so a second concurrent run exits at once with 0 instead of queuing.
            using var mutex = new Mutex(false, MutexName);
            bool got;
            try { got = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { got = true; }   // tiến trình trước chết giữa chừng, mutex đã được nhận lại
            if (!got)
            {
                Diag.Log("AutoUpdate", "Info", "da co phien nen khac dang chay => thoat");
                return 0;
            }

            // Ctx is created out here so the catch below can still see how far the run got.
            // Blocking on GetResult keeps this lambda on its pool thread, which the ReleaseMutex
            // in finally needs.
            var ctx = new Ctx();
            try { return RunCoreAsync(ctx, processStartUtc).GetAwaiter().GetResult(); }
            catch (Exception e)
            {
                Diag.Log("AutoUpdate", "Error", "phien nen loi", e);
                // A crash summary is written only when the run had reached the point that creates
                // Sum and Finish hasn't already run. Items that already have an outcome keep it;
                // remaining candidates are marked NotRun.
                if (ctx.Sum != null && !ctx.Finished)
                {
                    try
                    {
                        ctx.Sum.ErrorVi = "Phiên nền dừng vì lỗi bất ngờ (chi tiết trong nhật ký chẩn đoán).";
                        ctx.Sum.ErrorEn = "The background run stopped on an unexpected error (details in the diagnostic log).";
                        AddNotRun(ctx, Bi("phiên nền dừng vì lỗi", "the run stopped on an error"));
                        Finish(ctx, 1, true);
                    }
                    catch (Exception e2) { Diag.Log("AutoUpdate", "Error", "ghi phien loi", e2); }
                }
                return 1;
            }
            finally { try { mutex.ReleaseMutex(); } catch { } }
        });

    /// <summary>
    /// Returns 0 for a finished or deferred run and for a disabled feature, and 2 when the signed
    /// catalog can't be loaded. Every exit after the summary is created goes through Finish.
    /// </summary>
    private static async Task<int> RunCoreAsync(Ctx ctx, DateTime processStartUtc)
    {
        const string cap = "AutoUpdate";
        var store = AutoUpdateService.LoadStore();
        // A disabled feature returns before Sum is set, so nothing is written to the store and no
        // toast is shown.
        if (!store.Settings.Enabled)
        {
            Diag.Log(cap, "Info", "tinh nang dang tat => thoat");
            return 0;
        }
        // Sum is stored on ctx before any step that can throw, so the outer handler can save a
        // partial summary.
        var sum = ctx.Sum = new SessionSummary { StartedUtc = DateTime.UtcNow };
        var pendingAdd = ctx.PendingAdd;
        var pendingRemove = ctx.PendingRemove;
        var toInstall = ctx.ToInstall;

        Diag.Log(cap, "Info", "bat dau phien nen");

        // 1) Điều kiện máy — pin, kết nối đo lưu lượng, chờ khởi động lại.
        var (onBattery, batteryPercent) = AutoUpdateService.ReadBattery();
        // Defer ends the run with only the gate reason recorded; ScanOnly scans and records
        // results but installs nothing; other modes allow installs.
        var gate = AutoUpdateSession.Check(new GateInput
        {
            ManualSessionRunning = ManualRunning(),
            PendingReboot = WindowsInstallEnvironment.RebootPendingNow(),
            OnBattery = onBattery,
            BatteryPercent = batteryPercent,
            Metered = AutoUpdateService.IsMetered(),
            AllowOnBattery = store.Settings.AllowOnBattery
        });
        sum.Gate = gate.Mode;
        sum.GateVi = gate.Vi;
        sum.GateEn = gate.En;
        if (gate.Mode == GateMode.Defer)
        {
            Diag.Log(cap, "Info", "hoan phien: " + gate.En);
            return Finish(ctx);
        }

        // 2) Danh mục đã KÝ. Không nạp được => KHÔNG làm gì.
        var loaded = await SoftwareCenterService.LoadCatalogAsync().ConfigureAwait(false);
        // Trust.Ok must be exactly true, so a null result or a null trust also counts as failure;
        // the run then records an error and returns 2 without touching any app.
        if (loaded?.Trust?.Ok != true)
        {
            sum.ErrorVi = "Không nạp được danh mục phần mềm đã ký (cần mạng hoặc bản lưu còn hạn).";
            sum.ErrorEn = "Could not load the signed software catalog (needs internet or a valid saved copy).";
            Diag.Log(cap, "Warn", "khong nap duoc danh muc: " + (loaded?.Trust?.Error) + " " + loaded?.OnlineError);
            return Finish(ctx, 2);
        }
        var catalog = loaded.Trust!.Catalog;

        // Without winget, installed versions come only from Detection and the pin index is empty,
        // so only apps with a direct version can pass the route check below.
        var hasWinget = AppCenterService.IsAvailable(out _);
        var installer = new SoftwareInstallService();
        var apps = AppCatalog.FromSignedCatalog(
            catalog,
            SoftwareCenterService.MachineArch,
            typeof(AutoUpdateRunner).Assembly.GetName().Version!.ToString(),
            Environment.OSVersion.Version.Build,
            installer,
            hasWinget);
        // Cùng một bộ lọc liên kết hỏng với giao diện.
        var policyText = await LinkHealthService.RefreshAsync();
        // Apps that HiddenApps reports are removed before scanning; when none are reported, the
        // list is left as it is.
        var broken = LinkHealthService.HiddenApps(apps, policyText);
        if (broken.Count > 0)
        {
            apps = apps.Where(a => !broken.Contains(a)).ToList();
        }
        // Categories are indexed by Slug, keeping the first of any duplicates, so a repeated slug
        // can't make ToDictionary throw.
        var catIndex = catalog.Categories.GroupBy(c => c.Slug).ToDictionary(g => g.Key, g => g.First());
        // When winget is missing, both indexes are empty case-insensitive dictionaries, so later
        // lookups by Id simply miss.
        var installed = hasWinget ? AppCatalog.IndexInstalled(AppCenterService.Installed().rows) : new Dictionary<string, WingetRow>(StringComparer.OrdinalIgnoreCase);
        var winPins = hasWinget ? AutoUpdatePolicy.IndexPins(AutoUpdateService.PinList().pins) : new Dictionary<string, WingetPin>(StringComparer.OrdinalIgnoreCase);
        var detector = new SoftwareDetectService();
        var now = ApiSigner.UnixNow();
        var scanOnly = gate.Mode == GateMode.ScanOnly;
        // Stays null unless some app needs the running-process check; it is then filled once and
        // reused for the rest of the loop.
        List<string>? running = null;

        foreach (var a in apps)
        {
            // Phiếu hết hạn là phiếu không được phép tồn tại — không tra cứu thêm.
            if (a.ApprovedVersion.Length == 0 || now >= a.ExpiresAt) continue;
            var hasDirect = a.DirectVersion != null;
            // An app needs either a direct version, or winget present and a non-empty Id;
            // otherwise there is no route to update it.
            if (!hasDirect && !(hasWinget && a.Id.Length > 0)) continue;

            // InstalledVersion can return "?" for a winget row without a version; that is
            // non-empty, so the app still counts as installed.
            var have = InstalledVersion(a, installed, detector);
            if (have.Length == 0) continue;   // app không cài => cài đặt tự động KHÔNG động tới
            var pkg = HubListLogic.PackageFor(a, catalog);
            var key = AutoUpdatePolicy.KeyOf(a.Id, pkg?.Slug);
            if (key.Length == 0) continue;

            // newer is true only when the comparison returns a value below zero, e.g. installed
            // 1.2 against approved 1.3; a null comparison counts as not newer.
            var newer = SoftwareDetectLogic.CompareVersions(have, a.ApprovedVersion) is { } cmp && cmp < 0;
            // Ghim winget: là của mình khi khớp đúng ghim đã ghi lại.
            var wingetPin = !hasDirect && winPins.TryGetValue(a.Id, out var wp) ? wp.Kind : default;
            // recorded is true only when the store holds an owned pin for this Id that equals the
            // current pin kind; Effective weighs it together with the pin itself.
            var recorded = store.OwnedPins.TryGetValue(a.Id ?? "", out var owned) && owned == wingetPin;
            // A stored per-key policy, when present, is combined with a default built from
            // package, category and the interactive flag, plus the pin information.
            var policy = AutoUpdatePolicy.Effective(
                store.Policies.TryGetValue(key, out var pol) ? pol : null,
                AutoUpdatePolicy.DefaultFor(pkg, catIndex.GetValueOrDefault(a.CategoryKey), a.Interactive),
                wingetPin,
                recorded);

            var nameEn = string.IsNullOrEmpty(a.Name) ? key : a.Name;
            var nameVi = string.IsNullOrEmpty(a.NameVi) ? nameEn : a.NameVi;
            var label = LanguageManager.IsEnglish ? nameEn : nameVi;

            // Apps already up to date, or set to Never, are queued for removal from the pending
            // list, which clears any earlier approval request for them.
            if (!newer || policy == AppPolicy.Never) { pendingRemove.Add(key); continue; }

            var busy = false;
            if (policy == AppPolicy.Auto && !a.Interactive && !scanOnly)   // chỉ tra tiến trình khi cần, vì tốn
            {
                running ??= AutoUpdateService.RunningProcessPaths();
                var sd = a.Detection?.Detect;
                // Install folders are looked up by the detection display name when it is set,
                // otherwise by the app name.
                busy = AutoUpdatePolicy.IsAppRunning(AutoUpdateService.InstallDirs(
                    !string.IsNullOrEmpty(sd?.DisplayName) ? sd!.DisplayName! : a.Name,
                    sd?.Publisher ?? ""), running);
            }

            var c = new Candidate
            {
                App = a, Package = pkg, Key = key, Installed = have,
                Name = label, NameVi = nameVi, NameEn = nameEn
            };
            // Install queues the candidate for step 4; the skip outcomes are recorded in the
            // summary at once and never reach the installers.
            switch (AutoUpdatePolicy.Decide(policy, newer, a.Interactive, scanOnly, busy))
            {
                case AppDecision.Install: toInstall.Add(c); break;
                case AppDecision.Pending:
                    // Luôn ghi lại vào danh sách chờ; chỉ báo trong tổng kết khi
                    // bản này chưa có trong danh sách chờ.
                    var fresh = !store.Pending.Any(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase) && p.ToVersion == a.ApprovedVersion);
                    pendingAdd.Add(new PendingUpdate { Key = key, Name = label, NameVi = nameVi, NameEn = nameEn, FromVersion = have, ToVersion = a.ApprovedVersion });
                    if (fresh) AddItem(sum, c, ItemOutcome.PendingApproval);
                    break;
                case AppDecision.SkipRunning: AddItem(sum, c, ItemOutcome.SkippedRunning); break;
                case AppDecision.SkipInteractive: AddItem(sum, c, ItemOutcome.SkippedInteractive); break;
                case AppDecision.SkipScanOnly: AddItem(sum, c, ItemOutcome.SkippedScanOnly); break;
            }
        }
        Diag.Log(cap, "Info", $"quet xong: {toInstall.Count} cap nhat tu dong, {pendingAdd.Count} cho duyet, scanOnly={scanOnly}");

        // 3) Điểm khôi phục — một lần khi sắp động vào máy, đo bằng KẾT QUẢ (có
        // cái mới thêm hay không), không tin mỗi giá trị lệnh trả về.
        if (toInstall.Count > 0)
        {
            // Plan returns a fixed restore result when no point should or can be made, based on
            // mode, item count and whether system protection is on; null means try to create one.
            var restorePlan = AutoUpdateSession.Plan(store.Settings.RestoreMode, toInstall.Count, AutoUpdateService.SystemProtectionOn());
            if (restorePlan != null)
            {
                sum.Restore = restorePlan!.Value;
            }
            else
            {
                // Success is judged by comparing the restore point lists taken before and after
                // the create call; the call's own return value is only logged.
                var before = AutoUpdateService.ListRestorePoints();
                var called = AutoUpdateService.CreateRestorePoint("EVVOVO - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " (auto update)");
                var after = AutoUpdateService.ListRestorePoints();
                sum.Restore = AutoUpdateSession.Verify(before, after, DateTime.UtcNow);
                Diag.Log(cap, "Info", $"diem khoi phuc: goi={called} truoc={before.Count} sau={after.Count} => {sum.Restore}");
            }
            (sum.RestoreVi, sum.RestoreEn) = AutoUpdateSession.RestoreText(sum.Restore);
        }

        // 4) Cài từng app một.
        var consent = store.Settings.ConsentUtc is not null;
        // No cancellation is used, so an item in progress always runs to its end and stopping
        // happens only between items.
        var token = CancellationToken.None;
        foreach (var c in toInstall)
        {
            // Checked before each item, from process start, the current time, the overall budget
            // and the reserve for one item.
            if (!AutoUpdateSession.CanStartItem(processStartUtc, DateTime.UtcNow, Budget, ItemReserve))
            {
                Diag.Log(cap, "Warn", "het thoi gian phien => dung cac muc con lai");
                AddNotRun(ctx, Bi("hết thời gian của phiên nền", "the background run time limit was reached"));
                break;
            }
            // Checked before every item, because a manual install can begin while the background
            // run is working.
            if (ManualRunning())
            {
                Diag.Log(cap, "Info", "nguoi dung vua bat dau cai tay => dung phien nen");
                AddNotRun(ctx, Bi("bạn đang cài phần mềm trong EVVOVO", "you are installing software in EVVOVO"));
                break;
            }
            // The lock is held around a single item only, so another installer can take it between
            // items; when it is taken, this item is recorded as SkippedBusy and the loop moves on.
            var lock0 = InstallLock.TryAcquire();
            if (lock0 == null)
            {
                Diag.Log(cap, "Info", "dang co trinh cai khac => bo qua " + c.Key);
                AddItem(sum, c, ItemOutcome.SkippedBusy);
                continue;
            }
            ItemOutcome outcome;
            // A throw inside one update becomes Failed for that item only, and the lock is
            // released in finally either way.
            try { outcome = await UpdateOne(c, installer, detector, consent, token).ConfigureAwait(false); }
            catch (Exception e) { Diag.Log(cap, "Error", "cap nhat " + c.Key, e); outcome = ItemOutcome.Failed; }
            finally { lock0.Dispose(); }
            AddItem(sum, c, outcome);
            if (outcome is ItemOutcome.Updated or ItemOutcome.UpdatedNeedsReboot)
                pendingRemove.Add(c.Key);   // đã cập nhật => bỏ khỏi danh sách chờ
        }

        return Finish(ctx);
    }

    /// <summary>
    /// ToVersion uses Target when UpdateOne set it from a winget version fallback, otherwise the
    /// approved version. A reason with empty Vietnamese text is appended to neither message.
    /// </summary>
    private static void AddItem(SessionSummary sum, Candidate c, ItemOutcome o, (string vi, string en)? reason = null)
    {
        var (vi, en) = AutoUpdateSession.ItemText(o);
        if (reason is { } r && r.vi.Length > 0) { vi += " (" + r.vi + ")"; en += " (" + r.en + ")"; }
        sum.Items.Add(new SessionItem
        {
            Key = c.Key, Name = c.Name, NameVi = c.NameVi, NameEn = c.NameEn,
            ToVersion = c.Target.Length > 0 ? c.Target : c.App.ApprovedVersion,
            Outcome = o, MessageVi = vi, MessageEn = en
        });
    }

    /// <summary>Đánh dấu nhóm chưa chạy — chỉ cho mục CHƯA có kết quả. Giữ kết
    /// quả thật, để phiên đứt giữa chừng không xoá mất cái đã cài được.</summary>
    private static void AddNotRun(Ctx ctx, (string vi, string en) reason)
    {
        if (ctx.Sum == null) return;
        // HashSet.Add returns false for keys already in the summary, so real outcomes are kept and
        // no candidate is added twice.
        var have = new HashSet<string>(ctx.Sum.Items.Select(i => i.Key), StringComparer.OrdinalIgnoreCase);
        foreach (var c in ctx.ToInstall)
        {
            if (have.Add(c.Key))
                AddItem(ctx.Sum, c, ItemOutcome.NotRun, reason);
        }
    }

    /// <summary>Bản đang cài: dòng winget nếu có, không thì dò theo Detection.</summary>
    private static string InstalledVersion(CatalogApp a, IReadOnlyDictionary<string, WingetRow> installed, SoftwareDetectService detector)
    {
        // A winget row wins over Detection, and an empty row version yields "?". An empty return
        // means not installed; detection errors are logged silently and also return empty.
        if (a.Id.Length > 0 && installed.TryGetValue(a.Id, out var row))
            return row.Version.Length > 0 ? row.Version : "?";
        try { return a.Detection == null ? "" : detector.Detect(null, a.Detection)?.InstalledVersion ?? ""; }
        catch (Exception e) { Diag.Silent("AutoUpdate.Detect", e); return ""; }
    }

    private static void SaveJob(InstallJob j)
    {
        // InstallJobStore.Update is given an upsert of the whole job, so each save replaces that
        // job's stored entry.
        lock (JobGate)
            InstallJobStore.Update(InstallJobStore.DefaultPath, s => s.Upsert(j));
    }

    /// <summary>Một app. Khóa cài đặt đã được giữ ở ngoài.</summary>
    private static async Task<ItemOutcome> UpdateOne(Candidate c, ISoftwareInstaller installer, SoftwareDetectService detector, bool consent, CancellationToken ct)
    {
        const string cap = "AutoUpdate";
        var a = c.App;
        // Saved at PreCheck before any work, so readers of the job store see this run's job and
        // its pid from the start.
        var job = new InstallJob
        {
            Slug = c.Package?.Slug ?? "", WingetId = a.Id ?? "", Name = c.Name, Action = "upgrade",
            TargetVersion = a.ApprovedVersion, FromVersion = InstallHistoryLogic.KnownVersion(c.Installed),
            Source = "auto", State = JobState.PreCheck, Pid = Environment.ProcessId, HeartbeatUtc = DateTime.UtcNow
        };
        SaveJob(job);
        // Every 10 seconds the timer refreshes HeartbeatUtc and saves; locking job keeps these
        // saves apart from state changes made by the progress callbacks.
        using var beat = new Timer(_ => { lock (job) { job.HeartbeatUtc = DateTime.UtcNow; SaveJob(job); } },
            null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));

        try
        {
            var outcome = ItemOutcome.Failed;
            var code = "";
            AppCenterService.VersionFallback? fallback = null;
            var directPkg = a.DirectPackage;
            var directVer = a.DirectVersion;
            WingetRouteDecision? route = null;
            // Only apps without a direct version ask for a pinned route. DirectPinned turns it
            // into a direct install; Blocked runs neither route, so the outcome stays Failed with
            // code "pinned:" plus the route code.
            if (directVer == null)
            {
                route = await AppCenterService.PinnedRouteAsync(
                        a.ApprovedWingetPackage,
                        a.ApprovedWinget,
                        true,
                        ct)
                    .ConfigureAwait(false);
            }
            if (route?.Kind == WingetRouteKind.DirectPinned)
            {
                directPkg = route.Package;
                directVer = route.Pinned;
            }
            var useWinget = directVer == null && route?.Kind != WingetRouteKind.Blocked;
            if (route?.Kind == WingetRouteKind.Blocked)
            {
                code = "pinned:" + route.Code;
                Diag.Log(cap, "Warn", "winget-pinned " + c.Key + " blocked: " + route.Code);
            }
            if (directVer != null)
            {
                lock (job) job.State = JobState.Downloading;
                // Each install gets its own work folder under WorkRoot, named by the first 12
                // characters of a new GUID in N format.
                var req = new SoftwareInstallRequest
                {
                    Package = directPkg, Version = directVer,
                    WorkDir = Path.Combine(SoftwareCenterService.WorkRoot, Guid.NewGuid().ToString("N")[..12]),
                    PortableRoot = SoftwareCenterService.PortableRoot,
                    UserConsented = true,
                    AcceptedTermsInApp = consent
                };
                // Installer stages map onto job states; any stage not listed keeps the current
                // state.
                var progress = new Progress<SoftwareInstallProgress>(p => { lock (job) job.State = p.Stage switch
                {
                    SoftwareInstallStage.Downloading => JobState.Downloading,
                    SoftwareInstallStage.Verifying => JobState.VerifyingFile,
                    SoftwareInstallStage.WaitingForUser or SoftwareInstallStage.Installing => JobState.Installing,
                    SoftwareInstallStage.VerifyingInstall => JobState.VerifyingInstalled,
                    _ => job.State
                }; });
                var r = await installer.InstallAsync(req, progress, ct).ConfigureAwait(false);
                // The code is the exit code when there is one, else the error name, else empty.
                code = r?.ExitCode?.ToString() ?? r?.Error.ToString() ?? "";
                if (SoftwareInstallQueue.Classify(r, false) == QueueState.Done)
                {
                    detector.Invalidate();
                    var atv = detector.Detect(null, directVer)?.InstalledVersion ?? "";
                    // Thoát 0 nhưng máy vẫn không thấy bản mới thì không tin.
                    var good = !(r.InstalledPath.Length <= 0 && !r.RebootRequired) || SoftwareDetectLogic.CompareVersions(atv, a.ApprovedVersion) is { } cv && cv >= 0;
                    if (!good && route?.Kind == WingetRouteKind.DirectPinned && !string.IsNullOrEmpty(a.Id) && !ct.IsCancellationRequested)
                    {
                        // Gói ghim theo winget: dò không thấy bản mới thì hỏi lại winget.
                        good = WingetLogic.VerifyInstalled(a.Id, a.ApprovedVersion, AppCenterService.InstalledOne(a.Id).rows) == WingetVerify.Verified;
                    }
                    outcome = !good ? ItemOutcome.Unverified : r.RebootRequired ? ItemOutcome.UpdatedNeedsReboot : ItemOutcome.Updated;
                }
                else { outcome = ItemOutcome.Failed; }
                if (outcome == ItemOutcome.Failed) Diag.Log(cap, "Warn", "direct " + c.Key + " " + r?.Error + ": " + r?.TechLog);
                // After a direct attempt, FallBackToWinget decides from the route and the error
                // whether winget runs too; if so, winget's outcome replaces the direct one.
                useWinget = WingetRoute.FallBackToWinget(route, r?.Error);
            }
            if (useWinget)
            {
                lock (job) job.State = JobState.Installing;
                var (res, verify, fb) = AppCenterService.AutoActEx(
                    WingetAction.Upgrade, a.Id,
                    p => { lock (job) job.State = p.Phase == WingetPhase.Downloading ? JobState.Downloading : p.Phase == WingetPhase.Installing ? JobState.Installing : job.State; },
                    a.ApprovedVersion,
                    a.ApprovedArchitecture,
                    false,
                    consent,
                    false,
                    "",
                    a.ApprovedScope,
                    ct,
                    a.Store);
                // Formatted as eight hex digits of the exit code, e.g. 1 gives 0x00000001 and -1
                // gives 0xFFFFFFFF; empty when winget didn't start or timed out.
                code = res.Started && !res.TimedOut ? "0x" + res.ExitCode.ToString("X8") : "";
                // These three exit codes map to SkippedRunning before general classification;
                // other results go through ClassifyWinget, which takes the timeout flag, the exit
                // code and whether the install was verified.
                outcome = res.ExitCode is (-1978334975 or -1978334973 or -1978334959) ? ItemOutcome.SkippedRunning
                    : HubListLogic.ClassifyWinget(res.TimedOut, res.ExitCode, verify == WingetVerify.Verified) switch
                    {
                        WingetOutcome.Done => HubListLogic.IsRebootExit(res.ExitCode) ? ItemOutcome.UpdatedNeedsReboot : ItemOutcome.Updated,
                        WingetOutcome.Unverified => ItemOutcome.Unverified,
                        _ => ItemOutcome.Failed
                    };
                if (outcome != ItemOutcome.Updated) Diag.Log(cap, "Warn", "winget " + a.Id + " exit " + code + ": " + WingetLogic.Tail(res.Out + "\n" + res.Err, 4));
                // The version fallback is kept only on success, so a failed run never changes the
                // target version.
                fallback = outcome is ItemOutcome.Updated or ItemOutcome.UpdatedNeedsReboot ? fb : null;
            }

            // Stops further heartbeats before the final state is written; the timer itself is
            // disposed in finally.
            beat.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            var (mvi, men) = AutoUpdateSession.ItemText(outcome);
            if (fallback != null)
            {
                (mvi, men) = (mvi + " · " + fallback.Note.Vi, men + " · " + fallback.Note.En);
                // When winget installed a different version than approved, that version replaces
                // the target on both the job and the candidate, so the summary shows what was
                // actually installed.
                lock (job) { if (fallback.Installed.Length > 0) job.TargetVersion = c.Target = fallback.Installed; }
            }
            lock (job)
            {
                // SkippedRunning becomes Cancelled rather than Failed; every outcome not listed
                // here is stored as Failed.
                job.State = outcome switch
                {
                    ItemOutcome.Updated or ItemOutcome.UpdatedNeedsReboot => JobState.Done,
                    ItemOutcome.Unverified => JobState.Unverified,
                    ItemOutcome.SkippedRunning => JobState.Cancelled,
                    _ => JobState.Failed
                };
                job.PendingReboot = outcome == ItemOutcome.UpdatedNeedsReboot;
                job.ErrorCode = code;
                // Pid 0 and a null Percent mark the job as no longer owned by a running process.
                job.Pid = 0; job.Percent = null;
                job.MessageVi = mvi; job.MessageEn = men;
                SaveJob(job);
            }
            return outcome;
        }
        finally { beat.Dispose(); }
    }

    /// <summary>
    /// Finished is set first, so if the save or the toast throws, the outer handler won't try to
    /// finish the run a second time. Returns the code it was given.
    /// </summary>
    private static int Finish(Ctx ctx, int code = 0, bool crashed = false)
    {
        ctx.Finished = true;
        const string cap = "AutoUpdate";
        var sum = ctx.Sum!;
        sum.FinishedUtc = DateTime.UtcNow;
        // Pending removals, pending additions and the last-run summary all go to the store in one
        // TryUpdate call; a failed save is only logged.
        var w = AutoUpdateService.TryUpdate(s =>
        {
            foreach (var k in ctx.PendingRemove) s.RemovePending(k);
            foreach (var p in ctx.PendingAdd) s.AddPending(p);
            s.LastRun = sum;
        });
        if (!w.saved) Diag.Log(cap, "Warn", "khong luu duoc tong ket phien vao auto_update.json");
        Diag.Log(cap, "Info", $"ket thuc phien: gate={sum.Gate} cap nhat={sum.Count(ItemOutcome.Updated) + sum.Count(ItemOutcome.UpdatedNeedsReboot)} loi={sum.Count(ItemOutcome.Failed)} chua xac minh={sum.Count(ItemOutcome.Unverified)} chua chay={sum.Count(ItemOutcome.NotRun)} diem khoi phuc={sum.Restore} code={code}");

        var english = LanguageManager.IsEnglish;
        // When Toast returns nothing, a crashed run still shows a toast carrying the error text.
        var t = AutoUpdateSession.Toast(sum);
        if (t != null) AutoUpdateService.ShowToast(english ? t.Value.titleEn : t.Value.titleVi, english ? t.Value.bodyEn : t.Value.bodyVi);
        else if (crashed) AutoUpdateService.ShowToast(english ? "EVVOVO background updates stopped" : "EVVOVO: tự cập nhật nền bị dừng", english ? sum.ErrorEn : sum.ErrorVi);
        return code;
    }

    /// <summary>
    /// Reads the job store again on each call and passes PidAlive, the current time and this
    /// process id to ManualSessionRunning.
    /// </summary>
    private static bool ManualRunning()
        => AutoUpdateSession.ManualSessionRunning(InstallJobStore.Load(InstallJobStore.DefaultPath), PidAlive, DateTime.UtcNow, Environment.ProcessId);

    private static bool PidAlive(int pid)
    {
        // A pid that no longer exists makes GetProcessById throw, which is reported as not alive;
        // any other error is treated the same way.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (Exception) { return false; }
    }

    /// <summary>Trạng thái riêng của một phiên nền.</summary>
    private sealed class Ctx
    {
        /// <summary>
        /// Stays null until RunCoreAsync gets past the enabled check; the crash handler and
        /// AddNotRun both test for null.
        /// </summary>
        public SessionSummary? Sum;
        public bool Finished;
        /// <summary>
        /// The three lists are filled during the scan and install loop, and the pending lists are
        /// written to the store only in Finish.
        /// </summary>
        public readonly List<PendingUpdate> PendingAdd = new();
        public readonly List<string> PendingRemove = new();
        public readonly List<Candidate> ToInstall = new();
    }

    /// <summary>
    /// Target stays empty unless a winget version fallback installed a version other than the
    /// approved one.
    /// </summary>
    private sealed class Candidate
    {
        public CatalogApp App = null!;
        public SoftwarePackage? Package;
        public string Key = "", Installed = "", Name = "", NameVi = "", NameEn = "", Target = "";
    }
}
