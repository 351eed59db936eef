/*
 * Keeps a persisted record for each queued install, upgrade, reinstall or uninstall, and updates
 * it as the item moves through phases and progress, on a 10-second heartbeat, and when it
 * finishes. Writes go through a background saver that gets cloned snapshots, a sequence number and
 * up to three timed retries. The window also watches the machine's uninstall fingerprint when it
 * is activated and on a timer, and re-reads installed state when that fingerprint changes. If a
 * re-read changes the picked items' state, it unticks the agreement box. The History tab helpers
 * reinstall an item from a past job or show its details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EVVOVO.Licensing;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Inventory;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.History;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    /// <summary>
    /// Builds a rounded status badge from a 6px dot and a semibold label. The colours are set with
    /// SetResourceReference, so they follow theme resource changes at runtime: keys.Fg fills the
    /// dot and the text, and keys.Bg fills the background.
    /// </summary>
    private static Border StatusPill(string text, (string Fg, string Bg) keys)
    {
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 6,
            Height = 6,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, keys.Fg);
        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, keys.Fg);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(dot);
        row.Children.Add(label);
        var pill = new Border
        {
            Child = row,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        pill.SetResourceReference(Border.BackgroundProperty, keys.Bg);
        return pill;
    }
}

partial class InstallHubWindow
{
    private void ReinstallFromHistory(InstallJob j, AppItem? item)
    {
        // Missing or non-selectable items are ignored. A confirmation is asked for only when
        // ReinstallNote returns text for the job's target version against the catalog's approved
        // version; cancelling leaves the selection unchanged.
        if (item == null || !item.Selectable) return;
        string? note = InstallHistoryLogic.ReinstallNote(j.TargetVersion, item.Catalog?.ApprovedVersion, LanguageManager.IsEnglish);
        if (note != null && AppDialog.Show(this, note, L("Cài lại", "Reinstall"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            return;
        item.Selected = true;
        _histStatus.Text = L($"Đã chọn {item.Name} — đọc điều khoản, tick đồng ý rồi bấm Cài.",
            $"{item.Name} selected — read the terms, tick to accept, then press Install.");
        RenderStates();
        SetStep(HubStep.Review);
    }

    /// <summary>"Xem chi tiết" trên tab Lịch sử. Mở bằng <see cref="AppDialog"/>. Nguồn tải tra theo DANH MỤC HIỆN TẠI
    /// (sổ không chụp URL đã cài); tệp cài dò lại trong cache theo SHA-256 của danh mục.</summary>
    private void ShowHistoryDetail(InstallJob j, AppItem? item)
    {
        bool en = LanguageManager.IsEnglish;
        SoftwareVersion? dv = item?.Catalog?.DirectVersion;
        string source;
        // The source is taken from the current catalog in this order: the host of an absolute
        // direct URL, then the job's winget id, then Unknown.
        if (dv != null && Uri.TryCreate(dv.Url, UriKind.Absolute, out Uri? u))
            source = L("Tải thẳng từ nhà phát hành (" + u.Host + ")", "Direct download from the publisher (" + u.Host + ")");
        else if (j.WingetId.Length > 0) source = L("winget (" + j.WingetId + ")", "winget (" + j.WingetId + ")");
        else source = L("Không rõ", "Unknown");
        string? cachedPath = null;
        // The cache is searched only when the catalog gives a SHA-256. The extension comes from
        // the URL path, so ".../setup.exe" looks for a ".exe" entry, and the path is kept only if
        // the file still exists.
        if (dv != null && dv.Sha256.Length > 0)
        {
            string ext = Uri.TryCreate(dv.Url, UriKind.Absolute, out Uri? uu) ? Path.GetExtension(uu.AbsolutePath) : "";
            string? cached = InstallerCache.PathFor(SoftwareInstallService.CacheRoot, dv.Sha256, ext);
            if (cached != null && File.Exists(cached)) cachedPath = cached;
        }
        string ver = InstallHistoryLogic.VersionText(j);
        string code = j.ErrorCode.Length > 0 ? InstallHistoryLogic.CodeText(j.ErrorCode) : L("không có", "none");
        // Forcing the Utc kind makes ToLocalTime shift the stored time even if it was read back as
        // Unspecified. The invariant culture keeps the fixed day/month/year layout.
        var when = DateTime.SpecifyKind(j.UpdatedUtc, DateTimeKind.Utc).ToLocalTime()
            .ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        string vi = $"{j.Name}\n\nHành động: {InstallHistoryLogic.ActionText(j.Action, false)}\nThời gian: {when}\nPhiên bản: {(ver.Length > 0 ? ver : "không rõ")}\nKết quả: {InstallHistoryLogic.OutcomeText(InstallHistoryLogic.Outcome(j.State), false)}\nLý do: {InstallHistoryLogic.Message(j, false)}\n\nNguồn tải (theo danh mục hiện tại): {source}\nTệp cài trong cache (theo danh mục hiện tại): {cachedPath ?? "không còn trong cache"}\nMã lỗi gốc: {code}\nCần khởi động lại: {(j.PendingReboot ? "có" : "không")}";
        // The Vietnamese text is always built, and the English one replaces it only when the UI
        // language is English.
        string body = en
            ? $"{j.Name}\n\nAction: {InstallHistoryLogic.ActionText(j.Action, true)}\nTime: {when}\nVersion: {(ver.Length > 0 ? ver : "unknown")}\nResult: {InstallHistoryLogic.OutcomeText(InstallHistoryLogic.Outcome(j.State), true)}\nReason: {InstallHistoryLogic.Message(j, true)}\n\nDownload source (per current catalog): {source}\nInstaller in cache (per current catalog): {cachedPath ?? "no longer cached"}\nOriginal error code: {code}\nRestart needed: {(j.PendingReboot ? "yes" : "no")}"
            : vi;
        AppDialog.Show(this, body, L("Chi tiết lượt cài", "Install details"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Probes when the window is activated and on each timer tick. The timer runs only between
    /// Loaded and Closed. The returned task is discarded because ProbeInstalledAsync logs its own
    /// exceptions.
    /// </summary>
    private void InitInstalledWatch()
    {
        Activated += (_, _) => _ = ProbeInstalledAsync();
        _instTimer.Tick += (_, _) => _ = ProbeInstalledAsync();
        Loaded += (_, _) => _instTimer.Start();
        Closed += (_, _) => _instTimer.Stop();
    }

    private void AcceptInstalledFingerprintInBackground()
    {
        // The fingerprint is computed off the UI thread and handed to _instWatch.Accept through
        // the dispatcher, so the watcher is updated on the UI thread. Failures are only logged.
        _ = Task.Run(() =>
        {
            try
            {
                string fp = UninstallFingerprint.Compute();
                Dispatcher.BeginInvoke(() => _instWatch.Accept(fp));
            }
            catch (Exception ex)
            {
                Diag.Silent("InstallHub.instWatch.accept", ex);
            }
        });
    }

    /// <summary>
    /// Passed to TryBeginProbe so a hidden or minimized window can be treated differently from a
    /// visible one.
    /// </summary>
    private bool InstalledWatchVisible => IsVisible && WindowState != WindowState.Minimized;

    private async Task ProbeInstalledAsync(bool force = false)
    {
        // Skips when a probe, a refresh or post-uninstall work is already running, or when there
        // are no apps. TryBeginProbe then applies its own gating by time, busy work, loading and
        // visibility, with force passed through.
        if (_instProbing || _instRefreshing || _afterUninstallBusy || _apps.Count == 0) return;
        if (!_instWatch.TryBeginProbe(DateTime.UtcNow, AnyWorkBusy, _loading, InstalledWatchVisible, force))
            return;
        _instProbing = true;
        try
        {
            string? fingerprint = await Task.Run(UninstallFingerprint.Compute);
            // A full refresh runs only when Observe reports the fingerprint as a change. The flag
            // is cleared in finally, so a failed probe does not block later ones.
            if (!_instWatch.Observe(fingerprint)) return;
            Diag.Log("InstallHub", "Info", "Danh sach phan mem tren may doi ngoai EVVOVO: doc lai trang thai da cai");
            await RefreshInstalledStateAsync(Picked(), full: true);
        }
        catch (Exception ex)
        {
            Diag.Silent("InstallHub.instWatch.probe", ex);
        }
        finally
        {
            _instProbing = false;
        }
    }

    private async Task RecheckPickedForReviewAsync()
    {
        try
        {
            // Does nothing with no picked items or while loading. It first gives the picked items
            // a fast re-read, then forces a probe.
            List<AppItem> picked = Picked();
            if (picked.Count == 0 || _loading) return;
            await RefreshInstalledStateAsync(picked, full: false);
            // registry không phát sự kiện cho app user-scope; probe cưỡng bức ngay lúc mở Review.
            await ProbeInstalledAsync(force: true);
        }
        catch (Exception ex)
        {
            Diag.Silent("InstallHub.instWatch.review", ex);
        }
    }

    private async Task RefreshInstalledStateAsync(
        IReadOnlyCollection<AppItem> fast,
        bool full)
    {
        // Shares its guard with ProbeInstalledAsync through the flags. The signature of the picked
        // items is taken before any re-read so it can be compared afterwards.
        if (_instRefreshing || _afterUninstallBusy || _loading || _apps.Count == 0) return;
        _instRefreshing = true;
        string before = InstallStateSig(Picked());
        try
        {
            // Icon and detector caches are reset first so the reads below see the current registry
            // and do not reuse earlier results.
            AppIconFetcher.ResetInstalled();
            _detector.Invalidate();
            // The fast pass covers only items not handled by winget and not currently in flight,
            // and passes empty winget row maps. _updates is rebuilt from every app after the read.
            List<AppItem> detFast = fast.Where(a => !a.ByWinget && !InFlight(a)).ToList();
            if (detFast.Count > 0)
            {
                await ReadInstalledAsync(detFast, new Dictionary<string, WingetRow>(), new Dictionary<string, WingetRow>());
                _updates = _apps.Where(a => a.HasUpdate).ToList();
                RepaintInstalledState();
            }
            // The full pass is skipped while install work is busy. With winget it goes through
            // RefreshInstalled; without it every item is read locally with empty winget maps.
            if (full && !AnyWorkBusy)
            {
                if (_hasWinget) await RefreshInstalled();
                else { await ReadInstalledAsync(AllItems(), new Dictionary<string, WingetRow>(), new Dictionary<string, WingetRow>()); _updates = _apps.Where(a => a.HasUpdate).ToList(); }
                RepaintInstalledState();
            }
            // user đã tick đồng ý nhưng trạng thái vừa đổi (cài/gỡ bên ngoài) → tháo tick + đòi đọc lại.
            if (_agree.IsChecked == true && InstallStateSig(Picked()) != before) _agree.IsChecked = false;
        }
        catch (Exception ex)
        {
            Diag.Silent("InstallHub.instWatch.refresh", ex);
        }
        finally
        {
            _instRefreshing = false;
        }
    }

    /// <summary>
    /// Rebuilds the navigation, then draws either the uninstall view's states or the whole list,
    /// then the detail pane.
    /// </summary>
    private void RepaintInstalledState()
    {
        BuildNav();
        if (IsUninstall) RenderStates(); else Render();
        PaintDetail();
    }

    private static string JobsPath => InstallJobStore.DefaultPath;

    private void SaveJobs(params InstallJob[] changed)
    {
        // Merges the changed jobs, skipping nulls and "auto" jobs, with jobs left dirty by failed
        // saves, and removes duplicates. Each job is cloned, so the saver writes a fixed snapshot
        // while the live object keeps changing.
        List<InstallJob> batch = changed.Where(j => j != null && j.Source != "auto").Concat(_jobsDirty).Distinct().ToList();
        _jobsDirty.Clear();
        List<(InstallJob Live, InstallJob Snap)> pairs = batch.Select(j => (j, j.Clone())).ToList();
        _lastJobSave = DateTime.UtcNow;
        // Each save gets a new sequence number, and _jobsUnsynced records for each live job the
        // newest save that contains it.
        int seq = ++_jobSaveSeq;
        foreach (var p in pairs) _jobsUnsynced[p.Live] = seq;
        HookJobSaveFlush();
        _jobSaver.Enqueue(JobsPath, pairs.Select(p => p.Snap).ToList()).ContinueWith(t =>
        {
            // A faulted or cancelled write gives null, which is handled as a failure below.
            InstallJobStore? disk = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (disk == null)
                {
                    // Only jobs whose newest save is this one go back to dirty; a later save that
                    // already carries them is left to report for them.
                    foreach (var p in pairs)
                        if (_jobsUnsynced.TryGetValue(p.Live, out int seen) && seen == seq) _jobsDirty.Add(p.Live);
                    // Only the newest save may arm a retry, only one retry timer runs at a time,
                    // and at most three retries are made in a row. The count resets only after a
                    // successful write, so after three failures pending jobs wait for the next
                    // SaveJobs call from another event.
                    if (_jobsDirty.Count > 0 && seq == _jobSaveSeq && !_jobRetryArmed && _jobRetryCount < 3)
                    {
                        _jobRetryArmed = true;
                        _jobRetryCount++;
                        var retry = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(3) };
                        retry.Tick += (_, _) =>
                        {
                            retry.Stop();
                            _jobRetryArmed = false;
                            if (_jobsDirty.Count > 0) SaveJobs();
                        };
                        retry.Start();
                    }
                    return;
                }
                _jobRetryCount = 0;
                foreach (var p in pairs)
                {
                    // The snapshot's UpdatedUtc is copied back only if the live job's state has
                    // not moved on since the snapshot was taken.
                    if (p.Live.State == p.Snap.State) p.Live.UpdatedUtc = p.Snap.UpdatedUtc;
                    if (_jobsUnsynced.TryGetValue(p.Live, out int at) && at == seq) _jobsUnsynced.Remove(p.Live);
                }
                // Only the newest save replaces _jobs, so an older write finishing late cannot
                // replace the in-memory store with older contents.
                if (seq == _jobSaveSeq) _jobs = disk;
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Copies the keys so callers can iterate while saves complete and change the dictionary.
    /// </summary>
    private IEnumerable<InstallJob> UnsyncedJobs() => _jobsUnsynced.Keys.ToList();

    private void HookJobSaveFlush()
    {
        // Registers the close handler once. On close, pending writes are flushed with a wait of up
        // to six seconds.
        if (_jobFlushHooked) return;
        _jobFlushHooked = true;
        Closed += (_, _) => _jobSaver.Flush(TimeSpan.FromSeconds(6));
    }

    private void JobQueued(AppItem a)
    {
        // The action follows this order: remove, then reinstall, then upgrade, then install. The
        // source is "hub" unless the new-PC flow is busy, in which case it is ActiveJobSource or
        // "newpc".
        var job = new InstallJob
        {
            Slug = a.Package?.Slug ?? "",
            WingetId = a.Id ?? "",
            Name = a.Name ?? "",
            Action = a.Remove ? "uninstall" : a.Reinstall ? "reinstall" : a.Action == WingetAction.Upgrade ? "upgrade" : "install",
            TargetVersion = a.Catalog?.ApprovedVersion ?? "",
            FromVersion = InstallHistoryLogic.KnownVersion(a.Installed),
            Source = _newPc == null || !_newPc.Busy ? "hub" : ProfileService.ActiveJobSource ?? "newpc",
            State = JobState.Queued,
            Pid = Environment.ProcessId,
            HeartbeatUtc = DateTime.UtcNow,
        };
        _jobOf[a] = job;
        // Clearing the host makes finish-time telemetry report only a host recorded during this
        // run.
        a.DownloadHost = "";
        _jobs.Upsert(job);
        _resumeCount = 0;
        SaveJobs(job);
        EnsureHeartbeat();
    }

    private void JobPhase(AppItem a, JobState s)
    {
        // Items that have no job record are ignored.
        if (!_jobOf.TryGetValue(a, out InstallJob? j)) return;
        j.State = s;
        j.HeartbeatUtc = DateTime.UtcNow;
        j.Pid = Environment.ProcessId;
        _jobs.Upsert(j);
        SaveJobs(j);
    }

    private void JobProgress(AppItem a)
    {
        if (!_jobOf.TryGetValue(a, out InstallJob? j)) return;
        // An uninstall is recorded as Installing. Any phase other than downloading or installing
        // that follows a download becomes VerifyingFile; otherwise the state is kept as it is.
        JobState state = a.Uninstalling ? JobState.Installing : a.Progress.Phase switch
        {
            WingetPhase.Downloading => JobState.Downloading,
            WingetPhase.Installing => JobState.Installing,
            _ => j.State == JobState.Downloading ? JobState.VerifyingFile : j.State,
        };
        bool changed = state != j.State;
        j.State = state;
        j.Percent = a.Progress.Phase == WingetPhase.Downloading ? a.Progress.Percent : null;
        j.HeartbeatUtc = DateTime.UtcNow;
        // The percentage is kept only while downloading. A save happens on a state change, or once
        // ProgressSaveInterval has passed since the last save of any job.
        if (changed || DateTime.UtcNow - _lastJobSave >= InstallJobStore.ProgressSaveInterval)
        {
            _jobs.Upsert(j);
            SaveJobs(j);
        }
    }

    /// <summary>
    /// Raised once for each finished item, after the job record and the follow-up steps.
    /// </summary>
    private event Action<AppItem>? ItemLeftQueue;

    private void JobFinish(AppItem a)
    {
        // The finally block runs feedback, telemetry, the antivirus follow-up and the event even
        // if saving or FlowFinish throws; the exception still propagates afterwards.
        try
        {
            SaveJobFinish(a);
            FlowFinish(a);
        }
        finally
        {
            ReportSoftwareFeedback(a);
            TrackInstall(a);
            AfterAntivirus(a);
            ItemLeftQueue?.Invoke(a);
        }
    }

    private static void TrackInstall(AppItem? a)
    {
        // A download is tracked for any non-removal item with a recorded host, keyed by the slug
        // or else the id. An install result is tracked only for the Install action, leaving out
        // failures whose exit code counts as a cancel.
        if (a != null && !a.Remove && a.DownloadHost is { Length: > 0 } host)
        {
            string? slug = a.Package?.Slug;
            AppTelemetryService.TrackDownload(!string.IsNullOrEmpty(slug) ? slug : a.Id, host);
        }
        if (a == null || a.Remove || a.Action != WingetAction.Install) return;
        if (a.State == ItemState.Failed && HubListLogic.IsCancelExit(a.ExitCode)) return;
        if (a.State is ItemState.Done or ItemState.Failed)
        {
            string? slug = a.Package?.Slug;
            AppTelemetryService.TrackInstall(!string.IsNullOrEmpty(slug) ? slug : a.Id, a.State == ItemState.Done && a.ResultOk);
        }
    }

    private static void ReportSoftwareFeedback(AppItem? a)
    {
        try
        {
            if (a == null) return;
            AppCenterService.VersionFallback? fb = a.Fallback;
            // A successful fallback install reports the version actually installed; otherwise the
            // catalog's approved version is reported, or an empty string. Any exception is only
            // logged.
            string version = fb != null && fb.Installed.Length > 0 && a.State == ItemState.Done
                ? fb.Installed
                : a.Catalog?.ApprovedVersion ?? "";
            string? slug = a.Package?.Slug;
            SoftwareFeedbackLogic.TryReport(AppSettings.TelemetryConsent, a.Remove, !string.IsNullOrEmpty(slug) ? slug : a.Id, version,
                a.State == ItemState.Done, a.State == ItemState.Failed, a.ResultOk, a.ExitCode, a.DirectError,
                AppTelemetryService.AppVersion(), AppTelemetryService.OsBuildNumber(), AppTelemetryService.SendSoftwareFeedback);
        }
        catch (Exception ex)
        {
            Diag.Silent("InstallHub.SoftwareFeedback", ex);
        }
    }

    private void SaveJobFinish(AppItem a)
    {
        // Removing the job from _jobOf also takes it off the heartbeat. Pid 0 marks that no
        // process owns the job any more.
        if (!_jobOf.Remove(a, out InstallJob? j)) return;
        j.State = HubWorkLogic.FinalJobState(a.State == ItemState.Done, a.State == ItemState.Failed, a.ResultOk, a.ExitCode);
        j.Percent = null;
        j.Pid = 0;
        j.PendingReboot = a.VerifyReboot;
        j.ErrorCode = a.ExitCode?.ToString() ?? "";
        (j.MessageVi, j.MessageEn) = a.ResultPair();
        j.DownloadHost = a.DownloadHost ?? "";
        AppCenterService.VersionFallback? fb = a.Fallback;
        // A fallback changes the stored result only on success, where the installed version
        // replaces the target version.
        if (fb != null && a.State == ItemState.Done)
        {
            if (fb.Installed.Length > 0) j.TargetVersion = fb.Installed;
            if (LanguageManager.IsEnglish) j.MessageVi = fb.Note.Item1;
            else j.MessageEn = fb.Note.Item2;
        }
        _jobs.Upsert(j);
        SaveJobs(j);
    }

    private void EnsureHeartbeat()
    {
        // Restarts an existing timer instead of creating a new one, so the Closed handler is added
        // only once.
        if (_heartbeat != null)
        {
            _heartbeat.Start();
            return;
        }
        _heartbeat = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(10) };
        _heartbeat.Tick += (_, _) =>
        {
            // Stops itself when no jobs are active. Otherwise it stamps every active job and saves
            // them together in one batch.
            if (_jobOf.Count == 0)
            {
                _heartbeat.Stop();
                return;
            }
            DateTime now = DateTime.UtcNow;
            foreach (InstallJob j in _jobOf.Values)
            {
                j.HeartbeatUtc = now;
                _jobs.Upsert(j);
            }
            SaveJobs(_jobOf.Values.ToArray());
        };
        _heartbeat.Start();
        Closed += (_, _) => _heartbeat?.Stop();
    }

    private static bool PidAlive(int pid)
    {
        // The current process always counts as alive. GetProcessById throws for an unknown pid,
        // and that is treated as dead.
        if (pid == Environment.ProcessId) return true;
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
