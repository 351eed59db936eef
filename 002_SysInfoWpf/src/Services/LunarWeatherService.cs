/*
 * Keeps the lunar-weather settings and the location they apply to, stored as a JSON file under
 * AppPaths.Local. State loads that file on first use under _gate, and Save writes it back.
 * SetProvince and SetEnabled change State, save it and then call RefreshAsync. RefreshAsync uses
 * the _busy flag so that only one background refresh runs at a time, and passes the work to
 * RefreshCoreAsync on the thread pool. TryGps asks for location permission, gets a position, maps
 * it to a province and swaps in a reverse-geocoded place name, which is cached in State by
 * PlaceKey.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Geolocation = Windows.Devices.Geolocation;

namespace SysInfoWpf.Services;

public static partial class LunarWeatherService
{
    /// <summary>
    /// Allowing named floating-point literals lets NaN or Infinity doubles be written and read back
    /// as strings instead of throwing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>
    /// One shared client is used for every request: redirects are off, and both connecting and the
    /// whole request time out after 5 seconds.
    /// </summary>
    private static readonly HttpClient Http = MakeHttp();

    private static readonly object _gate = new();

    private static string FilePath => Path.Combine(AppPaths.Local, "lunar_weather.json");

    private static LunarWeatherFile? _file;
    /// <summary>
    /// Holds 0 when idle and 1 when a refresh has been claimed; RefreshAsync sets it through
    /// Interlocked.Exchange.
    /// </summary>
    private static int _busy;

    private static LunarWeatherLogic.Province? _gps;
    private static DateTime _gpsTried = DateTime.MinValue;
    /// <summary>
    /// Stay NaN until TryGps receives a position.
    /// </summary>
    private static double _gpsLat = double.NaN, _gpsLon = double.NaN;

    public static bool Busy => Volatile.Read(ref _busy) == 1;

    public static bool LastFailed { get; private set; }

    public static event Action? Updated;

    static HttpClient MakeHttp()
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
        }) { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("EVVOVO-LunarCalendar");
        return http;
    }

    public static bool LocationDenied { get; private set; }
    /// <summary>
    /// True when no province is pinned, whether Province is null or empty.
    /// </summary>
    public static bool UsingGps => string.IsNullOrEmpty(State.Province);

    public static LunarWeatherFile State
    {
        get
        {
            lock (_gate)
            {
                // Once set, the cached object is returned, so the file is read at most once per
                // process.
                if (_file is not null) return _file;
                try
                {
                    if (File.Exists(FilePath))
                        _file = JsonSerializer.Deserialize<LunarWeatherFile>(File.ReadAllText(FilePath), Json);
                }
                catch (Exception e) { Diag.Silent("LunarWeather.Load", e); }
                // `??=` covers a missing file, a read or parse failure, and JSON that deserializes
                // to null; the default object is cached as well.
                return _file ??= new LunarWeatherFile();
            }
        }
    }

    /// <summary>
    /// Serializes `_file` directly, so it relies on State having been read first, as every caller
    /// shown here does.
    /// </summary>
    static void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Local);
            var tmp = FilePath + ".tmp";
            lock (_gate)
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(_file ?? new LunarWeatherFile(), Json));
                // Writing to a temporary file and then moving it over the real one means an
                // interrupted write leaves the previous file intact; the lock keeps two writers
                // from sharing the `.tmp` name.
                File.Move(tmp, FilePath, overwrite: true);
            }
        }
        catch (Exception e) { Diag.Silent("LunarWeather.Save", e); }
    }

    // Tỉnh đang dùng: ghim nếu có, không thì GPS vừa lấy.
    public static LunarWeatherLogic.Province? Current
        => string.IsNullOrEmpty(State.Province) ? _gps : LunarWeatherLogic.Find(State.Province);

    public static void SetProvince(string id)
    {
        // A null id becomes "", which unpins the province so Current falls back to GPS.
        State.Province = id ?? "";
        State.Enabled = true;                      // Chọn tỉnh tức là muốn xem.
        Save();
        RefreshAsync(true);
    }

    public static void SetEnabled(bool on)
    {
        State.Enabled = on;
        Save();
        if (on) RefreshAsync(true);                // Bật lại là người ta đang nhìn — làm mới ngay.
        else Updated?.Invoke();
    }

    public static void RefreshAsync(bool force = false)
    {
        var st = State;
        if (!st.Enabled) return;
        // Exchange returns the old value, so a call made while another refresh holds the flag is
        // dropped, even a forced one.
        if (Interlocked.Exchange(ref _busy, 1) != 0) return;
        if (force) Updated?.Invoke();              // Vừa đổi tỉnh là phải thấy ngay, không chờ GPS với mạng.

        Task.Run(() => RefreshCoreAsync(st, force));
    }

    static async Task<LunarWeatherLogic.Province?> TryGps(bool fresh)
    {
        try
        {
            LocationDenied = await Geolocation.Geolocator.RequestAccessAsync() != Geolocation.GeolocationAccessStatus.Allowed;
            if (LocationDenied) return null;

            var loc = new Geolocation.Geolocator { DesiredAccuracy = Geolocation.PositionAccuracy.High };
            // With fresh, a maximum age of zero demands a new fix; otherwise a cached one up to 10
            // minutes old is accepted. Either way the call waits at most 15 seconds.
            var pos = await loc.GetGeopositionAsync(
                maximumAge: fresh ? TimeSpan.Zero : TimeSpan.FromMinutes(10),
                timeout: TimeSpan.FromSeconds(15));

            if (pos?.Coordinate?.Point?.Position is { } p)
            {
                _gpsLat = p.Latitude;
                _gpsLon = p.Longitude;
                var prov = LunarWeatherLogic.FromGps(_gpsLat, _gpsLon);
                var ga = await PlaceName(_gpsLat, _gpsLon);

                // A non-empty place name replaces both the Vietnamese and English names on a copy
                // of the province.
                if (ga.Length > 0) prov = prov with { Vi = ga, En = ga };

                return prov;
            }
        }
        catch (Exception e) { Diag.Silent("LunarWeather.Location", e); }
        return null;
    }

    static async Task<string> PlaceName(double lat, double lon)
    {
        var st = State;
        bool en = LanguageManager.IsEnglish;
        var key = LunarWeatherLogic.PlaceKey(lat, lon, en);
        // The key includes the language flag, so switching language misses the cache and triggers
        // a new lookup.
        if (st.GpsPlaceKey == key && !string.IsNullOrEmpty(st.GpsPlace))
            return st.GpsPlace;

        try
        {
            // Only HTTP failures and cancellations, which include HttpClient timeouts, are turned
            // into ""; other exceptions go up to TryGps's catch.
            var nm = LunarWeatherLogic.ParsePlace(await Http.GetStringAsync(LunarWeatherLogic.ReverseUrl(lat, lon, en)));
            // An empty result is not cached, so the next call tries the lookup again.
            if (nm.Length == 0) return "";

            st.GpsPlace = nm;
            st.GpsPlaceKey = key;
            Save();
            return nm;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return ""; }
    }
}
