using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// A queue that waits for the paging file to leave a volume: the state saved before the restart
/// (the volume, the queue, Windows' PagingFiles setting as it was) is read back after it, the
/// leftover pagefile.sys is removed, and <see cref="Restore"/> puts the PagingFiles setting back.
/// </summary>
public static class PagefileReboot
{
    private const string MmKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string RunOnceName = "QA98PagefileResume";

    public sealed class State
    {
        public char From { get; set; }
        public List<PartitionOperation> Queue { get; set; } = new();
        public string[] OriginalPagingFiles { get; set; } = Array.Empty<string>();
        public DateTime When { get; set; }
    }

    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    public static string FilePath => Path.Combine(AppPaths.Common, "PartitionMoves", "pagefile_reboot.json");

    public static bool Pending => File.Exists(FilePath);

    /// <summary>The saved state, or null when there is none or it cannot be read.</summary>
    public static State? Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath), Json) : null; }
        catch (Exception ex) { Diag.Silent("PagefileReboot.Load", ex); return null; }
    }

    /// <summary>True once Windows keeps no paging file on the volume any more.</summary>
    public static bool MovedAway(State st) => st.From != 0 && !InUse(st.From);

    /// <summary>
    /// Whether this boot pages to the volume: Windows lists the paging files it opened in
    /// ExistingPageFiles (e.g. "\??\C:\pagefile.sys"); PagingFiles is only the setting for the next
    /// boot, and a leftover pagefile.sys is not in use. Without that list, NativeDisk.PagefileOn decides.
    /// </summary>
    public static bool InUse(char letter)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(MmKey);
            if (k?.GetValue("ExistingPageFiles") is string[] open) return UsesVolume(open, letter);
        }
        catch (Exception ex) { Diag.Silent("PagefileReboot.InUse", ex); }
        return NativeDisk.PagefileOn(letter);
    }

    /// <summary>True when one of the paging-file paths ("C:\pagefile.sys 0 0", "\??\C:\pagefile.sys") lies on the volume.</summary>
    public static bool UsesVolume(IEnumerable<string> files, char letter) =>
        files.Select(f => f.Trim().Replace(@"\??\", "")).Any(f => f.Length >= 2 && f[1] == ':' && char.ToUpperInvariant(f[0]) == char.ToUpperInvariant(letter));

    /// <summary>
    /// The PagingFiles setting with no paging file on <paramref name="from"/>: entries on other
    /// volumes stay; when none is left, a system-managed one goes to <paramref name="to"/>.
    /// "?:\pagefile.sys" (automatic, on the system drive) counts as on <paramref name="systemLetter"/>.
    /// </summary>
    public static string[] Without(string[] pagingFiles, char from, char to, char systemLetter)
    {
        var keep = pagingFiles.Where(f => f.Trim().Length > 0
            && !UsesVolume(new[] { f.Trim().StartsWith("?:") ? systemLetter + f.Trim()[1..] : f }, from)).ToList();
        if (keep.Count == 0) keep.Add(char.ToUpperInvariant(to) + @":\pagefile.sys 0 0");
        return keep.ToArray();
    }

    /// <summary>
    /// Moves the paging file off <paramref name="from"/> for the next boot and saves the state that
    /// the partition page reads after the restart (the queue to run then, the setting as it was);
    /// RunOnce reopens that page with --pagefile-resume.
    /// The paging file goes to the fixed NTFS volume with the most free space.
    /// </summary>
    public static void Begin(char from, List<PartitionOperation> queue, Action<string> log)
    {
        from = char.ToUpperInvariant(from);
        var to = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed && d.DriveFormat == "NTFS" && char.ToUpperInvariant(d.Name[0]) != from)
            .OrderByDescending(d => d.AvailableFreeSpace).Select(d => char.ToUpperInvariant(d.Name[0])).FirstOrDefault();
        if (to == 0) throw new InvalidOperationException("Không có ổ NTFS nào khác để tạm chứa pagefile.");
        using var k = Registry.LocalMachine.OpenSubKey(MmKey, writable: true) ?? throw new InvalidOperationException("Không mở được cài đặt pagefile của Windows.");
        var original = k.GetValue("PagingFiles") as string[] ?? Array.Empty<string>();
        var st = new State { From = from, Queue = queue, OriginalPagingFiles = original, When = DateTime.Now };
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(st, Json));
        var moved = Without(original, from, to, DiskPartitionManagerService.SystemLetter());
        k.SetValue("PagingFiles", moved, RegistryValueKind.MultiString);
        log("✓ Pagefile sẽ rời ổ " + from + ": sau khi khởi động lại (" + string.Join(", ", moved) + ")");
        // Failing to set RunOnce is not fatal: the partition page asks again when it is opened.
        try
        {
            using var ro = Registry.LocalMachine.CreateSubKey(RunOnceKey);
            ro.SetValue(RunOnceName, "\"" + Environment.ProcessPath + "\" --pagefile-resume", RegistryValueKind.String);
        }
        catch (Exception ex) { log("⚠ Không đặt được tự mở app sau khởi động (" + ex.Message + ") - hãy tự mở lại trang phân vùng."); }
    }

    /// <summary>Deletes a pagefile.sys left on the volume after the paging file moved away.</summary>
    public static void DeleteStale(char from, Action<string> log)
    {
        var f = char.ToUpperInvariant(from) + @":\pagefile.sys";
        try
        {
            if (!File.Exists(f) || InUse(from)) return;
            File.SetAttributes(f, FileAttributes.Normal);
            File.Delete(f);
            log("✓ Đã xóa pagefile.sys cũ trên ổ " + char.ToUpperInvariant(from) + ":");
        }
        catch (Exception ex) { log("⚠ Chưa xóa được " + f + ": " + ex.Message); }
    }

    /// <summary>Writes Windows' PagingFiles setting back as it was (effective after the next restart) and forgets the state.</summary>
    public static void Restore(Action<string>? log)
    {
        var st = Load();
        try
        {
            if (st != null && st.OriginalPagingFiles.Length > 0)
            {
                using var k = Registry.LocalMachine.OpenSubKey(MmKey, writable: true);
                k?.SetValue("PagingFiles", st.OriginalPagingFiles, RegistryValueKind.MultiString);
                log?.Invoke("✓ Đã trả cài đặt pagefile như cũ: " + string.Join(", ", st.OriginalPagingFiles));
            }
            if (File.Exists(FilePath)) File.Delete(FilePath);
            using (var ro = Registry.LocalMachine.OpenSubKey(RunOnceKey, true))
                ro?.DeleteValue(RunOnceName, false);
        }
        catch (Exception ex)
        {
            Diag.Log("Partition", "Warn", "Trả cài đặt pagefile lỗi: " + Diag.Reason(ex), ex);
            log?.Invoke("⚠ Chưa trả được cài đặt pagefile: " + ex.Message);
        }
    }
}
