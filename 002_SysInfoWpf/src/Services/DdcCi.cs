using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// DDC/CI reading of external monitors (dxva2 monitor configuration API) and pairing with the
/// WMI monitor instance names.
/// </summary>
public static class DdcCi
{
    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, IntPtr rect, IntPtr data);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize; public int l, t, r, b, wl, wt, wr, wb; public int dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(IntPtr hMonitor, ref MONITORINFOEX info);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplayDevicesW(string device, int devNum, ref DISPLAY_DEVICE dd, int flags);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PHYSICAL_MONITOR
    {
        public IntPtr hPhysicalMonitor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szPhysicalMonitorDescription;
    }
    [DllImport("dxva2.dll")] private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, out uint count);
    [DllImport("dxva2.dll")] private static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint count, [Out] PHYSICAL_MONITOR[] monitors);
    [DllImport("dxva2.dll")] private static extern bool DestroyPhysicalMonitors(uint count, PHYSICAL_MONITOR[] monitors);
    [DllImport("dxva2.dll")] private static extern bool GetMonitorBrightness(IntPtr h, out uint min, out uint cur, out uint max);
    [DllImport("dxva2.dll")] private static extern bool GetCapabilitiesStringLength(IntPtr h, out uint len);
    [DllImport("dxva2.dll")] private static extern bool CapabilitiesRequestAndCapabilitiesReply(IntPtr h, byte[] caps, uint len);

    /// <summary>One entry per monitor that has a physical-monitor handle; DDC failures leave fields unknown.</summary>
    public static List<DdcInfo> ReadAll()
    {
        var list = new List<DdcInfo>();
        try
        {
            var hmons = new List<IntPtr>();
            // The callback runs synchronously inside EnumDisplayMonitors, so the lambda outlives
            // every call. Handles are collected first and read afterwards.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (h, _, _, _) => { hmons.Add(h); return true; }, IntPtr.Zero);
            foreach (var hm in hmons)
            {
                // A failure on one monitor is logged and the others are still read.
                try { if (ReadOne(hm) is { } info) list.Add(info); }
                catch (Exception ex) { Diag.Silent("DdcCi.Monitor", ex); }
            }
        }
        catch (Exception ex) { Diag.Silent("DdcCi.ReadAll", ex); }
        return list;
    }

    private static DdcInfo? ReadOne(IntPtr hm)
    {
        // cbSize must hold the struct size or the call fails.
        var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        if (!GetMonitorInfoW(hm, ref mi)) return null;
        var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        // Flag 1 makes DeviceID the device interface path that Match compares with WMI names.
        string devId = EnumDisplayDevicesW(mi.szDevice, 0, ref dd, 1) ? dd.DeviceID : "";   // EDD_GET_DEVICE_INTERFACE_NAME
        // With no physical monitor the entry still carries the device path, so it can be matched,
        // with brightness unknown.
        if (!GetNumberOfPhysicalMonitorsFromHMONITOR(hm, out uint n) || n == 0) return new DdcInfo { DeviceId = devId };
        var pm = new PHYSICAL_MONITOR[n];
        if (!GetPhysicalMonitorsFromHMONITOR(hm, n, pm)) return new DdcInfo { DeviceId = devId };
        // The finally releases the physical-monitor handles on every path once they were obtained.
        try
        {
            // Only the first physical monitor behind this display handle is read.
            IntPtr h = pm[0].hPhysicalMonitor;
            int cur = -1, max = 100;
            // Brightness stays -1 (unknown) of 100 unless the monitor answers with a nonzero
            // maximum.
            if (GetMonitorBrightness(h, out _, out uint c, out uint m) && m > 0) { cur = (int)c; max = (int)m; }
            string caps = "";
            // The length is bounded before allocating.
            if (GetCapabilitiesStringLength(h, out uint len) && len > 0 && len < 65536)
            {
                var buf = new byte[len];
                // The reply can end in NUL bytes, which are trimmed.
                if (CapabilitiesRequestAndCapabilitiesReply(h, buf, len)) caps = Encoding.ASCII.GetString(buf).TrimEnd('\0');
            }
            var (model, mccs) = ParseCapabilities(caps);
            return new DdcInfo { DeviceId = devId, Brightness = cur, BrightnessMax = max, Model = model, MccsVersion = mccs };
        }
        finally { DestroyPhysicalMonitors(n, pm); }
    }

    /// <summary>"(prot(monitor)type(lcd)model(U2720Q)...mccs_ver(2.1))" → ("U2720Q", "2.1"); "" where absent.</summary>
    public static (string Model, string Mccs) ParseCapabilities(string? caps)
    {
        string s = caps ?? "";
        // \b keeps the key from matching inside a longer word. A value containing parentheses
        // gives no match and so returns "".
        string Get(string key) { var m = Regex.Match(s, @"\b" + key + @"\(([^()]*)\)", RegexOptions.IgnoreCase); return m.Success ? m.Groups[1].Value.Trim() : ""; }
        return (Get("model"), Get("mccs_ver"));
    }

    /// <summary>
    /// The entry whose device path names the same monitor as a WMI instance name
    /// ("DISPLAY\BOE0A8C\4&amp;1d2f&amp;0&amp;UID8388688_0" ↔ "\\?\DISPLAY#BOE0A8C#4&amp;1d2f&amp;0&amp;UID8388688#{guid}"); null when none.
    /// </summary>
    public static DdcInfo? Match(IReadOnlyList<DdcInfo> list, string? wmiInstance)
    {
        // The WMI name loses its "_0"-style suffix and its backslashes become '#':
        // "DISPLAY\BOE0A8C\4&1d2f&0&UID8388688_0" becomes "DISPLAY#BOE0A8C#4&1D2F&0&UID8388688".
        string key = Regex.Replace(wmiInstance ?? "", @"_\d+$", "").Replace('\\', '#').ToUpperInvariant();
        // An empty name returns null, so entries without a device path never match.
        if (key.Length == 0 || list is null) return null;
        foreach (var d in list)
        {
            // The device path loses its "\\?\" prefix and its "#{guid}" suffix. Both sides are
            // upper-cased, so case does not matter.
            string p = Regex.Replace(d.DeviceId ?? "", @"^\\\\\?\\|#\{[0-9a-fA-F-]+\}$", "").ToUpperInvariant();
            if (p == key) return d;
        }
        return null;
    }
}
