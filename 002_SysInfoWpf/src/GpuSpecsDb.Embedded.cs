/*
 * Builds the embedded GPU reference table as one long run of registrations on a single builder.
 * Each Add call takes that builder, a vendor constant, a spec record, and then zero or more
 * integer PCI Device IDs written in decimal. The records come from the factory helpers Nv, Amd,
 * Adreno, Igpu and Arc, or, for Radeon Vega, from an object initializer. Rows with no IDs are the
 * ones whose notes say they match by name only. Two Intel records are also stored on the builder
 * as FamilyIntelUhd and FamilyIrisXe. AddExtendedCatalog then runs on the same builder after every
 * entry here, and the builder is returned.
 */
using System.IO;
using System.Text.Json;

namespace SysInfoWpf
{
    /// <summary>
    /// Thông số chuẩn (reference spec) của GPU, dùng lại như một cơ sở dữ liệu dựng sẵn:
    /// GPU đã có trong bảng này thì đọc thẳng thay vì phải nhập/ước tính lại, đảm bảo mọi GPU
    /// cùng model luôn ra cùng một kết quả.
    ///
    /// CÁCH DÙNG: tra theo PCI Device ID (nhận diện phần cứng) trước, rồi mới tra theo tên (alias)
    /// nếu không có.
    /// </summary>
    public static partial class GpuSpecsDb
    {
        /// <summary>
        /// Returns the filled Builder, not a finished lookup. The trailing integers of each Add are
        /// decimal forms of the hex IDs quoted in notes. For example, 8726 is 0x2216 (0x2200 =
        /// 8704, plus 0x16 = 22), the LHR ID named on the RTX 3080 10GB row. The only ordering rule
        /// visible here is that every embedded record is added before AddExtendedCatalog.
        /// </summary>
        private static Builder BuildEmbedded()
        {
            // Nothing here caches the builder, so each call to BuildEmbedded starts from an empty
            // one and repeats every registration below.
            var b = new Builder();

            // ============================= NVIDIA - laptop (GeForce RTX) =============================
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4090 Laptop GPU", "AD103", KAda, "4nm (TSMC 4N)",
                45900, 150, 9728, 304, 112, 1455, 2040, KG6, 256, 576, "8.9", 76, 304, "Gen 4", 317.5, true, LaptopNote),
                10007, 10071);
            // The 4080 Laptop figures check out: a 192-bit bus at 18 Gbps per pin gives 192 / 8 ×
            // 18 = 432 GB/s. Like the 4090 Laptop row, it passes true with LaptopNote and two IDs.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4080 Laptop GPU", "AD104", KAda, "4nm (TSMC 4N)",
                35800, 150, 7424, 232, 80, 1350, 2280, KG6, 192, 432, "8.9", 58, 232, "Gen 4", 270.8, true, LaptopNote),
                10144, 10208);
            // In every Ada and Ampere row, the two counts after the compute-capability string keep
            // a 1:4 ratio, here 36 and 144. In the Turing RTX rows the ratio is 1:8.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4070 Laptop GPU", "AD106", KAda, "4nm (TSMC 4N)",
                22900, 115, 4608, 144, 48, 1230, 2175, KG6, 128, 256, "8.9", 36, 144, "Gen 4", 160.4, true, LaptopNote),
                10272, 10336);
            // The 4060 and 4050 Laptop rows share the AD107 die data, and their ID pairs differ by
            // one (10400/10464 against 10401/10465). A Device ID hit is therefore what separates
            // them, rather than any shared die field.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4060 Laptop GPU", "AD107", KAda, "4nm (TSMC 4N)",
                18900, 115, 3072, 96, 32, 1545, 2370, KG6, 128, 256, "8.9", 24, 96, "Gen 4", 116.5, true, LaptopNote),
                10400, 10464);
            // The last numeric value tracks cores × boost MHz × 16. Here 2560 × 2370 × 16 ≈ 97.1 ×
            // 10^6, which reads as 97.1 TOPS.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4050 Laptop GPU", "AD107", KAda, "4nm (TSMC 4N)",
                18900, 115, 2560, 80, 32, 1140, 2370, KG6, 96, 192, "8.9", 20, 80, "Gen 4", 97.1, true, LaptopNote),
                10401, 10465);

            // ============================= NVIDIA - desktop (GeForce RTX) =============================
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4090", "AD102", KAda, "4nm (TSMC 4N)",
                76300, 450, 16384, 512, 176, 2235, 2520, KG6X, 384, 1008, "8.9", 128, 512, "Gen 4", 660.6), 9860);
            // The bandwidth fields follow bus width / 8 × per-pin rate. The 4090 gets 384 / 8 × 21
            // = 1008, and this 4080 gets 256 / 8 × 22.4 = 716.8.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4080", "AD103", KAda, "4nm (TSMC 4N)",
                45900, 320, 9728, 304, 112, 2210, 2505, KG6X, 256, 716.8, "8.9", 76, 304, "Gen 4", 389.9), 9988);
            // The 4070 Ti and the 4070 share AD104, the transistor figure, bus and 504 GB/s. They
            // differ in cores, clocks, power (285 vs 200) and the final estimate, and each carries
            // its own single ID.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4070 Ti", "AD104", KAda, "4nm (TSMC 4N)",
                35800, 285, 7680, 240, 80, 2310, 2610, KG6X, 192, 504, "8.9", 60, 240, "Gen 4", 320.7), 10114);
            // The final estimate for the 4070 traces the same way: 5888 × 2475 × 16 ≈ 233.2 ×
            // 10^6, giving 233.2. Turing laptop rows leave this INT8 TOPS slot null, as their
            // notes say.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4070", "AD104", KAda, "4nm (TSMC 4N)",
                35800, 200, 5888, 184, 64, 1920, 2475, KG6X, 192, 504, "8.9", 46, 184, "Gen 4", 233.2), 10118);
            // 10243 and 10245 are the 0x2803 and 0x2805 named in the note. One record covers both
            // memory sizes because the bus and bandwidth are equal.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4060 Ti", "AD106", KAda, "4nm (TSMC 4N)",
                22900, 160, 4352, 136, 48, 2310, 2535, KG6, 128, 288, "8.9", 34, 136, "Gen 4", 176.5, false,
                "Gồm cả bản 8GB (0x2803) và 16GB (0x2805), cùng bus và băng thông."), 10243, 10245);
            // 3072 × 2460 × 16 ≈ 120.9 × 10^6, matching the last number. The desktop 4060 passes
            // 48 where the 4060 Laptop row passes 32 for the same core count.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 4060", "AD107", KAda, "4nm (TSMC 4N)",
                18900, 115, 3072, 96, 48, 1830, 2460, KG6, 128, 272, "8.9", 24, 96, "Gen 4", 120.9), 10370);

            // ============================= NVIDIA - laptop (GeForce RTX 30) =============================
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3080 Ti Laptop GPU", "GA103", KAmp, KAmpP,
                22000, 150, 7424, 232, 96, 1125, 1590, KG6, 256, 448, "8.6", 58, 232, "Gen 3", 188.9, true, LaptopNote),
                9248, 9312);
            // This row writes its note inline instead of using LaptopNote, adding the 8GB/16GB
            // remark. 6144 × 1710 × 16 ≈ 168.1 × 10^6 gives its estimate.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3080 Laptop GPU", "GA104", KAmp, KAmpP,
                17400, 150, 6144, 192, 96, 1245, 1710, KG6, 256, 448, "8.6", 48, 192, "Gen 3", 168.1, true,
                "Laptop GPU: TGP/xung boost thay đổi theo từng máy (TDP = TGP tối đa, Base = đầu dưới"
                    + " dải xung); TOPS/TFLOPS là ước tính tại xung boost tối đa theo spec nhà sản xuất."
                    + " Gồm bản 8GB và 16GB (cùng số nhân, bus 256-bit)."),
                9372, 9436);
            // 5888 × 1485 × 16 ≈ 139.9 × 10^6, so the estimate uses the top of the laptop clock
            // range, as the laptop note states.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3070 Ti Laptop GPU", "GA104", KAmp, KAmpP,
                17400, 125, 5888, 184, 96, 1035, 1485, KG6, 256, 448, "8.6", 46, 184, "Gen 3", 139.9, true, LaptopNote),
                9376, 9440);
            // 5120 × 1620 × 16 ≈ 132.7 × 10^6.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3070 Laptop GPU", "GA104", KAmp, KAmpP,
                17400, 125, 5120, 160, 80, 1290, 1620, KG6, 256, 448, "8.6", 40, 160, "Gen 3", 132.7, true, LaptopNote),
                9373, 9437);
            // This row lists four IDs, so any of them resolves to the same record. 3840 × 1703 ×
            // 16 ≈ 104.6 × 10^6.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3060 Laptop GPU", "GA106", KAmp, KAmpP,
                12000, 115, 3840, 120, 48, 1283, 1703, KG6, 192, 336, "8.6", 30, 120, "Gen 3", 104.6, true, LaptopNote),
                9504, 9505, 9568, 9569);
            // 2560 × 1695 × 16 ≈ 69.4 × 10^6. Four IDs share this one record.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3050 Ti Laptop GPU", "GA107", KAmp, KAmpP,
                8700, 80, 2560, 80, 32, 1035, 1695, KG6, 128, 224, "8.6", 20, 80, "Gen 3", 69.4, true, LaptopNote),
                9507, 9571, 9632, 9696);
            // 2048 × 1740 × 16 ≈ 57.0 × 10^6. Its IDs are two pairs 64 apart (9634/9698 and
            // 9637/9701), the same gap seen in many laptop pairs such as 10007/10071.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3050 Laptop GPU", "GA107", KAmp, KAmpP,
                8700, 80, 2048, 64, 32, 1237, 1740, KG6, 128, 224, "8.6", 16, 64, "Gen 3", 57.0, true, LaptopNote),
                9634, 9637, 9698, 9701);

            // ============================= NVIDIA - desktop (GeForce RTX 30) =============================
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3080 10GB", "GA102", KAmp, KAmpP,
                28300, 320, 8704, 272, 96, 1440, 1710, KG6X, 320, 760, "8.6", 68, 272, "Gen 3", 238.1, false,
                "Gồm cả bản LHR (0x2216)."), 8710, 8726);
            // 384 / 8 × 19 = 912 GB/s. On the 10GB row above, 8710 and 8726 (0x2216, the LHR ID)
            // share one record.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3080 12GB", "GA102", KAmp, KAmpP,
                28300, 350, 8960, 280, 96, 1260, 1710, KG6X, 384, 912, "8.6", 70, 280, "Gen 3", 245.1),
                8714);
            // 256 / 8 × 19 = 608 GB/s on KG6X. The 3070 below uses KG6 at 448, which is 14 Gbps.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3070 Ti", "GA104", KAmp, KAmpP,
                17400, 290, 6144, 192, 96, 1575, 1770, KG6X, 256, 608, "8.6", 48, 192, "Gen 3", 174.0), 9346);
            // 9352 is the 0x2488 LHR ID from the note (0x2400 = 9216, plus 0x88 = 136).
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3070", "GA104", KAmp, KAmpP,
                17400, 220, 5888, 184, 96, 1500, 1725, KG6, 256, 448, "8.6", 46, 184, "Gen 3", 162.5, false,
                "Gồm cả bản LHR (0x2488)."), 9348, 9352);
            // 9353 is 0x2489, the LHR ID named in the note.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3060 Ti", "GA104", KAmp, KAmpP,
                17400, 200, 4864, 152, 80, 1410, 1665, KG6, 256, 448, "8.6", 38, 152, "Gen 3", 129.6, false,
                "Gồm cả bản LHR (0x2489)."), 9350, 9353);

            // Two records share the name RTX 3060 12GB. They differ only in codename, transistor
            // figure (17400 vs 12000), note and IDs; 9351 here is 0x2487.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3060 12GB", "GA104", KAmp, KAmpP,
                17400, 170, 3584, 112, 48, 1320, 1777, KG6, 192, 360, "8.6", 28, 112, "Gen 3", 101.9, false,
                "Biến thể GA104 LHR (0x2487)."), 9351);
            // 9475, 9476 and 9481 are the 0x2503, 0x2504 and 0x2509 listed in the note.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3060 12GB", "GA106", KAmp, KAmpP,
                12000, 170, 3584, 112, 48, 1320, 1777, KG6, 192, 360, "8.6", 28, 112, "Gen 3", 101.9, false,
                "Gồm các biến thể GA106 và LHR (0x2503, 0x2504, 0x2509)."), 9475, 9476, 9481);

            // The cores and clocks are the same as the 12GB rows, but the bus is 128-bit. At the
            // same 15 Gbps this gives 16 × 15 = 240 GB/s instead of 24 × 15 = 360.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3060 8GB", "GA104", KAmp, KAmpP,
                17400, 170, 3584, 112, 48, 1320, 1777, KG6, 128, 240, "8.6", 28, 112, "Gen 3", 101.9), 9415);

            // This is the first of two RTX 3050 8GB rows (GA106 here, GA107 next). They match in
            // every number except the transistor figure and are told apart by ID, 9479 versus
            // 9602.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3050 8GB", "GA106", KAmp, KAmpP,
                12000, 130, 2560, 80, 32, 1550, 1777, KG6, 128, 224, "8.6", 20, 80, "Gen 3", 72.8), 9479);
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3050 8GB", "GA107", KAmp, KAmpP,
                8700, 130, 2560, 80, 32, 1550, 1777, KG6, 128, 224, "8.6", 20, 80, "Gen 3", 72.8), 9602);
            // 96 / 8 × 14 = 168 GB/s. 2304 × 1470 × 16 ≈ 54.2 × 10^6.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 3050 6GB", "GA107", KAmp, KAmpP,
                8700, 70, 2304, 72, 32, 1042, 1470, KG6, 96, 168, "8.6", 18, 72, "Gen 3", 54.2), 9604);

            // 9521 and 9585 are the 0x2531 and 0x2571 in the note. This row uses the KG6Ecc memory
            // constant.
            Add(b, VendorNvidia, Nv("NVIDIA RTX A2000", "GA106", KAmp, KAmpP,
                12000, 70, 3328, 104, 48, 562, 1200, KG6Ecc, 192, 288, "8.6", 26, 104, "Gen 3", 63.9, false,
                "Gồm bản 6GB (0x2531) và 12GB (0x2571), cùng số nhân, bus và băng thông."), 9521, 9585);

            // The base clock is null because it is unpublished. The boost follows the note: 2816 ×
            // 2 × 2130 MHz ≈ 12.0 TFLOPS.
            Add(b, VendorNvidia, Nv("NVIDIA RTX 2000 Ada Generation", "AD107", KAda, "4nm (TSMC 4N)",
                18900, 70, 2816, 88, 48, null, 2130, KG6Ecc, 128, 224, "8.9", 22, 88, "Gen 4", 96.0, false,
                "NVIDIA không công bố xung cơ bản; xung boost suy ra từ công bố 12 TFLOPS FP32."), 10416);

            // ============================= NVIDIA - laptop (GeForce RTX 20 - Turing TU106/TU104) =============================
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 2060 Laptop GPU", "TU106", KTur, KTurP,
                10800, 115, 1920, 120, 48, 960, 1200, KG6, 192, 336, "7.5", 30, 240, "Gen 2", null, true,
                "Laptop GPU (gồm biến thể Max-Q cùng Device ID): xung boost thay đổi theo máy nên"
                    + " không ước tính INT8 TOPS."), 7953, 7954, 7957, 8017, 8021);
            // As on the 2060 Laptop row, the last estimate is null per the note. From here on both
            // clocks are null too, while the 1:8 count pair (36 and 288) is kept.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 2070 Laptop GPU", "TU106", KTur, KTurP,
                10800, 115, 2304, 144, 64, null, null, KG6, 256, 448, "7.5", 36, 288, "Gen 2", null, true,
                "Laptop GPU (gồm biến thể Max-Q cùng Device ID): xung boost thay đổi theo máy nên"
                    + " không ước tính INT8 TOPS."), 7952, 8020);
            // Each Turing laptop ID pair here is 64 apart: 7825/7889, 7824/7888 and 7827/7891.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 2070 SUPER Laptop GPU", "TU104", KTur, KTurP,
                13600, 115, 2560, 160, 64, null, null, KG6, 256, 448, "7.5", 40, 320, "Gen 2", null, true,
                "Laptop GPU (gồm biến thể Max-Q cùng Device ID): xung boost thay đổi theo máy"
                    + " nên không ước tính INT8 TOPS."), 7825, 7889);
            // The 2080 Laptop and the 2070 SUPER Laptop share TU104, the 256-bit bus and 448 GB/s.
            // They differ in power (150 vs 115), cores and the count pair.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 2080 Laptop GPU", "TU104", KTur, KTurP,
                13600, 150, 2944, 184, 64, null, null, KG6, 256, 448, "7.5", 46, 368, "Gen 2", null, true,
                "Laptop GPU (gồm biến thể Max-Q cùng Device ID): xung boost thay đổi theo máy"
                    + " nên không ước tính INT8 TOPS."), 7824, 7888);
            // The 2080 SUPER Laptop reuses the note text of the rows above word for word.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 2080 SUPER Laptop GPU", "TU104", KTur, KTurP,
                13600, 150, 3072, 192, 64, null, null, KG6, 256, 448, "7.5", 48, 384, "Gen 2", null, true,
                "Laptop GPU (gồm biến thể Max-Q cùng Device ID): xung boost thay đổi theo máy"
                    + " nên không ước tính INT8 TOPS."), 7827, 7891);

            // ============================= NVIDIA - laptop (GeForce GTX 16 - Turing TU117 / TU116) =============================
            Add(b, VendorNvidia, Nv("NVIDIA GeForce GTX 1650 Laptop GPU", "TU117", KTur, KTurP,
                4700, 50, 896, 56, 32, 1395, 1560, "GDDR5 / GDDR6", 128, null, "7.5", 0, 0, null, null, true,
                "Băng thông phụ thuộc loại VRAM: 128 GB/s (GDDR5) hoặc 192 GB/s (GDDR6), cùng"
                    + " Device ID nên để trống."), 8081, 8082, 8084, 8086, 8089, 8093);
            // The 1650 Laptop row above passes a literal "GDDR5 / GDDR6" and a null bandwidth,
            // because 128 / 8 × 8 = 128 and 128 / 8 × 12 = 192 both fit. The 1650 Ti passes no
            // note at all.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce GTX 1650 Ti Laptop GPU", "TU117", KTur, KTurP,
                4700, 50, 1024, 64, 32, 1350, 1485, KG6, 128, 192, "7.5", 0, 0, null, null, true), 8085, 8594);
            // 192 / 8 × 12 = 288 GB/s. The GTX 16 rows pass 0, 0 and null where RTX rows have core
            // counts and a PCIe string.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce GTX 1660 Ti Laptop GPU", "TU116", KTur, KTurP,
                6600, 80, 1536, 96, 48, 1455, 1590, KG6, 192, 288, "7.5", 0, 0, null, null, true), 8593, 8657);

            // ============================= AMD - laptop (Radeon RX 7600M XT - RDNA3, Navi 33) =============================
            Add(b, VendorAmd, Amd("AMD Radeon RX 7600M XT", "Navi 33", "RDNA 3", "6nm (TSMC N6)",
                13300, 120, 2048, 128, 64, null, null, KG6, 128, 288, 32, 64, KWmma, true,
                "RT Cores = Ray Accelerators (1/CU); Tensor Cores = AI Accelerators (2/CU). Không"
                    + " công bố INT8 TOPS chính thức; xung phụ thuộc TGP của từng máy."), 29680);

            // ============================= AMD - APU Ryzen (Radeon 680M / 780M / 760M) =============================
            Add(b, VendorAmd, Amd("AMD Radeon 680M", "Rembrandt", "RDNA 2", "6nm (TSMC N6)",
                13100, null, 768, 48, 8, null, 2200, KShared, null, null,
                12, 0, null, true,
                "iGPU 12 CU dùng chung RAM hệ thống (DDR5/LPDDR5); xung tối đa 2200-2400 MHz tùy"
                    + " SKU Ryzen. Device ID 0x1681 cũng được dùng cho Radeon 660M."), 5761);
            // 5761 on the 680M row is 0x1681 and 5567 here is 0x15BF, the IDs named in the notes.
            // Only these two Radeon iGPUs carry IDs.
            Add(b, VendorAmd, Amd("AMD Radeon 780M", "Phoenix", "RDNA 3", "4nm (TSMC N4)",
                25000, null, 768, 48, 8, null, 2700, KShared, null, null,
                12, 24, KWmma, true,
                "iGPU 12 CU dùng chung RAM hệ thống (DDR5/LPDDR5). Device ID 0x15BF cũng được"
                    + " dùng cho Radeon 760M."), 5567);
            // No IDs are passed because the 760M shares 0x15BF with the 780M. 512 shaders over 8
            // CUs is 64 per CU, the same ratio as 768 over 12.
            Add(b, VendorAmd, Amd("AMD Radeon 760M", "Phoenix", "RDNA 3", "4nm (TSMC N4)",
                25000, null, 512, 32, 8, null, 2600, KShared, null, null,
                8, 16, KWmma, true,
                "iGPU 8 CU dùng chung RAM hệ thống. Chỉ khớp theo tên vì dùng chung Device ID với"
                    + " Radeon 780M."));

            // ============================= AMD - laptop (Radeon RX 6600M - RDNA2, Navi 23) =============================
            Add(b, VendorAmd, Amd("AMD Radeon RX 6600M", "Navi 23", "RDNA 2", "7nm (TSMC N7)",
                11060, 100, 1792, 112, 64, null, 2177, KG6, 128, 224, 28, 0, null, true,
                "Chỉ khớp theo tên vì Device ID 0x73FF dùng chung với RX 6600 / 6600 XT. Xung boost"
                    + " theo spec AMD (Game Clock thấp hơn)."));

            // ============================= AMD - iGPU RDNA3.5 Strix Point (Ryzen AI 300 series) =============================
            Add(b, VendorAmd, Amd("AMD Radeon 880M", "Strix Point", "RDNA 3.5", "4nm (TSMC N4P)",
                null, null, 768, 48, null, null, 2900, KShared, null, null,
                12, 24, KWmma, true,
                "iGPU 12 CU dùng chung RAM hệ thống (LPDDR5X/DDR5). Chỉ khớp theo tên vì Radeon"
                    + " 880M và 890M thường dùng chung Device ID. FP32 tính theo cách AMD công bố"
                    + " (RDNA 3/3.5 có dual-issue nên gấp đôi Shaders x 2 x xung)."));
            // Under the notes' dual-issue rule the 880M gives 768 × 2 × 2900 MHz × 2 ≈ 8.9 TFLOPS,
            // and this 890M gives 1024 × 2 × 2900 × 2 ≈ 11.9.
            Add(b, VendorAmd, Amd("AMD Radeon 890M", "Strix Point", "RDNA 3.5", "4nm (TSMC N4P)",
                null, null, 1024, 64, null, null, 2900, KShared, null, null,
                16, 32, KWmma, true,
                "iGPU 16 CU dùng chung RAM hệ thống (LPDDR5X/DDR5). Chỉ khớp theo tên vì Radeon"
                    + " 880M và 890M thường dùng chung Device ID. FP32 tính theo cách AMD công bố"
                    + " (RDNA 3/3.5 có dual-issue nên gấp đôi Shaders x 2 x xung)."));
            // 2560 × 2 × 2900 × 2 ≈ 29.7 TFLOPS by the same rule. The transistor, power and ROP
            // slots are null.
            Add(b, VendorAmd, Amd("AMD Radeon 8060S", "Strix Halo", "RDNA 3.5", "4nm (TSMC N4P)",
                null, null, 2560, 160, null, null, 2900, KShared, null, null,
                40, 80, KWmma, true,
                "iGPU 40 CU (dòng Ryzen AI Max), dùng chung bộ nhớ LPDDR5X của hệ thống nên không"
                    + " có bus/băng thông VRAM riêng. Chỉ khớp theo tên. FP32 tính theo cách AMD công bố"
                    + " (RDNA 3/3.5 có dual-issue nên gấp đôi Shaders x 2 x xung)."));

            // ============================= AMD RDNA 3 laptop / desktop (RX 7600M / 7900 XTX...) =============================
            Add(b, VendorAmd, Amd("AMD Radeon RX 7600M", "Navi 33", "RDNA 3", "6nm (TSMC N6)",
                13300, null, 1792, 112, 64, null, null, KG6, 128, null, 28, 56, KWmma, true,
                "Chỉ khớp theo tên vì Device ID dùng chung với RX 7600M XT / 7600S. TGP, xung và"
                    + " băng thông phụ thuộc từng máy nên để trống."));
            // 6144 × 2 × 2500 MHz × 2 ≈ 61.4 TFLOPS. 384 / 8 × 20 = 960 GB/s.
            Add(b, VendorAmd, Amd("AMD Radeon RX 7900 XTX", "Navi 31", "RDNA 3", "5nm (TSMC N5, GCD) + 6nm (TSMC N6, MCD)",
                57700, 355, 6144, 384, 192, null, 2500, KG6, 384, 960, 96, 192, KWmma, false,
                "Chỉ khớp theo tên vì RX 7900 XTX / XT / GRE dùng chung Device ID. FP32"
                    + " tính theo cách AMD công bố (RDNA 3/3.5 có dual-issue nên gấp đôi Shaders"
                    + " x 2 x xung)."));
            // 320 / 8 × 20 = 800 GB/s. 5376 × 2 × 2400 × 2 ≈ 51.6 TFLOPS.
            Add(b, VendorAmd, Amd("AMD Radeon RX 7900 XT", "Navi 31", "RDNA 3", "5nm (TSMC N5, GCD) + 6nm (TSMC N6, MCD)",
                57700, 315, 5376, 336, 192, null, 2400, KG6, 320, 800, 84, 168, KWmma, false,
                "Chỉ khớp theo tên vì RX 7900 XTX / XT / GRE dùng chung Device ID. FP32"
                    + " tính theo cách AMD công bố (RDNA 3/3.5 có dual-issue nên gấp đôi Shaders"
                    + " x 2 x xung)."));
            // The ROP count is null. 256 / 8 × 18 = 576 GB/s. All three Navi 31 rows omit IDs
            // because they share one.
            Add(b, VendorAmd, Amd("AMD Radeon RX 7900 GRE", "Navi 31", "RDNA 3", "5nm (TSMC N5, GCD) + 6nm (TSMC N6, MCD)",
                57700, 260, 5120, 320, null, null, 2245, KG6, 256, 576, 80, 160, KWmma, false,
                "Chỉ khớp theo tên vì RX 7900 XTX / XT / GRE dùng chung Device ID. FP32"
                    + " tính theo cách AMD công bố (RDNA 3/3.5 có dual-issue nên gấp đôi Shaders"
                    + " x 2 x xung)."));

            // ============================= Qualcomm - iGPU Adreno X1 (Snapdragon X / Windows on ARM) =============================
            // Qualcomm không công bố số ALU / xung / Device ID cho GPU Adreno X1 nên chỉ khớp theo tên.
            Add(b, VendorQualcomm, Adreno("Qualcomm Adreno X1-85 GPU", "Adreno X1", "Adreno X1",
                    "4nm (TSMC N4P)", null, null, null, null, null, true,
                    "GPU tích hợp trong SoC Snapdragon X Elite / X Plus (Windows on ARM), dùng chung LPDDR5X của hệ thống."
                        + " Qualcomm công bố tối đa 4.6 TFLOPS FP32 nhưng một số SKU thấp hơn, đồng thời không công bố số ALU/xung nên"
                        + " các ô này để trống. NPU Hexagon là khối riêng, không tính vào GPU. Chưa có Device ID xác nhận nên chỉ khớp"
                        + " theo tên (có thể bổ sung Device ID qua gpu_specs.json).",
                    new[] { "ADRENO X1-85" }));
            // The Adreno rows pass an alias array already in upper case. The Vega record instead
            // passes its alias through NormalizeName. Neither Adreno row has an ID, so only the
            // alias or the name can match.
            Add(b, VendorQualcomm, Adreno("Qualcomm Adreno X1-45 GPU", "Adreno X1", "Adreno X1",
                    "4nm (TSMC N4P)", null, null, null, null, null, true,
                    "GPU tích hợp trong SoC Snapdragon X Plus 8 nhân (Windows on ARM), dùng chung LPDDR5X của hệ thống."
                        + " Qualcomm công bố khoảng 1.7 TFLOPS FP32, không công bố số ALU/xung nên các ô này để trống. Chưa có Device ID"
                        + " xác nhận nên chỉ khớp theo tên (có thể bổ sung Device ID qua gpu_specs.json).",
                    new[] { "ADRENO X1-45" }));

            // ============================= Intel - iGPU UHD / Iris Xe (laptop và desktop) =============================
            var raptorLakeGt1 = Igpu("Intel UHD Graphics (Raptor Lake GT1)",
                "Raptor Lake", "Xe-LP (Gen12.2)", "10nm (Intel 7)", 24, 8, 16, 300, 1500, false,
                "24 EU = 192 shader, tối đa khoảng 0.58 TFLOPS FP32. iGPU dùng chung RAM hệ thống"
                + " nên không có bus/băng thông VRAM riêng.");
            // 24 EU × 8 = 192 shaders, and 192 × 2 × 1500 MHz ≈ 0.58 TFLOPS, the figure in the
            // note. The record is kept in a local so it can be used both here and on the next
            // line.
            Add(b, VendorIntel, raptorLakeGt1, 42888);
            // After being registered under 42888, the same record value is also stored on the
            // builder as FamilyIntelUhd.
            b.FamilyIntelUhd = raptorLakeGt1;
            // The UHD 770 passes no IDs, so it relies on its name. Its boost slot holds the 1550
            // MHz Alder Lake figure from the note.
            Add(b, VendorIntel, Igpu("Intel UHD Graphics 770",
                "Raptor Lake-S / Alder Lake-S", "Xe-LP (Gen12.2)", "10nm (Intel 7)", 32, 8, 16, 300, 1550, false,
                "Xung boost tối đa 1550 MHz (Alder Lake) hoặc 1650 MHz (Raptor Lake). iGPU dùng chung"
                + " RAM hệ thống nên không có bus/băng thông VRAM riêng."));
            // The UHD 620 covers four IDs with one record and passes true, as the Coffee Lake-H
            // 630 row does.
            Add(b, VendorIntel, Igpu("Intel UHD Graphics 620", "Kaby Lake-R / Whiskey Lake-U GT2",
                "Gen9.5", "14nm", 24, 3, 24, 300, 1150, true, SharedRamNote), 16032, 16041, 22807, 39713);
            // Two UHD 630 rows hold the same numbers. Coffee Lake-H (16027) passes true and the
            // Coffee Lake-S / Comet Lake-S row (five IDs) passes false.
            Add(b, VendorIntel, Igpu("Intel UHD Graphics 630", "Coffee Lake-H GT2",
                "Gen9.5", "14nm", 24, 3, 24, 350, 1150, true, SharedRamNote), 16027);
            Add(b, VendorIntel, Igpu("Intel UHD Graphics 630", "Coffee Lake-S / Comet Lake-S GT2",
                "Gen9.5", "14nm", 24, 3, 24, 350, 1150, false, SharedRamNote), 16017, 16018, 16024, 39877, 39880);
            // At the 8 shaders per EU of the Raptor Lake note, 96 EU × 8 × 2 × 1300 MHz ≈ 2.0
            // TFLOPS. This record is also reused on the lines below.
            var tigerLakeGt2U96 = Igpu("Intel Iris Xe Graphics (Tiger Lake, 96 EU)", "Tiger Lake-LP GT2",
                "Xe-LP (Gen12.1)", "10nm SuperFin", 96, 24, 48, 400, 1300, true,
                "Cấu hình 96 EU (Core i7-1165G7...). Cùng Device ID có SKU 80 EU (Core i5-1135G7...)."
                + " iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng.");
            // This registers the 96 EU Tiger Lake record under 39497 before it is stored as
            // FamilyIrisXe.
            Add(b, VendorIntel, tigerLakeGt2U96, 39497);
            // FamilyIrisXe holds the 96 EU configuration. The 80 EU Tiger Lake record below is
            // registered but not stored as a family.
            b.FamilyIrisXe = tigerLakeGt2U96;
            // The 80 EU row scales the 96 EU figures by 80/96: 20 and 40 instead of 24 and 48,
            // with the same clocks.
            Add(b, VendorIntel, Igpu("Intel Iris Xe Graphics (Tiger Lake, 80 EU)", "Tiger Lake-LP GT2",
                "Xe-LP (Gen12.1)", "10nm SuperFin", 80, 20, 40, 400, 1300, true,
                "Cấu hình 80 EU (Core i5-1135G7...). Cùng Device ID có SKU 96 EU."
                + " iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng."), 39488);
            // The Alder Lake-P 96 EU and 80 EU rows each pass a single ID, 18086 and 18088, with
            // boosts of 1400 and 1300 MHz.
            Add(b, VendorIntel, Igpu("Intel UHD / Iris Xe Graphics (Alder Lake-P GT2, 96 EU)",
                "Alder Lake-P GT2", "Xe-LP (Gen12.2)", "Intel 7 (10nm ESF)", 96, 24, 48, 300, 1400, true,
                "Cấu hình 96 EU (Core i7-12xxP/H). Một số SKU thấp hơn dùng ít EU hơn trên cùng Device ID."
                + " iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng."), 18086);
            // This row keeps the 80/24/48-style scaling (80, 20, 40) seen in the Tiger Lake 80 EU
            // row.
            Add(b, VendorIntel, Igpu("Intel UHD / Iris Xe Graphics (Alder Lake-P GT2, 80 EU)",
                "Alder Lake-P GT2", "Xe-LP (Gen12.2)", "Intel 7 (10nm ESF)", 80, 20, 40, 300, 1300, true,
                "Cấu hình 80 EU (Core i5-12xxP/U). Một số SKU khác dùng ít EU hơn trên cùng Device ID (UHD 64 EU...)."
                + " iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng."),
                18088);
            // The EU counts and boost are null because the note says the SKU cannot be told from
            // the ID. Nine IDs fall back to this one generic record.
            Add(b, VendorIntel, Igpu("Intel UHD / Iris Xe Graphics (Alder Lake / Raptor Lake)",
                "Alder Lake / Raptor Lake", "Xe-LP (Gen12.2)", "Intel 7 (10nm ESF)", null, null, null, 300, null, true,
                "Số EU phụ thuộc SKU CPU (64 / 80 / 96 EU) nhưng dùng chung Device ID nên không xác định được."
                + " iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng."),
                18090, 18096, 18097, 18102, 18104, 18106, 18113, 42912, 42913);

            // ============================= Intel - Arc GPU rời =============================
            Add(b, VendorIntel, Arc("Intel Arc A370M", "ACM-G11", 7200, 50, 8, 32, 64, 300, 1550, 64, 112, 50.8, true,
                "Tensor Cores = XMX Engines (16/Xe-core). INT8 TOPS ước tính = XMX x 256 ops/clk"
                    + " x xung đồ họa 1550 MHz."), 22163);
            // The Arc estimates scale with the count passed before the clocks times the clock in
            // the note. 192 × 1100 is 2.13 times 64 × 1550, and 108.1 / 50.8 ≈ 2.13.
            Add(b, VendorIntel, Arc("Intel Arc A730M", "ACM-G10", 21700, 120, 24, 96, 192, 300, 1100, 192, 336, 108.1, true,
                "Tensor Cores = XMX Engines (16/Xe-core). INT8 TOPS ước tính = XMX x 256 ops/clk"
                    + " x xung đồ họa 1100 MHz."), 22161);
            // The bandwidth is null because 256 / 8 × 17.5 = 560 and 256 / 8 × 16 = 512 share one
            // ID.
            Add(b, VendorIntel, Arc("Intel Arc A770", "ACM-G10", 21700, 225, 32, 128, 256, 2100, 2400, 256, null, 262, false,
                "Băng thông: 560 GB/s (bản 16GB, 17.5 Gbps) hoặc 512 GB/s (bản 8GB, 16 Gbps) - cùng"
                    + " Device ID nên để trống. Tensor Cores = XMX Engines."), 22176);

            // ============================= NVIDIA - laptop (GeForce MX) =============================
            Add(b, VendorNvidia, Nv("NVIDIA GeForce MX350", "GP107", KPas, KPasS,
                3300, 20, 640, 40, 16, 1354, 1468, KG5, 64, 56,
                "6.1", 0, 0, null, null, true,
                "Laptop GPU: Device ID dùng chung/khác nhau theo SKU nên chỉ khớp theo tên. Thông"
                    + " số theo Technical City / TechPowerUp (xung và TGP thay đổi theo từng máy)."));
            // The MX450 has the same 896-core TU117 setup as the 1650 Laptop on a 64-bit bus. Its
            // bandwidth is null for the same GDDR5/GDDR6 reason.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce MX450", "TU117", KTur, KTurP,
                4700, 25, 896, 56, 16, 1395, 1575, "GDDR5 / GDDR6", 64, null,
                "7.5", 0, 0, null, null, true,
                "Laptop GPU: Device ID dùng chung/khác nhau theo SKU nên chỉ khớp theo tên. Thông"
                    + " số theo Technical City / TechPowerUp (xung và TGP thay đổi theo từng máy). Băng"
                    + " thông phụ thuộc loại VRAM (GDDR5 hoặc GDDR6) nên để trống."));
            // 64 / 8 × 12 = 96 GB/s. The MX rows pass no IDs, so only their names can match.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce MX550", "TU117", KTur, KTurP,
                4700, 25, 1024, 64, 16, 1320, 1665, KG6, 64, 96,
                "7.5", 0, 0, null, null, true,
                "Laptop GPU: Device ID dùng chung/khác nhau theo SKU nên chỉ khớp theo tên. Thông"
                    + " số theo Technical City / TechPowerUp (xung và TGP thay đổi theo từng máy)."));

            // ============================= NVIDIA - desktop (GeForce GTX 10 / GTX 16 / RTX 20) =============================
            // 1050 và 1050 Ti
            Add(b, VendorNvidia, Nv("NVIDIA GeForce GTX 1050", "GP107", KPas, KPasS,
                3300, 75, 640, 40, 32, 1354, 1455, KG5, 128, 112,
                "6.1", 0, 0, null, null, false,
                "Bản laptop có TGP/xung khác bản desktop."), 7297);
            // The 1050 Ti and the 1050 both give 128 / 8 × 7 = 112 GB/s and differ mainly in cores
            // (768 vs 640). Their IDs, 7298 and 7297, are adjacent.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce GTX 1050 Ti", "GP107", KPas, KPasS,
                3300, 75, 768, 48, 32, 1290, 1392, KG5, 128, 112,
                "6.1", 0, 0, null, null, false,
                "Bản laptop có TGP/xung khác bản desktop."), 7298);

            // The desktop 1650 passes null bandwidth like the laptop row, but with one ID, 8066,
            // and false.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce GTX 1650", "TU117", KTur, KTurP,
                4700, 75, 896, 56, 32, 1485, 1665, "GDDR5 / GDDR6", 128, null,
                "7.5", 0, 0, null, null, false,
                "Băng thông: 128 GB/s (GDDR5) hoặc 192 GB/s (GDDR6) tùy phiên bản nên để trống."), 8066);
            // Both IDs map to one record holding 1920 cores. The note records that the 12GB model
            // has 2176.
            Add(b, VendorNvidia, Nv("NVIDIA GeForce RTX 2060", "TU106", KTur, KTurP,
                10800, 160, 1920, 120, 48, 1365, 1680, KG6, 192, 336,
                "7.5", 30, 240, "Gen 2", null, false,
                "Bản RTX 2060 12GB dùng cấu hình cao hơn (2176 CUDA Cores)."), 7944, 7817);

            // ============================= AMD - desktop RDNA 2 / RDNA 3 (Navi 23 / Navi 33) =============================
            Add(b, VendorAmd, Amd("AMD Radeon RX 6600", "Navi 23", "RDNA 2", "7nm (TSMC N7)",
                11060, 132, 1792, 112, 64, 1626, 2491, KG6, 128, 224,
                28, 0, null, false,
                "Chỉ khớp theo tên vì Device ID 0x73FF dùng chung với RX 6600 XT / 6600M."));
            // On RDNA 2 rows the count after bandwidth is the CU count, 2048 / 64 = 32 here,
            // followed by 0 and null. On RDNA 3 rows a second count and KWmma follow instead.
            Add(b, VendorAmd, Amd("AMD Radeon RX 6600 XT", "Navi 23", "RDNA 2", "7nm (TSMC N7)",
                11060, 160, 2048, 128, 64, 1968, 2589, KG6, 128, 256,
                32, 0, null, false,
                "Chỉ khớp theo tên vì Device ID 0x73FF dùng chung với RX 6600 / 6600M."));
            // 2048 × 2 × 2655 MHz × 2 ≈ 21.7 TFLOPS under the dual-issue rule in the note.
            Add(b, VendorAmd, Amd("AMD Radeon RX 7600", "Navi 33", "RDNA 3", "6nm (TSMC N6)",
                13300, 165, 2048, 128, 64, 1720, 2655, KG6, 128, 288,
                32, 64, KWmma, false,
                "Chỉ khớp theo tên vì Device ID 0x7480 dùng chung với RX 7600 XT / 7600M XT / PRO"
                    + " W7600. FP32 theo cách AMD công bố (dual-issue)."));
            // The base clock is null. 2048 × 2 × 2755 × 2 ≈ 22.6 TFLOPS.
            Add(b, VendorAmd, Amd("AMD Radeon RX 7600 XT", "Navi 33", "RDNA 3", "6nm (TSMC N6)",
                13300, 190, 2048, 128, 64, null, 2755, KG6, 128, 288,
                32, 64, KWmma, false,
                "Chỉ khớp theo tên vì Device ID 0x7480 dùng chung với RX 7600. FP32 theo cách AMD"
                    + " công bố (dual-issue)."));

            // ============================= AMD - APU Ryzen (Radeon Vega) =============================
            Add(b, VendorAmd, new GpuSpecRecord
            {
                CommercialName = "AMD Radeon(TM) Vega Graphics (Ryzen APU)",
                Codename = "Raven Ridge / Picasso / Renoir / Cezanne",
                Architecture = "GCN 5 (Vega)", ShaderUnitName = "Stream Processors (SPs) / Compute Units",
                MemoryType = KShared, ShaderUnitLabel = "Stream Processors", IsLaptop = true,
                Notes = "Radeon Vega 3 - Vega 11: số CU, tiến trình (14nm/12nm/7nm) và xung phụ thuộc "
                    + "SKU Ryzen nhưng dùng chung Device ID nên để trống. iGPU dùng chung RAM hệ thống "
                    + "nên không có bus/băng thông VRAM riêng.",
                Aliases = new[] { NormalizeName("Radeon Vega") },
            }, 5597, 5592, 5686, 5688, 5708);

            // ============================= Intel - Arc desktop =============================
            Add(b, VendorIntel, Arc("Intel Arc A380", "ACM-G11", 7200, 75, 8, 32, 64, 2000, 2450, 96, 186, null, false,
                "Tensor Cores = XMX Engines (16/Xe-core). Không công bố INT8 TOPS chính thức"
                    + " nên để trống."), 22181);
            // The A750 gives 256 / 8 × 16 = 512 GB/s, while the A770 leaves bandwidth null. Like
            // the A380, the A750 passes null for the estimate because no official figure exists.
            Add(b, VendorIntel, Arc("Intel Arc A750", "ACM-G10", 21700, 225, 28, 112, 224, 2050, 2400, 256, 512, null, false,
                "Tensor Cores = XMX Engines (16/Xe-core). Không công bố INT8 TOPS chính thức"
                    + " nên để trống."), 22177);

            // This runs on the same builder only after every embedded record above has been added,
            // and before the builder is returned.
            AddExtendedCatalog(b);
            return b;
        }
    }
}
