using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Current Wi-Fi connection through the native WLAN API (wlanapi.dll): the first connected
/// interface's SSID, PHY standard, signal, link rates and security.
/// </summary>
public static class WlanApi
{
    [DllImport("wlanapi.dll")] private static extern uint WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiated, out IntPtr handle);
    [DllImport("wlanapi.dll")] private static extern uint WlanCloseHandle(IntPtr handle, IntPtr reserved);
    [DllImport("wlanapi.dll")] private static extern uint WlanEnumInterfaces(IntPtr handle, IntPtr reserved, out IntPtr list);
    [DllImport("wlanapi.dll")] private static extern uint WlanQueryInterface(IntPtr handle, ref Guid iface, int opCode, IntPtr reserved, out uint size, out IntPtr data, IntPtr valueType);
    [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(IntPtr memory);

    private const int OpcodeCurrentConnection = 7, StateConnected = 1, IfaceInfoSize = 532;

    /// <summary>Null when no interface is connected or the WLAN service is not running.</summary>
    public static WlanInfo? Query()
    {
        IntPtr h = IntPtr.Zero, list = IntPtr.Zero;
        try
        {
            if (WlanOpenHandle(2, IntPtr.Zero, out _, out h) != 0) return null;
            if (WlanEnumInterfaces(h, IntPtr.Zero, out list) != 0) return null;
            int n = Marshal.ReadInt32(list);
            for (int i = 0; i < n; i++)
            {
                IntPtr item = list + 8 + i * IfaceInfoSize;
                if (Marshal.ReadInt32(item + 16 + 512) != StateConnected) continue;
                var guid = Marshal.PtrToStructure<Guid>(item);
                if (WlanQueryInterface(h, ref guid, OpcodeCurrentConnection, IntPtr.Zero, out _, out IntPtr data, IntPtr.Zero) != 0) continue;
                try
                {
                    var raw = new byte[604];
                    Marshal.Copy(data, raw, 0, raw.Length);
                    return Decode(raw);
                }
                finally { WlanFreeMemory(data); }
            }
            return null;
        }
        catch (Exception ex) { Diag.Silent("WlanApi.Query", ex); return null; }
        finally
        {
            if (list != IntPtr.Zero) WlanFreeMemory(list);
            if (h != IntPtr.Zero) WlanCloseHandle(h, IntPtr.Zero);
        }
    }

    /// <summary>Decodes a WLAN_CONNECTION_ATTRIBUTES block (association at 520, security at 588).</summary>
    public static WlanInfo Decode(byte[] a)
    {
        int ssidLen = Math.Clamp(BitConverter.ToInt32(a, 520), 0, 32);
        return new WlanInfo
        {
            Ssid = Encoding.UTF8.GetString(a, 524, ssidLen),
            Phy = PhyName(BitConverter.ToInt32(a, 568)),
            SignalPct = BitConverter.ToInt32(a, 576),
            RxMbps = BitConverter.ToUInt32(a, 580) / 1000.0,
            TxMbps = BitConverter.ToUInt32(a, 584) / 1000.0,
            Auth = AuthName(BitConverter.ToInt32(a, 596)),
            Cipher = CipherName(BitConverter.ToInt32(a, 600)),
        };
    }

    public static string PhyName(int t) => t switch
    {
        4 => "802.11a", 5 => "802.11b", 6 => "802.11g", 7 => "Wi-Fi 4 (802.11n)", 8 => "Wi-Fi 5 (802.11ac)",
        9 => "WiGig (802.11ad)", 10 => "Wi-Fi 6 / 6E (802.11ax)", 11 => "Wi-Fi 7 (802.11be)", _ => "",
    };

    private static string AuthName(int a) => a switch
    {
        1 => "Open", 2 => "Shared Key", 3 => "WPA-Enterprise", 4 => "WPA-Personal", 6 => "WPA2-Enterprise",
        7 => "WPA2-Personal", 8 or 11 => "WPA3-Enterprise", 9 => "WPA3-Personal", 10 => "OWE", _ => "",
    };

    private static string CipherName(int c) => c switch
    {
        0 => "None", 1 or 5 or 0x101 => "WEP", 2 => "TKIP", 4 => "AES (CCMP)", 8 => "GCMP", 9 => "GCMP-256", _ => "",
    };
}
