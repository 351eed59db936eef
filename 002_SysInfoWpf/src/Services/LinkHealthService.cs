/*
 * Decides which catalog apps to hide by checking a signed availability document against the
 * cached, signature-verified catalog. RefreshAsync downloads the document in the background, at
 * most one download at a time, and honours a stored ETag and a cooldown kept in a meta file. The
 * downloaded text goes into the shared _fetched field. HiddenApps and IsHidden call Active, which
 * builds a context for the catalog revision, lets AvailabilityList.Pick choose between the fetched
 * and cached text, and only then writes the cache and the highest sequence seen. Shared fields are
 * read and written under Gate, and files are written via a temporary file that is then moved into
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Health;

namespace SysInfoWpf.Services

{

    /// <summary>
    /// An ung dung bao tri/ngung theo availability.json da ky
    /// (kenh rieng, khoa cong khai rieng).
    /// </summary>
    internal static class LinkHealthService
    {
        /// <summary>Endpoint cua availability.json.</summary>
        public const string Url = "https://updates.example/evvovo/api/v1/software/availability.php";

        /// <summary>
        /// One client serves every request, and its 4 second timeout and 512 KiB buffer cap bound
        /// each download.
        /// </summary>
        private static readonly HttpClient Http = MakeHttp();
        private static readonly object Gate = new object();
        /// <summary>
        /// Latest downloaded text, set by Keep or by a HiddenApps caller, and offered to Pick
        /// alongside the cached copy.
        /// </summary>
        private static string? _fetched;
        /// <summary>
        /// Error and detail of the last logged rejection, so repeats are not logged again.
        /// </summary>
        private static string _lastLogged = "";
        /// <summary>
        /// Task of the running download, non-null only while it runs.
        /// </summary>
        private static Task<string?>? _inflight;
        /// <summary>
        /// Context memo, reused only while the requested revision matches Rev.
        /// </summary>
        private static (long Rev, AvailabilityContext? Ctx) _ctx;

        /// <summary>
        /// Cache holds the last text Pick accepted, Seq the highest accepted sequence, Last the raw
        /// downloaded body before verification, and Meta the fetch state.
        /// </summary>
        private static string CachePath => System.IO.Path.Combine(AppPaths.Local, "availability.json");
        private static string SeqPath => System.IO.Path.Combine(AppPaths.Local, "availability.seq");
        private static string LastPath => System.IO.Path.Combine(AppPaths.Local, "availability.last");
        private static string MetaPath => LastPath + ".meta";

        /// <summary>Bat/tat toan bo kenh: khong co khoa cong khai thi bo qua han.</summary>
        private static bool On => AvailabilityKeys.PublicKeyPems.Length > 0;

        private static HttpClient MakeHttp()
        {
            var http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                         | System.Net.DecompressionMethods.Deflate,
            })
            {
                Timeout = TimeSpan.FromSeconds(4),
                MaxResponseContentBufferSize = 512 * 1024,
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("EVVOVO-SoftwareCenter/1");
            return http;
        }

        /// <summary>Tai availability.json o nen; chi mot lan tai cung luc.</summary>
        public static Task<string?> RefreshAsync()
        {
            // With the channel off or no URL, callers get a completed null task and no network
            // request is made.
            if (!On || Url.Length == 0)
                return Task.FromResult<string?>(null);
            lock (Gate)
            {
                // Under Gate, concurrent callers share the same task, and the finally clears it so
                // the next call starts a fresh download.
                return _inflight ??= Task.Run(async () =>
                {
                    try { return await RefreshCoreAsync().ConfigureAwait(false); }
                    finally { lock (Gate) _inflight = null; }
                });
            }
        }

        /// <summary>
        /// Tra ve cac ung dung bi an theo ban availability dang hieu luc.
        /// Co noi dung vua tai thi dung no, khong thi dung cache.
        /// </summary>
        public static HashSet<CatalogApp> HiddenApps(IReadOnlyCollection<CatalogApp>? apps, string? fetched = null)
        {
            // A non-null fetched text replaces the shared one before the active document is
            // chosen.
            if (fetched != null) lock (Gate) _fetched = fetched;
            // The revision comes from the first app, and a null or empty list gives 0, which
            // Active turns into null.
            var a = Active(apps?.FirstOrDefault()?.Revision ?? 0L);
            return new HashSet<CatalogApp>(AvailabilityList.Hidden(apps, a, KeyOf));
        }

        /// <summary>Ung dung co bi an khong, kem ly do.</summary>
        public static bool IsHidden(CatalogApp app, out string reason)
        {
            reason = "";
            // A null app is never hidden and its reason stays empty.
            if (app == null) return false;
            var doc = Active(app.Revision);
            var hit = AvailabilityList.Find(doc, KeyOf(app));
            if (hit == null) return false;
            reason = hit.Reason;
            return true;
        }

        /// <summary>Khoa danh tinh cua ung dung de doi chieu voi danh sach.</summary>
        private static (string Id, string Slug, string Version, string Sha) KeyOf(CatalogApp a)
        {
            // Version data comes from DirectVersion with Detection as fallback, and missing parts
            // become empty strings so the key never holds null.
            var v = a.DirectVersion ?? a.Detection;
            return (a.Id ?? "", a.DirectPackage?.Slug ?? "", a.ApprovedVersion ?? "", v?.Sha256 ?? "");
        }

        /// <summary>Chon ban dang hieu luc; null = khong co gi hop le.</summary>
        private static AvailabilityDoc? Active(long rev)
        {
            // Returns null when the channel is off or the revision is zero or negative.
            if (!On || rev <= 0) return null;
            lock (Gate)
            {
                // Null when the cached catalog is untrusted or has another revision.
                var ctx = Context(rev);
                if (ctx == null) return null;

                long now = ApiSigner.UnixNow();
                // Stored sequence, or 0 when it is missing or invalid, handed to Pick with both
                // candidate texts.
                long seq = ReadSeq();
                string cached = ReadText(CachePath);
                var (picked, fromFetch, rejected) =
                    AvailabilityList.Pick(_fetched, cached, AvailabilityKeys.PublicKeyPems, ctx, now, seq);
                // A rejection is reported even when another candidate was picked.
                if (rejected != null) Report(rejected);
                if (picked == null) return null;

                // The stored sequence only moves forward: with 7 stored, a picked sequence of 9
                // writes 9, while a picked 7 writes nothing.
                if (picked.Doc.Sequence > seq)
                    WriteText(SeqPath, picked.Doc.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // A fetched pick always has non-null _fetched, and the cache is rewritten only
                // when the trimmed text differs, since ReadText also trims.
                if (fromFetch && _fetched!.Trim() != cached)
                    WriteText(CachePath, _fetched.Trim());    // chi ghi sau khi da tin
                return picked.Doc;
            }
        }

        /// <summary>Ghi log moi ly do tu choi mot lan; admin tat thi muc Info.</summary>
        private static void Report(AvailabilityResult r)
        {
            // The same error and detail twice in a row logs once, but after a different pair the
            // first logs again.
            var key = r.Error + "|" + r.Detail;
            if (key == _lastLogged) return;
            _lastLogged = key;
            // An admin-disabled channel logs at Info, and every other rejection logs at Warn.
            Diag.Log("Availability", r.Error == AvailabilityError.AdminDisabled ? "Info" : "Warn",
                $"availability.json bi tu choi: {r.Error} {r.Detail} - hien moi goi", null);
        }

        /// <summary>Boi canh tu catalog da xac nhan chu ky, nho theo revision.</summary>
        private static AvailabilityContext? Context(long rev)
        {
            if (_ctx.Ctx != null && _ctx.Rev == rev) return _ctx.Ctx;
            var load = SoftwareCenterService.LoadCachedCatalog();
            // The catalog counts only when its trust check is Ok.
            var cat = load.Trust?.Ok == true ? load.Trust!.Catalog : null;
            // A mismatch is not memoised, so the next call reloads the catalog.
            if (cat == null || cat.Revision != rev) return null;
            var ctx = new AvailabilityContext
            {
                CatalogRevision = cat.Revision,
                CatalogSha256 = load.Trust!.PayloadSha256,
                PackageCount = cat.Packages.Count,
                Disabled = cat.AvailabilityDisabled,
                RevokedKids = cat.AvailabilityRevokedKids,
            };
            _ctx = (rev, ctx);
            return ctx;
        }

        /// <summary>
        /// A missing, unparsable, zero or negative value gives 0.
        /// </summary>
        private static long ReadSeq() => long.TryParse(ReadText(SeqPath), out var s) && s > 0 ? s : 0;

        private static string ReadText(string path)
        {
            // A missing file, an IO error or denied access all read as an empty string, and text
            // is trimmed.
            try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8).Trim() : ""; }
            catch (System.IO.IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        private static void WriteText(string path, string text)
        {
            // A unique temporary name keeps concurrent writers from colliding.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                System.IO.File.WriteAllText(tmp, text, System.Text.Encoding.UTF8);
                // Moving with overwrite replaces the target in one step, so readers see either the
                // old content or the new.
                System.IO.File.Move(tmp, path, overwrite: true);
            }
            catch (System.IO.IOException ex) { Diag.Silent("Availability.Write", ex); }
            catch (UnauthorizedAccessException ex) { Diag.Silent("Availability.Write", ex); }
            finally
            {
                // After a successful move the temporary file no longer exists, so this only cleans
                // up after a failure.
                try { System.IO.File.Delete(tmp); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// GET co ETag + Retry-After; chua den han thi dung ban da tai truoc do.
        /// </summary>
        private static async Task<string?> RefreshCoreAsync()
        {
            try
            {
                // Meta yields the last ETag, the last attempt time, the previous cooldown and the
                // failure count.
                var (lastTag, lastAt, prevCd, fail0) =
                    SysInfoWpf.Services.SoftwareCenter.Health.AvailabilityFetchPolicy.ParseMeta(ReadText(MetaPath));
                string last = ReadText(LastPath);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Before the cooldown ends, the last body is reused with no request, and Keep
                // returns null if that body is empty.
                if (!SysInfoWpf.Services.SoftwareCenter.Health.AvailabilityFetchPolicy.Due(now, lastAt, prevCd))
                {
                    return Keep(last);
                }
                using var req = new HttpRequestMessage(HttpMethod.Get, Url);
                // If-None-Match is sent only when a previous body exists, so a 304 always has text
                // to reuse.
                if (last.Length > 0 && System.Net.Http.Headers.EntityTagHeaderValue.TryParse(lastTag, out var t))
                    req.Headers.IfNoneMatch.Add(t);
                int code = 0; int cd = 0; string? body = null; string tag = lastTag;
                try
                {
                    using var resp = await Http.SendAsync(req).ConfigureAwait(false);
                    code = (int)resp.StatusCode;
                    // Retry-After as a delta or a date becomes seconds clamped to 0..3600: a date
                    // 90 s ahead gives 90, a past date 0, two hours 3600.
                    cd = (int)Math.Clamp(resp.Headers.RetryAfter?.Delta?.TotalSeconds
                                            ?? (resp.Headers.RetryAfter?.Date is { } ra
                                                ? (ra - DateTimeOffset.UtcNow).TotalSeconds
                                                : 0), 0, 3600);
                    if (code == 200)
                    {
                        body = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
                        // An empty or oversized body counts as a failure because code is reset to
                        // 0.
                        if (body.Length == 0 || body.Length > 512 * 1024) { body = null; code = 0; }
                        else tag = resp.Headers.ETag?.ToString() ?? "";
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException)
                { Diag.Silent("Availability.Refresh", ex); }

                // Only a 200 with a body, or a 304 with a stored body, counts as success, and any
                // other status or caught exception is a failure.
                bool has = code == 200 || (code == 304 && last.Length > 0);
                // Failures accumulate, so fail0 = 2 plus a timeout gives 3 for WaitSec, and a
                // success resets the count to 0.
                int fail = has ? 0 : fail0 + 1;
                // The body is stored unverified, since the signature is checked later in Active.
                if (body != null && body != last)
                    WriteText(LastPath, body);
                // Meta (ETag, moc, cooldown, so lan loi) ghi ca khi loi.
                WriteText(MetaPath, SysInfoWpf.Services.SoftwareCenter.Health.AvailabilityFetchPolicy.FormatMeta(
                    tag, now, SysInfoWpf.Services.SoftwareCenter.Health.AvailabilityFetchPolicy.WaitSec(fail, cd,
                        // jitter 0..60
                        System.Random.Shared.Next(0, 61)), fail));

                // On a 304 body is null, so the stored last body is returned.
                return has ? Keep(body ?? last) : null;
            }
            catch (Exception ex)
            {
                // Any other exception ends the refresh with null.
                Diag.Silent("Availability.Refresh", ex);
                return null;
            }
        }

        private static string? Keep(string? text)
        {
            // Empty text is not stored, so any earlier fetched text stays in place.
            if (string.IsNullOrEmpty(text)) return null;
            lock (Gate) _fetched = text;
            return text;
        }
    }
}
