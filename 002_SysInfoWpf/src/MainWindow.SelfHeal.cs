/*
 * Starts the window's background work when the root element loads, and runs the self-heal checks.
 * Startup begins sensors, hooks remote and telemetry events, and queues a delayed winget check and
 * a temp-file sweep. It then awaits the main load before starting the glance and battery timers.
 * Self-heal hooks its consent prompt and heal notifications once, waits if asked, then runs the
 * disk checks.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using SysInfoWpf.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Views;

namespace SysInfoWpf;

public partial class MainWindow : Window
{
    private async void OnRootLoaded(object sender, RoutedEventArgs e)
    {
        App.Sensors.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                // Runs 20 seconds after load on a pool thread; any exception goes to Diag.Silent,
                // so this fire-and-forget task never faults.
                await Task.Delay(20000);
                if (!AppCenterService.EnsureWinget()) Diag.Log("Winget", "Warn", "startup ensure: chua co winget");
            }
            catch (Exception ex) { Diag.Silent("MainWindow.EnsureWinget", ex); }
        });
        HookRemoteEvents();
        AppTelemetryService.ConfigReceived += OnRemoteConfig;
        InitVersionPolicyWatch();
        Activated += (s2, e2) => AppTelemetryService.CheckNow();
        AppTelemetryService.HookWindowOpens();
        AppTelemetryService.Start();
        SystemMetricService.Pin();
        // Orientation wiring is queued at ApplicationIdle, so it runs after pending layout and
        // input work.
        Dispatcher.BeginInvoke(new Action(WireOrientationEvents), DispatcherPriority.ApplicationIdle);
        _ = Task.Run(() => DiskBenchmarkService.SweepStaleTempFiles());

        // The glance timer, battery timer and first battery refresh wait for LoadAsync to finish.
        await LoadAsync();
        _glance.Start();
        UpdateGlance();
        _batTimer.Start();
        _samplingStarted = true;
        RefreshBatteryAsync(true);
    }

    // Self-heal: hook consent + notifications once, optionally wait, then run the checks.
    private async Task RunSelfHealAsync(int delaySeconds)
    {
        try
        {
            // Only fills an empty callback, so a consent handler assigned elsewhere is kept.
            if (SelfHealService.AskConsent == null)
                SelfHealService.AskConsent = AskHealConsentAsync;
            if (!_healHooked)
            {
                _healHooked = true;
                SelfHealService.Healed += OnSelfHealed;
                // Detaches on close so the static event stops holding this window.
                Closed += (s, e) => SelfHealService.Healed -= OnSelfHealed;
            }
            if (delaySeconds > 0)
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
            // During the delay the window may close or a stress test may start; either case skips
            // the checks.
            if (!IsLoaded || StressBusy) return;
            await SelfHealService.RunChecksAsync(Collector.DiskDrives, ForceStorageRescanAsync);
        }
        catch (Exception ex) { Diag.Silent("MainWindow.SelfHeal", ex); }
    }

    /// <summary>
    /// Sequential layout keeps the fields in declared order when marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FitRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FitMonitorInfo
    {
        public int cbSize;
        public FitRect rcMonitor;
        public FitRect rcWork;
        public uint dwFlags;
    }
}
