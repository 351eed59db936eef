using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>
/// Tính năng Windows (optional features) qua DISM/WMI, khởi động dịch vụ qua registry/sc.exe.
/// </summary>
public static class WindowsComponentService
{
    /// <summary>
    /// These timeouts apply to each DISM run separately.
    /// </summary>
    public const int QueryTimeoutMs = 120_000;
    /// <summary>Enable/Disable feature bằng DISM có thể rất lâu.</summary>
    public const int SetTimeoutMs = 1_200_000;
    const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

    public enum FeatureState
    {
        Unknown,
        Enabled,
        Disabled,
        EnablePending,
        DisablePending,
        Absent
    }

    /// <summary>
    /// The unchecked cast is needed because this HRESULT is above int.MaxValue. DISM reports it as
    /// its exit code.
    /// </summary>
    public const int DismFeatureUnknown = unchecked((int)0x800F080C);   // feature name không tồn tại trong image

    /// <summary>
    /// Keys are case-insensitive. Each entry stores the UTC time it was written, for the TTL check.
    /// </summary>
    static readonly ConcurrentDictionary<string, (FeatureState State, DateTime Utc)> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    public static bool TryCached(string name, out FeatureState s)
    {
        // An expired entry, or an Unknown one, counts as a miss.
        if (_cache.TryGetValue(name, out var e) && DateTime.UtcNow - e.Utc < CacheTtl && e.State != FeatureState.Unknown)
        { s = e.State; return true; }
        s = FeatureState.Unknown;
        return false;
    }

    public static void Forget(string name) => _cache.TryRemove(name, out _);

    /// <summary>Tham số DISM đọc 1 feature; /English để marker "State :" không phụ thuộc ngôn ngữ.</summary>
    public static string DismQueryArgs(string name)
    {
        if (!ValidName(name)) throw new ArgumentException("feature name", nameof(name));
        return "/Online /English /Get-FeatureInfo /FeatureName:" + name;
    }

    /// <summary>Đọc 1 lượt: elevated dùng DISM /Get-FeatureInfo; không admin dùng WMI Win32_OptionalFeature.
    /// Cache TTL 5 phút. Lỗi → không ghi cache; Unknown không được cache.</summary>
    public static void WarmFeatures(IEnumerable<string> names)
    {
        // Null is treated as empty, and names that differ only in case collapse to one. Invalid
        // names are dropped silently, so ReadFeature on them ends in InvalidOperationException.
        var list = (names ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).Where(ValidName).ToList();
        if (list.Count == 0) return;
        Dictionary<string, FeatureState> states;
        try
        {
            // One failure, such as a DISM timeout, discards the whole batch and leaves the cache
            // as it was.
            states = ElevationService.IsElevated ? QueryDism(list) : QueryWmi(list);
        }
        catch (Exception ex) { Diag.Silent("Components.Warm", ex); return; }
        var now = DateTime.UtcNow;
        foreach (string name in list)
        {
            // A name with no result or an Unknown result keeps its previous cache entry.
            if (states.TryGetValue(name, out FeatureState state) && state != FeatureState.Unknown)
                _cache[name] = (state, now);
        }
    }

    public static FeatureState ReadFeature(string name)
    {
        if (TryCached(name, out FeatureState hit)) return hit;
        // WarmFeatures swallows errors, so the second cache lookup is the only test of success.
        WarmFeatures(new[] { name });
        if (TryCached(name, out FeatureState fresh)) return fresh;
        throw new InvalidOperationException(L("không đọc được tính năng Windows " + name, "could not read Windows feature " + name));
    }

    /// <summary>
    /// Bật/tắt feature bằng DISM /NoRestart; exit 0 hoặc 3010 (cần khởi động lại) là thành công.
    /// </summary>
    public static void SetFeature(string name, bool enable)
    {
        // The entry is dropped before and after the run. A read made while DISM runs could cache
        // the old state.
        Forget(name);
        var (code, output, timedOut) = RunDism(DismSetArgs(name, enable), SetTimeoutMs);
        Forget(name);
        string tail = DismTail(output);
        Diag.Log("Components", "Info", $"{(enable ? "Enable" : "Disable")} {name} -> {code}: {tail}");
        // The timeout is checked before the exit code, because the code is -1 in that case.
        if (timedOut) throw new TimeoutException(L("DISM quá thời gian chờ", "DISM timed out"));
        if (!DismSetOk(code))
            throw new InvalidOperationException($"DISM 0x{code:X8}: {tail}");
    }

    /// <summary>/Online /Get-FeatureInfo mỗi feature = 1 lần chạy DISM.</summary>
    static Dictionary<string, FeatureState> QueryDism(List<string> names)
    {
        var result = new Dictionary<string, FeatureState>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in names)
        {
            var (code, output, timedOut) = RunDism(DismQueryArgs(name), QueryTimeoutMs);
            // A timeout aborts every remaining name. Other failing exit codes map to a state per
            // feature.
            if (timedOut) throw new TimeoutException("dism /Get-FeatureInfo");
            result[name] = ParseDismFeatureInfo(code, output);
        }
        return result;
    }

    static Dictionary<string, FeatureState> QueryWmi(List<string> names)
    {
        var result = new Dictionary<string, FeatureState>(StringComparer.OrdinalIgnoreCase);
        // Names reach this point only after ValidName, so they cannot contain a quote that would
        // break the WQL string.
        string condition = string.Join(" OR ", names.Select(n => "Name='" + n + "'"));
        using var searcher = new ManagementObjectSearcher("root\\CIMV2",
            "SELECT Name, InstallState FROM Win32_OptionalFeature WHERE " + condition);
        foreach (ManagementObject row in searcher.Get())
        {
            using (row)
                result[(string)row["Name"]] = ParseState(Convert.ToString(row["InstallState"], System.Globalization.CultureInfo.InvariantCulture));
        }
        foreach (string name in names)
            if (!result.ContainsKey(name)) result[name] = FeatureState.Absent;   // không có row = image không chứa
        return result;
    }

    /// <summary>
    /// Chạy dism.exe (System32), đọc stdout (OEM) + stderr. Quá timeout → Kill(entireProcessTree), TimedOut=true.
    /// Không khởi động được → Code -2.
    /// </summary>
    static (int Code, string Output, bool TimedOut) RunDism(string args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dism.exe"), args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = ProcUtil.OemEncoding(),
            };
            using var p = Process.Start(psi);
            // -2 means the process did not start, and -1 means it timed out.
            if (p is null) return (-2, "", false);
            var stdout = p.StandardOutput.ReadToEndAsync();   // read stdout/stderr FIRST no matter what
            var stderr = p.StandardError.ReadToEndAsync();    // → no deadlock with full pipe
            // On timeout any partial output is discarded.
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(entireProcessTree: true); } catch (Exception ex) { Diag.Silent("Components.Dism.kill", ex); }
                return (-1, "", true);
            }
            // After exit, the read tasks get a short grace period. If they are still unfinished,
            // their text is treated as empty.
            string output = (stdout.Wait(3000) ? stdout.Result : "") ?? "";
            string errors = (stderr.Wait(1000) ? stderr.Result : "") ?? "";
            return (p.ExitCode, output + (string.IsNullOrWhiteSpace(errors) ? "" : "\n" + errors), false);
        }
        catch (Exception ex) { Diag.Silent("Components.Dism", ex); return (-2, ex.Message, false); }
    }

    /// <summary>Đọc kiểu khởi động dịch vụ từ registry 64-bit (tránh `sc qc` phụ thuộc ngôn ngữ).</summary>
    public static string? ReadServiceStart(string name)
    {
        if (!ValidName(name)) return null;
        // The 64-bit view is opened explicitly, whatever the process bitness.
        using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var sub = hk.OpenSubKey(ServicesKey + name);
        // Start is a DWORD. The uint cast prints it unsigned. A missing key or a non-int value
        // gives null.
        return sub?.GetValue("Start") is int start ? ((uint)start).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    /// <summary>2..4 → kiểu khởi động dịch vụ Windows (sc.exe config ... start=).</summary>
    public static string? ScStartWord(string start) => start switch
    {
        "2" => "auto",
        "3" => "demand",
        "4" => "disabled",
        _ => null,
    };

    /// <summary>Ghi khởi động dịch vụ (phải elevated). start=disabled đồng thời dừng dịch vụ.</summary>
    public static void SetServiceStart(string name, string start)
    {
        string? word = ScStartWord(start);
        // Only 2, 3 and 4 are accepted, so other start values such as 0 and 1 are rejected here.
        if (!ValidName(name) || word is null) throw new ArgumentException(L("kiểu khởi động không hỗ trợ", "unsupported start type"));
        var (code, output) = RunSc("config \"" + name + "\" start= " + word);
        if (code != 0) throw new InvalidOperationException($"sc.exe config {name}: {code} {output.Trim()}");
        // The stop result is ignored, because the start type is already written.
        if (start == "4") RunSc("stop \"" + name + "\"");
    }

    /// <summary>Chạy sc.exe với timeout 30 s; chưa thoát → Code -1.</summary>
    static (int Code, string Output) RunSc(string args)
    {
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"), args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            if (p is null) return (-2, "");
            string output = ProcUtil.Read(p, 30000, out string err);
            // A process still running after 30 s yields -1, and stderr is dropped.
            return p.HasExited ? (p.ExitCode, output + err) : (-1, output);
        }
        catch (Exception ex) { Diag.Silent("Components.Sc", ex); return (-2, ex.Message); }
    }

    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Chuỗi trạng thái DISM hoặc InstallState WMI (1/2/3) → FeatureState.</summary>
    public static FeatureState ParseState(string s)
    {
        s = (s ?? "").Trim();
        // An empty value counts as Absent. 1, 2 and 3 are the WMI InstallState codes.
        if (s.Length == 0 || s.Equals("Absent", StringComparison.OrdinalIgnoreCase) || s == "3") return FeatureState.Absent;
        if (s.Equals("Enabled", StringComparison.OrdinalIgnoreCase) || s == "1") return FeatureState.Enabled;
        if (s.Equals("EnablePending", StringComparison.OrdinalIgnoreCase)) return FeatureState.EnablePending;
        if (s.Equals("DisablePending", StringComparison.OrdinalIgnoreCase)) return FeatureState.DisablePending;
        // StartsWith also maps longer values that begin with "Disabled".
        if (s.StartsWith("Disabled", StringComparison.OrdinalIgnoreCase) || s == "2") return FeatureState.Disabled;
        return FeatureState.Unknown;
    }

    /// <summary>Trạng thái → giá trị: pending tính theo trạng thái đích.</summary>
    public static string? ToValue(FeatureState s) => s switch
    {
        FeatureState.Enabled or FeatureState.EnablePending => "1",
        FeatureState.Disabled or FeatureState.DisablePending => "0",
        _ => null
    };

    /// <summary>Dạng "Name=State" mỗi dòng; giá trị bắt đầu bằng "Error" → Unknown.</summary>
    public static Dictionary<string, FeatureState> ParseQueryOutput(string output)
    {
        var result = new Dictionary<string, FeatureState>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in (output ?? "").Split('\n'))
        {
            string t = line.Trim();
            int eq = t.IndexOf('=');
            // This skips lines without '=' and lines that begin with '='.
            if (eq <= 0) continue;
            string name = t[..eq].Trim(), val = t[(eq + 1)..].Trim();
            // A later duplicate name overwrites an earlier one.
            result[name] = val.StartsWith("Error", StringComparison.OrdinalIgnoreCase) ? FeatureState.Unknown : ParseState(val);
        }
        return result;
    }

    public static bool ValidName(string name)
        => !string.IsNullOrEmpty(name) && name.Length <= 128 && name.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_');

    /// <summary>/Online /English /NoRestart /Enable-Feature|/Disable-Feature /FeatureName:X</summary>
    public static string DismSetArgs(string name, bool enable)
    {
        if (!ValidName(name)) throw new ArgumentException("feature name", nameof(name));
        return "/Online /English /NoRestart /" + (enable ? "Enable" : "Disable") + "-Feature /FeatureName:" + name;
    }

    public static bool DismSetOk(int exitCode) => exitCode is 0 or 3010;

    /// <summary>Kết quả DISM /Get-FeatureInfo: 0x800F080C = feature không có trong image → Absent;
    /// exit khác 0 → Unknown; ngược lại đọc dòng "State : ..."; không tìm thấy → Unknown.</summary>
    public static FeatureState ParseDismFeatureInfo(int exitCode, string output)
    {
        if (exitCode == DismFeatureUnknown) return FeatureState.Absent;
        if (exitCode != 0) return FeatureState.Unknown;
        foreach (string line in (output ?? "").Split('\n'))
        {
            string t = line.Trim();
            if (t.StartsWith("State", StringComparison.OrdinalIgnoreCase))
            {
                int colon = t.IndexOf(':');
                // The label before the colon must be exactly "State", so other labels that start
                // with "State" are skipped.
                if (colon >= 0 && t[..colon].Trim().Length == 5)
                {
                    // Spaces are removed, so "Enable Pending" reads as "EnablePending".
                    string value = t[(colon + 1)..].Replace(" ", "");
                    var state = ParseState(value);
                    // An empty value after the colon gives Unknown rather than Absent.
                    if (state != FeatureState.Absent || value.Length != 0) return state;
                    return FeatureState.Unknown;
                }
            }
        }
        return FeatureState.Unknown;
    }

    /// <summary>3 dòng cuối không rỗng của output (bỏ dòng bắt đầu bằng "["), tối đa 300 ký tự.</summary>
    public static string DismTail(string output)
    {
        // Lines starting with "[" are skipped.
        var lines = (output ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("[", StringComparison.Ordinal)).ToList();
        string tail = string.Join(" ", lines.Skip(Math.Max(0, lines.Count - 3)));
        // Only the last 300 characters are kept, the end of the output.
        return tail.Length > 300 ? tail[^300..] : tail;
    }
}
