/*
 * Checks whether catalog download links still serve the recorded installer and, when they do not,
 * looks in winget-pkgs for a replacement. ProbeAsync builds a list of sources for each target and
 * sends a cheap ranged request to each through HeadAsync. It streams sources to HashAsync only
 * when every target has a working source and LinkHealthLogic decides a full hash is due.
 * DiscoverAsync reads manifests and the package directory listing with GetTextAsync. All three
 * fetchers take a per-host semaphore from Gate, apply a linked timeout and call SendRetryAsync,
 * which wraps the manual redirect loop in SendAsync with one retry.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace SysInfoWpf.Services.SoftwareCenter.Health;

/// <summary>
/// Network side of the health check. Network failures come back as data; only cancellation by the caller
/// propagates. Full installers are downloaded to hash them. They are never written to disk, and nothing
/// that is downloaded is ever run.
///
/// Safety rules this class owns:
///  * https only; redirects re-checked hop by hop;
///  * no credentials except the GitHub token, which is sent only to the GitHub API host; reported urls
///    have their query string removed;
///  * literal private and loopback addresses are never dialled, and blocked addresses reported by the
///    handler are treated as broken;
///  * 4xx/5xx are never read for a body; transient failures and 401/403 are retried once;
///  * per-host concurrency limit so one catalog cannot hammer one server.
///
/// Requests go through an HttpMessageInvoker supplied by the caller; the per-request timeouts live here.
/// </summary>
public sealed class LinkProber
{
    /// <summary>
    /// The invoker comes from the caller, and this class never disposes it.
    /// </summary>
    private readonly HttpMessageInvoker _http;
    /// <summary>
    /// One semaphore per host, created on first use and never removed. Host keys compare
    /// case-insensitively, so "Example.com" and "example.com" share one gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _hosts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Read only when a host's semaphore is first created, so changing it later does not affect
    /// hosts already seen.
    /// </summary>
    public int PerHost = 2;
    /// <summary>
    /// Covers the whole of a GetTextAsync or HeadAsync call: every redirect hop, the retry and its
    /// delay, and the body read.
    /// </summary>
    public TimeSpan HeaderTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Applies to the whole of one HashAsync call, including the retry.
    /// </summary>
    public TimeSpan DownloadTimeout = TimeSpan.FromMinutes(20);
    /// <summary>
    /// If a Retry-After header asks for longer than this, the retry is abandoned and the first
    /// response is returned.
    /// </summary>
    public TimeSpan MaxRetryWait = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The minimum pause between the two attempts; a shorter Retry-After does not shorten it.
    /// </summary>
    public TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 2 GiB, which is 2147483648 bytes. HeadAsync marks sources above this as TooBig, and
    /// ProbeAsync does not hash them.
    /// </summary>
    public long MaxFileBytes = 2L * 1024 * 1024 * 1024;
    public string UserAgent = "EVVOVO-CatalogWatch/1";
    /// <summary>
    /// While this is empty, no Authorization header is sent.
    /// </summary>
    public string GithubToken = "";

    public LinkProber(HttpMessageInvoker http) { _http = http; }

    // ------------------------------------------------------------------ probe

    /// <summary>
    /// Probe all targets of one group and record one outcome: per target the first mirror that serves the
    /// recorded hash wins; across targets the worst outcome is kept.
    /// </summary>
    public async Task<ProbeResult> ProbeAsync(IReadOnlyList<ProbeTarget> group, VariantState state,
        DateTime nowUtc, CancellationToken ct)
    {
        // Tried collects every manifest and installer address contacted, with the query string
        // removed.
        var res = new ProbeResult();
        // Each entry holds either the sources that passed the header probe or a fixed outcome,
        // reason and note decided before any hashing.
        var perTarget = new List<(ProbeTarget T, List<Source>? Sources, ProbeOutcome? StaticOutcome, string StaticReason, string StaticNote)>();

        foreach (var t in group)
        {
            var sources = new List<Source>();
            if (t.IsWinget)
            {
                // A failed manifest fetch becomes the target's fixed outcome. Its note keeps the
                // manifest address as built here.
                var murl = LinkProbeLogic.WingetManifestUrl(t.ManifestId, t.Version);
                res.Tried.Add(LinkProbeLogic.PublicUrl(murl));
                var (yaml, gone, why) = await GetTextAsync(murl, ct);
                if (gone != null)
                {
                    // A 404 reads as "winget manifest missing". Any other reason is prefixed, so
                    // "timeout" becomes "winget manifest timeout".
                    perTarget.Add((t, null, gone, why == "HTTP 404" ? "winget manifest missing" : "winget manifest " + why, murl));
                    continue;
                }
                // The text is non-null here because GetTextAsync returns text exactly when Fail is
                // null.
                var pick = LinkProbeLogic.PickInstallers(LinkProbeLogic.ParseInstallerYaml(yaml!), t.Arch);
                if (pick.Count == 0)
                {
                    perTarget.Add((t, null, ProbeOutcome.Broken, "winget manifest has no installers", murl));
                    continue;
                }
                // Winget sources carry no recorded size, so Size stays 0 for them.
                sources.AddRange(pick.Select(i => new Source { Url = i.Url, Sha256 = i.Sha256 }));
            }
            else
            {
                // The primary URL comes first, then the fallbacks, and all are expected to carry
                // the same hash and size. This order matters later, because hashing stops at the
                // first mirror that verifies.
                sources.Add(new Source { Url = t.Url, Sha256 = t.Sha256, Size = t.SizeBytes });
                sources.AddRange(t.Fallbacks.Select(f => new Source { Url = f, Sha256 = t.Sha256, Size = t.SizeBytes }));
            }

            // Sources are probed one after another. Each probe still waits on its host's gate.
            foreach (var s in sources)
            {
                res.Tried.Add(LinkProbeLogic.PublicUrl(s.Url));
                var h = await HeadAsync(s.Url, s.Size, ct);
                s.H = h;
            }

            var ok = sources.Where(s => s.H.Fail == null).ToList();
            if (ok.Count > 0) perTarget.Add((t, ok, null, "", ""));
            else
            {
                // When every source failed, the first transient failure is reported if there is
                // one. For example, if the primary is a private address and the fallback timed
                // out, the target reports "timeout", not a hard failure.
                var first = sources.FirstOrDefault(s => s.H.Fail == ProbeOutcome.Transient) ?? sources[0];
                perTarget.Add((t, null, first.H.Fail, first.H.Reason, LinkProbeLogic.PublicUrl(first.Url) + " " + first.H.Note));
            }
        }

        // Only targets with working sources contribute, in source order, joined by ';'. Any change
        // in a server's ETag, Last-Modified or length changes this string.
        res.Fingerprint = string.Join(";", perTarget.Where(p => p.Sources != null).SelectMany(p => p.Sources!).Select(s => s.H.Fingerprint));

        // A single target without a working source disables hashing for the whole group.
        bool full = perTarget.All(p => p.Sources != null) && LinkHealthLogic.NeedsFullHash(state, res.Fingerprint, nowUtc);
        var done = new List<(ProbeOutcome Outcome, string Reason, string Note)>();
        bool skipped = false;
        foreach (var p in perTarget)
        {
            if (p.Sources == null) { done.Add((p.StaticOutcome!.Value, p.StaticReason, p.StaticNote)); continue; }
            // Without a full hash, passing the header probe counts as Ok.
            if (!full) { done.Add((ProbeOutcome.Ok, "", "")); continue; }
            (ProbeOutcome Outcome, string Reason, string Note)? best = null;
            // Sources over MaxFileBytes are skipped without being downloaded.
            foreach (var s in p.Sources.Where(s => !s.H.TooBig))
            {
                var (oc, why, note) = await HashAsync(s.Url, s.Sha256, s.Size, ct);
                // A null outcome means the download ran past the limit with no recorded size to
                // judge against. It gives no verdict, so the next mirror is tried.
                if (oc == null) continue;
                if (oc == ProbeOutcome.Ok) { best = (oc.Value, "", ""); break; }
                // A Transient result, once stored, is kept; any other failure is replaced by the
                // next one. For example, mismatch on mirror A and timeout on B gives Transient,
                // while mismatch on A and Broken on B gives Broken.
                if (best == null || best.Value.Outcome != ProbeOutcome.Transient)
                    best = (oc.Value, why, LinkProbeLogic.PublicUrl(s.Url) + " " + note);
            }
            // No mirror gave a verdict, so the target is left out of done and only raises the
            // skipped flag.
            if (best == null) { skipped = true; continue; }
            done.Add(best.Value);
        }
        res.Outcome = LinkProbeLogic.Worst(done.Select(d => d.Outcome));
        // A skip is reported only if everything that was checked came out Ok.
        res.Skipped = skipped && res.Outcome == ProbeOutcome.Ok;
        // True only when hashing ran and every target verified.
        res.Hashed = full && !skipped && res.Outcome == ProbeOutcome.Ok;
        if (res.Outcome != ProbeOutcome.Ok)
        {
            // The reason and note come from the first target that has the worst outcome.
            var b = done.First(d => d.Outcome == res.Outcome);
            res.Reason = b.Reason;
            res.Note = b.Note.Trim();
        }
        else if (res.Skipped)
            res.Note = "file larger than download limit for this run";
        return res;
    }

    // ------------------------------------------------------------------ discover

    /// <summary>Look for a replacement for a broken package in winget-pkgs.</summary>
    public async Task<Discovery> DiscoverAsync(ProbeTarget t, CancellationToken ct)
    {
        var d = new Discovery();
        // Returns a Discovery with no Kind when the id fails the check or the version is empty.
        if (!SoftwareCatalogParser.IsSafeWingetId(t.ManifestId) || t.Version.Length == 0) return d;

        var murl = LinkProbeLogic.WingetManifestUrl(t.ManifestId, t.Version);
        var (yaml, gone, _) = await GetTextAsync(murl, ct);

        if (gone == null)
        {
            // Manifest exists. Does it serve the recorded bytes?
            var inst = LinkProbeLogic.PickInstallers(LinkProbeLogic.ParseInstallerYaml(yaml!), t.Arch);
            d.ManifestUrl = murl;
            // Comparing bytes needs a recorded 64-character sha256 and a non-winget target.
            if (t.IsWinget || t.Sha256.Length != 64)
            {
                d.Kind = "needs_review";
                d.Note = "winget manifest exists but installer does not serve the expected file";
                return d;
            }
            // Candidates list the same sha256 at a different public address than the target's own.
            // Each is downloaded and verified, and the first that verifies wins.
            foreach (var i in inst.Where(i => string.Equals(i.Sha256, t.Sha256, StringComparison.OrdinalIgnoreCase)
                                              && LinkProbeLogic.PublicUrl(i.Url) != LinkProbeLogic.PublicUrl(t.Url)))
            {
                var (hashOk, _, _) = await HashAsync(i.Url, t.Sha256, t.SizeBytes, ct);
                if (hashOk == ProbeOutcome.Ok)
                {
                    // Same bytes at a different address. Safe to offer.
                    d.Kind = "same_artifact";
                    d.CandidateVersion = t.Version;
                    d.CandidateUrl = LinkProbeLogic.PublicUrl(i.Url);
                    d.CandidateSha256 = t.Sha256;
                    // Flags when CandidateUrl lost a query string that the installer address
                    // carried.
                    d.Note = "same sha256 verified by download" + (LinkProbeLogic.PublicUrl(i.Url) != i.Url ? "; query removed from url" : "");
                    return d;
                }
            }
            // Only when every installer differs is the first one offered. If some matched but
            // failed to verify, or the list is empty, Kind stays unset and only ManifestUrl is
            // filled.
            if (inst.Count > 0 && inst.All(i => !string.Equals(i.Sha256, t.Sha256, StringComparison.OrdinalIgnoreCase)))
            {
                d.Kind = "needs_review";
                d.Note = "winget has same version with different sha256";
                d.CandidateSha256 = inst[0].Sha256;
                d.CandidateUrl = LinkProbeLogic.PublicUrl(inst[0].Url);
            }
            return d;
        }
        // Only a Broken manifest fetch goes on to the directory search.
        if (gone != ProbeOutcome.Broken) return d;   // manifest host unreachable; retry next run

        // Manifest missing. Look at the package directory for a newer version. This only reports what is
        // in winget-pkgs today; the newer installer is not downloaded.
        var api = LinkProbeLogic.WingetDirApiUrl(t.ManifestId);
        var (listing, gone2, why2) = await GetTextAsync(api, ct);
        // A 404 on the package directory itself marks the package for retirement.
        if (gone2 == ProbeOutcome.Broken && why2 == "HTTP 404")
        {
            d.Kind = "retire_candidate";
            d.Note = "package folder missing from winget-pkgs";
            d.ManifestUrl = api;
            return d;
        }
        if (gone2 != null) return d;

        // Keeps the highest listed version above the approved one, by CompareVersions. An empty
        // result shows up as a null Name.
        var newer = LinkProbeLogic.ParseGithubDirListing(listing!)
            .Where(v => LinkProbeLogic.CompareVersions(v.Name, t.Version) > 0)
            .OrderByDescending(v => v.Name, Comparer<string>.Create(LinkProbeLogic.CompareVersions))
            .FirstOrDefault();
        if (newer.Name == null)
        {
            d.Kind = "needs_review";
            d.Note = "approved version missing from winget-pkgs, no newer version";
            return d;
        }

        var nurl = LinkProbeLogic.WingetManifestUrl(t.ManifestId, newer.Name);
        // The newer manifest is read only for its installer list. If that fetch fails, the result
        // is still new_artifact, just without a candidate url or hash.
        var (yaml2, gone3, _) = await GetTextAsync(nurl, ct);
        var nInst = gone3 == null
            ? LinkProbeLogic.PickInstallers(LinkProbeLogic.ParseInstallerYaml(yaml2!), t.Arch)
            : new List<WingetInstaller>();

        d.Kind = "new_artifact";
        d.CandidateVersion = newer.Name;
        d.ManifestUrl = nurl;
        // The listing entry's sha and path, joined by '@'.
        d.ManifestRef = newer.Sha + "@" + newer.Path;
        if (nInst.Count > 0)
        {
            d.CandidateUrl = LinkProbeLogic.PublicUrl(nInst[0].Url);
            d.CandidateSha256 = nInst[0].Sha256;
        }
        d.Note = "approved version missing from winget-pkgs; newer manifest found (needs review, not downloaded)";
        return d;
    }

    // ------------------------------------------------------------------ http plumbing

    /// <summary>
    /// Send one request and follow redirects by hand, re-checking scheme, host literal and userinfo at
    /// every hop.
    /// </summary>
    private async Task<(HttpResponseMessage? Resp, ProbeOutcome? Fail, string? Reason)> SendAsync(string url, bool range, CancellationToken ct)
    {
        // hop runs from 0 to 5, so at most six requests are made and five redirects followed. A
        // sixth redirect ends in "too many redirects".
        for (int hop = 0; hop <= 5; hop++)
        {
            // Redirect targets pass the same scheme and userinfo checks as the first url.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(u.UserInfo))
                return (null, ProbeOutcome.Broken, hop == 0 ? "url is not https" : "redirect to non-https");
            // Literal IPs are checked here; blocked addresses found by the handler are caught below.
            if (u.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6
                && LinkProbeLogic.IsBlockedAddress(IPAddress.Parse(u.DnsSafeHost)))
                return (null, ProbeOutcome.Broken, "private address");

            // The probe also uses GET; HeadAsync sets range to limit the body.
            var req = new HttpRequestMessage(HttpMethod.Get, u);
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            // Each hop builds a new request, so a redirect away from the API host drops the token.
            if (u.Host == "api.github.com")
            {
                req.Headers.TryAddWithoutValidation("Accept", "application/vnd.github+json");
                if (GithubToken.Length > 0) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + GithubToken);
            }
            // Bytes 0 to 63 inclusive, which is 64 bytes.
            if (range) req.Headers.Range = new RangeHeaderValue(0, 63);

            HttpResponseMessage resp;
            // A cancellation while the caller's token is still live came from a linked timeout and
            // counts as Transient. A blocked address, wrapped one or two levels deep, counts as
            // Broken. Cancellation by the caller propagates.
            try { resp = await _http.SendAsync(req, ct); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { return (null, ProbeOutcome.Transient, "timeout"); }
            catch (HttpRequestException e) when (e.InnerException is BlockedAddressException || e.InnerException?.InnerException is BlockedAddressException)
            { return (null, ProbeOutcome.Broken, "private address"); }
            catch (HttpRequestException e)
            { return (null, ProbeOutcome.Transient, "network error: " + e.Message); }

            int code = (int)resp.StatusCode;
            // A 3xx without a Location header is returned as a plain response. A relative Location
            // is resolved against the current hop, and the redirect response is disposed before
            // the next hop.
            if (code is >= 300 and < 400 && resp.Headers.Location != null)
            {
                url = new Uri(u, resp.Headers.Location).ToString();
                resp.Dispose();
                continue;
            }
            return (resp, null, "");
        }
        return (null, ProbeOutcome.Broken, "too many redirects");
    }

    private async Task<(HttpResponseMessage? Resp, ProbeOutcome? Fail, string? Reason)> SendRetryAsync(string url, bool range, CancellationToken ct)
    {
        (HttpResponseMessage? Resp, ProbeOutcome? Fail, string? Reason) last = default;
        // At most two attempts are made.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            last = await SendAsync(url, range, ct);
            // Send failures that are not transient, such as a non-https url, a private address or
            // too many redirects, are returned without a retry.
            if (last.Resp == null && last.Fail != ProbeOutcome.Transient) return last;
            int code = last.Resp == null ? 0 : (int)last.Resp.StatusCode;
            var oc = last.Resp == null ? last.Fail : LinkProbeLogic.ClassifyStatus(code);
            // Success statuses and Broken statuses other than 401 and 403 return at once. Every
            // other outcome that ClassifyStatus reports is retried.
            if (oc == null || (oc == ProbeOutcome.Broken && code != 401 && code != 403)) return last;
            // The response from the last attempt stays open and is disposed by the caller.
            if (attempt == 1) break;   // second try failed too: stop

            var wait = RetryDelay;
            var ra = last.Resp?.Headers.RetryAfter;
            if (ra != null)
            {
                // A Retry-After date turns into the time left until then. A date in the past gives
                // a negative span, so RetryDelay is used. For example, 30 s waits 30 s, 2 s waits
                // 5 s, and 120 s gives up.
                var hdr = ra.Delta ?? (ra.Date.HasValue ? ra.Date.Value - DateTimeOffset.UtcNow : TimeSpan.Zero);
                if (hdr > MaxRetryWait) break;
                if (hdr > wait) wait = hdr;
            }
            // The first response is about to be replaced, so it is disposed here. After the break
            // above it stays open for the caller.
            last.Resp?.Dispose();
            await Task.Delay(wait, ct);
        }
        return last;
    }

    private static string StatusReason(HttpResponseMessage r)
    {
        int c = (int)r.StatusCode;
        // 401/403 were retried once; say so.
        return c is 401 or 403 ? $"HTTP {c} (repeated)" : "HTTP " + c.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A url that cannot be parsed shares the gate keyed by an empty host.
    /// </summary>
    private SemaphoreSlim Gate(string url) =>
        _hosts.GetOrAdd(Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "", _ => new SemaphoreSlim(PerHost));

    private async Task<(string? Text, ProbeOutcome? Fail, string? Reason)> GetTextAsync(string url, CancellationToken ct)
    {
        var gate = Gate(url);
        // The gate is taken before the timeout starts, so time spent queueing does not count
        // against HeaderTimeout. Cancellation while waiting throws before the try, so no Release
        // runs for a slot that was never taken.
        await gate.WaitAsync(ct);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(HeaderTimeout);
        try
        {
            var (resp, fail, reason) = await SendRetryAsync(url, false, cts.Token);
            if (resp == null) return (null, fail, reason);
            using (resp)
            {
                var cf = LinkProbeLogic.ClassifyStatus((int)resp.StatusCode);
                if (cf != null) return (null, cf, StatusReason(resp));
                using var s = await resp.Content.ReadAsStreamAsync(cts.Token);
                // One byte over 1 MiB, so an oversized body is caught by filling the buffer
                // completely.
                var buf = new byte[1024 * 1024 + 1];
                int n = 0, r;
                while (n < buf.Length && (r = await s.ReadAsync(buf.AsMemory(n), cts.Token)) > 0) n += r;
                if (n > 1024 * 1024) return (null, ProbeOutcome.Broken, "manifest too large");
                return (Encoding.UTF8.GetString(buf, 0, n), null, "");
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return (null, ProbeOutcome.Transient, "timeout"); }
        catch (Exception e) when (e is HttpRequestException or IOException)
        { return (null, ProbeOutcome.Transient, "network error: " + e.Message); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Result of the ranged probe. A null Fail means the source is usable, and Total is the full
    /// file size when the server reports it.
    /// </summary>
    private sealed class Head
    {
        public ProbeOutcome? Fail;
        public string Reason = "";
        public string Note = "";
        public string Fingerprint = "";
        public long? Total;
        public bool TooBig;
    }

    private sealed class Source
    {
        public string Url = "";
        public string Sha256 = "";
        public long Size;
        /// <summary>
        /// Filled in by ProbeAsync right after the probe, before anything reads it.
        /// </summary>
        public Head H = null!;
    }

    /// <summary>
    /// HEAD-style probe using GET with Range bytes=0-63; the 64 bytes are read for the HTML sniff and
    /// discarded. Serving an HTML body here is itself a finding.
    /// </summary>
    private async Task<Head> HeadAsync(string url, long size, CancellationToken ct)
    {
        var h = new Head();
        var gate = Gate(url);
        await gate.WaitAsync(ct);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(HeaderTimeout);
        try
        {
            var (resp, fail, why) = await SendRetryAsync(url, true, cts.Token);
            if (resp == null) { h.Fail = fail; h.Reason = why; return h; }
            using (resp)
            {
                int code = (int)resp.StatusCode;
                var bad = LinkProbeLogic.ClassifyStatus(code);
                // Error statuses are classified from the status code alone.
                if (bad != null) { h.Fail = bad; h.Reason = StatusReason(resp); return h; }

                var ch = resp.Content.Headers;
                // An HTML content type fails before any body byte is read.
                if (LinkProbeLogic.IsHtmlContentType(ch.ContentType?.MediaType))
                { h.Fail = ProbeOutcome.Broken; h.Reason = "HTML page"; h.Note = "content-type " + ch.ContentType!.MediaType; return h; }

                // A 206 carries the full size in Content-Range; for example, "bytes 0-63/12345"
                // gives 12345. A 200 means the range was ignored, and Content-Length is the full
                // size.
                h.Total = code == 206 ? ch.ContentRange?.Length : ch.ContentLength;

                // Even when the range was ignored, at most 64 bytes are read before the stream is
                // disposed.
                var buf = new byte[64];
                int n = 0;
                using (var s = await resp.Content.ReadAsStreamAsync(cts.Token))
                while (n < buf.Length)
                {
                    int r = await s.ReadAsync(buf.AsMemory(n), cts.Token);
                    if (r <= 0) break;
                    n += r;
                }
                if (LinkProbeLogic.LooksLikeHtml(buf, n))
                { h.Fail = ProbeOutcome.Broken; h.Reason = "HTML page"; return h; }
                if (LinkProbeLogic.SizeMismatch(size, h.Total))
                { h.Fail = ProbeOutcome.HashMismatch; h.Reason = "size mismatch"; h.Note = $"expected {size} got {h.Total}"; return h; }

                // Last-Modified is formatted in RFC 1123 form with the invariant culture, so the
                // fingerprint stays stable between runs.
                h.Fingerprint = LinkProbeLogic.Fingerprint(
                    resp.Headers.ETag?.Tag,
                    ch.LastModified?.ToString("R", CultureInfo.InvariantCulture),
                    h.Total);
                // Uses the size from the headers when known, otherwise the recorded size. For
                // example, with no Total and a recorded 3 GiB, the source counts as too big.
                h.TooBig = (h.Total ?? size) > MaxFileBytes;
                return h;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { h.Fail = ProbeOutcome.Transient; h.Reason = "timeout"; return h; }
        catch (Exception e) when (e is HttpRequestException or IOException)
        { h.Fail = ProbeOutcome.Transient; h.Reason = "network error"; h.Note = e.Message; return h; }
        finally { gate.Release(); }
    }

    /// <summary>Stream one URL and compare against the recorded size and sha256. Never writes to disk.</summary>
    private async Task<(ProbeOutcome? Outcome, string Reason, string Note)> HashAsync(string url, string sha256, long size, CancellationToken ct)
    {
        var gate = Gate(url);
        await gate.WaitAsync(ct);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(DownloadTimeout);
        try
        {
            var (resp, fail, why) = await SendRetryAsync(url, false, cts.Token);
            if (resp == null) return (fail, why!, "");
            using (resp)
            {
                var bad = LinkProbeLogic.ClassifyStatus((int)resp.StatusCode);
                if (bad != null) return (bad, StatusReason(resp), "");
                // Without a recorded size, the cap is MaxFileBytes, but never more than 2 GiB.
                long limit = size > 0 ? LinkProbeLogic.ByteLimit(size) : Math.Min(MaxFileBytes, 2L * 1024 * 1024 * 1024);

                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buf = new byte[81920];
                long total = 0;
                using (var s = await resp.Content.ReadAsStreamAsync(cts.Token))
                {
                    int r;
                    while ((r = await s.ReadAsync(buf.AsMemory(), cts.Token)) > 0)
                    {
                        total += r;
                        // Past the limit, a recorded size means a mismatch. Without one, a null
                        // outcome tells ProbeAsync to try the next mirror.
                        if (total > limit)
                            return size > 0 ? (ProbeOutcome.HashMismatch, "size mismatch", $"more than {size} bytes") : (null, "", "");
                        // Bytes are hashed only after the limit check, so an overrun chunk is
                        // never hashed.
                        sha.AppendData(buf, 0, r);
                    }
                }
                // A body shorter than the recorded size is caught here, after the stream ends.
                if (LinkProbeLogic.SizeMismatch(size, total))
                    return (ProbeOutcome.HashMismatch, "size mismatch", $"expected {size} got {total}");
                var got = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                if (sha256.Length == 64 && !string.Equals(got, sha256, StringComparison.OrdinalIgnoreCase))
                    return (ProbeOutcome.HashMismatch, "sha256 mismatch", "expected " + sha256 + " got " + got);
                // A complete download with no 64-character hash to compare still counts as Broken.
                if (sha256.Length != 64) return (ProbeOutcome.Broken, "no sha256 to compare", "");
                return (ProbeOutcome.Ok, "", "");
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return (ProbeOutcome.Transient, "timeout", ""); }
        catch (Exception e) when (e is HttpRequestException or IOException)
        { return (ProbeOutcome.Transient, "network error", e.Message); }
        finally { gate.Release(); }
    }
}
