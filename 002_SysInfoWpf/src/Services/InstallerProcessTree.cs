using System.Collections.Generic;
using System;
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>A Windows job object holding an installer and every process it starts, so the hub can
/// tell whether parts of an install still run after the first process exited. Disposing closes the
/// job handle only; it does not end the processes.</summary>
public sealed class InstallerProcessTree : IDisposable
{
    private IntPtr _job;

    private InstallerProcessTree(IntPtr job) => _job = job;

    /// <summary>A new empty job, or null when Windows refuses one.</summary>
    public static InstallerProcessTree? TryCreate()
    {
        try
        {
            var h = CreateJobObject(IntPtr.Zero, null);
            return h == IntPtr.Zero ? null : new InstallerProcessTree(h);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    /// <summary>Puts a process (and, from then on, its children) in the job.</summary>
    public bool Assign(IntPtr processHandle) =>
        _job != IntPtr.Zero && processHandle != IntPtr.Zero && AssignProcessToJobObject(_job, processHandle);

    /// <summary>Processes of the job still running; 0 when unknown.</summary>
    public int AliveCount()
    {
        if (_job == IntPtr.Zero) return 0;
        var info = new JOBOBJECT_BASIC_ACCOUNTING_INFORMATION();
        return QueryInformationJobObject(_job, 1 /* JobObjectBasicAccountingInformation */, ref info,
            (uint)Marshal.SizeOf<JOBOBJECT_BASIC_ACCOUNTING_INFORMATION>(), IntPtr.Zero)
            ? (int)info.ActiveProcesses : 0;
    }

    /// <summary>Ids of the job's processes still running (as text, for the log); empty when unknown.</summary>
    public IReadOnlyList<string> Alive()
    {
        if (_job == IntPtr.Zero) return Array.Empty<string>();
        const int max = 256;
        int size = 8 + IntPtr.Size * max;
        var buf = Marshal.AllocHGlobal(size);
        try
        {
            // JOBOBJECT_BASIC_PROCESS_ID_LIST: two DWORD counts, then ULONG_PTR process ids.
            if (!QueryInformationJobObject(_job, 3 /* JobObjectBasicProcessIdList */, buf, (uint)size, IntPtr.Zero))
                return Array.Empty<string>();
            int n = Math.Min(Marshal.ReadInt32(buf, 4), max);
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(Marshal.ReadIntPtr(buf, 8 + i * IntPtr.Size).ToInt64().ToString());
            return list;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    public void Dispose()
    {
        var h = _job; _job = IntPtr.Zero;
        if (h != IntPtr.Zero) CloseHandle(h);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JOBOBJECT_BASIC_ACCOUNTING_INFORMATION
    {
        public long TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
        public uint TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(IntPtr job, int infoClass,
        ref JOBOBJECT_BASIC_ACCOUNTING_INFORMATION info, uint length, IntPtr returnLength);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length, IntPtr returnLength);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
