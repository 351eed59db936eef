namespace SysInfoWpf.Services;

/// <summary>How the lunar date is written on the taskbar; DayMonthYearName is the default.</summary>
public enum LunarTrayFormat
{
    DayMonthYearName,
    DayMonthYearNumber,
    DayMonth,
    DayOnly,
}
