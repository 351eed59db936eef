using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SysInfoWpf.Services;

/// <summary>
/// Device names from a "pci.ids" file (the public PCI ID list) shipped next to the program.
/// Without the file every lookup returns null. The file is read once, on first use.
/// </summary>
public static class PciIdsDb
{
    private static readonly Lazy<Dictionary<(uint, uint), string>> _names = new(Load, isThreadSafe: true);

    /// <summary>Path of the list: pci.ids in the program folder.</summary>
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "pci.ids");

    /// <summary>The device's name for this vendor and device id, or null when not listed.</summary>
    public static string? DeviceName(uint vendorId, uint deviceId)
        => _names.Value.TryGetValue((vendorId, deviceId), out var n) ? n : null;

    private static Dictionary<(uint, uint), string> Load()
    {
        var map = new Dictionary<(uint, uint), string>();
        try
        {
            if (!File.Exists(FilePath)) return map;
            Parse(File.ReadLines(FilePath), map);
        }
        catch (Exception ex) { Diag.Silent("PciIdsDb.Load", ex); }
        return map;
    }

    /// <summary>
    /// Reads the pci.ids layout: a vendor line "vvvv  Name", then device lines "\tdddd  Name";
    /// subsystem lines (two tabs), comments and the class section ("C ...") are skipped.
    /// </summary>
    internal static void Parse(IEnumerable<string> lines, Dictionary<(uint, uint), string> map)
    {
        uint vendor = 0;
        bool inVendor = false;
        foreach (var line in lines)
        {
            if (line.Length < 6 || line[0] == '#') continue;
            if (line.StartsWith("C ", StringComparison.Ordinal)) break;
            if (line[0] != '\t')
            {
                inVendor = uint.TryParse(line.AsSpan(0, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vendor);
                continue;
            }
            if (!inVendor || line.Length < 7 || line[1] == '\t') continue;
            if (uint.TryParse(line.AsSpan(1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint dev))
                map.TryAdd((vendor, dev), line.Substring(5).Trim());
        }
    }
}
