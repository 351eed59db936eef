namespace SysInfoWpf.Services;

// Phần THUẦN của nhánh hoàn tác khi bật lại mục Startup — tách ra để test được.
// Nguyên tắc an toàn: khôi phục KHÔNG BAO GIỜ ghi đè giá trị đang CÓ khác với bản đã lưu.
public static class StartupRestoreLogic
{
    public const string ApprovedRunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    public const string ApprovedRun32Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32";
    public const string ApprovedFolderKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";

    // StartupApproved byte đầu: 03 hoặc 01 = đã tắt; giá trị khác = đang bật.
    public static bool IsDisabledData(byte[]? d) => d != null && d.Length > 0 && (d[0] == 3 || d[0] == 1);

    // Chỉ cho phép khôi phục toggle thuộc 3 khóa Explorer\StartupApproved
    // — đường backup có thể nhắm khóa KHÁC, phải rào tại đây.
    public static bool IsAllowedApprovedKey(string key) =>
        string.Equals(key, ApprovedRunKey, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(key, ApprovedRun32Key, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(key, ApprovedFolderKey, StringComparison.OrdinalIgnoreCase);

    public enum ApprovedDecision { NotNeeded, Write, Matches, Conflict }

    /// <summary>
    /// No saved bytes means there is nothing to restore, and a missing value is simply written. For
    /// an existing value only the enabled/disabled state is compared, not the raw bytes. Example:
    /// the backup was disabled and the current value starts with 02, so the result is Conflict.
    /// </summary>
    public static ApprovedDecision DecideApproved(byte[]? backupData, bool wasDisabled, byte[]? existing)
    {
        if (backupData == null || backupData.Length == 0) return ApprovedDecision.NotNeeded;
        if (existing == null) return ApprovedDecision.Write;
        return IsDisabledData(existing) == wasDisabled ? ApprovedDecision.Matches : ApprovedDecision.Conflict;
    }

    public enum RestoreDecision { Absent, Same, Conflict }

    // Hồi phục mục khởi động đã xóa: Absent = ghi; Same = xong; Conflict = KHÔNG ghi đè
    // (giá trị đã bị đổi khác — hoàn tác sẽ phá thay đổi đó).
    public static RestoreDecision DecideRestore(string? existing, string? backup)
    {
        if (existing == null) return RestoreDecision.Absent;
        // The comparison trims and ignores case. A null backup counts as "", so any non-blank
        // existing value is a Conflict.
        return string.Equals(existing.Trim(), (backup ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            ? RestoreDecision.Same : RestoreDecision.Conflict;
    }

    // Một shortcut trong shell:Startup có thật sự nằm trực tiếp trong thư mục đó? Chân backup tin đường
    // dẫn trong file sao lưu — bảo vệ ngay tại ghi ra đĩa, không cho chui ra ngoài thư mục.
    public static bool IsDirectlyInFolder(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            // GetFullPath resolves "..", so "Startup\..\x.lnk" does not count as inside Startup.
            // Files in subfolders also fail. Trailing backslashes are trimmed so "C:\S\" equals
            // "C:\S".
            string? parent = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))?.TrimEnd('\\');
            string dir = System.IO.Path.GetFullPath(folder).TrimEnd('\\');
            return string.Equals(parent, dir, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
