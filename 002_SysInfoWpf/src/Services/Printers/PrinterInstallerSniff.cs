using System.IO;

namespace SysInfoWpf.Services.Printers;

/// <summary>
/// Which kind of installer a file is, and how it takes silent switches.
///
/// Identification is by bytes: the OLE header marks an MSI, and name marks
/// inside a PE executable tell the installer engines and self-extractors apart.
/// </summary>
public static class PrinterInstallerSniff
{
    /// <summary>
    /// 16 MiB read from the start of the file.
    /// </summary>
    public const int HeadBytes = 16777216;
    /// <summary>
    /// 256 KiB read from the end, where a ZIP central directory sits.
    /// </summary>
    public const int TailBytes = 262144;
    /// <summary>
    /// ExitCancelled is int.MinValue and ExitTimeout is int.MinValue + 1. RetryInteractive excludes
    /// only the first, so a timeout is retried interactively.
    /// </summary>
    public const int ExitCancelled = -2147483648;
    public const int ExitTimeout = -2147483647;

    public enum Family
    {
        Unknown,
        Msi,          // a real .msi               msiexec /i ... /qn
        Inno,         // Inno Setup                /VERYSILENT
        Nsis,         // Nullsoft                  /S
        InstallShield,// InstallShield             /s /v"/qn"
        Burn,         // WiX bundle                /quiet
        SevenZipSfx,  // an EXE that is a 7-Zip archive
        ZipSfx,       // an EXE carrying a ZIP central directory
        CabSfx,       // an IExpress (wextract) EXE carrying a .cab
    }

    /// <summary>True for the self-extracting archives.</summary>
    public static bool IsSfx(Family f)
        => f is Family.SevenZipSfx or Family.ZipSfx or Family.CabSfx;

    // ── Byte oracles ─────────────────────────────────────────────────

    private static readonly byte[] Ole = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
    private static readonly byte[] SevenZ = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };
    private static readonly byte[] Eocd = { 0x50, 0x4B, 0x05, 0x06 };
    private static readonly byte[] Mscf = "MSCF"u8.ToArray();       // what a .cab begins with

    // Marks match in ASCII and in UTF-16.
    private static byte[][] Marks(params string[] s) =>
        s.SelectMany(x => new[] { System.Text.Encoding.ASCII.GetBytes(x),
                                  System.Text.Encoding.Unicode.GetBytes(x) }).ToArray();

    // The IExpress extractor's name; it counts only together with a CAB
    // signature.
    private static readonly byte[][] WextractMarks  = Marks("wextract", "WEXTRACT");

    private static readonly byte[] BurnMark = ".wixburn"u8.ToArray();

    private static readonly byte[][] InnoMarks = Marks("JR.Inno.Setup", "Inno Setup Setup Data");
    private static readonly byte[][] NsisMarks = Marks("Nullsoft.NSIS.exehead", "NullsoftInst");
    private static readonly byte[][] IsMarks   = Marks("InstallShield", "ISSetup");

    private static bool Has(ReadOnlySpan<byte> b, byte[][] marks)
    {
        foreach (var m in marks)
            if (b.IndexOf(m) >= 0) return true;
        return false;
    }

    /// <summary>Classify from byte slices: the head of the file, and the last
    /// 256 KiB where a ZIP central directory sits.</summary>
    public static Family Detect(ReadOnlySpan<byte> head, ReadOnlySpan<byte> tail)
    {
        // Tested before the PE check, since an MSI does not begin with the PE bytes.
        if (head.StartsWith(Ole)) return Family.Msi;

        // Name marks count only once the file proves it is a PE executable.
        var pe = head.Length >= 64 && head[0] == 0x4D && head[1] == 0x5A;
        // Fewer than 64 bytes never counts as PE, so such a file is always Unknown.
        if (!pe) return Family.Unknown;

        // The WiX Burn section name sits in the PE header, within the first
        // 4 KiB.
        var pe4k = head[..Math.Min(head.Length, 4096)];
        // Checked first and only in the first 4 KiB, so a bundle that also carries other engine
        // marks is still Burn.
        if (pe4k.IndexOf(BurnMark) >= 0) return Family.Burn;
        // An IExpress wrapper names wextract and carries a CAB.
        if (Has(head, WextractMarks) && head.IndexOf(Mscf) >= 0) return Family.CabSfx;

        // First match wins: Inno beats NSIS, which beats InstallShield. Archive signatures count
        // only when no engine mark is found.
        if (Has(head, InnoMarks)) return Family.Inno;
        if (Has(head, NsisMarks)) return Family.Nsis;
        if (Has(head, IsMarks))   return Family.InstallShield;
        if (head.IndexOf(SevenZ) >= 0) return Family.SevenZipSfx;
        // Only the tail is searched for this signature.
        if (tail.IndexOf(Eocd) >= 0)   return Family.ZipSfx;
        return Family.Unknown;
    }

    /// <summary>Bounded read: 16 MiB from the start and up to 256 KiB from the
    /// end of a seekable stream. Restores position to 0.</summary>
    public static Family Detect(Stream s)
    {
        try
        {
            s.Position = 0;
            // Capped at HeadBytes, so the int cast cannot overflow.
            var head = ReadUpTo(s, (int)Math.Min(s.Length, HeadBytes));

            // For a file under 256 KiB the tail starts at 0. A 100 KiB file gives the same 100 KiB
            // as head and tail.
            s.Position = Math.Max(0, s.Length - TailBytes);
            var tail = ReadUpTo(s, (int)Math.Min(s.Length, TailBytes));
            s.Position = 0;

            return Detect(head, tail);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ObjectDisposedException)
        {
            return Family.Unknown;
        }
    }

    public static Family Detect(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Detect(fs);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Family.Unknown;
        }
    }

    /// <summary>Read up to the span length: one read() can return fewer bytes
    /// on a slow device, leaving a zero tail that a byte oracle misses.</summary>
    private static byte[] ReadUpTo(Stream s, int n)
    {
        var buf = new byte[n];
        var total = 0;
        int k;
        while (total < n && (k = s.Read(buf, total, n - total)) > 0) total += k;
        // A short read returns a trimmed copy, so callers see only bytes actually read.
        return total == n ? buf : buf.AsSpan(0, total).ToArray();
    }

    // ── Silent command lines ─────────────────────────────────────────

    /// <summary>The silent switches per family, or null when there are none.</summary>
    public static string? SilentArgs(Family f) => f switch
    {
        Family.Inno          => "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-",
        Family.Nsis          => "/S",
        Family.InstallShield => "/s /v\"/qn\"",
        Family.Burn          => "/quiet /norestart",
        _ => null,
    };

    /// <summary>The complete silent invocation: for an MSI the COMMAND is
    /// msiexec.exe and the package moves into its arguments. Null for an
    /// empty path, a path holding a quote, or a family without switches.</summary>
    public static (string Command, string Args)? Silent(Family f, string file, string msiexec)
    {
        // The path is wrapped in double quotes, so one containing a quote is refused rather than
        // split into extra arguments.
        if (string.IsNullOrEmpty(file) || file.IndexOf('"') >= 0) return null;
        if (f == Family.Msi) return (msiexec, $"/i \"{file}\" /qn /norestart");
        // Unknown and the SFX families have no switches here and yield null.
        return SilentArgs(f) is { } a ? (file, a) : null;
    }

    /// <summary>The operator's graphical retry: no /qn.</summary>
    public static (string Command, string Args) Interactive(Family f, string file, string msiexec)
        => f == Family.Msi ? (msiexec, $"/i \"{file}\"") : (file, "");

    /// <summary>Extraction arguments: a 7-Zip archive takes -y -o&lt;dir&gt;,
    /// an IExpress wrapper /Q quiet, /T target, /C extract only. Null for
    /// other families or an unusable folder.</summary>
    public static string? SfxExtractArgs(Family f, string dir)
        => (f, string.IsNullOrEmpty(dir) || dir.IndexOf('"') >= 0) switch
        {
            (Family.SevenZipSfx, false) => $"-y -o\"{dir}\"",
            (Family.CabSfx, false)      => $"/Q /T:\"{dir}\" /C",
            _ => null,
        };

    // ── Exit codes ───────────────────────────────────────────────────

    /// <summary>Whether a failed silent attempt is worth retrying with the
    /// operator at the console.</summary>
    /// <remarks>0 success, 3010 "installed, reboot needed", 1641 "installer
    /// initiated a reboot and exited" are SUCCESSES and must never re-run.
    /// ExitCancelled (the silent attempt was cancelled) and 1618 (another
    /// installation is running) are not retried either.</remarks>
    public static bool RetryInteractive(int code) => code != 0 && code != 3010
        && code != 1641 && code != ExitCancelled && code != 1618;

    /// <summary>3010 and 1641: installed, but a restart is needed.</summary>
    public static bool RebootCode(int code) => code is 3010 or 1641;

    /// <summary>The inner installer from an SFX archive listing: a setup.exe
    /// or install.exe at the root or one folder down, shallowest first; else
    /// the single MSI at the shallowest level. Null when nothing or more than
    /// one candidate qualifies.</summary>
    public static string? FindInnerInstaller(IEnumerable<string> relPaths)
    {
        // Example: "/Drivers/Setup.exe/" becomes "Drivers\Setup.exe" at depth 1. "a\b\setup.exe"
        // has depth 2 and is dropped.
        var all = (relPaths ?? Enumerable.Empty<string>())
            .Select(p => (p ?? "").Replace('/', '\\').Trim('\\'))
            .Select(p => (p, depth: p.Count(c => c == '\\'), name: Path.GetFileName(p)))
            .Where(x => x.name.Length > 0 && x.depth <= 1)
            .ToList();
        // Ties at equal depth go to the path in case-insensitive order, so "A\setup.exe" beats
        // "B\install.exe".
        var setup = all.Where(x => string.Equals(x.name, "setup.exe", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(x.name, "install.exe", StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.depth).ThenBy(x => x.p, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        // With no candidate, FirstOrDefault yields a default tuple whose p is null.
        if (setup.p != null) return setup.p;

        var msis = all.Where(x => x.name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)).ToList();

        if (msis.Count == 0) return null;
        var top = msis.Min(x => x.depth);                 // root wins over subfolders
        var atTop = msis.Where(x => x.depth == top).ToList();
        return atTop.Count == 1 ? atTop[0].p : null;      // 0 or 2+ at the top: refuse
    }

    public static string Name(Family f) => f switch
    {
        Family.Msi          => "MSI",
        Family.Inno         => "Inno Setup",
        Family.Nsis         => "NSIS",
        Family.InstallShield=> "InstallShield",
        Family.Burn         => "WiX Burn",
        Family.SevenZipSfx  => "7-Zip SFX",
        Family.ZipSfx       => "Zip SFX",
        Family.CabSfx       => "IExpress SFX",
        _ => "?",
    };
}
