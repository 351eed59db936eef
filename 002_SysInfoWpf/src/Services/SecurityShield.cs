using System;
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>
/// First step of App.OnStartup: hardens how the process loads native DLLs before anything else
/// loads one. The current directory is dropped from the DLL search order, so a DLL planted next to
/// a document the app was opened from is never picked up. Failures are logged and ignored.
/// </summary>
public static class SecurityShield
{
    private static bool _done;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectoryW(string lpPathName);

    public static void Initialize()
    {
        if (_done) return;
        _done = true;
        try
        {
            // An empty string removes the current directory from the search path.
            if (!SetDllDirectoryW(""))
                Diag.Log("Security", "Warn", "SetDllDirectory failed: " + Marshal.GetLastWin32Error());
        }
        catch (Exception ex) { Diag.Silent("SecurityShield.Initialize", ex); }
    }
}
