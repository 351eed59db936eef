namespace SysInfoWpf.Services;

/// <summary>
/// Pure decision logic for MSDefenderFix: which registry changes make Windows Defender
/// stop running, and whether a freshly-answered diagnostic still shows them.
///
/// Kept out of <see cref="DefenderService"/> so every rule that could delete or overwrite
/// a user's policy can be unit-tested; the part that talks to the OS lives in DefenderService
/// and never decides a remediation.
///
/// Rules:
/// - Policy values are only removed when the PC is not domain-joined or MDM-enrolled: there the
///   policy belongs to the company, and QA98 reports it and leaves it alone.
/// - Every value QA98 writes is listed by <see cref="BuildRegOps"/>.
/// </summary>
public static class DefenderLogic
{
    public enum Area
    {
        Policy,           // Policies keys: per-subtree DisableX / ServiceKeepAlive / Notification_Suppress
        Service,          // service Start values and whether the key still exists
        Ifeo,             // Image File Execution Options Debugger blocking Defender exes
        Files,            // MsMpEng.exe, platform folders, SecurityHealth app
        Exclusion,        // Exclusion* keys pointing at a Defender-disabling tool / a temp folder
        Status,           // Get-MpComputerStatus + Get-MpPreference
        OtherAv,          // a third-party antivirus is active
        Managed,          // domain / MDM — the policy is not QA98's to fix
    }

    /// <summary>
    /// These roots are relative to HKLM, because RegOp.ToRegExe adds the hive itself.
    /// </summary>
    public const string PolicyRoot = @"SOFTWARE\Policies\Microsoft";
    public const string LocalRoot = @"SOFTWARE\Microsoft\Windows Defender";
    public const string ServicesRoot = @"SYSTEM\CurrentControlSet\Services";
    public const string IfeoRoot = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
    public const string IfeoRootWow = @"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

    /// <summary>exe names under Image File Execution Options that knock Defender out.</summary>
    public static readonly string[] IfeoExes =
        [ "MsMpEng.exe", "MpCmdRun.exe", "SecHealthUI.exe", "SecurityHealthSystray.exe", "smartscreen.exe" ];

    /// <summary>
    /// Whether one live policy value is one of the documented "Defender is off" switches.
    ///
    /// Key naming (relative to HKLM\SOFTWARE\Policies\Microsoft):
    ///   • "Windows Defender\..."                       → HKLM\SOFTWARE\Policies\Microsoft\Windows Defender
    ///   • "Windows Defender Security Center\..."       → HKLM\SOFTWARE\Policies\Microsoft\Windows Defender Security Center
    /// </summary>
    public static bool IsBadPolicy(string key, long value)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        // An exact match decides on its own and skips the Disable* rule, so SpynetReporting=0 is
        // bad and SpynetReporting=1 is not.
        foreach (var (k, v) in SpecificBad)
        {
            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
            {
                return value == v;
            }
        }

        // Only the direct parent counts. "Windows Defender\Real-Time
        // Protection\DisableRealtimeMonitoring"=1 is bad, but a Disable* value one level below a
        // listed subtree is not, and neither is a top-level name with no backslash (its parent is
        // ""). A Disable* value of 0 or 2 is never bad.
        var parent = Parent(key);
        var leaf = Leaf(key);
        if (leaf.StartsWith("Disable", StringComparison.OrdinalIgnoreCase) && value == 1 &&
            DisableSubtrees.Any(t => string.Equals(t, parent, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return false;
    }

    /// <summary>Every policy value in the snapshot that <see cref="IsBadPolicy"/> flags, sorted by key.</summary>
    public static List<string> BadPolicies(DefenderSnapshot s)
    {
        var values = s?.PolicyValues ?? [];
        return values.Where(kv => IsBadPolicy(kv.Key, kv.Value))
            .Select(kv => kv.Key).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // "A\B\Name" → parent "A\B", leaf "Name". No backslash → parent "".
    private static string Parent(string key)
    {
        // A trailing backslash gives an empty leaf: "A\" has parent "A" and leaf "".
        var i = key.LastIndexOf('\\');
        return i < 0 ? "" : key[..i];
    }

    private static string Leaf(string key)
    {
        var i = key.LastIndexOf('\\');
        return i < 0 ? key : key[(i + 1)..];
    }

    /// <summary>
    /// Policy subtrees under <c>SOFTWARE\Policies\Microsoft</c> where every <c>Disable*</c>
    /// value is a "Defender is off" switch.
    /// </summary>
    private static readonly string[] DisableSubtrees =
    [
        "Windows Defender",
        @"Windows Defender\Real-Time Protection",
        @"Windows Defender\Spynet",
        @"Windows Defender\Signature Updates",
        @"Windows Defender\UX Configuration",
        @"Windows Defender\MpEngine",
        @"Windows Defender Security Center\Virus and threat protection",
        @"Windows Defender Security Center\Systray",
        @"Windows Defender Security Center\Notifications",
        @"Windows Defender Security Center\App and Browser protection",
    ];

    /// <summary>Specific values that are "off" only at this exact value — e.g. <c>SpynetReporting=0</c> and
    /// <c>SubmitSamplesConsent=2</c> count as off here.</summary>
    private static readonly (string, long)[] SpecificBad =
    [
        (@"Windows Defender\ServiceKeepAlive", 0L),
        (@"Windows Defender\AllowFastServiceStartup", 0L),
        (@"Windows Defender\Spynet\SpynetReporting", 0L),
        (@"Windows Defender\Spynet\SubmitSamplesConsent", 2L),
        (@"Windows Defender\UX Configuration\UILockdown", 1L),
        (@"Windows Defender\UX Configuration\Notification_Suppress", 1L),
        (@"Windows Defender Security Center\Virus and threat protection\UILockdown", 1L),
        (@"Windows Defender Security Center\Systray\HideSystray", 1L),
    ];

    /// <summary>Enrollment providers Windows creates by itself — these do not mean the PC is managed.</summary>
    private static readonly string[] BuiltInEnrollmentProviders =
        ["Deploy Authority", "Cloud Authority", "Local Authority", "WMI_Bridge_Server"];

    /// <summary>(name, factory Start, Start values that mean "healthy", is it part of a working Defender).</summary>
    public sealed class ServiceDef
    {
        public string Name;
        public int Default;
        public int[] Accept;
        public bool Core;       // a missing key for this service counts as Missing, not OptionalAbsent
        /// <summary>
        /// Resetting a driver's Start queues NeedReboot in BuildPlan.
        /// </summary>
        public bool Driver;
    }

    /// <summary>
    /// The 9 Defender service keys QA98 reports, with the factory Start value and the Start values
    /// that count as "running normally". WdFilter / WdBoot are boot-start drivers (Start=0).
    /// </summary>
    public static readonly ServiceDef[] Services =
    [
        new() { Name = "WinDefend", Default = 2, Accept = [2], Core = true },
        new() { Name = "WdNisSvc", Default = 3, Accept = [2, 3], Core = true },
        new() { Name = "WdNisDrv", Default = 3, Accept = [3], Core = true, Driver = true },
        new() { Name = "WdFilter", Default = 0, Accept = [0], Core = true, Driver = true },
        new() { Name = "WdBoot", Default = 0, Accept = [0], Core = true, Driver = true },
        new() { Name = "SecurityHealthService", Default = 2, Accept = [2, 3], Core = true },
        new() { Name = "wscsvc", Default = 2, Accept = [2], Core = true },
        new() { Name = "Sense", Default = 3, Accept = [2, 3] },
        new() { Name = "MDCoreSvc", Default = 2, Accept = [2, 3] },
    ];

    public enum ServiceState { Ok, Missing, Disabled, Changed, OptionalAbsent }

    // ---------- classification used by both the reader and the planner ----------

    /// <summary>What an exclusion entry points at.</summary>
    public enum ExclusionKind
    {
        /// <summary>Ordinary exclusion (game folder, SQL datadir, an exe inside Program Files…).</summary>
        Normal,
        /// <summary>Points at / names a known Defender-disabling tool.</summary>
        DisablerTool,
        /// <summary>The whole %TEMP%/%TMP%/drive root — unusual enough to be worth a second look.</summary>
        SuspiciousTemp,
    }

    /// <summary>Folder/exe tokens the enforcing copy of a Defender-disabling tool tends to carry.</summary>
    private static readonly string[] ToolTokens = ["dcontrol", "defendercontrol", "defenderremover", "nsudo", "sordum"];

    /// <summary>
    /// Classify one exclusion entry: a known tool token first, then a temp folder or a bare drive root.
    /// </summary>
    public static ExclusionKind ClassifyExclusion(string? item)
    {
        // Lower-cased once so every test below can compare ordinally. Null, blank or quotes-only
        // input is Normal.
        var norm = (item ?? "").Trim().Trim('"').ToLowerInvariant();
        if (norm.Length == 0)
        {
            return ExclusionKind.Normal;
        }

        // spaces, underscores, hyphens and dots removed, so "Defender Control" matches the same
        // token as DefenderControl.
        var squashed = new string(norm.Where(ch => ch is not (' ' or '_' or '-' or '.')).ToArray());
        // Tool tokens are tested before the path rules, so "C:\Temp\dControl\dControl.exe" is
        // DisablerTool (removed by the Fix), not SuspiciousTemp (kept).
        if (ToolTokens.Any(t => squashed.Contains(t, StringComparison.Ordinal)))
        {
            return ExclusionKind.DisablerTool;
        }

        // Trailing backslashes and wildcards go first. "C:\*" and "C:\" both become "c:", and "\"
        // or "*" become "", and all of these are treated as a whole-drive exclusion (&& binds
        // tighter than || below).
        var path = norm.Replace('/', '\\').TrimEnd('\\', '*');
        if (path.Length == 0 || path.Length == 2 && path[1] == ':')
        {
            return ExclusionKind.SuspiciousTemp;        // a bare drive letter = the whole drive
        }

        // Matches a folder named exactly temp: "c:\windows\temp" and "c:\temp\x" hit, but
        // "c:\temperature" does not. The %temp% and %tmp% forms are caught unexpanded.
        if (path.EndsWith(@"\temp", StringComparison.Ordinal) || path.Contains(@"\temp\", StringComparison.Ordinal) ||
            path.Contains("%temp%", StringComparison.Ordinal) || path.Contains("%tmp%", StringComparison.Ordinal))
        {
            return ExclusionKind.SuspiciousTemp;
        }

        return ExclusionKind.Normal;
    }

    /// <summary>Every exclusion entry, file/folder paths and process names alike.</summary>
    public static IEnumerable<string> AllExclusions(DefenderSnapshot s)
    {
        // Preference and policy exclusions are merged; for a policy entry the excluded item is the
        // value name (Item2). Entries differing only in case are kept once.
        var store = (s?.ExclusionPaths ?? []).Concat(s?.ExclusionProcesses ?? []);
        var policy = (s?.PolicyExclusions ?? []).Select(x => x.Item2);
        // "N/A" placeholders are dropped here as in ApplyPsOutput, so policy entries are filtered
        // the same way.
        return store.Concat(policy).Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("N/A", StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Local (non-policy) values that make Defender stop running. DisableAntiSpyware and DisableAntiVirus
    /// are the deprecated Defender switches — still honoured, and the classic manual kill.
    /// </summary>
    public static List<string> BadLocalValues(DefenderSnapshot s)
    {
        var values = s?.LocalValues ?? [];
        return values.Where(kv => kv.Value == 1 && (
                string.Equals(kv.Key, "DisableAntiSpyware", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(kv.Key, "DisableAntiVirus", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(kv.Key, @"Real-Time Protection\DisableRealtimeMonitoring", StringComparison.OrdinalIgnoreCase)))
            .Select(kv => kv.Key).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Order matters. A null Start (key gone) is decided by Core before Accept is tried, and Accept
    /// is tried before 4. For example, WdNisSvc at 2 is Ok, WinDefend at 3 is Changed, Sense at 4
    /// is Disabled and Sense with no key is OptionalAbsent.
    /// </summary>
    public static ServiceState StateOf(ServiceDef d, int? start) =>
        start switch
        {
            null when d.Core => ServiceState.Missing,
            null => ServiceState.OptionalAbsent,
            _ when d.Accept.Contains(start.Value) => ServiceState.Ok,
            4 => ServiceState.Disabled,      // factory "Disabled" — the deliberate / manual-block signature
            _ => ServiceState.Changed,       // running, but on a start type Microsoft never ships
        };

    /// <summary>
    /// An absent name and a name mapped to null both give null here. Callers tell them apart with
    /// ContainsKey: absent names are skipped, and a null entry is a deleted key.
    /// </summary>
    private static int? StartOf(DefenderSnapshot s, string name) =>
        s?.ServiceStart != null && s.ServiceStart.TryGetValue(name, out var v) ? v : null;

    /// <summary>Services to reset: anything set to 4, plus a core service sitting on
    /// a start type Microsoft never ships.</summary>
    public static List<ServiceDef> ServicesToReset(DefenderSnapshot s) =>
        Services.Where(d => s?.ServiceStart != null && s.ServiceStart.ContainsKey(d.Name))
                .Where(d => StateOf(d, StartOf(s, d.Name)) is var state &&
                            (state == ServiceState.Disabled || state == ServiceState.Changed && d.Core))
                .ToList();

    /// <summary>
    /// Only names present in ServiceStart with a null Start count. A core service that was never
    /// read is not listed, and optional services never are.
    /// </summary>
    public static List<string> MissingCoreServices(DefenderSnapshot s) =>
        Services.Where(d => d.Core && s?.ServiceStart?.ContainsKey(d.Name) == true && StartOf(s, d.Name) is null)
                .Select(d => d.Name).ToList();

    /// <summary>A third-party product that can own the single RealTimeProtection engine.</summary>
    public static List<string> ActiveThirdPartyAv(DefenderSnapshot s) =>
        (s?.AvProducts ?? [])
        .Where(p => p != null && !IsDefenderProduct(p) && IsAvActive(p.State))
        .Select(p => p.Name.Trim())
        .Where(n => n.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Bits 12-15 = scanner state. 1 = engine on.</summary>
    public static bool IsAvActive(int productState) => ((productState >> 12) & 0xF) == 1;

    /// <summary>Defender describes itself; anything else is a third party.</summary>
    public static bool IsDefenderProduct(DefenderAvProduct p)
    {
        // A substring of the lower-cased name or install path is enough to mark the product as
        // Defender.
        var n = (p?.Name ?? "").ToLowerInvariant();
        var path = (p?.Path ?? "").ToLowerInvariant();
        return n.Contains("windows defender") || n.Contains("microsoft defender") || path.Contains(@"windows defender\msmpeng");
    }

    /// <summary>An active enrollment (state 1) by a provider that is not one of Windows' own.</summary>
    public static bool IsMdmEnrollment(string? providerId, long? enrollmentState)
    {
        // Only enrollment state exactly 1 with a non-blank provider counts, and providers are
        // compared case-insensitively.
        var provider = (providerId ?? "").Trim();
        if (provider.Length == 0 || enrollmentState != 1)
        {
            return false;
        }

        return !BuiltInEnrollmentProviders.Any(b => string.Equals(b, provider, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Domain-joined or MDM-enrolled: the policies belong to the organisation.</summary>
    public static bool IsManaged(DefenderSnapshot s) => s != null && (s.DomainJoined || s.MdmEnrolled);

    /// <summary>Defender's service is running and real-time protection is on.</summary>
    public static bool IsSuccess(DefenderMpStatus m) =>
        m != null && m.AMServiceEnabled == true && m.RealTimeProtectionEnabled == true;

    // ---------- verdicts ----------

    /// <summary>
    /// One line of the Diagnose report.
    /// <c>Id</c> identifies the underlying item (e.g. "svc:WinDefend" or "policy:Windows Defender\DisableAntiVirus")
    /// so two checks on the same item always get the same <c>Id</c>; <c>Area</c> groups the
    /// verdicts for the UI. Label/Detail are (vi, en) tuples.
    /// </summary>
    public sealed class Check
    {
        public string Id = "";
        public Area Area;
        public Level Level;
        public (string Vi, string En) Label;
        public (string Vi, string En) Detail;
    }

    /// <summary>The verdict of one check.</summary>
    public enum Level { Ok, Info, Warn, Bad }


    /// <summary>
    /// Turn a freshly-read snapshot into the report checks, in this order:
    ///   policies → local values → services → IFEO → files → exclusions → status → other antivirus → managed.
    /// </summary>
    public static List<Check> Evaluate(DefenderSnapshot s)
    {
        s ??= new DefenderSnapshot();
        var list = new List<Check>();
        var managed = IsManaged(s);

        // Compare pairs checks by these Ids and RegOp.Why reuses them, so the "policy:", "local:",
        // "svc:", "ifeo:", "excl:" and "av:" forms must stay the same from run to run.
        foreach (var name in BadPolicies(s))
        {
            Add($"policy:{name}", Area.Policy, Level.Bad, ("Chính sách: " + name, "Policy: " + name),
                managed
                    ? (($"= {s.PolicyValues![name]} — đang tắt / làm yếu Defender (chính sách công ty, QA98 không ghi đè)",
                        $"= {s.PolicyValues![name]} — disables / weakens Defender (company policy, QA98 will not override)"))
                    : (($"= {s.PolicyValues![name]} — đang tắt / làm yếu Defender",
                        $"= {s.PolicyValues![name]} — disables / weakens Defender")));
        }

        if (BadPolicies(s).Count == 0)
        {
            Add("policy", Area.Policy, Level.Ok, ("Khoá chính sách Windows Defender", "Windows Defender policy keys"),
                ("Không có chính sách tắt Defender", "No policy disabling Defender"));
        }

        foreach (var name in BadLocalValues(s))
        {
            Add($"local:{name}", Area.Policy, Level.Bad, ("Registry Defender: " + name, "Defender registry: " + name),
                ("= 1 — đang tắt Defender", "= 1 — Defender turned off"));
        }

        foreach (var d in Services)
        {
            if (s.ServiceStart == null || !s.ServiceStart.ContainsKey(d.Name))
            {
                continue;
            }

            var start = StartOf(s, d.Name);
            var state = StateOf(d, start);

            var (vi, en) = d switch
            {
                { Driver: true } => ($"Driver {d.Name}", $"Driver {d.Name}"),
                _ => ($"Dịch vụ {d.Name}", $"Service {d.Name}"),
            };
            var fromVi = StartText(d.Default).vi;
            var fromEn = StartText(d.Default).en;

            switch (state)
            {
                case ServiceState.Ok:
                    // start is non-null here, because StateOf returns Ok only for a value in
                    // Accept.
                    Add($"svc:{d.Name}", Area.Service, Level.Ok, (vi, en), ("Start = " + StartText(start!.Value).vi, "Start = " + StartText(start.Value).en));
                    break;
                case ServiceState.Missing:
                    Add($"svc:{d.Name}", Area.Service, Level.Bad, (vi, en), ("Khoá dịch vụ đã bị XOÁ", "Service key has been DELETED"));
                    break;
                case ServiceState.OptionalAbsent:
                    Add($"svc:{d.Name}", Area.Service, Level.Info, (vi, en), ("Không có trên máy này (bình thường)", "Not present on this PC (normal)"));
                    break;
                // Disabled and Changed read alike, but only a core service is Bad; Sense and
                // MDCoreSvc are Warn.
                case ServiceState.Disabled:
                    Add($"svc:{d.Name}", Area.Service, d.Core ? Level.Bad : Level.Warn, (vi, en),
                        ("Start = " + StartText(start!.Value).vi + ", mặc định " + fromVi, "Start = " + StartText(start.Value).en + ", default " + fromEn));
                    break;
                default:
                    Add($"svc:{d.Name}", Area.Service, d.Core ? Level.Bad : Level.Warn, (vi, en),
                        ("Start = " + StartText(start!.Value).vi + ", mặc định " + fromVi, "Start = " + StartText(start.Value).en + ", default " + fromEn));
                    break;
            }
        }

        // Only entries with a non-blank Debugger (Item3) count. BuildPlan and BuildRegOps use the
        // same filter, so the report, the plan and the deletes agree.
        var ifeos = (s.IfeoDebuggers ?? []).Where(x => !string.IsNullOrWhiteSpace(x.Item3)).ToList();
        foreach (var (exe, key, debugger) in ifeos)
        {
            // The key is part of the Id, so one exe blocked under two keys gives two rows and two
            // RegOp.Why values.
            Add("ifeo:" + exe + ":" + key, Area.Ifeo, Level.Bad, ("IFEO chặn " + exe, "IFEO blocks " + exe),
                ("Debugger = " + debugger, "Debugger = " + debugger));
        }
        if (ifeos.Count == 0)
        {
            Add("ifeo", Area.Ifeo, Level.Ok, ("IFEO Debugger chặn exe Defender", "IFEO Debugger blocking Defender exes"), ("Không có", "None"));
        }

        Add("file:msmpeng", Area.Files, s.MsMpEngExists == true ? Level.Ok : s.MsMpEngExists == false ? Level.Bad : Level.Warn,
            ("Tệp %ProgramFiles%\\Windows Defender\\MsMpEng.exe", "File %ProgramFiles%\\Windows Defender\\MsMpEng.exe"),
            s.MsMpEngExists == true ? ("Còn", "Present")
            : s.MsMpEngExists == false ? ("MẤT TỆP", "File MISSING")
            : ("Không đọc được", "Unreadable"));

        var platform = s.PlatformVersions?.Count ?? 0;
        // Any platform version is Ok. With none, an unknown folder state is Warn, and a known one
        // (deleted, or present but empty) is Bad.
        Add("file:platform", Area.Files, platform > 0 ? Level.Ok : !s.PlatformDirExists.HasValue ? Level.Warn : Level.Bad,
            ("Thư mục %ProgramData%\\Microsoft\\Windows Defender\\Platform", "Folder %ProgramData%\\Microsoft\\Windows Defender\\Platform"),
            platform > 0
                ? (($"Phiên bản {s.PlatformVersions!.Max(StringComparer.OrdinalIgnoreCase)}"), ($"Version {s.PlatformVersions!.Max(StringComparer.OrdinalIgnoreCase)}"))
                : (s.PlatformDirExists == false ? ("Đã bị XOÁ", "Folder DELETED") : s.PlatformDirExists == true ? ("Không còn bản nền tảng nào", "No platform version left") : ("Không đọc được", "Unreadable")));

        Add("file:sechealthui", Area.Files, s.SecHealthUiInstalled == true ? Level.Ok : s.SecHealthUiInstalled == false ? Level.Bad : Level.Warn,
            ("Ứng dụng Bảo mật Windows (Microsoft.SecHealthUI)", "Windows Security app (Microsoft.SecHealthUI)"),
            s.SecHealthUiInstalled == true ? ("Còn", "Installed") : s.SecHealthUiInstalled == false ? ("ĐÃ GỠ", "App REMOVED") : ("Không đọc được", "Unreadable"));

        var all = AllExclusions(s).ToList();
        var bad = all.Where(e => ClassifyExclusion(e) == ExclusionKind.DisablerTool).ToList();
        var suspicious = all.Where(e => ClassifyExclusion(e) == ExclusionKind.SuspiciousTemp).ToList();
        foreach (var e in bad)
        {
            Add("excl:" + e, Area.Exclusion, Level.Bad, ("Loại trừ trỏ tới tool tắt Defender", "Exclusion pointing to a Defender-disabling tool"), (e, e));
        }

        foreach (var e in suspicious)
        {
            // These are only warned about, because PreferenceExclusionsToRemove and BuildRegOps
            // remove DisablerTool entries only.
            Add("excl:" + e, Area.Exclusion, Level.Warn, ("Loại trừ thư mục tạm / gốc ổ (lạ)", "Exclusion of a temp folder / drive root (unusual)"),
                ($"{e} — QA98 giữ nguyên, tự xem lại", $"{e} — QA98 keeps it, review it yourself"));
        }

        if (bad.Count == 0 && suspicious.Count == 0)
        {
            Add("excl", Area.Exclusion, Level.Ok, ("Loại trừ (exclusion) đáng ngờ", "Suspicious exclusions"),
                all.Count == 0 ? ("Không có", "None") : ($"Không có ({all.Count} loại trừ khác được giữ nguyên)", $"None ({all.Count} other exclusions kept)"));
        }

        var mp = s.Mp ?? new DefenderMpStatus();
        // Both flags null means the status query gave nothing usable, shown as one Bad "mp" row.
        // If only one flag is null, that flag still gets its own Bad "unreadable" row below.
        if (mp.AMServiceEnabled == null && mp.RealTimeProtectionEnabled == null)
        {
            Add("mp", Area.Status, Level.Bad, ("Get-MpComputerStatus", "Get-MpComputerStatus"),
                string.IsNullOrWhiteSpace(mp.Error)
                    ? (("Không đọc được — dịch vụ Defender không chạy", "Unreadable — the Defender service is not running"))
                    : (("Không đọc được — " + mp.Error, "Unreadable — " + mp.Error)));
        }
        else
        {
            Add("mp:am", Area.Status, mp.AMServiceEnabled == true ? Level.Ok : Level.Bad, ("AMServiceEnabled", "AMServiceEnabled"), YesNo(mp.AMServiceEnabled));
            Add("mp:rtp", Area.Status, mp.RealTimeProtectionEnabled == true ? Level.Ok : Level.Bad, ("RealTimeProtectionEnabled", "RealTimeProtectionEnabled"), YesNo(mp.RealTimeProtectionEnabled));
            Add("mp:tamper", Area.Status, mp.IsTamperProtected == true ? Level.Ok : Level.Warn, ("IsTamperProtected", "IsTamperProtected"),
                mp.IsTamperProtected == false ? ("False — nên bật Tamper Protection để tool khác không tắt được Defender", "False — turn on Tamper Protection so other tools cannot turn Defender off")
                : YesNo(mp.IsTamperProtected));
            var mode = (mp.AMRunningMode ?? "").Trim();
            // Normal is Ok, blank is Warn, and any other mode is Info rather than a failure.
            Add("mp:mode", Area.Status, string.Equals(mode, "Normal", StringComparison.OrdinalIgnoreCase) ? Level.Ok : mode.Length == 0 ? Level.Warn : Level.Info,
                ("AMRunningMode", "AMRunningMode"),
                mode.Length == 0 ? (("không đọc được", "unreadable")) : (mode, mode));
            if (mp.DisableRealtimeMonitoringPref == true)
            {
                Add("mp:pref", Area.Status, Level.Bad, ("Get-MpPreference DisableRealtimeMonitoring", "Get-MpPreference DisableRealtimeMonitoring"),
                    ("True — bảo vệ thời gian thực đang bị tắt tay", "True — real-time protection turned off manually"));
            }
        }

        // Info only here; BuildPlan is where an active third-party antivirus blocks the Fix.
        foreach (var other in ActiveThirdPartyAv(s))
        {
            Add("av:" + other, Area.OtherAv, Level.Info, ("Trình diệt virus khác", "Other antivirus"),
                ("Đang dùng " + other + " — Defender tự để Passive, QA98 không ép bật", "Using " + other + " — Defender stays Passive, QA98 will not force it on"));
        }

        if (managed)
        {
            // When the PC is both domain-joined and MDM-enrolled, the domain wording is used.
            Add("managed", Area.Managed, Level.Warn, ("Máy domain / MDM", "Domain / MDM PC"),
                s.DomainJoined ? ("Máy vào domain — chính sách công ty, QA98 không ghi đè chính sách", "Domain-joined PC — company policy, QA98 will not override policies")
                    : (("Máy đăng ký MDM — chính sách công ty, QA98 không ghi đè chính sách", "MDM-enrolled PC — company policy, QA98 will not override policies")));
        }

        return list;

        void Add(string id, Area a, Level l, (string Vi, string En) label, (string Vi, string En) detail) =>
            list.Add(new Check { Id = id, Area = a, Level = l, Label = label, Detail = detail });

        (string vi, string en) StartText(int v) => v switch
        {
            0 => ("0 (Boot)", "0 (Boot)"),
            1 => ("1 (System)", "1 (System)"),
            2 => ("2 (Tự động)", "2 (Automatic)"),
            3 => ("3 (Thủ công)", "3 (Manual)"),
            4 => ("4 (ĐÃ TẮT)", "4 (DISABLED)"),
            _ => (v.ToString(), v.ToString()),
        };

        (string, string) YesNo(bool? b) => b == null ? (("không đọc được", "unreadable")) : b.Value ? ("True", "True") : ("False", "False");
    }

    /// <summary>
    /// The work the Fix button is allowed to do, and in what order.
    /// <see cref="Blocked"/> means QA98 will not touch this PC at all.
    /// </summary>
    public sealed class Plan
    {
        /// <summary>
        /// When set, Steps is empty and Reason says why.
        /// </summary>
        public bool Blocked;
        public (string Vi, string En) Reason;
        public bool AlreadyOn;          // Defender is genuinely running — nothing to do
        public List<StepKind> Steps = [];
        public List<(string Vi, string En)> Notes = [];
        public bool LikelyUnrecoverable;     // core services, MsMpEng.exe and the platform folder are all gone
    }

    /// <summary>Declared in the order they run — the UI lists them as a 1..N queue.</summary>
    public enum StepKind
    {
        Backup,                 // read the current values so every change can be put back
        RemovePolicies,         // delete the Policies / local values that turn Defender off
        RemoveIfeo,             // delete IFEO Debugger values blocking Defender exes
        RemoveToolExclusions,   // delete policy exclusions pointing at Defender-disabling tools (when not managed)
        ResetServices,          // back to factory start types
        StartServices,          // start WinDefend / WdNisSvc (+ the Security Center services) now
        RepairImage,            // DISM /RestoreHealth + sfc /scannow  (only when a required file is missing)
        ReRegisterSecurityApp,  // Add-AppxPackage -Register for Microsoft.SecHealthUI  (only when it is gone)
        UpdatePlatform,         // Update-MpSignature -UpdateSource MicrosoftUpdateServer
        EnableRealtime,         // Set-MpPreference -DisableRealtimeMonitoring $false
        NeedReboot,             // Defender needs a real restart to leave broken state
        TamperGuide,            // Tamper Protection can only be turned ON by the user (the UI call-out)
    }

    /// <summary>
    /// Decide the Fix: which steps run, in order, or why QA98 will not touch this PC.
    /// </summary>
    public static Plan BuildPlan(DefenderSnapshot s)
    {
        s ??= new DefenderSnapshot();
        // Steps are appended in StepKind declaration order, which is the order they run. A new
        // step must go at the same place in both.
        var plan = new Plan();

        // A third-party active AV means Windows already put Defender in Passive mode.
        var others = ActiveThirdPartyAv(s);
        // Checked before anything else. With another engine active the plan has no steps, not even
        // TamperGuide, and AlreadyOn stays false.
        if (others.Count > 0)
        {
            plan.Blocked = true;
            var names = string.Join(", ", others);
            plan.Reason = ($"Đang dùng {names}. Windows tự để Defender ở chế độ Passive khi có trình diệt virus khác — QA98 không ép bật. Muốn dùng Defender: gỡ {names} rồi chẩn đoán lại.",
                           $"Using {names}. Windows keeps Defender in Passive mode while another antivirus is active — QA98 will not force it on. To use Defender, uninstall {names} and diagnose again.");
            return plan;
        }

        var managed = IsManaged(s);
        var bad = BadPolicies(s);
        var manual = BadLocalValues(s);
        var badIfeo = (s.IfeoDebuggers ?? []).Any(x => !string.IsNullOrWhiteSpace(x.Item3));
        // Only DisablerTool exclusions make the plan act; temp and drive-root ones never add a
        // step.
        var badExcl = AllExclusions(s).Any(e => ClassifyExclusion(e) == ExclusionKind.DisablerTool);

        // Any service at 4, plus a core service on an unshipped start type. A Changed non-core
        // service is reported but never reset.
        var toReset = ServicesToReset(s);
        var missingCore = MissingCoreServices(s);
        var noMsMpEng = s.MsMpEngExists == false;
        // Only a known folder state counts, so an unreadable Platform folder (null) never queues
        // UpdatePlatform.
        var noPlatform = (s.PlatformVersions?.Count ?? 0) == 0 && s.PlatformDirExists.HasValue;
        var noApp = s.SecHealthUiInstalled == false;
        var preferenceOff = s.Mp?.DisableRealtimeMonitoringPref == true;
        // A flagged policy counts as a problem whether or not the PC is managed, so a
        // company-disabled Defender is never reported as AlreadyOn. Temp or drive-root exclusions
        // and a Changed non-core service do not count.
        var anyProblem = (bad.Count > 0 && !managed) || manual.Count > 0 || badIfeo || badExcl
                         || toReset.Count > 0 || missingCore.Count > 0 || noMsMpEng || noPlatform || noApp || preferenceOff
                         || (bad.Count > 0 && managed);    // a company policy that disables Defender still counts

        // AlreadyOn needs both the live status and a clean snapshot. Defender running with an IFEO
        // Debugger still present goes on to a full plan.
        if (IsSuccess(s.Mp) && !anyProblem)
        {
            plan.AlreadyOn = true;
            if (s.Mp?.IsTamperProtected != true)
            {
                plan.Steps.Add(StepKind.TamperGuide);
            }

            plan.Reason = ("Defender đang chạy và bảo vệ thời gian thực đang bật — không cần ép bật.",
                           "Defender is running and real-time protection is on — nothing to force.");
            return plan;
        }

        if (managed && bad.Count > 0)
        {
            plan.Notes.Add(("Máy domain / MDM: chính sách tắt Defender do công ty đặt — QA98 không xoá. Liên hệ quản trị IT.",
                            "Domain / MDM PC: the policy disabling Defender is set by the organisation — QA98 will not remove it. Contact your IT admin."));
        }

        // Back up first, then remove disarmament, then put the files right, then start.
        if (bad.Count > 0 && !managed || manual.Count > 0 || badIfeo || badExcl || toReset.Count > 0)
        {
            // Backup is queued exactly when one of the registry-writing steps below is.
            plan.Steps.Add(StepKind.Backup);
        }

        if (bad.Count > 0 && !managed || manual.Count > 0)
        {
            // Also queued on a managed PC that has bad local values. BuildRegOps then deletes only
            // the local values and leaves the policies alone.
            plan.Steps.Add(StepKind.RemovePolicies);
        }

        if (badIfeo)
        {
            plan.Steps.Add(StepKind.RemoveIfeo);
        }

        if (badExcl)
        {
            plan.Steps.Add(StepKind.RemoveToolExclusions);
        }

        if (toReset.Count > 0)
        {
            plan.Steps.Add(StepKind.ResetServices);
        }

        // Skipped only when the WinDefend key is known to be deleted; a WinDefend that was never
        // read still gets a start attempt.
        if (!missingCore.Contains("WinDefend"))
        {
            plan.Steps.Add(StepKind.StartServices);
        }

        if (missingCore.Count > 0 || noMsMpEng)
        {
            plan.Steps.Add(StepKind.RepairImage);
        }

        if (noApp)
        {
            plan.Steps.Add(StepKind.ReRegisterSecurityApp);
        }

        if (noPlatform)
        {
            plan.Steps.Add(StepKind.UpdatePlatform);
        }

        plan.Steps.Add(StepKind.EnableRealtime);

        // A reboot is queued when a driver or WinDefend was reset, a core service or MsMpEng.exe
        // is gone, or policy or local values are deleted. Resetting only WdNisSvc or the Security
        // Center services does not queue one by itself.
        if (toReset.Any(d => d.Driver || d.Name == "WinDefend") || missingCore.Count > 0 || noMsMpEng || (bad.Count > 0 && !managed || manual.Count > 0))
        {
            plan.Steps.Add(StepKind.NeedReboot);
        }

        if (s.Mp?.IsTamperProtected != true)
        {
            plan.Steps.Add(StepKind.TamperGuide);
        }

        // All three must be known gone; an unreadable Platform folder keeps this false.
        if (missingCore.Count > 0 && noMsMpEng && noPlatform)
        {
            plan.LikelyUnrecoverable = true;
            plan.Notes.Add(("Dịch vụ, MsMpEng.exe và thư mục Platform đều đã bị xoá (kiểu bản Windows lite / Defender Remover). " +
                            "DISM có thể không có nguồn để khôi phục — nếu vẫn hỏng, cần cài đè Windows (chạy setup.exe từ ISO cùng phiên bản, chọn giữ dữ liệu và ứng dụng).",
                            "The services, MsMpEng.exe and the Platform folder have all been deleted (Windows lite build / Defender Remover). " +
                            "DISM may have no source to restore them — if it is still broken, do an in-place upgrade (run setup.exe from an ISO of the same version, keep files and apps)."));
        }

        return plan;
    }

    /// <summary>
    /// Pair each check from before a fix with the same check (by Id) afterwards; checks that only
    /// appear afterwards are added with no "before" level.
    /// </summary>
    public static List<CompareRow> Compare(IList<Check> before, IList<Check> after)
    {
        before ??= [];
        after ??= [];
        var rows = new List<CompareRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in before)
        {
            // Only the first of any duplicate Ids is kept. seen is shared with the loop below, so
            // a paired Id is not added again from after.
            if (!seen.Add(b.Id))
            {
                continue;
            }

            var a = after.FirstOrDefault(x => string.Equals(x.Id, b.Id, StringComparison.OrdinalIgnoreCase));
            var level = a?.Level;
            var detail = a?.Detail ?? (("Đã hết (không còn dòng này)", "Gone (no longer present)"));
            // A Bad row that no longer exists counts as fixed (Ok); for example, "policy:X"
            // disappears once the value is deleted. A vanished Ok, Info or Warn row keeps a null
            // After.
            if (a == null && b.Level == Level.Bad)
            {
                level = Level.Ok;
            }

            rows.Add(new CompareRow { Id = b.Id, Label = b.Label, Before = b.Level, After = level, AfterDetail = detail });
        }

        foreach (var a in after)
        {
            if (!seen.Add(a.Id))
            {
                continue;
            }

            // Rows that appear only after the fix (such as the summary "policy" Ok line) have a
            // null Before, so Improved is false for them.
            rows.Add(new CompareRow { Id = a.Id, Label = a.Label, After = a.Level, AfterDetail = a.Detail });
        }

        return rows;
    }

    /// <summary>One before/after comparison row.</summary>
    public sealed class CompareRow
    {
        public string Id = "";
        public (string Vi, string En) Label;
        public Level? Before;
        public Level? After;
        public (string Vi, string En) AfterDetail;

        /// <summary>
        /// Before Bad and After Ok, Info or Warn counts as improved; After null or still Bad does
        /// not.
        /// </summary>
        public bool Improved => Before == Level.Bad && After is not (null or Level.Bad);
        public bool StillBad => After == Level.Bad;
    }

    /// <summary>One registry change QA98 is allowed to make.</summary>
    public sealed class RegOp
    {
        public string Key = "";     // e.g. SOFTWARE\Microsoft\Windows Defender or an IFEO key
        public string Value = "";
        public bool Delete;
        public int Dword;
        public string Why = "";      // matches Check.Id so the UI can show before/after *and* the reason
        /// <summary>
        /// Key is relative to HKLM. With /reg:64, reg.exe uses the 64-bit view, so a WOW6432Node
        /// key is reached only by its explicit path.
        /// </summary>
        public string ToRegExe() => Delete
            ? $"reg.exe delete \"HKLM\\{Key}\" /v \"{QuoteTail(Value)}\" /f /reg:64"
            : $"reg.exe add \"HKLM\\{Key}\" /v \"{Value}\" /t REG_DWORD /d {Dword} /f /reg:64";

        // Trailing backslashes are doubled so the closing quote stays a delimiter.
        internal static string QuoteTail(string v) => v + new string('\\', v.Length - v.TrimEnd('\\').Length);

        /// <summary>
        /// A delete is satisfied when the value reads back null; a write is satisfied only when it
        /// reads back exactly Dword.
        /// </summary>
        public bool IsSatisfied(long? current) => Delete ? current == null : current == Dword;
    }

    /// <summary>Every individual registry write for the chosen steps, in order.</summary>
    public static List<RegOp> BuildRegOps(DefenderSnapshot s, IEnumerable<StepKind> steps)
    {
        s ??= new DefenderSnapshot();
        // Steps are a set, so their order and duplicates do not matter. Ops always come out as
        // policies, local values, IFEO, exclusions, services.
        var todo = new HashSet<StepKind>(steps ?? Enumerable.Empty<StepKind>());
        var ops = new List<RegOp>();

        if (todo.Contains(StepKind.RemovePolicies))
        {
            // Checked again here rather than trusted from the plan, since the step list is a
            // parameter and need not come from BuildPlan.
            if (!IsManaged(s))                                           // never touch a company's policy
            {
                foreach (var name in BadPolicies(s))
                {
                    // Example: "Windows Defender\Real-Time Protection\DisableRealtimeMonitoring"
                    // becomes Key SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time
                    // Protection, Value DisableRealtimeMonitoring. Parent is never empty here,
                    // because every flagged policy has a listed parent.
                    ops.Add(new RegOp { Key = PolicyRoot + @"\" + Parent(name), Value = Leaf(name), Delete = true, Why = "policy:" + name });
                }
            }

            foreach (var name in BadLocalValues(s))
            {
                // "DisableAntiSpyware" maps to Key LocalRoot, and "Real-Time
                // Protection\DisableRealtimeMonitoring" maps to LocalRoot\Real-Time Protection.
                // Local values are deleted even on a managed PC.
                ops.Add(new RegOp { Key = Parent(name).Length == 0 ? LocalRoot : LocalRoot + @"\" + Parent(name), Value = Leaf(name), Delete = true, Why = "local:" + name });
            }
        }

        if (todo.Contains(StepKind.RemoveIfeo))
        {
            foreach (var (exe, key, _) in (s.IfeoDebuggers ?? []).Where(x => !string.IsNullOrWhiteSpace(x.Item3)))
            {
                // The snapshot's key is used as-is under HKLM. Only the Debugger value is deleted;
                // the per-exe key stays.
                ops.Add(new RegOp { Key = key, Value = "Debugger", Delete = true, Why = "ifeo:" + exe + ":" + key });
            }
        }

        if (todo.Contains(StepKind.RemoveToolExclusions) && !IsManaged(s))
        {
            // Only policy exclusions are registry deletes; preference exclusions go through
            // PreferenceExclusionsToRemove. scope is the subkey under PolicyRoot, and the excluded
            // item is the value name.
            foreach (var (scope, value) in (s.PolicyExclusions ?? []).Where(x => ClassifyExclusion(x.Item2) == ExclusionKind.DisablerTool))
            {
                ops.Add(new RegOp { Key = PolicyRoot + @"\" + scope, Value = value!, Delete = true, Why = "excl:" + value });
            }
        }

        if (todo.Contains(StepKind.ResetServices))
        {
            foreach (var d in ServicesToReset(s))
            {
                // Writes the factory Start, for example 2 for WinDefend and 0 for WdFilter.
                ops.Add(new RegOp { Key = ServicesRoot + @"\" + d.Name, Value = "Start", Dword = d.Default, Why = "svc:" + d.Name });
            }
        }

        return ops;
    }

    /// <summary>The Defender-preference exclusions (paths and processes) that point at a
    /// Defender-disabling tool.</summary>
    public static (List<string> paths, List<string> procs) PreferenceExclusionsToRemove(DefenderSnapshot s)
    {
        // Temp and drive-root entries stay, matching the "QA98 keeps it" report line.
        var paths = (s?.ExclusionPaths ?? []).Where(e => ClassifyExclusion(e) == ExclusionKind.DisablerTool).ToList();
        var procs = (s?.ExclusionProcesses ?? []).Where(e => ClassifyExclusion(e) == ExclusionKind.DisablerTool).ToList();
        return (paths, procs);
    }

    /// <summary>Quote one PowerShell string literal.</summary>
    public static string PsQuote(string s) => PsQuoting.Quote(s);

    /// <summary>Parse KEY=VALUE output lines.</summary>
    public static List<KeyValuePair<string, string>> ParseKeyValues(string output)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        // CRLF and LF both work, and a leading BOM, spaces or tabs are trimmed from each line.
        foreach (var line in (output ?? "").Replace("\r", "").Split('\n'))
        {
            var t = line.Trim('\uFEFF', ' ', '\t');
            var i = t.IndexOf('=');
            // i > 0 drops lines with no '=' or with an empty key. Only the first '=' splits, so
            // "EXP=C:\a=b" gives EXP and "C:\a=b". Repeated keys are all kept.
            if (i > 0)
            {
                pairs.Add(new KeyValuePair<string, string>(t[..i].Trim(), t[(i + 1)..].Trim()));
            }
        }

        return pairs;
    }

    /// <summary>
    /// True/False are matched case-insensitively; anything else, including "" or "1", is null.
    /// </summary>
    public static bool? ParseBool(string? v) =>
        string.Equals(v?.Trim(), "True", StringComparison.OrdinalIgnoreCase) ? true :
        string.Equals(v?.Trim(), "False", StringComparison.OrdinalIgnoreCase) ? false : null;

    /// <summary>Fold the parsed PowerShell pairs into a snapshot. Unknown keys are ignored
    /// and an empty/"N/A" value never becomes an exclusion entry.</summary>
    public static void ApplyPsOutput(DefenderSnapshot s, string output)
    {
        if (s == null) { return; }

        s.Mp ??= new DefenderMpStatus();
        foreach (var kv in ParseKeyValues(output))
        {
            var v = kv.Value;
            // Keys are case-insensitive. For scalar keys the last line wins, while EXP, EXPR and
            // AVP lines accumulate.
            switch (kv.Key.ToUpperInvariant())
            {
                case "AM": s.Mp.AMServiceEnabled = ParseBool(v); break;
                case "RTP": s.Mp.RealTimeProtectionEnabled = ParseBool(v); break;
                case "TAMPER": s.Mp.IsTamperProtected = ParseBool(v); break;
                case "AV": s.Mp.AntivirusEnabled = ParseBool(v); break;
                case "MODE": s.Mp.AMRunningMode = v; break;
                case "DRM": s.Mp.DisableRealtimeMonitoringPref = ParseBool(v); break;
                case "MPERR": s.Mp.Error = v; break;
                case "EXP":
                    if (v.Length > 0 && !v.StartsWith("N/A", StringComparison.OrdinalIgnoreCase)) { s.ExclusionPaths.Add(v); }
                    break;
                case "EXPR":
                    if (v.Length > 0 && !v.StartsWith("N/A", StringComparison.OrdinalIgnoreCase)) { s.ExclusionProcesses.Add(v); }
                    break;
                case "SECUI": s.SecHealthUiInstalled = ParseBool(v); break;
                // A missing or unparsable DOMAIN leaves the PC not domain-joined.
                case "DOMAIN": s.DomainJoined = ParseBool(v) == true; break;
                case "AVP":
                    // Split into at most 3 parts so a '|' inside the path stays in the path. For
                    // example, in "266240|Name|C:\x.exe" the state 266240 = 0x41000, and (0x41000
                    // >> 12) & 0xF = 1, so IsAvActive is true. A line whose state is not an int is
                    // dropped.
                    var parts = v.Split('|', 3);
                    if (parts.Length >= 2 && int.TryParse(parts[0], out var st))
                    {
                        s.AvProducts.Add(new DefenderAvProduct { State = st, Name = parts[1], Path = parts.Length > 2 ? parts[2] : "" });
                    }

                    break;
            }
        }
    }
}
