// Stand-in for the lunar almanac library "lunar" (Lunar.Lunar, the almanac of one day), which no
// registry here serves. A plain stand-in: every list is empty and every string is empty.
namespace Lunar;

public class Lunar
{
    /// <summary>Activities advised for the day (宜): empty here.</summary>
    public List<string> DayYi { get; } = new();
    /// <summary>Activities to avoid on the day (忌): empty here.</summary>
    public List<string> DayJi { get; } = new();
    /// <summary>Auspicious stars of the day (吉神): empty here.</summary>
    public List<string> DayJiShen { get; } = new();
    /// <summary>Inauspicious stars of the day (凶煞): empty here.</summary>
    public List<string> DayXiongSha { get; } = new();

    /// <summary>PengZu taboo of the day's stem: empty here.</summary>
    public string PengZuGan => string.Empty;
    /// <summary>PengZu taboo of the day's branch: empty here.</summary>
    public string PengZuZhi => string.Empty;
    /// <summary>Direction of the day's Sha: empty here.</summary>
    public string DaySha => string.Empty;
    /// <summary>The day's 建除 officer: empty here.</summary>
    public string ZhiXing => string.Empty;
    /// <summary>The day's lunar mansion: empty here.</summary>
    public string Xiu => string.Empty;
    /// <summary>Luck of the day's 值神 (吉 or 凶): empty here.</summary>
    public string DayTianShenLuck => string.Empty;
}
