/*
 * Intercepts left clicks on the Windows taskbar clock and passes the clock's screen rectangle to a
 * caller-supplied callback on the UI dispatcher. Two paths feed it. A low-level mouse hook on its
 * own thread swallows a press over a cached clock rectangle. A foreground WinEvent hook catches a
 * shell clock flyout that came forward anyway, hides it, and presses Escape until it leaves the
 * foreground. Clock rectangles come from UI Automation button names and legacy clock window
 * classes, refreshed by RescanUia into volatile arrays. The instance must be constructed on the UI
 * thread and then started; Dispose unhooks everything and shows hidden shell flyouts again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;

namespace SysInfoWpf.Services.LunarClock;

/// <summary>Watches clicks on the taskbar clock and opens the lunar clock popup instead of the system flyout.</summary>
internal sealed class LunarClockHook : IDisposable
{
    /// <summary>
    /// Runs on the UI thread with the clicked clock's rectangle; a true result also invokes
    /// _onFlyoutGone.
    /// </summary>
    private readonly Func<Rect, bool> _onClockClick;
    private readonly Dispatcher _ui;
    /// <summary>
    /// Kept in a field so the delegate handed to SetWinEventHook is not garbage-collected while
    /// native code still calls it.
    /// </summary>
    private WinEventProc? _proc;
    private nint _hook;
    /// <summary>
    /// One-shot timer with due time 0 and period Infinite, so it only runs the first scan right
    /// after Start.
    /// </summary>
    private Timer? _scan;
    /// <summary>
    /// Set to 1 while RescanUia runs, swapped with Interlocked so a concurrent caller skips instead
    /// of scanning twice.
    /// </summary>
    private int _scanning;
    private readonly Action? _onOtherForeground;
    private readonly Action? _onFlyoutGone;
    /// <summary>
    /// TickCount64 of the latest popup show; OtherForeground drops foreground changes within 600 ms
    /// of it.
    /// </summary>
    private long _shownAt;

    // WH_MOUSE_LL runs inside the system's mouse input path: the callback must stay fast.
    private Thread? _llThread;
    /// <summary>
    /// Native id of the hook thread, which PostThreadMessage needs to end its message loop; stays 0
    /// until that thread runs.
    /// </summary>
    private uint _llThreadId;
    private LowLevelMouseProc? _llProc;
    /// <summary>
    /// Set when a press on the clock was swallowed, so the next left-button release is swallowed as
    /// well.
    /// </summary>
    private volatile bool _swallowUp;
    /// <summary>
    /// TickCount64 deadline before which foreground changes are not reported, pushed forward
    /// whenever Escape is sent or a flyout is hidden.
    /// </summary>
    private long _ignoreOtherUntil;

    /// <summary>
    /// Window class of the XAML island host; a window of this class only counts when it belongs to
    /// explorer.exe.
    /// </summary>
    private const string IslandClass = "XamlExplorerHostIslandWindow";
    private const uint EVENT_SYSTEM_FOREGROUND = 3;
    private const uint WINEVENT_OUTOFCONTEXT = 0;
    private const uint WINEVENT_SKIPOWNPROCESS = 2;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const int OBJID_WINDOW = 0;
    private const int SW_HIDE = 0;
    private const int SW_SHOWNA = 8;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;
    private const byte VK_ESCAPE = 0x1B;
    private const uint KEYEVENTF_KEYUP = 2;
    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const uint WM_QUIT = 0x0012;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, LowLevelMouseProc proc, nint mod, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint h);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint h, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG m, nint hwnd, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint thread, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint min, uint max, nint mod, WinEventProc proc, uint pid, uint tid, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc proc, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT pt);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int cmd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT r);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumProc proc, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder sb, int max);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint proc, int flags, StringBuilder sb, ref int size);

    /// <summary>
    /// Clock rectangles from UI Automation in screen pixels, replaced as a whole array so the hook
    /// thread reads either the old set or the new one.
    /// </summary>
    private volatile Rect[] _uiaClocks = Array.Empty<Rect>();
    /// <summary>
    /// Rectangles of TrayClockWClass or ClockButton child windows, refreshed the same way.
    /// </summary>
    private volatile Rect[] _legacyClocks = Array.Empty<Rect>();

    /// <summary>
    /// Dispatcher.CurrentDispatcher is captured here and every callback is posted to it, so
    /// construction must happen on the UI thread.
    /// </summary>
    public LunarClockHook(Func<Rect, bool> onClockClick, Action? onOtherForeground = null, Action? onFlyoutGone = null)
    {
        _onClockClick = onClockClick;
        _onOtherForeground = onOtherForeground;
        _onFlyoutGone = onFlyoutGone;
        _ui = Dispatcher.CurrentDispatcher;
    }

    /// <summary>A non-clock surface just came forward. Reported only outside the short windows after
    /// showing the popup or sending Escape, so our own activity never counts as a dismissal.</summary>
    private void OtherForeground()
    {
        if (_onOtherForeground == null) return;
        // Example: popup shown at tick 10000; a foreground change at 10400 is 400 ms later and is
        // dropped, one at 10700 is reported.
        if (Environment.TickCount64 - Interlocked.Read(in _shownAt) < 600) return;
        if (Environment.TickCount64 < Interlocked.Read(in _ignoreOtherUntil)) return;
        _ui.BeginInvoke(() =>
        {
            try { _onOtherForeground(); } catch (Exception ex) { Diag.Silent("LunarClockHook.Other", ex); }
        });
    }

    /// <summary>
    /// Returns false without starting anything else if the foreground hook fails. Out-of-context
    /// WinEvents arrive through the calling thread's message loop, so this thread must pump
    /// messages.
    /// </summary>
    public bool Start()
    {
        _proc = OnForeground;
        // WINEVENT_SKIPOWNPROCESS: never react to our own windows coming forward.
        _hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, nint.Zero, _proc,
            0, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
        if (_hook == nint.Zero) return false;
        // Clean up any flyout left hidden by a previous crash, so the tray is never lost.
        RestoreHiddenFlyouts();
        // The first scan runs on a timer thread so Start does not wait on UI Automation.
        _scan = new Timer(_ => RescanUia(), null, 0, Timeout.Infinite);
        StartMouseHook();
        return true;
    }

    /// <summary>
    /// The timer stops first, then the mouse thread is asked to quit and the foreground hook is
    /// removed. Flyouts are shown last so none stays invisible after shutdown.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _scan?.Dispose();
        }
        catch (Exception)
        {
            // ignored
        }

        StopMouseHook();
        if (_hook != nint.Zero)
        {
            UnhookWinEvent(_hook);
            _hook = nint.Zero;
        }

        RestoreHiddenFlyouts();
    }

    // ------------------------------------------------------------------
    // WH_MOUSE_LL: the instant a click lands on the taskbar clock, suppress it and show.
    private void StartMouseHook()
    {
        // The low-level hook is delivered through this thread's message loop, so it is installed
        // and removed on this same thread.
        _llThread = new Thread(() =>
        {
            _llThreadId = GetCurrentThreadId();
            _llProc = OnLowLevelMouse;
            nint hook = SetWindowsHookEx(WH_MOUSE_LL, _llProc, GetModuleHandle(null), 0);
            // On failure the thread ends and only the foreground-event path remains.
            if (hook == nint.Zero) { Diag.Log("LunarClock", "Warn", "Không gắn được móc chuột (dùng cách dự phòng: ẩn khay Windows sau khi mở)"); return; }
            try
            {
                // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop, and finally
                // removes the hook.
                while (GetMessage(out _, nint.Zero, 0, 0) > 0) { }
            }
            finally { UnhookWindowsHookEx(hook); }
        })
        { IsBackground = true, Name = "LunarClock.MouseHook" };
        _llThread.Start();
    }

    private void StopMouseHook()
    {
        try
        {
            // Posting WM_QUIT ends the GetMessage loop; nothing is posted before the thread has
            // recorded its id.
            if (_llThreadId != 0) PostThreadMessage(_llThreadId, WM_QUIT, nint.Zero, nint.Zero);
        }
        catch (Exception ex) { Diag.Silent("LunarClockHook.StopMouse", ex); }
    }

    /// <summary>
    /// Returning 1 stops the message before the shell sees it; every other path, including negative
    /// codes, passes it on through CallNextHookEx.
    /// </summary>
    private nint OnLowLevelMouse(int code, nint wParam, nint lParam)
    {
        try
        {
            if (code >= 0)
            {
                int msg = (int)wParam;
                if (msg == WM_LBUTTONDOWN || msg == WM_LBUTTONUP)
                {
                    MSLLHOOKSTRUCT ps = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                    POINT pt = ps.pt;

                    if (msg == WM_LBUTTONDOWN)
                    {
                        // Only the cached arrays are tested here, with no window or automation
                        // calls, to keep the hook callback fast.
                        Rect clock = Hit(_uiaClocks, pt);
                        if (clock.IsEmpty) clock = Hit(_legacyClocks, pt);
                        if (!clock.IsEmpty)
                        {
                            // Swallow this press and its matching release so the shell never sees the click.
                            _swallowUp = true;
                            // The popup callback runs asynchronously on the UI thread, so the hook
                            // returns immediately.
                            _ui.BeginInvoke(() =>
                            {
                                try
                                {
                                    if (_onClockClick(clock)) _onFlyoutGone?.Invoke();
                                }
                                catch (Exception ex) { Diag.Silent("LunarClockHook.LlShow", ex); }
                                // Stamped after the callback returns, so the 600 ms quiet period
                                // starts once the popup is up.
                                Interlocked.Exchange(ref _shownAt, Environment.TickCount64);
                            });
                            // Refreshes rectangles in the background so later clicks hit current
                            // positions.
                            ThreadPool.QueueUserWorkItem(_ => RescanUia());
                            return 1;
                        }
                    }
                    else if (_swallowUp)
                    {
                        _swallowUp = false;
                        return 1;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Diag.Silent("LunarClockHook.LowLevel", ex);
        }

        return CallNextHookEx(nint.Zero, code, wParam, lParam);
    }

    // ------------------------------------------------------------------
    // Flyout windows hidden with SW_HIDE are shown again with SW_SHOWNA.
    private static void RestoreHiddenFlyouts()
    {
        try
        {
            var hidden = new List<nint>();
            CollectHiddenFlyouts(hidden);
            foreach (var h in hidden) if (IsShellFlyoutProcess(h)) ShowWindow(h, SW_SHOWNA);
        }
        catch (Exception ex) { Diag.Silent("LunarClockHook.Restore", ex); }
    }

    /// <summary>Collect invisible top-level CoreWindow / ControlCenterWindow windows.</summary>
    private static void CollectHiddenFlyouts(List<nint> hidden)
    {
        // Returning true keeps the enumeration going across all top-level windows.
        EnumWindows((h, _) =>
        {
            if (IsWindowVisible(h)) return true;
            var cls = ClassOf(h);
            if (cls == "Windows.UI.Core.CoreWindow" || cls == "ControlCenterWindow") hidden.Add(h);
            return true;
        }, nint.Zero);
    }

    /// <summary>Keeps the hidden flyout down while it still holds the foreground (Escape every other try),
    /// reports it gone, then shows it again in the background if asked.</summary>
    private void RestoreLater(nint hwnd, bool reshow)
    {
        // Timing trace: a 250 ms wait, then up to 16 rounds of 150 ms while hwnd stays foreground.
        // Escape goes out on rounds 0, 2 … 14, eight presses at most, each opening a 600 ms ignore
        // window so the foreground change it causes is not treated as a dismissal.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                Thread.Sleep(250);
                for (int i = 0; i < 16 && GetForegroundWindow() == hwnd; i++)
                {
                    if (i % 2 == 0)
                    {
                        Interlocked.Exchange(ref _ignoreOtherUntil, Environment.TickCount64 + 600);
                        keybd_event(VK_ESCAPE, 0, 0, nuint.Zero);
                        keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, nuint.Zero);
                    }
                    Thread.Sleep(150);
                    // Re-hides only if the flyout became visible again and still holds the
                    // foreground.
                    if (IsWindowVisible(hwnd) && GetForegroundWindow() == hwnd) ShowWindow(hwnd, SW_HIDE);
                }

                if (_onFlyoutGone != null)
                {
                    // Stamped before reporting so the foreground shift that follows is not
                    // reported as a dismissal too.
                    Interlocked.Exchange(ref _ignoreOtherUntil, Environment.TickCount64 + 600);
                    _ui.BeginInvoke(() =>
                    {
                        try { _onFlyoutGone(); } catch (Exception ex) { Diag.Silent("LunarClockHook.Gone", ex); }
                    });
                }

                // Island flyouts arrive with reshow false. A flyout that still holds the
                // foreground after all rounds stays hidden until RestoreHiddenFlyouts runs.
                if (!reshow || GetForegroundWindow() == hwnd) return;
                Thread.Sleep(500);
                // Shown without activation 500 ms later, and only if still invisible.
                if (!IsWindowVisible(hwnd)) ShowWindow(hwnd, SW_SHOWNA);
            }
            catch (Exception ex) { Diag.Silent("LunarClockHook.RestoreLater", ex); }
        });
    }

    // ------------------------------------------------------------------
    // The moment a shell clock flyout becomes the foreground, hide it and show ours.
    private void OnForeground(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        try
        {
            // Only whole-window events with a real handle are considered.
            if (idObject != OBJID_WINDOW || hwnd == nint.Zero) return;
            var cls = ClassOf(hwnd);
            bool island = cls == IslandClass;
            // Any other class is some other surface coming forward, which is reported as a
            // dismissal.
            if (!island && cls != "Windows.UI.Core.CoreWindow" && cls != "ControlCenterWindow")
            {
                OtherForeground();
                return;
            }
            // The island must belong to explorer.exe; the other flyouts to the shell hosts.
            if (island ? !IsProcess(hwnd, "explorer.exe") : !IsShellFlyoutProcess(hwnd)) { OtherForeground(); return; }
            // A held Win key means a shortcut, not a click on the clock.
            if ((GetAsyncKeyState(VK_LWIN) & 0x8000) != 0 ||
                (GetAsyncKeyState(VK_RWIN) & 0x8000) != 0) { OtherForeground(); return; }
            // The cursor position at event time decides whether the flyout was opened from a
            // clock.
            if (!GetCursorPos(out var pt)) { OtherForeground(); return; }
            var clock = ClockAt(pt);
            if (clock.IsEmpty)
            {
                OtherForeground();
                return;
            }
            // Both stamps are set before hiding, so the foreground changes caused by hiding and by
            // Escape stay unreported for at least 800 ms.
            Interlocked.Exchange(ref _shownAt, Environment.TickCount64);
            Interlocked.Exchange(ref _ignoreOtherUntil, Environment.TickCount64 + 800);
            ShowWindow(hwnd, SW_HIDE);
            RestoreLater(hwnd, !island);
            _ui.BeginInvoke(() =>
            {
                try
                {
                    if (_onClockClick(clock)) _onFlyoutGone?.Invoke();
                }
                catch (Exception ex) { Diag.Silent("LunarClockHook.Show", ex); }
                // Re-stamp once the popup is actually showing.
                Interlocked.Exchange(ref _shownAt, Environment.TickCount64);
            });
            // Rescans so the low-level hook can catch the next click before the flyout appears.
            ThreadPool.QueueUserWorkItem(_ => RescanUia());
        }
        catch (Exception ex)
        {
            Diag.Silent("LunarClockHook.Event", ex);
        }
    }

    // ------------------------------------------------------------------
    // Locating the clock, and keeping that located.
    private Rect ClockAt(POINT pt)
    {
        // Legacy clock windows are queried live. Cached UIA rectangles come next, and only if the
        // point lies on a taskbar. A miss triggers a synchronous rescan and one retry.
        var legacy = LegacyClockAt(pt);
        if (!legacy.IsEmpty) return legacy;
        if (!PointOnTaskbar(pt)) return Rect.Empty;
        var uia = Hit(_uiaClocks, pt);
        if (!uia.IsEmpty) return uia;
        RescanUia();
        return Hit(_uiaClocks, pt);
    }

    private static Rect Hit(Rect[] rects, POINT pt)
    {
        foreach (var r in rects)
        {
            // The leftmost 10 pixels of each rectangle never hit: with Left = 1800, X = 1805
            // misses and X = 1810 hits. Right and Bottom are exclusive.
            if (pt.X >= r.Left + 10 && pt.X < r.Right && pt.Y >= r.Top && pt.Y < r.Bottom) return r;
        }
        return Rect.Empty;
    }

    /// <summary>
    /// Yields primary taskbars, then secondary-monitor ones, each FindWindowEx call continuing
    /// after the previous handle.
    /// </summary>
    private static IEnumerable<nint> Taskbars()
    {
        nint tb = nint.Zero;
        while ((tb = FindWindowEx(nint.Zero, tb, "Shell_TrayWnd", null)) != nint.Zero) yield return tb;
        tb = nint.Zero;
        while ((tb = FindWindowEx(nint.Zero, tb, "Shell_SecondaryTrayWnd", null)) != nint.Zero) yield return tb;
    }

    private static bool PointOnTaskbar(POINT pt)
    {
        foreach (var tb in Taskbars())
        {
            if (GetWindowRect(tb, out var r) && pt.X >= r.Left && pt.X < r.Right && pt.Y >= r.Top && pt.Y < r.Bottom)
                return true;
        }
        return false;
    }

    private static Rect LegacyClockAt(POINT pt)
    {
        Rect found = Rect.Empty;
        foreach (var tb in Taskbars())
        {
            // Taskbars whose bounds do not contain the point are skipped.
            if (!GetWindowRect(tb, out var tr) || pt.X < tr.Left || pt.X >= tr.Right || pt.Y < tr.Top || pt.Y >= tr.Bottom)
                continue;
            EnumChildWindows(tb, (h, _) =>
            {
                var cls = ClassOf(h);
                if (cls == "TrayClockWClass" || cls == "ClockButton")
                {
                    if (GetWindowRect(h, out var r) && pt.X >= r.Left && pt.X < r.Right && pt.Y >= r.Top && pt.Y < r.Bottom)
                    {
                        found = new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
                        // Returning false ends the child enumeration at the first matching clock.
                        return false;
                    }
                }
                return true;
            }, nint.Zero);
            if (!found.IsEmpty) break;
        }
        return found;
    }

    private void RescanUia()
    {
        // Exchange returns the prior value; when another scan holds the flag, this call returns
        // without refreshing.
        if (Interlocked.Exchange(ref _scanning, 1) == 1) return;
        try
        {
            var uia = new List<Rect>();
            var request = new CacheRequest();
            request.Add(AutomationElement.NameProperty);
            request.Add(AutomationElement.BoundingRectangleProperty);
            var buttons = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button);
            foreach (var tb in Taskbars())
            {
                try
                {
                    AutomationElementCollection found;
                    // Activating the cache request makes FindAll prefetch Name and
                    // BoundingRectangle, which are then read with GetCachedPropertyValue.
                    using (request.Activate())
                    {
                        found = AutomationElement.FromHandle(tb).FindAll(TreeScope.Descendants, buttons);
                    }
                    foreach (AutomationElement el in found)
                    {
                        // Which names count as a clock is decided by
                        // LunarClockLogic.IsClockButtonName; a null name is passed as an empty
                        // string.
                        if (!LunarClockLogic.IsClockButtonName(el.GetCachedPropertyValue(AutomationElement.NameProperty) as string ?? "")) continue;
                        var r = (Rect)el.GetCachedPropertyValue(AutomationElement.BoundingRectangleProperty);
                        // Empty or zero-size rectangles are dropped.
                        if (!r.IsEmpty && r.Width > 0 && r.Height > 0) uia.Add(r);
                    }
                }
                catch (Exception ex) { Diag.Silent("LunarClockHook.Uia", ex); }
            }
            // A failing taskbar is logged and skipped, so its clocks are missing from this set.
            _uiaClocks = uia.ToArray();

            var legacy = new List<Rect>();
            foreach (var tb in Taskbars())
            {
                EnumChildWindows(tb, (h, _) =>
                {
                    var cls = ClassOf(h);
                    if (cls == "TrayClockWClass" || cls == "ClockButton")
                    {
                        // Only rectangles with positive width are kept.
                        if (GetWindowRect(h, out var r) && r.Right > r.Left)
                            legacy.Add(new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top));
                    }
                    return true;
                }, nint.Zero);
            }
            _legacyClocks = legacy.ToArray();
        }
        finally
        {
            Interlocked.Exchange(ref _scanning, 0);
        }
    }

    private static bool IsShellFlyoutProcess(nint hwnd) =>
        IsProcess(hwnd, "ShellExperienceHost.exe", "ShellHost.exe");

    /// <summary>
    /// Returns false when the process cannot be opened or its image name cannot be read. Only the
    /// file name is compared, case-insensitively, against any of exeNames.
    /// </summary>
    private static bool IsProcess(nint hwnd, params string[] exeNames)
    {
        GetWindowThreadProcessId(hwnd, out var pid);
        nint proc = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (proc == nint.Zero) return false;
        try
        {
            var sb = new StringBuilder(1024);
            // size is in-out: buffer capacity in, characters written out.
            int size = sb.Capacity;
            if (!QueryFullProcessImageName(proc, 0, sb, ref size)) return false;
            var name = Path.GetFileName(sb.ToString());
            return Array.Exists(exeNames, n => name.Equals(n, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            CloseHandle(proc);
        }
    }

    /// <summary>
    /// Reads into a 64-character buffer, so longer class names come back truncated.
    /// </summary>
    private static string ClassOf(nint h)
    {
        var sb = new StringBuilder(64);
        GetClassName(h, sb, sb.Capacity);
        return sb.ToString();
    }

    private delegate bool EnumProc(nint hwnd, nint lParam);

    private delegate nint LowLevelMouseProc(int code, nint wParam, nint lParam);

    private delegate void WinEventProc(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time);

    /// <summary>
    /// Filled by GetMessage but never read.
    /// </summary>
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
    }

    /// <summary>
    /// Laid out like the native low-level mouse record; only pt is used.
    /// </summary>
    private struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nint extra;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Right and Bottom are treated as exclusive in every hit test here.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
