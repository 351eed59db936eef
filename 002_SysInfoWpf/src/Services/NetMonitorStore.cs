using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SysInfoWpf.Services;

/// <summary>
/// What the network monitor keeps on disk (%LocalAppData%\…\NetMonitor): the blocked IPs / ranges
/// with their time, note and temporary-block end, IP descriptions, programs already seen and
/// trusted, IP and range notes, and the per-app connection history. Each list is its own JSON
/// file, written whole through a temporary file; a missing or unreadable file reads as empty.
/// </summary>
public sealed class NetMonitorStore
{
    public sealed class BlockEntry
    {
        /// <summary>When the block was made ("yyyy-MM-dd HH:mm:ss").</summary>
        public string Time { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>End of a temporary block (round-trip "o" format); empty = permanent.</summary>
        public string Until { get; set; } = "";
    }

    public Dictionary<string, BlockEntry> Blocked = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DescCache = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> IpNotes = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> RangeNotes = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Trusted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Saved history, already pruned to <see cref="NetHistory.KeepDays"/>.</summary>
    public List<NetHistoryEntry> History = new();
    /// <summary>True when a block list was saved before (so the firewall's list is not imported over it).</summary>
    public bool BlockListExists { get; private set; }

    private readonly string _dir;

    /// <summary>A store in <paramref name="dir"/>; the default is the app's NetMonitor folder.</summary>
    public NetMonitorStore(string? dir = null) { _dir = dir ?? DefaultDir; }

    public static string DefaultDir => Path.Combine(AppPaths.Local, "NetMonitor");

    private const string BlockedFile = "blocked.json", DescFile = "desc.json", NotesFile = "notes.json",
        KnownFile = "known.json", TrustedFile = "trusted.json", HistoryFile = "history.json";

    private sealed class Notes
    {
        public Dictionary<string, string> Ip { get; set; } = new();
        public Dictionary<string, string> Range { get; set; } = new();
    }

    public static NetMonitorStore Load(string? dir = null)
    {
        var s = new NetMonitorStore(dir);
        var blocked = s.Read<Dictionary<string, BlockEntry>>(BlockedFile);
        s.BlockListExists = blocked != null;
        s.Blocked = new(blocked?.Where(kv => kv.Value != null) ?? Enumerable.Empty<KeyValuePair<string, BlockEntry>>(), StringComparer.OrdinalIgnoreCase);
        s.DescCache = new(s.Read<Dictionary<string, string>>(DescFile) ?? new(), StringComparer.OrdinalIgnoreCase);
        var notes = s.Read<Notes>(NotesFile);
        s.IpNotes = new(notes?.Ip ?? new(), StringComparer.OrdinalIgnoreCase);
        s.RangeNotes = new(notes?.Range ?? new(), StringComparer.OrdinalIgnoreCase);
        s.Known = new(s.Read<List<string>>(KnownFile) ?? new(), StringComparer.OrdinalIgnoreCase);
        s.Trusted = new(s.Read<List<string>>(TrustedFile) ?? new(), StringComparer.OrdinalIgnoreCase);
        s.History = NetHistory.Prune(s.Read<List<NetHistoryEntry>>(HistoryFile), DateTime.Now);
        return s;
    }

    public void AddBlocked(string key, string? note)
    {
        Blocked[key] = new BlockEntry { Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Note = note ?? "" };
        SaveBlocked();
    }

    public void RemoveBlocked(string key)
    {
        if (Blocked.Remove(key)) SaveBlocked();
    }

    public void SaveBlocked() { Write(BlockedFile, Blocked); BlockListExists = true; }
    public void SaveDesc() => Write(DescFile, DescCache);
    public void SaveNotes() => Write(NotesFile, new Notes { Ip = IpNotes, Range = RangeNotes });
    public void SaveKnown() => Write(KnownFile, Known.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList());
    public void SaveTrusted() => Write(TrustedFile, Trusted.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList());

    /// <summary>Saves the records seen in the last <see cref="NetHistory.KeepDays"/> days (newest 5000).</summary>
    public void SaveHistory(IEnumerable<NetRecord> records) => Write(HistoryFile, NetHistory.ToSave(records, DateTime.Now));

    private T? Read<T>(string name) where T : class
    {
        var path = Path.Combine(_dir, name);
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Diag.Silent("NetMonitorStore.Read " + name, ex);
            return null;
        }
    }

    private void Write<T>(string name, T value)
    {
        var path = Path.Combine(_dir, name);
        try
        {
            Directory.CreateDirectory(_dir);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value));
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Diag.Log("NetMonitor", "Warn", "Không lưu được " + name + ": " + Diag.Reason(ex), ex);
        }
    }
}
