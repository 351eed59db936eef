using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Memory modules from the raw SMBIOS table (type 16 Physical Memory Array, type 17 Memory
/// Device): size, type, form factor, speed, maker, part number, slot, ECC and channels.
/// RamSmBiosWindows reads the table from Windows; Parse works on the bytes alone.
/// </summary>
public static class RamSmBios
{
    public sealed class RamModule
    {
        public string Locator { get; set; } = "";
        public string Bank { get; set; } = "";
        public long CapacityBytes { get; set; }
        /// <summary>SMBIOS memory type code (e.g. 0x1A DDR4, 0x22 DDR5).</summary>
        public int Type { get; set; }
        /// <summary>SMBIOS form factor code (e.g. 0x09 DIMM, 0x0D SO-DIMM).</summary>
        public int FormFactor { get; set; }
        public int SpeedMTs { get; set; }
        public string Manufacturer { get; set; } = "";
        public string PartNumber { get; set; } = "";

        public string TypeName => TypeNameOf(Type);

        /// <summary>"DIMM A1: 16 GB DDR5 SO-DIMM 5600 MT/s · Samsung M425R2GA3BB0-CQKOD".</summary>
        public string Line()
        {
            var sb = new StringBuilder();
            sb.Append(Locator.Length > 0 ? Locator : "?").Append(": ");
            if (CapacityBytes <= 0) return sb.Append("trống").ToString();
            sb.Append(FormatGb(CapacityBytes));
            if (TypeName.Length > 0) sb.Append(' ').Append(TypeName);
            string ff = FormName(FormFactor);
            if (ff.Length > 0) sb.Append(' ').Append(ff);
            if (SpeedMTs > 0) sb.Append(' ').Append(SpeedMTs.ToString(CultureInfo.InvariantCulture)).Append(" MT/s");
            string who = (Manufacturer + " " + PartNumber).Trim();
            if (who.Length > 0) sb.Append(" · ").Append(who);
            return sb.ToString();
        }
    }

    public sealed class RamSystemInfo
    {
        /// <summary>"SMBIOS" when the raw table was read; "WMI" for the Win32_PhysicalMemory fallback.</summary>
        public string Source { get; set; } = "";
        public string Error { get; set; } = "";
        /// <summary>Every memory device entry, empty slots included (CapacityBytes 0).</summary>
        public List<RamModule> Modules { get; } = new();
        public long TotalBytes => Modules.Sum(m => Math.Max(0, m.CapacityBytes));
        /// <summary>Error-correction type of the memory array ("Single-bit ECC", "None" ...); "" when unknown.</summary>
        public string EccKind { get; set; } = "";
        public bool EccPresent { get; set; }

        /// <summary>Number of distinct channels named by the populated modules' locators; null when none names one.</summary>
        public int? ChannelCount
        {
            get
            {
                var ch = Modules.Where(m => m.CapacityBytes > 0)
                    .Select(m => Regex.Match(m.Bank + " " + m.Locator, @"(?i)CHANNEL\s*([A-H0-9])\b|\bCH\s*([A-H0-9])\b"))
                    .Where(x => x.Success).Select(x => (x.Groups[1].Value + x.Groups[2].Value).ToUpperInvariant()).Distinct().Count();
                return ch > 0 ? ch : null;
            }
        }

        /// <summary>The type most populated modules have, e.g. "DDR5"; "" when unknown.</summary>
        public string MainType() => Modules.Where(m => m.CapacityBytes > 0 && m.TypeName.Length > 0)
            .GroupBy(m => m.TypeName).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";

        /// <summary>DDR5 and LPDDR5 (on-die ECC generation).</summary>
        public bool IsDdr5Family() => MainType().EndsWith("DDR5", StringComparison.Ordinal);

        public string ChannelText() => ChannelCount switch
        {
            null => "không xác định",
            1 => "Single channel (1 kênh)",
            2 => "Dual channel (2 kênh)",
            4 => "Quad channel (4 kênh)",
            int n => n + " kênh",
        };

        /// <summary>Main type, with " ECC" when the array corrects errors, e.g. "DDR4 ECC".</summary>
        public string TypeDisplay() { var t = MainType(); return t.Length > 0 && EccPresent ? t + " ECC" : t; }

        /// <summary>Form of the populated modules: "DIMM", "SO-DIMM", "Onboard" (soldered) ...; "" when unknown.</summary>
        public string FormClass() => Modules.Where(m => m.CapacityBytes > 0).Select(m => FormName(m.FormFactor))
            .Where(f => f.Length > 0).GroupBy(f => f).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
    }

    public static string TypeNameOf(int t) => t switch
    {
        0x12 => "DDR", 0x13 => "DDR2", 0x14 => "DDR2 FB-DIMM", 0x18 => "DDR3", 0x1A => "DDR4",
        0x1B => "LPDDR", 0x1C => "LPDDR2", 0x1D => "LPDDR3", 0x1E => "LPDDR4", 0x20 => "HBM",
        0x21 => "HBM2", 0x22 => "DDR5", 0x23 => "LPDDR5", 0x24 => "HBM3",
        _ => "",
    };

    public static string FormName(int ff) => ff switch
    {
        0x03 => "SIMM", 0x09 => "DIMM", 0x0C => "RIMM", 0x0D => "SO-DIMM", 0x0F => "FB-DIMM",
        0x11 => "CAMM", 0x05 or 0x0B or 0x10 => "Onboard",
        _ => "",
    };

    private static string FormatGb(long b)
    {
        double gb = b / 1073741824.0;
        return (gb >= 1 ? gb.ToString("0.#", CultureInfo.InvariantCulture) + " GB" : (b / 1048576).ToString(CultureInfo.InvariantCulture) + " MB");
    }

    /// <summary>
    /// Parses the SMBIOS structure table (no RSMB header). Structures: type, length, handle,
    /// formatted area, then a string set ending in a double NUL.
    /// </summary>
    public static RamSystemInfo Parse(byte[] table)
    {
        var info = new RamSystemInfo { Source = "SMBIOS" };
        int p = 0;
        while (p + 4 <= table.Length)
        {
            int type = table[p], len = table[p + 1];
            if (len < 4 || p + len > table.Length) break;
            int s = p + len;
            var strings = new List<string>();
            int start = s;
            while (s + 1 < table.Length && !(table[s] == 0 && table[s + 1] == 0))
            {
                if (table[s] == 0) { strings.Add(Encoding.ASCII.GetString(table, start, s - start)); start = s + 1; }
                s++;
            }
            if (s > start) strings.Add(Encoding.ASCII.GetString(table, start, s - start));
            string Str(int off) { int i = off < len ? table[p + off] : 0; return i >= 1 && i <= strings.Count ? strings[i - 1].Trim() : ""; }
            int W(int off) => off + 1 < len ? table[p + off] | (table[p + off + 1] << 8) : 0;
            int B(int off) => off < len ? table[p + off] : 0;

            if (type == 16 && len >= 0x0F && info.EccKind.Length == 0)
            {
                int ecc = B(0x06);
                info.EccKind = ecc switch { 3 => "None", 4 => "Parity", 5 => "Single-bit ECC", 6 => "Multi-bit ECC", 7 => "CRC", _ => "" };
                info.EccPresent = ecc >= 4;
            }
            else if (type == 17 && len >= 0x15)
            {
                int size = W(0x0C);
                long bytes = size == 0 || size == 0xFFFF ? 0
                    : size == 0x7FFF && len >= 0x20 ? (long)(table[p + 0x1C] | (table[p + 0x1D] << 8) | (table[p + 0x1E] << 16) | ((table[p + 0x1F] & 0x7F) << 24)) * 1048576L
                    : (size & 0x8000) != 0 ? (long)(size & 0x7FFF) * 1024L
                    : (long)size * 1048576L;
                int conf = len >= 0x22 ? W(0x20) : 0, speed = len >= 0x17 ? W(0x15) : 0;
                info.Modules.Add(new RamModule
                {
                    CapacityBytes = bytes, FormFactor = B(0x0E), Type = B(0x12),
                    Locator = Str(0x10), Bank = Str(0x11),
                    SpeedMTs = conf > 0 && conf != 0xFFFF ? conf : speed != 0xFFFF ? speed : 0,
                    Manufacturer = len > 0x17 ? Str(0x17) : "", PartNumber = len > 0x1A ? Str(0x1A) : "",
                });
            }
            else if (type == 127) break;
            p = s + 2;
        }
        if (info.Modules.Count == 0) info.Error = "bảng SMBIOS không có mục Memory Device (type 17).";
        return info;
    }
}
