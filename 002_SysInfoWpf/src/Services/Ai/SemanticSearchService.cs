/*
 * Provides opt-in semantic search over named lists. Each registered source supplies a revision and
 * its items, which are embedded into a per-source vector index that is saved to disk, and queries
 * are scored against that index on background tasks. Query calls return a cached result or null;
 * when null they start the work and later post the caller's callback to the UI dispatcher. One
 * semaphore serializes all model use: loading, disposal, index builds and queries. A lock guards
 * the source table and each source's queue, cache and waiter state. TurnOnAsync downloads and
 * indexes, TurnOff and RemoveAsync release the model, and an idle timer frees it after a quiet
 * period.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SysInfoWpf.Services.AiSearch;

namespace SysInfoWpf.Services.Ai;

/// <summary>
/// AI search for EVVOVO. Off by default. Keeps its own per-source index and serves
/// every registered list from the same local model.
/// </summary>
public sealed class SemanticSearchService
{
    /// <summary>
    /// The single shared instance; the constructor is private.
    /// </summary>
    public static SemanticSearchService Instance { get; } = new();
    /// <summary>
    /// The idle timer ticks every 15 seconds, so the model is actually freed somewhere between 45
    /// and about 60 seconds after its last use.
    /// </summary>
    public static readonly TimeSpan IdleUnload = TimeSpan.FromSeconds(45);
    const string PrefKey = "ai.search_enabled";

    /// <summary>
    /// Set once by Initialize and also serves as its already-initialized flag.
    /// </summary>
    Dispatcher? _ui;
    /// <summary>
    /// The loaded model, or null. Apart from the null check in UnloadIfIdle, it is read and written
    /// in this file only while _work is held.
    /// </summary>
    BgeM3Embedder? _emb;
    DispatcherTimer? _idle;
    /// <summary>
    /// Count of BuildAsync calls currently holding the work permit, changed with Interlocked.
    /// </summary>
    int _building;
    /// <summary>
    /// True only during TurnOnAsync's first indexing pass, so that IsReady stays false while that
    /// pass runs.
    /// </summary>
    bool _initialBuild;

    /// <summary>One searchable list. Load must be cheap and safe off the UI thread.</summary>
    sealed class Source
    {
        /// <summary>
        /// Generation is bumped by each Register; IndexGeneration records which generation Index
        /// was built from, so a mismatch marks the index stale.
        /// </summary>
        public string Id = "";
        public Func<(string Revision, IReadOnlyList<SemanticItem> Items)>? Load;
        public long Generation;
        public SemanticIndex? Index;
        public long IndexGeneration = -1;
        /// <summary>
        /// Queued means a build task from Result is already scheduled, so later queries do not
        /// start another.
        /// </summary>
        public bool Queued;
        /// <summary>
        /// Pending holds the one query currently being scored, and PendingReady holds the callback
        /// of the latest caller asking for it.
        /// </summary>
        public string? Pending;
        public Action? PendingReady;
        public readonly List<Action> Waiters = [];
        /// <summary>
        /// Results keyed by the trimmed query; CacheOrder records insertion order for eviction.
        /// </summary>
        public readonly Dictionary<string, AiResult> Cache = new(StringComparer.Ordinal);
        public readonly Queue<string> CacheOrder = new();
    }
    /// <summary>
    /// Static parse cache for the catalog file, keyed by its last write time and guarded by
    /// CatGate.
    /// </summary>
    static SoftwareCenter.SoftwareCatalog? _cat;
    static DateTime _catStamp;
    static readonly object CatGate = new();
    /// <summary>
    /// Guards _sources and the mutable fields of every Source.
    /// </summary>
    readonly object _gate = new();
    readonly Dictionary<string, Source> _sources = new(StringComparer.Ordinal);
    /// <summary>
    /// One permit, so model loading, disposal, builds and queries never overlap.
    /// </summary>
    readonly SemaphoreSlim _work = new(1, 1);
    DateTime _lastUse = DateTime.UtcNow;
    /// <summary>
    /// Replaced by each TurnOnAsync; Cancel signals whichever token source is current.
    /// </summary>
    CancellationTokenSource _cts = new();

    public AiSearchState State { get; private set; } = AiSearchState.Off;
    public double Progress { get; private set; } = -1;
    public string Error { get; private set; } = "";
    public event Action? Changed;

    public bool Enabled
    {
        // Stored in user preferences; a read failure reads as off, and a write failure is logged
        // and ignored.
        get { try { return SysInfoWpf.Services.Prefs.UserPrefs.Current.Get(PrefKey, false); } catch (Exception) { return false; } }
        private set { try { SysInfoWpf.Services.Prefs.UserPrefs.Current.Set(PrefKey, value); } catch (Exception ex) { Diag.Silent("AiSearch.pref", ex); } }
    }
    /// <summary>True when ready, and during later rebuilds, which keep serving the
    /// previous index while they run.</summary>
    public bool IsReady => State == AiSearchState.Ready || (State == AiSearchState.Indexing && _building > 0 && !_initialBuild);
    public bool Busy => State is AiSearchState.Downloading or AiSearchState.Indexing;

    SemanticSearchService() { }

    /// <summary>
    /// Picks the English text when the UI language is English, otherwise the Vietnamese text.
    /// </summary>
    static string L(string vi, string en) { return LanguageManager.IsEnglish ? en : vi; }

    /// <summary>
    /// Registers the default sources, starts the idle timer, finishes a pending
    /// removal, restores the saved state and applies the installer's choice.
    /// </summary>
    public void Initialize()
    {
        // Later calls return at once, which lets TurnOnAsync call this every time.
        if (_ui != null) return;
        _ui = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        // The feature list uses the assembly version as its revision.
        Register("app.features", () => (VersionTag(), SysInfoWpf.Services.AiSearch.AiFeatureCatalog.All()));
        Register("hub.catalog", LoadCachedCatalog);
        Register("hub.browserext", LoadCachedExtensions);
        _idle = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromSeconds(15) };
        _idle.Tick += (_, _) => UnloadIfIdle();
        _idle.Start();
        // The marker is left by RemoveAsync when a file could not be deleted; the removal is
        // finished only if the user has not re-enabled search. The marker sits inside the root, so
        // this delete removes it too.
        if (!Enabled && File.Exists(RemoveMarker))
        {
            try { Directory.Delete(AiModelManifest.Root, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diag.Silent("AiSearch.cleanup", ex); }
        }
        if (Enabled)
        {
            // A saved "enabled" with missing model files is cleared rather than reported as ready.
            if (AiModelManifest.Installed()) SetState(AiSearchState.Ready);
            else Enabled = false;
        }
        ApplyInstallerSeed();
    }

    static string SeedDoneMarker => Path.Combine(AppPaths.Local, "ai_seed.done");

    /// <summary>True when the installer's seed text asks for AI search.</summary>
    internal static bool SeedWantsAi(string? text) =>
        AppSettings.ParseConsentSeed(text) == "1";

    /// <summary>
    /// Runs the turn-on once for an installer request, skipped when search is already on or an
    /// earlier attempt left the done marker.
    /// </summary>
    void ApplyInstallerSeed()
    {
        try
        {
            if (Enabled || File.Exists(SeedDoneMarker)) return;
            string seed = Path.Combine(AppContext.BaseDirectory, "ai.seed");
            if (!File.Exists(seed) || !SeedWantsAi(File.ReadAllText(seed))) return;
        }
        catch (Exception ex) { Diag.Silent("AiSearch.seed", ex); return; }
        // Start ten seconds after startup rather than while the program is still loading.
        var seedTimer = new DispatcherTimer(DispatcherPriority.Background, _ui!) { Interval = TimeSpan.FromSeconds(10) };
        // One-shot: the timer is stopped on its first tick.
        seedTimer.Tick += async (_, _) =>
        {
            seedTimer.Stop();
            // The user may have turned search on, or started doing so, during the delay.
            if (Enabled || Busy) return;
            // No owner and preConfirmed true, so no dialog or progress window is shown.
            bool ok = await TurnOnAsync(null, true);
            // A cancel returns false with State Off, so it is recorded as done. An Error state
            // writes no marker, and the next start tries again.
            if (ok || State != AiSearchState.Error)
            {
                // An error is the one case worth retrying; a user cancel or success is not.
                try { Directory.CreateDirectory(AppPaths.Local); File.WriteAllText(SeedDoneMarker, ok ? "1" : "cancel"); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diag.Silent("AiSearch.seedDone", ex); }
            }
        };
        seedTimer.Start();
    }
    static string RemoveMarker => Path.Combine(AiModelManifest.Root, "remove.pending");

    static string VersionTag() => typeof(SemanticSearchService).Assembly.GetName().Version?.ToString() ?? "0";

    /// <summary>The catalog lives on disk; reading it is I/O, so
    /// unlike the feature list it cannot answer from a constant.</summary>
    static (string, IReadOnlyList<SysInfoWpf.Services.AiSearch.SemanticItem>) LoadCachedCatalog()
    {
        // A missing catalog gives an empty item list, and BuildAsync then builds nothing for this
        // source.
        var c = CachedCatalog();
        return c == null ? ("", System.Array.Empty<SysInfoWpf.Services.AiSearch.SemanticItem>())
            : (c.Revision.ToString(), SysInfoWpf.Services.AiSearch.CatalogSemanticSource.Items(c));
    }

    static (string, IReadOnlyList<SysInfoWpf.Services.AiSearch.SemanticItem>) LoadCachedExtensions()
    {
        // Reads the same cached catalog as the software source and takes its browser extension
        // lists.
        var c = CachedCatalog();
        return c == null ? ("", System.Array.Empty<SysInfoWpf.Services.AiSearch.SemanticItem>())
            : (c.Revision.ToString(), SysInfoWpf.Services.BrowserExt.BrowserExtLogic
                .SemanticItems(c.BrowserExtensions, c.BrowserExtensionGroups));
    }

    /// <summary>
    /// The verified catalog if one is cached. The parse is cached by file time.
    /// </summary>
    public static SysInfoWpf.Services.SoftwareCenter.SoftwareCatalog? CachedCatalog()
    {
        try
        {
            string f = Path.Combine(AppPaths.Local, "software", "catalog.envelope");
            // A missing file gets DateTime.MinValue as its stamp.
            var stamp = File.Exists(f) ? File.GetLastWriteTimeUtc(f) : DateTime.MinValue;
            lock (CatGate)
            {
                // The parse is reused only while the file time is unchanged; a null result is
                // never reused, so the next call tries again.
                if (_cat != null && stamp == _catStamp) return _cat;
                // A null at any step of the chain yields null.
                _cat = SoftwareCenterService.LoadCachedCatalog()?.Trust?.Catalog;
                _catStamp = stamp;
                return _cat;
            }
        }
        catch (Exception ex) { Diag.Silent("AiSearch.catalog", ex); return null; }
    }

    /// <summary>
    /// Registers or replaces a list. While search is ready, an index saved on disk is
    /// restored right away; otherwise the index is built on the first query.
    /// </summary>
    public void Register(string sourceId, Func<(string Revision, IReadOnlyList<SemanticItem> Items)> load)
    {
        if (string.IsNullOrEmpty(sourceId) || load == null) return;
        Source s;
        lock (_gate)
        {
            // An existing source keeps its current Index. The Generation bump below only marks
            // that index stale, and the next query rebuilds it.
            if (!_sources.TryGetValue(sourceId, out s!)) _sources[sourceId] = s = new Source { Id = sourceId };
            s.Load = load;
            s.Generation++;
            s.Cache.Clear();
            s.CacheOrder.Clear();
        }
        // cacheOnly makes the build install an index only if nothing needs embedding, for example
        // when the file on disk already covers every item. Otherwise the work waits for the first
        // query.
        if (IsReady) _ = Task.Run(() => BuildAsync(s, null, true));
    }

    /// <summary>
    /// Removes a list that Register added, with its cached results and waiting callbacks. The
    /// index saved on disk stays, so a later Register of the same id restores it.
    /// </summary>
    public void Unregister(string sourceId)
    {
        if (string.IsNullOrEmpty(sourceId)) return;
        // Tasks already running keep their reference to the removed Source and finish on it.
        lock (_gate) _sources.Remove(sourceId);
    }

    /// <summary>
    /// Matching keys for a query, or null while search is off, the source is unknown,
    /// or this query is still being prepared; onReady is posted once a result exists.
    /// </summary>
    public IReadOnlyList<string>? Hits(string sourceId, string query, Action? onReady) =>
        Result(sourceId, query, onReady)?.Hits;

    public AiResult? Result(string sourceId, string query, Action? onReady)
    {
        // Returns null for disabled search, a non-ready service or a query SemanticRank rejects.
        if (!Enabled || !IsReady || !SemanticRank.WorthAsking(query)) return null;
        string q = query.Trim();
        Source s;
        lock (_gate)
        {
            if (!_sources.TryGetValue(sourceId ?? "", out s!)) return null;
            // Example: "  wifi " is trimmed to "wifi" and served from the cache if an earlier call
            // already scored it.
            if (s.Cache.TryGetValue(q, out var cached)) return cached;
            // With no index or a stale one, nothing can be scored until a build finishes.
            if (s.Index == null || s.IndexGeneration != s.Generation)
            {
                // Build the index first; waiters are posted when it is ready.
                if (onReady != null && !s.Waiters.Contains(onReady)) s.Waiters.Add(onReady);
                // Only one build is scheduled per source from here; the build clears Queued when
                // it ends.
                if (!s.Queued) { s.Queued = true; _ = Task.Run(() => BuildAsync(s)); }
                return null;
            }
            // Only the latest caller's callback is kept; an earlier one for a superseded query is
            // dropped.
            s.PendingReady = onReady;
            // The same query is already being scored, so no second task is started.
            if (s.Pending == q) return null;
            s.Pending = q;
        }
        _ = Task.Run(() => QueryAsync(s, q));
        return null;
    }


    /// <summary>
    /// Several queries joined by a record separator; each clause is scored on its own
    /// and the results are merged.
    /// </summary>
    public AiResult? ResultAll(
        string sourceId, IReadOnlyList<string> queries, Action? onReady)
    {
        // The record separator U+001E is the clause delimiter, so any inside a query is replaced
        // by a space. Clauses SemanticRank rejects are dropped.
        var clauses = (queries ?? Array.Empty<string>())
            .Select(x => (x ?? "").Replace('\u001E',' ').Trim())
            .Where(SemanticRank.WorthAsking).ToList();
        if (clauses.Count == 0) return null;
        // The joined string is also the cache key, so the same clause list is served from the
        // cache.
        return Result(sourceId, string.Join('\u001E',clauses), onReady);
    }

    /// <summary>
    /// Scores one query under the work permit, caches the result and posts the latest waiting
    /// callback.
    /// </summary>
    async Task QueryAsync(Source s, string q)
    {
        AiResult? hits = null;
        await _work.WaitAsync().ConfigureAwait(false);
        SemanticIndex? current;
        try
        {
            // A newer query has replaced this one, so it exits without scoring.
            lock (_gate) { if (s.Pending != q) return; current = s.Index; }
            var emb = EnsureModel();
            // Without a model or an index the method returns here, and nothing is cached or
            // posted.
            if (emb == null || current == null) return;
            var perClause = new List<AiResult>();
            // Each clause is embedded and scored on its own against every vector in the index.
            foreach (string part in q.Split('\u001E',StringSplitOptions.RemoveEmptyEntries)) {
                var s2 = SemanticRank.Scores(emb.EmbedOne(part, 64), current.Vectors);
                // Hits are picked with a threshold chosen per source id.
                perClause.Add(new(SemanticRank.Hits(s2,FeatureRank.Threshold(s.Id),0.1f,12),s2));
            }
            // The per-clause results are combined by MultiIntent.Merge.
            hits = MultiIntent.Merge(perClause, 12);
            _lastUse = DateTime.UtcNow;
        }
        catch (Exception ex) { Diag.Log("AiSearch", "Warn", "query", ex); }
        finally { _work.Release(); }

        Action? waiter = null;
        lock (_gate)
        {
            // Pending is cleared only if it still names this query; a newer query keeps its own
            // Pending and callback.
            if (s.Pending == q)
            {
                s.Pending = null;
                waiter = s.PendingReady;
                s.PendingReady = null;
            }
            if (hits != null)
            {
                s.Cache[q] = hits;
                s.CacheOrder.Enqueue(q);
                while (s.CacheOrder.Count > 32) s.Cache.Remove(s.CacheOrder.Dequeue());
            }
        }
        // The callback is posted only when a result was produced.
        if (hits != null && waiter != null) Post(waiter);
    }

    /// <summary>Loaded when the first feature that needs it asks.</summary>
    BgeM3Embedder? EnsureModel()
    {
        // Callers hold the work permit, so the load and the null check cannot race with disposal.
        if (_emb != null) return _emb;
        if (!AiModelManifest.Installed()) return null;
        _emb = new BgeM3Embedder(AiModelManifest.ModelDir, 0);
        _lastUse = DateTime.UtcNow;
        return _emb;
    }

    /// <summary>
    /// Disposes the model in the background once it can take the work permit, then runs a garbage
    /// collection.
    /// </summary>
    void ReleaseModel()
    {
        _ = Task.Run(async () =>
        {
            await _work.WaitAsync().ConfigureAwait(false);
            try { _emb?.Dispose(); _emb = null; }
            catch (Exception ex) { Diag.Silent("AiSearch.release", ex); }
            finally { _work.Release(); }
            GC.Collect();
        });
    }

    /// <summary>Frees the model after a quiet period.</summary>
    void UnloadIfIdle()
    {
        // Example: last use 50 seconds ago passes the check; 30 seconds ago returns and waits for
        // a later tick.
        if (_emb == null || DateTime.UtcNow - _lastUse < IdleUnload) return;
        _ = Task.Run(() =>
        {
            // Wait(0) only tries once; if the permit is busy, the next tick tries again.
            if (!_work.Wait(0)) return;   // never free a model another query holds or is loading
            try { _emb?.Dispose(); _emb = null; }
            catch (Exception ex) { Diag.Silent("AiSearch.unload", ex); }
            finally { _work.Release(); }
            GC.Collect();
        });
    }

    /// <summary>
    /// Builds or refreshes one source's index under the work permit, reusing saved vectors and
    /// embedding only what is new.
    /// </summary>
    async Task BuildAsync(Source s, Action<double>? progress = null, bool cacheOnly = false)
    {
        await _work.WaitAsync().ConfigureAwait(false);
        // Counted so that IsReady and the final state change can tell whether other builds are
        // still running.
        Interlocked.Increment(ref _building);
        // Rebuilds while ready report through the main state; the turn-on path
        // reports through its progress callback.
        bool track = progress == null && State == AiSearchState.Ready;
        List<Action>? waiters = null;
        try
        {
            var ct = _cts.Token;
            long gen;
            Func<(string, IReadOnlyList<SemanticItem>)>? load;
            lock (_gate) { gen = s.Generation; load = s.Load; }
            // Already up to date for this generation, so no work is needed.
            if (s.Index != null && s.IndexGeneration == gen) return;
            var (revision, items) = load!();
            // With no items, nothing changes, and any waiters stay queued for a later build.
            if (items == null || items.Count == 0) return;
            string file = Path.Combine(AiModelManifest.Root, SemanticIndexFile.FileName(s.Id));
            var old = s.Index;
            // Vectors from disk are read only when there is no index in memory.
            if (old == null && File.Exists(file))
            {
                // Reuse the vectors saved by an earlier build.
                using var fs = File.OpenRead(file);
                // The same model tag is passed to Read here and to Plan below.
                old = SemanticIndexFile.Read(fs, "bge-m3-int8@4de1325");
            }
            // Plan returns the new index and the items that still need vectors.
            var (index, pending) = SemanticIndexFile.Plan(
                old, SemanticItem.Expand(items), "bge-m3-int8@4de1325", s.Id, revision, 1024);
            // A cacheOnly build stops before any embedding.
            if (pending.Count > 0 && cacheOnly) return;
            if (pending.Count > 0)
            {
                // Tracked rebuilds switch to Indexing only when there is real embedding to do.
                if (track) { Progress = 0; SetState(AiSearchState.Indexing); }
                var emb = EnsureModel() ?? throw new InvalidOperationException("model missing");
                try
                {
                    // Batches of 32. Example: 70 pending items give batches of 32, 32 and 6, with
                    // progress 32/70 ≈ 0.46, 64/70 ≈ 0.91 and 1.
                    for (int i = 0; i < pending.Count; i += 32)
                    {
                        ct.ThrowIfCancellationRequested();
                        var chunk = pending.Skip(i).Take(32).ToList();
                        var vecs = emb.Embed(chunk.Select(c => c.Text).ToList(), 128, ct, null, 8);
                        for (int k = 0; k < chunk.Count; k++)
                            index.Items[chunk[k].Key] = (SemanticIndexFile.Hash(chunk[k].Text), vecs[k]);
                        double p = Math.Min(1, (double)(i + chunk.Count) / pending.Count);
                        _lastUse = DateTime.UtcNow;
                        if (progress != null) progress(p);
                        else if (track)
                        {
                            Progress = p;
                            Post(() => Changed?.Invoke());
                        }
                    }
                }
                finally
                {
                    // This runs even on cancellation or failure, so vectors embedded so far are
                    // saved and a later Plan can reuse them.
                    Directory.CreateDirectory(AiModelManifest.Root);
                    using var fs = File.Create(file);
                    SemanticIndexFile.Write(fs, index);
                }
            }
            lock (_gate)
            {
                // A Register during the build bumped the generation, so this index is not
                // installed. Queued is reset below, so the next query rebuilds.
                if (s.Generation == gen)
                {
                    s.Index = index;
                    s.IndexGeneration = gen;
                    s.Cache.Clear();
                    s.CacheOrder.Clear();
                }
                // Waiters are woken whether or not the index was installed.
                waiters = s.Waiters.ToList();
                s.Waiters.Clear();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Diag.Log("AiSearch", "Warn", "index " + s.Id, ex); }
        finally
        {
            lock (_gate) { s.Queued = false; }
            Interlocked.Decrement(ref _building);
            _work.Release();
            // Only the last concurrent build moves the state from Indexing back to Ready.
            if (track && State == AiSearchState.Indexing && _building == 0)
            { Progress = -1; SetState(AiSearchState.Ready); }
        }
        // Callbacks are posted outside the lock.
        if (waiters != null) foreach (var w in waiters) Post(w);
    }

    /// <summary>
    /// Turns the feature on: confirms, downloads any missing model files, then builds
    /// every index. Returns false if the user declined or cancelled, or on failure.
    /// <paramref name="preConfirmed"/> skips the confirmation dialog.
    /// </summary>
    public async Task<bool> TurnOnAsync(Window? owner, bool preConfirmed = false)
    {
        Initialize();
        // A download or indexing pass is already running.
        if (Busy) return false;
        bool needDownload = !AiModelManifest.Installed();
        if (!preConfirmed && !AiSearchDialogs.ConfirmTurnOn(owner, needDownload)) return false;
        Error = "";
        // A fresh token source, so an earlier Cancel does not affect this run.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Set before the download; every failure path below clears it again.
        Enabled = true;
        try
        {
            if (needDownload)
            {
                Progress = 0;
                SetState(AiSearchState.Downloading);
                if (owner != null) Post(() => SysInfoWpf.Views.AiProgressWindow.ShowFor(owner));
                await Task.Run(() => AiDownloader.DownloadAllAsync((done, total) =>
                {
                    // Example: 3 of 4 files done gives 0.75. A total of 0 gives -1, which
                    // StatusText shows with no percentage.
                    Progress = total > 0 ? (double)done / total : -1;
                    Post(() => Changed?.Invoke());
                }, ct), ct);
            }
            // The model files are present, so a pending removal no longer applies.
            try { File.Delete(RemoveMarker); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // _initialBuild keeps IsReady false during this pass.
            Progress = 0; _initialBuild = true; SetState(AiSearchState.Indexing);
            if (owner != null) Post(() => SysInfoWpf.Views.AiProgressWindow.ShowFor(owner));
            // The model loads once here, off the UI thread, before the sources are built.
            await _work.WaitAsync(ct);
            // Loading the model holds the permit, like every other model use.
            try { await Task.Run(() => EnsureModel() ?? throw new InvalidOperationException("model files missing"), ct); }
            finally { _work.Release(); }
            List<Source> all;
            // A snapshot, so sources registered during the loop are not built here.
            lock (_gate) all = _sources.Values.ToList();
            for (int i = 0; i < all.Count; i++)
            {
                // A copy of the loop index for the progress closure.
                int k = i;
                await Task.Run(() => BuildAsync(all[k], p =>
                {
                    // Overall progress. Example: with 3 sources, the second (k = 1) half done
                    // gives (1 + 0.5) / 3 = 0.5.
                    Progress = (k + p) / all.Count;
                    Post(() => Changed?.Invoke());
                }), ct);
                // BuildAsync swallows its own cancellation, so the token is checked again here.
                ct.ThrowIfCancellationRequested();
            }
            _initialBuild = false;
            // The model is freed after indexing; the first query loads it again.
            ReleaseModel();
            Progress = -1;
            SetState(AiSearchState.Ready);
            return true;
        }
        catch (OperationCanceledException)
        {
            _initialBuild = false;
            Enabled = false; Progress = -1; SetState(AiSearchState.Off);
            return false;
        }
        catch (Exception ex)
        {
            _initialBuild = false;
            // HttpRequestException and IOException are treated as network trouble and logged as
            // warnings.
            bool network = ex is HttpRequestException or IOException;
            Diag.Log("AiSearch", network ? "Warn" : "Error", "turn on", ex);
            Enabled = false; Progress = -1;
            // Messages are picked in order: network, checksum failure, missing DLL (looked for up
            // to two InnerException levels deep), then a generic message.
            Error = network
                ? L("Không tải được model AI (kiểm tra mạng rồi thử lại). Phần đã tải được giữ lại để tải tiếp.",
                    "Could not download the AI model (check the connection and try again). The downloaded part is kept to resume.")
                : ex is InvalidDataException
                ? L("Tệp model tải về không khớp mã kiểm tra SHA-256 nên đã bị xoá. Thử bật lại.",
                    "The downloaded model file failed the SHA-256 check and was deleted. Try turning it on again.")
                : (ex as DllNotFoundException ?? ex.InnerException as DllNotFoundException
                   ?? ex.InnerException?.InnerException as DllNotFoundException) is not null
                ? L("Không nạp được bộ chạy AI (thiếu tệp DLL cạnh EVVOVO). Cài lại EVVOVO rồi thử lại.",
                    "Could not load the AI runtime (a DLL next to EVVOVO is missing). Reinstall EVVOVO and try again.")
                : L("Không bật được tìm kiếm AI. Chi tiết đã ghi vào nhật ký chẩn đoán.",
                    "Could not turn on AI search. Details were written to the diagnostic log.");
            SetState(AiSearchState.Error);
            return false;
        }
    }

    /// <summary>
    /// Cancels the current turn-on or build; a disposed token source is ignored.
    /// </summary>
    public void Cancel() { try { _cts.Cancel(); } catch (ObjectDisposedException) { } }

    /// <summary>Switches consumers off and releases the loaded model; downloaded files
    /// and indices stay.</summary>
    public void TurnOff()
    {
        // The state goes to Off at once, while the model is disposed later, once the work permit
        // is free.
        Cancel();
        Enabled = false;
        _ = Task.Run(async () =>
        {
            await _work.WaitAsync().ConfigureAwait(false);
            try { _emb?.Dispose(); _emb = null; }
            catch (Exception ex) { Diag.Silent("AiSearch.off", ex); }
            finally { _work.Release(); }
        });
        Error = "";
        Progress = -1;
        SetState(AiSearchState.Off);
    }

    /// <summary>
    /// Deletes the model files and indexes after the user confirms the disk space shown.
    /// </summary>
    public async Task<bool> RemoveAsync(Window? owner)
    {
        long bytes = AiModelManifest.DiskBytes();
        if (!AiSearchDialogs.ConfirmRemove(owner, bytes)) return false;
        Cancel();
        Enabled = false;
        // Taking the permit waits for any running query or build to finish before files are
        // touched.
        await _work.WaitAsync();
        try
        {
            try { _emb?.Dispose(); } catch (Exception ex) { Diag.Silent("AiSearch.remove", ex); }
            _emb = null;
            lock (_gate)
                foreach (var s in _sources.Values)
                {
                    // Clearing every in-memory index means the next turn-on rebuilds from scratch.
                    s.Index = null;
                    s.IndexGeneration = -1;
                    s.Cache.Clear();
                    s.CacheOrder.Clear();
                }
            // A collection and finalizer pass run after disposal, before the directory is deleted.
            GC.Collect(); GC.WaitForPendingFinalizers();
            await Task.Run(() =>
            {
                try { if (Directory.Exists(AiModelManifest.Root)) Directory.Delete(AiModelManifest.Root, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file is still in use. Delete what can be deleted and leave a
                    // marker; the next start finishes the job.
                    foreach (string f in Directory.EnumerateFiles(
                                 AiModelManifest.Root, "*", SearchOption.AllDirectories))
                        try { File.Delete(f); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                    try { File.WriteAllText(RemoveMarker, "1"); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            });
        }
        finally { _work.Release(); }
        Error = "";
        Progress = -1;
        SetState(AiSearchState.Off);
        return true;
    }

    /// <summary>
    /// Changed is raised on the UI dispatcher.
    /// </summary>
    void SetState(AiSearchState s)
    {
        State = s;
        Post(() => Changed?.Invoke());
    }

    /// <summary>
    /// Posts to the UI dispatcher. Without a dispatcher the callback runs inline.
    /// </summary>
    void Post(Action a)
    {
        // Falls back to the application's dispatcher before Initialize has run; callback
        // exceptions are logged, never thrown.
        var d = _ui ?? Application.Current?.Dispatcher;
        if (d == null) { try { a(); } catch (Exception ex) { Diag.Silent("AiSearch.post", ex); } return; }
        d.BeginInvoke(new Action(() => { try { a(); } catch (Exception ex) { Diag.Silent("AiSearch.cb", ex); } }),
            DispatcherPriority.Background);
    }

    public string StatusText()
    {
        // Example: Progress 0.456 gives " 46%"; a negative Progress gives no percentage.
        string pct = Progress >= 0 ? " " + Math.Round(Progress * 100) + "%" : "";
        return State switch
        {
            AiSearchState.Downloading => L("AI: đang tải" + pct, "AI: downloading" + pct),
            AiSearchState.Indexing => L("AI: đang chuẩn bị" + pct, "AI: preparing" + pct),
            AiSearchState.Ready => L("AI: Bật", "AI: On"),
            AiSearchState.Error => L("AI: lỗi", "AI: error"),
            _ => L("AI: Tắt", "AI: Off"),
        };
    }
}
