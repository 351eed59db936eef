// Stand-in for the lunar almanac library "lunar" (Lunar.Solar, a solar date), which no registry here
// serves. A plain stand-in: the program's own VietLunarCalendar computes lunar dates; this one only
// hands out an almanac day whose lists and strings are empty.
namespace Lunar;

public class Solar
{
    public static Solar FromYmdHms(int year, int month, int day, int hour, int minute, int second) => new();

    /// <summary>The almanac day of this date: empty here.</summary>
    public Lunar Lunar => new();
}
