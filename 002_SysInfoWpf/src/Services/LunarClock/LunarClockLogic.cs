using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.LunarClock;

/// <summary>Pure rules of the taskbar-clock hook.</summary>
public static class LunarClockLogic
{
    // The Windows 11 taskbar's clock button is named after what it shows, in the user's language:
    // a time and a date ("Clock 10:05 PM 12/13/2026", "Đồng hồ 22:05 13/12/2026"). Other taskbar
    // buttons (apps, tray icons, notification centre) don't carry both.
    static readonly Regex Time = new(@"\d{1,2}\s*[:.]\s*\d{2}", RegexOptions.CultureInvariant);
    static readonly Regex Date = new(@"\d{1,4}\s*[/.\-]\s*\d{1,2}\s*[/.\-]\s*\d{1,4}|\d{4}\s*年", RegexOptions.CultureInvariant);

    public static bool IsClockButtonName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var t = Time.Match(name);
        if (!t.Success) return false;
        // The date must be a separate part of the name, not the time read again.
        var rest = name.Remove(t.Index, t.Length);
        return Date.IsMatch(rest);
    }
}
