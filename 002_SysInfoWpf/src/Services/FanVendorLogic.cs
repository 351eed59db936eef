using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// Pure fan/vendor logic, free of any hardware access so it's unit-testable: the vendor mapping,
/// the per-vendor probe order, the implausible-value sanity and the HP / MSI / ASUS payload and
/// decode helpers.
/// </summary>
public static class FanVendorLogic
{
    // ---- Vendor classification ----
    public const string Dell = "dell", Hp = "hp", Lenovo = "lenovo", Asus = "asus", Msi = "msi", Gigabyte = "gigabyte";

    /// <summary>Manufacturer → vendor token. Matching is case-insensitive (invariant) and checked
    /// in the order Dell → HP → Lenovo → ASUS → MSI → Gigabyte. Returns "" for unknown.</summary>
    public static string Vendor(string manufacturer)
    {
        // A null manufacturer becomes empty, and invariant lower-casing keeps the token checks
        // independent of the current culture.
        string m = (manufacturer ?? "").Trim().ToLowerInvariant();
        if (m.Length == 0) return "";
        // The first match wins, so a string that hits several vendors maps to the earliest check
        // in this chain.
        if (m.Contains(Dell) || m.Contains("alienware")) return Dell;
        // "hp" counts only as the whole value, a leading word or "hp inc", so those two letters
        // buried inside another word never select HP.
        if (m.Contains("hewlett") || m == "hp" || m.StartsWith("hp ", StringComparison.Ordinal) || m.Contains("hp inc")) return Hp;
        if (m.Contains(Lenovo)) return Lenovo;
        if (m.Contains(Asus)) return Asus;
        if (m.Contains("micro-star") || m == Msi || m.StartsWith("msi ", StringComparison.Ordinal)) return Msi;
        if (m.Contains(Gigabyte) || m.Contains("aorus")) return Gigabyte;
        return "";
    }

    /// <summary>RPM-probe order per vendor. Gigabyte has no probe; an unknown vendor gets the
    /// best-effort fallback list (Asus, Lenovo, Hp, Dell).</summary>
    public static IReadOnlyList<string> ProbesFor(string manufacturer)
        => Vendor(manufacturer) switch
        {
            Dell => new[] { Dell },
            Hp => new[] { "hp-bios", Hp },
            Lenovo => new[] { "lenovo-legion", Lenovo },
            Asus => new[] { "asus-acpi", Asus },
            Msi => new[] { Msi },
            Gigabyte => Array.Empty<string>(),
            _ => new[] { Asus, Lenovo, Hp, Dell },          // unknown-vendor best-effort
        };

    /// <summary>Implausible-value sanity: must be finite, &gt; 0 and &le; 10000 RPM. NaN/Inf/&le;0 or
    /// &gt;10000 are rejected, and so is a reading below 100 RPM while the CPU load is 50% or more.</summary>
    public static bool Plausible(double rpm, double cpuLoadPercent)
    {
        if (double.IsNaN(rpm) || double.IsInfinity(rpm) || rpm <= 0 || rpm > 10000) return false;
        // A low reading is rejected only under load. For example, 80 RPM passes at 40% CPU but
        // fails at 50%.
        if (rpm < 100 && cpuLoadPercent >= 50) return false;
        return true;
    }

    /// <summary>HP Win32_Fan row filter: accept a row whose BaseUnits is 19, otherwise one whose
    /// Name mentions "fan".</summary>
    public static bool IsHpFanRow(long baseUnits, string name)
        => baseUnits == 19 || (name ?? "").IndexOf("fan", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>HP metadata RPM = CurrentReading with UnitModifier as a power-of-ten exponent
    /// (<c>currentReading * Pow(10, unitModifier)</c>).</summary>
    public static double HpRpm(double currentReading, double unitModifier)
        => currentReading * Math.Pow(10, unitModifier);

    // ---- MSI EC payload helpers ----
    /// <summary>Parse the GET_FAN_DATA output buffer: the byte at [0] must be non-zero, then each
    /// present big-endian 16-bit word at [1+2i]/[2+2i] (i = 0..3) becomes <c>480000/t</c> RPM
    /// (0 → null). Null output, fewer than 3 bytes or output[0]==0 → empty list.</summary>
    public static List<double?> MsiParseFans(byte[]? output)
    {
        var fans = new List<double?>();
        if (output == null || output.Length < 3 || output[0] == 0) return fans;
        for (int i = 0; i < 4; i++)
        {
            int offset = 1 + i * 2;
            // This stops at the first word whose low byte lies past the buffer. A 3-byte buffer
            // gives one entry and a 6-byte buffer gives two.
            if (offset + 1 >= output.Length) break;
            // The word is big-endian, so bytes 0x03, 0xE8 give t = 1000, which is 480000 / 1000 =
            // 480 RPM.
            int t = (output[offset] << 8) | output[offset + 1];
            // A zero word stays in the list as null instead of dividing by zero, so each entry's
            // index still matches its fan slot.
            fans.Add(t != 0 ? 480000.0 / t : (double?)null);
        }
        return fans;
    }

    /// <summary>The 32-byte zeroed input buffer for the MSI GET_FAN_DATA call.</summary>
    public static byte[] MsiGetFanInput() => new byte[32];

    // ---- ASUS DSTS payload/decode helpers ----
    /// <summary>The 16-byte DSTS query buffer: [0..3]=DSTS method id ("DSTS"), [4..7]=8,
    /// [8..11]=<paramref name="deviceId"/>, rest zero.</summary>
    public static byte[] AsusDstsInput(uint deviceId)
    {
        var input = new byte[16];
        // BitConverter writes in platform byte order, which is little-endian on the Windows
        // targets this runs on.
        BitConverter.GetBytes(AsusDsts).CopyTo(input, 0);
        BitConverter.GetBytes(8u).CopyTo(input, 4);
        BitConverter.GetBytes(deviceId).CopyTo(input, 8);
        return input;
    }

    /// <summary>Decode an ASUS DSTS query result into an RPM: <c>result - 65536</c>, masked
    /// <c>&amp; 0xFFFF</c>; only a non-zero value ≤ 120 is accepted → <c>* 100</c> RPM; otherwise
    /// null (not readable / out of range).</summary>
    public static double? AsusDecodeRpm(int dstsResult)
    {
        // Only the low 16 bits survive the mask, so 0x10023 and 0x00023 both decode to 35, which
        // gives 3500 RPM.
        int n = (dstsResult - 65536) & 0xFFFF;
        // Accepted range is 1..120, which gives 100..12000 RPM.
        if (n <= 0 || n > 120) return null;
        return n * 100.0;
    }

    /// <summary>Gigabyte observability: true when the machine is Gigabyte (or Aorus) and no fan was
    /// found.</summary>
    public static bool GigabyteNoticeNeeded(string manufacturer, bool hasFan) => Vendor(manufacturer) == Gigabyte && !hasFan;

    // ---- ASUS ACPI constants ----
    public const uint AsusIoctl = 0x22240C, AsusDsts = 0x53545344; // "DSTS"
    public const uint AsusCpuFan = 0x110013, AsusGpuFan = 0x110014, AsusMidFan = 0x110031;
}
