using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Install
{
    /// <summary>
    /// LRU cache for application installers, keyed by (lower-case) SHA-256. The key is the
    /// integrity anchor, so identity = hash and a healthy cached file is byte-identical to the one
    /// that was verified. Startup work is a bounded directory scan (default 10 GB); nothing needs a
    /// full index file.
    /// </summary>
    public static class InstallerCache
    {
        /// <summary>Default cache ceiling — applications only, 10 GB.</summary>
        public const long DefaultLimitBytes = 10L * 1024 * 1024 * 1024;

        static readonly Regex Sha = new(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        static readonly string[] Exts = { ".exe", ".msi", ".zip" };

        /// <summary>Lower-cased key, or null when it is not a valid SHA-256 (refuse → engine downloads anyway).</summary>
        static string Key(string sha256)
        {
            // Null becomes "" and fails the match; surrounding spaces and upper-case hex are
            // accepted after normalising.
            var k = (sha256 ?? "").Trim().ToLowerInvariant();
            return Sha.IsMatch(k) ? k : null;
        }

        /// <summary>
        /// Cached verified file path for <paramref name="sha256"/> with the given extension, or null
        /// when the root is empty or the key is invalid.
        /// </summary>
        public static string PathFor(string root, string sha256, string ext)
        {
            // An empty root and an invalid key both give null; callers treat null as "no cache".
            var k = string.IsNullOrEmpty(root) ? null : Key(sha256);
            return k == null ? null : Path.Combine(root, k + ext);
        }

        /// <summary>Resume area for a partial download with hash X.</summary>
        public static string PartialFor(string root, string sha256)
        {
            var k = string.IsNullOrEmpty(root) ? null : Key(sha256);
            return k == null ? null : Path.Combine(root, "partial", k + ".part");
        }

        /// <summary>Hit → copy to <paramref name="dest"/> (touch cached mtime, keep cached).</summary>
        public static bool TryCopyOut(string cached, string dest)
        {
            try
            {
                if (cached == null || !File.Exists(cached)) return false;
                // An existing dest makes the copy throw, so it is never overwritten and the call
                // returns false.
                File.Copy(cached, dest, overwrite: false);
                // The hit moves to the newest end of Trim's LRU order. An exception here also
                // returns false, even though dest was already written.
                File.SetLastWriteTimeUtc(cached, DateTime.UtcNow);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Stream the already-verified stream into the cache under the verified hash (atomic
        /// tmp-in-same-dir then move), then evict down to <paramref name="limitBytes"/>. A failed
        /// store only loses the speedup. No-op on a null cache path.
        /// </summary>
        public static void Store(string cached, Stream verified, long limitBytes)
        {
            if (cached == null || verified == null) return;
            // A random suffix keeps concurrent stores of the same hash from colliding; CreateNew
            // would throw on a clash rather than share a temp file.
            var tmp = cached + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";  // same dir → same volume
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
                // Copy from the start so the whole verified content is cached wherever the caller
                // left the stream, then restore its position. A non-seekable stream throws here
                // and the store is skipped.
                var pos = verified.Position;
                verified.Position = 0;
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    verified.CopyTo(fs);
                verified.Position = pos;
                // A rename within the same directory, so a reader finds either the previous file
                // or the complete new one, never a partly written copy.
                File.Move(tmp, cached, overwrite: true);
                // The new entry carries the newest write time, so it is evicted last.
                Trim(Path.GetDirectoryName(cached)!, limitBytes);
            }
            catch (Exception)
            {
                try { File.Delete(tmp); } catch (Exception) { }   // best-effort tmp cleanup
            }
        }

        /// <summary>Remove a cached entry (e.g. the verified file it produced later fails attribution and must not be reused).</summary>
        public static void Delete(string path)
        {
            try { if (path != null) File.Delete(path); } catch (Exception) { }
        }

        /// <summary>True when a cached, non-.part entry exists for this hash (any known extension).</summary>
        public static bool Contains(string root, string sha256)
        {
            try { return Exts.Any(e => { var p = PathFor(root, sha256, e); return p != null && File.Exists(p); }); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Optional shared read/write cache (same keyed layout, SMB-friendly: copy-in/copy-out only,
        /// no junctions, no silent in-place mutation). Hit → copy to <paramref name="dest"/> then
        /// <paramref name="verify"/> that local copy (identity = hash; the shared bytes are NEVER
        /// trusted by hash alone). Valid → use it; invalid/error → local cleanup + redownload, and
        /// when <paramref name="allowWrite"/> the bad OBJECT is deleted. Caller passes the
        /// already-resolved share path (absent/unavailable ⇒ just false).
        /// </summary>
        public static bool TryUseShared(string sharedRoot, string sha256, string ext,
            string dest, bool allowWrite, Func<string, bool> verify, Action<string> log)
        {
            var src = PathFor(sharedRoot, sha256, ext);
            if (src == null || verify == null) return false;
            // An existing dest makes the copy fail, which is logged and treated as a miss.
            try { if (!File.Exists(src)) return false; File.Copy(src, dest, overwrite: false); }
            catch (Exception ex) { log?.Invoke("shared cache copy failed: " + ex.GetType().Name); return false; }
            bool ok;
            try { ok = verify(dest); }
            catch (Exception ex) { log?.Invoke("shared cache verify error: " + ex.GetType().Name); ok = false; }
            if (ok) { log?.Invoke("shared cache hit: " + Path.GetFileName(src)); return true; }
            log?.Invoke("shared cache rejected: " + Path.GetFileName(src));
            Delete(dest);           // bad local copy never stays on system C: (whether or not we write)
            if (allowWrite) Delete(src);   // a bad SHARED object must not be re-served
            // Read-only users never mutate shared storage; they just redownload and continue.
            return false;
        }

        /// <summary>
        /// Populate the shared cache — write mode only, and only with the already-verified stream
        /// (never a plain local file: shared entries stay hash-verified, not plausible-file-trusted).
        /// </summary>
        public static void StoreShared(string sharedRoot, bool allowWrite, string sha256, string ext,
            Stream verified, long limitBytes = 0)
        {
            if (!allowWrite) return;
            var dst = PathFor(sharedRoot, sha256, ext);
            if (dst == null) return;
            // An existing shared entry is never rewritten; only its write time is bumped so shared
            // eviction keeps it. Readers still verify it on every use.
            if (File.Exists(dst)) { try { File.SetLastWriteTimeUtc(dst, DateTime.UtcNow); } catch (Exception) { } return; }
            // A limit of 0 or below means no cap: with long.MaxValue, Trim never evicts.
            Store(dst, verified, limitBytes > 0 ? limitBytes : long.MaxValue);
        }

        /// <summary>Total bytes under the cache root (default 10 GB cap check); fail-soft (null root/missing dir → 0).</summary>
        public static long SizeOf(string root)
        {
            try
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return 0;
                // Only top-level files whose name minus its last extension is a valid key count.
                // "<hash>.exe" counts; a leftover "<hash>.exe.1a2b3c4d.tmp" does not, because only
                // ".tmp" is stripped.
                long total = new DirectoryInfo(root).GetFiles("*", SearchOption.TopDirectoryOnly)
                                  .Where(f => Key(Path.GetFileNameWithoutExtension(f.Name)) != null)
                                  .Sum(f => f.Length);
                var part = Path.Combine(root, "partial");
                // Partial downloads count in full here, whatever their names, although Trim never
                // evicts them.
                if (Directory.Exists(part)) total += new DirectoryInfo(part).GetFiles().Sum(f => f.Length);
                return total;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>Delete every cached verified entry (same rules as Trim's candidate set). Returns count deleted.</summary>
        public static int Clear(string root) => DeleteWhere(root, _ => true);

        /// <summary>Delete cached verified entries whose LastWriteTimeUtc is older than <paramref name="age"/>. Returns count deleted.</summary>
        public static int PurgeOlderThan(string root, TimeSpan age, DateTime nowUtc) =>
            DeleteWhere(root, f => nowUtc - f.LastWriteTimeUtc > age);

        static int DeleteWhere(string root, Func<FileInfo, bool> pick)
        {
            int n = 0;
            try
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return 0;
                foreach (var f in new DirectoryInfo(root).GetFiles("*", SearchOption.TopDirectoryOnly)
                                                        .Where(f => Key(Path.GetFileNameWithoutExtension(f.Name)) != null)
                                                        .ToList().Where(pick))
                {
                    try { f.Delete(); n++; } catch (Exception) { }
                }
                var partial = Path.Combine(root, "partial");
                // Partial files go through the same predicate, so Clear also drops every partial
                // download.
                if (Directory.Exists(partial)) n += DeletePartial(partial, pick);
            }
            catch (Exception) { }
            return n;
        }

        /// <summary>
        /// Matches ".json" anywhere in the name, so both "&lt;hash&gt;.part.json" and its
        /// "&lt;hash&gt;.part.json.tmp" write file count as sidecars.
        /// </summary>
        static bool IsMetaFile(string name) => name.IndexOf(".json", StringComparison.OrdinalIgnoreCase) >= 0;

        static int DeletePartial(string dir, Func<FileInfo, bool> pick)
        {
            int n = 0;
            foreach (var grp in new DirectoryInfo(dir).GetFiles()
                .Where(f => Key(f.Name.Split('.')[0]) != null)
                .GroupBy(f => f.Name.Split('.')[0].ToLowerInvariant()))
            {
                foreach (var f in grp.Where(f => !IsMetaFile(f.Name) && pick(f)))   // ⑦ .part and .part.json deleted together
                {
                    try { f.Delete(); n++; } catch (Exception) { }
                }
                // The sidecar is removed only when no resumable file of the same hash is left,
                // rechecked on disk because a delete above may have failed, so a surviving .part
                // keeps its resume metadata.
                if (!grp.Any(f => !IsMetaFile(f.Name) && File.Exists(f.FullName)))
                    foreach (var f in grp.Where(f => IsMetaFile(f.Name) && pick(f)))
                    {
                        try { f.Delete(); n++; } catch (Exception) { }
                    }
            }
            return n;
        }

        /// <summary>
        /// Evict LRU (staleness by LastWriteTimeUtc ascending) keyed verified entries in
        /// <paramref name="root"/> until total key-shaped bytes ≤ limit. Never deletes the root,
        /// unrelated files, arbitrary-name files, or reparse targets. Returns count deleted.
        /// </summary>
        public static int Trim(string root, long limitBytes)
        {
            int deleted = 0;
            try
            {
                if (!Directory.Exists(root)) return 0;
                // Only top-level keyed entries are ranked and summed; the partial folder is
                // neither counted nor evicted, so the limit applies to verified entries alone.
                var entries = new DirectoryInfo(root).GetFiles("*", SearchOption.TopDirectoryOnly)
                                   .Where(f => Key(Path.GetFileNameWithoutExtension(f.Name)) != null)   // LRU = verified keyed cache (~10 GB cap)
                                   .OrderBy(f => f.LastWriteTimeUtc)
                                   .ToList();
                long total = entries.Sum(f => f.Length);
                foreach (var f in entries)
                {
                    // The limit is inclusive: trimming stops as soon as the total is at or below
                    // it.
                    if (total <= limitBytes) break;
                    // The length is read before deleting, and a failed delete leaves total
                    // unchanged, so the next-oldest entry is tried.
                    try { var len = f.Length; f.Delete(); total -= len; deleted++; }
                    catch (Exception) { }   // busy file → skip, keep trimming the rest
                }
            }
            catch (Exception) { }
            return deleted;
        }

        /// <summary>Sidecar read; corrupt or missing → null (caller restarts).</summary>
        public static PartialMeta? ReadMeta(string part)
        {
            try
            {
                var p = part + ".json";
                // A missing sidecar returns null; malformed JSON throws and also ends as null.
                return File.Exists(p) ? JsonSerializer.Deserialize<PartialMeta>(File.ReadAllText(p)) : null;
            }
            catch (Exception) { return null; }
        }

        public static void WriteMeta(string part, PartialMeta m)
        {
            try
            {
                // Write to a temp file and then rename, so a crash never leaves a half-written
                // sidecar; if anything fails, the previous sidecar stays.
                var tmp = part + ".json.tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(m));
                File.Move(tmp, part + ".json", overwrite: true);
            }
            catch (Exception) { }
        }

        /// <summary>Remove the partial + sidecar (weak-ETag / Content-Range / hash-mismatch-during-stream cleanup, tc①A).</summary>
        public static void DropPartial(string part)
        {
            Delete(part);
            Delete(part + ".json");
        }

        public sealed class PartialMeta
        {
            public long Length { get; set; }
            public string ETag { get; set; } = "";
            public string LastModified { get; set; } = "";
        }
    }
}
