using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace SysInfoWpf.Services;

/// <summary>
/// The tray dock bar: one borderless, topmost, non-activating block beside the taskbar's ^ button
/// with one cell per dock entry of the tray settings (TrayDockStrip.Cells: AppSettings.TrayDock,
/// NetWidgetEnabled, TrayBatteryStyle), its values from TrayMetricReader. It places itself against
/// the taskbar (TrayDockStrip.Place; AppSettings.TrayDockLeft puts it left of Start), so
/// WindowFitAll leaves it where it is. A click on the battery or network cell opens its
/// TrayItemPopup (the lunar-date and weather cells open the lunar calendar, which holds the weather
/// card; the other cells have no popup), the wheel resizes the cells, a right-click opens its menu.
/// SystemTrayService creates, refreshes and hides it.
/// </summary>
public sealed class CustomTrayDockWindow : Window
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly Action<TrayMetric> _openItem;
    private readonly Action _openSettings;
    private List<TrayDockCell> _cells = new();
    private nint _hwnd;

    internal CustomTrayDockWindow(Action<TrayMetric> openItem, Action openSettings)
    {
        _openItem = openItem;
        _openSettings = openSettings;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // Alpha 1: the whole strip takes the mouse, yet shows the taskbar through.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = AppTelemetryService.DefaultAppName;
        Content = _row;
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            try { SetWindowLongPtr(_hwnd, GWL_EXSTYLE, GetWindowLongPtr(_hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW); }
            catch (Exception ex) { Diag.Silent("TrayDock.Style", ex); }
        };
        SizeChanged += (_, _) => PlaceBesideTaskbar();
        DpiChanged += (_, _) =>
        {
            foreach (var c in _row.Children)
                if (c is BatteryBadge b) b.DpiChanged(); else if (c is NetSpeedBadge n) n.DpiChanged();
            PlaceBesideTaskbar();
        };
    }

    /// <summary>Shows these cells with fresh values and puts the strip back beside the taskbar.</summary>
    internal void Update(IReadOnlyList<TrayDockCell> cells, TrayMetricReader reader, bool light)
    {
        if (!cells.SequenceEqual(_cells))
        {
            _cells = cells.ToList();
            _row.Children.Clear();
            foreach (var c in _cells) _row.Children.Add(MakeCell(c));
        }
        double size = AppSettings.NetWidgetSize;
        for (int i = 0; i < _cells.Count; i++)
        {
            try { Fill((FrameworkElement)_row.Children[i], _cells[i].Metric, reader, light, size); }
            catch (Exception ex) { Diag.Silent("TrayDock.Cell", ex); }
        }
        if (!IsVisible) Show();
        PlaceBesideTaskbar();
    }

    private FrameworkElement MakeCell(TrayDockCell c)
    {
        FrameworkElement e = c.Kind switch
        {
            TrayDockCellKind.Battery => new BatteryBadge(),
            TrayDockCellKind.Net => new NetSpeedBadge(),
            _ => new TrayMetricBadge(ShortName(c.Metric), c.Metric == TrayMetric.LunarDate ? "30/12" : "100%"),
        };
        e.Margin = new Thickness(4, 0, 4, 0);
        e.VerticalAlignment = VerticalAlignment.Center;
        var m = c.Metric;
        if (HasPopup(m) || m is TrayMetric.Weather) e.Cursor = Cursors.Hand;
        e.MouseLeftButtonUp += (_, ev) =>
        {
            ev.Handled = true;
            if (m is TrayMetric.LunarDate or TrayMetric.Weather) LunarCalendarWindow.ShowFor(this);
            else if (HasPopup(m)) _openItem(m);
        };
        e.MouseWheel += (_, ev) =>
        {
            ev.Handled = true;
            int step = ev.Delta > 0 ? 1 : -1;
            if (m == TrayMetric.BatteryPercent) AppSettings.BatteryWidgetSize += 2 * step;
            else AppSettings.NetWidgetSize += step;
        };
        e.ContextMenu = Menu(m);
        return e;
    }

    /// <summary>The metrics TrayItemPopup has a section for.</summary>
    private static bool HasPopup(TrayMetric m) => m is TrayMetric.BatteryPercent or TrayMetric.NetTotal or TrayMetric.LunarDate;

    private ContextMenu Menu(TrayMetric m)
    {
        var menu = new ContextMenu();
        var custom = new MenuItem { Header = L("Tùy chỉnh...", "Customize...") };
        custom.Click += (_, _) => _openItem(m);
        var hide = new MenuItem { Header = L("Ẩn mục này", "Hide this item") };
        hide.Click += (_, _) =>
        {
            if (m == TrayMetric.NetTotal) AppSettings.NetWidgetEnabled = false;
            AppSettings.SetTrayItemShown(m, false);
        };
        var left = new MenuItem { Header = L("Luôn nằm bên trái", "Always on the left"), IsCheckable = true };
        left.Click += (_, _) => AppSettings.TrayDockLeft = left.IsChecked;
        var settings = new MenuItem { Header = L("Cài đặt khay...", "Tray settings...") };
        settings.Click += (_, _) => _openSettings();
        if (HasPopup(m)) menu.Items.Add(custom);
        menu.Items.Add(hide);
        menu.Items.Add(left);
        menu.Items.Add(new Separator());
        menu.Items.Add(settings);
        menu.Opened += (_, _) => left.IsChecked = AppSettings.TrayDockLeft;
        return menu;
    }

    private static void Fill(FrameworkElement cell, TrayMetric m, TrayMetricReader reader, bool light, double size)
    {
        switch (cell)
        {
            case BatteryBadge b:
            {
                var v = reader.Read(m);
                b.SetData(double.IsNaN(v.Raw) ? -1 : (int)v.Raw, reader.BatterySnap()?.Charging == true, light, AppSettings.BatteryWidgetSize);
                b.ToolTip = v.Tip;
                break;
            }
            case NetSpeedBadge n:
            {
                var up = reader.Read(TrayMetric.NetUp);
                var down = reader.Read(TrayMetric.NetDown);
                n.SetData("↑ " + AfterLabel(up.Tip), "↓ " + AfterLabel(down.Tip), light, size);
                n.ToolTip = up.Tip + "\n" + down.Tip;
                break;
            }
            case TrayMetricBadge t when m == TrayMetric.LunarDate:
            {
                // The same tile as the tray settings preview: marked on the 1st, the 15th and holidays.
                var lunar = VietLunarCalendar.ToLunar(DateTime.Today);
                var marked = VietLunarCalendar.IsNewOrFullMoonDay(lunar) || VietLunarCalendar.Holidays(DateTime.Today, lunar).Count > 0;
                var (top, bottom) = VietLunarCalendar.TrayLines(lunar, AppSettings.TrayLunarFormat, LanguageManager.IsEnglish);
                t.SetLines(top, bottom, marked ? 1 : -1, light, size);
                t.ToolTip = VietLunarCalendar.Describe(DateTime.Today, LanguageManager.IsEnglish);
                break;
            }
            case TrayMetricBadge t:
            {
                var v = reader.Read(m);
                t.SetLines(ShortName(m), v.Prefix + v.Short, v.Level, light, size);
                t.ToolTip = v.Tip;
                break;
            }
        }
    }

    /// <summary>"CPU - Temperature (°C)" → "CPU °C": the part before " - " and the unit in brackets.</summary>
    private static string ShortName(TrayMetric m)
    {
        var label = TrayMetricReader.Label(m);
        int dash = label.IndexOf(" - ", StringComparison.Ordinal);
        int open = label.LastIndexOf('(');
        var name = dash > 0 ? label[..dash] : label;
        return open > 0 && label.EndsWith(")", StringComparison.Ordinal) ? name + " " + label[(open + 1)..^1] : name;
    }

    /// <summary>"Network - Upload speed ↑: 5.40 Mbps" → "5.40 Mbps".</summary>
    private static string AfterLabel(string tip)
    {
        int i = tip.IndexOf(": ", StringComparison.Ordinal);
        return i >= 0 ? tip[(i + 2)..] : tip;
    }

    /// <summary>Moves the strip beside the notify area of the primary taskbar; hides it while there is no taskbar.</summary>
    private void PlaceBesideTaskbar()
    {
        if (_hwnd == 0) return;
        try
        {
            var tray = FindWindow("Shell_TrayWnd", null);
            if (tray == 0 || !GetWindowRect(tray, out var tb)) { Hide(); return; }
            var notify = FindWindowEx(tray, 0, "TrayNotifyWnd", null);
            var nb = notify != 0 && GetWindowRect(notify, out var nr) ? nr : new RECT { Left = tb.Right, Top = tb.Top, Right = tb.Right, Bottom = tb.Bottom };
            var start = FindWindowEx(tray, 0, "Start", null);
            double startLeft = start != 0 && GetWindowRect(start, out var sr) && sr.Right > sr.Left ? sr.Left : double.NaN;
            var dpi = VisualTreeHelper.GetDpi(this);
            double w = Math.Ceiling(ActualWidth * dpi.DpiScaleX), h = Math.Ceiling(ActualHeight * dpi.DpiScaleY);
            var (x, y) = TrayDockStrip.Place(tb.ToBox(), nb.ToBox(), startLeft, w, h, AppSettings.TrayDockLeft);
            // Topmost again each time: the taskbar is topmost too and comes over the strip when clicked.
            SetWindowPos(_hwnd, HWND_TOPMOST, (int)Math.Round(x), (int)Math.Round(y), 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
        }
        catch (Exception ex) { Diag.Silent("TrayDock.Place", ex); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
        public Box ToBox() => new(Left, Top, Right - Left, Bottom - Top);
    }

    private const int GWL_EXSTYLE = -20;
    private const nint WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    private const uint SWP_NOSIZE = 0x1, SWP_NOACTIVATE = 0x10;
    private static readonly nint HWND_TOPMOST = -1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string cls, string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindowEx(nint parent, nint after, string cls, string? name);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
}
