using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Windows-side of the country database: loads the .bin (cached) and updates it from the DB-IP download
    /// when due. Logic in <see cref="NetGeoLogic"/>.
    /// </summary>
    public static class NetGeoService
    {
        private static string Dir => Path.Combine(AppPaths.Local, "NetMonitor");
        private static string BinPath => Path.Combine(Dir, "geo_country.bin");
        private static readonly object _gate = new();
        /// <summary>
        /// Volatile so Current on other threads sees the latest assignment from the background
        /// load.
        /// </summary>
        private static volatile GeoDb _db;
        private static Task<GeoDb> _loading;
        private static System.DateTime _triedAt = System.DateTime.MinValue; // time of the last update attempt

        public static GeoDb Current => _db;

        /// <summary>Ensure the DB is loaded (and update if due). Safe to call multiple times.</summary>
        public static Task<GeoDb> EnsureAsync()
        {
            // Concurrent callers share one running task. The finally block clears it, so a later
            // call runs a new load and due-check.
            lock (_gate)
                return _loading ??= Task.Run(LoadAndUpdate);
        }

        private static GeoDb LoadAndUpdate()
        {
            try
            {
                // Disk is read only while nothing is in memory; later calls reuse _db.
                if (_db == null && File.Exists(BinPath))
                    using (var fs = File.OpenRead(BinPath)) _db = NetGeoLogic.Read(fs);

                var last = _db != null && File.Exists(BinPath) ? File.GetLastWriteTime(BinPath) : System.DateTime.MinValue;
                if (_triedAt > last) last = _triedAt; // a later attempt (even a failed one) counts as the last update
                if (NetGeoLogic.NeedUpdate(_db?.Month, last, System.DateTime.Now))
                {
                    // Set before downloading, so a failed attempt still delays the next one
                    // through the check above.
                    _triedAt = System.DateTime.Now;
                    var fresh = Download();
                    // A failed download keeps the previous table.
                    if (fresh != null)
                        _db = fresh;
                }
            }
            catch (System.Exception ex) { Diag.Log("NetMonitor", "Warn", "Bảng quốc gia DB-IP lỗi: " + Diag.Reason(ex), ex); }
            finally { lock (_gate) _loading = null; }
            // Also reached after an exception, so the result can be null.
            return _db;
        }

        // Network download: tries the months given by NetGeoLogic.MonthsToTry.
        private static GeoDb Download()
        {
            // Per-request timeout is off; the 5-minute token is the single limit for all months
            // tried.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
            using var cts = new CancellationTokenSource(System.TimeSpan.FromMinutes(5));
            var db = NetGeoLogic.Fetch(
                month => { // null = server responded with error (try next month)
                    var resp = http.GetAsync(NetGeoLogic.DownloadUrl(month), HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode) { resp.Dispose(); return null; }
                    return resp.Content.ReadAsStream(cts.Token);
                },
                NetGeoLogic.MonthsToTry(System.DateTime.Now), _db?.Month,
                (month, ex) => Diag.Log("NetMonitor", "Warn", "Tải DB-IP " + month + " lỗi: " + Diag.Reason(ex), ex),
                1000, cts.Token);
            // A result that arrived after cancellation is discarded.
            if (cts.IsCancellationRequested || db == null) return null;
            Directory.CreateDirectory(Dir);
            // Writing to a temp file and then moving it over BinPath means a failed write never
            // replaces the existing table.
            var tmp = BinPath + ".tmp";
            using (var f = File.Create(tmp)) NetGeoLogic.Write(db, f);
            File.Move(tmp, BinPath, true);
            return db;
        }
    }
}
