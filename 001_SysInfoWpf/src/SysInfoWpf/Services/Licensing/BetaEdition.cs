using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SysInfoWpf.Services.Licensing;

/// <summary>
/// Beta-edition detection. Compile-time switch + an embedded UTC expiry from a
/// BetaBuildDate assembly-metadata attribute (yyyy-MM-dd).
/// </summary>
public static class BetaEdition
{
    public static readonly bool IsBeta =
#if BETA_EDITION
        true;
#else
        false;
#endif

    /// <summary>UTC instant the beta expires (last second of the listed day); MinValue if none.</summary>
    public static readonly DateTime ExpiresUtc = IsBeta ? ReadExpiry() : DateTime.MinValue;

    /// <summary>Beta true AND not past expiry as of <paramref name="effectiveNowUnix"/> (caller's anchored time).</summary>
    public static bool ActiveAt(long effectiveNowUnix)
    {
        if (!IsBeta || ExpiresUtc == DateTime.MinValue) return false;
        var now = effectiveNowUnix > 0 ? effectiveNowUnix : System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return now < new DateTimeOffset(ExpiresUtc, TimeSpan.Zero).ToUnixTimeSeconds();
    }

    private static DateTime ReadExpiry()
    {
        if (!IsBeta) return DateTime.MinValue;
        try
        {
            var attrib = typeof(BetaEdition).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BetaBuildDate")?.Value;
            if (DateTime.TryParseExact(attrib, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d))
                return d.Date.AddDays(1).AddSeconds(-1); // through the listed (last) day, UTC
        }
        catch (Exception) { }
        return DateTime.MinValue;
    }
}
