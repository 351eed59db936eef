using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Official boost-clock / TDP database for specific CPU models.
///
/// <para>
/// Intel CPUs use the dual Processor Base Power (PL1) / Maximum Turbo Power (PL2) model.
/// AMD has no PL1/PL2 — <see cref="CpuSpec.BaseTdp"/> holds the TDP and the documented cTDP
/// ceiling is stored as <see cref="CpuSpec.MaxTdp"/>.
/// </para>
/// </summary>
public static class CpuSpecsDb
{
    // ──────────────────────────────── DATA (Intel + AMD) ─────────────────────────────

    private static CpuSpec IH(string m, double max, double e, int pl1, int pl2)
        => new CpuSpec(CpuVendor.Intel, m, max, max, e, pl1, pl2);

    /// <summary>
    /// Used where no separate P/E turbo is recorded: only the overall max turbo is kept, and the
    /// P-core and E-core turbo stay null.
    /// </summary>
    private static CpuSpec IHn(string m, double max, int pl1, int pl2)
        => new CpuSpec(CpuVendor.Intel, m, max, null, null, pl1, pl2);

    /// <summary>
    /// Same shape as IHn, but PL2 may be omitted, which leaves MaxTdp null; e.g. IN("9900K", 5.0,
    /// 95) has a 95 W PL1 and no PL2.
    /// </summary>
    private static CpuSpec IN(string m, double max, int pl1, int? pl2 = null)
        => new CpuSpec(CpuVendor.Intel, m, max, null, null, pl1, pl2);

    /// <summary>
    /// AMD entries reuse the PL1/PL2 slots: tdp goes to BaseTdp and the cTDP ceiling to MaxTdp,
    /// e.g. A("7840HS", 5.1, 35, 54) gives 35 W and 54 W.
    /// </summary>
    private static CpuSpec A(string m, double max, int tdp, int? ctdpMax = null)
        => new CpuSpec(CpuVendor.Amd, m, max, null, null, tdp, ctdpMax);

    /// <summary>
    /// Each model string must equal what TryNormalize produces for its vendor (upper case, no
    /// spaces), e.g. "HX370" for "Ryzen AI 9 HX 370" and "365" for "Ryzen AI 5 365"; an entry in
    /// any other form is never found.
    /// </summary>
    private static readonly CpuSpec[] Specs =
    {
        IH("285K", 5.7, 4.6, 125, 250),
        IH("265K", 5.5, 4.6, 125, 250),
        IH("245K", 5.2, 4.6, 125, 159),
        IH("285HX", 5.5, 4.6, 55, 160),
        IH("185H", 5.1, 3.8, 45, 115),
        IH("165H", 5.0, 3.8, 28, 64),
        IH("155H", 4.8, 3.8, 28, 64),
        IH("135H", 4.6, 3.6, 28, 64),
        IH("125H", 4.5, 3.6, 28, 64),
        IH("165U", 4.9, 3.8, 15, 57),
        IH("155U", 4.8, 3.8, 15, 57),
        IH("135U", 4.4, 3.6, 15, 57),
        IH("125U", 4.3, 3.6, 15, 57),
        IHn("288V", 5.1, 17, 37),
        IHn("268V", 5.0, 17, 37),
        IHn("258V", 4.8, 17, 37),
        IH("14900KS", 6.2, 4.5, 150, 253),
        IH("14900K", 6, 4.4, 125, 253),
        IH("14700K", 5.6, 4.3, 125, 253),
        IH("14600K", 5.3, 4, 125, 181),
        IH("14900", 5.8, 4.3, 65, 219),
        IH("14700", 5.4, 4.2, 65, 219),
        IH("14900HX", 5.8, 4.1, 55, 157),
        IH("14700HX", 5.5, 3.9, 55, 157),
        IH("14650HX", 5.2, 3.7, 55, 157),
        IH("14500HX", 4.9, 3.7, 55, 157),
        IH("14450HX", 4.8, 3.6, 55, 157),
        IH("13980HX", 5.6, 4, 55, 157),
        IH("13950HX", 5.5, 4, 55, 157),
        IH("13900HX", 5.4, 3.9, 55, 157),
        IH("13850HX", 5.3, 3.8, 55, 157),
        IH("13700HX", 5.0, 3.7, 55, 157),
        IH("13650HX", 4.9, 3.6, 55, 157),
        IH("13600HX", 4.8, 3.6, 55, 157),
        IH("13500HX", 4.7, 3.5, 55, 157),
        IH("13450HX", 4.6, 3.4, 55, 157),
        IH("13900HK", 5.4, 4.1, 45, 115),
        IH("13900H", 5.4, 4.1, 45, 115),
        IH("13700H", 5.0, 3.7, 45, 115),
        IH("13620H", 4.9, 3.6, 45, 115),
        IH("13600H", 4.8, 3.5, 45, 95),
        IH("13500H", 4.7, 3.5, 45, 95),
        IH("13420H", 4.6, 3.4, 45, 95),
        IH("1370P", 5.2, 3.9, 28, 64),
        IH("1360P", 5.0, 3.7, 28, 64),
        IH("1350P", 4.7, 3.5, 28, 64),
        IH("1340P", 4.6, 3.4, 28, 64),
        IH("1365U", 5.2, 3.9, 15, 55),
        IH("1355U", 5.0, 3.7, 15, 55),
        IH("1345U", 4.7, 3.5, 15, 55),
        IH("1335U", 4.6, 3.4, 15, 55),
        IH("13900KS", 6, 4.3, 150, 253),
        IH("13900K", 5.8, 4.3, 125, 253),
        IH("13700K", 5.4, 4.2, 125, 253),
        IH("13600K", 5.1, 3.9, 125, 181),
        IH("13900", 5.6, 4.2, 65, 219),
        IH("13700", 5.2, 4.1, 65, 219),
        IH("12950HX", 5.0, 3.6, 55, 157),
        IH("12900HX", 5.0, 3.6, 55, 157),
        IH("12800HX", 4.8, 3.5, 55, 157),
        IH("12600HX", 4.6, 3.3, 55, 157),
        IH("12900HK", 5.0, 3.8, 45, 115),
        IH("12900H", 5.0, 3.8, 45, 115),
        IH("12800H", 4.8, 3.7, 45, 115),
        IH("12700H", 4.7, 3.5, 45, 115),
        IH("12650H", 4.7, 3.5, 45, 115),
        IH("12500H", 4.5, 3.3, 45, 95),
        IH("12450H", 4.4, 3.3, 45, 95),
        IH("1280P", 4.8, 3.6, 28, 64),
        IH("1270P", 4.8, 3.5, 28, 64),
        IH("1260P", 4.7, 3.4, 28, 64),
        IH("1250P", 4.4, 3.3, 28, 64),
        IH("1240P", 4.4, 3.3, 28, 64),
        IH("1265U", 4.8, 3.6, 15, 55),
        IH("1255U", 4.7, 3.5, 15, 55),
        IH("1245U", 4.4, 3.3, 15, 55),
        IH("1235U", 4.4, 3.3, 15, 55),
        IH("12900KS", 5.5, 4, 150, 241),
        IH("12900K", 5.2, 3.9, 125, 241),
        IH("12700K", 5.0, 3.8, 125, 190),
        IH("12600K", 4.9, 3.6, 125, 150),
        IH("12900", 5.1, 3.8, 65, 202),
        IH("12700", 4.9, 3.6, 65, 180),
        IN("11980HK", 5.0, 45),
        IN("11900H", 4.9, 45),
        IN("11850H", 4.8, 35),
        IN("11800H", 4.6, 45),
        IN("11400H", 4.5, 45),
        IN("11260H", 4.4, 45),
        IN("10980HK", 5.3, 45),
        IN("10875H", 5.1, 45),
        IN("10850H", 5.1, 45),
        IN("10870H", 5.0, 45),
        IN("10750H", 5.0, 45),
        IN("10300H", 4.5, 45),
        IN("10200H", 4.1, 45),
        IN("10900K", 5.3, 125, 250),
        IN("10700K", 5.1, 125, 229),
        IN("10600K", 4.8, 125, 182),
        IN("9980HK", 5.0, 45),
        IN("9880H", 4.8, 45),
        IN("9750H", 4.5, 45),
        IN("9300H", 4.1, 45),
        IN("9900K", 5.0, 95),
        IN("9700K", 4.9, 95),
        IN("9600K", 4.6, 95),
        IN("8850H", 4.3, 45),
        IN("8750H", 4.1, 45),
        IN("8300H", 4.0, 45),
        IN("8700K", 4.7, 95),
        IN("8086K", 5.0, 95),
        A("9950X3D", 5.7, 170, 230),
        A("9950X", 5.7, 170, 230),
        A("9900X", 5.6, 120, 162),
        A("9800X3D", 5.2, 120, 162),
        A("9700X", 5.5, 65, 88),
        A("9600X", 5.4, 65, 88),
        A("9955HX3D", 5.4, 55, 75),
        A("9955HX", 5.4, 55, 75),
        A("9850HX", 5.2, 55, 75),
        A("HX370", 5.1, 28, 54),
        A("365", 5.0, 28, 54),
        A("8945HS", 5.2, 35, 54),
        A("8845HS", 5.1, 35, 54),
        A("8645HS", 5.0, 35, 54),
        A("8840HS", 5.1, 35, 54),
        A("8640HS", 4.9, 35, 54),
        A("8840U", 5.1, 15, 30),
        A("8640U", 4.9, 15, 30),
        A("8700G", 5.1, 65, 88),
        A("8600G", 5.0, 65, 88),
        A("7945HX3D", 5.4, 55, 75),
        A("7945HX", 5.4, 55, 75),
        A("7845HX", 5.2, 45, 75),
        A("7745HX", 5.1, 45, 75),
        A("7645HX", 5.0, 45, 75),
        A("7940HS", 5.2, 35, 54),
        A("7840HS", 5.1, 35, 54),
        A("7640HS", 5.0, 35, 54),
        A("7735HS", 4.75, 35, 54),
        A("7435HS", 4.5, 35, 54),
        A("7840U", 5.1, 15, 30),
        A("7640U", 4.9, 15, 30),
        A("7540U", 4.9, 15, 30),
        A("7950X3D", 5.7, 120, 162),
        A("7900X3D", 5.6, 120, 162),
        A("7800X3D", 5.0, 120, 162),
        A("7950X", 5.7, 170, 230),
        A("7900X", 5.6, 170, 230),
        A("7700X", 5.4, 105, 142),
        A("7600X", 5.3, 105, 142),
        A("7900", 5.4, 65, 88),
        A("7700", 5.3, 65, 88),
        A("7600", 5.1, 65, 88),
        A("6980HX", 5.0, 45, 54),
        A("6900HX", 4.9, 45, 54),
        A("6800H", 4.7, 45, 54),
        A("6600H", 4.5, 45, 54),
        A("6980HS", 5.0, 35, 54),
        A("6900HS", 4.9, 35, 54),
        A("6800HS", 4.7, 35, 54),
        A("6600HS", 4.5, 35, 54),
        A("6800U", 4.7, 15, 28),
        A("6600U", 4.5, 15, 28),
        A("5980HX", 4.8, 45, 54),
        A("5900HX", 4.6, 45, 54),
        A("5800H", 4.4, 45, 54),
        A("5600H", 4.2, 45, 54),
        A("5980HS", 4.8, 35, 54),
        A("5900HS", 4.6, 35, 54),
        A("5800HS", 4.4, 35, 54),
        A("5800U", 4.4, 15, 25),
        A("5700U", 4.3, 15, 25),
        A("5600U", 4.2, 15, 25),
        A("5950X", 4.9, 105, 142),
        A("5900X", 4.8, 105, 142),
        A("5800X3D", 4.5, 105, 142),
        A("5800X", 4.7, 105, 142),
        A("5700X", 4.6, 65, 88),
        A("5600X", 4.6, 65, 88),
        A("5600G", 4.4, 65, 88),
        A("5600", 4.4, 65, 88),
    };

    /// <summary>
    /// Must stay below Specs: static field initializers run in textual order, so placing this first
    /// would make BuildIndex enumerate a null array and fail type initialization.
    /// </summary>
    private static readonly Dictionary<string, CpuSpec> Index = BuildIndex();

    private static Dictionary<string, CpuSpec> BuildIndex()
    {
        var d = new Dictionary<string, CpuSpec>(StringComparer.OrdinalIgnoreCase);
        // A repeated vendor+model key keeps the later entry, which is why UniqueCount can be lower
        // than EntryCount.
        foreach (CpuSpec s in Specs)
            d[Key(s.Vendor, s.ModelPattern)] = s;
        return d;
    }

    /// <summary>
    /// The prefix keeps Intel and AMD models with the same digits apart; every vendor other than
    /// Intel maps to "A:".
    /// </summary>
    private static string Key(CpuVendor v, string model)
        => (v == CpuVendor.Intel ? "I:" : "A:") + model;

    // ───────────────────────────── Name normalization ─────────────────────────────

    // Intel: "Ultra 9 285K", "Ultra 7 258V", "Ultra 5 225H"
    private static readonly Regex RxUltra =
        new Regex(@"\bUltra\s*[3579]\s+(?:PRO\s+)?(\d{3}[A-Z]{0,2})\b",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Intel desktop/mobile: "i9 13900K", "i5 14600K", "i7 12700H", "i7 10750H"
    private static readonly Regex RxCoreI =
        new Regex(@"\bi[3579][\s-]+(\d{4,5}[A-Z]{0,2}\d?)\b",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // AMD mobile signal: "Ryzen AI 9 HX 370", "Ryzen AI 7 PRO 350".
    private static readonly Regex RxRyzenAi =
        new Regex(@"\bRyzen\s+AI\s+[3579]\s+(?:PRO\s+)?((?:HX\s*)?\d{3})\b",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // AMD: "Ryzen 9 9950X3D", "Ryzen 7 7735HS", "Ryzen 5 PRO 5650G"
    private static readonly Regex RxRyzen =
        new Regex(@"\bRyzen\s+[3579]\s+(?:PRO\s+)?(\d{4}[A-Z0-9]{0,4})\b",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Normalize a raw CPU name (e.g. "13th Gen Intel(R) Core(TM) i7-13700H") to a vendor +
    /// canonical model code (e.g. "13700H"). Returns false when the vendor family is unknown.
    /// </summary>
    public static bool TryNormalize(string cpuName, out CpuVendor vendor, out string model)
    {
        vendor = CpuVendor.Unknown;
        model  = "";
        // Null, empty or blank input reports no match, with vendor Unknown and an empty model.
        if (string.IsNullOrWhiteSpace(cpuName)) return false;

        // Collapse registered-trademark markers and extra whitespace so Ultra/AMD/Intel normalize
        // consistently (e.g. WMI "Ryzen AI 9 HX 370 w/ Radeon...").
        string n = Regex.Replace(cpuName, @"\((?:R|TM)\)|®|™", " ", RegexOptions.IgnoreCase);
        // Markers become spaces first and the runs of spaces collapse after, so "Core(TM)
        // i7-13700H" reads "Core i7-13700H" before matching.
        n = Regex.Replace(n, @"\s+", " ").Trim();

        // Intel Core Ultra
        Match m = RxUltra.Match(n);
        if (m.Success)
        {
            vendor = CpuVendor.Intel;
            // Upper-casing keeps keys uniform, e.g. "Ultra 7 258v" gives "258V"; a PRO marker is
            // skipped by the pattern.
            model  = m.Groups[1].Value.ToUpperInvariant();
            return true;
        }

        // Intel Core i3/i5/i7/i9
        m = RxCoreI.Match(n);
        if (m.Success)
        {
            vendor = CpuVendor.Intel;
            // Only five-digit codes lose a trailing F, e.g. "14700KF" gives "14700K" and "12900F"
            // gives "12900"; a four-digit code such as "9900KF" is kept as it is.
            string raw = m.Groups[1].Value.ToUpperInvariant();
            // Strip the trailing F (iGPU disabled, otherwise identical):
            //   13900KF  -> 13900K
            //   13900F   -> 13900
            if (Regex.IsMatch(raw, @"^\d{5}KF$"))
                raw = raw.Substring(0, raw.Length - 1);   // 13900KF → 13900K
            else if (Regex.IsMatch(raw, @"^\d{5}F$"))
                raw = raw.Substring(0, raw.Length - 1);   // 13900F → 13900
            model = raw;
            return true;
        }

        // AMD Ryzen AI ("Ryzen AI 9 HX 370"). Checked before the broader 4-digit path.
        m = RxRyzenAi.Match(n);
        if (m.Success)
        {
            vendor = CpuVendor.Amd;
            // Whitespace inside the capture is removed, so "HX 370" and "HX370" both give the key
            // "HX370".
            model  = Regex.Replace(m.Groups[1].Value.ToUpperInvariant(), @"\s+", "");
            return true;
        }

        // AMD Ryzen / Ryzen PRO
        m = RxRyzen.Match(n);
        // Captures four digits plus up to four letters or digits, e.g. "Ryzen 9 9950X3D" gives
        // "9950X3D"; a PRO marker is skipped, so "Ryzen 5 PRO 5650G" gives "5650G".
        if (m.Success)
        {
            vendor = CpuVendor.Amd;
            string raw = m.Groups[1].Value.ToUpperInvariant();
            model = raw;
            return true;
        }

        return false;
    }

    /// <summary>Look up an official spec entry for a CPU name; false if the model is unknown.</summary>
    public static bool TryGetSpecs(string cpuName, out CpuSpec spec)
    {
        spec = null!;
        if (!TryNormalize(cpuName, out CpuVendor v, out string key)) return false;
        // On a miss, spec is null despite its non-nullable type, so callers must check the return
        // value first.
        return Index.TryGetValue(Key(v, key), out spec!);
    }

    // ================================================================================================
    // Hardware-specific overlay: TjMax + ARK URL.
    //
    // TjMax is per-silicon-SKU and cannot be derived from the CPU name or brand family.
    // ================================================================================================

    /// <summary>Per-SKU TjMax overrides (°C).</summary>
    private static readonly Dictionary<string, int> TjMaxByModel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        // Intel H (mobile workstation/gaming, 11th gen)
        [Key(CpuVendor.Intel, "11980HK")] = 100,
        [Key(CpuVendor.Intel, "11900H")]  = 100,
        [Key(CpuVendor.Intel, "11800H")]  = 100,
        [Key(CpuVendor.Intel, "11400H")]  = 100,
        // Intel H/HX (mobile workstation/gaming, 12th/13th gen)
        [Key(CpuVendor.Intel, "12900HK")] = 100,
        [Key(CpuVendor.Intel, "12900H")]  = 100,
        [Key(CpuVendor.Intel, "12800H")]  = 100,
        [Key(CpuVendor.Intel, "12700H")]  = 100,
        [Key(CpuVendor.Intel, "13980HX")] = 100,
        [Key(CpuVendor.Intel, "13900HX")] = 100,
        [Key(CpuVendor.Intel, "13850HX")] = 100,
        [Key(CpuVendor.Intel, "13700HX")] = 100,
        // Intel HX (Raptor Lake Refresh, 14th gen)
        [Key(CpuVendor.Intel, "14900HX")] = 100,
        [Key(CpuVendor.Intel, "14700HX")] = 100,
        // Intel Ultra H (Meteor Lake Mobile)
        [Key(CpuVendor.Intel, "185H")]    = 110,
        [Key(CpuVendor.Intel, "165H")]    = 110,
        [Key(CpuVendor.Intel, "155H")]    = 110,
        // AMD Ryzen mobile
        [Key(CpuVendor.Amd,   "7940HS")]  = 100,
        [Key(CpuVendor.Amd,   "7840HS")]  = 100,
        [Key(CpuVendor.Amd,   "6800H")]   = 95,
        [Key(CpuVendor.Amd,   "5800H")]   = 105,
    };

    /// <summary>Known ARK product IDs for Intel SKUs.</summary>
    private static readonly Dictionary<string, int> ArkIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["13850HX"] = 232161,
    };

    /// <summary>Number of distinct SKU entries currently in the database.</summary>
    public static int EntryCount => Specs.Length;

    /// <summary>Number of distinct model keys (after de-dup) currently indexed.</summary>
    public static int UniqueCount => Index.Count;

    /// <summary>All spec entries currently in the database (in declaration order).</summary>
    public static IReadOnlyList<CpuSpec> All => Specs;

    // ─────────────────────────────── Resolved specs ───────────────────────────────

    /// <summary>
    /// Resolve the official base/turbo/TDP specs for a CPU name. Prefers the official
    /// database (<see cref="CpuOfficialDb"/>); falls back to the curated table for models not
    /// found there.
    /// </summary>
    public static CpuSpecInfo? GetCpuSpecs(string cpuName)
    {
        // 1) Official dataset.
        CpuOfficialSpec? off = CpuOfficialDb.Find(cpuName);
        if (off != null)
        {
            // Columns flagged by IsAi are treated as unknown.
            double? Official(string col) => off.IsAi(col) ? null : (double?)off.Dbl(col);

            // The overall turbo falls back to the P-core turbo; when neither is usable, the
            // official entry is ignored and the curated table is tried.
            double? turbo = Official("TurboGHz") ?? Official("PTurboGHz");
            if (turbo != null)
            {
                // Any official entry not flagged as AMD is handled as Intel.
                var vendor = off.IsAmd ? CpuVendor.Amd : CpuVendor.Intel;
                double? p = Official("PTurboGHz");
                double? e = Official("ETurboGHz");
                int? pl1 = off.IsAi("BasePowerW") ? (int?)null : off.Int("BasePowerW");
                // AMD has no turbo-duration PL2; its ceiling is the cTDP range in the official string.
                int? pl2 = off.IsAmd ? CtdpMax(off["cTDP"]) : (off.IsAi("TurboPowerW") ? (int?)null : off.Int("TurboPowerW"));
                // P-core and E-core turbos are kept only as a pair: e.g. a P-core 5.7 GHz with an
                // unknown E-core gives null for both.
                return new CpuSpecInfo(vendor, off.Key, turbo.Value,
                    e.HasValue ? p : null,   // big.LITTLE P/E only when both are known
                    e is not null && p is not null ? e : null,
                    pl1, pl2, OfficialTjMax(off, cpuName));
            }
        }

        // 2) Curated fallback.
        if (!TryNormalize(cpuName, out CpuVendor v, out string key)) return null;
        // Both normalization and the exact key must succeed; no nearest match is tried, so
        // "14900KS" never falls back to "14900K".
        if (!Index.TryGetValue(Key(v, key), out CpuSpec s)) return null;
        // On this path, TjMax comes only from the per-model override table.
        int? tj = TjMaxByModel.TryGetValue(Key(v, key), out int t) ? t : (int?)null;
        return new CpuSpecInfo(s.Vendor, s.ModelPattern, s.MaxTurboGhz, s.PCoreTurboGhz,
                               s.ECoreTurboGhz, s.BaseTdp, s.MaxTdp, tj);
    }

    /// <summary>
    /// Per-silicon TjMax — prefer the official value for the actual SKU; otherwise the
    /// per-model override; Intel only falls back to max operating temp when plausible.
    /// </summary>
    private static int? OfficialTjMax(CpuOfficialSpec off, string cpuName)
    {
        // 1) Official TjMax column.
        int? a = off.IsAi("TjMaxC") ? null : off.Int("TjMaxC");
        if (a != null) return a;

        // 2) Curated per-model table.
        if (TryNormalize(cpuName, out CpuVendor v, out string key) &&
            TjMaxByModel.TryGetValue(Key(v, key), out int t))
            return t;

        // 3) Intel max operating temperature, when within a plausible range.
        if (off.IsIntel)
        {
            int? mo = off.Int("MaxOpC");
            // The bounds are inclusive: 100 is returned, while 0 or 150 give null rather than an
            // implausible limit.
            if (mo != null && mo >= 70 && mo <= 125) return mo;
        }
        return null;
    }

    // ─────────────────────────────── cTDP parsing ─────────────────────────────────

    // e.g. "45W 115W" → 115, "10~15W 95W" → 95, "7~25W" → 25.
    /// <summary>Highest sustained wattage in an official cTDP range; null when unknown / no data.</summary>
    public static int? CtdpMax(string ctdp)
    {
        // Any "?" marks the whole range as unknown, even when numbers are present.
        if (string.IsNullOrWhiteSpace(ctdp) || ctdp.Contains("?")) return null;
        int max = 0;
        // The largest number wins; values above 1000 and digit runs too long for an int are
        // skipped.
        foreach (Match m in Regex.Matches(ctdp, @"\d+"))
            if (int.TryParse(m.Value, out int w) && w > max && w <= 1000) max = w;
        // No digits, or only zeros, gives null rather than 0 W.
        return max > 0 ? max : (int?)null;
    }

    // ─────────────────────────────── ARK deep-link ────────────────────────────────

    /// <summary>VendorInfoBadge 的「官方总览」按钮 URL：优先官方数据中的直链；否则用内置 ARK ID 打开产品页（仅 Intel）。</summary>
    public static bool TryGetArkUrl(string cpuName, out string url)
    {
        url = null!;

        // ① 官方数据中的 Intel 直链。
        CpuOfficialSpec? off = CpuOfficialDb.Find(cpuName);
        // Official direct links are used only for Intel, and the fallback also requires Intel, so
        // AMD names never get a URL from this method.
        if (off != null && off.IsIntel && off.DirectUrl is not null)
        {
            url = off.DirectUrl;
            return true;
        }

        // ② 回退：内置 ARK ID 直开产品页（仅 Intel）。
        if (!TryNormalize(cpuName, out CpuVendor v, out string key) || v != CpuVendor.Intel) return false;
        // ArkIds is keyed by the bare model without a vendor prefix, so the Intel check above must
        // come before this lookup.
        if (!ArkIds.TryGetValue(key, out int id)) return false;
        // E.g. "13850HX" gives .../ark/products/232161.html.
        url = "https://ark.intel.com/content/www/us/en/ark/products/" + id + ".html";
        return true;
    }

    // ─────────────────────────────── Turbo ratio (MSR) ────────────────────────────

    /// <summary>
    /// Decode an MSR_TURBO_RATIO_LIMIT (0x1AD) value pair. Each byte of EDX:EAX holds a turbo
    /// ratio; the highest one is returned. Multiply by bus freq (~100 MHz) for GHz.
    /// </summary>
    /// <param name="eax">RDMSR 0x1AD low-32-bit.</param>
    /// <param name="edx">RDMSR 0x1AD high-32-bit.</param>
    /// <returns>Highest turbo ratio, or 0 when the value looks bogus (anything outside 8..80).</returns>
    public static int DecodeMaxTurboRatio(uint eax, uint edx)
    {
        // EDX supplies bits 63:32 and EAX supplies bits 31:0.
        ulong combined = ((ulong)edx << 32) | (ulong)eax;
        int ratio = 0;
        for (int i = 0; i < 8; i++)
        {
            // Fields span [7:0], [15:8], ... [63:56].
            int val = (int)((combined >> (8 * i)) & 0xFF);
            // E.g. EAX = 0x2A2B2C2E with EDX = 0 gives 0x2E = 46, about 4.6 GHz at 100 MHz.
            if (val > ratio) ratio = val;
        }
        // Sanity: anything outside 8..80 is a misread (e.g. disabled feature returning 0xFF or 0x00)
        // and we'd rather show nothing than a misleading value.
        if (ratio < 8 || ratio > 80) return 0;
        return ratio;
    }
}
