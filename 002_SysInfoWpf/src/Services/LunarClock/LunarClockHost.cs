using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace SysInfoWpf.Services.LunarClock;

/// <summary>
/// The lunar taskbar-clock process (App's --lunar-clock mode): hooks a click on the taskbar clock
/// (LunarClockHook) to open the lunar popup (LunarCalendarWindow) and runs the reminder timer
/// (LunarReminderRunner). "Installed" means it starts with Windows (HKCU Run value); one clock
/// process runs per user session (named mutex), and a named event asks it to quit.
/// </summary>
internal static class LunarClockHost
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "EVVOVO.LunarClock";
    const string MutexName = @"Local\EVVOVO.LunarClock.Instance";
    const string QuitEventName = @"Local\EVVOVO.LunarClock.Quit";
    const string Arg = "--lunar-clock";

    static Mutex? _mutex;
    static LunarClockHook? _hook;

    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Runs the clock in this process. False when another clock process already runs (the caller
    /// then exits); true while this one stays up until asked to quit.
    /// </summary>
    public static bool Run(Application app)
    {
        try
        {
            _mutex = new Mutex(false, MutexName);
            bool owned;
            // A restarting clock (RestartIfRunning) may still be closing: wait for it a little.
            try { owned = _mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) { _mutex.Dispose(); _mutex = null; return false; }

            var quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName);
            var ui = app.Dispatcher;
            ThreadPool.RegisterWaitForSingleObject(quit, (_, _) => ui.BeginInvoke(() => app.Shutdown(0)), null, Timeout.Infinite, true);
            app.Exit += (_, _) =>
            {
                try { _hook?.Dispose(); } catch (Exception ex) { Diag.Silent("LunarClock.Exit", ex); }
                try { _mutex?.ReleaseMutex(); } catch { }
            };

            _hook = new LunarClockHook(r => LunarCalendarWindow.ToggleAtClock(r),
                LunarCalendarWindow.CloseOpen, LunarCalendarWindow.ActivateOpen);
            // Without the hook the clock click stays Windows' own, but reminders still run.
            if (!_hook.Start()) Diag.Silent("LunarClock.Hook", new InvalidOperationException("taskbar hook not started"));
            LunarReminderRunner.Start();
            LunarCalendarWindow.PrewarmSoon();
            return true;
        }
        catch (Exception ex) { Diag.Silent("LunarClock.Run", ex); return false; }
    }

    /// <summary>True when the clock starts with Windows.</summary>
    public static bool IsInstalled()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue(RunValue) is string s && s.Contains(Arg, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) { Diag.Silent("LunarClock.IsInstalled", ex); return false; }
    }

    /// <summary>True when a clock process holds the instance mutex.</summary>
    public static bool IsRunning()
    {
        try
        {
            if (!Mutex.TryOpenExisting(MutexName, out var m)) return false;
            m.Dispose();
            return true;
        }
        catch (Exception ex) { Diag.Silent("LunarClock.IsRunning", ex); return false; }
    }

    /// <summary>Starts with Windows from now on and starts the clock now. No admin rights needed.</summary>
    public static bool Install(out string message)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) { message = L("Không xác định được đường dẫn chương trình.", "Couldn't find the program path."); return false; }
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                k.SetValue(RunValue, $"\"{exe}\" {Arg}");
            if (!IsRunning()) StartProcess();
            message = L("Đã cài.", "Installed.");
            return true;
        }
        catch (Exception ex) { Diag.Silent("LunarClock.Install", ex); message = ex.Message; return false; }
    }

    /// <summary>Stops starting with Windows and asks the running clock to quit.</summary>
    public static bool Uninstall(out string message)
    {
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
                k?.DeleteValue(RunValue, throwOnMissingValue: false);
            SignalQuit();
            message = L("Đã gỡ.", "Removed.");
            return true;
        }
        catch (Exception ex) { Diag.Silent("LunarClock.Uninstall", ex); message = ex.Message; return false; }
    }

    /// <summary>At app start: an installed clock that isn't running (it was closed or crashed) is started again.</summary>
    public static void EnsureRunningIfInstalled()
    {
        try { if (IsInstalled() && !IsRunning()) StartProcess(); }
        catch (Exception ex) { Diag.Silent("LunarClock.Ensure", ex); }
    }

    /// <summary>Reminders are delivered by the clock process: start it when a reminder is on and it isn't running.</summary>
    public static void EnsureForReminders()
    {
        try
        {
            var d = LunarReminderStore.Cached();
            bool any = d.Items.Any(i => i.Enabled) || d.RemindHolidays || d.RemindNewFullMoon || (d.Health?.AnyEnabled ?? false);
            if (any && !IsRunning()) StartProcess();
        }
        catch (Exception ex) { Diag.Silent("LunarClock.EnsureForReminders", ex); }
    }

    /// <summary>After a language change: a running clock quits and a new one starts (it waits for the old one's mutex).</summary>
    public static void RestartIfRunning()
    {
        try
        {
            if (!IsRunning()) return;
            SignalQuit();
            StartProcess();
        }
        catch (Exception ex) { Diag.Silent("LunarClock.Restart", ex); }
    }

    static void SignalQuit()
    {
        if (EventWaitHandle.TryOpenExisting(QuitEventName, out var ev))
            using (ev) ev.Set();
    }

    static void StartProcess()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        Process.Start(new ProcessStartInfo(exe, Arg) { UseShellExecute = false })?.Dispose();
    }
}
