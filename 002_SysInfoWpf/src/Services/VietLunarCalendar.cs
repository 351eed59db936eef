using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// Vietnamese lunar-solar calendar for 1900–2199. New moons come from a truncated
/// lunar theory and solar terms from the Sun's ecliptic longitude; the 11th month
/// is the one containing the winter solstice, and in a 13-month year the first
/// month without a major solar term is the leap month. Days are counted in local
/// time: UTC+8 before 1968, UTC+7 from 1968.
/// </summary>
public static class VietLunarCalendar
{
    public const int MinYear = 1900, MaxYear = 2199;

    /// <summary>Vietnam standard offset (UTC+7).</summary>
    public const double TimeZone = 7.0;

    /// <summary>Offset used for a solar year: UTC+8 through 1967, UTC+7 from 1968.</summary>
    public static double UtcOffsetOf(int solarYear) => solarYear >= 1968 ? TimeZone : TimeZone + 1;

    #region Day numbering

    static readonly DateTime JdEpoch = new DateTime(2000, 1, 1);

    /// <summary>Julian day number for a local date.</summary>
    public static int Jd(DateTime d) => (int)(d.Date - JdEpoch).TotalDays + JdOfEpoch;

    /// Date for a Julian day number.
    public static DateTime FromJd(int jd) => JdEpoch.AddDays(jd - JdOfEpoch);
    const int JdOfEpoch = 2451545; // Julian day of 2000-01-01

    #endregion

    #region Core

    /// <summary>
    /// Floors, so negative values round down, unlike an (int) cast.
    /// </summary>
    static int Int(double d) => (int)Math.Floor(d);

    /// <summary>JD of the k-th new moon, counted from the one in January 1900.</summary>
    static double ConjunctionJd(int k)
    {
        // k/1236.85 is Julian centuries since 1900, at 1236.85 lunations per century.
        double T = k / 1236.85, T2 = T * T, T3 = T2 * T;
        const double dr = Math.PI / 180;
        double Jd1 = 2415020.75933 + 29.53058868 * k + 0.0001178 * T2
                        - 0.000000155 * T3 + 0.00033 * Math.Sin((166.56 + 132.87 * T - 0.009173 * T2) * dr);
        // Sun's and Moon's mean anomalies and the Moon's argument of latitude, in degrees.
        double M = 359.2242 + 29.10535608 * k - 0.0000333 * T2 - 0.00000347 * T3, Mpr = 306.0253 + 385.81691806 * k + 0.0107306 * T2 + 0.00001236 * T3,
            F = 21.2964 + 390.67050646 * k - 0.0016528 * T2 - 0.00000239 * T3;
        double C1 = (0.1734 - 0.000393 * T) * Math.Sin(M * dr) + 0.0021 * Math.Sin(2 * dr * M);
        C1 = C1 - 0.4068 * Math.Sin(Mpr * dr) + 0.0161 * Math.Sin(dr * 2 * Mpr);
        C1 -= 0.0004 * Math.Sin(dr * 3 * Mpr);
        C1 = C1 + 0.0104 * Math.Sin(dr * 2 * F) - 0.0051 * Math.Sin(dr * (M + Mpr));
        C1 = C1 - 0.0074 * Math.Sin(dr * (M - Mpr)) + 0.0004 * Math.Sin(dr * (2 * F + M));
        C1 = C1 - 0.0004 * Math.Sin(dr * (2 * F - M)) - 0.0006 * Math.Sin(dr * (2 * F + Mpr));
        C1 = C1 + 0.0010 * Math.Sin(dr * (2 * F - Mpr)) + 0.0005 * Math.Sin(dr * (2 * Mpr + M));
        // T is centuries since 1900, so 1900–2199 stays between about 0 and 3 and takes the second
        // branch. The correction is in days and turns dynamical time into UT.
        double deltat = T < -11 ? 0.001 + 0.000839 * T + 0.0002261 * T2 - 0.00000845 * T3 - 0.000000081 * T * T3
                                          : -0.000278 + 0.000265 * T + 0.000262 * T2;
        return Jd1 + C1 - deltat;
    }

    /// <summary>Ecliptic longitude (rad, 0..2π) of the Sun at JD <paramref name="jdn"/>.</summary>
    static double SolarLongitude(double jdn)
    {
        // Julian centuries from J2000.0 (JD 2451545.0).
        double T = (jdn - 2451545.0) / 36525, T2 = T * T;
        const double dr = Math.PI / 180;
        double M = 357.52910 + 35999.05030 * T - 0.0001559 * T2 - 0.00000048 * T * T2;
        double L0 = 280.46645 + 36000.76983 * T + 0.0003032 * T2;
        double DL = (1.914600 - 0.004817 * T - 0.000014 * T2) * Math.Sin(dr * M);
        DL = DL + (0.019993 - 0.000101 * T) * Math.Sin(dr * 2 * M) + 0.000290 * Math.Sin(dr * 3 * M);
        double L = (L0 + DL) * dr;
        // Flooring keeps the result in [0, 2π) even when L is negative.
        L -= 2 * Math.PI * Int(L / (2 * Math.PI));
        return L;
    }

    /// <summary>Local day number of the k-th new moon at offset <paramref name="tz"/>.</summary>
    static int ConjunctionDay(int k, double tz) => Int(ConjunctionJd(k) + 0.5 + tz / 24);

    /// <summary>Solar term index 0..11 of a Julian day at the given offset.</summary>
    static int SunSector12(int dayNumber, double tz) => Int(SolarLongitude(dayNumber - 0.5 - tz / 24) / Math.PI * 6);

    /// 24-sector version (0..23); used only to detect term boundaries.
    static int SunSector24(int dayNumber, double tz) => Int(SolarLongitude(dayNumber - 0.5 - tz / 24) / Math.PI * 12);

    /// <summary>Start day of the 11th month of year yy — the month containing the winter solstice.</summary>
    static int SolsticeMonthStart(int yy, double tz)
    {
        // Index of the new moon near the end of yy. 2415021 is near the January 1900 new moon,
        // which is k = 0 in ConjunctionJd, and 29.530588853 is the mean synodic month.
        int k = Int((Jd(new DateTime(yy, 12, 31)) - 2415021) / 29.530588853);
        int a = ConjunctionDay(k, tz);
        // If the Sun is already at 270° or more when this month begins, the solstice fell before
        // the month. The month containing it is then the one before.
        if (SunSector12(a, tz) >= 9) a = ConjunctionDay(k - 1, tz);
        return a;
    }

    /// <summary>Offset, in months after solstice month a11, of the first month without a major solar term.</summary>
    static int LeapIndexAfterSolstice(int a11, double tz)
    {
        int k = Int((a11 - 2415021.076998695d) / 29.530588853 + 0.5);
        int i = 1, arc = SunSector12(ConjunctionDay(k + i, tz), tz), last;
        // Two consecutive month starts in the same 30° sector mean the month between them holds no
        // major term. i stops at 13, so at most 13 months are checked.
        do { last = arc; i++; arc = SunSector12(ConjunctionDay(k + i, tz), tz); } while (arc != last && i < 14);
        // Offset of that term-less month, counted from a11, which is offset 0.
        return i - 1;
    }

    /// <summary>Cache of the 11th-month start per year and offset.</summary>
    static readonly Dictionary<int, int> _m11Cache = new();
    static readonly object _gate = new();

    static int Month11Cached(int yy, double tz)
    {
        // tz is 7 or 8, a single digit, so keys never collide. For example, 1967 under UTC+8
        // becomes 19678.
        int key = yy * 10 + (int)tz;
        // The dictionary is not thread-safe, so every read and write goes through the lock.
        lock (_gate)
        {
            if (_m11Cache.TryGetValue(key, out int v)) return v;
            int m = SolsticeMonthStart(yy, tz);
            // Bounds memory by dropping all entries; later lookups recompute.
            if (_m11Cache.Count > 1024) _m11Cache.Clear();
            _m11Cache[key] = m;
            return m;
        }
    }

    #endregion

    #region Conversion

    /// <summary>Solar → lunar for a local date.</summary>
    public static LunarDate ToLunar(DateTime solar)
    {
        int dayNumber = Jd(solar);
        int yy = solar.Year;
        double tz = UtcOffsetOf(yy);
        int monthStart = MonthStartK(dayNumber, tz, out int k);

        int a11 = Month11Cached(yy, tz), b11;
        int year;
        // If the date's month starts on or before this year's month 11, the date lies in the span
        // from last year's month 11. If monthStart equals a11, diff comes out as 12 or 13 and the
        // month is 11.
        if (a11 >= monthStart) { year = yy; b11 = a11; a11 = Month11Cached(yy - 1, tz); }
        else { year = yy + 1; b11 = Month11Cached(yy + 1, tz); }

        int day = dayNumber - monthStart + 1;
        // Dividing by 29 rather than 29.53 still gives the exact month count. Month n starts
        // between 29n and 30n days after a11, and 30n/29 stays below n+1 for any n under 29. For
        // example, 88 or 89 days gives 3.
        int diff = Int((monthStart - a11) / 29.0);
        bool leap = false;
        int month = diff + 11;
        // b11 − a11 > 365 means 13 months lie between the solstice months, since 13 × 29.53 ≈ 384
        // days.
        if (b11 - a11 > 365) // 13 months between the solstice months → one of them is leap
        {
            int leapMonthDiff = LeapIndexAfterSolstice(a11, tz);
            if (diff >= leapMonthDiff)
            {
                // From the leap month on, numbering drops by one. The leap month repeats the
                // number of the month before it.
                month = diff + 10;
                if (diff == leapMonthDiff) leap = true;
            }
        }
        if (month > 12) month -= 12;
        // Months 11 and 12 at the start of the span, diff 0 to 2 when one is leap, belong to the
        // earlier lunar year. Month 11 at diff 12 or 13 keeps the later year.
        if (month >= 11 && diff < 4) year -= 1;

        return new LunarDate(day, month, year, leap);
    }

    /// <summary>Lunar → solar for a date in 1900–2199.</summary>
    public static DateTime? ToSolar(int lunarDay, int lunarMonth, int lunarYear, bool leap)
    {
        if (lunarMonth < 1 || lunarMonth > 12 || lunarDay < 1 || lunarDay > 30) return null;
        // Convert under the lunar year's own offset first; if the result lands in a year
        // with another offset, re-convert under that one.
        double tzY = UtcOffsetOf(lunarYear);
        var jdCand = ToSolarTz(lunarDay, lunarMonth, lunarYear, leap, tzY);
        if (jdCand is null || UtcOffsetOf(jdCand.Value.Year) == tzY) return jdCand;
        var jdTrue = ToSolarTz(lunarDay, lunarMonth, lunarYear, leap, UtcOffsetOf(jdCand.Value.Year));
        // If re-converting lands back in a year with the lunar year's offset, the passes disagree
        // and the first result is kept.
        return jdTrue is null || UtcOffsetOf(jdTrue.Value.Year) == tzY ? jdCand : jdTrue;
    }

    static DateTime? ToSolarTz(int lunarDay, int lunarMonth, int lunarYear, bool leap, double tz)
    {
        int a11, b11;
        if (lunarMonth < 11)
        {
            a11 = Month11Cached(lunarYear - 1, tz);
            b11 = Month11Cached(lunarYear, tz);
        }
        else
        {
            a11 = Month11Cached(lunarYear, tz);
            b11 = Month11Cached(lunarYear + 1, tz);
        }
        int k = Int(0.5 + (a11 - 2415021.076998695d) / 29.530588853);
        // Offset from month 11: 11→0, 12→1, 1→2, …, 10→11.
        int off = lunarMonth - 11;
        if (off < 0) off += 12;
        if (b11 - a11 > 365)
        {
            int leapOff = LeapIndexAfterSolstice(a11, tz);
            // The leap month takes the number of the month at offset leapOff-1, which is
            // (leapOff-1+11) mod 12. For example, leapOff 6 gives leap month 4.
            int leapMonth = leapOff - 2;
            if (leapMonth <= 0) leapMonth += 12;
            if (leap && lunarMonth != leapMonth) return null;
            // The leap month and every later month sit one new moon further from a11.
            if (leap || off >= leapOff) off += 1;
        }
        else if (leap) return null;

        int solarDay = ConjunctionDay(k + off, tz);
        int solarDay2 = ConjunctionDay(k + off + 1, tz);
        // Rejects days beyond the month's real length, which is 29 or 30 days.
        if (lunarDay > solarDay2 - solarDay) return null; // e.g. 30 on a 29-day month
        int jd = solarDay + lunarDay - 1;
        return FromJd(jd);
    }

    /// <summary>Lunar → solar (solar date of a stored lunar date).</summary>
    public static DateTime? ToSolar(LunarDate d) => ToSolar(d.Day, d.Month, d.Year, d.Leap);

    /// <summary>Month length in days of the lunar month containing <paramref name="solar"/> (29 or 30).</summary>
    public static int MonthLength(DateTime solar)
    {
        double tz = UtcOffsetOf(solar.Year);
        int monthStart = MonthStartK(Jd(solar), tz, out int k);
        return ConjunctionDay(k + 1, tz) - monthStart;
    }

    /// <summary>Start JD of the lunar month containing <paramref name="dayNumber"/> under offset <paramref name="tz"/>; <paramref name="k"/> = the new-moon index.</summary>
    static int MonthStartK(int dayNumber, double tz, out int k)
    {
        // Start one new moon past the mean estimate. The two loops then settle k so that
        // monthStart ≤ dayNumber < start of month k+1.
        k = Int((dayNumber - 2415021.076998695d) / 29.530588853) + 1;
        int monthStart = ConjunctionDay(k, tz);
        while (monthStart > dayNumber) { k--; monthStart = ConjunctionDay(k, tz); }
        while (ConjunctionDay(k + 1, tz) <= dayNumber) { k++; monthStart = ConjunctionDay(k, tz); }
        return monthStart;
    }

    #endregion

    #region Leap month / New Year helpers

    /// <summary>
    /// Leap month (1..12) of lunar year <paramref name="lunarYear"/>, or 0 if that
    /// year has none.
    /// </summary>
    public static int LeapMonthOf(int lunarYear)
    {
        // A leap month numbered 1 to 10 in the span after lunarYear-1's month 11 belongs to
        // lunarYear. One numbered 11 or 12 belongs to the year before.
        int leap = LeapInInterval(lunarYear - 1); // interval from the previous year's month 11
        if (leap >= 1 && leap <= 10) return leap;
        leap = LeapInInterval(lunarYear); // interval from this year's month 11
        // In the span after this year's month 11, only a leap 11 or 12 belongs to lunarYear.
        return leap < 11 ? 0 : leap;
    }

    static int LeapInInterval(int yy)
    {
        // Both solstice months are found under the offset of year yy+1, so the pair is compared
        // under one offset.
        double tz = UtcOffsetOf(yy + 1);
        int a11 = Month11Cached(yy, tz);
        // At most 365 days means 12 months and no leap.
        if (Month11Cached(yy + 1, tz) - a11 <= 365) return 0;
        int leap = LeapIndexAfterSolstice(a11, tz) - 2;
        if (leap <= 0) leap += 12;
        return leap;
    }

    /// <summary>Solar date of the new year (Tết) starting lunar year <paramref name="lunarYear"/>.</summary>
    public static DateTime TetOf(int lunarYear) => ToSolar(1, 1, lunarYear, false)!.Value;

    #endregion

    #region Naming

    static readonly (string, string)[] Can = { ("Giáp", "Giap"), ("Ất", "At"), ("Bính", "Binh"), ("Đinh", "Dinh"), ("Mậu", "Mau"), ("Kỷ", "Ky"), ("Canh", "Canh"), ("Tân", "Tan"), ("Nhâm", "Nham"), ("Quý", "Quy") };
    static readonly (string, string)[] Chi = { ("Tý", "Ty"), ("Sửu", "Suu"), ("Dần", "Dan"), ("Mão", "Mao"), ("Thìn", "Thin"), ("Tỵ", "Ti"), ("Ngọ", "Ngo"), ("Mùi", "Mui"), ("Thân", "Than"), ("Dậu", "Dau"), ("Tuất", "Tuat"), ("Hợi", "Hoi") };
    static readonly (string, string)[] Animal = { ("Chuột", "Rat"), ("Trâu", "Buffalo"), ("Hổ", "Tiger"), ("Mèo", "Cat"), ("Rồng", "Dragon"), ("Rắn", "Snake"), ("Ngựa", "Horse"), ("Dê", "Goat"), ("Khỉ", "Monkey"), ("Gà", "Rooster"), ("Chó", "Dog"), ("Lợn", "Pig") };

    /// <summary>
    /// can must be 0..9 and chi 0..11; callers reduce indexes first.
    /// </summary>
    static string CanChi(int can, int chi, bool en) => en ? Can[can].Item2 + " " + Chi[chi].Item2 : Can[can].Item1 + " " + Chi[chi].Item1;

    /// <summary>Can index (0=Giáp..9=Quý) of a lunar year.</summary>
    public static int YearCanIndex(int lunarYear) => ((lunarYear + 6) % 10 + 10) % 10;

    /// <summary>Chi index (0=Tý..11=Hợi) of a lunar year.</summary>
    public static int YearChiIndex(int lunarYear) => ((lunarYear + 8) % 12 + 12) % 12;

    /// <summary>Can-Chi name of a lunar year.</summary>
    public static string YearName(int lunarYear, bool en = false) => CanChi(YearCanIndex(lunarYear), YearChiIndex(lunarYear), en);

    /// <summary>Zodiac animal of a lunar year.</summary>
    public static string YearAnimal(int lunarYear, bool en = false)
        => en ? Animal[YearChiIndex(lunarYear)].Item2 : Animal[YearChiIndex(lunarYear)].Item1;

    /// <summary>Can-Chi name of a lunar month.</summary>
    public static string MonthName(int lunarMonth, int lunarYear, bool en = false)
        => CanChi((lunarYear * 12 + lunarMonth + 3) % 10, (lunarMonth + 1) % 12, en);

    /// <summary>Can index of a solar day.</summary>
    public static int DayCanIndex(DateTime solar) => (Jd(solar) + 9) % 10;

    /// <summary>Chi index of a solar day.</summary>
    public static int DayChiIndex(DateTime solar) => (Jd(solar) + 1) % 12;

    /// <summary>Name of a Chi (0=Tý..11=Hợi).</summary>
    public static string ChiName(int chi, bool en = false) => en ? Chi[chi].Item2 : Chi[chi].Item1;

    static readonly (string Vi, string En)[] NapAm =
    {
        ("Hải trung kim", "Metal (Hai trung kim)"), ("Lư trung hỏa", "Fire (Lu trung hoa)"), ("Đại lâm mộc", "Wood (Dai lam moc)"),
        ("Lộ bàng thổ", "Earth (Lo bang tho)"), ("Kiếm phong kim", "Metal (Kiem phong kim)"), ("Sơn đầu hỏa", "Fire (Son dau hoa)"),
        ("Giản hạ thủy", "Water (Gian ha thuy)"), ("Thành đầu thổ", "Earth (Thanh dau tho)"), ("Bạch lạp kim", "Metal (Bach lap kim)"),
        ("Dương liễu mộc", "Wood (Duong lieu moc)"), ("Tuyền trung thủy", "Water (Tuyen trung thuy)"), ("Ốc thượng thổ", "Earth (Oc thuong tho)"),
        ("Tích lịch hỏa", "Fire (Tich lich hoa)"), ("Tùng bách mộc", "Wood (Tung bach moc)"), ("Trường lưu thủy", "Water (Truong luu thuy)"),
        ("Sa trung kim", "Metal (Sa trung kim)"), ("Sơn hạ hỏa", "Fire (Son ha hoa)"), ("Bình địa mộc", "Wood (Binh dia moc)"),
        ("Bích thượng thổ", "Earth (Bich thuong tho)"), ("Kim bạc kim", "Metal (Kim bac kim)"), ("Phú đăng hỏa", "Fire (Phu dang hoa)"),
        ("Thiên hà thủy", "Water (Thien ha thuy)"), ("Đại dịch thổ", "Earth (Dai dich tho)"), ("Thoa xuyến kim", "Metal (Thoa xuyen kim)"),
        ("Tang đố mộc", "Wood (Tang do moc)"), ("Đại khê thủy", "Water (Dai khe thuy)"), ("Sa trung thổ", "Earth (Sa trung tho)"),
        ("Thiên thượng hỏa", "Fire (Thien thuong hoa)"), ("Thạch lựu mộc", "Wood (Thach luu moc)"), ("Đại hải thủy", "Water (Dai hai thuy)"),
    };

    /// Nạp âm index 0..29 of a solar day's Can-Chi (its position in the 60-cycle, halved).
    public static int DayNapAmIndex(DateTime solar)
    {
        int jdn = Jd(solar);
        int canIdx = (jdn + 9) % 10, chiIdx = (jdn + 1) % 12;
        // With can and chi of equal parity, p = 6·can − 5·chi (mod 60) is the one position in the
        // 60-cycle with p ≡ can (mod 10) and p ≡ chi (mod 12). Each nạp âm covers two consecutive
        // positions. Giáp Tý (0,0) gives 0, which is Hải trung kim.
        return (((6 * canIdx - 5 * chiIdx) % 60 + 60) % 60) / 2;
    }

    /// <summary>Nạp âm name at an index (0..29).</summary>
    public static string NapAmNameAt(int index, bool en = false)
    {
        // Wraps any integer into 0..29.
        var p = NapAm[((index % 30) + 30) % 30];
        return en ? p.En : p.Vi;
    }

    /// <summary>Nạp âm name of a Can-Chi pair.</summary>
    public static string NapAmName(int can, int chi, bool en = false)
    {
        // The same formula; can and chi must share parity for the index to name a real pair.
        int idx = (((6 * can - 5 * chi) % 60) + 60) % 60 / 2;
        var p = NapAm[idx];
        return en ? p.En : p.Vi;
    }

    /// <summary>Can-Chi name of a solar day.</summary>
    public static string DayName(DateTime solar, bool en = false)
    {
        int jdn = Jd(solar);
        return CanChi((jdn + 9) % 10, (jdn + 1) % 12, en);
    }

    /// <summary>Nạp âm element name of a solar day (五行 nạp âm of its Can-Chi).</summary>
    public static string DayElement(DateTime solar, bool en = false)
    {
        int jdn = Jd(solar);
        int canIdx = (jdn + 9) % 10, chiIdx = (jdn + 1) % 12;
        int t = ((6 * canIdx - 5 * chiIdx) % 60 + 60) % 60;
        int napam = t / 2;
        var p = NapAm[napam];
        return en ? p.En : p.Vi;
    }

    static readonly (string Vi, string En, bool Good)[] DayGods =
    {
        ("Thanh Long", "Thanh Long (Azure Dragon)", true), ("Minh Đường", "Minh Duong (Bright Hall)", true), ("Thiên Hình", "Thien Hinh (Heavenly Punishment)", false),
        ("Chu Tước", "Chu Tuoc (Vermilion Bird)", false), ("Kim Quỹ", "Kim Quy (Golden Coffer)", true), ("Kim Đường", "Kim Duong (Golden Hall)", true),
        ("Bạch Hổ", "Bach Ho (White Tiger)", false), ("Ngọc Đường", "Ngoc Duong (Jade Hall)", true), ("Thiên Lao", "Thien Lao (Heavenly Prison)", false),
        ("Huyền Vũ", "Huyen Vu (Black Tortoise)", false), ("Tư Mệnh", "Tu Menh (Life Keeper)", true), ("Câu Trận", "Cau Tran (Hooked Array)", false),
    };

    /// <summary>
    /// Day god of a solar day and whether it is a good (hoàng đạo) day.
    /// </summary>
    public static (string name, bool good) DayGod(DateTime solar, bool en = false)
        => DayGod(solar, ToLunar(solar), en);

    /// <summary>
    /// Same day god, reusing an already-computed lunar date: the 12-god cycle runs
    /// over the day's Chi, shifted by two per lunar month (repeating every six months).
    /// </summary>
    public static (string name, bool good) DayGod(DateTime solar, LunarDate l, bool en = false)
    {
        // Months 1 and 7 shift by 0, months 2 and 8 by 2, and so on. In month 2, a Tý day gives
        // index 10, Tư Mệnh.
        int off = ((l.Month - 1) % 6) * 2;
        int pos = (Jd(solar) + 1) % 12;
        var g = DayGods[((pos - off) % 12 + 12) % 12];
        return (en ? g.En : g.Vi, g.Good);
    }

    /// <summary>Can-Chi name and Chi of the two-hour period containing <paramref name="now"/>; from 23:00 the period counts toward the next day.</summary>
    public static (string canChi, string name, int chiIdx) HourName(DateTime now, bool en = false)
    {
        // Hour 23 and hour 0 map to Tý (0), hours 1–2 to Sửu (1), and so on.
        int chi = ((now.Hour + 1) / 2) % 12;
        // The hour's can is twice the day's can plus the hour's chi. Giáp and Kỷ days (can 0 and
        // 5) both open with Giáp Tý.
        var canIdx = ((Jd(now.Hour >= 23 ? now.Date.AddDays(1) : now.Date) + 9) % 10 * 2 + chi) % 10;
        return (CanChi(canIdx, chi, en), en ? Chi[chi].Item2 : Chi[chi].Item1, chi);
    }

    public static bool IsGoodHour(DateTime now)
    {
        int day = (Jd(now.Hour >= 23 ? now.Date.AddDays(1) : now.Date) + 1) % 12; // the Tý hour from 23:00 belongs to the next day
        int hour = ((now.Hour + 1) / 2) % 12;
        return GioHoangDaoMask[day % 6][hour] == '1';
    }

    /// <summary>
    /// Row = day chi mod 6, so days of opposite chi share a row. Character i is '1' when the hour
    /// of chi i is good. On a Tý day, Tý, Sửu, Mão, Ngọ, Thân and Dậu are good.
    /// </summary>
    static readonly string[] GioHoangDaoMask = { "110100101100", "001101001011", "110011010010", "101100110100", "001011001101", "010010110011" };

    /// <summary>Lunar month number written out (Giêng/Chạp etc.) for display.</summary>
    public static string MonthWord(int lunarMonth, bool en = false) => lunarMonth switch
    {
        1 => en ? "1" : "Giêng", 12 => en ? "12" : "Chạp", var m => m.ToString()
    };

    /// <summary>Good two-hour periods (giờ hoàng đạo) of the day containing <paramref name="solar"/>, with their start and end hours.</summary>
    public static List<(string name, int startHour, int endHour)> GoodHours(DateTime solar, bool en = false)
    {
        // Works on the calendar date only; the 23:00 roll-over used by IsGoodHour does not apply
        // here.
        int day = (Jd(solar) + 1) % 12;
        string mask = GioHoangDaoMask[day % 6];
        var list = new List<(string, int, int)>();
        for (int i = 0; i < 12; i++)
            if (mask[i] == '1') list.Add((en ? Chi[i].Item2 : Chi[i].Item1, (i * 2 + 23) % 24, (i * 2 + 1) % 24));
        return list;
    }

    public static string GoodHoursText(DateTime solar, bool en = false)
    {
        var parts = new List<string>();
        foreach (var g in GoodHours(solar, en)) parts.Add($"{g.name} ({g.startHour}-{g.endHour})");
        return string.Join(", ", parts);
    }

    static readonly (string Vi, string En)[] SolarTerms =
    {
        ("Xuân phân", "Spring Equinox"), ("Thanh minh", "Clear and Bright"), ("Cốc vũ", "Grain Rain"), ("Lập hạ", "Start of Summer"), ("Tiểu mãn", "Grain Buds"), ("Mang chủng", "Grain in Ear"), ("Hạ chí", "Summer Solstice"), ("Tiểu thử", "Minor Heat"),
        ("Đại thử", "Major Heat"), ("Lập thu", "Start of Autumn"), ("Xử thử", "End of Heat"), ("Bạch lộ", "White Dew"), ("Thu phân", "Autumn Equinox"), ("Hàn lộ", "Cold Dew"), ("Sương giáng", "Frost Descent"), ("Lập đông", "Start of Winter"),
        ("Tiểu tuyết", "Minor Snow"), ("Đại tuyết", "Major Snow"), ("Đông chí", "Winter Solstice"), ("Tiểu hàn", "Minor Cold"), ("Đại hàn", "Major Cold"), ("Lập xuân", "Start of Spring"), ("Vũ thủy", "Rain Water"), ("Kinh trập", "Awakening of Insects"),
    };

    /// <summary>Index 0..23 (15° sectors from the spring equinox) of the solar term in effect on a solar day.</summary>
    public static int SolarTermIndex(DateTime solar) => SunSector24(Jd(solar) + 1, UtcOffsetOf(solar.Year));

    public static string SolarTermName(int index, bool en = false)
    {
        var (vi, e) = SolarTerms[((index % 24) + 24) % 24];
        return en ? e : vi;
    }

    /// <summary>Name of the solar term in effect on a solar day.</summary>
    public static string SolarTerm(DateTime solar, bool en = false)
        => SolarTermName(SolarTermIndex(solar), en);

    /// <summary>True on the solar day a new term begins.</summary>
    public static bool IsSolarTermStart(DateTime solar)
        => SolarTermIndex(solar) != SolarTermIndex(solar.AddDays(-1));

    #endregion

    #region Holidays / notable dates

    // Lunar festivals and solar holidays; Major marks the public holidays.

#if false // repeat of VietHoliday in VietHolidayService.cs (the fuller one: Label names the calendar too); Holidays() returns that one
    /// <summary>A holiday falling on a day; <see cref="Major"/> marks a public holiday.</summary>
    public sealed class VietHoliday
    {
        public string Vi = "", En = "";
        public bool Lunar,                  // lunar-calendar festival (date shifts each year)
                              Major;             // public holiday
        public int Day, Month;       // lunar day/month if Lunar, else solar day/month
        public string Label(bool en) => en ? En : Vi;
    }
#endif

    static readonly (int D, int M, string Vi, string En, bool Major)[] LunarHolidays =
    {
        (1, 1, "Tết Nguyên Đán", "Lunar New Year (Tet)", true),
        (2, 1, "Mùng 2 Tết", "2nd day of Tet", true),
        (3, 1, "Mùng 3 Tết", "3rd day of Tet", true),
        (4, 1, "Mùng 4 Tết", "4th day of Tet", false),
        (7, 1, "Khai hạ, hạ cây nêu", "Khai Ha (Tet pole comes down)", false),
        (9, 1, "Vía Ngọc Hoàng", "Jade Emperor's Day", false),
        (10, 1, "Vía Thần Tài", "God of Wealth Day", false),
        (15, 1, "Rằm tháng Giêng (Tết Nguyên Tiêu)", "Lantern Festival", false),
        (3, 3, "Tết Hàn thực", "Cold Food Festival", false),
        (10, 3, "Giỗ Tổ Hùng Vương", "Hung Kings' Commemoration", true),
        (15, 4, "Lễ Phật Đản", "Buddha's Birthday", false),
        (5, 5, "Tết Đoan Ngọ", "Dragon Boat Festival", false),
        (7, 7, "Tết Thất Tịch", "Qixi (Double Seventh) Festival", false),
        (15, 7, "Lễ Vu Lan", "Vu Lan (Ghost Festival)", false),
        (15, 8, "Tết Trung Thu", "Mid-Autumn Festival", false),
        (9, 9, "Tết Trùng Cửu", "Double Ninth Festival", false),
        (10, 10, "Lễ cơm mới", "New Rice Festival", false),
        (15, 10, "Tết Hạ Nguyên", "Ha Nguyen Festival", false),
        (23, 12, "Ông Công Ông Táo", "Kitchen Gods' Day", false),
    };

    static readonly (int D, int M, string Vi, string En, bool Major)[] SolarHolidays =
    {
        (1, 1, "Tết Dương lịch", "New Year's Day", true),
        (3, 2, "Ngày thành lập Đảng Cộng sản Việt Nam", "Communist Party of Vietnam Founding Day", false),
        (14, 2, "Lễ Tình nhân", "Valentine's Day", false),
        (27, 2, "Ngày Thầy thuốc Việt Nam", "Vietnamese Doctors' Day", false),
        (8, 3, "Quốc tế Phụ nữ", "International Women's Day", false),
        (26, 3, "Ngày thành lập Đoàn TNCS Hồ Chí Minh", "Ho Chi Minh Communist Youth Union Day", false),
        (30, 4, "Ngày Giải phóng miền Nam", "Reunification Day", true),
        (1, 5, "Quốc tế Lao động", "International Labour Day", true),
        (7, 5, "Chiến thắng Điện Biên Phủ", "Dien Bien Phu Victory Day", false),
        (19, 5, "Ngày sinh Chủ tịch Hồ Chí Minh", "President Ho Chi Minh's Birthday", false),
        (1, 6, "Quốc tế Thiếu nhi", "International Children's Day", false),
        (21, 6, "Ngày Báo chí Cách mạng Việt Nam", "Vietnam Revolutionary Press Day", false),
        (28, 6, "Ngày Gia đình Việt Nam", "Vietnamese Family Day", false),
        (27, 7, "Ngày Thương binh Liệt sĩ", "War Invalids and Martyrs' Day", false),
        (19, 8, "Cách mạng Tháng Tám", "August Revolution Day", false),
        (2, 9, "Quốc khánh", "National Day", true),
        (10, 10, "Ngày Giải phóng Thủ đô", "Capital Liberation Day", false),
        (13, 10, "Ngày Doanh nhân Việt Nam", "Vietnamese Entrepreneurs' Day", false),
        (20, 10, "Ngày Phụ nữ Việt Nam", "Vietnamese Women's Day", false),
        (20, 11, "Ngày Nhà giáo Việt Nam", "Vietnamese Teachers' Day", false),
        (22, 12, "Ngày thành lập Quân đội Nhân dân Việt Nam", "Vietnam People's Army Day", false),
        (24, 12, "Đêm Giáng sinh", "Christmas Eve", false),
        (25, 12, "Lễ Giáng sinh", "Christmas Day", false),
    };

    /// <summary>Holidays falling on a solar day.</summary>
    public static List<VietHoliday> Holidays(DateTime solar) => Holidays(solar, ToLunar(solar));

    /// <summary>Holidays falling on a solar day whose lunar date is <paramref name="l"/>.</summary>
    public static List<VietHoliday> Holidays(DateTime solar, LunarDate l)
    {
        var list = new List<VietHoliday>();

        // Lunar festivals fall only in a regular month, never in its leap repeat.
        if (!l.Leap)
        {
            // Month 12's last day is found by the next day being day 1. Checking Day ≥ 29 first
            // limits the extra conversion to the last two days of month 12.
            if (l.Month == 12 && l.Day >= 29 && ToLunar(solar.AddDays(1)).Day == 1)
                list.Add(new VietHoliday { Vi = "Giao thừa", En = "Lunar New Year's Eve", Lunar = true, Major = true, Day = l.Day, Month = l.Month });

            foreach (var h in LunarHolidays)
                if (h.D == l.Day && h.M == l.Month)
                    list.Add(new VietHoliday { Vi = h.Vi, En = h.En, Lunar = true, Major = h.Major, Day = h.D, Month = h.M });
        }

        foreach (var h in SolarHolidays)
            if (h.D == solar.Day && h.M == solar.Month)
                list.Add(new VietHoliday { Vi = h.Vi, En = h.En, Lunar = false, Major = h.Major, Day = h.D, Month = h.M });

        if (solar.Day == 24 && solar.Month == 11 && solar.Year >= 2026) // Vietnam Culture Day, a public holiday from 2026
            list.Add(new VietHoliday { Vi = "Ngày Văn hóa Việt Nam", En = "Vietnam Culture Day", Lunar = false, Major = true, Day = 24, Month = 11 });

        return list;
    }

    /// <summary>Next upcoming public holiday (major one) strictly after <paramref name="from"/>.</summary>
    public static (VietHoliday Holiday, DateTime Solar)? NextMajorHoliday(DateTime from)
    {
        // The window is longer than a year, so New Year's Day alone ensures a match.
        for (var d = from.Date.AddDays(1); d <= from.Date.AddDays(400); d = d.AddDays(1))
        {
            foreach (var h in Holidays(d))
                if (h.Major) return (h, d);
        }
        return null;
    }

    #endregion

    #region Derived tiny helpers

    public static bool IsNewOrFullMoonDay(LunarDate l) => l.Day == 1 || l.Day == 15;

    /// <summary>Compact lunar form "day/month" (a 'n' suffix marks a leap month).</summary>
    public static string TrayText(LunarDate l, bool withMonth)
        => withMonth ? $"{l.Day}/{l.Month}{(l.Leap ? "n" : "")}" : l.Day.ToString();

    /// <summary>The two tray lines for a lunar date in the given format.</summary>
    public static (string line1, string line2) TrayLines(LunarDate l, LunarTrayFormat f, bool en)
    {
        string dayMonth = $"{l.Day}/{l.Month}{(l.Leap ? "n" : "")}";
        string lbl = en ? "Lunar" : "Âm lịch";
        return f switch
        {
            LunarTrayFormat.DayMonthYearNumber => ($"{l.Day}/{l.Month}{(l.Leap ? "n" : "")}/{l.Year}", lbl),
            LunarTrayFormat.DayMonth => (dayMonth, lbl),
            LunarTrayFormat.DayOnly => (l.Day.ToString(), lbl),
            _ => (dayMonth, YearName(l.Year, en)),
        };
    }

    /// <summary>Single-line tray form: the default format joins both lines; the others append a lunar marker to the first line.</summary>
    public static string TrayOneLine(LunarDate l, LunarTrayFormat f, bool en)
    {
        var (line1, line2) = TrayLines(l, f, en);
        // Only the zero value of the enum joins both lines.
        return f != default(LunarTrayFormat) ? $"{line1} {(en ? "(lunar)" : "(ÂL)")}" : $"{line1} {line2}";
    }

    /// <summary>Full one-line description of a solar date, for a tooltip.</summary>
    public static string Describe(DateTime solar, bool en)
    {
        var l = ToLunar(solar);
        string lunarTxt = $"{l.Day}/{l.Month}";
        string dow = DayName(solar, en);
        string mon = MonthName(l.Month, l.Year, en);
        string term = SolarTerm(solar, en);
        string head = en
            ? $"Lunar: {lunarTxt}{(l.Leap ? " (leap month)" : "")}, Year of the {YearAnimal(l.Year, true)} ({YearName(l.Year, true)})"
            : $"Âm lịch: {lunarTxt}{(l.Leap ? " (tháng nhuận)" : "")} năm {YearName(l.Year, false)}";
        string tail = head + " · " + (en ? $"Day {dow}, month {mon}" : $"Ngày {dow}, tháng {mon}") + " · " + (en ? $"Solar term: {term}" : $"Tiết {term}");
        foreach (var h in Holidays(solar, l)) tail += " · " + h.Label(en);
        return tail;
    }

    /// <summary>Lunar day numbers 1–30, shared by the day pickers.</summary>
    public static readonly int[] DayNamesCached = Enumerable.Range(1, 30).ToArray();

    public static string LongLunar(LunarDate l, bool en = false) => en
        ? $"Day {l.Day}, month {l.Month}{(l.Leap ? " (leap)" : "")}, Year of the {YearAnimal(l.Year, true)} ({YearName(l.Year, true)})"
        : $"Ngày {l.Day} tháng {MonthWord(l.Month, false)}{(l.Leap ? " (nhuận)" : "")} năm {YearName(l.Year, false)}";

    #endregion
}
