using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Services.NewPc;

/// <summary>Builds the live plan view (grouped rows, counts, clock) from the task list. Pure logic.</summary>
public static class NewPcPlanGroups
{
    public static NewPcPlanGroup GroupOf(NewPcTask t) => t.Stage switch
    {
        NewPcStage.BitLocker or NewPcStage.WindowsUpdate => NewPcPlanGroup.DiskUpdate,
        NewPcStage.Runtime => NewPcPlanGroup.Libraries,
        NewPcStage.App or NewPcStage.Office or NewPcStage.Winget or NewPcStage.Installer => NewPcPlanGroup.Apps,
        _ => NewPcPlanGroup.Windows,
    };

    /// <summary>
    /// One row per selected, non-group task (first per id), in NewPcOrder.Auto order, so the rows pair
    /// by position with the run schedule. A task in <paramref name="cancelled"/> left Skipped or Pending
    /// reads as stopped; one in <paramref name="doneBefore"/> reads as already present.
    /// </summary>
    public static NewPcPlanView FromTasks(IEnumerable<NewPcTask> tasks, bool running, bool sessionEnded, TimeSpan elapsed,
        ISet<string>? doneBefore = null, ISet<string>? cancelled = null)
    {
        var sched = NewPcOrder.Auto((tasks ?? []).Where(t => t != null && t.Selected && !t.IsGroup)
            .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()));
        var items = sched.Select(t => Item(t, running, doneBefore, cancelled)).ToList();
        var cur = sched.FirstOrDefault(t => t.State == NewPcState.Running);
        int total = items.Count(i => i.Status != NewPcPlanStatus.Present);
        int finished = items.Count(i => i.Finished);
        return new NewPcPlanView(items)
        {
            Running = running,
            SessionEnded = sessionEnded,
            Stopped = items.Any(i => i.Stopped),
            InstallDone = finished,
            InstallTotal = total,
            Step = cur != null ? sched.IndexOf(cur) + 1 : finished,
            StepTotal = sched.Count,
            CurrentVi = cur?.Vi ?? "",
            CurrentEn = cur?.En ?? "",
            Elapsed = elapsed,
            Remaining = running ? WizardLogic.Eta(elapsed, finished, total) : null,
        };
    }

    private static NewPcPlanItem Item(NewPcTask t, bool running, ISet<string>? doneBefore, ISet<string>? cancelled)
    {
        bool apply = !NewPcWording.IsInstallTask(t);
        bool stopped = cancelled?.Contains(t.Id) == true && t.State is NewPcState.Skipped or NewPcState.Pending;
        NewPcPlanStatus status = doneBefore?.Contains(t.Id) == true && NewPcPlan.IsOnMachine(t.State)
            ? NewPcPlanStatus.Present
            : t.State switch
            {
                NewPcState.Pending or NewPcState.UpdateAvailable => running ? NewPcPlanStatus.Waiting : NewPcPlanStatus.NotInstalled,
                NewPcState.Running or NewPcState.Waiting => NewPcPlanStatus.Installing,
                NewPcState.Success or NewPcState.NeedsReboot => NewPcPlanStatus.Done,
                NewPcState.Present => NewPcPlanStatus.Present,
                NewPcState.Failed => NewPcPlanStatus.Failed,
                NewPcState.NeedsAction => NewPcPlanStatus.NeedsAction,
                _ => NewPcPlanStatus.Skipped,
            };
        var (sVi, sEn) = apply ? ("Thiết lập Windows", "Windows setting")
            : t.Stage == NewPcStage.Office ? ("Office Deployment Tool", "Office Deployment Tool")
            : ("Cài phần mềm", "Install Software");
        return new NewPcPlanItem(GroupOf(t), t.Vi, t.En, sVi, sEn, status, t.ReasonVi, t.ReasonEn,
            Apply: apply, Stopped: stopped);
    }

    /// <summary>Counts for the end-of-run summary. A row with a failed download counts there, not as an install failure.</summary>
    public static NewPcPlanTotals Totals(IReadOnlyList<NewPcPlanItem> items)
    {
        var list = (items ?? []).Where(i => i != null).ToList();
        return new NewPcPlanTotals(
            Installed: list.Count(i => !i.Apply && !i.Stopped && i.Status == NewPcPlanStatus.Done),
            Applied: list.Count(i => i.Apply && !i.Stopped && i.Status == NewPcPlanStatus.Done),
            Present: list.Count(i => i.Status == NewPcPlanStatus.Present),
            InstallFailed: list.Count(i => !i.Stopped && i.Status == NewPcPlanStatus.Failed && !i.FailedDownload),
            DownloadFailed: list.Count(i => !i.Stopped && i.Status == NewPcPlanStatus.Failed && i.FailedDownload),
            Stopped: list.Count(i => i.Stopped));
    }

    /// <summary>Heading of the progress card.</summary>
    public static (string Vi, string En) HeadText(NewPcPlanView v)
    {
        if (v.Running) return v.StepTotal > 0
            ? ($"Đang thiết lập ({v.Step}/{v.StepTotal})", $"Setting up ({v.Step}/{v.StepTotal})")
            : ("Đang thiết lập", "Setting up");
        if (!v.SessionEnded) return ("Kế hoạch thiết lập", "Setup plan");
        if (v.Stopped) return ("Đã dừng", "Stopped");
        return v.Items.Any(i => i.Status == NewPcPlanStatus.Failed)
            ? ("Đã xong, có mục lỗi", "Finished, some items failed")
            : ("Đã xong", "Finished");
    }

    /// <summary>"m:ss", or "h:mm:ss" from one hour; a negative span reads as zero.</summary>
    public static string Clock(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    }
}
