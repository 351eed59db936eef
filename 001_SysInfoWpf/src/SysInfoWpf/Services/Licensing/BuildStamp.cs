using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SysInfoWpf.Services.Licensing;

/// <summary>
/// Backdate floor: the UTC build date embedded as a BuildUTC assembly-metadata attribute
/// (yyyy-MM-dd). FloorUnix is the build date minus SkewSeconds (48 h); 0 when no stamp is
/// embedded, which disables the gate.
/// </summary>
public static class BuildStamp
{
    public const long SkewSeconds = 2L * 24 * 3600;

    /// <summary>
    /// -1 means not yet parsed. A result of 0 (no stamp) is cached too, so parsing happens once per
    /// process.
    /// </summary>
    static long _build = -1;

    public static long BuildUnix => _build >= 0 ? _build : _build = ParseStamp();

    static long ParseStamp()
    {
        try
        {
            return Parse(typeof(BuildStamp).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildUTC")?.Value);
        }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Example: a stamp of midnight UTC on day D gives a floor of midnight on day D−2.
    /// </summary>
    public static long FloorUnix => BuildUnix > 0 ? BuildUnix - SkewSeconds : 0;

    public static long Parse(string yyyyMmDd)
    {
        // The date is read as midnight UTC; a null or malformed value yields 0.
        return DateTime.TryParseExact(yyyyMmDd, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? new DateTimeOffset(d, TimeSpan.Zero).ToUnixTimeSeconds()
            : 0;
    }
}
