using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services;

/// <summary>
/// Pure logic for “Sửa máy in: một lần là xong” (Fix All).
/// Kept free of WPF, Registry and WMI calls so it can be tested on its own.
/// </summary>
public static class PrinterFixAllPlan
{
    // ── undo log entry kinds ──
    public const string UndoService = "service";
    /// <summary>
    /// These kind strings are stored as plain text in the undo log. Renaming one makes entries
    /// already saved unreadable to ParseUndo.
    /// </summary>
    public const string UndoShareRpc = "sharerpc";
    public const string UndoLegacyDefault = "legacydefault";
    public const string UndoDefault = "default";
    public const string UndoRegFile = "regfile";
    public const string UndoCaptQueue = "captqueue";
    public const string UndoGuestSmb = "guestsmb";
    public const string UndoIsolationPolicy = "isolationpolicy";

    /// <summary>
    /// The language is read at each call, so text is fixed when Build, RunAsync or Line runs. A
    /// language switch afterwards needs a new plan.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>One section of the report, in the order it appears.</summary>
    public enum StepId
    {
        /// <summary>
        /// Keep this in the order Build lists the steps. Title maps any id without its own case to
        /// the troubleshooter title, so a new id also needs a case there.
        /// </summary>
        SpoolerService, QueueState, StuckJobs, SpoolFolder, Mscms, CanonCapt,
        ShareRpc, LanSharing, GuestSmb, Discovery, GhostShares,
        CsrCache, DriverIsolation, GhostPorts, UnusedDrivers, DefaultPrinter,
        RestartSpooler, Troubleshooter,
    }

    public enum Outcome
    {
        Done, Skipped, Failed,
    }

    public enum ScanFix
    {
        StartService, EnableDevice, RestartDevice, InstallDriver, NetworkRepair, Manual,
    }

    // Steps that, once done, make the RestartSpooler step run.
    private static readonly StepId[] WantRestart = new[]
    {
        StepId.QueueState, StepId.StuckJobs, StepId.CanonCapt, StepId.ShareRpc,
        StepId.CsrCache, StepId.DriverIsolation,
    };

    /// <summary>
    /// User-facing title for a step. One place, so the plan list, the progress row,
    /// the report line and the confirmation dialog can never drift apart.
    /// </summary>
    public static string Title(StepId id) => id switch
    {
        StepId.SpoolerService => L("Dịch vụ in (Print Spooler)", "Print service (Print Spooler)"),
        StepId.QueueState     => L("Máy in Tạm dừng / Offline", "Paused / Offline printers"),
        StepId.StuckJobs      => L("Tài liệu in bị kẹt", "Stuck print jobs"),
        StepId.SpoolFolder    => L("Thư mục spool và quyền ghi", "Spool folder and permissions"),
        StepId.CanonCapt      => L("Canon LBP báo Communication error", "Canon LBP Communication error"),
        StepId.ShareRpc       => L("Lỗi máy in chia sẻ 0x0000011b / 0x00000709 / 0x0000007c / 0x00000bcb", "Shared printer errors 0x0000011b / 0x00000709 / 0x0000007c / 0x00000bcb"),
        StepId.DriverIsolation=> L("Cô lập driver in bị tắt (Spooler sập theo driver)", "Printer driver isolation turned off (driver crashes the Spooler)"),
        StepId.Mscms          => L("Thiếu mscms.dll trong thư mục driver in (lỗi 0x7e)", "Missing mscms.dll in the printer driver folder (error 0x7e)"),
        StepId.LanSharing     => L("Dịch vụ chia sẻ LAN + tường lửa (lỗi 0x6d9 / 0x40)", "LAN sharing services + firewall (errors 0x6d9 / 0x40)"),
        StepId.GuestSmb       => L("Chia sẻ không mật khẩu bị Windows 11 24H2 chặn", "Guest sharing blocked by Windows 11 24H2"),
        StepId.CsrCache       => L("Cache máy in chia sẻ (CSR) làm sập Spooler", "Shared-printer cache (CSR) crashing the Spooler"),
        StepId.Discovery      => L("Dịch vụ tìm máy in mạng", "Network printer discovery services"),
        StepId.GhostShares    => L("Máy in chia sẻ “ma”", "Ghost shared printers"),
        StepId.GhostPorts     => L("Cổng máy in “ma”", "Ghost printer ports"),
        StepId.UnusedDrivers  => L("Driver máy in không còn dùng", "Unused printer drivers"),
        StepId.DefaultPrinter => L("Máy in mặc định", "Default printer"),
        StepId.RestartSpooler => L("Khởi động lại dịch vụ in", "Restart the print service"),
        _ => L("Trình khắc phục sự cố của Windows", "Windows troubleshooter"),
    };

    // ───────────────────────── facts ─────────────────────────

    /// <summary>
    /// Raw facts about the machine. Every field has a value chosen so that
    /// the default (Facts{}) means “everything is already fine”.
    /// </summary>
    public sealed class Facts
    {
        public int PausedOrOffline;
        public int StuckJobs;
        public bool HasCanonCapt;

        public bool UsesSharing;          // a printer is shared OR a remote printer is installed
        public bool ShareRpcAlreadySet;   // all 4 values already match the MS guidance

        public bool AnyNetworkPrinter;
        public int DiscoveryServicesDown; // of the 3 network discovery ones

        public int GhostShares;           // connections that are gone but still registered
        public int GhostPorts;            // TCP/IP ports nothing uses
        public int UnusedDrivers;

        /// <summary>
        /// Zero makes the DefaultPrinter step impossible, whatever the other default facts say.
        /// </summary>
        public int RealPrinters;

        public bool WindowsManagesDefault;
        public bool MscmsMissing;

        // ── deep repair facts ─────────────────────────────────────────
        public int LanServicesDown;       // LanmanWorkstation / LanmanServer / mpssvc not running
        public bool FirewallSharingOff;   // no enabled firewall rule in the File/Printer-Sharing group
        public bool GuestSmbNeeded;       // shared printers exist + Win 11 24H2+ + guest/signing locked
        public int CsrServers;            // shared print servers with a CSR cache to clear
        public bool IsolationPolicyOff;   // Print\Providers\PrintDriverIsolationExecutionPolicy = 0
        public int SpoolerCrashes;        // recent Spooler crashes

        // Defaults describe a healthy machine: Fix All on it must end in
        // “Không cần sửa gì”, i.e. run nothing.
        public bool SpoolerRunning = true;
        public bool SpoolerAutomatic = true;
        public bool RpcRunning = true;
        public bool SpoolFolderOk = true;
        public bool HasDefault = true;
    }

    // ───────────────────────── the plan ─────────────────────────

    public sealed class Step
    {
        public StepId Id;
        public bool Needed;
        public bool Risky;
        public string Title = "";
        public string Why = "";   // shown when Needed
        public string Risk = "";  // consent copy, shown only when Risky
    }

    public sealed class StepResult
    {
        public Step Step;
        public Outcome Outcome;
        public string Detail = "";
    }

    public sealed class QueueCandidate
    {
        public bool IsVirtual;
        public bool IsNetwork;
        public bool WorkOffline;
        public bool IsPaused;
        /// <summary>
        /// A bit mask. PickFallbackDefault rejects a queue if either of two bits is set.
        /// </summary>
        public int StatusFlags;
        public string Name = "";
    }

    public sealed class UndoEntry
    {
        public string Kind = "";
        public string Target = "";
        public string Old = "";
    }

    /// <summary>
    /// When the step is not needed, Why holds the skip text, and RunAsync reports that text as the
    /// Skipped detail. Risky is set even for steps that are not needed, and RiskySteps filters
    /// those out.
    /// </summary>
    private static Step S(StepId id, bool needed, string why, string skip, string? risk = null) => new()
    {
        Id = id,
        Needed = needed,
        Risky = risk != null,
        // Resolved at Build() so the list text follows the current language.
        Title = Title(id),
        Why = needed ? why : skip,
        Risk = risk ?? "",
    };

    /// <summary>Build the plan, in report order.</summary>
    public static List<Step> Build(Facts f)
    {
        // A null Facts is treated as a healthy machine, so every step comes out not needed.
        f ??= new Facts();
        var skip = L("đang ổn", "already fine");

        // Per the field notes, both sharing directions count, so a client that only uses a remote
        // printer also gets this step.
        var shareRpcNeeded = f.UsesSharing && !f.ShareRpcAlreadySet;

        // Only touch the default when there is a real printer to move it to.
        var defaultNeeded = (f.RealPrinters > 0) && (!f.HasDefault || (f.WindowsManagesDefault && f.RealPrinters > 1));

        return new List<Step>
        {
            S(StepId.SpoolerService, !f.SpoolerRunning || !f.SpoolerAutomatic || !f.RpcRunning,
                L("Bật dịch vụ RPC + Print Spooler, đặt tự chạy cùng Windows",
                  "Start RPC + Print Spooler and set them to start with Windows"),
                skip),

            S(StepId.QueueState, f.PausedOrOffline > 0,
                L($"Đưa {f.PausedOrOffline} máy in về trạng thái sẵn sàng",
                  $"Bring {f.PausedOrOffline} printers back to ready"),
                L("không máy in nào Tạm dừng / Offline", "no printer is paused / offline")),

            S(StepId.StuckJobs, f.StuckJobs > 0,
                L($"Hủy {f.StuckJobs} tài liệu kẹt",
                  $"Cancel {f.StuckJobs} stuck documents"),
                L("không có tài liệu kẹt", "no stuck documents"),
                risk: L("KHÔNG hoàn tác được: tài liệu bị hủy phải in lại.",
                        "CANNOT be undone: cancelled documents must be printed again.")),

            S(StepId.SpoolFolder, !f.SpoolFolderOk,
                L("Đặt lại thư mục spool và quyền SYSTEM / Administrators",
                  "Reset the spool folder and SYSTEM / Administrators permissions"),
                skip),

            S(StepId.Mscms, f.MscmsMissing,
                L("Chép mscms.dll của Windows vào thư mục driver in (không ghi đè)",
                  "Copy Windows mscms.dll into the printer driver folder (no overwrite)"),
                skip),

            S(StepId.CanonCapt, f.HasCanonCapt,
                L("Trỏ máy Canon LBP về đúng cổng USB, tắt in 2 chiều; sai cổng thì sao lưu rồi xóa danh sách cổng USB cũ (Usbportlist), xóa + tạo lại hàng đợi Canon trên cổng đang cắm",
                  "Point the Canon LBP to the right USB port, turn off bidirectional printing; on a wrong port, back up and clear the old USB port list (Usbportlist), then remove + re-create the Canon queue on the plugged-in port"),
                L("không có máy Canon LBP (CAPT)", "no Canon LBP (CAPT) printer"),
                risk: L("Hàng đợi tạo lại giữ tên, chia sẻ, mặc định nhưng mất thiết lập in riêng (khổ giấy…). Usbportlist và cổng cũ được ghi vào sổ hoàn tác.",
                        "The re-created queue keeps its name, sharing and default status but loses custom print settings (paper size…). Usbportlist and the old port are saved in the undo record.")),

            S(StepId.ShareRpc, shareRpcNeeded,
                L("Chỉnh 4 khóa RPC / Point and Print theo hướng dẫn Microsoft",
                  "Set the 4 RPC / Point and Print values per Microsoft guidance"),
                f.UsesSharing ? L("các khóa đã đúng", "values already set")
                              : L("máy này không dùng máy in chia sẻ", "this PC does not use shared printers"),
                risk: L("Nới bảo mật RPC in và cho máy khách tự cài driver máy in chia sẻ: chỉ dùng trong mạng nội bộ tin cậy. Có hoàn tác.",
                        "Relaxes print RPC security and lets clients install shared printer drivers: trusted local networks only. Can be undone.")),

            S(StepId.LanSharing, f.UsesSharing && (f.LanServicesDown > 0 || f.FirewallSharingOff),
                L("Bật Workstation / Server / Windows Firewall, mở luật tường lửa Chia sẻ tệp & máy in (hồ sơ Riêng tư / Miền)",
                  "Start Workstation / Server / Windows Firewall, enable File and Printer Sharing firewall rules (Private / Domain profiles)"),
                f.UsesSharing ? skip : L("máy này không dùng máy in chia sẻ", "this PC does not use shared printers")),

            S(StepId.GuestSmb, f.UsesSharing && f.GuestSmbNeeded,
                L("Cho đăng nhập khách SMB và bỏ bắt buộc ký SMB",
                  "Allow SMB guest logons and turn off required SMB signing"),
                f.UsesSharing
                    ? L("không cần (đã cho phép hoặc không phải Windows 11 24H2+)",
                        "not needed (already allowed or not Windows 11 24H2+)")
                    : L("máy này không dùng máy in chia sẻ", "this PC does not use shared printers"),
                risk: L("Nới bảo mật SMB để mở chia sẻ không mật khẩu: chỉ dùng trong mạng nội bộ tin cậy. Cần khởi động lại máy. Có hoàn tác.",
                        "Relaxes SMB security to open password-less shares: trusted local networks only. Needs a restart. Can be undone.")),

            S(StepId.Discovery, f.AnyNetworkPrinter && f.DiscoveryServicesDown > 0,
                L($"Bật {f.DiscoveryServicesDown} dịch vụ tìm thiết bị (Function Discovery / SSDP / UPnP)",
                  $"Turn on {f.DiscoveryServicesDown} discovery services (Function Discovery / SSDP / UPnP)"),
                f.AnyNetworkPrinter ? skip : L("không có máy in mạng", "no network printer")),

            S(StepId.GhostShares, f.GhostShares > 0,
                L($"Gỡ {f.GhostShares} kết nối máy in chia sẻ đã mất",
                  $"Remove {f.GhostShares} dead shared-printer connections"),
                L("không có máy in “ma”", "no ghost printers"),
                risk: L("Gỡ kết nối không còn hiện trong Windows. Có sao lưu registry, hoàn tác được.",
                        "Removes connections Windows no longer lists. The registry is backed up; can be undone.")),

            S(StepId.CsrCache, f.CsrServers > 0,
                L($"Xóa cache {f.CsrServers} máy chủ in chia sẻ (Client Side Rendering) — Windows tự tạo lại",
                  $"Clear the cache of {f.CsrServers} shared print servers (Client Side Rendering) — Windows rebuilds it"),
                L("Spooler không sập hoặc không có cache", "the Spooler is not crashing or there is no cache"),
                risk: L("Có sao lưu registry, hoàn tác được. Máy in chia sẻ có thể cần nối lại.",
                        "The registry is backed up; can be undone. Shared printers may need reconnecting.")),

            S(StepId.DriverIsolation, f.IsolationPolicyOff && f.SpoolerCrashes > 0,
                L("Bỏ chính sách tắt cô lập driver (PrintDriverIsolationExecutionPolicy = 0) để driver lỗi chạy riêng, không kéo sập Spooler",
                  "Remove the policy that turns off driver isolation (PrintDriverIsolationExecutionPolicy = 0) so a faulty driver runs on its own instead of crashing the Spooler"),
                f.IsolationPolicyOff
                    ? L("Spooler không sập nên giữ nguyên chính sách", "the Spooler is not crashing, so the policy is kept")
                    : skip,
                risk: L("Driver in cũ cần chạy chung trong Spooler có thể in khác đi. Giá trị cũ được ghi vào sổ hoàn tác.",
                        "Old printer drivers that need to run inside the Spooler may print differently. The old value is saved in the undo record.")),

            S(StepId.GhostPorts, f.GhostPorts > 0,
                L($"Xóa {f.GhostPorts} cổng TCP/IP không máy in nào dùng",
                  $"Delete {f.GhostPorts} TCP/IP ports no printer uses"),
                L("không có cổng thừa", "no leftover ports"),
                risk: L("Chỉ xóa cổng không máy in nào dùng. Có sao lưu registry, hoàn tác được.",
                        "Only deletes ports no printer uses. The registry is backed up; can be undone.")),

            S(StepId.UnusedDrivers, f.UnusedDrivers > 0,
                L($"Gỡ {f.UnusedDrivers} driver không máy in nào dùng",
                  $"Remove {f.UnusedDrivers} drivers no printer uses"),
                L("không có driver thừa", "no leftover drivers"),
                risk: L("KHÔNG hoàn tác được: cần lại thì cài lại driver của hãng.",
                        "CANNOT be undone: reinstall the vendor driver if you need it again.")),

            S(StepId.DefaultPrinter, defaultNeeded,
                f.HasDefault
                    ? L("Tắt “Windows quản lý máy in mặc định” để máy in mặc định không tự đổi",
                        "Turn off “Let Windows manage my default printer” so the default stops changing")
                    : L("Đặt một máy in thật làm mặc định",
                        "Set a real printer as default"),
                f.RealPrinters == 0 ? L("không có máy in thật", "no real printer") : skip),

            S(StepId.RestartSpooler, false, "", L("không bước nào cần khởi động lại", "no step needed a restart")),
            S(StepId.Troubleshooter, false, "", L("không có bước nào lỗi", "no step failed")),
        };
    }

    /// <summary>
    /// Only steps that will actually run ask for consent.
    /// </summary>
    public static List<Step> RiskySteps(IEnumerable<Step> plan) =>
        plan.Where(s => s.Needed && s.Risky).ToList();

    /// <summary>Body text of the consent dialog. Empty when there is nothing risky to confirm.</summary>
    public static string ConsentText(IEnumerable<Step> plan) =>
        string.Join("\n\n", RiskySteps(plan).Select(s => $"• {s.Title}: {s.Why}.\n   ⚠ {s.Risk}"));

    /// <summary>
    /// Run the plan. <paramref name="exec"/> performs ONE step and returns (ok, detail).
    /// RestartSpooler runs only when a step that needs it is done; Troubleshooter only
    /// when a step failed.
    /// </summary>
    public static async Task<List<StepResult>> RunAsync(
        IEnumerable<Step> plan, bool riskyAgreed,
        Func<StepId, Task<Tuple<bool, string>>> exec,
        Action<Step>? onStart = null, Action<StepResult>? onDone = null,
        IEnumerable<StepResult>? prior = null,
        CancellationToken ct = default)
    {
        // `prior` carries results already produced in earlier batches, so the restart
        // and troubleshooter decisions see them too.
        var all = new List<StepResult>(prior ?? Enumerable.Empty<StepResult>());
        var mine = new List<StepResult>();
        foreach (var step in plan)
        {
            var r = new StepResult { Step = step };

            // RestartSpooler and Troubleshooter are decided here from results gathered so far, not
            // from Needed. This only works because Build places them after every step in
            // WantRestart, and Troubleshooter last of all, so it also sees a failed restart. If
            // they move earlier, they see fewer results.
            bool go = step.Id switch
            {
                StepId.RestartSpooler => all.Any(x => x.Outcome == Outcome.Done && WantRestart.Contains(x.Step.Id)),
                StepId.Troubleshooter => all.Any(x => x.Outcome == Outcome.Failed),
                _ => step.Needed,
            };

            // Once cancelled, each remaining step still gets a Skipped result and its onDone call,
            // so the report keeps one line per step. The step already inside exec is not
            // interrupted, because the token is never passed to it.
            if (ct.IsCancellationRequested) { r.Outcome = Outcome.Skipped; r.Detail = L("đã hủy", "cancelled"); }
            else if (!go)
            {
                r.Outcome = Outcome.Skipped; r.Detail = step.Why;
            }
            else if (step.Risky && !riskyAgreed) { r.Outcome = Outcome.Skipped; r.Detail = L("bạn chưa đồng ý bước này", "you did not agree to this step"); }
            else
            {
                onStart?.Invoke(step);
                try
                {
                    // A null second item becomes "". An exception is turned into Failed with its
                    // message, so one throwing step neither stops the later steps nor escapes, and
                    // it makes Troubleshooter run.
                    var (ok, cleanup) = await exec(step.Id);
                    r.Outcome = ok ? Outcome.Done : Outcome.Failed;
                    r.Detail = cleanup ?? "";
                }
                catch (Exception ex) { r.Outcome = Outcome.Failed; r.Detail = ex.Message; }
            }

            all.Add(r);
            mine.Add(r);
            onDone?.Invoke(r);
        }
        // Only this batch is returned. Results from `prior` count towards the decisions but are
        // not repeated.
        return mine;
    }

    /// <summary>One line of the report: mark, title, then the detail (in brackets when skipped, else on its own lines).</summary>
    public static string Line(StepResult r)
    {
        var mark = r.Outcome switch
        {
            Outcome.Done => L("✓ Xong", "✓ Done"),
            Outcome.Failed => L("✗ Lỗi", "✗ Failed"),
            _ => L("– Bỏ qua", "– Skipped"),
        };
        // Example: Done with detail "a\nb" gives "✓ Done · Title\n   a\n   b". Skipped with "x"
        // gives "– Skipped · Title (x)".
        var c = (r.Detail ?? "").Trim();
        return $"{mark} · {r.Step.Title}"
            + (c.Length == 0 ? ""
               : r.Outcome == Outcome.Skipped ? $" ({c})"
               : "\n   " + c.Replace("\n", "\n   "));
    }

    /// <summary>“Xong 4 · Bỏ qua 7 · Lỗi 0”, with Failed shown even at 0 so a reader can tell.</summary>
    public static string Summary(IReadOnlyCollection<StepResult> rs)
    {
        var done = rs.Count(r => r.Outcome == Outcome.Done);
        var failed = rs.Count(r => r.Outcome == Outcome.Failed);
        // Any outcome other than Done or Failed is counted as skipped.
        var skipped = rs.Count - done - failed;
        return L($"Xong {done} · Bỏ qua {skipped} · Lỗi {failed}",
                 $"Done {done} · Skipped {skipped} · Failed {failed}");
    }

    /// <summary>
    /// TCP/IP ports no printer is using, in input order. Name matching is
    /// case-insensitive.
    /// </summary>
    public static List<string> GhostPorts(
        IEnumerable<string> ports, IEnumerable<string> printerPortValues)
    {
        // A printer's port value may be a comma-separated list, so each part counts as used.
        // Example: "P1, P2" marks both P1 and P2.
        var used = new HashSet<string>(
            (printerPortValues ?? Enumerable.Empty<string>())
                .SelectMany(v => (v ?? "").Split(','))
                .Select(v => v.Trim())
                .Where(v => v.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // Ports come back trimmed exactly as given.
        if (used.Count == 0) return new List<string>();   // a failed read must never mark everything ghost
        return (ports ?? Enumerable.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p) && !used.Contains(p.Trim()))
            .ToList();
    }

    private static readonly string[] RemovableDriverExemptPrefixes =
        { "Microsoft", "Remote Desktop", "Universal Print", "Generic", "Send to OneNote", "OneNote" };

    /// <summary>
    /// True if a driver is worth offering for removal. Deliberately conservative:
    /// Microsoft's own and built-in drivers are never proposed.
    /// </summary>
    public static bool IsRemovableDriver(string name)
    {
        // This is a prefix match ignoring case, so every "Microsoft …" driver is exempt. "Send to
        // OneNote" is listed separately because it does not start with "OneNote".
        name = (name ?? "").Trim();
        if (name.Length == 0) return false;
        return !RemovableDriverExemptPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A driver installed or updated within this many months is never removed by the fix.</summary>
    public const int StaleDriverMonths = 6;

    /// <summary>
    /// True when an unused driver may be removed now: removable (not built-in), ticked in the
    /// review step, and not fresh: a version that carries a date newer than
    /// <paramref name="staleMonths"/> months keeps the driver.
    /// </summary>
    public static bool ShouldRemoveDriver(string name, string? version, ISet<string> approved, int staleMonths)
    {
        if (!IsRemovableDriver(name) || approved == null || !approved.Contains((name ?? "").Trim())) return false;
        if (DateTime.TryParse(version, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var date))
            return date <= DateTime.Now.AddMonths(-staleMonths);
        return true;
    }

    public static List<string> RemovableDrivers(IEnumerable<string> names) =>
        (names ?? Enumerable.Empty<string>()).Where(IsRemovableDriver).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // ───────────────────────── small rules ─────────────────────────

    /// <summary>
    /// True when a printing-discovery service cannot do its job: Disabled, or
    /// Automatic but not running. Manual/Unknown are trusted (Windows may start
    /// the service on demand), so they are left alone.
    /// </summary>
    public static bool DiscoveryServiceBroken(bool running, string startMode)
    {
        var m = (startMode ?? "").Trim();
        // Disabled counts as broken even if the service is reported running. An empty mode never
        // counts as broken.
        if (m.Equals("Disabled", StringComparison.OrdinalIgnoreCase)) return true;
        if (running) return false;
        return m.Equals("Auto", StringComparison.OrdinalIgnoreCase)
            || m.Equals("Automatic", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Start mode to restore for a printing-discovery service. UPnP Device Host
    /// (upnphost) goes back to <c>Manual</c> only when Disabled; any other service that
    /// is not Automatic gets <c>Automatic</c>. A failed read or a missing service
    /// (<c>NotFound</c>) has nothing to restore.
    /// </summary>
    public static string? DiscoveryTargetMode(string service, string startMode)
    {
        var m = (startMode ?? "").Trim();
        if (m.Length == 0
            || m.Equals("NotFound", StringComparison.OrdinalIgnoreCase)
            || m.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase))
            return null; // the read failed / the service is absent: never guess

        // Example: upnphost on Manual gives null, and on Disabled gives "Manual". Any other
        // service on Manual or Disabled gives "Automatic".
        if (string.Equals(service, "upnphost", StringComparison.OrdinalIgnoreCase))
            return m.Equals("Disabled", StringComparison.OrdinalIgnoreCase) ? "Manual" : null;

        return !(m.Equals("Auto", StringComparison.OrdinalIgnoreCase)
              || m.Equals("Automatic", StringComparison.OrdinalIgnoreCase))
            ? "Automatic" : null;
    }

    /// <summary>
    /// Which queue to set as default when there is none: not virtual, not
    /// <c>WorkOffline</c>, not paused / in an error-style status; prefer a <b>local</b>
    /// printer, alphabetical, then a network queue.
    /// </summary>
    public static string? PickFallbackDefault(IEnumerable<QueueCandidate> queues)
    {
        // Any queue with either of the two StatusFlags bits set is excluded, as are blank names
        // and null entries.
        var prim = (queues ?? Enumerable.Empty<QueueCandidate>())
            .Where(q => q != null
                     && !string.IsNullOrWhiteSpace(q.Name)
                     && !q.IsVirtual
                     && !q.WorkOffline
                     && !q.IsPaused
                     && (q.StatusFlags & (1 | 128)) == 0)
            .ToList();
        // Local queues win even over a network queue that sorts first by name. The result is null
        // when no queue qualifies.
        var pick = prim.Where(q => !q.IsNetwork).OrderBy(q => q.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault()?.Name;
        if (pick == null)
            pick = prim.Where(q => q.IsNetwork).OrderBy(q => q.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault()?.Name;
        return pick;
    }

    /// <summary>
    /// Returns the interactive user's SID when it is a user account SID that differs from
    /// the current one, or null when the current account is already the interactive one.
    /// </summary>
    public static string? PickUserHiveSid(string currentSid, string interactiveSid)
    {
        var current = (currentSid ?? "").Trim();
        var inter = (interactiveSid ?? "").Trim();
        // Only SIDs with these two prefixes are treated as user accounts. Anything else, including
        // empty, returns null.
        if (!inter.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)
            && !inter.StartsWith("S-1-12-1-", StringComparison.OrdinalIgnoreCase))
            return null;
        if (string.Equals(inter, current, StringComparison.OrdinalIgnoreCase))
            return null;
        return inter;
    }

    /// <summary>One line of the before/after table.</summary>
    public static string BeforeAfterLine(string printer,
        IEnumerable<string> before, IEnumerable<string> after)
    {
        // Distinct here is case-sensitive, so two entries that differ only in case both count.
        var b = (before ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        var a = (after ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        string Msg(List<string> l) => l.Count == 0 ? L("không lỗi", "no problems") : string.Join("; ", l);
        // This compares counts only. Example: before 3, after 1 gives ◐. Before 0, after 0 gives
        // ✓. Before 2, after 2 different problems gives ✗.
        var sym = a.Count == 0 ? "✓" : a.Count < b.Count ? "◐" : "✗";
        return $"{sym} {printer}: {Msg(b)} → {Msg(a)}";
    }

    /// <summary>
    /// From a parsed undo log (newest-first, the order ParseUndo returns) and a per-entry
    /// success flag, the undo text of only the entries whose undo failed, so Undo can
    /// try them again. `ok` is index-aligned with `parsed`; anything it does not cover
    /// counts as failed.
    /// </summary>
    public static string KeepFailedUndo(IList<UndoEntry> parsed, IList<bool> ok)
    {
        var keep = new List<UndoEntry>();
        // If parsed is null, the loop runs zero times and the result is an empty string. If ok is
        // null, every entry is kept.
        for (var i = 0; i < (parsed?.Count ?? 0); i++)
            if (ok == null || i >= ok.Count || !ok[i]) keep.Add(parsed[i]);
        keep.Reverse();            // parse order is newest-first; serialize is append order
        return SerializeUndo(keep);
    }

    /// <summary>The undo text, one tab-separated entry per line, in the given order.</summary>
    public static string SerializeUndo(IEnumerable<UndoEntry> entries) =>
        string.Join("\n", entries.Select(e => OneLine(e.Kind) + "\t" + OneLine(e.Target) + "\t" + OneLine(e.Old)));

    /// <summary>
    /// Append this run's undo entries to the previous log. An entry whose kind and
    /// target are already logged keeps the first line (its original old value).
    /// </summary>
    public static string MergeUndo(string oldText, IEnumerable<UndoEntry> add)
    {
        // Accepts CRLF or LF text and drops blank lines, so a log edited on Windows merges the
        // same way.
        var list = (oldText ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        foreach (var line in SerializeUndo(add).Split('\n').Where(l => l.Length > 0))
        {
            // The key is everything up to and including the last tab, i.e. "kind\ttarget\t".
            // OneLine strips tabs from every field, so the last tab always separates Old. The
            // trailing tab stops target "X" from matching target "XY". A match keeps the line
            // already logged, so a second run never replaces the pre-repair value with one this
            // tool already changed.
            var key = line.Substring(0, line.LastIndexOf('\t') + 1);
            if (!list.Any(x => x.StartsWith(key, StringComparison.OrdinalIgnoreCase)))
                list.Add(line);
        }
        return string.Join("\n", list);
    }

    /// <summary>
    /// Keeps every entry on one line with exactly three columns, which ParseUndo requires. A tab or
    /// newline inside a value would otherwise split or drop the entry.
    /// </summary>
    internal static string OneLine(string s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>Parse the newline/tab undo log. Unknown kinds are dropped.</summary>
    /// <remarks>Every line must carry all three columns; anything else is treated as damaged.</remarks>
    public static List<UndoEntry> ParseUndo(string? text)
    {
        // This must list every Undo* kind. A kind missing here is dropped on parse, so its undo
        // would never run.
        var known = new[]
        {
            UndoService, UndoShareRpc, UndoLegacyDefault, UndoDefault, UndoRegFile,
            UndoCaptQueue, UndoGuestSmb, UndoIsolationPolicy,
        };
        // Exactly three columns are required. A line with a stray tab, or with a missing column,
        // is discarded rather than guessed at.
        var list = (text ?? "").Split('\n')
            .Select(l => l.TrimEnd('\r').Split('\t'))
            .Where(p => p.Length == 3 && known.Contains(p[0]))
            .Select(p => new UndoEntry { Kind = p[0], Target = p[1], Old = p[2] }).ToList();
        list.Reverse(); // undo in reverse order of application
        return list;
    }

    // ───────────────────────── scanners ─────────────────────────

    public sealed class ScanService
    {
        public string Name = "";
        public bool Running = true;
        /// <summary>
        /// The defaults describe a running Auto service, for which Svc proposes nothing.
        /// </summary>
        public string StartMode = "Auto";
    }

    public sealed class ScanDevice
    {
        public int ErrorCode;
        public bool Network;
        public bool Disconnected;
        public string Name = "";
        public string PnpId = "";
    }

    public sealed class ScannerFacts
    {
        /// <summary>
        /// The Wia entry defaults to stisvc, so a ScannerFacts without it filled in still checks
        /// that service.
        /// </summary>
        public ScanService Wia = new ScanService { Name = "stisvc" };
        public List<ScanService> Dependencies = new List<ScanService>();
        public List<ScanDevice> Devices = new List<ScanDevice>();
    }

    public sealed class ScanAction
    {
        public ScanFix Fix;
        public bool SetAutomatic;
        public string Target = "";
        public string Name = "";
        public string OldStartMode = "";
        public string Why = "";
    }

    internal static bool IsAuto(string m) =>
        string.Equals((m ?? "").Trim(), "Auto", StringComparison.OrdinalIgnoreCase)
        || string.Equals((m ?? "").Trim(), "Automatic", StringComparison.OrdinalIgnoreCase);

    internal static bool IsDisabled(string m) =>
        string.Equals((m ?? "").Trim(), "Disabled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Same rule as the null check in DiscoveryTargetMode: empty, NotFound or Unknown… mean the
    /// read failed.
    /// </summary>
    private static bool KnownMode(string m)
    {
        m = (m ?? "").Trim();
        return m.Length > 0
            && !m.Equals("NotFound", StringComparison.OrdinalIgnoreCase)
            && !m.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase);
    }

    // Device Manager codes 24 / 45: the device is not present.
    private static bool NotPresentCode(int c) => c == 24 || c == 45;

    public static bool IsNetworkScannerId(string pnpId)
    {
        var id = (pnpId ?? "").Trim();
        // The SWD\DAF test is a prefix match. WSD and ESCL may appear anywhere in the id. All
        // three ignore case.
        return id.StartsWith("SWD\\DAF", StringComparison.OrdinalIgnoreCase)
            || id.IndexOf("WSD", StringComparison.OrdinalIgnoreCase) >= 0
            || id.IndexOf("ESCL", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Repairs for the scanner stack: services first, then each faulty device.</summary>
    public static List<ScanAction> BuildScanner(ScannerFacts f)
    {
        var actions = new List<ScanAction>();
        var devices = (f?.Devices ?? new List<ScanDevice>()).Where(d => d != null).ToList();

        // Services with an unknown start mode, or with no name, are left alone. A running service
        // that is not Disabled needs nothing. Only Wia is switched to Automatic when merely
        // stopped. Example: Wia stopped on Manual gives SetAutomatic with OldStartMode "Manual",
        // while a dependency in the same state is only started.
        void Svc(ScanService s, bool autoWhenStopped)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.Name) || !KnownMode(s.StartMode)) return;
            var disabled = IsDisabled(s.StartMode);
            if (s.Running && !disabled) return;
            var setAuto = disabled || (autoWhenStopped && !IsAuto(s.StartMode));
            actions.Add(new ScanAction
            {
                Fix = ScanFix.StartService,
                Target = s.Name,
                Name = s.Name,
                SetAutomatic = setAuto,
                OldStartMode = setAuto ? s.StartMode.Trim() : "",
                Why = disabled
                    ? L($"Dịch vụ {s.Name} bị Disabled → đặt Automatic rồi chạy", $"Service {s.Name} is Disabled → set to Automatic and start")
                    : setAuto
                        ? L($"Dịch vụ {s.Name} đang dừng → đặt Automatic rồi chạy", $"Service {s.Name} is stopped → set to Automatic and start")
                        : L($"Dịch vụ {s.Name} đang dừng → chạy", $"Service {s.Name} is stopped → start it"),
            });
        }

        // With no scanner devices, no service repairs are proposed at all. This also returns
        // before f.Dependencies is read when f is null.
        if (devices.Count == 0) return actions;

        // Dependencies are added ahead of Wia, so an executor working in list order starts them
        // first.
        foreach (var dep in f.Dependencies ?? new List<ScanService>())
            Svc(dep, false);
        Svc(f.Wia, true);

        foreach (var d in devices)
        {
            // A device without a name is shown by its PnpId.
            var name = string.IsNullOrWhiteSpace(d.Name) ? d.PnpId : d.Name;
            // A missing local device gets no action. Only a network one can be re-paired.
            if (d.Disconnected || NotPresentCode(d.ErrorCode))
            {
                if (d.Network)
                    actions.Add(new ScanAction
                    {
                        Fix = ScanFix.NetworkRepair,
                        Target = d.PnpId,
                        Name = name,
                        Why = L($"Máy scan mạng {name} mất kết nối — bật máy, kiểm tra cùng mạng rồi bấm “Cài máy in tự động” để ghép lại qua Windows (WSD)",
                                $"Network scanner {name} lost its connection — turn it on, check it is on the same network, then click “Install Printers Automatically” to pair it again via Windows (WSD)"),
                    });
            }
            else if (d.ErrorCode != 0)
            {
                // Code 28 is handled before the PnpId check, so it yields InstallDriver even when
                // Target is empty. Other codes need a PnpId to act on, and fall back to Manual
                // without one.
                if (d.ErrorCode == 28)
                    actions.Add(new ScanAction
                    {
                        Fix = ScanFix.InstallDriver,
                        Target = d.PnpId,
                        Name = name,
                        Why = L($"{name}: thiếu driver (mã 28) → cài driver", $"{name}: missing driver (code 28) → install the driver"),
                    });
                else if (string.IsNullOrWhiteSpace(d.PnpId))
                    actions.Add(new ScanAction
                    {
                        Fix = ScanFix.Manual,
                        Name = name,
                        Why = L($"{name}: máy scan lỗi (mã {d.ErrorCode}) — mở Device Manager kiểm tra", $"{name}: scanner error (code {d.ErrorCode}) — check it in Device Manager"),
                    });
                else if (d.ErrorCode == 22)
                    actions.Add(new ScanAction
                    {
                        Fix = ScanFix.EnableDevice,
                        Target = d.PnpId,
                        Name = name,
                        Why = L($"{name}: thiết bị bị tắt (mã 22) → bật lại", $"{name}: device is disabled (code 22) → enable it"),
                    });
                else
                    actions.Add(new ScanAction
                    {
                        Fix = ScanFix.RestartDevice,
                        Target = d.PnpId,
                        Name = name,
                        Why = L($"{name}: thiết bị lỗi (mã {d.ErrorCode}) → khởi động lại thiết bị", $"{name}: device error (code {d.ErrorCode}) → restart the device"),
                    });
            }
        }
        return actions;
    }

    /// <summary>
    /// Network scanners from "PnpId\tName\tStatus" lines whose status is neither OK,
    /// Error nor Degraded, i.e. the device is not connected.
    /// </summary>
    public static List<ScanDevice> ParseDisconnectedNetworkScanners(string output)
    {
        var list = new List<ScanDevice>();
        foreach (var line in (output ?? "").Split('\n'))
        {
            var p = line.TrimEnd('\r').Split('\t');
            // Lines with fewer than three columns are ignored, and extra columns are ignored. Only
            // ids that IsNetworkScannerId accepts are kept.
            if (p.Length < 3 || !IsNetworkScannerId(p[0])) continue;
            var status = p[2].Trim();
            // OK, Error and Degraded count as connected, and so does an empty status. Only other
            // status values mark the device disconnected.
            if (status.Length == 0
                || status.Equals("OK", StringComparison.OrdinalIgnoreCase)
                || status.Equals("Error", StringComparison.OrdinalIgnoreCase)
                || status.Equals("Degraded", StringComparison.OrdinalIgnoreCase))
                continue;
            list.Add(new ScanDevice { PnpId = p[0].Trim(), Name = p[1].Trim(), Network = true, Disconnected = true });
        }
        return list;
    }

    /// <summary>The <c>sc config start=</c> value for a WMI start mode, or null when unknown.</summary>
    public static string? ScStartArg(string wmiStartMode) =>
        (wmiStartMode ?? "").Trim().ToLowerInvariant() switch
        {
            "auto" => "auto",
            "manual" => "demand",
            "disabled" => "disabled",
            _ => null,
        };
}
