using System;

namespace SysInfoWpf.Services;

/// <summary>
/// Windows adaptive brightness (ambient light sensor) on the active power scheme, through
/// powercfg (SUB_VIDEO / ADAPTBRIGHT, AC and DC).
/// </summary>
public static class AutoBrightnessService
{
    private const string SubVideo = "7516b95f-f776-4464-8c53-06167f40cc99";
    private const string AdaptBright = "fbd9aa66-9553-4097-ba44-ed6e9d65eab8";

    /// <summary>True when adaptive brightness is on for AC or DC; null when the setting cannot be read (no sensor, no powercfg).</summary>
    public static bool? Read()
    {
        try
        {
            var (ac, dc) = BatteryPowerService.ParseAcDc(BatteryPowerService.Run($"/q SCHEME_CURRENT {SubVideo} {AdaptBright}", out int rc));
            if (rc != 0 || (ac is null && dc is null)) return null;
            return ac == 1 || dc == 1;
        }
        catch (Exception ex) { Diag.Silent("AutoBrightness.Read", ex); return null; }
    }

    /// <summary>Turns adaptive brightness on or off for AC and DC; throws with powercfg's message on failure.</summary>
    public static void Set(bool on)
    {
        int v = on ? 1 : 0;
        foreach (var args in new[]
        {
            $"/setacvalueindex SCHEME_CURRENT {SubVideo} {AdaptBright} {v}",
            $"/setdcvalueindex SCHEME_CURRENT {SubVideo} {AdaptBright} {v}",
            "/setactive SCHEME_CURRENT",
        })
        {
            string o = BatteryPowerService.Run(args, out int rc);
            if (rc != 0) throw new InvalidOperationException(o.Trim().Length > 0 ? o.Trim() : "powercfg exit " + rc);
        }
    }
}
