using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf;

/// <summary>
/// One documented GPU's full spec record. Immutable; every field is nullable
/// (or carries a sane default) so an incomplete database row never throws.
/// </summary>
public sealed class GpuSpecRecord
{
    // ------------------------------------------------------------ identity
    public string CommercialName { get; init; } = "";
    public string Codename       { get; init; } = "";
    public string Architecture   { get; init; } = "";

    /// <summary>Fab process string, e.g. "8 nm", "5 nm", "4 nm", "3 nm", "2 nm", "RDNA3 5 nm", "RDNA2 7 nm".</summary>
    public string ProcessNm      { get; init; } = "";
    /// <summary>Process node as an integer for comparisons (8, 3, 4, 5, 6, 7, 10, 12, 16, 45).</summary>
    public int? ProcessNmValue
    {
        get
        {
            // An empty or missing process string short-circuits to null without running the regex.
            if (string.IsNullOrEmpty(ProcessNm)) return null;
            var m = NmRegex.Match(ProcessNm);
            // Takes the first run of digits directly followed by optional spaces and "nm". "RDNA3
            // 5 nm" gives 5, because the "3" is followed by a digit rather than "nm". A string
            // with no "nm" match, or digits too long for int, gives null.
            return m.Success && int.TryParse(m.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                ? n : (int?)null;
        }
    }
    /// <summary>
    /// Compiled once and shared by every record, since ProcessNmValue re-parses on each read.
    /// </summary>
    private static readonly Regex NmRegex =
        new(@"(?<n>\d+)\s*nm", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>Millions of transistors on die (e.g. 15300 = 15.3 billion).</summary>
    public double? TransistorsMillion { get; init; }
    /// <summary>Total board power (TDP) in watts.</summary>
    public double? TdpWatts           { get; init; }

    // ------------------------------------------------ die architecture
    public int?    ShadersCount     { get; init; }    // CUDA Cores / Stream Processors
    public int?    RopsCount        { get; init; }
    public int?    TmusCount        { get; init; }
    public double? Fp32Tflops       { get; init; }
    public double? BaseClockMhz     { get; init; }
    public double? BoostClockMhz    { get; init; }

    public string  ShaderUnitName   { get; init; } = "";
    /// <summary>
    /// This default is kept for every record that does not set it, including non-NVIDIA ones.
    /// </summary>
    public string  ShaderUnitLabel  { get; init; } = "CUDA Cores";     // Friendly label used by the UI
    /// <summary>True when the shader/SM count above is an actual documented figure,
    /// false when the record only knows a family-average estimate.</summary>
    public bool    CountsKnown      { get; init; } = true;

    // ------------------------------------------------------------ memory
    public string? MemoryType       { get; init; } = "";
    public int?    BusWidthBits     { get; init; }
    public double? BandwidthGbps    { get; init; }
    public double? VramGb           { get; init; }

    // ------------------------------------------------- advanced compute data
    /// <summary>CUDA compute capability, e.g. "8.9" (Ada Lovelace), "10.0" (Blackwell),
    /// "12.0" (Blackwell RTX / GeForce 50-series, RTX 5000 workstation). Null on cards
    /// that do not advertise a capability value (all Radeon, Intel Arc, NVIDIA 10/16 series).</summary>
    public string? CudaComputeCapability { get; init; }

    /// <summary>Tensor cores by generation/model: 5th-gen (Blackwell), 4th-gen (Ada/Hopper),
    /// 3rd-gen (Ampere), 2nd-gen (Turing). 0 on non-RTX SKUs (GTX, Quadro without tensor unit, AMD, Intel).</summary>
    public int TensorCores { get; init; }

    /// <summary>RT cores by generation: n-th gen RT units. 0 on non-RTX SKUs.</summary>
    public int RtCores { get; init; }

    /// <summary>Published or estimated Tensor INT8 TOPS when known. Null on entries without a figure.</summary>
    public double? EstimatedInt8Tops { get; init; }

    /// <summary>CUDA cores count where published.</summary>
    public int? CudaCores { get; init; }

    /// <summary>Tensor core generation label.</summary>
    public string? TensorCoreGen { get; init; }

    /// <summary>RT core generation label.</summary>
    public string? RtCoreGen { get; init; }

    /// <summary>Alias of BandwidthGbps.</summary>
    public double? TheoreticalBandwidthGbps => BandwidthGbps;

    /// <summary>Alias of BusWidthBits.</summary>
    public int? MemoryBusWidthBits => BusWidthBits;

    // -------------------------------------------------------------- flags
    public bool   IsLaptop      { get; init; }
    /// <summary>
    /// WithTier ORs this flag, so it can become true but is never cleared back to false.
    /// </summary>
    public bool   IsApproximate { get; init; }
    /// <summary>
    /// AsApproximate and WithTier put their reason in front of existing notes, separated by a
    /// single space.
    /// </summary>
    public string? Notes        { get; init; }

    /// <summary>Alternative names this record also matches.</summary>
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();

    /// <summary>Source chain recorded at load time, e.g. "embedded", "sys+asset", "asset", "generated".</summary>
    public string Origin        { get; init; } = "embedded";

    // ------------------------------------------------ extended spec sheet
    // Every field is null until a real value is known.

    /// <summary>ECC support. True = supported; false = not supported; null = unresolved.</summary>
    public bool? EccSupported { get; init; }

    /// <summary>Total graphics power range label, e.g. "75W" / "300W" / "115-450W". Null = unknown.</summary>
    public string? TgpRange { get; init; }

    /// <summary>PCIe host interface label, e.g. "PCIe 4.0 x16" / "PCIe 5.0 x8".</summary>
    public string? PcieInterface { get; init; }

    /// <summary>AI tensor-engine TOPS label, e.g. "756 (INT8)" / "1.573 (INT4)".</summary>
    public string? AiTopsText { get; init; }

    /// <summary>Display-output connector string, e.g. "7680x4320 HDMI;7680x4320 DP 1.4;...".</summary>
    public string? DisplayOutputs { get; init; }

    /// <summary>True for workstation (Quadro/Pro-Viz) cards.</summary>
    public bool IsWorkstation { get; init; }

    /// <summary>Match tier of this record; tier 2 and above marks synthesized data.</summary>
    public int MatchTier { get; init; }

    /// <summary>True when this record represents an architecture FAMILY average rather
    /// than a single SKU.</summary>
    public bool IsFamily { get; init; }

    /// <summary>
    /// Declaring the private copy constructor removes the implicit parameterless one, so this
    /// explicit one keeps object-initializer creation working.
    /// </summary>
    public GpuSpecRecord() { }

    /// <summary>
    /// Backs AsApproximate, WithTier and Extend. Any new settable property must be copied here, or
    /// those helpers silently reset it to its default. The two alias properties are computed and
    /// need no copy. Aliases is copied by reference, so copies share the same list instance.
    /// </summary>
    private GpuSpecRecord(GpuSpecRecord s)
    {
        CommercialName = s.CommercialName;
        Codename = s.Codename;
        Architecture = s.Architecture;
        ProcessNm = s.ProcessNm;
        TransistorsMillion = s.TransistorsMillion;
        TdpWatts = s.TdpWatts;
        ShaderUnitName = s.ShaderUnitName;
        ShadersCount = s.ShadersCount;
        RopsCount = s.RopsCount;
        TmusCount = s.TmusCount;
        Fp32Tflops = s.Fp32Tflops;
        BaseClockMhz = s.BaseClockMhz;
        BoostClockMhz = s.BoostClockMhz;
        MemoryType = s.MemoryType;
        BusWidthBits = s.BusWidthBits;
        BandwidthGbps = s.BandwidthGbps;
        CudaComputeCapability = s.CudaComputeCapability;
        TensorCores = s.TensorCores;
        RtCores = s.RtCores;
        EstimatedInt8Tops = s.EstimatedInt8Tops;
        CudaCores = s.CudaCores;
        ShaderUnitLabel = s.ShaderUnitLabel;
        TensorCoreGen = s.TensorCoreGen;
        RtCoreGen = s.RtCoreGen;
        IsLaptop = s.IsLaptop;
        IsApproximate = s.IsApproximate;
        Notes = s.Notes;
        Aliases = s.Aliases;
        Origin = s.Origin;
        EccSupported = s.EccSupported;
        TgpRange = s.TgpRange;
        PcieInterface = s.PcieInterface;
        AiTopsText = s.AiTopsText;
        DisplayOutputs = s.DisplayOutputs;
        IsWorkstation = s.IsWorkstation;
        VramGb = s.VramGb;
        // Copied as-is; AsApproximate and WithTier overwrite it in their initializers.
        MatchTier = s.MatchTier;
        IsFamily = s.IsFamily;
        CountsKnown = s.CountsKnown;
    }

    /// <returns>A copy of this record flagged as architecture-synthesized (Tier 2).</returns>
    public GpuSpecRecord AsApproximate(string reason) => new(this)
    {
        IsApproximate = true,
        MatchTier = 2,
        Notes = string.IsNullOrEmpty(Notes) ? reason : reason + " " + Notes
    };

    /// <summary>Creates a copy stamped with the given match tier; tier 2 and above also
    /// marks it approximate, and a non-empty reason is prepended to the notes.</summary>
    public GpuSpecRecord WithTier(int tier, string reason) => new(this)
    {
        MatchTier = tier,
        IsApproximate = IsApproximate || (tier >= 2),
        Notes = string.IsNullOrEmpty(reason) ? Notes : (string.IsNullOrEmpty(Notes) ? reason : reason + " " + Notes)
    };

    /// <summary>
    /// A null argument keeps the current value, so Extend can set or change a field but never clear
    /// it back to null. Non-null values always overwrite, so ecc: false replaces a stored true.
    /// Every other field comes through the copy constructor unchanged.
    /// </summary>
    public GpuSpecRecord Extend(string? tgp = null, string? pcie = null, string? aiTops = null, bool? ecc = null, bool? workstation = null, string? display = null, double? vramGb = null, string? rtGen = null) => new(this)
    {
        TgpRange = tgp ?? TgpRange,
        PcieInterface = pcie ?? PcieInterface,
        AiTopsText = aiTops ?? AiTopsText,
        EccSupported = ecc ?? EccSupported,
        IsWorkstation = workstation ?? IsWorkstation,
        DisplayOutputs = display ?? DisplayOutputs,
        VramGb = vramGb ?? VramGb,
        RtCoreGen = rtGen ?? RtCoreGen,
    };
}
