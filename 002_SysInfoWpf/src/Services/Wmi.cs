using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Truy vấn WMI (System.Management). Mọi truy vấn có giới hạn thời gian; lỗi được ghi nhật ký theo
/// khu vực (area) và trả về danh sách rỗng / null, không ném ra ngoài. A failing class is logged
/// as a warning once per session, later failures silently, so polling loops don't flood the log.
/// </summary>
public static class Wmi
{
    /// <summary>Rows read when <c>all</c> is false: a ceiling against runaway enumerations.</summary>
    private const int DefaultMaxRows = 256;

    private static readonly ConcurrentDictionary<string, byte> _warned = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Searcher on root\cimv2 with a time limit (seconds). The caller disposes it.</summary>
    public static ManagementObjectSearcher Searcher(string wql, int timeoutSec = 30)
        => new(new ManagementScope(@"root\cimv2"), new ObjectQuery(wql), Options(timeoutSec));

    private static System.Management.EnumerationOptions Options(int timeoutSec) => new()
    {
        Timeout = TimeSpan.FromSeconds(timeoutSec > 0 ? timeoutSec : 30),
        ReturnImmediately = true,
        Rewindable = false,
    };

    /// <summary>
    /// SELECT cols FROM cls [WHERE where] trong namespace ns. all = true: đọc mọi dòng; false: tối đa
    /// 256 dòng. Lỗi: ghi nhật ký theo area và trả về danh sách rỗng.
    /// </summary>
    public static List<WmiObj> Query(string cls, string ns, string? where, string area,
        string cols = "*", bool all = false, int timeoutSec = 30)
    {
        var c = string.IsNullOrWhiteSpace(cols) ? "*" : cols;
        var wql = "SELECT " + c + " FROM " + cls + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where);
        return Run(wql, ns, area, all, timeoutSec, cls);
    }

    /// <summary>Dòng đầu tiên của truy vấn, hoặc null.</summary>
    public static WmiObj? First(string cls, string ns, string? where, string area, string cols = "*")
    {
        var rows = Run("SELECT " + (string.IsNullOrWhiteSpace(cols) ? "*" : cols) + " FROM " + cls
            + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where), ns, area, false, 30, cls, maxRows: 1);
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>Câu WQL bất kỳ (VD ASSOCIATORS OF …) trong namespace ns.</summary>
    public static List<WmiObj> Wql(string wql, string ns, string area, bool all = false, int timeoutSec = 30)
        => Run(wql, ns, area, all, timeoutSec, wql.Length > 60 ? wql[..60] : wql);

    /// <summary>Escapes a value placed inside a double-quoted WQL object key.</summary>
    public static string EscapeKey(string value)
        => (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static List<WmiObj> Run(string wql, string ns, string area, bool all, int timeoutSec, string what, int maxRows = 0)
    {
        var list = new List<WmiObj>();
        int cap = maxRows > 0 ? maxRows : (all ? int.MaxValue : DefaultMaxRows);
        try
        {
            var scope = new ManagementScope(string.IsNullOrWhiteSpace(ns) ? @"root\cimv2" : ns);
            using var s = new ManagementObjectSearcher(scope, new ObjectQuery(wql), Options(timeoutSec));
            using var col = s.Get();
            foreach (ManagementBaseObject mo in col)
            {
                using (mo)
                {
                    if (list.Count < cap) list.Add(WmiObj.From(mo));
                }
                if (list.Count >= cap) break;
            }
        }
        catch (Exception ex)
        {
            Failed(ns, area, what, ex);
        }
        return list;
    }

    /// <summary>
    /// A query's first failure is logged as a warning and, when it is a real WMI/COM fault, counted
    /// for SelfHealService's WMI repair; later failures of the same query only silently.
    /// </summary>
    internal static void Failed(string ns, string area, string what, Exception ex)
    {
        var key = (ns ?? "") + "|" + what;
        if (_warned.TryAdd(key, 0))
        {
            Diag.Log(string.IsNullOrEmpty(area) ? "WMI" : area, "Warn", "Truy vấn WMI lỗi (" + (ns ?? "") + " " + what + "): " + Diag.Reason(ex), ex);
            if (IsRealFault(ex)) SelfHealService.NoteWmiError();
        }
        else
            Diag.Silent("Wmi." + what, ex);
    }

    /// <summary>
    /// A WMI/COM fault, not a normal miss of a healthy PC: a class or namespace the machine lacks,
    /// not supported, access denied without admin, or a bad query.
    /// </summary>
    private static bool IsRealFault(Exception ex)
    {
        int hr = ex is ManagementException me ? (int)me.ErrorCode : ex is COMException ? ex.HResult : 0;
        return hr != 0 && hr != unchecked((int)0x80070005)
            && (ManagementStatus)hr is not (ManagementStatus.InvalidClass or ManagementStatus.InvalidNamespace
                or ManagementStatus.NotSupported or ManagementStatus.AccessDenied
                or ManagementStatus.InvalidQuery or ManagementStatus.InvalidQueryType);
    }

    // ---- Monitor ↔ display adapter (GDI device) matching ----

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

    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 0x00000001;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    /// <summary>
    /// true khi màn hình có InstanceName (WmiMonitorID, VD "DISPLAY\DELA0B1\4&amp;..&amp;UID4352_0") đang
    /// gắn vào thiết bị GDI gdiDevice (VD "\\.\DISPLAY1"), theo EnumDisplayDevices của Windows.
    /// </summary>
    public static bool WinFind(string instanceName, string gdiDevice)
    {
        if (string.IsNullOrWhiteSpace(instanceName) || string.IsNullOrWhiteSpace(gdiDevice)) return false;
        try
        {
            var inst = instanceName.Trim();
            // WMI adds "_0" (instance index) to the PnP device instance path.
            int us = inst.LastIndexOf('_');
            if (us > 0 && us > inst.LastIndexOf('\\')) inst = inst[..us];
            for (uint i = 0; i < 16; i++)
            {
                var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                if (!EnumDisplayDevices(gdiDevice.Trim(), i, ref dd, EDD_GET_DEVICE_INTERFACE_NAME)) break;
                var id = dd.DeviceID ?? "";
                // Interface path: \\?\DISPLAY#DELA0B1#4&...&UID4352#{e6f07b5f-...}
                if (id.StartsWith(@"\\?\", StringComparison.Ordinal)) id = id[4..];
                int g = id.IndexOf("#{", StringComparison.Ordinal);
                if (g >= 0) id = id[..g];
                id = id.Replace('#', '\\');
                if (id.Length > 0 && string.Equals(id, inst, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch (Exception ex) { Diag.Silent("Wmi.WinFind", ex); }
        return false;
    }
}
