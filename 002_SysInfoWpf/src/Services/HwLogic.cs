using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Pure hardware decoding rules used by the collector: CPUID signature, micro-architecture by
/// family/model, CPU generation from the marketing name, RAM maker from JEDEC code or part
/// number, and the SMBIOS memory TypeDetail flags.
/// </summary>
public static class HwLogic
{
    /// <summary>Fields of the CPUID leaf 1 EAX signature.</summary>
    public sealed record CpuSignature(uint Eax, int Family, int BaseFamily, int ExtFamily, int Model, int BaseModel, int ExtModel, int Stepping);

    /// <summary>
    /// WMI ProcessorId is 16 hex digits: CPUID.1 EDX then EAX, e.g. "BFEBFBFF000906A3" gives EAX
    /// 0x000906A3 (family 6, model 0x9A, stepping 3). Null when shorter or not hex.
    /// </summary>
    public static CpuSignature? DecodeSignature(string? processorId)
    {
        var id = (processorId ?? "").Trim();
        if (id.Length < 16 || !uint.TryParse(id.Substring(id.Length - 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint eax)) return null;
        int step = (int)(eax & 0xF), baseModel = (int)((eax >> 4) & 0xF), baseFam = (int)((eax >> 8) & 0xF);
        int extModel = (int)((eax >> 16) & 0xF), extFam = (int)((eax >> 20) & 0xFF);
        int family = baseFam == 0xF ? baseFam + extFam : baseFam;
        int model = baseFam == 0x6 || baseFam == 0xF ? (extModel << 4) + baseModel : baseModel;
        return new CpuSignature(eax, family, baseFam, extFam, model, baseModel, extModel, step);
    }

    private static readonly Dictionary<int, string> IntelFam6 = new()
    {
        [0x2A] = "Sandy Bridge", [0x2D] = "Sandy Bridge-E", [0x3A] = "Ivy Bridge", [0x3E] = "Ivy Bridge-E",
        [0x3C] = "Haswell", [0x3F] = "Haswell-E", [0x45] = "Haswell", [0x46] = "Haswell",
        [0x3D] = "Broadwell", [0x47] = "Broadwell", [0x4F] = "Broadwell-E", [0x56] = "Broadwell-DE",
        [0x4E] = "Skylake", [0x5E] = "Skylake", [0x55] = "Skylake-SP / Cascade Lake",
        [0x8E] = "Kaby Lake / Coffee Lake / Whiskey Lake / Amber Lake", [0x9E] = "Kaby Lake / Coffee Lake",
        [0xA5] = "Comet Lake", [0xA6] = "Comet Lake", [0x66] = "Cannon Lake",
        [0x7D] = "Ice Lake", [0x7E] = "Ice Lake", [0x6A] = "Ice Lake-SP", [0x8C] = "Tiger Lake", [0x8D] = "Tiger Lake",
        [0xA7] = "Rocket Lake", [0x97] = "Alder Lake", [0x9A] = "Alder Lake", [0xBE] = "Alder Lake-N",
        [0xB7] = "Raptor Lake", [0xBA] = "Raptor Lake", [0xBF] = "Raptor Lake", [0x8F] = "Sapphire Rapids",
        [0xAA] = "Meteor Lake", [0xAC] = "Meteor Lake", [0xBD] = "Lunar Lake", [0xC5] = "Arrow Lake", [0xC6] = "Arrow Lake",
        [0x5C] = "Apollo Lake (Goldmont)", [0x7A] = "Gemini Lake (Goldmont Plus)", [0x9C] = "Jasper Lake (Tremont)",
    };

    /// <summary>Micro-architecture name for a vendor/family/model; "" when unknown.</summary>
    public static string MicroArch(string? vendor, int family, int model)
    {
        string v = vendor ?? "";
        if (v.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0)
            return family == 6 && IntelFam6.TryGetValue(model, out var a) ? a : "";
        if (v.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) < 0) return "";
        return family switch
        {
            0x15 => "Bulldozer family (Piledriver / Steamroller / Excavator)",
            0x16 => "Jaguar / Puma",
            0x17 => model switch
            {
                0x01 or 0x11 or 0x20 => "Zen",
                0x08 or 0x18 => "Zen+",
                >= 0x30 => "Zen 2",
                _ => "Zen / Zen+",
            },
            0x19 => model switch
            {
                0x40 or 0x44 => "Zen 3+",
                >= 0x60 and < 0x80 => "Zen 4",
                0x10 or 0x11 or 0xA0 => "Zen 4",
                _ => "Zen 3",
            },
            0x1A => "Zen 5",
            _ => "",
        };
    }

    private static readonly Dictionary<string, string> IntelSuffix = new(StringComparer.OrdinalIgnoreCase)
    {
        ["K"] = "mở khóa ép xung", ["KF"] = "mở khóa ép xung, không iGPU", ["KS"] = "bản đặc biệt xung cao", ["F"] = "không iGPU",
        ["H"] = "laptop hiệu năng cao", ["HK"] = "laptop hiệu năng cao, mở khóa", ["HX"] = "laptop hiệu năng tối đa",
        ["U"] = "laptop tiết kiệm điện", ["P"] = "laptop mỏng nhẹ hiệu năng", ["V"] = "laptop mỏng nhẹ (Lunar Lake)",
        ["T"] = "desktop tiết kiệm điện", ["G7"] = "laptop mỏng nhẹ, iGPU mạnh", ["Y"] = "siêu tiết kiệm điện",
    };

    private static readonly Dictionary<string, string> AmdSuffix = new(StringComparer.OrdinalIgnoreCase)
    {
        ["X"] = "desktop xung cao", ["X3D"] = "desktop có 3D V-Cache", ["G"] = "desktop có iGPU", ["GE"] = "desktop có iGPU, tiết kiệm điện",
        ["H"] = "laptop hiệu năng cao", ["HS"] = "laptop mỏng hiệu năng cao", ["HX"] = "laptop hiệu năng tối đa", ["U"] = "laptop tiết kiệm điện",
    };

    /// <summary>
    /// Generation and line decoded from the naming rules, e.g. "Intel Core i7-13700H" gives
    /// "Intel Core thế hệ 13 · i7 · H (laptop hiệu năng cao)"; "" when the name follows no known rule.
    /// </summary>
    public static string CpuGen(string? name)
    {
        string n = Regex.Replace(name ?? "", @"\((?:R|TM)\)|®|™", " ");
        var m = Regex.Match(n, @"\bUltra\s*([3579])\s+(?:PRO\s+)?(\d)(\d{2})([A-Z]{0,2})\b", RegexOptions.IgnoreCase);
        if (m.Success)
            return $"Intel Core Ultra Series {m.Groups[2].Value} · Ultra {m.Groups[1].Value}" + Suffix(IntelSuffix, m.Groups[4].Value);
        m = Regex.Match(n, @"\bi([3579])[\s-]+(\d{4,5})([A-Z]{0,2}\d?)\b", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            string digits = m.Groups[2].Value;
            string gen = digits.Length == 5 ? digits.Substring(0, 2) : digits.Substring(0, 1);
            return $"Intel Core thế hệ {gen} · i{m.Groups[1].Value}" + Suffix(IntelSuffix, m.Groups[3].Value);
        }
        m = Regex.Match(n, @"\bRyzen\s+AI\s+([3579])\s+(?:PRO\s+)?(HX\s*)?(\d)(\d{2})\b", RegexOptions.IgnoreCase);
        if (m.Success)
            return $"AMD Ryzen AI {m.Groups[3].Value}00 Series · Ryzen AI {m.Groups[1].Value}" + (m.Groups[2].Value.Trim().Length > 0 ? Suffix(AmdSuffix, "HX") : "");
        m = Regex.Match(n, @"\bRyzen\s+([3579]|Threadripper)\s+(?:PRO\s+)?(\d)(\d{3})([A-Z0-9]{0,3})\b", RegexOptions.IgnoreCase);
        if (m.Success)
            return $"AMD Ryzen {m.Groups[2].Value}000 Series · Ryzen {m.Groups[1].Value}" + Suffix(AmdSuffix, m.Groups[4].Value);
        return "";
    }

    private static string Suffix(Dictionary<string, string> map, string s)
        => s.Length > 0 && map.TryGetValue(s, out var d) ? $" · {s.ToUpperInvariant()} ({d})" : s.Length > 0 ? " · " + s.ToUpperInvariant() : "";

    private static readonly Dictionary<string, string> Jedec = new(StringComparer.OrdinalIgnoreCase)
    {
        ["80CE"] = "Samsung", ["CE00"] = "Samsung", ["80AD"] = "SK Hynix", ["AD00"] = "SK Hynix", ["802C"] = "Micron", ["2C00"] = "Micron",
        ["859B"] = "Crucial", ["9B85"] = "Crucial", ["0198"] = "Kingston", ["9801"] = "Kingston", ["04CD"] = "G.Skill", ["CD04"] = "G.Skill",
        ["029E"] = "Corsair", ["9E02"] = "Corsair", ["04F1"] = "Transcend", ["8551"] = "Qimonda", ["830B"] = "Nanya", ["0B83"] = "Nanya",
        ["8A45"] = "CXMT", ["0443"] = "Ramaxel", ["4304"] = "Ramaxel", ["051A"] = "ADATA", ["04CB"] = "ADATA", ["CB04"] = "ADATA", ["8C10"] = "Lexar",
    };

    private static readonly (string Prefix, string Maker)[] PartPrefixes =
    {
        ("M3", "Samsung"), ("M4", "Samsung"), ("K4", "Samsung"), ("HMA", "SK Hynix"), ("HMC", "SK Hynix"), ("HMT", "SK Hynix"), ("H9", "SK Hynix"),
        ("MT", "Micron"), ("CT", "Crucial"), ("BL", "Crucial Ballistix"), ("KF", "Kingston Fury"), ("KVR", "Kingston"), ("KCP", "Kingston"), ("9905", "Kingston"),
        ("ACR", "Kingston"), ("HX", "Kingston HyperX"), ("F3-", "G.Skill"), ("F4-", "G.Skill"), ("F5-", "G.Skill"), ("CM", "Corsair"),
        ("TS", "Transcend"), ("AD4", "ADATA"), ("AD5", "ADATA"), ("AX4", "ADATA XPG"), ("RMS", "Ramaxel"), ("RMSA", "Ramaxel"), ("NT", "Nanya"),
    };

    /// <summary>
    /// RAM maker: a readable manufacturer string as is, a JEDEC code ("80CE", "Unknown"...) mapped
    /// to its name, else guessed from the part number prefix; "" when nothing fits.
    /// </summary>
    public static string RamVendor(string? manufacturer, string? partNumber)
    {
        string mf = (manufacturer ?? "").Trim(), pn = (partNumber ?? "").Trim();
        string hex = Regex.Replace(mf, @"^0x|[^0-9A-Fa-f]", "");
        if (hex.Length >= 4 && Jedec.TryGetValue(hex.Substring(0, 4), out var byCode)) return byCode;
        bool readable = mf.Length > 0 && !Regex.IsMatch(mf, @"^(?i)(0x)?[0-9A-F]{2,}$|^(?i)(unknown|undefined|manufacturer\d*|not specified|none)$");
        if (readable) return mf;
        foreach (var (prefix, maker) in PartPrefixes)
            if (pn.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return maker;
        return "";
    }

    /// <summary>SMBIOS memory TypeDetail flags: registered / unbuffered / LRDIMM; "" when none is set.</summary>
    public static string RamTypeDetail(long td)
    {
        if ((td & 0x8000) != 0) return "LRDIMM (Load-Reduced)";
        if ((td & 0x2000) != 0) return "Registered (Buffered)";
        if ((td & 0x4000) != 0) return "Unbuffered (Unregistered)";
        return "";
    }
}
