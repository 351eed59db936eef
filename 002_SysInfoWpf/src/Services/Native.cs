/*
 * Wraps Win32 calls and registry probes used to read memory, CPU and driver state. The structs
 * rely on C#'s default sequential layout to match their native counterparts. The helper methods
 * catch exceptions, log them through Diag, and return false or null rather than throwing.
 */
using System;
using System.Management;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SysInfoWpf.Services;

public static class Native
{
    #region Win32 imports

    /// <summary>
    /// Before calling GlobalMemoryStatusEx, dwLength must be set to the struct's size.
    /// </summary>
    public struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
            ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    public struct PERFORMANCE_INFORMATION
    {
        public uint cb;
        /// <summary>
        /// nuint matches SIZE_T, so these fields are the right width in both 32- and 64-bit
        /// processes; cb must also be set before the call.
        /// </summary>
        public nuint CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable,
            SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
        public uint HandleCount, ProcessCount, ThreadCount;
    }

    [DllImport("psapi.dll", SetLastError = true)]
    public static extern bool GetPerformanceInfo(ref PERFORMANCE_INFORMATION pi, uint cb);

    [DllImport("kernel32.dll")]
    public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    public static bool IsAdmin()
        => ElevationService.IsElevated;

    public static bool IsPawnIoInstalled()
    {
        try
        {
            // The 64-bit view ensures a 32-bit process still reads the real 64-bit keys and not
            // redirected ones.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // An uninstall entry or a service key is enough to count the driver as present.
            using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO"))
                if (k is not null) return true;
            using (var k = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"))
                if (k is not null) return true;
        }
        catch (Exception e) { Diag.Log("App", "Warn", "Không kiểm tra được driver cảm biến: " + e.Message, e); }
        return false;
    }

    public static bool IsMemoryIntegrityOn()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity");
            // A missing value defaults to 0, so only an explicit 1 counts as on.
            return k is not null && Convert.ToInt32(k.GetValue("Enabled", 0)) == 1;
        }
        catch (Exception e) { Diag.Log("App", "Warn", "Không kiểm tra được Memory Integrity: " + e.Message, e); return false; }
    }

    public static bool Feature(uint id)
    {
        try { return IsProcessorFeaturePresent(id); }
        catch (Exception e) { Diag.Log("CPU", "Warn", $"IsProcessorFeaturePresent({id}) lỗi", e); return false; }
    }

    [DllImport("kernel32.dll")] public static extern bool IsProcessorFeaturePresent(uint feature);

    public static int[]? GetCoreEfficiencyClasses(int logical)
    {
        try
        {
            // This first call passes no buffer and is made only to learn the required length; its
            // return value is ignored.
            GetSystemCpuSetInformation(IntPtr.Zero, 0, out uint len, IntPtr.Zero, 0);
            if (len == 0) return null;

            IntPtr buf = Marshal.AllocHGlobal((int)len);
            try
            {
                if (!GetSystemCpuSetInformation(buf, len, out uint got, IntPtr.Zero, 0)) return null;

                var list = new List<int>();
                int off = 0, i = 0;
                // Records vary in size: each begins with its byte size at offset 0 and its type at
                // offset 4. The loop steps by that size and stops on a zero, negative or
                // overrunning size.
                while ((long)off < got)
                {
                    int size = Marshal.ReadInt32(buf, off);
                    if (size <= 0 || off + size > got) break;

                    int typ = Marshal.ReadInt32(buf, off + 4);
                    if (typ == 0) // CpuSetInformation
                    {
                        byte index = Marshal.ReadByte(buf, off + 14); // LogicalProcessorIndex
                        int cls = Marshal.ReadByte(buf, off + 18);    // EfficiencyClass
                        // Indexes must arrive as 0, 1, 2 in order, so that array position equals
                        // logical processor index; any gap rejects the whole result.
                        if (index != i) return null;
                        list.Add(cls);
                        i++;
                    }
                    off += size;
                }
                if (list.Count == 0) return null;
                // When the caller passes a processor count, a mismatch returns null rather than a
                // partial map.
                if (logical > 0 && list.Count != logical) return null;
                return list.ToArray();
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception e) { Diag.Log("CPU", "Warn", "GetSystemCpuSetInformation lỗi: " + Diag.Reason(e), e); return null; }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetSystemCpuSetInformation(IntPtr info, uint bufferLength, out uint returnedLength, IntPtr process, uint flags);
    #endregion

}
