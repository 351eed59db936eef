namespace SysInfoWpf.Services;

/// <summary>
/// Leap is part of equality, so a date in a leap month differs from the same day and month without
/// it.
/// </summary>
public readonly struct LunarDate : IEquatable<LunarDate>
{
    public readonly int Day, Month, Year;
    public readonly bool Leap;
    public LunarDate(int day, int month, int year, bool leap) { Day = day; Month = month; Year = year; Leap = leap; }
    public bool Equals(LunarDate o) => Day == o.Day && Month == o.Month && Year == o.Year && Leap == o.Leap;
    public override bool Equals(object? obj) => obj is LunarDate d && Equals(d);
    /// <summary>
    /// Example: day 15, month 7, year 100, not leap gives ((100*13+7)*31+15)*2 = 81064; the leap
    /// version gives 81065.
    /// </summary>
    public override int GetHashCode() => ((Year * 13 + Month) * 31 + Day) * 2 + (Leap ? 1 : 0);
    public override string ToString() => $"{Day}/{Month}{(Leap ? "n" : "")}/{Year}";
}

public sealed class VietHoliday
{
    public string? Vi;
    public string? En;
    public bool Lunar;   // ngày cố định theo ÂM (rằm tháng 7, …)
    public bool Major;   // LỄ LỚN (Tết âm, 30/4, 2/9, …)
    public int Day, Month;

    /// <summary>
    /// Day and Month are read as lunar or solar according to Lunar.
    /// </summary>
    public string Calendar(bool en) => Lunar
        ? (en ? "lunar " : "âm lịch ") + Day + "/" + Month
        : (en ? "solar " : "dương lịch ") + Day + "/" + Month;

    /// <summary>Tên hiển thị kèm rõ loại lịch (âm/dương) để không ai phải tự quy đổi.</summary>
    public string Label(bool en) => (en ? En : Vi) + " (" + Calendar(en) + ")";
}
