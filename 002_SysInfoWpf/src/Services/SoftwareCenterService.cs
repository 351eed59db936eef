using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Inventory;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services;

/// <summary>Catalog fetch + persistent cache.</summary>
internal static class SoftwareCenterService
{
    /// <summary>
    /// Primary catalog source, passed to CatalogSourcePicker.Ordered with PagesBaseUrl and
    /// CpanelFreshnessUrl.
    /// </summary>
    public const string CatalogUrl =
        "https://software-catalog.example/api/v1/software/catalog.php";
    /// <summary>Tertiary route; empty = closed.</summary>
    public const string CpanelFreshnessUrl = "";
    /// <summary>Pages bundle route.</summary>
    public const string PagesBaseUrl = "https://catalog-watch.example";

    private static string StorePath => Path.Combine(AppPaths.Local, "software", "catalog.envelope");

    /// <summary>Work root the installer engine runs under.</summary>
    public static string WorkRoot => AdminWorkDir.Under("software-run");

    /// <summary>Stale-work sweep: prior work dirs left behind are removed, and unless installers
    /// are kept, expired entries of the install cache are purged too.</summary>
    public static int CleanupStaleWork()
    {
        // n counts stale work dirs removed plus, when installers are not kept, cache entries
        // purged.
        int n = SoftwareInstallEngine.CleanupStaleWorkDirs(WorkRoot);
        // Keep-mode runs leave their installers IN the cache on purpose (that IS the keep).
        if (!SoftwareInstallService.KeepInstallers)
        {
            // Cache entries use the same age limit as stale work dirs.
            n += InstallerCache.PurgeOlderThan(
                SoftwareInstallService.CacheRoot, SoftwareInstallEngine.StaleWorkDirAge,
                DateTime.UtcNow);
        }
        return n;
    }
    /// <summary>Provisioned root the Portable driver places bare binaries under.</summary>
    public static string PortableRoot => AdminWorkDir.Under("software-portable");

    /// <summary>OS architecture as the catalog's arch ranks see it. Unknown
    /// is explicit: every ranked platform package is skipped rather than guessed.</summary>
    public static CpuArch MachineArch => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => CpuArch.X64,
        System.Runtime.InteropServices.Architecture.Arm64 => CpuArch.Arm64,
        System.Runtime.InteropServices.Architecture.X86 => CpuArch.X86,
        _ => CpuArch.Unknown
    };
    /// <summary>
    /// Sidecar next to the envelope, e.g. "catalog.envelope.meta".
    /// </summary>
    private static string MetaPath => StorePath + ".meta";

    private static HttpClient NewHttp()
    {
        // Redirects are not followed, so a 3xx answer comes back as its own status code.
        var h = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false, AutomaticDecompression =
                System.Net.DecompressionMethods.GZip
                | System.Net.DecompressionMethods.Deflate
                | System.Net.DecompressionMethods.Brotli,
        })
        {
            // A body larger than MaxResponseContentBufferSize makes ReadAsStringAsync throw
            // HttpRequestException, which FetchPairAsync turns into status 0.
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 5596501L,
        };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("EVVOVO-SoftwareCenter/1");
        return h;
    }

    /// <summary>
    /// One client is shared by every source and by the freshness request.
    /// </summary>
    private static readonly HttpClient Http = NewHttp();

    // (etag, lastAskedUnix, lastSource) sidecar.
    private static (CatalogMeta, long) ReadMeta()
    {
        // Missing/locked/unreadable sidecar just means no etag hint and an unknown
        // source name — degrade to (empty, none).
        try
        {
            var t = File.ReadAllLines(MetaPath);
            return (new CatalogMeta
            {
                Etag = t.Length > 0 ? t[0].Trim() : "",
                Source = t.Length > 2 ? t[2].Trim() : "",
            }, t.Length > 1 && long.TryParse(t[1], out var e) ? e : 0);
        }
        catch (Exception) { return (new CatalogMeta(), 0); }
    }

    /// <summary>Which source served the last network catalog (sidecar line 3).
    /// Empty = no network answer seen.</summary>
    public static string LastSource => ReadMeta().Item1.Source;

    /// <summary>Time of the last asked network outcome (sidecar line 2).</summary>
    public static DateTime LastAskedUtc
    {
        get
        {
            var u = ReadMeta().Item2;
            // 0 means no asked outcome is recorded, which reads as default(DateTime).
            return u > 0 ? DateTimeOffset.FromUnixTimeSeconds(u).UtcDateTime : default;
        }
    }

    private static void WriteMeta(CatalogMeta m)
    {
        // Persistence is opportunistic; failing to write the sidecar just loses
        // the etag hint / anti-spam gate for next time.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MetaPath)!);
            // The time written is always "now", not a value carried in m, so every write restarts
            // the RecheckEvery gate.
            File.WriteAllLines(MetaPath, new[]
            {
                m.Etag ?? "",
                DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                m.Source ?? "",
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>2-min gate after any asked network outcome, even unchanged.</summary>
    public static readonly TimeSpan RecheckEvery = TimeSpan.FromMinutes(2);
    private static readonly CatalogSourcePicker Picker = new();

    public static async Task<CatalogLoadResult> LoadCatalogAsync(bool force = false)
    {
        var store = NewStore();

        // The picker receives the sources in the order Ordered returns.
        var outcome = await Picker.LoadAsync(
            CatalogSourcePicker.Ordered(PagesBaseUrl, CatalogUrl, CpanelFreshnessUrl)
                .ToList(),
            ReadMeta().Item1,
            store.ReadCached().Length > 0,
            () => DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            // The persisted last-asked gate: within RecheckEvery of the last asked
            // outcome a trusted cached catalog answers. null = go to network.
            () =>
            {
                var t = ReadMeta();
                var u = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // u >= last rejects a clock that moved backwards. Example: last asked 1000, now
                // 1100, so 100 < 120 and the cache answers. At now 1120 it goes to the network,
                // and force always does.
                if (!force && t.Item2 > 0 && u >= t.Item2
                    && u - t.Item2 < (long)RecheckEvery.TotalSeconds)
                {
                    // Cache-only load. It is returned only when trust is Ok; anything else gives
                    // null and goes to the network.
                    var result = SafeLoad(store, null, "", null);
                    return result.Trust?.Ok != true ? null : result;
                }
                return null;
            },
            FetchPairAsync,
            (env, err, fr) => SafeLoad(store, env, err, fr)).ConfigureAwait(false);
        // The sidecar is only rewritten when the picker reports new metadata.
        if (outcome.NewMeta is not null) WriteMeta(outcome.NewMeta);
        return outcome.Result;
    }

    private static async Task<PairFetch> FetchPairAsync(CatalogSource s, string etag)
    {
        var r = new PairFetch();
        // Single GET + envelope unwrap.
        try
        {
            var net = Http;
            using (var req = new HttpRequestMessage(HttpMethod.Get, s.CatalogUrl))
            {
                // A malformed stored etag is dropped, so the request becomes a full fetch.
                if (etag.Length > 0 && EntityTagHeaderValue.TryParse(etag, out var t))
                    req.Headers.IfNoneMatch.Add(t);
                using var resp = await net.SendAsync(req).ConfigureAwait(false);
                // Server time is learned only from sources marked TrustedClock. Repeated header
                // values are joined before parsing.
                var serverUnix = s.TrustedClock
                    ? ApiSigner.ServerUnixFrom(
                        resp.Headers.TryGetValues("X-VALROLIO-Time", out var vs) ? string.Join("", vs) : null,
                        resp.Headers.Date)
                    : 0;
                if (serverUnix > 0) ApiSigner.LearnServerTime(serverUnix, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                r.Status = (int)resp.StatusCode;
                var ra = resp.Headers.RetryAfter;
                // Retry-After as a delta or as a date minus now, clamped to 0..3600 s. Example: a
                // date 90 s ahead gives 90, a past date gives 0, and a missing header gives 0.
                r.RetryAfterSec = (int)Math.Clamp(
                    ra?.Delta?.TotalSeconds ?? (ra?.Date is { } rd ? (rd - DateTimeOffset.UtcNow).TotalSeconds : 0),
                    0, 3600);
                // Only 200 reads a body. A 304 keeps Status 304 with Catalog null.
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    var outer = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var inner = CatalogPublishLogic.UnwrapEnvelope(outer);
                    if (inner.Length > 0)
                    {
                        r.Catalog = inner;
                        r.Etag = resp.Headers.ETag?.ToString() ?? "";
                    }
                    else
                    {
                        // A 200 without a valid envelope counts as a failure (status 0), which
                        // also skips the freshness GET.
                        r.Status = 0; r.Error = "no envelope";
                    }
                }
            }

            // Freshness half: sibling GET of the freshness endpoint through the
            // same envelope unwrap.
            if ((r.Status == 200 || r.Status == 304) && s.FreshnessUrl.Length > 0)
            {
                // A non-success freshness answer leaves Freshness null and keeps the catalog. An
                // exception here still goes to the catch below and sets Status to 0, even if
                // Catalog is already filled.
                using var freq = await net.GetAsync(s.FreshnessUrl).ConfigureAwait(false);
                if (freq.IsSuccessStatusCode)
                {
                    var outer = await freq.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var inner = CatalogPublishLogic.UnwrapEnvelope(outer);
                    if (inner.Length > 0) r.Freshness = inner;
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException or InvalidOperationException)
        { r.Status = 0; r.Error = ex.Message; }
        // Listed network exceptions never escape; the caller always gets a PairFetch.
        return r;
    }

    /// <summary>Non-blocking: apply only locally-cached catalog before UI first paint.</summary>
    public static CatalogLoadResult LoadCachedCatalog()
        => SafeLoad(NewStore(), null, "", null);

    /// <summary>The cached signed catalog envelope as downloaded; "" when there is none.</summary>
    internal static string CachedEnvelope() => NewStore().ReadCached();

    /// <summary>Build the disk store with the machine-scope durable floor attached. The build
    /// stamp is a second, machine-independent floor so a wiped watermark cannot serve a cached
    /// catalog older than the build.</summary>
    private static SoftwareCatalogStore NewStore() => new SoftwareCatalogStore(StorePath)
    {
        Durable = CatalogFloorStores.ForMachine(),
        MinIssuedAt = BuildStamp.FloorUnix,
    };

    private static CatalogLoadResult SafeLoad(
        SoftwareCatalogStore store, string? env, string err, string? freshness)
    {
        try
        {
            // Any exception from Load becomes a BadEnvelope trust result that still carries the
            // online error text.
            return store.Load(env, err, SoftwareCatalogKeys.Ring(),
                ApiSigner.UnixNow(), freshness);
        }
        catch (Exception ex)
        {
            Diag.Log("SoftwareCenter", "Error", "load catalog", ex);
            return new CatalogLoadResult
            {
                Trust = new CatalogTrustResult
                    { Error = CatalogTrustError.BadEnvelope, Detail = ex.Message },
                OnlineError = err,
            };
        }
    }

    /// <summary>External links are opened via HTTPS only, never other schemes.</summary>
    public static void OpenUrl(string url)
    {
        // Non-HTTPS input is ignored without any message.
        if (!SoftwareCatalogParser.IsHttps(url)) return;
        // Start may return null. Only the Process handle is disposed, not the launched program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = url, UseShellExecute = true })?.Dispose();
    }
}
