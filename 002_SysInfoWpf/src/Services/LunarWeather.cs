/*
 * Plain data classes for the weather feature: LunarWeatherFile wraps a cached LunarWeatherData
 * snapshot with the user's on/off and place settings. The snapshot holds current conditions, air
 * quality with a list of nearby stations, and a daily forecast in which each day has hourly
 * entries. Numeric fields default to double.NaN or -1 to mean "no value", and strings default to
 * empty. Place and Cache have no initializer and stay null unless set.
 */
using System.Text.Json.Serialization;

namespace SysInfoWpf.Services;

public sealed class LunarWeatherData
{
    public DateTime FetchedAt { get; set; }
    public string Place { get; set; }
    public bool AqiCity { get; set; }
    public int AqiLocal { get; set; }
    /// <summary>
    /// NaN never compares equal, so callers must use double.IsNaN to detect a missing value rather
    /// than ==.
    /// </summary>
    public double Temp { get; set; } = double.NaN;
    public double Feels { get; set; } = double.NaN;
    public int Humidity { get; set; } = -1;
    public double Wind { get; set; } = double.NaN;
    public double Uv { get; set; } = double.NaN;
    public int Code { get; set; } = -1;
    public int Aqi { get; set; } = -1;
    public double Pm25 { get; set; } = double.NaN;
    public double Pm10 { get; set; } = double.NaN;
    public string AqiSource { get; set; } = "";
    public string AqiStation { get; set; } = "";
    public List<LunarAirStation> AqiNear { get; set; } = new();
    public string AqiMain { get; set; } = "";
    public double Pressure { get; set; } = double.NaN;
    public string WxSource { get; set; } = "";
    public List<LunarWeatherDay> Days { get; set; } = new();
    public LunarWeatherData() {}
}

public sealed class LunarAirStation
{
    public DateTime Ts { get; set; }
    /// <summary>
    /// System.Text.Json skips this property both ways, so a station read back from the cache has a
    /// default Wx, and Main (also ignored) is empty.
    /// </summary>
    [JsonIgnore]
    public LunarWeatherLogic.IqAirWeather Wx { get; set; }
    public string Name { get; set; } = "";
    public int Aqi { get; set; } = -1;
    public double Lat { get; set; } = double.NaN;
    public double Lon { get; set; } = double.NaN;
    public double Km { get; set; } = double.NaN;
    [JsonIgnore]
    public string Main { get; set; } = "";
}

public sealed class LunarWeatherDay
{
    public DateTime Date { get; set; }
    public int Code { get; set; } = -1;
    public double Max { get; set; } = double.NaN;
    public double Min { get; set; } = double.NaN;
    public int Rain { get; set; } = -1;
    public double RainMm { get; set; } = double.NaN;
    public double WindMax { get; set; } = double.NaN;
    public double UvMax { get; set; } = double.NaN;
    public double FeelsMax { get; set; } = double.NaN;
    public double FeelsMin { get; set; } = double.NaN;
    public string Sunrise { get; set; } = "";
    public string Sunset { get; set; } = "";
    public List<LunarWeatherHour> Hours { get; set; } = new();
}

public sealed class LunarWeatherHour
{
    public int Hour { get; set; }
    public int Code { get; set; } = -1;
    public double Temp { get; set; } = double.NaN;
    public int Rain { get; set; } = -1;
}

public sealed class LunarWeatherFile
{
    public LunarWeatherData Cache { get; set; }
    /// <summary>
    /// When the stored JSON lacks Enabled the initializer value is kept, so the feature is on by
    /// default.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string Province { get; set; } = "";
    public string GpsPlace { get; set; } = "";
    public string GpsPlaceKey { get; set; } = "";
}
