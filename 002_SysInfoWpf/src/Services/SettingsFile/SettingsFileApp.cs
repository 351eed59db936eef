using System.IO;
using System.Text.Json.Nodes;
using SysInfoWpf.Services.AutoUpdate;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Services.SettingsFile;

/// <summary>
/// Nối dây cho file cấu hình: dựng service dùng chung, nơi backup, file đặt cạnh EXE cho
/// máy mới, và lối dòng lệnh <c>--apply-settings</c>.
/// </summary>
public static class SettingsFileApp
{
    /// <summary><c>EVVOVO.exe --apply-settings &lt;path&gt;</c> — áp file cấu hình từ dòng lệnh.</summary>
    public const string ApplyArg = "--apply-settings";
    public const string NoSeedVar = "EVVOVO_NO_SEED";
    private static readonly object Gate = new();

    /// <summary>
    /// Dùng lại <c>SettingsFileService.Current</c> nếu có; không thì tạo mới và gán vào <c>Current</c>.
    /// </summary>
    public static SettingsFileService Service
    {
        get
        {
            // The lock makes concurrent first callers build one service and set Current once.
            lock (Gate)
            {
                if (SettingsFileService.Current is not null) return SettingsFileService.Current;
                SettingsFileService s = new(UserPrefs.Current, AppPaths.MachineTag,
                                            Path.Combine(PrefsFile.Dir, "SettingsBackups"))
                {
                    TrayImageDir = TrayDesignStore.Folder,
                    LibraryDir = ProfileService.LibraryDir,
                    AppVersion = SafeVersion(),
                    SeedPath = SeedPath,
                };
                // Only "TrayIcon" plus exactly one character qualifies; "TrayIcon3" becomes
                // "tray.icon3" and "TrayIcon12" is left out.
                s.TrayIcons = () => AppSettings.ExportTrayKeys()
                    .Where(kv => kv.Key.StartsWith("TrayIcon", StringComparison.Ordinal) && kv.Key.Length == 9)
                    .ToDictionary(kv => "tray.icon" + kv.Key.Substring(8), kv => kv.Value, StringComparer.Ordinal);
                s.ApplyTrayIcons = d =>
                {
                    // Reverse mapping: "tray.icon3" goes back to "TrayIcon3". Cleanup runs after
                    // the import so it sees the new keys.
                    AppSettings.ImportTrayKeys(d.ToDictionary(kv => "TrayIcon" + kv.Key.Substring("tray.icon".Length), kv => kv.Value, StringComparer.Ordinal));
                    TrayDesignStore.CleanupUnused();
                };
                s.NormalizeImage = TrayDesignStore.NormalizePng;
                s.ApplyExternal = ApplyExternal;
                SettingsFileService.Current = s;
                return s;
            }
        }
    }

    private static string SafeVersion()
    {
        // A version lookup failure gives an empty version instead of breaking service
        // construction.
        try { return AppTelemetryService.AppVersion(); } catch (Exception) { return ""; }
    }

    public static string SeedPath => Path.Combine(AppContext.BaseDirectory, "EVVOVO.qa98settings");

    /// <summary>
    /// Hai thiết định chạm hệ ngoài: khởi động cùng Windows và tự cập nhật.
    /// Thiếu quyền quản trị thì không bật được (trả false).
    /// </summary>
    private static bool ApplyExternal(string key, bool on)
    {
        switch (key)
        {
            case "ui.start_with_windows":
                // Without elevation the setting is left as it is in both directions, and false is
                // returned.
                if (!ElevationService.IsElevated) return false;
                return AppSettings.SetStartWithWindows(on);
            case "autoupd.enabled":
                {
                    // Turning off always returns true. The stored flag is cleared even when the
                    // task cannot be unregistered for lack of elevation.
                    if (!on)
                    {
                        AutoUpdateService.Update(x => x.Settings.Enabled = false);
                        if (ElevationService.IsElevated) AutoUpdateService.Unregister();
                        return true;
                    }
                    // Chỉ bật khi có quyền quản trị và ĐÃ có consent.
                    if (!ElevationService.IsElevated || !AutoUpdateService.LoadStore().Settings.ConsentUtc.HasValue) return false;
                    // Registration uses the settings just stored with Enabled set.
                    AutoUpdateStore next = AutoUpdateService.Update(x => x.Settings.Enabled = true);
                    (bool ok, _, _) = AutoUpdateService.Register(next.Settings);
                    return ok;
                }
            default:
                // Keys with no external effect count as applied.
                return true;
        }
    }

    /// <summary>
    /// Gọi SỚM trong <c>Program.Main</c>: áp file cấu hình từ <c>--apply-settings</c>, không thì
    /// file đặt cạnh EXE. Nếu file đổi ngôn ngữ giao diện thì lưu cho lần khởi động sau.
    /// <c>EVVOVO_NO_SEED=1</c> bỏ qua toàn bộ.
    /// </summary>
    public static void RunEarly(string[] args)
    {
        // Any failure is logged silently, so startup always continues.
        try
        {
            // Only the exact value "1" skips; "true" or "yes" do not.
            if (Environment.GetEnvironmentVariable(NoSeedVar) == "1") return;

            string? arg = ArgPath(args);
            SettingsFileService s = Service;
            // Ghi nhớ ngôn ngữ trước khi áp file để biết file có đổi ngôn ngữ không.
            string? langBefore = UserPrefs.Current.Get<string>("ui.language", null);
            // A valid command-line path replaces the file beside the EXE; the two are never both
            // applied.
            if (arg is not null) s.ApplySeed(arg, true);
            else s.ApplySeed(SeedPath, false);

            // Ngôn ngữ hợp lệ đã đổi thì lưu cho lần khởi động sau.
            string? langAfter = UserPrefs.Current.Get<string>("ui.language", null);
            // Only "vi" or "en" are saved, and only when the value changed.
            if (langAfter is "vi" or "en" && langAfter != langBefore) LanguageManager.SaveForNextStart(langAfter);
        }
        catch (Exception ex) { Diag.Silent("SettingsFile.early", ex); }
    }

    /// <summary><c>--apply-settings</c> với đường dẫn file THỰC. Không khớp là bỏ — đó không phải file cấu hình.</summary>
    private static string? ArgPath(string[] args)
    {
        if (args is null) return null;
        // The flag needs a following value, so a trailing flag is ignored. The first match
        // decides, even when its path is rejected.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (!string.Equals(args[i], ApplyArg, StringComparison.OrdinalIgnoreCase)) continue;
            string p = args[i + 1];
            try
            {
                // Relative paths and other extensions are refused.
                if (!Path.IsPathFullyQualified(p) || !p.EndsWith(".qa98settings", StringComparison.OrdinalIgnoreCase)) return null;
                if (!File.Exists(p)) return null;
                return Path.GetFullPath(p);
            }
            catch (Exception) { return null; }
        }
        return null;
    }

    /// <summary>
    /// Backup TRƯỚC khi chạy installer tự cập nhật. Không bao giờ được làm vỡ việc cập nhật.
    /// </summary>
    public static void BackupBeforeUpdate()
    {
        // Backup errors are swallowed so the update still runs.
        try { Service.Backup(); }
        catch (Exception ex) { Diag.Silent("SettingsFile.preUpdate", ex); }
    }
}

/// <summary>Kết quả đã giải mã + đã xác thực hàng.</summary>
public sealed class SettingsFileModel
{
    public string AppVersion = "";
    public string Device = "";
    public DateTime SavedUtc;
    public string Label = "";
    public JsonObject Groups = new();
    public HashSet<string> BadGroups = new(StringComparer.Ordinal);
    public string Sha256 = "";

    /// <summary>
    /// Null when the group is missing or its "prefs" is not an object.
    /// </summary>
    public JsonObject? PrefsOf(string group) => Groups[group]?["prefs"] as JsonObject;
}

/// <summary>Kết quả mở file cấu hình: trạng thái, model, loại file và lý do theo ngôn ngữ giao diện.</summary>
public sealed class SettingsFileOpen
{
    public SettingsOpenStatus Status;
    public SettingsFileModel? Model;
    public SettingsFileKind Kind;
    /// <summary>
    /// Evaluated on each read, so it follows the current interface language.
    /// </summary>
    public string Reason => LanguageManager.IsEnglish ? ReasonEn : ReasonVi;
    public string ReasonVi = "", ReasonEn = "";
}
