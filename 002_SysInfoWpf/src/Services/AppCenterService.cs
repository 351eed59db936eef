/*
 * Installs, queries and changes software through the winget command line, and makes sure winget
 * exists before that. EnsureWinget tries three ways in turn: find it, re-register App Installer,
 * and finally download the pinned App Installer bundle, check its hash and signature, and add it.
 * Queries run winget with a short timeout and parse its table output. AutoActEx runs a change with
 * a pseudo-console progress feed, retries with fewer options for certain exit codes, and then runs
 * a one-package list to verify the result. Every winget call resolves the executable again through
 * Exe and goes through the swappable Runner or, when cancellation is needed, a direct Process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.Inventory;
namespace SysInfoWpf.Services;

internal static class AppCenterService
{
    /// <summary>
    /// 120,000 ms (2 minutes) for listing, searching and showing; the install, upgrade and
    /// uninstall calls use ActionMs, 2,700,000 ms (45 minutes).
    /// </summary>
    private const int QuickMs = 120_000;
    private const int ActionMs = 2_700_000;
    public const string EnsureArg = "--ensure-winget";

    /// <summary>
    /// Mutable so another process runner can be put in; RunCancellable only manages the process
    /// itself while this is still a RealProcRunner.
    /// </summary>
    internal static IProcRunner Runner = new RealProcRunner();
    /// <summary>
    /// Serialises TryBootstrap so two callers never download into or extract into the same work
    /// folder at once.
    /// </summary>
    private static readonly object BootstrapGate = new();
    /// <summary>
    /// Shared client for WingetRoute.PlanAsync; redirects are not followed and connecting gives up
    /// after 15 seconds.
    /// </summary>
    private static readonly HttpClient ManifestHttp = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    });

    /// <summary>
    /// Returned by AutoActEx only when a run without the approved version was verified; Gone is the
    /// approved version and Installed is the version then found installed.
    /// </summary>
    internal sealed record VersionFallback(string Gone, string Installed)
    {
        public (string Vi, string En) Note => WingetLogic.VersionFallbackNote(Gone, Installed);
    }

    /// <summary>
    /// Resolved again on every access, so a winget that appears after bootstrap is picked up
    /// without a restart.
    /// </summary>
    private static string Exe => WingetLocator.Find();

    private static ProcResult Run(string[] args, int ms)
        => Runner.Run(Exe, args, ms, true);

    public static bool IsAvailable(out string version)
    {
        // Short 10-second limit; IsWingetVersion decides from the whole result, and version holds
        // the trimmed output even when the check fails.
        var r = Run(["--version"], 10_000);
        version = (r.Out ?? "").Trim();
        return WingetLogic.IsWingetVersion(r);
    }

    public static bool TryRegister()
        => WingetLogic.RegisterAppInstaller(AppxNative.RegisterByFamilyName, InstallAppRuntime);

    /// <summary>
    /// Downloads the App Runtime installer for this architecture into a fresh folder, runs it
    /// quietly only if it carries a Microsoft signature, and deletes the folder whatever the
    /// outcome; any exception gives false.
    /// </summary>
    private static bool InstallAppRuntime(string version)
    {
        try
        {
            bool arm = RuntimeInformation.OSArchitecture == Architecture.Arm64;
            // A random folder per call: the 32-character "N" Guid cut to its first 12 characters,
            // so parallel or repeated runs never reuse old files.
            string workRoot = Path.Combine(AdminWorkDir.Under("appruntime"), Guid.NewGuid().ToString("N")[..12]);
            if (!AdminWorkDir.Ensure(Path.GetDirectoryName(workRoot)) || !AdminWorkDir.CreateFresh(workRoot))
                return false;
            try
            {
                string file = Path.Combine(workRoot, $"windowsappruntimeinstall-{version}-{(arm ? "arm64" : "x64")}.exe");
                using (var dlCts = new CancellationTokenSource(TimeSpan.FromMinutes(10)))
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                using (var resp = http.GetAsync(WingetLogic.AppRuntimeInstallerUrl(version, arm),
                           HttpCompletionOption.ResponseHeadersRead, dlCts.Token)
                       .GetAwaiter().GetResult())
                {
                    if (!resp.IsSuccessStatusCode) return false;
                    using var stm = resp.Content.ReadAsStream(dlCts.Token);
                    using var fso = File.Create(file);
                    stm.CopyToAsync(fso, dlCts.Token).GetAwaiter().GetResult();
                }
                // This handle stays open through the signature check and the run; FileShare.Read
                // lets others read the file but not open it for writing meanwhile.
                using var fsr = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (!IsMicrosoftSigned(file)) return false;
                return Runner.Run(file, ["--quiet"], 600_000, true).Ok;
            }
            finally
            {
                try { Directory.Delete(workRoot, true); } catch (Exception e) { Diag.Silent("AppCenter.AppRuntimeDir", e); }
            }
        }
        catch (Exception e) { Diag.Silent("AppCenter.AppRuntime", e); return false; }
    }

    private static string L(string vi, string en)
        => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Returns an empty string on success, otherwise a message in the current UI language for the
    /// user.
    /// </summary>
    public static string TryBootstrap()
    {
        lock (BootstrapGate)
        {
        try
        {
            var arch = RuntimeInformation.OSArchitecture;
            // A null result means this architecture and build cannot take App Installer, so
            // nothing is downloaded.
            string archFile = WingetLogic.BootstrapArch(arch, Environment.OSVersion.Version.Build);
            if (archFile == null) return L("Windows này quá cũ hoặc không hỗ trợ App Installer.", "This Windows version is too old or does not support App Installer.");

            // The folder is named after the pinned release, so a later call finds the files
            // already there and DownloadPinned reuses them once their hash matches.
            string work = Path.Combine(AdminWorkDir.Under("appinstaller"), "1.29.380");
            if (!AdminWorkDir.Ensure(work)) return L("Không tạo được thư mục an toàn để tải App Installer.", "Could not create a safe folder to download App Installer.");
            string bundle = Path.Combine(work, "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe.msixbundle");
            string deps = Path.Combine(work, "DesktopAppInstaller_Dependencies.zip");
            if (!DownloadPinned("https://github.com/microsoft/winget-cli/releases/download/v1.29.380/Microsoft.DesktopAppInstaller_8wekyb3d8bbwe.msixbundle", bundle, "65dea9c01ce08ee7b763366b27c0e651f97db857c11ca9b9c301826c10092f2e") ||
                !DownloadPinned("https://github.com/microsoft/winget-cli/releases/download/v1.29.380/DesktopAppInstaller_Dependencies.zip", deps, "ba875afe9d190f61218985ac0292a99d1db710bf93e13c68944ca9d89f0d82d1"))
                return L("Không tải được App Installer từ Microsoft (lỗi mạng hoặc tệp không khớp mã băm).", "Could not download App Installer from Microsoft (network error or file hash mismatch).");

            var depPaths = new List<string>();
            string depDir = Path.Combine(work, archFile);
            Directory.CreateDirectory(depDir);
            // Only the dependency entries chosen for this architecture are extracted, flattened to
            // their file names, into a folder per architecture; an existing file is overwritten.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(deps))
                foreach (string name in WingetLogic.BootstrapDependencyEntries(zip.Entries.Select(e => e.FullName), archFile))
                {
                    string dst = Path.Combine(depDir, Path.GetFileName(name));
                    zip.GetEntry(name)!.ExtractToFile(dst, true);
                    depPaths.Add(dst);
                }
            // An empty dependency list counts as failure, and the bundle and every dependency must
            // pass the signature check before Windows is asked to install them.
            if (depPaths.Count == 0 || !IsMicrosoftSigned(bundle) || !depPaths.All(IsMicrosoftSigned))
                return L("Tệp App Installer tải về không có chữ ký Microsoft hợp lệ, đã dừng để an toàn.", "The downloaded App Installer files lack a valid Microsoft signature; stopped for safety.");

            // why carries the Windows error text, which is logged and shown trimmed.
            if (!AppxNative.AddPackage(bundle, depPaths, 600_000, out string why))
            {
                Diag.Log("AppCenter", "Warn", "bootstrap add: " + why);
                return L("Windows không cài được App Installer: " + why.Trim(), "Windows could not install App Installer: " + why.Trim());
            }
            return "";
        }
        catch (Exception e)
        {
            Diag.Silent("AppCenter.bootstrap", e);
            return L("Không cài được App Installer: " + e.Message, "Could not install App Installer: " + e.Message);
        }
        }
    }

    /// <summary>
    /// Each stage checks for winget again and stops at the first success; a registration failure is
    /// logged and the bootstrap still runs, so the result depends only on whether winget can be
    /// found at the end.
    /// </summary>
    public static bool EnsureWinget()
    {
        try
        {
            if (WingetLocator.Find().Length > 0) return true;
            try { TryRegister(); } catch (Exception e) { Diag.Silent("AppCenter.ensure.reg", e); }
            if (WingetLocator.Find().Length > 0) return true;
            string why = TryBootstrap();
            if (why.Length > 0) Diag.Log("AppCenter", "Warn", "ensure-winget: " + why);
            return WingetLocator.Find().Length > 0;
        }
        catch (Exception e) { Diag.Silent("AppCenter.ensure", e); return false; }
    }

    /// <summary>
    /// Reuses the target file when its hash already matches; otherwise downloads into a ".part"
    /// file and moves it onto the target name only after the SHA-256 check passes, so the target
    /// name is filled only with a matching file.
    /// </summary>
    private static bool DownloadPinned(string url, string file, string sha256)
    {
        if (File.Exists(file) && WingetLogic.ShaMatches(Sha256Of(file), sha256)) return true;
        string part = file + ".part";
        using (var dl = new CancellationTokenSource(TimeSpan.FromMinutes(30)))
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
        using (var resp = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, dl.Token).GetAwaiter().GetResult())
        {
            if (!resp.IsSuccessStatusCode) return false;
            using var stm = resp.Content.ReadAsStream(dl.Token);
            using var fso = File.Create(part);
            stm.CopyToAsync(fso, dl.Token).GetAwaiter().GetResult();
        }
        if (!WingetLogic.ShaMatches(Sha256Of(part), sha256))
        {
            // A mismatched partial file is removed; a delete that fails with an IO error is
            // ignored and false is still returned.
            try { File.Delete(part); } catch (IOException) { }
            return false;
        }
        File.Move(part, file, true);
        return true;
    }

    private static string Sha256Of(string path)
    {
        using var s = File.OpenRead(path);
        // Uppercase hex of the SHA-256; the comparison with the pinned value is done by
        // ShaMatches.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s));
    }

    /// <summary>
    /// Needs both the trust check and a Microsoft certificate subject; any exception, such as an
    /// unsigned file, gives false.
    /// </summary>
    private static bool IsMicrosoftSigned(string path)
    {
        try
        {
            if (!UpdateSignature.IsTrustedFile(path)) return false;
            using var cert = X509Certificate.CreateFromSignedFile(path);
            return SymptomEngine.IsMicrosoftSubject(cert.Subject);
        }
        catch (Exception) { return false; }
    }

    public static (List<WingetRow> rows, ProcResult proc) Search(string query)
    {
        var r = Run(WingetLogic.SearchArgs(query), QuickMs);
        return (WingetLogic.ParseTable(r.Out, WingetTableKind.Search), r);
    }

    public static (List<WingetRow> rows, ProcResult proc) Installed()
    {
        var r = Run(WingetLogic.ListArgs(), QuickMs);
        return (WingetLogic.ParseTable(r.Out, WingetTableKind.List), r);
    }

    /// <summary>
    /// Reuses the saved list output while the uninstall fingerprint is unchanged and the entry is
    /// within MaxAge; a reused entry comes back with a made-up successful ProcResult and fromCache
    /// true.
    /// </summary>
    public static (List<WingetRow> rows, ProcResult proc, bool fromCache) InstalledCached()
    {
        string path = Path.Combine(AppPaths.Local, "software", "winget_list.json");
        string fp = UninstallFingerprint.Compute();
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        InstalledListCache.Entry cached = InstalledListCache.Load(path);
        if (InstalledListCache.CanReuse(cached, fp, now, InstalledListCache.MaxAge))
            return (WingetLogic.ParseTable(cached!.Out, WingetTableKind.List),
                    new ProcResult { Started = true, ExitCode = 0, Out = cached.Out },
                    true);

        var (rows, proc) = Installed();
        // Only a successful run with a non-empty fingerprint is saved, so a failed list or an
        // unknown fingerprint is never cached.
        if (proc.Ok && fp.Length > 0)
            InstalledListCache.Save(path, new InstalledListCache.Entry
            {
                Fingerprint = fp,
                AtUnix = now,
                Out = proc.Out,
            });
        return (rows, proc, false);
    }

    public static (List<WingetRow> rows, ProcResult proc) InstalledOne(string id)
    {
        var r = Run(WingetLogic.ListOneArgs(id), QuickMs);
        return (WingetLogic.ParseTable(r.Out, WingetTableKind.List), r);
    }

    public static (List<WingetRow> rows, ProcResult proc) Upgrades()
    {
        var r = Run(WingetLogic.UpgradeListArgs(), QuickMs);
        return (WingetLogic.ParseTable(r.Out, WingetTableKind.Upgrade), r);
    }

    public static (WingetShowInfo info, ProcResult proc) Show(string id, string version = "")
    {
        var r = Run(WingetLogic.ShowArgs(id, version), QuickMs);
        return (WingetLogic.ParseShow(r.Out), r);
    }

    /// <summary>
    /// Runs the change and then lists the single package; verified comes from that listing alone,
    /// not from the exit code of the change.
    /// </summary>
    public static (ProcResult proc, bool verified) Act(WingetAction action, string id, bool fromWingetSource, bool userAcceptedAgreements)
    {
        var r = Run(WingetLogic.ActionArgs(action, id, fromWingetSource, userAcceptedAgreements), ActionMs);
        var rows = WingetLogic.ParseTable(Run(WingetLogic.ListOneArgs(id), QuickMs).Out, WingetTableKind.List);
        return (r, WingetLogic.VerifyAfter(action, id, rows));
    }

    /// <summary>
    /// Thin wrapper with no cancellation, no catalog scope and store off, folding the verification
    /// result down to a bool.
    /// </summary>
    public static (ProcResult proc, bool verified) AutoAct(WingetAction action, string id, Action<WingetProgress> onProgress,
        string approvedVersion = "", string approvedArchitecture = "", bool interactive = false,
        bool userAccepted = false, bool force = false, string locale = "")
    {
        var (proc, verify, _) = AutoActEx(action, id, onProgress, approvedVersion, approvedArchitecture,
            interactive, userAccepted, force, locale, "", default, false);
        return (proc, verify == WingetVerify.Verified);
    }

    public static (ProcResult proc, WingetVerify verify, VersionFallback fallback) AutoActEx(
        WingetAction action, string id, Action<WingetProgress> onProgress,
        string approvedVersion = "", string approvedArchitecture = "", bool interactive = false,
        bool userAccepted = false, bool force = false, string locale = "", string catalogScope = "",
        CancellationToken ct = default, bool store = false)
    {
        // Nulls become empty because the code below reads Length.
        approvedVersion ??= "";
        locale ??= "";
        // A store install without accepted terms returns a not-started result without running
        // anything.
        if (store && !userAccepted)
            return (ProcResult.NotStarted("store: terms not accepted"), WingetVerify.NotFound, null);
        if (store)
        {
            // Store installs ignore the version, locale and scope, so the retries below only
            // change their arguments in the ways still open to them.
            approvedVersion = "";
            locale = "";
            catalogScope = "";
        }

        // Shared with the local functions: last holds the newest argument list for the retry
        // helpers, seenVersion the installed version found by Verify, and unpinned whether the
        // version was dropped.
        string[] last = null;
        string seenVersion = "";
        bool unpinned = false;

        ProcResult RunTracked(string[] args)
        {
            last = args;
            var parser = new WingetProgressParser();
            // Progress lines go to the parser, and onProgress is called only when Feed reports a
            // change.
            var pr = PseudoConsoleRunner.Run(Exe, args, ActionMs, s =>
            {
                if (parser.Feed(s)) onProgress?.Invoke(parser.Current);
            }, ct);
            // If the pseudo console could not start and the caller has not cancelled, the same
            // arguments run through RunCancellable, which gives no progress feed.
            if (!pr.Started && !ct.IsCancellationRequested)
                return RunCancellable(args, ActionMs, ct);
            return pr;
        }

        // Chooses the argument builder: store arguments, automatic arguments when no version is
        // approved, or approved-version arguments; include-pinned handling is added on top in
        // every case.
        ProcResult RunWith(string loc, string sc)
            => RunTracked(WingetLogic.WithIncludePinned(action, store,
                store ? StoreInstall.Args(action == WingetAction.Upgrade, id)
                : approvedVersion.Length == 0 ? WingetLogic.AutoArgs(action, id, force, loc, approvedArchitecture, userAccepted, sc)
                : WingetLogic.ApprovedArgs(action, id, approvedVersion, approvedArchitecture, interactive, userAccepted, force, loc, sc)));

        // Verifies against the approved version only while that version was actually used; after
        // unpinning it falls back to the general check for the action.
        WingetVerify Verify()
        {
            var rows = WingetLogic.ParseTable(Run(WingetLogic.ListOneArgs(id), QuickMs).Out, WingetTableKind.List);
            seenVersion = rows.FirstOrDefault(x => WingetLogic.SameId(x.Id, id))?.Version ?? "";
            if (approvedVersion.Length > 0 && !unpinned)
                return WingetLogic.VerifyInstalled(id, approvedVersion, rows);
            return WingetLogic.VerifyAfter(action, id, rows) ? WingetVerify.Verified : WingetVerify.NotFound;
        }

        string scope = store ? "" : WingetLogic.ScopeFor(action, catalogScope, ElevationService.IsElevated);
        // scopeIsAuto is true when ScopeFor gives no scope for the catalog scope alone, meaning
        // any scope in use was chosen automatically and may be dropped.
        bool scopeIsAuto = WingetLogic.ScopeFor(catalogScope, false).Length == 0;
        var r = RunWith(locale, scope);
        // After an exit with code -1978335216, the action is run again without the locale and,
        // when the scope was automatic, without the scope; a timed-out, unstarted or cancelled run
        // is not retried.
        if (locale.Length > 0 || scopeIsAuto && scope.Length > 0)
        {
            if (r.Started && !r.TimedOut && r.ExitCode == -1978335216 && !ct.IsCancellationRequested)
                r = RunWith("", scopeIsAuto ? "" : scope);
        }

        // For a system-not-supported result, an automatic scope is dropped first, and if that
        // still fails the last arguments are run again with the installer type set to exe.
        if (WingetLogic.IsSystemNotSupported(r, ct.IsCancellationRequested) && !store)
        {
            if (scopeIsAuto && scope.Length > 0)
                r = RunWith(locale, "");
            if (WingetLogic.IsSystemNotSupported(r, ct.IsCancellationRequested))
            {
                var before = r;
                r = RunTracked(WingetLogic.WithInstallerType(last, "exe"));
                // If the exe attempt ends with code -1978335216, the earlier result is kept so the
                // caller sees the first, more telling failure.
                if (r.Started && r.ExitCode == -1978335216)
                    r = before;
            }
        }

        unpinned = false;
        // ShouldRetryWithoutVersion decides from the newest arguments and result; the retry drops
        // the version, and unpinned makes Verify and the fallback record follow the latest
        // release.
        if (WingetLogic.ShouldRetryWithoutVersion(last, r, ct.IsCancellationRequested))
        {
            Diag.Log("AppCenter", "Warn", id + " " + approvedVersion + " khong con tren winget (0x" + r.ExitCode.ToString("X8") + ") => thu ban moi nhat");
            r = RunTracked(WingetLogic.WithoutVersion(last));
            unpinned = true;
        }

        if (ct.IsCancellationRequested)
            return (r, WingetVerify.NotFound, null);

        seenVersion = "";
        var verify = Verify();
        // A clean exit that does not verify yet gets one more check after 4 seconds; cancellation
        // during the wait makes WaitOne return true and skips it.
        if (verify != WingetVerify.Verified && r.Started && !r.TimedOut && r.ExitCode == 0 && !ct.WaitHandle.WaitOne(4000))
            verify = Verify();
        return (r, verify, unpinned && verify == WingetVerify.Verified ? new VersionFallback(approvedVersion, seenVersion) : null);
    }

    /// <summary>
    /// Runs winget with redirected output and ends it early on cancellation; with another Runner or
    /// a token that cannot be cancelled it simply goes through Run.
    /// </summary>
    private static ProcResult RunCancellable(string[] args, int ms, CancellationToken ct)
    {
        if (Runner is not RealProcRunner || !ct.CanBeCanceled)
            return Run(args, ms);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = Exe,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return ProcResult.NotStarted("Process.Start = null");
            // Both streams are read from the start so the process cannot stall on a full pipe
            // while this thread waits for it to exit.
            var so = p.StandardOutput.ReadToEndAsync();
            var se = p.StandardError.ReadToEndAsync();
            // Polls in steps of at most 250 ms, checking the token between steps; a 45-minute
            // limit means at most about 10,800 polls.
            long deadline = Environment.TickCount64 + Math.Max(0, ms);
            bool done = false, cancelled = false;
            long remain;
            do
            {
                remain = deadline - Environment.TickCount64;
                if (p.WaitForExit((int)Math.Clamp(remain, 0, 250)))
                {
                    done = true;
                    break;
                }

                if (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
            } while (remain > 0);

            // On timeout or cancellation the whole process tree is killed, then given up to 2
            // seconds to exit.
            if (!done)
            {
                try { p.Kill(true); }
                catch (Exception e) { Diag.Silent("AppCenter.RunCancellable.Kill", e); }

                try { p.WaitForExit(2000); }
                catch (Exception) { }
            }

            string o = "", er = "";
            // Output is kept only if the read finishes within 3 seconds; otherwise the string
            // stays empty.
            try { if (so.Wait(3000)) o = so.Result ?? ""; } catch (Exception) { }
            try { if (se.Wait(3000)) er = se.Result ?? ""; } catch (Exception) { }
            // A real exit gives the process's own code, cancellation gives 1223 with Err
            // "cancelled", and a timeout gives -1 with TimedOut set.
            int code = done ? p.ExitCode : cancelled ? 1223 : -1;
            return new ProcResult
            {
                Started = true,
                TimedOut = !done && !cancelled,
                ExitCode = code,
                Out = o,
                Err = cancelled ? "cancelled" : er,
            };
        }
        catch (Exception e)
        {
            return ProcResult.NotStarted(e.Message);
        }
    }

    public static async System.Threading.Tasks.Task<WingetRouteDecision> PinnedRouteAsync(SoftwarePackage pkg, SoftwareVersion approvedWinget, bool upgrade, CancellationToken ct)
    {
        try
        {
            // Folders passed to the route planner: the install cache and the shared technician
            // folder from the settings.
            string[] roots =
            [
                SoftwareInstallService.CacheRoot,
                TechnicianSettings.Load(null).SharedRootOrNull(),
            ];
            // IsAvailable starts a process and waits for it, so it runs on the thread pool to keep
            // this async path from blocking.
            bool hasWinget = await System.Threading.Tasks.Task.Run(() => IsAvailable(out _), ct).ConfigureAwait(false);
            var route = await WingetRoute.PlanAsync(
                ManifestHttp, pkg, approvedWinget, roots, upgrade, ct, hasWinget)
                .ConfigureAwait(false);
            Diag.Log("WingetPinned", "Info", (approvedWinget?.WingetId ?? "?") + " " +
                approvedWinget?.Version + " => " + route.Kind + " " + route.Code);
            return route;
        }
        catch (Exception e) when (!(e is OperationCanceledException) || !ct.IsCancellationRequested)
        {
            Diag.Log("WingetPinned", "Warn", "route " + approvedWinget?.WingetId, e);
            return new WingetRouteDecision { Kind = WingetRouteKind.WingetCli, Code = "route-error" };
        }
    }
}
