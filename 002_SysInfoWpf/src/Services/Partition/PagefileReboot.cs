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
    public static bool MovedAway(State st) => st.From != 0 && !NativeDisk.PagefileOn(st.From);

    /// <summary>Deletes a pagefile.sys left on the volume after the paging file moved away.</summary>
    public static void DeleteStale(char from, Action<string> log)
    {
        var f = char.ToUpperInvariant(from) + @":\pagefile.sys";
        try
        {
            if (!File.Exists(f) || NativeDisk.PagefileOn(from)) return;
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
        }
        catch (Exception ex)
        {
            Diag.Log("Partition", "Warn", "Trả cài đặt pagefile lỗi: " + Diag.Reason(ex), ex);
            log?.Invoke("⚠ Chưa trả được cài đặt pagefile: " + ex.Message);
        }
    }
}
