/*
 * Maps a detected GPU to one entry in a fixed table of per-architecture spec profiles, and builds
 * an all-N/A record for GPUs it cannot place. BuildProfiles fills a dictionary keyed by short
 * strings such as "NV-ADA" or "INT-GEN9", and the matchers return exactly those strings.
 * DetectProfileKey tries the collector's architecture text first. If the vendor is 0 it infers one
 * from the name, then tries that vendor's name rules and PCI device-ID ranges, and finally falls
 * back by vendor to APPLE, QC-ADRENO or GENERIC, describing the deciding tier in its evidence
 * string. ProfileFor runs that chain and looks the key up in Profiles, using GENERIC for any key
 * the table lacks. Inside each matcher the checks are ordered and the first hit wins.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf;

/// <summary>
/// CSDL thông số GPU offline theo họ kiến trúc, an toàn với GPU chưa từng thấy.
/// Ba tầng khớp profile:
/// <para>1) Kiến trúc do collector gửi lên.</para>
/// <para>2) Từ khóa series trong tên thương mại.</para>
/// <para>3) Dải PCI Device ID đã xác minh.</para>
/// Không khớp: trả profile theo hãng (Apple / Qualcomm) hoặc GENERIC với thông số N/A.
/// </summary>
public static partial class GpuSpecsDb
{
    #region Bảng CSDL

    /// <summary>Tạo bảng profile của từng họ kiến trúc GPU.</summary>
    private static Dictionary<string, GpuArchProfile> BuildProfiles()
    {
        // Ordinal comparison makes keys exact and case-sensitive, so every string the matchers
        // return must equal a key character for character; "NV-Ada" would not find "NV-ADA".
        var d = new Dictionary<string, GpuArchProfile>(StringComparer.Ordinal);
        // Assigning through the indexer means a second profile with the same key silently replaces
        // the first instead of throwing as Dictionary.Add would, so keys must stay unique or the
        // later entry wins.
        Action<GpuArchProfile> add = p => d[p.Key] = p;

        // ===== NVIDIA =====
        add(P("NV-BW", VendorNvidia, KBw, "GB20x", "4nm (TSMC 4N)", "12.0", 5, "Tensor Cores", 4, "RT Cores", ApiDx12U,
            "1.4", "4.6", "3.0", "DisplayPort 2.1b (UHBR20) • HDMI 2.1b", "NVIDIA NVENC thế hệ 9 / NVDEC thế hệ 6",
            "NVENC/NVDEC thế hệ mới (Hỗ trợ AV1 Encode/Decode, HEVC 10-bit 4:2:2, AVC H.264 4:2:2)", KG7, "PCIe 5.0 x16 / x8", AiFwNvidiaTensor, false));
        add(P("NV-ADA", VendorNvidia, KAda, "AD10x", "4nm (TSMC 4N)", "8.9", 4, "Tensor Cores", 3, "RT Cores", ApiDx12U,
            "1.4", "4.6", "3.0", "DisplayPort 1.4a • HDMI 2.1", "NVIDIA NVENC thế hệ 8 / NVDEC thế hệ 5",
            "NVENC/NVDEC thế hệ mới (Hỗ trợ AV1 Encode/Decode, HEVC 10-bit, AVC H.264)", KG6, "PCIe 4.0 x16 / x8", AiFwNvidiaTensor, false));
        add(P("NV-AMP", VendorNvidia, KAmp, "GA10x", KAmpP, "8.6", 3, "Tensor Cores", 2, "RT Cores", ApiDx12U,
            "1.4", "4.6", "3.0", "DisplayPort 1.4a • HDMI 2.1", "NVIDIA NVENC thế hệ 7 / NVDEC thế hệ 5",
            "NVENC (HEVC 10-bit, AVC H.264) • NVDEC (Hỗ trợ AV1 Decode, HEVC 10-bit, VP9)", KG6, "PCIe 4.0 x16", AiFwNvidiaTensor, false));
        add(P("NV-TUR", VendorNvidia, KTur, "TU10x", KTurP, "7.5", 2, "Tensor Cores", 1, "RT Cores", ApiDx12U,
            "1.4", "4.6", "3.0", "DisplayPort 1.4a • HDMI 2.0b", "NVIDIA NVENC thế hệ 7 / NVDEC thế hệ 4",
            "NVENC (HEVC 10-bit, AVC H.264) • NVDEC (HEVC 10-bit, VP9)", KG6, "PCIe 3.0 x16", AiFwNvidiaTensor, false));
        // Shares the Turing architecture constant with NV-TUR. It differs by passing 0 instead of
        // 2 and 1 before the "Tensor Cores" and "RT Cores" labels, and by its API constant and AI
        // text. It is chosen by the GTX / MX / T-series name test or by its own device-ID ranges.
        add(P("NV-TUR16", VendorNvidia, KTur, "TU116 / TU117", KTurP, "7.5", 0, "Tensor Cores", 0, "RT Cores", ApiDx121,
            "1.4", "4.6", "3.0", "DisplayPort 1.4a • HDMI 2.0b", "NVIDIA NVENC thế hệ 6 - 7 / NVDEC thế hệ 4",
            "NVENC (HEVC, AVC H.264) • NVDEC (HEVC 10-bit, VP9)", KG6, "PCIe 3.0 x16", "DirectML Available • ONNX Runtime • CUDA Compatible (không có Tensor Core - TensorRT chạy trên nhân CUDA)", false));
        add(P("NV-VOLTA", VendorNvidia, "Volta", "GV100", KTurP, "7.0", 1, "Tensor Cores", 0, "RT Cores", ApiDx121,
            "1.3", "4.6", "3.0", "DisplayPort 1.4 • HDMI 2.0b", "NVIDIA NVENC thế hệ 6 / NVDEC thế hệ 3",
            "NVENC (HEVC, AVC H.264) • NVDEC (HEVC 10-bit, VP9)", "HBM2", "PCIe 3.0 x16", AiFwNvidiaTensor, false));
        add(P("NV-PAS", VendorNvidia, KPas, "GP10x", "14nm (Samsung 14LPP) / 16nm (TSMC 16FF)", "6.1", 0, "Tensor Cores", 0, "RT Cores", ApiDx121,
            "1.3", "4.6", "3.0", "DisplayPort 1.4 • HDMI 2.0b", "NVIDIA NVENC thế hệ 6 / NVDEC thế hệ 3",
            "NVENC (HEVC 10-bit, AVC H.264) • NVDEC (HEVC 10-bit, VP9)", KG5, "PCIe 3.0 x16", "DirectML Available • ONNX Runtime • CUDA Compatible (không có Tensor Core - TensorRT chạy trên nhân CUDA)", false));
        add(P("NV-MAX", VendorNvidia, "Maxwell", "GM10x / GM20x", "28nm (TSMC 28HP)", "5.2", 0, "Tensor Cores", 0, "RT Cores", ApiDx121,
            "1.3", "4.6", "3.0", "DisplayPort 1.2 • HDMI 2.0", "NVIDIA NVENC thế hệ 5 / NVDEC thế hệ 2",
            "NVENC (AVC H.264, HEVC tùy chip) • NVDEC (AVC H.264, HEVC tùy chip)", KG5, "PCIe 3.0 x16", "DirectML Available • ONNX Runtime • CUDA Compatible (không có Tensor Core - TensorRT chạy trên nhân CUDA)", false));

        // ===== AMD =====
        add(P("AMD-R4", VendorAmd, "RDNA 4", "Navi 4x", "4nm (TSMC N4P)", null, 2, "AI Accelerators", 3, "Ray Accelerators", ApiDx12U,
            "1.4", "4.6", "2.0", "DisplayPort 2.1a (UHBR13.5) • HDMI 2.1b", "AMD Video Core Next (VCN 5.0)",
            "VCN 5 (Hỗ trợ AV1 Encode/Decode, HEVC 10-bit, AVC H.264, VP9 Decode)", KG6, "PCIe 5.0 x16", "DirectML Available • ONNX Runtime • AMD ROCm / HIP SDK (tùy dòng)", false));
        // AMD, Intel, Qualcomm, Apple and GENERIC entries pass null in the sixth slot, where every
        // NVIDIA entry gives a version string such as "8.6".
        add(P("AMD-R35", VendorAmd, "RDNA 3.5", "Strix / Krackan / Strix Halo", "4nm (TSMC N4P)", null, 1, "AI Accelerators", 2, "Ray Accelerators", ApiDx12U,
            "1.4", "4.6", "2.0", "DisplayPort 2.1 (UHBR10) • HDMI 2.1", "AMD Video Core Next (VCN 4.0)",
            "VCN 4 (Hỗ trợ AV1 Encode/Decode, HEVC 10-bit, AVC H.264, VP9 Decode)", "LPDDR5X (Shared)", SocBus,
            "DirectML Available • ONNX Runtime • AMD ROCm / HIP SDK (tùy dòng)", true));
        add(P("AMD-R3", VendorAmd, "RDNA 3", "Navi 3x / Phoenix", "5nm + 6nm (TSMC, chiplet) / 4nm (Phoenix)", null, 1, "AI Accelerators", 2, "Ray Accelerators", ApiDx12U,
            "1.4", "4.6", "2.0", "DisplayPort 2.1 (UHBR13.5) • HDMI 2.1", "AMD Video Core Next (VCN 4.0)",
            "VCN 4 (Hỗ trợ AV1 Encode/Decode, HEVC 10-bit, AVC H.264, VP9 Decode)", KG6, "PCIe 4.0 x16 / x8",
            "DirectML Available • ONNX Runtime • AMD ROCm / HIP SDK (tùy dòng)", false));
        add(P("AMD-R2", VendorAmd, "RDNA 2", "Navi 2x / Rembrandt", "7nm (TSMC N7) / 6nm (TSMC N6)", null, 0, "AI Accelerators", 1, "Ray Accelerators", ApiDx12U,
            "1.3", "4.6", "2.0", "DisplayPort 1.4a • HDMI 2.1", "AMD Video Core Next (VCN 3.0)",
            "VCN 3 (Hỗ trợ AV1 Decode, HEVC 10-bit, AVC H.264, VP9 Decode)", KG6, "PCIe 4.0 x16 / x8 / x4", "DirectML Available • ONNX Runtime", false));
        add(P("AMD-R1", VendorAmd, "RDNA 1", "Navi 1x", "7nm (TSMC N7)", null, 0, "AI Accelerators", 0, "Ray Accelerators", ApiDx121,
            "1.3", "4.6", "2.0", "DisplayPort 1.4 (DSC) • HDMI 2.0b", "AMD Video Core Next (VCN 2.0)",
            "VCN 2 (HEVC 10-bit, AVC H.264, VP9 Decode)", KG6, "PCIe 4.0 x16 / x8", "DirectML Available • ONNX Runtime", false));
        add(P("AMD-GCN5", VendorAmd, "GCN 5 (Vega)", "Vega 10 / Raven / Renoir / Cezanne", "14nm / 12nm / 7nm (tùy chip)", null, 0, "AI Accelerators", 0, "Ray Accelerators", ApiDx121,
            "1.3", "4.6", "2.0", "DisplayPort 1.4 • HDMI 2.0b", "AMD Video Core Next (VCN 1.0 / 2.x)",
            "HEVC 10-bit, AVC H.264, VP9 Decode", "HBM2", "PCIe 3.0 x16", "DirectML Available • ONNX Runtime", true));
        add(P("AMD-GCN4", VendorAmd, "GCN 4 (Polaris)", "Polaris 1x / 2x / 30", "14nm (GlobalFoundries 14LPP)", null, 0, "AI Accelerators", 0, "Ray Accelerators", "DirectX 12 (FL 12_0)",
            "1.3", "4.6", "2.0", "DisplayPort 1.4 • HDMI 2.0b", "AMD UVD 6.3 / VCE 3.4",
            "HEVC 10-bit Decode, AVC H.264 Encode/Decode, HEVC Encode", KG5, "PCIe 3.0 x16 / x8", "DirectML Available • ONNX Runtime", false));
        add(P("AMD-GCN", VendorAmd, "GCN 1 - 3", "Southern / Sea / Volcanic Islands", "28nm (TSMC)", null, 0, "AI Accelerators", 0, "Ray Accelerators", "DirectX 12 (FL 11_1 / 12_0)",
            "1.2", "4.5", "2.0", "DisplayPort 1.2 • HDMI 1.4", "AMD UVD / VCE",
            "AVC H.264 Encode/Decode", KG5, "PCIe 3.0 x16", "DirectML (hạn chế) • ONNX Runtime", false));

        // ===== Intel =====
        add(P("INT-XE3", VendorIntel, "Xe3 (Panther Lake)", "Panther Lake (GPU tile)", "3nm (TSMC N3E, GPU tile)", null, 3, "XMX Engines", 3, "RT Units", ApiDx12U,
            "1.4", "4.6", "3.0", "DisplayPort 2.1 (UHBR20) • HDMI 2.1", "Intel Quick Sync Video (Xe Media Engine)",
            "Quick Sync (Hỗ trợ AV1 Encode/Decode, HEVC 10-bit, AVC H.264, VP9, VVC Decode)", "LPDDR5X (Shared)", SocBus,
            "DirectML Available • ONNX Runtime • OpenVINO • oneAPI / SYCL", true));
        add(P("INT-XE2HPG", VendorIntel, "Xe2-HPG (Battlemage)", "BMG-G21 / G31", "5nm (TSMC N5)", null, 2, "XMX Engines", 2, "RT Units", ApiDx12U,
            "1.4", "4.6", "3.0", "DisplayPort 2.1 (UHBR13.5) • HDMI 2.1a", "Intel Quick Sync Video (Xe2 Media Engine)",
            "Quick Sync (Hỗ trợ AV1 Encode/Decode, HEVC 10-bit, AVC H.264, VP9)", KG6, "PCIe 4.0 x8",
            "DirectML Available • ONNX Runtime • OpenVINO • oneAPI / SYCL", false));
        add(P("INT-XE2LPG", VendorIntel, "Xe2-LPG (Lunar Lake)", "Lunar Lake", "3nm (TSMC N3B)", null, 2, "XMX Engines", 2, "RT Units", ApiDx12U,
            "1.4", "4.6", "3.0", "DisplayPort 2.1 (UHBR20) • HDMI 2.1", "Intel Quick Sync Video (Xe2 Media Engine)",
            "Quick Sync (Hỗ trợ AV1 Encode/Decode, HEVC 10-bit, AVC H.264, VP9, VVC Decode)", "LPDDR5X (on-package, Shared)", SocBus,
            "DirectML Available • ONNX Runtime • OpenVINO • oneAPI / SYCL", true));
        add(P("INT-XEHPG", VendorIntel, "Xe-HPG (Alchemist)", "ACM-G10 / G11 / G12", "6nm (TSMC N6)", null, 1, "XMX Engines", 1, "RT Units", ApiDx12U,
            "1.3", "4.6", "3.0", "DisplayPort 2.0 (UHBR10) • HDMI 2.1", "Intel Quick Sync Video (Xe Media Engine)",
            "Quick Sync (Hỗ trợ AV1 Encode/Decode, HEVC 10-bit, AVC H.264, VP9)", KG6, "PCIe 4.0 x16 / x8",
            "DirectML Available • ONNX Runtime • OpenVINO • oneAPI / SYCL", false));
        add(P("INT-XELPG", VendorIntel, "Xe-LPG (Meteor Lake / Arrow Lake)", "Meteor Lake / Arrow Lake (GPU tile)", "5nm (TSMC N5, GPU tile)", null, 0, "XMX Engines", 1, "RT Units", ApiDx12U,
            "1.3", "4.6", "3.0", "DisplayPort 2.1 (UHBR20) • HDMI 2.1", "Intel Quick Sync Video (Xe Media Engine)",
            "Quick Sync (Hỗ trợ AV1 Encode/Decode, HEVC 10-bit, AVC H.264, VP9)", KShared, SocBus,
            "DirectML Available • ONNX Runtime • OpenVINO • oneAPI / SYCL", true));
        add(P("INT-XELP", VendorIntel, "Xe-LP (Gen12)", "Tiger / Rocket / Alder / Raptor Lake", "10nm SuperFin / Intel 7 (10nm ESF)", null, 0, "XMX Engines", 0, "RT Units", ApiDx121,
            "1.3", "4.6", "3.0", "DisplayPort 1.4a • HDMI 2.0b (HDMI 2.1 qua bộ chuyển LSPCON, tùy máy)", "Intel Quick Sync Video (Gen12)",
            "Quick Sync (Hỗ trợ AV1 Decode, HEVC 10-bit, AVC H.264, VP9)", KShared, SocBus, "DirectML Available • ONNX Runtime • OpenVINO", true));
        add(P("INT-GEN11", VendorIntel, "Gen11 (Ice Lake)", "Ice Lake / Jasper Lake", "10nm", null, 0, "XMX Engines", 0, "RT Units", ApiDx121,
            "1.3", "4.6", "3.0", "DisplayPort 1.4 • HDMI 2.0b", "Intel Quick Sync Video (Gen11)",
            "Quick Sync (HEVC 10-bit, AVC H.264, VP9 10-bit Decode)", KShared, SocBus, "DirectML Available • ONNX Runtime • OpenVINO", true));
        add(P("INT-GEN95", VendorIntel, "Gen9.5 (Kaby / Coffee / Comet Lake)", "Kaby / Coffee / Whiskey / Comet Lake", "14nm+ / 14nm++", null, 0, "XMX Engines", 0, "RT Units", ApiDx121,
            "1.3", "4.6", "3.0", "DisplayPort 1.2 • HDMI 1.4 (HDMI 2.0 qua LSPCON, tùy máy)", "Intel Quick Sync Video (Gen9.5)",
            "Quick Sync (HEVC 10-bit, AVC H.264, VP9 Decode)", KShared, SocBus, "DirectML Available • ONNX Runtime • OpenVINO", true));
        add(P("INT-GEN9", VendorIntel, "Gen9 (Skylake)", "Skylake / Apollo Lake", "14nm", null, 0, "XMX Engines", 0, "RT Units", ApiDx121,
            "1.3", "4.6", "3.0", "DisplayPort 1.2 • HDMI 1.4", "Intel Quick Sync Video (Gen9)",
            "Quick Sync (HEVC 8-bit, AVC H.264, VP9 Decode một phần)", KShared, SocBus, "DirectML Available • ONNX Runtime • OpenVINO", true));
        // From Gen8 down, the slot that newer Intel entries fill with "1.3" holds NoWinDriver, and
        // the API string drops to feature level 11_x or below.
        add(P("INT-GEN8", VendorIntel, "Gen8 (Broadwell)", "Broadwell", "14nm", null, 0, "XMX Engines", 0, "RT Units", "DirectX 12 (FL 11_1)",
            NoWinDriver, "4.4", "2.0", "DisplayPort 1.2 • HDMI 1.4", "Intel Quick Sync Video (Gen8)",
            "Quick Sync (AVC H.264; HEVC Decode lai GPU)", KShared, SocBus, "DirectML (hạn chế) • ONNX Runtime", true));
        add(P("INT-GEN75", VendorIntel, "Gen7.5 (Haswell)", "Haswell", "22nm", null, 0, "XMX Engines", 0, "RT Units", "DirectX 12 (FL 11_1)",
            NoWinDriver, "4.3", "1.2", "DisplayPort 1.2 • HDMI 1.4", "Intel Quick Sync Video (Gen7.5)",
            "Quick Sync (AVC H.264, MPEG-2)", KShared, SocBus, "DirectML (hạn chế) • ONNX Runtime", true));
        add(P("INT-GEN7", VendorIntel, "Gen7 (Ivy Bridge)", "Ivy Bridge", "22nm", null, 0, "XMX Engines", 0, "RT Units", "DirectX 11 (FL 11_0)",
            NoWinDriver, "4.0", "1.2", "DisplayPort 1.2 • HDMI 1.4", "Intel Quick Sync Video (Gen7)",
            "Quick Sync (AVC H.264, MPEG-2)", KShared, SocBus, "Không hỗ trợ DirectML (cần DirectX 12) • ONNX Runtime trên CPU", true));

        // ===== Qualcomm / Apple =====
        add(P("QC-ADRENO", VendorQualcomm, "Adreno X1", "Snapdragon X Elite / X Plus", "4nm (TSMC N4P)", null, 0, "AI Accelerators", 0, "RT Units", ApiDx121,
            "1.3", "4.6 (qua lớp tương thích GLOn12)", "3.0", "DisplayPort 1.4a (USB4 / Type-C) • HDMI 2.1 (tùy máy)", "Qualcomm Adreno Video Processing Unit",
            "AV1 Decode, HEVC 10-bit, AVC H.264, VP9 (Encode AVC / HEVC)", "LPDDR5X (Shared)", SocBus,
            "DirectML Available • ONNX Runtime (QNN Execution Provider cho NPU Hexagon)", true));
        // The Apple entry fills the API and version slots with descriptive text rather than
        // version numbers.
        add(P("APPLE", VendorApple, "Apple GPU (Apple Silicon)", "M-series", "5nm / 3nm (TSMC)", null, 0, "AI Accelerators", 0, "RT Units",
            "Không có driver DirectX gốc (Windows chạy trong máy ảo)", "Không (Metal 3 trên macOS)", "4.1 (macOS)", "1.2 (macOS, đã ngừng phát triển)",
            "Thunderbolt / USB4 (DisplayPort Alt Mode) • HDMI (tùy máy)", "Apple Media Engine",
            "HEVC, AVC H.264, ProRes (M1 Pro / Max trở lên), AV1 Decode (M3 trở lên)", "Unified Memory", SocBus,
            "Core ML / Metal Performance Shaders (macOS) - không có DirectML gốc trên Windows", true));

        // Fallback luôn khả dụng khi chưa rõ GPU
        add(P("GENERIC", 0, NaRef, NaRef, NaRef, null, 0, "AI Accelerators", 0, "RT Units", NaRef, NaRef, NaRef,
            NaRef, NaRef, NaRef, NaRef, NaRef, NaRef, NaRef, false));
        // The GENERIC entry just above uses vendor 0 and NaRef throughout; ProfileFor indexes
        // Profiles["GENERIC"] directly, so that key must remain in the table.
        return d;
    }

    #endregion

    #region Khớp profile GPU (thứ tự quan trọng)

    /// <summary>
    /// Returns the profile key and, through evidence, a short description of which tier matched.
    /// Every path assigns evidence before returning, and the final switch always yields a key, so
    /// the result is never null.
    /// </summary>
    private static string DetectProfileKey(uint vendorId, uint deviceId, string? architecture, string? name, out string evidence)
    {
        // A null architecture becomes empty, which makes KeyFromArchitecture return null at once;
        // upper-casing lets collector text like "Ada Lovelace" hit the "ADA" test.
        string arch = (architecture ?? string.Empty).ToUpperInvariant();
        string norm = NormalizeName(name);

        // --- Ưu tiên 1: từ khóa kiến trúc collector ---
        string? key = KeyFromArchitecture(vendorId, arch, norm);
        // The evidence keeps the architecture text as the collector sent it, not the upper-cased
        // copy.
        if (key is not null) { evidence = "kiến trúc " + architecture; return key; }

        // Suy ra hãng từ tên khi collector không gửi vendorId trực tiếp
        if (vendorId == 0)
        {
            // The tests run in order and the first hit sets the vendor, so a name containing both
            // NVIDIA and AMD counts as NVIDIA. The leading space in " ARC" means those letters
            // must follow a space. If nothing hits, the vendor stays 0, both later tiers return
            // null, and the result is GENERIC.
            if (norm.Contains("NVIDIA") || norm.Contains("GEFORCE") || norm.Contains("QUADRO")) vendorId = VendorNvidia;
            else if (norm.Contains("RADEON") || norm.Contains("AMD")) vendorId = VendorAmd;
            else if (norm.Contains("INTEL") || norm.Contains("IRIS") || norm.Contains(" ARC")) vendorId = VendorIntel;
            else if (norm.Contains("ADRENO") || norm.Contains("SNAPDRAGON") || norm.Contains("QUALCOMM")) vendorId = VendorQualcomm;
            else if (norm.Contains("APPLE")) vendorId = VendorApple;
        }

        // --- Ưu tiên 2: từ khóa series trong tên thương mại (trước khi dùng bảng Device ID) ---
        string? nameKey = KeyFromName(vendorId, norm);
        // The evidence quotes the caller's original name, trimmed, not the normalized copy.
        if (nameKey is not null) { evidence = "từ khóa trong tên \"" + (name ?? string.Empty).Trim() + "\""; return nameKey; }

        // --- Ưu tiên 3: dải PCI Device ID đã xác minh ---
        string? byDevice = KeyFromDeviceId(vendorId, deviceId);
        // X4 pads to at least four hex digits: device 0x150 prints as "0x0150", and 0x2684 prints
        // as "0x2684".
        if (byDevice is not null) { evidence = string.Format(CultureInfo.InvariantCulture, "dải PCI Device ID 0x{0:X4}", deviceId); return byDevice; }

        // Reached only when no tier matched, for example when the vendor is still 0, or with an
        // NVIDIA ID in the unlisted gap 0x2900–0x2AFF and no name hit.
        evidence = "hãng " + GpuCollectorVendorName(vendorId);
        // Apple and Qualcomm still get their own profile here. Examples are an Apple GPU with a
        // blank name and device ID 0, or a Qualcomm name lacking ADRENO and SNAPDRAGON with device
        // ID 0; every other vendor gets GENERIC.
        return vendorId switch
        {
            VendorApple => "APPLE",
            VendorQualcomm => "QC-ADRENO",
            _ => "GENERIC",
        };
    }

    /// <summary>
    /// 0x1002 and 0x1022 both print as AMD; any unlisted value prints as four-digit hex, so vendor
    /// 0 gives "0x0000".
    /// </summary>
    private static string GpuCollectorVendorName(uint v) => v switch
    {
        0x10DE => "NVIDIA",
        0x1002 or 0x1022 => "AMD",
        0x8086 => "Intel",
        0x5143 => "Qualcomm",
        0x106B => "Apple",
        _ => string.Format(CultureInfo.InvariantCulture, "0x{0:X4}", v),
    };

    /// <summary>
    /// Only the upper-cased architecture text decides, except for the Turing split, which also
    /// reads the normalized name. Each test is a substring check that returns on the first hit, so
    /// a longer keyword must stay above any shorter keyword it contains.
    /// </summary>
    private static string? KeyFromArchitecture(uint vendorId, string arch, string norm)
    {
        if (arch.Length == 0) return null;
        if (arch.Contains("BLACKWELL")) return "NV-BW";
        if (arch.Contains("ADA")) return "NV-ADA";
        if (arch.Contains("AMPERE")) return "NV-AMP";
        // The regex accepts GTX as a whole word, MX plus three digits, T plus three or four
        // digits, or QUADRO T plus a digit, and the name must not contain RTX. So "GEFORCE GTX
        // 1660 SUPER" gives NV-TUR16, while "GEFORCE RTX 2060" gives NV-TUR.
        if (arch.Contains("TURING"))
        {
            // TU116 / TU117 (GTX 16xx / MX) - không có Tensor Core như dòng RTX
            if (Regex.IsMatch(norm, @"\bGTX\b|\bMX\s*\d{3}\b|\bT\d{3,4}\b|QUADRO\s+T\d", RegexOptions.CultureInvariant) && !norm.Contains("RTX")) return "NV-TUR16";
            // Any Turing name that fails that test, including an empty one, gets the NV-TUR
            // profile.
            return "NV-TUR";
        }
        if (arch.Contains("VOLTA")) return "NV-VOLTA";
        if (arch.Contains("PASCAL")) return "NV-PAS";
        if (arch.Contains("MAXWELL")) return "NV-MAX";
        if (arch.Contains("RDNA 4") || arch.Contains("RDNA4")) return "AMD-R4";
        // RDNA 3.5 has to precede RDNA 3, because "RDNA 3.5" also contains "RDNA 3" and would
        // otherwise map to AMD-R3.
        if (arch.Contains("RDNA 3.5") || arch.Contains("RDNA3.5")) return "AMD-R35";
        if (arch.Contains("RDNA 3") || arch.Contains("RDNA3")) return "AMD-R3";
        if (arch.Contains("RDNA 2") || arch.Contains("RDNA2")) return "AMD-R2";
        // Any remaining RDNA text, such as plain "RDNA" or "RDNA 1", falls to AMD-R1.
        if (arch.Contains("RDNA")) return "AMD-R1";
        // Vega / GCN 5 and Polaris / GCN 4 sit above the bare GCN test, which then catches every
        // other text containing GCN.
        if (arch.Contains("VEGA") || arch.Contains("GCN 5")) return "AMD-GCN5";
        if (arch.Contains("POLARIS") || arch.Contains("GCN 4")) return "AMD-GCN4";
        if (arch.Contains("GCN")) return "AMD-GCN";
        if (arch.Contains("XE3")) return "INT-XE3";
        // XE2-HPG or BATTLEMAGE is tested before bare XE2, so any other Xe2 text becomes the Lunar
        // Lake profile.
        if (arch.Contains("XE2-HPG") || arch.Contains("BATTLEMAGE")) return "INT-XE2HPG";
        if (arch.Contains("XE2")) return "INT-XE2LPG";
        if (arch.Contains("XE-HPG") || arch.Contains("ALCHEMIST")) return "INT-XEHPG";
        // XE-LPG must precede XE-LP, since "XE-LPG" contains "XE-LP".
        if (arch.Contains("XE-LPG")) return "INT-XELPG";
        if (arch.Contains("XE-LP") || arch.Contains("GEN12")) return "INT-XELP";
        if (arch.Contains("GEN11")) return "INT-GEN11";
        // GEN9.5 precedes GEN9, and GEN7.5 precedes GEN7, for the same containment reason.
        if (arch.Contains("GEN9.5")) return "INT-GEN95";
        if (arch.Contains("GEN9")) return "INT-GEN9";
        if (arch.Contains("GEN8")) return "INT-GEN8";
        if (arch.Contains("GEN7.5")) return "INT-GEN75";
        if (arch.Contains("GEN7")) return "INT-GEN7";
        if (arch.Contains("ADRENO")) return "QC-ADRENO";
        if (arch.Contains("APPLE")) return "APPLE";
        // Null lets DetectProfileKey move on to the name and device-ID tiers.
        return null;
    }

    /// <summary>
    /// Picks the vendor's regex list and its key list. The two are read by the same index, so they
    /// must have the same order and length.
    /// </summary>
    private static string? KeyFromName(uint vendorId, string norm)
    {
        // An empty name returns null before the Apple case is reached, so an Apple GPU with no
        // name falls through to the later tiers.
        if (norm.Length == 0) return null;
        Regex[]? rules = null;
        string[]? keys = null;
        switch (vendorId)
        {
            case VendorNvidia: rules = NvNameRules; keys = NvNameKeys; break;
            case VendorAmd:
            // 0x1022 is a separate case from VendorAmd and uses the same AMD rules.
            case 0x1022:
                rules = AmdNameRules; keys = AmdNameKeys; break;
            case VendorIntel: rules = IntelNameRules; keys = IntelNameKeys; break;
            // Qualcomm and Apple skip regex lists: Qualcomm needs ADRENO or SNAPDRAGON in the
            // name, while Apple matches any non-empty name.
            case VendorQualcomm: return norm.Contains("ADRENO") || norm.Contains("SNAPDRAGON") ? "QC-ADRENO" : null;
            case VendorApple: return "APPLE";
        }
        // Vendor 0, or any vendor not handled above, leaves rules null and yields no key.
        if (rules is null) return null;
        // The first matching rule wins, so more specific patterns must come earlier in each list.
        for (int i = 0; i < rules.Length; i++) if (rules[i].IsMatch(norm)) return keys![i];
        return null;
    }

    /// <summary>
    /// Checks vendor-specific ranges from top to bottom. In these patterns `and` binds tighter than
    /// `or`, so `&gt;= a and &lt;= b or &gt;= c and &lt;= d` reads as two closed ranges.
    /// </summary>
    private static string? KeyFromDeviceId(uint vendorId, uint id)
    {
        // Device ID 0 means none was supplied and never matches, which also stops Qualcomm and
        // Apple from being picked here.
        if (id == 0) return null;
        switch (vendorId)
        {
            case VendorNvidia:
                if (id is >= 0x2B00 and <= 0x2FFF) return "NV-BW";
                if (id is >= 0x2680 and <= 0x28FF) return "NV-ADA";
                if (id is >= 0x2200 and <= 0x25FF) return "NV-AMP";
                // For example, 0x1F82 lies in 0x1F80–0x1FFF and gives NV-TUR16, while 0x1E84 fails
                // this line and gives NV-TUR on the next.
                if (id is >= 0x1F80 and <= 0x1FFF or >= 0x2180 and <= 0x21FF) return "NV-TUR16";
                if (id is >= 0x1E00 and <= 0x1F7F) return "NV-TUR";
                if (id is >= 0x1D80 and <= 0x1DFF) return "NV-VOLTA";
                // Pascal's range 0x1580–0x1D7F overlaps Maxwell's 0x1340–0x17FF. Because Pascal is
                // tested first, IDs 0x1580–0x17FF resolve to NV-PAS, and only 0x1340–0x157F reach
                // NV-MAX.
                if (id is >= 0x1580 and <= 0x1D7F) return "NV-PAS";
                if (id is >= 0x1340 and <= 0x17FF) return "NV-MAX";
                // IDs outside every listed range, such as the gap 0x2900–0x2AFF, return null.
                return null;
            case VendorAmd:
            case 0x1022:
                if (id is >= 0x7550 and <= 0x75FF) return "AMD-R4";
                // Some profiles match single listed IDs rather than ranges.
                if (id is 0x150E or 0x1586 or 0x1902) return "AMD-R35";
                if (id is >= 0x7440 and <= 0x74FF or 0x73F0 or 0x15BF or 0x15C8 or 0x1900 or 0x1901) return "AMD-R3";
                if (id is >= 0x73A0 and <= 0x743F or 0x1681 or 0x164D or 0x164E or 0x13C0 or 0x1506) return "AMD-R2";
                if (id is >= 0x7310 and <= 0x736F) return "AMD-R1";
                // GCN5's range 0x6860–0x687F lies inside the later GCN range 0x6800–0x693F, so
                // this line must stay above it for those IDs to reach AMD-GCN5.
                if (id is 0x15DD or 0x15D8 or 0x1636 or 0x1638 or 0x164C or 0x15E7 or >= 0x6860 and <= 0x687F or >= 0x66A0 and <= 0x66AF) return "AMD-GCN5";
                if (id is >= 0x67C0 and <= 0x67FF or >= 0x6980 and <= 0x699F or 0x6FDF or >= 0x694C and <= 0x694F) return "AMD-GCN4";
                if (id is >= 0x6600 and <= 0x67BF or >= 0x6800 and <= 0x693F or >= 0x1300 and <= 0x131F or >= 0x9830 and <= 0x98EF) return "AMD-GCN";
                return null;
            case VendorIntel:
                if (id is >= 0xB080 and <= 0xB08F) return "INT-XE3";
                if (id is >= 0xE200 and <= 0xE2FF) return "INT-XE2HPG";
                if (id is 0x64A0 or 0x6420) return "INT-XE2LPG";
                if (id is >= 0x5690 and <= 0x56FF or >= 0x4F80 and <= 0x4F8F) return "INT-XEHPG";
                if (id is >= 0x7D40 and <= 0x7DFF) return "INT-XELPG";
                if (id is >= 0x4600 and <= 0x46FF or >= 0xA700 and <= 0xA7FF or >= 0x9A40 and <= 0x9AFF or >= 0x4C80 and <= 0x4CFF or >= 0x4900 and <= 0x490F) return "INT-XELP";
                if (id is >= 0x8A50 and <= 0x8A5F or >= 0x4E50 and <= 0x4E7F or >= 0x4550 and <= 0x457F) return "INT-GEN11";
                if (id is >= 0x3E90 and <= 0x3EAF or >= 0x9B00 and <= 0x9BFF or >= 0x5900 and <= 0x593F or >= 0x87C0 and <= 0x87CF or >= 0x3180 and <= 0x318F) return "INT-GEN95";
                // Here 0x1900–0x193F means INT-GEN9, while under the AMD branch 0x1900 and 0x1901
                // mean AMD-R3; each vendor's branch reads the same ID independently.
                if (id is >= 0x1900 and <= 0x193F or >= 0x5A80 and <= 0x5A8F) return "INT-GEN9";
                if (id is >= 0x1600 and <= 0x163F) return "INT-GEN8";
                if (id is >= 0x0400 and <= 0x04FF or >= 0x0A00 and <= 0x0AFF or >= 0x0C00 and <= 0x0DFF) return "INT-GEN75";
                if (id is >= 0x0150 and <= 0x016F) return "INT-GEN7";
                return null;
            // Qualcomm and Apple accept any non-zero device ID without a range check.
            case VendorQualcomm: return "QC-ADRENO";
            case VendorApple: return "APPLE";
        }
        // Vendor 0 and unlisted vendors get no key.
        return null;
    }

    #endregion

    #region API xuất ra

    /// <summary>
    /// Lấy profile cho GPU đang rà: khớp theo kiến trúc, từ khóa trong tên rồi dải PCI Device ID
    /// (hãng suy ra từ tên nếu vendorId = 0). Không bao giờ ném ngoại lệ — dùng profile GENERIC nếu chưa rõ.
    /// </summary>
    public static GpuArchProfile ProfileFor(uint vendorId, uint deviceId, string? architecture, string? name)
    {
        // The evidence text is discarded here; only the key is used.
        string key = DetectProfileKey(vendorId, deviceId, architecture, name, out _);
        // A key missing from Profiles resolves to GENERIC instead of throwing, but the GENERIC
        // lookup itself uses the indexer and relies on that key being present.
        return Profiles.TryGetValue(key, out var p) ? p : Profiles["GENERIC"];
    }

    #endregion

    #region Bản ghi GPU chưa có trong CSDL

    /// <summary>
    /// Bản ghi cho GPU chưa có trong CSDL: chỉ giữ tên (tên collector, tên pci.ids hoặc DEV_ID),
    /// mọi thông số để N/A.
    /// </summary>
    private static GpuSpecRecord InferReference(uint vendorId, uint deviceId, string? name)
    {
        // norm is used only for the laptop and workstation flags below.
        string norm = NormalizeName(name);
        // The pci.ids lookup runs only when the caller's name is blank, so a supplied name always
        // takes precedence over the database.
        string? pciName = string.IsNullOrWhiteSpace(name) ? Services.PciIdsDb.DeviceName(vendorId, deviceId) : null;
        // Name precedence is the trimmed caller name, then the pci.ids name with a suffix, then
        // the vendor name plus the four-digit device ID. For example, a blank name, vendor 0x10DE,
        // device 0x2900 and no pci.ids entry give "NVIDIA GPU [DEV_2900]".
        string commercial = !string.IsNullOrWhiteSpace(name) ? name!.Trim()
            : pciName is not null ? pciName + " (theo pci.ids)"
            : GpuCollectorVendorName(vendorId) + " GPU [DEV_" + deviceId.ToString("X4", CultureInfo.InvariantCulture) + "]";
        string notes = "[N/A - Chưa có trong CSDL] GPU này chưa có trong CSDL thông số (khớp PCI Device ID hoặc tên mẫu): kiến trúc, tiến trình, số nhân / TMU / ROP / xung / bus để N/A - KHÔNG suy đoán theo dải Device ID hay từ khóa tên. Bấm nút Google để tra thông số chính hãng.";
        // MatchTier 3, IsApproximate true and CountsKnown false mark the record as unmatched; only
        // the name and the two form-factor flags carry data.
        return new GpuSpecRecord()
        {
            CommercialName = commercial,
            IsLaptop = LaptopRegex.IsMatch(norm), IsWorkstation = WorkstationRegex.IsMatch(norm),
            IsApproximate = true, CountsKnown = false, MatchTier = 3,
            Origin = "not-in-database",
            Notes = notes,
        };
    }

    #endregion

    #region Hỗ trợ dòng

    /// <summary>
    /// Scans the table in order and returns the text of the first pattern that matches norm, so
    /// earlier entries take priority; no match, or an empty table, gives null.
    /// </summary>
    private static string? FindKnown(KnownText[] table, string norm)
    {
        foreach (var k in table) if (k.Pattern.IsMatch(norm)) return k.Text;
        return null;
    }
    #endregion
}
