/*
 * Registers AMD graphics entries into the Builder passed in. Each Add call pairs VendorAmd with
 * one of two kinds of record. A Family record covers a whole chip and carries a new[] array of
 * device IDs. An Amd record describes one product; it may be chained through Extend and followed
 * by zero, one or two bare uint IDs. Entries are grouped by chip, running from RDNA 4 back to GCN
 * 4, then professional cards, then integrated graphics. The method holds no state of its own. Its
 * only effects come through Add and AddIdsByName calls that receive t, so the order of calls here
 * is the order of insertion.
 */
namespace SysInfoWpf {
    public static partial class GpuSpecsDb {
        /// <summary>
        /// Amd takes nineteen positional arguments, and they follow fixed ratios across the data.
        /// The seventh is always 16 times the eighth: on the RX 9070 XT, 4096 = 16 × 256. On every
        /// RDNA 2 and later entry, the eighth is 4 times the fifteenth (256 = 4 × 64). The
        /// sixteenth is twice the fifteenth on RDNA 3, 3.5 and 4 (128 = 2 × 64), 0 on RDNA 2, and
        /// both are 0 on RDNA 1 and GCN 4. Where both the tenth and eleventh are given, the tenth
        /// is the smaller.
        /// </summary>
        private static void AddAmd(Builder t) {
            // ------------------------------------------------------------------
            // NAVI 48 (RX 9070)
            // ------------------------------------------------------------------
            Add(t, VendorAmd, Family("AMD Radeon RX 9070 Series (Navi 48)", "Navi 48", "RDNA 4", "4nm (TSMC N4P)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, "RX 9070 XT / 9070 / 9070 GRE."), new[] { 0x7550u });

            // RX 9070 XT
            Add(t, VendorAmd, Amd("AMD Radeon RX 9070 XT", "Navi 48", "RDNA 4", "4nm (TSMC N4P)",
                53900, 304, 4096, 256, 128, 2400, 2970, KG6, 256, 640, 64, 128, "AI Accelerator (RDNA 4)", false, null).Extend(
                null, "PCIe 5.0 x16", "Lên đến 1.557 AI TOPS (INT4 có sparsity, AMD công bố)", null, null, null, 16, "Gen 3"));
            // RX 9070
            Add(t, VendorAmd, Amd("AMD Radeon RX 9070", "Navi 48", "RDNA 4", "4nm (TSMC N4P)",
                53900, 220, 3584, 224, 128, 2070, 2520, KG6, 256, 640, 56, 112, "AI Accelerator (RDNA 4)", false, null).Extend(
                null, "PCIe 5.0 x16", "Lên đến 1.445 AI TOPS (INT4 có sparsity, AMD công bố)", null, null, null, 16, "Gen 3"));
            // RX 9070 GRE
            Add(t, VendorAmd, Amd("AMD Radeon RX 9070 GRE", "Navi 48", "RDNA 4", "4nm (TSMC N4P)",
                53900, 220, 3072, 192, 96, null, null, KG6, 192, 576, 48, 96, "AI Accelerator (RDNA 4)", false,
                "Bản GRE: xung tham chiếu chưa thống nhất giữa các nguồn nên để trống.").Extend(
                null, "PCIe 5.0 x16", null, null, null, null, 12, "Gen 3"));

            // Navi 44 (RX 9060)
            Add(t, VendorAmd, Family("AMD Radeon RX 9060 XT / 9050 (Navi 44)", "Navi 44", "RDNA 4", "4nm (TSMC N4P)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, null), new[] { 0x7590u });
            // The fourteenth argument is 322.3 here, while the other entries use whole numbers, so
            // that parameter accepts a fractional value. The seventh Extend argument is null,
            // where the Navi 48 cards give 16 or 12; the note says one core layout ships with two
            // memory sizes. Like the Navi 48 cards, this entry has no device ID of its own; 0x7590
            // sits only on the family record. The eighth Extend argument "Gen 3" appears only on
            // Navi 48 and Navi 44 entries.
            Add(t, VendorAmd, Amd("AMD Radeon RX 9060 XT", "Navi 44", "RDNA 4", "4nm (TSMC N4P)",
                29700, 160, 2048, 128, 64, 2530, 3130, KG6, 128, 322.3, 32, 64, "AI Accelerator (RDNA 4)", false,
                "Có bản 8GB và 16GB cùng cấu hình nhân.").Extend(
                null, "PCIe 5.0 x16", "Lên đến 821 AI TOPS (INT4 có sparsity, AMD công bố)", null, null, null, null, "Gen 3"));

            // ------------------------------------------------------------------
            // NAVI 31 (RX 7900) - Chiplet: GCD (5nm) + MCD (6nm)
            // ------------------------------------------------------------------
            Add(t, VendorAmd, Family("AMD Radeon RX 7900 Series (Navi 31)", "Navi 31", "RDNA 3", "5nm (TSMC N5, GCD) + 6nm (TSMC N6, MCD)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, "RX 7900 XTX / 7900 XT / 7900 GRE / 7900M."), new[] { 0x744Cu });

            // ------------------------------------------------------------------
            // NAVI 32 (RX 7800XT / 7700XT) - Chiplet: GCD (5nm) + MCD (6nm)
            // ------------------------------------------------------------------
            Add(t, VendorAmd, Family("AMD Radeon RX 7700 XT / 7800 XT (Navi 32)", "Navi 32", "RDNA 3", "5nm (TSMC N5, GCD) + 6nm (TSMC N6, MCD)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, null), new[] { 0x747Eu });

            // KWmma fills the seventeenth argument on every RDNA 3 and 3.5 entry. RDNA 4 entries
            // pass a literal string there, and RDNA 2 and older pass null. The fifth argument,
            // 28100, repeats on each Navi 32 entry, including the Pro W7700 further down. In the
            // same way, each chip keeps one fifth-argument value throughout the method. This card
            // has no ID; 0x747E is only on the family record above.
            Add(t, VendorAmd, Amd("AMD Radeon RX 7800 XT", "Navi 32", "RDNA 3", "5nm (TSMC N5, GCD) + 6nm (TSMC N6, MCD)",
                28100, 263, 3840, 240, 96, 1295, 2430, KG6, 256, 624, 60, 120, KWmma, false, null).Extend(
                null, "PCIe 4.0 x16", null, null, null, null, 16, null));
            // Traced from the fifteenth argument: 54 × 4 gives the eighth, 216, and 216 × 16 gives
            // the seventh, 3456. The sixteenth is 54 × 2 = 108. The thirteenth and the seventh
            // Extend argument (192 and 12) differ from the RX 7800 XT's 256 and 16.
            Add(t, VendorAmd, Amd("AMD Radeon RX 7700 XT", "Navi 32", "RDNA 3", "5nm (TSMC N5, GCD) + 6nm (TSMC N6, MCD)",
                28100, 245, 3456, 216, 96, 1700, 2544, KG6, 192, 432, 54, 108, KWmma, false, null).Extend(
                null, "PCIe 4.0 x16", null, null, null, null, 12, null));

            // ------------------------------------------------------------------
            // NAVI 33 (RX 7600 / 7700S / 7600S / 7400) - 6nm N6 Monolithic
            // ------------------------------------------------------------------
            Add(t, VendorAmd, Family("AMD Radeon RX 7600 Series (Navi 33)", "Navi 33", "RDNA 3", "6nm (TSMC N6)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false,
                "RX 7600 / 7600 XT / 7600M XT / 7600S / 7700S / PRO W7600."), new[] { 0x7480u });
            // This is a second Navi 33 family with its own ID, 0x7483. Its ninth Family argument
            // is true, unlike the family at 0x7480; true appears there otherwise only on the
            // integrated-graphics families.
            Add(t, VendorAmd, Family("AMD Radeon RX 7600M / 7600M XT (Navi 33)", "Navi 33", "RDNA 3", "6nm (TSMC N6)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, true, null), new[] { 0x7483u });
            // This is the third Navi 33 family record, with ID 0x7499 and the ninth argument
            // false. No Amd entry in the method names these models individually.
            Add(t, VendorAmd, Family("AMD Radeon RX 7400 / 7300 / PRO W7400 (Navi 33)", "Navi 33", "RDNA 3", "6nm (TSMC N6)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, null), new[] { 0x7499u });

            // ==============================================================
            // NAVI 21 (RX 6800 / 6900)
            // ==============================================================
            Add(t, VendorAmd, Family("AMD Radeon RX 6800 / 6800 XT / 6900 XT (Navi 21)", "Navi 21", "RDNA 2", "7nm (TSMC N7)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, null), new[] { 0x73BFu });
            // From here on, a single trailing uint after the spec gives a product its own device
            // ID, here 0x73A5, separate from the family's 0x73BF. Every RDNA 2 entry passes 0 as
            // the sixteenth argument and null as the seventeenth.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6950 XT", "Navi 21", "RDNA 2", "7nm (TSMC N7)",
                26800, 335, 5120, 320, 128, 1925, 2310, KG6, 256, 576, 80, 0,
                null, false, null).Extend(null, "PCIe 4.0 x16", null, null, null, null, 16, null), 0x73A5u);

            // This entry differs from the RX 6800 XT below only in the seventh, eighth and
            // fifteenth arguments and in carrying the ID 0x73AF.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6900 XT", "Navi 21", "RDNA 2", "7nm (TSMC N7)",
                26800, 300, 5120, 320, 128, 1825, 2250, KG6, 256, 512, 80, 0,
                null, false, null).Extend(null, "PCIe 4.0 x16", null, null, null, null, 16, null), 0x73AFu);

            // This entry has no trailing ID. With 72 compute groups in the fifteenth argument, 72
            // × 4 = 288 and 288 × 16 = 4608.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6800 XT", "Navi 21", "RDNA 2", "7nm (TSMC N7)",
                26800, 300, 4608, 288, 128, 1825, 2250, KG6, 256, 512, 72, 0,
                null, false, null).Extend(null, "PCIe 4.0 x16", null, null, null, null, 16, null));

            // The fifteenth argument is 60, which gives 240 and then 3840. The ninth is 96 here,
            // against 128 on the other Navi 21 desktop entries.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6800", "Navi 21", "RDNA 2", "7nm (TSMC N7)",
                26800, 250, 3840, 240, 96, 1700, 2105, KG6, 256, 512, 60, 0,
                null, false, null).Extend(null, "PCIe 4.0 x16", null, null, null, null, 16, null));

            // ==============================================================
            // NAVI 22 (RX 6700)
            // ==============================================================
            Add(t, VendorAmd, Family("AMD Radeon RX 6700 / 6700 XT / 6750 XT / 6800M / 6850M XT (Navi 22)", "Navi 22", "RDNA 2", "7nm (TSMC N7)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, null), new[] { 0x73DFu });
            // This card and the RX 6750 XT below share every count. They differ only in the sixth,
            // tenth, eleventh and fourteenth arguments.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6700 XT", "Navi 22", "RDNA 2", "7nm (TSMC N7)",
                17200, 230, 2560, 160, 64, 2321, 2581, KG6, 192, 384, 40, 0,
                null, false, null).Extend(null, "PCIe 4.0 x16", null, null, null, null, 12, null));

            // This entry shares the seventh Extend argument (12) and the bus string with the RX
            // 6700 XT, and neither has a trailing ID.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6750 XT", "Navi 22", "RDNA 2", "7nm (TSMC N7)",
                17200, 250, 2560, 160, 64, 2495, 2600, KG6, 192, 432, 40, 0,
                null, false, null).Extend(null, "PCIe 4.0 x16", null, null, null, null, 12, null));

            // This mobile entry sets the eighteenth argument true and passes KMobileNote as its
            // note. The first Extend argument is then a power text instead of null. The sixth
            // argument, 145, matches the figure at the start of that text.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6800M", "Navi 22", "RDNA 2", "7nm (TSMC N7)",
                17200, 145, 2560, 160, 64, 2300, 2390, KG6, 192, 384, 40, 0,
                null, true, KMobileNote).Extend("145W+ (tùy thiết kế máy)", "PCIe 4.0 x16",
                null, null, null, null, 12, null));

            // ------------------------------------------------------------------
            // NAVI 23 (RX 6600 / 6650 XT / 6700S / 6800S)
            // ------------------------------------------------------------------
            Add(t, VendorAmd, Family("AMD Radeon RX 6600 / 6600 XT / 6600M (Navi 23)", "Navi 23", "RDNA 2", "7nm (TSMC N7)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, null), new[] { 0x73FFu });
            // This is a second Navi 23 family with ID 0x73EF. Together with 0x73FF above, it lets
            // two device IDs resolve to separate Navi 23 family records.
            Add(t, VendorAmd, Family("AMD Radeon RX 6650 XT / 6700S / 6800S (Navi 23)", "Navi 23", "RDNA 2", "7nm (TSMC N7)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, null), new[] { 0x73EFu });

            // The bus string narrows to x8 here, and the seventh Extend argument is 8. The fifth
            // argument, 11060, is shared with the Pro W6600 further down.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6650 XT", "Navi 23", "RDNA 2", "7nm (TSMC N7)",
                11060, 176, 2048, 128, 64, 2055, 2635, KG6, 128, 280, 32, 0,
                null, false, null).Extend(null, "PCIe 4.0 x8", null, null, null, null, 8, null));

            // ------------------------------------------------------------------
            // NAVI 24 (RX 6400 / 6500 XT / 6500M)
            // ------------------------------------------------------------------
            Add(t, VendorAmd, Family("AMD Radeon RX 6400 / 6500 XT / 6500M (Navi 24)", "Navi 24", "RDNA 2", "6nm (TSMC N6)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, null), new[] { 0x743Fu });

            // The nineteenth argument carries a Navi 24 note. The bus is x4, and all Extend
            // arguments after the bus are null, including the seventh.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6500 XT", "Navi 24", "RDNA 2", "6nm (TSMC N6)",
                5400, 107, 1024, 64, 32, 2310, 2815, KG6, 64, 144, 16, 0,
                null, false, "Navi 24 không có bộ mã hóa video phần cứng.").Extend(null, "PCIe 4.0 x4", null, null, null, null, null, null));
            // This entry repeats the RX 6500 XT note but gives 4 as the seventh Extend argument.
            // The sixth argument, 53, is the smallest among the desktop cards.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6400", "Navi 24", "RDNA 2", "6nm (TSMC N6)",
                5400, 53, 768, 48, 32, 1923, 2321, KG6, 64, 128, 12, 0,
                null, false, "Navi 24 không có bộ mã hóa video phần cứng.").Extend(null, "PCIe 4.0 x4", null, null, null, null, 4, null));
            // Both the tenth and fourteenth arguments are null, so Amd accepts null for those
            // numeric parameters. As on the RX 6800M, the mobile flag is true, KMobileNote is
            // used, and the first Extend argument is a power range.
            Add(t, VendorAmd, Amd("AMD Radeon RX 6500M", "Navi 24", "RDNA 2", "6nm (TSMC N6)",
                5400, 50, 1024, 64, 32, null, null, KG6, 64, null, 16, 0,
                null, true, KMobileNote).Extend("35W – 50W (tùy thiết kế máy)", "PCIe 4.0 x4",
                null, null, null, null, null, null));

            // ==============================================================
            // NAVI 10 (RX 5700)
            // ==============================================================
            Add(t, VendorAmd, Family("AMD Radeon RX 5600 XT / 5700 / 5700 XT (Navi 10)", "Navi 10", "RDNA 1", "7nm (TSMC N7)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, null), new[] { 0x731Fu });
            // Every Navi 10 and Navi 14 entry passes 0 for both the fifteenth and sixteenth
            // arguments and null for the seventeenth. The 16× ratio still holds: 2560 = 16 × 160.
            Add(t, VendorAmd, Amd("AMD Radeon RX 5700 XT", "Navi 10", "RDNA 1", "7nm (TSMC N7)",
                10300, 225, 2560, 160, 64, 1605, 1905, KG6, 256, 448, 0, 0, null, false, null).Extend(
                null, "PCIe 4.0 x16", null, null, null, null, 8, null));
            // This entry differs from the RX 5700 XT in the sixth, seventh, eighth, tenth and
            // eleventh arguments. It keeps the same bus, memory width and seventh Extend value
            // (8).
            Add(t, VendorAmd, Amd("AMD Radeon RX 5700", "Navi 10", "RDNA 1", "7nm (TSMC N7)",
                10300, 180, 2304, 144, 64, 1465, 1725, KG6, 256, 448, 0, 0, null, false, null).Extend(
                null, "PCIe 4.0 x16", null, null, null, null, 8, null));
            // The thirteenth and fourteenth arguments drop to 192 and 288, and the seventh Extend
            // argument to 6. The counts match the RX 5700.
            Add(t, VendorAmd, Amd("AMD Radeon RX 5600 XT", "Navi 10", "RDNA 1", "7nm (TSMC N7)",
                10300, 150, 2304, 144, 64, 1130, 1560, KG6, 192, 288, 0, 0, null, false, null).Extend(
                null, "PCIe 4.0 x16", null, null, null, null, 6, null));
            // The mobile flag is true and KMobileNote is used, but here the first Extend argument
            // stays null. This differs from the RDNA 2 mobile entries, which give a power text.
            Add(t, VendorAmd, Amd("AMD Radeon RX 5600M", "Navi 10", "RDNA 1", "7nm (TSMC N7)",
                10300, 150, 2304, 144, 64, 1035, 1265, KG6, 192, 288, 0, 0, null, true, KMobileNote).Extend(
                null, "PCIe 4.0 x16", null, null, null, null, 6, null));

            // ==============================================================
            // NAVI 14 (RX 5500)
            // ==============================================================
            Add(t, VendorAmd, Family("AMD Radeon RX 5500 / 5500 XT / 5500M / Pro 5300M (Navi 14)", "Navi 14", "RDNA 1", "7nm (TSMC N7)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KG6, null, false, null), new[] { 0x7340u });
            // The seventh Extend argument is null here. The RX 5500M below gives 4.
            Add(t, VendorAmd, Amd("AMD Radeon RX 5500 XT", "Navi 14", "RDNA 1", "7nm (TSMC N7)",
                6400, 130, 1408, 88, 32, 1607, 1845, KG6, 128, 224, 0, 0, null, false, null).Extend(
                null, "PCIe 4.0 x8", null, null, null, null, null, null));
            // Same counts as the RX 5500 XT, 1408 = 16 × 88. The mobile flag is true and the bus
            // stays at x8.
            Add(t, VendorAmd, Amd("AMD Radeon RX 5500M", "Navi 14", "RDNA 1", "7nm (TSMC N7)",
                6400, 85, 1408, 88, 32, 1327, 1645, KG6, 128, 192, 0, 0, null, true, KMobileNote).Extend(
                null, "PCIe 4.0 x8", null, null, null, null, 4, null));

            // ------------------------------------------------------------------
            // POLARIS (RX 400 Series / 500 Series)
            // ------------------------------------------------------------------
            Add(t, VendorAmd, Family("AMD Radeon RX 470 / 480 / 570 / 580 / 590 (Polaris)", "Polaris 10 / 20 / 30", "GCN 4 (Polaris)",
                "14nm (GlobalFoundries 14LPP)", "Stream Processors (SPs) / Compute Units", "Stream Processors", KG5, null, false, null), new[] { 0x67DFu });
            // Polaris entries use KG5 as the memory argument instead of KG6 and list a PCIe 3.0
            // bus. Their fifth argument is 5700 across Polaris 10, 20 and 30.
            Add(t, VendorAmd, Amd("AMD Radeon RX 580", "Polaris 20", "GCN 4 (Polaris)", "14nm (GlobalFoundries 14LPP)",
                5700, 185, 2304, 144, 32, 1257, 1340, KG5, 256, 256, 0, 0, null, false, null).Extend(
                null, "PCIe 3.0 x16", null, null, null, null, null, null));
            // This entry is the same as the RX 580 except for the sixth, seventh, eighth, tenth,
            // eleventh and fourteenth arguments: 2048 = 16 × 128.
            Add(t, VendorAmd, Amd("AMD Radeon RX 570", "Polaris 20", "GCN 4 (Polaris)", "14nm (GlobalFoundries 14LPP)",
                5700, 150, 2048, 128, 32, 1168, 1244, KG5, 256, 224, 0, 0, null, false, null).Extend(
                null, "PCIe 3.0 x16", null, null, null, null, null, null));
            // The process string "12nm" differs from the family record's "14nm". Each Amd entry
            // spells out its own chip, architecture and process rather than taking them from a
            // family.
            Add(t, VendorAmd, Amd("AMD Radeon RX 590", "Polaris 30", "GCN 4 (Polaris)", "12nm (GlobalFoundries 12LP)",
                5700, 175, 2304, 144, 32, 1469, 1545, KG5, 256, 256, 0, 0, null, false, null).Extend(
                null, "PCIe 3.0 x16", null, null, null, null, 8, null));
            // Same counts as the RX 580, 2304 = 16 × 144. Only the sixth, tenth and eleventh
            // arguments are lower.
            Add(t, VendorAmd, Amd("AMD Radeon RX 480", "Polaris 10", "GCN 4 (Polaris)", "14nm (GlobalFoundries 14LPP)",
                5700, 150, 2304, 144, 32, 1120, 1266, KG5, 256, 256, 0, 0, null, false, null).Extend(
                null, "PCIe 3.0 x16", null, null, null, null, null, null));
            // The tenth argument, 926, is the only three-digit value among the desktop entries
            // with known clocks. The fourteenth is 211.
            Add(t, VendorAmd, Amd("AMD Radeon RX 470", "Polaris 10", "GCN 4 (Polaris)", "14nm (GlobalFoundries 14LPP)",
                5700, 120, 2048, 128, 32, 926, 1206, KG5, 256, 211, 0, 0, null, false, null).Extend(
                null, "PCIe 3.0 x16", null, null, null, null, null, null));
            // This entry carries its own ID, 0x6FDF, and leaves the tenth argument null. Its
            // counts equal the RX 570's: 2048 and 128.
            Add(t, VendorAmd, Amd("AMD Radeon RX 580 2048SP", "Polaris 20", "GCN 4 (Polaris)", "14nm (GlobalFoundries 14LPP)",
                5700, 150, 2048, 128, 32, null, 1284, KG5, 256, 224, 0, 0, null, false, null).Extend(
                null, "PCIe 3.0 x16", null, null, null, null, null, null), 0x6FDFu);
            // This Polaris 11 family has ID 0x67EF. The RX 460 entry below names the same chip
            // string.
            Add(t, VendorAmd, Family("AMD Radeon RX 460 / 560D / Pro 450-560X (Polaris 11)", "Polaris 11", "GCN 4 (Polaris)",
                "14nm (GlobalFoundries 14LPP)", "Stream Processors (SPs) / Compute Units", "Stream Processors", KG5, null, false, null), new[] { 0x67EFu });
            // This Polaris 21 family has ID 0x67FF. The RX 560 entry below names "Polaris 21".
            Add(t, VendorAmd, Family("AMD Radeon RX 550 640SP / RX 560 / 560X (Polaris 21)", "Polaris 21", "GCN 4 (Polaris)",
                "14nm (GlobalFoundries 14LPP)", "Stream Processors (SPs) / Compute Units", "Stream Processors", KG5, null, false, null), new[] { 0x67FFu });
            // The fifth argument falls to 3000, shared with the RX 460. The ninth is 16 and the
            // bus narrows to PCIe 3.0 x8.
            Add(t, VendorAmd, Amd("AMD Radeon RX 560", "Polaris 21", "GCN 4 (Polaris)", "14nm (GlobalFoundries 14LPP)",
                3000, 80, 1024, 64, 16, 1175, 1275, KG5, 128, 112, 0, 0, null, false, null).Extend(
                null, "PCIe 3.0 x8", null, null, null, null, null, null));
            // Traced from the eighth argument: 56 × 16 = 896 for the seventh.
            Add(t, VendorAmd, Amd("AMD Radeon RX 460", "Polaris 11", "GCN 4 (Polaris)", "14nm (GlobalFoundries 14LPP)",
                3000, 75, 896, 56, 16, 1090, 1200, KG5, 128, 112, 0, 0, null, false, null).Extend(
                null, "PCIe 3.0 x8", null, null, null, null, null, null));
            // This Polaris 12 family has ID 0x699F. It covers the RX 550 defined right after it.
            Add(t, VendorAmd, Family("AMD Radeon 540 / 550 / RX 550 (Polaris 12 - Lexa)", "Polaris 12", "GCN 4 (Polaris)",
                "14nm (GlobalFoundries 14LPP)", "Stream Processors (SPs) / Compute Units", "Stream Processors", KG5, null, false, null), new[] { 0x699Fu });
            // The smallest Polaris entry: 32 × 16 = 512. The fifth argument is 2200.
            Add(t, VendorAmd, Amd("AMD Radeon RX 550", "Polaris 12", "GCN 4 (Polaris)", "14nm (GlobalFoundries 14LPP)",
                2200, 50, 512, 32, 16, 1100, 1183, KG5, 128, 112, 0, 0, null, false, null).Extend(
                null, "PCIe 3.0 x8", null, null, null, null, null, null));

            // ------------------------------------------------------------------
            // RADEON PRO (PROFESSIONAL GRAPHICS)
            // ------------------------------------------------------------------
            Add(t, VendorAmd, Amd("AMD Radeon Pro W7900", "Navi 31", "RDNA 3", "5nm (TSMC N5, GCD) + 6nm (TSMC N6, MCD)",
                57700, 295, 6144, 384, 192, 1855, 2495, KG6Ecc, 384, 864, 96, 192,
                KWmma, false, null).Extend(null, "PCIe 4.0 x16", null, true, true, null, 48, null), 0x7448u, 0x744Au);
            // KG6Ecc as the memory argument always comes with a true fourth Extend argument. In
            // this method that pairing occurs on exactly four entries: W7900, W7800, W7700 and
            // W6800. Other Pro entries pass KG6 and false. The fifth Extend argument is true on
            // every Pro entry and null on consumer ones. Two trailing IDs follow the spec.
            Add(t, VendorAmd, Amd("AMD Radeon Pro W7800", "Navi 31", "RDNA 3", "5nm (TSMC N5, GCD) + 6nm (TSMC N6, MCD)",
                57700, 260, 4480, 280, 128, 1855, 2499, KG6Ecc, 256, 576, 70, 140,
                KWmma, false, null).Extend(null, "PCIe 4.0 x16", null, true, true, null, 32, null), 0x745Eu, 0x7449u);

            // Navi 32 (Pro W7700)
            Add(t, VendorAmd, Amd("AMD Radeon Pro W7700", "Navi 32", "RDNA 3", "5nm (TSMC N5, GCD) + 6nm (TSMC N6, MCD)",
                28100, 190, 3072, 192, 96, 1900, 2600, KG6Ecc, 256, 576, 48, 96,
                KWmma, false, null).Extend(null, "PCIe 4.0 x16", null, true, true, null, 16, null), 0x7470u);

            // Navi 33 (Pro W7600 / W7500)
            Add(t, VendorAmd, Amd("AMD Radeon Pro W7600", "Navi 33", "RDNA 3", "6nm (TSMC N6)",
                13300, 130, 2048, 128, 64, null, 2440, KG6, 128, 288, 32, 64,
                KWmma, false, null).Extend(null, "PCIe 4.0 x8", null, false, true, null, 8, null));
            // Both the tenth and eleventh arguments are null. Unlike the W7600 above, which has no
            // ID, this entry carries 0x7489.
            Add(t, VendorAmd, Amd("AMD Radeon Pro W7500", "Navi 33", "RDNA 3", "6nm (TSMC N6)",
                13300, 70, 1792, 112, 64, null, null, KG6, 128, 172, 28, 56,
                KWmma, false, null).Extend(null, "PCIe 4.0 x8", null, false, true, null, 8, null), 0x7489u);

            // Navi 21 Pro / Navi 23 Pro / Navi 24 Pro
            Add(t, VendorAmd, Amd("AMD Radeon Pro W6800", "Navi 21", "RDNA 2", "7nm (TSMC N7)",
                26800, 250, 3840, 240, 96, 2075, 2320, KG6Ecc, 256, 512, 60, 0, null, false, null).Extend(
                null, "PCIe 4.0 x16", null, true, true, null, 32, null), 0x73A3u);
            // The fifteenth argument, 28, gives 112 and then 1792, the same counts as the W7500.
            // The ID is 0x73E3.
            Add(t, VendorAmd, Amd("AMD Radeon Pro W6600", "Navi 23", "RDNA 2", "7nm (TSMC N7)",
                11060, 100, 1792, 112, 64, 2331, 2903, KG6, 128, 224, 28, 0,
                null, false, null).Extend(null, "PCIe 4.0 x8", null, false, true, null, 8, null), 0x73E3u);
            // The counts match the RX 6400 (768, 48, 12), but the tenth and eleventh arguments
            // differ. The ID 0x7422 is separate from the Navi 24 family's 0x743F.
            Add(t, VendorAmd, Amd("AMD Radeon Pro W6400", "Navi 24", "RDNA 2", "6nm (TSMC N6)",
                5400, 50, 768, 48, 32, 2039, 2331, KG6, 64, 128, 12, 0,
                null, false, null).Extend(null, "PCIe 4.0 x4", null, false, true, null, 4, null), 0x7422u);
            // This entry keeps the Navi 10 zeros in the fifteenth and sixteenth arguments. It
            // leaves the tenth null and gives only the eleventh.
            Add(t, VendorAmd, Amd("AMD Radeon Pro W5700", "Navi 10", "RDNA 1", "7nm (TSMC N7)",
                10300, 205, 2304, 144, 64, null, 1930, KG6, 256, 448, 0, 0,
                null, false, null).Extend(null, "PCIe 4.0 x16", null, false, true, null, 8, null), 0x7312u);
            // This Navi 14 Pro entry passes 0 and 0 in the fifteenth and sixteenth arguments and
            // has the ID 0x7341. The family record above uses 0x7340.
            Add(t, VendorAmd, Amd("AMD Radeon Pro W5500", "Navi 14", "RDNA 1", "7nm (TSMC N7)",
                6400, 125, 1408, 88, 32, null, 1743, KG6, 128, 224, 0, 0,
                null, false, null).Extend(null, "PCIe 4.0 x8", null, false, true, null, 8, null), 0x7341u);

            // ------------------------------------------------------------------
            // INTEGRATED GRAPHICS PROCESSORS (APUs) - RDNA 3.5 / RDNA 3 / RDNA 2
            // ------------------------------------------------------------------

            // AMD Radeon 740M (Phoenix 2 APU)
            Add(t, VendorAmd, Amd("AMD Radeon 740M", "Phoenix2 / Hawk Point2", "RDNA 3", "4nm (TSMC N4)", null, null,
                256, 16, 8, null, 2500, KShared, null, null, 4, 8, KWmma, true,
                "iGPU dùng chung RAM hệ thống (DDR5 / LPDDR5 / LPDDR5X); xung tối đa tùy SKU Ryzen."), 0x15C8u, 0x1901u);
            // AMD Radeon 780M (Phoenix 1 APU)
            AddIdsByName(t, VendorAmd, "AMD Radeon 780M", 0x1900u);
            // AMD Radeon 660M (Rembrandt APU)
            Add(t, VendorAmd, Amd("AMD Radeon 660M", "Rembrandt", "RDNA 2", "6nm (TSMC N6)", null, null, 384, 24, 8, null,
                1900, KShared, null, null, 6, 0, null, true,
                "iGPU dùng chung RAM hệ thống (DDR5 / LPDDR5 / LPDDR5X); xung tối đa tùy SKU Ryzen."));
            // Radeon 610M / 2 CU (Raphael/Granite Ridge IGP)
            Add(t, VendorAmd, Amd("AMD Radeon 610M", "Raphael / Granite Ridge (I/O die)", "RDNA 2",
                "6nm (TSMC N6)", null, null, 128, 8, 4, null, 2200, KShared, null, null, 2, 0, null, false,
                "iGPU 2 CU tích hợp trong I/O die của Ryzen 7000 / 9000 để bàn - đủ xuất hình, không dành cho game."), 0x164Eu, 0x13C0u);
            // AMD Radeon 610M (Mendocino)
            Add(t, VendorAmd, Amd("AMD Radeon 610M (Mendocino)", "Mendocino", "RDNA 2", "6nm (TSMC N6)", null, null, 128, 8,
                4, null, 1900, KShared, null, null, 2, 0, null, true,
                "iGPU dùng chung RAM hệ thống (DDR5 / LPDDR5 / LPDDR5X); xung tối đa tùy SKU Ryzen."), 0x1506u);
            // AMD Radeon 880M / 890M (Strix Point)
            Add(t, VendorAmd, Family("AMD Radeon 880M / 890M (Strix Point)", "Strix Point", "RDNA 3.5", "4nm (TSMC N4P)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KShared, null, true,
                "iGPU dùng chung RAM hệ thống (DDR5 / LPDDR5 / LPDDR5X); xung tối đa tùy SKU Ryzen."), new[] { 0x150Eu });

            // Radeon 840M / 860M (Krackan Point)
            Add(t, VendorAmd, Family("AMD Radeon 840M / 860M (Krackan Point)", "Krackan Point", "RDNA 3.5", "4nm (TSMC N4P)",
                "Stream Processors (SPs) / Compute Units", "Stream Processors", KShared, null, true,
                "iGPU dùng chung RAM hệ thống (DDR5 / LPDDR5 / LPDDR5X); xung tối đa tùy SKU Ryzen."), new[] { 0x1902u });
            // AMD Radeon 860M (Krackan Point APU)
            Add(t, VendorAmd, Amd("AMD Radeon 860M", "Krackan Point", "RDNA 3.5", "4nm (TSMC N4P)", null, null, 512, 32,
                null, null, 3000, KShared, null, null, 8, 16, KWmma, true,
                "iGPU dùng chung RAM hệ thống (DDR5 / LPDDR5 / LPDDR5X); xung tối đa tùy SKU Ryzen."));
            // AMD Radeon 840M (Krackan Point APU)
            Add(t, VendorAmd, Amd("AMD Radeon 840M", "Krackan Point", "RDNA 3.5", "4nm (TSMC N4P)", null, null, 256, 16,
                null, null, 2900, KShared, null, null, 4, 8, KWmma, true,
                "iGPU dùng chung RAM hệ thống (DDR5 / LPDDR5 / LPDDR5X); xung tối đa tùy SKU Ryzen."));

            // Radeon 8040S / 8050S / 8060S (Strix Halo)
            Add(t, VendorAmd, Family("AMD Radeon 8040S / 8050S / 8060S (Strix Halo)", "Strix Halo", "RDNA 3.5",
                "4nm (TSMC N4P)", "Stream Processors (SPs) / Compute Units", "Stream Processors", "LPDDR5X (Shared, 256-bit)", null, true,
                "iGPU dùng chung RAM hệ thống (DDR5 / LPDDR5 / LPDDR5X); xung tối đa tùy SKU Ryzen."), new[] { 0x1586u });

            // The integrated entries pass the Amd result straight to Add without calling Extend.
            // Their fifth, sixth, ninth, tenth, thirteenth and fourteenth arguments are null, and
            // the memory argument is KShared. Traced: 32 × 4 = 128, and 128 × 16 = 2048. This
            // entry has no ID; 0x1586 is on the Strix Halo family record.
            Add(t, VendorAmd, Amd("AMD Radeon 8050S", "Strix Halo", "RDNA 3.5", "4nm (TSMC N4P)", null, null, 2048, 128,
                null, null, 2800, KShared, null, null, 32, 64, KWmma, true,
                "iGPU 32 CU (Ryzen AI Max 385 / 390), dùng chung LPDDR5X 256-bit của hệ thống."));

            // Half of the 8050S counts: 16 gives 64, then 1024, and the sixteenth is 32. The
            // eleventh argument, 2900, is higher than the 8050S's 2800.
            Add(t, VendorAmd, Amd("AMD Radeon 8040S", "Strix Halo", "RDNA 3.5", "4nm (TSMC N4P)", null, null, 1024, 64,
                null, null, 2900, KShared, null, null, 16, 32, KWmma, true,
                "iGPU 16 CU (Ryzen AI Max 380), dùng chung LPDDR5X 256-bit của hệ thống."));

            // Like the 780M call above, this attaches the ID 0x15E7 by display name alone. Neither
            // name is defined by an Amd or Family call in this method, and the string is passed
            // exactly as written, including the "(TM)" mark.
            AddIdsByName(t, VendorAmd, "AMD Radeon(TM) Vega Graphics (Ryzen APU)", 0x15E7u);
        }
    }
}
