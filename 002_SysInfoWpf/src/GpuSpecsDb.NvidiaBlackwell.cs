/*
 * Registers NVIDIA Blackwell graphics cards into the shared GpuSpecsDb table. Each Add call pairs
 * the PCI vendor ID 0x10DE with one spec record and the device IDs that should resolve to it.
 * GeForce rows are built with Nv and carry numeric figures. RTX PRO rows use Family and carry only
 * text and flags. Both kinds are finished by Extend, which takes a power-range text, a PCIe link
 * text, the TOPS value and further optional fields.
 */
using System;

namespace SysInfoWpf
{
    public static partial class GpuSpecsDb
    {
        /// <summary>
        /// Fills t with GeForce RTX 50 desktop rows, then laptop rows, then RTX PRO Blackwell
        /// workstation rows. Each row lists one or more device IDs, so several board IDs map to the
        /// same spec.
        /// </summary>
        private static void AddNvidiaBlackwell(Builder t)
        {
            // Shared Vietnamese display note saying the figure passed to Tops is NVIDIA's
            // published FP4 AI TOPS with sparsity. Every GeForce row carries it, the laptop rows
            // through laptopNote.
            const string aiNote = "AI TOPS là số NVIDIA công bố (FP4, có sparsity).";
            // Says NVIDIA publishes no fixed laptop clocks because they depend on TGP. That is why
            // laptop rows pass null in the two double slots that desktop rows fill (2017 and 2407
            // on the 5090). It ends with aiNote so laptop rows keep the TOPS remark.
            const string laptopNote = "Laptop GPU Blackwell: NVIDIA chưa công bố xung cố định cho bản Laptop (phụ thuộc TGP), các ô xung để trống. " + aiNote;

            // In every GeForce row the integers keep a fixed ratio: the large count is 128 times
            // the later unit count, and the repeated figure is 4 times it. For the 5090, 170 × 128
            // = 21760 and 170 × 4 = 680. Keep this relation when adding a row.
            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5090", "GB202", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(92200)), new System.Nullable<double>((double)(575)), 21760, new System.Nullable<int>(680), new System.Nullable<int>(176),
                new System.Nullable<double>((double)(2017)), new System.Nullable<double>((double)(2407)), KG7, new System.Nullable<int>(512), new System.Nullable<double>((double)(1792)),
                "12.0", 170, 680, "Gen 5", null, false, aiNote)
                .Extend(null, "PCIe 5.0 x16", Tops(3352), null, null, null, new System.Nullable<double>((double)(32)), null),
                new uint[] { 0x2B85u, 0x2B87u, 0x2B8Cu });

            // The first double is shared per chip code in all rows shown. GB203 gives 45600 here,
            // on the 5070 Ti and on the 5090 and 5080 Laptop rows, while GB202 gives 92200. Only
            // the per-card numbers change, e.g. 84 units here against 70 on the 5070 Ti.
            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5080", "GB203", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(45600)), new System.Nullable<double>((double)(360)), 10752, new System.Nullable<int>(336), new System.Nullable<int>(112),
                new System.Nullable<double>((double)(2295)), new System.Nullable<double>((double)(2617)), KG7, new System.Nullable<int>(256), new System.Nullable<double>((double)(960)),
                "12.0", 84, 336, "Gen 5", null, false, aiNote)
                .Extend(null, "PCIe 5.0 x16", Tops(1801), null, null, null, new System.Nullable<double>((double)(16)), null),
                new uint[] { 0x2C02u });

            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5070 Ti", "GB203", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(45600)), new System.Nullable<double>((double)(300)), 8960, new System.Nullable<int>(280), new System.Nullable<int>(96),
                new System.Nullable<double>((double)(2295)), new System.Nullable<double>((double)(2452)), KG7, new System.Nullable<int>(256), new System.Nullable<double>((double)(896)),
                "12.0", 70, 280, "Gen 5", null, false, aiNote)
                .Extend(null, "PCIe 5.0 x16", Tops(1406), null, null, null, new System.Nullable<double>((double)(16)), null),
                new uint[] { 0x2C05u });

            // The 5070 passes null in the fifth numeric slot that the other desktop rows fill (176
            // on the 5090). Both device IDs, 0x2F04 and 0x2C09, resolve to this one spec.
            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5070", "GB205", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(31100)), new System.Nullable<double>((double)(250)), 6144, new System.Nullable<int>(192), null,
                new System.Nullable<double>((double)(2325)), new System.Nullable<double>((double)(2512)), KG7, new System.Nullable<int>(192), new System.Nullable<double>((double)(672)),
                "12.0", 48, 192, "Gen 5", null, false, aiNote)
                .Extend(null, "PCIe 5.0 x16", Tops(988), null, null, null, new System.Nullable<double>((double)(12)), null),
                new uint[] { 0x2F04u, 0x2C09u });

            // The 5060 Ti leaves the seventh Extend argument null where its siblings give a
            // number. Its note instead says it ships in 8GB and 16GB versions with the same core
            // setup. Like the other GB206 and GB207 desktop rows, its link text is x8.
            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5060 Ti", "GB206", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(21900)), new System.Nullable<double>((double)(180)), 4608, new System.Nullable<int>(144), new System.Nullable<int>(48),
                new System.Nullable<double>((double)(2407)), new System.Nullable<double>((double)(2572)), KG7, new System.Nullable<int>(128), new System.Nullable<double>((double)(448)),
                "12.0", 36, 144, "Gen 5", null, false, aiNote + " Có bản 8GB và 16GB cùng cấu hình nhân.")
                .Extend(null, "PCIe 5.0 x8", Tops(759), null, null, null, null, null),
                new uint[] { 0x2D04u });

            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5060", "GB206", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(21900)), new System.Nullable<double>((double)(145)), 3840, new System.Nullable<int>(120), new System.Nullable<int>(48),
                new System.Nullable<double>((double)(2280)), new System.Nullable<double>((double)(2497)), KG7, new System.Nullable<int>(128), new System.Nullable<double>((double)(448)),
                "12.0", 30, 120, "Gen 5", null, false, aiNote)
                .Extend(null, "PCIe 5.0 x8", Tops(614), null, null, null, new System.Nullable<double>((double)(8)), null),
                new uint[] { 0x2D05u, 0x2F06u });

            // The only GeForce row using KG6 instead of KG7. It has 320 in the slot where the 5060
            // has 448, both beside 128.
            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5050", "GB207", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(16900)), new System.Nullable<double>((double)(130)), 2560, new System.Nullable<int>(80), new System.Nullable<int>(32),
                new System.Nullable<double>((double)(2317)), new System.Nullable<double>((double)(2572)), KG6, new System.Nullable<int>(128), new System.Nullable<double>((double)(320)),
                "12.0", 20, 80, "Gen 5", null, false, aiNote)
                .Extend(null, "PCIe 5.0 x8", Tops(421), null, null, null, new System.Nullable<double>((double)(8)), null),
                new uint[] { 0x2D83u });

            // GeForce RTX 50 Laptop GPU (Blackwell notebook)
            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5090 Laptop GPU", "GB203", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(45600)), new System.Nullable<double>((double)(150)), 10496, new System.Nullable<int>(328), null,
                null, null, KG7, new System.Nullable<int>(256), new System.Nullable<double>((double)(896)),
                "12.0", 82, 328, "Gen 5", null, true, laptopNote)
                .Extend("95W – 150W (+ Dynamic Boost, tùy thiết kế máy)", "PCIe 5.0 x16", Tops(1824), null, null, null, new System.Nullable<double>((double)(24)), null),
                new uint[] { 0x2C18u, 0x2C58u });

            // Laptop rows, including the 5090 Laptop above, set the flag before the note to true
            // and pass null clocks. Their first Extend argument is a power-range text with Dynamic
            // Boost, which desktop rows leave null. They reuse desktop chips with fewer units,
            // e.g. the 5090 Laptop is GB203 with 82 units.
            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5080 Laptop GPU", "GB203", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(45600)), new System.Nullable<double>((double)(150)), 7680, new System.Nullable<int>(240), null,
                null, null, KG7, new System.Nullable<int>(256), new System.Nullable<double>((double)(896)),
                "12.0", 60, 240, "Gen 5", null, true, laptopNote)
                .Extend("80W – 150W (+ Dynamic Boost, tùy thiết kế máy)", "PCIe 5.0 x16", Tops(1334), null, null, null, new System.Nullable<double>((double)(16)), null),
                new uint[] { 0x2C19u, 0x2C59u });

            // The link text names both x16 and x8 because, as the text says, the width depends on
            // the machine design.
            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5070 Ti Laptop GPU", "GB205", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(31100)), new System.Nullable<double>((double)(115)), 5888, new System.Nullable<int>(184), null,
                null, null, KG7, new System.Nullable<int>(192), new System.Nullable<double>((double)(672)),
                "12.0", 46, 184, "Gen 5", null, true, laptopNote)
                .Extend("60W – 115W (+ Dynamic Boost, tùy thiết kế máy)", "PCIe 5.0 x16 / x8 (tùy thiết kế máy)", Tops(992), null, null, null, new System.Nullable<double>((double)(12)), null),
                new uint[] { 0x2F18u, 0x2F58u });

            // The 5070, 5060 and 5050 Laptop rows share 128 and 384 in the memory slots. They
            // differ in unit count (36, 26, 20), power range and TOPS.
            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5070 Laptop GPU", "GB206", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(21900)), new System.Nullable<double>((double)(100)), 4608, new System.Nullable<int>(144), null,
                null, null, KG7, new System.Nullable<int>(128), new System.Nullable<double>((double)(384)),
                "12.0", 36, 144, "Gen 5", null, true, laptopNote)
                .Extend("50W – 100W (+ Dynamic Boost, tùy thiết kế máy)", "PCIe 5.0 x8", Tops(798), null, null, null, new System.Nullable<double>((double)(8)), null),
                new uint[] { 0x2D18u, 0x2D58u });

            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5060 Laptop GPU", "GB206", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(21900)), new System.Nullable<double>((double)(100)), 3328, new System.Nullable<int>(104), null,
                null, null, KG7, new System.Nullable<int>(128), new System.Nullable<double>((double)(384)),
                "12.0", 26, 104, "Gen 5", null, true, laptopNote)
                .Extend("45W – 100W (+ Dynamic Boost, tùy thiết kế máy)", "PCIe 5.0 x8", Tops(572), null, null, null, new System.Nullable<double>((double)(8)), null),
                new uint[] { 0x2D19u, 0x2D59u });

            // Same unit count as the desktop 5050 (20 × 128 = 2560). It uses KG7 where the desktop
            // row uses KG6, and 100 against 130 in the second double.
            Add(t, 0x10DEu, Nv("NVIDIA GeForce RTX 5050 Laptop GPU", "GB207", KBw, "4nm (TSMC 4N)",
                new System.Nullable<double>((double)(16900)), new System.Nullable<double>((double)(100)), 2560, new System.Nullable<int>(80), null,
                null, null, KG7, new System.Nullable<int>(128), new System.Nullable<double>((double)(384)),
                "12.0", 20, 80, "Gen 5", null, true, laptopNote)
                .Extend("45W – 100W (+ Dynamic Boost, tùy thiết kế máy)", "PCIe 5.0 x8", Tops(440), null, null, null, new System.Nullable<double>((double)(8)), null),
                new uint[] { 0x2D98u, 0x2DD8u });

            // Base note for every workstation row below. The laptop rows append a sentence saying
            // clocks and TGP are set by the laptop maker and VRAM ECC is not enabled.
            const string proBw = "Dòng NVIDIA RTX PRO Blackwell (Workstation, driver RTX Enterprise, chứng nhận ISV).";

            // RTX PRO 6000: GB202
            Add(t, 0x10DEu, Family(
                "NVIDIA RTX PRO 6000 Blackwell", "GB202", KBw, "4nm (TSMC 4N)", "CUDA Cores", "CUDA Cores", KG7Ecc, "12.0", false, proBw)
                .Extend(null, "PCIe 5.0 x16", null, new System.Nullable<bool>(true), new System.Nullable<bool>(true), null, new System.Nullable<double>((double)(96)), null),
                new uint[] { 0x2BB1u, 0x2BB4u, 0x2BB5u, 0x2BB2u, 0x2BBCu });

            // RTX PRO 5000: GB202
            Add(t, 0x10DEu, Family(
                "NVIDIA RTX PRO 5000 Blackwell", "GB202", KBw, "4nm (TSMC 4N)", "CUDA Cores", "CUDA Cores", KG7Ecc, "12.0", false, proBw)
                .Extend(null, "PCIe 5.0 x16", null, new System.Nullable<bool>(true), new System.Nullable<bool>(true), null, null, null), new uint[] { 0x2BB3u });

            // RTX PRO 4500 / 4000: GB203
            Add(t, 0x10DEu, Family(
                "NVIDIA RTX PRO 4500 / 4000 Blackwell", "GB203", KBw, "4nm (TSMC 4N)", "CUDA Cores", "CUDA Cores", KG7Ecc, "12.0", false, proBw)
                .Extend(null, "PCIe 5.0 x16", null, new System.Nullable<bool>(true), new System.Nullable<bool>(true), null, null, null), new uint[] { 0x2C31u, 0x2C33u, 0x2C34u, 0x2C3Au });

            // RTX PRO 2000: GB206
            Add(t, 0x10DEu, Family(
                "NVIDIA RTX PRO 2000 Blackwell", "GB206", KBw, "4nm (TSMC 4N)", "CUDA Cores", "CUDA Cores", KG7Ecc, "12.0", false, proBw)
                .Extend(null, "PCIe 5.0 x8", null, new System.Nullable<bool>(true), new System.Nullable<bool>(true), null, null, null), new uint[] { 0x2D30u });

            // RTX PRO Blackwell Generation Laptop GPU: GB203, GB205, GB206, GB207
            Add(t, 0x10DEu, Family(
                "NVIDIA RTX PRO Blackwell Generation Laptop GPU (GB203)", "GB203", KBw, "4nm (TSMC 4N)", "CUDA Cores", "CUDA Cores", KG7, "12.0", true,
                proBw + " Dòng Workstation Laptop (driver NVIDIA RTX Enterprise): xung và TGP do hãng laptop cấu hình; bản Laptop không bật ECC cho VRAM.")
                .Extend(null, null, null, new System.Nullable<bool>(false), new System.Nullable<bool>(true), null, null, null), new uint[] { 0x2C38u, 0x2C39u });

            // Workstation laptop rows pass true before the note and use KG7 rather than the KG7Ecc
            // of desktop PRO rows. They pass null link text and false as the first Extend flag,
            // where desktop PRO rows pass true, matching the appended no-ECC sentence. Only the
            // desktop PRO 6000 fills the seventh Extend value (96).
            Add(t, 0x10DEu, Family(
                "NVIDIA RTX PRO 3000 Blackwell Generation Laptop GPU", "GB205", KBw, "4nm (TSMC 4N)", "CUDA Cores", "CUDA Cores", KG7, "12.0", true,
                proBw + " Dòng Workstation Laptop (driver NVIDIA RTX Enterprise): xung và TGP do hãng laptop cấu hình; bản Laptop không bật ECC cho VRAM.")
                .Extend(null, null, null, new System.Nullable<bool>(false), new System.Nullable<bool>(true), null, null, null), new uint[] { 0x2F38u });

            // A row of its own with device ID 0x2D39, separate from the desktop PRO 2000 row
            // (0x2D30) on the same GB206 chip.
            Add(t, 0x10DEu, Family(
                "NVIDIA RTX PRO 2000 Blackwell Generation Laptop GPU", "GB206", KBw, "4nm (TSMC 4N)", "CUDA Cores", "CUDA Cores", KG7, "12.0", true,
                proBw + " Dòng Workstation Laptop (driver NVIDIA RTX Enterprise): xung và TGP do hãng laptop cấu hình; bản Laptop không bật ECC cho VRAM.")
                .Extend(null, null, null, new System.Nullable<bool>(false), new System.Nullable<bool>(true), null, null, null), new uint[] { 0x2D39u });

            // One row covers both the PRO 1000 and 500 laptop parts on GB207. Device IDs 0x2DB8
            // and 0x2DB9 resolve to the same spec, whose name lists both models.
            Add(t, 0x10DEu, Family(
                "NVIDIA RTX PRO 1000 / 500 Blackwell Generation Laptop GPU", "GB207", KBw, "4nm (TSMC 4N)", "CUDA Cores", "CUDA Cores", KG7, "12.0", true,
                proBw + " Dòng Workstation Laptop (driver NVIDIA RTX Enterprise): xung và TGP do hãng laptop cấu hình; bản Laptop không bật ECC cho VRAM.")
                .Extend(null, null, null, new System.Nullable<bool>(false), new System.Nullable<bool>(true), null, null, null), new uint[] { 0x2DB8u, 0x2DB9u });
        }
    }
}
