namespace SysInfoWpf.Services.AutoUpdate;
using SysInfoWpf.Services.SoftwareCenter.Install;

/// Quyết định nền tảng của một phiên tự cập nhật — hàm thuần, không đụng OS.
public static class AutoUpdateSession
{
    public const int MinBatteryPercent = 30;
    public const int RestoreMinApps = 3;
    public static readonly TimeSpan RestoreRecent = TimeSpan.FromHours(24);

    private static (string vi, string en) Bi(string vi, string en) => (vi, en);

    /// Có phiên cài phần mềm do người dùng chạy (không phải tự cập) đang sống hay không.
    public static bool ManualSessionRunning(InstallJobStore store, Func<int, bool> pidAlive, DateTime nowUtc, int myPid)
        => store?.Jobs?.Any(j => j.Source != "auto"
                                && (InstallJobStore.IsRunning(j.State) || j.State == JobState.Pending)
                                && j.Pid > 0 && j.Pid != myPid && pidAlive(j.Pid)
                                && nowUtc - j.HeartbeatUtc <= InstallJobStore.HeartbeatStale) == true;

    /// Có job tự cập của đúng mục tiêu này đang chạy (một phiên khác) hay không.
    public static bool AutoJobRunning(InstallJobStore store, string wingetId, Func<int, bool> pidAlive, DateTime nowUtc, int myPid)
        => !string.IsNullOrEmpty(wingetId) && store?.Jobs?.Any(j =>
               j.Source == "auto" && InstallJobStore.IsRunning(j.State)
               && string.Equals(j.WingetId, wingetId, StringComparison.OrdinalIgnoreCase)
               && j.Pid > 0 && j.Pid != myPid && pidAlive(j.Pid)
               && nowUtc - j.HeartbeatUtc <= InstallJobStore.HeartbeatStale) == true;

    /// Điều kiện của cả máy (phiên cài thủ công, mạng, pin, chờ khởi động lại).
    public static GateResult Check(GateInput i)
    {
        // Checks run in this order and the first match wins. Every Defer reason outranks the
        // ScanOnly of a pending restart, and the message names only one reason.
        if (i.ManualSessionRunning)
            return Had(GateMode.Defer, Bi("Hoãn: đang có phiên cài phần mềm do bạn chạy trong EVVOVO.", "Postponed: you are installing software in EVVOVO right now."));
        if (i.Metered)
            return Had(GateMode.Defer, Bi("Hoãn: mạng đang dùng là mạng tính phí theo dung lượng.", "Postponed: the current network is metered."));
        // Below 30% this defers even when AllowOnBattery is set, so 29% on battery gives the
        // percent message. An unknown percent (null) skips this check and falls to the plain
        // on-battery rule.
        if (i.OnBattery && i.BatteryPercent is int b && b < MinBatteryPercent)
            return Had(GateMode.Defer, Bi($"Hoãn: pin còn {b}% (dưới {MinBatteryPercent}%).", $"Postponed: battery at {b}% (below {MinBatteryPercent}%)."));
        if (i.OnBattery && !i.AllowOnBattery)
            return Had(GateMode.Defer, Bi("Hoãn: máy đang chạy bằng pin, chưa cắm sạc.", "Postponed: the PC is on battery power."));
        if (i.PendingReboot)
            return Had(GateMode.ScanOnly, Bi("Windows đang chờ khởi động lại: chỉ kiểm tra bản mới, không cài.", "Windows is waiting for a restart: checked for updates only, nothing installed."));
        // Run carries empty vi and en texts.
        return Had(GateMode.Run, Bi("", ""));
    }

    /// Kết quả điểm khôi phục khi KHÔNG cần tạo; null nghĩa là phải tạo điểm mới.
    public static RestoreOutcome? Plan(RestorePointMode mode, int installCount, bool protectionOn)
    {
        // Order matters. Zero installs gives NotNeeded before any mode is looked at, while Never
        // and Ask report their skip even for one or two apps, ahead of the 3-app threshold.
        if (installCount <= 0) return RestoreOutcome.NotNeeded;
        if (mode == RestorePointMode.Never) return RestoreOutcome.SkippedByMode;
        if (mode == RestorePointMode.AskEachTime) return RestoreOutcome.SkippedAskMode;
        // For any other mode, 1–2 installs need no point. With 3 or more, the protection check
        // follows, and null means a new point must be created.
        if (installCount < RestoreMinApps) return RestoreOutcome.NotNeeded;
        if (!protectionOn) return RestoreOutcome.ProtectionOff;
        return null;
    }

    /// So danh sách điểm khôi phục trước/sau: có điểm mới, có điểm gần đây, hay thất bại.
    public static RestoreOutcome Verify(IReadOnlyCollection<RestorePointInfo> before, IReadOnlyCollection<RestorePointInfo> after, DateTime nowUtc)
    {
        // New points are detected by Sequence, not by time. With no earlier points, long.MinValue
        // makes any point in after count as Created.
        long maxBefore = before is { Count: > 0 } ? before.Max(p => p.Sequence) : long.MinValue;
        if (after != null && after.Any(p => p.Sequence > maxBefore))
            return RestoreOutcome.Created;
        // Fallback: a point from either list younger than 24 hours counts, but points dated more
        // than 5 minutes after nowUtc are ignored. At 12:00 a point from 12:04 counts and one from
        // 12:06 does not.
        bool recent = (after ?? Array.Empty<RestorePointInfo>())
            .Concat(before ?? Array.Empty<RestorePointInfo>())
            .Any(p => p.CreatedUtc <= nowUtc.AddMinutes(5) && nowUtc - p.CreatedUtc < RestoreRecent);
        return recent ? RestoreOutcome.ExistingRecent : RestoreOutcome.Failed;
    }

    public static (string vi, string en) RestoreText(RestoreOutcome o) => o switch
    {
        RestoreOutcome.Created => Bi("Đã tạo điểm khôi phục trước khi cập nhật (đã kiểm chứng).", "Created a restore point before updating (verified)."),
        RestoreOutcome.ExistingRecent => Bi("Không tạo điểm mới: Windows đã có điểm khôi phục trong 24 giờ qua (vẫn có lưới an toàn).", "No new restore point: Windows already has one from the last 24 hours (still a safety net)."),
        RestoreOutcome.Failed => Bi("Không tạo được điểm khôi phục.", "Could not create a restore point."),
        RestoreOutcome.ProtectionOff => Bi("Không tạo điểm khôi phục: System Protection của ổ hệ thống đang tắt.", "No restore point: System Protection is off for the system drive."),
        RestoreOutcome.SkippedAskMode => Bi("Không tạo điểm khôi phục: chế độ \"Hỏi mỗi lần\" không hỏi được khi chạy nền.", "No restore point: \"Ask each time\" cannot ask during a background run."),
        RestoreOutcome.SkippedByMode => Bi("Không tạo điểm khôi phục (đã tắt trong Cài đặt).", "No restore point (turned off in Settings)."),
        _ => Bi("", ""),
    };

    /// HRESULT khi tác vụ hoặc thư mục tác vụ không tồn tại (0x80070002, 0x80070003).
    public static bool IsTaskNotFound(int hresult)
        => hresult is unchecked((int)0x80070002) or unchecked((int)0x80070003);

    /// Còn đủ thời gian (sau khi trừ phần dự trữ) để bắt đầu thêm một mục hay không.
    public static bool CanStartItem(DateTime processStartUtc, DateTime nowUtc, TimeSpan budget, TimeSpan reserve)
        => nowUtc - processStartUtc + reserve < budget;

    /// <summary>
    /// Any outcome not listed, Failed included, reads as "Could not update".
    /// </summary>
    public static (string vi, string en) ItemText(ItemOutcome o) => o switch
    {
        ItemOutcome.Updated => Bi("Đã cập nhật", "Updated"),
        ItemOutcome.UpdatedNeedsReboot => Bi("Đã cập nhật · cần khởi động lại máy", "Updated · restart the PC"),
        ItemOutcome.Unverified => Bi("Đã chạy trình cài nhưng chưa thấy bản mới trên máy", "The installer ran, but the new version is not on this PC yet"),
        ItemOutcome.PendingApproval => Bi("Chờ bạn duyệt", "Waiting for your approval"),
        ItemOutcome.SkippedRunning => Bi("Đang mở — bỏ qua", "Open — skipped"),
        ItemOutcome.SkippedScanOnly => Bi("Có bản mới — chờ khởi động lại máy rồi cập nhật", "Update available — restart the PC first"),
        ItemOutcome.SkippedInteractive => Bi("Có bản mới — trình cài cần bạn thao tác, cập nhật trong EVVOVO", "Update available — the installer needs you, update in EVVOVO"),
        ItemOutcome.NotRun => Bi("Có bản mới — chưa chạy ở phiên này, để phiên sau", "Update available — not run this time, left for the next run"),
        ItemOutcome.SkippedBusy => Bi("Đang có trình cài khác chạy — để phiên sau", "Another installer is running — left for the next run"),
        _ => Bi("Chưa cập nhật được", "Could not update"),
    };

    /// Thông báo cuối phiên: (tiêu đề vi, nội dung vi, tiêu đề en, nội dung en); null = không báo.
    public static (string titleVi, string bodyVi, string titleEn, string bodyEn)? Toast(SessionSummary s)
    {
        // A deferred session sends no notice at all.
        if (s == null || s.Gate == GateMode.Defer)
            return null;

        // Updates needing a restart count as updated. reboot counts them again only to add the
        // restart hint.
        int updated = s.Count(ItemOutcome.Updated) + s.Count(ItemOutcome.UpdatedNeedsReboot);
        int reboot = s.Count(ItemOutcome.UpdatedNeedsReboot);
        int approval = s.Count(ItemOutcome.PendingApproval);
        // Unverified installs are reported together with outright failures.
        int failed = s.Count(ItemOutcome.Failed) + s.Count(ItemOutcome.Unverified);
        int waiting = s.Count(ItemOutcome.SkippedScanOnly) + s.Count(ItemOutcome.SkippedInteractive)
                    + s.Count(ItemOutcome.NotRun) + s.Count(ItemOutcome.SkippedBusy);

        var viParts = new List<string>();
        var enParts = new List<string>();
        void Add((string vi, string en) t) { viParts.Add(t.vi); enParts.Add(t.en); }

        // Con số đã lên tiêu đề thì không lặp lại ở nội dung.
        (string vi, string en) title;
        // Title priority is updated, then approval, then failed, then waiting. The count used in
        // the title is zeroed so the body does not repeat it; updated is never zeroed because the
        // body has no updated part. For example, 2 updated and 1 failed gives the title "updated 2
        // apps" and the body "1 apps could not be updated · Open EVVOVO …". With nothing to
        // report, the method returns null.
        if (updated > 0)
            title = Bi($"EVVOVO đã cập nhật {updated} phần mềm", $"EVVOVO updated {updated} apps");
        else if (approval > 0)
        {
            title = Bi($"Có {approval} bản cập nhật cần bạn duyệt", $"{approval} updates need your approval");
            approval = 0;
        }
        else if (failed > 0)
        {
            title = Bi($"EVVOVO chưa cập nhật được {failed} phần mềm", $"EVVOVO could not update {failed} apps");
            failed = 0;
        }
        else if (waiting > 0)
        {
            title = Bi($"Có {waiting} bản cập nhật chờ bạn", $"{waiting} updates are waiting for you");
            waiting = 0;
        }
        else
            return null;

        if (approval > 0) Add(Bi($"{approval} bản cập nhật cần bạn duyệt", $"{approval} updates need your approval"));
        if (failed > 0) Add(Bi($"{failed} phần mềm chưa cập nhật được", $"{failed} apps could not be updated"));
        if (waiting > 0) Add(Bi($"{waiting} bản cập nhật chờ bạn", $"{waiting} updates are waiting for you"));
        // The restart hint appears only in the body, whichever title was chosen.
        if (reboot > 0) Add(Bi("cần khởi động lại máy", "restart the PC"));
        // This pointer is always added last, so the body is never empty.
        Add(Bi("Mở EVVOVO › Cài phần mềm để xem.", "Open EVVOVO › Install Software for details."));

        return (title.vi, string.Join(" · ", viParts), title.en, string.Join(" · ", enParts));
    }

    internal static GateResult Had(GateMode m, (string vi, string en) t)
        => new() { Mode = m, Vi = t.vi, En = t.en };
}
