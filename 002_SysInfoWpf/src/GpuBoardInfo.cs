using Microsoft.Win32;
using SysInfoWpf.Services;

namespace SysInfoWpf;

/// <summary>
/// Board facts of a graphics card that the chip id does not give: the board maker, read from the
/// PCI subsystem vendor id, and the VBIOS version the driver stores in the registry.
/// </summary>
public static class GpuBoardInfo
{
    // PCI subsystem vendor ids of graphics-board and notebook makers.
    private static readonly Dictionary<uint, string> Makers = new()
    {
        [0x1043] = "ASUS", [0x1462] = "MSI", [0x1458] = "Gigabyte", [0x3842] = "EVGA",
        [0x19DA] = "ZOTAC", [0x1569] = "Palit", [0x10B0] = "Gainward", [0x1B4C] = "Galax / KFA2",
        [0x7377] = "Colorful", [0x1682] = "XFX", [0x148C] = "PowerColor", [0x1DA2] = "Sapphire",
        [0x174B] = "PC Partner (Sapphire / Zotac)", [0x196D] = "Club 3D", [0x1ACC] = "Point of View",
        [0x1849] = "ASRock", [0x1B0A] = "Pegatron", [0x1028] = "Dell", [0x103C] = "HP",
        [0x17AA] = "Lenovo", [0x1025] = "Acer", [0x144D] = "Samsung", [0x1414] = "Microsoft",
        [0x152D] = "Quanta", [0x1558] = "Clevo", [0x1D05] = "Tongfang", [0x106B] = "Apple",
        [0x1179] = "Toshiba / Dynabook", [0x104D] = "Sony", [0x1734] = "Fujitsu", [0x1071] = "Mitac",
        [0x1509] = "FIC", [0x1631] = "Packard Bell", [0x1565] = "Biostar", [0x1297] = "Shuttle",
        [0x1A58] = "Razer", [0x1D72] = "Xiaomi", [0x1E83] = "Huawei", [0x8086] = "Intel",
    };

    /// <summary>
    /// Board maker for a DXGI / PCI subsystem id (subsystem vendor in the low 16 bits). A board
    /// whose subsystem vendor is the chip vendor itself is a reference design. Empty when unknown.
    /// </summary>
    public static string BoardPartnerText(uint subSysId, uint chipVendorId)
    {
        uint sv = subSysId & 0xFFFF;
        if (sv == 0 || sv == 0xFFFF) return string.Empty;
        if (sv == chipVendorId)
            return sv switch
            {
                0x10DE => "NVIDIA (Founders Edition / thiết kế tham chiếu)",
                0x1002 => "AMD (thiết kế tham chiếu)",
                0x8086 => "Intel (Limited Edition / thiết kế tham chiếu)",
                _ => string.Empty,
            };
        return Makers.TryGetValue(sv, out var name) ? name : string.Empty;
    }

    /// <summary>
    /// VBIOS version of the device with this PnP instance id, from its driver key
    /// (HardwareInformation.BiosString). Empty when it cannot be read.
    /// </summary>
    public static string ReadVbios(string? pnpInstanceId)
    {
        if (string.IsNullOrWhiteSpace(pnpInstanceId) || !OperatingSystem.IsWindows()) return string.Empty;
        try
        {
            using var dev = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + pnpInstanceId.Trim());
            if (dev?.GetValue("Driver") is not string driver || driver.Length == 0) return string.Empty;
            using var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + driver);
            object? v = cls?.GetValue("HardwareInformation.BiosString");
            string s = v switch
            {
                byte[] b => System.Text.Encoding.Unicode.GetString(b),
                string[] arr => string.Join(" ", arr),
                string str => str,
                _ => string.Empty,
            };
            return s.Replace("\0", string.Empty).Trim();
        }
        catch (Exception ex) { Diag.Silent("GpuBoardInfo.ReadVbios", ex); return string.Empty; }
    }
}
