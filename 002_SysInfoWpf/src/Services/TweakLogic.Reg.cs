namespace SysInfoWpf.Services;

public static partial class TweakLogic
{
    /// <summary>
    /// RegRef compares paths ordinally. Catalog ops and WindowsDefaults entries must use the same
    /// spelling and letter case to be matched.
    /// </summary>
    private const string Adv = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced";
    private const string Cdm = "Software\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager";
    private const string Personalize = "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize";
    private const string Upe = "Software\\Microsoft\\Windows\\CurrentVersion\\UserProfileEngagement";
    private const string OneDrivePol = "SOFTWARE\\Policies\\Microsoft\\OneDrive";
    private const string AutoplayHandlers = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\AutoplayHandlers";
    private const string ExplorerPolLm = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer";
    private const string SystemPolLm = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
    private const string LocationPol = "SOFTWARE\\Policies\\Microsoft\\Windows\\LocationAndSensors";
    private const string InputPol = "Software\\Policies\\Microsoft\\InputPersonalization";
    // Machine policy (HKLM), applies on next browser launch.
    private const string EdgePol = "SOFTWARE\\Policies\\Microsoft\\Edge";
    private const string ChromePol = "SOFTWARE\\Policies\\Google\\Chrome";
    // Firefox 144 / ESR 140.4+
    private const string FirefoxAi = "SOFTWARE\\Policies\\Mozilla\\Firefox\\GenerativeAI";
    private const string BrowserNoteVi = "Cần Administrator. Đặt chính sách máy; trình duyệt sẽ hiện \"do tổ chức quản lý\". Mở lại trình duyệt để áp dụng.";
    private const string BrowserNoteEn = "Needs Administrator. Sets a machine policy; the browser will show \"managed by your organization\". Reopen the browser to apply.";

    /// <summary>
    /// Kind defaults to DWord, so string values such as the keyboard and mouse settings must pass
    /// Kind.String.
    /// </summary>
    private static RegOp Cu(string path, string name, string v, Kind k = Kind.DWord)
        => new(new RegRef(Hive.HKCU, path, name), k, v);
    /// <summary>
    /// HKLM ops built here are always DWord. A string-typed HKLM value needs a RegOp built
    /// directly.
    /// </summary>
    private static RegOp Lm(string path, string name, string v)
        => new(new RegRef(Hive.HKLM, path, name), Kind.DWord, v);
    /// <summary>
    /// The service name goes into both Path and Name. start is the start type text that ShowValue
    /// turns into words ("2", "3", "4").
    /// </summary>
    private static RegOp Svc(string service, string start)
        => new(new RegRef(Hive.Service, service, service), Kind.DWord, start);
    /// <summary>
    /// A target of "0" means disabled, which is how ShowValue reads Feature values.
    /// </summary>
    private static RegOp FeatOff(string feature)
        => new(new RegRef(Hive.Feature, feature, feature), Kind.DWord, "0");

    // Giá trị mặc định của Windows: key là Ref, giá trị là giá trị mặc định,
    // hoặc null khi mặc định là không có value này (đặt lại = xóa value).
    // Ref không có trong dict thì không đặt về mặc định được.
    private static Dictionary<RegRef, string?> BuildWindowsDefaults()
    {
        Dictionary<RegRef, string?> d = [];
        // These local functions shadow the static Cu and Lm helpers, so the calls below fill the
        // dictionary instead of building RegOps.
        void Cu(string path, string name, string? v) { d[new RegRef(Hive.HKCU, path, name)] = v; }
        void Lm(string path, string name, string? v) { d[new RegRef(Hive.HKLM, path, name)] = v; }

        // Each default is written with the Kind of the matching Catalog op, so its text must suit
        // that kind. For example, "2147483648" below is written as a string because numlock_logon
        // uses Kind.String.
        Cu(Adv, "HideFileExt", "1");
        Cu(Adv, "Hidden", "2");
        Cu(Adv, "LaunchTo", null);
        Cu("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\CabinetState", "FullPath", null);
        Cu(Adv, "UseCompactMode", "0");
        Cu("Software\\Policies\\Microsoft\\Windows\\Explorer", "DisableSearchBoxSuggestions", null);
        Lm("SYSTEM\\CurrentControlSet\\Control\\FileSystem", "LongPathsEnabled", "0");
        Cu("Control Panel\\Keyboard", "InitialKeyboardIndicators", "2147483648");
        Cu(Personalize, "AppsUseLightTheme", "1");
        Cu(Personalize, "SystemUsesLightTheme", "1");
        Cu(Personalize, "EnableTransparency", "1");
        Cu("Software\\Microsoft\\Windows\\CurrentVersion\\StorageSense\\Parameters\\StoragePolicy", "01", "0");
        Cu("Control Panel\\Accessibility\\StickyKeys", "Flags", "510");
        Cu(Adv, "TaskbarAl", "1");
        Cu(Adv, "ShowTaskViewButton", "1");
        Cu("Software\\Microsoft\\Windows\\CurrentVersion\\Search", "SearchboxTaskbarMode", "2");
        Cu(Adv, "SnapAssist", "1");
        Cu(Adv, "EnableSnapAssistFlyout", "1");
        Cu(Adv + "\\TaskbarDeveloperSettings", "TaskbarEndTask", null);
        Lm("SOFTWARE\\Policies\\Microsoft\\Dsh", "AllowNewsAndInterests", null);
        Cu("Control Panel\\Mouse", "MouseSpeed", "1");
        Cu("Control Panel\\Mouse", "MouseThreshold1", "6");
        Cu("Control Panel\\Mouse", "MouseThreshold2", "10");
        // Nội dung gợi ý (khóa CDM), đặt về mặc định = bật.
        foreach (var name in new[] { "SystemPaneSuggestionsEnabled","SubscribedContent-338388Enabled","RotatingLockScreenOverlayEnabled","SubscribedContent-338387Enabled","SubscribedContent-338389Enabled","SubscribedContent-338393Enabled","SubscribedContent-353694Enabled","SubscribedContent-353696Enabled" })
            Cu(Cdm, name, "1");
        Cu("Software\\Microsoft\\Windows\\CurrentVersion\\AdvertisingInfo", "Enabled", "1");
        Cu("Software\\Microsoft\\Windows\\CurrentVersion\\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", "1");
        // Copilot / Recall: value là chính sách, xóa là bỏ chính sách, Windows quay về mặc định.
        Cu("Software\\Policies\\Microsoft\\Windows\\WindowsCopilot", "TurnOffWindowsCopilot", null);
        Cu("Software\\Policies\\Microsoft\\Windows\\WindowsAI", "DisableAIDataAnalysis", null);
        // Tệp mở gần đây và lịch sử hoạt động.
        Cu(Adv, "Start_TrackDocs", "1");
        Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\System", "PublishUserActivities", null);
        Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\System", "UploadUserActivities", null);
        Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization", "DODownloadMode", null);
        // Nhắc sao lưu: xóa value để Windows nhắc trở lại.
        Cu(Upe, "ScoobeSystemSettingEnabled", null);
        Cu(Cdm, "SubscribedContent-310093Enabled", null);
        Lm(OneDrivePol, "KFMBlockOptIn", null);
        Cu(AutoplayHandlers, "DisableAutoplay", "0");
        // null nghĩa là "xóa value" → Windows tự bật lại mặc định.
        Lm(ExplorerPolLm, "NoDriveTypeAutoRun", null);
        Lm(SystemPolLm, "EnableFirstLogonAnimation", null);
        Lm(LocationPol, "DisableLocation", null);
        // Start, Click to Do, viết tay / gõ phím, tìm kiếm — null = xóa value.
        Cu(Adv, "Start_IrisRecommendations", null);
        Cu(Adv, "Start_AccountNotifications", null);
        Cu("Software\\Policies\\Microsoft\\Windows\\WindowsAI", "DisableClickToDo", null);
        Cu(InputPol, "RestrictImplicitInkCollection", null);
        Cu(InputPol, "RestrictImplicitTextCollection", null);
        Cu("Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings", "IsDynamicSearchBoxEnabled", "1");
        // Không cho ứng dụng Store chạy nền (chính sách máy).
        Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\AppPrivacy", "LetAppsRunInBackground", null);
        // Edge: chạy sẵn lúc khởi động và chạy nền sau khi đóng (chính sách máy).
        Lm(EdgePol, "StartupBoostEnabled", null);
        Lm(EdgePol, "BackgroundModeEnabled", null);
        // WMPNetworkSvc mặc định là Manual.
        d[new RegRef(Hive.Service, "WMPNetworkSvc", "WMPNetworkSvc")] = "3";
        // Chính sách AI của trình duyệt: mặc định là không có chính sách.
        foreach (var op in Catalog.Where(t => t.Group == Group.BrowserAi).SelectMany(t => t.Ops))
            d[op.Ref] = null;
        return d;
    }

    /// <summary>
    /// Restoring defaults is all-or-nothing per tweak. One op without an entry makes the whole
    /// tweak ineligible; game_mode and hags_on have no entries at all. A tweak with no ops is never
    /// eligible.
    /// </summary>
    public static bool HasWindowsDefault(Tweak t)
        => t is not null && t.Ops.Count > 0 && t.Ops.All(o => WindowsDefaults.ContainsKey(o.Ref));
    /// <summary>
    /// A hit with a null value means "delete the value". A false result means no default is known.
    /// </summary>
    public static bool TryWindowsDefault(RegRef r, out string? value) => WindowsDefaults.TryGetValue(r, out value);

    /// <summary>
    /// The checks run in this order, so a security match is reported before a missing default,
    /// policy management or missing Administrator. No backup is written, so this restore cannot be
    /// undone through Store.
    /// </summary>
    public static (Outcome, string) RestoreWindowsDefault(Tweak t, IReg reg, bool isAdmin)
    {
        if (TouchesSecurity(t))
            return (Outcome.Unsupported, L("bị chặn: đụng tới thiết lập bảo mật", "blocked: touches a security setting"));
        if (!HasWindowsDefault(t))
            return (Outcome.Unknown, L("không có bản sao lưu (chưa áp dụng bằng EVVOVO)", "no backup (not applied by EVVOVO)"));
        if (IsManaged(t, reg))
            return (Outcome.Managed, L("bị chính sách quản lý, không ghi", "managed by policy, nothing written"));
        if (IsUnavailable(t, reg))
            return (Outcome.Unsupported, L("không có trên bản Windows này", "not available on this Windows"));
        if (t.NeedsAdmin && !isAdmin)
            return (Outcome.Unsupported, L("cần quyền Administrator", "needs Administrator"));
        // ok counts every op that needs no further work, including ones already changed by
        // something else.
        int ok = 0;
        List<string> errors = [];
        foreach (var o in t.Ops)
        {
            // Chỉ đặt lại value đang đúng giá trị EVVOVO ghi; value khác coi như không có gì để làm.
            // Đọc lỗi thì không ghi.
            var cur = ReadStrict(reg, o.Ref, out var readErr);
            if (cur is null) { errors.Add(readErr!); continue; }
            // A value that differs from EVVOVO's target was set by the user or by Windows. It is
            // left alone and counted as done.
            if (!cur.Matches(o.Kind, o.Target)) { ok++; continue; }
            var d = WindowsDefaults[o.Ref];
            try
            {
                // A null default means the value did not exist by default. It is deleted here, and
                // success is checked below as absence.
                if (d is null) reg.Delete(o.Ref);
                else reg.Write(o.Ref, o.Kind, d);
            }
            catch (Exception ex) { errors.Add($"{o.Ref.Name}: {ex.Message}"); continue; }
            // Xác minh bằng cách đọc lại.
            var now = Safe(() => reg.Read(o.Ref));
            if (d is null ? !now.Exists : now.Matches(o.Kind, d)) ok++;
            else errors.Add($"{o.Ref.Name}: {L("đọc lại không khớp", "read-back mismatch")}");
        }
        // Example: with 3 ops, 2 done and 1 failed read give Partial; 0 done gives Failed.
        return (ok == t.Ops.Count ? Outcome.Success : (ok > 0 ? Outcome.Partial : Outcome.Failed),
            string.Join("; ", errors));
    }

    /// <summary>
    /// One matching op blocks the whole tweak unless that exact op is in SecurityExempt. Example:
    /// first_logon_anim_off lies under "...\\Policies\\System" and passes only through the
    /// exemption.
    /// </summary>
    public static bool TouchesSecurity(Tweak t) =>
        t.Ops.Any(o => !SecurityExempt.Contains(o.Ref) &&
            (SecurityNames.Any(n => string.Equals(n, o.Ref.Name, StringComparison.OrdinalIgnoreCase)) ||
             SecurityPaths.Any(p => o.Ref.Path.Contains(p, StringComparison.OrdinalIgnoreCase))));

    /// <summary>
    /// The security filter is applied again here, so the combined run never includes a blocked
    /// tweak, even one marked Recommended.
    /// </summary>
    public static IEnumerable<Tweak> RecommendedSet()
        => Catalog.Where(t => t.Recommended && !TouchesSecurity(t));

    // Có giá trị ở key chính sách máy (ManagedBy) thì coi là bị quản lý.
    public static bool IsManaged(Tweak t, IReg reg)
        => t.ManagedBy is { } m && Safe(() => reg.Read(m)).Exists;

    // Hiển thị dễ đọc cho kiểu khởi động dịch vụ và trạng thái tính năng Windows.
    public static string ShowValue(RegRef r, string v) => r.Hive switch
    {
        Hive.Service => v switch { "2" => L("Tự động", "Automatic"), "3" => L("Thủ công", "Manual"), "4" => L("Tắt", "Disabled"), _ => v },
        Hive.Feature => v == "1" ? L("Bật", "Enabled") : v == "0" ? L("Tắt", "Disabled") : v,
        _ => v,
    };

    // Đã áp dụng khi mọi value ghi trực tiếp đúng giá trị đích (Snapshot.Matches) và có ít nhất một mục đọc được.
    // Đọc lỗi hoặc kiểu dữ liệu lạ không bao giờ được tính là đúng.
    public static bool IsApplied(Tweak t, IReg reg)
    {
        // anyRead stays false when every op is a missing component, so such a tweak never counts
        // as applied.
        bool anyRead = false;
        foreach (var o in t.Ops)
        {
            // Plain registry reads go through Safe. A read error becomes Missing, which never
            // matches, so the tweak reads as not applied.
            if (!IsComponent(o.Ref.Hive))
            {
                // Mục EVVOVO ghi trực tiếp. Hiện đúng thì đánh dấu, lệch thì KHÔNG coi là đã đúng.
                // Một mục có kiểu dữ liệu lạ đếm là lệch,
                // để EVVOVO không tự nhận đã bật cho một thứ nó không đụng tới được.
                if (!Safe(() => reg.Read(o.Ref)).Matches(o.Kind, o.Target)) return false;
                anyRead = true;
            }
            else
            {
                // Tính năng Windows tùy chọn và dịch vụ không nhất thiết phải tồn tại.
                // Không có trên máy thì bỏ qua; giá trị lạ hoặc đọc lỗi không coi là đúng.
                Snapshot cur;
                // Unlike Safe, a read error here returns false instead of being treated as
                // missing. Otherwise a failing read would let the component be skipped as absent.
                try { cur = reg.Read(o.Ref) ?? Snapshot.Missing; }
                catch { return false; }
                if (!cur.Exists) continue;
                if (!cur.Matches(o.Kind, o.Target)) return false;
                anyRead = true;
            }
        }
        return anyRead;
    }

    // Không có gì EVVOVO đụng tới được trên bản Windows này (mọi mục đều là tính năng Windows
    // tùy chọn mà bản cài không cung cấp). Ẩn khỏi phần Nâng cao thay vì để luôn ở "Tắt".
    public static bool IsUnavailable(Tweak t, IReg reg)
    {
        // A tweak with no service or feature ops is never unavailable.
        var comp = t.Ops.Where(o => IsComponent(o.Ref.Hive)).ToList();
        if (comp.Count == 0) return false;
        foreach (var o in comp)
        {
            // One existing component, or one read error, keeps the tweak visible. The tweak is
            // hidden only when every component reads as missing.
            try { if ((reg.Read(o.Ref) ?? Snapshot.Missing).Exists) return false; }
            catch { return false; }
        }
        return true;
    }

    // Component chưa có trên máy: bỏ qua khi Apply để không vô tình bật tính năng
    // Windows tùy chọn lẫn Service.
    public static List<RegOp> ApplyPlan(Tweak t, IReg reg)
        => t.Ops.Where(o => !IsComponent(o.Ref.Hive) || Safe(() => reg.Read(o.Ref)).Exists).ToList();

    // Thứ tự hoàn tác: tác vụ DISM hoàn tác theo thứ tự ngược; registry thường giữ nguyên thứ tự.
    public static IEnumerable<BackupEntry> UndoOrder(Tweak t, IEnumerable<BackupEntry> backup)
        => t.Slow ? backup.Reverse() : backup;
}
