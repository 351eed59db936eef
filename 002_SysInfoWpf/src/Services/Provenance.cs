namespace SysInfoWpf.Services;

/// <summary>
/// Grades how a reported hardware fact was obtained, and labels its source.
///   Measured → Hw, VendorDb/QA98Db → Db, QA98Web/Guess → Guess, anything else → None
/// </summary>
public static class Provenance
{
    /// <summary>
    /// Windows has a label but no grade here, so it falls to None along with any unlisted source.
    /// </summary>
    public static ProvenanceKind KindOf(ProvenanceSource src) => src switch
    {
        ProvenanceSource.Measured   => ProvenanceKind.Hw,
        ProvenanceSource.VendorDb   => ProvenanceKind.Db,
        ProvenanceSource.QA98Db     => ProvenanceKind.Db,
        ProvenanceSource.QA98Web    => ProvenanceKind.Guess,
        ProvenanceSource.Guess      => ProvenanceKind.Guess,
        _                           => ProvenanceKind.None,
    };

    /// <summary>
    /// An unlisted source gets an empty label in both languages.
    /// </summary>
    public static string Label(ProvenanceSource src, bool english) => src switch
    {
        ProvenanceSource.Measured => english ? "Measured on this PC"          : "Đo trực tiếp trên máy",
        ProvenanceSource.Windows  => english ? "Reported by Windows"          : "Windows báo",
        ProvenanceSource.VendorDb => english ? "Vendor spec database"         : "CSDL thông số hãng",
        ProvenanceSource.QA98Db   => english ? "EVVOVO database (verified)"     : "CSDL EVVOVO (đã xác thực)",
        ProvenanceSource.QA98Web  => english ? "EVVOVO web data (estimate)"     : "Dữ liệu web EVVOVO (phỏng đoán)",
        // "Estimate" rather than "Unknown" — a pure inference is the best this can honestly claim.
        ProvenanceSource.Guess    => english ? "Estimate"                     : "Phỏng đoán",
        _ => "",
    };

    /// <summary>
    /// Grades a value, preferring its structured key and only string-matching when no
    /// key was supplied. An explicit guess always grades as a guess.
    /// </summary>
    public static ProvenanceKind Kind(ProvenanceSource? key, string? source, string? tip, bool isGuess)
        => isGuess ? ProvenanceKind.Guess
        : key is { } k and not ProvenanceSource.None ? KindOf(k)
        : KindOf(Infer(source, tip));

    /// <summary>Keyless overload — for any caller without a structured key.</summary>
    public static ProvenanceKind Kind(string? source, string? tip, bool isGuess)
        => Kind(null, source, tip, isGuess);

    /// <summary>
    /// Last-resort inference for values that carry no structured key and take free-text
    /// (source, tip) pairs. Prefer attaching a <see cref="ProvenanceSource"/> at the call site.
    /// </summary>
    public static ProvenanceSource Infer(string? source, string? tip)
    {
        // Source and tip are joined with a space, so a keyword in either one counts. A null reads
        // as empty.
        var s = (source ?? "") + " " + (tip ?? "");

        // Check guess before database so "AMD Product Specifications (Gemini)" grades as a
        // guess, and before the measured keywords.
        if (s.Trim().Length == 0)
            return ProvenanceSource.None;
        if (Has(s, "Phỏng đoán", "ước tính", "Gemini"))
            return ProvenanceSource.Guess;
        // Database keywords are checked before measured ones, so "CPUID database" grades as
        // VendorDb, not Measured.
        if (Has(s, "ARK", "AMD Product", "CSDL", "database", "TechPowerUp",
                "JEP106", "PNP ID", "PCI Subsystem", "theo hãng", "tham chiếu"))
            return ProvenanceSource.VendorDb;
        if (Has(s, "Phần cứng:", "CPUID", "S.M.A.R.T", "SMART", "chip SPD",
                "NVML", "EDID", "LibreHardwareMonitor", "IOCTL",
                "GetLogicalProcessorInformation", "DXCore", "MSR", "SMBus"))
            return ProvenanceSource.Measured;

        // Text with no keyword grades None, not Guess.
        return ProvenanceSource.None;
    }

    /// <summary>
    /// Whether a value counts as looked up: database-graded, or a guess that is not merely an
    /// estimate — and only when it is not a hyperlink and its state is not <c>NA</c>.
    /// </summary>
    public static bool IsLookedUp(ProvenanceKind kind, bool isEstimateOnly, bool isHyperlink, string effectiveState)
        => (kind == ProvenanceKind.Db || (kind == ProvenanceKind.Guess && !isEstimateOnly))
           && !isHyperlink
           && !string.Equals(effectiveState, "NA", StringComparison.Ordinal);

    private static bool Has(string s, params string[] keys)
    {
        // This is an ordinal ignore-case substring search. A keyword also matches inside a longer
        // word, and an accented keyword must match its accents exactly.
        foreach (var k in keys)
            if (s.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}
