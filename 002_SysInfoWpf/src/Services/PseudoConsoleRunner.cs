/*
 * Starts a program with its arguments attached to a Windows pseudo-console and waits for it to
 * finish. The pseudo-console is built first over two anonymous pipes. The child is then created
 * suspended, placed in an installer job when one can be made, and resumed. A background thread
 * decodes the output as UTF-8, keeps up to 512K characters, and passes each chunk to the caller's
 * callback. Meanwhile the calling thread polls for exit, timeout or cancellation. Afterwards the
 * pseudo-console is closed so the reader drains, and the ANSI-stripped text is returned along with
 * the job if it still holds live processes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SysInfoWpf.Services;

/// <summary>Runs winget on a real pseudo-console so the installer writes its progress as it
/// works, which <see cref="WingetProgressParser"/> turns into a live bar. winget detects
/// NON-tty output and buffers it until completion, so a plain pipe shows no progress.
///
/// The child runs inside an installer Job; the pseudo-console is closed and leftover children
/// are handed back to the caller in the <see cref="ProcResult"/>.</summary>
internal static class PseudoConsoleRunner
{
    /// <summary>
    /// Reported as ExitCode when the caller cancels, and also passed to TerminateProcess in
    /// KillTree, so a cancelled run reads the same either way.
    /// </summary>
    public const int CancelledExitCode = 1223;
    /// <summary>
    /// Passed to CreateProcessW together with CREATE_SUSPENDED. The first makes it read
    /// lpAttributeList from the STARTUPINFOEX. The second keeps the main thread from running until
    /// ResumeThread.
    /// </summary>
    private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    private const uint CREATE_SUSPENDED = 0x00000004;
    /// <summary>
    /// Set while all three std handles stay zero, so the child's standard handles are not taken
    /// from this process and its I/O goes through the pseudo-console.
    /// </summary>
    private const int STARTF_USESTDHANDLES = 0x00000100;
    private const int PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

    // The pseudo-console is created before the child, and the child is created suspended, so it
    // does not execute a single instruction until after create+attach+resume.
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe,
                                          IntPtr lpPipeAttributes, int nSize);

    /// <summary>
    /// Returns an HRESULT rather than a BOOL; zero means success, and any other value is formatted
    /// as hex in the NotStarted reason.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(COORD size, SafeFileHandle hInput, SafeFileHandle hOutput,
                                                  uint dwFlags, out IntPtr phPC);

    /// <summary>
    /// Called once after the wait and again in finally only if hPC is still non-zero, so the handle
    /// is never closed twice.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr hPC);

    // SetLastError so a failure returns the REAL Win32 code. Marshal.GetLastWin32Error() must be
    // read right after the P/Invoke, before anything else can overwrite it.
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList,
                                                                 int dwAttributeCount, int dwFlags,
                                                                 ref IntPtr lpSize);

    /// <summary>
    /// For the pseudo-console attribute, lpValue is the console handle itself rather than a pointer
    /// to it, and cbSize is the pointer size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr lpAttributeList, uint dwFlags,
                                                         IntPtr attribute, IntPtr lpValue,
                                                         IntPtr cbSize, IntPtr lpPreviousValue,
                                                         IntPtr lpReturnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string? lpApplicationName, StringBuilder lpCommandLine,
                                              IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
                                              bool bInheritHandles, uint dwCreationFlags,
                                              IntPtr lpEnvironment, string? lpCurrentDirectory,
                                              ref STARTUPINFOEX lpStartupInfo,
                                              out PROCESS_INFORMATION lpProcessInformation);

    /// <summary>
    /// A return of zero means the process handle is signalled, i.e. the process has exited.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

    [DllImport("kernel32.dll")]
    private static extern uint ResumeThread(IntPtr hThread);

    /// <summary>
    /// X is the column count and Y the row count of the console buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct COORD { public short X; public short Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// Field order and CharSet must match the Win32 layout exactly, or CreateProcessW reads the
    /// attribute list from the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct STARTUPINFOEX
    {
        public STARTUPINFO StartupInfo;
        public IntPtr lpAttributeList;
    }

    /// <param name="onOutput">Called on a background thread with each decoded chunk; the
    /// caller marshals to the UI thread itself.</param>
    public static ProcResult Run(string file, IReadOnlyList<string> args, int timeoutMs,
                                 Action<string>? onOutput, CancellationToken ct = default)
    {
        // Every handle starts empty so that finally can release exactly the ones that were
        // created, whichever step failed.
        IntPtr hPC = IntPtr.Zero, attrList = IntPtr.Zero;
        SafeFileHandle? inRead = null, inWrite = null, outRead = null, outWrite = null;
        var pi = new PROCESS_INFORMATION();
        var all = new StringBuilder();
        Thread? reader = null;
        InstallerProcessTree? jobTree = null;

        try
        {
            // The input pipe's read end and the output pipe's write end go to the pseudo-console.
            // inWrite is kept open but nothing here writes to it, and outRead is what the reader
            // thread drains.
            if (!CreatePipe(out inRead,  out inWrite,  IntPtr.Zero, 0) ||
                !CreatePipe(out outRead, out outWrite, IntPtr.Zero, 0))
                return ProcResult.NotStarted("CreatePipe " + Marshal.GetLastWin32Error());

            // The captured output is stripped of colour before it is returned.
            int hr = CreatePseudoConsole(new COORD { X = 160, Y = 40 }, inRead, outWrite, 0, out hPC);
            // On failure the pipes are released by finally.
            if (hr != 0) return ProcResult.NotStarted("CreatePseudoConsole 0x" + hr.ToString("X8"));

            // The pseudo-console holds its own references to the child's pipe ends; close ours.
            inRead.Dispose();
            outWrite.Dispose();

            IntPtr size = IntPtr.Zero;
            // The first call passes no buffer and only fills in the required size. Its failure is
            // expected, so the return value is ignored.
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            attrList = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(attrList, 1, 0, ref size) ||
                !UpdateProcThreadAttribute(attrList, 0, (IntPtr)PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE,
                                           hPC, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                return ProcResult.NotStarted("ProcThreadAttribute " + Marshal.GetLastWin32Error());

            var si = new STARTUPINFOEX();
            // cb is the size of the extended struct, which together with
            // EXTENDED_STARTUPINFO_PRESENT tells CreateProcessW that lpAttributeList is there.
            si.StartupInfo.cb = Marshal.SizeOf<STARTUPINFOEX>();
            si.StartupInfo.dwFlags = STARTF_USESTDHANDLES;
            si.lpAttributeList = attrList;

            // Builds one command line. For example, file C:\Program Files\x.exe with args install
            // and a b gives "C:\Program Files\x.exe" install "a b".
            string joined = Quote(file) + string.Concat(args.Select(arg => " " + Quote(arg)));

            // Create the installer Job BEFORE the child is launched, so it can be assigned while
            // the child is still suspended.
            jobTree = InstallerProcessTree.TryCreate();

            // Handles are not inherited; the child reaches its I/O only through the pseudo-console
            // attribute.
            if (!CreateProcessW(null, new StringBuilder(joined), IntPtr.Zero, IntPtr.Zero, false,
                                EXTENDED_STARTUPINFO_PRESENT | CREATE_SUSPENDED,
                                IntPtr.Zero, null, ref si, out pi))
                return ProcResult.NotStarted(new Win32Exception(Marshal.GetLastWin32Error()).Message);

            // If assignment fails, the job is discarded and the child runs outside any job.
            // Leftover can then never be reported for this run.
            if (jobTree is not null && !jobTree.Assign(pi.hProcess)) { jobTree.Dispose(); jobTree = null; }
            // The resume happens only after assignment, so nothing the child does runs before it
            // belongs to the job.
            ResumeThread(pi.hThread);

            // Background reader: never block the UI thread and never block the writer.
            var stream = new FileStream(outRead, FileAccess.Read, 4096, false);
            reader = new Thread(() =>
            {
                // The decoder keeps state across reads, so a UTF-8 sequence split between two
                // 4096-byte reads still decodes. 8192 chars is more than 4096 bytes can ever
                // yield.
                var decoder = Encoding.UTF8.GetDecoder();
                var buf = new byte[4096];
                var chars = new char[8192];
                try
                {
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        int c = decoder.GetChars(buf, 0, n, chars, 0);
                        // Zero characters happen when a read ends partway through a multi-byte
                        // sequence; the rest arrives with the next read.
                        if (c == 0) continue;
                        var text = new string(chars, 0, c);
                        // The cap is checked before appending, so the buffer can pass 512K by at
                        // most one chunk. After that, text is dropped from the result but still
                        // sent to onOutput.
                        lock (all) { if (all.Length < 512 * 1024) all.Append(text); }
                        // A throwing callback is recorded and swallowed so the loop keeps draining
                        // the pipe.
                        try { onOutput?.Invoke(text); } catch (Exception ex) { Diag.Silent("PseudoConsole.onOutput", ex); }
                    }
                }
                catch (IOException) { }            // pseudoconsole closed under us — expected
                catch (ObjectDisposedException) { }
                finally { stream.Dispose(); }      // we own outRead's file stream; nothing else closes it
            }) { IsBackground = true, Name = "EVVOVO ConPTY reader" };
            reader.Start();

            // A negative timeout clamps to zero, giving a single zero-length wait and then a
            // timeout. With timeoutMs 1000, the loop makes about four 250 ms waits.
            long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
            bool finished = false, cancelled = false;
            long remaining;
            do
            {
                remaining = deadline - Environment.TickCount64;
                // Waiting in slices of at most 250 ms lets a cancellation be noticed within about
                // a quarter second.
                if (WaitForSingleObject(pi.hProcess, (uint)Math.Clamp(remaining, 0, 250)) == 0)
                    { finished = true; break; }
                if (ct.IsCancellationRequested) { cancelled = true; break; }
            } while (remaining > 0);

            int code = -1;
            // The exit code is read only for a finished process. Otherwise code stays -1 for a
            // timeout or becomes CancelledExitCode below.
            if (finished && GetExitCodeProcess(pi.hProcess, out uint raw)) code = (int)raw;

            if (!finished)
            {
                KillTree(pi.dwProcessId, pi.hProcess);
                // A cancel reports its own exit code rather than -1.
                if (cancelled) code = CancelledExitCode;
            }

            // Close the pseudoconsole so the master end hits EOF and the reader drains and stops.
            ClosePseudoConsole(hPC); hPC = IntPtr.Zero;
            // The join is bounded at three seconds. If the reader is still running, this returns
            // anyway, and the reader keeps ownership of its stream.
            reader.Join(3000);

            string captured;
            // The lock is still needed because a reader that outlived the join may still be
            // appending.
            lock (all) captured = WingetProgressParser.StripAnsi(all.ToString());

            InstallerProcessTree? leftover = null;
            // Only when the main process exited but the job still has live processes is the job
            // handed to the caller. Nulling jobTree keeps finally from disposing it.
            if (finished && jobTree is not null && jobTree.AliveCount() > 0) { leftover = jobTree; jobTree = null; }
            return new ProcResult
            {
                Started = true,
                TimedOut = !finished && !cancelled,
                ExitCode = code,
                Out = captured,
                Err = cancelled ? "cancelled" : "",
                Leftover = leftover,
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only these missing-API errors become NotStarted; any other exception propagates
            // after finally runs.
            return ProcResult.NotStarted(ex.Message);
        }
        finally
        {
            jobTree?.Dispose();
            if (hPC != IntPtr.Zero) ClosePseudoConsole(hPC);
            if (attrList != IntPtr.Zero) { DeleteProcThreadAttributeList(attrList); Marshal.FreeHGlobal(attrList); }
            if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
            if (pi.hThread  != IntPtr.Zero) CloseHandle(pi.hThread);
            // inRead and outWrite were already disposed on the success path, and disposing a
            // SafeHandle again has no effect.
            inWrite?.Dispose(); inRead?.Dispose(); outWrite?.Dispose();
            // Once a reader thread exists, its FileStream owns outRead, so it is disposed here
            // only when no reader was created.
            if (reader is null) outRead?.Dispose();
        }
    }

    /// <summary>
    /// First tries the managed whole-tree kill, then terminates the main process by handle, and
    /// waits up to two seconds to log whether it actually exited.
    /// </summary>
    private static void KillTree(int pid, IntPtr hProcess)
    {
        try { using var p = Process.GetProcessById(pid); p.Kill(entireProcessTree: true); }
        catch (Exception ex) { Diag.Silent("PseudoConsole.KillTree", ex); }
        TerminateProcess(hProcess, CancelledExitCode);
        bool reaped = WaitForSingleObject(hProcess, 2000) == 0;
        Diag.Log("PseudoConsole", "Warn",
            (reaped ? "da diet" : "KHONG diet duoc") + " cay tien trinh pid " + pid + " (het gio / huy)");
    }

    /// <summary>CommandLineToArgvW-compatible quoting.</summary>
    internal static string Quote(string arg)
    {
        // Null is treated as empty, and an empty string falls through to the quoting path and
        // becomes "" so it still counts as an argument.
        arg ??= "";
        // An argument with no space, tab or double quote passes through unchanged.
        if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in arg)
        {
            // Backslashes are only counted here, because how they must be written depends on what
            // follows them.
            if (c == '\\') { backslashes++; continue; }
            // Before a quote, the counted backslashes are doubled and one more escapes the quote,
            // so a\"b becomes a\\\"b.
            if (c == '"') { sb.Append('\\', backslashes * 2 + 1).Append('"'); backslashes = 0; continue; }
            sb.Append('\\', backslashes).Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote. For example,
        // C:\my dir\ becomes "C:\my dir\\".
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
