using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>
/// Giữ máy và màn hình thức trong lúc đang cài đặt.
/// <para>
/// Dùng SetThreadExecutionState với ES_CONTINUOUS trên một luồng nền riêng: luồng bật cờ rồi chờ tới khi
/// được nhả, lúc thoát thì xoá cờ. Bộ bảo vệ có thể bật/tắt lặp lại nhiều lần.
/// </para></summary>
public static class InstallAwakeGuard
{
    private static readonly object Gate = new();
    private static Thread? _thread;
    private static ManualResetEventSlim? _stop;

    [Flags]
    private enum ES : uint
    {
        CONTINUOUS = 0x80000000,       // giữ trạng thái cho tới khi đặt lại
        SYSTEM_REQUIRED = 0x00000001,  // ngăn máy ngủ
        DISPLAY_REQUIRED = 0x00000002, // giữ màn hình bật
    }

    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>Có đang giữ thức không (test/chẩn đoán).</summary>
    public static bool Active { get { lock (Gate) return _thread != null; } }

    /// <summary>Bật (luồng nền giữ máy thức) hoặc tắt (nhả, chờ luồng thoát tối đa 1 giây). Bật/tắt lặp lại
    /// an toàn; lỗi được ghi lặng lẽ.</summary>
    public static void Set(bool on)
    {
        // Gate serializes Set so at most one keep-awake thread exists.
        lock (Gate)
        {
            // Asking for the current state does nothing.
            if (on == (_thread != null)) return;
            if (on)
            {
                // The thread captures its own event, so clearing the fields later cannot swap it.
                var stop = _stop = new ManualResetEventSlim(false);
                // The flags belong to the calling thread, so one thread both sets and clears them.
                // It is a background thread and does not keep the process alive.
                _thread = new Thread(() =>
                {
                    try
                    {
                        SetThreadExecutionState((uint)(ES.CONTINUOUS | ES.DISPLAY_REQUIRED | ES.SYSTEM_REQUIRED));
                        stop.Wait(); // giữ cho tới khi nhả
                    }
                    catch (Exception ex) { Diag.Silent("InstallAwake.thread", ex); }
                    finally
                    {
                        // CONTINUOUS alone drops both requirements; this runs even if the wait
                        // throws.
                        try { SetThreadExecutionState((uint)ES.CONTINUOUS); } catch { }
                    }
                })
                { IsBackground = true, Name = "EVVOVO-InstallKeepAwake" };
                _thread.Start();
            }
            else
            {
                // Fields are cleared first, so Active reads false at once and a later Set(true)
                // starts fresh.
                var th = _thread; var st = _stop; _thread = null; _stop = null;
                try { st?.Set(); th?.Join(1000); st?.Dispose(); }
                catch (Exception ex) { Diag.Silent("InstallAwake.stop", ex); }
            }
        }
    }
}
