/*
 * Fills a GpuSpecsDb Builder with NVIDIA Ampere GPU entries, from GeForce desktop and laptop parts
 * to RTX A-series workstation cards. Most entries build one spec record with Nv, adjust it with
 * Extend, and pass it to Add with one or more hexadecimal device IDs under VendorNvidia, so each
 * listed ID maps to that record. AddIdsByName and AddIdsByNameDie pass only a model name (the
 * latter also a die string) with IDs, so no spec values for those models are built here.
 */
using System.Collections.Concurrent;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SysInfoWpf.Models;
#pragma warning disable CA1416
namespace SysInfoWpf
{
    public static partial class GpuSpecsDb
    {
        /// <summary>
        /// Every Nv row keeps one positional pattern. The fifth argument follows the die string
        /// (28300 for GA102, 22000 for GA103, 17400 for GA104, 8700 for GA107). The seventh
        /// argument is 128 times the sixteenth. The eighth argument, the seventeenth and I8's first
        /// argument are equal, and each is four times the sixteenth. I8's second argument repeats
        /// the eleventh. Keep these in step when editing a row.
        /// </summary>
        private static void AddNvidiaAmpere(Builder t)
        {
            // For the RTX 3090, 82 × 128 = 10496 and 82 × 4 = 328, matching the seventh, eighth
            // and seventeenth arguments and I8(328, 1695). Extend then sets mem to 24.
            Add(t, VendorNvidia, Nv("NVIDIA GeForce RTX 3090", "GA102", KAmp, KAmpP, 28300, 350, 10496, 328, 112, 1395, 1695, KG6X, 384, 936, "8.6", 82, 328, "Gen 3", I8(328, 1695)).Extend(mem: 24),
                0x2204);
            Add(t, VendorNvidia, Nv("NVIDIA GeForce RTX 3090 Ti", "GA102", KAmp, KAmpP, 28300, 450, 10752, 336, 112, 1560, 1860, KG6X, 384, 1008, "8.6", 84, 336, "Gen 3", I8(336, 1860)).Extend(mem: 24),
                0x2203);
            Add(t, VendorNvidia, Nv("NVIDIA GeForce RTX 3080 Ti", "GA102", KAmp, KAmpP, 28300, 350, 10240, 320, 112, 1365, 1665, KG6X, 384, 912, "8.6", 80, 320, "Gen 3", I8(320, 1665)).Extend(mem: 12),
                0x2208);

            // No spec record is built in this method for these names. 0x2207 and 0x248C both go to
            // the same name.
            AddIdsByName(t, VendorNvidia, "NVIDIA GeForce RTX 3070 Ti", 0x2207, 0x248C);
            AddIdsByName(t, VendorNvidia, "NVIDIA GeForce RTX 3070", 0x248D);
            AddIdsByName(t, VendorNvidia, "NVIDIA GeForce RTX 3060 Ti", 0x248E, 0x2414);

            // This is like AddIdsByName but also passes "GA106", so both 3060 12GB IDs and the
            // 3050 8GB ID carry that die string with the name.
            AddIdsByNameDie(t, VendorNvidia, "NVIDIA GeForce RTX 3060 12GB", "GA106", 0x2501, 0x2544);
            AddIdsByNameDie(t, VendorNvidia, "NVIDIA GeForce RTX 3050 8GB", "GA106", 0x2508);

            AddIdsByName(t, VendorNvidia, "NVIDIA GeForce RTX 3050 Laptop GPU", 0x25AB);
            // Laptop rows pass null for the tenth and eleventh arguments and so null for I8. They
            // then pass true and a note. The sixth argument equals the upper end of the pwr text
            // (95 for "35W – 95W"). This record is shared by 0x25AC and 0x25EC.
            Add(t, VendorNvidia, Nv("NVIDIA GeForce RTX 3050 6GB Laptop GPU", "GA107", KAmp, KAmpP, 8700, 95, 2560, 80, 32, null, null,
                    KG6, 96, 168, "8.6", 20, 80, "Gen 3", null, true, KMobileNote)
                    .Extend(pwr: "35W – 95W (tùy thiết kế máy)", bus: "PCIe 4.0 x8", mem: 6),
                0x25AC, 0x25EC);

            // This part is named as an RTX 20 model but filed under GA107 with the Ampere
            // constants, as its note says. Unlike most laptop rows it keeps its clocks, so I8(64,
            // 1477) is filled.
            Add(t, VendorNvidia, Nv("NVIDIA GeForce RTX 2050", "GA107", KAmp, KAmpP, 8700, 45, 2048, 64, 32, 1155, 1477,
                    KG6, 64, 112, "8.6", 16, 64, "Gen 3", I8(64, 1477), true, "Laptop GPU: tên RTX 20 nhưng dùng chip Ampere GA107 (bus 64-bit).")
                    .Extend(pwr: "30W – 45W", bus: "PCIe 4.0 x8", mem: 4),
                0x25A9, 0x25AD, 0x25ED);

            // Workstation laptop rows share KWsLaptopNote, and their Extend calls set boost to
            // false and ecc to true.
            Add(t, VendorNvidia, Nv("NVIDIA RTX A500 Laptop GPU", "GA107", KAmp, KAmpP, 8700, 60, 2048, 64, 32, null, null,
                    KG6, 64, 112, "8.6", 16, 64, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "20W – 60W (tùy thiết kế máy)", bus: "PCIe 4.0 x16 / x8 (tùy thiết kế máy)", boost: false, ecc: true, mem: 4),
                0x25BB, 0x25BD);

            Add(t, VendorNvidia, Nv("NVIDIA RTX A1000 Laptop GPU", "GA107", KAmp, KAmpP, 8700, 95, 2048, 64, 32, null, null,
                    KG6, 128, 224, "8.6", 16, 64, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "35W – 95W (tùy thiết kế máy)", bus: "PCIe 4.0 x16 / x8 (tùy thiết kế máy)", boost: false, ecc: true, mem: 4),
                0x25B9);

            Add(t, VendorNvidia, Nv("NVIDIA RTX A1000 6GB Laptop GPU", "GA107", KAmp, KAmpP, 8700, 95, 2560, 80, null, null, null,
                    KG6, 96, 168, "8.6", 20, 80, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "35W – 95W (tùy thiết kế máy)", boost: false, ecc: true, mem: 6),
                0x25BC);

            Add(t, VendorNvidia, Nv("NVIDIA RTX A2000 Laptop GPU", "GA107", KAmp, KAmpP, 8700, 95, 2560, 80, 32, null, null,
                    KG6, 128, 224, "8.6", 20, 80, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "35W – 95W (tùy thiết kế máy)", bus: "PCIe 4.0 x16 / x8 (tùy thiết kế máy)", boost: false, ecc: true, mem: 4),
                0x25B8);

            Add(t, VendorNvidia, Nv("NVIDIA RTX A2000 8GB Laptop GPU", "GA107", KAmp, KAmpP, 8700, 95, 2560, 80, 32, null, null,
                    KG6, 128, 224, "8.6", 20, 80, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "35W – 95W (tùy thiết kế máy)", boost: false, ecc: true, mem: 8),
                0x25BA);

            Add(t, VendorNvidia, Nv("NVIDIA RTX A3000 Laptop GPU", "GA104", KAmp, KAmpP, 17400, 130, 4096, 128, null, null, null,
                    KG6, 192, 264, "8.6", 32, 128, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "60W – 130W (tùy thiết kế máy)", bus: "PCIe 4.0 x16", boost: false, ecc: true, mem: 6),
                0x24B8, 0x24BB);

            // This row matches the 6GB A3000 row except for its IDs, mem, and a null fourteenth
            // argument where that row gives 264.
            Add(t, VendorNvidia, Nv("NVIDIA RTX A3000 12GB Laptop GPU", "GA104", KAmp, KAmpP, 17400, 130, 4096, 128, null, null, null,
                    KG6, 192, null, "8.6", 32, 128, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "60W – 130W (tùy thiết kế máy)", bus: "PCIe 4.0 x16", boost: false, ecc: true, mem: 12),
                0x24B9);

            Add(t, VendorNvidia, Nv("NVIDIA RTX A4000 Laptop GPU", "GA104", KAmp, KAmpP, 17400, 140, 5120, 160, null, null, null,
                    KG6, 256, 384, "8.6", 40, 160, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "80W – 140W (tùy thiết kế máy)", bus: "PCIe 4.0 x16", boost: false, ecc: true, mem: 8),
                0x24B7);

            Add(t, VendorNvidia, Nv("NVIDIA RTX A4500 Laptop GPU", "GA104", KAmp, KAmpP, 17400, 140, 5888, 184, null, null, null,
                    KG6, 256, 512, "8.6", 46, 184, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "80W – 140W (tùy thiết kế máy)", bus: "PCIe 4.0 x16", boost: false, ecc: true, mem: 16),
                0x24BA);

            Add(t, VendorNvidia, Nv("NVIDIA RTX A5000 Laptop GPU", "GA104", KAmp, KAmpP, 17400, 165, 6144, 192, null, null, null,
                    KG6, 256, 448, "8.6", 48, 192, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "80W – 165W (tùy thiết kế máy)", bus: "PCIe 4.0 x16", boost: false, ecc: true, mem: 16),
                0x24B6);

            Add(t, VendorNvidia, Nv("NVIDIA RTX A5500 Laptop GPU", "GA103", KAmp, KAmpP, 22000, 165, 7424, 232, null, null, null,
                    KG6, 256, 512, "8.6", 58, 232, "Gen 3", null, true, KWsLaptopNote)
                    .Extend(pwr: "80W – 165W (tùy thiết kế máy)", bus: "PCIe 4.0 x16", boost: false, ecc: true, mem: 16),
                0x2438);

            // Desktop workstation rows pass clocks and an I8 value. They omit the trailing laptop
            // flag and note, which the A4500 row spells out as false and null.
            Add(t, VendorNvidia, Nv("NVIDIA RTX A400", "GA107", KAmp, KAmpP, 8700, 50, 768, 24, 16, 727, 1762, KG6, 64, 96, "8.6", 6, 24, "Gen 3", I8(24, 1762))
                    .Extend(bus: "PCIe 4.0 x8", boost: false, ecc: true, mem: 4),
                0x25B2);
            Add(t, VendorNvidia, Nv("NVIDIA RTX A1000", "GA107", KAmp, KAmpP, 8700, 50, 2304, 72, 32, 727, 1462, KG6, 128, 192, "8.6", 18, 72, "Gen 3", I8(72, 1462))
                    .Extend(bus: "PCIe 4.0 x8", boost: false, ecc: true, mem: 8),
                0x25B0);
            // From the A4000 upward these rows use KG6Ecc with boost true, whereas the A400 and
            // A1000 use KG6 with boost false. The A4000 record is registered under both 0x24B0 and
            // 0x24B1.
            Add(t, VendorNvidia, Nv("NVIDIA RTX A4000", "GA104", KAmp, KAmpP, 17400, 140, 6144, 192, 96, 735, 1560, KG6Ecc, 256, 448, "8.6", 48, 192, "Gen 3", I8(192, 1560))
                    .Extend(bus: "PCIe 4.0 x16", boost: true, ecc: true, mem: 16),
                0x24B0, 0x24B1);
            Add(t, VendorNvidia, Nv("NVIDIA RTX A4500", "GA102", KAmp, KAmpP, 28300, 200, 7168, 224, 96, 1050, 1650, KG6Ecc, 320, 640, "8.6", 56, 224, "Gen 3", I8(224, 1650), false, null)
                    .Extend(boost: true, ecc: true, mem: 20),
                0x2232);
            Add(t, VendorNvidia, Nv("NVIDIA RTX A5000", "GA102", KAmp, KAmpP, 28300, 230, 8192, 256, 96, 1170, 1695, KG6Ecc, 384, 768, "8.6", 64, 256, "Gen 3", I8(256, 1695))
                    .Extend(boost: true, ecc: true, mem: 24),
                0x2231);
            Add(t, VendorNvidia, Nv("NVIDIA RTX A5500", "GA102", KAmp, KAmpP, 28300, 230, 10240, 320, 96, 1080, 1665, KG6Ecc, 384, 768, "8.6", 80, 320, "Gen 3", I8(320, 1665))
                    .Extend(boost: true, ecc: true, mem: 24),
                0x2233);
            // The A6000 row has the same seventh and eighth values as the RTX 3090 Ti row (84 ×
            // 128 = 10752). Its Extend call sets mem to 48.
            Add(t, VendorNvidia, Nv("NVIDIA RTX A6000", "GA102", KAmp, KAmpP, 28300, 300, 10752, 336, 112, 1410, 1800, KG6Ecc, 384, 768, "8.6", 84, 336, "Gen 3", I8(336, 1800))
                    .Extend(boost: true, ecc: true, mem: 48),
                0x2230);
        }
    }
}
