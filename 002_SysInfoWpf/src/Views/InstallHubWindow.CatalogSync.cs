/*
 * Covers two jobs of the install hub window. After an antivirus item installs, it probes whether
 * the running executable can still be read and its folder written, and shows a restore guide at
 * most once if not. It also syncs the catalog in the background: activation, a periodic timer, a
 * resume timer or the refresh button ask HubCatalogSyncLogic whether to check, and the load runs
 * off the UI thread. A changed catalog is kept in _syncPending behind a notice bar and replaces
 * the shown one only when the user clicks Refresh. The flags _syncInFlight, _syncDeferred,
 * _syncPending and _avGuideShown carry state between these paths, and PaintSyncButtons recomputes
 * button states from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    // Sau khi cài phần mềm diệt virus: kiểm lại chính chương trình còn đọc/ghi được không.
    private void AfterAntivirus(AppItem a)
    {
        try
        {
            // Non-antivirus items exit before touching _avWriteBefore.
            if (!AvOf(a).IsAv) return;
            // The recorded write state is removed before the Done check, so a failed install still
            // clears its entry. With no entry, the folder is assumed writable before the install.
            bool before = _avWriteBefore.Remove(a, out bool wrote) ? wrote : true;
            if (a.State != ItemState.Done) return;
            string name = a.Name;
            // Schedules one self-check per delay. A zero delay runs at once; any other delay uses
            // a one-shot timer on this window's dispatcher that stops itself on its first tick.
            foreach (TimeSpan delay in AntivirusLogic.SelfCheckDelays)
            {
                if (delay == TimeSpan.Zero)
                {
                    _ = CheckSelfAsync(before, name);
                    continue;
                }
                var t = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = delay };
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    _ = CheckSelfAsync(before, name);
                };
                t.Start();
            }
        }
        catch (Exception ex)
        {
            Diag.Silent("InstallHub.AvAfter", ex);
        }
    }

    private async Task CheckSelfAsync(bool writeBefore, string avName)
    {
        // Several delayed checks can be pending at once. The flag is tested here and again after
        // the probe, so only the first non-Ok result shows the dialog.
        if (_avGuideShown) return;
        try
        {
            // The file probes run on the thread pool so disk access does not block the UI.
            var probe = await Task.Run(() => SelfProbe());
            var state = AntivirusLogic.DecideSelf(probe.Exists, probe.CanRead, probe.CanWrite, writeBefore);
            Diag.Log("InstallHub", state == AntivirusLogic.SelfState.Ok ? "Info" : "Warn", $"sau khi cai diet virus ({avName}): {state}", null);
            if (state == AntivirusLogic.SelfState.Ok || _avGuideShown) return;
            _avGuideShown = true;
            var (guideVi, guideEn) = AntivirusLogic.RestoreGuide(probe.Exe, state);
            var (titleVi, titleEn) = AntivirusLogic.RestoreTitle;
            AppDialog.Show(this, L(guideVi, guideEn), L(titleVi, titleEn), MessageBoxButton.OK, MessageBoxImage.Warning, "\uEA18");
        }
        catch (Exception ex)
        {
            Diag.Silent("InstallHub.AvSelfCheck", ex);
        }
    }

    /// <summary>
    /// Returns the executable path, whether it exists, whether a byte can be read from it, and
    /// whether a new file can be created in its folder. An empty ProcessPath leaves all three flags
    /// false. The write test runs whenever a directory can be derived, even if the executable
    /// itself is missing.
    /// </summary>
    private static (string Exe, bool Exists, bool CanRead, bool CanWrite) SelfProbe()
    {
        string exe = Environment.ProcessPath ?? "";
        bool exists = exe.Length > 0 && File.Exists(exe);
        bool canRead = false;
        bool canWrite = false;
        if (exists)
        {
            try
            {
                // The share mode lets the open succeed while other handles hold the file for
                // writing or deletion.
                using var fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // ReadByte returns -1 on a zero-length file, so an empty executable counts as
                // unreadable.
                canRead = fs.ReadByte() >= 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                canRead = false;
            }
        }
        string? dir = exe.Length > 0 ? Path.GetDirectoryName(exe) : null;
        if (!string.IsNullOrEmpty(dir))
        {
            // A GUID in "N" format (32 hex digits, no dashes) keeps overlapping probes from
            // colliding on the same file name.
            string probeFile = Path.Combine(dir, ".evvovo_write_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(probeFile, new byte[] { 1 });
                canWrite = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                canWrite = false;
            }
            finally
            {
                // Cleanup failures are only logged, so they never change the probe result already
                // computed.
                try
                {
                    if (File.Exists(probeFile)) File.Delete(probeFile);
                }
                catch (Exception ex)
                {
                    Diag.Silent("InstallHub.AvProbeDelete", ex);
                }
            }
        }
        return (exe, exists, canRead, canWrite);
    }

    // Thanh báo có danh mục mới: người dùng bấm Làm mới mới nạp.
    private void InitCatalogSync(Grid main)
    {
        _syncText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        _syncText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

        _syncApply = new Button
        {
            Content = L("Làm mới", "Refresh"),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        _syncApply.SetResourceReference(StyleProperty, "HubBtnSoft");
        _syncApply.ToolTip = L("Nạp danh mục mới. Lựa chọn và vị trí đang xem được giữ lại.", "Loads the new catalog. Your selection and scroll position are kept.");
        // The returned task is discarded; ApplyPendingCatalogSafe catches and logs its own
        // exceptions.
        _syncApply.Click += (_, _) => _ = ApplyPendingCatalogSafe();

        var close = new Button
        {
            Content = "✕",
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 2, 8, 2)
        };
        close.SetResourceReference(StyleProperty, "HubBtnSoft");
        close.ToolTip = L("Ẩn thông báo", "Hide notice");
        AutomationProperties.SetName(close, L("Ẩn thông báo", "Hide notice"));
        // Hiding the bar leaves _syncPending set. A later check with no diff clears it, and one
        // with a diff shows the bar again.
        close.Click += (_, _) => _syncBar.Visibility = Visibility.Collapsed;

        // The right-docked close button is added first, so it sits at the far right with Apply to
        // its left. The text, added last, fills the remaining width.
        var dock = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        dock.Children.Add(close);
        DockPanel.SetDock(_syncApply, Dock.Right);
        dock.Children.Add(_syncApply);
        dock.Children.Add(_syncText);

        _syncBar = new Border
        {
            Child = dock,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 6, 8, 6),
            Margin = new Thickness(22, 6, 22, 4),
            BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed
        };
        _syncBar.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        _syncBar.SetResourceReference(Border.BorderBrushProperty, "HubAccentBrush");
        Grid.SetRow(_syncBar, 0);
        main.Children.Add(_syncBar);

        Activated += (_, _) => _ = CheckCatalogSafe(HubSyncTrigger.Activated);
        _syncTimer.Tick += (_, _) => _ = CheckCatalogSafe(HubSyncTrigger.Timer);
        // While any work is busy the resume timer keeps ticking. Once work is idle it stops, runs
        // a deferred check at most once, and repaints the buttons.
        _syncResume.Tick += (_, _) =>
        {
            if (AnyWorkBusy) return;
            _syncResume.Stop();
            if (_syncDeferred)
            {
                _syncDeferred = false;
                _ = CheckCatalogSafe(HubSyncTrigger.Resume);
            }
            PaintSyncButtons();
        };
        // Periodic checks start only after the window loads and stop on close, so no tick reaches
        // a closed window.
        Loaded += (_, _) => _syncTimer.Start();
        Closed += (_, _) =>
        {
            _syncTimer.Stop();
            _syncResume.Stop();
        };
    }

    private Button BuildSyncButton()
    {
        var b = new Button
        {
            Content = "↻",
            FontSize = 14,
            Padding = new Thickness(9, 0, 9, 1),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        _syncRefreshBtn = b;
        b.SetResourceReference(StyleProperty, "HubBtnSoft");
        // The initial tooltip uses default(DateTime). It is rebuilt from LastAskedUtc each time it
        // opens, so the age it reports stays current.
        b.ToolTip = HubCatalogSyncLogic.RefreshTip(default(DateTime), LanguageManager.IsEnglish);
        b.ToolTipOpening += (_, _) =>
            b.ToolTip = HubCatalogSyncLogic.RefreshTip(SoftwareCenterService.LastAskedUtc, LanguageManager.IsEnglish);
        AutomationProperties.SetName(b, L("Làm mới danh mục", "Refresh catalog"));
        // Keeps the tooltip visible while the button is disabled during a check.
        ToolTipService.SetShowOnDisabled(b, true);
        b.Click += (_, _) => _ = CheckCatalogSafe(HubSyncTrigger.Force);
        return b;
    }

    private void PaintSyncButtons()
    {
        // Refresh is enabled only with no busy work, no check in flight and no full load. Apply
        // also needs a pending result.
        bool busy = AnyWorkBusy;
        if (_syncRefreshBtn != null)
            _syncRefreshBtn.IsEnabled = !busy && !_syncInFlight && !_loading;
        if (_syncApply != null)
            _syncApply.IsEnabled = !busy && !_loading && _syncPending != null;
        // While work is busy and a result or deferred check is waiting, the resume timer is
        // started so the repaint and check happen once work ends.
        if (busy && (_syncPending != null || _syncDeferred))
            _syncResume.Start();
    }

    private async Task CheckCatalogSafe(HubSyncTrigger trigger)
    {
        try
        {
            await CheckCatalogAsync(trigger);
        }
        catch (Exception ex)
        {
            Diag.Log("InstallHub", "Warn", "catalog sync", ex);
            // Clears the in-flight flag again for exceptions thrown outside the load's finally
            // block, so the refresh button is not left disabled.
            _syncInFlight = false;
            PaintSyncButtons();
        }
    }

    private async Task CheckCatalogAsync(HubSyncTrigger trigger)
    {
        if (!IsLoaded) return;
        var decision = HubCatalogSyncLogic.Decide(trigger, DateTime.UtcNow, SoftwareCenterService.LastAskedUtc,
            SoftwareCenterService.RecheckEvery, AnyWorkBusy, _loading, _syncInFlight);
        // Defer remembers the request and relies on the resume timer to retry. Any decision other
        // than Check or Defer drops the trigger.
        if (decision == HubSyncDecision.Defer)
        {
            _syncDeferred = true;
            _syncResume.Start();
            return;
        }
        if (decision != HubSyncDecision.Check) return;

        bool force = trigger == HubSyncTrigger.Force;
        _syncInFlight = true;
        PaintSyncButtons();
        CatalogLoadResult result;
        try
        {
            // A forced check first asks the source picker to retry before loading.
            if (force) CatalogSourcePicker.RequestUserRetry();
            result = await Task.Run(() => SoftwareCenterService.LoadCatalogAsync(force));
        }
        finally
        {
            _syncInFlight = false;
            PaintSyncButtons();
        }

        // The result is discarded if the window closed, a full load started meanwhile, trust
        // verification failed, or no catalog is shown.
        if (!IsLoaded || _loading || result?.Trust?.Ok != true || _catalogModel == null) return;

        // The source is updated unless the result is a cached fallback that carries an online
        // error.
        if (!result.FromCache || result.OnlineError.Length <= 0)
            _catalogSource = SoftwareCenterService.LastSource;

        var shown = _catalogModel;
        var next = result.Trust.Catalog;
        // With equal revisions, a swap is still signalled when NeedsSwap finds the shown and new
        // results differ in freshness or blocked state. This lets Diff report a change without a
        // new revision.
        bool swap = shown.Revision == next.Revision && _shownResult != null
            && HubDecisionLogic.NeedsSwap(_shownResult.Trust?.Catalog?.Revision ?? shown.Revision,
                _shownResult.Freshness, _shownResult.Blocked, next.Revision, result.Freshness, result.Blocked);
        var diff = HubCatalogSyncLogic.Diff(shown.Revision, AppIds(shown), ExtIds(shown), next.Revision, AppIds(next), ExtIds(next), swap);
        if (!diff.Changed)
        {
            // A stale pending result is dropped and its notice hidden when the newest check shows
            // no change.
            if (_syncPending != null)
            {
                _syncPending = null;
                _syncBar.Visibility = Visibility.Collapsed;
            }
            PaintStatusBar();
            return;
        }

        // The result is only stored here; nothing replaces the shown catalog until the user
        // applies it.
        _syncPending = result;
        _syncText.Text = HubCatalogSyncLogic.NoticeText(diff, LanguageManager.IsEnglish);
        _syncApply.Visibility = Visibility.Visible;
        _syncBar.Visibility = Visibility.Visible;
        PaintSyncButtons();
    }

    /// <summary>
    /// A null catalog or package list yields an empty sequence instead of throwing.
    /// </summary>
    private static IEnumerable<string> AppIds(SoftwareCatalog c) =>
        c?.Packages?.Select(p => p.Slug) ?? Enumerable.Empty<string>();

    private static IEnumerable<string> ExtIds(SoftwareCatalog c) =>
        c?.BrowserExtensions?.Select(e => e.Id) ?? Enumerable.Empty<string>();

    private async Task ApplyPendingCatalogSafe()
    {
        try
        {
            await ApplyPendingCatalogAsync();
        }
        catch (Exception ex)
        {
            Diag.Log("InstallHub", "Error", "apply catalog", ex);
            Render();
        }
    }

    private async Task ApplyPendingCatalogAsync()
    {
        var pending = _syncPending;
        // The guards are checked again because work or a load may have started since the notice
        // appeared. Pending is cleared before any await, so a second click finds nothing to apply.
        if (pending?.Trust?.Ok != true || AnyWorkBusy || _loading) return;
        _syncPending = null;

        // Selection and scroll offset are captured before ShowCatalog replaces the items.
        var pickedApps = AllItems().Where(a => a.Selected).Select(a => a.Id).ToList();
        var pickedExts = _extPicked.ToList();
        double offset = _cardsScroll.VerticalOffset;

        _shownResult = pending;
        ShowCatalog(pending.Trust.Catalog);
        // Dropped lists the picked ids that no longer exist in the new catalog.
        var droppedApps = HubCatalogSyncLogic.Dropped(pickedApps, _apps.Select(a => a.Id));
        var droppedExts = HubCatalogSyncLogic.Dropped(pickedExts, ExtCatalog.Select(e => e.Id));
        Render();
        _grid.RestoreOffset(offset);

        // The notice bar is reused to report dropped picks, with Apply hidden because nothing is
        // pending.
        string droppedText = HubCatalogSyncLogic.DroppedText(droppedApps.Count, droppedExts.Count, LanguageManager.IsEnglish);
        if (droppedText.Length > 0)
        {
            _syncText.Text = droppedText;
            _syncApply.Visibility = Visibility.Collapsed;
            _syncBar.Visibility = Visibility.Visible;
        }
        else
        {
            _syncBar.Visibility = Visibility.Collapsed;
        }
        PaintSyncButtons();

        // Installed state is rebuilt through winget when available. Otherwise it is read with
        // empty winget maps and the update list is recomputed from the new items.
        if (_hasWinget)
        {
            await RefreshInstalled();
        }
        else
        {
            await ReadInstalledAsync(AllItems(), new Dictionary<string, WingetRow>(), new Dictionary<string, WingetRow>());
            _updates = _apps.Where(a => a.HasUpdate).ToList();
        }
        // Re-opens any open detail view against the new items before the navigation and states are
        // rebuilt.
        if (_detailFor != null) ShowDetail(_detailFor);
        BuildNav();
        RenderStates();
        PaintDetail();
        _newPc?.RefreshHubApps();
    }

    /// <summary>
    /// Returns the second string when English is active, otherwise the first.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
}
