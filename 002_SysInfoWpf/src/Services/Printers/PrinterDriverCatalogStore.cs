using System.IO;
using System.Globalization;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.Printers;

/// <summary>
/// Keeps the last verified catalog at the given path plus a revision floor. Load refuses any
/// catalog whose revision is below the floor, and every accept raises the floor.
/// </summary>
public sealed class PrinterDriverCatalogStore
{
    private readonly string _path, _floorPath;

    public PrinterDriverCatalogStore(string path)
    {
        _path = path;
        // The floor file sits beside the envelope's folder as
        // "<folder>-<file>.floor"; derived from GetFullPath so a bare file
        // name still has a folder.
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full)!;
        // Example: "C:\data\printers\catalog.envelope" gives
        // "C:\data\printers-catalog.envelope.floor". At a drive root GetDirectoryName returns
        // null, so the floor sits inside the folder itself.
        _floorPath = Path.Combine(Path.GetDirectoryName(dir) ?? dir, Path.GetFileName(dir) + "-" + Path.GetFileName(path) + ".floor");
    }

    /// <summary>W151: the durable sibling. The file floor keeps its W139
    /// max-of-two; the sibling is machine-wide and raised on every accept.</summary>
    public DurableCatalogFloor? Durable { get; set; }

    /// <summary>W151: the minimum accepted issued_at.</summary>
    public long MinIssuedAt { get; set; }

    /// <summary>max(file floor, sibling) — the machine-wide floor a poison
    /// cache cannot depress.</summary>
    private long StoredFloor() => Math.Max(ReadFloor(), Durable?.Read().Revision ?? 0L);
    private void RaiseFloor(long revision)
    {
        // The file floor only ever rises, and a lower revision leaves it untouched. The durable
        // sibling is raised on every call regardless.
        if (revision > ReadFloor())
            WriteAtomic(_floorPath, revision.ToString(CultureInfo.InvariantCulture));
        Durable?.Raise(new CatalogFloor { Revision = revision });
    }

    public long ReadFloor()
    {
        try
        {
            // A missing file, unreadable text, or a zero or negative number all read as 0, meaning
            // no floor.
            return File.Exists(_floorPath) && long.TryParse(File.ReadAllText(_floorPath).Trim(), out var v) && v > 0 ? v : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>Write to a temp sibling and move over: a crash mid-write must
    /// never leave a truncated file a job would parse. Cache is useful AND best-
    /// effort: IO fails quietly.</summary>
    private static void WriteAtomic(string path, string text)
    {
        // A unique temp name per call, so two concurrent writers never share a temp file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(tmp, text, System.Text.Encoding.ASCII);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            // After a successful move the temp name no longer exists. This only clears what a
            // failed write left behind.
            try { File.Delete(tmp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    // ── load ────────────────────────────────────────────────────────────

    /// <summary>The startup load. <paramref name="fetched"/> null = the fetch
    /// FAILED (offline, DNS, timeout); <paramref name="fetchError"/> says why.
    /// Best available catalog, never silence.</summary>
    public Result Load(string? fetched, string? fetchError, LicenseKeyRing ring, long nowUnix)
    {
        var res = new Result();
        // Taken before anything is verified, so the cache and the fetched text are both checked
        // against the same stored floor.
        var floor = StoredFloor();

        // Cache: last catalog that verified.
        var cachedText = "";
        try
        {
            if (File.Exists(_path)) cachedText = File.ReadAllText(_path, System.Text.Encoding.ASCII);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        PrinterDriverCatalogData? cached = null;
        var cacheError = PrinterCatalogError.NoCatalog;
        var cacheDetail = "";
        if (cachedText.Length > 0)
        {
            cacheError = PrinterDriverCatalog.Verify(cachedText, ring, nowUnix, floor, out cached, out cacheDetail);
            // A later expired signature still owns its revision. Without this
            // ratchet a valid replay could lower the floor and revive cached
            // drivers after revoking revisions had been accepted.
            if (cacheError == PrinterCatalogError.Expired &&
                PrinterDriverCatalog.Verify(cachedText, ring, nowUnix, floor, out var staleCache,
                    out _, allowExpired: true) == PrinterCatalogError.None)
                floor = Math.Max(floor, staleCache!.Revision);
            // A verified cache lifts the floor to its own revision, so a fetched catalog older
            // than the cache fails with a rollback error.
            if (cached != null) floor = Math.Max(floor, cached.Revision);
        }

        // Online first.
        if (fetched != null)
        {
            var ferr = PrinterDriverCatalog.Verify(fetched, ring, nowUnix, floor, out var got, out var fdetail);
            // Passing signature and floor checks is not enough. A catalog issued before
            // MinIssuedAt is refused as a rollback too.
            if (ferr == PrinterCatalogError.None && got!.IssuedAt < MinIssuedAt)
            {
                ferr = PrinterCatalogError.Rollback;
                fdetail = $"issued_at {got.IssuedAt} < {MinIssuedAt}";
            }
            if (ferr == PrinterCatalogError.None)
            {
                // The cache write fails quietly, so a verified fetch is returned even when the
                // cache file keeps the older catalog.
                WriteAtomic(_path, CatalogPublishLogic.UnwrapEnvelope(fetched));
                RaiseFloor(got!.Revision);
                res.Error = PrinterCatalogError.None;
                res.Catalog = got;
                return res;
            }
            res.OnlineError = ferr + ": " + fdetail;
            res.Error = ferr;
            res.Detail = fdetail;
        }
        else
        {
            res.OnlineError = fetchError ?? "";
        }

        // Fall back to the verified cache.
        if (cached != null)
        {
            // Falling back to the cache still ratchets both floors up to its revision.
            RaiseFloor(cached.Revision);
            res.Error = PrinterCatalogError.None;
            res.Catalog = cached;
            res.FromCache = true;
            res.Detail = "";
            return res;
        }

        // When the fetch arrived but failed verification, Error and Detail keep the online reason.
        // Only a failed fetch reports the cache's error, or NoCatalog when no cache text exists.
        if (fetched == null)
        {
            res.Error = cachedText.Length > 0 ? cacheError : PrinterCatalogError.NoCatalog;
            res.Detail = cachedText.Length > 0 ? cacheDetail : res.OnlineError;
        }
        return res;
    }

    public sealed class Result
    {
        public PrinterDriverCatalogData? Catalog;
        public bool FromCache;
        public PrinterCatalogError Error = PrinterCatalogError.NoCatalog;
        public string Detail = "";
        /// <summary>Non-empty whenever the fetch failed, even when the cache
        /// saved the day.</summary>
        public string OnlineError = "";
    }
}
