/*
 * The catalog holds every tweak as plain data: id, group, names and notes in both languages,
 * optional build range, an optional policy key that marks it managed, and ops built with Cu, Lm,
 * Svc, FeatOff and Sz. NeedsAdmin and Slow are derived from the ops' hives, so any Lm, Svc or
 * FeatOff op requires Administrator, and a FeatOff op also reverses the undo order. Retired keeps
 * tweaks that are no longer offered so their saved backups still match a tweak. C# runs field
 * initializers within one partial declaration in text order, which is why WindowsDefaults sits
 * below Catalog in the same declaration.
 */
using System.Linq;

namespace SysInfoWpf.Services;

// Danh mục các Tweak theo nhóm.
public static partial class TweakLogic
{
    // Thiết lập vùng: registry HKCU, tài khoản này, không cần Administrator.
    private static RegOp Sz(string name, string v)
        => Cu(Intl, name, v, Kind.String);
    /// <summary>
    /// Every op passed here comes from Sz, so each one is an HKCU String value under Intl. That is
    /// exactly what IsLocaleFormat checks, so Undo without a backup can route these tweaks to
    /// RestoreLocaleDefault.
    /// </summary>
    private static Tweak Region(string id, string vi, string en, string noteVi, string noteEn,
        params RegOp[] ops)
    {
        // Ops is not set in the initializer, so it keeps the empty list that Tweak gives it by
        // default.
        Tweak t = new() { Id = id, Group = Group.Region, Vi = vi, En = en, NoteVi = noteVi, NoteEn = noteEn };
        // AddRange appends to that default list. The catalog entries' Ops = { ... } form does the
        // same, adding to the existing list rather than replacing it.
        t.Ops.AddRange(ops);
        return t;
    }

    /// <summary>
    /// Ids are the Store keys used by Apply and Undo, so renaming an id leaves its saved backup
    /// unreachable. MinBuild and MaxBuild go through BuildOk. For example, copilot_off (22621 to
    /// 26099) is Unsupported on build 26100, and because MaxBuild &gt;= 22000 it gets the "no
    /// longer works" reason. explorer_full_path (MaxBuild 21999) on build 22631 gets the "Windows
    /// 10 only" reason. When any value exists at ManagedBy, IsManaged makes Apply return Managed
    /// without writing. hags_on, game_mode, smb1_off and ps2_off have no WindowsDefaults entry, so
    /// Undo without a backup returns Unknown for them.
    /// </summary>
    public static readonly IReadOnlyList<Tweak> Catalog =
    [
        new()
        {
            // Cu defaults to Kind.DWord, so a value that already exists as a String "0" does not
            // match. Apply overwrites it as a DWord; only Kind.Other values are left alone.
            Id = "show_ext", Group = Group.General, Vi = "Hiện đuôi tệp (.exe, .pdf…) trong File Explorer", En = "Show file extensions (.exe, .pdf…) in File Explorer",
            Recommended = true,
            Ops = { Cu(Adv, "HideFileExt", "0") },
        },
        new()
        {
            Id = "show_hidden", Group = Group.General, Vi = "Hiện tệp và thư mục ẩn", En = "Show hidden files and folders",
            Ops = { Cu(Adv, "Hidden", "1") },
        },
        new()
        {
            Id = "explorer_thispc", Group = Group.General, Vi = "File Explorer mở vào This PC", En = "Open File Explorer to This PC",
            Ops = { Cu(Adv, "LaunchTo", "1") },
        },
        new()
        {
            Id = "explorer_full_path", Group = Group.General, Vi = "Hiện đường dẫn đầy đủ trên thanh tiêu đề File Explorer", En = "Show the full path in the File Explorer title bar",
            MaxBuild = 21999, // Windows 10
            Ops = { Cu("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\CabinetState", "FullPath", "1") },
        },
        new()
        {
            Id = "explorer_compact", Group = Group.General, Vi = "File Explorer dạng gọn (giảm khoảng cách giữa các mục)", En = "Compact view in File Explorer (less space between items)",
            MinBuild = 22000, // Windows 11
            Ops = { Cu(Adv, "UseCompactMode", "1") },
        },
        new()
        {
            Id = "no_web_search", Group = Group.General, Vi = "Tắt kết quả web (Bing) trong ô tìm kiếm Start", En = "Turn off web (Bing) results in Start search",
            Recommended = true,
            NoteVi = "Có hiệu lực sau khi đăng xuất hoặc khởi động lại Explorer.", NoteEn = "Takes effect after signing out or restarting Explorer.",
            // Available from Windows 10 2004 (build 19041).
            MinBuild = 19041,
            Ops = { Cu("Software\\Policies\\Microsoft\\Windows\\Explorer", "DisableSearchBoxSuggestions", "1") },
            ManagedBy = new(Hive.HKLM, "SOFTWARE\\Policies\\Microsoft\\Windows\\Explorer", "DisableSearchBoxSuggestions"),
        },
        new()
        {
            Id = "long_paths", Group = Group.General, Vi = "Cho phép đường dẫn dài hơn 260 ký tự (Long Paths)", En = "Allow paths longer than 260 characters (Long Paths)",
            NoteVi = "Cần Administrator; chỉ có tác dụng với ứng dụng hỗ trợ đường dẫn dài.",
            NoteEn = "Needs Administrator; only works with apps that support long paths.",
            Ops = { new(new(Hive.HKLM, "SYSTEM\\CurrentControlSet\\Control\\FileSystem", "LongPathsEnabled"), Kind.DWord, "1") },
        },
        new()
        {
            Id = "numlock_logon", Group = Group.General, Vi = "Bật NumLock sau khi đăng nhập", En = "Turn on NumLock after signing in",
            NoteVi = "Có hiệu lực từ lần đăng nhập sau. Laptop không có cụm phím số riêng không nên bật vì một số phím chữ có thể gõ ra số.",
            NoteEn = "Takes effect at the next sign-in. Avoid on laptops without a separate number pad, where some letter keys may type numbers.",
            Ops = { Cu("Control Panel\\Keyboard", "InitialKeyboardIndicators", "2", Kind.String) },
        },
        new()
        {
            Id = "dark_mode", Group = Group.General, Vi = "Chế độ tối cho Windows và ứng dụng", En = "Dark mode for Windows and apps",
            NoteVi = "Chỉ tài khoản này; đổi ngay, ứng dụng đang mở có thể cần mở lại.", NoteEn = "This account only; applies at once, open apps may need reopening.",
            Ops =
            {
                Cu(Personalize, "AppsUseLightTheme", "0"),
                Cu(Personalize, "SystemUsesLightTheme", "0"),
            },
        },
        new()
        {
            Id = "transparency_off", Group = Group.General, Vi = "Tắt hiệu ứng trong suốt", En = "Turn off transparency effects",
            Ops = { Cu(Personalize, "EnableTransparency", "0") },
        },
        new()
        {
            Id = "storage_sense", Group = Group.General, Vi = "Bật Storage Sense (tự dọn tệp tạm khi ổ sắp đầy)", En = "Turn on Storage Sense (cleans temp files when the drive gets full)",
            Ops = { Cu("Software\\Microsoft\\Windows\\CurrentVersion\\StorageSense\\Parameters\\StoragePolicy", "01", "1") },
        },
        new()
        {
            Id = "sticky_keys_off", Group = Group.General, Vi = "Tắt hộp hỏi Sticky Keys khi nhấn Shift 5 lần", En = "Turn off the Sticky Keys prompt after pressing Shift 5 times",
            Ops = { Cu("Control Panel\\Accessibility\\StickyKeys", "Flags", "506", Kind.String) },
        },
        new()
        {
            Id = "edge_background_off", Group = Group.General, Vi = "Edge: không chạy sẵn lúc khởi động và không chạy nền sau khi đóng", En = "Edge: no Startup boost and no running in the background after closing",
            NoteVi = "Bớt tiến trình Edge chiếm RAM / CPU khi không dùng; Edge mở lần đầu chậm hơn một chút. Cần Administrator. Đặt chính sách máy; trình duyệt sẽ hiện \"do tổ chức quản lý\". Mở lại trình duyệt để áp dụng.",
            NoteEn = "Fewer idle Edge processes using RAM / CPU; Edge opens slightly slower the first time. Needs Administrator. Sets a machine policy; the browser will show \"managed by your organization\". Reopen the browser to apply.",
            Ops =
            {
                Lm(EdgePol, "StartupBoostEnabled", "0"),
                Lm(EdgePol, "BackgroundModeEnabled", "0"),
            },
        },
        new()
        {
            Id = "taskbar_left", Group = Group.Taskbar, Vi = "Căn biểu tượng thanh tác vụ sang trái", En = "Align taskbar icons to the left",
            Recommended = false,
            MinBuild = 22000, // Windows 11
            Ops = { Cu(Adv, "TaskbarAl", "0") },
        },
        new()
        {
            Id = "taskbar_no_taskview", Group = Group.Taskbar, Vi = "Ẩn nút Task View trên thanh tác vụ", En = "Hide the Task View button on the taskbar",
            Ops = { Cu(Adv, "ShowTaskViewButton", "0") },
        },
        new()
        {
            Id = "taskbar_search_icon", Group = Group.Taskbar, Vi = "Ô tìm kiếm trên thanh tác vụ chỉ hiện biểu tượng", En = "Show only the search icon on the taskbar",
            Ops = { Cu("Software\\Microsoft\\Windows\\CurrentVersion\\Search", "SearchboxTaskbarMode", "1") },
        },
        new()
        {
            Id = "snap_assist_off", Group = Group.Taskbar, Vi = "Tắt gợi ý cửa sổ ghép kèm khi Snap (Snap Assist)", En = "Turn off Snap Assist suggestions after snapping a window",
            Ops = { Cu(Adv, "SnapAssist", "0") },
        },
        new()
        {
            Id = "snap_layouts_hover_off", Group = Group.Taskbar, Vi = "Tắt bảng bố cục Snap khi rê chuột vào nút phóng to", En = "Turn off Snap layouts when hovering over the maximize button",
            MinBuild = 22000,
            Ops = { Cu(Adv, "EnableSnapAssistFlyout", "0") },
        },
        new()
        {
            Id = "taskbar_end_task", Group = Group.Taskbar, Vi = "Thêm End Task vào menu chuột phải trên thanh tác vụ", En = "Add End Task to the taskbar right-click menu",
            NoteVi = "Có thể cần khởi động lại Explorer.", NoteEn = "May need an Explorer restart.",
            MinBuild = 22631,
            Ops = { Cu(Adv + "\\TaskbarDeveloperSettings", "TaskbarEndTask", "1") },
        },
        new()
        {
            Id = "widgets_off", Group = Group.Taskbar, Vi = "Tắt Widgets bằng chính sách Windows", En = "Turn off Widgets with a Windows policy",
            NoteVi = "Cần Administrator; có hiệu lực sau khi đăng xuất.", NoteEn = "Needs Administrator; takes effect after signing out.",
            MinBuild = 22000, // Windows 11
            Ops = { new(new(Hive.HKLM, "SOFTWARE\\Policies\\Microsoft\\Dsh", "AllowNewsAndInterests"), Kind.DWord, "0") },
        },
        new()
        {
            Id = "game_mode", Group = Group.Game, Vi = "Bật Game Mode", En = "Turn on Game Mode",
            Recommended = true,
            Ops = { Cu("Software\\Microsoft\\GameBar", "AutoGameModeEnabled", "1") },
        },
        new()
        {
            Id = "mouse_accel_off", Group = Group.Game, Vi = "Tắt tăng tốc chuột (Enhance pointer precision)", En = "Turn off mouse acceleration (Enhance pointer precision)",
            NoteVi = "Có hiệu lực sau khi đăng xuất.", NoteEn = "Takes effect after signing out.",
            Ops =
            {
                Cu("Control Panel\\Mouse", "MouseSpeed", "0", Kind.String),
                Cu("Control Panel\\Mouse", "MouseThreshold1", "0", Kind.String),
                Cu("Control Panel\\Mouse", "MouseThreshold2", "0", Kind.String),
            },
        },
        new()
        {
            Id = "hags_on", Group = Group.Game, Vi = "Bật lập lịch GPU tăng tốc phần cứng (HAGS)", En = "Turn on hardware-accelerated GPU scheduling (HAGS)",
            NoteVi = "Cần Administrator và khởi động lại; chỉ có tác dụng với GPU/driver hỗ trợ.",
            NoteEn = "Needs Administrator and a restart; only works with supported GPUs/drivers.",
            MinBuild = 19041,
            Ops = { new(new(Hive.HKLM, "SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers", "HwSchMode"), Kind.DWord, "2") },
        },
        new()
        {
            Id = "ad_id_off", Group = Group.Settings, Vi = "Tắt mã quảng cáo (Advertising ID)", En = "Turn off the advertising ID",
            Recommended = true,
            Ops = { Cu("Software\\Microsoft\\Windows\\CurrentVersion\\AdvertisingInfo", "Enabled", "0") },
            ManagedBy = new(Hive.HKLM, "SOFTWARE\\Policies\\Microsoft\\Windows\\AdvertisingInfo", "DisabledByGroupPolicy"),
        },
        new()
        {
            Id = "start_suggestions_off", Group = Group.Settings, Vi = "Tắt ứng dụng gợi ý trong Start", En = "Turn off suggested apps in Start",
            Recommended = true,
            Ops =
            {
                Cu(Cdm, "SystemPaneSuggestionsEnabled", "0"),
                Cu(Cdm, "SubscribedContent-338388Enabled", "0"),
                Cu(Adv, "Start_IrisRecommendations", "0"),
            },
        },
        new()
        {
            Id = "lockscreen_tips_off", Group = Group.Settings, Vi = "Tắt mẹo và quảng cáo trên màn hình khóa", En = "Turn off tips and ads on the lock screen",
            Recommended = true,
            Ops =
            {
                Cu(Cdm, "RotatingLockScreenOverlayEnabled", "0"),
                Cu(Cdm, "SubscribedContent-338387Enabled", "0"),
            },
        },
        new()
        {
            Id = "tips_off", Group = Group.Settings, Vi = "Tắt thông báo mẹo và gợi ý của Windows", En = "Turn off Windows tips and suggestions notifications",
            Recommended = true,
            Ops = { Cu(Cdm, "SubscribedContent-338389Enabled", "0") },
        },
        new()
        {
            Id = "tailored_off", Group = Group.Settings, Vi = "Tắt trải nghiệm cá nhân hóa theo dữ liệu chẩn đoán", En = "Turn off tailored experiences from diagnostic data",
            Recommended = true,
            Ops = { Cu("Software\\Microsoft\\Windows\\CurrentVersion\\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", "0") },
        },
        new()
        {
            MaxBuild = 26099,
            Id = "copilot_off", Group = Group.Settings, Vi = "Tắt Copilot tích hợp trong Windows bằng chính sách", En = "Turn off the built-in Windows Copilot with a policy",
            NoteVi = "Không gỡ ứng dụng Copilot riêng; ứng dụng đó gỡ ở trang Gỡ Bloatware.",
            NoteEn = "Does not remove the separate Copilot app; remove that on the Bloatware page.",
            MinBuild = 22621,
            Ops = { Cu("Software\\Policies\\Microsoft\\Windows\\WindowsCopilot", "TurnOffWindowsCopilot", "1") },
            ManagedBy = new(Hive.HKLM, "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsCopilot", "TurnOffWindowsCopilot"),
        },
        new()
        {
            MinBuild = 26100,
            Id = "recall_off", Group = Group.Settings, Vi = "Không lưu ảnh chụp màn hình cho Recall", En = "Do not save screen snapshots for Recall",
            NoteVi = "Chỉ có tác dụng trên máy có Recall (Copilot+ PC).", NoteEn = "Only affects PCs with Recall (Copilot+ PCs).",
            Ops = { Cu("Software\\Policies\\Microsoft\\Windows\\WindowsAI", "DisableAIDataAnalysis", "1") },
            ManagedBy = new(Hive.HKLM, "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI", "DisableAIDataAnalysis"),
        },
        new()
        {
            MinBuild = 26100,
            Id = "click_to_do_off", Group = Group.Settings, Vi = "Tắt Click to Do (phân tích nội dung màn hình bằng AI) bằng chính sách", En = "Turn off Click to Do (AI analysis of on-screen content) with a policy",
            NoteVi = "Chỉ có tác dụng trên máy có Click to Do (Copilot+ PC). Có hiệu lực sau khi đăng xuất.",
            NoteEn = "Only affects PCs with Click to Do (Copilot+ PCs). Takes effect after signing out.",
            Ops = { Cu("Software\\Policies\\Microsoft\\Windows\\WindowsAI", "DisableClickToDo", "1") },
            ManagedBy = new(Hive.HKLM, "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI", "DisableClickToDo"),
        },
        new()
        {
            Id = "ink_typing_off", Group = Group.Settings, Vi = "Tắt tự học chữ viết tay và gõ phím (từ điển cá nhân)", En = "Turn off automatic learning of handwriting and typing (personal dictionary)",
            NoteVi = "Windows không thu thập từ đã gõ / viết tay để làm từ điển riêng; gõ phím và bút vẫn dùng bình thường. Có hiệu lực sau khi đăng xuất.",
            NoteEn = "Windows stops collecting typed / handwritten words for a personal dictionary; typing and pen keep working. Takes effect after signing out.",
            Ops =
            {
                Cu("Software\\Policies\\Microsoft\\InputPersonalization", "RestrictImplicitInkCollection", "1"),
                Cu("Software\\Policies\\Microsoft\\InputPersonalization", "RestrictImplicitTextCollection", "1"),
            },
            ManagedBy = new(Hive.HKLM, "SOFTWARE\\Policies\\Microsoft\\InputPersonalization", "RestrictImplicitTextCollection"),
        },
        new()
        {
            MinBuild = 19041,
            Id = "search_highlights_off", Group = Group.Settings, Vi = "Tắt điểm nổi bật tìm kiếm (hình minh họa, tin trong ô tìm kiếm)", En = "Turn off search highlights (illustrations and news in the search box)",
            NoteVi = "Chỉ tài khoản này. Có thể cần khởi động lại Explorer.", NoteEn = "This account only. May need an Explorer restart.",
            Ops = { Cu("Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings", "IsDynamicSearchBoxEnabled", "0") },
            ManagedBy = new(Hive.HKLM, "SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Search", "EnableDynamicContentInWSB"),
        },
        new()
        {
            MinBuild = 22621,
            Id = "start_account_notif_off", Group = Group.Settings, Vi = "Tắt thông báo liên quan tài khoản trong Start (nhắc OneDrive, Microsoft 365)", En = "Turn off account-related notifications in Start (OneDrive, Microsoft 365 prompts)",
            Ops = { Cu(Adv, "Start_AccountNotifications", "0") },
        },
        new()
        {
            Id = "background_apps_off", Group = Group.Settings, Vi = "Không cho ứng dụng Store chạy nền (chính sách toàn máy)", En = "Do not let Store apps run in the background (machine policy)",
            NoteVi = "Chú ý: ứng dụng Store (Phone Link, WhatsApp…) không nhận thông báo / đồng bộ khi đang đóng. Bớt tiến trình chạy ngầm, đỡ tốn pin. Không ảnh hưởng phần mềm cài thường và Windows Security. Cần Administrator; Cài đặt Windows sẽ báo \"do tổ chức quản lý\".",
            NoteEn = "Warning: Store apps (Phone Link, WhatsApp…) get no notifications / sync while closed. Fewer background processes, better battery. Does not affect regular desktop programs or Windows Security. Needs Administrator; Windows Settings will show \"managed by your organization\".",
            Ops = { Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\AppPrivacy", "LetAppsRunInBackground", "2") },
        },
        new()
        {
            Id = "settings_ads_off", Group = Group.Settings, Vi = "Tắt nội dung gợi ý trong ứng dụng Cài đặt", En = "Turn off suggested content in the Settings app",
            Ops =
            {
                Cu(Cdm, "SubscribedContent-338393Enabled", "0"),
                Cu(Cdm, "SubscribedContent-353694Enabled", "0"),
                Cu(Cdm, "SubscribedContent-353696Enabled", "0"),
            },
        },
        new()
        {
            Id = "start_recent_off", Group = Group.Settings, Vi = "Không hiện tệp mở gần đây trong Start và Jump List", En = "Do not show recently opened files in Start and Jump Lists",
            Ops = { Cu(Adv, "Start_TrackDocs", "0") },
        },
        new()
        {
            Id = "activity_off", Group = Group.Settings, Vi = "Tắt lịch sử hoạt động (Activity History)", En = "Turn off Activity History",
            NoteVi = "Cần Administrator.", NoteEn = "Needs Administrator.",
            Ops =
            {
                Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\System", "PublishUserActivities", "0"),
                Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\System", "UploadUserActivities", "0"),
            },
        },
        new()
        {
            Id = "delivery_lan_off", Group = Group.Settings, Vi = "Không chia sẻ bản cập nhật với máy khác (Delivery Optimization)", En = "Do not share updates with other PCs (Delivery Optimization)",
            NoteVi = "Cần Administrator. Windows chỉ tải bản cập nhật từ Microsoft.", NoteEn = "Needs Administrator. Windows downloads updates from Microsoft only.",
            Ops = { Lm("SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization", "DODownloadMode", "0") },
        },
        new()
        {
            Id = "autoplay_off", Group = Group.Settings, Vi = "Tắt AutoPlay / AutoRun khi cắm USB, thẻ nhớ, đĩa", En = "Turn off AutoPlay / AutoRun for USB drives, memory cards and discs",
            Recommended = true,
            NoteVi = "Cắm USB, thẻ nhớ hay đĩa không tự mở hoặc tự chạy gì, giảm nguy cơ virus lây qua USB; vẫn mở ổ bằng File Explorer như thường. Cần Administrator (chặn AutoRun cho mọi loại ổ); đầy đủ sau khi đăng xuất.",
            NoteEn = "Plugging in a USB drive, card or disc no longer opens or runs anything, lowering the risk of USB-borne malware; drives still open in File Explorer as usual. Needs Administrator (blocks AutoRun for every drive type); fully applies after signing out.",
            Ops =
            {
                Cu(AutoplayHandlers, "DisableAutoplay", "1"),
                // 255 (0xFF): chặn AutoRun cho mọi loại ổ.
                Lm("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer", "NoDriveTypeAutoRun", "255"),
            },
        },
        new()
        {
            Id = "first_logon_anim_off", Group = Group.Settings, Vi = "Tắt hoạt ảnh \"Hi / Chúng tôi đang chuẩn bị\" ở lần đăng nhập đầu tiên", En = "Turn off the \"Hi / We're getting things ready\" first sign-in animation",
            NoteVi = "Tài khoản mới đăng nhập lần đầu chỉ thấy màn hình chờ đơn giản thay vì hoạt ảnh. Cần Administrator; không đổi gì với tài khoản đã đăng nhập trước đó.",
            NoteEn = "A new account's first sign-in shows a plain wait screen instead of the animation. Needs Administrator; nothing changes for accounts that already signed in.",
            Ops = { Lm(SystemPolLm, "EnableFirstLogonAnimation", "0") },
        },
        new()
        {
            Id = "location_off", Group = Group.Settings, Vi = "Tắt dịch vụ vị trí cho toàn máy", En = "Turn off the location service for the whole PC",
            NoteVi = "Chú ý: tự đặt múi giờ, Bản đồ, thời tiết theo vị trí và Tìm thiết bị (Find my device) sẽ không hoạt động. Chính sách máy, cần Administrator; Cài đặt Windows sẽ báo \"do tổ chức quản lý\".",
            NoteEn = "Warning: automatic time zone, Maps, location-based weather and Find my device stop working. Machine policy, needs Administrator; Windows Settings will show \"managed by your organization\".",
            Ops = { Lm(LocationPol, "DisableLocation", "1") },
        },
        new()
        {
            Id = "smb1_off", Group = Group.Features, Vi = "Gỡ giao thức chia sẻ tệp cũ SMB1", En = "Remove the legacy SMB1 file sharing protocol",
            NoteVi = "Chú ý: máy in, ổ mạng NAS hoặc máy rất cũ chỉ dùng SMB1 có thể không truy cập được nữa. SMB1 kém an toàn (từng bị WannaCry khai thác); chia sẻ tệp SMB2 / SMB3 hiện nay vẫn dùng bình thường. Cần Administrator và khởi động lại máy; bật lại được ở đây.",
            NoteEn = "Warning: very old printers, NAS drives or PCs that only speak SMB1 may stop working. SMB1 is insecure (exploited by WannaCry); modern SMB2 / SMB3 file sharing keeps working. Needs Administrator and a restart; can be turned back on here.",
            Ops = { FeatOff("SMB1Protocol") },
        },
        new()
        {
            Id = "ps2_off", Group = Group.Features, Vi = "Gỡ Windows PowerShell 2.0 (bản cũ)", En = "Remove Windows PowerShell 2.0 (legacy)",
            NoteVi = "PowerShell 2.0 cũ có thể bị dùng để né cơ chế ghi nhật ký và bảo vệ của PowerShell mới; PowerShell 5.1 vẫn giữ nguyên. Rất ít phần mềm cũ còn cần bản 2.0. Cần Administrator và khởi động lại máy; bản Windows mới đã bỏ sẵn tính năng này.",
            NoteEn = "The old PowerShell 2.0 can be abused to bypass the logging and protections of newer PowerShell; PowerShell 5.1 stays. Very few old programs still need 2.0. Needs Administrator and a restart; newer Windows versions no longer include it.",
            Ops =
            {
                FeatOff("MicrosoftWindowsPowerShellV2"),
                FeatOff("MicrosoftWindowsPowerShellV2Root"),
            },
        },
        new()
        {
            Id = "media_sharing_off", Group = Group.Features, Vi = "Tắt dịch vụ chia sẻ thư viện media qua mạng (WMPNetworkSvc)", En = "Turn off the network media library sharing service (WMPNetworkSvc)",
            NoteVi = "Dịch vụ của Windows Media Player cũ chia sẻ nhạc, ảnh, video cho TV / máy khác trong mạng (DLNA); hầu hết máy không dùng. Đặt dịch vụ về Tắt và dừng ngay; hoàn tác trả đúng kiểu khởi động cũ. Cần Administrator.",
            NoteEn = "The legacy Windows Media Player service that shares music, pictures and videos with TVs / other PCs on the network (DLNA); most PCs never use it. Sets the service to Disabled and stops it; undo restores the previous startup type. Needs Administrator.",
            Ops = { Svc("WMPNetworkSvc", "4") },
        },
        new()
        {
            Id = "edge_copilot_icon_off", Group = Group.BrowserAi, Vi = "Edge: ẩn biểu tượng Copilot trên thanh công cụ", En = "Edge: hide the Copilot icon on the toolbar",
            NoteVi = "Theo Microsoft, chỉ áp dụng cho hồ sơ Edge công việc/trường học (Entra ID). Cần Administrator. Đặt chính sách máy; trình duyệt sẽ hiện \"do tổ chức quản lý\". Mở lại trình duyệt để áp dụng.",
            NoteEn = "Per Microsoft, only applies to work/school (Entra ID) Edge profiles. Needs Administrator. Sets a machine policy; the browser will show \"managed by your organization\". Reopen the browser to apply.",
            Ops = { Lm(EdgePol, "Microsoft365CopilotChatIconEnabled", "0") },
        },
        new()
        {
            Id = "edge_ai_features_off", Group = Group.BrowserAi, Vi = "Edge: tắt tìm kiếm lịch sử bằng AI và tạo chủ đề bằng AI", En = "Edge: turn off AI history search and AI-generated themes",
            NoteVi = "Cần Administrator. Đặt chính sách máy; trình duyệt sẽ hiện \"do tổ chức quản lý\". Mở lại trình duyệt để áp dụng.",
            NoteEn = "Needs Administrator. Sets a machine policy; the browser will show \"managed by your organization\". Reopen the browser to apply.",
            Ops =
            {
                Lm(EdgePol, "EdgeHistoryAISearchEnabled", "0"),
                Lm(EdgePol, "AIGenThemesEnabled", "0"),
            },
        },
        new()
        {
            Id = "edge_local_model_off", Group = Group.BrowserAi, Vi = "Edge: không tải mô hình AI chạy trên máy", En = "Edge: do not download the on-device AI model",
            NoteVi = "Mô hình đã tải sẽ bị Edge xóa. Cần Administrator. Đặt chính sách máy; trình duyệt sẽ hiện \"do tổ chức quản lý\". Mở lại trình duyệt để áp dụng.",
            NoteEn = "Edge deletes an already downloaded model. Needs Administrator. Sets a machine policy; the browser will show \"managed by your organization\". Reopen the browser to apply.",
            Ops = { Lm("SOFTWARE\\Policies\\Microsoft\\Edge", "GenAILocalFoundationalModelSettings", "1") },
        },
        new()
        {
            Id = "chrome_genai_off", Group = Group.BrowserAi, Vi = "Chrome: tắt các tính năng AI tạo sinh và Gemini trong Chrome", En = "Chrome: turn off generative AI features and Gemini in Chrome",
            NoteVi = "Cần Administrator. Đặt chính sách máy; trình duyệt sẽ hiện \"do tổ chức quản lý\". Mở lại trình duyệt để áp dụng.",
            NoteEn = "Needs Administrator. Sets a machine policy; the browser will show \"managed by your organization\". Reopen the browser to apply.",
            Ops =
            {
                Lm("SOFTWARE\\Policies\\Google\\Chrome", "GenAiDefaultSettings", "2"),
                Lm("SOFTWARE\\Policies\\Google\\Chrome", "GeminiSettings", "1"),
            },
        },
        new()
        {
            Id = "chrome_ai_writing_off", Group = Group.BrowserAi, Vi = "Chrome: tắt \"Help me write\" và tạo chủ đề bằng AI", En = "Chrome: turn off \"Help me write\" and AI-generated themes",
            NoteVi = BrowserNoteVi,
            NoteEn = BrowserNoteEn,
            Ops =
            {
                Lm("SOFTWARE\\Policies\\Google\\Chrome", "HelpMeWriteSettings", "2"),
                Lm("SOFTWARE\\Policies\\Google\\Chrome", "CreateThemesSettings", "2"),
            },
        },
        new()
        {
            Id = "chrome_local_model_off", Group = Group.BrowserAi, Vi = "Chrome: không tải mô hình AI chạy trên máy", En = "Chrome: do not download the on-device AI model",
            NoteVi = "Cần Administrator. Đặt chính sách máy; trình duyệt sẽ hiện \"do tổ chức quản lý\". Mở lại trình duyệt để áp dụng.",
            NoteEn = "Needs Administrator. Sets a machine policy; the browser will show \"managed by your organization\". Reopen the browser to apply.",
            Ops = { Lm("SOFTWARE\\Policies\\Google\\Chrome", "GenAILocalFoundationalModelSettings", "1") },
        },
        new()
        {
            Id = "firefox_genai_off", Group = Group.BrowserAi, Vi = "Firefox: tắt AI tạo sinh (chatbot thanh bên, xem trước liên kết, gợi ý nhóm thẻ)", En = "Firefox: turn off generative AI (sidebar chatbot, link previews, tab group suggestions)",
            NoteVi = "Cần Firefox 144 / ESR 140.4 trở lên. Cần Administrator. Đặt chính sách máy; trình duyệt sẽ hiện \"do tổ chức quản lý\". Mở lại trình duyệt để áp dụng.",
            NoteEn = "Needs Firefox 144 / ESR 140.4 or later. Needs Administrator. Sets a machine policy; the browser will show \"managed by your organization\". Reopen the browser to apply.",
            Ops =
            {
                Lm(FirefoxAi, "Enabled", "0"),
                Lm(FirefoxAi, "Chatbot", "0"),
                Lm(FirefoxAi, "LinkPreviews", "0"),
                Lm(FirefoxAi, "TabGroups", "0"),
            },
        },
        Region("region_date_vn", "Ngày dạng Việt Nam: 31/01/2026 (dd/MM/yyyy)", "Vietnamese date format: 31/01/2026 (dd/MM/yyyy)",
            "Chỉ tài khoản này, không cần Administrator. Không đổi ngôn ngữ hiển thị và bàn phím. Ứng dụng đang mở cần mở lại để thấy định dạng mới.",
            "This account only, no Administrator needed. Display language and keyboard are not changed. Reopen running apps to see the new format.",
            Sz("sShortDate", "dd/MM/yyyy")),
        Region("region_time_24h", "Giờ dạng 24 giờ: 14:05 (HH:mm)", "24-hour clock: 14:05 (HH:mm)",
            "Chỉ tài khoản này, không cần Administrator. Không đổi ngôn ngữ hiển thị và bàn phím. Ứng dụng đang mở cần mở lại để thấy định dạng mới.",
            "This account only, no Administrator needed. Display language and keyboard are not changed. Reopen running apps to see the new format.",
            Sz("sShortTime", "HH:mm"), Sz("sTimeFormat", "HH:mm:ss"), Sz("iTime", "1")),
        Region("region_number_vn", "Số dạng Việt Nam: 1.234.567,89 (dấu phẩy thập phân, dấu chấm hàng nghìn, phân cách danh sách ;)", "Vietnamese number format: 1.234.567,89 (comma decimal, dot thousands, list separator ;)",
            "Excel dùng \";\" giữa các đối số công thức sau khi đổi. Chỉ tài khoản này, không cần Administrator. Không đổi ngôn ngữ hiển thị và bàn phím. Ứng dụng đang mở cần mở lại để thấy định dạng mới.",
            "Excel uses \";\" between formula arguments after the change. This account only, no Administrator needed. Display language and keyboard are not changed. Reopen running apps to see the new format.",
            Sz("sDecimal", ","), Sz("sThousand", "."), Sz("sList", ";")),
    ];

    // Không nằm trong Catalog nữa, nhưng EVVOVO có thể đã ghi giá trị này trước đây.
    public static readonly IReadOnlyList<Tweak> Retired =
    [
        new()
        {
            // This tweak mixes HKCU and HKLM ops, so NeedsAdmin is true. Undo only restores backup
            // entries whose Ref is still in Ops, so these ops must stay as they were when the
            // values were written. All three Refs map to null in WindowsDefaults, so resetting
            // without a backup deletes them.
            Id = "backup_nag_off", Group = Group.Settings, Vi = "Tắt màn hình nhắc sao lưu máy của Windows (OneDrive / Microsoft 365)", En = "Turn off the Windows backup reminder screen (OneDrive / Microsoft 365)",
            Ops =
            {
                Cu(Upe, "ScoobeSystemSettingEnabled", "0"),
                Cu(Cdm, "SubscribedContent-310093Enabled", "0"),
                Lm(OneDrivePol, "KFMBlockOptIn", "1"),
            },
        },
    ];

    // Khởi tạo sau Catalog vì BuildWindowsDefaults đọc Catalog.
    private static readonly Dictionary<RegRef, string?> WindowsDefaults = BuildWindowsDefaults();
}
