using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using SysInfoWpf.Views;
using Forms = System.Windows.Forms;

namespace SysInfoWpf.Services;

/// <summary>
/// The notification-area icons: the app icon (open, tray settings, exit) and one live icon per
/// enabled slot of the tray settings (AppSettings.GetTrayIcon, drawn by TrayIconRenderer from
/// TrayMetricReader values, refreshed every AppSettings.TrayRefreshMs), the taskbar dock strip
/// (CustomTrayDockWindow, its cells from TrayDockStrip.Cells) and, with the Block battery style, a
/// battery icon. A click on a live icon or a strip cell opens its TrayItemPopup. Runs beside the main
/// window (Start) or alone in the tray-only process (StartTrayOnly), where "open" starts the full app.
/// Nothing shows while AppSettings.TrayEnabled is off.
/// </summary>
public sealed class SystemTrayService : IDisposable
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public const int SlotCount = 6;
    private const int HistLength = 30;
    /// <summary>The extra icon that draws the battery as a colour block (TrayBatteryStyle.Block).</summary>
    private const int BatterySlot = SlotCount;

    /// <summary>The running tray, or null before Start / after Dispose.</summary>
    public static SystemTrayService? Instance { get; private set; }

    /// <summary>Set when the app is closing on purpose (language restart, tray Exit): the icons go at once.</summary>
    public static bool ExitRequested { get; set; }

    private readonly Dispatcher _ui;
    private readonly Window? _main;
    private readonly Forms.NotifyIcon _appIcon;
    private readonly Forms.NotifyIcon?[] _slots = new Forms.NotifyIcon?[SlotCount + 1];
    private readonly string?[] _slotKeys = new string?[SlotCount + 1];
    private readonly string?[] _slotTips = new string?[SlotCount + 1];
    private readonly List<float>[] _hist = Enumerable.Range(0, SlotCount + 1).Select(_ => new List<float>()).ToArray();
    private readonly TrayMetricReader _reader = new();
    private readonly DispatcherTimer _timer;
    private Window? _popupOwner;
    private CustomTrayDockWindow? _dock;
    private bool _mainClosed;
    private bool _disposed;

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    private SystemTrayService(Dispatcher ui, Window? main)
    {
        _ui = ui;
        _main = main;
        try { AppSettings.EnsureStartupTrayIcons(); } catch (Exception ex) { Diag.Silent("Tray.Startup", ex); }
        _appIcon = new Forms.NotifyIcon { Text = AppTelemetryService.DefaultAppName, Icon = AppIcon() };
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(L("Mở EVVOVO", "Open EVVOVO"), null, (_, _) => OpenApp());
        menu.Items.Add(L("Cài đặt khay", "Tray settings"), null, (_, _) => OpenTraySettings());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(L("Thoát", "Exit"), null, (_, _) => ExitApp());
        try { menu.Renderer = new Win11MenuRenderer(!TrayIconRenderer.IsTaskbarLight()); } catch (Exception ex) { Diag.Silent("Tray.MenuTheme", ex); }
        _appIcon.ContextMenuStrip = menu;
        _appIcon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left && AppSettings.TraySingleClick) OpenApp(); };
        _appIcon.MouseDoubleClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) OpenApp(); };

        _timer = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = RefreshInterval() };
        _timer.Tick += (_, _) => Refresh();
        AppSettings.Changed += OnSettingsChanged;
        Refresh();
        _timer.Start();
        if (AppSettings.TrayAutoPin) PinNow();
    }

    /// <summary>Tray beside the main window.</summary>
    public static void Start(Window main)
    {
        if (Instance != null || main == null) return;
        try
        {
            Instance = new SystemTrayService(main.Dispatcher, main);
            main.Closed += (_, _) => { if (ExitRequested) Instance?.Dispose(); else Instance?.CloseDock(); };
        }
        catch (Exception ex) { Diag.Log("Tray", "Warn", "Không tạo được biểu tượng khay: " + Diag.Reason(ex), ex); }
    }

    /// <summary>Tray with no main window (--tray-only).</summary>
    public static void StartTrayOnly(Dispatcher ui)
    {
        if (Instance != null || ui == null) return;
        try { Instance = new SystemTrayService(ui, null); }
        catch (Exception ex) { Diag.Log("Tray", "Warn", "Không tạo được khay (chế độ chỉ khay): " + Diag.Reason(ex), ex); }
    }

    /// <summary>Power source or battery changed: the battery values are read again now.</summary>
    public static void NotifyPowerChanged()
    {
        var t = Instance;
        if (t == null) return;
        try { t._ui.BeginInvoke(new Action(() => { t._reader.InvalidateBattery(); t.Refresh(); })); }
        catch (Exception ex) { Diag.Silent("Tray.PowerChanged", ex); }
    }

    /// <summary>Asks Windows to always show the app's icons on the taskbar; returns how many were pinned.</summary>
    public static int PinNow()
    {
        try { return TrayPin.Supported ? TrayPin.PromoteOwnIcons(true) : 0; }
        catch (Exception ex) { Diag.Silent("Tray.Pin", ex); return 0; }
    }

    private static TimeSpan RefreshInterval()
        => TimeSpan.FromMilliseconds(Math.Clamp(AppSettings.TrayRefreshMs, 500, 10_000));

    private void OnSettingsChanged()
    {
        try
        {
            _ui.BeginInvoke(new Action(() =>
            {
                if (_disposed) return;
                _timer.Interval = RefreshInterval();
                Array.Clear(_slotKeys);
                Refresh();
            }));
        }
        catch (Exception ex) { Diag.Silent("Tray.Settings", ex); }
    }

    private void Refresh()
    {
        if (_disposed) return;
        bool on = AppSettings.TrayEnabled && !ExitRequested;
        _appIcon.Visible = on;
        bool light = false;
        try { light = TrayIconRenderer.IsTaskbarLight(); } catch (Exception ex) { Diag.Silent("Tray.Theme", ex); }
        bool hasBattery = false;
        try { hasBattery = _reader.BatterySnap()?.HasBattery == true; } catch (Exception ex) { Diag.Silent("Tray.Battery", ex); }
        for (int i = 0; i <= BatterySlot; i++)
        {
            try { RefreshSlot(i, on, light, hasBattery); }
            catch (Exception ex) { Diag.Silent("Tray.Slot" + i, ex); }
        }
        try { RefreshDock(on, light, hasBattery); }
        catch (Exception ex) { Diag.Silent("Tray.Dock", ex); }
        // TrayTooltipAll: every value in each icon's tip.
        var all = on && AppSettings.TrayTooltipAll ? TrayDockStrip.AllTips(_slotTips) : "";
        _appIcon.Text = all.Length > 0 ? all : AppTelemetryService.DefaultAppName;
        if (all.Length > 0)
            foreach (var n in _slots)
                if (n != null) n.Text = all;
    }

    /// <summary>The main window closed: the strip goes, so it keeps no process alive (the slot icons stay until exit).</summary>
    private void CloseDock()
    {
        _mainClosed = true;
        try { _dock?.Close(); } catch (Exception ex) { Diag.Silent("Tray.Dock.Close", ex); }
        _dock = null;
    }

    /// <summary>The dock strip: shown with its cells while the tray is on and it has any, else hidden.</summary>
    private void RefreshDock(bool on, bool light, bool hasBattery)
    {
        var cells = on && !_mainClosed
            ? TrayDockStrip.Cells(AppSettings.TrayDock, AppSettings.NetWidgetEnabled, AppSettings.TrayBatteryStyle, hasBattery)
            : new List<TrayDockCell>();
        if (cells.Count == 0) { _dock?.Hide(); return; }
        _dock ??= new CustomTrayDockWindow(OpenMetric, OpenTraySettings);
        _dock.Update(cells, _reader, light);
    }

    /// <summary>Slot i of the tray settings, or for BatterySlot the battery block while that style is on.</summary>
    private static TrayIconSlot? SlotFor(int i, bool hasBattery)
    {
        if (i < SlotCount) return AppSettings.GetTrayIcon(i);
        if (!TrayDockStrip.BatteryInTray(AppSettings.TrayDock, AppSettings.TrayBatteryStyle, hasBattery)) return null;
        return new TrayIconSlot { Enabled = true, Kind = TrayIconKind.Tile, Metric1 = TrayMetric.BatteryPercent, Metric2 = TrayMetric.None };
    }

    private void RefreshSlot(int i, bool on, bool light, bool hasBattery)
    {
        _slotTips[i] = null;
        var s = SlotFor(i, hasBattery);
        if (!on || s == null || !s.Enabled || s.Kind == TrayIconKind.None)
        {
            if (_slots[i] != null) { _slots[i]!.Visible = false; _slots[i]!.Dispose(); _slots[i] = null; _slotKeys[i] = null; }
            return;
        }
        var v1 = _reader.Read(s.Metric1);
        var v2 = s.HasMetric2 ? _reader.Read(s.Metric2) : null;
        var hist = _hist[i];
        if (v1.Frac >= 0) { hist.Add(v1.Frac); if (hist.Count > HistLength) hist.RemoveAt(0); }
        var face = TrayIconRenderer.Face(s, v1, v2, s.Kind == TrayIconKind.Graph ? hist.ToArray() : null, light);
        var icon = _slots[i];
        if (icon == null)
        {
            int slot = i;
            icon = _slots[i] = new Forms.NotifyIcon();
            icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) OpenItem(slot); };
            icon.ContextMenuStrip = _appIcon.ContextMenuStrip;
        }
        var key = face.Key;
        if (key != _slotKeys[i])
        {
            _slotKeys[i] = key;
            using var bmp = face.Draw();
            var h = bmp.GetHicon();
            try
            {
                var old = icon.Icon;
                icon.Icon = (Icon)Icon.FromHandle(h).Clone();
                old?.Dispose();
            }
            finally { DestroyIcon(h); }
        }
        // NotifyIcon tooltips are limited to 127 characters.
        var tip = TrayDockStrip.AllTips(new[] { v1.Tip, v2?.Tip });
        _slotTips[i] = tip;
        icon.Text = tip.Length == 0 ? TrayMetricReader.Describe(s) : tip;
        icon.Visible = true;
    }

    private Window PopupOwner()
    {
        if (_main != null && _main.IsVisible) return _main;
        // Tray-only: an invisible owner keeps the popup off the taskbar.
        _popupOwner ??= new Window { Width = 0, Height = 0, WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false, Left = -10000, Top = -10000 };
        if (!_popupOwner.IsVisible) _popupOwner.Show();
        return _popupOwner;
    }

    private void OpenItem(int slot) => OpenMetric(slot == BatterySlot ? TrayMetric.BatteryPercent : AppSettings.GetTrayIcon(slot).Metric1);

    private void OpenMetric(TrayMetric m)
    {
        try
        {
            TrayItemPopup.Open(PopupOwner(), m, "tray", TrayMetricReader.Label(m));
            Array.Clear(_slotKeys);
            Refresh();
        }
        catch (Exception ex) { Diag.Silent("Tray.OpenItem", ex); }
    }

    private void OpenApp()
    {
        try
        {
            if (_main == null) { App.OpenFullAppFromTray(); return; }
            if (!_main.IsVisible) _main.Show();
            if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
            _main.Activate();
        }
        catch (Exception ex) { Diag.Silent("Tray.Open", ex); }
    }

    private void OpenTraySettings()
    {
        try
        {
            if (_main == null) { App.OpenFullAppFromTray(App.OpenTraySettingsArg); return; }
            OpenApp();
            ToolsWindow.ShowSingle(_main, "Tray");
        }
        catch (Exception ex) { Diag.Silent("Tray.Settings.Open", ex); }
    }

    private static void ExitApp()
    {
        ExitRequested = true;
        try { Application.Current?.Shutdown(); }
        catch (Exception ex) { Diag.Silent("Tray.Exit", ex); }
    }

    private static Icon AppIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path) && Icon.ExtractAssociatedIcon(path) is Icon ic) return ic;
        }
        catch (Exception ex) { Diag.Silent("Tray.AppIcon", ex); }
        return (Icon)SystemIcons.Application.Clone();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { AppSettings.Changed -= OnSettingsChanged; } catch { }
        try { _timer.Stop(); } catch { }
        foreach (var n in _slots.Append(_appIcon))
        {
            if (n == null) continue;
            try { n.Visible = false; n.Icon?.Dispose(); n.Dispose(); } catch (Exception ex) { Diag.Silent("Tray.Dispose", ex); }
        }
        try { _reader.Dispose(); } catch { }
        try { _popupOwner?.Close(); } catch { }
        try { _dock?.Close(); } catch { }
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}
