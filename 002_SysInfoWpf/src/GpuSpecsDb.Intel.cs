/*
 * Fills the shared GPU spec table with Intel entries: one method, given a Builder, registers each
 * graphics part under VendorIntel together with the device IDs that map to it. Records come from
 * the helper factories Igpu, Arc, Xe2 and Family, or from one direct GpuSpecRecord initializer.
 * Many are refined by a chained Extend call before Add receives them. Other lines pass no record,
 * only a name string (or a name and a die string) plus IDs, through AddIdsByName and
 * AddIdsByNameDie.
 */
namespace SysInfoWpf;

/// <summary>
/// Cơ sở dữ liệu thông số GPU, tra theo PCI Vendor + Device ID.
/// Nhiều Device ID chung thông số được gom vào cùng một bản ghi.
/// </summary>
public static partial class GpuSpecsDb
{
    /// <summary>
    /// Device IDs are decimal integer literals placed after the record in each Add call. One record
    /// may take several IDs, which is how parts with the same specs share an entry. The Iris Xe MAX
    /// entry is the one record built with a direct initializer. Its Fp32Tflops comes from
    /// Tflops(768, 1650), the same values given to ShadersCount and BoostClockMhz beside it, so
    /// edit them together. Its 96 EUs are stored in CudaCores, with ShaderUnitLabel set to "EUs"
    /// and the note repeating the 96.
    /// </summary>
    private static void AddIntel(Builder t)
    {
        // ── iGPU Intel Ivy Bridge / Haswell / Broadwell / Skylake / Kaby Lake / Coffee Lake ──
        Add(t, VendorIntel, Igpu("Intel HD Graphics 4000", "Ivy Bridge GT2", "Gen7 (Ivy Bridge)", "22nm", 16, 2, 16, 650, 1150, false, SharedRamNote), 354, 358);
        // This entry and the Iris 540, Iris 550 and Iris Pro 580 entries below pass an inline note
        // instead of SharedRamNote. Each note starts with the same shared-RAM sentence used in the
        // other inline notes of this method and then adds the eDRAM size, so a wording change to
        // that sentence has to be copied into every such string.
        Add(t, VendorIntel, Igpu("Intel Iris Pro Graphics 5200", "Crystal Well GT3e", "Gen7.5 (Haswell)", "22nm", 40, 4, 20, 200, 1300, true,
            "iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng. Có 128 MB eDRAM."), 3362);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 5500", "Broadwell-U GT2", "Gen8 (Broadwell)", "14nm", 24, 3, 24, 300, 950, true, SharedRamNote), 5654);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 5300", "Broadwell-Y GT2", "Gen8 (Broadwell)", "14nm", 24, 3, 24, 100, 900, true, SharedRamNote), 5662);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 5600", "Broadwell-H GT2", "Gen8 (Broadwell)", "14nm", 24, 3, 24, 300, 1050, true, SharedRamNote), 5650);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 6000", "Broadwell-U GT3", "Gen8 (Broadwell)", "14nm", 48, 6, 48, 300, 1000, true, SharedRamNote), 5670);
        Add(t, VendorIntel, Igpu("Intel Iris Graphics 6100", "Broadwell-U GT3", "Gen8 (Broadwell)", "14nm", 48, 6, 48, 300, 1100, true, SharedRamNote), 5675);
        Add(t, VendorIntel, Igpu("Intel Iris Pro Graphics 6200", "Broadwell-H GT3e", "Gen8 (Broadwell)", "14nm", 48, 6, 48, 300, 1150, false, SharedRamNote), 5666);
        // HD 510 is the first record with several IDs (6402, 6406, 6411). Among the Gen9 and
        // Gen9.5 parts, the GT1 and GT1.5 entries (HD 500, 505, 610, UHD 610, 600, 605) pass null
        // in the two positions after the first count, while the GT2 and larger parts give numbers
        // there.
        Add(t, VendorIntel, Igpu("Intel HD Graphics 510", "Skylake GT1", "Gen9", "14nm", 12, null, null, 300, 950, false, SharedRamNote), 6402, 6406, 6411);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 515", "Skylake-Y GT2", "Gen9", "14nm", 24, 3, 24, 300, 1000, true, SharedRamNote), 6430);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 520", "Skylake-U GT2", "Gen9", "14nm", 24, 3, 24, 300, 1050, true, SharedRamNote), 6422, 6433);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 530", "Skylake-S / H GT2", "Gen9", "14nm", 24, 3, 24, 350, 1150, false, SharedRamNote), 6418, 6427);
        Add(t, VendorIntel, Igpu("Intel Iris Graphics 540", "Skylake-U GT3e", "Gen9", "14nm", 48, 6, 48, 300, 1050, true,
            "iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng. Có 64 MB eDRAM."), 6438);
        Add(t, VendorIntel, Igpu("Intel Iris Graphics 550", "Skylake-U GT3e", "Gen9", "14nm", 48, 6, 48, 300, 1100, true,
            "iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng. Có 64 MB eDRAM."), 6439);
        Add(t, VendorIntel, Igpu("Intel Iris Pro Graphics 580", "Skylake-H GT4e", "Gen9", "14nm", 72, 9, 72, 350, 1000, true,
            "iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng. Có 128 MB eDRAM."), 6459, 6450);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 500", "Apollo Lake GT1", "Gen9", "14nm", 12, null, null, 200, 700, true, SharedRamNote), 23173);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 505", "Apollo Lake GT1.5", "Gen9", "14nm", 18, null, null, 200, 750, true, SharedRamNote), 23172);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 610", "Kaby Lake GT1", "Gen9.5", "14nm+", 12, null, null, 300, 950, false, SharedRamNote), 22786, 22790, 22795);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 615", "Kaby Lake-Y GT2", "Gen9.5", "14nm+", 24, 3, 24, 300, 900, true, SharedRamNote), 22814);
        Add(t, VendorIntel, Igpu("Intel UHD Graphics 615", "Amber Lake-Y GT2", "Gen9.5", "14nm+", 24, 3, 24, 300, 1050, true, SharedRamNote), 22812);
        Add(t, VendorIntel, Igpu("Intel UHD Graphics 617", "Amber Lake-Y GT2", "Gen9.5", "14nm+", 24, 3, 24, 300, 1150, true, SharedRamNote), 34752, 34762);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 620", "Kaby Lake-U GT2", "Gen9.5", "14nm+", 24, 3, 24, 300, 1050, true, SharedRamNote), 22806, 22817);
        Add(t, VendorIntel, Igpu("Intel HD Graphics 630", "Kaby Lake-S / H GT2", "Gen9.5", "14nm+", 24, 3, 24, 350, 1100, false, SharedRamNote), 22802, 22811);
        Add(t, VendorIntel, Igpu("Intel Iris Plus Graphics 640", "Kaby Lake-U GT3e", "Gen9.5", "14nm+", 48, 6, 48, 300, 1000, true, SharedRamNote), 22822);
        Add(t, VendorIntel, Igpu("Intel Iris Plus Graphics 650", "Kaby Lake-U GT3e", "Gen9.5", "14nm+", 48, 6, 48, 300, 1100, true, SharedRamNote), 22823);
        // UHD 610 covers both Coffee Lake and Comet Lake with one record, which is why its die
        // string names both and six IDs point to it.
        Add(t, VendorIntel, Igpu("Intel UHD Graphics 610", "Coffee / Comet Lake GT1", "Gen9.5", "14nm++", 12, null, null, 350, 1050, false, SharedRamNote), 16016, 16019, 16028, 16033, 39844, 39848);
        Add(t, VendorIntel, Igpu("Intel Iris Plus Graphics 655", "Coffee Lake-U GT3e", "Gen9.5", "14nm++", 48, 6, 48, 300, 1200, true, SharedRamNote), 16037, 16040);
        Add(t, VendorIntel, Igpu("Intel Iris Plus Graphics 645", "Coffee Lake-U GT3", "Gen9.5", "14nm++", 48, 6, 48, 300, 1150, true, SharedRamNote), 16038);
        Add(t, VendorIntel, Igpu("Intel UHD Graphics 600", "Gemini Lake GT1", "Gen9.5", "14nm", 12, null, null, 200, 700, true, SharedRamNote), 12677);
        Add(t, VendorIntel, Igpu("Intel UHD Graphics 605", "Gemini Lake GT1.5", "Gen9.5", "14nm", 18, null, null, 200, 750, true, SharedRamNote), 12676);
        // No record is passed here, only the commercial name and the IDs. The string is the only
        // link to a set of specs, so renaming an entry means updating every such string.
        AddIdsByName(t, VendorIntel, "Intel UHD Graphics 620", 39745);
        // Unlike AddIdsByName, this call also passes a die string. The die is the only field that
        // separates same-named records, as with the two "Intel UHD Graphics 730" entries further
        // down.
        AddIdsByNameDie(t, VendorIntel, "Intel UHD Graphics 630", "Coffee Lake-H GT2", 39876);

        // ── Ice Lake-U: Iris Plus G7 / G4, UHD G1 (Gen11) ──
        Add(t, VendorIntel, Igpu("Intel Iris Plus Graphics G7", "Ice Lake-U GT2", "Gen11", "10nm", 64, 16, 32, 300, 1100, true, SharedRamNote),
            35409, 35410, 35411);
        // The three Ice Lake records share the die string, architecture and process. They differ
        // only in their first three numbers and boost clock, and each keeps its own ID list, so
        // moving an ID between them changes which model is reported.
        Add(t, VendorIntel, Igpu("Intel Iris Plus Graphics G4", "Ice Lake-U GT2", "Gen11", "10nm", 48, 12, 24, 300, 1050, true, SharedRamNote),
            35418, 35420);
        Add(t, VendorIntel, Igpu("Intel UHD Graphics G1", "Ice Lake-U GT1", "Gen11", "10nm", 32, 8, 16, 300, 1050, true, SharedRamNote),
            35414, 35416);
        // ── Jasper Lake: UHD Graphics tích hợp trong Pentium Silver / Celeron ──
        Add(t, VendorIntel, Igpu("Intel UHD Graphics (Jasper Lake)", "Jasper Lake", "Gen11", "10nm", null, null, null, 350, null, true,
            "Pentium / Celeron Jasper Lake: 16 - 32 EU tùy SKU, xung tối đa 750 - 900 MHz. iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng."),
            20053, 20065, 20081);
        // The Jasper Lake entry above and the Alder Lake-N entry further down pass null for the
        // counts and clocks that vary by SKU, and keep those ranges only in their note text. This
        // record repeats its EU count, 16, in both the name string and the first count. The 48 EU
        // record below does the same, so the name and the number must change together.
        Add(t, VendorIntel, Igpu("Intel UHD Graphics (Tiger Lake-H GT1, 16 EU)", "Tiger Lake-H GT1", "Xe-LP (Gen12.1)", "10nm SuperFin", 16, 8, 16, 350, 1450, true, SharedRamNote),
            39520, 39528, 39536);
        Add(t, VendorIntel, Igpu("Intel UHD Graphics (Tiger Lake, 48 EU)", "Tiger Lake-LP GT2", "Xe-LP (Gen12.1)", "10nm SuperFin", 48, 12, 24, 400, 1250, true, SharedRamNote),
            39544);
        // ── Rocket Lake-S (Gen12.1) / Alder Lake-S (Gen12.2): iGPU trên Core-S ──
        Add(t, VendorIntel, Igpu("Intel UHD Graphics 750", "Rocket Lake-S GT1", "Xe-LP (Gen12.1)", "14nm", 32, 8, 16, 350, 1300, false, SharedRamNote),
            19594);
        // "Intel UHD Graphics 730" is registered twice: here for Alder Lake-S (Gen12.2, Intel 7,
        // IDs 18050 and 18066), and two lines down for Rocket Lake-S (Gen12.1, 14nm, ID 19595).
        // The name alone does not tell them apart, which matters for any lookup by name only.
        Add(t, VendorIntel, Igpu("Intel UHD Graphics 730", "Alder Lake-S GT1", "Xe-LP (Gen12.2)", "Intel 7 (10nm ESF)", 24, 8, 12, 300, 1450, false, SharedRamNote),
            18050, 18066);
        Add(t, VendorIntel, Igpu("Intel UHD Graphics 730", "Rocket Lake-S GT1", "Xe-LP (Gen12.1)", "14nm", 24, 8, 12, 350, 1300, false, SharedRamNote),
            19595);
        Add(t, VendorIntel, Igpu("Intel UHD Graphics 710", "Alder Lake-S GT1", "Xe-LP (Gen12.2)", "Intel 7 (10nm ESF)", 16, 4, 8, 300, 1300, false, SharedRamNote),
            18067);
        // ── Alder Lake-S GT1 (UHD 770) & Raptor Lake GT1 (UHD 770/730/710, Iris Xe) ──
        AddIdsByName(t, VendorIntel, "Intel UHD Graphics 770", 18048, 18064, 18056, 42880);
        // Neither this name nor the UHD 770 name on the line above belongs to a record built in
        // this method. The specs these IDs receive therefore depend entirely on how AddIdsByName
        // resolves the string. The sixteen IDs here cover both Alder Lake and Raptor Lake, as the
        // name says.
        AddIdsByName(t, VendorIntel, "Intel UHD / Iris Xe Graphics (Alder Lake / Raptor Lake)", 18080, 18081, 18083, 18099, 18112, 18115, 17958, 17960, 17962, 17974, 17976, 17978, 42784, 42785, 42920, 42921);
        // ── Alder Lake-N: iGPU UHD cho Pentium Silver / Celeron / i3-N SKU ──
        Add(t, VendorIntel, Igpu("Intel UHD Graphics (Alder Lake-N)", "Alder Lake-N", "Xe-LP (Gen12.2)", "Intel 7 (10nm ESF)", null, null, null, null, null, true,
            "N100 / N200 / i3-N305: 24 - 32 EU tùy SKU, xung tối đa 750 - 1.250 MHz. iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng."),
            18128, 18129, 18130);

        // ── Intel Iris Xe MAX (Dedicated GPU cực hiếm cho laptop DG1) ──
        Add(t, VendorIntel, new GpuSpecRecord
        {
            CommercialName = "Intel Iris Xe MAX Graphics",
            Codename = "DG1", Architecture = "Xe-LP (Gen12.1)", ProcessNm = "10nm SuperFin",
            TdpWatts = 25,
            ShaderUnitName = "Shading Units", ShadersCount = 768, RopsCount = 24, TmusCount = 48,
            Fp32Tflops = Tflops(768, 1650), BaseClockMhz = 300, BoostClockMhz = 1650,
            MemoryType = "LPDDR4X", BusWidthBits = 128, BandwidthGbps = 68,
            CudaCores = 96, ShaderUnitLabel = "EUs", IsLaptop = true, TgpRange = "~25W",
            PcieInterface = "PCIe 4.0 x4", VramGb = 4,
            Notes = "Card rời đầu tiên của Intel (DG1, 96 EU) cho laptop mỏng nhẹ.",
        }, 18693, 18696, 18697);

        // ── Intel Arc Laptop (Alchemist GPU rời, ACM) ──
        Add(t, VendorIntel, Arc("Intel Arc A350M", "ACM-G11", 7200, 35, 6, 24, 48, 300, 1150, 64, 112, null, true)
            .Extend(tgpRange: "25W – 35W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x8", vramGb: 4), 22164);
        // A530M passes null in the third position and in the two positions where A350M gives 64
        // and 112, and it sets no vramGb. Its note says bus and bandwidth vary by SKU. The third
        // Arc argument follows the die string: ACM-G11 entries pass 7200, ACM-G10 entries pass
        // 21700 and ACM-G12 entries pass null.
        Add(t, VendorIntel, Arc("Intel Arc A530M", "ACM-G12", null, 65, 12, 48, 96, 300, 1300, null, null, null, true,
            "Bus / băng thông tùy SKU (4 - 8 GB).")
            .Extend(tgpRange: "65W – 95W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x8"), 22167);
        // A550M and A570M share the die and every count. They differ only in the value after the
        // die's number (80 against 95), the boost clock (900 against 1300), tgpRange and ID.
        Add(t, VendorIntel, Arc("Intel Arc A550M", "ACM-G10", 21700, 80, 16, 64, 128, 300, 900, 128, 224, null, true)
            .Extend(tgpRange: "60W – 80W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x16", vramGb: 8), 22162);
        Add(t, VendorIntel, Arc("Intel Arc A570M", "ACM-G10", 21700, 95, 16, 64, 128, 300, 1300, 128, 224, null, true)
            .Extend(tgpRange: "75W – 95W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x16", vramGb: 8), 22166);
        Add(t, VendorIntel, Arc("Intel Arc A770M", "ACM-G10", 21700, 150, 32, 128, 256, 300, 1650, 256, 512, null, true)
            .Extend(tgpRange: "120W – 150W (tùy thiết kế máy)", pcieInterface: "PCIe 4.0 x16", vramGb: 16), 22160);

        // ── Intel Arc Desktop (Alchemist, ACM) ──
        Add(t, VendorIntel, Arc("Intel Arc A580", "ACM-G10", 21700, 185, 24, 96, 192, 1700, 2000, 256, 512, null, false)
            .Extend(pcieInterface: "PCIe 4.0 x16", vramGb: 8), 22178, 22207);
        // The final Arc boolean is true for every entry under the laptop heading and false under
        // the desktop heading. The desktop entries also set no tgpRange. A310 gives 2000 for both
        // clock arguments.
        Add(t, VendorIntel, Arc("Intel Arc A310", "ACM-G11", 7200, 75, 6, 24, 48, 2000, 2000, 64, 124, null, false)
            .Extend(pcieInterface: "PCIe 4.0 x8", vramGb: 4), 22182, 22203);
        // A380, A750 and A370M get IDs by name only. No record with these names is built in this
        // method.
        AddIdsByName(t, VendorIntel, "Intel Arc A380", 22202);
        AddIdsByName(t, VendorIntel, "Intel Arc A750", 22206);
        AddIdsByName(t, VendorIntel, "Intel Arc A370M", 22204);
        // A350M was already built with ID 22164 in the laptop group. Here it gets a second ID,
        // 22205, through its name rather than by adding 22205 to that Add call.
        AddIdsByName(t, VendorIntel, "Intel Arc A350M", 22205);

        // ── Intel Arc Pro (Workstation Alchemist) ──
        Add(t, VendorIntel, Arc("Intel Arc Pro A30M", "ACM-G11", 7200, 50, 8, 32, 64, null, null, 64, null, null, true)
            .Extend("35W – 50W (tùy thiết kế máy)", null, null, false, true, vramGb: 4), 22192);
        // A40 and A50 share one device ID, so a single record covers both and the note says so. It
        // carries the A50's 75 rather than the A40's 50. The Pro entries use the positional Extend
        // form and pass true in the fifth position, as every Pro-named entry in this method does.
        Add(t, VendorIntel, Arc("Intel Arc Pro A40 / A50", "ACM-G11", 7200, 75, 8, 32, 64, null, null, 96, 192, null, false, "A40 (50W) và A50 (75W) dùng chung Device ID.")
            .Extend(null, null, null, false, true, vramGb: 6), 22193);
        Add(t, VendorIntel, Arc("Intel Arc Pro A60M", "ACM-G12", null, 95, 16, 64, 128, null, null, 128, null, null, true)
            .Extend("60W – 95W (tùy thiết kế máy)", null, null, false, true, vramGb: 8), 22194);
        Add(t, VendorIntel, Arc("Intel Arc Pro A60", "ACM-G12", null, 130, 16, 64, 128, null, null, 192, 384, null, false)
            .Extend(null, null, null, false, true, vramGb: 12), 22195);

        // ── Intel Arc B-series / Pro B-series (Battlemage BMG-G21, desktop) ──
        Add(t, VendorIntel, Xe2("Intel Arc B580 Graphics",
            "BMG-G21", "Xe2-HPG (Battlemage)", "5nm (TSMC N5)",
            19600, 190, 20, 80, 2670, KG6, 192, 456, 233,
            false, null)
            .Extend(pcieInterface: "PCIe 4.0 x8", aiTopsDesc: "Lên đến 233 AI TOPS (INT8, Intel công bố)", vramGb: 12, source: "Gen 2"), 57867);
        // The last numeric Xe2 argument, 233 for B580 and 203 here, is repeated in the aiTopsDesc
        // text, so changing one requires changing the other. B570 passes null where B580 passes
        // 80, and passes 160 and 380 where B580 passes 192 and 456.
        Add(t, VendorIntel, Xe2("Intel Arc B570 Graphics",
            "BMG-G21", "Xe2-HPG (Battlemage)", "5nm (TSMC N5)",
            19600, 150, 18, null, 2500, KG6, 160, 380, 203,
            false, null)
            .Extend(pcieInterface: "PCIe 4.0 x8", aiTopsDesc: "Lên đến 203 AI TOPS (INT8, Intel công bố)", vramGb: 10, source: "Gen 2"), 57868);
        // Pro B60 and B50 pass KG6Ecc instead of KG6, null for the AI TOPS value and no
        // aiTopsDesc. They use positional Extend with a PCIe 5.0 string and true in both the
        // fourth and fifth positions.
        Add(t, VendorIntel, Xe2("Intel Arc Pro B60 Graphics",
            "BMG-G21", "Xe2-HPG (Battlemage)", "5nm (TSMC N5)",
            19600, 200, 20, null, null, KG6Ecc, 192, 456, null,
            false, null)
            .Extend(null, "PCIe 5.0 x8", null, true, true, vramGb: 24, source: "Gen 2"), 57873);
        // B50 differs from B60 only in its 70, 16, 128 and 224 against 200, 20, 192 and 456, its
        // vramGb of 16 against 24, and its ID.
        Add(t, VendorIntel, Xe2("Intel Arc Pro B50 Graphics",
            "BMG-G21", "Xe2-HPG (Battlemage)", "5nm (TSMC N5)",
            19600, 70, 16, null, null, KG6Ecc, 128, 224, null,
            false, null)
            .Extend(null, "PCIe 5.0 x8", null, true, true, vramGb: 16, source: "Gen 2"), 57874);

        // ── Các Device ID Battlemage G21 khác ──
        Add(t, VendorIntel, Family("Intel Graphics (Battlemage G21)",
            "BMG-G21", "Xe2-HPG (Battlemage)", "5nm (TSMC N5)", "Shading Units", "Xe Cores", KG6, null, false, null)
            .Extend(source: "Gen 2"),
            57858, 57869, 57872, 57877, 57878);

        // ── Intel Arc Pro B65 / B70 (Battlemage G31) ──
        Add(t, VendorIntel, Family("Intel Arc Pro B65 / B70 (Battlemage G31)",
            "BMG-G31", "Xe2-HPG (Battlemage)", "5nm (TSMC N5)", "Shading Units", "Xe Cores",
            KG6Ecc, null, false, null)
            .Extend(null, null, null, true, true, source: "Gen 2"),
            57888, 57889, 57890, 57891);

        // ── Meteor Lake iGPU (Xe-LPG) ──
        Add(t, VendorIntel, Family("Intel Arc Graphics (Meteor Lake)",
            "Meteor Lake (GPU tile)", "Xe-LPG", "5nm (TSMC N5, GPU tile)", "Shading Units", "Xe Cores", KShared, null, true,
            "Core Ultra Series 1: 4 - 8 Xe-cores tùy SKU (bản 'Arc' cần RAM 2 kênh), xung tối đa 1.950 - 2.350 MHz. iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng.")
            .Extend(source: "Gen 1"), 32085);

        // ── Arrow Lake (Core Ultra 2 / "Intel Arc Graphics 130T / 140T", Xe-LPG+) ──
        Add(t, VendorIntel, Family("Intel Arc 130T / 140T GPU (Arrow Lake)",
            "Arrow Lake (GPU tile)", "Xe-LPG+", "5nm (TSMC N5P, GPU tile)", "Shading Units", "Xe Cores", KShared, null, true,
            "Core Ultra 200H: 7 - 8 Xe-cores có XMX. iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng.")
            .Extend(source: "Gen 1"), 32081);

        // ── Lunar Lake iGPU (Intel Ultra 200V "Arc 130V / 140V", Xe2-LPG) ──
        Add(t, VendorIntel, Family("Intel Arc 130V / 140V GPU (Lunar Lake)",
            "Lunar Lake", "Xe2-LPG", "3nm (TSMC N3B)", "Shading Units", "Xe Cores", "LPDDR5X (on-package, Shared)", null, true, null)
            .Extend(source: "Gen 2"), 25760);
        // The Lunar Lake family record just above holds the only Lunar Lake ID, 25760. It passes
        // its memory text as a literal in the position where Meteor Lake and Arrow Lake pass
        // KShared. This 140V record and the 130V record below reach Add with no IDs at all; the
        // uppercase string array is the only extra key they carry. Their AI TOPS value, 67 here,
        // is repeated in aiTopsDesc.
        Add(t, VendorIntel, Xe2("Intel Arc 140V GPU",
            "Lunar Lake", "Xe2-LPG", "3nm (TSMC N3B)",
            null, null, 8, null, 2050, "LPDDR5X (on-package, Shared)", null, null, 67,
            true,
            "Core Ultra 200V (Lunar Lake). iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng.",
            new[] { "ARC 140V" })
            .Extend(aiTopsDesc: "Lên đến 67 AI TOPS (INT8, Intel công bố)", source: "Gen 2"));
        // 130V mirrors 140V with 7 against 8, 1850 against 2050 MHz and 60 against 67 AI TOPS. The
        // last value is again repeated in aiTopsDesc.
        Add(t, VendorIntel, Xe2("Intel Arc 130V GPU",
            "Lunar Lake", "Xe2-LPG", "3nm (TSMC N3B)",
            null, null, 7, null, 1850, "LPDDR5X (on-package, Shared)", null, null, 60,
            true,
            "Core Ultra 200V (Lunar Lake). iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng.",
            new[] { "ARC 130V" })
            .Extend(aiTopsDesc: "Lên đến 60 AI TOPS (INT8, Intel công bố)", source: "Gen 2"));

        // ── Panther Lake (Core Ultra 3 / "Arc B390 / B370 GPU", Xe3) ──
        Add(t, VendorIntel, Family("Intel Arc B370 / B390 GPU (Panther Lake)",
            "Panther Lake (GPU tile)", "Xe3", "3nm (TSMC N3E, GPU tile)", "Shading Units", "Xe Cores", KShared, null, true,
            "Core Ultra Series 3 (Panther Lake): B390 12 Xe3-cores, B370 10 Xe3-cores. iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng.")
            .Extend(source: "Gen 3"), 45184, 45185, 45186, 45187);
        // The Pro Panther Lake record uses the same die, architecture and process as the consumer
        // record above. It has its own four IDs (45188 to 45191, following 45184 to 45187) and no
        // note. Like the other Pro entries it passes true in the fifth Extend position, but null
        // rather than false in the fourth. Across the Family and Xe2 records, source follows the
        // architecture: Xe-LPG and Xe-LPG+ pass "Gen 1", Xe2 passes "Gen 2" and Xe3 passes "Gen
        // 3".
        Add(t, VendorIntel, Family("Intel Arc Pro B370 / B390 GPU (Panther Lake)",
            "Panther Lake (GPU tile)", "Xe3", "3nm (TSMC N3E, GPU tile)", "Shading Units", "Xe Cores", KShared, null, true, null)
            .Extend(null, null, null, null, true, source: "Gen 3"), 45188, 45189, 45190, 45191);
    }
}
