using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using SysInfoWpf.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Views;

namespace SysInfoWpf;

// Fields and members the other MainWindow parts use and no part declared: window state, Win32
// constants and imports, automatic refresh, the area consent and the orientation hook.
public partial class MainWindow
{
    // ---- Win32 ----
    private const int WM_POWERBROADCAST = 0x0218;
    private const int PBT_APMRESUMEAUTOMATIC = 0x0012;
    private const int PBT_POWERSETTINGCHANGE = 0x8013;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref FitMonitorInfo lpmi);

    // ---- constants ----
    /// <summary>Width of a compact HUD column; also the upper bound of a plausible temperature reading.</summary>
    private const double HudCompactColW = 120;
    /// <summary>CPU temperature (°C) from which a thermal event is recorded.</summary>
    private const double CpuRecordC = 95;
    /// <summary>Minimum height of the info area below the page header.</summary>
    private const double WorkspaceInfoMinHeight = 320;
    /// <summary>Licence feature of the install hub (BtnInstall_Click); the hub's own openers check the same one.</summary>
    private const string InstallFeatureId = "tools.page.repair";

    // Loading overlay steps (translated when shown).
    private const string StepDriver = "Đang nạp driver cảm biến...";
    private const string StepCpuBoard = "Đang đọc CPU và bo mạch...";
    private const string StepSensors = "Đang đọc cảm biến...";
    private const string StepReady = "Sẵn sàng";

    // ---- load / pages ----
    private bool _loading;
    private bool _firstLoadDone;
    private int _showGen;
    private double _progTarget;
    private string? _serviceTag;
    private IReadOnlyList<DiskDriveInfo>? _stoSource;
    private IReadOnlyList<RamModuleInfo>? _ramSource;
    private bool _stoBench;
    private string? _storageSignature;
    private bool _rescanRunning, _rescanAgain;
    private bool _runningAction;
    private bool _openingSaverFromTree;
    private bool _openingTestLink;
    private string? _tlDevice, _tlOs;
    private bool _qsWanted, _qsHooked;
    private bool _partBenchHooked, _sensCountHooked, _overlayHooked;
    private bool _benchRunning;
    private CancellationTokenSource? _benchCts;
    private StressTestWindow? _stress;
    private SpotlightOptions? _mainSpot;

    // ---- hero card ----
    private Func<string>? _heroLive;
    private TextBlock? _heroLiveText;
    private ProgressBar? _heroLiveBar;
    private DispatcherTimer? _heroTimer;

    // ---- HUD / sampling ----
    private bool? _hudDual, _hudBat;
    private int _metricPending;
    private double _cpuPeak;
    private bool _samplingStarted;
    private IDisposable? _sensorFast;
    private GpuCollector? _gpuCollector;
    private bool _gpuListReady, _gpuShutdown;
    private bool _healHooked;

    // ---- window ----
    private HwndSource? _hwndSrc;
    private IntPtr _powerNotify;
    private int _powerGen;
    private bool _userPressedClose;
    private bool _fitHooked;
    private bool _wsHooked, _wsQueued, _wsScrolling;
    private ScrollViewer? _navScroll;
    private bool _navSnapping;
    private DispatcherOperation? _navSnapOp;
    private ToolTip? _copiedTip;
    private DispatcherTimer? _specsCopiedTimer;
    private bool _betaTitleHooked;
    private bool _remoteEventsHooked;

    // ---- sponsor card ----
    private RemoteAdConfig? _adLatest;
    private DispatcherTimer? _adTimer;
    private double _adViewSec;
    private int _sponsorCampaign, _sponsorViewedCampaign;
    private string? _sponsorUrl, _sponsorImageUrl;
    private bool _sponsorHtml, _sponsorDismissedThisSession;
    private int _sponsorAnimVersion;
    private Microsoft.Web.WebView2.Wpf.WebView2? _adWeb;
    private bool _adWebReady, _adWebFailed, _adNavAllowed;
    private string? _adWebPendingHtml, _adWebRevision;
    private static bool? _webViewRuntime;

    // ---- notice banner ----
    private string? _noticeKey, _noticeUrl, _noticeDismissedKey, _noticeCountdownKey;
    private bool _noticeShown, _noticeCountdownActive;
    private DispatcherTimer? _noticeTimer;
    private int _noticeTotalMs, _noticeRemainingMs;
    private long _noticeLastTick;

    // ---- update card / version lock ----
    private string? _updateUrl, _updateFile, _updateDownloadedVersion, _updatePopupVersion, _policyLockUrl;
    private int _updateApplying, _updateDownloading;
    private bool _policyLockOnly;
    private DispatcherTimer? _vpTimer;

    /// <summary>A stress test window is open.</summary>
    private bool StressBusy => _stress != null && _stress.IsVisible;

    /// <summary>Identity of a row inside its page, used to match a fresh scan against the rows shown.</summary>
    private static string RowKey(InfoRow r) => (r.Page ?? "") + "\u001f" + (r.Section ?? "") + "\u001f" + (r.Field ?? "");

    // ---- automatic refresh ----
    private DispatcherTimer? _autoTimer;
    private bool _autoRunning, _deviceRefreshRunning;

    /// <summary>Periodic refresh (AutoPeriod) while the window is shown.</summary>
    private void InitAutoRefresh()
    {
        if (_autoTimer != null) return;
        _autoTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = AutoPeriod };
        _autoTimer.Tick += (_, _) =>
        {
            if (WindowState == WindowState.Minimized || !IsVisible) return;
            RequestAutoRefresh(L("định kỳ", "periodic"));
        };
        _autoTimer.Start();
        Closed += (_, _) => _autoTimer?.Stop();
    }

    /// <summary>
    /// Rescans in the background and updates the pages in place (ApplyFreshRows). Requests are
    /// throttled (StorageSignature.RefreshThrottle); reasons that arrive while one is waiting are
    /// listed together in the status line.
    /// </summary>
    private void RequestAutoRefresh(string why)
    {
        try
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => RequestAutoRefresh(why))); return; }
            why ??= "";
            if (_autoReason.Length == 0) _autoReason = why;
            else if (why.Length > 0 && !_autoReason.Contains(why, StringComparison.Ordinal)) _autoReason += ", " + why;
            if (_autoRunning) return;
            _autoRunning = true;
            _ = RunAutoRefreshAsync();
        }
        catch (Exception ex) { Diag.Silent("MainWindow.RequestAutoRefresh", ex); }
    }

    private async Task RunAutoRefreshAsync()
    {
        try
        {
            var wait = _autoThrottle.WaitBefore(DateTime.UtcNow);
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            // A full load or a stress run owns the collectors; the next request retries.
            while (_loading || !_firstLoadDone) await Task.Delay(500);
            if (!IsLoaded || StressBusy) return;
            string why = _autoReason;
            _autoReason = "";
            _autoThrottle.MarkRun(DateTime.UtcNow);
            _lastAutoAt = DateTime.Now;
            var fresh = await Task.Run(() => Collector.Collect());
            if (_loading || fresh == null || fresh.Count == 0) return;
            ApplyFreshRows(_all, fresh, why);
        }
        catch (Exception ex) { Diag.Log("MainWindow", "Warn", "Tự cập nhật lỗi: " + Diag.Reason(ex), ex); }
        finally { _autoRunning = false; }
    }

    /// <summary>After a device is plugged or unplugged: recollects only the device sections (ports, audio, input) and updates their pages.</summary>
    private void RequestDeviceQuickRefresh()
    {
        if (_deviceRefreshRunning || _loading || !_firstLoadDone) return;
        _deviceRefreshRunning = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // Devices settle for a moment after the notification.
                await Task.Delay(1500);
                var rows = Collector.CollectSections(DeviceSections);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_loading || rows == null || rows.Count == 0) return;
                    var merged = _all.Where(r => !DevicePages.Contains(r.Page)).Concat(rows.Where(r => DevicePages.Contains(r.Page))).ToList();
                    ApplyFreshRows(_all, merged, L("cắm / rút thiết bị", "device plugged / unplugged"));
                });
            }
            catch (Exception ex) { Diag.Silent("MainWindow.DeviceQuickRefresh", ex); }
            finally { _deviceRefreshRunning = false; }
        });
    }

    /// <summary>
    /// Asks once, after the first load, whether the user's area (region) may be shared with the
    /// statistics. The answer is stored in AppSettings.ShareArea ("1" yes, "0" no); nothing is
    /// asked again once answered.
    /// </summary>
    private async Task AskAreaConsentAsync()
    {
        try
        {
            if (AppSettings.ShareArea.Length > 0) return;
            // Let the first page settle before the question pops up.
            await Task.Delay(TimeSpan.FromSeconds(8));
            if (!IsLoaded || !IsVisible || AppSettings.ShareArea.Length > 0) return;
            var r = AppDialog.Show(this,
                L("Cho phép EVVOVO gửi khu vực (tỉnh / thành phố, không gồm địa chỉ hay vị trí chính xác) kèm số liệu sử dụng ẩn danh?\n\nCó thể đổi lại trong Cài đặt › Quyền riêng tư.",
                  "Allow EVVOVO to send your area (province / city, no address or exact location) with the anonymous usage statistics?\n\nYou can change this later in Settings › Privacy."),
                AppTelemetryService.DefaultAppName, MessageBoxButton.YesNo, MessageBoxImage.Question);
            AppSettings.ShareArea = r == MessageBoxResult.Yes ? "1" : "0";
        }
        catch (Exception ex) { Diag.Silent("MainWindow.AreaConsent", ex); }
    }

    /// <summary>Refits the window and refreshes the display rows when the screen is rotated or its resolution changes.</summary>
    private void WireOrientationEvents()
    {
        try
        {
            EventHandler h = (_, _) =>
            {
                try
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        FitToCurrentMonitor(false, true);
                        RequestAutoRefresh(L("đổi / xoay màn hình", "display changed / rotated"));
                    }), DispatcherPriority.Background);
                }
                catch (Exception ex) { Diag.Silent("MainWindow.DisplayChanged", ex); }
            };
            SystemEvents.DisplaySettingsChanged += h;
            Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= h;
        }
        catch (Exception ex) { Diag.Silent("MainWindow.WireOrientation", ex); }
    }

    /// <summary>Subtitle of the sensors page: the page description, plus a note when some shown
    /// sensors can only be read as administrator.</summary>
    private void UpdateSensorsPageSummary(IReadOnlyList<SensorRowVm> rows)
    {
        if (_page != "sens") return;
        var desc = _descs.TryGetValue("sens", out var d) ? d : "";
        int admin = rows.Count(r => r.NeedsAdmin);
        TxtSubtitle.Text = admin == 0 ? desc
            : desc + (desc.Length > 0 ? " · " : "") + SensorsView.NeedsAdminText + $" ({admin})";
    }
}
