/*
 * Runs PowerShell scripts through one long-lived powershell.exe that reads commands from standard
 * input, shared by all callers under one lock. TryRun base64-encodes each script and wraps it so
 * its output, error message and exit code come back on a single marker line, then reads stdout
 * until that line appears. A dead or failing process is killed and restarted, at most twice per
 * call.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace SysInfoWpf.Services.Partition;

// Một tiến trình PowerShell dùng chung (cho mọi người gọi, kể cả app)
internal static class PsSession
{
    static readonly object Gate = new();
    static Process _p;
    /// <summary>
    /// Set once starting the process throws; after that Ensure never tries again.
    /// </summary>
    static bool _broken;

    static bool Ensure()
    {
        if (_p != null && !_p.HasExited) return true;
        if (_broken) return false;
        try
        {
            _p = Process.Start(new ProcessStartInfo(
                "powershell.exe", "-NoProfile -NonInteractive -NoLogo -ExecutionPolicy Bypass -Command -")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            });
            // Stderr is read asynchronously and discarded so the redirected error pipe is drained;
            // script errors reach the caller through the wrapper instead.
            _p.ErrorDataReceived += (_, _) => { };
            _p.BeginErrorReadLine();
            // Makes console output UTF-8 to match StandardOutputEncoding, and hides progress
            // records.
            _p.StandardInput.WriteLine("[Console]::OutputEncoding=[Text.Encoding]::UTF8; $ProgressPreference='SilentlyContinue'");
            return true;
        }
        catch (Exception) { _broken = true; _p = null; return false; }
    }

    static void Kill()
    {
        try { _p?.Kill(); } catch (Exception ex) { Diag.Silent("DiskPartitionManagerService.Catch", ex); }
        try { _p?.Dispose(); } catch (Exception ex) { Diag.Silent("DiskPartitionManagerService.Catch", ex); }
        _p = null;
    }

    // Trả (exitCode, stdout, stderr) hoặc null nếu hỏng.
    public static (int code, string stdout, string stderr)? TryRun(string script, int timeoutMs)
    {
        lock (Gate)
        {
            // A failed write or a stream that closes before the marker kills the process and tries
            // again with a fresh one; a second such failure falls through to null.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (!Ensure()) return null;
                // Base64 carries any quotes or newlines in the script inside one input line.
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(script));
                // Pipeline results become strings joined by LF; a terminating error sets code 3.
                // Both texts are base64-encoded so a '|' inside them cannot break the split below.
                string wrapper =
                    "& { $ErrorActionPreference='Stop'; $__c=0; $__e=''; $__o=''; " +
                    "try { $__o = ((iex ([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + b64 + "'))))" +
                    " | ForEach-Object { [string]$_ }) -join [char]10 } catch { $__c=3; $__e=$_.Exception.Message }; " +
                    "[Console]::Out.WriteLine('__EVVOVO__' + " +
                    "[Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$__o)) + '|' + " +
                    "[Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$__e)) + '|' + $__c); [Console]::Out.Flush() }";
                try { _p.StandardInput.WriteLine(wrapper); _p.StandardInput.Flush(); }
                catch (Exception) { Kill(); continue; }

                var proc = _p!;
                var read = Task.Run(() =>
                {
                    string l;
                    while ((l = proc.StandardOutput.ReadLine()) != null)
                        if (l.StartsWith("__EVVOVO__", StringComparison.Ordinal)) return l;
                    return null;
                });
                // A negative timeout waits forever; a timeout kills the process and returns -1
                // with no retry.
                if (!(timeoutMs < 0 ? read.Wait(-1) : read.Wait(timeoutMs)))
                {
                    Kill(); return (-1, "", "Quá thời gian chờ Windows trả lời");
                }
                string line = read.Result;
                if (line == null) { Kill(); continue; }
                var parts = line.Substring("__EVVOVO__".Length).Split('|');
                if (parts.Length < 3) { Kill(); return null; }
                string o = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])).Trim();
                string e = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])).Trim();
                // An unparsable code stays 0.
                int.TryParse(parts[2].Trim(), out int code);
                return (code, o, e);
            }
            return null;
        }
    }
}
