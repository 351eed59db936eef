/*
 * Keeps user preferences in sync with an account's server copy in the background, while the app
 * stays usable offline. Timers, preference changes and user actions queue sync passes; a one-slot
 * semaphore lets only one pass run at a time. Each pass calls whoami once per session, then runs
 * either the first-login merge (when the local settings belong to no account or another one) or an
 * incremental pull, and then pushes dirty rows in shrinking batches. Every POST is signed and
 * counted against a per-day request budget stored in the prefs. Server error codes set the shown
 * state plus a hold or backoff that stops automatic passes until a retry timer fires. The static
 * Start and Shutdown calls create and tear down the single Current instance, and Begin arms the
 * timers and the change hook after construction.
 */
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using EVVOVO.Core.Devices;

namespace SysInfoWpf.Services.Prefs;

/// <summary>Orchestrates prefs sync: triggers, request budget, batching, failure learning.</summary>
public sealed partial class PrefsSyncService : IDisposable
{
    /// <summary>
    /// Manual and SignIn are user passes: they ignore the hold and a deferred first-login choice,
    /// and they spend against the higher cap. A Push pass skips the pull step.
    /// </summary>
    public enum Trigger { Startup, SignIn, Periodic, Push, Manual, Retry }
    /// <summary>
    /// Indexed by the count of consecutive failures and clamped to the last entry, so the first
    /// failure waits 1 minute, the second 5 minutes, and the sixth and every later one wait 6
    /// hours.
    /// </summary>
    private static readonly TimeSpan[] RetrySchedule = new[] {
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(60), TimeSpan.FromHours(3), TimeSpan.FromHours(6) };
    /// <summary>
    /// Period of the automatic pull timer; its first tick also comes one period after Begin.
    /// </summary>
    private static readonly TimeSpan PullEvery = TimeSpan.FromHours(6);
    /// <summary>
    /// Each change to a sync-scoped key restarts this one-shot delay, so a burst of edits produces
    /// a single push about a minute after the last edit.
    /// </summary>
    private const int PushDebounceMs = 60000;
    /// <summary>
    /// Both caps are checked against the same stored daily counter. For example, once automatic
    /// passes have spent 24 requests, only user passes can still send, up to 30 in total.
    /// </summary>
    public const int HardDailyCap = 30;
    public const int AutoDailyCap = 24;

    /// <summary>
    /// Picks the English text when the UI language is English, otherwise the Vietnamese text.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Set by Start and cleared first thing in Shutdown.
    /// </summary>
    public static PrefsSyncService? Current { get; private set; }

    /// <summary>
    /// Does nothing when an instance already exists. Errors are logged silently, so app startup
    /// never fails because of sync.
    /// </summary>
    public static void Start(Func<byte[], Task<(string PubB64, string Sig)>> sign, Func<bool> signedOut)
    {
        if (Current != null) return;
        try
        {
            Current = new PrefsSyncService(UserPrefs.Current, sign, signedOut);
            // Network availability gates each pass; without this gate a pass treats the network as
            // up.
            Current.Online = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable;
            Current.Begin();
        }
        catch (Exception ex) { Diag.Silent("PrefsSync.Start", ex); }
    }

    /// <summary>Called on app exit. Best-effort, hard-capped at ~2s.</summary>
    public static void Shutdown()
    {
        // Current is cleared before flushing, so a second Shutdown call finds nothing to do.
        var svc = Current;
        Current = null;
        if (svc == null) return;
        // The flush waits at most two seconds, and Dispose runs even when the flush throws.
        try { svc.FlushOnExit(TimeSpan.FromSeconds(2)); }
        catch (Exception ex) { Diag.Silent("PrefsSync.Exit", ex); }
        svc.Dispose();
    }

    /// <summary>Lead text of the Settings tab's help expander (explains what prefs sync,
    /// that the app works offline, and where the data lives).</summary>
    public static string HelpText => L(
        "• Cài đặt của app luôn được lưu trên máy này, không cần đăng nhập: %AppData%\\SysInfo\\prefs.json. Mở lại app là giữ nguyên.\n"
        + "• Mang sang máy khác: đóng app, chép tệp prefs.json vào đúng thư mục đó trên máy kia rồi mở app.\n"
        + "• Khi đăng nhập: vẫn lưu trên máy như trên, thêm một bản trên tài khoản để các máy cùng tài khoản dùng chung. Lần đầu đăng nhập trên máy đã có tuỳ chỉnh khác, app cho xem trước và mặc định dùng cài đặt từ tài khoản; bản cũ của máy được sao lưu, Hoàn tác ở Cài đặt › Hồ sơ cài đặt.\n"
        + "• Để nhẹ máy chủ, app gom thay đổi khoảng 1 phút mới gửi một lần, tối đa 30 lượt mỗi ngày; máy khác nhận khi mở app hoặc sau vài giờ - cần ngay thì bấm \"Đồng bộ ngay\".\n"
        + "• Không đồng bộ và không đi theo tệp: đường dẫn thư mục, vị trí cửa sổ, lựa chọn gửi số liệu, khởi động cùng Windows, thông tin đăng nhập.",
        "• App settings are always saved on this PC, no sign-in needed: %AppData%\\SysInfo\\prefs.json. They are kept when you reopen the app.\n"
        + "• To move them to another PC: close the app, copy prefs.json into the same folder on that PC, then open the app.\n"
        + "• When signed in: settings are still saved on this PC, plus one copy on your account shared by its PCs. The first time you sign in on a PC that already has different settings, you get a preview and the account settings are chosen by default; the PC's old settings are backed up and can be undone in Settings › Settings Profile.\n"
        + "• To keep the server load low, changes are sent in one batch about a minute later, at most 30 requests a day; other PCs receive them when the app opens or within a few hours - click \"Sync Now\" to do it right away.\n"
        + "• Never synced and never carried by the file: folder paths, window positions, the usage data choice, start with Windows, sign-in details.");

    /// <summary>
    /// Raised from SetState, which can run on a thread-pool thread because passes start from timers
    /// and Task.Run.
    /// </summary>
    public event Action? StateChanged;
    /// <summary>(target language) when a pulled ui.language differs and arrived right after
    /// sign-in; the language is saved for the next start only.</summary>
    public event Action<string>? LanguageRestartSuggested;
    /// <summary>
    /// Local wall-clock time of the last pass that finished Ok; it is kept in memory only.
    /// </summary>
    public DateTime? LastSyncLocal { get; private set; }

    /// <summary>Shows the first-login preview; a null result or Later defers the choice.</summary>
    public Func<FirstLoginOffer, Task<FirstLoginDecision?>>? ChooseFirstLogin { get; set; }

    /// <summary>Invoked before a different account's settings are applied to this PC.</summary>
    public Action? BeforeAccountApply { get; set; }

    /// <summary>Raised after an account's settings were applied to this PC.</summary>
    public event Action? AccountApplied;

    /// <summary>Network-up gate; null = assume online (unit tests).</summary>
    public Func<bool>? Online { get; set; }

    /// <summary>Saves a language for the next start.</summary>
    public Func<string, bool> SaveLanguageForNextStart { get; set; } = LanguageManager.SaveForNextStart;

    /// <summary>The UI's current language; a pulled language equal to it is ignored.</summary>
    public Func<string> CurrentLanguage { get; set; } = () => LanguageManager.CurrentLanguage;

    private readonly UserPrefs _prefs;
    private readonly HttpClient _http;
    private readonly Func<byte[], Task<(string PubB64, string Sig)>> _sign;
    private readonly Func<bool> _signedOut;
    /// <summary>
    /// Serializes RunAsync and WipeServerAsync; a trigger that arrives during a pass waits here and
    /// runs afterwards.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _run = new(1, 1);
    private System.Threading.Timer? _debounce;
    private System.Threading.Timer? _periodic;
    private System.Threading.Timer? _retry;
    /// <summary>
    /// Account reported by the last successful whoami; it is compared with the account recorded in
    /// the local prefs.
    /// </summary>
    private string _account = "";
    /// <summary>
    /// Automatic passes started before this moment return at once. Backoff and rate limits set it,
    /// and a successful pass resets it to MinValue.
    /// </summary>
    private DateTime _holdUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Lets whoami run once per session; not_linked, account_inactive, disabled and wipe clear it
    /// so the next pass asks again.
    /// </summary>
    private bool _whoamiOk;
    private bool _disposed;
    /// <summary>
    /// True only during a Manual or SignIn pass. Spend reads it to choose which daily cap applies.
    /// </summary>
    private bool _userRun;
    /// <summary>
    /// Tells StatusText whether RateLimited comes from the local daily budget or from a server 429.
    /// </summary>
    private bool _capped;
    /// <summary>
    /// Namespaces the server accepts, from whoami. Null allows every key; otherwise NamespaceOff
    /// keeps other keys out of pushes.
    /// </summary>
    private HashSet<string>? _namespaces;
    private int _fails;
    /// <summary>
    /// Delay taken from the last 429 reply's Retry-After header, if it had one.
    /// </summary>
    private TimeSpan? _retryAfter;
    private SyncState _state;
    /// <summary>
    /// Set when the user postponed the first-login choice. Automatic passes then stop at the Paused
    /// state until a user pass offers the choice again.
    /// </summary>
    private bool _deferFirstLogin;

    /// <summary>
    /// A null sign delegate yields an empty key pair, so every request fails with no_key. A null
    /// signedOut counts as always signed in. A supplied handler is not disposed together with the
    /// client.
    /// </summary>
    public PrefsSyncService(UserPrefs prefs, Func<byte[], Task<(string PubB64, string Sig)>>? sign,
                            Func<bool>? signedOut, HttpMessageHandler? handler = null)
    {
        _prefs = prefs ?? throw new ArgumentNullException(nameof(prefs));
        _sign = sign ?? (_ => Task.FromResult(("", "")));
        _signedOut = signedOut ?? (() => false);
        _http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // Per-request limit; a timeout surfaces as TaskCanceledException and is handled as a
        // network failure.
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>Default ON; the Settings-tab switch writes this and nothing else is touched
    /// when off.</summary>
    public bool Enabled
    {
        // Stored as an ordinary pref. OnPrefChanged reacts to this key by starting a pass or
        // showing Off.
        get => _prefs.Get("sync.enabled", true);
        set => _prefs.Set("sync.enabled", value);
    }

    /// <summary>Off and signed-out take precedence over the state of the last pass.</summary>
    public SyncState State => !Enabled ? SyncState.Off
                            : SafeSignedOut() ? SyncState.SignedOut : _state;

    /// <summary>
    /// Built from State, so Off and SignedOut take precedence over the outcome of the last pass.
    /// </summary>
    public string StatusText => State switch
    {
        SyncState.Off => L("Đồng bộ đang tắt - tuỳ chọn chỉ nhớ trên máy này.", "Sync is off - settings are kept on this PC only."),
        SyncState.SignedOut => L("Chưa đăng nhập - tuỳ chọn chỉ nhớ trên máy này.", "Not signed in - settings are kept on this PC only."),
        SyncState.NotLinked => L("Máy này chưa gắn với tài khoản (hoặc tài khoản đã đủ số máy) - tuỳ chọn chỉ nhớ trên máy này.", "This PC is not linked to an account (or the account has reached its device limit) - settings are kept on this PC only."),
        SyncState.Disabled => L("Máy chủ đang tạm tắt đồng bộ - tuỳ chọn vẫn nhớ trên máy này.", "Sync is paused on the server - settings are still kept on this PC."),
        SyncState.Waiting => L("Đang chờ mạng - sẽ tự thử lại.", "Waiting for network - will retry automatically."),
        SyncState.RateLimited => _capped
            ? L("Hôm nay đã đồng bộ đủ số lần cho phép - sẽ tiếp tục vào ngày mai.", "Today's sync limit has been reached - will continue tomorrow.")
            : L("Máy chủ đang bận - sẽ thử lại sau.", "The server is busy - will retry later."),
        SyncState.Error => L("Chưa đồng bộ được - sẽ thử lại sau.", "Could not sync - will retry later."),
        SyncState.Syncing => L("Đang đồng bộ…", "Syncing…"),
        SyncState.Ok => L("Đã đồng bộ.", "Synced."),
        SyncState.Paused => L("Tạm dừng tự lưu trên máy này - chờ bạn chọn dùng cài đặt từ tài khoản hay giữ máy này (bấm \"Đồng bộ ngay\").", "Auto-save is paused on this PC - waiting for you to choose the account settings or this PC's (click \"Sync Now\")."),
        _ => L("Chưa đồng bộ lần nào trong phiên này.", "Not synced yet in this session."),
    };

    /// <summary>
    /// Uses a 24-hour clock for Vietnamese and a 12-hour clock with AM/PM for English.
    /// </summary>
    public string LastSyncText => LastSyncLocal is { } last
        ? L("Lần đồng bộ gần nhất: " + last.ToString("HH:mm", LanguageManager.Culture),
            "Last sync: " + last.ToString("h:mm tt", LanguageManager.Culture))
        : L("Lần đồng bộ gần nhất: chưa có trong phiên này", "Last sync: none in this session");

    // ---------------- trigger plumbing ----------------------------------------
    private bool SafeOnline()
    { try { return Online!(); } catch (Exception ex) { Diag.Silent("PrefsSync.online", ex); return true; } }
    /// <summary>
    /// If the check throws, the user is treated as signed in and the pass carries on.
    /// </summary>
    private bool SafeSignedOut()
    { try { return _signedOut(); } catch (Exception ex) { Diag.Silent("PrefsSync.signedOut", ex); return false; } }

    /// <summary>
    /// A repeated state does not raise StateChanged, except Ok. Ok fires after every success so
    /// listeners can refresh LastSyncText.
    /// </summary>
    private void SetState(SyncState s)
    {
        if (_state == s && s != SyncState.Ok) return;
        _state = s;
        try { StateChanged?.Invoke(); } catch (Exception ex) { Diag.Silent("PrefsSync.state", ex); }
    }

    private void Begin()
    {
        // The debounce and retry timers start disarmed; later Change calls arm them as one-shot
        // timers.
        _debounce = new System.Threading.Timer(_ => Kick(Trigger.Push), null, Timeout.Infinite, Timeout.Infinite);
        _retry = new System.Threading.Timer(_ => Kick(Trigger.Retry), null, Timeout.Infinite, Timeout.Infinite);
        _periodic = new System.Threading.Timer(_ => Kick(Trigger.Periodic), null, PullEvery, PullEvery);
        _prefs.Changed += OnPrefChanged;
        // The first pass starts 8 seconds after Begin, on the thread pool, as an automatic Startup
        // pass.
        _ = Task.Delay(8000).ContinueWith(_ => Kick(Trigger.Startup), TaskScheduler.Default);
    }

    private void OnPrefChanged(string key)
    {
        if (_disposed) return;
        // Turning sync on starts a user-level pass that ignores any hold; turning it off only
        // shows Off, since each pass checks Enabled first.
        if (key == "sync.enabled") { if (Enabled) Kick(Trigger.Manual); else SetState(SyncState.Off); return; }
        // Rebuilds ui.roam_defaults from the full snapshot whenever a roamed key changes.
        if (RoamDefaults.IsRoamed(key)) RefreshRoam();
        var def = PrefCatalog.Find(key);
        // Only keys whose catalog scope is Sync schedule a push; unknown and local-only keys never
        // do.
        if (def?.Scope == PrefScope.Sync) _debounce?.Change(PushDebounceMs, Timeout.Infinite);
    }

    public void RefreshRoam()
    {
        try { _prefs.Set("ui.roam_defaults", RoamDefaults.Build(_prefs.Snapshot())); }
        catch (Exception ex) { Diag.Silent("PrefsSync.roam", ex); }
    }

    private void Kick(Trigger why)
    {
        if (_disposed) return;
        // Fire-and-forget; RunAsync waits on the semaphore, so kicks queue up rather than overlap.
        _ = Task.Run(() => RunAsync(why));
    }

    /// <summary>
    /// Awaitable user passes: they use the higher cap and bypass the hold.
    /// </summary>
    public Task SyncNowAsync() => RunAsync(Trigger.Manual);
    public Task AfterSignInAsync() => RunAsync(Trigger.SignIn);

    public async Task RunAsync(Trigger why, CancellationToken ct = default)
    {
        if (_disposed) return;
        // A cancelled token ends the wait with an exception here, before the pass starts and
        // before the semaphore is taken.
        await _run.WaitAsync(ct).ConfigureAwait(false);
        try { await RunCoreAsync(why, ct).ConfigureAwait(false); }
        finally { _run.Release(); }
    }

    /// <summary>
    /// One sync pass: whoami (once per session), then the first-login offer when this PC's prefs
    /// belong to no or another account, else a pull; then push the dirty rows. Automatic passes
    /// respect a backoff or rate-limit hold and a deferred first-login choice; user passes do not.
    /// </summary>
    private async Task RunCoreAsync(Trigger why, CancellationToken ct)
    {
        _userRun = why is Trigger.Manual or Trigger.SignIn;
        try
        {
            // These gates run in order: off, signed out, hold for automatic passes only, then
            // network. Only the last one starts a backoff.
            if (!Enabled) { SetState(SyncState.Off); return; }
            // Returns with no state change; State already reports SignedOut from the same check.
            if (SafeSignedOut()) return;
            if (!_userRun && DateTime.UtcNow < _holdUntilUtc) return;
            // SafeOnline treats a null or throwing Online delegate as online, because the
            // exception is caught and true is returned.
            if (!SafeOnline()) { Backoff(SyncState.Waiting); return; }
            SetState(SyncState.Syncing);

            if (!_whoamiOk)
            {
                // whoami spends one budget request like any other action.
                var who = PrefsSyncWire.ParseWhoami(await PostAsync("whoami", PrefsSyncWire.WhoamiPayload(), ct).ConfigureAwait(false));
                if (!who.Enabled) { SetState(SyncState.Disabled); return; }
                if (who.Account.Length == 0) { SetState(SyncState.NotLinked); return; }
                _account = who.Account;
                // An empty namespace list leaves the set null, which allows every namespace.
                _namespaces = who.Namespaces.Count > 0 ? new HashSet<string>(who.Namespaces, StringComparer.Ordinal) : null;
                _whoamiOk = true;
            }

            var snap = _prefs.Snapshot();
            // When the local account differs from the server's, the first-login path runs and does
            // its own full pull, so no incremental pull happens in this pass.
            if (snap.Account != _account)
            {
                // A deferred choice waits for the user: only a pass they start offers it again.
                if (_deferFirstLogin && !_userRun) { SetState(SyncState.Paused); return; }
                // FirstLoginAsync returns false only when the user postponed the choice; nothing
                // was applied in that case.
                if (!await FirstLoginAsync(why == Trigger.SignIn, ct).ConfigureAwait(false)) { SetState(SyncState.Paused); return; }
            }
            else if (why != Trigger.Push)
            {
                // Asks only for changes after the stored ServerRev. Debounced Push passes skip
                // this step, so each of them costs only the push requests.
                var pull = PrefsSyncWire.ParsePull(await PostAsync("pull", PrefsSyncWire.PullPayload(snap.ServerRev), ct).ConfigureAwait(false));
                // Mutate returns the keys the merge changed; LanguageArrived inspects them for
                // ui.language.
                var changed = _prefs.Mutate(doc => PrefsMerge.ApplyPull(doc, pull));
                LanguageArrived(changed, why == Trigger.SignIn);
            }

            // Runs after the pull or the first-login merge, so conflicts are settled before local
            // rows are sent.
            await PushAllAsync(ct).ConfigureAwait(false);
            // Success resets the backoff index and the hold, so the next failure waits 1 minute
            // again.
            _fails = 0;
            _holdUntilUtc = DateTime.MinValue;
            LastSyncLocal = DateTime.Now;
            SetState(SyncState.Ok);
        }
        catch (PrefsWireException ex) { OnWireError(ex); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Reached on connection failures and on the 20-second client timeout, but not when the
            // caller's token was cancelled.
            Diag.Silent("PrefsSync.net", ex);
            Backoff(SyncState.Waiting);
        }
        catch (Exception ex)
        {
            // Any other exception counts as a failure, steps up the backoff and shows Error.
            Diag.Silent("PrefsSync.run", ex);
            Backoff(SyncState.Error);
        }
        finally { _userRun = false; }
    }

    /// <summary>
    /// Uses the text before the first dot: "ui.language" gives "ui". For a key with no dot, IndexOf
    /// returns -1, Math.Max turns it into 0, and the prefix is empty.
    /// </summary>
    private bool NamespaceOff(string key)
        => _namespaces != null && !_namespaces.Contains(key[..Math.Max(0, key.IndexOf('.'))]);

    /// <summary>
    /// A batch limit of 1 is enough to learn whether any row is pushable.
    /// </summary>
    private bool HasDirty() => PrefsMerge.BuildPush(_prefs.Snapshot(), 1,
        (k, _) => NamespaceOff(k)).Count > 0;

    /// <summary>Applies the account's settings to the doc (first login or account switch),
    /// adds the account's roam defaults when the server won, then restores the kept keys
    /// to their local values.</summary>
    private static List<string> FirstLoginInto(PrefsDoc doc, string account, PullResult pull,
        ISet<string>? keep, bool roam, out FirstLoginResult r)
    {
        // A copy taken before the merge, used later to restore the values of kept keys.
        var local = doc.Clone();
        // A document with no account gets the first-login merge; a document tied to another
        // account gets the account-switch merge.
        r = doc.Account.Length == 0 ? PrefsMerge.FirstLogin(doc, account, pull)
                                    : PrefsMerge.SwitchAccount(doc, account, pull);
        var changed = new List<string>(r.Changed);
        long now = UserPrefs.DefaultClock();
        // Roam defaults are added only when the server's copy won, roaming is allowed, and the
        // pull has a ui.roam_defaults row that is not deleted.
        if (r.ServerWon && roam && pull.Items.FirstOrDefault(s => s.K == "ui.roam_defaults" && !s.Del) is { } roamSnap)
            changed.AddRange(RoamDefaults.ApplyInitial(doc, roamSnap.V, now));
        if (keep != null)
        {
            foreach (string k in keep)
            {
                PrefDef? def = PrefCatalog.Find(k);
                // Keys missing from the catalog are not restored.
                if (def == null) continue;
                local.Items.TryGetValue(k, out var was); doc.Items.TryGetValue(k, out var now_);
                // Only keys whose merged value differs from the pre-merge local value are
                // rewritten.
                if (!JsonEquals(was?.V, now_?.V))
                {
                    // The restored row gets a timestamp later than both versions and no earlier
                    // than the clock. For example, local T 100, merged T 250 and clock 200 give
                    // 251. Rev stays the merged row's. The row is marked dirty only for Sync
                    // scope, and only when the restored value is non-null or the server already
                    // holds a row for the key.
                    doc.Items[k] = new PrefItem { V = was?.V?.DeepClone(),
                        T = Math.Max(now, Math.Max(was?.T ?? 0, now_?.T ?? 0) + 1),
                        Rev = now_?.Rev ?? 0, Dirty = def.Scope == PrefScope.Sync
                        && (was?.V != null || (now_?.Rev ?? 0) > 0) };
                    changed.Add(k);
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Structural JSON comparison, in which two nulls count as equal.
    /// </summary>
    private static bool JsonEquals(System.Text.Json.Nodes.JsonNode? a, System.Text.Json.Nodes.JsonNode? b)
        => JsonNode.DeepEquals(a, b);

    /// <returns>false when the user defers the choice (nothing applied, banner stays)</returns>
    private async Task<bool> FirstLoginAsync(bool afterSignIn, CancellationToken ct)
    {
        // Rev 0 asks for the account's full copy, needed both for the preview and for the merge.
        string body = await PostAsync("pull", PrefsSyncWire.PullPayload(0), ct).ConfigureAwait(false);
        var pull = PrefsSyncWire.ParsePull(body);
        var local = _prefs.Snapshot();

        // Offer only when applying the account's settings would actually change a local
        // setting. KeepLocal keeps every local sync key, also on rows the server already has.
        ISet<string>? keepKeys = null;
        bool roam = true;
        // Checked again on a fresh snapshot because the caller's snapshot may be out of date.
        if (local.Account != _account)
        {
            var view = local.Clone();
            // A dry run on a clone. It yields the preview shown to the user and whether the
            // server's copy wins.
            FirstLoginInto(view, _account, pull, null, roam: true, out var pre);
            // The user is asked only when the server wins and at least one non-null local Sync or
            // roamed value would end up different.
            bool offerable = pre.ServerWon && local.Items.Any(kv => kv.Value.V != null
                && (PrefCatalog.Find(kv.Key)?.Scope == PrefScope.Sync || RoamDefaults.IsRoamed(kv.Key))
                && !JsonEquals(kv.Value.V, view.Items.TryGetValue(kv.Key, out var d) ? d.V : null));
            // With no chooser set, or nothing local to lose, the account's settings are applied
            // directly.
            if (offerable && ChooseFirstLogin != null)
            {
                FirstLoginDecision? dec = null;
                // A chooser that throws counts as no decision, which postpones the choice below.
                try { dec = await ChooseFirstLogin(new FirstLoginOffer { Local = local, Account = view }).ConfigureAwait(false); }
                catch (Exception ex) { Diag.Silent("PrefsSync.choose", ex); }
                if (dec == null || dec.Choice == FirstLoginChoice.Later)
                { _deferFirstLogin = true; return false; }
                // KeepLocal keeps every Sync key found locally or on the server and skips roam
                // defaults. Otherwise the decision's key set is used, and a null set keeps
                // nothing.
                if (dec.Choice == FirstLoginChoice.KeepLocal)
                { roam = false; keepKeys = new HashSet<string>(local.Items.Keys
                    .Concat(pull.Items.Select(s => s.K)).Where(k => PrefCatalog.Find(k)?.Scope == PrefScope.Sync), StringComparer.Ordinal); }
                else keepKeys = dec.KeepLocalKeys;
            }
            // Reached once the choice is settled, so automatic passes stop stopping at Paused.
            _deferFirstLogin = false;
            // The listener runs only when the server's settings are about to replace local ones.
            if (pre.ServerWon)
                try { BeforeAccountApply?.Invoke(); } catch (Exception ex) { Diag.Silent("PrefsSync.beforeApply", ex); }
        }

        FirstLoginResult? r = null;
        // Rechecks the account inside the mutation. If the document already matches, an ordinary
        // pull merge runs and r stays null, which skips the backup and AccountApplied.
        List<string> changed = _prefs.Mutate(doc =>
            doc.Account == _account ? PrefsMerge.ApplyPull(doc, pull)   // same account: ordinary merge
            : FirstLoginInto(doc, _account, pull, keepKeys, roam, out r));
        // A failed backup write is only logged and does not stop the merge that was already
        // applied.
        if (r?.Backup != null)
        {
            try { PrefsFile.Write(PrefsFile.BackupPathFor(_prefs.FilePath), r.Backup); }
            catch (Exception ex) { Diag.Silent("PrefsSync.backup", ex); }
        }
        // Raised only when the server's copy won and at least one key actually changed.
        if ((r?.ServerWon ?? false) && changed.Count > 0)
            try { AccountApplied?.Invoke(); } catch (Exception ex) { Diag.Silent("PrefsSync.applied", ex); }

        LanguageArrived(changed, afterSignIn);
        return true;
    }

    private async Task PushAllAsync(CancellationToken ct)
    {
        // Rows per batch; it only shrinks during a pass.
        int max = 100;
        // Rows already sent in this pass, by key and timestamp, so a row left dirty is not
        // posted again.
        var sent = new HashSet<(string, long)>();
        // Caps one pass at 50 batches.
        for (int guard = 0; guard < 50; guard++)
        {
            // Skips rows in namespaces the server does not accept and rows already sent in this
            // pass with the same timestamp.
            var batch = PrefsMerge.BuildPush(_prefs.Snapshot(), max,
                (k, it) => NamespaceOff(k) || sent.Contains((k, it.T)));
            if (batch.Count == 0) return;
            PushResult res;
            try
            {
                string b = await PostAsync("push", PrefsSyncWire.PushPayload(batch), ct).ConfigureAwait(false);
                res = PrefsSyncWire.ParsePush(b);
            }
            catch (PrefsWireException ex) when (ex.Code == "too_large")
            {
                // Halves the batch size and retries, for example 100, 50, 25 and so on down to 1.
                // The error comes either from the local 64 KiB body check or from the server's
                // code.
                if (batch.Count > 1) { max = Math.Max(1, batch.Count / 2); continue; }
                // A single row that is too large on its own is blocked and no longer dirty, so
                // later batches skip it.
                string lone = batch[0].K;
                _prefs.Mutate(doc =>
                {
                    if (doc.Items.TryGetValue(lone, out var it)) { it.Dirty = false; it.Blocked = true; }
                    return null;
                });
                continue;
            }
            // Recorded before the result is applied, so rows that the result leaves dirty are not
            // sent again in this pass.
            foreach (var it in batch) sent.Add((it.K, it.T));
            _prefs.Mutate(doc =>
            {
                var arrived = PrefsMerge.ApplyPushResult(doc, batch, res);
                // Adopt the server rev only when this push accounts for every rev since the
                // last known one.
                var revs = res.Accepted.Select(a => a.Item2).Where(r => r > doc.ServerRev).Distinct();
                if (revs.Count() == res.Rev - doc.ServerRev) doc.ServerRev = res.Rev;
                return arrived;
            });
        }
    }

    private void LanguageArrived(List<string> changed, bool afterSignIn)
    {
        // Acts only when ui.language was among the changed keys; any other change is ignored.
        if (changed == null || !changed.Contains("ui.language")) return;
        var lang = _prefs.Get<string>("ui.language", null);
        // Only "vi" or "en" that differs from the running UI's language goes on.
        if (lang is not ("vi" or "en") || lang == CurrentLanguage()) return;
        // Saved for the next start only; the running UI keeps its language.
        try { SaveLanguageForNextStart(lang); }
        catch (Exception ex) { Diag.Silent("PrefsSync.lang", ex); }
        // The restart hint is raised only for sign-in passes; other passes save the language
        // quietly.
        if (afterSignIn) try { LanguageRestartSuggested?.Invoke(lang); }
            catch (Exception ex) { Diag.Silent("PrefsSync.langEvt", ex); }
    }

    // ---------------- failure learning ------------------------------------------
    private void OnWireError(PrefsWireException ex)
    {
        switch (ex.Code)
        {
            // Both codes clear the local account link and force a new whoami on the next pass.
            case "not_linked":                 // unlinked and inactive account, ONE branch
            case "account_inactive":
                _whoamiOk = false;
                _prefs.Mutate(doc => { PrefsMerge.Unlink(doc); return null; });
                SetState(SyncState.NotLinked);
                return;
            // Shows Disabled and asks whoami again on the next pass.
            case "disabled":
                _whoamiOk = false;                 // re-check with whoami later
                SetState(SyncState.Disabled);
                return;
            // The local daily cap was reached. Automatic passes hold until the next UTC midnight,
            // and a retry fires one second later; at 22:30 UTC that is about 1.5 hours. User
            // passes can still spend up to the higher cap.
            case "budget":
                _capped = true;
                _holdUntilUtc = DateTime.UtcNow.Date.AddDays(1);
                _retry?.Change(_holdUntilUtc - DateTime.UtcNow + TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
                SetState(SyncState.RateLimited);
                return;
            // A server 429 uses the Retry-After delay when it is positive, otherwise one hour,
            // plus one second on the retry timer.
            case "rate_limited":
                _capped = false;
                // Without a usable server hint, wait an hour.
                var wait = _retryAfter is { } r && r > TimeSpan.Zero ? r : TimeSpan.FromMinutes(60);
                _holdUntilUtc = DateTime.UtcNow + wait;
                _retry?.Change(wait + TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
                SetState(SyncState.RateLimited);
                return;
            // Server-side and unclassified HTTP failures are treated like network trouble.
            case "internal": case "http":
                Backoff(SyncState.Waiting);
                return;
            // Unknown codes are logged, step up the backoff and show Error.
            default:
                Diag.Silent("PrefsSync." + ex.Code, ex);
                Backoff(SyncState.Error);
                return;
        }
    }

    private void Backoff(SyncState s)
    {
        // Reads the wait for the current failure count before incrementing it. A pass that fails
        // after five earlier failures waits 6 hours, as does every later one.
        var wait = RetrySchedule[Math.Min(_fails, RetrySchedule.Length - 1)];
        _fails++;
        _holdUntilUtc = DateTime.UtcNow + wait;
        // The one-shot retry timer starts an automatic Retry pass once the hold has passed.
        _retry?.Change(wait, Timeout.InfiniteTimeSpan);
        SetState(s);
    }

    /// <summary>Deletes the account's server copy, unlinks this PC and turns sync off.</summary>
    public async Task<bool> WipeServerAsync()
    {
        // Takes the same semaphore as sync passes, so the wipe never overlaps a pass. It has no
        // cancellation and spends no budget.
        await _run.WaitAsync().ConfigureAwait(false);
        try
        {
            // The reply is parsed only to check it; an error reply throws, and the method returns
            // false.
            PrefsSyncWire.ParsePull(await PostAsync("wipe", PrefsSyncWire.WipePayload(), default).ConfigureAwait(false));
            _whoamiOk = false;
            _prefs.Mutate(doc => { PrefsMerge.Unlink(doc); return null; });
            // Also triggers OnPrefChanged, which shows Off a second time.
            Enabled = false;
            SetState(SyncState.Off);
            return true;
        }
        catch (Exception ex) { Diag.Silent("PrefsSync.wipe", ex); return false; }
        finally { _run.Release(); }
    }

    /// <summary>One-time browser sign-in code, or "" when none could be had. Best-effort:
    /// 4s in total, no retry, not counted against the daily budget.</summary>
    public async Task<string> WebLoginCodeAsync()
    {
        // Does not take the semaphore, so it can run during a sync pass.
        if (SafeSignedOut()) return "";
        try
        {
            // The 4-second token covers signing, sending and a possible re-sign in PostAsync.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var reply = JsonDocument.Parse(await PostAsync("weblogin", "{}", cts.Token).ConfigureAwait(false));
            string code = reply.RootElement.GetProperty("data").GetProperty("code").GetString() ?? "";
            // Accepts only 64 lowercase hex characters; any other reply gives "".
            return System.Text.RegularExpressions.Regex.IsMatch(code, "^[0-9a-f]{64}$") ? code : "";
        }
        catch (Exception ex) { Diag.Silent("PrefsSync.weblogin", ex); return ""; }
    }

    /// <summary>Exit flush only: sync when on, signed in, whoami succeeded earlier, and dirty rows
    /// exist; short hard timeout so app exit never hangs.</summary>
    private void FlushOnExit(TimeSpan limit)
    {
        // Skips the flush while waiting for network or rate-limited, since the request would most
        // likely fail again.
        if (!Enabled || SafeSignedOut() || !_whoamiOk ||
            _state is SyncState.Waiting or SyncState.RateLimited) return;
        var snap = _prefs.Snapshot();
        // Nothing is flushed while the local settings belong to another account.
        if (snap.Account != _account || !HasDirty()) return;
        using var cts = new CancellationTokenSource(limit);
        // A Push pass, so no pull. The caller blocks for at most the limit, and the token cancels
        // the pass at the same limit.
        _ = Task.Run(() => RunAsync(Trigger.Push, cts.Token)).Wait(limit);
    }

    // ---------------- request budget ----------------------------------------------
    private bool Spend()
    {
        // The UTC day as a yyyyMMdd number; the count starts again from 0 whenever this number
        // changes.
        long day = long.Parse(DateTime.UtcNow.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
        var b = _prefs.Get<long[]>("sync.budget", null);
        // Stored as [day, count]. A missing or malformed value, or an older day, counts as 0.
        long count = b != null && b.Length == 2 && b[0] == day ? b[1] : 0;
        if (count >= (_userRun ? HardDailyCap : AutoDailyCap)) return false;
        // Written before the request is sent, so failed attempts also use up budget.
        _prefs.Set("sync.budget", new[] { day, count + 1 });
        return true;
    }

    // ---------------- transport ------------------------------------------------------
    /// <summary>One signed POST, with one immediate re-sign on a stale clock or a replayed
    /// nonce. Every attempt counts against the daily budget, except wipe and weblogin.</summary>
    private async Task<string> PostAsync(string action, string payload, CancellationToken ct)
    {
        // At most two attempts: a second one follows only a stale or replay reply to the first.
        for (int attempt = 0; ; attempt++)
        {
            // Each attempt spends budget, except wipe and weblogin.
            if (action != "wipe" && action != "weblogin" && !Spend()) throw new PrefsWireException("budget", "daily cap");
            long ts = ApiSigner.UnixNow();
            string nonce = PrefsSyncWire.NewNonce();
            // Signs a challenge built from the action, timestamp, nonce and payload; a new
            // timestamp and nonce are made on each attempt.
            var (pub, sig) = await _sign(PrefsSyncWire.Challenge(action, ts, nonce, payload)).ConfigureAwait(false);
            if (string.IsNullOrEmpty(pub) || string.IsNullOrEmpty(sig))
                throw new PrefsWireException("no_key", "device key");
            string body = PrefsSyncWire.Body(pub, ts, nonce, sig, payload);
            // Bodies over 65536 UTF-8 bytes fail locally with the same too_large code the server
            // uses, so PushAllAsync halves its batch.
            if (Encoding.UTF8.GetByteCount(body) > 65536)
                throw new PrefsWireException("too_large", "body");
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(PrefsSyncWire.UrlFor(action), content, ct).ConfigureAwait(false);
            // The body is read before checking the status because error replies carry the error
            // code.
            string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return text;
            int status = (int)resp.StatusCode;
            // 429 is the route's rate limit hit: back off hard, never retry instantly.
            if (status == 429)
            {
                // Uses the header's delta, or its date minus now; with neither, the delay stays
                // null and the one-hour default applies.
                _retryAfter = resp.Headers.RetryAfter?.Delta
                    ?? (resp.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
                throw new PrefsWireException("rate_limited", "429");
            }
            string code = ErrorCode(text);
            // Learns the server clock from the response Date header, when it has one, then
            // re-signs at once.
            if (code == "stale" && attempt == 0)
            {
                long serverTime = ApiSigner.ServerUnixFrom(null, resp.Headers.Date);
                if (serverTime > 0) ApiSigner.LearnServerTime(serverTime, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                continue;          // one immediate re-sign with the corrected clock
            }
            if (code == "replay" && attempt == 0) continue;   // fresh nonce at next loop top
            // A reply without a code becomes internal for 5xx statuses and http otherwise.
            if (code.Length == 0) code = status >= 500 ? "internal" : "http";
            throw new PrefsWireException(code, "HTTP " + status);
        }
    }

    /// <summary>
    /// Reuses the pull parser to pull an error code out of a reply. Unparseable text, or any other
    /// failure, gives "".
    /// </summary>
    private static string ErrorCode(string text)
    {
        try { PrefsSyncWire.ParsePull(text); return ""; }
        catch (PrefsWireException ex) { return ex.Code == "bad_json" ? "" : ex.Code; }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Safe to call more than once; the flag also stops later kicks and pref callbacks from
    /// starting new work.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _prefs.Changed -= OnPrefChanged; } catch (Exception) { }
        _debounce?.Dispose();
        _periodic?.Dispose();
        _retry?.Dispose();
        _http.Dispose();
    }
}
