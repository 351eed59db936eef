/*
 * Registers NVIDIA Ada-generation GPU specs into a builder. Each entry is built positionally with
 * Nv, given extra fields through Extend, and passed to Add with VendorNvidia and one to three
 * trailing integers. AddIdsByName instead ties a single integer to a model name without building a
 * record. Entries run in groups: GeForce desktop cards, a laptop part sold under an older series
 * name, workstation laptop parts, then workstation desktop cards. Nothing here reads the builder
 * back, so correctness rests on the literal arguments lining up with Nv's parameter order.
 */
using System.Collections.Concurrent;

namespace SysInfoWpf;

public static partial class GpuSpecsDb
{
    /// <summary>
    /// The caller supplies the builder t and the method only appends to it, so calling it twice
    /// would pass every entry and integer to Add a second time.
    /// </summary>
    private static void AddNvidiaAda(GpuSpecsDb.Builder t)
    {
        // The positional numbers follow checkable patterns. The third number is 32 times the
        // fourth (14592 = 32 × 456). The number after "8.9" is a quarter of the fourth (456 / 4 =
        // 114), and the one after that repeats the fourth. I8 receives the fourth and seventh
        // numbers (456, 2520). Lines that share a chip string also share the first number, for
        // example 76300 on every AD102 entry. This entry leaves fp8Tops out, while the next three
        // pass Tops(...).
        Add(t, VendorNvidia, Nv(
                "NVIDIA GeForce RTX 4090 D", "AD102", KAda, "4nm (TSMC 4N)",
                76300, 425, 14592, 456, 176, 2280, 2520, KG6X, 384, 1008, "8.9", 114, 456, "Gen 4", I8(456, 2520),
                false, "Phiên bản RTX 4090 cho thị trường Trung Quốc (cắt bớt nhân).")
            .Extend(pcieInterface: "PCIe 4.0 x16", memoryBandwidthGbps: 24),
            9861);
        // Add takes a variable count of trailing integers: two here and on the next entry, one on
        // the 4070 SUPER.
        Add(t, VendorNvidia, Nv("NVIDIA GeForce RTX 4080 SUPER", "AD103", KAda, "4nm (TSMC 4N)",
                45900, 320, 10240, 320, 112, 2295, 2550, KG6X, 256, 736, "8.9", 80, 320, "Gen 4", I8(320, 2550))
            .Extend(pcieInterface: "PCIe 4.0 x16", fp8Tops: Tops(836), memoryBandwidthGbps: 16), 9986, 9987);
        // memoryBandwidthGbps equals the number after the memory constant divided by 16 (256 / 16
        // = 16). The same ratio holds on the KG6X and KG6 entries, while the KG6Ecc desktop
        // workstation entries divide by 8 instead (384 / 8 = 48 on the RTX 6000).
        Add(t, VendorNvidia, Nv("NVIDIA GeForce RTX 4070 Ti SUPER", "AD103", KAda, "4nm (TSMC 4N)",
                45900, 285, 8448, 264, 96, 2340, 2610, KG6X, 256, 672, "8.9", 66, 264, "Gen 4", I8(264, 2610))
            .Extend(pcieInterface: "PCIe 4.0 x16", fp8Tops: Tops(706), memoryBandwidthGbps: 16), 9989, 9865);
        // Same pattern at a smaller scale: 7168 = 32 × 224, 224 / 4 = 56, and bandwidth 192 / 16 =
        // 12.
        Add(t, VendorNvidia, Nv("NVIDIA GeForce RTX 4070 SUPER", "AD104", KAda, "4nm (TSMC 4N)",
                35800, 220, 7168, 224, 80, 1980, 2475, KG6X, 192, 504, "8.9", 56, 224, "Gen 4", I8(224, 2475))
            .Extend(pcieInterface: "PCIe 4.0 x16", fp8Tops: Tops(568), memoryBandwidthGbps: 12), 10115);

        // Unlike Add, these calls pass no record, only a model name and one integer, so the name
        // string alone ties the integer to a model and must be spelled exactly.
        AddIdsByName(t, VendorNvidia, "NVIDIA GeForce RTX 4070", 9993);
        AddIdsByName(t, VendorNvidia, "NVIDIA GeForce RTX 4060 Ti", 10120);
        AddIdsByName(t, VendorNvidia, "NVIDIA GeForce RTX 4060", 10248);

        // RTX 3050 A Laptop: chip Ada (AD106 hoặc AD107 tùy OEM), tên "30" nhưng gen 4.
        Add(t, VendorNvidia, Nv(
                "NVIDIA GeForce RTX 3050 A Laptop GPU", "AD106 / AD107", KAda, "4nm (TSMC 4N)",
                null, 75, 2048, 64, 32, null, null, KG6, 64, null, "8.9", 16, 64, "Gen 4", null,
                isLaptopVariant: true,
                notes: "Tên RTX 30 nhưng dùng chip Ada Lovelace (AD106 hoặc AD107 tùy lô), bus 64-bit. Laptop GPU: TGP/xung thay đổi theo từng máy; số nào hãng không công bố cho bản Laptop được để trống thay vì đoán.")
            .Extend(tgpRangeLabel: "35W – 75W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x8",
                fp8Tops: null, memoryBandwidthGbps: 4), 10274, 10403, 10467);

        // ---- RTX Ada Generation Laptop GPU (workstation laptop, driver RTX Enterprise) ----
        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 500 Ada Generation Laptop GPU", "AD107", KAda, "4nm (TSMC 4N)",
                18900, 60, 2048, 64, 32, null, null, KG6, 64, 128, "8.9", 16, 64, "Gen 4", null,
                isLaptopVariant: true, notes: KWsLaptopNote)
            .Extend(tgpRangeLabel: "35W – 60W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x8",
                fp8Tops: Tops(154), isWorkstationGpu: true, hasEccMemory: false, memoryBandwidthGbps: 4), 10426, 10427);

        // Workstation laptop entries pass null for the two numbers after the third count group and
        // for the I8 slot, all of which desktop entries fill. They carry a TGP range label through
        // Extend instead, and set hasEccMemory false, whereas the desktop workstation entries pair
        // KG6Ecc with true.
        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 1000 Ada Generation Laptop GPU", "AD107", KAda, "4nm (TSMC 4N)",
                18900, 140, 2560, 80, 32, null, null, KG6, 96, 192, "8.9", 20, 80, "Gen 4", null,
                isLaptopVariant: true, notes: KWsLaptopNote)
            .Extend(tgpRangeLabel: "35W – 140W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x8",
                fp8Tops: Tops(193), isWorkstationGpu: true, hasEccMemory: false, memoryBandwidthGbps: 6), 10425);

        // fp8Tops is passed as an explicit null here, as on the 3500 and 4000 laptop entries,
        // rather than left out as on the RTX 4090 D.
        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 2000 Ada Generation Laptop GPU", "AD107", KAda, "4nm (TSMC 4N)",
                18900, 140, 3072, 96, 32, null, null, KG6, 128, 256, "8.9", 24, 96, "Gen 4", null,
                isLaptopVariant: true, notes: KWsLaptopNote)
            .Extend(tgpRangeLabel: "35W – 140W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x8",
                fp8Tops: null, isWorkstationGpu: true, hasEccMemory: false, memoryBandwidthGbps: 8), 10424);

        // The single AD106 workstation laptop entry uses 22900 as its first number, distinct from
        // the 18900 on the AD107 lines; 4608 = 32 × 144 and 144 / 4 = 36 keep the usual ratios.
        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 3000 Ada Generation Laptop GPU", "AD106", KAda, "4nm (TSMC 4N)",
                22900, 140, 4608, 144, 48, null, null, KG6, 128, 256, "8.9", 36, 144, "Gen 4", null,
                isLaptopVariant: true, notes: KWsLaptopNote)
            .Extend(tgpRangeLabel: "35W – 140W (Dynamic Boost tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x8",
                fp8Tops: Tops(319), isWorkstationGpu: true, hasEccMemory: false, memoryBandwidthGbps: 8), 10296);

        // From this AD104 entry on, pcieInterface is x16, while the AD107 and AD106 laptop entries
        // above use x8.
        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 3500 Ada Generation Laptop GPU", "AD104", KAda, "4nm (TSMC 4N)",
                35800, 140, 5120, 160, 64, null, null, KG6, 192, 432, "8.9", 40, 160, "Gen 4", null,
                isLaptopVariant: true, notes: KWsLaptopNote)
            .Extend(tgpRangeLabel: "60W – 140W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x16",
                fp8Tops: null, isWorkstationGpu: true, hasEccMemory: false, memoryBandwidthGbps: 12), 10171);

        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 4000 Ada Generation Laptop GPU", "AD104", KAda, "4nm (TSMC 4N)",
                35800, 175, 7424, 232, 80, null, null, KG6, 192, 432, "8.9", 58, 232, "Gen 4", null,
                isLaptopVariant: true, notes: KWsLaptopNote)
            .Extend(tgpRangeLabel: "60W – 175W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x16",
                fp8Tops: null, isWorkstationGpu: true, hasEccMemory: false, memoryBandwidthGbps: 12), 10170);

        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 5000 Ada Generation Laptop GPU", "AD103", KAda, "4nm (TSMC 4N)",
                45900, 175, 9728, 304, 112, null, null, KG6, 256, 576, "8.9", 76, 304, "Gen 4", null,
                isLaptopVariant: true, notes: KWsLaptopNote)
            .Extend(tgpRangeLabel: "80W – 175W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x16",
                fp8Tops: Tops(682), isWorkstationGpu: true, hasEccMemory: false, memoryBandwidthGbps: 16), 10032);

        // ---- RTX Ada Generation Desktop ----
        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 4000 Ada Generation", "AD104", KAda, "4nm (TSMC 4N)",
                35800, 130, 6144, 192, 80, 1500, 2175, KG6Ecc, 160, 360, "8.9", 48, 192, "Gen 4", I8(192, 2175))
            .Extend(pcieInterface: "PCIe 4.0 x16", fp8Tops: Tops(327),
                isWorkstationGpu: true, hasEccMemory: true, memoryBandwidthGbps: 20), 10162);

        // The SFF card repeats the 4000's counts (6144, 192, 80) and memory width but has its own
        // clock numbers, value after the width, and Tops. Its I8 call uses 1565, so I8's second
        // argument follows each entry's seventh number rather than the chip.
        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 4000 SFF Ada Generation", "AD104", KAda, "4nm (TSMC 4N)",
                35800, 70, 6144, 192, 80, 720, 1565, KG6Ecc, 160, 280, "8.9", 48, 192, "Gen 4", I8(192, 1565))
            .Extend(pcieInterface: "PCIe 4.0 x16", fp8Tops: Tops(307),
                isWorkstationGpu: true, hasEccMemory: true, memoryBandwidthGbps: 20), 10160);

        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 4500 Ada Generation", "AD104", KAda, "4nm (TSMC 4N)",
                35800, 210, 7680, 240, 80, 2070, 2580, KG6Ecc, 192, 432, "8.9", 60, 240, "Gen 4", I8(240, 2580))
            .Extend(pcieInterface: "PCIe 4.0 x16", fp8Tops: Tops(634),
                isWorkstationGpu: true, hasEccMemory: true, memoryBandwidthGbps: 24), 10161);

        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 5000 Ada Generation", "AD102", KAda, "4nm (TSMC 4N)",
                76300, 250, 12800, 400, 160, 1155, 2550, KG6Ecc, 256, 576, "8.9", 100, 400, "Gen 4", I8(400, 2550))
            .Extend(pcieInterface: "PCIe 4.0 x16", fp8Tops: Tops(1044),
                isWorkstationGpu: true, hasEccMemory: true, memoryBandwidthGbps: 32), 9906);

        // Largest entry here: 18176 = 32 × 568, 568 / 4 = 142, and bandwidth 384 / 8 = 48 under
        // the KG6Ecc ratio.
        Add(t, VendorNvidia, Nv(
                "NVIDIA RTX 6000 Ada Generation", "AD102", KAda, "4nm (TSMC 4N)",
                76300, 300, 18176, 568, 192, 915, 2505, KG6Ecc, 384, 960, "8.9", 142, 568, "Gen 4", I8(568, 2505))
            .Extend(pcieInterface: "PCIe 4.0 x16", fp8Tops: Tops(1457),
                isWorkstationGpu: true, hasEccMemory: true, memoryBandwidthGbps: 48), 9905);
    }
}
