/*
 * Reads battery thresholds from the active power scheme through powrprof P/Invoke calls. Get
 * returns a cached copy for up to 60 seconds under a lock and otherwise calls Read.
 * InvalidateCache makes the next Get read again. Read starts from Defaults and replaces each level
 * only when its call succeeds with a value of 100 or less. It then orders them so Critical ≤ Low ≤
 * Saver, caps Saver at 40, and returns Defaults if anything throws.
 */
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>
/// Battery warning thresholds (critical, low, energy saver) from the active power plan's on‑battery settings,
/// cached for a minute.
/// </summary>
internal struct WindowsBatteryLevels
{
    public int Critical;
    public int Low;
    public int Saver;

    public static readonly WindowsBatteryLevels Defaults = new() { Critical = 5, Low = 10, Saver = 20 };

    private static readonly object Gate = new();
    private static WindowsBatteryLevels _cache = Defaults;
    /// <summary>
    /// -1 means nothing is cached. Otherwise it holds the TickCount64 of the last read.
    /// </summary>
    private static long _cacheTick = -1L;

    private static readonly Guid SubBattery = new("e73a048d-bf27-4f12-9731-8b2076e8891f");
    private static readonly Guid BattLow = new("8183ba9a-e910-48da-8769-14ae6dc1170a");
    private static readonly Guid BattCritical = new("9a66d8d7-4ff7-4ef9-b5a2-5a326ca2a469");
    private static readonly Guid SubEnergySaver = new("de830923-a562-41af-a086-e3a2c6bad2da");
    private static readonly Guid EsBattThreshold = new("e69653ca-cf7f-4f05-aa73-cb833fa90ad4");

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(nint userRootPowerKey, out nint activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(nint rootPowerKey, ref Guid schemeGuid, ref Guid subGroupGuid, ref Guid settingGuid, out uint dcValueIndex);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    public static void InvalidateCache()
    {
        lock (Gate)
        {
            _cacheTick = -1L;
        }
    }

    public static WindowsBatteryLevels Get()
    {
        lock (Gate)
        {
            long now = Environment.TickCount64;
            // TickCount64 counts milliseconds, so 60000 is one minute. After a read at 5000, a
            // call at 64999 gets the cache and a call at 65000 reads again.
            if (_cacheTick >= 0L && now - _cacheTick < 60000L)
            {
                return _cache;
            }

            // Read runs while the lock is held, so callers arriving at the same time wait instead
            // of reading twice.
            _cache = Read();
            _cacheTick = now;
            return _cache;
        }
    }

    private static WindowsBatteryLevels Read()
    {
        var levels = Defaults;
        nint schemePtr = IntPtr.Zero;
        try
        {
            // A nonzero return is a failure, and Defaults are returned. The finally block still
            // frees the pointer if one was set.
            if (PowerGetActiveScheme(IntPtr.Zero, out schemePtr) != 0u || schemePtr == IntPtr.Zero)
            {
                return levels;
            }

            // The scheme GUID is copied into managed memory before the finally block frees the
            // native buffer.
            Guid scheme = Marshal.PtrToStructure<Guid>(schemePtr);
            // The static readonly fields are copied into locals because readonly fields cannot be
            // passed as ref arguments here.
            Guid battery = SubBattery;
            Guid energySaver = SubEnergySaver;
            Guid low = BattLow;
            Guid critical = BattCritical;
            Guid saverThreshold = EsBattThreshold;

            if (PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref battery, ref critical, out uint value) == 0u && value <= 100u)
            {
                levels.Critical = (int)value;
            }

            if (PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref battery, ref low, out value) == 0u && value <= 100u)
            {
                levels.Low = (int)value;
            }

            if (PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref energySaver, ref saverThreshold, out value) == 0u && value <= 100u)
            {
                levels.Saver = (int)value;
            }
        }
        catch (Exception ex)
        {
            Diag.Silent("WindowsBatteryLevels.Read", ex);
            // If anything throws, all three levels fall back to Defaults, discarding any values
            // already read.
            return Defaults;
        }
        finally
        {
            if (schemePtr != IntPtr.Zero)
            {
                LocalFree(schemePtr);
            }
        }

        // Example: Critical 7, Low 5, Saver 3 becomes Low 7, then Saver 7. A Saver of 60 is later
        // cut to 40.
        if (levels.Low < levels.Critical)
        {
            levels.Low = levels.Critical;
        }

        if (levels.Saver < levels.Low)
        {
            levels.Saver = levels.Low;
        }

        if (levels.Saver > 40)
        {
            levels.Saver = 40;
        }

        return levels;
    }
}
