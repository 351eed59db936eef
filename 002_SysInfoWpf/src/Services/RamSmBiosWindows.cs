using System;
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>
/// Reads the raw SMBIOS table from Windows (GetSystemFirmwareTable 'RSMB') and parses its memory
/// entries with RamSmBios.Parse. A failed read gives an info with no modules and the reason in Error.
/// </summary>
public static class RamSmBiosWindows
{
    private const uint SigRsmb = 0x52534D42; // 'RSMB'

    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable")]
    private static extern uint GetSystemFirmwareTable(uint providerSignature, uint tableId, nint buffer, uint bufferSize);

    public static RamSmBios.RamSystemInfo ReadSystemInfo()
    {
        try
        {
            uint size = GetSystemFirmwareTable(SigRsmb, 0, IntPtr.Zero, 0);
            if (size < 8 || size > 4194304) return new RamSmBios.RamSystemInfo { Source = "SMBIOS", Error = "Windows không trả bảng SMBIOS." };
            nint buf = Marshal.AllocHGlobal((int)size);
            try
            {
                uint got = GetSystemFirmwareTable(SigRsmb, 0, buf, size);
                if (got < 8 || got > size) return new RamSmBios.RamSystemInfo { Source = "SMBIOS", Error = "Windows không trả bảng SMBIOS." };
                var raw = new byte[got];
                Marshal.Copy(buf, raw, 0, (int)got);
                // 8-byte header; the table length is the 32-bit value at offset 4.
                int len = BitConverter.ToInt32(raw, 4);
                if (len <= 0 || len > raw.Length - 8) len = raw.Length - 8;
                var table = new byte[len];
                Buffer.BlockCopy(raw, 8, table, 0, len);
                return RamSmBios.Parse(table);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception ex)
        {
            Diag.Silent("RamSmBios.Read", ex);
            return new RamSmBios.RamSystemInfo { Source = "SMBIOS", Error = Diag.UserReason(ex) };
        }
    }
}
