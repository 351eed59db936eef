using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services.SoftwareCenter.Install
{
    /// <summary>Persisted record of one install/update job.</summary>
    public sealed class InstallJob
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Slug { get; set; } = "";        // catalog slug
        public string WingetId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Action { get; set; } = "";      // install | update
        public JobState State { get; set; }
        public JobState Phase { get; set; }
        public string TargetVersion { get; set; } = "";   // version actually fetched
        public string FromVersion { get; set; } = "";     // pre-detect version (update jobs)
        public string Source { get; set; } = "";          // winget | curated
        public string TempPath { get; set; } = "";    // "" once wiped
        public string ETag { get; set; } = "";
        public string LastModified { get; set; } = "";
        public double? Percent { get; set; }          // 0..100 download progress
        public long ContentLength { get; set; }
        public string ErrorCode { get; set; } = "";   // stable id (hash_mismatch, launch_failed…)
        public string MessageVi { get; set; } = "";
        public string MessageEn { get; set; } = "";
        public bool PendingReboot { get; set; }
        public string DownloadHost { get; set; } = "";
        public int Pid { get; set; }                  // installer process id
        public DateTime HeartbeatUtc { get; set; }
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Derived from State on every read, so it is never written to or read from the saved
        /// record.
        /// </summary>
        [JsonIgnore]
        public bool Finished => InstallJobStore.IsFinished(State);

        /// <summary>
        /// A shallow copy is enough because every member is a string or a value type.
        /// </summary>
        public InstallJob Clone() => (InstallJob)MemberwiseClone();
    }

    /// <summary>The serial save queue the remote handlers flush through.</summary>
    public sealed class InstallJobSaveQueue
    {
        private readonly object _gate = new();
        private readonly Func<string, Action<InstallJobStore>, InstallJobStore> _update;
        /// <summary>
        /// Starts completed, so the first save runs immediately.
        /// </summary>
        private Task _tail = Task.CompletedTask;
        public InstallJobSaveQueue() : this(null) { }
        /// <summary>
        /// Null selects the real store update.
        /// </summary>
        public InstallJobSaveQueue(Func<string, Action<InstallJobStore>, InstallJobStore>? update) =>
            _update = update ?? ((p, c) => InstallJobStore.Update(p, c));

        public Task<InstallJobStore?> Enqueue(string path, System.Collections.Generic.IReadOnlyList<InstallJob> snapshot)
        {
            // The list is copied and nulls dropped before queueing, so later changes to the
            // caller's list don't alter this save. The job objects themselves are still shared.
            var work = (snapshot ?? Array.Empty<InstallJob>()).Where(j => j != null).ToList();
            lock (_gate)
            {
                // Chaining under the lock keeps saves in enqueue order.
                // TaskContinuationOptions.None runs this even after a faulted or cancelled
                // predecessor, and the default scheduler keeps the work off the UI thread.
                var t = _tail.ContinueWith(_ =>
                {
                    try
                    {
                        // A failed save is logged and yields null instead of faulting, so the
                        // chain never breaks for later saves.
                        return _update(path, d => { foreach (var job in work) d.Upsert(job); });
                    }
                    catch (Exception ex) { Diag.Silent("InstallJobStore.save-queue", ex); return null; }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                _tail = t;
                return t;
            }
        }

        /// <summary>Wait (bounded) for every op enqueued so far — flush/rollback paths call this
        /// before reading/mutating the file so none regresses the store.</summary>
        public bool Flush(TimeSpan timeout)
        {
            Task tail;
            // Snapshot the tail under the lock; saves enqueued after this point are not waited
            // for.
            lock (_gate) tail = _tail;
            // False means the timeout elapsed; an exception from Wait is treated as flushed.
            try { return tail.Wait(timeout); } catch (Exception) { return true; }
        }
    }

    /// <summary>
    /// Enough of the exit contract that the shared runner owns timeout + classification
    /// instead of every caller interpreting exits locally (batch exits at cmd level not service
    /// level; remote DUP 2 was a false failure).
    /// </summary>
    public static class InstallExitTable
    {
        /// <summary>
        /// 1618 becomes RetryBusy only for families outside Dup, Winget and Inno.
        /// </summary>
        public const int MsiBusy = 1618;           // ERROR_INSTALL_ALREADY_RUNNING
        public const int MsiFatal = 1603;          // ERROR_INSTALL_FAILURE (generic MSI fail)
        public const int MsiUserExit = 1602;       // user cancelled an embedded msiexec
        public const int UacCancelled = 1223;      // ERROR_CANCELLED — UAC declined (.NET/ShellExec)
        public const int RebootRequired = 3010;    // ERROR_SUCCESS_REBOOT_REQUIRED
        public const int RebootInitiated = 1641;   // ERROR_SUCCESS_REBOOT_INITIATED — reboot handled by installer
        /// <summary>
        /// These values exceed int.MaxValue, so unchecked stores them as negative ints to match the
        /// exit code as an int.
        /// </summary>
        public const int WingetHashMismatch = unchecked((int)0x8A150011);  // installer changed under us
        public const int WingetUpdateNotApplicable = unchecked((int)0x8A15002B); // already current
        public const int WingetRebootToFinish = unchecked((int)0x8A150109);      // package done; reboot to finish
        public const int NsisMultiUserBadParams = 666660;   // stale AllUsers param (likely 'All Users' display string)
        /// <summary>
        /// This value lies inside the crash range 0xC0000000–0xC0000FFF, so IsCrashExit must
        /// exclude it explicitly. For example, 0xC0000005 masked with 0xFFFFF000 gives 0xC0000000
        /// and counts as a crash; 0xC0001000 does not.
        /// </summary>
        public const int StatusControlCExit = -1073741510;  // 0xC000013A — terminated by the user (ctrl-c/close): neither a crash nor a transient lock
        public const int CrashRetryDelayMs = 5000;
        /// <summary>
        /// Same value as the 2 that Classify maps to SuccessReboot, which happens only for the Dup
        /// family.
        /// </summary>
        public const int DupRebootRequired = 2;
        /// <summary>Native crash family (access violation, DLL-not-found…) is the NTSTATUS exit
        /// range 0xC0000000-0xC0000FFF (negative as int), excluding the Ctrl-C exit. Callers gate
        /// this with a fast-exit check (a >5 s non-zero exit is a normal failure, not a crash).</summary>
        public static bool IsCrashExit(int? code) =>
            code is int c && (c & unchecked((int)0xFFFFF000)) == unchecked((int)0xC0000000)
                          && c != StatusControlCExit;

        /// <summary>Winget MISSING_DEPENDENCY exit: a required dependency (e.g. Windows App Runtime)
        /// is not installed.</summary>
        public static bool IsMissingDependencyExit(int? code) =>
            code is int c && c == WingetMissingDependency;
        public const int WingetMissingDependency = unchecked((int)0x8A150104);
        /// <summary>
        /// WingetRetryDelayMs uses the 5 s delay only for a run that started and did not time out;
        /// every other case gets 3 s whatever the code.
        /// </summary>
        public const int MissingDependencyRetryDelayMs = CrashRetryDelayMs;      // 5 s — the dep provider may be mid-install

        /// <summary>Winget mitigation delay: crash and missing-dep exits get the 5 s wait; every
        /// other retry keeps 3 s.</summary>
        public static int WingetRetryDelayMs(int? code, bool started, bool timedOut) =>
            started && !timedOut ? (IsCrashExit(code) ? CrashRetryDelayMs : (IsMissingDependencyExit(code) ? MissingDependencyRetryDelayMs : 3000)) : 3000;

        /// <summary>User-facing text (Vietnamese, English) for the missing-dependency hint.</summary>
        public static (string vi, string en) MissingDependencyText => (
            "Thiếu thành phần phụ thuộc (VD Windows App Runtime) — thử lại hoặc cài thành phần đó trước.",
            "A required dependency is missing (e.g. Windows App Runtime) — try again or install that component first.");

        /// <summary>Narrow retry: only a silently run NSIS installer with no explicit per-machine
        /// choice that exited with the multi-user bad-params code, and only once — explicit
        /// per-machine choices are authoritative.</summary>
        public static bool ShouldRetryNsisAllUsers(SoftwareInstallEngine.ExeKind kind, bool? perMachine,
            bool ranSilent, int? exitCode, bool alreadyRetried) =>
            kind == SoftwareInstallEngine.ExeKind.Nsis && perMachine == null && ranSilent &&
            exitCode == NsisMultiUserBadParams && !alreadyRetried;

        /// <summary>Single family→exit table (superset of the prior per-caller tables).</summary>
        public static ExitClass Classify(InstallerFamily family, int code)
        {
            // Dup is handled first and strictly: 3010, 1641 and 1223 from Dup all classify as
            // Failed.
            if (family == InstallerFamily.Dup)
                return code switch { 0 => ExitClass.Success, 2 => ExitClass.SuccessReboot, _ => ExitClass.Failed };
            // Codes 0, 1641, 3010 and 1223 apply to every other family. Inno sends everything else
            // to Failed, so 1602 and 1618 mean cancel or busy only for the families that reach the
            // last arm.
            return code switch
            {
                0 => ExitClass.Success,
                RebootInitiated or RebootRequired => ExitClass.SuccessReboot,
                UacCancelled => ExitClass.UacDeclined,
                _ when family == InstallerFamily.Winget => code switch
                {
                    WingetHashMismatch => ExitClass.HashMismatch,
                    WingetUpdateNotApplicable => ExitClass.AlreadyCurrent,
                    WingetRebootToFinish => ExitClass.SuccessReboot,
                    _ => ExitClass.Failed,
                },
                _ when family == InstallerFamily.Inno => ExitClass.Failed,
                _ => code == MsiUserExit ? ExitClass.UserCancelled :
                     code == MsiBusy ? ExitClass.RetryBusy :
                     ExitClass.Failed,      // 1603 / unknown — caller may status-query first
            };
        }

        /// <summary>
        /// Shared runner family mapping — detected/declared InstallerKind onto exit-table
        /// families, so the runner classifies by what the artifact really is rather than by
        /// package heuristics.
        /// </summary>
        public static InstallerFamily FamilyOf(InstallerKind kind) => kind switch
        {
            InstallerKind.Msi => InstallerFamily.Msi,
            InstallerKind.Inno => InstallerFamily.Inno,
            InstallerKind.Nsis => InstallerFamily.Nsis,
            InstallerKind.InstallShieldBasicMsi or InstallerKind.InstallShieldScript => InstallerFamily.InstallShield,
            InstallerKind.Burn => InstallerFamily.Burn,
            InstallerKind.WingetOnly => InstallerFamily.Winget,
            InstallerKind.Dup => InstallerFamily.Dup,
            _ => InstallerFamily.Other,     // everything else
        };

        /// <summary>
        /// Combined mapping — an explicit Msi/Winget InstallerType wins; otherwise the detected
        /// exe kind decides the family.
        /// </summary>
        public static InstallerFamily FamilyOf(InstallerType type, SoftwareInstallEngine.ExeKind kind) =>
            type == InstallerType.Msi ? InstallerFamily.Msi :
            type == InstallerType.Winget ? InstallerFamily.Winget :
            kind switch
            {
                SoftwareInstallEngine.ExeKind.Inno => InstallerFamily.Inno,
                SoftwareInstallEngine.ExeKind.Nsis => InstallerFamily.Nsis,
                SoftwareInstallEngine.ExeKind.InstallShield => InstallerFamily.InstallShield,
                SoftwareInstallEngine.ExeKind.Burn => InstallerFamily.Burn,
                SoftwareInstallEngine.ExeKind.Dup => InstallerFamily.Dup,
                _ => InstallerFamily.Other,
            };
    }
}
