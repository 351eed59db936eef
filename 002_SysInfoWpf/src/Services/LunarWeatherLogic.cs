/*
 * Supplies the weather sidebar's data logic: turning a province or GPS point into request URLs,
 * parsing forecast, air-quality and reverse-geocoding JSON, and mapping codes to display text. A
 * GPS fix goes through FromGps, which builds a "gps:" Province; ForecastUrl and AirUrl then use
 * its coordinates, and PickIqAir recognises the same prefix to switch to distance-weighted station
 * averaging. ParseForecast builds the LunarWeatherData that ParseAir and ApplyIqWeather later fill
 * in or overwrite. All methods are static and share only the read-only province table and outline,
 * and every parser returns null, "" or -1 rather than throwing on malformed JSON it catches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Services;

/// <summary>
/// Weather + air quality for the sidebar:
///
///   • Forecast: Open-Meteo current + daily + hourly for the picked spot.
///   • Air:      AQI from the IQAir station feed; for "your location" the nearby
///     stations are averaged, weighted by distance.
///
/// Reverse geocoding (place name) uses OpenStreetMap Nominatim: free, no key.
/// </summary>
public static class LunarWeatherLogic
{
    /// <summary>
    /// Station feed consumed by PickIqAir; the JSON it returns is expected to hold a "stations"
    /// array and a "provinces" object keyed by province Id.
    /// </summary>
    public const string IqAirUrl = "https://air.feed.example/air.json";
    /// <summary>
    /// Radius in kilometres, measured with Km, within which stations are averaged for a GPS
    /// location in PickIqAir.
    /// </summary>
    public const double LocalKm = 15;

    /// <summary>
    /// A selectable place: Id is the lookup key (a short code, or "gps:lat,lon" from FromGps), Vi
    /// and En are display names, and Lat/Lon are degrees.
    /// </summary>
    public sealed record Province(string Id, string Vi, string En, double Lat, double Lon);

    /// <summary>
    /// Result of PickIqAir: Aqi is the value to show, Name the station it came from (the nearest
    /// one when averaged), City whether the province entry was flagged as a city, and Near up to
    /// six other stations within 50 km.
    /// </summary>
    public sealed record IqAirPick(int Aqi, string Name, bool City, List<LunarAirStation> Near)
    {
        /// <summary>
        /// Pollutant key as stored in the feed, later turned into a label by PollutantName; "" when
        /// unknown.
        /// </summary>
        public string Main { get; init; } = "";
        /// <summary>
        /// Weather reported with the chosen station, or null when absent or older than three hours.
        /// </summary>
        public IqAirWeather Wx { get; init; }
        /// Number of nearby stations averaged into Aqi (0 when the pick is a single station).
        public int Local { get; init; }
    }

    /// <summary>
    /// Station weather after ReadIqWeather's checks: Humidity is -1 and WindKmh/Pressure are NaN
    /// when their raw values were missing or out of range, and Code is a WMO-style code or -1.
    /// </summary>
    public sealed record IqAirWeather(double Temp, int Humidity, double WindKmh, double Pressure, int Code, DateTime Ts);

    /// 34 provinces with capital coordinates.
    public static readonly Province[] Provinces =
    {
        new("hn",   "Hà Nội",          "Ha Noi",             21.03, 105.85),
        new("hcm",  "TP. Hồ Chí Minh", "Ho Chi Minh City",   10.78, 106.70),
        new("hp",   "Hải Phòng",       "Hai Phong",          20.86, 106.68),
        new("dn",   "Đà Nẵng",         "Da Nang",            16.05, 108.20),
        new("hue",  "Huế",             "Hue",                16.46, 107.59),
        new("ct",   "Cần Thơ",         "Can Tho",            10.03, 105.78),
        new("ag",   "An Giang",        "An Giang",           10.01, 105.08),
        new("bn",   "Bắc Ninh",        "Bac Ninh",           21.27, 106.19),
        new("cm",   "Cà Mau",          "Ca Mau",              9.18, 105.15),
        new("cb",   "Cao Bằng",        "Cao Bang",           22.67, 106.26),
        new("dl",   "Đắk Lắk",         "Dak Lak",            12.67, 108.04),
        new("db",   "Điện Biên",       "Dien Bien",          21.39, 103.02),
        new("dna",  "Đồng Nai",        "Dong Nai",           10.95, 106.82),
        new("dt",   "Đồng Tháp",       "Dong Thap",          10.36, 106.36),
        new("gl",   "Gia Lai",         "Gia Lai",            13.78, 109.22),
        new("ht",   "Hà Tĩnh",         "Ha Tinh",            18.34, 105.91),
        new("hy",   "Hưng Yên",        "Hung Yen",           20.65, 106.05),
        new("kh",   "Khánh Hòa",       "Khanh Hoa",          12.24, 109.19),
        new("lc",   "Lai Châu",        "Lai Chau",           22.40, 103.46),
        new("ld",   "Lâm Đồng",        "Lam Dong",           11.94, 108.44),
        new("ls",   "Lạng Sơn",        "Lang Son",           21.85, 106.76),
        new("lca",  "Lào Cai",         "Lao Cai",            21.72, 104.91),
        new("na",   "Nghệ An",         "Nghe An",            18.68, 105.68),
        new("nb",   "Ninh Bình",       "Ninh Binh",          20.25, 105.97),
        new("pt",   "Phú Thọ",         "Phu Tho",            21.32, 105.40),
        new("qng",  "Quảng Ngãi",      "Quang Ngai",         15.12, 108.80),
        new("qn",   "Quảng Ninh",      "Quang Ninh",         20.95, 107.08),
        new("qt",   "Quảng Trị",       "Quang Tri",          17.47, 106.62),
        new("sl",   "Sơn La",          "Son La",             21.33, 103.91),
        new("tn",   "Tây Ninh",        "Tay Ninh",           10.54, 106.41),
        new("tng",  "Thái Nguyên",     "Thai Nguyen",        21.59, 105.85),
        new("th",   "Thanh Hóa",       "Thanh Hoa",          19.81, 105.78),
        new("tq",   "Tuyên Quang",     "Tuyen Quang",        21.82, 105.21),
        new("vl",   "Vĩnh Long",       "Vinh Long",          10.25, 105.97),
    };

    /// Rough outline of the country as lon,lat pairs.
    private static readonly double[] VnOutline =
    {
        104.45, 10.4,  105.05, 10.92, 105.85, 10.95, 106.1, 11,    105.9, 11.3,
        106.15, 11.85, 106.45, 11.98, 107.4, 12.3,   107.6, 12.7,  107.5, 13.6,
        107.3, 14.2,   107.45, 14.75, 107.3, 15.4,   107.05, 16.2, 106.55, 16.55,
        106.05, 17.2,  105.55, 17.8,  104.95, 18.35, 103.8, 19.2,  103.3, 20.6,
        102.8, 21.2,   101.95, 22.35, 102.4, 22.85,  103, 22.55,   103.5, 22.75,
        103.95, 22.6,  104.35, 22.8,  104.8, 22.92,  105.35, 23.45, 105.95, 23.05,
        106.75, 22.95, 106.8, 22.05,  107.4, 21.7,   108.1, 21.55, 108.4, 21.3,
        108.2, 20,     106.9, 18.2,   107.4, 17.2,   108.4, 16.2,  109.1, 15.2,
        109.6, 13.6,   109.7, 12.1,   109.4, 11.1,   109.2, 10.2,  107.4, 9.8,
        107, 8.4,      104.8, 8.2,    103.3, 9.1,    103.7, 10.35, 104.05, 10.5,
    };

    /// <summary>
    /// Returns null when no province has this Id, which is the case for every "gps:" Id.
    /// </summary>
    public static Province Find(string id) =>
        Provinces.FirstOrDefault(p => p.Id == id);

    // ------------------------------------------------------------ location

    /// Point-in-polygon test against the country outline.
    public static bool InVietnam(double lat, double lon)
    {
        // Ray-casting test: a horizontal ray from the point crosses polygon edges, and an odd
        // number of crossings means inside.
        bool inside = false;
        // VnOutline holds lon,lat pairs, so its vertex count is half the array length.
        int count = VnOutline.Length / 2;
        // j trails i by one vertex and starts at the last one, so the first edge closes the
        // polygon from the final vertex back to the first.
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            double xi = VnOutline[2 * i];
            double yi = VnOutline[2 * i + 1];
            double xj = VnOutline[2 * j];
            double yj = VnOutline[2 * j + 1];
            // The first test keeps only edges that straddle the point's latitude, which also
            // guarantees yj != yi in the division; the second asks whether the crossing lies east
            // of the point, so each such edge flips the parity.
            if ((yi > lat) != (yj > lat) && lon < (xj - xi) * (lat - yi) / (yj - yi) + xi)
                inside = !inside;
        }
        return inside;
    }

    /// Closest province capital; null outside the country.
    public static Province Nearest(double lat, double lon)
    {
        // Points outside the outline get no province at all, even if a capital is nearby across
        // the border.
        if (!InVietnam(lat, lon)) return null;
        Province best = null;
        double bestD = double.MaxValue;
        foreach (var p in Provinces)
        {
            double dLat = p.Lat - lat;
            // Longitude degrees shrink with latitude, so the difference is scaled by cos(lat); at
            // 21° that factor is about 0.93. Comparing squared distances is enough to pick the
            // minimum, so no square root is taken.
            double dLon = (p.Lon - lon) * Math.Cos(lat * Math.PI / 180);
            double d = dLon * dLon + dLat * dLat;
            if (d < bestD)
            {
                bestD = d;
                best = p;
            }
        }
        return best;
    }

    /// <summary>
    /// Builds a Province for a GPS fix, named after the nearest capital with a "your location"
    /// suffix, but keeping the fix's own coordinates so forecasts are fetched for the exact spot.
    /// </summary>
    public static Province FromGps(double lat, double lon)
    {
        // Rounding to two decimals (about 1 km) makes nearby fixes share one Id; for example
        // 21.0285, 105.8542 becomes the Id "gps:21.03,105.85".
        double rLat = Math.Round(lat, 2);
        double rLon = Math.Round(lon, 2);
        var near = Nearest(rLat, rLon);
        // The "gps:" prefix is what PickIqAir checks to choose its averaging path.
        string id = "gps:" + N(rLat) + "," + N(rLon);
        if (near != null)
            return new Province(id, near.Vi + " (vị trí của bạn)", near.En + " (your location)", rLat, rLon);
        return new Province(id, "Vị trí của bạn", "Your location", rLat, rLon);
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in URLs and Ids regardless of the
    /// user's locale.
    /// </summary>
    private static string N(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------ urls

    public static string ForecastUrl(Province p) =>
        "https://api.open-meteo.com/v1/forecast"
        + "?latitude=" + N(p.Lat) + "&longitude=" + N(p.Lon)
        + "&current=temperature_2m,relative_humidity_2m,apparent_temperature,weather_code,wind_speed_10m,uv_index&daily=weather_code,temperature_2m_max,temperature_2m_min,precipitation_probability_max,precipitation_sum,wind_speed_10m_max,uv_index_max,apparent_temperature_max,apparent_temperature_min,sunrise,sunset&hourly=temperature_2m,weather_code,precipitation_probability&timezone=auto&forecast_days=7";

    /// <summary>
    /// Asks the Open-Meteo air-quality service for current US AQI, PM2.5 and PM10 at the place;
    /// ParseAir and ParseAqi read that response.
    /// </summary>
    public static string AirUrl(Province p) =>
        "https://air-quality-api.open-meteo.com/v1/air-quality?latitude=" + N(p.Lat)
        + "&longitude=" + N(p.Lon) + "&current=us_aqi,pm2_5,pm10&timezone=auto";

    // ---------------------------------------------------------------- parse

    /// null when the response holds neither current weather nor days.
    public static LunarWeatherData ParseForecast(string json)
    {
        // Only JsonException and InvalidOperationException are caught; the latter covers GetString
        // on a time entry that is not a string.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var data = new LunarWeatherData();

            if (root.TryGetProperty("current", out var cur))
            {
                data.Temp     = Num(cur, "temperature_2m");
                data.Feels    = Num(cur, "apparent_temperature");
                data.Wind     = Num(cur, "wind_speed_10m");
                data.Uv       = Num(cur, "uv_index");
                var hum = Num(cur, "relative_humidity_2m");
                // Humidity and codes are stored as ints, so -1 marks a missing value where the
                // doubles use NaN.
                data.Humidity = double.IsNaN(hum) ? -1 : (int)Math.Round(hum);
                var code = Num(cur, "weather_code");
                data.Code = double.IsNaN(code) ? -1 : (int)code;
            }

            // ------ days
            if (root.TryGetProperty("daily", out var daily)
                && daily.TryGetProperty("time", out var times) && times.ValueKind == JsonValueKind.Array)
            {
                // Each daily array is indexed in parallel with "time"; At and Clock return NaN or
                // "" when an array is shorter or holds null at that index.
                for (int i = 0; i < times.GetArrayLength(); i++)
                {
                    // Entries whose date does not parse are skipped, so Days can be shorter than
                    // the time array but stays in response order.
                    if (!DateTime.TryParseExact(times[i].GetString(), "yyyy-MM-dd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) continue;
                    var prob = At(daily, "precipitation_probability_max", i);
                    var wcode = At(daily, "weather_code", i);
                    data.Days.Add(new LunarWeatherDay
                    {
                        Date  = t,
                        Code  = double.IsNaN(wcode) ? -1 : (int)wcode,
                        Max   = At(daily, "temperature_2m_max", i),
                        Min   = At(daily, "temperature_2m_min", i),
                        Rain  = double.IsNaN(prob) ? -1 : (int)Math.Round(prob),
                        RainMm = At(daily, "precipitation_sum", i),
                        WindMax = At(daily, "wind_speed_10m_max", i),
                        UvMax   = At(daily, "uv_index_max", i),
                        FeelsMax = At(daily, "apparent_temperature_max", i),
                        FeelsMin = At(daily, "apparent_temperature_min", i),
                        Sunrise = Clock(daily, "sunrise", i),
                        Sunset  = Clock(daily, "sunset", i),
                    });
                }
            }

            // ------ hours (every 3rd sample → 8 per day)
            if (root.TryGetProperty("hourly", out var hourly)
                && hourly.TryGetProperty("time", out var hours) && hours.ValueKind == JsonValueKind.Array)
            {
                // Hourly samples are attached to the day with the same calendar date, so hours
                // only appear under days already parsed above.
                for (int i = 0; i < hours.GetArrayLength(); i++)
                {
                    if (!DateTime.TryParseExact(hours[i].GetString(), "yyyy-MM-dd'T'HH:mm",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) continue;
                    // Keeping hours divisible by three gives 0, 3, 6 … 21, that is eight samples
                    // per full day.
                    if (t.Hour % 3 != 0) continue;
                    // Samples whose date has no matching day, such as ones after the last daily
                    // date, are dropped.
                    var day = data.Days.Find(d => d.Date == t.Date);
                    if (day == null) continue;
                    var code = At(hourly, "weather_code", i);
                    var prob = At(hourly, "precipitation_probability", i);
                    day.Hours.Add(new LunarWeatherHour
                    {
                        Hour = t.Hour,
                        Temp = At(hourly, "temperature_2m", i),
                        Code = double.IsNaN(code) ? -1 : (int)code,
                        Rain = double.IsNaN(prob) ? -1 : (int)Math.Round(prob),
                    });
                }
            }

            // A response counts as usable if it has either a current temperature or at least one
            // day; with neither, callers get null.
            return double.IsNaN(data.Temp) && data.Days.Count == 0 ? null : data;
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Fills the air fields of an existing forecast in place; when "current" is missing the fields
    /// are left as they were.
    /// </summary>
    public static void ParseAir(string json, LunarWeatherData w)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("current", out var cur)) return;
            var aqi = Num(cur, "us_aqi");
            // A non-numeric or missing AQI becomes -1, which AqiLevel and AqiAdvice render as "".
            w.Aqi = double.IsNaN(aqi) ? -1 : (int)Math.Round(aqi);
            w.Pm25 = Num(cur, "pm2_5");
            w.Pm10 = Num(cur, "pm10");
        }
        catch (JsonException) { }
    }

    // ------------------------------------------------------------ IQAir feed

    /// <summary>
    /// Picks the AQI to show from the IQAir feed. For a GPS spot, up to four fresh stations
    /// within <see cref="LocalKm"/> are averaged by inverse squared distance; otherwise the
    /// province's own reading is used, falling back to the nearest fresh station within 60 km.
    /// null when nothing usable is found.
    /// </summary>
    public static IqAirPick PickIqAir(string json, string provinceId, double lat, double lon, DateTime nowUtc)
    {
        // Any non-object root, a parse failure or no fresh station returns null, leaving the
        // caller without an AQI pick.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // GPS Ids are replaced by the nearest province Id so the province reading can still
            // serve as a fallback; outside the country this becomes null and only stations are
            // used.
            bool gps = provinceId != null && provinceId.StartsWith("gps:", StringComparison.Ordinal);
            // Distances below are always measured from the passed lat/lon, which for a province
            // request are the caller's coordinates rather than the province entry's.
            if (gps) provinceId = Nearest(lat, lon)?.Id;

            // Stations up to 24 hours old with valid coordinates, paired with their distance in
            // km.
            var ring = new List<(LunarAirStation Station, double Dist)>();
            if (root.TryGetProperty("stations", out var stations) && stations.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in stations.EnumerateArray())
                {
                    // ReadAirPoint already drops stations older than maxAge, so stricter age
                    // checks later only narrow this set.
                    var st = ReadAirPoint(el, nowUtc, TimeSpan.FromHours(24));
                    if (st != null && !double.IsNaN(st.Lat) && !double.IsNaN(st.Lon))
                        ring.Add((st, Km(lat, lon, st.Lat, st.Lon)));
                }
            }
            // Sorting nearest-first lets the Take and first-match loops below pick the closest
            // qualifying stations.
            ring.Sort((a, b) => a.Dist.CompareTo(b.Dist));

            LunarAirStation main = null;
            bool city = false;
            // The province's own reading must be at most six hours old to be used.
            if (provinceId != null && root.TryGetProperty("provinces", out var provs)
                && provs.ValueKind == JsonValueKind.Object && provs.TryGetProperty(provinceId, out var prov))
            {
                // A province entry that fails ReadAirPoint leaves main null, sending non-GPS
                // requests to the nearest-station fallback.
                var point = ReadAirPoint(prov, nowUtc, TimeSpan.FromHours(6));
                if (point != null)
                {
                    main = point;
                    // City is true only for a JSON literal true; any other value or absence gives
                    // false.
                    city = prov.TryGetProperty("city", out var c) && c.ValueKind == JsonValueKind.True;
                }
            }

            // For a GPS spot the province reading is excluded by name, so it is not counted again
            // among the local stations.
            if (gps)
            {
                string cityName = main?.Name;
                // Up to four stations within LocalKm and at most three hours old; if none qualify,
                // control falls through to the province or fallback path.
                var local = ring
                    .Where(x => x.Dist <= LocalKm && nowUtc - x.Station.Ts <= TimeSpan.FromHours(3) && x.Station.Name != cityName)
                    .Take(4)
                    .ToList();
                if (local.Count > 0)
                {
                    double weightSum = 0;
                    double aqiSum = 0;
                    foreach (var (st, dist) in local)
                    {
                        // Inverse squared distance, with distances under 0.5 km treated as 0.5 so
                        // a station at the user's position cannot dominate infinitely. Example:
                        // AQI 100 at 1 km (weight 1) and AQI 60 at 2 km (weight 0.25) give (100 +
                        // 15) / 1.25 = 92.
                        double weight = 1 / Math.Pow(Math.Max(dist, 0.5), 2);
                        weightSum += weight;
                        aqiSum += weight * st.Aqi;
                    }
                    // local is in distance order, so index 0 is the closest contributing station
                    // and supplies the reported name.
                    var nearest = local[0].Station;
                    // The Select writes the rounded distance into each station's Km as it is
                    // listed.
                    var near = ring
                        .Where(x => x.Dist <= 50 && x.Station.Name != cityName)
                        .Take(6)
                        .Select(x => { x.Station.Km = Math.Round(x.Dist, 1); return x.Station; })
                        .ToList();
                    // Weather prefers the nearest local station, then the province reading, each
                    // only if no more than three hours old.
                    var wx = nearest.Wx != null && nowUtc - nearest.Wx.Ts <= TimeSpan.FromHours(3) ? nearest.Wx
                        : main?.Wx != null && nowUtc - main.Wx.Ts <= TimeSpan.FromHours(3) ? main.Wx
                        : null;
                    // City is always false here because the value is an average of stations, not
                    // the province reading.
                    return new IqAirPick((int)Math.Round(aqiSum / weightSum), nearest.Name, false, near)
                    {
                        Main = string.IsNullOrEmpty(nearest.Main) ? main?.Main ?? "" : nearest.Main,
                        Wx = wx,
                        Local = local.Count,
                    };
                }
            }

            // With no usable province reading, the closest station within 60 km and at most six
            // hours old is taken.
            if (main == null)
            {
                foreach (var (st, dist) in ring)
                {
                    // ring is sorted by distance, so the first match is the nearest one meeting
                    // both limits.
                    if (dist <= 60 && nowUtc - st.Ts <= TimeSpan.FromHours(6))
                    {
                        main = st;
                        break;
                    }
                }
            }

            // Built before the null check; when main is null the name filter is skipped and all
            // stations within 50 km qualify.
            var nearList = ring
                .Where(x => x.Dist <= 50 && (main == null || x.Station.Name != main.Name))
                .Take(6)
                .Select(x => { x.Station.Km = Math.Round(x.Dist, 1); return x.Station; })
                .ToList();
            // Reached when no province reading and no station within 60 km qualified.
            if (main == null) return null;

            // The station's weather is passed on only when at most three hours old.
            var mainWx = main.Wx != null && nowUtc - main.Wx.Ts <= TimeSpan.FromHours(3) ? main.Wx : null;
            return new IqAirPick(main.Aqi, main.Name, city, nearList) { Main = main.Main ?? "", Wx = mainWx };
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Reads one station or province entry; returns null for a non-object, a missing or negative
    /// AQI, a missing or unparsable "ts", or a reading older than maxAge.
    /// </summary>
    private static LunarAirStation ReadAirPoint(JsonElement v, DateTime nowUtc, TimeSpan maxAge)
    {
        if (v.ValueKind != JsonValueKind.Object) return null;
        var aqi = Num(v, "aqi");
        // A negative AQI is treated as no reading at all.
        if (double.IsNaN(aqi) || aqi < 0) return null;
        // Timestamps without an offset are taken as UTC, and ones with an offset are converted to
        // UTC, so subtracting from nowUtc compares like with like.
        if (!v.TryGetProperty("ts", out var tsEl) || tsEl.ValueKind != JsonValueKind.String
            || !DateTime.TryParse(tsEl.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var ts)
            || nowUtc - ts > maxAge) return null;
        // Name and main default to "", so later name comparisons and Main fallbacks never meet
        // null.
        var name = v.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() : "";
        var main = v.TryGetProperty("main", out var mainEl) && mainEl.ValueKind == JsonValueKind.String ? mainEl.GetString() : "";
        return new LunarAirStation
        {
            Name = name ?? "",
            Aqi = (int)Math.Round(aqi),
            Lat = Num(v, "lat"),
            Lon = Num(v, "lon"),
            Ts = ts,
            Main = main ?? "",
            Wx = ReadIqWeather(v, ts),
        };
    }

    // ----------------------------------------------------- weather from IQAir

    private static IqAirWeather ReadIqWeather(JsonElement v, DateTime fallbackTs)
    {
        // The "w" object is optional; without it the station simply carries no weather.
        if (!v.TryGetProperty("w", out var w) || w.ValueKind != JsonValueKind.Object) return null;
        var temp = Num(w, "tp");
        // A temperature outside -60…60 °C discards the whole weather block, since temperature is
        // what ApplyIqWeather always overwrites.
        if (double.IsNaN(temp) || temp < -60 || temp > 60) return null;
        var hum = Num(w, "hu");
        var wind = Num(w, "ws");
        var pressure = Num(w, "pr");
        // The weather block's own "ts" wins when it parses; otherwise the station's reading time
        // is used for the freshness checks.
        var ts = fallbackTs;
        if (w.TryGetProperty("ts", out var tsEl) && tsEl.ValueKind == JsonValueKind.String
            && DateTime.TryParse(tsEl.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            ts = parsed;
        var icon = w.TryGetProperty("ic", out var icEl) && icEl.ValueKind == JsonValueKind.String ? icEl.GetString() ?? "" : "";
        // Wind is multiplied by 3.6 to convert m/s to km/h, so 5 m/s becomes 18 km/h; pressure
        // outside 800–1100 and humidity outside 0–100 are blanked rather than rejecting the block.
        return new IqAirWeather(
            temp,
            double.IsNaN(hum) || hum < 0 || hum > 100 ? -1 : (int)Math.Round(hum),
            double.IsNaN(wind) || wind < 0 ? double.NaN : wind * 3.6,
            double.IsNaN(pressure) || pressure < 800 || pressure > 1100 ? double.NaN : pressure,
            IqIconToCode(icon),
            ts);
    }

    /// IQAir icon name → nearest WMO code; -1 when unknown.
    public static int IqIconToCode(string ic) => (ic != null && ic.Length >= 2 ? ic.Substring(0, 2) : "") switch
    {
        "01"         => 0,
        "02"         => 2,
        "03" or "04" => 3,
        "09"         => 81,
        "10"         => 61,
        "11"         => 95,
        "13"         => 71,
        "50"         => 45,
        _            => -1,
    };

    /// Sky family of a WMO code: 0 clear, 1 cloudy, 2 fog, 3 rain, 4 snow, 5 thunder, -1 unknown.
    public static int SkyGroup(int code) => code switch
    {
        0 or 1   => 0,
        2 or 3   => 1,
        45 or 48 => 2,
        >= 51 and <= 67 or >= 80 and <= 82 => 3,
        >= 71 and <= 77 or 85 or 86 => 4,
        >= 95    => 5,
        _        => -1,
    };

    /// <summary>
    /// Maps the feed's short pollutant keys to display labels; unknown keys give "" so nothing is
    /// shown.
    /// </summary>
    public static string PollutantName(string main) => main switch
    {
        "p2" => "PM2.5",
        "p1" => "PM10",
        "o3" => "O₃",
        "n2" => "NO₂",
        "s2" => "SO₂",
        "co" => "CO",
        _    => "",
    };

    /// Overlays the IQAir reading on the forecast's current conditions.
    public static void ApplyIqWeather(LunarWeatherData w, IqAirWeather q)
    {
        // Either argument being null leaves the forecast unchanged and WxSource unset.
        if (w == null || q == null) return;
        // The apparent temperature is shifted by the same delta as the temperature to keep the
        // forecast's feels-like offset: forecast 30 °C feeling 34, station 28 °C, gives feels 32.
        if (!double.IsNaN(w.Feels) && !double.IsNaN(w.Temp))
            w.Feels += q.Temp - w.Temp;
        w.Temp = q.Temp;
        if (q.Humidity >= 0) w.Humidity = q.Humidity;
        if (!double.IsNaN(q.WindKmh)) w.Wind = q.WindKmh;
        if (!double.IsNaN(q.Pressure)) w.Pressure = q.Pressure;
        // The station's sky code only replaces the forecast's when it falls in a different
        // SkyGroup family; for example forecast 2 and station 3 are both cloudy, so 2 is kept.
        if (q.Code >= 0 && SkyGroup(q.Code) != SkyGroup(w.Code)) w.Code = q.Code;
        // Marks the current conditions as overwritten by station data.
        w.WxSource = "IQAir";
    }

    // ------------------------------------------------------------ place name

    public static string ReverseUrl(double lat, double lon, bool en) =>
        "https://nominatim.openstreetmap.org/reverse?format=jsonv2&zoom=16&addressdetails=1&accept-language="
        + (en ? "en,vi" : "vi")
        + "&lat=" + lat.ToString("0.000", CultureInfo.InvariantCulture)
        + "&lon=" + lon.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the same three-decimal rounding as ReverseUrl plus the language, so any two points that
    /// yield the same request also yield the same key.
    /// </summary>
    public static string PlaceKey(double lat, double lon, bool en) =>
        lat.ToString("0.000", CultureInfo.InvariantCulture) + ","
        + lon.ToString("0.000", CultureInfo.InvariantCulture) + (en ? "|en" : "|vi");

    /// <summary>
    /// Returns a short "local, area" place name from the reverse-geocoding response, or "" when
    /// there is no address or the JSON is invalid.
    /// </summary>
    public static string ParsePlace(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("address", out var addr) || addr.ValueKind != JsonValueKind.Object)
                return "";

            // Returns the first key, in the given priority order, whose value is a non-blank
            // string, trimmed.
            string First(params string[] keys)
            {
                foreach (var key in keys)
                {
                    if (addr.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(el.GetString()))
                        return el.GetString().Trim();
                }
                return "";
            }

            // Keys run from the smallest unit to the largest, so a suburb is preferred over a
            // county.
            var local = First("suburb", "quarter", "village", "town", "city_district", "county");
            var area = First("city", "state", "province");
            if (local.Length == 0) return area;
            // The area is appended unless missing or identical: local "X" and area "Y" give "X,
            // Y", while "X" and "X" give "X".
            return area.Length == 0 || local == area ? local : local + ", " + area;
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>
    /// Flat-earth approximation good at the short ranges used here: 111.2 km per degree of
    /// latitude, with longitude scaled by cos of the first point's latitude.
    /// </summary>
    private static double Km(double lat, double lon, double la, double lo)
    {
        // One degree of latitude difference gives 111.2 km; one degree of longitude at 21° gives
        // about 104 km.
        double dy = (la - lat) * 111.2;
        double dx = (lo - lon) * 111.2 * Math.Cos(lat * Math.PI / 180);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Uses the same inclusive band edges as AqiLevel, so 100 is still the acceptable band and 101
    /// is the next; negative values give "".
    /// </summary>
    public static string AqiAdvice(int aqi, bool en) =>
        aqi < 0 ? "" :
        aqi <= 50 ? (en ? "Clean air — good for outdoor activities." : "Không khí sạch — thoải mái hoạt động ngoài trời.") :
        aqi <= 100 ? (en ? "Acceptable; very sensitive people should limit long outdoor exertion." : "Chấp nhận được; người rất nhạy cảm nên hạn chế vận động lâu ngoài trời.") :
        aqi <= 150 ? (en ? "Children, the elderly and people with asthma should limit time outdoors and wear a mask." : "Trẻ em, người già, người bệnh hô hấp nên hạn chế ra ngoài, đeo khẩu trang.") :
        aqi <= 200 ? (en ? "Everyone should cut outdoor activity, wear an N95-type mask, keep windows closed." : "Mọi người nên giảm hoạt động ngoài trời, đeo khẩu trang lọc bụi mịn, đóng cửa sổ.") :
        aqi <= 300 ? (en ? "Avoid going out; use an air purifier if you have one." : "Tránh ra ngoài; dùng máy lọc không khí nếu có.") : (en ? "Hazardous — stay indoors, keep windows shut." : "Nguy hại — ở trong nhà, đóng kín cửa.");

    /// <summary>
    /// Returns -1 for invalid JSON, a missing "current" object or a non-numeric us_aqi; 42.6 rounds
    /// to 43.
    /// </summary>
    public static int ParseAqi(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("current", out var cur))
            {
                var v = Num(cur, "us_aqi");
                if (!double.IsNaN(v)) return (int)Math.Round(v);
            }
        }
        catch (JsonException) { }
        return -1;
    }

    // ------------------------------------------------------------ presentation

    /// WMO code → (emoji, human text).
    public static (string Emoji, string Text) Describe(int code, bool en) => code switch
    {
        0              => ("☀️", en ? "Clear sky" : "Trời quang"),
        1              => ("🌤️", en ? "Mostly clear" : "Ít mây"),
        2              => ("⛅", en ? "Partly cloudy" : "Có mây"),
        3              => ("☁️", en ? "Overcast" : "Nhiều mây"),
        45 or 48       => ("🌫️", en ? "Fog" : "Sương mù"),
        51 or 53 or 55 => ("🌦️", en ? "Drizzle" : "Mưa phùn"),
        56 or 57       => ("🌦️", en ? "Freezing drizzle" : "Mưa phùn lạnh"),
        61             => ("🌧️", en ? "Light rain" : "Mưa nhỏ"),
        63             => ("🌧️", en ? "Rain" : "Mưa vừa"),
        65             => ("🌧️", en ? "Heavy rain" : "Mưa to"),
        66 or 67       => ("🌧️", en ? "Freezing rain" : "Mưa lạnh"),
        71 or 73 or 75 or 77 => ("🌨️", en ? "Snow" : "Tuyết"),
        80             => ("🌦️", en ? "Light showers" : "Mưa rào nhẹ"),
        81             => ("🌧️", en ? "Showers" : "Mưa rào"),
        82             => ("🌧️", en ? "Violent showers" : "Mưa rào rất to"),
        85 or 86       => ("🌨️", en ? "Snow showers" : "Mưa tuyết"),
        95             => ("⛈️", en ? "Thunderstorm" : "Dông"),
        96 or 99       => ("⛈️", en ? "Thunderstorm with hail" : "Dông kèm mưa đá"),
        _              => ("🌡️", en ? "Unknown" : "Không rõ"),
    };

    /// Coarse weather family for drawing.
    public enum WxKind { Sun, SunCloud, Cloud, Fog, Drizzle, Rain, Snow, Thunder, Unknown }

    /// <summary>
    /// Code 80 counts as Drizzle here while 81 and 82 are Rain, and codes not listed, such as 4,
    /// fall to Unknown.
    /// </summary>
    public static WxKind Kind(int code) => code switch
    {
        0             => WxKind.Sun,
        1 or 2        => WxKind.SunCloud,
        3             => WxKind.Cloud,
        45 or 48      => WxKind.Fog,
        51 or 53 or 55 or 56 or 57 or 80 => WxKind.Drizzle,
        61 or 63 or 65 or 66 or 67 or 81 or 82 => WxKind.Rain,
        71 or 73 or 75 or 77 or 85 or 86 => WxKind.Snow,
        95 or 96 or 99 => WxKind.Thunder,
        _ => WxKind.Unknown,
    };

    /// <summary>
    /// Upper bounds are inclusive: 50 is Good, 51 is Moderate; -1 from the parsers gives "".
    /// </summary>
    public static string AqiLevel(int aqi, bool en) => aqi < 0 ? "" :
        aqi <= 50  ? (en ? "Good" : "Tốt") :
        aqi <= 100 ? (en ? "Moderate" : "Trung bình") :
        aqi <= 150 ? (en ? "Unhealthy for sensitive groups" : "Kém (nhóm nhạy cảm)") :
        aqi <= 200 ? (en ? "Unhealthy" : "Xấu") :
        aqi <= 300 ? (en ? "Very unhealthy" : "Rất xấu") : (en ? "Hazardous" : "Nguy hại");

    /// <summary>
    /// Bounds are exclusive: a UV index of 3 is Moderate, 2.9 is Low; NaN gives "".
    /// </summary>
    public static string UvLevel(double uv, bool en) =>
        double.IsNaN(uv) ? "" :
        uv < 3  ? (en ? "Low" : "Thấp") :
        uv < 6  ? (en ? "Moderate" : "Trung bình") :
        uv < 8  ? (en ? "High" : "Cao") :
        uv < 11 ? (en ? "Very high" : "Rất cao") : (en ? "Extreme" : "Cực cao");

    /// <summary>
    /// Data is reusable for 30 minutes for the same place; a FetchedAt later than now, as after the
    /// clock moves back, counts as stale.
    /// </summary>
    public static bool IsFresh(LunarWeatherData w, string place, DateTime now) =>
        w != null && w.Place == place && now - w.FetchedAt < TimeSpan.FromMinutes(30)
        && now >= w.FetchedAt;

    // --------------------------------------------------------------- helpers

    /// "HH:mm" part of an ISO time in array o[name] at i; "" when missing.
    private static string Clock(JsonElement o, string name, int i)
    {
        // A missing array, an index past its end or a non-string entry gives "".
        if (!o.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array
            || i >= arr.GetArrayLength() || arr[i].ValueKind != JsonValueKind.String) return "";
        var s = arr[i].GetString() ?? "";
        int t = s.IndexOf('T');
        // Needs at least five characters after the T; an entry ending in T05:42 yields 05:42.
        if (t < 0 || s.Length < t + 6) return "";
        return s.Substring(t + 1, 5);
    }

    /// <summary>
    /// JSON null, strings or a missing property all become NaN, which callers test with
    /// double.IsNaN.
    /// </summary>
    private static double Num(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number) return double.NaN;
        return v.GetDouble();
    }

    /// <summary>
    /// Same NaN convention as Num, for element i of a named array; an index beyond the array length
    /// also gives NaN.
    /// </summary>
    private static double At(JsonElement o, string name, int i)
    {
        if (!o.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array
            || i >= arr.GetArrayLength() || arr[i].ValueKind != JsonValueKind.Number) return double.NaN;
        return arr[i].GetDouble();
    }
}
