using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// BitLockerTpmPrecheck — TPM / Windows RE readiness precheck before turning BitLocker on.
///
/// BitLocker needs a ready TPM plus an enabled Windows RE (recovery environment) before it can
/// add a TPM protector. The parsers and classification below are PURE FUNCTIONS over captured
/// command output (reagentc /info, WMI TPM flags), so they can be unit-tested.
/// </summary>
public static class BitLockerTpmPrecheck
{
    // UI-language picker.
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    /// <summary>Pure parser of "reagentc /info" output: value on "Windows RE status:" / "Trạng thái (của) Windows RE:".</summary>
    public static WinReState ParseReagentcStatus(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return WinReState.Unknown;
        // StatusLine is multiline, so only a line that starts with the label matches.
        var m = StatusLine.Match(output);
        if (!m.Success) return WinReState.Unknown;
        var v = m.Groups["v"].Value.Trim().ToLowerInvariant();
        // Disabled is tested before Enabled. English values match by prefix. A bare Vietnamese
        // "tắt" or "bật" must be the whole value.
        if (v.Length == 0) return WinReState.Unknown;
        // Check the known EN/VI tokens directly
        if (v.StartsWith("disabled") || v.Contains("đã tắt") || v.Contains("vô hiệu") || v == "tắt")
            return WinReState.Disabled;
        if (v.StartsWith("enabled") || v.Contains("đã bật") || v.Contains("đã kích hoạt") || v == "bật")
            return WinReState.Enabled;
        return WinReState.Unknown;
    }

    /// <summary>
    /// Pure parser of the "Windows RE location" line in reagentc /info output.
    /// Empty when the output or the line is missing.
    /// </summary>
    public static string ParseReagentcLocation(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return "";
        // LocationLine uses [ \t] rather than \s, so the value never runs onto the next line. An
        // empty value on a matching line returns "".
        var m = LocationLine.Match(output);
        return m.Success ? m.Groups["v"].Value.Trim() : "";
    }

    /// <summary>
    /// True when the capture shows a file-not-found failure (Winre.wim gone):
    /// exit code 0x80070002 or that code in the output.
    /// </summary>
    public static bool IsFileNotFound(int exitCode, string output)
    {
        // 0x80070002 is above int.MaxValue, so it is compared as the negative int that a process
        // exit code arrives as. The text check is case-insensitive.
        if (exitCode == unchecked((int)0x80070002)) return true;
        return !string.IsNullOrEmpty(output) &&
               output.IndexOf("0x80070002", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True = TPM ready, false = missing/disabled/not activated.
    /// null = enabled/activated not both known to be true (unknown).
    /// </summary>
    public static bool? TpmReady(bool present, bool? enabled, bool? activated)
    {
        // A known false in any input wins over unknowns. For example, (true, null, false) gives
        // false and (true, true, null) gives null.
        if (!present) return false;
        if (enabled == false || activated == false) return false;
        return enabled == true && activated == true ? true : (bool?)null;
    }

    /// <summary>Fixed-set diagnosis surfaced in the BitLocker warning + support request.</summary>
    public enum Diagnosis
    {
        Unknown,
        /// <summary>TPM missing/disabled/not activated - real TPM problem, BIOS/firmware level.</summary>
        TpmNotReady,
        /// <summary>TPM ready but Windows RE (recovery env) is disabled. `reagentc /enable` will fix it; winre.wim still present.</summary>
        EnableWinRe,
        /// <summary>
        /// TPM ready, WinRE Disabled AND Winre.wim missing - `reagentc /enable` cannot fix it.
        /// </summary>
        WinReImageMissing,
    }

    /// <summary>
    /// Classifies the precheck: a TPM known not to be ready wins; otherwise a disabled
    /// Windows RE is split by whether the Winre.wim image is present.
    /// </summary>
    public static Diagnosis Diagnose(bool? tpmReady, WinReState winRe, bool imagePresent)
    {
        // A TPM known not ready outranks any WinRE state. An unknown TPM (null) still lets a
        // disabled WinRE be diagnosed. WinRE Enabled or Unknown gives Unknown.
        if (tpmReady == false) return Diagnosis.TpmNotReady;
        if (winRe == WinReState.Disabled)
            return imagePresent ? Diagnosis.EnableWinRe : Diagnosis.WinReImageMissing;
        return Diagnosis.Unknown;
    }

    /// <summary>
    /// One-line explanation for UI + support request.
    /// </summary>
    public static string Explain(Diagnosis d) => d switch
    {
        Diagnosis.TpmNotReady =>
            L("Nguyên nhân: TPM chưa sẵn sàng (không có / chưa bật / chưa kích hoạt).\nHướng xử lý: bật TPM / Intel PTT / AMD fTPM trong BIOS rồi thử lại. EVVOVO KHÔNG mã hóa khi không có TPM để tránh khóa máy.",
              "Cause: the TPM is not ready (missing, disabled or not activated).\nFix: enable TPM / Intel PTT / AMD fTPM in BIOS and try again. EVVOVO does NOT encrypt without a TPM to avoid locking the PC."),
        Diagnosis.EnableWinRe =>
            L("Nguyên nhân: TPM vẫn bình thường, nhưng Windows RE (môi trường khôi phục) đang TẮT. BitLocker cần Windows RE để thêm khóa TPM.\nẢnh Winre.wim vẫn còn — bấm “Bật WinRE” (chạy reagentc /enable) rồi EVVOVO thử lại.",
              "Cause: the TPM is fine, but Windows RE (recovery environment) is DISABLED. BitLocker needs Windows RE to add the TPM protector.\nThe Winre.wim image is still present — click “Enable WinRE” (runs reagentc /enable) and EVVOVO will try again."),
        Diagnosis.WinReImageMissing =>
            L("Nguyên nhân: TPM vẫn bình thường, nhưng Windows RE đang TẮT và MẤT ảnh Winre.wim (không có trong C:\\Windows\\System32\\Recovery, máy cũng không có phân vùng Recovery) — thường do phần mềm chia ổ / dọn ổ xóa mất. BitLocker dùng TPM cần Windows RE.\nHướng xử lý:\n• Chép Winre.wim từ bộ cài Windows cùng phiên bản (mở install.wim/install.esd bằng DISM /Mount-Image, lấy Windows\\System32\\Recovery\\Winre.wim) vào C:\\Windows\\System32\\Recovery, rồi chạy reagentc /enable.\n• Hoặc tạo lại phân vùng Recovery / cài đè Windows (giữ dữ liệu) để khôi phục WinRE.\nSau đó bấm lại “Bật BitLocker”.",
              "Cause: the TPM is fine, but Windows RE is DISABLED and the Winre.wim image is MISSING (not in C:\\Windows\\System32\\Recovery, and there is no Recovery partition) — usually removed by partition or disk-cleanup tools. BitLocker with TPM needs Windows RE.\nFix:\n• Copy Winre.wim from Windows installation media of the same version (mount install.wim/install.esd with DISM /Mount-Image, take Windows\\System32\\Recovery\\Winre.wim) to C:\\Windows\\System32\\Recovery, then run reagentc /enable.\n• Or recreate the Recovery partition / do an in-place repair install of Windows (keeps data) to restore WinRE.\nThen click “Turn on BitLocker” again."),
        _ => L("Không xác định được nguyên nhân. Kiểm tra TPM trong BIOS, Windows RE (reagentc /info) và chính sách nhóm BitLocker.",
              "Could not determine the cause. Check the TPM in BIOS, Windows RE (reagentc /info) and BitLocker group policy."),
    };

    /// <summary>
    /// The lazy value plus the trailing \s*$ trims spaces and a \r from the captured value.
    /// </summary>
    private static readonly Regex StatusLine = new(
        @"^\s*(?:Windows\s*RE\s*status|Trạng\s*thái\s*(?:của\s*)?Windows\s*RE)\s*:\s*(?<v>.*?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// "Windows RE location" / "Vị trí (của) Windows RE" - anchored to whole lines only (multiline ^),
    /// value taken from the rest of that single line.
    /// </summary>
    private static readonly Regex LocationLine = new(
        @"^[ \t]*(?:Windows[ \t]*RE[ \t]*location|Vị[ \t]*trí[ \t]*(?:của[ \t]*)?Windows[ \t]*RE)[ \t]*:[ \t]*(?<v>[^\r\n]*?)[ \t]*\r?$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Unknown also covers a missing status line and values in neither language.
    /// </summary>
    public enum WinReState { Unknown, Enabled, Disabled }
}
