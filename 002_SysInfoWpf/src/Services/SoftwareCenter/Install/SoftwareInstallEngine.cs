/*
 * Installs one catalog package: CanInstall gates the request, then InstallAsync takes one path.
 * The path is winget, prefetch, download-only, zip, portable copy or running a setup. Every step
 * is appended to one trace, which Finish copies into the result. Bytes come from the local cache,
 * the shared cache, or DownloadAsync, which resumes a .part file, repairs bad 4 MiB chunks and
 * re-checks each redirect host. VerifyLocked checks size, SHA-256 and signer, then keeps the file
 * open for reading until the run ends. RunInstallerAsync adds busy retries and an optional
 * watchdog; the static Gates map and the MsiStuck flag carry state across calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// Downloads, verifies and runs one approved installer.
/// Every step logs to the result's technical trace.
/// </summary>
public sealed class SoftwareInstallEngine : ISoftwareInstaller
{
    /// <summary>
    /// DownloadAsync checks this before sending each request, so at most five redirects are
    /// followed: the sixth would raise the counter to 6 and fail as SourceUnavailable.
    /// RepairChunkAsync allows the same number of hops.
    /// </summary>
    public const int MaxRedirects = 5;
    /// <summary>
    /// Size cap used only when the catalog gives no size; with a known size the cap is that size
    /// instead. 4,294,967,296 bytes is 2^32, 4 GiB.
    /// </summary>
    public const long MaxDownloadBytes = 4_294_967_296; // 4 GB guard
    /// <summary>
    /// Limit on the sum of declared uncompressed entry lengths; ExtractZip tests it in the first
    /// pass, before anything is written, and rejects the archive as UnsafeArchive.
    /// </summary>
    public const long MaxZipTotalBytes = 4_294_967_296; // 4 GB
    /// <summary>
    /// Entry count limit, tested before any single entry is examined.
    /// </summary>
    public const int MaxZipEntries = 20_000;
    /// <summary>
    /// Only entries over 1 MiB are tested: a 10 KB compressed entry may expand to 2,000 KB, so a 3
    /// MB entry with that compressed size is rejected.
    /// </summary>
    public const long MaxZipRatio = 200;
    /// <summary>
    /// Exit codes interpreted by MapExitCode for runs that are not update packages; 1223 is
    /// reported as UacDeclined, and 1638 counts as success only when the caller passes newerOk.
    /// </summary>
    public const int ExitUserCancelled = 1602;
    public const int ExitRebootInitiated = 1641;
    public const int ExitRebootRequired = 3010;
    public const int ExitCancelled = 1223;
    public const int ExitNewerInstalled = 1638;
    /// <summary>
    /// Per-request and per-read idle limit; CopyBodyAsync re-arms it before each read, so a slow
    /// but steady transfer keeps going while a silent socket fails after 60 s.
    /// </summary>
    public static readonly TimeSpan IoTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Run limit when no watchdog is active; WatchedHardCap takes over in the watched case when it
    /// is larger.
    /// </summary>
    public static readonly TimeSpan DefaultInstallerTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Bounds used by TotalDownloadTimeout: the minimum for a known size, and the whole deadline
    /// when the size is unknown.
    /// </summary>
    public static readonly TimeSpan MinDownloadTimeout = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan MaxDownloadTimeout = TimeSpan.FromMinutes(60);
    // floor for the whole-download deadline: 50 KB/s
    private const long MinDownloadBytesPerSecond = 51_200;
    /// <summary>
    /// Root of the local installer cache; when empty, a prefetch request ends at once as not
    /// applicable.
    /// </summary>
    public string? CacheRoot { get; set; }
    /// <summary>Shared cache: downloaded once, other machines copy the file instead of downloading it.</summary>
    public string? SharedCacheRoot { get; set; }
    /// <summary>Whether this machine may write to the shared cache.</summary>
    public bool SharedCacheWrite { get; set; }
    /// <summary>Size limit of the shared cache.</summary>
    public long SharedCacheLimitBytes { get; set; }
    /// <summary>
    /// Budget handed to InstallerCache.Store each time a verified installer is cached; default 10
    /// GiB.
    /// </summary>
    public long CacheLimitBytes { get; set; } = 10L * 1024 * 1024 * 1024;
    /// <summary>
    /// When set, AfterInstall drops the cached installer and its partial download after a success
    /// or reboot-required result.
    /// </summary>
    public bool CleanupAfterInstall { get; set; }
    /// <summary>≤0 = no download speed limit.</summary>
    public long MaxBytesPerSecond { get; set; }
    /// <summary>Checks that work folders are admin-only, and secures a newly created one.
    /// Null = only the reparse point check.</summary>
    public (Func<string, bool> IsAdminOnly, Func<string, bool> SecureExisting)? AdminDirs { get; set; }
    /// <summary>
    /// With admin-dir checks on, new work and portable folders are created through SecureExisting
    /// instead of Directory.CreateDirectory, and the update-package log is placed inside the run
    /// folder.
    /// </summary>
    private bool RequireAdminOnlyDirs => AdminDirs is not null;
    /// <summary>
    /// Wait before a network resume attempt, indexed by the zero-based attempt number; replaceable
    /// for tests.
    /// </summary>
    public Func<int, TimeSpan> NetRetryDelay { get; set; } = DownloadRetry.Delay;
    public TimeSpan InstallerTimeout { get; set; } = DefaultInstallerTimeout;
    /// <summary>
    /// Time source for the watchdog and for the Windows Installer wait deadline.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// Wait before re-running after a busy exit: 15 s × 2^n, so attempt 0 waits 15 s and attempt 1
    /// waits 30 s; with MaxBusyRetries at 2 no longer wait is reached.
    /// </summary>
    public Func<int, TimeSpan> BusyRetryDelay { get; set; } = n => TimeSpan.FromSeconds(15 * (1 << n));
    /// <summary>
    /// When null, no watchdog runs, no installer log switches are added, and there is no
    /// busy-engine wait or reboot-pending notice.
    /// </summary>
    public IInstallEnvironment? Environment { get; set; }
    /// <summary>
    /// Poll period for the watchdog loop and for WaitMsiFreeAsync.
    /// </summary>
    public TimeSpan WatchInterval { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Idle time before the watchdog reports a stall; null lets InstallWatchdog.StallFor derive it
    /// from the installer size.
    /// </summary>
    public TimeSpan? StallAfter { get; set; }
    /// <summary>
    /// Also shown, rounded to whole minutes, in the message when a watchdog stop ends a run.
    /// </summary>
    public TimeSpan GiveUpAfter { get; set; } = InstallWatchdog.DefaultGiveUp;
    /// <summary>
    /// Replaces InstallerTimeout as the run limit only while a watchdog is active and only if
    /// larger: with the defaults a watched run may take 90 minutes, an unwatched one 15.
    /// </summary>
    public TimeSpan WatchedHardCap { get; set; } = TimeSpan.FromMinutes(90);
    /// <summary>A previous installer was stopped while Windows Installer was still busy,
    /// so this app must not start a second one until Windows has been checked.</summary>
    public bool MsiStuck { get; set; }
    /// <summary>
    /// Longest time WaitMsiFreeAsync waits for a busy Windows Installer before starting the run
    /// anyway.
    /// </summary>
    public TimeSpan MsiWaitMax { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Message pair, Vietnamese then English, returned when MsiStuck is set and the engine is still
    /// busy before a new MSI-family run.
    /// </summary>
    public static readonly (string Vi, string En) MsiStuckText = (
        "Windows Installer vẫn kẹt sau khi dừng trình cài trước — nên khởi động lại máy rồi cài lại gói này",
        "Windows Installer is still stuck after the previous installer was stopped — restart the PC, then install this package again");

    /// <summary>
    /// One single-count semaphore per cache file name, shared by all instances in the process and
    /// compared case-insensitively; nothing here removes an entry, so a name seen once keeps its
    /// semaphore.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    // exe kind matching is by product name bytes inside a bounded head read
    private static readonly byte[] InnoMark1 = "JR.Inno.Setup"u8.ToArray();
    /// <summary>
    /// Either Inno marker is enough; DetectExeKind tests this pair before all other markers.
    /// </summary>
    private static readonly byte[] InnoMark2 = "Inno Setup Setup Data"u8.ToArray();
    /// <summary>
    /// Searched only in the first 4096 bytes of the head, while the other markers may appear
    /// anywhere in the 16 MiB read.
    /// </summary>
    private static readonly byte[] BurnMark = ".wixburn"u8.ToArray();
    private static readonly byte[] IsMark = "InstallShield"u8.ToArray();
    private static readonly byte[] AiMark = "Advanced Installer"u8.ToArray();
    private static readonly byte[] SqMark = "SquirrelSetup"u8.ToArray();
    private static readonly byte[] BrMark = "BitRock InstallBuilder"u8.ToArray();
    private static readonly byte[] NsisMark1 = "Nullsoft.NSIS.exehead"u8.ToArray();
    private static readonly byte[] NsisMark2 = "NullsoftInst"u8.ToArray();

    /// <summary>
    /// Host services used here: machine architecture, winget lookup, free space, signature checks
    /// and the actual process run.
    /// </summary>
    private readonly ISoftwareInstallHost _host;
    /// <summary>
    /// Private client over the caller's handler; the handler outlives the client because
    /// disposeHandler is false.
    /// </summary>
    private readonly HttpClient _http;

    public SoftwareInstallEngine(ISoftwareInstallHost host, HttpMessageHandler handler)
    {
        // Both arguments are required; a null host or handler throws before any client is built.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _http = new HttpClient(handler ?? throw new ArgumentNullException(nameof(handler)),
            disposeHandler: false)
        {
            // per-read/idle + total timeouts are linked in DownloadAsync — the client
            // timeout must not cap a huge installer mid-download
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // TryAddWithoutValidation skips the header parser, so the fixed agent string is sent as
        // given on every request from this client.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
    }

    public const string UserAgent = "EVVOVO-Installer/1";
    /// <summary>
    /// Number of re-runs after a busy exit, so a setup runs at most three times in
    /// RunInstallerAsync.
    /// </summary>
    public const int MaxBusyRetries = 2;

    /// <summary>Single fail-closed gate reused by the executor.</summary>
    public SoftwareInstallError CanInstall(SoftwarePackage? package, SoftwareVersion? version)
    {
        // Checks run in a fixed order and the first failure wins: a frozen package reports
        // CatalogNotFresh even if its version would also fail later checks.
        if (package is null || version is null) return SoftwareInstallError.NotAllowedByAction;
        if (package.InstallFrozen) return SoftwareInstallError.CatalogNotFresh;
        // This marker gets its own error before the generic Invalid check below, which would
        // otherwise report it as NotAllowedByAction.
        if (version.Invalid == "BLOCKED_BY_FRESHNESS") return SoftwareInstallError.KillSwitchBlocked;
        // modules are not installed here; third-party redistribution bundles are never run
        if (package.Module.Length > 0 || IsThirdPartyRedistBundle(package))
            return SoftwareInstallError.NotAllowedByAction;
        if (package.Action is not (PackageAction.ApprovedDirectDownload or
                                   PackageAction.ApprovedInteractiveInstall or
                                   PackageAction.ApprovedUnattendedInstall))
            return SoftwareInstallError.NotAllowedByAction;
        // Types with no adapter, and the explicit client-update marker, map to NeedsClientUpdate;
        // this also precedes the generic Invalid test so the marker is reported by name.
        if (version.Type is InstallerType.Unknown or InstallerType.Msix or InstallerType.MsStore
            || version.Invalid == "NEEDS_CLIENT_UPDATE")
            return SoftwareInstallError.NeedsClientUpdate;
        // Any other non-empty Invalid marker blocks the version.
        if (version.Invalid.Length > 0) return SoftwareInstallError.NotAllowedByAction;
        // A winget version is judged by its id only; the URL, hash and signer rules apply to
        // downloaded installers.
        if (version.Type == InstallerType.Winget)
        {
            if (!SoftwareCatalogParser.IsSafeWingetId(version.WingetId))
                return SoftwareInstallError.NotAllowedByAction;
        }
        else
        {
            if (!SoftwareCatalogParser.HostAllowed(version.Url, version.AllowedHosts))
                return SoftwareInstallError.HostNotAllowed;
            // Exactly 64 hex digits in either case; VerifyLocked later lower-cases both sides
            // before comparing.
            if (!Regex.IsMatch(version.Sha256 ?? "", "^[0-9a-fA-F]{64}$"))
                return SoftwareInstallError.NotAllowedByAction;
            // Types checked by signature need an expected signer, or VerifyLocked would have
            // nothing to match the certificate against.
            if (NeedsSigner(version.Type) && string.IsNullOrWhiteSpace(version.SignerSubject))
                return SoftwareInstallError.NotAllowedByAction;
        }
        // Checked after the type rules, so an unknown type reports NeedsClientUpdate rather than
        // WrongArchitecture.
        if (!ArchOk(_host.MachineArch, version.Arch))
            return SoftwareInstallError.WrongArchitecture;
        // The host is asked for winget here and asked again in InstallWingetAsync before the run.
        if (version.Type == InstallerType.Winget && string.IsNullOrEmpty(_host.FindWinget()))
            return SoftwareInstallError.WingetMissing;
        return SoftwareInstallError.None;
    }

    /// <summary>
    /// A neutral package fits any machine. Otherwise an X86 machine takes only X86, X64 takes X86
    /// or X64, Arm64 takes all three, and any other machine value takes nothing; machine X64 with
    /// package Arm64 gives false.
    /// </summary>
    public static bool ArchOk(CpuArch machine, CpuArch pkg)
    {
        if (pkg == CpuArch.Neutral) return true;
        return machine switch
        {
            CpuArch.X86 => pkg is CpuArch.X86 or CpuArch.Neutral,
            CpuArch.X64 => pkg is CpuArch.X86 or CpuArch.X64,
            CpuArch.Arm64 => pkg is CpuArch.X86 or CpuArch.X64 or CpuArch.Arm64,
            _ => false,
        };
    }

    /// <summary>
    /// Types whose download must carry a trusted signature; ZipPortable is checked by size and hash
    /// only.
    /// </summary>
    private static bool NeedsSigner(InstallerType t) =>
        t == InstallerType.Msi || t == InstallerType.ExeInteractive || t == InstallerType.WebInstaller;

    /// <summary>Package identifies itself as an all-in-one packaging of other publishers' runtimes.</summary>
    public static bool IsThirdPartyRedistBundle(SoftwarePackage p)
    {
        // Joins slug and both names, lower-cased, so the keywords may appear in any of them.
        var s = (p.Slug + " " + p.NameEn + " " + p.NameVi).ToLowerInvariant();
        var allInOne = s.Contains("all-in-one") || s.Contains("all in one") || s.Contains("allinone")
                       || Regex.IsMatch(s, @"(^|[^a-z])aio([^a-z]|$)");
        var runtime = s.Contains("redist") || s.Contains("runtime") || s.Contains("vcredist") || s.Contains("visual c++");
        // Both parts are needed: 'All in One Runtime' is a bundle, while a plain 'Runtime' package
        // or an all-in-one tool without runtime words is not.
        return allInOne && runtime;
    }

    /// <summary>
    /// Matches names such as vc_redist.x64.exe or vcredist_x86.exe, case-insensitively; the
    /// vcredist_ form has no arm64 variant in this pattern.
    /// </summary>
    private static readonly Regex VcRedistName = new(
        @"^(?:vc_redist\.(x64|x86|arm64)|vcredist_(x64|x86))\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Exact Microsoft VC++ redistributable file names, signed by Microsoft, only —
    /// so a package named "Runtime..." can never receive the Already-Installed exit-code remap.</summary>
    public static bool IsMicrosoftVcRedist(SoftwareVersion? v, string? verifiedSignerSubject)
    {
        // Only the interactive exe type qualifies, and the file name is taken from the URL path,
        // not from the local copy.
        if (v is null || v.Type != InstallerType.ExeInteractive) return false;
        if (!Uri.TryCreate(v.Url, UriKind.Absolute, out var u)) return false;
        // All three must hold: the file name pattern, the exact CN value, and SymptomEngine's own
        // subject test on the verified signer.
        return VcRedistName.IsMatch(Path.GetFileName(u.AbsolutePath))
               && string.Equals(CommonName(verifiedSignerSubject), "Microsoft Corporation", StringComparison.Ordinal)
               && SymptomEngine.IsMicrosoftSubject(verifiedSignerSubject);
    }

    /// <summary>
    /// The expected signer may be a short common name ("Microsoft Corporation") or a full subject DN.
    /// A CN value matches the subject's CN exactly; a value containing '=' is parsed as RDNs and every
    /// RDN must match the subject – extra, missing or reordered components are a mismatch.
    /// </summary>
    public static bool SignerMatches(string actualSubject, string expected)
    {
        // Blank on either side is a mismatch, so an empty subject from an unsigned file does not
        // match any expected signer.
        if (string.IsNullOrWhiteSpace(actualSubject) || string.IsNullOrWhiteSpace(expected)) return false;
        if (!expected.Contains('='))
            return string.Equals(CommonName(actualSubject), expected.Trim(), StringComparison.Ordinal);
        var a = Rdns(actualSubject);
        var e = Rdns(expected);
        // Pairs are compared by position: keys ignore case, values do not. 'CN=A, O=B' against a
        // subject 'CN=A, O=B, C=X' fails on the count alone.
        return a.Count == e.Count
               && a.Zip(e, (x, y) => string.Equals(x.Key, y.Key, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(x.Value, y.Value, StringComparison.Ordinal)).All(b2 => b2);
    }

    /// <summary>
    /// First CN component of the subject, or an empty string when there is none or the subject is
    /// null.
    /// </summary>
    public static string CommonName(string? subject)
        => Rdns(subject ?? "").FirstOrDefault(kv => string.Equals(kv.Key, "CN", StringComparison.OrdinalIgnoreCase)).Value ?? "";

    /// <summary>
    /// Splits a distinguished name on commas outside double quotes and trims each part, stripping
    /// surrounding quotes from values. 'CN="A, B", O=C' gives (CN, A, B) and (O, C). A part with no
    /// '=' or starting with '=' is kept with an empty key.
    /// </summary>
    private static List<KeyValuePair<string, string>> Rdns(string dn)
    {
        var list = new List<KeyValuePair<string, string>>();
        var cur = new StringBuilder();
        void Flush()
        {
            var raw = cur.ToString().Trim();
            cur.Clear();
            var eq = raw.IndexOf('=');
            // An empty part, such as one after a trailing comma, is dropped.
            if (eq <= 0) { if (raw.Length > 0) list.Add(new("", raw)); return; }
            var v = raw[(eq + 1)..].Trim();
            if (v.Length >= 2 && v[0] == '"' && v[^1] == '"') v = v[1..^1];
            list.Add(new(raw[..eq].Trim(), v));
        }
        var q = false;
        foreach (var c in dn)
        {
            // The quote itself is still appended; only its toggling matters here, and Flush strips
            // the outer pair later.
            if (c == '"') q = !q;
            if (c == ',' && !q) Flush(); else cur.Append(c);
        }
        Flush();
        return list;
    }

    /// <summary>
    /// Every return goes through Finish or AfterInstall except the cancel path; the finally block
    /// disposes the locked file, releases the cache gate and removes the run folder unless keepDir
    /// is set.
    /// </summary>
    public async Task<SoftwareInstallResult> InstallAsync(
        SoftwareInstallRequest request, IProgress<SoftwareInstallProgress>? progress, CancellationToken ct)
    {
        var log = new StringBuilder();
        var res = new SoftwareInstallResult();
        // Per-run folder under WorkDir; left null when this run does not own it, so the finally
        // block does not delete it.
        string? dir = null;
        // The verified installer, held open with read-only sharing from verification until the
        // finally block, so its bytes cannot be replaced between check and run.
        FileStream? locked = null;
        // Holds the per-file semaphore while caching and downloading; released early once the file
        // is verified.
        SemaphoreSlim? gate = null;
        bool keepDir = false;        // download-only: hand the verified file to a human
        try
        {
            var package = request?.Package;
            var version = request?.Version;
            // request may be null here; CanInstall turns a null package or version into
            // NotAllowedByAction, which makes the later request! dereference safe.
            var gate0 = CanInstall(package, version);
            if (gate0 != SoftwareInstallError.None)
                return Finish(res, gate0, log, progress, $"can_install={gate0}");

            // Consent is checked after the gate, so a blocked package reports its own reason
            // first.
            if (!request!.UserConsented)
                return Finish(res, SoftwareInstallError.NotAllowedByAction, log, progress, "no user consent");
            var downloadOnly = IsDownloadOnly(request);
            if (downloadOnly && version!.Type == InstallerType.Winget)
                // winget is the installer itself; "only download" is not possible there
                return Finish(res, SoftwareInstallError.NotAllowedByAction, log,
                    progress, "download-only: winget would run the installer");
            // Prefetch only warms the cache, so it has nothing to do for winget or without a cache
            // root; this ends as a success with no progress report.
            if (request.PrefetchOnly)
            {
                if (version!.Type == InstallerType.Winget || string.IsNullOrEmpty(CacheRoot))
                    return Finish(res, SoftwareInstallError.None, log, null, "prefetch: n/a");
            }
            // Winget skips folders, download, hashing and caching, because winget fetches the
            // installer itself.
            if (version!.Type == InstallerType.Winget)
                return await InstallWingetAsync(request, res, log, progress, ct).ConfigureAwait(false);

            // WorkDir must be fully qualified: C:\work passes, while work or C:work fails.
            if (!IsFullPath(request.WorkDir))
                return Finish(res, SoftwareInstallError.Unknown, log, progress, "bad WorkDir");
            var zip = version.Type == InstallerType.ZipPortable;
            if (zip && !IsFullPath(request.PortableRoot))
                return Finish(res, SoftwareInstallError.Unknown, log, progress, "bad PortableRoot");
            // A reparse point on the folder or any ancestor stops the run, since a link could send
            // writes to another place.
            if (HasReparsePointOnPath(request.WorkDir) || (zip && HasReparsePointOnPath(request.PortableRoot!)))
                return Finish(res, SoftwareInstallError.Unknown, log, progress, "reparse point on WorkDir/PortableRoot");
            // With admin-dir checks on, both roots must already be admin-only; the portable root
            // is only checked here for zip packages.
            if (AdminDirs is { } ad)
            {
                if (!ad.IsAdminOnly(request.WorkDir) || (zip && !ad.IsAdminOnly(request.PortableRoot!)))
                    return Finish(res, SoftwareInstallError.Unknown, log, progress, "WorkDir/PortableRoot not admin-only");
            }

            Report(progress, SoftwareInstallStage.Preparing, "Đang chuẩn bị tải", "Preparing download");
            // Folder name is 'sc-' plus the first 12 hex digits of a new GUID, the prefix
            // CleanupStaleWorkDirs looks for.
            dir = Path.Combine(request.WorkDir, "sc-" + Guid.NewGuid().ToString("N")[..12]);
            if (!RequireAdminOnlyDirs)
                Directory.CreateDirectory(dir);
            else if (!AdminDirs!.Value.SecureExisting(dir))
            {
                // SecureExisting failed, so the finally block must not delete a folder this run
                // may not own.
                dir = null; // was never ours to delete
                return Finish(res, SoftwareInstallError.Unknown, log, progress, "run dir not admin-only");
            }

            // disk guard: installer size + 64 MB margin
            if (version.Size > 0)
            {
                // A null free-space answer skips the check. A 100 MiB installer needs at least 164
                // MiB free.
                var free = _host.FreeBytes(dir);
                const long margin = 64L * 1024 * 1024;
                if (free is { } f && f < version.Size + margin)
                {
                    return Finish(res, SoftwareInstallError.LowDiskSpace, log, progress,
                        $"free={f} need={version.Size}");
                }
            }

            // Local name comes from LocalFileName, with its extension fixed by installer type.
            var file = Path.Combine(dir, LocalFileName(version));
            // Cache entries are keyed by SHA-256 plus extension, so the same bytes from a
            // different URL share one entry.
            var cached = InstallerCache.PathFor(CacheRoot, version.Sha256, Path.GetExtension(file));
            // The partial download is keyed by hash as well, so a later run, even after a restart,
            // can resume it.
            var part = InstallerCache.PartialFor(CacheRoot, version.Sha256);   // resumable across app restarts
            SignatureCheck? sig = null;

            // serialise per installer file so two downloads of the same sha cannot
            // race on the cache copy/write
            var fileGate = cached is null ? null :
                Gates.GetOrAdd(Path.GetFileName(cached), _ => new SemaphoreSlim(1, 1));
            // Waiting honours cancellation; gate is set only after the wait succeeds, so the
            // finally block releases only a semaphore this run actually took.
            if (fileGate is not null) { await fileGate.WaitAsync(ct).ConfigureAwait(false); gate = fileGate; }

            // A prefetch whose file is already cached stops here without copying or verifying it.
            if (request.PrefetchOnly && File.Exists(cached))
                return Finish(res, SoftwareInstallError.None, log, null, "prefetch: already cached");
            // A cached copy is still fully verified; a failing copy is removed from the cache so
            // it is not offered again.
            if (InstallerCache.TryCopyOut(cached, file))
            {
                Report(progress, SoftwareInstallStage.VerifyingHash, "Đang kiểm tra mã băm và chữ ký số",
                    "Verifying hash and digital signature");
                // VerifyLocked opens the copied file and, on success, leaves it open in locked.
                var cacheVerdict = VerifyLocked(file, version, log, out locked, out sig);
                if (cacheVerdict == SoftwareInstallError.None)
                {
                    log.AppendLine("cache hit: " + Path.GetFileName(cached));
                    res.UsedUrl = "cache:" + Path.GetFileName(cached);
                    res.FromCache = true;
                    // A verified local hit is also offered to the shared cache, subject to
                    // SharedCacheWrite and its size limit.
                    InstallerCache.StoreShared(SharedCacheRoot, SharedCacheWrite, version.Sha256,
                        Path.GetExtension(file), locked, SharedCacheLimitBytes);
                }
                else
                {
                    log.AppendLine("cache rejected: " + cacheVerdict);
                    InstallerCache.Delete(cached);
                    TryDelete(file);
                }
            }
            // No usable local copy: try the shared cache, whose file is accepted only if the same
            // VerifyLocked check passes in the callback.
            if (locked is null)
            {
                FileStream? sharedLocked = null;
                SignatureCheck? sharedSig = null;
                if (InstallerCache.TryUseShared(SharedCacheRoot, version.Sha256, Path.GetExtension(file), file,
                        SharedCacheWrite, f =>
                            VerifyLocked(f, version, log, out sharedLocked, out sharedSig) == SoftwareInstallError.None,
                        s => log.AppendLine(s)))
                {
                    locked = sharedLocked; sig = sharedSig;
                    res.UsedUrl = "shared-cache:" + Path.GetFileName(file);
                    res.FromCache = true;
                    // A shared-cache hit is copied into the local cache so the next run on this
                    // machine finds it locally.
                    InstallerCache.Store(cached, locked, CacheLimitBytes);
                }
            }

            // Broken sources are skipped; each fallback must pass HostAllowed for its own hosts.
            var sources = new List<(string Url, List<string> Hosts, bool Fallback)>();
            // The main URL was already checked by CanInstall; fallbacks are filtered against their
            // own host lists here.
            if (version.Status != SourceStatus.Broken)
                sources.Add((version.Url, version.AllowedHosts, false));
            foreach (var fb in version.Fallbacks)
            {
                if (fb.Status == SourceStatus.Broken) continue;
                if (!SoftwareCatalogParser.HostAllowed(fb.Url, fb.AllowedHosts))
                    log.AppendLine("fallback skipped (host not allowed): " + fb.Url);
                else sources.Add((fb.Url, fb.AllowedHosts, true));
            }

            var firstSecurity = SoftwareInstallError.None;
            var lastErr = SoftwareInstallError.None;
            // True only if there is at least one source; any failure that was not a network
            // failure clears it.
            var allNetwork = sources.Count > 0;
            string? dnsHost = null;   // set only if a source dies on name resolution
            var srcNo = 0;
            // With a verified file already open, the loop runs over an empty list and no download
            // happens.
            foreach (var s in locked is null ? sources : new List<(string Url, List<string> Hosts, bool Fallback)>())
            {
                ct.ThrowIfCancellationRequested();
                log.AppendLine((s.Fallback ? "fallback: " : "source: ") + s.Url + $" (attempt {++srcNo}/{sources.Count})");
                DownloadOutcome dl;
                var attempt = 0;
                while (true)
                {
                    // Partial length before this attempt, so DownloadRetry can be told whether the
                    // attempt made progress.
                    var before = PartLength(part);
                    dl = await DownloadAsync(s.Url, s.Hosts, version.Size, file, part, progress, log, ct, version.ChunkSha256).ConfigureAwait(false);
                    // Only a network SourceUnavailable without a disk error is a candidate for
                    // retrying in place; other errors move on to the next source.
                    if (!DownloadRetry.ShouldRetry(attempt, dl.Network && dl.Disk is null
                            && dl.Error == SoftwareInstallError.SourceUnavailable, PartLength(part) > before)) break;
                    var wait = NetRetryDelay(attempt);
                    log.AppendLine($"network drop: resume {attempt + 1}/3 after {wait.TotalSeconds:0}s");
                    Report(progress, SoftwareInstallStage.Downloading,
                        $"Mất kết nối — tải tiếp sau {wait.TotalSeconds:0} giây", $"Connection lost — resuming in {wait.TotalSeconds:0} s");
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                    attempt++;
                }
                var dlErr = dl.Error;
                // A disk error ends the whole install at once, since another source would hit the
                // same disk.
                if (dl.Disk is { } disk)       // a failing disk is not retried from another source
                {
                    TryDelete(file);
                    res.MessageVi = "Không ghi được tệp tải về: " + UserErrorText.Describe(disk, false);
                    res.MessageEn = "Could not write the downloaded file: " + UserErrorText.Describe(disk, true);
                    return Finish(res, dlErr, log, progress, "disk write failed", res.MessageVi, res.MessageEn);
                }
                if (dlErr == SoftwareInstallError.None)
                {
                    Report(progress, SoftwareInstallStage.VerifyingHash, "Đang kiểm tra mã băm và chữ ký số",
                        "Verifying hash and digital signature");
                    dlErr = VerifyLocked(file, version, log, out locked, out sig);
                    // Records the kind of signature failure for the result; once a revocation has
                    // been recorded, a later source cannot replace it with a weaker kind.
                    if (dlErr is SoftwareInstallError.BadSignature or SoftwareInstallError.Unsigned
                            or SoftwareInstallError.CertRevoked
                        && res.SignatureFailure != SignatureFailure.Revoked)
                        res.SignatureFailure = dlErr is SoftwareInstallError.CertRevoked ? SignatureFailure.Revoked
                            : dlErr is SoftwareInstallError.Unsigned ? SignatureFailure.NoSignature : SignatureFailure.BadSignature;
                    if (dlErr == SoftwareInstallError.None)
                    {
                        res.UsedUrl = dl.FinalUrl;
                        res.UsedFallback = s.Fallback;
                        // A downloaded and verified file is stored in the local and shared caches
                        // before the loop ends.
                        InstallerCache.Store(cached, locked, CacheLimitBytes);
                        InstallerCache.StoreShared(SharedCacheRoot, SharedCacheWrite, version.Sha256,
                            Path.GetExtension(file), locked, SharedCacheLimitBytes);
                        break; // verified – stop trying sources
                    }
                }
                // Reached by every failing source, including one that downloaded fully but failed
                // verification.
                TryDelete(file);               // never install an unverified or truncated file
                log.AppendLine($"source failed: {dlErr}" + (srcNo < sources.Count ? " -> next source" : ""));
                lastErr = dlErr;
                if (!dl.Network) allNetwork = false;
                // Only the first DNS failure is kept, for the message built after the loop.
                if (dl.DnsHost is not null && dnsHost is null) dnsHost = dl.DnsHost;
                // remember the first security reject – it must survive trying fallback URLs,
                // so a bad installer is never reported as "source unavailable"
                if (firstSecurity == SoftwareInstallError.None && IsSecurityError(dlErr))
                    firstSecurity = dlErr;
            }

            if (locked is null)
            {
                // Priority: a security rejection from any source, then a timeout of the last
                // source, then SourceUnavailable when every failure was a network one, else
                // Unknown. If one source fails HashMismatch and the next is unreachable, the
                // result is HashMismatch.
                var fail = firstSecurity != SoftwareInstallError.None ? firstSecurity
                    : lastErr == SoftwareInstallError.DownloadTimedOut ? SoftwareInstallError.DownloadTimedOut
                    : allNetwork ? SoftwareInstallError.SourceUnavailable : SoftwareInstallError.Unknown;
                // A name-resolution failure gets a message naming the host, but only when every
                // source failed on the network and none was rejected for security.
                if (dnsHost is not null && allNetwork && firstSecurity == SoftwareInstallError.None)
                {
                    var (netVi, netEn) = DownloadNetError.Message(dnsHost);
                    res.MessageVi = netVi;
                    res.MessageEn = netEn;
                    return Finish(res, fail, log, progress,
                        $"no usable source (tried {srcNo}, last={lastErr}, dns={dnsHost})", res.MessageVi, res.MessageEn);
                }
                return Finish(res, fail, log, progress,
                    $"no usable source (tried {srcNo}, last={lastErr})");
            }

            // Released before the long install step; the locked stream still keeps the file
            // unchanged without blocking other runs of the same hash.
            gate?.Release(); gate = null;            // lock + verify done; long work must not block cache use
            ct.ThrowIfCancellationRequested();
            // A prefetch ends here with the file in the cache; the run folder is still deleted in
            // finally.
            if (request.PrefetchOnly)
                return Finish(res, SoftwareInstallError.None, log, null, "prefetched");
            if (downloadOnly)
            {
                // The file is complete and trusted: close the share so the caller can use it.
                locked!.Dispose(); locked = null;
                // The file stays in the run folder, which finally now keeps, and its folder goes
                // back in DownloadedPath after the stream is closed.
                keepDir = true;                      // the file is the whole point
                res.DownloadedPath = dir;
                return Finish(res, SoftwareInstallError.None, log, progress, "download-only: " + file,
                    "Đã tải và kiểm tra xong; tệp nằm ở " + dir, "Downloaded and verified; the file is in " + dir);
            }
            if (zip)
            {
                Report(progress, SoftwareInstallStage.Installing, "Đang giải nén ứng dụng portable", "Extracting portable app");
                // Extracts from the locked stream, not by reopening the path, so the verified
                // bytes are the ones unpacked.
                var unzip = ExtractZip(locked!, request.PortableRoot!, package!.Slug, log, out var installedZip);
                // A portable zip release may ship the real installer inside the zip.
                var inside = unzip == SoftwareInstallError.None && package.Slug != "evkey"
                    ? SafeSetupInside(installedZip, log) : null;
                // No setup inside, a failed extraction, or the excluded slug: the zip result is
                // final, and only success sets InstalledPath.
                if (inside is null)
                {
                    if (unzip == SoftwareInstallError.None) res.InstalledPath = installedZip;
                    return AfterInstall(Finish(res, unzip, log, progress, "zip=" + unzip), cached, part, log);
                }
                // The extracted tree is moved into the run folder, so the setup runs from there
                // and is deleted with the folder; file then points at the setup in its new place.
                var setupHome = Path.Combine(dir, "zip-setup");
                MoveDir(installedZip, setupHome);
                file = Path.Combine(setupHome, Path.GetRelativePath(installedZip, inside));
                // The version is re-typed by the setup's extension, so the command builder treats
                // it as an MSI or an interactive exe.
                version = version.AsInstaller(file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                    ? InstallerType.Msi : InstallerType.ExeInteractive);
                log.AppendLine("zip: wraps installer " + Path.GetFileName(file));
            }
            // A portable release can ship the app itself with no installer: copy it into the
            // apps folder instead of running it.
            else if (version.Type == InstallerType.ExeInteractive
                     && IsFullPath(request.PortableRoot!) && !HasReparsePointOnPath(request.PortableRoot!)
                     && !PortableDetect.CatalogSaysInstaller(version)
                     && PortableDetect.IsPortableExe(file, version.Url))
            {
                // Reached only for interactive exes that the catalog does not mark as installers
                // and that PortableDetect classes as portable.
                Report(progress, SoftwareInstallStage.Installing,
                    "Ứng dụng chạy thẳng — đang chép vào thư mục ứng dụng",
                    "Portable app — copying to the apps folder");
                // The portable root was not checked earlier for non-zip types, so the admin-only
                // test happens here.
                if (AdminDirs is { } padCopy && !padCopy.IsAdminOnly(request.PortableRoot!))
                    return AfterInstall(Finish(res, SoftwareInstallError.Unknown, log, progress,
                        "PortableRoot not admin-only"), cached, part, log);
                var cp = CopyPortableExe(locked!, file, request.PortableRoot!, package!.Slug, log, out var installedDir);
                if (cp == SoftwareInstallError.None) res.InstalledPath = installedDir;
                return AfterInstall(Finish(res, cp, log, progress, "portable-exe=" + cp), cached, part, log);
            }

            // Update-package log path: inside the run folder when admin-dir checks are on, else
            // the temp-based path; DupLogNoSpaces may shorten its folder.
            var dupLog = version.Kind == InstallerKind.Dup
                && version.Type is InstallerType.ExeInteractive or InstallerType.WebInstaller
                ? DupLogNoSpaces(RequireAdminOnlyDirs
                    ? Path.Combine(dir, Path.GetFileName(DupLogPath(package!.Slug)))
                    : DupLogPath(package!.Slug))
                : null;
            // Terms accepted in the app turn any approved action into an unattended install;
            // otherwise the package's own action decides the switches.
            var cmd = BuildCommand(version, request.AcceptedTermsInApp && request.UserConsented
                ? PackageAction.ApprovedUnattendedInstall : package!.Action, file, dir, dupLog);
            log.AppendLine("run: " + cmd.Tool + " " + string.Join(" ", cmd.Args));
            // The run counts as silent if the version uses publisher switches or the built command
            // holds any of these quiet switches; this picks the progress text and the watchdog's
            // give-up rule.
            var silent = version.UsesSilentArgs || cmd.Args.Contains("/qn")
                         || (version.Kind == InstallerKind.Dup && cmd.Args.Contains("/s"))
                         || cmd.Args.Contains("/VERYSILENT") || cmd.Args.Contains("/S")
                         || cmd.Args.Contains("/quiet") || cmd.Args.Contains("/v/qn")
                         || cmd.Args.Contains("--silent") || cmd.Args.Contains("unattended")
                         || cmd.Args.Contains("/qb!") || cmd.Args.Contains("/SILENT")
                         || cmd.Args.Contains("/passive") || cmd.Args.Contains("/v/qb");
            // NeedsUserClick takes precedence over silent switches, since such a setup still shows
            // a prompt.
            if (version.NeedsUserClick)
                // Say what the user has to do instead of showing a bar that looks like a hang.
                Report(progress, SoftwareInstallStage.WaitingForUser,
                    "Trình cài cần bạn bấm 1 lần trong lúc cài — xem cửa sổ trình cài",
                    "The installer needs one click from you — see the installer window");
            else if (silent)
                Report(progress, SoftwareInstallStage.Installing,
                    "Đang cài tự động — không cần bấm gì",
                    "Installing automatically — no clicks needed");
            else
                Report(progress, SoftwareInstallStage.WaitingForUser,
                    "Trình cài đã mở — làm theo hướng dẫn và tự đọc điều khoản trên cửa sổ trình cài",
                    "Installer is open — follow its steps and review the license terms in the installer window");
            // MSI runs skip the sniff; for exes the declared kind is checked against the file's
            // markers.
            var kind = cmd.Tool == InstallTool.Msiexec
                ? ExeKind.Unknown : TemplateKind(version.Kind, DetectExeKind(file));
            if (cmd.Tool != InstallTool.Msiexec
                && (kind == ExeKind.Nsis || version.Kind == InstallerKind.Nsis))
                log.AppendLine("installer-family=nsis");
            // Decides whether the busy-engine wait and the MsiStuck logic apply to this run.
            var msiFamily = InstallerLogArgs.UsesMsi(version.Type, kind);
            WatchCtx? watch = null;
            if (Environment is not null)
            {
                // Publisher switches are left as given, so no log switch is added; otherwise
                // InstallerLogArgs may add one pointing at install.log in the run folder.
                var logArgs = version.UsesSilentArgs
                    ? Array.Empty<string>() : InstallerLogArgs.For(version.Type, kind, Path.Combine(dir, "install.log"));
                watch = new WatchCtx
                {
                    LogPath = logArgs.Length > 0 ? Path.Combine(dir, "install.log") : "",
                    UsesMsi = msiFamily,
                    Size = version.Size,
                    Progress = progress,
                    Silent = silent && !version.NeedsUserClick,
                    HasLog = logArgs.Length > 0,
                };
                cmd.Args.AddRange(logArgs);
                // Only a notice: a pending reboot does not stop the install.
                if (SafeEnv(Environment.RebootPending))
                {
                    var (v, e) = InstallWatchText.RebootPending;
                    progress?.Report(new SoftwareInstallProgress
                    { Stage = SoftwareInstallStage.Installing, DetailVi = v, DetailEn = e,
                      Notice = InstallNotice.RebootPending });
                    log.AppendLine("reboot pending before install");
                }
                // After an earlier watchdog stop of an MSI-family run, a still-busy engine blocks
                // this run; a free engine clears the flag.
                if (msiFamily && MsiStuck)
                {
                    if (SafeEnv(Environment.MsiBusy))
                    {
                        var (v, e) = MsiStuckText;
                        res.MessageVi = v; res.MessageEn = e;
                        return Finish(res, SoftwareInstallError.InstallerFailed, log, progress,
                            "skipped: windows installer still stuck after watchdog stop", v, e);
                    }
                    MsiStuck = false;
                }
            }
            var outcome = await RunInstallerAsync(cmd, log, ct, watch).ConfigureAwait(false);
            // Position of an '/S' switch, or -1; used both to decide the retry and to insert
            // /allusers right after it.
            var nsisAt = cmd.Args.IndexOf("/S");
            if (cmd.Tool != InstallTool.Msiexec && outcome is { Cancelled: false, TimedOut: false, UacDeclined: false }
                && InstallExitTable.ShouldRetryNsisAllUsers(kind, version.PerMachine, nsisAt >= 0,
                       outcome.ExitCode, alreadyRetried: false))
            {
                // Single retry: only when the first run ended normally and InstallExitTable says
                // its exit code calls for it; alreadyRetried is false because no second retry
                // follows.
                log.AppendLine("exit 666660 (NsisMultiUser: invalid parameters): retry once with /S /allusers");
                try { Diag.Log("SoftwareInstall", "Info", "nsis 666660 => retry /S /allusers: " + package!.Slug, null); }
                catch (Exception) { }
                // Example: ['/S'] becomes ['/S', '/allusers'].
                cmd.Args.Insert(nsisAt + 1, "/allusers");
                outcome = await RunInstallerAsync(cmd, log, ct, watch).ConfigureAwait(false);
                log.AppendLine("retry /allusers: exit=" + (outcome?.ExitCode?.ToString() ?? "-"));
            }
            // A watchdog stop of an MSI-family run marks the engine as possibly stuck for the next
            // call on this instance.
            if (outcome is { Stalled: true } && msiFamily) MsiStuck = true;
            // The log tail goes into the trace only for a non-zero or missing exit code.
            if (watch?.HasLog == true && outcome?.ExitCode != 0)
                if (SafeEnv(() => Environment!.LogTail(watch.LogPath)) is { Length: > 0 } tail)
                    log.AppendLine("installer log tail:").AppendLine(tail);
            // 1638 is accepted as 'newer already installed' for the exact redistributable check or
            // any MSI-family run; update packages use their own table instead.
            return AfterInstall(FinishRun(res, outcome!, IsMicrosoftVcRedist(version, sig?.Subject) || msiFamily, log, progress,
                dup: kind == ExeKind.Dup), cached, part, log);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own token counts as a user cancel; any other cancellation falls to
            // the generic catch below. This path skips Finish, so it sets the error, trace and
            // Cancelled stage itself.
            res.Error = SoftwareInstallError.UserCancelled;
            log.AppendLine("cancelled");
            res.TechLog = log.ToString();
            Report(progress, SoftwareInstallStage.Cancelled, "Đã hủy", "Cancelled");
            return res;
        }
        catch (Exception ex)
        {
            // Any other exception becomes Unknown with its type and message in the trace.
            return Finish(res, SoftwareInstallError.Unknown, log, progress, ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Runs on every exit; releasing gate here covers returns that happen while it is still
            // held.
            locked?.Dispose();
            gate?.Release();
            // Best-effort removal of the run folder; download-only keeps it.
            if (dir is not null && !keepDir) TryDeleteDir(dir);
        }
    }

    /// <summary>
    /// The one place that spends the cache budget: only a verified success (or a success that
    /// needs a reboot) removes the cached installer and partial; a failed install keeps them.
    /// </summary>
    private SoftwareInstallResult AfterInstall(SoftwareInstallResult r, string? cached, string? part, StringBuilder log)
    {
        // Null result, any other error, or cleanup turned off: the result passes through unchanged
        // and the cache entries stay.
        if (!CleanupAfterInstall || r is null
            || r.Error is not (SoftwareInstallError.None or SoftwareInstallError.RebootRequired)) return r!;
        InstallerCache.Delete(cached);
        if (part is not null) InstallerCache.DropPartial(part);
        log.AppendLine("cleanup: removed cached installer after install");
        // TechLog is refreshed because the cleanup line was appended after Finish copied the
        // trace.
        r.TechLog = log.ToString();
        return r;
    }

    /// <summary>
    /// Zero when there is no partial path, no file, or the length cannot be read.
    /// </summary>
    private static long PartLength(string? part)
    {
        try { return part is not null && File.Exists(part) ? new FileInfo(part).Length : 0L; }
        catch (Exception) { return 0L; }
    }

    /// <summary>
    /// Per-run settings for the watchdog; an empty LogPath means there is no log to follow.
    /// </summary>
    private sealed class WatchCtx
    {
        public string LogPath = "";
        public bool UsesMsi;
        public long Size;
        public IProgress<SoftwareInstallProgress>? Progress;
        public bool Silent;
        public bool HasLog;
    }

    private async Task<SoftwareInstallResult> InstallWingetAsync(
        SoftwareInstallRequest req, SoftwareInstallResult res, StringBuilder log,
        IProgress<SoftwareInstallProgress>? progress, CancellationToken ct)
    {
        // Looked up again here, so a winget that has disappeared since the gate reports
        // WingetMissing.
        var winget = _host.FindWinget();
        if (string.IsNullOrEmpty(winget))
            return Finish(res, SoftwareInstallError.WingetMissing, log, progress, "winget missing");

        ct.ThrowIfCancellationRequested();
        // The working directory is WorkDir only when it is a full path, else empty.
        var cmd = BuildCommand(req.Version, req.Package.Action, winget,
            IsFullPath(req.WorkDir) ? req.WorkDir : "");
        if (req.Version.NeedsUserClick)
        {
            // Swaps the silent switch BuildCommand added for the interactive one.
            cmd.Args.Remove("--silent");
            cmd.Args.Add("--interactive");
            Report(progress, SoftwareInstallStage.WaitingForUser,
                "Trình cài cần bạn bấm 1 lần trong lúc cài — xem cửa sổ trình cài",
                "The installer needs one click from you — see the installer window");
        }
        else
            Report(progress, SoftwareInstallStage.WaitingForUser,
            "winget đang chạy — đọc và trả lời câu hỏi điều khoản trên cửa sổ winget",
            "winget is running — read and answer the license prompts in the winget window");
        log.AppendLine("run: winget " + string.Join(" ", cmd.Args));
        // winget writes its own log, so the log watchdog can follow it too; the log is deleted afterwards.
        WatchCtx? watch = null;
        var logPath = "";
        if (Environment is not null)
        {
            // The log goes straight into WorkDir with a random 8-hex-digit name; it is dropped
            // when WorkDir is not a full path or fails the admin-only check.
            logPath = IsFullPath(req.WorkDir)
                ? Path.Combine(req.WorkDir, "winget-" + Guid.NewGuid().ToString("N")[..8] + ".log") : "";
            if (logPath.Length > 0 && AdminDirs is { } ad && !ad.IsAdminOnly(req.WorkDir)) logPath = "";
            if (logPath.Length > 0)
            {
                // The folder is created only when a log will be written there.
                Directory.CreateDirectory(req.WorkDir);
                cmd.Args.AddRange(new[] { "--log", logPath });
            }
            watch = new WatchCtx { LogPath = logPath, Progress = progress, Silent = false, HasLog = logPath.Length > 0 };
        }
        InstallRunOutcome o;
        try
        {
            o = await RunInstallerAsync(cmd, log, ct, watch).ConfigureAwait(false);
            if (logPath.Length > 0 && o?.ExitCode != 0 &&
                SafeEnv(() => Environment!.LogTail(logPath)) is { Length: > 0 } tail)
                log.AppendLine("winget log tail:").AppendLine(tail);
        }
        finally
        {
            // The log is deleted even if the run throws.
            if (logPath.Length > 0) { try { File.Delete(logPath); } catch (Exception) { } }
        }
        res.UsedUrl = "winget:" + req.Version.WingetId;
        // Only a normal exit is classified with the winget table; the three special classes are
        // handled here and all others fall through to FinishRun.
        if (o is not null && !o.UacDeclined && !o.TimedOut && !o.Cancelled && o.ExitCode is int code)
            switch (InstallExitTable.Classify(InstallerFamily.Winget, code))
            {
                case ExitClass.AlreadyCurrent:
                    res.ExitCode = code;
                    res.AlreadyNewer = true;
                    return Finish(res, SoftwareInstallError.None, log, progress,
                        $"exit={code} (winget: no applicable upgrade, already current)",
                        "Máy đã có bản mới nhất — không cần cài",
                        "The latest version is already installed — nothing to do");
                case ExitClass.SuccessReboot:
                    res.ExitCode = code;
                    res.RebootRequired = true;
                    return Finish(res, SoftwareInstallError.RebootRequired, log, progress,
                        $"exit={code} (winget: reboot required to finish)");
                case ExitClass.HashMismatch:
                    res.ExitCode = code;
                    return Finish(res, SoftwareInstallError.HashMismatch, log, progress,
                        $"exit={code} (winget: installer hash mismatch)",
                        "Mã băm tệp trình cài không khớp danh mục winget; đã dừng để an toàn",
                        "The installer hash does not match the winget catalog; stopped for safety");
            }
        // newerOk is false, so the 1638 remap does not apply to winget.
        return FinishRun(res, o!, newerOk: false, log, progress);
    }

    /// <summary>
    /// True when the request only wants the verified file: the version's own flag, else a direct
    /// download package whose terms were not accepted in the app.
    /// </summary>
    public static bool IsDownloadOnly(SoftwareInstallRequest? r) =>
        r?.Version?.DownloadOnly ?? (r?.Package?.Action == PackageAction.ApprovedDirectDownload
                                     && !r.AcceptedTermsInApp);

    /// <summary>
    /// Runs the installer; a Windows Installer setup first waits for a busy engine, and an
    /// "installer busy" exit is retried a fixed number of times after fixed waits.
    /// </summary>
    private async Task<InstallRunOutcome> RunInstallerAsync(
        InstallCommand cmd, StringBuilder log, CancellationToken ct, WatchCtx? watch = null)
    {
        // Attempts 0 and 1 may retry after a busy exit; attempt 2 returns whatever it got, so at
        // most three runs.
        for (var attempt = 0; ; attempt++)
        {
            // Each attempt first waits for a busy engine when the run is MSI-family.
            if (watch?.UsesMsi == true) await WaitMsiFreeAsync(watch.Progress, log, ct).ConfigureAwait(false);
            var o = await RunInstallerOnceAsync(cmd, ct, watch).ConfigureAwait(false);
            // Winget exits are not checked for busy; other runs use the generic exit table.
            if (cmd.Tool != InstallTool.Winget && o.ExitCode is int be && InstallExitTable.Classify(InstallerFamily.Other, be) == ExitClass.RetryBusy)
            {
                if (attempt < MaxBusyRetries)
                {
                    var wait = BusyRetryDelay(attempt);
                    log.AppendLine($"exit 1618 (Windows Installer busy): retry {attempt + 1}/{MaxBusyRetries} after {wait.TotalSeconds:0}s");
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                    continue;
                }
            }
            return o;
        }
    }

    /// <summary>
    /// One run under a time limit linked to the caller's token, with an optional monitor task that
    /// reports stalls and log steps and may stop a silent run.
    /// </summary>
    private async Task<InstallRunOutcome> RunInstallerOnceAsync(InstallCommand cmd, CancellationToken ct, WatchCtx? watch = null)
    {
        // Link, never forward: a timeout must not cancel the caller's own token.
        using var cap = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The watchdog runs only with both a watch context and an environment.
        IInstallEnvironment? env = watch is null ? null : Environment;
        // With defaults, a watched run gets 90 minutes because 90 > 15; an unwatched run gets 15.
        var limit = env is not null && WatchedHardCap > InstallerTimeout ? WatchedHardCap : InstallerTimeout;
        cap.CancelAfter(limit);
        using var stopMon = new CancellationTokenSource();
        var pid = 0; var gaveUp = false;
        var mon = Task.CompletedTask;
        if (env is not null)
        {
            // Stall time: StallAfter if set, else derived from the installer size.
            var dog = new InstallWatchdog(Clock(), StallAfter ?? InstallWatchdog.StallFor(watch!.Size), GiveUpAfter);
            var prevStarted = cmd.Started;
            // Chains the host's start callback so the monitor learns the process id; Volatile
            // keeps the write visible to the polling task.
            cmd.Started = id => { Volatile.Write(ref pid, id); prevStarted?.Invoke(id); };
            mon = Task.Run(async () =>
            {
                string? lastSubStep = null;
                var stalledShown = false;
                var sawChild = false;
                while (true)
                {
                    // stopMon fires after the run ends, which ends the delay with cancellation and
                    // returns from the loop.
                    try { await Task.Delay(WatchInterval, stopMon.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    var id = Volatile.Read(ref pid);
                    // Inputs to the watchdog: log size and a child-process signature; any failure
                    // of the environment reads as 0.
                    var growth = watch!.LogPath.Length > 0 ? SafeEnv(() => env.LogBytes(watch.LogPath)) : 0L;
                    var childSig = id != 0 ? SafeEnv(() => env.ChildSignature(id)) : 0L;
                    sawChild |= childSig != 0;
                    var now = Clock();
                    var state = dog.Observe(now, growth, childSig);
                    // Hard stop only for silent runs with some evidence of activity, a log or a
                    // child seen; it cancels cap, the token the host run was given.
                    if (state == WatchState.GiveUp && watch.Silent && (watch.HasLog || sawChild))
                    {
                        gaveUp = true;
                        cap.Cancel();
                        return;
                    }
                    // Other give-ups become a stall notice unless the user snoozed the watchdog.
                    if (state == WatchState.GiveUp) state = dog.Snoozed(now) ? WatchState.Progressing : WatchState.Stalled;
                    var step = watch.LogPath.Length > 0
                        ? InstallerLogStep.Parse(SafeEnv(() => env.LogTail(watch.LogPath)) ?? "") : null;
                    // A stall is reported on each poll while it lasts, and the step text is
                    // skipped that round.
                    if (state == WatchState.Stalled)
                    {
                        var min = dog.IdleMinutes(now);
                        var (v, e) = InstallWatchText.Stalled(min);
                        watch.Progress?.Report(new SoftwareInstallProgress
                        { Stage = SoftwareInstallStage.Installing, DetailVi = v, DetailEn = e,
                          Notice = InstallNotice.Stalled, StalledMinutes = min, Watch = dog });
                        stalledShown = true;
                        continue;
                    }
                    // A new log step, or the first step after a stall, is reported; an unchanged
                    // step is not repeated.
                    if (step is { } s && (s.Item1 != lastSubStep || stalledShown))
                    {
                        lastSubStep = s.Item1; stalledShown = false;
                        watch.Progress?.Report(new SoftwareInstallProgress
                        { Stage = SoftwareInstallStage.Installing, DetailVi = s.Item1, DetailEn = s.Item2, Watch = dog });
                    }
                    else if (stalledShown)
                    {
                        // After a stall with no step to show, a plain installing line replaces the
                        // stall notice.
                        stalledShown = false;
                        watch.Progress?.Report(new SoftwareInstallProgress
                        { Stage = SoftwareInstallStage.Installing, DetailVi = "Đang cài…", DetailEn = "Installing…", Watch = dog });
                    }
                }
            });
        }
        InstallRunOutcome o;
        try
        {
            // A null outcome from the host becomes an outcome carrying only an error text.
            o = await _host.RunAsync(cmd, cap.Token).ConfigureAwait(false)
                ?? new InstallRunOutcome { Error = "no outcome" };
        }
        finally
        {
            // Stops the monitor and awaits it, swallowing its errors, before the outcome is
            // examined.
            stopMon.Cancel();
            try { await mon.ConfigureAwait(false); } catch (Exception) { }
        }
        // A cancel the caller did not ask for came from cap: the time limit or a watchdog stop. It
        // is rebuilt as TimedOut, with Stalled telling which and Cap holding the limit for the
        // message.
        if (o.Cancelled && !ct.IsCancellationRequested)
            o = new InstallRunOutcome
            {
                ExitCode = o.ExitCode, Cancelled = true, TimedOut = true,
                Stalled = gaveUp, Cap = limit,
                Error = (o.Error + (gaveUp ? " watchdog" : " timeout")).Trim(),
            };
        return o;
    }

    /// <summary>
    /// Returns at once without an environment or when the engine is free; otherwise it reports a
    /// notice, polls until the engine frees or MsiWaitMax passes, then reports the freed notice
    /// either way.
    /// </summary>
    private async Task WaitMsiFreeAsync(IProgress<SoftwareInstallProgress>? progress, StringBuilder log, CancellationToken ct)
    {
        var env = Environment;
        if (env is null || !SafeEnv(env.MsiBusy)) return;
        var (v, e) = InstallWatchText.MsiBusy;
        progress?.Report(new SoftwareInstallProgress
        { Stage = SoftwareInstallStage.Installing, DetailVi = v, DetailEn = e, Notice = InstallNotice.MsiBusy });
        log.AppendLine("windows installer busy: waiting");
        var until = Clock() + MsiWaitMax;
        while (SafeEnv(env.MsiBusy) && Clock() < until)
            await Task.Delay(WatchInterval, ct).ConfigureAwait(false);
        progress?.Report(InstallWatchText.MsiFreed());
    }

    /// <summary>
    /// Swallows any exception and returns default: false for bool, 0 for long, null for strings.
    /// </summary>
    private static T? SafeEnv<T>(Func<T> f) { try { return f(); } catch (Exception) { return default; } }

    /// <summary>
    /// Sets tool and switches by installer type and action. The exe branch reads the file to detect
    /// its kind, so the file must already exist.
    /// </summary>
    public static InstallCommand BuildCommand(SoftwareVersion v, PackageAction action, string file, string workDir,
        string? dupLog = null)
    {
        var cmd = new InstallCommand { FilePath = file, WorkingDir = workDir };
        switch (v.Type)
        {
            case InstallerType.Msi:
                cmd.Tool = InstallTool.Msiexec;
                cmd.Args.Add("/i");
                cmd.Args.Add(file);
                // Unattended MSI: the manifest's switches if any, else /qb! for the progress level
                // or /qn.
                if (action == PackageAction.ApprovedUnattendedInstall)
                {
                    // unattended: the manifest's own silent switches, else /qb! or /qn
                    var wsw = WingetSilentFor(v);
                    if (wsw.Count > 0) AddMissing(cmd.Args, wsw);
                    else cmd.Args.Add(v.Silent == SilentLevel.Progress ? "/qb!" : "/qn");
                }
                // AddMissing skips any switch whose option name is already present; /norestart is
                // added last under the same rule.
                AddMissing(cmd.Args, v.WingetCustom);
                AddMissing(cmd.Args, new[] { "/norestart" });
                // Three states: true forces per-machine, false per-user, null leaves the package
                // default.
                if (v.PerMachine == true) cmd.Args.Add("ALLUSERS=1");
                else if (v.PerMachine == false) cmd.Args.AddRange(new[] { "ALLUSERS=2", "MSIINSTALLPERUSER=1" });
                break;
            case InstallerType.ExeInteractive:
            case InstallerType.WebInstaller:
            {
                cmd.Tool = InstallTool.Installer;
                // Publisher switches replace the whole kind profile; no custom or manifest
                // switches are added.
                if (v.UsesSilentArgs)
                {
                    // publisher-documented switches are used as given
                    cmd.Args.AddRange(v.SilentArgs);
                    break;
                }
                // Declared Inno but a file with only NSIS markers gives Unknown, so no kind
                // switches are added and the setup runs interactively.
                var kind = TemplateKind(v.Kind, DetectExeKind(file));
                var unattended = action == PackageAction.ApprovedUnattendedInstall;
                var withProgress = v.Silent == SilentLevel.Progress;
                if (kind == ExeKind.Inno)
                {
                    // /NORESTART and the scope switch are added even when not unattended; only the
                    // quiet switches depend on it.
                    if (unattended)
                        cmd.Args.AddRange(new[]
                        {
                            withProgress ? "/SILENT" : "/VERYSILENT",
                            "/SUPPRESSMSGBOXES", "/SP-", "/CLOSEAPPLICATIONS",
                        });
                    cmd.Args.Add("/NORESTART");
                    if (v.PerMachine == true) cmd.Args.Add("/ALLUSERS");
                    else if (v.PerMachine == false) cmd.Args.Add("/CURRENTUSER");
                }
                else if (kind == ExeKind.Nsis && unattended)
                {
                    // The Nsis kind gets switches only when unattended.
                    cmd.Args.Add("/S");
                    if (v.PerMachine == true) cmd.Args.Add("/allusers");
                    else if (v.PerMachine == false) cmd.Args.Add("/currentuser");
                }
                else if (kind == ExeKind.Burn)
                {
                    // Burn gets /norestart in both modes.
                    if (unattended) cmd.Args.Add(withProgress ? "/passive" : "/quiet");
                    cmd.Args.Add("/norestart");
                }
                else if (kind == ExeKind.InstallShield && unattended)
                    cmd.Args.AddRange(new[] { "/s", withProgress ? "/v/qb" : "/v/qn" });
                else if (kind == ExeKind.AdvancedInstaller && unattended)
                    cmd.Args.AddRange(new[] { "/exenoui", "/qn", "/norestart" });
                else if (kind == ExeKind.Squirrel && unattended)
                    cmd.Args.Add("--silent");
                else if (kind == ExeKind.BitRock && unattended)
                    cmd.Args.AddRange(new[] { "--mode", "unattended" });
                else if (kind == ExeKind.Dup && unattended)
                    // update package: /s plus a log path
                    cmd.Args.AddRange(DupArgs(dupLog));
                // The catalog may add what the producer supports on top of the kind profile.
                if (unattended && kind != ExeKind.Unknown) AddMissing(cmd.Args, WingetSilentFor(v));
                // Custom switches apply to every exe kind, including Unknown.
                AddMissing(cmd.Args, v.WingetCustom);
                break;
            }
            case InstallerType.Winget:
            {
                // The id is checked again because this builder is public and may be called without
                // CanInstall.
                if (!SoftwareCatalogParser.IsSafeWingetId(v.WingetId))
                    throw new InvalidOperationException("unsafe winget id"); // gate should already block
                cmd.Tool = InstallTool.Winget;
                cmd.Args.AddRange(new[]
                {
                    "install", "--id", v.WingetId, "--exact", "--source", "winget",
                });
                // Added unconditionally; InstallWingetAsync swaps it for --interactive when
                // needed.
                cmd.Args.Add("--silent");
                // a pinned version must run the exact build it names
                if (AppCatalog.IsPinnedVersion(v.Version)) cmd.Args.AddRange(new[] { "--version", v.Version });
                // Neutral or any other value adds no --architecture option.
                var wa = v.Arch switch
                {
                    CpuArch.X64 => "x64", CpuArch.X86 => "x86", CpuArch.Arm64 => "arm64", _ => "",
                };
                if (wa.Length > 0) cmd.Args.AddRange(new[] { "--architecture", wa });
                break;
            }
            default:
                throw new InvalidOperationException("no adapter for " + v.Type);
        }
        return cmd;
    }

    /// <summary>The manifest's silent switches for the requested level, falling back to the other level.</summary>
    private static IReadOnlyList<string> WingetSilentFor(SoftwareVersion v)
    {
        // Null lists count as empty. With the progress level and only the basic list set, the
        // basic list is returned.
        var basic = v.WingetSilent ?? new List<string>();
        var withProgress = v.WingetSilentWithProgress ?? new List<string>();
        return v.Silent == SilentLevel.Progress
            ? (withProgress.Count > 0 ? withProgress : basic)
            : (basic.Count > 0 ? basic : withProgress);
    }

    /// <summary>Appends tokens the command does not yet carry, comparing by option name
    /// (up to and including '=').</summary>
    private static void AddMissing(List<string> args, IEnumerable<string>? toks)
    {
        if (toks is null) return;
        foreach (var t in toks)
        {
            if (string.IsNullOrEmpty(t)) continue;
            // With args ['/i', f, '/qn'] and tokens ['/qn', 'ALLUSERS=1'], '/qn' is skipped and
            // 'ALLUSERS=1' is added unless some 'ALLUSERS=' option is present, whatever its value.
            var key = OptName(t);
            if (!args.Any(a => string.Equals(OptName(a ?? ""), key, StringComparison.OrdinalIgnoreCase)))
                args.Add(t);
        }
    }

    /// <summary>
    /// Option name is the text up to and including the first '=': 'ALLUSERS=1' gives 'ALLUSERS='.
    /// With no '=', or '=' first, the whole token is the name.
    /// </summary>
    internal static string OptName(string token)
    {
        var eq = token.IndexOf('=');
        return eq <= 0 ? token : token[..(eq + 1)];
    }

    /// <summary>Where an update-package run writes its log.</summary>
    public static string DupLogPath(string slug, string? tempRoot = null)
    {
        // a readable token without spaces; empty falls back to "dup"
        var safe = new string((slug ?? "").Where(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_')
                                              .ToArray()).Trim('.');
        // Slug 'My App!' keeps 'MyApp'; a slug made only of other symbols becomes 'dup'. Anything
        // past 64 characters is cut.
        if (safe.Length > 64) safe = safe[..64];
        if (safe.Length == 0) safe = "dup";
        // Without tempRoot the log goes under the user's temp folder in a fixed subfolder.
        return Path.Combine(tempRoot ?? Path.GetTempPath(), "EVVOVO", safe + ".log");
    }

    /// <summary>"/s", plus "/l=" only for an absolute log path without spaces, quotes or control characters.</summary>
    public static List<string> DupArgs(string? logPath)
    {
        var a = new List<string> { "/s" };
        // A relative path, or one with whitespace, quotes or control characters, gets /s alone
        // with no log switch.
        if (IsFullPath(logPath) && !logPath!.Any(ch => char.IsWhiteSpace(ch) || ch == '"' || ch < ' '))
            a.Add("/l=" + logPath!);
        return a;
    }

    /// <summary>/l rejects spaces; GetShortPathName gives the 8.3 form of the log's folder.
    /// Any failure degrades to the long path.</summary>
    [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string longPath,
        System.Text.StringBuilder shortPath, uint size);

    private static string DupLogNoSpaces(string logPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(logPath)!;
            // The folder is created first because the short-name lookup needs an existing path; a
            // path without whitespace is returned as is.
            Directory.CreateDirectory(dir);
            if (!logPath.Any(char.IsWhiteSpace)) return logPath;
            var sb = new System.Text.StringBuilder(1024);
            // n is the needed length: 0 on failure and at least the capacity when the buffer is
            // too small, both of which fall back to the long path.
            var n = GetShortPathNameW(dir, sb, (uint)sb.Capacity);
            return n > 0 && n < sb.Capacity
                ? Path.Combine(sb.ToString(), Path.GetFileName(logPath)) : logPath;
        }
        catch (Exception) { return logPath; }
    }

    /// <summary>Kinds whose adapter is known.</summary>
    public enum ExeKind { Unknown, Inno, Nsis, Burn, InstallShield, AdvancedInstaller, Squirrel, BitRock, Dup }

    /// <summary>
    /// Confirms a declared kind against the sniffed one. With nothing declared the sniff decides
    /// alone; a declared kind that the sniff contradicts gives Unknown.
    /// </summary>
    public static ExeKind TemplateKind(InstallerKind declared, ExeKind sniffed)
    {
        // Update packages are taken as declared, without the sniff.
        if (declared == InstallerKind.Dup) return ExeKind.Dup;
        var byDeclared = declared switch
        {
            InstallerKind.None => sniffed,
            InstallerKind.Inno => ExeKind.Inno,
            InstallerKind.Nsis => ExeKind.Nsis,
            InstallerKind.Burn => ExeKind.Burn,
            InstallerKind.InstallShieldBasicMsi => ExeKind.InstallShield,
            InstallerKind.Squirrel => ExeKind.Squirrel,
            _ => ExeKind.Unknown,
        };
        // No declaration: the sniff decides alone.
        if (declared == InstallerKind.None) return byDeclared;
        // Declared kinds outside the list map to Unknown. Declared Inno with sniff Unknown gives
        // Inno; declared Inno with sniff Nsis gives Unknown.
        return sniffed == ExeKind.Unknown || sniffed == byDeclared ? byDeclared : ExeKind.Unknown;
    }

    /// <summary>
    /// Matches signatures inside a bounded (16 MiB) head read; the Burn marker only in the first 4 KB.
    /// </summary>
    public static ExeKind DetectExeKind(string file)
    {
        try
        {
            // Opens with permissive sharing so the file can be read while another handle holds it
            // open.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reads at most 16 MiB, looping because one Read may return fewer bytes than asked.
            var head = new byte[(int)Math.Min(fs.Length, 16 * 1024 * 1024)];
            var len = 0;
            while (len < head.Length)
            {
                var n = fs.Read(head, len, head.Length - len);
                if (n <= 0) break;
                len += n;
            }
            var span = head.AsSpan(0, len);
            // order matters: the first marker found decides
            if (span.IndexOf(InnoMark1) >= 0 || span.IndexOf(InnoMark2) >= 0) return ExeKind.Inno;
            if (span.IndexOf(NsisMark1) >= 0 || span.IndexOf(NsisMark2) >= 0) return ExeKind.Nsis;
            if (span[..Math.Min(len, 4096)].IndexOf(BurnMark) >= 0) return ExeKind.Burn;
            if (span.IndexOf(AiMark) >= 0) return ExeKind.AdvancedInstaller;
            if (span.IndexOf(IsMark) >= 0) return ExeKind.InstallShield;
            if (span.IndexOf(SqMark) >= 0) return ExeKind.Squirrel;
            if (span.IndexOf(BrMark) >= 0) return ExeKind.BitRock;
        }
        catch (Exception) { }
        // A read failure is treated like finding no marker.
        return ExeKind.Unknown;
    }

    /// <summary>
    /// Translates one outcome into an error code; reboot is set for 1641 and 3010, or for the
    /// update-package table's reboot class.
    /// </summary>
    public static SoftwareInstallError MapExitCode(InstallRunOutcome o, bool microsoftVcRedist, out bool reboot, bool dup = false)
    {
        reboot = false;
        // Outcome flags are tested in this order, so a timed-out run that is also marked cancelled
        // reports InstallerTimedOut.
        if (o is null) return SoftwareInstallError.InstallerFailed;
        if (o.UacDeclined) return SoftwareInstallError.UacDeclined;
        if (o.TimedOut) return SoftwareInstallError.InstallerTimedOut;
        if (o.Cancelled) return SoftwareInstallError.UserCancelled;
        // No exit code at all is a failure.
        if (o.ExitCode is not int code) return SoftwareInstallError.InstallerFailed;
        if (dup)
        {
            // Update packages use their own table; anything but success or success-with-reboot is
            // a failure.
            switch (InstallExitTable.Classify(InstallerFamily.Dup, code))
            {
                case ExitClass.Success: return SoftwareInstallError.None;
                case ExitClass.SuccessReboot: reboot = true; return SoftwareInstallError.RebootRequired;
                default: return SoftwareInstallError.InstallerFailed;
            }
        }
        switch (code)
        {
            case 0: return SoftwareInstallError.None;
            case ExitRebootInitiated:
            case ExitRebootRequired: reboot = true; return SoftwareInstallError.RebootRequired;
            case ExitUserCancelled: return SoftwareInstallError.UserCancelled;
            // 1223 is reported as a declined elevation prompt.
            case ExitCancelled: return SoftwareInstallError.UacDeclined;
            // 1638: another version of the product is already installed
            case ExitNewerInstalled when microsoftVcRedist: return SoftwareInstallError.None;
            default: return SoftwareInstallError.InstallerFailed;
        }
    }

    /// <summary>
    /// Records the exit code, maps it, and picks the user-facing detail: already newer, watchdog
    /// give-up, time limit, or a described exit code.
    /// </summary>
    private SoftwareInstallResult FinishRun(
        SoftwareInstallResult res, InstallRunOutcome o, bool newerOk,
        StringBuilder log, IProgress<SoftwareInstallProgress>? progress, bool dup = false)
    {
        res.ExitCode = o?.ExitCode;
        // The 1638 remap is disabled for update packages even when newerOk is set.
        var err = MapExitCode(o!, newerOk && !dup, out var reboot, dup: dup);
        res.RebootRequired = reboot;
        var traceNote = o is null ? "no outcome"
            : $"exit={(o.ExitCode?.ToString() ?? "-")} uac_declined={o.UacDeclined} cancelled={o.Cancelled} timed_out={o.TimedOut} {o.Error}".Trim();
        if (newerOk && o?.ExitCode == ExitNewerInstalled) traceNote += " (1638: newer version already installed)";
        string? detail = null, detailEn = null;
        if (newerOk && o?.ExitCode == ExitNewerInstalled)
        {
            res.AlreadyNewer = true;
            detail = "Máy đã có bản mới hơn — không cần cài";
            detailEn = "A newer version is already installed — nothing to do";
        }
        // A watchdog stop names the give-up time from GiveUpAfter; 90.4 minutes shows as 90.
        if (err == SoftwareInstallError.InstallerTimedOut && o!.Stalled)
        {
            var min = (int)Math.Round(GiveUpAfter.TotalMinutes);
            var (v, e) = InstallWatchText.GaveUp(min);
            detail = v; detailEn = e; res.MessageVi = v; res.MessageEn = e;
        }
        else if (err == SoftwareInstallError.InstallerTimedOut)
        {
            // A plain timeout names the limit that applied; an outcome without Cap falls back to
            // InstallerTimeout.
            var minutes = (int)Math.Round((o!.Cap > TimeSpan.Zero ? o.Cap : InstallerTimeout).TotalMinutes);
            var vi = $"Trình cài chạy quá {minutes} phút chưa xong; đã dừng trình cài";
            var en = $"The installer ran longer than {minutes} minutes; it was stopped";
            detail = vi; detailEn = en;
        }
        else if (err == SoftwareInstallError.InstallerFailed && o?.ExitCode is int code)
        { detail = InstallerExitText.Describe(code, false); detailEn = InstallerExitText.Describe(code, true); }
        return Finish(res, err, log, progress, traceNote, detail, detailEn);
    }

    /// <summary>
    /// Sets the error, appends the note, copies the whole trace into TechLog and reports a final
    /// stage; vi and en replace the default texts for success and failure, not for RebootRequired.
    /// </summary>
    private static SoftwareInstallResult Finish(
        SoftwareInstallResult res, SoftwareInstallError e, StringBuilder log, IProgress<SoftwareInstallProgress>? progress,
        string? note, string? vi = null, string? en = null)
    {
        res.Error = e;
        if (!string.IsNullOrEmpty(note)) log.AppendLine(note);
        res.TechLog = log.ToString();
        if (e == SoftwareInstallError.RebootRequired)
            Report(progress, SoftwareInstallStage.Done, "Đã xong — cần khởi động lại máy để hoàn tất", "Done — restart required to finish");
        else if (e is SoftwareInstallError.None)
            Report(progress, SoftwareInstallStage.Done, vi ?? "Đã xong", en ?? "Done");
        else Report(progress, e == SoftwareInstallError.UserCancelled ? SoftwareInstallStage.Cancelled : SoftwareInstallStage.Failed,
            vi ?? "Không cài được", en ?? "Install failed", e + (string.IsNullOrEmpty(note) ? "" : ": " + note));
        return res;
    }

    // ------------------------------------------------------------------ download

    private static bool IsSecurityError(SoftwareInstallError e) =>
        e is SoftwareInstallError.HostNotAllowed
            or SoftwareInstallError.NotAnInstaller or SoftwareInstallError.SizeMismatch
            or SoftwareInstallError.HashMismatch or SoftwareInstallError.BadSignature
            or SoftwareInstallError.SignerMismatch or SoftwareInstallError.Unsigned
            or SoftwareInstallError.CertRevoked;

    /// <summary>
    /// A wrapper around the write side, so the disk-full case is its own outcome instead of a
    /// message that says the server is unreachable.
    /// </summary>
    private sealed class DiskWriteException(Exception inner) : Exception(inner.Message, inner);

    /// <summary>ERROR_HANDLE_DISK_FULL or ERROR_DISK_FULL as a Win32 HRESULT.</summary>
    public static bool IsDiskFull(Exception ex) =>
        ex is not null &&
        (ex.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) &&
        (ex.HResult & 0xFFFF) is 0x27 or 0x70;

    /// <summary>
    /// Result of one source attempt.
    /// </summary>
    private struct DownloadOutcome
    {
        public SoftwareInstallError Error;
        public string? FinalUrl;
        /// <summary>
        /// True when the failure came from the network or a timeout, so the source loop may retry
        /// it or count the source as unreachable.
        /// </summary>
        public bool Network;
        /// <summary>
        /// Set only for a failure writing to disk, which stops the install.
        /// </summary>
        public Exception? Disk;
        /// <summary>
        /// Host that could not be resolved, when the failure was a DNS failure.
        /// </summary>
        public string? DnsHost;
    }

    /// <summary>
    /// Downloads one source URL into part, or into dest when there is no part, and on success
    /// leaves the complete file at dest for the caller to verify.
    /// </summary>
    private async Task<DownloadOutcome> DownloadAsync(
        string url, List<string> hosts, long expectedSize, string dest, string? part,
        IProgress<SoftwareInstallProgress>? progress, StringBuilder log, CancellationToken ct,
        IReadOnlyList<string>? chunks = null)
    {
        // Resume state: the .part file's length is the contract; the sidecar is a hint that
        // the server still serves the same bytes. No hint + existing .part = start over.
        InstallerCache.PartialMeta? meta = null;
        // Resume point, taken from the .part file's length.
        long offset = 0;
        if (part is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(part)!);
            if (File.Exists(part))
            {
                meta = InstallerCache.ReadMeta(part);
                offset = new FileInfo(part).Length;
                // A partial is dropped when it has no metadata, no ETag or Last-Modified to vouch
                // for it, is empty, or is longer than the expected size.
                if (meta is null || (meta.ETag.Length == 0 && meta.LastModified.Length == 0)
                    || offset <= 0 || (expectedSize > 0 && offset > expectedSize))
                {
                    InstallerCache.DropPartial(part); offset = 0; meta = null;
                }
                else
                    log.AppendLine($"resume from {offset}");
            }
        }
        // Bytes go to the partial when there is one, else straight to the destination.
        var target = part ?? dest;
        var cur = url;
        using var totalCt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Whole-download deadline, linked to the caller's token so it can cancel the download
        // without cancelling the caller.
        totalCt.CancelAfter(DownloadTimeoutOverride ?? TotalDownloadTimeout(expectedSize));

        // chunks are only as trustworthy as the size they were signed for
        if (offset > 0 && ChunkHashes.Usable(chunks, expectedSize))
            offset = await VerifyAndRepairChunksAsync(url, hosts, part!, offset, chunks!, meta, expectedSize, log, totalCt.Token, ct).ConfigureAwait(false);
        // Chunk repair may have reset the offset to 0, and then the old validators no longer
        // apply.
        if (offset == 0) meta = null;            // nothing left to resume: fresh download
        for (var redirects = 0; ; redirects++)
        {
            // Each URL, including every redirect target, must pass the host list before it is
            // requested.
            if (!SoftwareCatalogParser.HostAllowed(cur, hosts))
            {
                log.AppendLine("blocked url: " + cur);
                return DownloadSource(SoftwareInstallError.HostNotAllowed, false);
            }
            if (redirects > MaxRedirects) { log.AppendLine("too many redirects"); return DownloadSource(SoftwareInstallError.SourceUnavailable, false); }
            using var ioCt = CancellationTokenSource.CreateLinkedTokenSource(totalCt.Token);
            // A fresh idle timer per request, itself under the whole-download deadline.
            ioCt.CancelAfter(IoTimeout);
            HttpResponseMessage resp;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, cur);
                if (offset > 0)
                {
                    req.Headers.Range = new RangeHeaderValue(offset, null);
                    // If the file changed on the server, If-Range makes it send the whole file
                    // with 200, which the code below handles by restarting from 0.
                    ApplyIfRange(req, meta);     // the server vouches that the bytes still match
                }
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ioCt.Token).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                log.AppendLine("network: " + ex.Message);
                // Connection-level failures count as network failures so the caller may retry.
                var ddown = DownloadSource(SoftwareInstallError.SourceUnavailable, true);
                // a dead resolver is fatal to every source: name the host
                if (DownloadNetError.IsDnsFailure(ex))
                {
                    ddown.DnsHost = DownloadNetError.HostOf(cur);
                    log.AppendLine("dns: cannot resolve " + ddown.DnsHost);
                }
                return ddown;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancel not from the caller is either the whole deadline, giving
                // DownloadTimedOut, or the idle timer, giving Unknown.
                var totalOut = totalCt.IsCancellationRequested;
                log.AppendLine((totalOut ? "download total timeout: " : "timeout: ") + cur);
                return DownloadSource(totalOut ? SoftwareInstallError.DownloadTimedOut : SoftwareInstallError.Unknown, true);
            }
            using (resp)
            {
                var sc = (int)resp.StatusCode;
                log.AppendLine($"GET {cur} -> {sc}");
                // do not auto-follow: each redirect target must re-pass HostAllowed
                if (sc is 301 or 302 or 303 or 307 or 308)
                {
                    if (resp.Headers.Location is null) return DownloadSource(SoftwareInstallError.SourceUnavailable, false);
                    // A relative Location is resolved against the current URL.
                    cur = new Uri(new Uri(cur), resp.Headers.Location).AbsoluteUri;
                    continue;
                }
                if (sc == 416 && offset > 0)
                {
                    // 416 at exactly the expected size means the partial is complete; it is moved
                    // into place and the caller verifies it.
                    if (expectedSize > 0 && offset == expectedSize)
                    {
                        log.AppendLine("416: already complete, verifying");
                        return DownloadSource(SoftwareInstallError.None, false);
                    }
                    // Otherwise the partial is discarded and the same URL is asked again from byte
                    // 0; this still counts against the redirect limit.
                    log.AppendLine("416: restart from 0");
                    InstallerCache.DropPartial(part!);
                    offset = 0; meta = null;
                    continue;
                }
                // Any other non-success status ends this source without counting as a network
                // failure.
                if (!resp.IsSuccessStatusCode) return DownloadSource(SoftwareInstallError.SourceUnavailable, false);
                // An HTML content type means a web page, not an installer.
                if (resp.Content.Headers.ContentType?.MediaType is { } ct2 &&
                    (ct2.Equals("text/html", StringComparison.OrdinalIgnoreCase)
                     || ct2.Equals("application/xhtml+xml", StringComparison.OrdinalIgnoreCase)))
                    return DownloadSource(SoftwareInstallError.NotAnInstaller, false);

                // Resume only when the server answered 206; a 200 to a range request carries the
                // whole file.
                var resuming = offset > 0 && sc == 206;
                // the body is the tail, not the whole file: it must start exactly
                // where the last run stopped
                if (resuming)
                {
                    var cr = resp.Content.Headers.ContentRange;
                    // A 206 starting at another byte would splice wrong data, so the partial is
                    // discarded and the request repeated from 0.
                    if (cr is null || cr.From != offset)
                    {
                        log.AppendLine("206 with wrong Content-Range: restart from 0");
                        InstallerCache.DropPartial(part!);
                        offset = 0; meta = null;
                        continue;
                    }
                }
                // With offset at 0 the body is written from the start of the file.
                if (!resuming && offset > 0)
                {
                    log.AppendLine("server ignored Range / file changed (200): restart from 0");
                    offset = 0;
                }
                // Full size is Content-Length plus the resume offset. With 100 MB expected and a
                // 40 MB offset, a 60 MB header gives 100 MB and passes; a 70 MB header gives 110
                // MB and fails as SizeMismatch.
                var cap = expectedSize > 0 ? expectedSize : MaxDownloadBytes;
                var full = resp.Content.Headers.ContentLength is { } l ? l + (resuming ? offset : 0) : (long?)null;
                if (full > cap || (expectedSize > 0 && full is { } f && f != expectedSize))
                {
                    log.AppendLine($"size header={full} expected={expectedSize}");
                    return DownloadSource(SoftwareInstallError.SizeMismatch, false);
                }
                // Length CopyBodyAsync must reach: the header-derived size, else the catalog size,
                // else none.
                var expected = full ?? (expectedSize > 0 ? expectedSize : (long?)null);
                // Validators are written before any body byte, so an interrupted download leaves a
                // partial that qualifies for resume.
                if (part is not null && !resuming)
                    // known BEFORE the first body byte: a mid-download death must stay resumable
                    InstallerCache.WriteMeta(part, new InstallerCache.PartialMeta
                    {
                        ETag = resp.Headers.ETag?.ToString() ?? "",
                        LastModified = resp.Content.Headers.LastModified?.ToString("R") ?? "",
                        Length = full ?? 0L,
                    });
                SoftwareInstallError body;
                try
                {
                    // Writes from the resume offset; overwrite is allowed only for the partial,
                    // while a direct destination must not exist yet.
                    body = await CopyBodyAsync(resp, target, resuming ? offset : 0, overwrite: part is not null,
                        cap, expected, progress, ioCt, totalCt.Token, ct).ConfigureAwait(false);
                }
                catch (DiskWriteException dex)
                {
                    log.AppendLine("disk write: " + dex.InnerException!.GetType().Name + ": " + dex.Message);
                    // Disk failures carry the inner exception so the caller can describe it;
                    // DiskFull is split out by HRESULT.
                    return new DownloadOutcome { Error = IsDiskFull(dex.InnerException)
                        ? SoftwareInstallError.DiskFull : SoftwareInstallError.DiskWriteFailed,
                        FinalUrl = cur, Disk = dex.InnerException };
                }
                // the whole-download deadline is its own outcome; app cancellation stays Cancelled.
                if (totalCt.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    // A body cut short by the deadline is reported as DownloadTimedOut, whatever
                    // error the copy returned.
                    log.AppendLine("download total timeout: " + cur);
                    body = SoftwareInstallError.DownloadTimedOut;
                }
                // Both SourceUnavailable and DownloadTimedOut count as network failures.
                return DownloadSource(body, body == SoftwareInstallError.SourceUnavailable || body == SoftwareInstallError.DownloadTimedOut);
            }
        }

        // On success it moves the partial to the destination and deletes its metadata; a security
        // error deletes the partial so its bytes are not resumed.
        DownloadOutcome DownloadSource(SoftwareInstallError e, bool network = false)
        {
            if (e == SoftwareInstallError.None && part is not null)
            {
                File.Move(part, dest);
                InstallerCache.Delete(part + ".json");
            }
            else if (part is not null && IsSecurityError(e))
                InstallerCache.DropPartial(part);          // bad bytes are never a resume point
            return new DownloadOutcome { Error = e, FinalUrl = cur, Network = network };
        }
    }

    /// <summary>
    /// Checks an existing partial against the signed chunk hashes and returns the offset to resume
    /// from, 0 meaning start over.
    /// </summary>
    private async Task<long> VerifyAndRepairChunksAsync(
        string url, List<string> hosts, string part, long offset, IReadOnlyList<string> chunks,
        InstallerCache.PartialMeta? meta, long expectedSize, StringBuilder log, CancellationToken whole, CancellationToken ct)
    {
        // Any timeout, disk or network failure during the check ends in 0 and a fresh download;
        // cancellation by the caller propagates.
        try
        {
            // Chunks are 4 MiB; a partial ending mid-chunk is cut back to the last boundary, so an
            // offset of 10 MiB becomes 8 MiB.
            var step = 4L * 1024 * 1024;
            var aligned = offset / step * step;
            if (aligned < offset)
            {
                using (var trim = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.None))
                    trim.SetLength(aligned);
                log.AppendLine($"chunk: trim tail {offset} -> {aligned}");
                offset = aligned;
            }
            // Less than one whole chunk leaves nothing to check: restart from 0.
            if (offset == 0) return 0;
            // Each bad chunk is downloaded again; one failed repair discards the resume.
            var bad = ChunkHashes.BadChunks(part, offset, chunks);
            foreach (var i in bad)
            {
                log.AppendLine($"chunk {i}: hash mismatch on disk, re-downloading this chunk only");
                if (!await RepairChunkAsync(url, hosts, part, i, chunks[i], meta, expectedSize, log, whole, ct).ConfigureAwait(false))
                {
                    log.AppendLine($"chunk {i}: repair failed, restart from 0");
                    return 0;
                }
            }
            return offset;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { log.AppendLine("chunk repair timeout, restart from 0"); return 0; }
        catch (IOException ex) { log.AppendLine("chunk check: " + ex.Message + ", restart from 0"); return 0; }
        catch (HttpRequestException ex) { log.AppendLine("chunk repair network: " + ex.Message + ", restart from 0"); return 0; }
    }

    /// <summary>Re-download one 4 MiB chunk in place.</summary>
    private async Task<bool> RepairChunkAsync(
        string url, List<string> hosts, string part, int index, string? expected, InstallerCache.PartialMeta? meta,
        long expectedSize, StringBuilder log, CancellationToken whole, CancellationToken ct)
    {
        var step = 4L * 1024 * 1024;
        // Multiplying in long avoids overflow for chunk offsets past 2 GiB.
        var start = index * step;            // long, never int
        // The last chunk may be short: index 2 of a 9 MiB file spans 8 MiB to 9 MiB minus 1, so
        // want is 1 MiB.
        var end = Math.Min(start + step, expectedSize) - 1;
        int want = (int)(end - start + 1);
        var cur = url;
        for (var redirects = 0; redirects <= MaxRedirects; redirects++)
        {
            if (!SoftwareCatalogParser.HostAllowed(cur, hosts)) { log.AppendLine("blocked url: " + cur); return false; }
            using var ioCt = CancellationTokenSource.CreateLinkedTokenSource(whole);
            ioCt.CancelAfter(IoTimeout);
            using var req = new HttpRequestMessage(HttpMethod.Get, cur);
            req.Headers.Range = new RangeHeaderValue(start, end);
            ApplyIfRange(req, meta);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ioCt.Token).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            log.AppendLine($"GET {cur} [{start}-{end}] -> {code}");
            if (code is 301 or 302 or 303 or 307 or 308)
            {
                if (resp.Headers.Location is null) return false;
                cur = new Uri(new Uri(cur), resp.Headers.Location).AbsoluteUri;
                continue;
            }
            var range = resp.Content.Headers.ContentRange;
            // Only a 206 with exactly the requested range is accepted; a 200 or a different range
            // fails the repair.
            if (code != 206 || range is null || range.From != start || range.To != end)
                return false;
            var buf = new byte[want];
            await using (var stream = await resp.Content.ReadAsStreamAsync(ioCt.Token).ConfigureAwait(false))
            {
                var got = 0;
                while (got < want)
                {
                    var n = await stream.ReadAsync(buf.AsMemory(got, want - got), ioCt.Token).ConfigureAwait(false);
                    if (n <= 0) break;
                    got += n;
                    // The idle timer is restarted after each read, as in CopyBodyAsync.
                    ioCt.CancelAfter(IoTimeout);
                }
                if (got != want) return false;
                // A single byte beyond the range also fails the repair.
                if (await stream.ReadAsync(new byte[1], ioCt.Token).ConfigureAwait(false) > 0) return false;
            }
            // The bytes must match the catalog's chunk hash before they overwrite the partial.
            if (!string.Equals(ChunkHashes.Hash(buf), expected, StringComparison.Ordinal))
            {
                log.AppendLine($"chunk {index}: server bytes do not match signed chunk hash");
                return false;
            }
            // Written in place at the chunk's offset; the caller's token, not the deadline,
            // governs the write.
            await using var f = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.None);
            f.Seek(start, SeekOrigin.Begin);
            await f.WriteAsync(buf, ct).ConfigureAwait(false);
            return true;
        }
        return false;
    }

    // If-Range wants a strong ETag; an HTTP date is the fallback.
    private static void ApplyIfRange(HttpRequestMessage req, InstallerCache.PartialMeta? meta)
    {
        if (meta is null) return;
        // Weak ETags cannot be used with If-Range, so they fall back to the stored date; if
        // neither parses, no condition is sent.
        if (meta.ETag.Length > 0 && EntityTagHeaderValue.TryParse(meta.ETag, out var tag) && !tag.IsWeak)
            req.Headers.IfRange = new RangeConditionHeaderValue(tag);
        else if (DateTimeOffset.TryParse(meta.LastModified, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d))
            req.Headers.IfRange = new RangeConditionHeaderValue(d);
    }

    /// <summary>
    /// Deadline for the whole download, scaled with the file size at 50 KB/s, at least 10 minutes.
    /// An unknown size gets 60 minutes. The per-read timeout (IoTimeout) still detects a dead socket.
    /// </summary>
    public static TimeSpan TotalDownloadTimeout(long expectedSize)
    {
        // 100 MiB at 51,200 B/s is 2,048 s, about 34 minutes; 20 MiB gives 409.6 s, raised to the
        // 10-minute floor; 1 GiB gives about 5.8 hours, since a known size has no upper limit
        // here.
        if (expectedSize <= 0) return MaxDownloadTimeout;
        var fromSize = TimeSpan.FromSeconds((double)expectedSize / MinDownloadBytesPerSecond);
        return fromSize < MinDownloadTimeout ? MinDownloadTimeout : fromSize;
    }

    /// <summary>Replaces the size-based whole-download deadline when set.</summary>
    public TimeSpan? DownloadTimeoutOverride { get; set; }

    /// <summary>
    /// Copies the body to dest from start, sniffs the first 64 bytes of a fresh file for HTML,
    /// enforces cap and total, throttles, and reports progress every 256 KiB.
    /// </summary>
    private async Task<SoftwareInstallError> CopyBodyAsync(
        HttpResponseMessage resp, string dest, long start, bool overwrite, long cap, long? total,
        IProgress<SoftwareInstallProgress>? progress, CancellationTokenSource timeout, CancellationToken writeCt, CancellationToken ct)
    {
        var head = new byte[64];
        var headLen = 0;
        // On a resume the head sniff is skipped.
        var sniffed = start > 0; // mid-file resume: the first byte is not the file start
        long done = start;
        long lastReport = -1;
        try
        {
            using var src = await resp.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var dst = OpenDest(dest, start, overwrite);
            var buf = new byte[81920];
            // throttle: total elapsed must stay >= bytesSent/limit
            var clock = Stopwatch.StartNew();
            long copied = 0;
            while (true)
            {
                // Re-arms the idle timer before every read.
                timeout.CancelAfter(IoTimeout);
                var n = await src.ReadAsync(buf.AsMemory(0, buf.Length), timeout.Token).ConfigureAwait(false);
                if (n <= 0) break;
                // Collects the first 64 bytes across reads; the test runs once they are all in.
                if (!sniffed)
                {
                    var take = Math.Min(n, head.Length - headLen);
                    Array.Copy(buf, 0, head, headLen, take);
                    headLen += take;
                    if (headLen == head.Length)
                    {
                        sniffed = true;
                        if (LooksLikeHtml(head, headLen))
                            return SoftwareInstallError.NotAnInstaller;
                    }
                }
                done += n;
                // Stops as soon as the running total passes the cap, before writing that buffer.
                if (done > cap) return SoftwareInstallError.SizeMismatch;
                // Write failures are wrapped so DownloadAsync can tell a disk problem from a
                // network one.
                try { await dst.WriteAsync(buf.AsMemory(0, n), writeCt).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { throw new DiskWriteException(ex); }
                copied += n;
                var cap2 = MaxBytesPerSecond;
                if (cap2 > 0)
                {
                    // The sleep keeps the average at or below the limit, at most 2 s per buffer:
                    // at 1 MB/s, 4 MB copied after 1,000 ms gives 3,000 ms, so 2,000 ms is slept.
                    var wait = copied * 1000 / cap2 - clock.ElapsedMilliseconds;
                    if (wait > 0) await Task.Delay((int)Math.Min(wait, 2000), ct).ConfigureAwait(false);
                }
                if (done - lastReport >= 256 * 1024)
                {
                    lastReport = done;
                    ReportBytes(progress, done, total);
                }
            }
            // A body shorter than 64 bytes is sniffed here, at the end.
            if (!sniffed && LooksLikeHtml(head, headLen))
                return SoftwareInstallError.NotAnInstaller;
            // A body that ends short of the known length is a size mismatch.
            if (total is { } t && done != t) return SoftwareInstallError.SizeMismatch;
            ReportBytes(progress, done, total);
            return SoftwareInstallError.None;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return SoftwareInstallError.SourceUnavailable; // per-read timeout – let the next source try
        }
        catch (HttpRequestException)
        {
            // A connection dropped during the body lets the next source try.
            return SoftwareInstallError.SourceUnavailable;
        }
        catch (IOException) when (!ct.IsCancellationRequested)
        {
            return SoftwareInstallError.SourceUnavailable;
        }
    }

    /// <summary>
    /// Opening the destination is a disk write: its failures are reported as such. A resume
    /// opens the existing file and seeks to byte <c>start</c>.
    /// </summary>
    private static FileStream OpenDest(string dest, long start, bool overwrite)
    {
        try
        {
            // A resume opens the existing file; a fresh write either truncates the partial or
            // requires that no destination file exists.
            var fs = new FileStream(dest, start > 0 ? FileMode.Open : overwrite ? FileMode.Create : FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            // Cuts anything after start, so bytes past the resume point are replaced.
            if (start > 0) { fs.SetLength(start); fs.Seek(start, SeekOrigin.Begin); }
            return fs;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new DiskWriteException(ex); }
    }

    /// <summary>
    /// Skips a UTF-8 byte order mark and leading spaces, tabs and line breaks, then looks for
    /// '&lt;!doctype' or '&lt;html' in any case; a BOM, a newline and '&lt;HTML&gt;' gives true.
    /// </summary>
    public static bool LooksLikeHtml(byte[] b, int len)
    {
        int i = 0;
        if (len >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) i = 3;
        while (i < len && (b[i] == ' ' || b[i] == '\t' || b[i] == '\r' || b[i] == '\n')) i++;
        var s = Encoding.ASCII.GetString(b, i, len - i).ToLowerInvariant();
        return s.StartsWith("<!doctype", StringComparison.Ordinal) || s.StartsWith("<html", StringComparison.Ordinal);
    }

    // --------------------------------------------------------------- verify/run

    private SoftwareInstallError VerifyLocked(
        string file, SoftwareVersion v, StringBuilder log, out FileStream locked, out SignatureCheck sig)
    {
        locked = null!;
        sig = null!;
        // FileShare.Read lets the installer read the file while writers stay blocked for as long
        // as the stream is open.
        var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Size is checked first, so a wrong-sized file is not hashed.
            if (v.Size > 0 && fs.Length != v.Size)
            {
                log.AppendLine($"size={fs.Length} expected={v.Size}");
                fs.Dispose();
                return SoftwareInstallError.SizeMismatch;
            }
            var actual = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            // Rewound so later readers of the locked stream start at byte 0.
            fs.Position = 0;
            if (!string.Equals(actual, v.Sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            {
                log.AppendLine("sha256=" + actual);
                fs.Dispose();
                return SoftwareInstallError.HashMismatch;
            }
            if (NeedsSigner(v.Type))
            {
                // Signature check only for types in NeedsSigner; a null answer counts as an
                // untrusted empty result.
                sig = _host.CheckSignature(file) ?? new SignatureCheck();
                log.AppendLine($"signature trusted={sig.Trusted} subject={sig.Subject}");
                // Untrusted or any recorded failure: NoSignature gives Unsigned, Revoked gives
                // CertRevoked, anything else BadSignature.
                if (!sig.Trusted || sig.Failure != SignatureFailure.None)
                {
                    log.AppendLine("signature failure: " + sig.Failure);
                    fs.Dispose();
                    return sig.Failure switch
                    {
                        SignatureFailure.NoSignature => SoftwareInstallError.Unsigned,
                        SignatureFailure.Revoked => SoftwareInstallError.CertRevoked,
                        _ => SoftwareInstallError.BadSignature,
                    };
                }
                if (!SignerMatches(sig.Subject, v.SignerSubject))
                {
                    fs.Dispose();
                    return SoftwareInstallError.SignerMismatch;
                }
                // Optional pin: when a thumbprint is set it must equal the certificate's, ignoring
                // case and any spaces in the actual value.
                if (v.SignerThumbprint.Length > 0 &&
                    !string.Equals(v.SignerThumbprint, (sig.Thumbprint ?? "").Replace(" ", ""),
                        StringComparison.OrdinalIgnoreCase))
                {
                    log.AppendLine("thumbprint=" + sig.Thumbprint);
                    fs.Dispose();
                    return SoftwareInstallError.SignerMismatch;
                }
            }
            // On success the caller owns the stream and must dispose it; each failure path
            // disposes it here.
            locked = fs;
            return SoftwareInstallError.None;
        }
        catch
        {
            fs.Dispose();
            throw;
        }
    }

    private SoftwareInstallError ExtractZip(Stream zipStream, string portableRoot, string slug, StringBuilder log, out string installed)
    {
        installed = "";
        // The slug becomes a folder name, so only lower-case letters, digits, '.', '_' and '-' are
        // allowed, up to 64 characters, starting with a letter or digit.
        if (!Regex.IsMatch(slug ?? "", @"^[a-z0-9][a-z0-9._-]{0,63}$"))
            return SoftwareInstallError.UnsafeArchive;
        var root = Path.GetFullPath(portableRoot);
        Directory.CreateDirectory(root);
        var finalDir = Path.Combine(root, slug);
        // Extraction goes to a dot-prefixed temporary sibling, so the final name appears only
        // after every entry is written.
        var tmp = Path.Combine(root, "." + slug + ".partial-" + Guid.NewGuid().ToString("N")[..8]);
        // Rewound because the stream was just hashed.
        zipStream.Position = 0;
        using var za = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);
        if (za.Entries.Count > MaxZipEntries)
        {
            log.AppendLine("zip: too many entries");
            return SoftwareInstallError.UnsafeArchive;
        }
        long total = 0;
        // The first pass validates every entry before anything is written: path, running total and
        // ratio.
        foreach (var e in za.Entries)
        {
            if (!SafeEntryTarget(tmp, e.FullName, out _))
            {
                log.AppendLine("zip: unsafe entry " + e.FullName);
                return SoftwareInstallError.UnsafeArchive;
            }
            total += e.Length;
            if (total > MaxZipTotalBytes)
            {
                log.AppendLine("zip: too large");
                return SoftwareInstallError.UnsafeArchive;
            }
            if (e.Length > 1024 * 1024 && e.Length > Math.Max(1, e.CompressedLength) * MaxZipRatio)
            {
                log.AppendLine("zip: ratio " + e.FullName);
                return SoftwareInstallError.UnsafeArchive;
            }
        }
        // Free space must cover the declared total plus 64 MiB; an unknown free space skips the
        // check.
        if (_host.FreeBytes(root) is { } free && free < total + 64L * 1024 * 1024)
            return SoftwareInstallError.LowDiskSpace;

        Directory.CreateDirectory(tmp);
        try
        {
            var buf = new byte[81920];
            foreach (var e in za.Entries)
            {
                // Second pass; the target comes from the same check each entry already passed.
                SafeEntryTarget(tmp, e.FullName, out var target);
                if (e.FullName.EndsWith("/", StringComparison.Ordinal)
                    || e.FullName.EndsWith("\\", StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                long written = 0;
                using var src = e.Open();
                // CreateNew throws if the file already exists, so two entries with the same name
                // end the extraction with an IOException.
                using var dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                for (int n; (n = src.Read(buf, 0, buf.Length)) > 0;)
                {
                    written += n;
                    // an entry may not inflate past its declared length
                    if (written > e.Length)
                    {
                        log.AppendLine("zip: entry larger than declared " + e.FullName);
                        return SoftwareInstallError.UnsafeArchive;
                    }
                    dst.Write(buf, 0, n);
                }
            }
            // The old app folder is removed first; if any of it survives, the new version is not
            // moved in.
            if (Directory.Exists(finalDir)) TryDeleteDir(finalDir);
            if (Directory.Exists(finalDir) || File.Exists(finalDir))
            {
                // a locked leftover must never be treated as cleared
                log.AppendLine("zip: cannot clear old " + finalDir);
                return SoftwareInstallError.InstallerFailed;
            }
            // Rename from the sibling temp folder under the same root.
            MoveWithRetry(tmp, finalDir);
            installed = finalDir;
            log.AppendLine("zip: extracted to " + finalDir);
            return SoftwareInstallError.None;
        }
        finally
        {
            // Best-effort removal of the temp folder; after a successful move it no longer exists.
            TryDeleteDir(tmp);
        }
    }

    /// <summary>
    /// Looks for a setup inside an extracted zip; an I/O failure of the classifier keeps the zip
    /// as a plain portable app.
    /// </summary>
    private static string? SafeSetupInside(string dir, StringBuilder log)
    {
        // I/O and access errors while classifying count as no setup inside.
        try { return PortableDetect.SetupInside(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { log.AppendLine("zip: classify failed " + ex.Message); return null; }
    }

    /// <summary>
    /// Moves a directory; across volumes it copies the tree and then deletes the source.
    /// </summary>
    internal static void MoveDir(string src, string dst)
    {
        // The same drive root means a plain rename.
        if (string.Equals(Path.GetPathRoot(Path.GetFullPath(src)),
                Path.GetPathRoot(Path.GetFullPath(dst)), StringComparison.OrdinalIgnoreCase))
        {
            MoveWithRetry(src, dst);
            return;
        }
        try
        {
            // Across volumes: recreate folders, then copy files without overwriting.
            foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(dst, Path.GetRelativePath(src, d)));
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                File.Copy(f, Path.Combine(dst, Path.GetRelativePath(src, f)), overwrite: false);
        }
        finally
        {
            // The source is removed whether or not the copy finished.
            TryDeleteDir(src);
        }
    }

    /// <summary>Directory.Move, retried after a short sleep on transient access errors.</summary>
    internal static void MoveWithRetry(string src, string dst)
    {
        // Up to 11 attempts with 200 ms sleeps, retried only while the source still exists and the
        // target does not.
        const int maxRetries = 10;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Directory.Move(src, dst);
                return;
            }
            catch (Exception ex) when (attempt < maxRetries
                                       && ex is UnauthorizedAccessException or IOException
                                       && Directory.Exists(src) && !Directory.Exists(dst))
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>Copies a portable exe into its own folder under the apps root.</summary>
    private SoftwareInstallError CopyPortableExe(FileStream locked, string file, string portableRoot,
        string slug, StringBuilder log, out string installed)
    {
        installed = "";
        // Same slug rule as ExtractZip.
        if (!Regex.IsMatch(slug ?? "", @"^[a-z0-9][a-z0-9._-]{0,63}$"))
            return SoftwareInstallError.UnsafeArchive;
        try
        {
            var dir = Path.Combine(Path.GetFullPath(portableRoot), slug);
            // An existing folder for this slug is removed first; a leftover stops the copy.
            if (Directory.Exists(dir)) TryDeleteDir(dir);
            if (Directory.Exists(dir) || File.Exists(dir))
            {
                log.AppendLine("portable exe: cannot clear old " + dir);
                return SoftwareInstallError.InstallerFailed;
            }
            if (!RequireAdminOnlyDirs) Directory.CreateDirectory(dir);
            else if (!AdminDirs!.Value.SecureExisting(dir))
            { log.AppendLine("portable exe: dir not admin-only"); return SoftwareInstallError.Unknown; }
            // Needs the file size plus 64 MiB free in the new folder.
            if (_host.FreeBytes(dir) is { } free && free < locked.Length + 64L * 1024 * 1024)
                return SoftwareInstallError.LowDiskSpace;
            // Copies from the verified locked stream rather than reopening the path.
            locked.Position = 0;
            using var dst = new FileStream(Path.Combine(dir, Path.GetFileName(file)),
                                           FileMode.Create, FileAccess.Write, FileShare.None);
            locked.CopyTo(dst);
            installed = dir;
            log.AppendLine("portable exe: copied to " + dir);
            return SoftwareInstallError.None;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { log.AppendLine("portable exe: " + ex.Message); return SoftwareInstallError.InstallerFailed; }
    }

    /// <summary>
    /// Zip-slip guard: the entry must stay under baseDir, no traversal, no rooted or drive paths,
    /// at most 260 characters.
    /// </summary>
    public static bool SafeEntryTarget(string baseDir, string name, out string target)
    {
        target = "";
        // Rejects empty, overlong, NUL-containing and colon-containing names, which rules out
        // drive-qualified names.
        if (string.IsNullOrEmpty(name) || name.Length > 260 || name.IndexOf('\0') >= 0 || name.Contains(':'))
            return false;
        if (name[0] is '/' or '\\' || Path.IsPathRooted(name)) return false;
        // Any '..' segment fails, with either separator.
        if (name.Split('/', '\\').Any(seg => seg == "..")) return false;
        try
        {
            var baseFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var prefix = baseFull + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(prefix, name));
            // Final check on the resolved path: base C:\tmp\x and name a/b.txt give
            // C:\tmp\x\a\b.txt; the separator at the end of prefix keeps a sibling such as
            // C:\tmp\xy from passing.
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            target = full;
            return true;
        }
        catch { return false; }
    }

    private static string LocalFileName(SoftwareVersion v)
    {
        var ext = v.Type switch
        {
            InstallerType.Msi => ".msi",
            InstallerType.ZipPortable => ".zip",
            _ => ".exe",
        };
        // Uses the URL's file name when it is a simple name of up to 81 characters with the
        // expected extension; '/Tool_1.2.exe' for an exe keeps that name, '/download?id=3' gives
        // setup.exe.
        var candidate = Uri.TryCreate(v.Url, UriKind.Absolute, out var u)
            ? Path.GetFileName(u.AbsolutePath) : "";
        if (!Regex.IsMatch(candidate, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,80}$") ||
            !candidate.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            return "setup" + ext;
        return candidate;
    }

    private static bool HasReparsePointOnPath(string dir)
    {
        // ancestors too, not only the folder itself
        try
        {
            // Walks from the folder up to, but not including, the drive root, skipping folders
            // that do not exist; any error while checking counts as a reparse point.
            for (var p = new DirectoryInfo(Path.GetFullPath(dir)); p is not null && p.Parent is not null; p = p.Parent)
            {
                if (p.Exists && (p.Attributes & FileAttributes.ReparsePoint) != 0) return true;
            }
        }
        catch { return true; }
        return false;
    }

    /// <summary>
    /// C:\work is fully qualified; work, C:work and \work are not.
    /// </summary>
    private static bool IsFullPath(string? p) =>
        !string.IsNullOrWhiteSpace(p) && Path.IsPathFullyQualified(p);

    /// <summary>
    /// A null progress sink is ignored.
    /// </summary>
    private static void Report(IProgress<SoftwareInstallProgress>? p, SoftwareInstallStage stage,
        string vi, string en, string tech = "", long? done = null, long? total = null) =>
        p?.Report(new SoftwareInstallProgress
            { Stage = stage, DetailVi = vi, DetailEn = en, TechLine = tech ?? "", BytesDone = done, BytesTotal = total });

    /// <summary>
    /// Download progress with byte counts; total may be null when no size is known.
    /// </summary>
    private static void ReportBytes(IProgress<SoftwareInstallProgress>? p, long done, long? total) =>
        Report(p, SoftwareInstallStage.Downloading,
            "Đang tải từ nguồn chính thức", "Downloading from the official source", done: done, total: total);

    /// <summary>
    /// Removes <c>sc-*</c> work directories whose last write is older than the given age (default 24 h),
    /// also one level down, and then empty old parent directories. Reparse points are never followed.
    /// </summary>
    public static readonly TimeSpan StaleWorkDirAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Best-effort: any error stops the scan and returns the count removed so far.
    /// </summary>
    public static int CleanupStaleWorkDirs(string? workRoot, TimeSpan? maxAge = null)
    {
        var removed = 0;
        try
        {
            if (!IsFullPath(workRoot) || !Directory.Exists(workRoot)) return 0;
            // Age is compared against each folder's last write time in UTC.
            var cutoff = DateTime.UtcNow - (maxAge ?? StaleWorkDirAge);
            bool Old(DirectoryInfo d) =>
                (d.Attributes & FileAttributes.ReparsePoint) == 0
                && d.LastWriteTimeUtc < cutoff;

            var di = new DirectoryInfo(workRoot);
            foreach (var d in di.EnumerateDirectories())
            {
                // Top-level links are skipped entirely.
                if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (d.Name.StartsWith("sc-", StringComparison.OrdinalIgnoreCase))
                {
                    if (Old(d) && TryDeleteDirOk(d.FullName)) removed++;
                    continue;
                }
                // nested sc-* dirs one level down
                foreach (var manifest in d.EnumerateDirectories("sc-*"))
                {
                    // Old already rejects reparse points, so a nested link is not deleted through.
                    if (!Old(manifest)) continue;
                    if (TryDeleteDirOk(manifest.FullName)) removed++;
                }
                // Refresh reloads attributes after children may have been deleted; the parent is
                // removed only if its last write is still older than the cutoff and it is empty.
                d.Refresh();
                if (d.LastWriteTimeUtc < cutoff && !d.EnumerateFileSystemInfos().Any()
                    && TryDeleteDirOk(d.FullName)) removed++;
            }
        }
        catch { }
        return removed;
    }

    private static bool TryDeleteDirOk(string d)
    {
        // Returns whether the recursive delete succeeded.
        try { Directory.Delete(d, true); return true; } catch { return false; }
    }

    /// <summary>
    /// Errors are ignored.
    /// </summary>
    private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
    private static void TryDeleteDir(string d) { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { } }
}
