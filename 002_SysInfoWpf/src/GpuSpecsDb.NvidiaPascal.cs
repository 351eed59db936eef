/*
 * Registers spec records for Pascal-generation NVIDIA GPUs into a shared Builder, as one part of
 * the partial GpuSpecsDb class. AddNvidiaPascal makes a series of Add calls. Each call pairs
 * VendorNvidia with a record built by Nv from positional arguments and an array of device IDs that
 * all lead to that one record. Most records are chained through Extend to fill further positional
 * fields, and records with nothing extra skip it. Every call writes into the Builder t that is
 * passed in, and nothing is returned.
 */
namespace SysInfoWpf;

public static partial class GpuSpecsDb
{
    #region Pascal

    /// <summary>
    /// Fills t in a fixed sequence: MX laptop parts, GeForce laptop cards, GeForce desktop cards,
    /// desktop Quadro cards and then mobile Quadro cards. Each Nv call passes "6.1" and two zeros
    /// in the same trailing positions.
    /// </summary>
    private static void AddNvidiaPascal(Builder t)
    {
        // MX150 takes three device IDs. Its note says 0x1C90 is a variant built on the GP107 chip,
        // yet the record lists GP108, so one record serves both chips.
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce MX150", "GP108", KPas, KPasS, 1850, 25, 384, 24, 16, 1469, 1532, KG5, 64, 48, "6.1", 0, 0,
            null,
            null,
            true,
            "Laptop GPU dòng MX: TGP và xung thay đổi theo máy; dòng MX không có bộ mã hóa NVENC. Device ID 0x1C90 là biến thể dùng chip GP107.").Extend(
            "10W – 25W (bản 10W xung thấp hơn)", "PCIe 3.0 x4", null, null, null, null, null, null),
            new uint[] { 0x1D10, 0x1D12, 0x1C90 });
        // MX230 differs from MX150 in the values 10, 256, 16 and 8. It puts a single "~10W" string
        // in Extend's first slot instead of a range.
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce MX230", "GP108", KPas, KPasS, 1850, 10, 256, 16, 8, 1519, 1531, KG5, 64, 48, "6.1", 0, 0,
            null,
            null,
            true,
            "Laptop GPU dòng MX: TGP và xung thay đổi theo máy; dòng MX không có bộ mã hóa NVENC.").Extend(
            "~10W", "PCIe 3.0 x4", null, null, null, null, null, null),
            new uint[] { 0x1D11 });
        // MX250 and MX330 share every argument with MX150 except the two clock-like values and the
        // 56 after the 64. Each lists two device IDs.
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce MX250", "GP108", KPas, KPasS, 1850, 25, 384, 24, 16, 1518, 1582, KG5, 64, 56, "6.1", 0, 0,
            null,
            null,
            true,
            "Laptop GPU dòng MX: TGP và xung thay đổi theo máy; dòng MX không có bộ mã hóa NVENC.").Extend(
            "10W – 25W", "PCIe 3.0 x4", null, null, null, null, null, null),
            new uint[] { 0x1D13, 0x1D52 });
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce MX330", "GP108", KPas, KPasS, 1850, 25, 384, 24, 16, 1531, 1594, KG5, 64, 56, "6.1", 0, 0,
            null,
            null,
            true,
            "Laptop GPU dòng MX: TGP và xung thay đổi theo máy; dòng MX không có bộ mã hóa NVENC.").Extend(
            "10W – 25W", "PCIe 3.0 x4", null, null, null, null, null, null),
            new uint[] { 0x1D16, 0x1D56 });

        // Only a name and two IDs are passed here, with no Nv record. The IDs are tied to an entry
        // named "NVIDIA GeForce MX350" rather than to a record built in this method.
        AddIdsByName(t, VendorNvidia, "NVIDIA GeForce MX350", new uint[] { 0x1C94, 0x1C96 });
        // GeForce laptop entries use the shared KMobileNote constant instead of an inline note
        // string and pass true in the flag slot, as the MX entries do. All six IDs resolve to this
        // one record.
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce GTX 1050 Laptop GPU", "GP107", KPas, KPasS, 3300, 75, 640, 40, 32, 1354, 1493, KG5, 128, 112, "6.1", 0, 0,
            null,
            null,
            true,
            KMobileNote).Extend(
            "40W – 75W (gồm bản Max-Q)", "PCIe 3.0 x16", null, null, null, null, null, null),
            new uint[] { 0x1C8D, 0x1C92, 0x1CCD, 0x1C91, 0x1C22, 0x1C62 });
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce GTX 1050 Ti Laptop GPU", "GP107", KPas, KPasS, 3300, 75, 768, 48, 32, 1493, 1620, KG5, 128, 112, "6.1", 0, 0,
            null,
            null,
            true,
            KMobileNote).Extend(
            "40W – 75W (gồm bản Max-Q)", "PCIe 3.0 x16", null, null, null, null, null, null),
            new uint[] { 0x1C8C, 0x1C8F, 0x1CCC, 0x1C21, 0x1C61 });
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce GTX 1060 Laptop GPU", "GP106", KPas, KPasT, 4400, 80, 1280, 80, 48, 1404, 1670, KG5, 192, 192, "6.1", 0, 0,
            null,
            null,
            true,
            KMobileNote).Extend(
            "60W – 80W (gồm bản Max-Q)", "PCIe 3.0 x16", null, null, null, null, null, null),
            new uint[] { 0x1C20, 0x1C23, 0x1C60 });
        // Desktop GeForce entries pass false and a null note. This one skips Extend entirely, so
        // all its extra fields are left unset.
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce GTX 1050 3GB", "GP107", KPas, KPasS, 3300, 75, 768, 48, 24, 1392, 1518, KG5, 96, 84, "6.1", 0, 0,
            null,
            null,
            false,
            null),
            new uint[] { 0x1C83 });
        // The 6GB and 3GB GTX 1060 records share chip, clock and 192-bit values. They differ only
        // in 1280/80 versus 1152/72 and in Extend's seventh argument, 6 versus 3.
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce GTX 1060 6GB", "GP106", KPas, KPasT, 4400, 120, 1280, 80, 48, 1506, 1708, KG5, 192, 192, "6.1", 0, 0,
            null,
            null,
            false,
            null).Extend(
            null, null, null, null, null, null, 6, null),
            new uint[] { 0x1C03, 0x1C06 });
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce GTX 1060 3GB", "GP106", KPas, KPasT, 4400, 120, 1152, 72, 48, 1506, 1708, KG5, 192, 192, "6.1", 0, 0,
            null,
            null,
            false,
            null).Extend(
            null, null, null, null, null, null, 3, null),
            new uint[] { 0x1C02 });
        // GT 1030 fills only the bus string in Extend. This matches the "PCIe 3.0 x4" given to the
        // GP108 laptop parts above.
        Add(t, VendorNvidia, Nv(
            "NVIDIA GeForce GT 1030", "GP108", KPas, KPasS, 1850, 30, 384, 24, 16, 1228, 1468, KG5, 64, 48, "6.1", 0, 0,
            null,
            null,
            false,
            null).Extend(
            null, "PCIe 3.0 x4", null, null, null, null, null, null),
            new uint[] { 0x1D01 });
        // Desktop Quadro entries set Extend's fourth and fifth slots to false and true. They pass
        // a small integer in the seventh slot: 2 for P400, P600 and P620, 4 for P1000, and 5 for
        // P2000 and P2200.
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P400", "GP107", KPas, KPasS, 3300, 30, 256, 16, 16, 1228, 1252, KG5, 64, 32, "6.1", 0, 0,
            null,
            null,
            false,
            null).Extend(
            null, null, null, false, true, null, 2, null),
            new uint[] { 0x1CB3 });
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P600", "GP107", KPas, KPasS, 3300, 40, 384, 24, 16, 1329, 1557, KG5, 128, 64, "6.1", 0, 0,
            null,
            null,
            false,
            null).Extend(
            null, null, null, false, true, null, 2, null),
            new uint[] { 0x1CB2 });
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P620", "GP107", KPas, KPasS, 3300, 40, 512, 32, 16, 1266, 1354, KG5, 128, 80, "6.1", 0, 0,
            null,
            null,
            false,
            null).Extend(
            null, null, null, false, true, null, 2, null),
            new uint[] { 0x1CB6 });
        // P1000 and P2000 each map two device IDs to one record, while the other desktop Quadro
        // cards list one.
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P1000", "GP107", KPas, KPasS, 3300, 47, 640, 40, 32, 1266, 1480, KG5, 128, 80, "6.1", 0, 0,
            null,
            null,
            false,
            null).Extend(
            null, null, null, false, true, null, 4, null),
            new uint[] { 0x1CB1, 0x1CFB });
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P2000", "GP106", KPas, KPasT, 4400, 75, 1024, 64, 40, 1076, 1480, KG5, 160, 140, "6.1", 0, 0,
            null,
            null,
            false,
            null).Extend(
            null, null, null, false, true, null, 5, null),
            new uint[] { 0x1C30, 0x1CFA });
        // P2200 passes the literal "GDDR5X" in the slot where every other record here passes KG5.
        // It also passes 200 after the 160.
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P2200", "GP106", KPas, KPasT, 4400, 75, 1280, 80, 40, 1000, 1493, "GDDR5X", 160, 200, "6.1", 0, 0,
            null,
            null,
            false,
            null).Extend(
            null, null, null, false, true, null, 5, null),
            new uint[] { 0x1C31 });

        // Mobile Quadro entries combine the true flag, the KWsLaptopNote constant and a single
        // approximate power string. Where desktop Quadro cards pass an integer in Extend's seventh
        // slot, these pass null.
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P500 Mobile", "GP108", KPas, KPasS, 1850, 18, 256, 16, 16, 1455, 1519, KG5, 64, 40, "6.1", 0, 0,
            null,
            null,
            true,
            KWsLaptopNote).Extend(
            "~18W", "PCIe 3.0 x4", null, false, true, null, null, null),
            new uint[] { 0x1D33 });
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P520", "GP108", KPas, KPasS, 1850, 18, 384, 24, 16, 1303, 1493, KG5, 64, 48, "6.1", 0, 0,
            null,
            null,
            true,
            KWsLaptopNote).Extend(
            "~18W", "PCIe 3.0 x4", null, false, true, null, null, null),
            new uint[] { 0x1D34 });
        // P600 Mobile and the mobile entries after it leave the bus slot null, unlike the
        // GP108-based P500 Mobile and P520.
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P600 Mobile", "GP107", KPas, KPasS, 3300, 25, 384, 24, 16, 1430, 1620, KG5, 128, 80, "6.1", 0, 0,
            null,
            null,
            true,
            KWsLaptopNote).Extend(
            "~25W", null, null, false, true, null, null, null),
            new uint[] { 0x1CBC });
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P1000 Mobile", "GP107", KPas, KPasS, 3300, 40, 512, 32, 16, 1493, 1519, KG5, 128, 96, "6.1", 0, 0,
            null,
            null,
            true,
            KWsLaptopNote).Extend(
            "~40W", null, null, false, true, null, null, null),
            new uint[] { 0x1CBB });
        // P2000 Mobile is listed with GP107, while the desktop P2000 uses GP106. The chip string
        // is therefore set per record and cannot be inferred from the model name.
        Add(t, VendorNvidia, Nv(
            "NVIDIA Quadro P2000 Mobile", "GP107", KPas, KPasS, 3300, 50, 768, 48, 32, 1557, 1607, KG5, 128, 96, "6.1", 0, 0,
            null,
            null,
            true,
            KWsLaptopNote).Extend(
            "~50W", null, null, false, true, null, null, null),
            new uint[] { 0x1CBA });
    }

    #endregion
}
