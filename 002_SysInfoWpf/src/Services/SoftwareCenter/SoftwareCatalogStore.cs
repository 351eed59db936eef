using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.SoftwareCenter
{
    /// <summary>
    /// Signed catalog cache + monotonic revision floor + three-state offline
    /// load. Everything except Load() is pure file I/O and fully testable.
    /// </summary>
    public sealed class CatalogLoadResult
    {
        /// <summary>Best verifiable catalog. NEVER partially verified.</summary>
        public CatalogTrustResult Trust;
        public bool FromCache;
        public string OnlineError = "";
        public CatalogTrustError OnlineTrustError;
        public FreshnessState Freshness;
        public bool Committed;
        public string FreshnessDetail = "";
        public List<FreshnessBlock> Blocked = new List<FreshnessBlock>();
    }

    /// <summary>
    /// Owns three files: the envelope cache at the given path, the revision floor beside the cache
    /// folder, and the freshness copy at path + ".freshness".
    /// </summary>
    public sealed class SoftwareCatalogStore
    {
        private readonly string _path;
        private readonly string _floorPath;

        public SoftwareCatalogStore(string path) : this(path, DefaultFloorPath(path)) { }

        public SoftwareCatalogStore(string path, string floorPath) { _path = path; _floorPath = floorPath; }

        /// <summary>TÁCH THƯ MỤC KHỎI SÀN: sàn là "rev mới nhất đã thấy", không còn
        /// ghi trong cache — xoá cache không mở lại đường hạ sàn. Sàn nằm cạnh
        /// thư mục cache, tên cố định.</summary>
        private static string DefaultFloorPath(string path)
        {
            // Example: a cache at <dir>\cache\catalog.sig puts the floor at
            // <dir>\cache-catalog.sig.floor. When the cache folder is a root, the floor falls back
            // to the cache folder itself.
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            var floor = Path.Combine(Path.GetDirectoryName(dir) ?? dir,
                                     Path.GetFileName(dir) + "-" + Path.GetFileName(path) + ".floor");
            return floor;
        }

        public long ReadFloor()
        {
            try
            {
                // A missing, unreadable, non-numeric, zero or negative value all read as 0,
                // meaning no floor.
                if (!File.Exists(_floorPath)) return 0;
                return long.TryParse(File.ReadAllText(_floorPath, Encoding.ASCII).Trim(), out var v) && v > 0 ? v : 0;
            }
            catch (IOException) { return 0; }
            catch (UnauthorizedAccessException) { return 0; }
        }

        private void RaiseFloor(long revision)
        {
            // The floor only ever rises. Writing through a temp file plus Move means a reader sees
            // either the old value or the new one, never a partial write. A failed write leaves
            // the old floor in place.
            if (revision <= ReadFloor()) return;
            var tmp = _floorPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_floorPath));
                File.WriteAllText(tmp, revision.ToString(CultureInfo.InvariantCulture), Encoding.ASCII);
                File.Move(tmp, _floorPath, overwrite: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally
            {
                // Removes the temp file when the write or the Move failed. After a successful Move
                // it no longer exists.
                try { File.Delete(tmp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        public string ReadCached()
        {
            // An empty string stands for "no cache". Load treats length 0 as absent.
            try { return File.Exists(_path) ? File.ReadAllText(_path, Encoding.ASCII) : ""; }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        /// <summary>
        /// Unlike RaiseFloor, I/O errors propagate from here. The one caller in Load catches them.
        /// </summary>
        public void Save(string envelope)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, envelope, Encoding.ASCII);
                File.Move(tmp, _path, overwrite: true);
            }
            finally { File.Delete(tmp); }
        }

        /// <summary>Durable floor, raised before use and never on failure.
        /// Null disables durability.</summary>
        public DurableCatalogFloor Durable { get; set; }

        /// <summary>Anti-freeze: minimum issued_at accepted for a fetched catalog.</summary>
        public long MinIssuedAt { get; set; }

        private string FreshnessPath { get => _path + ".freshness"; }

        public CatalogLoadResult Load(string fetched, string fetchError, LicenseKeyRing ring, long nowUnix)
        {
            return Load(fetched, fetchError, ring, nowUnix, null);
        }

        /// <summary>
        /// Verify EVERY candidate before making protection decisions.
        /// A revision is never raised from an unverified payload.
        /// </summary>
        public CatalogLoadResult Load(string fetched, string fetchError, LicenseKeyRing ring, long nowUnix, string fetchedFreshness)
        {
            var durable = Durable?.Read();
            var cached = ReadCached();
            // Verified with minRevision 0 because the cache is compared to the floor separately
            // below, where a rollback gets its own detail.
            var cacheTrust = cached.Length > 0 ? SoftwareCatalogTrust.Verify(cached, ring, nowUnix, 0) : null;
            long cachedRevision = cacheTrust?.Catalog?.Revision ?? 0;
            // An EXPIRED cached catalog must still anchor the floor
            // — it is exactly the one on disk during the machine-off outage. Every
            // other trust error stays at 0 ("never trust a field you don't have").
            // The revision still does NOT ride in on cacheTrust.Catalog itself,
            // which only exists when fully verified; it comes from SoftwareCatalogTrust.
            // CachedRevision's shared core, so this cannot drift from Verify.
            if (cacheTrust != null && cacheTrust.Error == CatalogTrustError.Expired)
                cachedRevision = SoftwareCatalogTrust.CachedRevision(cached, ring, nowUnix);
            // The floor is the higher of the local file and the durable store, so deleting either
            // one alone cannot lower it.
            long floor = Math.Max(ReadFloor(), durable?.Revision ?? 0);
            long floorIssued = durable?.CatalogIssuedAt ?? 0;
            // A cache below the floor, or issued before the durable issued_at, is demoted to
            // Rollback. The demoted result carries no Catalog.
            if (cacheTrust != null && cacheTrust.Ok &&
                (cacheTrust.Catalog.Revision < floor || cacheTrust.Catalog.IssuedAt < floorIssued))
                cacheTrust = new CatalogTrustResult
                {
                    Error = CatalogTrustError.Rollback,
                    Detail = $"cached revision {cacheTrust.Catalog.Revision} < {floor}",
                };
            // This also covers an expired cache's revision, so the file floor keeps pace even when
            // the cached copy is no longer usable.
            if (cachedRevision > floor) RaiseFloor(cachedRevision);
            // The fetched copy must reach at least this revision. Example: cache 12, floor 15
            // gives a minimum of 15.
            cachedRevision = Math.Max(cachedRevision, floor);
            // Only a fully verified cache can raise the durable floor.
            if (cacheTrust != null && cacheTrust.Ok)
                Durable?.Raise(new CatalogFloor
                {
                    Revision = cacheTrust.Catalog.Revision,
                    CatalogIssuedAt = cacheTrust.Catalog.IssuedAt,
                });

            var res = new CatalogLoadResult();
            CatalogTrustResult onlineRejected = null; // signed-but-unacceptable network copy
            FreshnessEval onlineEval = null;
            if (fetched != null)
            {
                var t = SoftwareCatalogTrust.Verify(fetched, ring, nowUnix, cachedRevision);
                // Anti-freeze uses whichever is later: the durable catalog issued_at or the
                // configured MinIssuedAt.
                long minIssued = Math.Max(floorIssued, MinIssuedAt);
                if (t.Ok && t.Catalog.IssuedAt < minIssued)
                    t = new CatalogTrustResult
                    {
                        Error = CatalogTrustError.Rollback,
                        Detail = $"issued_at {t.Catalog.IssuedAt} < {minIssued}",
                    };
                if (t.Ok)
                {
                    // Signature passed; freshness is a SEPARATE judgement and
                    // NEVER substitutes for it. Raise the floor only on accept.
                    var fe = EvalFreshness(t, fetchedFreshness, ring, nowUnix, durable);
                    // The floor is raised and the cache saved only when freshness is Ok or NoDoc.
                    // A good signature with expired or unverified freshness commits nothing.
                    if (fe.State == FreshnessState.Ok || fe.State == FreshnessState.NoDoc)
                    {
                        // The floor is written before the cache. If a crash falls between the two,
                        // the next Load demotes the older cache to Rollback instead of reusing it.
                        RaiseFloor(t.Catalog.Revision);
                        Durable?.Raise(new CatalogFloor {
                            Revision = t.Catalog.Revision,
                            CatalogIssuedAt = t.Catalog.IssuedAt,
                        });
                        // A failed save is swallowed. The accepted catalog is still returned for
                        // this run.
                        try { Save(fetched.Trim()); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        res.Trust = t;
                        res.Committed = true;
                        FinishFreshness(res, fe, commit: true);
                        return res;
                    }
                    // Kept only as a last resort. A usable cache below takes precedence over this
                    // copy.
                    onlineRejected = t; onlineEval = fe;
                    res.OnlineError = "freshness " + fe.State + ": " + fe.Detail;
                }
                else
                {
                    res.OnlineTrustError = t.Error;
                    res.OnlineError = t.Error + ": " + t.Detail;
                }
            }
            else
            {
                res.OnlineError = fetchError ?? "";
            }

            if (cacheTrust != null && cacheTrust.Ok)
            {
                res.Trust = cacheTrust;
                res.FromCache = true;
                // Fail closed when FRESH freshness data (signed doc or embedded
                // piggyback) proved installs withdrawn: the best cached copy
                // stays USABLE, but nothing new may be installed from it.
                FinishFreshness(res, EvalFreshness(cacheTrust, fetchedFreshness, ring, nowUnix, durable),
                                commit: true);
                return res;
            }
            // Trust.Ok is true here, but Committed stays false and no floor was raised.
            // FinishFreshness freezes installs because the state is neither Ok nor NoDoc.
            if (onlineRejected != null)                      // signature fine but not usable
            {
                res.Trust = onlineRejected;
                FinishFreshness(res, onlineEval, commit: false);
                return res;
            }
            // With no fetch, an unusable cache result (rollback, expired, bad signature) is
            // returned as is. With no fetch and no cache, the error is BadEnvelope carrying
            // fetchError as its detail.
            res.Trust = fetched == null && cacheTrust != null ? cacheTrust : new CatalogTrustResult
            {
                Error = fetched == null ? CatalogTrustError.BadEnvelope : res.OnlineTrustError,
                Detail = res.OnlineError,
            };
            // Can be true even though Trust is not Ok.
            res.FromCache = fetched == null && cacheTrust != null;
            return res;
        }

        /// <summary>
        /// Authenticate the optional separate-origin freshness document. The
        /// offline/AIR-GAPPED case returns NoDoc when neither a trusted document
        /// nor any earlier evidence of one exists — first run must not be
        /// bricked by the feature meant to protect it.
        ///
        /// A failed freshness check is a DOWNGRADE, same doctrine as a catalog
        /// outage: the signed catalog stays cached and usable, and
        /// ONLY new installs are held back.
        /// </summary>
        private FreshnessEval EvalFreshness(CatalogTrustResult trust, string fetchedFreshness,
            LicenseKeyRing ring, long nowUnix, CatalogFloor durable)
        {
            var c = trust.Catalog;
            // With no durable record, the floor starts at revision 0 with no freshness ever seen.
            var d = durable ?? new CatalogFloor();
            var ev = new FreshnessEval();
            var candidates = new List<(string Env, bool Fetched)>();
            // The network copy is listed first. When both copies verify and match, it becomes Best
            // and is the one written to disk.
            if (!string.IsNullOrWhiteSpace(fetchedFreshness))
                candidates.Add((fetchedFreshness.Trim(), true));
            var disk = ReadText(FreshnessPath);
            if (disk.Length > 0) candidates.Add((disk, false));
            bool seen = false;
            var issues = new List<string>();
            // Always evaluate BOTH copies: choosing the freshest-looking one first
            // let an attacker replace the fetched document with a signed-but-expired
            // one and throw away the genuine fresh copy sitting on disk.
            foreach (var (env, fromNetwork) in candidates)
            {
                // Each candidate must cover at least the higher of the durable and current
                // revisions, and must not be older than the last accepted freshness issued_at.
                var r = CatalogFreshness.Verify(env, ring, nowUnix,
                    Math.Max(d.Revision, c.Revision), d.FreshnessIssuedAt);
                if (!r.Ok)
                {
                    issues.Add(r.Error + ": " + r.Detail);
                    continue;
                }
                seen = true;
                // Blocks from every verified document are merged, including one that fails the
                // catalog match below or comes after Best, so a block stays in force. Duplicates
                // are not removed.
                ev.Blocked.AddRange(r.Doc.Blocked);
                if (ev.Best == null)
                {
                    // Best must bind to this exact catalog: the same revision and the same payload
                    // hash.
                    if (r.Doc.CatalogRevision != c.Revision ||
                        !string.Equals(r.Doc.CatalogSha256, trust.PayloadSha256, StringComparison.Ordinal))
                    {
                        issues.Add($"freshness does not match catalog (revision {r.Doc.CatalogRevision} vs {c.Revision} / sha256)");
                        continue;
                    }
                    ev.Best = r.Doc;
                    // Only a network copy is ever written back. The disk copy is already stored.
                    if (fromNetwork) ev.BestFetchedEnv = env;   // the copy that actually verified
                }
            }
            ev.Detail = string.Join("; ", issues);
            // Never-seen must ALSO hold after the floor was committed by an earlier
            // accepted fetch: otherwise deleting the on-disk doc restores install
            // eligibility against the floor's own rule.
            bool everSeen = c.RequiresFreshness || d.FreshnessSeen || seen;

            if (ev.Best != null)
            {
                // Reaching ExpiresAt exactly already counts as Expired.
                ev.State = nowUnix >= ev.Best.ExpiresAt ? FreshnessState.Expired : FreshnessState.Ok;
            }
            else
            {
                // NoDoc means nothing ever required or showed a document. MissingAfterObserved
                // means there is no candidate at all. FreshnessUnverified means candidates existed
                // but none both verified and matched.
                ev.State = !everSeen ? FreshnessState.NoDoc
                         : candidates.Count == 0 ? FreshnessState.MissingAfterObserved
                         : FreshnessState.FreshnessUnverified;
            }
            return ev;
        }

        private void FinishFreshness(CatalogLoadResult res, FreshnessEval ev, bool commit)
        {
            // res.Trust must carry a Catalog. Both callers pass only results whose Ok is true.
            var c = res.Trust.Catalog;
            res.Freshness = ev.State;
            res.FreshnessDetail = ev.Detail;

            // Persists only on commit. A rejected fetched copy never updates the disk or the
            // durable freshness record, even if it has a Best.
            if (commit && ev.Best != null)
            {
                if (ev.BestFetchedEnv != null) WriteText(FreshnessPath, ev.BestFetchedEnv);
                // Recording the freshness issued_at refuses older documents later. FreshnessSeen
                // keeps the requirement in force even if the on-disk copy is deleted.
                Durable?.Raise(new CatalogFloor
                {
                    Revision = c.Revision,
                    FreshnessIssuedAt = ev.Best.IssuedAt,
                    FreshnessSeen = true,
                });
            }
            if (ev.Blocked.Count > 0)
            {
                res.Blocked = ev.Blocked;
                // Blocks apply in every state, Ok included.
                CatalogFreshness.ApplyBlocked(c, ev.Blocked);
            }
            // The catalog stays in res.Trust and browsable. Only new installs are stopped.
            if (res.Freshness != FreshnessState.Ok && res.Freshness != FreshnessState.NoDoc)
            {
                CatalogFreshness.FreezeInstalls(c);
                Diag.Log("SoftwareCenter", "Warn",
                    "danh muc: freshness " + res.Freshness + " => dung cai moi. " + res.FreshnessDetail);
            }
        }

        private static string ReadText(string path)
        {
            // Trimmed, unlike ReadCached, so the result can be compared as a candidate directly.
            try { return File.Exists(path) ? File.ReadAllText(path, Encoding.ASCII).Trim() : ""; }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        /// <summary>
        /// Best effort: on failure the previous file is kept and no error surfaces.
        /// </summary>
        private static void WriteText(string path, string text)
        {
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(tmp, text, Encoding.ASCII);
                File.Move(tmp, path, overwrite: true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally
            {
                try { File.Delete(tmp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Outcome of one freshness pass. Best is set only when a document both verified and
        /// matched the catalog.
        /// </summary>
        private sealed class FreshnessEval
        {
            public FreshnessState State;
            public FreshnessDoc Best;
            public string BestFetchedEnv;
            public string Detail = "";
            public List<FreshnessBlock> Blocked = new List<FreshnessBlock>();
        }

    }
}
