using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// Parsed EDID of a monitor (base block plus CTA-861 extensions): PNP vendor id, product code,
/// physical size, detailed timing modes (the first is the panel's native mode), chromaticity,
/// colour depth and the HDR static metadata.
/// </summary>
public sealed class Edid
{
    public string PnP { get; private set; } = "";
    public string Product { get; private set; } = "";
    /// <summary>Image size in mm (detailed timing; else the base block's cm size × 10).</summary>
    public int Wmm { get; private set; }
    public int Hmm { get; private set; }
    public List<EdidMode> Modes { get; } = new();
    public double Rx { get; private set; }
    public double Ry { get; private set; }
    public double Gx { get; private set; }
    public double Gy { get; private set; }
    public double Bx { get; private set; }
    public double By { get; private set; }
    /// <summary>Colour depth of a digital input, e.g. "8 bit"; "" when undefined.</summary>
    public string Depth { get; private set; } = "";
    /// <summary>Transfer functions named in the HDR static metadata block, e.g. "HDR10 (PQ) / HLG"; "" when none.</summary>
    public string Hdr { get; private set; } = "";
    /// <summary>Desired content max luminance in nits from the HDR static metadata block; 0 when absent.</summary>
    public int MaxLum { get; private set; }

    private static readonly byte[] Header = { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };

    /// <summary>Null when the bytes are missing, shorter than 128 or lack the EDID header.</summary>
    public static Edid? Parse(byte[]? e)
    {
        if (e is null || e.Length < 128) return null;
        for (int i = 0; i < 8; i++) if (e[i] != Header[i]) return null;
        var r = new Edid();
        int v = (e[8] << 8) | e[9];
        r.PnP = new string(new[] { (char)('@' + ((v >> 10) & 0x1F)), (char)('@' + ((v >> 5) & 0x1F)), (char)('@' + (v & 0x1F)) });
        r.Product = ((e[11] << 8) | e[10]).ToString("X4");
        if ((e[20] & 0x80) != 0)
        {
            int bits = (e[20] >> 4) & 0x07;
            if (bits >= 1 && bits <= 6) r.Depth = (4 + 2 * bits) + " bit";
        }
        static double C(int hi, int lo) => ((hi << 2) | lo) / 1024.0;
        r.Rx = C(e[27], (e[25] >> 6) & 3); r.Ry = C(e[28], (e[25] >> 4) & 3);
        r.Gx = C(e[29], (e[25] >> 2) & 3); r.Gy = C(e[30], e[25] & 3);
        r.Bx = C(e[31], (e[26] >> 6) & 3); r.By = C(e[32], (e[26] >> 4) & 3);
        foreach (int off in new[] { 0x36, 0x48, 0x5A, 0x6C }) r.ReadDtd(e, off, true);
        if (r.Wmm <= 0 && e[21] > 0 && e[22] > 0) { r.Wmm = e[21] * 10; r.Hmm = e[22] * 10; }

        int ext = Math.Min(e[126], e.Length / 128 - 1);
        for (int b = 1; b <= ext; b++)
        {
            int o = b * 128;
            if (e[o] != 0x02) continue;                         // CTA-861 extension only
            int dtdStart = e[o + 2];
            if (dtdStart >= 4 && dtdStart <= 127)
            {
                for (int p = o + 4; p < o + dtdStart && p < e.Length;)
                {
                    int tag = e[p] >> 5, len = e[p] & 0x1F;
                    if (tag == 7 && len >= 3 && p + len < e.Length && e[p + 1] == 0x06) r.ReadHdr(e, p + 2, len - 1);
                    p += 1 + len;
                }
                for (int p = o + dtdStart; p + 18 <= o + 127; p += 18) r.ReadDtd(e, p, false);
            }
        }
        return r;
    }

    private void ReadDtd(byte[] e, int off, bool baseBlock)
    {
        if (off + 18 > e.Length) return;
        int clk = e[off] | (e[off + 1] << 8);                  // 10 kHz units; 0 = display descriptor
        if (clk == 0) return;
        int ha = e[off + 2] | ((e[off + 4] & 0xF0) << 4), hb = e[off + 3] | ((e[off + 4] & 0x0F) << 8);
        int va = e[off + 5] | ((e[off + 7] & 0xF0) << 4), vb = e[off + 6] | ((e[off + 7] & 0x0F) << 8);
        if (ha <= 0 || va <= 0) return;
        bool interlaced = (e[off + 17] & 0x80) != 0;
        double total = (double)(ha + hb) * (va + vb);
        double hz = total > 0 ? clk * 10000.0 / total * (interlaced ? 2 : 1) : 0;
        int h = interlaced ? va * 2 : va;
        Modes.Add(new EdidMode(ha, h, Math.Round(hz, 2)));
        if (baseBlock && Wmm <= 0)
        {
            int wmm = e[off + 12] | ((e[off + 14] & 0xF0) << 4), hmm = e[off + 13] | ((e[off + 14] & 0x0F) << 8);
            if (wmm > 0 && hmm > 0) { Wmm = wmm; Hmm = hmm; }
        }
    }

    // CTA-861 HDR static metadata data block: byte 0 = EOTFs, byte 1 = metadata types,
    // byte 2 = desired content max luminance code (50 * 2^(cv/32) nits).
    private void ReadHdr(byte[] e, int p, int len)
    {
        var names = new List<string>();
        byte eotf = e[p];
        if ((eotf & 0x04) != 0) names.Add("HDR10 (PQ)");
        if ((eotf & 0x08) != 0) names.Add("HLG");
        Hdr = string.Join(" / ", names);
        if (len >= 3 && e[p + 2] > 0) MaxLum = (int)Math.Round(50 * Math.Pow(2, e[p + 2] / 32.0));
    }
}
