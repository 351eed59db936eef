/*
 * Gathers startup entries that sit outside the usual Run keys and Startup folder into a read-only
 * text report. BuildReportAsync runs on the thread pool: it lists RunOnce registry values through
 * ReadRunOnce, then runs LogonTasksScript in PowerShell through RunPs and turns the JSON output
 * into display lines with ParseLogonTasks. A failed or timed-out script run yields null rather
 * than an empty list, so the report says "not verified" instead of "none". All text follows
 * LanguageManager.IsEnglish.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

// Lớp thứ năm cho màn Startup: mục khởi động nằm NGOÀI 4 nguồn chuẩn (HKCU/HKLM\...\Run,
// thư mục Startup) — RunOnce (chạy 1 lần ở lần đăng nhập tới) và tác vụ Task Scheduler chạy
// lúc đăng nhập/khởi động.
public static class StartupExtraService
{
    private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string RunOnceKey32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce";

    // Tác vụ có trigger đăng nhập/khởi động, trả về JSON; lỗi → exit 2.
    public const string LogonTasksScript =
@"$ErrorActionPreference='Stop'; try { $t = @(Get-ScheduledTask | Where-Object { @($_.Triggers | Where-Object { $_.CimClass.CimClassName -match 'Logon|Boot' }).Count -gt 0 } | ForEach-Object { [pscustomobject]@{ P = $_.TaskPath; N = $_.TaskName; S = ""$($_.State)""; E = (@($_.Actions | ForEach-Object { ""$($_.Execute) $($_.Arguments)"".Trim() }) -join '; ') } }); ConvertTo-Json -InputObject $t -Compress -Depth 3 } catch { exit 2 }";

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public static List<string> ReadRunOnce()
    {
        var lines = new List<string>();
        // A failure in one hive adds an error line instead of aborting, so the remaining hives are
        // still read.
        void Read(RegistryHive hive, string path, string label)
        {
            try
            {
                // Opening the 64-bit view reads the native keys even from a 32-bit process; the
                // WOW6432Node copy is read separately by the third call below.
                using var hiveKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var key = hiveKey.OpenSubKey(path);
                if (key == null) return;
                // An empty value name is the key's default value. DoNotExpandEnvironmentNames
                // keeps %VAR% text exactly as stored.
                foreach (string name in key.GetValueNames())
                    lines.Add($"{label} · {(name.Length == 0 ? "(Default)" : name)}: {key.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames)}");
            }
            catch (Exception ex) { lines.Add(L($"{label}: không đọc được ({ex.Message})", $"{label}: could not read ({ex.Message})")); }
        }
        Read(RegistryHive.CurrentUser, RunOnceKey, "HKCU");
        Read(RegistryHive.LocalMachine, RunOnceKey, "HKLM");
        Read(RegistryHive.LocalMachine, RunOnceKey32, "HKLM (32-bit)");
        return lines;
    }

    // Kết quả lệnh đọc tác vụ → danh sách dòng hiển thị; null = lỗi/hết giờ (KHÔNG báo "trống").
    // Hàm thuần để test: exit 0 + JSON (không có tác vụ → "[]") = trống; khác = lỗi/hết giờ.
    // Tác vụ \Microsoft\ xếp xuống cuối cho ít nhiễu.
    public static List<string>? ParseLogonTasks(int exitCode, string json)
    {
        // RunPs returns -1 on timeout or launch failure, and the script exits with 2 when it
        // throws.
        if (exitCode != 0 || string.IsNullOrWhiteSpace(json)) return null; // lỗi/hết giờ/không có dòng JSON = KHÔNG đoán "trống"
        try
        {
            // A JSON literal null deserializes to null and is treated as an empty list.
            var rows = JsonSerializer.Deserialize<List<TaskRow>>(json.Trim()) ?? new List<TaskRow>();
            return rows.Where(r => r != null)
                       .OrderBy(r => (r.P ?? "").StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                       .ThenBy(r => r.P).ThenBy(r => r.N)
                       .Select(r => $"[{r.S}] {r.P}{r.N}" + (string.IsNullOrWhiteSpace(r.E) ? "" : "  →  " + r.E))
                       .ToList();
        }
        catch { return null; }
    }

    public static Task<string> BuildReportAsync() => Task.Run(() =>
    {
        var sb = new StringBuilder();
        sb.AppendLine(L("RunOnce (chạy 1 lần ở lần đăng nhập tới):", "RunOnce (runs once at the next sign-in):"));
        var once = ReadRunOnce();
        if (once.Count == 0) sb.AppendLine(L("  (trống)", "  (empty)"));
        foreach (string l in once) sb.AppendLine("  " + l);
        sb.AppendLine();
        sb.AppendLine(L("Tác vụ Task Scheduler chạy lúc đăng nhập / khởi động:", "Task Scheduler tasks that run at sign-in / startup:"));
        string out_;
        // The script gets 30 seconds; a timeout gives exit code -1 and therefore the "not
        // verified" line.
        var rows = ParseLogonTasks(RunPs(LogonTasksScript, 30000, out out_), out_);
        if (rows == null) sb.AppendLine(L("  ? Không đọc được danh sách tác vụ (lỗi hoặc hết giờ) — chưa xác minh.", "  ? Could not read the task list (error or timeout) — not verified."));
        else if (rows.Count == 0) sb.AppendLine(L("  (không có)", "  (none)"));
        else
        {
            // At most 80 tasks are listed. With 95 rows, 80 lines are printed, followed by "...
            // and 15 more tasks".
            foreach (string l in rows.Take(80)) sb.AppendLine("  " + l);
            if (rows.Count > 80) sb.AppendLine(L($"  ... và {rows.Count - 80} tác vụ khác", $"  ... and {rows.Count - 80} more tasks"));
        }
        sb.AppendLine();
        sb.AppendLine(L("Chỉ xem — muốn đổi, dùng Task Scheduler (taskschd.msc) hoặc Registry Editor.",
                        "View only — to change these, use Task Scheduler (taskschd.msc) or Registry Editor."));
        return sb.ToString().TrimEnd();
    });

    private static int RunPs(string script, int timeoutMs, out string output)
    {
        output = "";
        try
        {
            string psExe = System.IO.Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces. This lets the script's quotes pass without command-line escaping.
            var psi = new ProcessStartInfo(psExe,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            using var p = Process.Start(psi)!;
            // Both pipes start draining before the wait, so a full output buffer cannot stall the
            // child process until the timeout.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync(); // đọc luôn để không treo buffer
            if (!p.WaitForExit(timeoutMs))
            {
                // Kill(true) also ends any child processes of PowerShell.
                try { p.Kill(true); } catch { }
                return -1;
            }
            // Only stdout is returned. The stderr text is read but discarded.
            output = outTask.Result;
            return p.ExitCode;
        }
        catch { return -1; }
    }

    /// <summary>
    /// The property names match the keys the script emits: task path, task name, state, and actions
    /// joined by "; ".
    /// </summary>
    private sealed class TaskRow
    {
        public string? P { get; set; }
        public string? N { get; set; }
        public string? S { get; set; }
        public string? E { get; set; }
    }
}
