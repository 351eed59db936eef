/*
 * Keeps one text result on disk as JSON, stamped with its capture time and a fingerprint string.
 * CanReuse accepts it only while the fingerprint matches exactly and the entry is younger than the
 * given age. Load and Save swallow errors, so a missing or broken file just means there is no
 * cache.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SysInfoWpf.Services.SoftwareCenter.Inventory;

public static class InstalledListCache
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(3);

    /// <summary>Present → fresh long enough + the same uninstall topology.</summary>
    public static bool CanReuse(Entry e, string fingerprint, long nowUnix, TimeSpan maxAge)
        => e != null
           && !string.IsNullOrEmpty(e.Out)
           && !string.IsNullOrEmpty(fingerprint)
           && e.Fingerprint == fingerprint
           && nowUnix >= e.AtUnix
           && nowUnix - e.AtUnix < (long)maxAge.TotalSeconds;

    public static Entry Load(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<Entry>(File.ReadAllText(path)) : null; }
        catch (Exception) { return null; }
    }

    public static void Save(string path, Entry e)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(e));
            // Writing to a temp file first means an interrupted write leaves the old file at path,
            // not a truncated one.
            File.Move(tmp, path, true);
        }
        catch (Exception) { /* best-effort cache */ }
    }

    public sealed class Entry
    {
        /// <summary>
        /// Unix seconds. CanReuse rejects stamps that lie in the future. With MaxAge of 10800 s, an
        /// entry stamped 1000 is reusable at 11799 but not at 11800.
        /// </summary>
        public long AtUnix { get; set; }
        public string Fingerprint { get; set; } = "";
        public string Out { get; set; } = "";
    }
}
