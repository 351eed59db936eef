/*
 * Classifies the app's settings for a settings-profile file. Each preference key gets a display
 * group and a SettingClass, and each fixed on-disk store name gets a class and a note. The static
 * tables Groups, Keys and Stores are built by small factory helpers when the type initializes, and
 * Keys is then indexed into an ordinal dictionary. Rule, InFile and LabelOf first resolve a key
 * through PrefCatalog.Find before reading those tables. Labels come in Vietnamese and English
 * pairs and are chosen by reading LanguageManager.IsEnglish on each call, so a language switch
 * needs no rebuild.
 */
using SysInfoWpf.Services.Prefs;

namespace SysInfoWpf.Services.SettingsFile;

/// <summary>Một nhóm trong cây cài đặt.</summary>
public sealed class SettingsGroup
{
    public string Id { get; }
    public string Vi { get; }
    public string En { get; }
    /// <summary>
    /// No validation is done here. Id is matched by SettingsGroups.Group with ordinal ==, so it
    /// must equal one of the SettingsGroups constants exactly, including case.
    /// </summary>
    public SettingsGroup(string id, string vi, string en)
    { Id = id; Vi = vi; En = en; }

    /// <summary>Nhãn theo ngôn ngữ đang chọn.</summary>
    public string Label => LanguageManager.IsEnglish ? En : Vi;
}

/// <summary>
/// Quy tắc của một TÊN KHOÁ: thuộc nhóm nào, loại nào, vì sao.
/// </summary>
public sealed class SettingsKeyRule
{
    /// <summary>
    /// Key is stored verbatim, including trailing ".*" patterns such as "hub.policy.*". It is the
    /// lookup key of SettingsGroups.ByKey, so it is matched by exact ordinal equality, never as a
    /// wildcard.
    /// </summary>
    public string Key { get; }
    /// <summary>
    /// Empty for every class C rule built by SettingsGroups.C. Empty matches no group id, so the
    /// group lookup for such a rule yields null.
    /// </summary>
    public string Group { get; }
    public SettingClass Class { get; }
    /// <summary>
    /// Only class C rules pass a reason; A and B rules keep the default "".
    /// </summary>
    public string Reason { get; }
    /// <summary>
    /// A null reason is normalized to "", so Reason is never null for callers.
    /// </summary>
    public SettingsKeyRule(string key, string group, SettingClass cls, string reason = "")
    { Key = key; Group = group; Class = cls; Reason = reason ?? ""; }
}

/// <summary>
/// Quy tắc của một KHO cố định — tệp riêng lẻ hoặc thư mục con.
/// </summary>
public sealed class SettingsStoreRule
{
    public string Name { get; }
    public SettingClass Class { get; }
    public string Note { get; }
    /// <summary>
    /// A null note becomes "", the same as Reason in SettingsKeyRule.
    /// </summary>
    public SettingsStoreRule(string name, SettingClass cls, string note)
    { Name = name; Class = cls; Note = note ?? ""; }
}

/// <summary>
/// Static tables and lookups that decide which setting keys and stores belong in the settings file.
/// Static field initializers run in textual order, so any field that reads another must stay below
/// it; ByKey reads Keys, which is why it comes after.
/// </summary>
public static class SettingsGroups
{
    /// <summary>
    /// Group ids shared by the Groups table, the Keys table and Group(id). The comparison is
    /// ordinal and case-sensitive, so a rule whose group string differs in case would find no
    /// group.
    /// </summary>
    public const string General = "general";
    public const string Tray = "tray";
    public const string Hub = "hub";
    public const string NewPc = "newpc";
    public const string Office = "office";
    public const string Tools = "tools";
    public const string Tests = "tests";
    public const string Account = "account";
    public const string Machine = "machine";

    /// <summary>
    /// Pairs a Vietnamese label with an English one; it is used by both Groups and Labels so every
    /// label keeps the (vi, en) order that SettingsGroup and LabelOf expect.
    /// </summary>
    private static (string vi, string en) B(string vi, string en) => (vi, en);

    /// <summary>
    /// Builds a group from an id constant and a (vi, en) pair.
    /// </summary>
    private static SettingsGroup G(string id, (string vi, string en) t)
        => new SettingsGroup(id, t.vi, t.en);

    /// <summary>
    /// Nine groups in display order. Group(id) returns the first entry with a matching id, so a
    /// repeated id here would hide the later entry.
    /// </summary>
    public static readonly IReadOnlyList<SettingsGroup> Groups = new SettingsGroup[]
    {
        G(General, B("Giao diện và chung", "Appearance and General")),
        G(Tray, B("Khay hệ thống", "System Tray")),
        G(Hub, B("Cài phần mềm", "Software Install")),
        G(NewPc, B("Thiết lập máy mới", "New PC Setup")),
        G(Office, B("Office", "Office")),
        G(Tools, B("Tools và dọn dẹp", "Tools and Cleanup")),
        G(Tests, B("Các bài test", "Tests")),
        G(Account, B("Tài khoản", "Account")),
        G(Machine, B("Theo máy này", "This PC Only")),
    };

    /// <summary>
    /// Every preference key that has a rule. A(key, group) makes class A in the named group, M(key)
    /// makes class B in the Machine group, and C(key, reason) makes class C with no group. Keys
    /// must be unique: ByKey is built from this array with ToDictionary, which throws on a
    /// duplicate. Because that happens during static initialization, the first use of
    /// SettingsGroups would then fail with a TypeInitializationException.
    /// </summary>
    public static readonly IReadOnlyList<SettingsKeyRule> Keys = new SettingsKeyRule[]
    {
        // ---- Giao diện và chung (general) ----------------------------------
        A("ui.theme", General), A("ui.language", General), A("ui.mica", General),
        A("ui.scale", General), A("ui.close_keeps_tray", General),
        A("ui.auto_check_updates", General), A("ui.cpu_temp_warn", General),
        A("ui.cpu_temp_red", General), A("ui.sponsor_collapsed", General),

        // ---- Khay hệ thống (tray) ----------------------------------------
        A("tray.enabled", Tray), A("tray.user_off", Tray), A("tray.dock", Tray),
        A("tray.auto_pin", Tray), A("tray.single_click", Tray),
        A("tray.dock_left", Tray), A("tray.tooltip_all", Tray),
        A("tray.show_units", Tray), A("tray.speed_bits", Tray),
        A("tray.color_mode", Tray), A("tray.fixed_color", Tray), A("tray.font", Tray),
        A("tray.text_size", Tray), A("tray.battery_style", Tray),
        A("tray.refresh_ms", Tray), A("tray.icon1", Tray), A("tray.icon2", Tray),
        A("tray.icon3", Tray), A("tray.icon4", Tray), A("tray.icon5", Tray), A("tray.icon6", Tray), A("tray.net_widget", Tray), A("tray.net_widget_size", Tray),
        A("tray.battery_widget_size", Tray), A("tray.lunar_format", Tray),

        // ---- Cài phần mềm (hub) ------------------------------------------
        A("hub.sort", Hub), A("hub.chip", Hub), A("hub.install_locale", Hub),
        A("hub.advanced_open", Hub), A("hub.nav_open", Hub), A("hub.ext_target", Hub),
        A("hub.cache_gb", Hub), A("hub.parallel", Hub), A("hub.keep_installers", Hub),
        A("hub.kbps", Hub), A("hub.policy.*", Hub),
        A("autoupd.daily_minutes", Hub), A("autoupd.on_battery", Hub),
        A("autoupd.restore_mode", Hub),
        A("uninstall.show_system", Hub), A("uninstall.sort", Hub),
        A("uninstall.chip", Hub), A("uninstall.restore_point", Hub),
        A("tech.shared_cache_gb", Hub),

        // ---- Thiết lập máy mới (newpc) -----------------------------------
        A("newpc.selected", NewPc), A("newpc.opt.*", NewPc), A("newpc.extra_apps", NewPc),
        A("newpc.bext_seen", NewPc), A("newpc.bext_web", NewPc),
        A("newpc.defaults_v", NewPc), A("newpc.chip", NewPc), A("newpc.filter", NewPc),
        A("newpc.session.restore_point", NewPc), A("newpc.session.auto_restart", NewPc),
        A("profiles.*", NewPc),

        // ---- Office ------------------------------------------------------
        A("office.product", Office), A("office.apps", Office), A("office.lang", Office),
        A("office.arch", Office), A("office.channel", Office), A("office.addons", Office),
        A("office.volume", Office), A("office.keep_cache", Office),
        A("office.download_only", Office), A("office.un_mode", Office),
        A("office.tools.chip", Office), A("office.tools.conv_target", Office),
        A("office.tools.lang_pick", Office),

        // ---- Tools, dọn dẹp, máy in --------------------------------------
        A("tools.recent", Tools), A("tools.last_page", Tools),
        A("tools.device_category", Tools), A("tools.startup_filter", Tools),
        A("clean.scan_prefs", Tools), A("clean.temp_age", Tools),
        A("clean.dup_min_size", Tools), A("clean.stale_min_size", Tools),
        A("clean.stale_age", Tools),
        A("bloat.category", Tools), A("bloat.safety", Tools), A("bloat.source", Tools),
        A("bloat.all_store", Tools),
        A("printer.set_default", Tools), A("printer.test_page", Tools),

        // ---- Các bài test ------------------------------------------------
        A("stress.cpu_lines", Tests), A("stress.extra_tiles", Tests), A("stress.loads", Tests),
        A("stress.duration", Tests), A("stress.mem_pct", Tests),
        A("stress.max_temp", Tests), A("stress.auto_stop", Tests),
        A("stress.low_pri", Tests), A("stress.sound", Tests),
        A("gpu.test_res", Tests), A("gpu.duration", Tests), A("gpu.temp_limit", Tests),
        A("gpu.lod", Tests), A("gpu.heavy_effect", Tests), A("gpu.keep_awake", Tests),
        A("ramdeep.time", Tests), A("ramdeep.depth", Tests),
        A("ramlab.tests", Tests), A("gpuai.deep", Tests), A("npu.deep", Tests),
        A("battest.cpu_load_enabled", Tests), A("battest.cpu_load_percent", Tests),
        A("battest.keep_awake", Tests), A("battest.stop_at_percent", Tests),
        A("battest.chime", Tests), A("battest.profile", Tests),
        A("battest.post_action", Tests),

        // ---- Tài khoản ---------------------------------------------------
        A("sync.enabled", Account),

        // ---- Theo máy này (machine) --------------------------------------
        M("office.cache_dir"), M("tech.shared_cache_dir"),
        M("settings.profile_dir"),
        M("tech.shared_cache_write"), M("ai.search_enabled"),
        M("tray.net_widget_x"), M("tray.net_widget_y"), M("tray.battery_widget_x"), M("tray.battery_widget_y"),
        M("ui.start_with_windows"), M("autoupd.enabled"),

        // ---- Loại C: không lên tài khoản — mỗi dòng kèm LÝ DO. ------------
        C("consent.telemetry", "Đồng ý gửi số liệu hỏi ở trình cài, mỗi máy một lần."),
        C("consent.area", "Đồng ý gửi khu vực hỏi riêng trên từng máy."),
        C("consent.area_sent_at", "Bộ đếm gửi số liệu của máy này."),
        C("consent.area_off_sent", "Bộ đếm gửi số liệu của máy này."),
        C("autoupd.consent_utc", "Máy mới phải đọc giải thích và đồng ý tự cập nhật lại."),
        C("account.email", "Danh tính đăng nhập."),
        C("sync.budget", "Bộ đếm yêu cầu đồng bộ trong ngày của máy này."),
        C("newpc.checkpoint", "Việc đang dở qua lần khởi động lại."),
        C("newpc.profile_sync_state", "Trạng thái đồng bộ hồ sơ của máy này."),
        C("driver.block_applied", "Bản ghi việc đã làm trên Windows của máy này."),
        C("ui.roam_defaults", "Bản sao tự sinh cho tài khoản, dựng lại khi khoá gốc đổi."),
        C("settingsfile.autosave", "Công tắc tự lưu trỏ vào tệp trên máy này."),
        C("settingsfile.path", "Đường dẫn tệp tự lưu trên máy này."),
        C("settingsfile.seed_hash", "Dấu tệp mồi đã áp trên máy này."),
    };

    // ---- Kho cố định. ------------------------------------------------------

    public static readonly IReadOnlyList<SettingsStoreRule> Stores = new SettingsStoreRule[]
    {
        // ---- Loại A ------------------------------------------------------
        S("prefs.json", SettingClass.A, "Nguồn của tệp hồ sơ."),
        S("prefs.bak.json", SettingClass.D, "Bản sao lưu lần đăng nhập đầu."),
        S("settings.ini", SettingClass.A, "Trùng khoá prefs, áp qua PrefsLegacyBridge."),
        S("theme.txt", SettingClass.A, "Trùng ui.theme."),
        S("theme_custom.txt", SettingClass.C, "Màu của chủ đề Tuỳ chỉnh (riêng máy)."),
        S("language.txt", SettingClass.A, "Trùng ui.language."),
        S("TrayDesigns", SettingClass.A, "Ảnh riêng của icon khay: chỉ theo tệp, không lên tài khoản."),
        S("technician.json", SettingClass.A, "tech.* (thư mục, cho phép ghi: loại B; trần GB: loại A)."),
        S("auto_update.json", SettingClass.A, "Chỉ phần đã có khoá autoupd.* / hub.policy.*; Pins / Pending là dữ liệu."),
        S("profiles", SettingClass.A, "Hồ sơ bộ app: đã lên prefs thì theo prefs, còn lại vào newpc.library."),
        S("ad_state.json", SettingClass.A, "Nay là khoá ui.sponsor_collapsed."),
        S("battery_test_config.json", SettingClass.A, "Kho cũ, đã nhập vào battest.*."),

        // ---- Loại C ------------------------------------------------------
        S("account_email.txt", SettingClass.C, "Danh tính."),
        S("account_name.txt", SettingClass.C, "Danh tính."),
        S("shoplic.dat", SettingClass.C, "Bản quyền."),
        S("state.dat", SettingClass.C, "Bản quyền."),
        S("license_device_fallback.json", SettingClass.C, "Bản quyền."),
        S("vp.dat", SettingClass.C, "Chính sách phiên bản."),
        S("catalog-floor.dat", SettingClass.C, "Chống hạ cấp danh mục."),
        S("printer-catalog-floor.dat", SettingClass.C, "Chống hạ cấp danh mục driver máy in."),
        S("installation.id", SettingClass.C, "Danh tính cài đặt."),
        S("install.seed", SettingClass.C, "Hàng đợi sự kiện cài / cập nhật (thống kê cài lại theo máy)."),
        S("uninstall.pending", SettingClass.C, "Hàng đợi lần gỡ khi offline (thống kê cài lại theo máy)."),
        S("last_run_version.txt", SettingClass.C, "Bản chạy lần trước, để nhận biết cập nhật không qua bộ cài."),
        S("telemetry_consent.txt", SettingClass.C, "Bản sao lựa chọn gửi số liệu cho bộ cài đọc khi gỡ."),
        S("ai_seed.done", SettingClass.C, "Dấu đã áp ô \"Bật sẵn Tìm bằng AI\" của bộ cài trên máy này."),
        S("feedback_state.json", SettingClass.C, "Trạng thái góp ý của máy này."),
        S("lunar_reminders.json", SettingClass.C, "Ngày giỗ / sinh nhật người dùng tự nhập (dữ liệu riêng, không thuộc hồ sơ cài đặt)."),
        S("lunar_reminders_fired.json", SettingClass.C, "Trạng thái đã nhắc của tiến trình nền."),
        S("lunar_reminders_snooze.json", SettingClass.C, "Thẻ nhắc đang hẹn nhắc lại sau."),
        S("lunar_marks.json", SettingClass.C, "Ngày người dùng tự đánh dấu màu trên Lịch vạn niên (dữ liệu riêng)."),
        S("lunar_weather.json", SettingClass.C, "Thời tiết Lịch vạn niên: tỉnh đã chọn, bật/tắt và bản cache gần nhất (Open-Meteo)."),
        S("sounds", SettingClass.C, "Âm thanh nhắc người dùng tải lên (tệp WAV đã cắt)."),
        S("legal_cache.json", SettingClass.C, "Bộ đệm máy chủ."),
        S("reported.json", SettingClass.C, "Bộ đệm máy chủ."),
        S("hwdb", SettingClass.C, "Bộ đệm máy chủ."),
        S("hwdb_check.txt", SettingClass.C, "Bộ đệm máy chủ."),
        S("hwdb_confidence.txt", SettingClass.C, "Bộ đệm máy chủ."),
        S("panel_cache.json", SettingClass.C, "Bộ đệm máy chủ."),
        S("panel_pv.txt", SettingClass.C, "Bộ đệm máy chủ."),
        S("gpu_specs.json", SettingClass.C, "Bộ đệm máy chủ."),
        S("search_rules.json", SettingClass.C, "Bộ đệm máy chủ."),
        S("availability.json", SettingClass.C, "Bộ đệm máy chủ."),
        S("ai", SettingClass.C, "Model AI + chỉ mục đã tính trên máy (tìm kiếm AI): dữ liệu lớn, tải lại được, không thuộc hồ sơ."),
        S("config.json", SettingClass.C, "Cấu hình model AI (tệp của HuggingFace trong thư mục ai), không phải cài đặt."),
        S("availability.last", SettingClass.C, "Bộ đệm máy chủ."),
        S("availability.seq", SettingClass.C, "Bộ đệm máy chủ."),
        S("winget_list.json", SettingClass.C, "Bộ đệm danh sách winget."),
        S("icons", SettingClass.C, "Bộ đệm icon."),
        S("software", SettingClass.C, "Bộ đệm phần mềm."),
        S("printers", SettingClass.C, "Bộ đệm danh mục driver máy in."),
        S("WebView2", SettingClass.C, "Bộ đệm trình duyệt nhúng."),
        S("newpc_checkpoint.json", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("profile_run.json", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("PagefileResume.json", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("bootops.json", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("queue.json", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("job.txt", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("qa98job.dat", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("result.txt", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("hiberboot.txt", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("convert_pending.json", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("defender_followup.flag", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("bitlocker_resume.txt", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("defender_followup.flag", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("winre_state.txt", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("EVVOVO_Battery_CrashRecovery.json", SettingClass.C, "Việc đang dở qua lần khởi động lại."),
        S("partition_experimental.flag", SettingClass.C, "Cờ thử nghiệm của máy này."),
        S("install_jobs.json", SettingClass.D, "Lịch sử."),
        S("screen_dimming_backup.json", SettingClass.D, "Giá trị registry gốc trước khi tắt tự đổi độ sáng (theo máy)."),
        S("battery_history.json", SettingClass.D, "Lịch sử."),
        S("bloatware_history.json", SettingClass.D, "Lịch sử."),
        S("RamDeepTest", SettingClass.D, "Lịch sử."),
        S("NetMonitor", SettingClass.D, "Giám sát mạng: thư mục dữ liệu riêng của máy."),
        S("blocked_list.json", SettingClass.D, "Giám sát mạng: danh sách IP / dải đã chặn (dữ liệu máy, đồng bộ Firewall)."),
        S("desc_cache.json", SettingClass.D, "Giám sát mạng: cache mô tả IP."),
        S("known_procs.json", SettingClass.D, "Giám sát mạng: chương trình quen đã thấy."),
        S("notes.json", SettingClass.D, "Giám sát mạng: ghi chú theo IP."),
        S("range_notes.json", SettingClass.D, "Giám sát mạng: ghi chú theo dải IP."),
        S("history.json", SettingClass.D, "Giám sát mạng: lịch sử kết nối 30 ngày."),
        S("trusted.json", SettingClass.D, "Giám sát mạng: chương trình tin cậy (bỏ qua cảnh báo)."),
        S("badip_firehol_level1.netset", SettingClass.D, "Giám sát mạng: danh sách IP xấu tải về (tự cập nhật hằng ngày)."),
        S("badip_spamhaus_drop.txt", SettingClass.D, "Giám sát mạng: danh sách IP xấu tải về (tự cập nhật hằng ngày)."),
        S("geo_country.bin", SettingClass.D, "Giám sát mạng: bảng quốc gia theo IP (DB-IP Lite, tự cập nhật hằng tháng)."),
        S("manifest.json", SettingClass.D, "Kết quả RAM Deep."),
        S("README.txt", SettingClass.D, "Kết quả RAM Deep."),
        S("crash", SettingClass.D, "Nhật ký."),
        S("startup_crash.txt", SettingClass.D, "Nhật ký."),
        S("PartitionLogs", SettingClass.D, "Nhật ký."),
        S("PartitionMoves", SettingClass.D, "Nhật ký."),
        S("PartitionTest", SettingClass.D, "Ổ ảo thử."),
        S("EVVOVO_KhoiPhuc_TepLoi.txt", SettingClass.D, "Nhật ký."),
        S("i18n_missing.txt", SettingClass.D, "Nhật ký."),
        S("i18n_late.txt", SettingClass.D, "Nhật ký."),
        S("uninstall_undo.json", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("RegBackup", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("DefenderBackup", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("exclusions.txt", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("deep.json", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("avclean", SettingClass.D, "Trạng thái gỡ sạch diệt virus của máy này."),
        S("state.json", SettingClass.D, "Trạng thái gỡ sạch diệt virus của máy này."),
        S("startup_deleted.json", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("tweaks_backup.json", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("Backups", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("Backup", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("OfficeBackup", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("OfficeLanguage", SettingClass.D, "Gói ngôn ngữ Office đã tải."),
        S("sys", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("ultimate_scheme.txt", SettingClass.D, "Sao lưu để Hoàn tác trên máy này."),
        S("SettingsBackups", SettingClass.D, "Bản sao lưu trước khi áp hồ sơ cài đặt."),

        // ---- File tạm sống ngắn / rác Windows trong các thư mục trên -----
        S("autoupdate-task-", SettingClass.D, "Tệp tạm khi tạo tác vụ."),
        S("dcm-", SettingClass.D, "Thư mục tạm khi tải trình cài Dell Command | Monitor, xoá sau khi cài."),
        S("desktop.ini", SettingClass.D, "Tệp của Windows trong thư mục Startup, không phải kho của app."),
        S("con.json", SettingClass.D, "Tên dành riêng của Windows dùng để kiểm tên tệp, không phải kho."),
        S("set.privacy.id", SettingClass.D, "Khoá dịch, không phải tệp."),
        S("set.tray.txt", SettingClass.D, "Khoá dịch, không phải tệp."),
    };

    /// <summary>Tra nhóm theo id. Id lạ → null.</summary>
    public static SettingsGroup? Group(string id)
        => Groups.FirstOrDefault(g => g.Id == id);

    /// <summary>
    /// Ordinal index of Keys by rule key. It must be declared after Keys; otherwise Keys would
    /// still be null when this initializer runs, and ToDictionary would throw.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, SettingsKeyRule> ByKey =
        Keys.ToDictionary(r => r.Key, System.StringComparer.Ordinal);

    /// <summary>
    /// Danh sách xem trước cho ô "Cần sao lưu lên máy chủ": đúng mảng khoá
    /// <see cref="RoamDefaults.Keys"/> — một nguồn duy nhất.
    /// </summary>
    public static readonly IReadOnlyList<string> RoamKeys = RoamDefaults.Keys;

    /// <summary>
    /// Nhãn cho ô danh sách xem trước. Tiền tố dài nhất khớp thắng.
    /// </summary>
    private static readonly (string Key, (string vi, string en) Label)[] Labels =
        new (string, (string, string))[]
    {
        ("ui.theme", B("Chủ đề màu", "Color theme")),
        ("ui.language", B("Ngôn ngữ", "Language")),
        ("ui.scale", B("Cỡ giao diện", "Interface size")),
        ("ui.mica", B("Hiệu ứng nền Mica", "Mica background")),
        ("ui.close_keeps_tray", B("Đóng cửa sổ vẫn giữ khay", "Closing keeps the tray")),
        ("ui.auto_check_updates", B("Tự kiểm tra cập nhật", "Check for updates automatically")),
        ("ui.cpu_temp", B("Ngưỡng nhiệt độ CPU", "CPU temperature threshold")),
        ("ai.search_enabled", B("Tìm kiếm AI trên máy", "On-device AI search")),
        ("ui.sponsor_collapsed", B("Thu gọn thẻ tài trợ", "Collapse sponsor card")),
        ("ui.start_with_windows", B("Khởi động cùng Windows", "Start with Windows")),
        ("ui.", B("Giao diện", "Interface")),
        ("tray.icon", B("Icon khay", "Tray icon")),
        ("tray.net_widget", B("Khung tốc độ mạng", "Network speed box")),
        ("tray.battery_widget", B("Khung pin", "Battery box")),
        ("tray.", B("Khay hệ thống", "System tray")),
        ("hub.policy.", B("Chính sách cập nhật ứng dụng", "App update policy")),
        ("hub.cache_gb", B("Bộ nhớ đệm bộ cài", "Installer cache")),
        ("hub.parallel", B("Tải song song", "Parallel downloads")),
        ("hub.kbps", B("Giới hạn băng thông", "Bandwidth limit")),
        ("hub.keep_installers", B("Giữ lại bộ cài", "Keep installers")),
        ("hub.", B("Cài phần mềm", "Software install")),
        ("autoupd.enabled", B("Tự cập nhật nền", "Background auto-update")),
        ("autoupd.", B("Tự cập nhật phần mềm", "Software auto-update")),
        ("uninstall.", B("Gỡ phần mềm", "Uninstall")),
        ("tech.shared_cache_gb", B("Trần cache dùng chung", "Shared cache limit")),
        ("tech.", B("Thư mục cache dùng chung", "Shared cache folder")),
        ("newpc.opt.", B("Tuỳ chọn thiết lập Windows", "Windows setup option")),
        ("newpc.", B("Thiết lập máy mới", "New PC setup")),
        ("profiles.", B("Hồ sơ bộ app", "App set profile")),
        ("office.cache_dir", B("Thư mục cache Office", "Office cache folder")),
        ("office.tools.", B("Công cụ Office", "Office tools")),
        ("office.", B("Cài Office", "Office install")),
        ("tools.", B("Tools", "Tools")),
        ("clean.", B("Dọn dẹp", "Cleanup")),
        ("bloat.", B("Gỡ bloatware", "Bloatware removal")),
        ("printer.", B("Máy in", "Printer")),
        ("stress.", B("Stress test", "Stress test")),
        ("gpuai.", B("Test GPU AI", "GPU AI test")),
        ("gpu.", B("Test GPU", "GPU test")),
        ("ramdeep.", B("Test RAM chuyên sâu", "Deep RAM test")),
        ("ramlab.", B("RAM Lab", "RAM Lab")),
        ("npu.", B("Test NPU", "NPU test")),
        ("battest.", B("Test pin", "Battery test")),
        ("sync.", B("Tự lưu vào tài khoản", "Save to account automatically")),
    };

    /// <summary>
    /// Class A rule in the given group.
    /// </summary>
    private static SettingsKeyRule A(string key, string group)
        => new SettingsKeyRule(key, group, SettingClass.A);

    /// <summary>
    /// Class B rule, always placed in the Machine group, so machine-only keys show under the "This
    /// PC Only" label when they have no prefix label.
    /// </summary>
    private static SettingsKeyRule M(string key)
        => new SettingsKeyRule(key, Machine, SettingClass.B);

    /// <summary>
    /// Class C rule with an empty group and the given reason; LabelOf cannot fall back to a group
    /// name for these keys.
    /// </summary>
    private static SettingsKeyRule C(string key, string reason)
        => new SettingsKeyRule(key, "", SettingClass.C, reason);

    /// <summary>Quy tắc của khoá (tra qua PrefCatalog.Find); không có quy tắc → null.</summary>
    public static SettingsKeyRule? Rule(string key)
    {
        // The table is not searched with the raw key. It is searched with the Key of the catalog
        // entry that PrefCatalog.Find returns, so a rule applies only when that catalog key is
        // textually identical to the rule's Key. When Find returns null, no rule is found.
        var d = PrefCatalog.Find(key);
        // A catalog entry that exists but has no row in Keys also gives null, the same as an
        // unknown key.
        return d != null && ByKey.TryGetValue(d.Key, out var r) ? r : null;
    }

    /// <summary>Khoá có thuộc tệp cài đặt không (loại A hoặc B).</summary>
    public static bool InFile(string key)
    {
        // This compares SettingClass by its underlying enum values, so the answer is true for
        // every class whose value is not above B's. Reordering or renumbering SettingClass members
        // would change which keys count as in-file. A key with no rule is never in the file.
        var r = Rule(key); return r != null && r.Class <= SettingClass.B;
    }

    /// <summary>Nhãn của khoá (tra Labels theo tiền tố dài nhất). Không có nhãn
    /// -> trả tên nhóm của khoá, nếu vẫn không thấy thì để trống.</summary>
    public static string LabelOf(string key)
    {
        (string Key, (string vi, string en) Label) hit = default!;
        // Scans every label prefix with ordinal StartsWith and keeps the longest match, so the
        // order of Labels does not matter. For example, "ui.cpu_temp_warn" matches both "ui." (3
        // characters) and "ui.cpu_temp" (11 characters), and "ui.cpu_temp" wins.
        // "tray.net_widget_x" takes "tray.net_widget" over "tray.". "gpuai.deep" does not match
        // "gpu.", because its fourth character is 'a', not '.'. The key must not be null, or
        // StartsWith throws NullReferenceException. When two prefixes have equal length, the
        // strict > keeps the first one.
        foreach (var l in Labels)
            if (key.StartsWith(l.Key, StringComparison.Ordinal) && (hit.Key == null || l.Key.Length > hit.Key.Length))
                hit = l;
        // hit starts as default, so its Key is null until a prefix matches; a non-null Key means a
        // label was found.
        if (hit.Key != null) return LanguageManager.IsEnglish ? hit.Label.en : hit.Label.vi;
        // Fallback path: rule, then group, then group label. Class C rules have an empty group,
        // and a key with no rule uses "". Neither matches any group id, so both return "". For
        // example, "consent.telemetry" matches no prefix and its rule has group "", so its label
        // is "". An M key with no prefix label would show the Machine group's label, but only if
        // PrefCatalog.Find resolves it.
        return Group(Rule(key)?.Group ?? "")?.Label ?? "";
    }

    /// <summary>
    /// Builds a store rule. Stores is a plain array with no index in this class, so repeated names
    /// cause no error here.
    /// </summary>
    private static SettingsStoreRule S(string name, SettingClass cls, string note)
        => new SettingsStoreRule(name, cls, note);
}
