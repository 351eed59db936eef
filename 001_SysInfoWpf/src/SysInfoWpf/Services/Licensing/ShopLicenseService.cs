using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using DeviceSecurity;
using Localization;
using Microsoft.Win32;
using SysInfoWpf.Godmode;

namespace SysInfoWpf.Services.Licensing;

public sealed partial class ShopLicenseService
{
    public static ShopLicenseService Instance => SharedInstance.Value;

    private static HttpClient CreateHttpClient()
    {
        HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            // If the user agent cannot be parsed, the client is still returned, with no custom
            // user agent and the 20 s timeout.
            client.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.StringResource231() + GetOsName());
        }
        catch (Exception)
        {
        }

        return client;
    }

    public const string ApiUrl = "https://license-api.example/evvovo/api/v1/license/shop.php";

    private readonly object StateLock = new();

    private readonly SemaphoreSlim refreshGate = new(1, 1);

    private Action? OnChanged;

    private Action<ShopStatus>? activatedHandlers;

    public event Action? Changed
    {
        add
        {
            // Lock-free add: if another thread swapped the delegate between the read and the
            // compare-exchange, the loop rereads and retries, so no subscription is lost.
            Action? current;
            do
            {
                current = OnChanged;
            }
            while (Interlocked.CompareExchange(ref OnChanged, (Action?)Delegate.Combine(current, value), current) != current);
        }
        remove
        {
            Action? current;
            do
            {
                current = OnChanged;
            }
            while (Interlocked.CompareExchange(ref OnChanged, (Action?)Delegate.Remove(current, value), current) != current);
        }
    }

    public event Action<ShopStatus>? Activated
    {
        add
        {
            Action<ShopStatus>? current;
            do
            {
                current = activatedHandlers;
            }
            while (Interlocked.CompareExchange(ref activatedHandlers, (Action<ShopStatus>?)Delegate.Combine(current, value), current) != current);
        }
        remove
        {
            Action<ShopStatus>? current;
            do
            {
                current = activatedHandlers;
            }
            while (Interlocked.CompareExchange(ref activatedHandlers, (Action<ShopStatus>?)Delegate.Remove(current, value), current) != current);
        }
    }

    private string LatestPolicyToken = StringTable.StringResource1();

    private string LatestLeaseToken = StringTable.StringResource1();

    private string LicenseKey = StringTable.StringResource1();

    private long MaxVersion;

    private long HighWaterMark;

    private long LastSeen;

    private string InstallationId = StringTable.StringResource1();

    private long LastCounter;

    private bool Offline;

    private DeviceIdentity? Device;

    private long ClockFloor;

    private long? ClockSkew;

    private bool Disabled;

    private volatile bool ActivationBlocked;

    private volatile bool PerpetualBlocked;

    private ShopPolicy Policy = ShopPolicy.Floor();

    private ShopHwSet Hardware = new ShopHwSet();

    private GhostOfflineToken? OfflineToken;

    private bool SuperOfflineActive;

    private GhostOfflineCore.Meta? OfflineMeta;

    private string HardwareId = StringTable.StringResource1();

    private bool HadLicense;

    private bool GraceMode;

    private string HardwareLabel = StringTable.StringResource1();

    private byte[]? LastSignature;

    private bool OfflineStateLoaded;

    private bool HasKeyMark;

    private static volatile bool TempCapWarned;

    private long EarliestExpiry;

    private long EmergencyLockUntil;

    private string offlineNotice = StringTable.StringResource1();

    private string lastFailureDetail = StringTable.StringResource1();

    private LicenseState Snapshot = LicenseState.CreateInitial();

    private Task? RefreshTask;

    private Task? loadTask;

    private Timer? refreshTimer;

    private Timer? retryTimer;

    private int tickCount;

    private long LastConfirmTime;

    private int failureCount;

    private long backoffUntilTicks;

    private long retryAfterUntilTicks;

    private long LastRefreshTick;

    private string LastStateKey = StringTable.StringResource1();

    private readonly object PersistLock = new();

    /// <summary>
    /// 21600 s is six hours.
    /// </summary>
    private const long MaxRetryAfterSeconds = 21600L;

    public const string AccountApiUrl = "https://license-api.example/evvovo/api/v1/license/index.php";

    public const string PortalUrl = "https://license-api.example/evvovo/portal/";

    private Timer? paymentWatchTimer;

    private long paymentWatchUntilTicks;

    private long paymentWatchStartTicks;

    private long NextWaitTick;

    private long ActivatedExpiry;

    private const string LegacyStoreKeyA = "emgf";

    private const string LegacyStoreKeyB = "emgu";

    private const int RetryLimit = 5;

    private const int IdleIntervalSeconds = 300;

    private static long EmergencyLockStamp;

    private static int EmergencyWrongAttempts;

    private static long EmergencyLockTick;

    private const string GhostPingUrl = "https://license-api.example/evvovo/api/v1/license/ghost_ping.php";

    /// <summary>
    /// 2592000 s is 30 days.
    /// </summary>
    internal const long GraceSeconds = 2592000L;

    private static byte[]? MachineKeyCache;

    private const string LicenseRegistryPath = "SOFTWARE\\EVVOVO\\shoplic";

    private const string RegistryValueName = "s";

    private static bool DirAclApplied;

#if false // repeat of NCryptOpenStorageProvider, NCryptGetProperty, NCryptFreeObject in ShopLicenseService.Offline.cs
    [global::System.Runtime.InteropServices.DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int NCryptOpenStorageProvider(out nint p0, string p1, int p2);

    [global::System.Runtime.InteropServices.DllImport("ncrypt.dll", EntryPoint = "NCryptGetProperty", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int NCryptGetProperty(nint p0, string p1, byte[] p2, int p3, out int p4, int p5);

    [global::System.Runtime.InteropServices.DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
    private static extern int NCryptFreeObject(nint p0);
#endif

    /// <summary>
    /// Private constructor; the only instance comes from Instance.
    /// </summary>
    private ShopLicenseService()
    {
    }

    private static string ReadMachineRegistryValue()
    {
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(StringTable.StringResource232());
            // The 64-bit view makes a 32-bit process read the same value as a 64-bit one. A
            // missing key or value gives an empty string.
            return ((key?.GetValue(StringTable.StringResource233()) as string) ?? StringTable.StringResource1()).Trim();
        }
        catch (Exception)
        {
            return StringTable.StringResource1();
        }
    }

    private static (string, string, string) LoadLicenseFiles()
    {
        try
        {
            string machineValue = ReadMachineRegistryValue();
            string[] folders = new string[]
            {
                AppContext.BaseDirectory,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringTable.StringResource234())
            };
            foreach (string folder in folders)
            {
                string path = Path.Combine(folder ?? StringTable.StringResource1(), StringTable.StringResource235());
                // Files over 4096 bytes are skipped. The application folder is searched before the
                // common data folder, and the first file that yields a non-empty batch wins.
                if (File.Exists(path) && new FileInfo(path).Length <= 4096L)
                {
                    string content = File.ReadAllText(path, Encoding.ASCII).Trim();
                    string batch = ShopGhost.BatchOf(content, ShopLicenseKeys.Ring, machineValue);
                    if (batch.Length > 0)
                    {
                        return (content, batch, machineValue);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource236(), ex);
        }

        // With no usable file, or on any exception, all three parts are empty.
        return (StringTable.StringResource1(), StringTable.StringResource1(), StringTable.StringResource1());
    }

    private static bool IsLicenseFileValid(ShopPolicy policy)
    {
        return ShopGhost.FileValid(BuildInfoLazy.Value.Item2, policy);
    }

    private void EnsureLoadStarted()
    {
        lock (StateLock)
        {
            // Once RefreshTask is set, later calls return without starting another load, so
            // concurrent callers share one load.
            if (RefreshTask != null)
            {
                return;
            }

            loadTask = Task.Run(new Action(RunRefreshCycle));
            // RefreshTask is the continuation, not the load itself. Waiting on it therefore also
            // waits for HandleTaskDone. Both continuations run on the default scheduler, never on
            // the caller's synchronization context.
            RefreshTask = loadTask.ContinueWith(new Action<Task>(HandleTaskDone), TaskScheduler.Default);
            RefreshTask.ContinueWith(new Action<Task>(OnBackgroundCompleted), TaskScheduler.Default);
        }
    }

    public void StartBackground()
    {
        try
        {
            EnsureLoadStarted();
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource237(), ex);
        }
    }

    public bool IsAllowed(string featureId, out string message)
    {
        FeatureState state = StateOf(featureId);
        message = ShopEvaluator.MessageFor(GetSnapshot().Policy, state);
        return ShopEvaluator.IsUsable(state);
    }

    public bool IsAllowedCli(string featureId, int timeoutMs = 30000)
    {
        try
        {
            EnsureLoadStarted();

            bool completed;
            try
            {
                // Wait throws for a negative timeout other than -1, so negatives are clamped to 0
                // and mean an immediate check. A faulted refresh also throws here; it is counted
                // as completed so the current state is still evaluated.
                completed = RefreshTask!.Wait(Math.Max(0, timeoutMs));
            }
            catch (Exception)
            {
                completed = true;
            }

            if (completed)
            {
                return ShopEvaluator.IsUsable(StateOf(featureId));
            }

            LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource239(), StringTable.StringResource240() + timeoutMs + StringTable.StringResource241(), null);
            // When the refresh times out, the result comes from a snapshot. Building the snapshot
            // may itself block up to 5 s on the initial load.
            return ShopEvaluator.IsUsable(EvaluateFeature(GetStateSnapshot(), featureId));
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource242(), ex);
            return false;
        }
    }

    private void InitializeState()
    {
        try
        {
            try
            {
                Device = DeviceKeyProvider.CreateDeviceIdentity();
            }
            catch (Exception ex)
            {
                LicenseLog.WriteSilentLog(StringTable.StringResource314(), ex);
            }

            RefreshHardwareSet();
            ClockFloor = GetLastEventTime();
            if (string.IsNullOrEmpty(InstallationId))
            {
                // An installation id is generated only when none is set.
                InstallationId = Guid.NewGuid().ToString(StringTable.StringResource65());
            }

            // All offline sources are loaded before the policy reload and Recompute, so the first
            // computed state already reflects them. SaveState runs after the lock is released.
            RefreshOfflineGhost();
            ApplySuperEnvelope();
            LoadOfflineState();
            SelectBestTemp();
            lock (StateLock)
            {
                ReloadPolicy();
            }

            lock (StateLock)
            {
                Recompute(true, false);
                QueueClockSave();
            }

            SaveState();
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource315(), ex);
        }
    }

    private LicenseState GetStateSnapshot()
    {
        try
        {
            // Waits at most 5 s for the initial load. A faulted load is ignored so that a snapshot
            // is still produced.
            loadTask?.Wait(5000);
        }
        catch (Exception)
        {
        }

        try
        {
            // Each source is reread only while it is still missing, so repeated snapshots do not
            // repeat the loads.
            if (OfflineToken == null)
            {
                RefreshOfflineGhost();
            }

            if (!SuperOfflineActive)
            {
                ApplySuperEnvelope();
            }

            if (ActivatedExpiry == 0L)
            {
                SelectBestTemp();
            }

            if (OfflineMeta == null)
            {
                OfflineMeta = ReadOfflineMeta(false);
            }
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource243(), ex);
        }

        lock (StateLock)
        {
            // A floor policy means none has been loaded yet, so loading is retried on every
            // snapshot until one succeeds.
            if (Policy.IsFloor)
            {
                ReloadPolicy();
            }

            Recompute(true, true);
            return Snapshot;
        }
    }

    public FeatureState StateOf(string featureId)
    {
        try
        {
            if (RefreshTask == null || !RefreshTask.IsCompleted)
            {
                // Fast path while the background load is unfinished and a license file batch
                // exists. The call waits up to 3 s for the load, then treats a valid license file
                // as active under the policy held at that moment. Otherwise it falls through to
                // the full snapshot.
                if (BuildInfoLazy.Value.Item2.Length > 0)
                {
                    EnsureLoadStarted();
                    try
                    {
                        loadTask?.Wait(3000);
                    }
                    catch (Exception)
                    {
                    }

                    ShopPolicy policy;
                    lock (StateLock)
                    {
                        policy = Policy;
                    }

                    if (IsLicenseFileValid(policy))
                    {
                        return ShopEvaluator.StateOf(policy, featureId, true, false, false, IntegrityGuard.Tampered);
                    }
                }
            }

            return EvaluateFeature(GetSnapshot(), featureId);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource244(), ex);
            // Any failure yields the floor policy with every flag false.
            return ShopEvaluator.StateOf(ShopPolicy.Floor(), featureId, false, false, false, false);
        }
    }

    private FeatureState EvaluateFeature(LicenseState state, string featureId)
    {
        try
        {
            // An active beta window overrides the policy and makes every feature free.
            if (BetaEdition.ActiveAt(state.CheckedAt))
            {
                return FeatureState.Free;
            }

            return ShopEvaluator.StateOf(state.Policy, featureId, state.Status2.IsActive, state.Verified && !state.HasLease, BuildOfflineMeta(state.Policy), IntegrityGuard.Tampered);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource244(), ex);
            return ShopEvaluator.StateOf(ShopPolicy.Floor(), featureId, false, false, false, false);
        }
    }

    public string MessageFor(string featureId)
    {
        return ShopEvaluator.MessageFor(GetSnapshot().Policy, StateOf(featureId));
    }

    public ShopStatus Status => GetSnapshot().Status2;

    public string StatusText
    {
        get
        {
            LicenseState state = GetSnapshot();
            if (BetaEdition.ActiveAt(state.CheckedAt))
            {
                return StringTable.StringResource245() + BetaEdition.ExpiresUtc.ToLocalTime().ToString(StringTable.StringResource220());
            }

            if (state.Policy.Enforce && BuildOfflineMeta(state.Policy) && !state.Status2.IsActive)
            {
                return StringTable.StringResource246();
            }

            if (state.Expired && !state.Status2.IsActive)
            {
                return StringTable.StringResource247();
            }

            return state.Status2.Text(Bootstrap.Instance2.UnixToDateTime);
        }
    }

    public bool IsBetaVersion
    {
        get
        {
            if (BetaEdition.IsBeta)
            {
                return true;
            }

            ShopPolicy policy;
            lock (StateLock)
            {
                policy = Policy;
            }

            return BuildOfflineMeta(policy);
        }
    }

    private static bool BuildOfflineMeta(ShopPolicy policy)
    {
        try
        {
            // Only policies that list free versions can mark this OS as beta. Any exception counts
            // as not beta.
            return policy is { HasFreeVersions: true } && policy.IsBetaVersion(GetOsName());
        }
        catch (Exception)
        {
            return false;
        }
    }

    public long SecondsLeftNow
    {
        get
        {
            try
            {
                lock (StateLock)
                {
                    ShopLease? lease = Snapshot.Lease;
                    // -1 means no countdown: there is no lease, the lease is perpetual, or it has
                    // no display expiry.
                    if (lease == null || lease.Perpetual || lease.DisplayExpiresAt == 0L)
                    {
                        return -1L;
                    }

                    // The earlier of display expiry and real expiry counts, and the result never
                    // drops below 0. For example, with display 1000, expiry 900 and now 950, the
                    // result is 0.
                    long num = Math.Min(lease.DisplayExpiresAt, lease.ExpiresAt);
                    return Math.Max(0L, num - GetEffectiveNow());
                }
            }
            catch (Exception)
            {
                return -1L;
            }
        }
    }

    public void RecomputeNow()
    {
        try
        {
            lock (StateLock)
            {
                Recompute(true, false);
            }

            NotifyIfChanged(false);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource248(), ex);
        }
    }

    public string ReloadResultText()
    {
        ShopStatus status = GetSnapshot().Status2;
        // Perpetual is checked before the general active case, so a perpetual license never shows
        // a day count.
        if (status.Kind == ShopStatusKind.Perpetual)
        {
            return StringTable.StringResource249() + status.SourceText() + (string.IsNullOrEmpty(status.PlanName) ? StringTable.StringResource1() : StringTable.StringResource250() + status.PlanName) + StringTable.StringResource251();
        }

        if (status.IsActive)
        {
            return StringTable.StringResource249() + status.SourceText() + StringTable.StringResource252() + status.DaysLeft + StringTable.StringResource253();
        }

        if (status.Kind == ShopStatusKind.ClockRollback)
        {
            return StringTable.StringResource254();
        }

        if (status.Kind == ShopStatusKind.NotRequired)
        {
            return StringTable.StringResource255();
        }

        string text;
        lock (StateLock)
        {
            // An offline notice takes precedence over the last failure code.
            text = (offlineNotice.Length > 0 ? offlineNotice : ResolveStatusLabel(lastFailureDetail));
        }

        return StringTable.StringResource256() + (string.IsNullOrEmpty(text) ? StringTable.StringResource258() : StringTable.StringResource257() + text);
    }

    private static string ResolveStatusLabel(string code)
    {
        // Null is returned unchanged; the caller's IsNullOrEmpty check handles it.
        if (code == null)
        {
            return code;
        }

        if (code.Length == 0)
        {
            return StringTable.StringResource1();
        }

        if (code == StringTable.StringResource259())
        {
            return StringTable.StringResource268();
        }

        if (code == StringTable.StringResource260())
        {
            return StringTable.StringResource269();
        }

        if (code == StringTable.StringResource262())
        {
            return StringTable.StringResource271();
        }

        if (code == StringTable.StringResource267())
        {
            return StringTable.StringResource275();
        }

        if (code == StringTable.StringResource261())
        {
            return StringTable.StringResource270();
        }

        if (code == StringTable.StringResource27())
        {
            return StringTable.StringResource274();
        }

        if (code == StringTable.StringResource263())
        {
            return StringTable.StringResource272();
        }

        // This code maps to an empty label, which makes ReloadResultText print the text without
        // detail.
        if (code == StringTable.StringResource264())
        {
            return StringTable.StringResource1();
        }

        if (code == StringTable.StringResource266())
        {
            return StringTable.StringResource276();
        }

        if (code == StringTable.StringResource265())
        {
            return StringTable.StringResource273();
        }

        return code;
    }

    public void WatchForPayment(int minutes = 40)
    {
        try
        {
            // Minutes are clamped to 1..120, so the default 40 gives 2,400,000 ms. The timer is
            // created only once and ticks every 15 s; later calls only move the deadline.
            paymentWatchUntilTicks = Environment.TickCount64 + Math.Clamp(minutes, 1, 120) * 60000L;
            if (paymentWatchTimer == null)
            {
                paymentWatchTimer = new Timer(new TimerCallback(HandleRefreshTick), null, 15000, 15000);
            }
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource277(), ex);
        }
    }

    public string DebugInfo()
    {
        LicenseState state = GetSnapshot();
        (string, string, string) buildInfo = BuildInfoLazy.Value;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(StringTable.StringResource278() + StatusText);
        sb.AppendLine(StringTable.StringResource279() + (state.Policy.IsFloor ? StringTable.StringResource280() : StringTable.StringResource144() + state.Policy.Revision) + (state.Policy.Enforce ? StringTable.StringResource282() : StringTable.StringResource281()));
        string source = state.Status2.SourceText();
        if (source.Length == 0)
        {
            source = state.HasLease ? StringTable.StringResource285() + buildInfo.Item2 + StringTable.StringResource222() : (state.Lease != null ? StringTable.StringResource284() : StringTable.StringResource283());
        }

        sb.AppendLine(StringTable.StringResource286() + source + (string.IsNullOrEmpty(state.Status2.PlanName) ? StringTable.StringResource1() : StringTable.StringResource250() + state.Status2.PlanName));
        sb.AppendLine(StringTable.StringResource287() + (ActivationBlocked || PerpetualBlocked ? StringTable.StringResource289() : StringTable.StringResource288()));
        sb.AppendLine(StringTable.StringResource290() + (state.Lease == null ? StringTable.StringResource292() : (state.Lease.Perpetual ? StringTable.StringResource291() : FormatUnixTime(state.Lease.ExpiresAt))));
        // A negative PlanExpiresAt hides the line. Zero prints the same label as a perpetual
        // lease.
        if (state.Lease != null && state.Lease.PlanExpiresAt >= 0L && !state.Lease.Perpetual)
        {
            sb.AppendLine(StringTable.StringResource293() + (state.Lease.PlanExpiresAt == 0L ? StringTable.StringResource291() : FormatUnixTime(state.Lease.PlanExpiresAt)));
        }

        sb.AppendLine(StringTable.StringResource294() + (buildInfo.Item2.Length > 0 ? StringTable.StringResource296() + buildInfo.Item2 + StringTable.StringResource222() + (IsLicenseFileValid(state.Policy) ? StringTable.StringResource1() : StringTable.StringResource297()) : StringTable.StringResource295()));
        lock (StateLock)
        {
            sb.AppendLine(StringTable.StringResource298() + (Disabled ? StringTable.StringResource299() : StringTable.StringResource295()));
            sb.AppendLine(StringTable.StringResource300() + (state.Verified ? StringTable.StringResource299() : StringTable.StringResource295()));
            sb.AppendLine(StringTable.StringResource301() + FormatUnixTime(LastCounter));
            // Only the first 8 characters of the installation id are printed.
            sb.AppendLine(StringTable.StringResource302() + (string.IsNullOrEmpty(InstallationId) ? StringTable.StringResource292() : InstallationId.Substring(0, Math.Min(8, InstallationId.Length)) + StringTable.StringResource303()));
            string? thumbprint = Device?.Thumbprint;
            // The thumbprint is shown only when it has at least 12 characters, and then only those
            // 12.
            sb.AppendLine(StringTable.StringResource304() + (thumbprint != null && thumbprint.Length >= 12 ? thumbprint.Substring(0, 12) + StringTable.StringResource305() + Device!.KeyKind + StringTable.StringResource222() : StringTable.StringResource292()));
            if (!state.Status2.IsActive)
            {
                if (offlineNotice.Length > 0)
                {
                    sb.AppendLine(StringTable.StringResource306() + offlineNotice);
                }
                else if (lastFailureDetail.Length > 0)
                {
                    sb.AppendLine(StringTable.StringResource307() + lastFailureDetail + StringTable.StringResource308() + ResolveStatusLabel(lastFailureDetail));
                }
            }
        }

        if (BetaEdition.IsBeta)
        {
            sb.AppendLine(StringTable.StringResource309() + BetaEdition.ExpiresUtc.ToLocalTime().ToString(StringTable.StringResource220()));
        }

        // TrimEnd drops the newline after the last line.
        return sb.ToString().TrimEnd();
    }

    public void ResetLocal()
    {
        try
        {
            lock (StateLock)
            {
                // The license key, offline token and sign-out flag are kept. Only tokens, policy,
                // clock tracking and the disabled flag are cleared.
                LatestLeaseToken = StringTable.StringResource1();
                LatestPolicyToken = StringTable.StringResource1();
                Policy = ShopPolicy.Floor();
                HighWaterMark = 0L;
                LastSeen = 0L;
                ClockSkew = null;
                Disabled = false;
                LastCounter = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Recompute(true, false);
            }

            SaveState();
            NotifyIfChanged(true);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource310(), ex);
        }
    }

    public void ResetAll()
    {
        try
        {
            foreach (int scope in new int[] { 0, 1, 2, 3 })
            {
                try
                {
                    // Each scope is removed separately, so one failure does not stop the rest.
                    LicenseStore.RemoveArtifacts(scope);
                }
                catch (Exception ex)
                {
                    LicenseLog.WriteSilentLog(StringTable.StringResource311(), ex);
                }
            }

            // Unlike ResetLocal, this also drops the license key and offline token and marks the
            // user signed out.
            lock (StateLock)
            {
                LatestLeaseToken = StringTable.StringResource1();
                LatestPolicyToken = StringTable.StringResource1();
                Policy = ShopPolicy.Floor();
                LicenseKey = StringTable.StringResource1();
                OfflineToken = null;
                SuperOfflineActive = false;
                HighWaterMark = 0L;
                LastSeen = 0L;
                ClockSkew = null;
                Disabled = false;
                Offline = true;
                LastCounter = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Recompute(true, false);
            }

            SaveState();
            NotifyIfChanged(true);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource312(), ex);
        }
    }

    public void Logout()
    {
        try
        {
            lock (StateLock)
            {
                // Only the lease token is dropped; the policy and license key stay.
                Offline = true;
                LatestLeaseToken = StringTable.StringResource1();
                LastCounter = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Recompute(true, false);
            }

            SaveState();
            NotifyIfChanged(true);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource313(), ex);
        }
    }

    public bool IsSignedOut
    {
        get
        {
            lock (StateLock)
            {
                return Offline;
            }
        }
    }

    private static bool HasKeyPrefix(byte[] data)
    {
        // The data must be strictly longer than the seed, so at least one byte follows the prefix.
        return data.Length > AsciiSeedBytes.Length && data.AsSpan(0, AsciiSeedBytes.Length).SequenceEqual(AsciiSeedBytes);
    }

    public bool WifiSuppressed => ActivationBlocked || PerpetualBlocked;

    public void SetWifiSuppressed(bool on)
    {
        // Both flags are volatile and are written outside StateLock, so WifiSuppressed can read
        // them without locking.
        ActivationBlocked = on;
        PerpetualBlocked = on;
        lock (StateLock)
        {
            LatestLeaseToken = StringTable.StringResource1();
            // Zero here, unlike the current time used by the other reset paths. A fresh check then
            // runs in the background.
            LastCounter = 0L;
            Recompute(true, false);
        }

        NotifyIfChanged(true);
        Task.Run(new Func<Task>(RunCheckAsync));
    }

    private void OnRetryRequested(object? sender, EventArgs e)
    {
        try
        {
            Timer? timer = retryTimer;
            if (timer == null)
            {
                // Created disabled (-1, -1); it is armed only by the Change call below.
                timer = new Timer(new TimerCallback(OnRefreshTick), null, -1, -1);
                retryTimer = timer;
            }

            // One-shot after 5 s. Each new request pushes the tick back, so bursts of retry
            // requests collapse into one refresh.
            timer.Change(5000, -1);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource316(), ex);
        }
    }

    private void OnPollTick()
    {
        try
        {
            tickCount++;
            lock (StateLock)
            {
                QueueClockSave();
                Recompute(true, false);
            }

            // Only every third poll tick goes online. ClockFloor only rises through Math.Max, so
            // it never moves back.
            if (tickCount % 3 == 0)
            {
                ClockFloor = Math.Max(ClockFloor, GetLastEventTime());
                // The task is discarded, so its exceptions are not observed here.
                _ = RefreshOnlineAsync(false);
            }

            NotifyIfChanged(false);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource317(), ex);
        }
    }

    private void TouchLocalStamp()
    {
        lock (StateLock)
        {
            LastCounter = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        SaveState();
    }

    private void ScheduleBackoff(TimeSpan? retryAfter = default)
    {
        // The count stops at 10, so long outages cannot push it further.
        failureCount = Math.Min(failureCount + 1, 10);
        // Doubles from 60 s per consecutive failure and is capped at one hour: failures 1, 2, 3
        // give 60, 120 and 240 s, and failure 6 gives 1920 s. From failure 7 on, 60 << 6 is 3840
        // s, which is capped to 3600. Capping the shift at 6 keeps the shift from growing without
        // bound.
        long delaySeconds = Math.Min(3600L, 60L << Math.Min(6, failureCount - 1));
        // TickCount64 is monotonic, so changing the wall clock does not shorten or lengthen the
        // backoff.
        backoffUntilTicks = Environment.TickCount64 + delaySeconds * 1000L;
        if (retryAfter.HasValue)
        {
            // The server's wait is clamped to between 1 s and MaxRetryAfterSeconds and then
            // truncated to whole seconds. For example, 0.4 s becomes 1 s, 30000 s becomes 21600 s,
            // and a Retry-After date already in the past becomes 1 s.
            retryAfterUntilTicks = Environment.TickCount64 + (long)Math.Min(MaxRetryAfterSeconds, Math.Max(1d, retryAfter.Value.TotalSeconds)) * 1000L;
        }
    }

    private void ResetBackoff()
    {
        failureCount = 0;
        // retryAfterUntilTicks is left untouched, so a server-requested wait still runs to its end
        // after a success.
        backoffUntilTicks = 0L;
    }

    private static TimeSpan? ParseRetryAfter(HttpResponseMessage response)
    {
        try
        {
            RetryConditionHeaderValue? retryAfter = response.Headers.RetryAfter;
            if (retryAfter == null)
            {
                // A response with no Retry-After header is treated as asking for five minutes.
                return TimeSpan.FromMinutes(5);
            }

            if (retryAfter.Delta.HasValue)
            {
                return retryAfter.Delta;
            }

            if (retryAfter.Date.HasValue)
            {
                // A past date gives a negative span; ScheduleBackoff raises it to 1 s.
                return retryAfter.Date.Value - DateTimeOffset.UtcNow;
            }
        }
        catch (Exception)
        {
        }

        return TimeSpan.FromMinutes(5);
    }
}
