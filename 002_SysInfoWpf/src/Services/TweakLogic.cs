using System.Linq;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Services;

// Các tùy chỉnh Windows: giao diện, thanh tác vụ, chơi game, riêng tư, vùng, trình duyệt và tính năng cũ.
// Logic thuần: mọi đọc/ghi Registry, dịch vụ và tính năng Windows đi qua IReg.
// Mỗi Tweak là tập thao tác Registry khai báo sẵn, không dùng chuỗi reg.exe tùy ý và không cho người dùng gõ lệnh.
public static partial class TweakLogic
{
    /// <summary>
    /// Identifies one value a tweak touches. For Hive.Service and Hive.Feature, Path holds the
    /// service or feature name and Name repeats it, so equality and backups work as they do for
    /// registry values. Record equality compares strings ordinally, so a path that differs only in
    /// letter case is a different RegRef.
    /// </summary>
    public sealed record RegRef(Hive Hive, string Path, string Name)
    {
        /// <summary>
        /// This is display text only. Service refs show the Start value that holds the start type.
        /// </summary>
        public override string ToString() => Hive switch
        {
            Hive.Service => "HKLM\\SYSTEM\\CurrentControlSet\\Services\\" + Path + "\\Start",
            Hive.Feature => "DISM " + Path,
            _ => $"{Hive}\\{Path}\\{Name}",
        };
    }

    /// <summary>
    /// Target is always the text form of the value, also for DWord (for example "255"). Kind
    /// decides how IReg writes it.
    /// </summary>
    public sealed record RegOp(RegRef Ref, Kind Kind, string Target);

    // Giá trị hiện tại của một registry value. Exists=false nghĩa là value chưa tồn tại.
    public sealed record Snapshot(bool Exists, Kind Kind, string? Value)
    {
        /// <summary>
        /// Kind.Other is only a placeholder here. Matches never succeeds on a missing snapshot,
        /// whatever kind or value is asked for.
        /// </summary>
        public static readonly Snapshot Missing = new(false, Kind.Other, null);
        /// <summary>
        /// The comparison is exact and case-sensitive. "0" and "00" differ, and a value of another
        /// kind never matches even when the text is equal.
        /// </summary>
        public bool Matches(Kind k, string? v) => Exists && Kind == k && string.Equals(Value, v, StringComparison.Ordinal);
    }

    // Nhóm Tweak theo vùng chức năng.
    public enum Group { General, Taskbar, Game, Settings, BrowserAi, Region, Features }

    /// <summary>
    /// Only HKCU works without Administrator (see NeedsAdmin). Service and Feature are not registry
    /// hives; IReg routes them to service start types and optional Windows features.
    /// </summary>
    public enum Hive { HKCU, HKLM, Service, Feature }
    public static bool IsComponent(Hive h) => h is Hive.Service or Hive.Feature;
    /// <summary>
    /// Other stands for any registry type EVVOVO does not write. Such values are never overwritten
    /// and never counted as applied.
    /// </summary>
    public enum Kind { DWord, String, Other }

    public enum Outcome { Success, Partial, Failed, Managed, Unsupported, Unknown }

    /// <summary>
    /// Id is the Store key, so it must be unique and stay the same across versions. Otherwise
    /// existing backups no longer match their tweak.
    /// </summary>
    public sealed class Tweak
    {
        public string Id { get; init; }
        public Group Group { get; init; }
        public List<RegOp> Ops { get; init; } = [];
        public string Vi { get; init; }   // tên hiển thị (tiếng Việt)
        public string En { get; init; }   // tên hiển thị (English)
        public string NoteVi { get; init; } = "";
        public string NoteEn { get; init; } = "";
        // Key chỉ chính sách máy. Nếu có giá trị ở đây thì bị quản lý (Group Policy / MDM),
        // đừng giả làm đã áp dụng: dù có ghi HKCU thì chính sách vẫn thắng.
        public RegRef? ManagedBy { get; init; }
        /// <summary>
        /// Service and Feature ops also count as needing Administrator.
        /// </summary>
        public bool NeedsAdmin => Ops.Any(o => o.Ref.Hive != Hive.HKCU);
        // Tác vụ nặng (DISM, mất vài phút): Hoàn tác chạy theo thứ tự ngược.
        public bool Slow => Ops.Any(o => o.Ref.Hive == Hive.Feature);
        public bool Recommended { get; init; }    // bộ tối ưu do EVVOVO đề xuất (trong bản chạy gộp)
        public int MinBuild { get; init; }        // 0 = mọi phiên bản Windows
        public int MaxBuild { get; init; }        // 0 = bất kể. Tự vô hiệu trên phiên bản mới hơn (vd. tính năng đã bị gỡ khỏi Windows 11).
    }

    // Bản sao lưu của một registry value trước khi áp dụng, lưu kèm giá trị EVVOVO đã ghi.
    public sealed class BackupEntry
    {
        /// <summary>
        /// Plain settable properties let System.Text.Json round-trip the store. Ref is derived from
        /// them and kept out of the JSON.
        /// </summary>
        public Hive Hive { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// When Existed is false, Kind and Value carry nothing to restore, and undo deletes the
        /// value instead.
        /// </summary>
        public bool Existed { get; set; }
        public Kind Kind { get; set; }
        public string? Value { get; set; }
        public Kind WrittenKind { get; set; }
        public string? Written { get; set; }
        [JsonIgnore]
        public RegRef Ref => new(Hive, Path, Name);
    }

    // id Tweak -> các thao tác (theo thứ tự ban đầu) kèm bản sao lưu giá trị gốc.
    public sealed class Store : Dictionary<string, List<BackupEntry>>
    {
        /// <summary>
        /// Tweak ids are matched case-sensitively, just as RegRef paths are.
        /// </summary>
        public Store() : base(StringComparer.Ordinal) { }
    }

    // Testing
    public static int OsBuild { get; set; } = Environment.OSVersion.Version.Build;

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Both bounds are inclusive, and 0 turns a bound off. Example: MaxBuild 21999 with OsBuild
    /// 22631 gives false; MinBuild 22000 with OsBuild 22000 gives true.
    /// </summary>
    public static bool BuildOk(Tweak t) => (t.MinBuild <= 0 || OsBuild >= t.MinBuild) && (t.MaxBuild <= 0 || OsBuild <= t.MaxBuild);
    /// <summary>
    /// Meant for tweaks where BuildOk is false. If the upper bound is not exceeded, the
    /// minimum-build message is returned. A MaxBuild of 22000 or more picks the "no longer works"
    /// wording instead of the Windows 10 one.
    /// </summary>
    public static string BuildReason(Tweak t)
        => t.MaxBuild > 0 && OsBuild > t.MaxBuild
            ? (t.MaxBuild >= 22000
                ? L($"Không còn tác dụng trên bản Windows này (chỉ build {t.MaxBuild} trở xuống); máy đang là {OsBuild}", $"No longer works on this Windows version (build {t.MaxBuild} or earlier only); this PC is {OsBuild}")
                : L($"Chỉ có tác dụng trên Windows 10 (build {t.MaxBuild} trở xuống); máy đang là {OsBuild}", $"Only works on Windows 10 (build {t.MaxBuild} or earlier); this PC is {OsBuild}"))
            : L($"Cần Windows build {t.MinBuild} trở lên (máy đang là {OsBuild})", $"Needs Windows build {t.MinBuild} or later (this PC is {OsBuild})");

    public static string Name(Tweak t) => L(t.Vi, t.En);
    public static string Note(Tweak t) => L(t.NoteVi, t.NoteEn);

    /// <summary>
    /// Group.Settings has no case of its own and falls through to the last arm.
    /// </summary>
    public static string GroupName(Group g) => g switch
    {
        Group.General => L("Chung", "General"),
        Group.Taskbar => L("Thanh tác vụ & Snap", "Taskbar & Snap"),
        Group.Game => L("Chơi game", "Gaming"),
        Group.BrowserAi => L("Tính năng AI trong trình duyệt", "AI features in browsers"),
        Group.Region => L("Ngày giờ và khu vực", "Date, time & region"),
        Group.Features => L("Tính năng và dịch vụ cũ của Windows", "Legacy Windows features & services"),
        _ => L("Cài đặt & quyền riêng tư", "Settings & privacy"),
    };

    /// <summary>
    /// TouchesSecurity matches these case-insensitively against value names, in every hive.
    /// </summary>
    private static readonly string[] SecurityNames =
    [
        "EnableLUA", "ConsentPromptBehaviorAdmin", "ConsentPromptBehaviorUser", "PromptOnSecureDesktop",
        "FilterAdministratorToken", "DisableAntiSpyware", "DisableAntiVirus", "DisableRealtimeMonitoring",
        "DisableBehaviorMonitoring", "DisableIOAVProtection", "EnableSmartScreen", "SmartScreenEnabled",
        "EnableFirewall", "EnableVirtualizationBasedSecurity", "HypervisorEnforcedCodeIntegrity", "RunAsPPL",
        "LsaCfgFlags", "NoAutoUpdate", "AUOptions", "DisableWindowsUpdateAccess", "DEPOff", "NoDataExecutionPrevention",
    ];
    /// <summary>
    /// These are matched as case-insensitive substrings of the path, so a fragment also blocks
    /// every subkey below it.
    /// </summary>
    private static readonly string[] SecurityPaths =
    [
        "Windows Defender", "Microsoft Defender", "WindowsFirewall", "SharedAccess", "DeviceGuard", "SmartScreen",
        "Control\\Lsa", "Policies\\System", "WindowsUpdate", "Windows Security Health", "SecurityHealth", "wscsvc", "WinDefend",
    ];
    /// <summary>
    /// These exact RegRefs pass TouchesSecurity even though a name or path fragment matches. This
    /// one lies under "Policies\\System" and would be blocked otherwise.
    /// </summary>
    private static readonly RegRef[] SecurityExempt =
    [
        new(Hive.HKLM, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableFirstLogonAnimation"),
    ];
}
