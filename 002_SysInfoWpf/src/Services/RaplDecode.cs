/*
 * Decodes raw power-limit register values into whole watts and AMD P-state words into MHz,
 * returning 0 whenever a result falls outside a plausible range.
 */
using System;

namespace SysInfoWpf.Services;

public static class RaplDecode
{
    public static double PowerUnitW(uint eax606)
    {
        int raw = (int)(eax606 & 0x0F);
        // Example: raw 3 gives a 0.125 W unit, so Watts turns 360 units into 45 W; any result
        // below 3 W or above 500 W becomes 0.
        return 1.0 / (1 << raw);
    }

    public static int Watts(uint field15, double unitW)
    {
        double w = (field15 & 0x7FFF) * unitW;
        return w is >= 3 and <= 500 ? (int)Math.Round(w) : 0;
    }

    public static (int Pl1, int Pl2) DecodePowerLimit(uint eax, uint edx, double unitW)
        => (Watts(eax, unitW), Watts(edx, unitW));

    public static int AmdPstateMhz(ulong v, int family)
    {
        if ((v & (1UL << 63)) == 0 || family < 0x17) return 0;
        int mhz;
        if (family >= 0x1A) mhz = (int)(v & 0xFFF) * 5;
        else
        {
            int fid = (int)(v & 0xFF);
            int did = (int)((v >> 8) & 0x3F);
            if (did == 0) return 0;
            mhz = fid * 200 / did;
        }
        return mhz is >= 400 and <= 7000 ? mhz : 0;
    }
}
