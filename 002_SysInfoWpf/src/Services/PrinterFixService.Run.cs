using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>
/// Shared helpers of the printer fix service: running cmd / PowerShell with a time limit, WQL
/// quoting, the user's registry hive, and the repair steps the driver-install fix reuses.
/// </summary>
public static partial class PrinterFixService
{
    /// <summary>Full path of a program under System32 (never resolved through PATH).</summary>
    private static string SysExe(string relative)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), relative);

    /// <summary>A value for a single-quoted WQL string: backslash and quote escaped.</summary>
    private static string Wql(string? s) => (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>The last <paramref name="max"/> characters of a command's output, trimmed.</summary>
    private static string Tail(string? s, int max)
    {
        var t = (s ?? "").Trim();
        return t.Length <= max ? t : "…" + t[^max..];
    }

    /// <summary>Runs a cmd.exe line; (exit code, stdout, stderr). A timeout kills it and returns -1.</summary>
    private static Task<Tuple<int, string, string>> RunCmdAsync(string commandLine, int timeoutMs)
        => RunProcessAsync(SysExe("cmd.exe"), "/d /c \"" + commandLine + "\"", timeoutMs);

    /// <summary>Runs a PowerShell script (passed encoded, so no quoting reaches the command line).</summary>
    private static Task<Tuple<int, string, string>> RunPsAsync(string script, int timeoutMs)
        => RunProcessAsync(SysExe(@"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
            + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)), timeoutMs);

    private static async Task<Tuple<int, string, string>> RunProcessAsync(string exe, string args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            using var p = Process.Start(psi);
            if (p == null) return Tuple.Create(-1, "", L("Không chạy được ", "Could not run ") + Path.GetFileName(exe));
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            using var cts = new System.Threading.CancellationTokenSource(timeoutMs);
            try { await p.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                try { p.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                return Tuple.Create(-1, "", L("Quá thời gian chờ ", "Timed out after ") + (timeoutMs / 1000) + " s");
            }
            return Tuple.Create(p.ExitCode, await outTask.ConfigureAwait(false), await errTask.ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            Diag.Log("Printer", "Warn", "run " + Path.GetFileName(exe) + ": " + Diag.Reason(ex));
            return Tuple.Create(-1, "", ex.Message);
        }
    }

    /// <summary>
    /// SID of the signed-in console user when EVVOVO runs under another account (an elevated
    /// admin on a split-token box); null when it is the same account or cannot be told.
    /// </summary>
    private static string? OtherInteractiveUserSid()
    {
        try
        {
            string user = "";
            using (var s = Wmi.Searcher("SELECT UserName FROM Win32_ComputerSystem", 30))
            using (var res = s.Get())
                foreach (System.Management.ManagementObject o in res)
                    using (o) { user = o["UserName"] as string ?? ""; break; }
            if (user.Length == 0) return null;
            var sid = ((SecurityIdentifier)new NTAccount(user).Translate(typeof(SecurityIdentifier))).Value;
            var current = WindowsIdentity.GetCurrent().User?.Value ?? "";
            return PrinterFixAllPlan.PickUserHiveSid(current, sid);
        }
        catch (Exception ex) { Diag.Silent("Printer.InteractiveSid", ex); return null; }
    }

    /// <summary>
    /// A key of the signed-in user's hive: HKCU when EVVOVO runs as that user, else HKU\&lt;sid&gt;.
    /// Writable opens create the key; null when it cannot be opened.
    /// </summary>
    private static RegistryKey? OpenUserSubKey(string subKey, bool writable)
    {
        try
        {
            var other = OtherInteractiveUserSid();
            if (other == null)
                return writable ? Registry.CurrentUser.CreateSubKey(subKey, true) : Registry.CurrentUser.OpenSubKey(subKey, false);
            var path = other + "\\" + subKey;
            return writable ? Registry.Users.CreateSubKey(path, true) : Registry.Users.OpenSubKey(path, false);
        }
        catch (Exception ex) { Diag.Silent("Printer.UserKey", ex); return null; }
    }

    /// <summary>Turns the Windows print features back on (DISM); 3010 = done, restart pending.</summary>
    private static async Task<(bool, string)> EnablePrintFeaturesAsync()
    {
        var sb = new StringBuilder();
        bool all = true;
        foreach (var f in new[] { "Printing-Foundation-Features", "Printing-Foundation-InternetPrinting-Client" })
        {
            var (code, _, err) = await RunCmdAsync("dism /Online /Enable-Feature /FeatureName:" + f + " /All /NoRestart /Quiet", 300000);
            bool ok = code == 0 || code == 3010;
            all &= ok;
            if (sb.Length > 0) sb.AppendLine();
            sb.Append(ok ? "✓ " + L("Đã bật tính năng in ", "Print feature enabled: ") + f
                         : "✗ " + L("Không bật được ", "Could not enable ") + f + L(": mã ", ": code ") + code + (err.Length > 0 ? " " + Tail(err, 160) : ""));
        }
        return (all, sb.ToString());
    }

    /// <summary>
    /// Copies Windows' mscms.dll into every printer-driver folder (spool\drivers\&lt;arch&gt;\3) that lacks
    /// it, the 32-bit copy (SystemX86) into W32X86; a missing mscms.dll there makes vendor driver installs fail.
    /// </summary>
    private static (bool, string) CopyMscmsToDriverFolders()
    {
        var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var src = Path.Combine(sys, "mscms.dll");
        if (!File.Exists(src)) return (false, "✗ " + L("Không thấy mscms.dll trong System32.", "mscms.dll not found in System32."));
        int copied = 0; var failed = new StringBuilder();
        foreach (var arch in new[] { "x64", "W32X86", "arm64" })
        {
            var dir = Path.Combine(sys, "spool", "drivers", arch, "3");
            var dst = Path.Combine(dir, "mscms.dll");
            try
            {
                if (!Directory.Exists(dir) || File.Exists(dst)) continue;
                File.Copy(arch == "W32X86" ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "mscms.dll") : src, dst, false);
                copied++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Append(" " + arch + ": " + ex.Message);
            }
        }
        if (failed.Length > 0) return (false, "✗ " + L("Không chép được mscms.dll:", "Could not copy mscms.dll:") + failed);
        return (true, copied > 0
            ? "✓ " + L($"Đã chép mscms.dll vào {copied} thư mục driver", $"Copied mscms.dll into {copied} driver folders")
            : "✓ " + L("mscms.dll đã có trong các thư mục driver", "mscms.dll already present in the driver folders"));
    }
}
