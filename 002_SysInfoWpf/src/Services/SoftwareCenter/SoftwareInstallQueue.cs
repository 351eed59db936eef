using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.SoftwareCenter;

/// Hàng đợi cài: TỐI ĐA 1 tiến trình cài một thời điểm (không cài song song).
/// Cancel một app không chạm app khác: mỗi item một CancellationTokenSource riêng.
public sealed class SoftwareInstallQueue
{
    private readonly List<SoftwareQueueItem> _items = new();
    private readonly object _lock = new();
    private readonly ISoftwareInstaller _installer;
    private readonly ISoftwareDetector? _detector;
    private readonly Func<SoftwareQueueItem, string> _workDir;
    private readonly string _portableRoot;
    private bool _running;

    /// Báo thay đổi trạng thái (handler dispatcher UI).
    public event Action<SoftwareQueueItem>? Changed;

    /// Sau khi installer báo xong, query detector để xác minh máy thật có app — exit code ≠ sự thật.
    /// Không detector hoặc cài lỗi trước đó → không phí chạy dò lại.
    public int VerifyAttempts { get; set; } = 3;
    public TimeSpan VerifyRetryDelay { get; set; } = TimeSpan.FromSeconds(3);

    /// portableRoot cho item Portable (null → "").
    public SoftwareInstallQueue(ISoftwareInstaller installer, Func<SoftwareQueueItem, string> workDir,
                                string portableRoot, ISoftwareDetector? detector = null)
    {
        _installer = installer;
        _workDir = workDir;
        _portableRoot = portableRoot ?? "";
        _detector = detector;
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate while Add or the run loop changes the list.
    /// </summary>
    public IReadOnlyList<SoftwareQueueItem> Items { get { lock (_lock) return _items.ToList(); } }
    public bool IsRunning { get { lock (_lock) return _running; } }

    /// Thêm một gói vào hàng đợi. Không cho thêm gói không cài tự động được hay gói đang chờ/chạy.
    /// Gác ở đây để mọi caller đều qua cùng một cửa.
    public SoftwareQueueItem? Add(PackageView v)
    {
        if (v is null || !v.CanQueue || !SoftwareCenterPlanner.IsAutoAction(v.Package.Action)) return null;
        lock (_lock)
        {
            // Duplicates are checked by slug among Pending and Running items only. A finished,
            // failed or cancelled entry for the same slug does not block re-adding.
            if (_items.Any(x => x.Slug == v.Package.Slug && x.State is QueueState.Pending or QueueState.Running)) return null;
            var it = new SoftwareQueueItem { View = v };
            _items.Add(it);
            return it;
        }
    }

    private void Report(SoftwareQueueItem it) => Changed?.Invoke(it);

    /// Hủy một item. Pending → Cancelled luôn; đang Running → Cancel token (installer dọn tmp rồi trả
    /// lỗi; gói đã xong thì không bị ảnh hưởng).
    public void Cancel(SoftwareQueueItem it)
    {
        if (!it.CanCancel) return;
        // The token is cancelled for Running items too; their final state is set by RunAsync once
        // the installer returns or throws.
        it.Cts.Cancel();
        if (it.State == QueueState.Pending)
        {
            it.LocalError = SoftwareInstallError.UserCancelled;
            it.State = QueueState.Cancelled;
            Report(it);
        }
    }

    public void CancelAll()
    {
        // Iterates a snapshot, so Cancel never runs against a list being changed.
        foreach (var it in Items) Cancel(it);
    }

    /// Làm lại một item Warning/Failed/Cancelled — token mới (token đã Cancel không dùng lại được).
    public bool Retry(SoftwareQueueItem it)
    {
        if (!it.CanRetry || IsRunningItem(it)) return false;
        // A cancelled source cannot be reset, so the old one is disposed and a fresh one is
        // created for the retry.
        it.Cts.Dispose();
        it.Cts = new CancellationTokenSource();
        it.Result = null; it.LocalError = SoftwareInstallError.None;
        it.BytesDone = it.BytesTotal = null; it.DetailVi = it.DetailEn = "";
        it.Stage = SoftwareInstallStage.Queued; it.State = QueueState.Pending;
        Report(it);
        return true;
    }
    private bool IsRunningItem(SoftwareQueueItem it) => it.State == QueueState.Running;

    /// Phân loại kết quả — pure static cho test.
    public static QueueState Classify(SoftwareInstallResult? r, bool cancelledByUs)
    {
        // Cancellation overrides every other error, even when there is no result.
        if (cancelledByUs || r?.Error == SoftwareInstallError.UserCancelled) return QueueState.Cancelled;
        if (r is null) return QueueState.Failed;
        // RebootRequired counts as Done. NotDetectedAfterInstall becomes Warning, which still
        // allows a retry.
        return r.Error switch
        {
            SoftwareInstallError.None or SoftwareInstallError.RebootRequired => QueueState.Done,
            SoftwareInstallError.NotDetectedAfterInstall => QueueState.Warning,
            _ => QueueState.Failed,
        };
    }

    /// Chạy hàng đợi: mỗi lần một gói Pending, cho đến khi hết item hoặc stop. Item tự xếp vào hàng
    /// sau khi chạy xong được lấy tiếp (vòng lặp), không chỉ snapshot lúc gọi.
    public async Task RunAsync(CancellationToken stop = default)
    {
        // Only one run loop at a time; a second call returns at once instead of waiting for the
        // first.
        lock (_lock) { if (_running) return; _running = true; }
        // Stopping the run cancels every item, not just the current one, so pending items end as
        // Cancelled.
        using var reg = stop.Register(CancelAll);
        try
        {
            while (!stop.IsCancellationRequested)
            {
                SoftwareQueueItem? it;
                // Takes the first Pending item on each pass, so items added or retried during the
                // run are picked up in list order.
                lock (_lock) it = _items.FirstOrDefault(x => x.State == QueueState.Pending);
                if (it is null) break;
                it.State = QueueState.Running; Report(it);
                var ct = it.Cts.Token;
                SoftwareInstallResult? result = null;
                try
                {
                    var v = it.View;
                    // Action and chosen version are checked again at run time, because the view
                    // may have changed since Add.
                    if (!SoftwareCenterPlanner.IsAutoAction(v.Package.Action) || v.Chosen is null || v.Chosen.Invalid.Length > 0)
                    {
                        result = new SoftwareInstallResult { Error = SoftwareInstallError.NotAllowedByAction };
                    }
                    else
                    {
                        // A cancel between dequeue and start throws here, so the item ends
                        // Cancelled without the installer being called.
                        ct.ThrowIfCancellationRequested();
                        var req = new SoftwareInstallRequest
                        {
                            Package = v.Package, Version = v.Chosen,
                            WorkDir = _workDir(it), PortableRoot = _portableRoot, UserConsented = true,
                        };
                        var prog = new InlineProgress(p =>
                        {
                            it.Stage = p.Stage; it.BytesDone = p.BytesDone; it.BytesTotal = p.BytesTotal;
                            it.DetailVi = p.DetailVi ?? ""; it.DetailEn = p.DetailEn ?? ""; Report(it);
                        });
                        // ConfigureAwait(true) resumes on the captured context, so progress, state
                        // changes and Changed keep firing there.
                        result = await _installer.InstallAsync(req, prog, ct).ConfigureAwait(true);
                        if (NeedsVerify(result))
                            await VerifyAsync(it, result!, ct).ConfigureAwait(true);
                    }
                }
                catch (OperationCanceledException) { it.LocalError = SoftwareInstallError.UserCancelled; }
                catch (Exception ex)
                {
                    it.LocalError = SoftwareInstallError.Unknown;
                    Diag.Log("InstallQueue", "Warn", "install item", ex);
                    it.DetailVi = UserErrorText.Describe(ex, false); it.DetailEn = UserErrorText.Describe(ex, true);
                }
                it.Result = result;
                // Without a result, only a cancellation gives Cancelled; any other exception gives
                // Failed. A result with Error None stays Done even if the token was cancelled
                // late.
                it.State = result is null ? (it.LocalError == SoftwareInstallError.UserCancelled ? QueueState.Cancelled : QueueState.Failed)
                    : Classify(result, ct.IsCancellationRequested && result.Error != SoftwareInstallError.None);
                Report(it);
            }
        }
        finally { lock (_lock) _running = false; }
    }

    /// Có nên xác minh máy thật sau khi cài? Chỉ khi: có detector, cài apparent-success (Error None),
    /// không chờ reboot, và installer KHÔNG trả đường dẫn (InstalledPath/DownloadedPath).
    private bool NeedsVerify(SoftwareInstallResult? r)
    {
        if (_detector is null || r is null) return false;
        if (r.Error != SoftwareInstallError.None) return false;
        if (r.RebootRequired) return false; // reboot pending: dò lúc chưa boot dễ nhầm
        // A returned path already shows where the app landed, so the detector is skipped.
        return string.IsNullOrEmpty(r.InstalledPath) && string.IsNullOrEmpty(r.DownloadedPath);
    }

    private async Task VerifyAsync(SoftwareQueueItem it, SoftwareInstallResult r, CancellationToken ct)
    {
        it.Stage = SoftwareInstallStage.VerifyingInstall;
        it.DetailVi = "Đang xác minh phần mềm đã có trên máy";
        it.DetailEn = "Verifying the app is on this PC";
        Report(it);
        var v = it.View;
        SoftwareDetectResult? det = null;
        // At least one detection runs even if VerifyAttempts is zero or negative. The defaults
        // give up to 3 tries, 3 seconds apart.
        for (var attempt = 0; attempt < Math.Max(1, VerifyAttempts); attempt++)
        {
            // The delay honours the token; a cancel during verification reaches RunAsync as an
            // OperationCanceledException, and the item ends Cancelled.
            if (attempt > 0) await Task.Delay(VerifyRetryDelay, ct).ConfigureAwait(true);
            try { det = await Task.Run(() => _detector!.Detect(v.Package, v.Chosen!)).ConfigureAwait(true); }
            catch (Exception ex) { det = new SoftwareDetectResult { TechLine = $"{ex.GetType().Name}: {ex.Message}" }; }
            // Retries only while the detector reports NotInstalled. A thrown exception is recorded
            // in TechLine as a result with that type's default state.
            if (det is null || det.State != SoftwareInstallState.NotInstalled) break;
        }
        r.TechLog = $"{r.TechLog}verify: {det?.State.ToString() ?? "-"} {det?.TechLine}{Environment.NewLine}";
        // Only the last attempt decides. A missing app turns the result into a warning, not a
        // failure.
        if (det?.State == SoftwareInstallState.NotInstalled)
            r.Error = SoftwareInstallError.NotDetectedAfterInstall;
    }

    private sealed class InlineProgress : IProgress<SoftwareInstallProgress>
    {
        private readonly Action<SoftwareInstallProgress> _a;
        public InlineProgress(Action<SoftwareInstallProgress> a) => _a = a;
        /// <summary>
        /// Null progress reports are ignored.
        /// </summary>
        public void Report(SoftwareInstallProgress v) { if (v is not null) _a(v); }
    }
}
