/*
 * A floating Vietnamese lunar-calendar window that pops up next to a tray clock or an owner
 * window. Static members keep one cached instance (_inst) and track the visible one (_open). Get
 * rebuilds the cached instance when the taskbar theme changes. A show runs BeginShow to reset
 * state and start transparent, parks the window off-screen, calls Show, places it with OnMonitor
 * and FitTo, then runs EndShow to animate in and later clamp it into the work area. HideNow stamps
 * _closedAt so that toggles arriving within 350 ms are ignored; PrewarmSoon pre-shows the window
 * off-screen once so it is already laid out for the first real show.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SysInfoWpf.Services;

/// <summary>Lịch âm Việt Nam — cửa sổ nổi.</summary>
internal sealed partial class LunarCalendarWindow : Window
{
    /// <summary>
    /// The instance currently on screen, or null while hidden; EndShow sets it and HideNow clears
    /// it only if it still points at that window.
    /// </summary>
    private static LunarCalendarWindow? _open;
    /// <summary>
    /// Time of the last HideNow; Toggle and ToggleAtClock ignore calls within 350 ms of it, so a
    /// toggle arriving right after a hide does not reopen the window.
    /// </summary>
    private static DateTime _closedAt = DateTime.MinValue;
    /// <summary>
    /// Cached window reused across shows; Get replaces it when its _light flag no longer matches
    /// the taskbar theme.
    /// </summary>
    private static LunarCalendarWindow? _inst;
    /// <summary>
    /// Lets PrewarmSoon queue its timer only once; nothing in this file resets it.
    /// </summary>
    private static bool _prewarmQueued;

    /// <summary>
    /// Invoked once after a prewarm pass has hidden the window again; exceptions it throws are
    /// logged and swallowed.
    /// </summary>
    internal static Action? AfterPrewarm;
    /// <summary>
    /// True while Hide is running in HideNow or the prewarm callback, so a re-entrant HideNow and
    /// ActivateOpen return early.
    /// </summary>
    private bool _hiding;
    private DateTime _activatedAt;
    /// <summary>
    /// Vertical offset for the slide-in: BeginShow sets it to 8 and EndShow animates it back to 0.
    /// </summary>
    private TranslateTransform _slide;

    private readonly Palette _p;
    /// <summary>
    /// Runs only while the window is shown: EndShow starts it and HideNow stops it.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// _month always holds the first day of the displayed month, as BeginShow builds it.
    /// </summary>
    private DateTime _today, _month, _selected;

    private const double CellSize = 54;

    /// <summary>
    /// Theme this instance's palette was built for; Get compares it with the current taskbar theme.
    /// </summary>
    private bool _light;
    /// <summary>
    /// Set on an outdated instance just before Get closes it.
    /// </summary>
    private bool _dispose;

    private static bool En => LanguageManager.IsEnglish;

    /// <summary>
    /// Returns the English text when the UI language is English, otherwise the Vietnamese text.
    /// </summary>
    private static string L(string vi, string en) => En ? en : vi;

    private bool _wide;
    private DateTime? _hover;

    private static int _tab;

    private static bool _airNearOpen;

    private (DateTime, DateTime, bool) _cdKey;
    private List<LunarCountdownCard>? _cd;
    private (VietHoliday h, DateTime at)? _next;

    /// <summary>
    /// Frozen brushes are immutable in WPF, so one brush can be shared by every palette and element
    /// without change tracking.
    /// </summary>
    private static SolidColorBrush B(byte r, byte g, byte b)
    {
        var x = new SolidColorBrush(Color.FromRgb(r, g, b));
        x.Freeze();
        return x;
    }

    /// <summary>
    /// Two fixed colour sets, one for a light taskbar and one for a dark one; DayCard builds a
    /// fresh palette on every call.
    /// </summary>
    private static Palette MakePalette(bool light) => light ? new Palette
    {
        Bg = B(249, 249, 249), Border = B(221, 221, 221), Text = B(27, 27, 27), Muted = B(95, 95, 95),
        Accent = B(0, 95, 184), OnAccent = Brushes.White, Holiday = B(196, 43, 28), Special = B(180, 83, 9), Sunday = B(196, 43, 28),
        Hover = B(234, 234, 234), Panel = B(255, 255, 255), Solar = B(11, 122, 75), Lunar = B(180, 35, 24),
        Good = B(22, 163, 74), GoodBg = B(226, 245, 233), ChipBg = B(238, 238, 238),
        ClockBg = Frozen(new LinearGradientBrush(Color.FromRgb(255, 248, 232), Color.FromRgb(252, 235, 201), 90)),
        ClockBorder = B(238, 217, 174),
        Mine = B(224, 106, 0),
    } : new Palette
    {
        Bg = B(32, 32, 32), Border = B(58, 58, 58), Text = B(242, 242, 242), Muted = B(173, 173, 173),
        Accent = B(76, 194, 255), OnAccent = B(0, 26, 46), Holiday = B(255, 107, 107), Special = B(251, 191, 36), Sunday = B(255, 138, 128),
        Hover = B(45, 45, 45), Panel = B(41, 41, 41), Solar = B(74, 222, 128), Lunar = B(255, 134, 122),
        Good = B(74, 222, 128), GoodBg = B(28, 58, 40), ChipBg = B(51, 51, 51),
        ClockBg = Frozen(new LinearGradientBrush(Color.FromRgb(46, 38, 25), Color.FromRgb(37, 30, 19), 90)),
        ClockBorder = B(74, 60, 36),
        Mine = B(255, 160, 64),
    };

    /// <summary>
    /// Hides the window if it is open; otherwise shows it near the anchor, unless the last hide was
    /// under 350 ms ago.
    /// </summary>
    public static void Toggle(FrameworkElement anchor)
    {
        if (_open != null) { _open.HideNow(); return; }
        if ((DateTime.Now - _closedAt).TotalMilliseconds < 350) return;
        Get().ShowNear(anchor);
    }

    /// <summary>
    /// Brings an already open window to the front; otherwise centres the window on the owner, or on
    /// the cursor when the owner is hidden, minimized or has no presentation source.
    /// </summary>
    public static void ShowFor(Window owner)
    {
        if (_open != null) { _open.Activate(); return; }

        var w = Get();
        w.BeginShow();
        // Showing at -20000 gives the window a handle and real size before it is placed, without
        // appearing on screen.
        w.Left = -20000; w.Top = -20000;
        w.Show();
        try
        {
            // The anchor is kept in device pixels, which is what the monitor lookup needs.
            var anchorPx = owner is { IsVisible: true, WindowState: not WindowState.Minimized }
                && PresentationSource.FromVisual(owner) is not null
                ? owner.PointToScreen(new System.Windows.Point(owner.ActualWidth / 2, owner.ActualHeight / 2))
                : CursorPx();
            // OnMonitor moves the window onto the anchor's monitor first, so fromDev is that
            // monitor's device-to-DIP transform.
            var work = w.OnMonitor(anchorPx, out var fromDev);
            w.FitTo(work);
            var a = fromDev.Transform(anchorPx);
            // Centres on the anchor and clamps within an 8 DIP margin; e.g. a 1920-wide work area,
            // a 400-wide window and an anchor at X 1900 give min(1700, 1512) = 1512, then max(8,
            // 1512) = 1512.
            w.Left = Math.Max(work.Left + 8, Math.Min(a.X - w.ActualWidth / 2, work.Right - w.ActualWidth - 8));
            w.Top = Math.Max(work.Top + 8, Math.Min(a.Y - w.ActualHeight / 2, work.Bottom - w.ActualHeight - 8));
        }
        catch (System.Exception ex) { Diag.Silent("LunarCalendarWindow.PlaceOwner", ex); }
        // Runs even when placement threw, so the window still becomes _open and fades in.
        w.EndShow();
        w.Activate();
    }

    /// <summary>
    /// Same toggle rule as Toggle; returns true only when this call showed the window.
    /// </summary>
    public static bool ToggleAtClock(Rect clockPx, bool activate = true)
    {
        if (_open != null) { _open.HideNow(); return false; }
        if ((DateTime.Now - _closedAt).TotalMilliseconds < 350) return false;
        Get().ShowAtClockRect(clockPx, activate);
        return true;
    }

    /// <summary>
    /// Windows limits which process may take the foreground, so this temporarily attaches this
    /// thread's input to the foreground window's thread around SetForegroundWindow and detaches it
    /// in the finally block.
    /// </summary>
    public static void ActivateOpen()
    {
        var w = _open;
        if (w == null || !w.IsVisible || w._hiding) return;
        try
        {
            var me = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            var fg = GetForegroundWindow();
            var fgThread = GetWindowThreadProcessId(fg, out _);
            var myThread = GetCurrentThreadId();
            // Attaches only when the foreground thread is known and differs from this one;
            // attaching a thread to itself is not needed.
            var attached = fgThread != 0 && fgThread != myThread && AttachThreadInput(myThread, fgThread, true);
            w._activatedAt = DateTime.Now;
            try { SetForegroundWindow(me); w.Activate(); }
            finally { if (attached) AttachThreadInput(myThread, fgThread, false); }
            w.Focus();
        }
        catch (System.Exception ex) { Diag.Silent("LunarCalendarWindow.ActivateOpen", ex); }
    }

    /// <summary>
    /// Falls back to the light theme if the taskbar check throws. When the theme differs, the old
    /// instance is marked _dispose and closed, and a new one is created lazily.
    /// </summary>
    private static LunarCalendarWindow Get()
    {
        bool light = true;
        try { light = TrayIconRenderer.IsTaskbarLight(); } catch (System.Exception ex) { Diag.Silent("LunarCalendarWindow.Theme", ex); }
        if (_inst != null && _inst._light != light)
        {
            var old = _inst; _inst = null;
            old._dispose = true;
            try { old.Close(); } catch (System.Exception ex) { Diag.Silent("LunarCalendarWindow.Rebuild", ex); }
        }
        return _inst ??= new LunarCalendarWindow(light);
    }
    /// <summary>
    /// Three seconds later, if nothing is open and the window is hidden, it is shown off-screen
    /// without taking focus and laid out. At ContextIdle it is hidden again unless a real show made
    /// it _open in the meantime.
    /// </summary>
    public static void PrewarmSoon()
    {
        if (_prewarmQueued) return;
        _prewarmQueued = true;
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            try
            {
                if (_open != null) return;
                var w = Get();
                if (w.IsVisible) return;
                w.ShowActivated = false;                     // show không giành focus
                w.Left = -20000; w.Top = -20000;
                w.Show();
                w.UpdateLayout();
                w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Restored so that later real shows activate the window again.
                    w.ShowActivated = true;
                    if (_open != w) { w._hiding = true; try { w.Hide(); } finally { w._hiding = false; } }
                    try { AfterPrewarm?.Invoke(); } catch (System.Exception ex) { Diag.Silent("LunarCalendarWindow.AfterPrewarm", ex); }
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            catch (System.Exception ex) { Diag.Silent("LunarCalendarWindow.Prewarm", ex); }
        };
        t.Start();
    }

    /// <summary>
    /// Returns (0,0) when GetCursorPos fails.
    /// </summary>
    private static Point CursorPx() => GetCursorPos(out var p) ? new Point(p.X, p.Y) : new Point(0, 0);

    /// <summary>
    /// Moves the window to the top-left of the nearest monitor's work area without resizing or
    /// activating it, so its presentation source reports that monitor's DPI. It then converts the
    /// work rectangle into DIPs with that transform. If the monitor lookup fails it returns
    /// SystemParameters.WorkArea, and fromDevice stays the identity when there is no composition
    /// target.
    /// </summary>
    private Rect OnMonitor(Point px, out System.Windows.Media.Matrix fromDevice)
    {
        fromDevice = System.Windows.Media.Matrix.Identity;
        var mi = new MonInfo { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MonInfo>() };
        var mon = MonitorFromPoint(new MonPoint { X = (int)px.X, Y = (int)px.Y }, 2 /*DEFAULTTONEAREST*/);
        bool got = mon != IntPtr.Zero && GetMonitorInfo(mon, ref mi);
        if (got) SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle, IntPtr.Zero,
            mi.rcWork.Left, mi.rcWork.Top, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        UpdateLayout();
        var src = PresentationSource.FromVisual(this);
        if (src?.CompositionTarget != null) fromDevice = src.CompositionTarget.TransformFromDevice;
        return got ? new Rect(fromDevice.Transform(new Point(mi.rcWork.Left, mi.rcWork.Top)),
                              fromDevice.Transform(new Point(mi.rcWork.Right, mi.rcWork.Bottom))) : SystemParameters.WorkArea;
    }

    /// <summary>
    /// Win32 SetWindowPos flags: keep the current size, keep the Z order, do not activate.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

    private static Box ToBox(Rect r) => new(r.X, r.Y, r.Width, r.Height);

    // ---------- Fit to work area ----------

    private Rect _work;
    /// <summary>
    /// _refitting blocks re-entry into FitTo and makes EnsureInWork skip while a fit is in
    /// progress.
    /// </summary>
    private bool _refitting, _refitPending;
    private double _fitHeight;

    /// <summary>
    /// Records the work area, clears any previous scale, then measures the wide and narrow layouts
    /// to choose a scale that fits with a 16 DIP allowance. Does nothing more when there is no root
    /// element or the work area is empty.
    /// </summary>
    private void FitTo(Rect work)
    {
        _work = work;
        if (_refitting || Content is not FrameworkElement root)
            return;
        _refitting = true;
        try
        {
            root.LayoutTransform = Transform.Identity;
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
            if (work.Width <= 0 || work.Height <= 0) return;

            double mw = root.Margin.Left + root.Margin.Right, mh = root.Margin.Top + root.Margin.Bottom;
            double ScaleFor(bool wide)
            {
                SetWide(wide);
                root.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                double w = root.DesiredSize.Width - mw, h = root.DesiredSize.Height - mh;
                if (w <= 0 || h <= 0) return 1;
                // Example: a work height of 1000, margins of 20 and a content height of 1100 give
                // (1000-16-20)/1100 ≈ 0.876; with enough width, s = 0.876. The cap of 1 means
                // content is never enlarged.
                return Math.Min(1.0, Math.Min((work.Height - 16.0 - mh) / h, (work.Width - 16.0 - mw) / w));
            }
            double s = ScaleFor(true);
            // The wide layout is kept unless the narrow one scales more than 0.03 better;
            // measuring wide again is needed because ScaleFor(false) left the layout narrow.
            if (s < 0.97) { double s2 = ScaleFor(false); if (s2 > s + 0.03) s = s2; else s = ScaleFor(true); }
            UpdateLayout();
            // A scale of 0.995 or more counts as no scaling, leaving the identity transform and
            // Display text mode.
            if (s >= 0.995) return;
            // The scale never drops below half size, even if the content then overflows.
            s = Math.Max(0.5, s);
            root.LayoutTransform = new System.Windows.Media.ScaleTransform(s, s);
            // Scaled text uses Ideal formatting, since Display mode is pixel-snapped for unscaled
            // text.
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Ideal);
            UpdateLayout();
        }
        finally
        {
            _refitting = false;
            // Recorded even on early returns, since it sits in the finally block.
            _fitHeight = ActualHeight;
        }
    }

    /// <summary>
    /// Tolerates 6 DIP past the top or left edge and 12 DIP past the bottom or right edge.
    /// </summary>
    private bool Overflows()
        => Top < _work.Top - 6 || Top + ActualHeight > _work.Bottom + 12
           || Left < _work.Left - 6 || Left + ActualWidth > _work.Right + 12;

    /// <summary>
    /// Skips while hidden, while parked off-screen by a prewarm (Top ≤ -10000), with no work area,
    /// or during a refit. A window larger than the work area is refitted first; with keepBottom the
    /// bottom edge stays where it was, capped at 10 DIP below the work area.
    /// </summary>
    private void EnsureInWork(bool keepBottom)
    {
        if (!IsVisible || Top <= -10000 || _work.Height <= 0 || _refitting) return;
        try
        {
            double anchorBottom = Math.Min(Top + ActualHeight, _work.Bottom + 10.0);
            if (ActualHeight > _work.Height + 12 || ActualWidth > _work.Width + 12)
            {
                FitTo(_work);
                if (keepBottom) Top = anchorBottom - ActualHeight;
            }
            // Clamps into the work area with a 4 DIP allowance at the top and left and 10 DIP at
            // the bottom and right; it writes only changes larger than half a DIP, which avoids
            // needless moves.
            double t = Math.Max(_work.Top - 4, Math.Min(Top, _work.Bottom - ActualHeight + 10));
            double l = Math.Max(_work.Left - 4, Math.Min(Left, _work.Right - ActualWidth + 10));
            if (Math.Abs(t - Top) > 0.5) Top = t;
            if (Math.Abs(l - Left) > 0.5) Left = l;
        }
        catch (System.Exception ex) { Diag.Silent("LunarCalendarWindow.EnsureInWork", ex); }
    }

    /// <summary>
    /// Re-entrant or redundant calls return at once. Clearing _open and stamping _closedAt
    /// afterwards is what drives the 350 ms toggle guard.
    /// </summary>
    private void HideNow()
    {
        if (_hiding || !IsVisible) return;
        _hiding = true;
        try { _timer.Stop(); Hide(); }
        finally { _hiding = false; }
        if (_open == this) _open = null;
        _closedAt = DateTime.Now;
    }

    /// <summary>
    /// Jumps back to today's month and selection whenever the date changed or another day or month
    /// was left displayed. It then forces a clock redraw (hour -1), refreshes the weather, and
    /// cancels running animations before starting from opacity 0 and an 8 DIP drop.
    /// </summary>
    private void BeginShow()
    {
        var md = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        if (_today != DateTime.Today || _selected != DateTime.Today || _month != md)
        { _today = DateTime.Today; _selected = _today; _month = md; Render(); }
        _clockHour = -1;
        RenderClock();
        RenderWeather();
        // The side panel is re-rendered at most once per day per show.
        if (_wxDay != DateTime.Today) { _wxDay = DateTime.Today; RenderSide(); }
        LunarWeatherService.RefreshAsync();
        BeginAnimation(OpacityProperty, null);
        _slide.BeginAnimation(TranslateTransform.YProperty, null);
        Opacity = 0;
        _slide.Y = 8;
    }

    /// <summary>
    /// Marks the window open and starts the timer. The work-area clamp is posted at ContextIdle so
    /// that it sees the final layout size, and the 150 ms fade and slide start together.
    /// </summary>
    private void EndShow()
    {
        _open = this;
        _timer.Start();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
        {
            EnsureInWork(keepBottom: true);
            Diag.Log("LunarCalendar", "Info", $"show work={_work} size={ActualWidth:0}x{ActualHeight:0} at={Left:0},{Top:0}");
        }));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease });
        _slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease });
    }

    /// <summary>
    /// Builds a standalone themed card for one day: lunar date, day and month names, auspicious
    /// status, element and solar term, feng-shui line, holidays, reminders falling on the day, and
    /// the next reminder within 14 days counted from the following day. It ends with the caller's
    /// hint and a credit row whose link opens in the default browser.
    /// </summary>
    public static Border DayCard(DateTime day, string hint)
    {
        bool light = true;
        try { light = TrayIconRenderer.IsTaskbarLight(); } catch (Exception ex) { Diag.Silent("LunarCalendarWindow.TipTheme", ex); }
        var c = MakePalette(light);
        bool en = En;
        var lunar = VietLunarCalendar.ToLunar(day);
        var dl = VietLunarCalendar.DayGod(day, lunar, en);
        string mLabel = MonthLabel(lunar, en);
        string yName = VietLunarCalendar.YearName(lunar.Year, en);
        string dName = VietLunarCalendar.DayName(day, en);
        string moon = VietLunarCalendar.MonthName(lunar.Month, lunar.Year, en);
        string term = VietLunarCalendar.SolarTerm(day, en);
        string elem = VietLunarCalendar.DayElement(day, en);
        var sp = new StackPanel { MaxWidth = 400 };
        TextElement.SetFontFamily(sp, new FontFamily("Segoe UI Variable Text, Segoe UI, Tahoma"));

        void Line(string text, double size, Brush fg, FontWeight weight, double top)
            => sp.Children.Add(new TextBlock { Text = text, FontSize = size, Foreground = fg, FontWeight = weight,
                Margin = new Thickness(0, top, 0, 0), TextWrapping = TextWrapping.Wrap });

        Line(L($"Âm lịch {lunar.Day}/{mLabel} năm {yName}", $"Lunar {lunar.Day}/{mLabel}, {yName}"), 17, c.Lunar, FontWeights.Bold, 0);
        Line(L("Ngày " + dName + " · tháng " + moon, "Day " + dName + " · month " + moon), 14.5, c.Text, FontWeights.Normal, 1);
        Line(dl.good ? L("● Ngày hoàng đạo · " + dl.name, "● Auspicious day · " + dl.name) : L("● Ngày hắc đạo · " + dl.name, "● Inauspicious day · " + dl.name),
            14.5, dl.good ? c.Good : c.Muted, FontWeights.SemiBold, 3);
        Line(L("Mệnh " + elem + " · tiết " + term, "Element " + elem + " · term " + term), 14.5, c.Text, FontWeights.Normal, 1);

        var truc = VietPhongThuy.TrucOf(day, lunar, en);
        var (hy, tai) = VietPhongThuy.Directions(day, en);
        Line(L($"Trực {truc.Name} · sao {VietPhongThuy.StarOf(day, en).Name} · Hỷ thần {hy} · Tài thần {tai}",
            $"{truc.Name} · star {VietPhongThuy.StarOf(day, en).Name} · Joy {hy} · Wealth {tai}"), 14.5, c.Text, FontWeights.Normal, 1);

        foreach (var h in VietLunarCalendar.Holidays(day, lunar))
            Line("★ " + h.Label(en), 14.5, c.Holiday, FontWeights.SemiBold, 3);
        foreach (var r in LunarReminderLogic.On(LunarReminderStore.Cached(), day))
            sp.Children.Add(MineBox(KindIcon(r.Kind), L("Hôm nay: " + r.Title, "Today: " + r.Title),
                LunarReminderLogic.KindName(r.Kind, en) + (LunarReminderLogic.Ordinal(r, day, en) is { Length: > 0 } ord ? " · " + ord : ""), c.Mine, c.Text, 13.5));
        if (LunarReminderLogic.Next(LunarReminderStore.Cached(), day.AddDays(1), 14) is (var nr, var ndt))
        {
            // Whole days from the card's day to the reminder; 1 selects the "tomorrow" wording,
            // e.g. a reminder two days ahead reads "In 2 days".
            int inDays = (ndt - day).Days;
            sp.Children.Add(MineBox("🔔", inDays == 1 ? L("Ngày mai: " + nr.Title, "Tomorrow: " + nr.Title) : L($"Còn {inDays} ngày: {nr.Title}", $"In {inDays} days: {nr.Title}"),
                $"{ndt:dd/MM/yyyy}" + (LunarReminderLogic.Ordinal(nr, ndt, en) is { Length: > 0 } o ? " · " + o : ""), c.Mine, c.Text, 13.5));
        }
        sp.Children.Add(new Border { Height = 1, Background = c.Border, Margin = new Thickness(0, 8, 0, 5) });
        Line(hint, 13, c.Muted, FontWeights.Normal, 0);
        var corner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var fl = Flag(20);
        fl.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        fl.Margin = new Thickness(0, 0, 7, 0);
        corner.Children.Add(fl);
        corner.Children.Add(new TextBlock { Text = L("Tác giả: Trần Minh Đức", "By Trần Minh Đức"), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = c.Text,
            VerticalAlignment = System.Windows.VerticalAlignment.Center });
        sp.Children.Add(corner);
        var web = new TextBlock { Text = "tranminhduc.example ↗", FontSize = 14, Foreground = c.Lunar,
            Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(27, 1, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        web.MouseEnter += (_, _) => web.Foreground = c.Accent;
        web.MouseLeave += (_, _) => web.Foreground = c.Lunar;
        // Marking the event handled keeps the click from reaching parent elements.
        web.MouseLeftButtonUp += (_, e) =>
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://tranminhduc.example/") { UseShellExecute = true }); }
            catch (System.Exception ex) { Diag.Silent("LunarCalendarWindow.CardLink", ex); } e.Handled = true;
        };
        sp.Children.Add(web);
        var card = new Border
        {
            Child = sp, Background = c.Bg, BorderBrush = c.Border, BorderThickness = new Thickness(1),
            Padding = new Thickness(13, 9, 13, 10), CornerRadius = new CornerRadius(8), Margin = new Thickness(6),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 10, ShadowDepth = 1, Opacity = 0.3, Color = System.Windows.Media.Colors.Black },
        };
        return card;
    }

    /// <summary>
    /// Same work-area lookup as OnMonitor, but it does not move the window and uses the transform
    /// the caller supplies.
    /// </summary>
    private static Rect WorkAreaDip(Point px, System.Windows.Media.Matrix fromDevice)
    {
        var mi = new MonInfo { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MonInfo>() };
        var mon = MonitorFromPoint(new MonPoint { X = (int)px.X, Y = (int)px.Y }, 2 /*DEFAULTTONEAREST*/);
        if (mon == IntPtr.Zero || !GetMonitorInfo(mon, ref mi)) return SystemParameters.WorkArea;
        return new Rect(fromDevice.Transform(new Point(mi.rcWork.Left, mi.rcWork.Top)),
                        fromDevice.Transform(new Point(mi.rcWork.Right, mi.rcWork.Bottom)));
    }

    public static bool IsOpen => _open != null;

    public static void CloseOpen()
    {
        try { _open?.HideNow(); }
        catch (System.Exception ex) { Diag.Silent("LunarCalendarWindow.CloseOpen", ex); }
    }

    /// <summary>
    /// Lets the open window re-check today's date after a day change; does nothing while hidden.
    /// </summary>
    public static void DayChanged()
    {
        try { _open?.CheckToday(); }
        catch (System.Exception ex) { Diag.Silent("LunarCalendarWindow.DayChanged", ex); }
    }

    /// <summary>
    /// Win32 imports used for foreground activation, cursor position and per-monitor work areas.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out MonPoint pt);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(MonPoint pt, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonInfo info);
}
