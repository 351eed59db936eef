using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// RAM slot rules: soldered (onboard) detection from WMI and raw SMBIOS codes, the slot board
/// layout, memory channel mode and the GB text.
/// </summary>
public static class RamSlotMath
{
    // SMBIOS memory type codes that are always soldered (LPDDR, LPDDR2..5).
    private static readonly HashSet<int> SolderedTypes = new() { 0x1B, 0x1C, 0x1D, 0x1E, 0x23 };

    /// <summary>
    /// Onboard when the WMI form factor is a soldered package (SMD 14, BGA 21, FPBGA 22), the
    /// memory type is LPDDR, or the raw SMBIOS form factor is Chip / Row of chips / Die (5, 0x0B,
    /// 0x10). A 0 or null argument is not known and says nothing.
    /// </summary>
    public static bool IsOnboardDevice(int wmiFormFactor, int memoryType, int? rawFormFactor, int? rawType)
        => wmiFormFactor is 14 or 21 or 22
           || SolderedTypes.Contains(memoryType) || (rawType is int t && SolderedTypes.Contains(t))
           || rawFormFactor is 0x05 or 0x0B or 0x10;

    /// <summary>
    /// True when there is at least one stick and every one reports Removable = false without a
    /// socket form factor (DIMM 8, SODIMM 12, SRIMM 13); an unknown Removable counts as removable.
    /// </summary>
    public static bool AllNonRemovable(IEnumerable<(bool? Removable, int FormFactor)> sticks)
    {
        var list = sticks?.ToList() ?? new();
        return list.Count > 0 && list.All(s => s.Removable == false && s.FormFactor is not (8 or 12 or 13));
    }

    /// <summary>16 → "16 GB", 15.5 → "15.5 GB" (at most one decimal).</summary>
    public static string FormatGb(double gb, CultureInfo culture)
        => (Math.Abs(gb - Math.Round(gb)) < 0.05 ? Math.Round(gb).ToString("0", culture) : gb.ToString("0.0", culture)) + " GB";

    /// <summary>Channel letter named by a locator ("ChannelA-DIMM0", "DIMM A1", "A1_DIMM0", "CH B") ; "" when none.</summary>
    public static string ChannelOf(string? locator)
    {
        var s = locator ?? "";
        var m = Regex.Match(s, @"(?i)channel\s*([A-H])\b|\bCH\s*([A-H])\b|\bDIMM\s*_?([A-H])\d|^([A-H])\d(?:_|\b)");
        if (!m.Success) return "";
        for (int g = 1; g <= 4; g++) if (m.Groups[g].Success) return m.Groups[g].Value.ToUpperInvariant();
        return "";
    }

    /// <summary>
    /// Cells for the slot board: one per socketed module, the onboard modules folded into one
    /// block, then empty slots up to totalSlots. When soldered, only the onboard block.
    /// </summary>
    public static List<RamSlotCell> Layout(IReadOnlyList<(string Locator, string Capacity, string Detail, bool Onboard)> modules, int totalSlots, bool soldered)
    {
        var cells = new List<RamSlotCell>();
        if (modules is null) return cells;
        var onboard = modules.Select((m, i) => (m, i)).Where(x => soldered || x.m.Onboard).ToList();
        if (onboard.Count > 0)
            cells.Add(new RamSlotCell
            {
                Occupied = true, Onboard = true, OnboardCount = onboard.Count,
                Locator = onboard[0].m.Locator, Capacity = onboard.Count == 1 ? onboard[0].m.Capacity : "",
                Detail = onboard[0].m.Detail, ModuleIndex = onboard[0].i,
            });
        if (soldered) return cells;
        int socketed = 0;
        for (int i = 0; i < modules.Count; i++)
        {
            var m = modules[i];
            if (m.Onboard) continue;
            socketed++;
            string ch = ChannelOf(m.Locator);
            cells.Add(new RamSlotCell { Occupied = true, Locator = m.Locator, Capacity = m.Capacity, Detail = m.Detail, Channel = ch, ChannelKey = ch, ModuleIndex = i });
        }
        for (int k = socketed; k < totalSlots; k++)
            cells.Add(new RamSlotCell { Occupied = false, Locator = "Khe trống" });
        return cells;
    }

    /// <summary>Mode from the channels of occupied slots: 1 → single, 2 → dual, 3 → triple, 4+ → quad; "" when no channel is known.</summary>
    public static string ChannelMode(IEnumerable<string> channelKeys)
    {
        int n = (channelKeys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return n switch
        {
            0 => "",
            1 => "Kênh đơn (Single Channel)",
            2 => "Kênh đôi (Dual Channel)",
            3 => "Ba kênh (Triple Channel)",
            _ => "Bốn kênh (Quad Channel)",
        };
    }
}
