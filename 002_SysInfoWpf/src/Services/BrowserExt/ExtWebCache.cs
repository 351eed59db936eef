using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SysInfoWpf.Services.BrowserExt;

/// <summary>Results of extension web searches, per query key and language, kept for
/// <see cref="Ttl"/>. With a file path the entries are also saved there as JSON and read back;
/// with null they live in memory only.</summary>
public sealed class ExtWebCache
{
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(30);

    private readonly string? _path;
    private readonly object _lock = new();
    private readonly Dictionary<string, (DateTime At, List<ExtWebItem> Items)> _mem = new(StringComparer.Ordinal);

    public ExtWebCache(string? path)
    {
        _path = path;
        if (_path == null || !File.Exists(_path)) return;
        try
        {
            var saved = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_path), Json);
            // Loaded entries keep their saved time, so ones already past Ttl are never returned.
            foreach (var (k, e) in saved ?? new()) _mem[k] = (e.At, e.Items ?? new());
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { Diag.Silent("ExtWebCache.Load", ex); }
    }

    /// <summary>
    /// The language prefix keeps the same query in English and Vietnamese as separate entries.
    /// </summary>
    private static string Key(string key, bool en) => (en ? "en|" : "vi|") + key;

    public bool TryGet(string key, bool en, out List<ExtWebItem> items)
    {
        lock (_lock)
        {
            // A hit returns a copy of the list, so callers can change it without touching the
            // cache.
            if (_mem.TryGetValue(Key(key, en), out var e) && DateTime.UtcNow - e.At < Ttl)
            { items = e.Items.ToList(); return true; }
        }
        items = new();
        return false;
    }

    public void Put(string key, bool en, IEnumerable<ExtWebItem> items)
    {
        lock (_lock)
        {
            _mem[Key(key, en)] = (DateTime.UtcNow, items.ToList());
            if (_path == null) return;
            try
            {
                // Only unexpired entries go to the file, so entries past Ttl drop off disk at the
                // next Put even though they stay in memory, where TryGet skips them.
                var live = _mem.Where(kv => DateTime.UtcNow - kv.Value.At < Ttl)
                    .ToDictionary(kv => kv.Key, kv => new Entry { At = kv.Value.At, Items = kv.Value.Items });
                File.WriteAllText(_path, JsonSerializer.Serialize(live, Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diag.Silent("ExtWebCache.Save", ex); }
        }
    }

    /// <summary>
    /// IncludeFields serializes public fields of the items as well as properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    private sealed class Entry
    {
        public DateTime At { get; set; }
        public List<ExtWebItem>? Items { get; set; }
    }
}
