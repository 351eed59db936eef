/*
 * Registers the Turing-generation entries of the GpuSpecsDb spec table into a Builder passed in by
 * the caller. Each Add call builds one record with Nv, layers further attributes onto it with
 * Extend, and files it under a vendor value together with a trailing list of ids, so one record
 * can carry several ids. The AddIdsByName calls pass no record at all, only a name and ids. The
 * method keeps no state of its own: its whole effect lands in the Builder t, in the order the
 * calls appear.
 */
namespace SysInfoWpf
{
    public static partial class GpuSpecsDb
    {
        /// <summary>
        /// Private static, so it can only be called from inside the partial GpuSpecsDb class, with
        /// that caller's Builder. It returns nothing. In every record here, tmus equals cores / 16:
        /// for example 896 / 16 = 56 for the T500, and 4608 / 16 = 288 for the Quadro RTX 6000 /
        /// 8000. Check this ratio when adding or editing a row.
        /// </summary>
        private static void AddNvidiaTuring(Builder t)
        {
            // First of the laptop workstation rows. isLaptop is true, Nv gets a single power
            // figure (25), and Extend carries a free-text range (18W – 25W). isWorkstation true
            // and eccAssumed false are set through Extend, not Nv. The same editionHint string is
            // repeated inline in the following rows, so editing one copy leaves the others
            // unchanged.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA T500",
                die: "TU117",
                archDisp: KTur,
                archPlain: KTurP,
                memMb: 4700,
                power: 25,
                cores: 896,
                rops: 32,
                tmus: 56,
                baseMhz: 1365,
                boostMhz: 1695,
                mem: KG6,
                bw: 64,
                l2: 80,
                cc: "7.5",
                isLaptop: true,
                editionHint: "Dòng NVIDIA T-series (Quadro) chip TU117: không có RT Core / Tensor Core, có NVENC thế hệ 6, driver RTX Enterprise chứng nhận ISV. Dòng Workstation Laptop (driver NVIDIA RTX Enterprise): xung và TGP do hãng laptop cấu hình; bản Laptop không bật ECC cho VRAM."
            ).Extend(
                powerRangeText: "18W – 25W (tùy thiết kế máy)",
                pcieGen: "PCIe 3.0 x16",
                eccAssumed: false,
                isWorkstation: true,
                codecGen: 4.0), [0x1FBBU]);

            // Same die as the T500, but with 1024 cores and 64 tmus. Its powerRangeText is a
            // single approximate value, '~23W', not a min–max pair, which shows the field is free
            // text and need not hold a range.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA T550 Laptop GPU",
                die: "TU117",
                archDisp: KTur,
                archPlain: KTurP,
                memMb: 4700,
                power: 23,
                cores: 1024,
                rops: 32,
                tmus: 64,
                baseMhz: 1065,
                boostMhz: 1665,
                mem: KG6,
                bw: 64,
                l2: 112,
                cc: "7.5",
                isLaptop: true,
                editionHint: "Dòng NVIDIA T-series (Quadro) chip TU117: không có RT Core / Tensor Core, có NVENC thế hệ 6, driver RTX Enterprise chứng nhận ISV. Dòng Workstation Laptop (driver NVIDIA RTX Enterprise): xung và TGP do hãng laptop cấu hình; bản Laptop không bật ECC cho VRAM."
            ).Extend(
                powerRangeText: "~23W (tùy thiết kế máy)",
                pcieGen: "PCIe 3.0 x16",
                eccAssumed: false,
                isWorkstation: true,
                codecGen: 4.0), [0x1FB7U]);

            // Two ids follow this record, where most rows have one. bw is 128 here, against 64 for
            // the T500 and the T550 Laptop GPU on the same TU117 die.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA T600 Laptop GPU",
                die: "TU117",
                archDisp: KTur,
                archPlain: KTurP,
                memMb: 4700,
                power: 40,
                cores: 896,
                rops: 32,
                tmus: 56,
                baseMhz: 780,
                boostMhz: 1410,
                mem: KG6,
                bw: 128,
                l2: 160,
                cc: "7.5",
                isLaptop: true,
                editionHint: "Dòng NVIDIA T-series (Quadro) chip TU117: không có RT Core / Tensor Core, có NVENC thế hệ 6, driver RTX Enterprise chứng nhận ISV. Dòng Workstation Laptop (driver NVIDIA RTX Enterprise): xung và TGP do hãng laptop cấu hình; bản Laptop không bật ECC cho VRAM."
            ).Extend(
                powerRangeText: "35W – 40W (tùy thiết kế máy)",
                pcieGen: "PCIe 3.0 x16",
                eccAssumed: false,
                isWorkstation: true,
                codecGen: 4.0), [0x1FB6U, 0x1FBAU]);

            // power is 35, the top of its 18W – 35W range text. Every laptop row with a range
            // follows the same pattern: T500 25 of 18W – 25W, T600 Laptop 40 of 35W – 40W, Quadro
            // RTX 3000 80 of 60W – 80W.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA T1200 Laptop GPU",
                die: "TU117",
                archDisp: KTur,
                archPlain: KTurP,
                memMb: 4700,
                power: 35,
                cores: 1024,
                rops: 32,
                tmus: 64,
                baseMhz: 855,
                boostMhz: 1425,
                mem: KG6,
                bw: 128,
                l2: 160,
                cc: "7.5",
                isLaptop: true,
                editionHint: "Dòng NVIDIA T-series (Quadro) chip TU117: không có RT Core / Tensor Core, có NVENC thế hệ 6, driver RTX Enterprise chứng nhận ISV. Dòng Workstation Laptop (driver NVIDIA RTX Enterprise): xung và TGP do hãng laptop cấu hình; bản Laptop không bật ECC cho VRAM."
            ).Extend(
                powerRangeText: "18W – 35W (tùy thiết kế máy)",
                pcieGen: "PCIe 3.0 x16",
                eccAssumed: false,
                isWorkstation: true,
                codecGen: 4.0), [0x1FBCU]);

            // The only row here that passes a literal memory string instead of a K constant, and
            // the only TU117 row with l2 null. Its editionHint says bandwidth depends on whether
            // GDDR5 or GDDR6 is fitted, and bw holds the lower quoted figure, 128. Three ids share
            // this record.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA Quadro T1000 Mobile",
                die: "TU117",
                archDisp: KTur,
                archPlain: KTurP,
                memMb: 4700,
                power: 50,
                cores: 896,
                rops: 32,
                tmus: 56,
                baseMhz: 1395,
                boostMhz: 1455,
                mem: "GDDR5 / GDDR6",
                bw: 128,
                l2: null,
                cc: "7.5",
                isLaptop: true,
                editionHint: "Dòng NVIDIA T-series (Quadro) chip TU117: không có RT Core / Tensor Core, có NVENC thế hệ 6, driver RTX Enterprise chứng nhận ISV. Băng thông phụ thuộc loại VRAM (GDDR5 128 GB/s hoặc GDDR6 160 GB/s)."
            ).Extend(
                powerRangeText: "40W – 50W (tùy thiết kế máy)",
                pcieGen: "PCIe 3.0 x16",
                eccAssumed: false,
                isWorkstation: true,
                codecGen: 4.0), [0x1FB0U, 0x1FB9U, 0x1FF9U]);

            // Uses KG5 for memory, and its range text notes that Max-Q versions are included. l2
            // is 112, whereas the T1000 Mobile row above passes null.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA Quadro T2000 Mobile",
                die: "TU117",
                archDisp: KTur,
                archPlain: KTurP,
                memMb: 4700,
                power: 60,
                cores: 1024,
                rops: 32,
                tmus: 64,
                baseMhz: 1575,
                boostMhz: 1785,
                mem: KG5,
                bw: 128,
                l2: 112,
                cc: "7.5",
                isLaptop: true,
                editionHint: "Dòng NVIDIA T-series (Quadro) chip TU117: không có RT Core / Tensor Core, có NVENC thế hệ 6, driver RTX Enterprise chứng nhận ISV."
            ).Extend(
                powerRangeText: "40W – 60W (gồm bản Max-Q)",
                pcieGen: "PCIe 3.0 x16",
                eccAssumed: false,
                isWorkstation: true,
                codecGen: 4.0), [0x1FB8U]);

            // First non-laptop workstation row. With isLaptop false and no powerRangeText, only
            // the single power value is recorded. Unlike the other T-series rows, Extend gets no
            // codecGen here, so that parameter stays at its default.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA T400",
                die: "TU117",
                archDisp: KTur,
                archPlain: KTurP,
                memMb: 4700,
                power: 30,
                cores: 384,
                rops: 16,
                tmus: 24,
                baseMhz: 420,
                boostMhz: 1425,
                mem: KG6,
                bw: 64,
                l2: 80,
                cc: "7.5",
                isLaptop: false,
                editionHint: "Dòng NVIDIA T-series (Quadro) chip TU117: không có RT Core / Tensor Core, có NVENC thế hệ 6, driver RTX Enterprise chứng nhận ISV."
            ).Extend(
                pcieGen: "PCIe 3.0 x16",
                eccAssumed: false,
                isWorkstation: true), [0x1FF2U]);

            // 640 cores with 40 tmus keeps the cores / 16 ratio. Its rops and bw (32 and 128)
            // match the T600 Laptop GPU even though its core count is lower.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA T600",
                die: "TU117",
                archDisp: KTur,
                archPlain: KTurP,
                memMb: 4700,
                power: 40,
                cores: 640,
                rops: 32,
                tmus: 40,
                baseMhz: 735,
                boostMhz: 1335,
                mem: KG6,
                bw: 128,
                l2: 160,
                cc: "7.5",
                isLaptop: false,
                editionHint: "Dòng NVIDIA T-series (Quadro) chip TU117: không có RT Core / Tensor Core, có NVENC thế hệ 6, driver RTX Enterprise chứng nhận ISV."
            ).Extend(
                pcieGen: "PCIe 3.0 x16",
                eccAssumed: false,
                isWorkstation: true,
                codecGen: 4.0), [0x1FB1U]);

            // The only TU117 row with codecGen 8.0; every other TU117 row that sets codecGen uses
            // 4.0.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA T1000 8GB",
                die: "TU117",
                archDisp: KTur,
                archPlain: KTurP,
                memMb: 4700,
                power: 50,
                cores: 896,
                rops: 32,
                tmus: 56,
                baseMhz: 1065,
                boostMhz: 1395,
                mem: KG6,
                bw: 128,
                l2: 160,
                cc: "7.5",
                isLaptop: false,
                editionHint: "Dòng NVIDIA T-series (Quadro) chip TU117: không có RT Core / Tensor Core, có NVENC thế hệ 6, driver RTX Enterprise chứng nhận ISV."
            ).Extend(
                pcieGen: "PCIe 3.0 x16",
                eccAssumed: false,
                isWorkstation: true,
                codecGen: 8.0), [0x1FF0U]);

            // Unlike Add, these calls pass no Nv record, only a display name and ids, and they use
            // the VendorNvidia constant instead of a literal vendor value. None of these five
            // names is built by Add in this method; 'GeForce GTX 1650' and 'RTX 2070 Laptop GPU'
            // differ from the 'GTX 1650 SUPER' and 'RTX 2070' records below.
            AddIdsByName(t, VendorNvidia, "NVIDIA GeForce MX450", [0x1F97U, 0x1F98U, 0x1F9CU]);
            AddIdsByName(t, VendorNvidia, "NVIDIA GeForce MX550", [0x1F9FU, 0x1FA0U]);
            AddIdsByName(t, VendorNvidia, "NVIDIA GeForce GTX 1650", [0x2188U, 0x1F0AU]);
            AddIdsByName(t, VendorNvidia, "NVIDIA GeForce GTX 1650 Laptop GPU", [0x1FD9U, 0x1FDDU]);
            AddIdsByName(t, VendorNvidia, "NVIDIA GeForce RTX 2070 Laptop GPU", [0x1F14U, 0x1F50U]);

            // Compact GeForce rows omit isLaptop, editionHint, the RT fields and most Extend
            // options, so those parameters take their defaults. This is the only GeForce row that
            // also passes pcieGen.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce GTX 1630", die: "TU117", archDisp: KTur, archPlain: KTurP, memMb: 4700, power: 75,
                cores: 512, rops: 16, tmus: 32, baseMhz: 1740, boostMhz: 1785,
                mem: KG6, bw: 64, l2: 96, cc: "7.5").Extend(pcieGen: "PCIe 3.0 x16", codecGen: 4.0), [0x1F83U]);
            // Extend gets only codecGen, so eccAssumed and isWorkstation stay at their defaults in
            // every GeForce row.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce GTX 1650 SUPER", die: "TU116", archDisp: KTur, archPlain: KTurP, memMb: 6600, power: 100,
                cores: 1280, rops: 32, tmus: 80, baseMhz: 1530, boostMhz: 1725,
                mem: KG6, bw: 128, l2: 192, cc: "7.5").Extend(codecGen: 4.0), [0x2187U]);
            // Uses KG5, with the same cores, rops, tmus and clocks as the GTX 1660 SUPER row that
            // follows. The two rows differ in mem, power (120 against 125), l2 (192 against 336)
            // and ids.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce GTX 1660", die: "TU116", archDisp: KTur, archPlain: KTurP, memMb: 6600, power: 120,
                cores: 1408, rops: 48, tmus: 88, baseMhz: 1530, boostMhz: 1785,
                mem: KG5, bw: 192, l2: 192, cc: "7.5").Extend(codecGen: 6.0), [0x2184U]);
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce GTX 1660 SUPER", die: "TU116", archDisp: KTur, archPlain: KTurP, memMb: 6600, power: 125,
                cores: 1408, rops: 48, tmus: 88, baseMhz: 1530, boostMhz: 1785,
                mem: KG6, bw: 192, l2: 336, cc: "7.5").Extend(codecGen: 6.0), [0x21C4U, 0x1F09U]);
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce GTX 1660 Ti", die: "TU116", archDisp: KTur, archPlain: KTurP, memMb: 6600, power: 120,
                cores: 1536, rops: 48, tmus: 96, baseMhz: 1500, boostMhz: 1770,
                mem: KG6, bw: 192, l2: 288, cc: "7.5").Extend(codecGen: 6.0), [0x2182U]);
            // First row with ray-tracing data: rtCores, tensorCores and rtGen are passed only in
            // RTX rows. In each of them, tensorCores equals both rtCores * 8 and cores / 8; here
            // 34 * 8 = 272 = 2176 / 8.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce RTX 2060 SUPER", die: "TU106", archDisp: KTur, archPlain: KTurP, memMb: 10800, power: 175,
                cores: 2176, rops: 64, tmus: 136, baseMhz: 1470, boostMhz: 1650,
                mem: KG6, bw: 256, l2: 448, cc: "7.5",
                rtCores: 34, tensorCores: 272, rtGen: "Gen 2").Extend(codecGen: 8.0), [0x1F06U, 0x1F42U, 0x1F47U]);
            // Same cores, tmus and clocks as the RTX 2060 SUPER, but 48 rops, bw 192 and l2 336
            // instead of 64, 256 and 448, with codecGen 12.0 and power 184.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce RTX 2060 12GB", die: "TU106", archDisp: KTur, archPlain: KTurP, memMb: 10800, power: 184,
                cores: 2176, rops: 48, tmus: 136, baseMhz: 1470, boostMhz: 1650,
                mem: KG6, bw: 192, l2: 336, cc: "7.5",
                rtCores: 34, tensorCores: 272, rtGen: "Gen 2").Extend(codecGen: 12.0), [0x1F03U]);
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce RTX 2070", die: "TU106", archDisp: KTur, archPlain: KTurP, memMb: 10800, power: 175,
                cores: 2304, rops: 64, tmus: 144, baseMhz: 1410, boostMhz: 1620,
                mem: KG6, bw: 256, l2: 448, cc: "7.5",
                rtCores: 36, tensorCores: 288, rtGen: "Gen 2").Extend(codecGen: 8.0), [0x1F02U, 0x1F07U]);
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce RTX 2070 SUPER", die: "TU104", archDisp: KTur, archPlain: KTurP, memMb: 13600, power: 215,
                cores: 2560, rops: 64, tmus: 160, baseMhz: 1605, boostMhz: 1770,
                mem: KG6, bw: 256, l2: 448, cc: "7.5",
                rtCores: 40, tensorCores: 320, rtGen: "Gen 2").Extend(codecGen: 8.0), [0x1E84U, 0x1EC2U, 0x1EC7U]);
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce RTX 2080", die: "TU104", archDisp: KTur, archPlain: KTurP, memMb: 13600, power: 215,
                cores: 2944, rops: 64, tmus: 184, baseMhz: 1515, boostMhz: 1710,
                mem: KG6, bw: 256, l2: 448, cc: "7.5",
                rtCores: 46, tensorCores: 368, rtGen: "Gen 2").Extend(codecGen: 8.0), [0x1E82U, 0x1E87U]);
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce RTX 2080 SUPER", die: "TU104", archDisp: KTur, archPlain: KTurP, memMb: 13600, power: 250,
                cores: 3072, rops: 64, tmus: 192, baseMhz: 1650, boostMhz: 1815,
                mem: KG6, bw: 256, l2: 496, cc: "7.5",
                rtCores: 48, tensorCores: 384, rtGen: "Gen 2").Extend(codecGen: 8.0), [0x1E81U]);
            // The only TU102 GeForce row. Its l2 of 616 and codecGen of 11.0 set it apart from the
            // TU104 GeForce rows above, which use l2 448 or 496 and codecGen 8.0.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA GeForce RTX 2080 Ti", die: "TU102", archDisp: KTur, archPlain: KTurP, memMb: 18600, power: 250,
                cores: 4352, rops: 88, tmus: 272, baseMhz: 1350, boostMhz: 1545,
                mem: KG6, bw: 352, l2: 616, cc: "7.5",
                rtCores: 68, tensorCores: 544, rtGen: "Gen 2").Extend(codecGen: 11.0), [0x1E04U, 0x1E07U]);

            // Mobile Quadro RTX rows leave out baseMhz, so Nv uses that parameter's default. Their
            // editionHint is the shared KWsLaptopNote constant instead of an inline string.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA Quadro RTX 3000",
                die: "TU106",
                archDisp: KTur,
                archPlain: KTurP,
                memMb: 10800,
                power: 80,
                cores: 1920,
                rops: 48,
                tmus: 120,
                boostMhz: 1380,
                mem: KG6,
                bw: 192,
                l2: 336,
                cc: "7.5",
                rtCores: 30,
                tensorCores: 240,
                rtGen: "Gen 2",
                isLaptop: true,
                editionHint: KWsLaptopNote
            ).Extend(
                powerRangeText: "60W – 80W (gồm bản Max-Q)",
                pcieGen: "PCIe 3.0 x16",
                eccAssumed: false,
                isWorkstation: true,
                codecGen: 6.0), [0x1F36U, 0x1F76U]);
            // Same power, range text and memory figures as the RTX 5000 Mobile row below. The two
            // differ in cores, tmus, RT and tensor counts, boost clock, and codecGen (8.0 against
            // 16.0).
            Add(t, 0x10DE, Nv(
                name: "NVIDIA Quadro RTX 4000 Mobile", die: "TU104", archDisp: KTur, archPlain: KTurP, memMb: 13600, power: 110,
                cores: 2560, rops: 64, tmus: 160, boostMhz: 1560,
                mem: KG6, bw: 256, l2: 448, cc: "7.5", rtCores: 40, tensorCores: 320, rtGen: "Gen 2",
                isLaptop: true, editionHint: KWsLaptopNote
            ).Extend(powerRangeText: "80W – 110W (gồm bản Max-Q)", pcieGen: "PCIe 3.0 x16", eccAssumed: false, isWorkstation: true, codecGen: 8.0), [0x1EB6U]);
            Add(t, 0x10DE, Nv(
                name: "NVIDIA Quadro RTX 5000 Mobile", die: "TU104", archDisp: KTur, archPlain: KTurP, memMb: 13600, power: 110,
                cores: 3072, rops: 64, tmus: 192, boostMhz: 1530,
                mem: KG6, bw: 256, l2: 448, cc: "7.5", rtCores: 48, tensorCores: 384, rtGen: "Gen 2",
                isLaptop: true, editionHint: KWsLaptopNote
            ).Extend(powerRangeText: "80W – 110W (gồm bản Max-Q)", pcieGen: "PCIe 3.0 x16", eccAssumed: false, isWorkstation: true, codecGen: 16.0), [0x1EB5U, 0x1EF5U]);
            // Non-laptop Quadro rows pass editionHint null explicitly and give Extend no
            // powerRangeText or pcieGen. l2 is 416 here, where the other TU104 rows use 448 or
            // 496.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA Quadro RTX 4000", die: "TU104", archDisp: KTur, archPlain: KTurP, memMb: 13600, power: 160,
                cores: 2304, rops: 64, tmus: 144, baseMhz: 1005, boostMhz: 1545,
                mem: KG6, bw: 256, l2: 416, cc: "7.5", rtCores: 36, tensorCores: 288, rtGen: "Gen 2",
                isLaptop: false, editionHint: null
            ).Extend(eccAssumed: false, isWorkstation: true, codecGen: 8.0), [0x1EB1U]);
            // eccAssumed is true only in the two rows whose mem is KG6Ecc, this one and the next.
            // Every other row that sets it passes false.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA Quadro RTX 5000", die: "TU104", archDisp: KTur, archPlain: KTurP, memMb: 13600, power: 230,
                cores: 3072, rops: 64, tmus: 192, baseMhz: 1620, boostMhz: 1815,
                mem: KG6Ecc, bw: 256, l2: 448, cc: "7.5", rtCores: 48, tensorCores: 384, rtGen: "Gen 2",
                isLaptop: false, editionHint: null
            ).Extend(eccAssumed: true, isWorkstation: true, codecGen: 16.0), [0x1EB0U]);
            // One record covers two products, as its name shows: the editionHint says the 24GB and
            // 48GB versions share one core configuration, and three ids follow it. Extend gets no
            // codecGen here, so that field keeps its default.
            Add(t, 0x10DE, Nv(
                name: "NVIDIA Quadro RTX 6000 / 8000", die: "TU102", archDisp: KTur, archPlain: KTurP, memMb: 18600, power: 295,
                cores: 4608, rops: 96, tmus: 288, baseMhz: 1440, boostMhz: 1770,
                mem: KG6Ecc, bw: 384, l2: 672, cc: "7.5", rtCores: 72, tensorCores: 576, rtGen: "Gen 2",
                isLaptop: false,
                editionHint: "RTX 6000 (24GB) và RTX 8000 (48GB) dùng chung cấu hình nhân."
            ).Extend(eccAssumed: true, isWorkstation: true), [0x1E30U, 0x1E36U, 0x1E78U]);
        }
    }
}
