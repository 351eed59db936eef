using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>
/// What the health reminders read from the desktop: seconds since the last keyboard/mouse input
/// (away = HealthLogic.AwaySeconds) and whether the user is busy (full-screen app, presentation,
/// quiet hours), when cards wait.
/// </summary>
internal static class HealthEnv
{
    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    [DllImport("shell32.dll")] static extern int SHQueryUserNotificationState(out int state);

    public static double IdleSeconds()
    {
        try
        {
            var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref li)) return 0;
            // Both counters are 32-bit milliseconds; unsigned subtraction survives the wrap.
            return unchecked((uint)Environment.TickCount - li.dwTime) / 1000.0;
        }
        catch (Exception ex) { Diag.Silent("HealthEnv.Idle", ex); return 0; }
    }

    // QUNS_BUSY = 2, QUNS_RUNNING_D3D_FULL_SCREEN = 3, QUNS_PRESENTATION_MODE = 4.
    public static bool Busy()
    {
        try { return SHQueryUserNotificationState(out int s) == 0 && s is 2 or 3 or 4; }
        catch (Exception ex) { Diag.Silent("HealthEnv.Busy", ex); return false; }
    }
}
