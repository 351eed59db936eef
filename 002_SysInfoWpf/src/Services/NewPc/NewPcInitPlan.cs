using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// Công việc cho máy mới, dự kiến xuất hiện trên màn hình bắt đầu.
/// </summary>
public sealed record NewPcPlanItem(
    NewPcPlanGroup Group,
    string NameVi,
    string NameEn,
    string SourceVi,
    string SourceEn,
    NewPcPlanStatus Status,
    string ReasonVi = "",
    string ReasonEn = "",
    bool FailedDownload = false,
    bool Apply = false,
    bool Stopped = false)
{
    /// <summary>Đang ở một trong hai trạng thái bận.</summary>
    public bool Active
        => Status is NewPcPlanStatus.Downloading or NewPcPlanStatus.Installing;

    /// <summary>Đã kết thúc thật, không phải do bị dừng.</summary>
    public bool Finished
        => !Stopped && Status is NewPcPlanStatus.Done or NewPcPlanStatus.Failed or NewPcPlanStatus.Skipped;
}

/// <summary>
/// Dữ liệu hiển thị của phần công việc cho máy mới.
/// </summary>
public sealed record NewPcPlanView(IReadOnlyList<NewPcPlanItem> Items)
{
    public bool Running { get; init; }

    public bool SessionEnded { get; init; }

    public bool Stopped { get; init; }

    public int DownloadDone { get; init; }
    public int DownloadTotal { get; init; }
    public int DownloadFailed { get; init; }

    public int InstallDone { get; init; }
    public int InstallTotal { get; init; }

    public int Step { get; init; }

    public int StepTotal { get; init; }

    public string CurrentVi { get; init; } = "";
    public string CurrentEn { get; init; } = "";

    public TimeSpan Elapsed { get; init; }

    public TimeSpan? Remaining { get; init; }

    /// <summary>Hiển thị thanh tiến độ khi đang chạy hoặc vừa kết thúc.</summary>
    public bool ShowProgress => Running || SessionEnded;

    /// <summary>Phần đã xong, 0 đến 1, tính trên những mục không có sẵn.</summary>
    public double Fraction
    {
        get
        {
            // Items already Present are left out of the denominator, so they neither raise nor
            // lower progress. A Done item counts as finished even when it was Present before.
            int total = Items.Count(i => i.Status != NewPcPlanStatus.Present);
            // Only Finished items count, and stopped ones never do. For example, 5 items with 1
            // Present and 3 finished gives 3 / 4 = 0.75. With no non-present items the result is
            // 0, which also avoids dividing by zero.
            return total <= 0 ? 0 : Math.Clamp(Items.Count(i => i.Finished) / (double)total, 0, 1);
        }
    }
}

/// <summary>
/// Một nhóm mục của kế hoạch cho máy mới cùng số đếm theo trạng thái.
/// </summary>
public sealed record NewPcPlanGroupInfo(NewPcPlanGroup Group, IReadOnlyList<NewPcPlanItem> Items)
{
    /// <summary>
    /// Downloading and Installing items count as still to do, together with NotInstalled and
    /// NeedsAction.
    /// </summary>
    public int Todo => Items.Count(i => i.Status is NewPcPlanStatus.NotInstalled or NewPcPlanStatus.NeedsAction || i.Active);
    public int Present => Items.Count(i => i.Status == NewPcPlanStatus.Present);
    public int Done => Items.Count(i => i.Status == NewPcPlanStatus.Done);
    public int Failed => Items.Count(i => i.Status == NewPcPlanStatus.Failed);
    public int Skipped => Items.Count(i => i.Status == NewPcPlanStatus.Skipped);
    public bool HasActive => Items.Any(i => i.Active);

    /// <summary>Mở sẵn khi có mục thất bại hoặc đang có mục chạy.</summary>
    public bool AutoOpen => Failed > 0 || HasActive;
}
