using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// <summary>
/// The OS side of the Defender tool: reads a <see cref="DefenderSnapshot"/> (registry, files,
/// Get-MpComputerStatus / Get-MpPreference / Security Center through PowerShell) and runs the steps
/// that <see cref="DefenderLogic.BuildPlan"/> chose. It decides nothing itself. Every registry value
/// it changes is written first to a backup script (AppPaths.Common\Defender) that puts it back.
/// When a step needs a restart, <see cref="FollowupPending"/> is set so the app opens the Defender
/// tool again at the next start; it clears once Defender reads back as running.
/// </summary>
public static class DefenderService
{
    const string StateKey = @"Software\EVVOVO\Defender";

    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    /// <summary>
    /// The 64-bit view makes a 32-bit process see the real HKLM keys instead of the redirected
    /// WOW6432Node copies. The undo script uses /reg:64 to match.
    /// </summary>
    static RegistryKey Hklm() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>A Defender fix is waiting for a restart and should be checked again.</summary>
    public static bool FollowupPending
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(StateKey);
                // Only a DWORD of exactly 1 counts; any other value or type reads as false.
                return k?.GetValue("FollowupPending") is int i && i == 1;
            }
            catch (Exception ex) { Diag.Silent("Defender.Followup", ex); return false; }
        }
        set
        {
            try
            {
                using var k = Registry.CurrentUser.CreateSubKey(StateKey, true);
                // Deleting with false does not throw when the value is already gone.
                if (value) k.SetValue("FollowupPending", 1, RegistryValueKind.DWord);
                else k.DeleteValue("FollowupPending", false);
            }
            catch (Exception ex) { Diag.Silent("Defender.Followup.Set", ex); }
        }
    }

    // ── Read ────────────────────────────────────────────────────────────────

    /// <summary>Reads everything DefenderLogic judges. A part that cannot be read stays null.</summary>
    public static Task<DefenderSnapshot> ReadAsync() => Task.Run(() =>
    {
        var s = new DefenderSnapshot();
        // Each part is read in its own try, so one failure leaves the other parts filled in.
        try
        {
            using var hk = Hklm();
            // On failure both policy collections go back to null, meaning unknown rather than
            // empty.
            s.PolicyValues = new(StringComparer.OrdinalIgnoreCase);
            s.PolicyExclusions = new();
            foreach (var top in new[] { "Windows Defender", "Windows Defender Security Center" })
                Walk(hk, DefenderLogic.PolicyRoot, top, (rel, name, v) =>
                {
                    // Any value under an Exclusions subkey is recorded by path and name whatever
                    // its type. Other values count only when numeric, keyed "relative path\name".
                    if (rel.IndexOf(@"\Exclusions\", StringComparison.OrdinalIgnoreCase) >= 0)
                        s.PolicyExclusions.Add((rel, name));
                    else if (v is int or long) s.PolicyValues[rel + "\\" + name] = Convert.ToInt64(v);
                });
        }
        catch (Exception ex) { Diag.Silent("Defender.Read.Policy", ex); s.PolicyValues = null; s.PolicyExclusions = null; }

        try
        {
            using var hk = Hklm();
            var local = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            using (var root = hk.OpenSubKey(DefenderLogic.LocalRoot))
                foreach (var n in root?.GetValueNames() ?? Array.Empty<string>())
                    if (root!.GetValue(n) is int or long) local[n] = Convert.ToInt64(root.GetValue(n));
            Walk(hk, DefenderLogic.LocalRoot, "Real-Time Protection", (rel, name, v) =>
            {
                if (v is int or long) local[rel + "\\" + name] = Convert.ToInt64(v);
            });
            s.LocalValues = local;
        }
        catch (Exception ex) { Diag.Silent("Defender.Read.Local", ex); s.LocalValues = null; }

        try
        {
            using var hk = Hklm();
            s.ServiceStart = new(StringComparer.OrdinalIgnoreCase);
            foreach (var d in DefenderLogic.Services)
            {
                using var k = hk.OpenSubKey(DefenderLogic.ServicesRoot + "\\" + d.Name);
                // A service key without a DWORD Start is stored as null; a missing key leaves no
                // entry at all.
                if (k != null) s.ServiceStart[d.Name] = k.GetValue("Start") is int st ? st : null;
            }
            s.IfeoDebuggers = new();
            // Both the native and the Wow6432Node IFEO roots are checked.
            foreach (var root in new[] { DefenderLogic.IfeoRoot, DefenderLogic.IfeoRootWow })
                foreach (var exe in DefenderLogic.IfeoExes)
                {
                    using var k = hk.OpenSubKey(root + "\\" + exe);
                    if (k?.GetValue("Debugger") is string dbg) s.IfeoDebuggers.Add((exe, root + "\\" + exe, dbg));
                }
            using var en = hk.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments");
            foreach (var n in en?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var e = en!.OpenSubKey(n);
                var state = e?.GetValue("EnrollmentState");
                // MdmEnrolled is only ever set to true here, by any matching enrollment.
                if (DefenderLogic.IsMdmEnrollment(e?.GetValue("ProviderID") as string, state is int or long ? Convert.ToInt64(state) : null))
                    s.MdmEnrolled = true;
            }
        }
        catch (Exception ex) { Diag.Silent("Defender.Read.Services", ex); }

        try
        {
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var platform = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender", "Platform");
            s.PlatformDirExists = Directory.Exists(platform);
            // Only platform version folders that hold MsMpEng.exe count.
            s.PlatformVersions = s.PlatformDirExists == true
                ? Directory.GetDirectories(platform).Where(d => File.Exists(Path.Combine(d, "MsMpEng.exe"))).Select(Path.GetFileName).OfType<string>().ToList()
                : new();
            s.MsMpEngExists = File.Exists(Path.Combine(pf, "Windows Defender", "MsMpEng.exe")) || s.PlatformVersions.Count > 0;
        }
        catch (Exception ex) { Diag.Silent("Defender.Read.Files", ex); }

        var ps = RunPs(PsQuery, 90_000);
        // Without output, the PowerShell error (or the word "PowerShell" when there is none) is
        // kept on Mp, so the snapshot shows why the status is missing.
        if (ps.Started && ps.Out.Length > 0) DefenderLogic.ApplyPsOutput(s, ps.Out);
        else (s.Mp ??= new DefenderMpStatus()).Error = ps.Err.Length > 0 ? ps.Err.Trim() : "PowerShell";

        // Only a successful reading ends a pending restart followup.
        if (s.Mp != null && DefenderLogic.IsSuccess(s.Mp)) FollowupPending = false;
        return s;
    });

    /// <summary>Every value of <c>baseKey\sub</c> and its subkeys, with the path relative to baseKey.</summary>
    static void Walk(RegistryKey hk, string baseKey, string sub, Action<string, string, object?> each)
    {
        using var k = hk.OpenSubKey(baseKey + "\\" + sub);
        if (k == null) return;
        foreach (var n in k.GetValueNames()) each(sub, n, k.GetValue(n));
        // Recurses into every subkey, and the relative path grows by one level each time.
        foreach (var c in k.GetSubKeyNames()) Walk(hk, baseKey, sub + "\\" + c, each);
    }

    /// <summary>Prints the KEY=VALUE lines DefenderLogic.ApplyPsOutput reads.</summary>
    const string PsQuery =
        "$ErrorActionPreference='SilentlyContinue';" +
        "try{$m=Get-MpComputerStatus -ErrorAction Stop;'AM='+$m.AMServiceEnabled;'RTP='+$m.RealTimeProtectionEnabled;'TAMPER='+$m.IsTamperProtected;'AV='+$m.AntivirusEnabled;'MODE='+$m.AMRunningMode}catch{'MPERR='+$_.Exception.Message};" +
        "try{$p=Get-MpPreference -ErrorAction Stop;'DRM='+$p.DisableRealtimeMonitoring;foreach($x in $p.ExclusionPath){'EXP='+$x};foreach($x in $p.ExclusionProcess){'EXPR='+$x}}catch{};" +
        "'SECUI='+[bool](Get-AppxPackage -AllUsers Microsoft.SecHealthUI);" +
        "'DOMAIN='+(Get-CimInstance Win32_ComputerSystem).PartOfDomain;" +
        "foreach($a in Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct){'AVP='+$a.productState+'|'+$a.displayName+'|'+$a.pathToSignedProductExe}";

    /// <summary>
    /// -EncodedCommand takes base64 of UTF-16LE text, so the script's quotes and semicolons need no
    /// escaping on the command line.
    /// </summary>
    static ProcResult RunPs(string script, int ms)
        => new RealProcRunner().Run("powershell.exe", new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
            "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) }, ms);

    static ProcResult Run(string file, int ms, params string[] args) => new RealProcRunner().Run(file, args, ms);

    // ── Apply ───────────────────────────────────────────────────────────────

    /// <summary>Runs the plan's steps in order and returns the log. Each step's failure is logged and
    /// the next step still runs. Admin only.</summary>
    public static async Task<string> ApplyPlanAsync(DefenderLogic.Plan plan, IProgress<string>? progress)
    {
        var sb = new StringBuilder();
        void Log(bool ok, string vi, string en)
        {
            var line = (ok ? "✓ " : "✗ ") + L(vi, en);
            sb.AppendLine(line);
            progress?.Report(line);
        }
        // A blocked or already-on plan changes nothing and only returns its reason.
        if (plan == null || plan.Blocked || plan.AlreadyOn)
            return plan == null ? "" : L(plan.Reason.Vi, plan.Reason.En);

        // The registry is read again right before the ops are built, so the ops and the backup
        // match the current values, not the ones the plan was built from.
        var snap = await ReadAsync();
        var ops = DefenderLogic.BuildRegOps(snap, plan.Steps);
        foreach (var step in plan.Steps)
        {
            try
            {
                switch (step)
                {
                    case DefenderLogic.StepKind.Backup:
                        // The backup records values as they are at this moment. It holds the old
                        // values only when Backup comes before the removal steps in plan.Steps.
                        var file = await Task.Run(() => WriteBackup(ops));
                        Log(true, "Đã sao lưu giá trị cũ: " + file, "Old values backed up: " + file);
                        break;
                    case DefenderLogic.StepKind.RemovePolicies:
                    case DefenderLogic.StepKind.RemoveIfeo:
                    case DefenderLogic.StepKind.RemoveToolExclusions:
                    case DefenderLogic.StepKind.ResetServices:
                        // RemovePolicies covers both "policy:" and "local:" ops; the default arm
                        // is ResetServices.
                        var prefix = step switch
                        {
                            DefenderLogic.StepKind.RemovePolicies => new[] { "policy:", "local:" },
                            DefenderLogic.StepKind.RemoveIfeo => new[] { "ifeo:" },
                            DefenderLogic.StepKind.RemoveToolExclusions => new[] { "excl:" },
                            _ => new[] { "svc:" },
                        };
                        // Ops are picked by the prefix of Why, so each op runs under at most one
                        // step.
                        foreach (var op in ops.Where(o => prefix.Any(p => o.Why.StartsWith(p, StringComparison.Ordinal))))
                        {
                            bool ok = await Task.Run(() => ApplyOp(op));
                            Log(ok, op.Why + (ok ? "" : " — chưa đổi được"), op.Why + (ok ? "" : " — could not change"));
                        }
                        if (step == DefenderLogic.StepKind.RemoveToolExclusions)
                        {
                            var (paths, procs) = DefenderLogic.PreferenceExclusionsToRemove(snap);
                            // Preference exclusions are removed in one Remove-MpPreference call,
                            // with each path and process quoted by PsQuote.
                            if (paths.Count + procs.Count > 0)
                            {
                                var cmd = "Remove-MpPreference" + (paths.Count > 0 ? " -ExclusionPath " + string.Join(",", paths.Select(DefenderLogic.PsQuote)) : "")
                                        + (procs.Count > 0 ? " -ExclusionProcess " + string.Join(",", procs.Select(DefenderLogic.PsQuote)) : "");
                                var r = await Task.Run(() => RunPs(cmd, 60_000));
                                Log(r.Ok, "Gỡ loại trừ trỏ tới công cụ tắt Defender", "Removed exclusions pointing at Defender-disabling tools");
                            }
                        }
                        break;
                    case DefenderLogic.StepKind.StartServices:
                        foreach (var svc in new[] { "WinDefend", "WdNisSvc", "SecurityHealthService", "wscsvc" })
                        {
                            var r = await Task.Run(() => Run("sc.exe", 60_000, "start", svc));
                            // 1056 = already running.
                            Log(r.Started && (r.ExitCode == 0 || r.ExitCode == 1056), "Khởi động dịch vụ " + svc, "Start service " + svc);
                        }
                        break;
                    case DefenderLogic.StepKind.RepairImage:
                        progress?.Report(L("DISM /RestoreHealth (có thể mất 10–30 phút)…", "DISM /RestoreHealth (may take 10–30 minutes)…"));
                        // DISM repairs the component store first, and sfc then restores system
                        // files from it. Each may run for up to an hour.
                        var dism = await Task.Run(() => Run("dism.exe", 3_600_000, "/Online", "/Cleanup-Image", "/RestoreHealth"));
                        Log(dism.Ok, "DISM /RestoreHealth", "DISM /RestoreHealth");
                        var sfc = await Task.Run(() => Run("sfc.exe", 3_600_000, "/scannow"));
                        Log(sfc.Ok, "sfc /scannow", "sfc /scannow");
                        break;
                    case DefenderLogic.StepKind.ReRegisterSecurityApp:
                        var reg = await Task.Run(() => RunPs("Get-AppxPackage -AllUsers Microsoft.SecHealthUI | ForEach-Object { Add-AppxPackage -DisableDevelopmentMode -Register (Join-Path $_.InstallLocation 'AppXManifest.xml') }", 180_000));
                        Log(reg.Ok, "Đăng ký lại ứng dụng Bảo mật Windows", "Re-registered the Windows Security app");
                        break;
                    case DefenderLogic.StepKind.UpdatePlatform:
                        var upd = await Task.Run(() => RunPs("Update-MpSignature -UpdateSource MicrosoftUpdateServer", 600_000));
                        Log(upd.Ok, "Cập nhật Defender", "Defender update");
                        break;
                    case DefenderLogic.StepKind.EnableRealtime:
                        var rt = await Task.Run(() => RunPs("Set-MpPreference -DisableRealtimeMonitoring $false", 60_000));
                        Log(rt.Ok, "Bật bảo vệ thời gian thực", "Real-time protection on");
                        break;
                    case DefenderLogic.StepKind.NeedReboot:
                        // The flag makes the next app start open the Defender tool; ReadAsync
                        // clears it once Defender reads back as running.
                        FollowupPending = true;
                        Log(true, "Cần khởi động lại máy; EVVOVO sẽ mở lại công cụ Defender sau khi khởi động.", "Restart the PC; EVVOVO opens the Defender tool again after the restart.");
                        break;
                    case DefenderLogic.StepKind.TamperGuide:
                        Log(true, "Bật lại Tamper Protection trong Bảo mật Windows → Bảo vệ khỏi virus & mối đe dọa → Quản lý cài đặt (chỉ bạn bật được).",
                            "Turn Tamper Protection back on in Windows Security → Virus & threat protection → Manage settings (only you can turn it on).");
                        break;
                }
            }
            catch (Exception ex)
            {
                // A step that throws is logged with its kind, and the loop goes on to the next
                // step.
                Log(false, step + ": " + Diag.UserReason(ex), step + ": " + Diag.UserReason(ex));
            }
        }
        return sb.ToString();
    }

    /// <summary>Applies one registry change and reads it back.</summary>
    static bool ApplyOp(DefenderLogic.RegOp op)
    {
        try
        {
            using var hk = Hklm();
            if (op.Delete)
            {
                using var k = hk.OpenSubKey(op.Key, true);
                k?.DeleteValue(op.Value, false);
            }
            else
            {
                using var k = hk.CreateSubKey(op.Key, true);
                k.SetValue(op.Value, op.Dword, RegistryValueKind.DWord);
            }
        }
        catch (Exception ex) { Diag.Silent("Defender.Op " + op.Why, ex); }
        // Success is judged by reading the value back, not by whether the write threw, so a write
        // that was refused or undone shows as not changed.
        return op.IsSatisfied(ReadValue(op.Key, op.Value));
    }

    static long? ReadValue(string key, string value)
    {
        try
        {
            using var hk = Hklm();
            using var k = hk.OpenSubKey(key);
            var v = k?.GetValue(value);
            // null means the value is absent; long.MinValue means it is present but not numeric,
            // or could not be read.
            return v is int or long ? Convert.ToInt64(v) : v == null ? null : long.MinValue;
        }
        catch (Exception) { return long.MinValue; }
    }

    /// <summary>Writes a .cmd that puts back every value the ops will change; returns its path.</summary>
    static string WriteBackup(List<DefenderLogic.RegOp> ops)
    {
        var dir = Path.Combine(AppPaths.Common, "Defender");
        Directory.CreateDirectory(dir);
        // The file name carries the local time to the second, so each run writes its own file.
        var path = Path.Combine(dir, "undo-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".cmd");
        var sb = new StringBuilder("@echo off\r\nrem EVVOVO Defender fix: puts back the values as they were before the fix\r\n");
        using var hk = Hklm();
        foreach (var op in ops)
        {
            using var k = hk.OpenSubKey(op.Key);
            var v = k?.GetValue(op.Value);
            // A value that does not exist yet is undone by deleting it.
            var kind = v == null ? RegistryValueKind.Unknown : k!.GetValueKind(op.Value);
            sb.Append(v == null
                ? $"reg.exe delete \"HKLM\\{op.Key}\" /v \"{op.Value}\" /f /reg:64\r\n"
                : kind is RegistryValueKind.DWord or RegistryValueKind.QWord
                    ? $"reg.exe add \"HKLM\\{op.Key}\" /v \"{DefenderLogic.RegOp.QuoteTail(op.Value)}\" /t REG_{(kind == RegistryValueKind.DWord ? "DWORD" : "QWORD")} /d {v} /f /reg:64\r\n"
                    : $"reg.exe add \"HKLM\\{op.Key}\" /v \"{op.Value}\" /t REG_SZ /d \"{v}\" /f /reg:64\r\n");
        }
        File.WriteAllText(path, sb.ToString());
        return path;
    }
}
