using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>Doc stdout/stderr cua tien trinh con + encoding OEM (cho cmd/findstr)</summary>
internal static class ProcUtil
{
    [DllImport("kernel32.dll")] private static extern uint GetOEMCP();

    /// <summary>Encoding OEM cua Windows (vd cp1258/cp850) — cmd/findstr in ra ANSI nay</summary>
    public static Encoding OemEncoding()
    {
        // If the OEM code page isn't available through Encoding.GetEncoding, output is decoded as
        // UTF-8 instead.
        try { return Encoding.GetEncoding((int)GetOEMCP()); }
        catch (Exception) { return Encoding.UTF8; }
    }

    /// <summary>Doc song song stdout+stderr, cho exit voi timeout (kill-tree neu qua han).
    /// Tra ve stdout (text); stderr vao tham so <paramref name="stderr"/></summary>
    public static string Read(Process p, int timeoutMs, out string stderr)
    {
        stderr = "";
        // bat dong bo can StartInfo.RedirectStandardOutput/Error = true (kiem qua start)
        var tOut = p.StartInfo.RedirectStandardOutput ? p.StandardOutput.ReadToEndAsync() : null;
        var tErr = p.StartInfo.RedirectStandardError ? p.StandardError.ReadToEndAsync() : null;
        if (!p.WaitForExit(timeoutMs))
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            try { p.WaitForExit(2000); } catch { }
        }
        string o = "";
        // Reader waits are bounded: output not finished within 3 s for stdout or 1 s for stderr
        // comes back empty.
        try { if (tOut != null && tOut.Wait(3000)) o = tOut.Result ?? ""; } catch { }
        try { if (tErr != null && tErr.Wait(1000)) stderr = tErr.Result ?? ""; } catch { }
        return o;
    }
}
