using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SysInfoWpf.Services;

/// <summary>
/// Cài đặt của app trong settings.ini (%APPDATA%\SysInfo, cạnh prefs.json): mỗi dòng "Khoá=giá trị".
/// Khoá vắng mặt thì dùng mặc định. Mỗi lần đổi được ghi ngay (ghi tệp tạm rồi thay), sau đó phát
/// Saved và Changed. The key names are those PrefsMigrations.IniMap bridges into the prefs store.
/// </summary>
public static partial class AppSettings
{
    private static readonly object _lock = new();
    private static Dictionary<string, string>? _values;
    /// <summary>Keys written during this session (the legacy side wins for them when the prefs
    /// bridge reconciles).</summary>
    private static readonly HashSet<string> _writtenThisSession = new(StringComparer.Ordinal);

    /// <summary>Phát sau mỗi lần một cài đặt đổi giá trị.</summary>
    public static event Action? Changed;

    /// <summary>Phát sau khi settings.ini được ghi xong.</summary>
    public static event Action? Saved;

    /// <summary>The non-tray keys that are synced through the prefs store.</summary>
    private static readonly string[] SyncKeys =
    {
        "AutoCheckUpdates", "ShareArea", "TelemetryConsent", "AreaSentAt", "AreaOffSent",
        "CloseKeepsTray", "UiScale", "ToolsRecent", "ToolsLastPage", "TempScanPrefs",
        "GpuTestRes", "DriverBlockApplied", "InstallCacheGb", "InstallParallel", "InstallKBps",
        "UseMica", "StressCpuLines", "CpuTempWarn", "CpuTempRed", "StressExtraTiles",
    };

    private static bool IsTrayKey(string k) =>
        k.StartsWith("Tray", StringComparison.Ordinal) || k.StartsWith("NetWidget", StringComparison.Ordinal)
        || k.StartsWith("BatteryWidget", StringComparison.Ordinal);

    private static string SettingsDir
    {
        get
        {
            var appData = Environment.GetEnvironmentVariable("APPDATA");
            if (string.IsNullOrWhiteSpace(appData))
                appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "SysInfo");
        }
    }

    /// <summary>Đường dẫn settings.ini. Tests and tools may point it elsewhere.</summary>
    internal static string FilePath { get; set; } = Path.Combine(SettingsDir, "settings.ini");

    // ---------- storage ----------

    private static Dictionary<string, string> Values
    {
        get
        {
            if (_values != null) return _values;
            lock (_lock) return _values ??= Load(FilePath);
        }
    }

    /// <summary>Parses "key=value" lines; blank lines, comments (; #) and [sections] are skipped.
    /// A later duplicate key wins.</summary>
    internal static Dictionary<string, string> Parse(string text)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0 || line[0] is ';' or '#' or '[') continue;
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var k = line[..eq].Trim();
            if (k.Length > 0) d[k] = line[(eq + 1)..].Trim();
        }
        return d;
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            if (File.Exists(path)) return Parse(File.ReadAllText(path, Encoding.UTF8));
        }
        catch (Exception ex) { Diag.Log("Settings", "Warn", "Không đọc được settings.ini: " + Diag.Reason(ex), ex); }
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>Drops the in-memory copy so the next read loads the file again.</summary>
    internal static void Reload() { lock (_lock) _values = null; }

    private static bool SaveLocked()
    {
        try
        {
            var path = FilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            foreach (var kv in _values!.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append(kv.Key).Append('=').Append(kv.Value.Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            File.Move(tmp, path, true);
            return true;
        }
        catch (Exception ex)
        {
            Diag.Log("Settings", "Warn", "Không ghi được settings.ini: " + Diag.Reason(ex), ex);
            return false;
        }
    }

    private static void Raise(bool saved)
    {
        if (saved)
        {
            try { Saved?.Invoke(); } catch (Exception ex) { Diag.Silent("AppSettings.Saved", ex); }
        }
        try { Changed?.Invoke(); } catch (Exception ex) { Diag.Silent("AppSettings.Changed", ex); }
    }

    private static string? Raw(string key)
    {
        var v = Values;
        lock (_lock) return v.TryGetValue(key, out var s) ? s : null;
    }

    /// <summary>Writes several keys at once (null removes a key); returns how many changed.</summary>
    private static int SetMany(IEnumerable<KeyValuePair<string, string?>> items)
    {
        int changed = 0;
        bool saved = false;
        var v = Values;
        lock (_lock)
        {
            foreach (var kv in items)
            {
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                var key = kv.Key.Trim();
                var val = kv.Value?.Trim();
                v.TryGetValue(key, out var have);
                if (string.Equals(have, val, StringComparison.Ordinal)) continue;
                if (val == null) v.Remove(key); else v[key] = val;
                _writtenThisSession.Add(key);
                changed++;
            }
            if (changed > 0) saved = SaveLocked();
        }
        if (changed > 0) Raise(saved);
        return changed;
    }

    private static void SetRaw(string key, string? value) =>
        SetMany(new[] { new KeyValuePair<string, string?>(key, value) });

    private static bool GetBool(string key, bool def)
    {
        var s = Raw(key);
        if (s == null) return def;
        if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        return def;
    }

    private static void SetBool(string key, bool v) => SetRaw(key, v ? "1" : "0");

    private static int GetInt(string key, int def, int min = int.MinValue, int max = int.MaxValue)
    {
        var s = Raw(key);
        if (s == null || !int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return def;
        return Math.Clamp(n, min, max);
    }

    private static void SetInt(string key, int v) => SetRaw(key, v.ToString(CultureInfo.InvariantCulture));

    private static string GetText(string key, string def = "") => Raw(key) ?? def;

    /// <summary>Tên thành viên enum (không phân biệt hoa thường) hoặc số; sai thì trả fallback.</summary>
    public static T ParseEnum<T>(string? s, T fallback) where T : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        var t = s.Trim();
        // A bare number is accepted only when it names a defined member.
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            return Enum.TryParse<T>(t, out var n) && Enum.IsDefined(typeof(T), n) ? n : fallback;
        return Enum.TryParse<T>(t, true, out var v) && Enum.IsDefined(typeof(T), v) ? v : fallback;
    }

    // ---------- general ----------

    /// <summary>Tự kiểm tra cập nhật (mặc định bật).</summary>
    public static bool AutoCheckUpdates { get => GetBool("AutoCheckUpdates", true); set => SetBool("AutoCheckUpdates", value); }

    /// <summary>Đóng / thu nhỏ cửa sổ chính thì ẩn xuống khay (mặc định bật).</summary>
    public static bool MinimizeToTray { get => GetBool("CloseKeepsTray", true); set => SetBool("CloseKeepsTray", value); }

    /// <summary>Cỡ giao diện: 100, 110 hoặc 125 (%).</summary>
    public static int UiScale
    {
        get { var v = GetInt("UiScale", 100); return v is 100 or 110 or 125 ? v : 100; }
        set => SetInt("UiScale", value is 100 or 110 or 125 ? value : 100);
    }

    /// <summary>Nền Mica của Windows 11 (mặc định bật).</summary>
    public static bool UseMica { get => GetBool("UseMica", true); set => SetBool("UseMica", value); }

    /// <summary>Đồng ý gửi số liệu: "1" đồng ý, "0" từ chối, "" chưa hỏi.</summary>
    public static string TelemetryConsent
    {
        get { var v = GetText("TelemetryConsent"); return v is "0" or "1" ? v : ""; }
        set => SetRaw("TelemetryConsent", value is "0" or "1" ? value : "");
    }

    /// <summary>Đồng ý gửi kèm khu vực (tỉnh / thành): "1" đồng ý, "0" từ chối, "" chưa hỏi.</summary>
    public static string ShareArea
    {
        get { var v = GetText("ShareArea"); return v is "0" or "1" ? v : ""; }
        set => SetRaw("ShareArea", value is "0" or "1" ? value : "");
    }

    /// <summary>
    /// Reads an installer seed text ("1"/"0", true/false, yes/no, or "key=value" with such a value)
    /// into "1", "0" or "" when it says nothing clear.
    /// </summary>
    public static string ParseConsentSeed(string? text)
    {
        var t = (text ?? "").Trim().Trim('\uFEFF').Trim();
        int eq = t.LastIndexOf('=');
        if (eq >= 0) t = t[(eq + 1)..].Trim();
        t = t.Trim('"', '\'').Trim().ToLowerInvariant();
        return t switch
        {
            "1" or "true" or "yes" or "on" => "1",
            "0" or "false" or "no" or "off" => "0",
            _ => "",
        };
    }

    /// <summary>
    /// Địa chỉ gốc API máy chủ của app (cấu hình từ xa, số liệu, góp ý). Đổi được trong
    /// settings.ini (khoá ServerUrl); chỉ nhận https.
    /// </summary>
    public static string ServerUrl
    {
        get
        {
            var v = GetText("ServerUrl", DefaultServerUrl);
            return Uri.TryCreate(v, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? v.TrimEnd('/') + "/" : DefaultServerUrl;
        }
        set => SetRaw("ServerUrl", string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    /// <summary>The portal host the program links to, with the API path its other services use.</summary>
    private const string DefaultServerUrl = "https://portal.example/evvovo/api/v1/";

    /// <summary>Trang công cụ mở lại khi mở cửa sổ Công cụ không chỉ định trang; "" = trang đầu.</summary>
    public static string ToolsLastPage { get => GetText("ToolsLastPage"); set => SetRaw("ToolsLastPage", value ?? ""); }

    /// <summary>Tools opened from search, newest first: "page/title" entries joined by '|' (ToolsWindowRoute).</summary>
    public static string ToolsRecent { get => GetText("ToolsRecent"); set => SetRaw("ToolsRecent", value ?? ""); }

    // ---------- software hub ----------

    /// <summary>Giới hạn bộ nhớ đệm bộ cài (GB, 1..100, mặc định 10).</summary>
    public static int InstallCacheGb { get => GetInt("InstallCacheGb", 10, 1, 100); set => SetInt("InstallCacheGb", Math.Clamp(value, 1, 100)); }

    public static long InstallCacheLimitBytes => InstallCacheGb * 1024L * 1024L * 1024L;

    /// <summary>Tải song song khi cài (mặc định bật).</summary>
    public static bool InstallParallelDownload { get => GetBool("InstallParallel", true); set => SetBool("InstallParallel", value); }

    /// <summary>Giới hạn băng thông tải (KB/s); 0 = không giới hạn.</summary>
    public static int InstallBandwidthKBps { get => GetInt("InstallKBps", 0, 0, 1_000_000); set => SetInt("InstallKBps", Math.Clamp(value, 0, 1_000_000)); }

    // ---------- tests ----------

    /// <summary>Độ phân giải bài test GPU đã chọn; "" = gốc của màn hình.</summary>
    public static string GpuTestRes { get => GetText("GpuTestRes"); set => SetRaw("GpuTestRes", value ?? ""); }

    /// <summary>Số đường CPU trên biểu đồ stress (1..4).</summary>
    public static int StressCpuLines { get => GetInt("StressCpuLines", 1, 1, 4); set => SetInt("StressCpuLines", Math.Clamp(value, 1, 4)); }

    /// <summary>Hiện thêm ô quạt / thời gian trong cửa sổ stress.</summary>
    public static bool StressExtraTiles { get => GetBool("StressExtraTiles", false); set => SetBool("StressExtraTiles", value); }

    /// <summary>Ngưỡng nhiệt CPU tô đỏ (°C, 50..120, mặc định 85).</summary>
    public static int CpuTempRed { get => GetInt("CpuTempRed", 85, 50, 120); set => SetInt("CpuTempRed", Math.Clamp(value, 50, 120)); }

    // ---------- prefs bridge ----------

    /// <summary>true khi khoá đã được ghi vào settings.ini trong phiên này (bên cũ thắng khi đồng bộ).</summary>
    public static bool MigratedKey(string iniKey)
    {
        lock (_lock) return iniKey != null && _writtenThisSession.Contains(iniKey);
    }

    /// <summary>Các khoá khay đang có trong settings.ini.</summary>
    public static Dictionary<string, string?> ExportTrayKeys() => Export(IsTrayKey);

    /// <summary>Các khoá đồng bộ (không thuộc khay) đang có trong settings.ini.</summary>
    public static Dictionary<string, string?> ExportSyncKeys() => Export(k => SyncKeys.Contains(k, StringComparer.Ordinal));

    private static Dictionary<string, string?> Export(Func<string, bool> pick)
    {
        var v = Values;
        lock (_lock)
            return v.Where(kv => pick(kv.Key)).ToDictionary(kv => kv.Key, kv => (string?)kv.Value, StringComparer.Ordinal);
    }

    /// <summary>Ghi các khoá khay có trong d (khoá lạ bị bỏ qua). Trả về số khoá được nhận.</summary>
    public static int ImportTrayKeys(IDictionary<string, string?> d) => Import(d, IsTrayKey);

    /// <summary>Ghi các khoá đồng bộ có trong d (khoá lạ bị bỏ qua). Trả về số khoá được nhận.</summary>
    public static int ImportSyncKeys(IDictionary<string, string?> d) => Import(d, k => SyncKeys.Contains(k, StringComparer.Ordinal));

    private static int Import(IDictionary<string, string?>? d, Func<string, bool> pick)
    {
        if (d == null) return 0;
        var items = d.Where(kv => kv.Key != null && pick(kv.Key.Trim()) && kv.Value != null).ToList();
        if (items.Count == 0) return 0;
        SetMany(items);
        return items.Count;
    }

    // ---------- start with Windows ----------

    private const string StartupTaskName = "EVVOVO Startup";

    /// <summary>Trạng thái đã đọc lần gần nhất; null khi chưa đọc được.</summary>
    public static bool? StartWithWindowsCached { get; private set; }

    /// <summary>Lý do lần bật gần nhất bị từ chối (theo ngôn ngữ hiện tại); "" khi không có.</summary>
    public static string StartWithWindowsRefusal { get; private set; } = "";

    private static string Schtasks => Path.Combine(Environment.SystemDirectory, "schtasks.exe");

    private static (bool ok, int code, string output) RunSchtasks(params string[] args)
    {
        var psi = new ProcessStartInfo(Schtasks)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        if (p == null) return (false, -1, "");
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(30_000))
        {
            try { p.Kill(true); } catch (Exception ex) { Diag.Silent("AppSettings.Schtasks.Kill", ex); }
            return (false, -1, "timeout");
        }
        string text = "";
        try { text = (o.Result + " " + e.Result).Trim(); } catch (Exception ex) { Diag.Silent("AppSettings.Schtasks.Read", ex); }
        return (p.ExitCode == 0, p.ExitCode, text);
    }

    /// <summary>Đọc tác vụ khởi động cùng Windows (đã đăng ký hay chưa) và lưu vào StartWithWindowsCached.</summary>
    public static Task<bool> QueryStartWithWindowsAsync() => Task.Run(() =>
    {
        try
        {
            var r = RunSchtasks("/Query", "/TN", StartupTaskName);
            StartWithWindowsCached = r.ok;
            return r.ok;
        }
        catch (Exception ex)
        {
            Diag.Silent("AppSettings.QueryStartup", ex);
            return StartWithWindowsCached ?? false;
        }
    });

    /// <summary>The folder of the exe is one a standard account cannot change (Program Files or
    /// Windows), so a highest-privilege logon task can point at it.</summary>
    private static bool ExeInProtectedFolder(string exe)
    {
        try
        {
            var full = Path.GetFullPath(exe);
            foreach (var f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
            {
                var root = Environment.GetFolderPath(f);
                if (string.IsNullOrEmpty(root)) continue;
                root = Path.GetFullPath(root).TrimEnd('\\') + "\\";
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch (Exception ex) { Diag.Silent("AppSettings.ProtectedFolder", ex); }
        return false;
    }

    /// <summary>
    /// Bật / tắt tác vụ mở app khi đăng nhập (quyền cao nhất). Cần quyền quản trị; bật chỉ khi app
    /// chạy từ thư mục được bảo vệ. true khi trạng thái đã đúng như yêu cầu.
    /// </summary>
    public static bool SetStartWithWindows(bool on)
    {
        StartWithWindowsRefusal = "";
        bool en = LanguageManager.IsEnglish;
        if (!ElevationService.IsElevated)
        {
            StartWithWindowsRefusal = en ? "Run the app as administrator to change this setting."
                                         : "Hãy chạy ứng dụng bằng quyền Administrator để đổi cài đặt này.";
            return false;
        }
        try
        {
            if (on)
            {
                var exe = Environment.ProcessPath ?? "";
                if (exe.Length == 0 || !File.Exists(exe) || !ExeInProtectedFolder(exe))
                {
                    StartWithWindowsRefusal = en
                        ? "The app is running from a folder that standard users can change (for example a Portable copy in Downloads) - the startup task was not created. Install the app to Program Files and turn it on again."
                        : "Ứng dụng đang chạy từ thư mục mà tài khoản thường sửa được (VD bản Portable trong Downloads) - không tạo tác vụ khởi động. Hãy cài vào Program Files rồi bật lại.";
                    return false;
                }
                var r = RunSchtasks("/Create", "/TN", StartupTaskName, "/TR", "\"" + exe + "\"", "/SC", "ONLOGON", "/RL", "HIGHEST", "/F");
                Diag.Log("Settings", r.ok ? "Info" : "Warn", "schtasks /Create (khởi động cùng Windows) exit " + r.code + " " + r.output);
                if (r.ok) StartWithWindowsCached = true;
                return r.ok;
            }
            else
            {
                var q = RunSchtasks("/Query", "/TN", StartupTaskName);
                if (!q.ok) { StartWithWindowsCached = false; return true; }
                var r = RunSchtasks("/Delete", "/TN", StartupTaskName, "/F");
                Diag.Log("Settings", r.ok ? "Info" : "Warn", "schtasks /Delete (khởi động cùng Windows) exit " + r.code);
                if (r.ok) StartWithWindowsCached = false;
                return r.ok;
            }
        }
        catch (Exception ex)
        {
            Diag.Log("Settings", "Warn", "Đổi khởi động cùng Windows lỗi: " + Diag.Reason(ex), ex);
            return false;
        }
    }
}
