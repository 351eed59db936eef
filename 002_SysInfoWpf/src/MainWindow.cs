using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EVVOVO.Licensing;
using System.Windows.Threading;
using System.Security.Principal;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Windows.Media.Animation;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.IO.Compression;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shell;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Views;

namespace SysInfoWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>In-place refresh of the per-category pages for the rows an automatic refresh
        /// collected. Pages whose rows still match the current ones slot by slot (by RowKey) keep
        /// their row instances and only get their values, states and tips updated; pages whose
        /// structure changed get a freshly built cache entry, and pages that disappeared are
        /// dropped from the cache.</summary>
        private void ApplyFreshRows(List<SysInfoWpf.Models.InfoRow> old, List<SysInfoWpf.Models.InfoRow> fresh, string why)
        {
            var oldByPage = old.Where(r => r.Page != null).GroupBy(r => r.Page).ToDictionary(g => g.Key, g => g.ToList());
            var freshByPage = fresh.Where(r => r.Page != null).GroupBy(r => r.Page).ToDictionary(g => g.Key, g => g.ToList());
            var inPlacePages = new HashSet<string>();
            var structurallyChangedPages = new HashSet<string>();
            int changed = 0;
            var changedPages = new HashSet<string>();
            foreach (var kv in freshByPage)
            {
                // A page is updated in place only when it has the same row count and the same
                // RowKey sequence as before. The old row instances are kept so existing bindings
                // and views keep pointing at them.
                if (oldByPage.TryGetValue(kv.Key, out var oldPageRows) &&
                    oldPageRows.Count == kv.Value.Count &&
                    oldPageRows.Select(RowKey).SequenceEqual(kv.Value.Select(RowKey)))
                {
                    inPlacePages.Add(kv.Key);
                    for (int i = 0; i < oldPageRows.Count; i++)
                    {
                        var o2 = oldPageRows[i];
                        var r2 = kv.Value[i];
                        // Rows carrying a Live object are left as they are. Only rows without one
                        // take values from the fresh scan.
                        if (o2.Live != null) continue;
                        bool d = false;
                        if (!string.Equals(o2.Value, r2.Value, StringComparison.Ordinal)) { o2.Value = r2.Value; d = true; }
                        if (!string.Equals(o2.State, r2.State, StringComparison.Ordinal)) { o2.State = r2.State; d = true; }
                        // A tooltip-only change is applied but does not count as a change, so it
                        // triggers no repaint and no status line.
                        if (!string.Equals(o2.Tip, r2.Tip, StringComparison.Ordinal)) { o2.Tip = r2.Tip; }
                        if (d)
                        {
                            changed++;
                            // Noisy rows (clock, uptime, free/used amounts) still count toward
                            // changed, but they never list their page in the status line.
                            if (!IsNoisyRow(o2)) changedPages.Add(kv.Key);
                        }
                    }
                }
                else
                {
                    structurallyChangedPages.Add(kv.Key);
                    changedPages.Add(kv.Key);
                }
            }
            foreach (var k in oldByPage.Keys)
            {
                if (!freshByPage.ContainsKey(k))
                {
                    structurallyChangedPages.Add(k);
                    changedPages.Add(k);
                }
            }
            // Nothing structural and no value changes, so stop here. Tooltip updates above have
            // already landed on the live instances.
            if (structurallyChangedPages.Count == 0 && changed == 0)
                return;
            // Builds the new row list in fresh order, but in-place pages get their old instances
            // back. GroupBy keeps source order, so the n-th fresh row of a page maps to the n-th
            // old row of that page. Rows without a Page always come from the fresh list.
            var indexByPage = new Dictionary<string, int>();
            var adopted = new List<SysInfoWpf.Models.InfoRow>(fresh.Count);
            foreach (var fr in fresh)
            {
                if (fr.Page != null && inPlacePages.Contains(fr.Page))
                {
                    indexByPage.TryGetValue(fr.Page, out int pi);
                    adopted.Add(oldByPage[fr.Page][pi]);
                    indexByPage[fr.Page] = pi + 1;
                }
                else
                {
                    adopted.Add(fr);
                }
            }
            // _all must be replaced before BuildEntry runs, because the rebuilt entries are made
            // from the adopted list.
            _all = adopted;
            // structurally changed pages still present get a rebuilt entry; vanished pages leave the cache
            foreach (var p in structurallyChangedPages)
            {
                if (freshByPage.ContainsKey(p))
                {
                    _pageCache[p] = BuildEntry(adopted, p);
                }
                else
                {
                    _pageCache.Remove(p);
                }
            }
            // changed storage/GPU pages drop their cached view so it is rebuilt on next display
            foreach (var p in new[] { "sto", "gpu" })
            {
                // Storage and GPU pages whose values changed keep their cache entry but lose the
                // built view. Pages rebuilt above are skipped because they already have a new
                // entry.
                if (changedPages.Contains(p) && !structurallyChangedPages.Contains(p) && _pageCache.TryGetValue(p, out var livFront))
                {
                    livFront.View = null;
                }
            }
            var searching = TxtSearch.Text.Trim().Length > 0;
            // While a search is active the result list stays on screen, and the page is not
            // redrawn.
            if (!searching && (structurallyChangedPages.Contains(_page) || ((_page == "sto" || _page == "gpu") && changedPages.Contains(_page))))
            {
                ShowPage(_page);
            }
            else if (_page == "sum" && !searching)
            {
                UpdateQuickSpecs(true);
            }
            UpdateServiceTagBadge();
            // Keys starting with "_" are left out. At most four titles are shown, and the raw key
            // is used when a page has no title.
            var pageTitles = changedPages.Where(k => !k.StartsWith("_")).Select(k => _titles.TryGetValue(k, out var t) ? t : k).Distinct().Take(4).ToList();
            if (pageTitles.Count > 0)
            {
                TxtStatus.Text = $"Tự cập nhật lúc {DateTime.Now:HH:mm:ss} ({why}): " + string.Join(", ", pageTitles);
            }
        }

        private static bool IsNoisyRow(SysInfoWpf.Models.InfoRow r)
        {
            // A null Field is treated as empty and is never noisy. Matching is a case-insensitive
            // substring test.
            var f = r.Field ?? "";
            return f.IndexOf("Ngày / Giờ", StringComparison.OrdinalIgnoreCase) >= 0
                || f.IndexOf("Thời gian hoạt động", StringComparison.OrdinalIgnoreCase) >= 0
                || f.IndexOf("Uptime", StringComparison.OrdinalIgnoreCase) >= 0
                || f.IndexOf("trống", StringComparison.OrdinalIgnoreCase) >= 0
                || f.IndexOf("đang dùng", StringComparison.OrdinalIgnoreCase) >= 0;
        }

#if false // repeat of RunSelfHealAsync(int) in MainWindow.SelfHeal.cs, which is built
        /// <summary>Background self-verification: detect, route by confidence, repair, and
        /// re-verify only the affected data page instead of rebuilding the whole inventory.</summary>
        private async Task RunSelfHealAsync(int delaySeconds)
        {
            await Task.Delay(delaySeconds * 1000);
            // Skipped when a load is running or the MasterId check does not match.
            if (_loading || MasterId != LocalMasterId())
            {
                return;
            }

            // Without a loadable cache there is nothing to verify.
            var (ok, _) = _cache.TryLoad(out _);
            if (!ok)
            {
                return;
            }

            var healService = new SelfHealService(this, App.Sensors);
            healService.OnLog = (file, message) => { try { SysInfoWpf.Services.Diag.Log("SelfHeal", message, file); } catch { } };
            // Heal callbacks are marshalled to the UI thread. If the AI refresh fails, the cached
            // inventory is reapplied after a short wait.
            healService.Orchestrator.OnHealed = (page, value) => Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await RefreshAfterAiAutoUpdateAsync();
                }
                catch
                {
                    await Task.Delay(700);
                    ApplyCachedInventory();
                    UpdateQuickSpecs(true);
                    if (!SysInfo.AgentMode)
                    {
                        await RefreshQuickSpecsAsync();
                        await RenderSummaryImageAsync();
                    }
                    TxtStatus.Text = $"Đã tự cập nhật sau AI fix: {page}={value}";
                }
            });
            healService.OnConsent = (title, message) => AskHealConsentAsync(title, message);
            healService.OnRescan = () => ForceStorageRescanAsync();
            healService.OnHealed = OnSelfHealed;

            try
            {
                // On failure the previous heal snapshot is kept and the error is logged silently.
                _lastHealSnapshot = await healService.VerifyAndHealAsync();
                TriggerSelfHealSnipIfAi();
            }
            catch (Exception ex)
            {
                SysInfoWpf.Services.Diag.Silent("MainWindow.RunSelfHealAsync", ex);
            }
        }
#endif

        /// <summary>Forces a fresh WMI scan with cache bypass. Used after the user
        /// acknowledges a "maybe-stale" detection so they actually see new data they
        /// can trust, instead of staring at the same cached response that triggered
        /// the suspicion.</summary>
        private async Task<IReadOnlyList<DiskDriveInfo>> ForceStorageRescanAsync()
        {
            var tcs = new TaskCompletionSource<IReadOnlyList<DiskDriveInfo>>();
            // Dispatcher.InvokeAsync with an async lambda completes at the lambda's first await,
            // so awaiting it alone would return before the rescan ends. The TaskCompletionSource
            // carries the real result or exception back to the caller.
            await Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Clearing the signature keeps the rescan from treating the old storage state
                    // as current.
                    _storageSignature = null;
                    await RescanStorageAsync();
                    tcs.TrySetResult(Collector.DiskDrives);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return await tcs.Task;
        }

        /// <summary>Prompt the user via AppDialog. Returns true when they click
        /// the Yes button.</summary>
        private Task<bool> AskHealConsentAsync(string title, string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Defaults to No. Any dialog failure is reported as a refusal.
                    var result = AppDialog.Show(this,
                        message,
                        $"{AppTelemetryService.DefaultAppName} - {title}",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.No);
                    tcs.TrySetResult(result == MessageBoxResult.Yes);
                }
                catch (Exception ex)
                {
                    Diag.Silent("MainWindow.AskHealConsent", ex);
                    tcs.TrySetResult(false);
                }
            }));
            return tcs.Task;
        }

        private void OnSelfHealed(SelfHealService.HealItem it)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    TxtStatus.Text = (it.Fixed ? $"🛠 Đã tự sửa lỗi: " : "⚠ Tự sửa lỗi chưa được: ") + it.Problem + (it.Fixed ? "" : " - " + it.Action);
                    // Only sensor and WMI repairs trigger an automatic refresh.
                    if (it.Fixed && (it.Area == "sensor" || it.Area == "wmi")) RequestAutoRefresh("sau khi tự sửa lỗi");
                }));
            }
            catch (Exception ex) { Diag.Silent("MainWindow.OnSelfHealed", ex); }
        }

        private void SetFooterBattery(BatterySnapshot snap, string fallbackText)
        {
            // A negative Percent means no usable reading, and the text fallback is used instead.
            // Running on AC shows the charging icon even when not charging.
            if (snap != null && snap.HasBattery && snap.Percent >= 0)
            {
                BatIcon.Percentage = snap.Percent;
                BatIcon.IsCharging = snap.OnAc || snap.Charging;
                BatIcon.Visibility = Visibility.Visible;
                TxtBattery.Text = $"({snap.FooterStateText})";
                return;
            }
            BatIcon.Visibility = Visibility.Collapsed;
            TxtBattery.Text = snap?.FooterText ?? fallbackText ?? "";
        }

        private void InitWindowFit()
        {
            // The event handlers must be attached only once.
            if (_fitHooked) return;
            _fitHooked = true;
            FitToCurrentMonitor(true);
            // Deferred to Background priority so the new DPI is in effect before measuring. It is
            // forced because the monitor handle usually stays the same.
            DpiChanged += (s, e) => Dispatcher.BeginInvoke(new Action(() => FitToCurrentMonitor(false, true)), DispatcherPriority.Background);
            LocationChanged += (s, e) => FitToCurrentMonitor(false);
            StateChanged += (s, e) => ApplyMaxBounds();
        }

        private void InitWorkspaceScroll()
        {
            if (_wsHooked || WorkspaceScroll == null || WorkspaceGrid == null) return;
            _wsHooked = true;
            WorkspaceScroll.SizeChanged += (s, e) => UpdateWorkspaceHeight();
            WorkspaceScroll.PreviewMouseWheel += WorkspaceScroll_PreviewMouseWheel;
            // Only single-row children in the first four rows are watched, because those rows make
            // up the minimum height below.
            foreach (UIElement c in WorkspaceGrid.Children)
                if (c is FrameworkElement f && Grid.GetRow(f) < 4 && Grid.GetRowSpan(f) == 1)
                    f.SizeChanged += (s, e) => QueueWorkspaceHeight();
            InfoCard.IsVisibleChanged += (s, e) => QueueWorkspaceHeight();
            UpdateWorkspaceHeight();
        }

        private void QueueWorkspaceHeight()
        {
            if (_wsQueued) return;
            _wsQueued = true;
            // Several size changes in one layout pass collapse into a single height update at
            // Loaded priority.
            Dispatcher.BeginInvoke(new Action(() => { _wsQueued = false; UpdateWorkspaceHeight(); }), DispatcherPriority.Loaded);
        }

        private void UpdateWorkspaceHeight()
        {
            try
            {
                if (WorkspaceScroll == null || WorkspaceGrid == null) return;
                double viewH = WorkspaceScroll.ViewportHeight;
                if (double.IsNaN(viewH) || viewH <= 0) viewH = WorkspaceScroll.ActualHeight;
                if (viewH <= 0) return;
                var pad = WorkspaceGrid.Margin;
                double fixedH = Math.Max(0, viewH - pad.Top - pad.Bottom);
                double minimum = 0;
                if (InfoCard.Visibility == Visibility.Visible)
                {
                    double rowsHeight = 0;
                    for (int i = 0; i < 4 && i < WorkspaceGrid.RowDefinitions.Count; i++)
                        rowsHeight += WorkspaceGrid.RowDefinitions[i].ActualHeight;
                    minimum = rowsHeight + WorkspaceInfoMinHeight;
                }
                // Hysteresis: once scrolling, the workspace stays scrollable until the content
                // fits with 24 px to spare. For example, with fixedH 600 and minimum 590, it stays
                // in whichever mode it was already in, so a small resize near the threshold does
                // not toggle it.
                bool scrollable = _wsScrolling ? minimum > fixedH - 24 : minimum > fixedH;
                _wsScrolling = scrollable;
                double targetH = scrollable ? Math.Ceiling(minimum) : fixedH;
                // The 0.5 tolerance keeps sub-pixel differences from setting Height, which would
                // raise SizeChanged and cause another pass.
                if (Math.Abs(WorkspaceGrid.Height - targetH) > 0.5) WorkspaceGrid.Height = targetH;
                if (!scrollable && WorkspaceScroll.VerticalOffset > 0) WorkspaceScroll.ScrollToTop();
            }
            catch (Exception ex) { Diag.Silent(nameof(MainWindow) + ".WorkspaceHeight", ex); }
        }

        private void WorkspaceScroll_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (!_wsScrolling || e.Handled || WorkspaceScroll.ScrollableHeight <= 0) return;
            bool downward = e.Delta < 0;
            // Walks up from the wheel target to the first inner ScrollViewer that can scroll. If
            // that viewer can still move in the wheel direction, it keeps the event; otherwise the
            // outer workspace takes it.
            for (var src = e.OriginalSource as DependencyObject; src != null && src != WorkspaceScroll; src = GetParentSafe(src))
                if (src is ScrollViewer inner && inner.ScrollableHeight > 0)
                {
                    if (downward ? inner.VerticalOffset < inner.ScrollableHeight - 0.5 : inner.VerticalOffset > 0.5) return;
                    break;
                }
            if (downward ? WorkspaceScroll.VerticalOffset >= WorkspaceScroll.ScrollableHeight - 0.5
                        : WorkspaceScroll.VerticalOffset <= 0.5) return;
            // A standard notch of 120 moves 40 DIPs. A negative (downward) delta increases the
            // offset.
            WorkspaceScroll.ScrollToVerticalOffset(WorkspaceScroll.VerticalOffset - e.Delta / 3.0);
            e.Handled = true;
        }

        private static DependencyObject GetParentSafe(DependencyObject d)
        {
            // VisualTreeHelper.GetParent throws for non-visual elements such as text content
            // elements, so those go through the logical tree instead.
            if (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                return System.Windows.Media.VisualTreeHelper.GetParent(d) ?? System.Windows.LogicalTreeHelper.GetParent(d);
            return System.Windows.LogicalTreeHelper.GetParent(d);
        }

        private void ApplyMaxBounds()
        {
            // A maximized window has no size cap so maximizing can fill the screen. A normal
            // window is capped to the work area, but never below its minimum size.
            if (WindowState == WindowState.Maximized)
            {
                MaxWidth = double.PositiveInfinity; MaxHeight = double.PositiveInfinity;
            }
            else
            {
                MaxWidth = double.IsInfinity(_waW) ? double.PositiveInfinity : Math.Max(MinWidth, _waW);
                MaxHeight = double.IsInfinity(_waH) ? double.PositiveInfinity : Math.Max(MinHeight, _waH);
            }
        }

        private void FitToCurrentMonitor(bool initial, bool force = false)
        {
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                // 2 is MONITOR_DEFAULTTONEAREST, so a window lying between monitors still resolves
                // to one.
                IntPtr mon = MonitorFromWindow(hwnd, 2);
                if (mon == IntPtr.Zero) return;
                // Location changes refit only when the window has moved to another monitor. The
                // initial and forced calls always refit.
                if (!initial && !force && mon == _fitMonitor) return;
                _fitMonitor = mon;
                var info = new FitMonitorInfo { cbSize = Marshal.SizeOf(typeof(FitMonitorInfo)) };
                if (!GetMonitorInfo(mon, ref info)) return;

                var src = System.Windows.PresentationSource.FromVisual(this);
                // rcWork is in device pixels. TransformFromDevice converts it to DIPs, for example
                // a 2560×1400 work area at 150% becomes about 1706.7×933.3.
                Matrix m = src?.CompositionTarget != null ? src.CompositionTarget.TransformFromDevice : Matrix.Identity;
                var tl = m.Transform(new Point(info.rcWork.Left, info.rcWork.Top));
                var br = m.Transform(new Point(info.rcWork.Right, info.rcWork.Bottom));
                double waL = tl.X, waT = tl.Y;
                double waW = br.X - tl.X, waH = br.Y - tl.Y;
                var fit = SysInfoWpf.Services.WindowFit.Compute(waL, waT, waW, waH,
                    ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height,
                    double.IsNaN(Left) ? double.NaN : Left, double.IsNaN(Top) ? double.NaN : Top,
                    initial, 900, 580, 0.95);
                // The minimum size and work-area caps are updated in every window state. Size and
                // position change only in Normal state, and only when Compute reports a resize.
                MinWidth = fit.MinWidth; MinHeight = fit.MinHeight;
                _waW = waW; _waH = waH;
                ApplyMaxBounds();
                if (WindowState != WindowState.Normal) return;
                if (!fit.Resized) return;
                Width = fit.Width; Height = fit.Height;
                Left = fit.Left; Top = fit.Top;
            }
            catch (Exception ex) { Diag.Silent("MainWindow.Fit", ex); }
        }

        private void BtnScale_Click(object sender, RoutedEventArgs e)
        {
            // Cycles 100 → 110 → 125 → 100. Any other stored value resets to 100.
            AppSettings.UiScale = AppSettings.UiScale switch { 100 => 110, 110 => 125, _ => 100 };
            ApplyMainScale();
            FitToCurrentMonitor(false, true);
        }

        private void MainWindow_PreviewScaleKeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
            int cur = AppSettings.UiScale;
            if (e.Key == Key.D0 || e.Key == Key.NumPad0) AppSettings.UiScale = 100;
            else if (e.Key == Key.OemPlus || e.Key == Key.Add) AppSettings.UiScale = cur == 100 ? 110 : 125;
            else if (e.Key == Key.OemMinus || e.Key == Key.Subtract) AppSettings.UiScale = cur == 125 ? 110 : 100;
            else return;
            ApplyMainScale();
            FitToCurrentMonitor(false, true);
            e.Handled = true;
        }

        private void SetSensorsFast(bool on)
        {
            if (on)
            {
                // Only one fast-sampling handle is held at a time. Disposing it releases the fast
                // mode.
                if (_sensorFast == null) _sensorFast = App.Sensors?.AcquireFast();
            }
            else
            {
                _sensorFast?.Dispose();
                _sensorFast = null;
            }
        }

        private void UpdateSamplingPolicy()
        {
            // Counts as idle when minimized or hidden, unless the stress window is visible.
            bool idle = WindowState == WindowState.Minimized || !IsVisible;
            if (_stress != null && _stress.IsVisible) idle = false;
            SysInfoWpf.Services.SystemMetricService.SetPowerSaving(idle);
            if (idle)
            {
                _glance?.Stop();
            }
            else if (_glance != null && !_glance.IsEnabled)
            {
                _glance.Start();
                UpdateGlance();
            }
            // Fast sensor sampling is held only while some live row is not marked LiveLight.
            SetSensorsFast(!idle && _liveRows.Any(r => !r.LiveLight));
            if (SensorsPage != null && SensorsPage.Visibility == Visibility.Visible)
            {
                if (idle) SensorsPage.Stop(); else SensorsPage.Start();
            }
            // The battery timer is touched only after sampling has started. Restarting it also
            // refreshes the battery at once, unless loading is in progress.
            if (_samplingStarted)
            {
                if (idle)
                {
                    _batTimer.Stop();
                }
                else if (!_batTimer.IsEnabled)
                {
                    _batTimer.Start();
                    if (!_loading) _ = RefreshBatteryAsync(false);
                }
            }
        }

        private void ApplyMainScale()
        {
            if (MainRoot == null || BtnScale == null) return;
            int s = AppSettings.UiScale;
            // LayoutTransform makes layout measure the scaled size. At 100% the identity transform
            // is used instead.
            MainRoot.LayoutTransform = s == 100 ? System.Windows.Media.Transform.Identity : new ScaleTransform(s / 100.0, s / 100.0);
            BtnScale.Content = s + "%";
        }

        public void ApplyUiScaleFromSettings()
        {
            ApplyMainScale();
            FitToCurrentMonitor(false, true);
        }

        private void RecordThermalEvents(SensorReading cpuHot)
        {
            // The rounded value is compared, so 94.6 counts as 95. The peak tracks the highest
            // value within one event and resets when the temperature drops below the threshold.
            if (cpuHot != null && Math.Round(cpuHot.Value) >= CpuRecordC)
            {
                double v = Math.Round(cpuHot.Value);
                if (_cpuPeak < v) _cpuPeak = v;
                Diag.RecordEvent("cpu-temp", "Nhiệt độ", $"Nhiệt độ CPU chạm {_cpuPeak:0} °C (Ngưỡng ghi nhận >= {CpuRecordC:0} °C)");
            }
            else
            {
                Diag.EndEvent("cpu-temp");
                _cpuPeak = 0;
            }
            var th = CpuThermal.Current;
            if (th.Active) Diag.RecordEvent("prochot", "Thermal Throttling", "Thermal Throttling được kích hoạt: " + th.Trigger);
            else Diag.EndEvent("prochot");
        }

        private void OnSystemMetricsUpdated()
        {
            // Metric updates can arrive in bursts. The flag lets only one dispatcher call be
            // pending at a time.
            if (Interlocked.Exchange(ref _metricPending, 1) == 1) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before the UI work, so an update arriving during
                // UpdateGlance queues another pass.
                Interlocked.Exchange(ref _metricPending, 0);
                if (WindowState == WindowState.Minimized || !IsVisible) return;
                // Records when metrics last drove the glance, so the timer tick skips its own
                // update for 2500 ms after that.
                _glanceByMetricAt = Environment.TickCount64;
                UpdateGlance();
            }));
        }

        private void OnGlanceTimerTick()
        {
            if (WindowState == WindowState.Minimized || !IsVisible) return;
            if (Environment.TickCount64 - _glanceByMetricAt < 2500) return;
            UpdateGlance();
        }

        private void SetHudDual(bool dual)
        {
            // Does nothing when the mode is unchanged, so repeated calls do not reset the columns
            // or labels.
            if (_hudDual == dual) return;
            _hudDual = dual;
            if (dual)
            {
                ColHudDgpu.Width = new GridLength(1, GridUnitType.Star);
                ColHudRam.Width = new GridLength(HudCompactColW);
                ColHudTemp.Width = new GridLength(HudCompactColW);
                ChipDgpuCard.Visibility = Visibility.Visible;
                ChipGpuIcon.Source = SysInfoWpf.Controls.Icons.Get("igpu");
                ChipGpuLbl.Text = LanguageManager.Translate("GPU Onboard");
                ChipGpuBar.SetResourceReference(Control.ForegroundProperty, "LoadBrush");
                ChipRamLbl.Text = "RAM";
                ChipTempLbl.Text = LanguageManager.Translate("Nhiệt độ");
            }
            else
            {
                ColHudDgpu.Width = new GridLength(0);
                ColHudRam.Width = new GridLength(1, GridUnitType.Star);
                ColHudTemp.Width = new GridLength(1, GridUnitType.Star);
                ChipDgpuCard.Visibility = Visibility.Collapsed;
                ChipGpuIcon.Source = SysInfoWpf.Controls.Icons.Get("gpu");
                ChipGpuLbl.Text = LanguageManager.Translate("GPU đang dùng");
                ChipGpuBar.SetResourceReference(Control.ForegroundProperty, "FanBrush");
                ChipGpuLive.Visibility = Visibility.Collapsed;
                ChipRamLbl.Text = LanguageManager.Translate("RAM đang dùng");
                ChipTempLbl.Text = LanguageManager.Translate("Nhiệt độ");
            }
            // The battery column is resized only when _hudBat is true.
            if (_hudBat == true) ColHudBat.Width = dual ? new GridLength(HudCompactColW) : new GridLength(1, GridUnitType.Star);
            ChipRamSub.Visibility = dual ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void SetLiveLine(TextBlock tb, string text)
        {
            string full = LanguageManager.Translate(text ?? "");
            tb.Text = full;
            // Empty or null text collapses the line and removes its tooltip.
            tb.ToolTip = string.IsNullOrEmpty(full) ? null : full;
            tb.Visibility = string.IsNullOrEmpty(full) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
