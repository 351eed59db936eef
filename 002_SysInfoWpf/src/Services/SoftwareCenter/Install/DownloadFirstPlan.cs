namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// Pure, UI-agnostic model of the hub's "Download &amp; install" batch.
///
/// On the Download phase every <see cref="FlowKind.Direct"/> package is pre-downloaded with
/// <b>bounded parallelism</b>: at most <see cref="DefaultMaxParallel"/> (3) vendor downloads run at
/// once, and a new one starts as soon as a slot frees up. On the Install phase packages are
/// installed strictly one at a time, in declaration order: every one that downloaded or is still
/// waiting.
///
/// No WinRT, no UI thread needed.
/// </summary>
public sealed class DownloadFirstPlan
{
    /// <summary>Default concurrent vendor downloads on the Download phase (pre-download CDN cap).</summary>
    public const int DefaultMaxParallel = 3;

    public readonly List<FlowItem> Items = new();

    public FlowPhase Phase { get; private set; } = FlowPhase.Downloading;

    public FlowItem Add(string id, string name, FlowKind kind)
    {
        // Null id or name becomes "", so Find's comparison and the row labels never see null.
        var it = new FlowItem { Id = id ?? "", Name = name ?? "", Kind = kind };
        Items.Add(it);
        // Cancel from the download phase (or after finishing) can place a new batch beyond a
        // pending winget tail; keep the aggregate state machine install-capable so that later
        // winget item cannot dead-wait in "Đang tải trước 0/0".
        if (Phase == FlowPhase.Done) Phase = FlowPhase.Installing;
        return it;
    }

    /// <summary>
    /// Ids match ordinal and case-insensitively. With duplicate ids, the first row in declaration
    /// order wins.
    /// </summary>
    public FlowItem? Find(string id)
        => Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Next package to pre-download (declaration order); null once nothing is left waiting.</summary>
    public FlowItem? NextDownload() => Phase == FlowPhase.Downloading
        ? Items.FirstOrDefault(i => i.Kind == FlowKind.Direct && i.Status == FlowStatus.Waiting) : null;

    /// <summary>
    /// Next package to install (declaration order): one that downloaded or is still waiting.
    /// Returns null outside the Install phase or once none is left.
    /// </summary>
    public FlowItem? NextInstall() => Phase == FlowPhase.Installing
        ? Items.FirstOrDefault(i => i.Status is FlowStatus.Waiting or FlowStatus.Downloaded)
        : null;

    public void Set(FlowItem it, FlowStatus s, string vi = "", string en = "")
    {
        if (it is null) return;
        it.Status = s;
        it.ReasonVi = vi ?? "";
        it.ReasonEn = en ?? "";
        // Set always clears Stopped, so MarkStopped must raise the flag after calling Set, and any
        // later Set un-stops the item.
        it.Stopped = false;

        // Advance the aggregate phase as soon as its own queue is spent. Per-item transitions are
        // enough for every declared package, but Add() can append new queue after the caller has
        // observed a phase transition (for example a Cancel already in flight before the new row is
        // added). Re-check here so the next item can never sit in a false "downloading" state.
        if (Phase == FlowPhase.Downloading && NextDownload() is null
            && !Items.Any(i => i.Status == FlowStatus.Downloading))
            Phase = FlowPhase.Installing;
        // This runs after the Downloading check, so a single call can move the phase from
        // Downloading through Installing to Done.
        if (Phase == FlowPhase.Installing && NextInstall() is null
            && !Items.Any(i => i.Status == FlowStatus.Installing))
            Phase = FlowPhase.Done;
    }

    /// <summary>
    /// Mark an item stopped by the user (Hủy gói / Dừng tất cả): an operator won't want it
    /// counted as a download failure or a failed install. Totals still include it so the
    /// Vietnamese "đã dừng/stopped" part of the banner/summary can report it.
    /// </summary>
    public void MarkStopped(FlowItem it, string vi, string en)
    {
        if (it is null) return;
        Set(it, FlowStatus.Cancelled, vi, en);
        it.Stopped = true;
    }

    /// <summary>True when every id in <paramref name="activeIds"/> still has a plan row.</summary>
    public bool Covers(IEnumerable<string>? activeIds)
        => activeIds is null || activeIds.All(id => Find(id) is not null);

    /// <summary>
    /// Kick off a batch: when nothing needs pre-downloading it goes straight to the Install phase
    /// (or to Done when nothing is left to install either).
    /// </summary>
    public void Start()
    {
        if (NextDownload() is not null) return;
        Phase = FlowPhase.Installing;
        if (NextInstall() is null) Phase = FlowPhase.Done;
    }

    /// <summary>Dừng tất cả: everything that hasn't finished yet is cancelled with one reason.</summary>
    public void CancelRest(string vi, string en)
    {
        // Items cancelled here are not flagged Stopped. They drop out of InstallTotal and are not
        // counted in Stopped.
        foreach (var it in Items.Where(i => !i.Finished))
        {
            it.Status = FlowStatus.Cancelled;
            it.ReasonVi = vi;
            it.ReasonEn = en;
        }
        // Done makes both NextDownload() and NextInstall() return null, which ends the download
        // loop and the install loop.
        Phase = FlowPhase.Done;
    }

    // ---- Progress figures for the banner + collapsed row ----

    /// <summary>Packages the download phase has to pre-download — every Direct one, ready or not.</summary>
    public int DownloadTotal => Items.Count(i => i.Kind == FlowKind.Direct);

    /// <summary>Direct packages whose pre-download is no longer waiting or running.</summary>
    public int DownloadDone => Items.Count(i => i.Kind == FlowKind.Direct
        && i.Status is not (FlowStatus.Waiting or FlowStatus.Downloading));

    /// <summary>
    /// This counts every kind of item, not only Direct ones.
    /// </summary>
    public int DownloadFailed => Items.Count(i => i.Status == FlowStatus.DownloadFailed);

    /// <summary>Packages the install phase handles — all but failed pre-downloads and cancelled
    /// ones that were not stopped by the user.</summary>
    public int InstallTotal => Items.Count(i => i.Status is not (FlowStatus.DownloadFailed or FlowStatus.Cancelled) || i.Stopped);

    /// <summary>Packages whose install finished (Installed or AlreadyPresent).</summary>
    public int InstallDone => Items.Count(i => i.Status is FlowStatus.Installed or FlowStatus.AlreadyPresent);

    /// <summary>Install-phase packages already handled in any way — finished, failed, or stopped.</summary>
    public int InstallProcessed => Items.Count(i => i.Status is FlowStatus.Installed or FlowStatus.AlreadyPresent or FlowStatus.InstallFailed || i.Stopped);

    /// <summary>Packages still waiting for their install turn — the "waiting" number.</summary>
    public int PendingInstall => Items.Count(i => i.Status is FlowStatus.Waiting or FlowStatus.Downloaded);

    /// <summary>Packages that were installed.</summary>
    public int Installed => Items.Count(i => i.Status == FlowStatus.Installed);

    /// <summary>Packages that were already present.</summary>
    public int AlreadyPresent => Items.Count(i => i.Status == FlowStatus.AlreadyPresent);

    public int InstallFailed => Items.Count(i => i.Status == FlowStatus.InstallFailed);

    /// <summary>
    /// Both the Cancelled status and the flag are required, so items cancelled by CancelRest are
    /// not counted.
    /// </summary>
    public int Stopped => Items.Count(i => i.Status == FlowStatus.Cancelled && i.Stopped);

    /// <summary>One-line install progress (aria-live row + banner); zero counters stay out.</summary>
    public (string Vi, string En) InstallLine(int waiting)
    {
        var done = InstallDone; var total = InstallTotal;
        var fail = InstallFailed;
        var stopped = Stopped;
        var vi = $"Đã cài {done}/{total}";
        var en = $"Installed {done}/{total}";
        if (fail > 0) { vi += $" · {fail} lỗi"; en += $" · {fail} failed"; }
        if (stopped > 0) { vi += $" · {stopped} đã dừng"; en += $" · {stopped} stopped"; }
        // The waiting figure comes from the caller and is clamped at zero. It is always shown,
        // while failed and stopped appear only when above zero. Example: done 2, total 5, fail 1,
        // waiting 2 gives "Installed 2/5 · 1 failed · 2 waiting".
        vi += $" · {Math.Max(0, waiting)} đang chờ";
        en += $" · {Math.Max(0, waiting)} waiting";
        return (vi, en);
    }

    /// <summary>
    /// Messages for the Download phase — vi/en, shared by the hub banner (whole batch) and each
    /// package row's summary (so a batch read row-by-row shows the same pre-download progress
    /// as the banner; <paramref name="cardHint"/> points a failure count at the red card below).
    /// Every count on screen comes from <see cref="DownloadDone"/> / <see cref="DownloadFailed"/>
    /// or the caller, never from time or estimates.
    /// </summary>
    public static (string Vi, string En) DownloadPhaseText(int done, int total, int failed,
        int batch, bool cardHint = false)
    {
        // Example: in Headline, batch is Items.Count, which includes non-Direct packages. With 4
        // items, 2 of them Direct and 1 downloaded, this reads "Pre-downloading 1/2 direct
        // packages · then installing 4 apps one by one".
        var vi = $"Đang tải trước {done}/{total} gói tải thẳng";
        var en = $"Pre-downloading {done}/{total} direct packages";
        if (failed > 0)
        {
            vi += cardHint ? $" · {failed} tải lỗi (xem thẻ đỏ)" : $" · {failed} tải lỗi";
            en += cardHint ? $" · {failed} download failed (see red card)" : $" · {failed} download failed";
        }
        vi += $" · sau đó cài lần lượt {batch} gói";
        en += $" · then installing {batch} apps one by one";
        return (vi, en);
    }

    /// <summary>One-line progress shown while the batch is running (aria-live banner + row summary).</summary>
    public (string Vi, string En) Headline() => Phase switch
    {
        FlowPhase.Downloading => DownloadPhaseText(DownloadDone, DownloadTotal, DownloadFailed, Items.Count),
        FlowPhase.Installing => ($"Cài đặt {InstallProcessed}/{InstallTotal}", $"Installing {InstallProcessed}/{InstallTotal}"),
        _ => Summary(),
    };

    /// <summary>Final tally shown when the queue drains (banner + row summary).</summary>
    public (string Vi, string En) Summary()
    {
        // Installed is always listed, even at 0, and the other parts only when above zero.
        // Example: "Installed 3 · Download failed 1".
        var vi = new List<string> { $"Đã cài {Installed}" };
        var en = new List<string> { $"Installed {Installed}" };
        if (AlreadyPresent > 0) { vi.Add($"Đã có {AlreadyPresent}"); en.Add($"Already present {AlreadyPresent}"); }
        if (DownloadFailed > 0) { vi.Add($"Tải lỗi {DownloadFailed}"); en.Add($"Download failed {DownloadFailed}"); }
        if (InstallFailed > 0) { vi.Add($"Cài lỗi {InstallFailed}"); en.Add($"Install failed {InstallFailed}"); }
        if (Stopped > 0) { vi.Add($"Đã dừng {Stopped}"); en.Add($"Stopped {Stopped}"); }
        return (string.Join(" · ", vi), string.Join(" · ", en));
    }

    /// <summary>Outcome of a single package download/install step, mapped by the hub caller.</summary>
    public readonly record struct StepResult(FlowStatus Status, string Vi = "", string En = "");

    /// <summary>
    /// Stage 1 of the flow: pre-download every Direct package with bounded parallelism
    /// (at most <paramref name="maxParallel"/> vendor CDN pulls at once). New downloads start as
    /// soon as a slot frees up instead of waiting for the slowest vendor. Parallel failures stay
    /// independent.
    /// </summary>
    public static async Task DownloadAllAsync(
        DownloadFirstPlan plan,
        Func<FlowItem, CancellationToken, Task<StepResult>> download,
        Action<FlowItem>? changed,
        CancellationToken ct,
        int maxParallel = DefaultMaxParallel)
    {
        // Start() settles the phase first. With no Direct package waiting, it moves to Installing
        // or Done, NextDownload() then returns null, and the loop below exits at once without
        // downloading anything.
        plan.Start();
        // A cap of zero or less would never start a download and would end the batch empty, so at
        // least one slot is kept.
        maxParallel = Math.Max(1, maxParallel);
        var running = new List<Task<(FlowItem Item, StepResult Result, bool Stopped)>>();

        // Local wrapper: run <paramref name="download"/> for one package and hand back its
        // identity + raw result — the cancel/catch mapping (a failure becomes DownloadFailed;
        // a cancel is reported as stopped, not as a download failure) must see WHICH item this
        // is, but the download seam itself only gets (FlowItem, CancellationToken).
        async Task<(FlowItem Item, StepResult Result, bool Stopped)> DownloadOne(FlowItem it)
        {
            try
            {
                // ConfigureAwait(true) resumes on the caller's context, such as the WPF UI thread,
                // so plan mutations and changed callbacks stay on it. The plan's list has no
                // locking.
                var result = await download(it, ct).ConfigureAwait(true);
                return (it, result, false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return (it, default, true);
            }
            catch (Exception ex)
            {
                Diag.Log("InstallFlow", "Warn", "download step", ex);
                return (it, new StepResult(FlowStatus.DownloadFailed,
                    "Lỗi khi tải: " + UserErrorText.Describe(ex, false),
                    "Download error: " + UserErrorText.Describe(ex, true)), false);
            }
        }

        while (true)
        {
            // Refill to the cap with the next waiting packages (declaration order), never more.
            while (!ct.IsCancellationRequested && running.Count < maxParallel
                && plan.NextDownload() is { } next)
            {
                // Marking the item Downloading before starting it stops the next NextDownload()
                // from handing it out again. It also keeps Set from leaving the Downloading phase
                // while this item is still running.
                plan.Set(next, FlowStatus.Downloading);
                changed?.Invoke(next);
                running.Add(DownloadOne(next));
            }
            if (running.Count == 0) break;

            var done = await Task.WhenAny(running).ConfigureAwait(true);
            // Remove the finished task before the next refill so the running count frees its slot.
            // Awaiting it cannot throw, because DownloadOne turns every exception into a result.
            running.Remove(done);
            var (it, r, stopped) = await done.ConfigureAwait(true);
            // A stopped result carries a default StepResult and never reaches Set, so the item
            // stays Downloading until CancelRest after the loop marks it Cancelled.
            if (stopped) { changed?.Invoke(it); continue; }
            // Without this check, Set would overwrite the newer status and its reasons with a
            // stale download result.
            if (it.Status != FlowStatus.Downloading) continue; // restarted before its callback landed
            // Only the three download outcomes are accepted, and anything else becomes
            // DownloadFailed. A download callback returning Installed therefore cannot skip the
            // install stage.
            plan.Set(it, r.Status is FlowStatus.Downloaded or FlowStatus.DownloadFailed or FlowStatus.Cancelled
                ? r.Status : FlowStatus.DownloadFailed, r.Vi, r.En);
            changed?.Invoke(it);
        }

        if (ct.IsCancellationRequested)
            plan.CancelRest("Đã dừng theo yêu cầu", "Stopped on request");
    }

    /// <summary>
    /// The whole flow: stage 1 (parallel pre-download, <see cref="DownloadAllAsync"/>) → stage 2
    /// (install, strictly one at a time).
    /// <paramref name="changed"/> fires once per item transition and is where the hub refreshes a
    /// package row's summary — the Download/Install switch is observable there. Parallel
    /// pre-downloads never start an install behind the user's back: the queue only moves to
    /// Install after EVERY Direct download has settled.
    /// </summary>
    public static async Task RunAsync(
        DownloadFirstPlan plan,
        Func<FlowItem, CancellationToken, Task<StepResult>> download,
        Func<FlowItem, CancellationToken, Task<StepResult>> install,
        Action<FlowItem>? changed,
        CancellationToken ct)
    {
        // If the download stage was cancelled, CancelRest has already set Done, so the install
        // loop below never runs.
        await DownloadAllAsync(plan, download, changed, ct).ConfigureAwait(true);

        // Stage 2: Install phase — one at a time, in declaration order.
        while (plan.NextInstall() is { } itemI)
        {
            // Cancellation is only checked between packages. An install in progress is stopped
            // only if the install callback observes the token.
            if (ct.IsCancellationRequested)
            {
                plan.CancelRest("Đã dừng theo yêu cầu", "Stopped on request");
                return;
            }
            // Marking the item Installing before awaiting keeps Set from declaring Done while it
            // runs, and NextInstall() then skips it.
            plan.Set(itemI, FlowStatus.Installing);
            changed?.Invoke(itemI);
            StepResult r;
            try
            {
                r = await install(itemI, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                plan.CancelRest("Đã dừng theo yêu cầu", "Stopped on request");
                // changed fires only for the interrupted item. Other rows cancelled by CancelRest
                // get no callback here.
                changed?.Invoke(itemI);
                return;
            }
            catch (Exception ex)
            {
                // One bad package can never stop the rest of the batch.
                Diag.Log("InstallFlow", "Warn", "install step", ex);
                r = new StepResult(FlowStatus.InstallFailed,
                    "Lỗi khi cài: " + UserErrorText.Describe(ex, false),
                    "Install error: " + UserErrorText.Describe(ex, true));
            }
            if (itemI.Status != FlowStatus.Installing) continue; // stopped before its callback landed
            // Any status other than Installed or AlreadyPresent, including Cancelled, is recorded
            // as InstallFailed.
            plan.Set(itemI, r.Status is FlowStatus.Installed or FlowStatus.AlreadyPresent
                ? r.Status : FlowStatus.InstallFailed, r.Vi, r.En);
            changed?.Invoke(itemI);
        }
    }
}
