using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>
/// Catalog freshness floor: the highest catalog revision and issued-at this machine has
/// ever accepted. The floor lives in several places, HMAC-keyed: see
/// <see cref="DurableCatalogFloor"/>.
/// </summary>
public sealed class CatalogFloor
{
    /// <summary>
    /// Built-in last-resort floor, compiled into the binary. Even if every on-disk and
    /// registry copy of the floor is destroyed, the client still refuses to re-pin below
    /// this revision.
    /// </summary>
    public const long MinCatalogRevision = 359L;

    public long Revision;
    public long CatalogIssuedAt;

    /// <summary>
    /// Separate high-water mark for the signed freshness layer. The kill switch is a
    /// different signed document with its own issued_at, so it floors against its own
    /// high-water mark rather than sharing the catalog's.
    /// </summary>
    public long FreshnessIssuedAt;

    /// <summary>Whether a freshness document has ever been accepted.</summary>
    public bool FreshnessSeen;

    /// <summary>
    /// Changing this makes every stored record read as null, which is the same as tampered.
    /// </summary>
    private const string Magic = "QA98CF1";

    /// <summary>
    /// A null side counts as an all-zero floor. Each field is maxed on its own, so the result can
    /// mix copies: {rev 400, issued 100} and {rev 390, issued 200} give {400, 200}. FreshnessSeen
    /// stays set once any copy has it.
    /// </summary>
    public static CatalogFloor Max(CatalogFloor a, CatalogFloor b)
    {
        a ??= new CatalogFloor();
        b ??= new CatalogFloor();
        return new CatalogFloor
        {
            Revision = Math.Max(a.Revision, b.Revision),
            CatalogIssuedAt = Math.Max(a.CatalogIssuedAt, b.CatalogIssuedAt),
            FreshnessIssuedAt = Math.Max(a.FreshnessIssuedAt, b.FreshnessIssuedAt),
            FreshnessSeen = a.FreshnessSeen || b.FreshnessSeen
        };
    }

    /// <summary>True when <paramref name="o"/> carries exactly the same values.</summary>
    public bool SameAs(CatalogFloor o) => o != null &&
        o.Revision == Revision && o.CatalogIssuedAt == CatalogIssuedAt &&
        o.FreshnessIssuedAt == FreshnessIssuedAt && o.FreshnessSeen == FreshnessSeen;

    /// <summary>
    /// Record layout is Magic|rev|issued|freshIssued|seen|mac, with the MAC taken over the first
    /// five fields exactly as joined here. A revision of 400 starts "QA98CF1|400|".
    /// </summary>
    public static string Serialize(CatalogFloor f, byte[] key)
    {
        var body = string.Join("|", Magic,
            f.Revision.ToString(CultureInfo.InvariantCulture),
            f.CatalogIssuedAt.ToString(CultureInfo.InvariantCulture),
            f.FreshnessIssuedAt.ToString(CultureInfo.InvariantCulture),
            f.FreshnessSeen ? "1" : "0");
        return body + "|" + Mac(body, key);
    }

    /// <summary>Reads a floor record; <c>null</c> when absent OR tampered — the same answer.</summary>
    public static CatalogFloor Deserialize(string raw, byte[] key)
    {
        // Trim tolerates a trailing newline left by a file edit. A null or empty record splits to
        // one field and is rejected.
        var f = (raw ?? "").Trim().Split('|');
        if (f.Length != 6 || f[0] != Magic) return null;

        var body = string.Join("|", f.Take(5));
        var expected = Mac(body, key);
        // The stored MAC must match byte for byte. Mac emits lowercase hex, so an uppercased MAC
        // fails, and a MAC of a different length fails too.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(f[5])))
            return null;

        // NumberStyles.None rejects signs and whitespace. A negative field written by Serialize
        // therefore reads back as null.
        if (!long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out var rev) ||
            !long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out var issued) ||
            !long.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out var freshIssued) ||
            f[4] != "0" && f[4] != "1")
            return null;

        return new CatalogFloor
        {
            Revision = rev, CatalogIssuedAt = issued,
            FreshnessIssuedAt = freshIssued, FreshnessSeen = f[4] == "1"
        };
    }

    private static string Mac(string body, byte[] key)
    {
        using var h = new HMACSHA256(key ?? Array.Empty<byte>());
        // 32-byte HMAC, written as 64 lowercase hex characters.
        return Convert.ToHexString(h.ComputeHash(Encoding.ASCII.GetBytes(body))).ToLowerInvariant();
    }
}

/// <summary>
/// Combines every copy of the catalog floor. Reading takes the HIGHEST values any
/// readable copy holds; writing rebuilds every differing copy from that maximum — so
/// clearing one place is repaired by the next write instead of erasing protection.
/// </summary>
public sealed class DurableCatalogFloor
{
    private readonly ICatalogFloorSource[] _sources;
    private readonly long _builtIn;

    public DurableCatalogFloor(long builtInMinRevision, params ICatalogFloorSource[] sources)
    {
        _builtIn = builtInMinRevision;
        // Null sources are dropped. With no sources, Read returns only the built-in revision and
        // Raise writes nothing.
        _sources = (sources ?? Array.Empty<ICatalogFloorSource>()).Where(s => s != null).ToArray();
    }

    /// <summary>The highest accepted floor, never below the built-in minimum revision.</summary>
    public CatalogFloor Read()
    {
        var got = new System.Collections.Generic.List<CatalogFloor>();
        foreach (var s in _sources)
        {
            // A throwing source is logged and skipped. A null read, whether absent or tampered,
            // adds nothing, so one damaged copy cannot lower the result.
            try { var f = s.Read(); if (f != null) got.Add(f); }
            catch (Exception ex) { Diag.Log("SoftwareCenter", "Warn", "doc san danh muc " + s.Name, ex); }
        }
        // Seeded with an all-zero floor, so with no readable copy the result is zero before the
        // built-in minimum is applied.
        var best = got.Aggregate(new CatalogFloor(), CatalogFloor.Max);
        // Copies that disagree: say so. The maximum is still what gets used, because the
        // alternative is silently accepting the LOWER value.
        if (got.Count > 1 && got.Any(f => !f.SameAs(got[0])))
            Diag.Log("SoftwareCenter", "Warn",
                "san danh muc lech giua cac noi luu: " +
                string.Join(", ", got.Select(f => f.Revision)) +
                " => dung " + best.Revision, null);
        // The built-in minimum lifts only Revision, never the issued-at or freshness fields.
        // Because Raise merges from Read, empty stores get 359 written back even for a candidate
        // of 350.
        if (best.Revision < _builtIn) best.Revision = _builtIn;
        return best;
    }

    /// <summary>Raises every source to at least <paramref name="candidate"/> (write-back self-heal).</summary>
    public void Raise(CatalogFloor candidate)
    {
        // A candidate lower than any stored copy can never lower anything.
        var merged = CatalogFloor.Max(Read(), candidate);
        foreach (var s in _sources)
        {
            try
            {
                // Rewrite every source that does not already hold exactly the merged floor.
                var cur = s.Read();
                // Each source is re-read, so an absent or tampered copy is rewritten in full from
                // the merged floor.
                if (cur != null && cur.SameAs(merged)) continue;
                s.Write(merged);
            }
            catch (Exception ex) { Diag.Log("SoftwareCenter", "Warn", "ghi san danh muc " + s.Name + " (bo qua)", ex); }
        }
    }
}

/// <summary>A floor file on disk, HMAC-keyed.</summary>
public sealed class FileFloorSource : ICatalogFloorSource
{
    private readonly string _path;
    private readonly byte[] _key;

    public FileFloorSource(string path, byte[] key)
    {
        _path = path;
        _key = key;
    }

    public string Name => _path;

    public CatalogFloor Read()
    {
        // A missing file is reported as null, the same answer as a tampered one.
        if (!File.Exists(_path)) return null;
        return CatalogFloor.Deserialize(File.ReadAllText(_path, Encoding.ASCII), _key);
    }

    public void Write(CatalogFloor f)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        // The temp file sits beside the target, so Move replaces the record in one step and never
        // leaves a half-written file at the path.
        var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, CatalogFloor.Serialize(f, _key), Encoding.ASCII);
            File.Move(tmp, _path, overwrite: true);
        }
        finally
        {
            // After a successful Move the temp file is gone and this does nothing. After a failure
            // it removes the leftover.
            try { File.Delete(tmp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}

/// <summary>
/// The floor stashed in HKLM. Writing it needs privilege, so a write failure must never
/// block a check (<see cref="DurableCatalogFloor.Raise"/> swallows it).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RegistryFloorSource : ICatalogFloorSource
{
    public const string KeyPath = @"SOFTWARE\VALROLIO\QA98";
    public const string ValueName = "CatalogFloor";

    private readonly byte[] _key;
    private readonly string _value;

    /// <summary>
    /// The value name lets the printer floor share the same key under a separate value.
    /// </summary>
    public RegistryFloorSource(byte[] key, string valueName = ValueName)
    {
        _key = key;
        _value = valueName;
    }

    public string Name => @"HKLM\SOFTWARE\VALROLIO\QA98\" + _value;

    public CatalogFloor Read()
    {
        // The 64-bit view makes 32-bit and 64-bit processes use the same key.
        using var hk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryView.Registry64);
        using var k = hk.OpenSubKey(KeyPath);
        // A value that is not a string is treated as absent.
        var raw = k?.GetValue(_value) as string;
        return raw == null ? null : CatalogFloor.Deserialize(raw, _key);
    }

    public void Write(CatalogFloor f)
    {
        using var hk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryView.Registry64);
        // Creating or writing under HKLM needs elevation. The exception propagates to Raise, which
        // logs it.
        using var k = hk.CreateSubKey(KeyPath, writable: true);
        k.SetValue(_value, CatalogFloor.Serialize(f, _key), Microsoft.Win32.RegistryValueKind.String);
    }
}

/// <summary>Builds the durable floor the installed product uses.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class CatalogFloorStores
{
    /// <summary>
    /// The HMAC key is DERIVED, never written to disk. It is machine-bound — SHA-256 over the
    /// machine GUID — so a copied floor record fails its MAC on any other machine.
    /// </summary>
    private static byte[] MachineKey()
    {
        string guid = "";
        try
        {
            using var hk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // If this read fails, the guid stays empty and a key is still derived, so building the
            // floor never throws here.
            guid = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception ex) { Diag.Log("SoftwareCenter", "Warn", "doc MachineGuid", ex); }
        // The prefix keeps this key apart from any other hash of the same machine GUID.
        return SHA256.HashData(Encoding.UTF8.GetBytes("VALROLIO-CATFLOOR|" + guid));
    }

    public static DurableCatalogFloor ForMachine() =>
        Build(CatalogFloor.MinCatalogRevision, "catalog-floor.dat", RegistryFloorSource.ValueName);

    /// <summary>A second floor for the PRINTER catalog. Never raises the software one: the
    /// two are separate catalogs with separate revision spaces.</summary>
    public static DurableCatalogFloor ForPrinters() =>
        Build(0L, "printer-catalog-floor.dat", "PrinterCatalogFloor");

    private static DurableCatalogFloor Build(long builtIn, string fileName, string regValue)
    {
        var reg = new RegistryFloorSource(MachineKey(), regValue);
        var dir = SecureDirs.Ensure("trust");
        // When either the directory or the derived key is unavailable, only the registry copy is
        // used.
        var key = dir == null ? null : SecureDirs.DerivedKey("VALROLIO-CATFLOOR-FILE");

        // No trustworthy private directory: the registry copy is still HMAC-keyed, and the
        // built-in floor still applies.
        return key == null
            ? new DurableCatalogFloor(builtIn, reg)
            : new DurableCatalogFloor(builtIn, new FileFloorSource(Path.Combine(dir, fileName), key), reg);
    }
}
