using System.Net.Http;
using System.Text.Json;

namespace SysInfoWpf.Services;

public static partial class LunarWeatherService
{
    /// <summary>
    /// The refresh started by RefreshAsync: place (pinned province, or GPS at most every 10
    /// minutes unless forced), then the forecast, the air quality and the IQAir overlay. A cached
    /// reading younger than 30 minutes for the same place is kept unless forced. Always clears
    /// the busy flag and raises Updated.
    /// </summary>
    static async Task RefreshCoreAsync(LunarWeatherFile st, bool force)
    {
        try
        {
            if (string.IsNullOrEmpty(st.Province) && (force || _gps == null || DateTime.Now - _gpsTried > TimeSpan.FromMinutes(10)))
            {
                _gpsTried = DateTime.Now;
                _gps = await TryGps(force) ?? _gps;
            }
            var p = string.IsNullOrEmpty(st.Province) ? _gps : LunarWeatherLogic.Find(st.Province);
            if (p == null) { LastFailed = true; return; }
            if (!force && LunarWeatherLogic.IsFresh(st.Cache, p.Id, DateTime.Now)) { LastFailed = false; return; }

            var w = LunarWeatherLogic.ParseForecast(await Http.GetStringAsync(LunarWeatherLogic.ForecastUrl(p)));
            if (w == null) { LastFailed = true; return; }
            w.Place = p.Id;
            w.FetchedAt = DateTime.Now;

            try { LunarWeatherLogic.ParseAir(await Http.GetStringAsync(LunarWeatherLogic.AirUrl(p)), w); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }

            try
            {
                var pick = LunarWeatherLogic.PickIqAir(await Http.GetStringAsync(LunarWeatherLogic.IqAirUrl), p.Id, p.Lat, p.Lon, DateTime.UtcNow);
                if (pick != null)
                {
                    w.Aqi = pick.Aqi;
                    w.AqiSource = "IQAir";
                    w.AqiStation = pick.Name;
                    w.AqiCity = pick.City;
                    w.AqiNear = pick.Near ?? new();
                    w.AqiMain = pick.Main;
                    w.AqiLocal = pick.Local;
                    if (pick.Wx != null) LunarWeatherLogic.ApplyIqWeather(w, pick.Wx);
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { }

            st.Cache = w;
            Save();
            LastFailed = false;
        }
        catch (Exception e)
        {
            LastFailed = true;
            if (e is not (HttpRequestException or TaskCanceledException)) Diag.Silent("LunarWeather.Refresh", e);
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
            try { Updated?.Invoke(); } catch (Exception e) { Diag.Silent("LunarWeather.Updated", e); }
        }
    }
}
