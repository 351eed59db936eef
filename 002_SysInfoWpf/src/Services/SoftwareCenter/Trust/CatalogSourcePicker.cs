/*
 * Builds the ordered list of catalog sources and loads a catalog pair from them, one load at a
 * time behind _gate. LoadAsync takes the quick cached result unless a user retry or ignoreBackoff
 * forces the network. Otherwise it walks the sources in order, skips any still backed off, and
 * returns the first pair that load commits or whose 304 still verifies from cache. Each source
 * left without a return gets a longer back-off in _down, and a success clears it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>
/// Chooses which endpoint (or GitHub Pages vs cPanel) to try and keeps
/// reachability in memory, so a dead source costs one probe, not two timeouts
/// per launch.
/// </summary>
public sealed class CatalogSourcePicker
{
    public const int MaxTriesPerSource = 2;
    public static readonly TimeSpan RetryDelayMax = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DownMin = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan DownMax = TimeSpan.FromMinutes(15);

    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Per source name: the count of back-offs in a row (Level) and the Unix second until which
    /// IsDown reports it down.
    /// </summary>
    private readonly Dictionary<string, (int Level, long RetryAtUnix)> _down = new(StringComparer.Ordinal);
    /// <summary>
    /// Static, so a retry request reaches every picker instance. The next LoadAsync resets it to 0
    /// and consumes it.
    /// </summary>
    private static int s_userRetry;

    // Injection points for tests.
    public Func<double> Random01 = () => Random.Shared.NextDouble();
    public Func<TimeSpan, Task> Delay = d => Task.Delay(d);

    /// <summary>GitHub Pages first: it is the free, scalable front door. cPanel is the fallback.</summary>
    public static List<CatalogSource> Ordered(string pagesBaseUrl, string cpanelCatalogUrl, string cpanelFreshnessUrl)
    {
        var list = new List<CatalogSource>();
        // Trailing slashes are trimmed so the catalog and freshness paths get exactly one
        // separator.
        var baseUrl = (pagesBaseUrl ?? "").Trim().TrimEnd('/');
        if (SoftwareCatalogParser.IsHttps(baseUrl + "/"))
        {
            list.Add(new CatalogSource
            {
                Name = "pages",
                CatalogUrl = baseUrl + "/catalog.json",
                // Pages carries its own freshness file only when cPanel has one too.
                FreshnessUrl = SoftwareCatalogParser.IsHttps(cpanelFreshnessUrl) ? baseUrl + "/freshness.json" : ""
            });
        }
        if (SoftwareCatalogParser.IsHttps(cpanelCatalogUrl))
        {
            list.Add(new CatalogSource
            {
                Name = "cpanel",
                CatalogUrl = cpanelCatalogUrl,
                FreshnessUrl = SoftwareCatalogParser.IsHttps(cpanelFreshnessUrl) ? cpanelFreshnessUrl : ""
            });
        }
        return list;
    }

    public bool IsDown(string source, long nowUnix)
        => _down.TryGetValue(source, out var d) && nowUnix < d.RetryAtUnix;

    /// <summary>The user's own "thử lại" click must not be hidden by yesterday's back-off.</summary>
    public static void RequestUserRetry()
        => Interlocked.Exchange(ref s_userRetry, 1);

    private void MarkDown(string source, long nowUnix, int retryAfterSec)
    {
        var level = (_down.TryGetValue(source, out var d) ? d.Level : 0) + 1;
        // Back-off doubles per level from DownMin and is capped at DownMax, then jitter scales it
        // to 75–100%. Level 1 gives 45–60 s and level 2 gives 90–120 s. From level 5 on it gives
        // 675–900 s, because 960 s is capped before the jitter.
        var seconds = Math.Min(DownMax.TotalSeconds, DownMin.TotalSeconds * Math.Pow(2, Math.Min(level - 1, 10)))
                      * (0.75 + 0.25 * Random01());
        // A Retry-After longer than the jittered value wins, still capped at DownMax.
        seconds = Math.Min(DownMax.TotalSeconds, Math.Max(seconds, retryAfterSec));
        _down[source] = (level, nowUnix + (long)Math.Ceiling(seconds));
    }

    /// <summary>
    /// Attempt 0 waits 250–500 ms. With two tries per source, only attempt 0 is ever followed by a
    /// pause.
    /// </summary>
    private TimeSpan RetryDelay(int attempt)
        => TimeSpan.FromMilliseconds(Math.Min(RetryDelayMax.TotalMilliseconds, 500 * Math.Pow(2, attempt))
                                     * (0.5 + 0.5 * Random01()));

    /// <summary>Uses the quick cached result first; the network round-trip only buys something newer.</summary>
    public async Task<PairOutcome> LoadAsync(
        IReadOnlyList<CatalogSource> sources,
        CatalogMeta meta,
        bool hasCache,
        Func<long> nowUnix,
        Func<CatalogLoadResult> quick,
        Func<CatalogSource, string, Task<PairFetch>> fetch,
        Func<string, string, string, CatalogLoadResult> load,
        bool ignoreBackoff = false)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The non-short-circuit | always consumes the user-retry flag, even when ignoreBackoff
            // already forces the load.
            var force = ignoreBackoff | (Interlocked.Exchange(ref s_userRetry, 0) == 1);
            var cached = force ? null : quick?.Invoke();
            if (cached != null) return new PairOutcome { Result = cached };

            meta ??= new CatalogMeta();
            var errors = new List<string>();
            CatalogLoadResult rejected = null;
            foreach (var s in sources)
            {
                if (!force && IsDown(s.Name, nowUnix()))
                {
                    errors.Add($"{s.Name}: skipped (failed recently)");
                    continue;
                }
                // The ETag goes only to the source it came from, and only when a cache exists to
                // fall back on after a 304.
                var useEtag = hasCache && meta.Etag.Length > 0 && meta.Source == s.Name;
                var retried304 = false;
                var retryAfter = 0;
                for (var attempt = 0; attempt < MaxTriesPerSource; attempt++)
                {
                    var fetched = await fetch(s, useEtag ? meta.Etag : "").ConfigureAwait(false) ?? new PairFetch { Error = "no response" };
                    // A source that declares a freshness file but returned none is an
                    // incomplete pair: never verify a new catalog with an old manifest.
                    var incomplete = s.FreshnessUrl.Length > 0 && string.IsNullOrWhiteSpace(fetched.Freshness);

                    if (fetched.Status == 304 && !incomplete)
                    {
                        // "Not modified" is only worth anything if the cache still verifies.
                        var c = load(null, "", fetched.Freshness);
                        // A 304 counts only if load, given no catalog text, produced a trusted
                        // result from the cache. The old meta is then returned unchanged.
                        if (c?.Trust?.Ok == true && c.FromCache)
                        {
                            _down.Remove(s.Name);
                            return new PairOutcome { Result = c, Source = s.Name, NewMeta = meta };
                        }
                        // Retries once without the ETag. The attempt-- keeps this retry from using
                        // up one of the tries.
                        if (!retried304) { retried304 = true; useEtag = false; attempt--; continue; }
                        errors.Add($"{s.Name}: 304 without usable cache");
                        break;
                    }
                    if (fetched.Status == 200 && !string.IsNullOrWhiteSpace(fetched.Catalog) && !incomplete)
                    {
                        var r = load(fetched.Catalog, "", fetched.Freshness);
                        if (r?.Committed == true)
                        {
                            _down.Remove(s.Name);
                            return new PairOutcome
                            {
                                Result = r,
                                Source = s.Name,
                                NewMeta = new CatalogMeta { Source = s.Name, Etag = fetched.Etag ?? "" }
                            };
                        }
                        // Re-check the second source — a rejected pair only stands if the other source is also rejected or unreachable.
                        rejected = r;
                        errors.Add($"{s.Name}: {r?.OnlineError ?? "rejected"}");
                        // A rejection is not retried on the same source. The loop moves on, and
                        // this source still gets a back-off below.
                        break;
                    }
                    var reason = fetched.Status == 0
                        ? fetched.Error
                        : fetched.Status is 200 or 304
                            ? "freshness missing (incomplete pair)"
                            : "HTTP " + fetched.Status;
                    errors.Add($"{s.Name}: {reason}");
                    // A 429 ends this source now, and its Retry-After feeds the back-off.
                    if (fetched.Status == 429) { retryAfter = fetched.RetryAfterSec; break; }
                    // Only status 0, 5xx and incomplete 200/304 answers get a second try. Any
                    // other status ends this source at once.
                    if (!(fetched.Status == 0 || fetched.Status >= 500 || fetched.Status is 200 or 304)
                        || attempt + 1 >= MaxTriesPerSource)
                        break;
                    await Delay(RetryDelay(attempt)).ConfigureAwait(false);
                }
                // Reached only when this source gave no usable result, so it moves up one back-off
                // level.
                MarkDown(s.Name, nowUnix(), retryAfter);
            }
            // A rejected pair takes precedence. Otherwise load gets no catalog and the joined
            // errors.
            return new PairOutcome { Result = rejected ?? load(null, string.Join("; ", errors), null) };
        }
        finally
        {
            _gate.Release();
        }
    }
}
