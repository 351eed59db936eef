using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace SysInfoWpf.Services;

/// <summary>
/// Detects UI-thread stalls: a background thread posts a heartbeat to the dispatcher every
/// second and logs when the UI thread has not answered for longer than the limit (longer while
/// the main window is still starting). The log line names the last action marked with
/// <see cref="Mark"/>, so a hang can be traced to the page or window that caused it.
/// </summary>
public static class UiStallWatch
{
    /// <summary>Limit after start-up is done.</summary>
    public const int StallMs = 2000;
    /// <summary>Limit while the main window is being built and first drawn.</summary>
    public const int StartupStallMs = 10000;
    private const int TickMs = 1000;

    private static Dispatcher? _ui;
    private static Thread? _thread;
    private static long _lastBeat;          // Stopwatch ms of the last heartbeat that ran
    private static int _pending;            // 1 while a heartbeat is queued
    private static volatile bool _startupDone;
    private static volatile string _mark = "";
    private static readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>Last action marked on the UI thread.</summary>
    public static string LastMark => _mark;

    public static void Start(Dispatcher ui)
    {
        if (ui == null || _thread != null) return;
        _ui = ui;
        Volatile.Write(ref _lastBeat, _clock.ElapsedMilliseconds);
        _thread = new Thread(Loop) { IsBackground = true, Name = "EVVOVO.UiStallWatch", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    /// <summary>Names what the UI thread is about to do.</summary>
    public static void Mark(string what) => _mark = what ?? "";

    /// <summary>The main window has drawn; the shorter limit applies from now on.</summary>
    public static void StartupDone() => _startupDone = true;

    /// <summary>Whether a heartbeat that has not run for <paramref name="silentMs"/> counts as a stall.</summary>
    public static bool IsStall(long silentMs, bool startupDone)
        => silentMs > (startupDone ? StallMs : StartupStallMs);

    private static void Loop()
    {
        bool reported = false;
        while (true)
        {
            try
            {
                Thread.Sleep(TickMs);
                var ui = _ui;
                if (ui == null || ui.HasShutdownStarted) return;
                long now = _clock.ElapsedMilliseconds;
                long silent = now - Volatile.Read(ref _lastBeat);
                if (IsStall(silent, _startupDone))
                {
                    // One line per stall; the next one is reported after the UI answered again.
                    if (!reported)
                    {
                        reported = true;
                        Diag.Log("UiStall", "Warn", $"Giao diện không phản hồi {silent} ms (việc cuối: {_mark})");
                    }
                }
                else if (reported && silent < TickMs * 2)
                {
                    reported = false;
                }
                if (Interlocked.Exchange(ref _pending, 1) == 0)
                {
                    ui.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    {
                        Volatile.Write(ref _lastBeat, _clock.ElapsedMilliseconds);
                        Interlocked.Exchange(ref _pending, 0);
                    }));
                }
            }
            catch (Exception ex) { Diag.Silent("UiStallWatch.Loop", ex); return; }
        }
    }
}
