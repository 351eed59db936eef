/*
 * Static helpers and constants that build GPU specification records for a builder-based catalog.
 * AddExtendedCatalog fills the builder by running the per-family and per-vendor add steps one
 * after another. The factory helpers turn a few given figures, such as Xe core or Apple GPU core
 * counts, into full records by multiplying out the per-core unit counts. AddIdsByNameDie attaches
 * extra device IDs to a record that an earlier step already put in the builder. I8 estimates INT8
 * throughput from tensor-core count and boost clock when a maker figure is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Text.RegularExpressions;

namespace SysInfoWpf
{
    public static partial class GpuSpecsDb
    {
        // ============================================================
        // Architecture / package / memory label constants
        // ============================================================
        private const string KPas = "Pascal";
        private const string KPasS = "14nm (Samsung 14LPP)";
        private const string KPasT = "16nm (TSMC 16FF)";
        private const string KTur = "Turing";
        private const string KTurP = "12nm (TSMC 12FFN)";
        private const string KAmp = "Ampere";
        private const string KAmpP = "8nm (Samsung 8N)";
        private const string KAda = "Ada Lovelace";
        private const string KAdaP = "4nm (TSMC 4N)";
        private const string KBw = "Blackwell";
        private const string KBwP = "4nm (TSMC 4N)";
        private const string KG5 = "GDDR5";
        private const string KG6 = "GDDR6";
        private const string KG6X = "GDDR6X";
        private const string KG7 = "GDDR7";
        private const string KG6Ecc = "GDDR6 (ECC)";
        private const string KG7Ecc = "GDDR7 (ECC)";
        private const string KShared = "Shared System Memory";
        private const string KWmma = "WMMA AI Accelerator";
        private const string KMobileNote = "Laptop GPU: TGP/xung thay đổi theo từng máy; số nào hãng không công bố cho bản Laptop được để trống thay vì đoán.";
        private const string KWsLaptopNote = "Dòng Workstation Laptop (driver NVIDIA RTX Enterprise): xung và TGP do hãng laptop cấu hình; bản Laptop không bật ECC cho VRAM.";
        /// <summary>
        /// Family appends this note to every record it creates, after any caller note.
        /// </summary>
        private const string KFamilyNote = "Device ID dùng chung cho nhiều SKU khác số nhân / xung / bus - chỉ biết chắc die và kiến trúc. Tên thật do driver báo sẽ chọn đúng SKU.";
        private const string KBootCampNote = "Windows Boot Camp chỉ hỗ trợ Mac chip Intel. Trên Mac Apple Silicon, Windows chạy trong máy ảo nên GPU thường hiện dưới dạng card ảo; bản ghi này dùng khi tên GPU Apple xuất hiện.";

        // ============================================================
        // Vendor ID values
        // ============================================================
        public const uint VendorNvidia = 0x10DE;
        /// <summary>
        /// PCI vendor IDs; AddIdsByNameDie compares them with the key of each builder entry.
        /// </summary>
        public const uint VendorAmd = 0x1002;
        public const uint VendorIntel = 0x8086;
        public const uint VendorQualcomm = 0x5143;
        public const uint VendorApple = 0x106B;

        public const string CacheFileName = "gpu_specs.json";
        public const string TierLabelPciId = "Tầng 1 · Khớp PCI Device ID";
        public const string TierLabelName = "Tầng 2 · Khớp tên mẫu (Regex)";
        public const string TierLabelReference = "[N/A - Chưa có trong CSDL]";

        /// <summary>
        /// 4 × 1024 × 1024 = 4,194,304 bytes.
        /// </summary>
        private const long MaxJsonBytes = 4L * 1024 * 1024;
        private const int MaxJsonRecords = 5000;
        public const string GeminiAppUrl = "https://gemini.google.com/app";
        private const int MaxQueryTokenLength = 120;
        private const string LaptopNote = "Laptop GPU: TGP/xung boost thay đổi theo từng máy (TDP = TGP tối đa, Base = đầu dưới dải xung); TOPS/TFLOPS là ước tính tại xung boost tối đa theo spec nhà sản xuất.";
        private const string SharedRamNote = "iGPU dùng chung RAM hệ thống nên không có bus/băng thông VRAM riêng.";

        /// <summary>
        /// CultureInvariant keeps case-insensitive matching the same whatever the current culture
        /// is.
        /// </summary>
        private const RegexOptions Rx = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

        public const string EccYesText = "Hỗ trợ bộ nhớ sửa lỗi ECC (Tăng độ ổn định render/tính toán)";
        public const string EccNoText = "Non-ECC";
        public const string IsvYesText = "Đạt chuẩn tối ưu ISV cho AutoCAD, SolidWorks, Maya, Blender, Adobe Premiere";
        public const string AiFwNvidiaTensor = "DirectML Available • ONNX Runtime • CUDA / TensorRT Compatible";
        private const string ApiDx12U = "DirectX 12 Ultimate (FL 12_2)";
        private const string ApiDx121 = "DirectX 12 (FL 12_1)";
        private const string SocBus = "SoC Bus nội bộ (Ring Bus / Infinity Fabric - không qua khe PCIe)";
        private const string NoWinDriver = "Không hỗ trợ (driver Windows)";
        public const string NaRef = "N/A - chưa có trong CSDL, bấm Google để tra";
        /// <summary>
        /// The leading space lets this be appended straight after a wattage figure.
        /// </summary>
        private const string DynBoost25 = " (+25W Dynamic Boost, tùy thiết kế máy)";

        private static CultureInfo ViCulture()
        {
            // Falls back to the invariant culture when the system cannot supply vi-VN, so number
            // formatting still works.
            try { return CultureInfo.GetCultureInfo("vi-VN"); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// Estimates INT8 TOPS as 512 operations per tensor core per clock; MHz × 10^6 cycles per
        /// second ÷ 10^12 reduces to dividing by 10^6.
        /// </summary>
        private static double? I8(int tensor, double? boostMhz)
        {
            // The `is not > 0` pattern rejects a null boost as well as zero or negative values, so
            // missing data yields null rather than 0.
            if (tensor <= 0 || boostMhz is not > 0) return null;
            // Example: 184 tensor cores at 2520 MHz gives 184 × 512 × 2520 / 1,000,000 =
            // 237.40416, rounded to 237.4.
            return Math.Round(tensor * 512.0 * boostMhz.Value / 1_000_000.0, 1);
        }

        /// <summary>
        /// N0 with vi-VN groups thousands with dots, so 1000 reads "1.000"; under the invariant
        /// fallback it reads "1,000".
        /// </summary>
        private static string Tops(int tops) => $"Lên đến {tops.ToString("N0", ViCulture())} AI TOPS (hãng công bố)";

        /// <summary>
        /// Builds a record for a device ID shared by several SKUs: it sets IsFamily and marks
        /// CountsKnown false, and it leaves unit counts, clocks and bandwidth unset.
        /// </summary>
        private static GpuSpecRecord Family(
            string name, string codename, string arch, string process,
            string unitName, string unitLabel, string memType, string cc,
            bool laptop, string notes)
            => new()
            {
                CommercialName = name, Codename = codename, Architecture = arch, ProcessNm = process,
                ShaderUnitName = unitName, ShaderUnitLabel = unitLabel, MemoryType = memType,
                CudaComputeCapability = cc, IsLaptop = laptop, IsFamily = true, CountsKnown = false,
                Notes = string.IsNullOrEmpty(notes) ? KFamilyNote : $"{notes} {KFamilyNote}"
            };

        /// <summary>
        /// Derives every unit count from the Xe core count. For example, 20 cores gives 2560 ALUs,
        /// 160 TMUs, 320 XMX units and 20 RT units. CudaCores carries the Xe core count itself,
        /// shown under the "Xe Cores" label.
        /// </summary>
        private static GpuSpecRecord Xe2(
            string name, string codename, string arch, string process,
            double? transistorsM, double? tdp, int xeCores, int? rops, double? boostMhz,
            string memType, int? busBits, double? bandwidth, double? int8Tops,
            bool laptop, string notes, params string[] aliases)
        {
            // 128 ALUs per Xe core; FP32 TFLOPS is then computed from this total and the boost
            // clock.
            int alus = xeCores * 128;
            return new GpuSpecRecord
            {
                CommercialName = name, Codename = codename, Architecture = arch, ProcessNm = process,
                TransistorsMillion = transistorsM, TdpWatts = tdp, ShaderUnitName = "Shading Units",
                ShadersCount = alus, RopsCount = rops, TmusCount = xeCores * 8,
                Fp32Tflops = Tflops(alus, boostMhz, 1.0), BoostClockMhz = boostMhz,
                MemoryType = memType, BusWidthBits = busBits, BandwidthGbps = bandwidth,
                RtCores = xeCores, TensorCores = xeCores * 16, TensorCoreGen = "XMX",
                EstimatedInt8Tops = int8Tops, CudaCores = xeCores, ShaderUnitLabel = "Xe Cores",
                IsLaptop = laptop, Notes = notes,
                Aliases = NormAliases(aliases)
            };
        }

        /// <summary>
        /// Builds a record for the largest GPU-core configuration of an Apple chip. For example, 10
        /// cores gives 1280 ALUs. FP32 is taken as given, not derived. RT units equal the core
        /// count only when hwRt is set, and IsLaptop is always true.
        /// </summary>
        private static GpuSpecRecord AppleGpu(
            string name, string chip, string process, int gpuCores, double? fp32,
            string mem, int? bus, double? bandwidth, bool hwRt, params string[] aliases)
            => new()
            {
                CommercialName = name, Codename = chip,
                Architecture = $"Apple GPU (Apple Silicon {chip})", ProcessNm = process,
                ShaderUnitName = "ALUs (128 / nhân GPU)", ShadersCount = gpuCores * 128,
                Fp32Tflops = fp32, MemoryType = mem, BusWidthBits = bus, BandwidthGbps = bandwidth,
                RtCores = hwRt ? gpuCores : 0, RtCoreGen = hwRt ? "Apple Gen 1" : null,
                TensorCores = 0, CudaCores = gpuCores, ShaderUnitLabel = "GPU Cores", IsLaptop = true,
                Notes = $"Cấu hình nhân GPU tối đa của chip {chip} (bản cắt nhân có ít hơn). {KBootCampNote}",
                Aliases = NormAliases(aliases)
            };

        /// <summary>
        /// Scans the builder for the first entry whose key equals the vendor and whose name and
        /// codename match exactly with ordinal, case-sensitive comparison. It adds the IDs to that
        /// record and stops. If nothing matches, it does nothing and reports nothing, so it must
        /// run after the record has been added.
        /// </summary>
        private static void AddIdsByNameDie(
            Builder b, uint vendor, string commercialName, string codename, params uint[] deviceIds)
        {
            foreach (KeyValuePair<uint, GpuSpecRecord> kv in b.Records)
            {
                if (kv.Key != vendor) continue;
                if (!string.Equals(kv.Value.CommercialName, commercialName, StringComparison.Ordinal)) continue;
                if (!string.Equals(kv.Value.Codename, codename, StringComparison.Ordinal)) continue;
                AddIds(b, vendor, kv.Value, deviceIds);
                return;
            }
        }

        /// <summary>
        /// The steps run in a fixed order, and each step's records are already in the builder when
        /// the next begins, so a later step can look up records from earlier ones by name.
        /// </summary>
        private static void AddExtendedCatalog(Builder t)
        {
            AddNvidiaPascal(t);
            AddNvidiaTuring(t);
            AddNvidiaAmpere(t);
            AddNvidiaAda(t);
            AddNvidiaBlackwell(t);
            AddAmd(t);
            AddIntel(t);
            AddQualcommApple(t);
        }
    }
}
