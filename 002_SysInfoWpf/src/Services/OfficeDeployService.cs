/*
 * Deploys Office through the Office Deployment Tool (ODT) behind a process-wide lane: two static
 * counters keep a deployment and any Click-to-Run operation from running at the same time.
 * RunAsync claims the lane and runs a fresh Run on the thread pool. Run validates the request and
 * runs preflight checks. It then fetches the Download Center page, following only Microsoft https
 * hops, and downloads and signature-checks the ODT before extracting setup.exe into a new temp
 * folder. Finally it runs setup.exe /download and /configure and re-detects Office. Temp folders
 * are tracked in _activeDirs and released in finally blocks, and every step appends a scrubbed,
 * timestamped line that ends up in the result's TechLog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SysInfoWpf.Services.Office;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Deploys Office through the official Office Deployment Tool.
    /// Starting from the Microsoft Download Center page we only follow https URLs on Microsoft
    /// hosts, only accept an ODT package and setup.exe that carry a Microsoft Authenticode
    /// signature, and only stop processes we started ourselves.
    /// </summary>
    public sealed partial class OfficeDeployService : IOfficeDeployer, IOdtProvider
    {
        /// <summary>APP051: at most one deployment in this process.</summary>
        private static int _deploying;
        /// <summary>APP051: Office Click-to-Run operations count here too.</summary>
        private static int _c2rOps;
        /// <summary>
        /// Uses a volatile read so another thread's update to the deploy flag is seen without
        /// taking a lock.
        /// </summary>
        public static bool IsRunning => Volatile.Read(ref _deploying) != 0;
        /// <summary>
        /// Busy means a deployment holds the flag or at least one Click-to-Run scope is still
        /// undisposed.
        /// </summary>
        public static bool IsOfficeBusy => IsRunning || Volatile.Read(ref _c2rOps) > 0;

        /// <summary>
        /// A Click-to-Run operation claims the single Office lane before touching Click-to-Run;
        /// it is refused while a deployment is running.
        /// </summary>
        public static bool TryBeginC2ROperation(out System.IDisposable? scope)
        {
            // Increments before checking IsRunning, mirroring TryEnterDeploy, which sets its flag
            // before reading this counter. Both are interlocked operations, so in any interleaving
            // at least one side sees the other and backs out.
            Interlocked.Increment(ref _c2rOps);
            if (IsRunning)
            {
                // Undoes this call's own increment so the counter only counts scopes that were
                // actually handed out.
                Interlocked.Decrement(ref _c2rOps);
                scope = null;
                return false;
            }
            // The caller must dispose the scope to release the lane; until then TryEnterDeploy
            // refuses every deployment.
            scope = new C2RScope();
            return true;
        }

        sealed class C2RScope : System.IDisposable
        {
            /// <summary>
            /// Set to 1 by the first Dispose, so disposing the same scope twice cannot decrement
            /// the shared counter twice.
            /// </summary>
            int _done;
            public void Dispose()
            {
                // Exchange returns the previous value, so only the call that sees 0 decrements;
                // every later Dispose sees 1 and does nothing.
                if (Interlocked.Exchange(ref _done, 1) == 0)
                    Interlocked.Decrement(ref _c2rOps);
            }
        }

        static bool TryEnterDeploy()
        {
            // CompareExchange moves the flag from 0 to 1 atomically; a non-zero result means
            // another deployment already owns it.
            if (Interlocked.CompareExchange(ref _deploying, 1, 0) != 0) return false;
            // Checked only after the flag is claimed, the mirror of TryBeginC2ROperation, so a
            // scope opened just before this point is still seen.
            if (Volatile.Read(ref _c2rOps) > 0)
            {
                // Gives the flag back because a Click-to-Run operation is in flight; the
                // deployment is refused rather than waiting.
                Volatile.Write(ref _deploying, 0);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports a Failed stage and returns a result instead of throwing. A throwing progress
        /// handler is swallowed so that a refusal never turns into an exception.
        /// </summary>
        static OfficeRunResult BusyResult(IProgress<OfficeProgress>? progress)
        {
            var (vi, en) = OfficeDeployLogic.BusyText;
            try { progress?.Report(new OfficeProgress { Stage = OfficeStage.Failed, DetailVi = vi, DetailEn = en, TechLine = "EVVOVO-OFFICE-BUSY" }); }
            catch (System.Exception ex) { Diag.Silent("OfficeDeploy.Busy", ex); }
            return new OfficeRunResult
            {
                Error = OfficeErrorCode.Unknown,
                TechLog = "EVVOVO-OFFICE-BUSY: another Office deployment / Click-to-Run operation is running in this process",
            };
        }

        /// <summary>
        /// Per-process limits passed to RunProcessAsync: 3 minutes for ODT extraction, 60 for
        /// /download and 90 for /configure.
        /// </summary>
        static readonly TimeSpan ExtractTimeout = TimeSpan.FromMinutes(3);
        internal static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(60);
        internal static readonly TimeSpan ConfigureTimeout = TimeSpan.FromMinutes(90);

        /// <summary>
        /// Temp folders currently created by any Run in the process; only the keys matter. Keys
        /// compare case-insensitively to match Windows paths. NewEmptyDir adds entries and
        /// ReleaseDir removes them.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte> _activeDirs =
            new(StringComparer.OrdinalIgnoreCase);

        // Official Download Center page that links the Office Deployment Tool.
        const string OdtCenterPage =
            "https://www.microsoft.com/en-us/download/details.aspx?id=49117";

        readonly IOfficeDetector _detector;
        public OfficeDeployService(IOfficeDetector detector) => _detector = detector;

        public Task<OfficeRunResult> RunAsync(OfficeInstallRequest request,
            IProgress<OfficeProgress>? progress, CancellationToken ct)
        {
            // Refuses synchronously with a completed task, so no thread-pool work starts when the
            // lane is taken.
            if (!TryEnterDeploy())
                return Task.FromResult(BusyResult(progress));
            // CancellationToken.None makes sure the delegate always starts and its finally always
            // clears the flag; the caller's token reaches only the Run.
            return Task.Run(async () =>
            {
                // The finally resets the deploy flag whether the run returns a result or throws.
                try { return await new Run(_detector, request, progress, ct).ExecuteAsync(); }
                finally { Volatile.Write(ref _deploying, 0); }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Builds a Run whose request carries only WorkDir, and returns the path of a verified
        /// setup.exe; this path does not go through TryEnterDeploy.
        /// </summary>
        public Task<string> EnsureOdtAsync(string workDir,
            IProgress<OfficeProgress>? progress = null, CancellationToken ct = default)
            => Task.Run(() => new Run(_detector, new OfficeInstallRequest { WorkDir = workDir }, progress, ct)
                                  .EnsureOdtAsync(), CancellationToken.None);

        // ---------------------------------------------------------- network
        static async Task<(string? Html, string Why)> FetchMicrosoftPageAsync(string url)
        {
            try
            {
                // Automatic redirects are off so the loop can check each Location against the
                // Microsoft-https rule before requesting it.
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                {
                    Timeout = TimeSpan.FromSeconds(30),
                };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("EVVOVO-Lapcheck");
                var cur = url;
                // Allows at most six requests; a chain that is still redirecting after the sixth
                // ends with "too many redirects".
                for (int hop = 0; hop < 6; hop++)
                {
                    // Checked at the top of every hop, so the starting URL is held to the same
                    // rule as each redirect target.
                    if (!OfficeDeployLogic.IsMicrosoftHttps(cur))
                        return (null, "redirect off Microsoft: " + cur);
                    using var resp = await http.GetAsync(cur, HttpCompletionOption.ResponseHeadersRead);
                    int status = (int)resp.StatusCode;
                    if (status >= 300 && status < 400 && resp.Headers.Location != null)
                    {
                        cur = new Uri(new Uri(cur), resp.Headers.Location).AbsoluteUri;
                        continue;
                    }
                    // A 3xx without Location also ends here and is reported as its HTTP status.
                    if (!resp.IsSuccessStatusCode)
                        return (null, "HTTP " + status);
                    // ContentLength may be null; a null compared with 8_000_000 is false, so a
                    // page of unknown length goes on to the string-length check below.
                    if (resp.Content.Headers.ContentLength > 8_000_000)
                        return (null, "page too large");
                    var html = await resp.Content.ReadAsStringAsync();
                    return html.Length > 8_000_000 ? (null, "page too large") : (html, "");
                }
                return (null, "too many redirects");
            }
            catch (System.Exception ex)
            {
                // Any failure, including the 30-second timeout, becomes a reason string, so
                // callers only have to test Html for null.
                return (null, ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Any response at all, including 4xx, 5xx or an unfollowed redirect, counts as reachable;
        /// only failing to get response headers within 15 seconds returns false.
        /// </summary>
        static async Task<bool> ProbeAsync(string url)
        {
            try
            {
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                {
                    Timeout = TimeSpan.FromSeconds(15),
                };
                using (await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    return true;
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------- file system helpers
        internal static string? Office16Dir()
        {
            // Candidate roots in priority order: the Click-to-Run InstallationPath from the
            // registry, then Program Files, then Program Files (x86).
            var roots = new List<string>();
            try
            {
                // Opens the 64-bit registry view so a 32-bit process still reads the native
                // Click-to-Run configuration.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var c2r = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
                if (c2r?.GetValue("InstallationPath") is string installPath && installPath.Length > 0)
                    roots.Add(installPath);
            }
            catch (System.Exception ex) { Diag.Silent("OfficeDeploy.Office16Dir", ex); }
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft Office"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft Office"));
            // Returns the first root whose root\Office16 folder exists, or null when none does.
            return roots.Select(r => Path.Combine(r, "root", "Office16")).FirstOrDefault(Directory.Exists);
        }

        static long? FreeBytes(string path)
        {
            try
            {
                // Returns null when the drive is not ready or the path has no resolvable root,
                // instead of throwing.
                var drive = new DriveInfo(Path.GetPathRoot(path)!);
                return drive.IsReady ? drive.AvailableFreeSpace : null;
            }
            catch
            {
                return null;
            }
        }

        static bool HasReparsePointOnPath(string dir)
        {
            try
            {
                // Walks from dir up through its parents but stops before the drive root, whose
                // Parent is null; segments that do not exist yet are skipped.
                for (DirectoryInfo? d = new DirectoryInfo(dir); d != null && d.Parent != null; d = d.Parent)
                    if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0)
                        return true;
                return false;
            }
            catch
            {
                // Any error while reading attributes is answered as true, so callers refuse the
                // folder rather than proceed.
                return true;
            }
        }

        /// <summary>
        /// Sums file sizes recursively without following links and skips unreadable entries, so an
        /// error yields a partial total rather than an exception. It feeds download progress and
        /// the resume hint on cancel.
        /// </summary>
        static long DirSize(string dir)
        {
            long total = 0;
            try
            {
                // Skipping ReparsePoint keeps junctions and symlinks inside the cache from pulling
                // outside files into the total.
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                };
                foreach (var fi in new DirectoryInfo(dir).EnumerateFiles("*", options))
                {
                    try { total += fi.Length; } catch { }
                }
            }
            catch { }
            return total;
        }

        static IEnumerable<string> SafeDirs(string dir, string pattern)
        {
            // Returns an empty set when the folder cannot be listed.
            try { return Directory.GetDirectories(dir, pattern, SearchOption.TopDirectoryOnly); }
            catch { return Array.Empty<string>(); }
        }

        static string SafeRead(string path)
        {
            // Returns an empty string when the file cannot be read.
            try { return File.ReadAllText(path); }
            catch { return ""; }
        }

        static DateTime SafeLastWriteUtc(string dir)
        {
            // Falls back to the current UTC time when the folder's timestamp cannot be read.
            try { return Directory.GetLastWriteTimeUtc(dir); }
            catch { return DateTime.UtcNow; }
        }

        /// <summary>
        /// Null or empty paths are ignored; delete failures are only sent to Diag.Silent.
        /// </summary>
        static void TryDeleteFile(string? path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { File.Delete(path); }
            catch (System.Exception ex) { Diag.Silent("OfficeDeploy.DeleteFile", ex); }
        }

        static void TryDeleteDir(string? dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try
            {
                var di = new DirectoryInfo(dir);
                // A junction or symlink is deleted non-recursively, so only the link goes and the
                // contents of its target stay untouched.
                if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    di.Delete(false);
                    return;
                }
                di.Delete(true);
            }
            catch (System.Exception ex) { Diag.Silent("OfficeDeploy.DeleteDir", ex); }
        }

        /// <summary>
        /// Formats bytes as mebibytes with one decimal in invariant culture, for example 1572864
        /// gives "1.5 MB"; null gives "?".
        /// </summary>
        static string Fmt(long? bytes)
            => bytes is long b
                ? (b / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
                : "?";

        /// <summary>
        /// A missing exit code is shown as "none".
        /// </summary>
        static string Fmt(int? code) => code?.ToString() ?? "none";

        sealed partial class Run
        {
            readonly IOfficeDetector _det;
            readonly OfficeInstallRequest _req;
            readonly IProgress<OfficeProgress>? _progress;
            readonly CancellationToken _ct;

            /// <summary>
            /// Normalized working folder, set by EnsureOdtAsync and possibly replaced by an
            /// admin-only folder.
            /// </summary>
            string _work = "";
            /// <summary>
            /// Office download cache under the working folder, set by ExecuteCoreAsync. Cancelled()
            /// and the final cleanup read it.
            /// </summary>
            string? _cache;
            /// <summary>
            /// Temp folders for the ODT download and extraction, plus the marker file; non-null
            /// values are cleaned up in the finally blocks.
            /// </summary>
            string? _dlDir, _odtDir, _marker;
            /// <summary>
            /// Read-only handle with FileShare.Read on setup.exe, so the file cannot be written or
            /// deleted while it is being checked.
            /// </summary>
            FileStream? _setupLock;
            /// <summary>
            /// Set by RunProcessAsync when its last process hit the timeout, so callers can tell a
            /// timeout from other failures.
            /// </summary>
            bool _timedOut;

            readonly OfficeRunResult _res = new();
            readonly StringBuilder _log = new();
            readonly RealSymptomHost _host = new();

            public Run(IOfficeDetector det, OfficeInstallRequest req,
                       IProgress<OfficeProgress>? progress, CancellationToken ct)
            { _det = det; _req = req; _progress = progress; _ct = ct; }

            /// <summary>
            /// Each entry is local time as HH:mm:ss, two spaces and the scrubbed line.
            /// </summary>
            void Log(string line) => _log.Append(DateTime.Now.ToString("HH:mm:ss"))
                                         .Append("  ").AppendLine(OfficeDeployLogic.ScrubLog(line));

            /// <summary>
            /// The tech line is logged before the progress report is sent, so the log keeps it even
            /// if the progress handler throws.
            /// </summary>
            void Report(OfficeStage stage, string vi, string en, string? tech = null,
                        long? done = null, long? total = null, double? bps = null)
            {
                if (tech != null) Log(tech);
                try
                {
                    _progress?.Report(new OfficeProgress
                    {
                        Stage = stage, DetailVi = vi, DetailEn = en,
                        TechLine = tech is null ? "" : OfficeDeployLogic.ScrubLog(tech),
                        BytesDone = done, BytesTotal = total, BytesPerSecond = bps,
                    });
                }
                catch (System.Exception ex) { Diag.Silent("OfficeDeploy.Report", ex); }
            }

            /// <summary>
            /// Records the error code on the shared result and reports the Cancelled or Failed
            /// stage. Fields set earlier, such as ExitCode or Downloaded, are kept in the returned
            /// result.
            /// </summary>
            OfficeRunResult Stop(OfficeErrorCode code, string vi, string en, string? tech = null)
            {
                _res.Error = code;
                Report(code == OfficeErrorCode.Cancelled ? OfficeStage.Cancelled : OfficeStage.Failed,
                       vi, en, $"STOP {code}: {tech ?? en}");
                return _res;
            }

            OfficeRunResult Cancelled()
            {
                // The resume hint is only offered when the cache folder exists and already holds
                // at least one byte of files.
                var resume = _cache != null && Directory.Exists(_cache)
                             && OfficeDeployService.DirSize(_cache) > 0;
                return resume
                    ? Stop(OfficeErrorCode.Cancelled,
                        $"Đã hủy. Phần đã tải còn ở {_cache}; lần sau ODT có thể dùng lại nếu tệp còn hợp lệ (không bảo đảm tải tiếp).",
                        $"Cancelled. Downloaded files remain in {_cache}; ODT may reuse them next time if still valid (resume is not guaranteed).")
                    : Stop(OfficeErrorCode.Cancelled, "Đã hủy.", "Cancelled.");
            }

            // ----------------------------------------------------------- top level
            public async Task<OfficeRunResult> ExecuteAsync()
            {
                // An OperationCanceledException only counts as cancellation when this run's token
                // was actually signalled; any other one is reported as Unknown.
                try { return await ExecuteCoreAsync(); }
                catch (OperationCanceledException) when (_ct.IsCancellationRequested) { return Cancelled(); }
                catch (System.Exception ex)
                {
                    Diag.Silent("OfficeDeploy.Run", ex);
                    return Stop(OfficeErrorCode.Unknown,
                        "Lỗi không mong đợi, xem nhật ký kỹ thuật.",
                        "Unexpected error, see the technical log.",
                        ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    // The setup.exe handle is closed before the temp folders are deleted, because
                    // an open handle would block the delete. TechLog is copied last so it holds
                    // every line logged during the run.
                    _setupLock?.Dispose(); _setupLock = null;
                    ReleaseDir(_dlDir); ReleaseDir(_odtDir);
                    if (_marker != null) TryDeleteFile(_marker);
                    _res.TechLog = _log.ToString();
                }
            }

            /// <summary>
            /// The deployment itself: validate the request against the catalog, read the Office
            /// already here, run the preflight rules, get the ODT, then setup.exe /download and
            /// (unless download only) /configure, and verify the result. Each failure stops with
            /// its code.
            /// </summary>
            async Task<OfficeRunResult> ExecuteCoreAsync()
            {
                bool os64 = Environment.Is64BitOperatingSystem;
                Report(OfficeStage.CheckSystem, "Đang kiểm tra yêu cầu cài…", "Checking the request…");
                // Validation runs before anything touches the disk; the same reason text is used
                // for both languages.
                var invalid = OfficeConfigXml.Validate(_req, os64, out var reason);
                if (invalid != OfficeErrorCode.None) return Stop(invalid, reason, reason);
                if (!OfficeDeployLogic.TryNormalizeWorkDir(_req.WorkDir, out var work))
                    return Stop(OfficeErrorCode.InvalidConfig,
                        "Thư mục làm việc không hợp lệ (cần thư mục trên ổ của máy, không phải gốc ổ).",
                        "Invalid working folder (must be a folder on a local drive, not a drive root).",
                        "WorkDir=" + _req.WorkDir);
                // work is non-null here because TryNormalizeWorkDir succeeded.
                _cache = Path.Combine(work!, OfficeDeployLogic.CacheDirName);

                Report(OfficeStage.CheckOffice, "Đang đọc Office trên máy…", "Reading Office on this PC…");
                // Detection runs on the thread pool.
                var existing = await Task.Run(() => _det.Detect());
                // The requested architecture is resolved against the OS and any Office already
                // installed.
                var arch = OfficeConfigXml.ResolveArch(_req.Arch, os64, existing);
                // A download-only run installs nothing, so an architecture clash with the existing
                // Office is not checked.
                if (!_req.DownloadOnly && OfficeDeployLogic.ArchConflict(existing, arch))
                    return Stop(OfficeErrorCode.WrongArchitecture,
                        "Máy đã có Office khác kiến trúc (32/64-bit). Hãy chọn cùng kiến trúc hoặc gỡ bản cũ trước.",
                        "Office of the other architecture (32/64-bit) is installed. Pick the same one or remove it first.",
                        $"existing={existing.Platform} resolved={arch}");

                string sysDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
                string workDrive = Path.GetPathRoot(work!) ?? "";
                // Returns null for an empty root or any error. It reads AvailableFreeSpace
                // directly, so a drive that is not ready gives null through the catch.
                long? Free(string root) { try { return root.Length > 0 ? new DriveInfo(root).AvailableFreeSpace : null; } catch { return null; } }
                // The reachability probe only runs when a network is up; the && short-circuit
                // avoids a 15-second wait when offline.
                bool netUp = NetworkInterface.GetIsNetworkAvailable();
                var facts = new OfficePreflightFacts
                {
                    IsAdmin = ElevationService.IsElevated,
                    OsVersion = Environment.OSVersion.Version,
                    FreeBytesWorkDrive = Free(workDrive),
                    FreeBytesSystemDrive = Free(sysDrive),
                    SameDrive = string.Equals(workDrive, sysDrive, StringComparison.OrdinalIgnoreCase),
                    LanguageCount = _req.Languages.Count,
                    Existing = existing,
                    DownloadOnly = _req.DownloadOnly,
                    NetworkUp = netUp,
                    MicrosoftReachable = netUp && await ProbeAsync(OfficeDeployLogic.OfficeCdnProbeUrl),
                    UsesCache = true,
                };
                // Preflight reads these facts and returns the first blocking error together with
                // its texts.
                var pre = OfficeDeployLogic.Preflight(facts, out var pvi, out var pen);
                if (pre != OfficeErrorCode.None) return Stop(pre, pvi, pen);

                Report(OfficeStage.VerifyConfig, "Đang tạo cấu hình cài…", "Building the configuration…");
                string xml;
                // Build throws ArgumentException for requests it cannot express; that is mapped to
                // InvalidConfig with the exception's message.
                try { xml = OfficeConfigXml.Build(_req, arch, _cache); }
                catch (ArgumentException ax) { return Stop(OfficeErrorCode.InvalidConfig, ax.Message, ax.Message); }

                string setup;
                // EnsureOdtAsync reports every failure as an OfficeException, whose code and texts
                // are passed straight to Stop.
                try { setup = await EnsureOdtAsync(); }
                catch (OfficeException ox) { return Stop(ox.Code, ox.MessageVi, ox.MessageEn, ox.Tech); }
                var odtDir = Path.GetDirectoryName(setup)!;
                var cfg = Path.Combine(odtDir, "configuration.xml");
                // The configuration is written as UTF-8 without a byte-order mark, next to
                // setup.exe in the ODT folder.
                File.WriteAllText(cfg, xml, new UTF8Encoding(false));
                Directory.CreateDirectory(_cache);
                _marker = Path.Combine(work!, OfficeDeployLogic.MarkerFileName);
                // The marker holds an ISO 8601 UTC timestamp and is deleted in ExecuteAsync's
                // finally, whatever the outcome.
                File.WriteAllText(_marker, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

                // ---- download
                Report(OfficeStage.DownloadOffice, "Đang tải bộ cài Office từ Microsoft…", "Downloading Office from Microsoft…",
                       "setup.exe /download configuration.xml");
                // last and lastAt are captured by the tick callback. Each tick, about once a
                // second, computes speed from the cache-size change since the previous tick.
                long last = DirSize(_cache); var lastAt = TimeSpan.Zero;
                var dlCode = await RunProcessAsync(setup, new[] { "/download", cfg }, odtDir, DownloadTimeout, t =>
                {
                    var now = DirSize(_cache);
                    var bps = OfficeDeployLogic.Speed(last, now, (t - lastAt).TotalSeconds);
                    last = now; lastAt = t;
                    Report(OfficeStage.DownloadOffice, "Đang tải bộ cài Office…", "Downloading Office…", null, now, null, bps);
                });
                // If the user cancelled while setup.exe ran, this throws, and ExecuteAsync turns
                // it into the Cancelled result.
                _ct.ThrowIfCancellationRequested();
                // A null exit code means setup.exe did not start, was killed on cancel, or was
                // killed on timeout; _timedOut separates the last case.
                if (dlCode is null)
                {
                    if (_timedOut) { _res.TimeoutVi = "Tải quá lâu nên đã dừng."; _res.TimeoutEn = "The download took too long and was stopped."; }
                    return Stop(OfficeErrorCode.DownloadInterrupted, "Tải bộ cài bị gián đoạn.", "The download was interrupted.", "setup.exe /download: no exit code");
                }
                _res.ExitCode = dlCode;
                // false selects download-mode mapping of exit codes, where the reboot flag is not
                // used.
                var dlErr = OfficeDeployLogic.MapExitCode(dlCode.Value, false, out _);
                if (dlErr != OfficeErrorCode.None)
                    return Stop(dlErr, "Tải bộ cài Office không thành công.", "Downloading Office failed.", "setup.exe /download exit " + dlCode);
                _res.Downloaded = true;

                // In download-only mode the run ends here with the cache as a self-contained
                // offline installer.
                if (_req.DownloadOnly)
                {
                    // The offline folder holds setup.exe and the configuration next to the Office data.
                    File.Copy(setup, Path.Combine(_cache, "setup.exe"), true);
                    // The copy beside the data leaves SourcePath out, so the folder installs from wherever it is moved.
                    File.WriteAllText(Path.Combine(_cache, "configuration.xml"), OfficeConfigXml.Build(_req, arch, _cache, true), new UTF8Encoding(false));
                    _res.OfflineFolder = _cache;
                    Report(OfficeStage.Done, "Đã tải xong bộ cài offline.", "The offline installer is ready.");
                    return _res;
                }

                // ---- install
                Report(OfficeStage.Install, "Đang cài Office…", "Installing Office…", "setup.exe /configure configuration.xml");
                // The installer is neither killed on cancel nor on timeout. Cancelling does not
                // interrupt /configure, and after 90 minutes the run stops waiting and leaves
                // setup.exe running.
                var code = await RunProcessAsync(setup, new[] { "/configure", cfg }, odtDir, ConfigureTimeout, null, killOnCancel: false, killOnTimeout: false);
                if (code is null)
                {
                    if (_timedOut) { _res.TimeoutVi = "Cài quá lâu; bộ cài có thể vẫn đang chạy."; _res.TimeoutEn = "Installing took too long; setup may still be running."; }
                    return Stop(OfficeErrorCode.InstallFailedAfterDownload, "Cài Office không hoàn tất.", "Installing Office did not finish.", "setup.exe /configure: no exit code");
                }
                _res.ExitCode = code;
                // Install-mode mapping also reports whether a restart is needed; that value is
                // stored even when an error is returned.
                var err = OfficeDeployLogic.MapExitCode(code.Value, true, out var reboot);
                _res.RebootRequired = reboot;
                if (err != OfficeErrorCode.None)
                    return Stop(err, "Cài Office không thành công.", "Installing Office failed.", "setup.exe /configure exit " + code);
                _res.Installed = true;

                // ---- verify
                Report(OfficeStage.Verify, "Đang kiểm tra Office sau khi cài…", "Checking Office after install…");
                var after = await Task.Run(() => _det.Detect());
                // Verification looks only in the two Program Files locations, skipping any root
                // whose folder path comes back empty.
                var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                    .Where(r => r.Length > 0).Select(r => Path.Combine(r, "Microsoft Office", "root", "Office16")).ToList();
                // An app counts as missing when its exe exists under none of the candidate
                // Office16 folders.
                _res.MissingApps = OfficeDeployLogic.MissingApps(_req.Apps, exe => roots.Any(r => File.Exists(Path.Combine(r, exe))));
                _res.AppsVerified = OfficeDeployLogic.AppsVerified(after, _req.Product.ProductId, _res.MissingApps);
                _res.License = await Task.Run(() => _det.ReadLicenseState());
                if (!_res.AppsVerified)
                    return Stop(OfficeErrorCode.AppsMissingAfterInstall, "Đã cài nhưng thiếu ứng dụng đã chọn.", "Installed, but some selected apps are missing.",
                        "missing: " + string.Join(",", _res.MissingApps));
                // The cache is deleted only after a verified install, and only when the request
                // does not ask to keep it.
                if (!_req.KeepCache) TryDeleteDir(_cache);
                Report(OfficeStage.Done, "Đã cài xong Office.", "Office is installed.");
                return _res;
            }

            // ---------------------------------------------------------- ODT source
            async Task<string> AcquireOdtAsync(string html)
            {
                Report(OfficeStage.DownloadOdt,
                    "Đang tìm Office Deployment Tool trên trang Microsoft…",
                    "Finding the Office Deployment Tool on Microsoft's site…");
                // Scans the Download Center HTML for the ODT package link; null means no link was
                // found.
                var odtUrl = OfficeDeployLogic.FindOdtUrl(html);
                if (odtUrl == null)
                    throw new OfficeException(OfficeErrorCode.OdtLinkNotFound,
                        "Không tìm thấy link tải Office Deployment Tool trên trang chính thức của Microsoft.",
                        "Could not find the Office Deployment Tool download link on Microsoft's official page.",
                        "no officedeploymenttool_*.exe on " + OdtCenterPage);

                _dlDir = NewEmptyDir("odt-dl-");
                // The saved file keeps the last segment of the URL path as its name.
                var odtExe = Path.Combine(_dlDir, Path.GetFileName(new Uri(odtUrl).AbsolutePath));

                Report(OfficeStage.DownloadOdt,
                    "Đang tải Office Deployment Tool từ Microsoft…",
                    "Downloading the Office Deployment Tool from Microsoft…",
                    "GET " + odtUrl);
                // The download is synchronous and takes no token, so cancellation is only checked
                // once it returns.
                var dl = await Task.Run(() => _host.Download(odtUrl, odtExe));
                if (_ct.IsCancellationRequested)
                    throw new OfficeException(OfficeErrorCode.Cancelled, "Đã hủy.", "Cancelled.");
                if (!dl.Ok || !File.Exists(odtExe))
                    throw new OfficeException(OfficeErrorCode.DownloadInterrupted,
                        "Tải Office Deployment Tool không thành công.",
                        "Downloading the Office Deployment Tool failed.",
                        "download: " + dl.Error + " final=" + dl.FinalUrl);

                Log($"ODT saved {new FileInfo(odtExe).Length} bytes, final URL {dl.FinalUrl}");

                // The read-only, read-share handle is opened before the signature check and kept
                // through extraction, so the checked file cannot be replaced before it runs.
                using (var odtLock = new FileStream(odtExe, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (!CheckMicrosoftSigned(odtExe, out var subj))
                    {
                        // The handle is closed first because it would otherwise block deleting the
                        // file.
                        odtLock.Dispose();
                        TryDeleteFile(odtExe);
                        throw new OfficeException(OfficeErrorCode.BadSignature,
                            "Tệp Office Deployment Tool không có chữ ký hợp lệ của Microsoft, đã xóa.",
                            "The Office Deployment Tool file has no valid Microsoft signature and was deleted.",
                            "signer: " + subj);
                    }
                    Log("ODT signature OK: " + subj);

                    _odtDir = NewEmptyDir("odt-");
                    Report(OfficeStage.DownloadOdt,
                        "Đang giải nén Office Deployment Tool…",
                        "Extracting the Office Deployment Tool…",
                        Path.GetFileName(odtExe) + " /extract:" + _odtDir + " /quiet");
                    var extractArgs = new[] { "/extract:" + _odtDir, "/quiet" };
                    // Runs the extractor from the download folder with the 3-minute limit and the
                    // default kill on cancel or timeout.
                    var ex = await RunProcessAsync(
                        odtExe, extractArgs, _dlDir,
                        timeout: ExtractTimeout, tick: null);
                    if (_ct.IsCancellationRequested)
                        throw new OfficeException(OfficeErrorCode.Cancelled, "Đã hủy.", "Cancelled.");

                    var setup = Path.Combine(_odtDir, "setup.exe");
                    // A null exit code also fails here, since null never equals 0.
                    if (ex != 0 || !File.Exists(setup))
                        throw new OfficeException(OfficeErrorCode.BadFile,
                            "Giải nén Office Deployment Tool không thành công.",
                            "Extracting the Office Deployment Tool failed.",
                            $"extract exit={Fmt(ex)} setup.exe exists={File.Exists(setup)}");
                    // Everything in the extraction folder except setup.exe is removed, so only the
                    // checked binary remains beside the configuration written later.
                    foreach (var entry in Directory.EnumerateFileSystemEntries(_odtDir))
                        if (!string.Equals(entry, setup, StringComparison.OrdinalIgnoreCase))
                        {
                            if (Directory.Exists(entry)) TryDeleteDir(entry); else TryDeleteFile(entry);
                        }

                    // setup.exe is locked the same way before its own signature check.
                    _setupLock?.Dispose();
                    _setupLock = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (!CheckMicrosoftSigned(setup, out var setupSubj))
                    {
                        _setupLock.Dispose();
                        _setupLock = null;
                        TryDeleteFile(setup);
                        throw new OfficeException(OfficeErrorCode.BadSignature,
                            "setup.exe giải nén ra không có chữ ký hợp lệ của Microsoft, đã xóa.",
                            "The extracted setup.exe has no valid Microsoft signature and was deleted.",
                            "signer: " + setupSubj);
                    }
                    Log("setup.exe signature OK (" + FileVersionInfo.GetVersionInfo(setup).FileVersion + "): " + setupSubj);

                    // Once setup.exe is verified, the downloaded package and its folder are no
                    // longer needed and are deleted.
                    odtLock.Dispose();
                    ReleaseDir(_dlDir);
                    _dlDir = null;
                    return setup;
                }
            }

            public async Task<string> EnsureOdtAsync()
            {
                try
                {
                    // On success this sets _work.
                    if (!OfficeDeployLogic.TryNormalizeWorkDir(_req.WorkDir, out _work))
                        throw new OfficeException(OfficeErrorCode.InvalidConfig,
                            "Thư mục làm việc không hợp lệ (cần thư mục trên ổ của máy, không phải gốc ổ).",
                            "Invalid working folder (must be a folder on a local drive, not a drive root).",
                            "WorkDir=" + _req.WorkDir);

                    // The folder is created first because HasReparsePointOnPath skips segments
                    // that do not exist.
                    Directory.CreateDirectory(_work);
                    if (HasReparsePointOnPath(_work))
                        throw new OfficeException(OfficeErrorCode.InvalidConfig,
                            "Thư mục làm việc đi qua liên kết (junction / symlink), hãy chọn thư mục khác.",
                            "The working folder goes through a link (junction / symlink), choose another folder.",
                            "WorkDir reparse point: " + _work);
                    // APP084: elevated + untrusted work folder -> switch the ODT work folder to an
                    // admin-only child.
                    if (ElevationService.IsElevated && !AdminWorkDir.TrustedChain(_work))
                    {
                        // When elevated and the chosen folder is not a trusted chain, ODT work
                        // moves to an admin-only child folder, and _work is replaced so every temp
                        // folder lands there.
                        var adminOdt = AdminWorkDir.Under("office-odt");
                        if (!AdminWorkDir.Ensure(adminOdt))
                            throw new OfficeException(OfficeErrorCode.InvalidConfig,
                                "Không tạo được thư mục an toàn cho Office Deployment Tool.",
                                "Could not create a safe folder for the Office Deployment Tool.",
                                "office-odt not admin-only");
                        _work = adminOdt;
                    }
                    if (!NetworkInterface.GetIsNetworkAvailable())
                        throw new OfficeException(OfficeErrorCode.NoInternet,
                            "Máy chưa kết nối mạng.", "This PC is not connected to a network.");

                    Report(OfficeStage.DownloadOdt,
                        "Đang kiểm tra kết nối tới Microsoft…", "Checking connection to Microsoft…");
                    // Only the Download Center page is fetched here; failures carry the reason
                    // from FetchMicrosoftPageAsync.
                    var page = await FetchMicrosoftPageAsync(OdtCenterPage);
                    Log("Download Center page: " + (page.Html is null ? page.Why : page.Html.Length + " chars"));
                    if (page.Html is null)
                        throw new OfficeException(OfficeErrorCode.MicrosoftUnreachable,
                            "Không truy cập được máy chủ Microsoft.", "Microsoft servers cannot be reached.", page.Why);

                    var setup = await AcquireOdtAsync(page.Html);
                    // The extraction folder is dropped from tracking and the field is cleared, so
                    // the finally below does not delete the setup.exe the caller is about to run.
                    _activeDirs.TryRemove(_odtDir!, out _);
                    _odtDir = null;
                    _setupLock?.Dispose(); _setupLock = null;
                    return setup;
                }
                catch (OperationCanceledException) when (_ct.IsCancellationRequested)
                {
                    // Cancellation becomes an OfficeException, so callers handle a single
                    // exception type.
                    throw new OfficeException(OfficeErrorCode.Cancelled, "Đã hủy.", "Cancelled.");
                }
                catch (OfficeException ex)
                {
                    // Logged here with its tech detail and rethrown unchanged.
                    Log($"STOP {ex.Code}: {ex.Tech ?? ex.MessageEn}");
                    throw;
                }
                catch (System.Exception ex) when (ex is not OfficeException)
                {
                    // Any other exception is wrapped as Unknown with its type and message as the
                    // tech line.
                    Diag.Silent("OfficeDeploy.EnsureOdt", ex);
                    throw new OfficeException(OfficeErrorCode.Unknown,
                        "Lỗi không mong đợi khi lấy Office Deployment Tool.",
                        "Unexpected error while getting the Office Deployment Tool.",
                        ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    // On failure this deletes partial download and extraction folders; on success
                    // _odtDir is already null and _dlDir was released during acquisition.
                    _setupLock?.Dispose(); _setupLock = null;
                    ReleaseDir(_dlDir);
                    ReleaseDir(_odtDir);
                }
            }

            /// <summary>Deletes a temp folder we created and stops tracking it.</summary>
            static void ReleaseDir(string? dir)
            {
                // Null or empty paths are ignored. The folder is deleted before its entry is
                // dropped from tracking.
                if (string.IsNullOrEmpty(dir)) return;
                TryDeleteDir(dir);
                _activeDirs.TryRemove(dir, out _);
            }

            // ---------------------------------------------------------- setup.exe work folder
            string NewEmptyDir(string prefix)
            {
                // The name is the prefix plus the first 12 hex digits of a new GUID, for example
                // "odt-" followed by 12 characters.
                var dir = Path.Combine(_work, prefix + Guid.NewGuid().ToString("N")[..12]);
                // The path must stay inside the working folder and must not exist yet as either a
                // folder or a file.
                if (!OfficeDeployLogic.IsInside(_work, dir) || Directory.Exists(dir) || File.Exists(dir))
                    throw new IOException("temp dir collision: " + dir);
                // The folder is registered before creation, so it is tracked while CreateFresh
                // runs.
                _activeDirs[dir] = 0;
                if (!AdminWorkDir.CreateFresh(dir))
                    throw new IOException("temp dir not admin-only: " + dir);
                // After creation the folder must have no link on its path and be empty; otherwise
                // the run stops with an IOException.
                if (HasReparsePointOnPath(dir) || Directory.EnumerateFileSystemEntries(dir).Any())
                    throw new IOException("temp dir not clean: " + dir);
                return dir;
            }

            bool CheckMicrosoftSigned(string path, out string subject)
            {
                // Both conditions are required: the host must report the signature as trusted, and
                // its subject must be recognized as Microsoft.
                var fi = _host.Signature(path);
                subject = fi.Subject;
                // A trusted signature for any other subject is never accepted.
                return fi.Trusted && SymptomEngine.IsMicrosoftSubject(fi.Subject);
            }

            // ---------------------------------------------------------- processes
            async Task<int?> RunProcessAsync(string exe, IEnumerable<string> args, string cwd,
                TimeSpan? timeout, Action<TimeSpan>? tick, bool killOnCancel = true,
                bool killOnTimeout = true)
            {
                // Reset per call, so _timedOut only describes the most recent process.
                _timedOut = false;
                // UseShellExecute false is needed for ArgumentList. Each argument is passed as its
                // own token, so a configuration path with spaces stays one argument.
                var psi = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = cwd,
                };
                foreach (var a in args) psi.ArgumentList.Add(a);

                Process p;
                // A start failure such as a missing or blocked file is logged and reported as a
                // null exit code rather than thrown.
                try { p = Process.Start(psi)!; }
                catch (System.ComponentModel.Win32Exception w)
                {
                    Log($"start {Path.GetFileName(exe)} failed: {w.NativeErrorCode} {w.Message}");
                    return null;
                }

                using (p)
                {
                    var sw = Stopwatch.StartNew();
                    // Polls about once a second, checking cancel and timeout before each tick.
                    while (!p.HasExited)
                    {
                        // When killOnCancel is false, cancellation is ignored and only the timeout
                        // can end the wait.
                        bool cancel = killOnCancel && _ct.IsCancellationRequested;
                        if (cancel
                            || (timeout is not null && sw.Elapsed > timeout))
                        {
                            if (!cancel)
                            {
                                _timedOut = true;
                                // With killOnTimeout false the wait ends, the process keeps
                                // running, and null is returned with _timedOut set.
                                if (!killOnTimeout)
                                {
                                    Log($"timeout waiting for {Path.GetFileName(exe)} pid={p.Id}: no longer waiting, process left running");
                                    return null;
                                }
                            }
                            Log($"stopping {Path.GetFileName(exe)} pid={p.Id} and its child processes ({(cancel ? "cancel" : "timeout")})");
                            try
                            {
                                // The whole process tree is killed, then the wait for exit is
                                // capped at 15 seconds; kill errors are only logged.
                                p.Kill(entireProcessTree: true);
                                p.WaitForExit(15000);
                            }
                            catch (System.Exception ex) { Log("kill: " + ex.Message); }
                            return null;
                        }
                        // A throwing tick callback is swallowed so progress reporting cannot stop
                        // the wait.
                        try { tick?.Invoke(sw.Elapsed); } catch (System.Exception ex) { Diag.Silent("OfficeDeploy.tick", ex); }
                        if (killOnCancel)
                        {
                            // The token-aware delay wakes at once on cancel, and the loop then
                            // re-checks and kills the process.
                            try { await Task.Delay(1000, _ct); }
                            catch (OperationCanceledException) { /* re-check exit */ }
                        }
                        else await Task.Delay(1000);
                    }
                    // The final WaitForExit lets the process finish exiting before ExitCode is
                    // read.
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
        }
    }
}
