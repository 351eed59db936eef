/*
 * Backs the RAM deep test panel. On construction it loads the built-in presets, reports whether
 * the UEFI engine artifact is available, reads the installed RAM, picks an automatic profile and
 * lists the stored runs. The actions run preflight checks that decide whether a reboot is allowed,
 * stage USB files and record a Prepared run, save a quick-test result as a report, a run and an
 * HTML file, and import external reports. All persistence goes through one session store, which
 * the importer shares. After each write, RefreshHistory reloads History from that store, and
 * selecting a run fills Errors and the run's detail text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using SysInfoWpf.Models.RamDeepTest;
using SysInfoWpf.Services;
using SysInfoWpf.Services.RamDeepTest;
using static SysInfoWpf.Services.RamLabCore;

namespace SysInfoWpf.ViewModels;

/// <summary>ViewModel for the RAM Deep Test boot-USB panel.</summary>
public sealed class RamDeepTestViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Reads LanguageManager.IsEnglish at each call, so the language of a message is fixed when it
    /// is built, not when it is shown.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// Returns false and raises nothing when the default equality comparer finds the value
    /// unchanged; setters use the result to raise dependent properties only on a real change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnChanged(name);
        return true;
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the store exists when the importer is
    /// built on it; imported reports therefore land where ListRuns reads.
    /// </summary>
    private readonly RamDeepSessionStore _store = new();
    private readonly RamDeepReportImporter _importer;
    private string _smbiosInfo = "";
    private string _autoProfileText = "";
    private string _statusText = "Sẵn sàng.";
    private string _uefiEngineText = "Chưa có engine UEFI.";
    private string _rebootReason = "";
    /// <summary>
    /// Set only on the successful path of RefreshSmbiosAndAutoProfile, so a failed read still lets
    /// a later successful refresh pick the preset once.
    /// </summary>
    private bool _autoProfileApplied;
    private bool _canReboot;
    private RamDeepPreset? _selectedPreset;
    private RamDeepRun? _selectedRun;

    public ObservableCollection<RamDeepPreflightItem> PreflightItems { get; } = new();
    public ObservableCollection<RamDeepRun> History { get; } = new();
    public ObservableCollection<RamDeepErrorRecord> Errors { get; } = new();

    /// <summary>
    /// Selects the first preset before RefreshSystemInfo, so a profile with no matching preset
    /// still leaves a valid selection; the auto profile may then replace it.
    /// </summary>
    public RamDeepTestViewModel()
    {
        _importer = new RamDeepReportImporter(_store);
        Presets = new ObservableCollection<RamDeepPreset>(RamDeepPreset.BuiltIns());
        SelectedPreset = Presets.FirstOrDefault();
        RefreshSystemInfo();
        RefreshHistory();
    }

    public ObservableCollection<RamDeepPreset> Presets { get; }

    /// <summary>
    /// The description and the phase list derive from the selection, so their bindings are told to
    /// re-read only when the selection really changes.
    /// </summary>
    public RamDeepPreset? SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            if (Set(ref _selectedPreset, value))
            {
                OnChanged(nameof(SelectedPresetDescription));
                OnChanged(nameof(SelectedPresetPhases));
            }
        }
    }

    /// <summary>
    /// Yields an empty string with no selection; the sampling-note line is appended only when the
    /// preset has a non-empty note.
    /// </summary>
    public string SelectedPresetDescription => SelectedPreset is null
        ? ""
        : $"{SelectedPreset.DescriptionVi}\nĐiều kiện hoàn tất: {SelectedPreset.CompletionCriteria}" +
          (string.IsNullOrEmpty(SelectedPreset.SamplingNote) ? "" : $"\nGhi chú lấy mẫu: {SelectedPreset.SamplingNote}");

    /// <summary>
    /// Builds a new list on every read, so a raised change makes the bindings take a fresh copy;
    /// the result is empty when no preset is selected.
    /// </summary>
    public List<string> SelectedPresetPhases => SelectedPreset is null ? new() :
        SelectedPreset.Phases.Select(p => $"• {p.NameVi} — {p.FaultModel} ({p.SweepKind})").ToList();

    public string SmbiosInfo { get => _smbiosInfo; set => Set(ref _smbiosInfo, value); }
    public string AutoProfileText { get => _autoProfileText; set => Set(ref _autoProfileText, value); }
    public RamAutoProfile.Result? AutoProfile { get; private set; }
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }
    public string UefiEngineText { get => _uefiEngineText; set => Set(ref _uefiEngineText, value); }
    public bool CanReboot { get => _canReboot; set => Set(ref _canReboot, value); }
    public string RebootReason { get => _rebootReason; set => Set(ref _rebootReason, value); }

    /// <summary>
    /// On change, Errors is rebuilt from scratch with at most the first 200 errors of the new run;
    /// setting null just empties it.
    /// </summary>
    public RamDeepRun? SelectedRun
    {
        get => _selectedRun;
        set
        {
            if (Set(ref _selectedRun, value))
            {
                Errors.Clear();
                if (value is not null)
                    foreach (var e in value.Errors.Take(200)) Errors.Add(e);
                OnChanged(nameof(SelectedRunDetail));
            }
        }
    }

    /// <summary>
    /// Flags are appended only when they apply, for example a run with 3 dropped errors and the
    /// partial flag adds the dropped count and the not-finished marker after the error count.
    /// </summary>
    public string SelectedRunDetail => SelectedRun is { } r
        ? $"Phiên {r.SessionUuid} · Preset {r.Preset} · Trạng thái {r.State} · Kết quả {r.Result} · Lỗi: {r.ErrorCount}" +
          (r.DroppedErrorCount > 0 ? $" (bỏ {r.DroppedErrorCount} do giới hạn log)" : "") +
          (r.IsTruncated ? " · Bị cắt ngắn" : "") +
          (r.IsPartial ? " · Chưa hoàn tất" : "")
        : "Chưa chọn phiên nào. Lịch sử trống là bình thường nếu bạn chưa chạy test nào.";

    /// <summary>
    /// Builds the engine line first and then re-reads SMBIOS and the auto profile.
    /// </summary>
    public void RefreshSystemInfo()
    {
        var artifact = RamDeepArtifactService.Status();
        UefiEngineText = artifact.Available
            ? $"Engine UEFI: sẵn sàng ({artifact.Version})."
            : $"Engine UEFI: CHƯA CÓ — {artifact.Reason} Nút 'Khởi động lại để test' luôn bị khóa.";
        RefreshSmbiosAndAutoProfile();
    }

    /// <summary>
    /// Any exception while reading or profiling falls back to a profile chosen with no system info,
    /// and the preset selection is left as it was.
    /// </summary>
    public void RefreshSmbiosAndAutoProfile()
    {
        try
        {
            var sys = RamSmBiosWindows.ReadSystemInfo();
            SmbiosInfo = BuildSmbiosText(sys);
            // The profile depends on the SMBIOS data and the logical processor count.
            var profile = RamAutoProfile.Select(sys, Environment.ProcessorCount);
            AutoProfile = profile;
            AutoProfileText = $"{profile.Reason}\nKhối cấp phát: {FormatBytes(profile.ChunkSizeBytes)} · Luồng: {profile.ThreadCount} · Headroom: giữ lại max({FormatBytes(profile.HeadroomMinBytes)}, {profile.HeadroomFraction * 100:0}% RAM)." +
                              (profile.Notes.Count > 0 ? "\n" + string.Join("\n", profile.Notes) : "");
            // Chọn mức tự động đậm đúng 1 lần khi mở panel — không ghi đè lựa chọn tay của người dùng.
            if (!_autoProfileApplied)
            {
                _autoProfileApplied = true;
                // Matches the preset Id against the profile's LevelId; with no match the current
                // selection stays, but the one-time flag is already set.
                var match = Presets.FirstOrDefault(p => p.Id == profile.LevelId);
                if (match is not null) SelectedPreset = match;
            }
        }
        catch (Exception ex)
        {
            SmbiosInfo = $"{L("Không đọc được thông tin SMBIOS: ", "Could not read SMBIOS information: ")}{Diag.UserReason(ex)}";
            AutoProfile = RamAutoProfile.Select(null, Environment.ProcessorCount);
            AutoProfileText = AutoProfile.Reason;
        }
    }

    /// <summary>
    /// A null result or zero modules returns a single message line; otherwise there is one bullet
    /// per module, a totals line and, for DDR5, an on-die ECC note.
    /// </summary>
    private static string BuildSmbiosText(Services.RamSmBios.RamSystemInfo? sys)
    {
        if (sys is null) return "Không đọc được thông tin RAM (SMBIOS/WMI).";
        if (sys.Modules.Count == 0) return $"Không đọc được thông tin RAM: {(sys.Error.Length > 0 ? sys.Error : "không có module nào.")}";
        var sb = new System.Text.StringBuilder();
        foreach (var m in sys.Modules) sb.AppendLine($"• {m.Line()}");
        sb.AppendLine($"Tổng: {FormatBytes(sys.TotalBytes)} · Kênh: {sys.ChannelText()} · ECC: {(sys.EccKind.Length > 0 ? sys.EccKind : "không rõ")} · Nguồn: {sys.Source}.");
        if (sys.IsDdr5Family())
            sb.AppendLine("DDR5 có ECC trên chip (on-die ECC) — một số lỗi bit có thể bị che, test này vẫn phát hiện lỗi lớn hơn.");
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Rebuilds History from the store's listing and picks the first listed run only when nothing
    /// is selected yet, so an existing selection is kept.
    /// </summary>
    public void RefreshHistory()
    {
        History.Clear();
        foreach (var r in _store.ListRuns()) History.Add(r);
        if (History.Count > 0 && SelectedRun is null) SelectedRun = History[0];
    }

    /// <summary>
    /// Rejects any id that is not a GUID before touching the store.
    /// </summary>
    public void LoadSession(string sessionId)
    {
        if (!Guid.TryParse(sessionId, out _))
        {
            StatusText = $"Session ID không hợp lệ: {sessionId}";
            return;
        }
        var run = _store.LoadRun(sessionId);
        if (run is null) { StatusText = $"Không thấy phiên {sessionId} trong kho."; return; }
        RefreshHistory();
        // Prefers the instance held in History so the selection matches a list item, and falls
        // back to the run just loaded.
        SelectedRun = History.FirstOrDefault(r => r.SessionUuid == sessionId) ?? run;
        StatusText = $"Đã mở phiên {sessionId} (trạng thái {run.State}).";
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at TB, for example 1536 gives "1.5 KB" and 3221225472
    /// gives "3.0 GB"; zero or negative gives "Unknown", and F1 uses the current culture.
    /// </summary>
    private static string FormatBytes(long b)
    {
        if (b <= 0) return "Unknown";
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = b; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return $"{v:F1} {u[i]}";
    }

    // ---------- Actions ----------

    public void RunPreflight()
    {
        // Reboot readiness is judged from the same items shown in the list, and the status counts
        // only items with Pass status.
        var items = RamDeepPreflightService.RunAll();
        PreflightItems.Clear();
        foreach (var i in items) PreflightItems.Add(i);
        var (ok, reason) = RamDeepBootService.EvaluateRebootReadiness(items);
        CanReboot = ok;
        RebootReason = ok ? "Sẵn sàng khởi động lại để test." : $"Chưa sẵn sàng khởi động lại: {reason}";
        StatusText = $"Đã kiểm tra sẵn sàng: {items.Count(i => i.Status == RamDeepPreflightStatus.Pass)}/{items.Count} mục đạt.";
    }

    public void PrepareUsb()
    {
        // Falls back to the first preset when none is selected; First throws if Presets is empty.
        var preset = SelectedPreset ?? Presets.First();
        var manifest = new RamDeepManifest
        {
            SessionUuid = Guid.NewGuid().ToString(),
            EngineVersion = "RamLabCore/1.0",
            Preset = preset.Id,
            Seed = preset.Seed,
            PassBudget = preset.PassBudget,
            TimeBudgetMinutes = preset.TimeBudgetMinutes,
            WorkerPolicy = "single-worker mặc định; multi-worker cho pha sustained/handoff",
            CachePolicy = "Cached (mặc định)",
            StopPolicy = preset.StopMode.ToString(),
            ReportLocation = RamDeepSessionStore.DefaultRoot,
            BootTargetIdentity = "USB FAT32 (người dùng tự chọn thiết bị, EVVOVO không tự ghi/format USB)",
        };
        // Adds one algorithm reference per preset phase, in phase order.
        foreach (var p in preset.Phases)
            manifest.Algorithms.Add(new RamDeepAlgorithmRef { Id = p.AlgorithmId, Version = "1.0" });

        // The staged folder path is reported to the user; the run saved next shares the manifest's
        // new session id.
        var folder = RamDeepArtifactService.StageUsbFiles(manifest);
        _store.SaveRun(new RamDeepRun
        {
            SessionUuid = manifest.SessionUuid,
            State = RamDeepSessionState.Prepared,
            Preset = preset.Id,
            Seed = preset.Seed,
            CreatedUtc = DateTime.UtcNow,
            Notes = new() { "Đã chuẩn bị USB (chỉ stage manifest, chưa ghi thiết bị)." },
        });
        RefreshHistory();
        StatusText = $"Đã chuẩn bị file cho USB tại: {folder}. Engine UEFI chưa có nên chưa có BOOTX64.EFI — hãy copy thư mục này sang USB FAT32 khi có EFI thật. EVVOVO không tự format USB.";
    }

    /// <summary>
    /// Allowed only after RunPreflight has set CanReboot; a failure of the boot request is shown as
    /// status instead of propagating.
    /// </summary>
    public void RequestReboot()
    {
        if (!CanReboot)
        {
            StatusText = $"Không thể khởi động lại để test: {RebootReason}";
            return;
        }
        try
        {
            RamDeepBootService.RequestReboot();
        }
        catch (Exception ex)
        {
            StatusText = Diag.UserReason(ex);
        }
    }

    /// <summary>Lưu kết quả lượt Test nhanh (RamTurbo) vào kho phiên + báo cáo HTML cục bộ.</summary>
    public string? SaveTurboResult(RamTurboEngine.Result? res, string presetId, DateTime startedUtc)
    {
        // A null result saves nothing and returns an empty string, the same value returned when
        // the HTML write fails.
        if (res is null) return "";
        string sessionId = Guid.NewGuid().ToString();
        // Any state string other than the three known ones is recorded as Incomplete.
        var state = res.State switch
        {
            "Errors" => RamDeepResultState.ErrorsDetected,
            "NoErrors" => RamDeepResultState.NoErrorsDetected,
            "Cancelled" => RamDeepResultState.Cancelled,
            _ => RamDeepResultState.Incomplete
        };
        // Verified bytes count only once at least one cycle has completed; excluded bytes are
        // installed minus tested, clamped at zero, for example 16 GiB installed and 12 GiB tested
        // gives 4 GiB excluded.
        var coverage = new RamDeepCoverage
        {
            InstalledBytes = res.InstalledBytes,
            UsableBytes = res.AvailableBytes,
            AllocatedBytes = res.TestedBytes
        };
        coverage.VerifiedBytes = res.CompletedCycles > 0 ? res.TestedBytes : 0;
        coverage.ExcludedBytes = Math.Max(0, res.InstalledBytes - res.TestedBytes);
        coverage.SweepKind = RamDeepSweepKind.FullSweep.ToString();
        coverage.ExcludedReasons.Add("RAM Windows + ứng dụng đang dùng và phần chừa lại cho hệ thống không được test trong lượt này.");
        foreach (var t in RamTurboEngine.DefaultTests) coverage.PatternCoverage.Add(RamTurboEngine.TestName(t));

        // BitIndices lists the set bits of the XOR mask, for example Xor 0x5 gives [0, 2];
        // VirtualAddress is the byte offset in hex, so offset 4096 gives "VA+0x1000".
        var derrs = res.ErrorList.Select(e => new RamDeepErrorRecord
        {
            SessionId = sessionId,
            RunId = sessionId,
            UtcTimestamp = e.Utc,
            EngineVersion = "RamTurbo/2.1",
            Algorithm = RamTurboEngine.TestName(e.Test),
            AlgorithmVersion = "2.1",
            Phase = e.Phase,
            Pass = e.Cycle,
            Worker = e.Worker,
            ByteOffset = e.ByteOffset,
            VirtualAddress = "VA+0x" + e.ByteOffset.ToString("X"),
            Expected = e.Expected,
            Actual = e.Actual,
            XorMask = e.Xor,
            Popcount = e.BitsFlipped,
            WordWidthBits = 64,
            BitIndices = Enumerable.Range(0, 64).Where(b => ((e.Xor >> b) & 1UL) != 0).ToArray(),
            CachePolicy = res.NonTemporal ? "NonTemporal" : "Cached",
        }).ToList();

        // The report marks itself partial exactly when the mapped state is Incomplete.
        var report = new RamDeepReport
        {
            SessionUuid = sessionId,
            EngineVersion = "RamTurbo/2.1",
            Preset = presetId,
            Result = state,
            StartedUtc = startedUtc,
            FinishedUtc = DateTime.UtcNow,
            ElapsedSeconds = res.ElapsedSeconds,
            Coverage = coverage,
            Timeline = res.Timeline,
            Errors = derrs,
            DroppedErrorCount = res.DroppedErrors,
            IsPartial = state == RamDeepResultState.Incomplete,
        };
        report.Hardware["installed_bytes"] = res.InstalledBytes.ToString();
        report.Hardware["backend"] = res.Backend;
        report.Hardware["workers"] = res.Workers.ToString();
        report.Hardware["locked"] = res.Locked ? "yes" : "no";
        report.Hardware["large_pages"] = res.LargePages ? "yes" : "no";
        // Uses the invariant culture so the stored value always uses a dot, for example 12.34
        // gives "12.3".
        report.Hardware["throughput_gbs"] = res.AvgThroughputGBs.ToString("0.0",
            System.Globalization.CultureInfo.InvariantCulture);
        report.Hardware["cycles"] = res.CompletedCycles.ToString();
        report.Limitations.Add("Test trong Windows chỉ kiểm tra vùng RAM Windows cấp cho tiến trình — không phải toàn bộ RAM lắp máy, không biết địa chỉ vật lý.");
        report.Limitations.Add("Không phát hiện lỗi trong một phiên không chứng minh RAM hoàn toàn không lỗi.");
        report.Limitations.Add("Lỗi có thể do RAM, memory controller, XMP/EXPO/ép xung, nhiệt hoặc bo mạch — thử tắt XMP rồi thử từng thanh trước khi kết luận.");
        report.VerificationSteps.Add("Chạy lại với XMP/EXPO tắt (JEDEC).");
        report.VerificationSteps.Add("Thử từng thanh / từng khe.");
        // The report keeps every converted error, while the run saved next keeps at most 200 but
        // takes ErrorCount from the engine's total.
        _store.SaveReport(report);
        _store.SaveRun(new RamDeepRun
        {
            SessionUuid = sessionId,
            State = state == RamDeepResultState.ExecutionFailed ? RamDeepSessionState.Failed : RamDeepSessionState.Completed,
            Result = state,
            Preset = presetId,
            CreatedUtc = startedUtc,
            ErrorCount = res.Errors,
            DroppedErrorCount = res.DroppedErrors,
            Coverage = coverage,
            IsPartial = report.IsPartial,
            Notes = new List<string> { $"RamTurboEngine · {res.Workers} luồng · {res.CompletedCycles} chu kỳ · {res.Backend}" },
            Errors = derrs.Take(200).ToList(),
        });
        // The HTML goes into the store root, named by the session id; if writing fails the path
        // becomes empty, while the report and run stay saved.
        string htmlPath = Path.Combine(_store.Root, sessionId + ".html");
        try
        {
            RamLabReportWriter.WriteHtml(report, htmlPath);
        }
        catch (Exception)
        {
            htmlPath = "";
        }
        RefreshHistory();
        // Selects the new run if the reload lists it, otherwise the previous selection stays.
        SelectedRun = History.FirstOrDefault(r => r.SessionUuid == sessionId) ?? SelectedRun;
        StatusText = $"Đã lưu kết quả {presetId}: {state}.";
        return htmlPath;
    }

    /// <summary>
    /// A blank path is ignored; History is reloaded only when the import status is Imported or
    /// Duplicate, and every other outcome just shows its message.
    /// </summary>
    public void ImportReport(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var result = _importer.ImportFile(path);
        StatusText = result.Message;
        if (result.Status == RamDeepSessionStore.ImportStatus.Imported || result.Status == RamDeepSessionStore.ImportStatus.Duplicate)
            RefreshHistory();
    }
}
