/*
 * Receives update notices from a server, downloads and hash-checks the package, and installs it
 * either by running an installer or by replacing the portable program files with a PowerShell
 * script. OnRemoteUpdate filters each notice through IsActionable, keeps the accepted one in the
 * static _pending/_lastKey pair under StateLock, raises UpdateAvailable or UpdateWithdrawn, and
 * may start a background EnsurePackageAsync. ApplyAsync either opens a browser link or, on a
 * worker thread, gets the package under PackageGate, copies it into a fresh admin-only staging
 * folder, hashes the copy again and launches the installer or swap script. PackageGate also makes
 * CleanupOldBackup skip its work while a download or apply holds the package. The swap script
 * waits for the flag file that ConfirmPostUpdate writes in the new process and restores the
 * previous files if that flag does not appear.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using SysInfoWpf.Services.SettingsFile;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>Tải + cài bản cập nhật (bản portable tự thay file, hoặc chạy bộ cài .exe/.msi).</summary>
public sealed class UpdateService
{
    /// <summary>
    /// One client is shared by every download, so its connection pool and User-Agent header are set
    /// up once by CreateClient and reused.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    // Cửa riêng để một bên đang dùng gói (EnsurePackage / ApplyAsync / CleanupOldBackup) không bị bên kia xóa gói
    // đang xét giữa chừng.
    private static readonly SemaphoreSlim PackageGate = new(1, 1);

    /// <summary>
    /// Receives progress text already localized by Say; with no listener set, Say does nothing and
    /// no strings are built for output.
    /// </summary>
    public IProgress<string>? Status { get; set; }
    private void Say(string vi, string en) => Status?.Report(L(vi, en));

    /// <summary>
    /// Checked twice in EnsurePackageCoreAsync: against the declared Content-Length before reading,
    /// and against the running byte count during the read, because the header can be missing or
    /// differ from the real body.
    /// </summary>
    private const long MaxDownloadBytes = 500L * 1024 * 1024; // file cập nhật tối đa 500 MB
    /// <summary>
    /// Counts bytes actually written across all zip entries in ExtractZipSafe, not the sizes the
    /// archive declares.
    /// </summary>
    private const long MaxExtractBytes = 1024L * 1024 * 1024; // zip giải nén không vượt 1 GB
    /// <summary>
    /// Checked before any entry is extracted, so an archive with too many entries writes nothing.
    /// </summary>
    private const int MaxZipEntries = 20000;

    // Cứ ≥60 giây liền không nhận được chút dữ liệu nào thì dứt lượt tải.
    private const int IdleTimeoutMs = 60_000;

    /// <summary>
    /// Volatile so PendingUpdate and HasPendingUpdate can read it without the lock; writes always
    /// happen under StateLock together with _lastKey, where a null _lastKey means nothing is
    /// pending.
    /// </summary>
    private static volatile RemoteUpdateInfo? _pending;
    private static string? _lastKey;

    /// <summary>
    /// Converts bytes to mebibytes with one decimal and the invariant culture, so the separator is
    /// always a dot; for example 5,767,168 bytes gives "5.5".
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture);

    private static HttpClient CreateClient()
    {
        // Redirects are followed for up to three hops; EnsurePackageCoreAsync then checks that the
        // final URL is still HTTPS. The five-minute pooled lifetime makes long-lived connections
        // be reopened and DNS looked up again. The 15-second Timeout bounds the request, and the
        // streamed body read also has its own idle limit, IdleTimeoutMs.
        var client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 3,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
            MaxConnectionsPerServer = 4,
        })
        { Timeout = TimeSpan.FromSeconds(15) };
        // The User-Agent carries the running app version, read once when the client is built.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("VALROLIO-LapTest", AppTelemetryService.AppVersion()));
        return client;
    }

    /// <summary>Bản cập nhật mới nhất máy chủ báo (đã qua <see cref="IsActionable"/>).</summary>
    public static RemoteUpdateInfo? PendingUpdate => _pending;
    public static bool HasPendingUpdate => _pending != null;

    /// <summary>Nhận kết quả kiểm tra cập nhật từ máy chủ: báo có bản mới hoặc rút lại thông báo, và tải ngầm gói
    /// khi bản đó cho phép và người dùng bật cập nhật tự động (hoặc bản là bắt buộc).</summary>
    public static void OnRemoteUpdate(RemoteUpdateInfo? u)
    {
        try
        {
            // A notice that fails IsActionable clears the pending state; UpdateWithdrawn fires
            // only when something was pending before, so repeated empty replies raise nothing.
            if (!IsActionable(u))
            {
                bool wasPending;
                // The old state is read and cleared in one locked step; the event is raised after
                // the lock is released.
                lock (StateLock) { wasPending = _lastKey != null; _lastKey = null; _pending = null; }
                if (wasPending) RaiseWithdrawn();
                return;
            }
            // The key joins every field that changes what is shown or how it installs. If any one
            // differs, for example the same version with a new Sha256, UpdateAvailable fires
            // again; an identical repeated reply only refreshes _pending.
            var key = string.Join("|", u!.LatestVersion, u.DownloadUrl, u.Sha256, u.CheckSha256,
                u.PackageType, u.Mandatory, u.SilentDownload, u.MinRequiredVersion, u.Changelog);
            bool changed;
            lock (StateLock) { changed = !string.Equals(_lastKey, key, StringComparison.Ordinal); _lastKey = key; _pending = u; }
            if (changed) RaiseAvailable(u);
            // Background download is only for non-browser packages with SilentDownload set, and
            // then only when the update is Mandatory or AutoCheckUpdates is on. This runs on every
            // notice; StartSilentDownload applies its own busy and retry checks.
            if (u.SilentDownload && !IsBrowserLink(u) && (u.Mandatory || AppSettings.AutoCheckUpdates))
                StartSilentDownload(u);
        }
        catch (Exception ex) { Diag.Silent("Update.OnRemoteUpdate", ex); }
    }

    public static event Action<RemoteUpdateInfo>? UpdateAvailable;

    private static void RaiseAvailable(RemoteUpdateInfo u)
    {
        // The delegate is copied first, so a subscriber removed during the raise still receives
        // this one; each subscriber is invoked separately and its exception is logged as a
        // warning.
        var handler = UpdateAvailable;
        if (handler == null) return;
        // Không gọi thẳng handler(u): một người nghe ném ngoại lệ thì những người nghe sau không được gọi.
        foreach (var d in handler.GetInvocationList())
            try { ((Action<RemoteUpdateInfo>)d)(u); } catch (Exception ex) { Diag.Log("Update", "Warn", "Xử lý sự kiện UpdateAvailable lỗi: " + Diag.Reason(ex), ex); }
    }

    public static event Action? UpdateWithdrawn;

    private static void RaiseWithdrawn()
    {
        // Same pattern as RaiseAvailable: a local copy of the delegate, then each subscriber is
        // called separately so one exception does not stop the rest.
        var handler = UpdateWithdrawn;
        if (handler == null) return;
        foreach (var d in handler.GetInvocationList())
            try { ((Action)d)(); } catch (Exception ex) { Diag.Log("Update", "Warn", "Xử lý sự kiện UpdateWithdrawn lỗi: " + Diag.Reason(ex), ex); }
    }

    /// <summary>Chặn hạ cấp từ máy chủ: bản không mới hơn bản đang chạy, link không phải HTTPS kèm SHA-256 hợp lệ,
    /// hoặc link trình duyệt không tin cậy thì không được cài.</summary>
    public static bool IsActionable(RemoteUpdateInfo? u)
    {
        // Null notices, notices with HasUpdate false and blank URLs are rejected before any URL
        // parsing.
        if (u == null || !u.HasUpdate || string.IsNullOrWhiteSpace(u.DownloadUrl)) return false;
        // Any URL that AppTelemetryService.HttpUrl returns null for is rejected here, before the
        // per-type checks.
        if (AppTelemetryService.HttpUrl(u.DownloadUrl) == null) return false;
        // Browser links skip the HTTPS and hash rules but must pass
        // UpdateInstallLogic.IsTrustedBrowserLink; every other type needs an HTTPS URL and a hash
        // of exactly 64 hex characters after spaces are removed.
        if (IsBrowserLink(u))
        {
            if (!UpdateInstallLogic.IsTrustedBrowserLink(u.DownloadUrl)) return false;
        }
        else
        {
            var hash = NormalizeSha(u.Sha256);
            if (!IsHttpsUrl(u.DownloadUrl) || hash.Length != 64 || !IsHex(hash)) return false;
        }
        return TryParseVersion(u.LatestVersion, out var latest)
            && TryParseVersion(AppTelemetryService.AppVersion(), out var current)
            && Normalize(latest) > Normalize(current);
    }

    /// <summary>
    /// The match ignores case; a null PackageType is not a browser link.
    /// </summary>
    private static bool IsBrowserLink(RemoteUpdateInfo? u) =>
        string.Equals(u?.PackageType, "browser_link", StringComparison.OrdinalIgnoreCase);

    /// <summary>Chỉ một lượt tải ngầm chạy cùng lúc.</summary>
    private static int _silentBusy;

    /// <summary>Mốc (TickCount64) sớm nhất được thử tải ngầm lại sau một lượt thất bại.</summary>
    private static long _silentNextTry;

    /// <summary>Tải ngầm gói cập nhật về máy để lúc bấm cài không phải chờ tải.</summary>
    private static void StartSilentDownload(RemoteUpdateInfo u)
    {
        // After a failed attempt, _silentNextTry is set SilentRetryMs (five minutes) ahead, and
        // calls before then return at once. The long is read with Interlocked.Read so the read is
        // atomic on 32-bit processes too.
        if (Environment.TickCount64 < Interlocked.Read(ref _silentNextTry)) return;
        // Exchange returns the previous value, so only the caller that flips 0 to 1 goes on; the
        // flag is reset in the finally block of the task.
        if (Interlocked.Exchange(ref _silentBusy, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // A fresh instance with no Status listener produces no progress text.
                // EnsurePackageAsync takes PackageGate itself. A null result, whether the package
                // was ineligible, rejected, failed or cancelled, schedules the next retry.
                var path = await new UpdateService().EnsurePackageAsync(u, null, CancellationToken.None).ConfigureAwait(false);
                if (path == null)
                    Interlocked.Exchange(ref _silentNextTry, Environment.TickCount64 + SilentRetryMs);
                else
                    Diag.Log("Update", "Info", "Tải ngầm xong bản " + u.LatestVersion + ": " + path);
            }
            catch (Exception ex) { Interlocked.Exchange(ref _silentNextTry, Environment.TickCount64 + SilentRetryMs); Diag.Silent("Update.SilentDownload", ex); }
            finally { Interlocked.Exchange(ref _silentBusy, 0); }
        });
    }

    private static System.Version Normalize(System.Version v)
        => new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Only trims the ends and removes spaces; case is kept because every comparison against a
    /// computed hash ignores case.
    /// </summary>
    private static string NormalizeSha(string? s)
        => (s ?? "").Trim().Replace(" ", "");

    /// <summary>
    /// A leading "v" or "V" is stripped, so "v2.1.3" parses as 2.1.3; callers use v only when the
    /// method returns true.
    /// </summary>
    private static bool TryParseVersion(string? s, out System.Version v)
    {
        v = new System.Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(s)) return false;
        return System.Version.TryParse(s.Trim().TrimStart('v', 'V'), out v!);
    }

    /// <summary>
    /// When the common application data folder lookup returns empty, the path falls back to
    /// ProgramData on the root of the system drive.
    /// </summary>
    private static string ProgramDataDir()
    {
        var d = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrEmpty(d))
            d = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "ProgramData");
        return d;
    }

    /// <summary>Thư mục dữ liệu chung: <c>AppPaths.Common</c> nếu là đường dẫn tuyệt đối, ngược lại
    /// <c>ProgramData\EVVOVO</c>.</summary>
    private static string QaDataDir
    {
        get
        {
            // A relative AppPaths.Common is not used; only a rooted one replaces the default
            // folder under ProgramData.
            var c = AppPaths.Common;
            return Path.IsPathRooted(c) ? c : Path.Combine(ProgramDataDir(), "EVVOVO");
        }
    }

    /// <summary>
    /// Holds the downloaded package, the success flag, the swap log and one GUID-named staging
    /// folder per install attempt.
    /// </summary>
    private static string UpdateRoot => Path.Combine(QaDataDir, "update");

    /// <summary>Đường dẫn gói cập nhật tải về.</summary>
    public static string PackagePath => Path.Combine(UpdateRoot, "package.tmp");
    /// <summary>
    /// Written by ConfirmPostUpdate in the new process and polled by the swap script.
    /// StartPortableSwap deletes it before launching the script, and the script and
    /// CleanupOldBackup remove it afterwards.
    /// </summary>
    private static string OkFlagPath => Path.Combine(UpdateRoot, "update.ok");
    /// <summary>
    /// The swap script appends to this log; CleanupOldBackup deletes it once it grows past 1 MiB.
    /// </summary>
    private static string SwapLogPath => Path.Combine(UpdateRoot, "swap.log");

    // Đường dẫn cũ nằm ngoài thư mục được bảo vệ - chỉ để dọn sạch tàn dư của bản trước.
    private static string LegacyPackagePath => Path.Combine(Path.GetTempPath(), "VALROLIO_LapTest_update.tmp");
    private static string LegacyExtractedExePath => Path.Combine(Path.GetTempPath(), "VALROLIO_LapTest_update.exe.new");
    private static string LegacyOkFlagPath => Path.Combine(Path.GetTempPath(), "VALROLIO_LapTest_update.ok");
    private static string LegacySwapScriptPath => Path.Combine(Path.GetTempPath(), "VALROLIO_LapTest_swap.ps1");
    private static string LegacySetupPathPrefix => Path.Combine(Path.GetTempPath(), "VALROLIO_LapTest_setup");

    /// <summary>
    /// The swap script starts the new executable with this argument.
    /// </summary>
    public const string PostUpdateArg = "--post-update";

    /// <summary>Được gọi ở đầu phiên sau cập nhật (<c>--post-update</c>): báo cho updater biết lần khởi động này ổn
    /// (để nó dọn bản sao lùi) và dọn sạch tàn dư của đường dẫn tải về CŨ nằm ngoài thư mục được bảo vệ.</summary>
    public static void ConfirmPostUpdate()
    {
        // The flag is written only if UpdateRoot already exists; this method never creates it.
        // Both writes sit in separate try blocks, so one failing does not skip the other.
        try { if (Directory.Exists(UpdateRoot)) File.WriteAllText(OkFlagPath, "ok", Encoding.ASCII); }
        catch (Exception ex) { Diag.Silent("Update.ConfirmPostUpdate", ex); }
        try { File.WriteAllText(LegacyOkFlagPath, "ok", Encoding.ASCII); }
        catch (Exception ex) { Diag.Silent("Update.ConfirmPostUpdate.Legacy", ex); }
    }

    /// <summary>Dọn di tích bản cập nhật cũ: thư mục tạm, log swap quá lớn, gói đã cài và tàn dư ở đường dẫn cũ.
    /// Bỏ qua nếu <see cref="PackageGate"/> đang bận.</summary>
    public static void CleanupOldBackup(bool afterUpdate)
    {
        var held = false;
        try
        {
            // Wait(0) does not block; if a download or apply in this process holds the gate,
            // cleanup returns at once and runs on a later call.
            held = PackageGate.Wait(0);
            if (!held) return; // một lượt tải/áp dụng đang chạy ở process này - để yên cho nó xong
            var started = ProcessStartUtc();
            // The cutoff is the earlier of process start and one hour ago, or process start when
            // afterUpdate is set. For example, if the process started three hours ago the cutoff
            // is its start time; if it started ten minutes ago, the cutoff is one hour ago.
            // Staging folders made by this process are always newer than the cutoff and survive.
            // If ProcessStartUtc fails it returns DateTime.MinValue, and then no folder is old
            // enough to delete.
            var stageCutoff = afterUpdate ? started : DateTime.UtcNow.AddHours(-1);
            if (stageCutoff > started) stageCutoff = started; // không bao giờ xóa thư mục tạm của CHÍNH lượt cài
            var root = UpdateRoot;
            // Folders under the update root are touched only when both the data folder and the
            // root pass IsTrustedContainer; the temp-folder deletions below still run either way.
            if (Directory.Exists(root) && IsTrustedContainer(QaDataDir) && IsTrustedContainer(root))
            {
                // Each staging folder is deleted recursively in its own try, so one locked folder
                // does not stop the rest.
                foreach (var d in Directory.GetDirectories(root))
                    try { if (Directory.GetCreationTimeUtc(d) < stageCutoff) Directory.Delete(d, true); } // thư mục tạm: script swap + backup + gói
                    catch (Exception ex) { Diag.Silent("Update.CleanupStage", ex); }
                try
                {
                    var log = new FileInfo(SwapLogPath);
                    if (log.Exists && log.Length > 1024 * 1024) log.Delete();
                }
                catch (Exception ex) { Diag.Silent("Update.CleanupLog", ex); }
                if (afterUpdate)
                {
                    // Gói đã cài xong - chỉ xóa khi tải trước lúc process này khởi động.
                    DeleteIfOlder(PackagePath, started);
                    DeleteIfOlder(PackagePath + ".part", started);
                    DeleteQuiet(OkFlagPath);
                }
            }
            if (afterUpdate)
            {
                // Tàn dư của các bản cũ: .bak cạnh exe và file tạm trong thư mục Temp.
                var own = Environment.ProcessPath;
                // Removes a ".bak" file next to the running executable, if one exists.
                if (!string.IsNullOrEmpty(own)) DeleteQuiet(own + ".bak");
                DeleteQuiet(LegacyPackagePath);
                DeleteQuiet(LegacyPackagePath + ".part");
                DeleteQuiet(LegacyExtractedExePath);
                DeleteQuiet(LegacyOkFlagPath);
                DeleteQuiet(LegacySwapScriptPath);
                DeleteQuiet(LegacySetupPathPrefix + ".exe");
                DeleteQuiet(LegacySetupPathPrefix + ".msi");
            }
        }
        catch (Exception ex) { Diag.Silent("Update.CleanupOldBackup", ex); }
        finally
        {
            // Released only when Wait(0) succeeded; releasing a gate that was not taken would push
            // the count past its maximum of 1 and throw.
            if (held) try { PackageGate.Release(); } catch (Exception ex) { Diag.Silent("UpdateService.Catch", ex); }
        }
    }

    private static DateTime ProcessStartUtc()
    {
        // Returns DateTime.MinValue on failure; both cleanup cutoffs then delete nothing by age.
        try { using var p = Process.GetCurrentProcess(); return p.StartTime.ToUniversalTime(); }
        catch (Exception ex) { Diag.Silent("Update.ProcessStart", ex); return DateTime.MinValue; }
    }

    private static void DeleteIfOlder(string path, DateTime utc)
    {
        // The file is deleted only when its last write time is strictly before the given moment.
        try { if (File.Exists(path) && File.GetLastWriteTimeUtc(path) < utc) File.Delete(path); }
        catch (Exception ex) { Diag.Silent("Update.DeleteIfOlder", ex); }
    }

    /// <summary>ACL thư mục cập nhật: chặn kế thừa, chủ sở hữu là Administrators, chỉ Administrators và SYSTEM
    /// có toàn quyền.</summary>
    internal static DirectorySecurity AdminOnlySecurity()
    {
        var ds = new DirectorySecurity();
        // Protection with preserveInheritance false drops every ACE inherited from the parent,
        // leaving only the two rules added below.
        ds.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        ds.SetOwner(AdminsSid);
        // The container and object inherit flags make both full-control rules apply to every file
        // and subfolder later created inside.
        foreach (var sid in new[] { AdminsSid, LocalSystemSid })
            ds.AddAccessRule(new FileSystemAccessRule(sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        return ds;
    }

    /// <summary>
    /// UnsplitAdminUser is null when it does not apply, and Equals(null) is false, so only the
    /// three fixed SIDs then count.
    /// </summary>
    private static bool IsTrustedSid(SecurityIdentifier? sid) =>
        sid != null && (sid.Equals(AdminsSid) || sid.Equals(LocalSystemSid)
                     || sid.Equals(TrustedInstallerSid) || sid.Equals(UnsplitAdminUser.Value));

    private static readonly SecurityIdentifier AdminsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier LocalSystemSid = new(WellKnownSidType.LocalSystemSid, null);

    /// <summary>
    /// A fixed SID string parsed once and listed as acceptable in IsTrustedSid, both as an owner
    /// and as the holder of an ACE.
    /// </summary>
    private static readonly SecurityIdentifier TrustedInstallerSid =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    /// <summary>
    /// Access mask for OpenProcessToken and the information class for GetTokenInformation; the
    /// result is compared with TokenElevationTypeDefault.
    /// </summary>
    private const uint TokenQuery = 8;
    private const int TokenElevationTypeClass = 18;
    private const int TokenElevationTypeDefault = 1;

    /// <summary>Tiến trình đã nâng quyền mà token không bị tách (UAC tắt hoặc tài khoản Administrator gốc): chính
    /// SID người dùng khi đó là chủ của các thư mục nó tạo, nên cũng được tin cậy.</summary>
    private static SecurityIdentifier? LoadUnsplitAdminUser()
    {
        // Runs once per process through the UnsplitAdminUser Lazy. It returns null when the
        // process is not elevated, when the token cannot be opened, or when the elevation type is
        // not the default one. Only 4 bytes are read into an int, and the token handle is closed
        // only if it was opened.
        IntPtr token = IntPtr.Zero;
        try
        {
            if (!ElevationService.IsElevated) return null;
            if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token)) return null;
            if (!GetTokenInformation(token, TokenElevationTypeClass, out var type, 4, out _) || type != TokenElevationTypeDefault) return null;
            using var id = WindowsIdentity.GetCurrent();
            return id.User;
        }
        catch (Exception ex) { Diag.Silent("Update.TokenElevationType", ex); return null; }
        finally { if (token != IntPtr.Zero) CloseHandle(token); }
    }

    // GENERIC_ALL trong ACE chưa được ánh xạ sang quyền cụ thể.
    private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;

    /// <summary>Thư mục thật (không phải liên kết), chủ sở hữu tin cậy, và không tài khoản nào khác được xóa / đổi
    /// quyền / chiếm quyền (với <paramref name="noCreate"/>: cũng không được tạo file hay thư mục con).</summary>
    internal static bool IsTrustedContainer(string path, bool noCreate = false)
    {
        try
        {
            var d = new DirectoryInfo(path);
            // A missing path or a reparse point such as a junction or symlink makes the result
            // false, so the check always applies to a real directory.
            if (!d.Exists || (d.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            var acl = d.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
            // The owner must be one of the SIDs accepted by IsTrustedSid; otherwise the rules are
            // not examined.
            if (!IsTrustedSid(acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier)) return false;
            const FileSystemRights dangerous = FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete
                | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | GenericAll;
            // Inherited and explicit rules are both read; Deny rules are ignored. An Allow rule
            // fails the check when it applies to the folder itself, belongs to another SID and
            // grants a dangerous right, or a create right when noCreate is set. For example, Users
            // with Modify (which includes Delete) fails, while Users with ReadAndExecute passes.
            foreach (FileSystemAccessRule r in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (r.AccessControlType == AccessControlType.Allow
                    && (r.PropagationFlags & PropagationFlags.InheritOnly) == 0
                    && !IsTrustedSid(r.IdentityReference as SecurityIdentifier)
                    && ((r.FileSystemRights & dangerous) != 0
                        || (noCreate && (r.FileSystemRights & (FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories)) != 0)))
                    return false;
            return true;
        }
        catch (Exception ex) { Diag.Silent("Update.IsTrustedContainer", ex); return false; }
    }

    /// <summary>Tạo / khóa quyền thư mục cập nhật (chỉ Admin). Trả null nếu không chạy quyền Admin hoặc thư mục
    /// không an toàn.</summary>
    private static string? EnsureUpdateRoot()
    {
        try
        {
            // Without elevation no folder is created, so EnsurePackageCoreAsync never downloads
            // and every background attempt just schedules a retry.
            if (!ElevationService.IsElevated)
            {
                Diag.Log("Update", "Info", "Chưa chạy quyền Admin - bỏ qua chuẩn bị thư mục cập nhật.");
                return null;
            }
            var dataDir = QaDataDir;
            // CreateDirectory does nothing if the folder exists; the data folder is checked before
            // the update root is touched.
            Directory.CreateDirectory(dataDir);
            if (!IsTrustedContainer(dataDir))
            {
                Diag.Log("Update", "Warn", "Thư mục " + dataDir + " không an toàn (liên kết, hoặc tài khoản thường có quyền xóa / đổi tên) - hủy cập nhật.");
                return null;
            }
            var root = UpdateRoot;
            var info = new DirectoryInfo(root);
            if (info.Exists)
            {
                // An existing root that is a link is rejected before its ACL is changed, so the
                // new ACL is never applied through a link.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    Diag.Log("Update", "Warn", "Thư mục " + root + " là liên kết (junction / symlink) - hủy cập nhật.");
                    return null;
                }
                // An existing root gets the admin-only ACL again on every call; a new root
                // receives it as it is created.
                info.SetAccessControl(AdminOnlySecurity());
            }
            else
                AdminOnlySecurity().CreateDirectory(root);
            // Checked again after the ACL is set, because SetAccessControl can succeed while other
            // rules still apply.
            if (!IsTrustedContainer(root))
            {
                Diag.Log("Update", "Warn", "Không khóa được quyền thư mục " + root + " - hủy cập nhật.");
                return null;
            }
            return root;
        }
        catch (Exception ex)
        {
            Diag.Log("Update", "Warn", "Không tạo được thư mục cập nhật được bảo vệ: " + Diag.Reason(ex), ex);
            return null;
        }
    }

    private static string? CreateStagingDir()
    {
        // Returns null only when the root cannot be prepared or the GUID name already exists;
        // exceptions from CreateDirectory reach the caller, which catches them.
        var root = EnsureUpdateRoot();
        if (root == null) return null;
        // The "N" format gives 32 hex characters with no dashes, so each install attempt gets its
        // own folder.
        var stage = Path.Combine(root, Guid.NewGuid().ToString("N"));
        if (Directory.Exists(stage)) return null;
        AdminOnlySecurity().CreateDirectory(stage);
        return stage;
    }

    /// <summary>
    /// Needs an absolute URI with the https scheme and a non-empty host; relative or plain-http
    /// URLs fail.
    /// </summary>
    private static bool IsHttpsUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(uri.Host);

    /// <summary>Bảo đảm gói cập nhật đã nằm ở <see cref="PackagePath"/> và khớp SHA-256; trả null nếu không được.</summary>
    public async Task<string?> EnsurePackageAsync(RemoteUpdateInfo u, IProgress<int>? progress, CancellationToken ct)
    {
        // Cancellation while waiting returns null instead of throwing; Release in the finally only
        // runs once the gate has been acquired.
        try { await PackageGate.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        try
        {
            return await EnsurePackageCoreAsync(u, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            try { PackageGate.Release(); } catch (Exception ex) { Diag.Silent("UpdateService.Catch", ex); }
        }
    }

    /// <summary>
    /// Expects the caller to hold PackageGate; both EnsurePackageAsync and ApplyPackageAsync call
    /// it only while holding it.
    /// </summary>
    private async Task<string?> EnsurePackageCoreAsync(RemoteUpdateInfo u, IProgress<int>? progress, CancellationToken ct)
    {
        string? part = null;
        try
        {
            // Browser links are never downloaded, even when they pass IsActionable.
            if (!IsActionable(u) || IsBrowserLink(u))
            {
                Diag.Log("Update", "Info", "Bản cập nhật không đủ điều kiện tải (không mới hơn bản đang chạy, hoặc thiếu HTTPS / SHA-256) - bỏ qua.");
                return null;
            }
            // The hash format and HTTPS URL are checked again here, each with its own log message.
            var expected = NormalizeSha(u.Sha256);
            if (expected.Length != 64 || !IsHex(expected))
            {
                Diag.Log("Update", "Warn", "Thiếu hoặc sai định dạng SHA-256 - từ chối tải để an toàn.");
                return null;
            }
            if (!IsHttpsUrl(u.DownloadUrl))
            {
                Diag.Log("Update", "Warn", "Link tải không hợp lệ (cần HTTPS) - từ chối tải.");
                return null;
            }
            // Without a prepared update root nothing is written.
            if (EnsureUpdateRoot() == null) return null;

            var target = PackagePath;
            // A package already at PackagePath is reused only if its hash matches; otherwise the
            // download below overwrites it. HashFile returns an empty string on error, which never
            // matches, so an unreadable file leads to a new download.
            if (File.Exists(target))
            {
                Say("Đã có bản tải sẵn - đang kiểm tra mã SHA-256...", "Update already downloaded - checking SHA-256...");
                if (string.Equals(HashFile(target), expected, StringComparison.OrdinalIgnoreCase))
                {
                    progress?.Report(100);
                    return target;
                }
            }

            // Bytes go to the ".part" file and are moved onto PackagePath only after the hash
            // matches, so this method never leaves a partial or mismatching download at
            // PackagePath.
            part = target + ".part";
            Say("Đang kết nối máy chủ tải bản cập nhật...", "Connecting to the update server...");
            string actual;
            // ResponseHeadersRead streams the body instead of buffering it in memory first.
            using (var resp = await Http.GetAsync(u.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    Diag.Log("Update", "Warn", "Tải cập nhật thất bại, mã " + (int)resp.StatusCode);
                    return null;
                }
                // After redirects, RequestMessage.RequestUri is the final address; a final URL
                // that is not HTTPS aborts before any byte is written.
                var finalUri = resp.RequestMessage?.RequestUri;
                if (finalUri == null || !IsHttpsUrl(finalUri.AbsoluteUri))
                {
                    Diag.Log("Update", "Warn", "Link tải bị chuyển hướng tới địa chỉ không an toàn, hủy.");
                    return null;
                }
                var total = resp.Content.Headers.ContentLength;
                // ContentLength is nullable, and null compared with the limit is false, so a
                // missing header passes here and only the running-count check in the loop applies.
                if (total > MaxDownloadBytes)
                {
                    Diag.Log("Update", "Warn", "File cập nhật quá lớn, hủy.");
                    return null;
                }

                // The hash is computed block by block as the file is written, so the file is never
                // read a second time.
                using var sha = SHA256.Create();
                using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var buf = new byte[81920];
                long done = 0;
                var lastPct = -1;
                var clock = Stopwatch.StartNew();
                // Starting at -1000 makes the first status line appear right away, since 0 minus
                // -1000 is at least 500.
                long lastSay = -1000;
                while (true)
                {
                    // The idle timer is re-armed before every read, so only 60 seconds with no
                    // data cancels; a slow but steady download continues. The timeout surfaces as
                    // OperationCanceledException and the method returns null.
                    idle.CancelAfter(IdleTimeoutMs);
                    var read = await src.ReadAsync(buf, 0, buf.Length, idle.Token).ConfigureAwait(false);
                    if (read <= 0) break;
                    done += read;
                    if (done > MaxDownloadBytes)
                    {
                        Diag.Log("Update", "Warn", "File cập nhật vượt giới hạn dung lượng, hủy.");
                        // The write stream is closed before the delete, because its FileShare.None
                        // handle would block deleting the file.
                        dst.Close();
                        DeleteQuiet(part);
                        part = null;
                        return null;
                    }
                    sha.TransformBlock(buf, 0, read, null, 0);
                    await dst.WriteAsync(buf, 0, read, ct).ConfigureAwait(false);

                    if (progress != null && total > 0)
                    {
                        // Percent uses the declared length; for example 50 MB of 200 MB gives 25.
                        // Progress is capped at 99 so that 100 is reported only after the hash
                        // check and the move.
                        var pct = (int)(done * 100 / total.Value);
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            progress.Report(Math.Min(99, pct));
                        }
                    }
                    if (Status != null && clock.ElapsedMilliseconds - lastSay >= 500)
                    {
                        lastSay = clock.ElapsedMilliseconds;
                        var secs = clock.Elapsed.TotalSeconds;
                        // The rate is computed only after half a second, to avoid huge early
                        // figures. For example, 100 MB done in 20 s gives 5 MB/s, and with 200 MB
                        // total the estimate is 20 s left.
                        var rate = secs > 0.5 ? done / secs : 0d;
                        var speed = rate > 0 ? Mb((long)rate) : "";
                        if (total > 0)
                        {
                            var pct = (int)(done * 100 / total.Value);
                            var left = rate > 0 ? (int)((total.Value - done) / rate) : 0;
                            Say(rate > 0
                                    ? $"Đang tải bản cập nhật: {pct}% - {Mb(done)} / {Mb(total.Value)} MB - {speed} MB/giây - còn khoảng {left} giây"
                                    : $"Đang tải bản cập nhật: {pct}% - {Mb(done)} / {Mb(total.Value)} MB",
                                rate > 0
                                    ? $"Downloading update: {pct}% - {Mb(done)} / {Mb(total.Value)} MB - {speed} MB/s - about {left} s left"
                                    : $"Downloading update: {pct}% - {Mb(done)} / {Mb(total.Value)} MB");
                        }
                        else
                            Say("Đang tải bản cập nhật: " + Mb(done) + " MB", "Downloading update: " + Mb(done) + " MB");
                    }
                }
                // Convert.ToHexString gives uppercase hex; the comparison below ignores case, so a
                // lowercase server hash still matches.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                actual = Convert.ToHexString(sha.Hash!);
                // Flushed before the stream is disposed at the end of the using block, so the move
                // below sees the complete file.
                await dst.FlushAsync(ct).ConfigureAwait(false);
            }

            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                DeleteQuiet(part);
                part = null;
                Diag.Log("Update", "Warn", "SHA-256 file cập nhật KHÔNG khớp - đã xóa file và hủy cập nhật.");
                return null;
            }
            // Overwrites any earlier package, which at this point either did not exist or failed
            // its hash check.
            File.Move(part, target, true);
            part = null;
            Diag.Log("Update", "Info", "Đã tải và xác thực SHA-256 gói cập nhật: " + target);
            progress?.Report(100);
            return target;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            Diag.Log("Update", "Warn", "Tải cập nhật lỗi: " + Diag.Reason(ex), ex);
            return null;
        }
        finally
        {
            if (part != null) DeleteQuiet(part);
        }
    }

    /// <summary>
    /// Returns an empty string on any error, which never equals a 64-character expected hash.
    /// </summary>
    private static string HashFile(string path)
    {
        try
        {
            using var sha = SHA256.Create();
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
            return Convert.ToHexString(sha.ComputeHash(fs));
        }
        catch (Exception ex) { Diag.Silent("Update.HashFile", ex); return ""; }
    }

    /// <summary>Cài bản cập nhật: mở link trình duyệt, chạy bộ cài, hoặc thay file bản portable.</summary>
    public async Task<bool> ApplyAsync(RemoteUpdateInfo u, IProgress<int>? progress, CancellationToken ct)
    {
        try
        {
            if (!IsActionable(u))
            {
                Diag.Log("Update", "Warn", "Bản cập nhật không đủ điều kiện cài (không mới hơn bản đang chạy, hoặc thiếu HTTPS / SHA-256) - bỏ qua.");
                return false;
            }
            // A null PackageType is treated as "portable_swap"; the value is lowercased before
            // comparison.
            var type = (u.PackageType ?? "portable_swap").ToLowerInvariant();
            // Browser links open the URL and return its result without a settings backup or
            // download.
            if (type == "browser_link") return AppTelemetryService.OpenUrl(u.DownloadUrl);
            // Settings are backed up before the package work, even if the install later fails.
            SettingsFileApp.BackupBeforeUpdate();
            // Task.Run moves the download, hashing and file copying off the caller's thread.
            return await Task.Run(() => ApplyPackageAsync(u, type, progress, ct)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Diag.Log("Update", "Warn", "Áp dụng cập nhật lỗi: " + Diag.Reason(ex), ex);
            return false;
        }
    }

    private async Task<bool> ApplyPackageAsync(RemoteUpdateInfo u, string type, IProgress<int>? progress, CancellationToken ct)
    {
        string? stage = null;
        // The finally block deletes the staging folder unless the installer or swap script was
        // launched, because those keep using the files in it.
        var launched = false;
        try
        {
            // The gate is held only while the package is ensured and copied, then released before
            // hashing and launching. CleanupOldBackup will not remove this staging folder
            // afterwards, because it was created after process start and its cutoff is never later
            // than that.
            try { await PackageGate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return false; }
            string staged;
            try
            {
                var package = await EnsurePackageCoreAsync(u, progress, ct).ConfigureAwait(false);
                if (package == null) return false;
                Say("Đang chuẩn bị file cài đặt...", "Preparing the update files...");
                stage = CreateStagingDir();
                if (stage == null)
                {
                    Diag.Log("Update", "Warn", "Không tạo được thư mục tạm được bảo vệ - hủy cập nhật.");
                    return false;
                }
                // Làm việc trên bản sao riêng trong thư mục tạm để gói chung có thể bị dọn / tải lại bất cứ lúc nào.
                staged = Path.Combine(stage, "package.bin");
                // Overwrite is false; the staging folder is new, so there is no file to replace.
                File.Copy(package, staged, false);
            }
            finally
            {
                try { PackageGate.Release(); } catch (Exception ex) { Diag.Silent("UpdateService.Catch", ex); }
            }

            Say("Đang xác thực mã SHA-256 và chữ ký số...", "Verifying SHA-256 and digital signature...");
            // The private copy is hashed again, so what gets installed is exactly what matched,
            // whatever happens to PackagePath after the gate is released.
            if (!string.Equals(HashFile(staged), NormalizeSha(u.Sha256), StringComparison.OrdinalIgnoreCase))
            {
                Diag.Log("Update", "Warn", "SHA-256 bản sao gói cập nhật KHÔNG khớp - hủy cập nhật.");
                return false;
            }
            // File content decides the type: the zip signature and an installer check over the
            // first 4 MiB can override the type the server sent.
            var actualType = UpdateInstallLogic.ResolvePackageType(type, IsZip(staged), UpdateInstallLogic.IsInnoInstallerFile(staged, 4 * 1024 * 1024));
            if (actualType != type)
                Diag.Log("Update", "Info", $"Gói thực tế là {actualType} (máy chủ ghi {type}) - cài theo nội dung gói.");
            // "installer_run" goes to RunInstaller; every other resolved type goes to
            // StartPortableSwap.
            launched = actualType == "installer_run"
                ? RunInstaller(staged, stage, u.LatestVersion)
                : StartPortableSwap(staged, stage, u.LatestVersion);
            return launched;
        }
        catch (Exception ex)
        {
            Diag.Log("Update", "Warn", "Áp dụng cập nhật lỗi: " + Diag.Reason(ex), ex);
            return false;
        }
        finally
        {
            if (!launched && stage != null) DeleteDirQuiet(stage);
        }
    }

    private const string InnoUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{39CA872A-B3E3-43B9-AD9A-DB3991C5D31B}_is1";

    /// <summary>Sửa số phiên bản hiển thị trong "Apps &amp; features" khi bản portable đã tự thay file.</summary>
    public static void SyncInstalledVersion()
    {
        try
        {
            var current = AppTelemetryService.AppVersion();
            var appDir = Path.GetDirectoryName(Environment.ProcessPath ?? "");
            // Both the 64-bit and 32-bit registry views are checked, so the uninstall entry is
            // found whichever view holds it.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hklm.OpenSubKey(InnoUninstallKey, false);
                if (key == null) continue;
                var location = key.GetValue("InstallLocation") as string;
                var shown = key.GetValue("DisplayVersion") as string;
                // UpdateInstallLogic.NeedsVersionSync decides from InstallLocation, the app folder
                // and the two versions whether to write; otherwise that view is skipped.
                if (!UpdateInstallLogic.NeedsVersionSync(location, appDir, shown, current)) continue;
                // Opening for write needs write access to HKLM; if that fails the exception is
                // caught and logged below.
                using var writable = hklm.OpenSubKey(InnoUninstallKey, true);
                writable?.SetValue("DisplayVersion", current, RegistryValueKind.String);
                Diag.Log("Update", "Info", "Đã sửa số phiên bản trong Windows: " + shown + " -> " + current);
            }
        }
        catch (Exception ex) { Diag.Silent("Update.SyncInstalledVersion", ex); }
    }

    private bool PackageVersionGate(string? pkgVer, string? latest)
    {
        var current = AppTelemetryService.AppVersion();
        // When the check fails, the rejection is both logged as an error and shown through Status
        // in the current language.
        if (UpdateInstallLogic.PackageVersionOk(pkgVer, latest, current)) return true;
        Diag.Log("Update", "Error", $"TỪ CHỐI gói cập nhật: phiên bản trong gói {pkgVer ?? "?"} khác bản máy chủ báo {latest} hoặc không mới hơn {current}.");
        Say($"Đã hủy cập nhật: gói tải về là bản {pkgVer ?? "?"}, không khớp bản {latest} hoặc không mới hơn bản đang chạy {current}.",
            $"Update cancelled: the downloaded package is version {pkgVer ?? "?"}, which does not match {latest} or is not newer than the running version {current}.");
        return false;
    }

    /// <summary>
    /// Five minutes between background download attempts after a failure.
    /// </summary>
    private const int SilentRetryMs = 300000;

    /// <summary>
    /// Guards the _lastKey/_pending pair so the key and the notice it came from always change
    /// together.
    /// </summary>
    private static readonly object StateLock = new();

    [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    /// <summary>
    /// Lazy with its default thread-safe mode runs LoadUnsplitAdminUser at most once, the first
    /// time IsTrustedSid gets past the fixed SIDs.
    /// </summary>
    private static readonly Lazy<SecurityIdentifier?> UnsplitAdminUser = new(LoadUnsplitAdminUser);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returned);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint MsiOpenDatabaseW(string path, IntPtr persist, out IntPtr db);

    [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenViewW(IntPtr db, string query, out IntPtr view);

    [System.Runtime.InteropServices.DllImport("msi.dll")]
    private static extern uint MsiViewExecute(IntPtr view, IntPtr rec);

    [System.Runtime.InteropServices.DllImport("msi.dll")]
    private static extern uint MsiViewFetch(IntPtr view, out IntPtr rec);

    [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint MsiRecordGetStringW(IntPtr rec, uint field, System.Text.StringBuilder buf, ref uint len);

    [System.Runtime.InteropServices.DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(IntPtr h);

    /// <summary>
    /// The language is read at call time; text placed into the swap script is fixed in the language
    /// active when the script is built.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    private static string? FileVer(string path)
    {
        try
        {
            var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            if (v.FileMajorPart == 0 && v.FileMinorPart == 0 && v.FileBuildPart == 0 && v.FilePrivatePart == 0) return null;
            return $"{v.FileMajorPart}.{v.FileMinorPart}.{v.FileBuildPart}.{v.FilePrivatePart}";
        }
        catch (Exception ex) { Diag.Silent("Update.FileVer", ex); return null;
        }
    }

    private static string? MsiProductVersion(string path)
    {
        IntPtr db = IntPtr.Zero, view = IntPtr.Zero, rec = IntPtr.Zero;
        try
        {
            // Each MSI call returns 0 on success; any non-zero result, including a value too long
            // for the 64-character buffer, gives null.
            if (MsiOpenDatabaseW(path, IntPtr.Zero, out db) != 0) return null;
            if (MsiDatabaseOpenViewW(db, "SELECT `Value` FROM `Property` WHERE `Property`='ProductVersion'", out view) != 0)
                return null;
            if (MsiViewExecute(view, IntPtr.Zero) != 0 || MsiViewFetch(view, out rec) != 0) return null;
            var sb = new System.Text.StringBuilder(64);
            uint len = 64;
            return MsiRecordGetStringW(rec, 1, sb, ref len) == 0 ? sb.ToString() : null;
        }
        catch (Exception ex) { Diag.Silent("Update.MsiProductVersion", ex); return null;
        }
        finally
        {
            // Handles are closed in reverse order of opening, skipping any that were never opened.
            foreach (var h in new[] { rec, view, db })
                if (h != IntPtr.Zero) MsiCloseHandle(h);
        }
    }

    private bool RunInstaller(string staged, string stage, string? latest)
    {
        try
        {
            // The extension comes from content: "MZ" with at least 4096 bytes means .exe,
            // otherwise UpdateSignature.IsMsiFile must accept it as .msi.
            var ext = LooksLikeExe(staged) ? ".exe" : UpdateSignature.IsMsiFile(staged) ? ".msi" : null;
            if (ext == null)
            {
                Diag.Log("Update", "Warn", "Gói cài đặt không phải file .exe / .msi hợp lệ - hủy.");
                return false;
            }
            var setup = Path.Combine(stage, "EVVOVO_setup" + ext);
            // Renamed inside the staging folder so the file carries the extension that matches its
            // content before the signature check and launch.
            File.Move(staged, setup);
            if (!UpdateSignature.IsAllowed(setup, out var why))
            {
                Diag.Log("Update", "Error", "TỪ CHỐI bộ cài cập nhật: " + why + " - có thể máy chủ cập nhật đã bị can thiệp.");
                return false;
            }
            var isMsi = ext == ".msi";
            // The MSI ProductVersion or the executable's file version must pass PackageVersionGate
            // before anything is started.
            if (!PackageVersionGate(isMsi ? MsiProductVersion(setup) : FileVer(setup), latest)) return false;
            // msiexec is started by its full System32 path; an .exe installer is run directly with
            // the arguments from InstallerArgs.
            var psi = isMsi
                ? new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), UpdateInstallLogic.InstallerArgs(true, setup))
                : new ProcessStartInfo(setup, UpdateInstallLogic.InstallerArgs(false, null));
            psi.UseShellExecute = true;
            psi.WorkingDirectory = stage;
            // The installer is not awaited; true means it was started, and the staging folder is
            // kept for it.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Diag.Log("Update", "Warn", "Không chạy được bộ cài: " + Diag.Reason(ex), ex);
            return false;
        }
    }

    private static bool LooksLikeExe(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files under 4096 bytes are rejected before the "MZ" check.
            if (fs.Length < 4096) return false;
            return fs.ReadByte() == 'M' && fs.ReadByte() == 'Z';
        }
        catch (Exception) { return false; }
    }

    private static bool IsZip(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // An empty file gives -1 from ReadByte and returns false.
            return fs.ReadByte() == 'P' && fs.ReadByte() == 'K';
        }
        catch (Exception) { return false; }
    }

    /// <summary>Giải nén có kiểm soát: giới hạn số file và dung lượng, chặn đường dẫn thoát ra ngoài thư mục đích.</summary>
    private static bool ExtractZipSafe(string zipPath, string destDir)
    {
        try
        {
            // The trailing backslash keeps the prefix check below from matching a sibling folder,
            // for example "C:\s\pkg2" against root "C:\s\pkg\".
            var root = Path.GetFullPath(destDir).TrimEnd('\\') + "\\";
            long totalBytes = 0;
            var buf = new byte[81920];
            using var zip = ZipFile.OpenRead(zipPath);
            if (zip.Entries.Count > MaxZipEntries)
            {
                Diag.Log("Update", "Warn", "Gói .zip có quá nhiều file - hủy.");
                return false;
            }
            foreach (var entry in zip.Entries)
            {
                var name = entry.FullName ?? "";
                // Names with a colon, such as drive-qualified paths, are rejected outright.
                if (name.IndexOf(':') >= 0)
                {
                    Diag.Log("Update", "Warn", "Gói .zip chứa đường dẫn không hợp lệ: " + name);
                    return false;
                }
                // The combined path is normalized, so an entry like "..\x.exe" resolves outside
                // the root and fails the check; the second condition lets an entry that resolves
                // to the root itself through.
                var full = Path.GetFullPath(Path.Combine(root, name));
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(full + "\\", root, StringComparison.OrdinalIgnoreCase))
                {
                    Diag.Log("Update", "Warn", "Gói .zip chứa đường dẫn ra ngoài thư mục giải nén: " + name);
                    return false;
                }
                if (name.EndsWith("/", StringComparison.Ordinal) || name.EndsWith("\\", StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(full);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                using var input = entry.Open();
                // CreateNew throws if two entries map to the same file, and the catch below turns
                // that into false.
                using var output = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920);
                long entryBytes = 0;
                int read;
                while ((read = input.Read(buf, 0, buf.Length)) > 0)
                {
                    entryBytes += read;
                    totalBytes += read;
                    // Stops when an entry yields more bytes than its declared Length or the total
                    // passes 1 GiB. Files already written stay in the staging folder, which
                    // ApplyPackageAsync deletes because nothing was launched.
                    if (entryBytes > entry.Length || totalBytes > MaxExtractBytes)
                    {
                        Diag.Log("Update", "Warn", "Gói .zip giải nén vượt dung lượng khai báo / giới hạn - hủy.");
                        return false;
                    }
                    output.Write(buf, 0, read);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            Diag.Log("Update", "Warn", "Giải nén gói cập nhật lỗi: " + Diag.Reason(ex), ex);
            return false;
        }
    }

    /// <summary>Tìm exe chính trong gói theo thứ tự tên ưu tiên; cùng tên thì lấy file nằm nông nhất.</summary>
    private static string? FindEntryExe(string dir, string currentExeName)
    {
        var names = new List<string>();
        // Candidate names are tried in order with the current executable's name first; duplicates
        // and empty names are dropped, comparing without case.
        foreach (var n in new[] { currentExeName, "EVVOVO.exe", "VALROLIO_LapTest.exe" })
            if (!string.IsNullOrEmpty(n) && !names.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)))
                names.Add(n);
        var exes = Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories);
        foreach (var name in names)
        {
            string? best = null;
            var bestDepth = int.MaxValue;
            foreach (var exe in exes)
            {
                if (!string.Equals(Path.GetFileName(exe), name, StringComparison.OrdinalIgnoreCase)) continue;
                // Depth is the number of backslashes, so "pkg\a.exe" beats "pkg\sub\a.exe"; on a
                // tie the first file found is kept.
                var depth = exe.Count(c => c == '\\');
                if (depth < bestDepth) { best = exe; bestDepth = depth; }
            }
            if (best != null) return best;
        }
        return null;
    }

    private static List<string> OwnProgramFiles(string pkgRoot, HashSet<string> names)
    {
        var files = new List<string>();
        foreach (var f in Directory.EnumerateFiles(pkgRoot, "*", SearchOption.AllDirectories))
            if (names.Contains(Path.GetFileName(f))) files.Add(f);
        return files;
    }

    private static bool CanWriteDirectory(string dir)
    {
        try
        {
            // The probe name includes the process id; any failure to create or delete the probe
            // returns false.
            var probe = Path.Combine(dir, ".valrolio_write_test_" + Environment.ProcessId + ".tmp");
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Chuỗi PowerShell trong nháy đơn; mọi ký tự PowerShell coi là nháy đơn đều được nhân đôi.</summary>
    private static string Q(string? s)
    {
        var sb = new StringBuilder("'");
        foreach (var ch in s ?? "")
        {
            sb.Append(ch);
            // For example, O'Brien becomes 'O''Brien', which PowerShell reads back as the original
            // text.
            if (ch is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B') sb.Append(ch);
        }
        return sb.Append('\'').ToString();
    }

    private static string? SystemPowerShell()
    {
        try
        {
            // A fixed path under the System folder is used instead of a PATH lookup, and null is
            // returned if it is missing.
            var ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            if (File.Exists(ps)) return ps;
        }
        catch (Exception ex) { Diag.Silent("UpdateService.Catch", ex); }
        return null;
    }

    /// <summary>Bản portable: chuẩn bị gói đã xác thực rồi chạy script PowerShell chờ ứng dụng thoát, thay file,
    /// mở bản mới và trả lại bản cũ nếu bản mới không báo khởi động thành công.</summary>
    private bool StartPortableSwap(string staged, string stage, string? ver)
    {
        try
        {
            var exePath = Environment.ProcessPath;
            // The swap needs both the executable's path and a writable folder that contains it;
            // otherwise the current install is left as it is.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return false;
            var appDir = Path.GetDirectoryName(exePath);
            if (string.IsNullOrEmpty(appDir) || !CanWriteDirectory(appDir))
            {
                Diag.Log("Update", "Warn", "Không ghi được vào thư mục chứa ứng dụng (cần quyền ghi) - hủy cập nhật để giữ nguyên bản hiện tại.");
                return false;
            }
            var exeName = Path.GetFileName(exePath);
            var pkgDir = Path.Combine(stage, "pkg");
            Directory.CreateDirectory(pkgDir);
            string? entry;
            // A zip is extracted into "pkg" and its copy deleted, then the main executable is
            // found by name; any other package is moved in as "pkg\" plus the current executable's
            // name.
            if (IsZip(staged))
            {
                if (!ExtractZipSafe(staged, pkgDir)) return false;
                DeleteQuiet(staged);
                entry = FindEntryExe(pkgDir, exeName);
                if (entry == null)
                {
                    Diag.Log("Update", "Warn", "Gói .zip không chứa " + exeName + " / EVVOVO.exe / VALROLIO_LapTest.exe - hủy (không chọn đại một file .exe khác).");
                    return false;
                }
            }
            else
            {
                entry = Path.Combine(pkgDir, exeName);
                File.Move(staged, entry);
            }
            if (!LooksLikeExe(entry))
            {
                Diag.Log("Update", "Warn", "Gói cập nhật không phải file chương trình hợp lệ (.exe) - hủy.");
                return false;
            }

            // Only the tree under the entry executable's folder is copied into the app folder.
            var srcDir = Path.GetDirectoryName(entry)!;
            var ownNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "EVVOVO.exe", "EVVOVO.dll", "VALROLIO_LapTest.exe", exeName };
            // Signatures are checked on the package's own program files, then every other package
            // file is checked against the app folder.
            if (!UpdateSignature.AreAllowed(OwnProgramFiles(srcDir, ownNames), out var why))
            {
                Diag.Log("Update", "Error", "TỪ CHỐI gói cập nhật: " + why + " - có thể máy chủ cập nhật đã bị can thiệp.");
                return false;
            }
            if (!UpdateSignature.AreOtherPackageFilesAllowed(srcDir, appDir, ownNames, out why))
            {
                Diag.Log("Update", "Error", "TỪ CHỐI gói cập nhật: " + why + " - có thể máy chủ cập nhật đã bị can thiệp.");
                return false;
            }
            var pkgVer = FileVer(entry);
            var dll = Path.Combine(srcDir, "EVVOVO.dll");
            // When the executable has no version, the version of the DLL next to it is used
            // instead.
            if (pkgVer == null && File.Exists(dll)) pkgVer = FileVer(dll);
            if (!PackageVersionGate(pkgVer, ver)) return false;

            var powershell = SystemPowerShell();
            if (powershell == null)
            {
                Diag.Log("Update", "Warn", "Không thấy powershell.exe của hệ thống - hủy cập nhật.");
                return false;
            }
            var pid = Environment.ProcessId;
            // A stale success flag is removed before the script starts, so an old flag cannot
            // count as a successful start.
            DeleteQuiet(OkFlagPath);

            var ps = new StringBuilder();
            // Errors do not stop the script; each critical step has its own try/catch.
            ps.AppendLine("$ErrorActionPreference = 'Continue'");
            // Every path is embedded through Q, so quotes in a path cannot end the PowerShell
            // string.
            ps.AppendLine("$target = " + Q(exePath));
            ps.AppendLine("$appDir = " + Q(appDir));
            ps.AppendLine("$src = " + Q(srcDir));
            ps.AppendLine("$entry = " + Q(Path.GetFileName(entry)));
            ps.AppendLine("$bakDir = " + Q(Path.Combine(stage, "backup")));
            ps.AppendLine("$ok = " + Q(OkFlagPath));
            ps.AppendLine("$log = " + Q(SwapLogPath));
            ps.AppendLine("$targetRel = [System.IO.Path]::GetFileName($target)");
            // $moved lists files backed up and $added lists new files, so Rollback can undo both.
            ps.AppendLine("$moved = New-Object System.Collections.ArrayList");
            ps.AppendLine("$added = New-Object System.Collections.ArrayList");
            ps.AppendLine("function Log($m) { try { Add-Content -LiteralPath $log -Value ((Get-Date -Format s) + ' ' + $m) } catch {} }");

            var verSuffix = string.IsNullOrWhiteSpace(ver) ? "" : " " + ver.Trim();
            // Cửa sổ nhỏ báo tiến trình trong lúc ứng dụng đã thoát.
            ps.AppendLine("$ui = $null; $lb = $null");
            // DoEvents is needed because the script runs no message loop; without it the window
            // would not repaint.
            ps.AppendLine("function Ui($m) { if ($ui) { try { $lb.Text = $m; $ui.Refresh(); [System.Windows.Forms.Application]::DoEvents() } catch {} } }");
            ps.AppendLine("function UiClose { if ($ui) { try { $ui.Close(); $ui.Dispose() } catch {}; $script:ui = $null } }");
            ps.AppendLine("function UiOpen {");
            ps.AppendLine("  try {");
            ps.AppendLine("    Add-Type -AssemblyName System.Windows.Forms, System.Drawing");
            ps.AppendLine("    $f = New-Object System.Windows.Forms.Form");
            ps.AppendLine("    $f.Text = " + Q(L("EVVOVO - Đang cập nhật" + verSuffix, "EVVOVO - Updating" + verSuffix)));
            ps.AppendLine("    $f.ClientSize = New-Object System.Drawing.Size(480, 130); $f.StartPosition = 'CenterScreen'; $f.FormBorderStyle = 'FixedDialog'");
            ps.AppendLine("    $f.ControlBox = $false; $f.TopMost = $true; $f.ShowInTaskbar = $true; $f.Font = New-Object System.Drawing.Font('Segoe UI', 10)");
            ps.AppendLine("    $t = New-Object System.Windows.Forms.Label; $t.SetBounds(18, 14, 444, 26); $t.Font = New-Object System.Drawing.Font('Segoe UI', 12, [System.Drawing.FontStyle]::Bold)");
            ps.AppendLine("    $t.Text = " + Q(L("Đang cập nhật EVVOVO lên bản" + verSuffix, "Updating EVVOVO to version" + verSuffix)) + "; $f.Controls.Add($t)");
            ps.AppendLine("    $l = New-Object System.Windows.Forms.Label; $l.SetBounds(18, 44, 444, 40); $f.Controls.Add($l)");
            ps.AppendLine("    $pb = New-Object System.Windows.Forms.ProgressBar; $pb.SetBounds(18, 92, 444, 18); $pb.Style = 'Marquee'; $pb.MarqueeAnimationSpeed = 30; $f.Controls.Add($pb)");
            // Script scope makes the form and label visible to Ui and UiClose; if the form cannot
            // be built, $ui stays null and Ui does nothing.
            ps.AppendLine("    $script:lb = $l; $script:ui = $f; $f.Show(); [System.Windows.Forms.Application]::DoEvents()");
            ps.AppendLine("  } catch { $script:ui = $null }");
            ps.AppendLine("}");

            // Deletes added files in reverse order, then deletes each replaced file and moves its
            // backup back, then starts the old executable without the post-update argument.
            ps.AppendLine("function Rollback {");
            ps.AppendLine("  Ui " + Q(L("Bản mới chưa chạy được - đang trả lại bản cũ...", "The new version did not start - restoring the previous version...")));
            ps.AppendLine("  Log 'ROLLBACK'");
            ps.AppendLine("  for ($i = $added.Count - 1; $i -ge 0; $i--) {");
            ps.AppendLine("    try { [System.IO.File]::Delete([System.IO.Path]::Combine($appDir, $added[$i])) } catch { Log $_.Exception.Message }");
            ps.AppendLine("  }");
            ps.AppendLine("  for ($i = $moved.Count - 1; $i -ge 0; $i--) {");
            ps.AppendLine("    try {");
            ps.AppendLine("      $d = [System.IO.Path]::Combine($appDir, $moved[$i])");
            ps.AppendLine("      [System.IO.File]::Delete($d)");
            ps.AppendLine("      [System.IO.File]::Move([System.IO.Path]::Combine($bakDir, $moved[$i]), $d)");
            ps.AppendLine("    } catch { Log $_.Exception.Message }");
            ps.AppendLine("  }");
            ps.AppendLine("  UiClose");
            ps.AppendLine("  try { Start-Process -FilePath $target } catch { Log $_.Exception.Message }");
            ps.AppendLine("}");

            ps.AppendLine("Log 'start swap'");
            // Waits up to 60 seconds for this process to exit; if it is still running, the script
            // exits with code 5 without touching any file.
            ps.AppendLine("try { Wait-Process -Id " + pid + " -Timeout 60 -ErrorAction SilentlyContinue } catch {}");
            ps.AppendLine("if (Get-Process -Id " + pid + " -ErrorAction SilentlyContinue) { Log 'app still running, abort'; exit 5 }");
            ps.AppendLine("UiOpen");
            ps.AppendLine("Ui " + Q(L("Đang thay file chương trình. Vui lòng chờ, đừng mở lại phần mềm - phần mềm sẽ tự mở khi xong.", "Replacing the program file. Please wait and do not reopen the app - it will start again by itself.")));
            ps.AppendLine("Start-Sleep -Milliseconds 500");

            // Plans the copies: the entry executable is renamed to the current executable's name,
            // and a package file already carrying that name is skipped so the entry wins. For
            // example, entry "a.exe" with current "b.exe" copies a.exe onto b.exe and skips the
            // package's own b.exe.
            ps.AppendLine("$srcFull = [System.IO.Path]::GetFullPath($src).TrimEnd('\\')");
            ps.AppendLine("$plan = New-Object System.Collections.ArrayList");
            ps.AppendLine("foreach ($f in @(Get-ChildItem -LiteralPath $srcFull -Recurse -File -Force)) {");
            ps.AppendLine("  $rel = $f.FullName.Substring($srcFull.Length).TrimStart('\\')");
            ps.AppendLine("  if ($rel -ieq $entry) { $dest = $targetRel }");
            ps.AppendLine("  elseif ($rel -ieq $targetRel) { continue }");
            ps.AppendLine("  else { $dest = $rel }");
            ps.AppendLine("  [void]$plan.Add([pscustomobject]@{ Src = $f.FullName; Rel = $dest })");
            ps.AppendLine("}");
            // An empty plan restarts the old executable and exits with code 6.
            ps.AppendLine("if ($plan.Count -eq 0) { Log 'empty package'; UiClose; try { Start-Process -FilePath $target } catch {}; exit 6 }");

            ps.AppendLine("$fail = $false");
            // Each existing file is moved into the backup folder, with up to 30 tries 500 ms apart
            // (about 15 seconds) while it is locked, then the new file is copied over. It is
            // recorded in $moved before the copy, so a failed copy is still restored. Any failure
            // breaks the loop, and the script rolls back with exit code 2.
            ps.AppendLine("foreach ($it in $plan) {");
            ps.AppendLine("  $d = [System.IO.Path]::Combine($appDir, $it.Rel)");
            ps.AppendLine("  if ([System.IO.File]::Exists($d)) {");
            ps.AppendLine("    $b = [System.IO.Path]::Combine($bakDir, $it.Rel)");
            ps.AppendLine("    $mv = $false");
            ps.AppendLine("    for ($i = 0; $i -lt 30 -and -not $mv; $i++) {");
            ps.AppendLine("      try { [void][System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($b)); [System.IO.File]::Move($d, $b); $mv = $true } catch { Start-Sleep -Milliseconds 500 }");
            ps.AppendLine("    }");
            ps.AppendLine("    if (-not $mv) { Log ('cannot move ' + $it.Rel); $fail = $true; break }");
            ps.AppendLine("    [void]$moved.Add($it.Rel)");
            ps.AppendLine("  } else { [void]$added.Add($it.Rel) }");
            ps.AppendLine("  try {");
            ps.AppendLine("    [void][System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($d))");
            ps.AppendLine("    [System.IO.File]::Copy($it.Src, $d, $true)");
            ps.AppendLine("  } catch { Log $_.Exception.Message; $fail = $true; break }");
            ps.AppendLine("}");
            ps.AppendLine("if ($fail) { Rollback; exit 2 }");
            // A missing target after copying also rolls back, with exit code 3.
            ps.AppendLine("if (-not [System.IO.File]::Exists($target)) { Rollback; exit 3 }");

            ps.AppendLine("Ui " + Q(L("Đã thay file xong - đang mở bản mới...", "Files replaced - starting the new version...")));
            ps.AppendLine("$p = $null");
            // The new version is started with the post-update argument; a failed start rolls back
            // with exit code 4.
            ps.AppendLine("try { $p = Start-Process -FilePath $target -ArgumentList '" + PostUpdateArg + "' -PassThru } catch { Log $_.Exception.Message; Rollback; exit 4 }");
            ps.AppendLine("$good = $false");
            // Polls up to 50 times every 500 ms, about 25 seconds, for the success flag, and stops
            // early if the new process exits.
            ps.AppendLine("for ($i = 0; $i -lt 50; $i++) {");
            ps.AppendLine("  if (Test-Path -LiteralPath $ok) { $good = $true; break }");
            ps.AppendLine("  if ($p -and $p.HasExited) { break }");
            ps.AppendLine("  Ui " + Q(L("Đã thay file xong - đang mở bản mới...", "Files replaced - starting the new version...")));
            ps.AppendLine("  Start-Sleep -Milliseconds 500");
            ps.AppendLine("}");
            ps.AppendLine("if ($good) {");
            ps.AppendLine("  Log 'update OK'");
            ps.AppendLine("  UiClose");
            ps.AppendLine("  try { Remove-Item -LiteralPath $ok -Force } catch {}");
            ps.AppendLine("} else {");
            // Without the flag, a new process that is still running is killed, with up to 5
            // seconds to exit, before files are restored.
            ps.AppendLine("  try { if ($p -and -not $p.HasExited) { $p.Kill(); $p.WaitForExit(5000) | Out-Null } } catch {}");
            ps.AppendLine("  Rollback");
            ps.AppendLine("}");

            // The script gets a random name inside the staging folder and a UTF-8 BOM, so Windows
            // PowerShell reads the non-ASCII messages correctly.
            var script = Path.Combine(stage, "swap_" + Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(script, ps.ToString(), new UTF8Encoding(true));
            var psi = new ProcessStartInfo(powershell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = appDir,
            };
            // PSModulePath is limited to the Modules folder beside the system powershell.exe, so
            // modules load from there.
            psi.Environment["PSModulePath"] = Path.Combine(Path.GetDirectoryName(powershell)!, "Modules");
            // The process handle is disposed at once and the script runs on its own. Returning
            // true means this app must exit within 60 seconds, or the script stops with code 5.
            using (var proc = Process.Start(psi))
            {
                if (proc == null) return false;
            }
            Diag.Log("Update", "Info", "Đã chạy script swap, ứng dụng sẽ thoát để thay file.");
            return true;
        }
        catch (Exception ex)
        {
            Diag.Log("Update", "Warn", "Không chạy được script swap: " + Diag.Reason(ex), ex);
            return false;
        }
    }

    private static bool IsHex(string s)
    {
        // An empty string passes; callers also require length 64.
        foreach (var ch in s)
            if (!Uri.IsHexDigit(ch)) return false;
        return true;
    }

    private static void DeleteQuiet(string path)
    {
        // Failures are logged as warnings, while DeleteDirQuiet below records its failures through
        // Diag.Silent.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { Diag.Log("Update", "Warn", "Không xóa được file tạm cập nhật: " + Diag.Reason(ex), ex); }
    }

    private static void DeleteDirQuiet(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception ex) { Diag.Silent("Update.DeleteDir", ex); }
    }
}
