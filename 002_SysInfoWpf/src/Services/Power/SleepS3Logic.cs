namespace SysInfoWpf.Services.Power;

/// <summary>
/// Logic thuần cho chế độ ngủ S3: ghi PlatformAoAcOverride, phân loại máy, đọc kết quả powercfg /a và nút Sleep
/// trên menu Tắt máy.
/// </summary>
public static class SleepS3Logic
{
    public const string Key = @"SYSTEM\CurrentControlSet\Control\Power";
    public const string Value = "PlatformAoAcOverride";
    public const string MenuKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FlyoutMenuSettings";
    public const string MenuPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\Explorer";
    public const string MenuValue = "ShowSleepOption";
    public const string CsValue = "CsEnabled";

    /// <summary>Ghi/Revert registry: bật = DWORD 0 (PlatformAoAcOverride=0), tắt = xoá (khôi phục mặc định Microsoft).</summary>
    public static (string Key, string Name, int? Value) Op(bool on) => (Key, Value, on ? 0 : null);

    /// <summary>
    /// Phân loại máy: không AOAC ⇒ Native hoặc NoSleep theo S3 của hệ thống; AOAC ⇒ theo firmware S3
    /// (null = không rõ).
    /// </summary>
    public static S3Support Classify(bool aoac, bool systemS3, bool? firmwareS3) =>
        !aoac ? (systemS3 ? S3Support.Native : S3Support.NoSleep)
            : (firmwareS3 == true ? S3Support.Unlockable
                : firmwareS3 == false ? S3Support.NoFirmware : S3Support.Unknown);

    /// <summary>
    /// Đọc kết quả "powercfg /a" tiếng Anh: tiêu đề không thụt dòng, mục "(S3)" thụt bằng dấu cách, lý do thụt tab.
    /// S3 nằm dưới tiêu đề đầu tiên ⇒ true. Nằm dưới tiêu đề sau: lý do nhắc "firmware" ⇒ false; nhắc
    /// "S0 low power idle" ⇒ true; còn lại true khi chỉ có một lý do. null = không rõ.
    /// </summary>
    public static bool? FirmwareS3(string? powercfgA)
    {
        if (string.IsNullOrWhiteSpace(powercfgA)) return null;
        // Dropping \r and whitespace-only lines leaves every kept line with a non-space first
        // character, so l[0] and lines[j][0] below cannot go out of range.
        var lines = powercfgA.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        // Counts the unindented headings seen so far; S3 under the first heading means it is
        // available.
        var heads = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (!char.IsWhiteSpace(l[0])) { heads++; continue; }
            // Tab-indented lines are reasons, read only after an S3 entry; other space-indented
            // entries are skipped.
            if (l[0] == '\t' || !l.Contains("(S3)")) continue;
            // heads 0 or 1 means the S3 entry sits under the first heading or before any heading.
            if (heads <= 1) return true;
            var why = new List<string>();
            // Reasons are the run of tab-indented lines right after the entry; the next entry or
            // heading ends the run.
            for (var j = i + 1; j < lines.Count && lines[j][0] == '\t'; j++) why.Add(lines[j]);
            if (why.Count == 0) return null;
            // Checked before "S0 low power idle", so a reason list naming both yields false.
            if (why.Any(w => w.Contains("firmware", StringComparison.OrdinalIgnoreCase))) return false;
            if (why.Any(w => w.Contains("S0 low power idle", StringComparison.OrdinalIgnoreCase))) return true;
            // A single unmatched reason gives true; two or more give false.
            return why.Count == 1;
        }
        // No "(S3)" entry anywhere means unknown.
        return null;
    }

    /// <summary>
    /// Verdict sau reboot của thao tác bật (so sánh mọi mốc bằng một đồng hồ UTC — DateTime local dễ lỗi dời DST).
    /// setUtc null = session trước khi có ghi này ⇒ không suy diễn; vẫn không có S3 ⇒ hoàn tác.
    /// </summary>
    public static S3Verdict AfterReboot(bool overrideOn, DateTime? setUtc, DateTime bootUtc, bool systemS3)
    {
        // A boot at or before the write has not applied it: with the write at 10:00 UTC, a boot at
        // 09:50 gives None and a boot at 10:05 is judged.
        if (!overrideOn || setUtc == null || bootUtc <= setUtc) return S3Verdict.None;
        return systemS3 ? S3Verdict.Ok : S3Verdict.Undo;
    }

    /// <summary>
    /// Nút Sleep của menu Tắt máy bị ẩn khi ShowSleepOption = 0 ở policy hoặc ở flyout; thiếu giá trị thì Windows
    /// mặc định hiện.
    /// </summary>
    public static bool MenuShown(int? policy, int? flyout) =>
        !(policy == 0 || flyout == 0);

    /// <summary>
    /// Unknown, NoFirmware and Unlockable all count as ready; only NoSleep or a hidden menu blocks
    /// it.
    /// </summary>
    public static bool Ready(S3Support s, bool menuShown) => menuShown && s != S3Support.NoSleep;

    /// <summary>Chỉ máy "tự khoá" (NoSleep) mới có nút Sửa; máy ngủ được hoặc không sửa được thì không.</summary>
    public static bool Fixable(S3Support s, bool overrideOn, bool csDisabled) =>
        s == S3Support.NoSleep && (overrideOn || csDisabled);

    /// <summary>NoSleep ⇒ sửa xong phải khởi động lại mới có hiệu lực.</summary>
    public static bool RestartPending(S3Support s) => s == S3Support.NoSleep;

    /// <summary>Vừa sửa xong và trên đường thành công: đúng một bước nữa là ngủ được. Đổi trạng thái → đổi nhãn nút.</summary>
    public static bool FixAwaitsReboot(bool fixableBefore, bool fixableAfter, bool restartPending) =>
        fixableBefore && !fixableAfter && restartPending;

    /// <summary>
    /// Thông báo cho mục Ngủ khi máy không ngủ được và không sửa được: bản tiếng Việt + bản tiếng Anh, trỏ đến thứ
    /// thường chặn. null = không có thông báo riêng cho loại máy này.
    /// </summary>
    public static (string Title, string Detail)? BlockReason(S3Support s, bool fixable) =>
        !fixable && s == S3Support.NoSleep
            ? ("Không hỗ trợ: máy này chưa có chế độ ngủ và Windows không tự bật được — thường do chưa cài driver card " +
               "màn hình (đang dùng Microsoft Basic Display Adapter), đang bật Hyper-V / máy ảo, hoặc BIOS tắt Sleep. " +
               "Cài driver qua Windows Update rồi mở lại EVVOVO; nếu vẫn chưa có, vào BIOS tìm mục Sleep State chọn \"S3\" / \"Linux\"",
               "Not supported: this PC has no sleep mode yet and Windows cannot turn it on by itself — usually the " +
               "graphics driver is missing (Microsoft Basic Display Adapter is in use), Hyper-V / a virtual machine is " +
               "on, or the BIOS disables Sleep. Install drivers through Windows Update, then reopen EVVOVO; if it is " +
               "still missing, open the BIOS, find Sleep State and pick \"S3\" / \"Linux\"")
            : null;
}
