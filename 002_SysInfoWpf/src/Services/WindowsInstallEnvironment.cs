using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services;

/// <summary>Windows probes for the install watchdog: installer log size and tail, the installer's
/// descendant processes (Toolhelp snapshot), the Windows Installer execution mutex and pending
/// restart flags.</summary>
public sealed class WindowsInstallEnvironment : IInstallEnvironment
{
    private const int TailBytes = 16 * 1024;

    public long LogBytes(string logPath)
    {
        var fi = new FileInfo(logPath);
        return fi.Exists ? fi.Length : 0L;
    }

    public string? LogTail(string logPath)
    {
        if (!File.Exists(logPath)) return null;
        using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // MSI and some other logs are UTF-16 LE with a BOM; the BOM is only at the start.
        var head = new byte[2];
        bool utf16 = fs.Read(head, 0, 2) == 2 && head[0] == 0xFF && head[1] == 0xFE;
        long start = Math.Max(0, fs.Length - TailBytes);
        if (utf16 && (start & 1) == 1) start++;
        fs.Seek(start, SeekOrigin.Begin);
        var buf = new byte[fs.Length - start];
        int n = fs.Read(buf, 0, buf.Length);
        return (utf16 ? Encoding.Unicode : Encoding.UTF8).GetString(buf, 0, n);
    }

    public long ChildSignature(int processId)
    {
        // Descendants of the installer: their ids and CPU time (in 0.5 s steps) make the signature.
        var children = Descendants(processId);
        if (children.Count == 0) return 0;
        long sig = 17;
        foreach (int id in children)
        {
            long cpu = 0;
            try { using var p = Process.GetProcessById(id); cpu = (long)(p.TotalProcessorTime.TotalMilliseconds / 500); }
            catch (Exception) { }
            sig = unchecked(sig * 31 + id * 7919L + cpu);
        }
        return sig == 0 ? 1 : sig;
    }

    public bool MsiBusy()
    {
        // msiexec holds this mutex for the length of an install transaction.
        if (!Mutex.TryOpenExisting(@"Global\_MSIExecute", out var m)) return false;
        m.Dispose();
        return true;
    }

    public bool RebootPending() => RebootPendingNow();

    /// <summary>True when Windows waits for a restart (servicing, Windows Update or pending file renames).</summary>
    public static bool RebootPendingNow()
    {
        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using (var k = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                if (k != null) return true;
            using (var k = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                if (k != null) return true;
            using (var k = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                if (k?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 }) return true;
        }
        catch (Exception ex) { Diag.Silent("InstallEnv.RebootPending", ex); }
        return false;
    }

    private static List<int> Descendants(int root)
    {
        var parentOf = new List<(int Id, int Parent)>();
        IntPtr snap = CreateToolhelp32Snapshot(0x2 /* TH32CS_SNAPPROCESS */, 0);
        if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return new List<int>();
        try
        {
            var e = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
            for (bool ok = Process32First(snap, ref e); ok; ok = Process32Next(snap, ref e))
                parentOf.Add(((int)e.th32ProcessID, (int)e.th32ParentProcessID));
        }
        finally { CloseHandle(snap); }
        var result = new List<int>();
        var frontier = new Queue<int>();
        frontier.Enqueue(root);
        while (frontier.Count > 0 && result.Count < 256)
        {
            int p = frontier.Dequeue();
            foreach (var (id, parent) in parentOf)
                if (parent == p && id != root && id != 0 && !result.Contains(id)) { result.Add(id); frontier.Enqueue(id); }
        }
        result.Sort();
        return result;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")]
    private static extern bool Process32First(IntPtr snapshot, ref PROCESSENTRY32 entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")]
    private static extern bool Process32Next(IntPtr snapshot, ref PROCESSENTRY32 entry);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
