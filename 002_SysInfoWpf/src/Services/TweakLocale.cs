using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>
/// The account's region (HKCU\Control Panel\International LocaleName) and the default format that
/// Windows gives that region for one Control Panel\International value, without the user's
/// overrides (GetLocaleInfoEx with LOCALE_NOUSEROVERRIDE). Used by TweakLogic to put a region
/// format back to the region's default when no backup exists. Null when unknown.
/// </summary>
public static class TweakLocale
{
    const uint LOCALE_NOUSEROVERRIDE = 0x80000000;

    /// <summary>Control Panel\International value name → LCTYPE.</summary>
    static readonly Dictionary<string, uint> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sShortDate"] = 0x1F,   // LOCALE_SSHORTDATE
        ["sLongDate"] = 0x20,    // LOCALE_SLONGDATE
        ["sTimeFormat"] = 0x1003, // LOCALE_STIMEFORMAT
        ["sShortTime"] = 0x79,   // LOCALE_SSHORTTIME
        ["iTime"] = 0x23,        // LOCALE_ITIME
        ["sDecimal"] = 0x0E,     // LOCALE_SDECIMAL
        ["sThousand"] = 0x0F,    // LOCALE_STHOUSAND
        ["sList"] = 0x0C,        // LOCALE_SLIST
    };

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int GetLocaleInfoEx(string lpLocaleName, uint LCType, StringBuilder? lpLCData, int cchData);

    /// <summary>The region's default for <paramref name="valueName"/>; null when unknown.</summary>
    public static string? Default(string valueName)
    {
        if (!Types.TryGetValue(valueName ?? "", out var type)) return null;
        var locale = Name();
        if (string.IsNullOrEmpty(locale)) return null;
        var sb = new StringBuilder(128);
        return GetLocaleInfoEx(locale, type | LOCALE_NOUSEROVERRIDE, sb, sb.Capacity) > 0 ? sb.ToString() : null;
    }

    /// <summary>The account's region name, e.g. "vi-VN"; null when unreadable.</summary>
    public static string? Name()
    {
        using var k = Registry.CurrentUser.OpenSubKey(@"Control Panel\International");
        return k?.GetValue("LocaleName") as string;
    }
}
