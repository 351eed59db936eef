/*
 * Diagnoses and repairs four kinds of Windows trouble: Windows Update, Windows Search, the
 * Microsoft Store package and missing VC++ or DirectX runtimes. Diagnose only reads machine state
 * through ISymptomHost and returns a RepairPlan with findings, planned steps and a RepairGate
 * saying whether a repair may run. Execute diagnoses again itself, stops with the gate message
 * unless the new plan can run, then runs the matching Run* method and diagnoses once more so that
 * Verify judges the state after the repair. Every user-facing string goes through L, so each
 * message comes out in the language selected when it is built.
 */
using System.IO;

namespace SysInfoWpf.Services;

internal static class SymptomEngine
{
    /// <summary>
    /// Has no hive prefix because ReadHklmDword takes an HKLM-relative path, unlike SearchKey,
    /// which is handed to reg.exe and so carries HKLM.
    /// </summary>
    public const string StoreRemovePolicyKey = "SOFTWARE\\Policies\\Microsoft\\WindowsStore";

    public const string SearchKey = "HKLM\\SOFTWARE\\Microsoft\\Windows Search";

    /// <summary>
    /// Each installer URL constant must stay https on a host in AllowedHosts, or RunRuntimes
    /// refuses the item before it downloads anything.
    /// </summary>
    public const string VcX64Url = "https://aka.ms/vs/17/release/vc_redist.x64.exe";

    public const string VcX86Url = "https://aka.ms/vs/17/release/vc_redist.x86.exe";

    public const string DxWebUrl = "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe";

    /// <summary>
    /// Prints VER=, STATUS= and LOC= lines for the first Store package found, or the single word
    /// NONE; ParseStoreProbe reads exactly these prefixes.
    /// </summary>
    public const string StoreProbeScript = "$p = Get-AppxPackage -Name Microsoft.WindowsStore | Select-Object -First 1; if ($p) { 'VER=' + $p.Version; 'STATUS=' + $p.Status; 'LOC=' + $p.InstallLocation } else { 'NONE' }";

    /// <summary>
    /// Reads LanguageManager.IsEnglish on every call, so a string built before a language switch
    /// keeps the old language.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public static bool IsAllowedInstallerUrl(string url)
    {
        // Needs all three checks: http to an allowed host fails, and so does https to a host
        // outside the set, for example a subdomain not listed; host comparison ignores case.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && AllowedHosts.Contains(uri.Host);
    }

    public static bool IsMicrosoftSubject(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return false;
        }

        // Splits the signer subject on commas and requires both an exact O=Microsoft Corporation
        // part and a part starting with CN=Microsoft, case-sensitive; e.g. "CN=Microsoft
        // Corporation, O=Microsoft Corporation, C=US" passes, while a subject with only the CN
        // part fails.
        var parts = subject.Split(',').Select(p => p.Trim()).ToList();
        var org = parts.Any(p => string.Equals(p, "O=Microsoft Corporation", StringComparison.Ordinal));
        var cn = parts.Any(p => p.StartsWith("CN=Microsoft", StringComparison.Ordinal));
        return org && cn;
    }

    /// <summary>
    /// Mã thoát MSI / Burn bootstrapper (DWORD không dấu). 0/3010/1641/1638: coi như xong;
    /// 1641/3010: máy cần khởi động lại.
    /// </summary>
    public static (bool ok, bool reboot) InstallerExit(int code)
    {
        // 1638 is the Windows Installer code for another version already being installed, so it
        // counts as success with no reboot; any code not listed, including 1602 (cancel), is a
        // failure.
        return code switch
        {
            0 => (true, false),
            3010 or 1641 => (true, true),
            1638 => (true, false),
            _ => (false, false)
        };
    }

    /// <summary>
    /// Appends a fixed suffix and a timestamp at one-second resolution, so two renames in the same
    /// second produce the same name; RunWu passes one shared timestamp for both folders.
    /// </summary>
    public static string BackupName(string name, DateTime now) => $"{name}.evvovo-{now:yyyyMMdd-HHmmss}";

    public static string PsQuote(string s) => PsQuoting.Quote(s);

    // ── Cửa an toàn (8.5.0): khoá Update, khoá WU-đóng-băng và Windows Update ────

    public static RepairGate WuGate(WuLockInfo? w, bool isAdmin)
    {
        // Checks run in priority order, and the first match wins: unreadable lock state, then hard
        // block or guard, then soft pause, then disabled services, then admin rights. For example,
        // SoftPaused together with WuauservDisabled yields WuPausedByEvvovo, not
        // WuServiceDisabled.
        if (w is null || !w.ReadOk)
        {
            return RepairGate.WuLockUnknown;
        }

        if (w.Blocked || w.HardPartial || w.HardBackup || w.GuardEnabled)
        {
            return RepairGate.WuLockedByEvvovo;
        }

        if (w.SoftPaused || w.SoftBackup)
        {
            return RepairGate.WuPausedByEvvovo;
        }

        if (w.WuauservDisabled || w.BitsDisabled)
        {
            return RepairGate.WuServiceDisabled;
        }

        return isAdmin ? RepairGate.Ok : RepairGate.NotAdmin;
    }

    /// <summary>
    /// Ok and any unlisted gate map to an empty string, which Execute still writes to the log when
    /// it refuses to run.
    /// </summary>
    public static string GateMessage(RepairGate g) => g switch
    {
        RepairGate.Ok => "",
        RepairGate.NothingToDo => L("Không thấy lỗi cần sửa.", "Nothing to fix."),
        RepairGate.NotAdmin => L("Cần chạy EVVOVO bằng quyền Administrator.", "Run EVVOVO as Administrator."),
        RepairGate.ServiceMissing => L("Dịch vụ không có trên máy này (tính năng đã bị gỡ khỏi Windows).", "The service is not on this PC (the feature was removed from Windows)."),
        RepairGate.WuLockedByEvvovo => L("EVVOVO đang khoá Windows Update. Hãy mở khoá ở trang Windows Update của EVVOVO trước; mục này không đổi chính sách hay quyền.", "EVVOVO is blocking Windows Update. Unblock it on the EVVOVO Windows Update page first; this item does not change policies or permissions."),
        RepairGate.WuPausedByEvvovo => L("EVVOVO đang tạm dừng Windows Update. Hãy bỏ tạm dừng ở trang Windows Update của EVVOVO trước.", "EVVOVO has paused Windows Update. Resume it on the EVVOVO Windows Update page first."),
        RepairGate.WuServiceDisabled => L("Dịch vụ Windows Update / BITS đang bị tắt. Hãy mở lại ở trang Windows Update của EVVOVO; mục này không đổi kiểu khởi động dịch vụ.", "The Windows Update / BITS service is disabled. Re-enable it on the EVVOVO Windows Update page; this item does not change service startup types."),
        RepairGate.WuLockUnknown => L("Không đọc được trạng thái khoá Windows Update nên không đặt lại. Hãy xem trang Windows Update của EVVOVO.", "Could not read the Windows Update block state, so nothing was reset. Check the EVVOVO Windows Update page."),
        RepairGate.StorePolicyBlocked => L("Microsoft Store đang bị chính sách chặn (có thể do chế độ khoá Windows Update của EVVOVO). Đặt lại Store không gỡ được chặn này; hãy xem trang Windows Update.", "Microsoft Store is blocked by policy (possibly by EVVOVO's Windows Update block mode). Resetting the Store will not lift it; check the Windows Update page."),
        RepairGate.StoreMissing => L("Không thấy gói Microsoft Store cho tài khoản này; EVVOVO không tự cài lại Store.", "The Microsoft Store package is not found for this account; EVVOVO does not reinstall the Store."),
        RepairGate.StoreUnknown => L("Không đọc được trạng thái gói Microsoft Store (PowerShell lỗi).", "Could not read the Microsoft Store package state (PowerShell failed)."),
        _ => ""
    };

    /// <summary>
    /// Maps the service start-type values 2, 3 and 4 (automatic, manual, disabled); boot, system
    /// and any other values show as unknown.
    /// </summary>
    private static string StartName(int ist) => ist switch
    {
        2 => L("Tự động", "Automatic"),
        3 => L("Thủ công", "Manual"),
        4 => L("Tắt", "Disabled"),
        _ => L("không rõ", "unknown")
    };

    private static string SvcLine(string name, SvcInfo s)
    {
        if (!s.Exists)
        {
            return L(name + ": không có", name + ": not found");
        }

        // Builds a line such as "bits: running (Automatic)" for Running with StartType 2.
        return s.Running ? L(name + ": đang chạy (" + StartName(s.StartType) + ")", name + ": running (" + StartName(s.StartType) + ")") : L(name + ": đã dừng (" + StartName(s.StartType) + ")", name + ": stopped (" + StartName(s.StartType) + ")");
    }

    private static string Sys32(ISymptomHost h) => Path.Combine(h.WindowsDir, "System32");

    private static string SysWow(ISymptomHost h) => Path.Combine(h.WindowsDir, "SysWOW64");

    /// <summary>
    /// Builds full System32 paths so that tools are started from the Windows directory the host
    /// reports rather than found through PATH.
    /// </summary>
    private static string Exe(ISymptomHost h, string name) => Path.Combine(Sys32(h), name);

    // ── Chẩn đoán (chỉ đọc, gọi đi gọi lại an toàn) ───────────────────────────

    public static readonly string[] WuServices = ["wuauserv", "bits", "cryptsvc"];

    /// <summary>
    /// Each name is looked for in System32, and also in SysWOW64 on 64-bit systems, by
    /// FindMissingRuntimes.
    /// </summary>
    public static readonly string[] DirectXFiles = ["d3dx9_43.dll", "d3dx10_43.dll", "d3dx11_43.dll", "d3dcompiler_43.dll", "xinput1_3.dll", "xaudio2_7.dll"];

    private static readonly HashSet<string> AllowedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "aka.ms",
        "download.microsoft.com",
        "download.visualstudio.microsoft.com"
    };

    public static RepairPlan Diagnose(Symptom kind, ISymptomHost h)
    {
        // Every Symptom value other than the three named ones, Runtimes included, goes to the
        // runtime check.
        return kind switch
        {
            Symptom.WindowsUpdate => DiagnoseWu(h),
            Symptom.WindowsSearch => DiagnoseSearch(h),
            Symptom.MicrosoftStore => DiagnoseStore(h),
            _ => DiagnoseRuntimes(h)
        };
    }

    private static RepairPlan DiagnoseWu(ISymptomHost h)
    {
        var p = new RepairPlan { Kind = Symptom.WindowsUpdate };
        // Lists the three services in WuServices order; RunWu stops them in that order and starts
        // them in reverse.
        foreach (var svc in WuServices)
        {
            p.Findings.Add(SvcLine(svc, h.Service(svc)));
        }

        var sd = Path.Combine(h.WindowsDir, "SoftwareDistribution");
        var cat = Path.Combine(Sys32(h), "catroot2");
        p.Findings.Add(h.DirectoryExists(sd) ? L("Có thư mục " + sd, "Folder " + sd + " exists") : L("Không có thư mục " + sd, "Folder " + sd + " not found"));
        p.Findings.Add(h.DirectoryExists(cat) ? L("Có thư mục " + cat, "Folder " + cat + " exists") : L("Không có thư mục " + cat, "Folder " + cat + " not found"));
        // Takes the gate from the Windows Update lock state first; ServiceMissing only replaces
        // Ok, so a lock, pause, disabled service or missing admin right is reported before an
        // absent service.
        p.Gate = WuGate(h.ReadWuLock(), h.IsAdmin);
        if (p.Gate == RepairGate.Ok && WuServices.Any(s => !h.Service(s).Exists))
        {
            p.Gate = RepairGate.ServiceMissing;
        }

        // Steps are listed whatever the gate is, so the plan still shows what a repair would do
        // when it is blocked.
        p.Steps.Add(L("Dừng dịch vụ wuauserv, bits, cryptsvc", "Stop the wuauserv, bits and cryptsvc services"));
        p.Steps.Add(L("Đổi tên SoftwareDistribution và catroot2 thành bản sao .evvovo-<giờ> (không xoá; Windows tự tạo lại)", "Rename SoftwareDistribution and catroot2 to a .evvovo-<time> copy (nothing deleted; Windows recreates them)"));
        p.Steps.Add(L("Khởi động lại cryptsvc, bits, wuauserv", "Start cryptsvc, bits and wuauserv again"));
        p.Steps.Add(L("Không đổi chính sách, quyền (ACL) hay kiểu khởi động dịch vụ", "No policy, permission (ACL) or service startup type changes"));
        return p;
    }

    private static RepairPlan DiagnoseSearch(ISymptomHost h)
    {
        var p = new RepairPlan { Kind = Symptom.WindowsSearch };
        var svc = h.Service("WSearch");
        p.Findings.Add(SvcLine("WSearch", svc));
        // RunSearch receives the fresh plan from Execute and uses SearchDisabled from it to decide
        // whether to change the startup type.
        p.SearchDisabled = svc.Disabled;
        p.SearchRunning = svc.Running;
        // A missing service outranks missing admin rights; when neither applies, the gate keeps
        // the RepairPlan default.
        if (!svc.Exists)
        {
            p.Gate = RepairGate.ServiceMissing;
        }
        else if (!h.IsAdmin)
        {
            p.Gate = RepairGate.NotAdmin;
        }

        if (svc.Disabled)
        {
            // Added only when the service is disabled, matching the sc.exe call in RunSearch.
            p.Steps.Add(L("Đặt dịch vụ WSearch về Tự động (khởi động trễ) như mặc định Windows", "Set the WSearch service back to Automatic (delayed start), the Windows default"));
        }

        p.Steps.Add(L("Dừng dịch vụ WSearch", "Stop the WSearch service"));
        p.Steps.Add(L("Đặt SetupCompletedSuccessfully = 0 để Windows dựng lại chỉ mục (cách Microsoft hướng dẫn)", "Set SetupCompletedSuccessfully = 0 so Windows rebuilds the index (Microsoft's documented method)"));
        p.Steps.Add(L("Khởi động lại WSearch; chỉ mục dựng lại chạy nền, có thể mất một lúc", "Start WSearch again; the index rebuilds in the background and may take a while"));
        return p;
    }

    public static (bool exists, string ver, string status, string loc) ParseStoreProbe(string? output)
    {
        var ver = "";
        var status = "";
        var loc = "";
        var none = false;
        // Removes carriage returns before splitting so that CRLF output parses the same as LF;
        // null output is treated as empty.
        foreach (var raw in (output ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line == "NONE")
            {
                none = true;
            }
            else if (line.StartsWith("VER=", StringComparison.Ordinal))
            {
                // The slice starts match the prefix lengths: 4 for VER= and LOC=, 7 for STATUS=.
                ver = line[4..];
            }
            else if (line.StartsWith("STATUS=", StringComparison.Ordinal))
            {
                status = line[7..];
            }
            else if (line.StartsWith("LOC=", StringComparison.Ordinal))
            {
                loc = line[4..];
            }
        }

        // Exists needs a non-empty install location and no NONE line. For example,
        // "VER=1.0\nSTATUS=Ok\nLOC=C:\\A" gives (true, "1.0", "Ok", "C:\\A"), while null gives
        // (false, "", "", "").
        return (!none && loc.Length > 0, ver, status, loc);
    }

    private static string[] PsArgs(string script)
    {
        // The script goes last, after -Command, as a single argument, and Bypass keeps the
        // execution policy from stopping the probe or the re-register command.
        return ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script];
    }

    private static string PowerShell(ISymptomHost h) =>
        Path.Combine(Sys32(h), "WindowsPowerShell", "v1.0", "powershell.exe");

    private static RepairPlan DiagnoseStore(ISymptomHost h)
    {
        var p = new RepairPlan { Kind = Symptom.MicrosoftStore };
        // Waits up to 60,000 ms (one minute) and captures stdout for ParseStoreProbe.
        var r = h.Runner.Run(PowerShell(h), PsArgs(StoreProbeScript), 60_000, captureStdout: true);
        var (exists, ver, status, loc) = ParseStoreProbe(r.Out);
        // Tells a package that is really absent (PowerShell started and printed NONE) apart from a
        // probe that failed, so a missing package yields StoreMissing and anything else
        // StoreUnknown.
        var none = r.Started && (r.Out ?? "").Contains("NONE");
        if (exists)
        {
            p.StoreInstallLocation = loc;
            p.StoreStatus = status;
            p.Findings.Add(L("Microsoft Store " + ver + ": trạng thái " + status, "Microsoft Store " + ver + ": status " + status));
        }

        var wu = h.ReadWuLock();
        var sp = h.ReadHklmDword(StoreRemovePolicyKey, "RemoveWindowsStore", false);
        var policyBlock = sp == 1;
        if (policyBlock)
        {
            p.Findings.Add(L("Chính sách RemoveWindowsStore = 1", "Policy RemoveWindowsStore = 1"));
        }

        // A policy block, either RemoveWindowsStore = 1 or a readable lock state that disallows
        // the Store, outranks a missing package, because re-registering cannot lift it.
        if (policyBlock || (wu is not null && wu.ReadOk && !wu.StoreAllowed))
        {
            p.Gate = RepairGate.StorePolicyBlocked;
        }
        else if (!exists)
        {
            p.Gate = none ? RepairGate.StoreMissing : RepairGate.StoreUnknown;
        }

        p.Steps.Add(L("Chạy wsreset (xoá bộ nhớ đệm Store; Store sẽ tự mở ra)", "Run wsreset (clears the Store cache; the Store opens by itself)"));
        p.Steps.Add(L("Đăng ký lại gói Microsoft Store cho tài khoản đang chạy EVVOVO", "Re-register the Microsoft Store package for the account running EVVOVO"));
        return p;
    }

    // ── Môi trường phụ thuộc: VC++ 2015–2022 x86 + x64 và DirectX June 2010 ──────

    public static List<RedistItem> FindMissingRuntimes(ISymptomHost h)
    {
        var list = new List<RedistItem>();
        var sys32 = Sys32(h);
        var wow = SysWow(h);

        // VC++ 2015–2022 x64 chỉ cần trên máy 64-bit; vc_redist.x64.exe không cài được trên x86.
        if (h.Is64BitOs)
        {
            // Reads the x64 runtime's Installed flag; a value of 1 is taken as installed.
            var reg = h.ReadHklmDword("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\X64", "Installed", false);
            var x64Ok = reg == 1;
            var missing = new[]
            {
                "vcruntime140.dll",
                "vcruntime140_1.dll",
                "msvcp140.dll"
            }.Where(f => !h.FileExists(Path.Combine(sys32, f))).ToList();
            // An item is added only when the registry flag is not 1 and at least one DLL is
            // absent, so either a flag of 1 or all files being present suppresses it.
            if (!x64Ok && missing.Count > 0)
            {
                var vx64 = new RedistItem
                {
                    Key = "vc-x64",
                    Name = "Microsoft Visual C++ 2015–2022 Redistributable (x64)",
                    Url = VcX64Url,
                    FileName = "vc_redist.x64.exe",
                    Args = ["/install", "/norestart"]
                };
                vx64.MissingFiles.AddRange(missing);
                list.Add(vx64);
            }
        }

        // VC++ 2015–2022 x86.
        {
            // On a 64-bit OS the 32-bit DLLs live in SysWOW64, on a 32-bit OS in System32.
            var dir = h.Is64BitOs ? wow : sys32;
            var reg = h.ReadHklmDword("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\X86", "Installed", true);
            var x86Ok = reg == 1;
            var missing = new[]
            {
                "vcruntime140.dll",
                "msvcp140.dll"
            }.Where(f => !h.FileExists(Path.Combine(dir, f))).ToList();
            if (!x86Ok && missing.Count > 0)
            {
                var v86 = new RedistItem
                {
                    Key = "vc-x86",
                    Name = "Microsoft Visual C++ 2015–2022 Redistributable (x86)",
                    Url = VcX86Url,
                    FileName = "vc_redist.x86.exe",
                    Args = ["/install", "/norestart"]
                };
                v86.MissingFiles.AddRange(missing);
                list.Add(v86);
            }
        }

        // DirectX June 2010 (dxwebsetup.exe): D3DX9_43.dll, D3DX10_43.dll, D3DX11_43.dll, D3dcompiler_43.dll, XINPUT1_3.dll, XAUDIO2_7.dll.
        var dxDirs = h.Is64BitOs ? new[] { sys32, wow } : new[] { sys32 };
        // Collects full paths, so a DLL missing from both folders appears twice here;
        // DiagnoseRuntimes shows each file name only once.
        var dxMissing = dxDirs.SelectMany(d => DirectXFiles.Where(f => !h.FileExists(Path.Combine(d, f))).Select(f => Path.Combine(d, f))).ToList();
        if (dxMissing.Count > 0)
        {
            // No Args are set here, unlike the VC++ items, so the web installer runs with whatever
            // Args a RedistItem holds by default.
            var dx = new RedistItem
            {
                Key = "dx-jun2010",
                Name = "DirectX End-User Runtime (June 2010)",
                Url = DxWebUrl,
                FileName = "dxwebsetup.exe"
            };
            dx.MissingFiles.AddRange(dxMissing);
            list.Add(dx);
        }

        return list;
    }

    private static RepairPlan DiagnoseRuntimes(ISymptomHost h)
    {
        var p = new RepairPlan { Kind = Symptom.Runtimes };
        p.Missing.AddRange(FindMissingRuntimes(h));
        // An empty list becomes NothingToDo, so Execute refuses to run and nothing is downloaded.
        if (p.Missing.Count == 0)
        {
            p.Findings.Add(L("Đủ VC++ 2015–2022 và DirectX June 2010.", "VC++ 2015–2022 and DirectX June 2010 are present."));
            p.Gate = RepairGate.NothingToDo;
            return p;
        }

        foreach (var m in p.Missing)
        {
            // Reduces the paths to distinct file names, e.g. d3dx9_43.dll missing from System32
            // and SysWOW64 is listed once.
            p.Findings.Add(L("Thiếu " + m.Name + ": " + string.Join(", ", m.MissingFiles.Select(Path.GetFileName).Distinct()), "Missing " + m.Name + ": " + string.Join(", ", m.MissingFiles.Select(Path.GetFileName).Distinct())));
            p.Steps.Add(L($"Tải {m.FileName} từ {m.Url}, kiểm chữ ký Microsoft, rồi mở trình cài (bạn tự đồng ý điều khoản của Microsoft)", $"Download {m.FileName} from {m.Url}, check the Microsoft signature, then open the installer (you accept Microsoft's terms yourself)"));
        }

        return p;
    }

    // ── Hành động ────────────────────────────────────────────────────────────────

    /// <summary>
    /// 8.5.0: cửa an toàn bắt buộc nằm TRONG lớp logic. Kế hoạch lấy ở trang khác rồi mới bấm thực hiện
    /// vẫn không thể bỏ qua phép chẩn đoán lại ở đây.
    /// </summary>
    public static RepairReport Execute(RepairPlan plan, ISymptomHost h, Action<string>? progress = null)
    {
        var rep = new RepairReport();
        // Every message goes both into the report log and to the optional progress callback, in
        // the same order.
        void Log(string s)
        {
            rep.Log.Add(s);
            progress?.Invoke(s);
        }

        // Re-diagnoses instead of trusting the passed plan; only its Kind is used, and the Run*
        // methods get the fresh plan, so old findings cannot drive the repair.
        var fresh = Diagnose(plan.Kind, h);
        if (!fresh.CanRun)
        {
            Log(GateMessage(fresh.Gate));
            rep.After = fresh;
            return rep;
        }

        // Ran is set only after the gate passes, so a refused run leaves it false with After
        // holding the refusing diagnosis.
        rep.Ran = true;
        switch (plan.Kind)
        {
            case Symptom.WindowsUpdate:
                RunWu(h, rep, Log);
                break;
            case Symptom.WindowsSearch:
                RunSearch(fresh, h, Log);
                break;
            case Symptom.MicrosoftStore:
                RunStore(fresh, h, Log);
                break;
            default:
                RunRuntimes(fresh, h, rep, Log);
                break;
        }

        // Diagnoses again after the repair so that Verify and the caller see the machine state
        // after the change.
        rep.After = Diagnose(plan.Kind, h);
        rep.Verified = Verify(plan.Kind, rep.After, h);
        Log(rep.Verified ? L("Xác minh: đã ổn.", "Verified: OK.") : L("Xác minh: chưa ổn, xem các dòng trên.", "Verification: not OK yet, see the lines above."));
        return rep;
    }

    /// <summary>Dừng dịch vụ rồi kiểm lại; trả về false thì không đụng vào tệp.</summary>
    private static bool NetStop(ISymptomHost h, string svc, Action<string> log)
    {
        // Success is judged by asking the service whether it is still running, not by the net.exe
        // exit code, which only appears in the failure message; /y also answers yes to stopping
        // dependent services.
        var r = h.Runner.Run(Exe(h, "net.exe"), ["stop", svc, "/y"], 90_000, captureStdout: true);
        var running = h.Service(svc).Running;
        log(running ? L("Không dừng được " + svc + " (mã " + r.ExitCode + ")", "Could not stop " + svc + " (code " + r.ExitCode + ")") : L("Đã dừng " + svc, "Stopped " + svc));
        return !running;
    }

    private static bool NetStart(ISymptomHost h, string svc, Action<string> log)
    {
        var r = h.Runner.Run(Exe(h, "net.exe"), ["start", svc], 90_000, captureStdout: true);
        var running = h.Service(svc).Running;
        log(running ? L("Đã chạy " + svc, "Started " + svc) : L("Không chạy được " + svc + " (mã " + r.ExitCode + ")", "Could not start " + svc + " (code " + r.ExitCode + ")"));
        return running;
    }

    private static void RunWu(ISymptomHost h, RepairReport rep, Action<string> log)
    {
        // Uses &= so that NetStop still runs for every service after one fails; the bool &
        // operator does not short-circuit.
        var stopped = true;
        foreach (var svc in WuServices)
        {
            stopped &= NetStop(h, svc, log);
        }

        // Folders are renamed only when all three services stopped, so files in use are left
        // untouched.
        if (!stopped)
        {
            log(L("Dịch vụ chưa dừng hẳn nên không đổi tên thư mục.", "Services did not stop, so no folders were renamed."));
        }
        else
        {
            var now = h.Now;
            var sys32 = Sys32(h);
            var targets = new[]
            {
                Path.Combine(h.WindowsDir, "SoftwareDistribution"),
                Path.Combine(sys32, "catroot2")
            };
            foreach (var dir in targets)
            {
                if (!h.DirectoryExists(dir))
                {
                    log(L("Bỏ qua " + dir + ": không có", "Skipped " + dir + ": not found"));
                    continue;
                }

                var backup = BackupName(Path.GetFileName(dir), now);
                if (h.Rename(dir, backup, out var err))
                {
                    log(L("Đã đổi tên " + dir + " → " + backup, "Renamed " + dir + " → " + backup));
                }
                else
                {
                    log(L("Không đổi tên được " + dir + ": " + err, "Could not rename " + dir + ": " + err));
                    // Stops at the first failed rename, leaving any later folder in place, but the
                    // services are still restarted below.
                    break;
                }
            }
        }

        // Restarts in reverse order (cryptsvc, bits, wuauserv) whether or not the stop and rename
        // steps succeeded, so the services are not left stopped.
        foreach (var svc in Enumerable.Reverse(WuServices))
        {
            NetStart(h, svc, log);
        }
    }

    private static void RunSearch(RepairPlan p, ISymptomHost h, Action<string> log)
    {
        if (p.SearchDisabled)
        {
            // sc.exe expects "start=" and its value as separate arguments, so the pair stays
            // split.
            var r = h.Runner.Run(Exe(h, "sc.exe"), ["config", "WSearch", "start=", "delayed-auto"], 30_000, captureStdout: true);
            log(r.Ok ? L("Đã đặt WSearch về Tự động (khởi động trễ)", "Set WSearch to Automatic (delayed start)") : L("Không đổi được kiểu khởi động WSearch (mã " + r.ExitCode + ")", "Could not change WSearch startup type (code " + r.ExitCode + ")"));
        }

        // Stops the service only if it is running; the result of NetStop is not checked before the
        // registry write.
        if (h.Service("WSearch").Running)
        {
            NetStop(h, "WSearch", log);
        }

        // /reg:64 writes to the 64-bit registry view, and /f overwrites the existing value without
        // a prompt.
        var setupResult = h.Runner.Run(Exe(h, "reg.exe"), ["add", SearchKey, "/v", "SetupCompletedSuccessfully", "/t", "REG_DWORD", "/d", "0", "/f", "/reg:64"], 30_000, captureStdout: true);
        log(setupResult.Ok
            ? L("Đã đặt SetupCompletedSuccessfully = 0", "Set SetupCompletedSuccessfully = 0")
            : L("Không ghi được SetupCompletedSuccessfully (mã " + setupResult.ExitCode + ")", "Could not write SetupCompletedSuccessfully (code " + setupResult.ExitCode + ")"));
        NetStart(h, "WSearch", log);
    }

    private static void RunStore(RepairPlan p, ISymptomHost h, Action<string> log)
    {
        // Allows up to 180,000 ms (three minutes) for wsreset.
        var w = h.Runner.Run(Exe(h, "WSReset.exe"), Array.Empty<string>(), 180_000, captureStdout: true);
        log(w.Ok ? L("Đã chạy wsreset", "Ran wsreset") : L("wsreset lỗi (mã " + w.ExitCode + ")", "wsreset failed (code " + w.ExitCode + ")"));
        // Builds the manifest path from the install location in the fresh plan, and PsQuote quotes
        // it for the PowerShell command line.
        var manifest = Path.Combine(p.StoreInstallLocation, "AppxManifest.xml");
        string psArgs = "Add-AppxPackage -DisableDevelopmentMode -Register " + PsQuote(manifest);
        var r = h.Runner.Run(PowerShell(h), PsArgs(psArgs), 180_000, captureStdout: true);
        // On failure the message adds the exit code and text taken from the error output through
        // WingetLogic.Tail.
        log(r.Ok ? L("Đã đăng ký lại gói Microsoft Store", "Re-registered the Microsoft Store package") : L("Đăng ký lại Store lỗi (mã " + r.ExitCode + ") " + WingetLogic.Tail(r.Err, 2), "Store re-register failed (code " + r.ExitCode + ") " + WingetLogic.Tail(r.Err, 2)));
    }

    private static void RunRuntimes(RepairPlan p, ISymptomHost h, RepairReport rep, Action<string> log)
    {
        foreach (var m in p.Missing)
        {
            var path = Path.Combine(h.TempDir, m.FileName);
            // The URL is checked before the download and the final URL after it, so a redirect to
            // another host is refused and the file deleted.
            if (!IsAllowedInstallerUrl(m.Url))
            {
                log(L("Từ chối " + m.Url + ": không phải máy chủ Microsoft", "Refused " + m.Url + ": not a Microsoft server"));
                continue;
            }

            log(L("Đang tải " + m.FileName + "…", "Downloading " + m.FileName + "…"));
            var dl = h.Download(m.Url, path);
            if (!dl.Ok)
            {
                log(L("Tải " + m.FileName + " lỗi: " + dl.Error, "Download of " + m.FileName + " failed: " + dl.Error));
                continue;
            }

            if (!IsAllowedInstallerUrl(dl.FinalUrl))
            {
                log(L("Từ chối " + m.FileName + ": bị chuyển tới " + dl.FinalUrl, "Refused " + m.FileName + ": redirected to " + dl.FinalUrl));
                h.TryDelete(path);
                continue;
            }

            var sig = h.Signature(path);
            // Needs both the host's Trusted flag and a matching Microsoft subject; failing either
            // deletes the downloaded file before anything runs.
            if (!sig.Trusted || !IsMicrosoftSubject(sig.Subject))
            {
                log(L($"Từ chối {m.FileName}: chữ ký không phải Microsoft hợp lệ ({sig.Subject})", $"Refused {m.FileName}: not a valid Microsoft signature ({sig.Subject})"));
                h.TryDelete(path);
                continue;
            }

            log(L("Chữ ký hợp lệ: " + sig.Subject + ". Đang mở trình cài…", "Valid signature: " + sig.Subject + ". Opening the installer…"));
            // Allows up to 1,800,000 ms (30 minutes) without capturing output, since the installer
            // shows its own window.
            var r = h.Runner.Run(path, m.Args, 1_800_000, captureStdout: false);
            bool ok;
            bool reboot;
            // A process that never started or timed out counts as a failure whatever ExitCode
            // holds.
            if (!r.Started || r.TimedOut)
            {
                ok = false;
                reboot = false;
            }
            else
            {
                (ok, reboot) = InstallerExit(r.ExitCode);
            }

            // ORs over all items, so one installer asking for a restart marks the whole report.
            rep.RebootNeeded |= reboot;
            log(ok
                ? (reboot
                    ? L("Cài xong " + m.Name + ", cần khởi động lại máy", "Installed " + m.Name + "; restart required")
                    : L("Cài xong " + m.Name, "Installed " + m.Name))
                : (r.ExitCode == 1602 ? L("Bạn đã huỷ cài " + m.Name, "You cancelled the " + m.Name + " setup") : L("Cài " + m.Name + " lỗi (mã " + r.ExitCode + ")", m.Name + " setup failed (code " + r.ExitCode + ")")));
            // The downloaded installer is deleted after each run, whether it succeeded or failed.
            h.TryDelete(path);
        }
    }

    public static bool Verify(Symptom kind, RepairPlan after, ISymptomHost h)
    {
        // Windows Update passes when all three services exist and are not disabled and cryptsvc
        // and bits are running. Search needs WSearch running, the Store needs the re-probed status
        // to equal "Ok" ignoring case, and runtimes need an empty missing list.
        return kind switch
        {
            Symptom.WindowsUpdate => WuServices.All(s => { var v = h.Service(s); return v.Exists && !v.Disabled; }) && h.Service("cryptsvc").Running && h.Service("bits").Running,
            Symptom.WindowsSearch => h.Service("WSearch").Running,
            Symptom.MicrosoftStore => string.Equals(after.StoreStatus, "Ok", StringComparison.OrdinalIgnoreCase),
            _ => after.Missing.Count == 0
        };
    }
}
