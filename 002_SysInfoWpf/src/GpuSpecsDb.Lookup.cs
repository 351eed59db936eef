using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SysInfoWpf.Services;

namespace SysInfoWpf;

/// <summary>
/// The parts of the GPU spec database that the catalog files call: the row builders (Nv, Amd,
/// Igpu, Arc, Adreno), registration (Add, AddIds, AddIdsByName), the snapshot state, the name
/// index and the public lookups (PCI id first, then name, then a not-in-database reference).
/// </summary>
public static partial class GpuSpecsDb
{
    // ── State ────────────────────────────────────────────────────────────

    private static readonly Lazy<Builder> _embedded = new(BuildEmbedded, isThreadSafe: true);
    private static Builder Embedded => _embedded.Value;

    private static Lazy<Snapshot> _stateLazy = new(LoadInitial, isThreadSafe: true);
    private static Snapshot State => _stateLazy.Value;

    private static readonly Dictionary<string, GpuArchProfile> Profiles = BuildProfiles();

    // ── Name patterns ────────────────────────────────────────────────────

    private static readonly Regex LaptopRegex = new(@"\b(?:LAPTOP|MOBILE|MAX-Q|NOTEBOOK)\b|\b[A-Z]?\d{3,4}M\b", Rx);
    private static readonly Regex WorkstationRegex = new(
        @"\b(?:QUADRO|TESLA|FIREPRO|INSTINCT|RADEON PRO|ARC PRO|RTX PRO)\b|\bRTX A\d{3,4}\b|\bRTX \d{4}(?: SFF)? ADA\b|\bT(?:400|500|550|600|1000|1200|2000)\b", Rx);
    private static readonly Regex GenNumberRegex = new(@"\bGEN\s*(?<n>\d{1,2})\b|\b(?<n>\d{1,2})(?:ST|ND|RD|TH)\s*GEN\b", Rx);
    private static readonly Regex CapacityRegex = new(@"\b(\d{1,3})\s*GB\b", Rx);
    private static readonly Regex PatLaptopWord = new(@"\b(?:LAPTOP|MOBILE|MAX-Q|NOTEBOOK)\b", Rx);
    private static readonly Regex PatT1200 = new(@"\bT1200\b", Rx);
    private static readonly Regex PatTSeries = new(@"\bT(\d{3,4})\b", Rx);
    private static readonly Regex PatRtxA = new(@"\bRTX A(\d{3,4})\b", Rx);
    private static readonly Regex PatRtxAda = new(@"\bRTX (\d{4})(?: SFF)? ADA\b", Rx);
    private static readonly Regex PatRadeonPro = new(@"\bRADEON PRO ([A-Z]{0,2}\d{3,4}[A-Z]{0,2})\b", Rx);
    private static readonly Regex PatRadeonMobile = new(@"\bRADEON (?:RX )?(\d{3,4}M)\b", Rx);
    private static readonly Regex PatArc = new(@"\bARC (?:PRO )?([AB]\d{2,3}M?|\d{3}[VT])\b", Rx);
    private static readonly Regex PatAdreno = new(@"\bADRENO X1-?(\d{2})\b|\bX1-(\d{2}) GPU\b", Rx);
    private static readonly Regex PatSnapdragon = new(@"\bSNAPDRAGON X (ELITE|PLUS)\b", Rx);
    private static readonly Regex PatApple = new(@"\bAPPLE M(\d)(?: (PRO|MAX|ULTRA))?\b", Rx);

    // Series keywords in the commercial name → architecture profile key (parallel arrays; the
    // first matching rule wins).
    private static readonly Regex[] NvNameRules =
    {
        new(@"\bRTX 50\d0\b|\bRTX PRO \d{4}\b|\bBLACKWELL\b", Rx),
        new(@"\bRTX 40\d0\b|\bADA\b", Rx),
        new(@"\bRTX 30\d0\b|\bRTX A\d{3,4}\b|\bRTX 2050\b|\bMX ?570\b", Rx),
        new(@"\bGTX 16\d0\b|\bMX ?[45]50\b|\bT(?:400|500|550|600|1000|1200|2000)\b|\bQUADRO T\d", Rx),
        new(@"\bRTX 20\d0\b|\bTITAN RTX\b|\bQUADRO RTX\b", Rx),
        new(@"\bTITAN V\b|\bQUADRO GV\d", Rx),
        new(@"\bGTX 10\d0\b|\bMX ?(?:150|230|250|330|350)\b|\bTITAN XP?\b|\bQUADRO P\d", Rx),
        new(@"\bGTX (?:9\d0|7[45]0)M?\b|\bMX ?1[13]0\b|\b9[234]0MX?\b|\bQUADRO M\d", Rx),
    };
    private static readonly string[] NvNameKeys = { "NV-BW", "NV-ADA", "NV-AMP", "NV-TUR16", "NV-TUR", "NV-VOLTA", "NV-PAS", "NV-MAX" };

    private static readonly Regex[] AmdNameRules =
    {
        new(@"\bRX 90\d0\b|\bRX 9060\b|\bAI PRO R9\d{3}\b", Rx),
        new(@"\b8[4-9]0M\b|\b80[4-6]0S\b", Rx),
        new(@"\bRX 7\d00\b|\bRX 7\d00[MS]\b|\b7[4-8]0M\b|\bW7\d00\b", Rx),
        new(@"\bRX 6\d{2}0[MS]?\b|\b6[1-8]0M\b|\bW6\d00\b", Rx),
        new(@"\bRX 5[3-7]00[MX]?\b|\bW5\d00\b", Rx),
        new(@"\bVEGA\b|\bRADEON VII\b", Rx),
        new(@"\bRX (?:4[6-8]0|5[4-9]0)X?\b|\bPOLARIS\b", Rx),
        new(@"\bR[579] \d{3}X?\b|\bHD [78]\d{3}\b", Rx),
    };
    private static readonly string[] AmdNameKeys = { "AMD-R4", "AMD-R35", "AMD-R3", "AMD-R2", "AMD-R1", "AMD-GCN5", "AMD-GCN4", "AMD-GCN" };

    private static readonly Regex[] IntelNameRules =
    {
        new(@"\bARC (?:PRO )?B\d{2,3}\b", Rx),
        new(@"\bARC 1[34]0V\b", Rx),
        new(@"\bARC (?:PRO )?A\d{2,3}M?\b", Rx),
        new(@"\bARC 1[34]0T\b|\bARC GRAPHICS\b", Rx),
        new(@"\bIRIS XE\b|\bUHD GRAPHICS 7[1-9]0\b|\bXE GRAPHICS\b", Rx),
        new(@"\bIRIS PLUS GRAPHICS\b(?! 6[45]0)|\bUHD GRAPHICS G[147]\b", Rx),
        new(@"\bUHD GRAPHICS 6[0-3]0\b|\bHD GRAPHICS 6[1-3]0\b|\bIRIS PLUS GRAPHICS 6[45]0\b", Rx),
        new(@"\bHD GRAPHICS 5[0-3]\d\b|\bIRIS (?:PRO )?GRAPHICS 5[458]0\b", Rx),
        new(@"\bHD GRAPHICS (?:5[3-6]00|6000)\b|\bIRIS (?:PRO )?GRAPHICS 6[12]00\b", Rx),
        new(@"\bHD GRAPHICS (?:4[246]00|5000)\b|\bIRIS (?:PRO )?GRAPHICS 5[12]00\b", Rx),
        new(@"\bHD GRAPHICS (?:2500|4000)\b", Rx),
    };
    private static readonly string[] IntelNameKeys = { "INT-XE2HPG", "INT-XE2LPG", "INT-XEHPG", "INT-XELPG", "INT-XELP", "INT-GEN11", "INT-GEN95", "INT-GEN9", "INT-GEN8", "INT-GEN75", "INT-GEN7" };

    // No extra power or TOPS texts beyond what each record carries itself; DescribePillars then
    // builds the text from the wattage or the profile.
    private static readonly KnownText[] KnownTgp = Array.Empty<KnownText>();
    private static readonly KnownText[] KnownAiTops = Array.Empty<KnownText>();

    // ── Public lookups ───────────────────────────────────────────────────

    /// <summary>Record registered for this PCI vendor and device id (embedded or JSON), or null.</summary>
    public static GpuSpecRecord? FindByPciId(uint vendorId, uint deviceId)
    {
        var s = State;
        if (s.Table.TryGetValue((vendorId, deviceId), out var rec)) return rec.WithTier(1, string.Empty);
        // Some AMD APUs report the CPU vendor id 0x1022.
        if (vendorId == 0x1022 && s.Table.TryGetValue((VendorAmd, deviceId), out rec)) return rec.WithTier(1, string.Empty);
        return null;
    }

    /// <summary>
    /// Looks up a PnP id string such as "PCI\VEN_10DE&amp;DEV_2684&amp;...". Without a VEN_ part the
    /// fallback vendor is used. Null when no device id is found or nothing is registered for it.
    /// </summary>
    public static GpuSpecRecord? FindByPciIdString(string? pciId, uint fallbackVendor)
    {
        if (string.IsNullOrEmpty(pciId)) return null;
        var dev = Regex.Match(pciId, @"DEV_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!dev.Success) return null;
        uint vendor = fallbackVendor;
        var ven = Regex.Match(pciId, @"VEN_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (ven.Success) vendor = uint.Parse(ven.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        uint device = uint.Parse(dev.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return FindByPciId(vendor, device);
    }

    /// <summary>
    /// Spec record for a GPU: tier 1 by PCI id, tier 2 by name (exact name or alias, then the
    /// name patterns, then the Intel iGPU family rows), else a tier-3 reference that only keeps
    /// the name. Never null.
    /// </summary>
    public static GpuSpecRecord FindSpecs(uint vendorId, uint deviceId, string? name)
    {
        try
        {
            var s = State;
            string norm = NormalizeName(name);
            if (deviceId != 0)
            {
                var byId = FindByPciId(vendorId, deviceId);
                // A family row (one id shared by several SKUs) gives way to the SKU named by the
                // driver, when that name is in the database.
                if (byId != null && byId.IsFamily && norm.Length > 0)
                {
                    var sku = FindByName(s, vendorId, norm);
                    if (sku != null && !sku.IsFamily) return sku.WithTier(2, string.Empty);
                }
                if (byId != null) return byId;
            }

            if (norm.Length > 0)
            {
                var byName = FindByName(s, vendorId, norm) ?? MatchByPattern(s, vendorId, norm);
                if (byName != null) return byName.WithTier(2, string.Empty);

                if (vendorId is 0 or VendorIntel)
                {
                    if (norm.Contains("IRIS XE") && s.FamilyIrisXe != null) return s.FamilyIrisXe.WithTier(2, string.Empty);
                    if (norm.Contains("UHD GRAPHICS") && s.FamilyIntelUhd != null) return s.FamilyIntelUhd.WithTier(2, string.Empty);
                }
            }
        }
        catch (Exception ex) { Diag.Silent("GpuSpecsDb.FindSpecs", ex); }
        return InferReference(vendorId, deviceId, name);
    }

    // ── Name handling ────────────────────────────────────────────────────

    /// <summary>
    /// Upper-case invariant form used for every name comparison: trademark marks dropped, any run
    /// of characters other than letters, digits, '-', '.' and '/' turned into one space, trimmed.
    /// </summary>
    private static string NormalizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        string s = name.ToUpperInvariant()
            .Replace("(R)", " ").Replace("(TM)", " ").Replace("®", " ").Replace("™", " ");
        var sb = new StringBuilder(s.Length);
        bool space = false;
        foreach (char c in s)
        {
            if (char.IsLetterOrDigit(c) || c is '-' or '.' or '/')
            {
                if (space && sb.Length > 0) sb.Append(' ');
                sb.Append(c);
                space = false;
            }
            else space = true;
        }
        return sb.ToString();
    }

    private static IReadOnlyList<string> NormAliases(string[]? aliases)
    {
        if (aliases == null || aliases.Length == 0) return Array.Empty<string>();
        var list = new List<string>(aliases.Length);
        foreach (var a in aliases)
        {
            string n = NormalizeName(a);
            if (n.Length >= 4) list.Add(n);
        }
        return list;
    }

    private static Dictionary<string, List<KeyValuePair<uint, GpuSpecRecord>>> BuildIndex(List<KeyValuePair<uint, GpuSpecRecord>> records)
    {
        var index = new Dictionary<string, List<KeyValuePair<uint, GpuSpecRecord>>>(StringComparer.Ordinal);
        void Put(string key, KeyValuePair<uint, GpuSpecRecord> kv)
        {
            if (key.Length == 0) return;
            if (!index.TryGetValue(key, out var list)) index[key] = list = new List<KeyValuePair<uint, GpuSpecRecord>>();
            if (!list.Contains(kv)) list.Add(kv);
        }
        foreach (var kv in records)
        {
            Put(NormalizeName(kv.Value.CommercialName), kv);
            foreach (var a in kv.Value.Aliases) Put(NormalizeName(a), kv);
        }
        return index;
    }

    /// <summary>Exact normalized name or alias; vendor 0 accepts any vendor, 0x1022 counts as AMD.</summary>
    private static GpuSpecRecord? FindByName(Snapshot s, uint vendorId, string norm)
    {
        if (!s.Index.TryGetValue(norm, out var list)) return null;
        foreach (var kv in list)
            if (vendorId == 0 || kv.Key == vendorId || (vendorId == 0x1022 && kv.Key == VendorAmd)) return kv.Value;
        return null;
    }

    private static GpuSpecRecord? FindByCommercialName(Snapshot s, uint vendorId, string commercialName)
        => FindByName(s, vendorId, NormalizeName(commercialName));

    // ── Registration ─────────────────────────────────────────────────────

    private static void Add(Builder b, uint vendor, GpuSpecRecord rec, params uint[] deviceIds)
    {
        b.Records.Add(new KeyValuePair<uint, GpuSpecRecord>(vendor, rec));
        AddIds(b, vendor, rec, deviceIds);
    }

    /// <summary>Ties device ids to a record; an id already taken keeps its first record.</summary>
    private static void AddIds(Builder b, uint vendor, GpuSpecRecord rec, params uint[] deviceIds)
    {
        if (deviceIds == null) return;
        foreach (uint id in deviceIds) b.Table.TryAdd((vendor, id), rec);
    }

    /// <summary>
    /// Ties device ids to the first record already added with this exact commercial name; no
    /// such record adds nothing.
    /// </summary>
    private static void AddIdsByName(Builder b, uint vendor, string commercialName, params uint[] deviceIds)
    {
        foreach (var kv in b.Records)
        {
            if (kv.Key != vendor || !string.Equals(kv.Value.CommercialName, commercialName, StringComparison.Ordinal)) continue;
            AddIds(b, vendor, kv.Value, deviceIds);
            return;
        }
    }

    // ── Row builders ─────────────────────────────────────────────────────

    /// <summary>FP32 TFLOPS = units × 2 ops (FMA) × MHz × factor / 10⁶; null when an input is missing.</summary>
    private static double? Tflops(int? shaders, double? boostMhz, double factor = 1.0)
    {
        if (shaders is not > 0 || boostMhz is not > 0) return null;
        return Math.Round(shaders.Value * 2.0 * boostMhz.Value * factor / 1_000_000.0, 2);
    }

    /// <summary>
    /// An NVIDIA row: die, architecture, process, transistors (millions), board power, CUDA cores,
    /// TMUs, ROPs, base/boost clock, memory type, bus width, bandwidth (GB/s), compute capability,
    /// RT and Tensor core counts, Tensor core generation, INT8 TOPS, laptop flag, notes. The Ada
    /// rows name the laptop flag isLaptopVariant.
    /// </summary>
    private static GpuSpecRecord Nv(
        string name, string die, string arch, string process, double? transistorsM, double? tdp,
        int cores, int? tmus, int? rops, double? baseMhz = null, double? boostMhz = null, string mem = "",
        int? busBits = null, double? bandwidth = null, string? cc = null, int rtCores = 0, int tensorCores = 0,
        string? tensorGen = null, double? int8Tops = null, bool isLaptopVariant = false, string? notes = null)
        => new()
        {
            CommercialName = name, Codename = die, Architecture = arch, ProcessNm = process,
            TransistorsMillion = transistorsM, TdpWatts = tdp, ShaderUnitName = "CUDA Cores",
            ShadersCount = cores, TmusCount = tmus, RopsCount = rops, Fp32Tflops = Tflops(cores, boostMhz, 1.0),
            BaseClockMhz = baseMhz, BoostClockMhz = boostMhz, MemoryType = mem, BusWidthBits = busBits,
            BandwidthGbps = bandwidth, CudaComputeCapability = cc, RtCores = rtCores, TensorCores = tensorCores,
            TensorCoreGen = tensorGen, EstimatedInt8Tops = int8Tops, CudaCores = cores, ShaderUnitLabel = "CUDA Cores",
            IsLaptop = isLaptopVariant, Notes = notes,
        };

    /// <summary>
    /// The named form the Turing rows use. archDisp is the architecture, archPlain the process
    /// node, memMb the die's transistor count in millions (4700 for TU117), power the board power
    /// in W, bw the bus width in bits, l2 the bandwidth in GB/s, rtGen the Tensor core generation
    /// ("Gen 2" on Turing), editionHint the notes.
    /// </summary>
    private static GpuSpecRecord Nv(
        string name, string die, string archDisp, string archPlain, double? memMb, double? power,
        int cores, int? rops, int? tmus, double? boostMhz, string mem, int? bw, double? l2, string? cc,
        double? baseMhz = null, int rtCores = 0, int tensorCores = 0, string? rtGen = null,
        bool isLaptop = false, string? editionHint = null)
        => Nv(name, die, archDisp, archPlain, memMb, power, cores, tmus, rops, baseMhz, boostMhz, mem,
            bw, l2, cc, rtCores, tensorCores, rtGen, null, isLaptop, editionHint);

    // The catalog files pass GpuSpecRecord.Extend's values under their own names; these forms map
    // each name to the field its values fill.

    /// <summary>Turing rows: powerRangeText is the TGP range, pcieGen the bus, codecGen the VRAM in GB.</summary>
    private static GpuSpecRecord Extend(this GpuSpecRecord r, string? powerRangeText = null, string? pcieGen = null,
        bool? eccAssumed = null, bool? isWorkstation = null, double? codecGen = null)
        => r.Extend(tgp: powerRangeText, pcie: pcieGen, ecc: eccAssumed, workstation: isWorkstation, vramGb: codecGen);

    /// <summary>Ampere rows: pwr is the TGP range, bus the PCIe link, boost the ECC flag (true with
    /// KG6Ecc), ecc the workstation flag, mem the VRAM in GB.</summary>
    private static GpuSpecRecord Extend(this GpuSpecRecord r, double? mem, string? pwr = null, string? bus = null,
        bool? boost = null, bool? ecc = null)
        => r.Extend(tgp: pwr, pcie: bus, ecc: boost, workstation: ecc, vramGb: mem);

    /// <summary>Ada rows: fp8Tops is the AI TOPS text, memoryBandwidthGbps the VRAM in GB.</summary>
    private static GpuSpecRecord Extend(this GpuSpecRecord r, string? tgpRangeLabel = null, string? pcieInterface = null,
        string? fp8Tops = null, bool? isWorkstationGpu = null, bool? hasEccMemory = null, double? memoryBandwidthGbps = null)
        => r.Extend(tgp: tgpRangeLabel, pcie: pcieInterface, aiTops: fp8Tops, ecc: hasEccMemory,
            workstation: isWorkstationGpu, vramGb: memoryBandwidthGbps);

    /// <summary>Intel rows: the first five in GpuSpecRecord.Extend's order, source the RT unit
    /// generation ("Gen 2" on Battlemage).</summary>
    private static GpuSpecRecord Extend(this GpuSpecRecord r, string? tgpRange = null, string? pcieInterface = null,
        string? aiTopsDesc = null, bool? ecc = null, bool? workstation = null, double? vramGb = null, string? source = null)
        => r.Extend(tgp: tgpRange, pcie: pcieInterface, aiTops: aiTopsDesc, ecc: ecc, workstation: workstation,
            vramGb: vramGb, rtGen: source);

    /// <summary>
    /// An AMD row: shaders, TMUs, ROPs, clocks, memory, then compute units (one ray accelerator
    /// each), AI accelerators and their label. RDNA 3 and later count FP32 dual-issue (×2).
    /// </summary>
    private static GpuSpecRecord Amd(
        string name, string die, string arch, string process, double? transistorsM, double? tdp,
        int shaders, int? tmus, int? rops, double? baseMhz, double? boostMhz, string mem,
        int? busBits, double? bandwidth, int computeUnits, int aiAccelerators, string? aiLabel,
        bool laptop, string? notes)
    {
        bool dualIssue = arch.Contains("RDNA 3", StringComparison.OrdinalIgnoreCase) || arch.Contains("RDNA 4", StringComparison.OrdinalIgnoreCase);
        return new GpuSpecRecord
        {
            CommercialName = name, Codename = die, Architecture = arch, ProcessNm = process,
            TransistorsMillion = transistorsM, TdpWatts = tdp,
            ShaderUnitName = "Stream Processors (SPs) / Compute Units", ShaderUnitLabel = "Stream Processors",
            ShadersCount = shaders, TmusCount = tmus, RopsCount = rops,
            Fp32Tflops = Tflops(shaders, boostMhz, dualIssue ? 2.0 : 1.0),
            BaseClockMhz = baseMhz, BoostClockMhz = boostMhz, MemoryType = mem, BusWidthBits = busBits,
            BandwidthGbps = bandwidth, RtCores = computeUnits, TensorCores = aiAccelerators,
            TensorCoreGen = aiLabel, CudaCores = shaders, IsLaptop = laptop, Notes = notes,
        };
    }

    /// <summary>An Intel iGPU row (EU based, 8 ALUs per EU, shared system memory).</summary>
    private static GpuSpecRecord Igpu(
        string name, string codename, string arch, string process, int? eus, int? rops, int? tmus,
        double? baseMhz, double? boostMhz, bool laptop, string? notes)
    {
        int? alus = eus * 8;
        return new GpuSpecRecord
        {
            CommercialName = name, Codename = codename, Architecture = arch, ProcessNm = process,
            ShaderUnitName = "Shading Units", ShaderUnitLabel = "EUs", ShadersCount = alus,
            RopsCount = rops, TmusCount = tmus, Fp32Tflops = Tflops(alus, boostMhz, 1.0),
            BaseClockMhz = baseMhz, BoostClockMhz = boostMhz, MemoryType = KShared, CudaCores = eus,
            IsLaptop = laptop, Notes = notes,
        };
    }

    /// <summary>
    /// An Intel Arc (Alchemist, Xe-HPG) row: Xe cores (128 ALUs, 1 RT unit and 16 XMX engines
    /// each), ROPs, TMUs, clocks, bus, bandwidth, INT8 TOPS, laptop flag, notes.
    /// </summary>
    private static GpuSpecRecord Arc(
        string name, string die, double? transistorsM, double? tdp, int xeCores, int? rops, int? tmus,
        double? baseMhz, double? boostMhz, int? busBits, double? bandwidth, double? int8Tops, bool laptop,
        string? notes = null)
    {
        int alus = xeCores * 128;
        return new GpuSpecRecord
        {
            CommercialName = name, Codename = die, Architecture = "Xe-HPG (Alchemist)", ProcessNm = "6nm (TSMC N6)",
            TransistorsMillion = transistorsM, TdpWatts = tdp, ShaderUnitName = "Shading Units",
            ShadersCount = alus, RopsCount = rops, TmusCount = tmus, Fp32Tflops = Tflops(alus, boostMhz, 1.0),
            BaseClockMhz = baseMhz, BoostClockMhz = boostMhz, MemoryType = KG6, BusWidthBits = busBits,
            BandwidthGbps = bandwidth, RtCores = xeCores, TensorCores = xeCores * 16, TensorCoreGen = "XMX",
            EstimatedInt8Tops = int8Tops, CudaCores = xeCores, ShaderUnitLabel = "Xe Cores",
            IsLaptop = laptop, Notes = notes,
        };
    }

    /// <summary>A Qualcomm Adreno (Snapdragon SoC) row; the figures Qualcomm does not publish stay null.</summary>
    private static GpuSpecRecord Adreno(
        string name, string codename, string arch, string process, double? fp32Tflops, int? shaders,
        double? boostMhz, int? busBits, double? bandwidth, bool laptop, string? notes, params string[] aliases)
        => new()
        {
            CommercialName = name, Codename = codename, Architecture = arch, ProcessNm = process,
            ShaderUnitName = "Adreno Compute Units", ShaderUnitLabel = "Adreno Compute Units",
            ShadersCount = shaders, Fp32Tflops = fp32Tflops ?? Tflops(shaders, boostMhz, 1.0),
            BoostClockMhz = boostMhz, MemoryType = KShared, BusWidthBits = busBits, BandwidthGbps = bandwidth,
            CudaCores = shaders, IsLaptop = laptop, Notes = notes, Aliases = NormAliases(aliases),
        };
}
