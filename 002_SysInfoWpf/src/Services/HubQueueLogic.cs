using System;
using System.Collections.Generic;
using System.Linq;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services;

/// <summary>
/// Rules for the install queue — whether the installer may start,
/// when a row is a reinstall, and how a finished job that awaits post-install
/// re-verification is moved to Done.
/// </summary>
internal static class HubQueueLogic
{
    /// <summary>Combine the per-item stop flag with the window-wide shutdown flag. True
    /// means "do not call SetBusy(Installing), do not start the installer".</summary>
    public static bool ShouldNotStartInstaller(bool itemStopRequested, bool windowClosing)
        => itemStopRequested || windowClosing;

    /// <summary>True when the row is already present and no upgrade is available.</summary>
    public static bool IsReinstall(bool isInstalled, bool hasUpdate) => isInstalled && !hasUpdate;

    /// <summary>Find the most recent install/update job for this row that is still awaiting
    /// its post-install re-verification. Matches by winget id, or by slug when there is no
    /// winget id.</summary>
    public static InstallJob LatestUnverified(
        System.Collections.Generic.IEnumerable<InstallJob> jobs, string wingetId, string slug)
    {
        if (jobs == null) return null;
        // A winget id, when given, is the only key. A job is then never matched by slug, even when
        // the slugs are equal. With neither id nor slug, nothing matches and the result is null.
        bool Match(InstallJob j) =>
               (!string.IsNullOrEmpty(wingetId) && string.Equals(j.WingetId, wingetId, StringComparison.OrdinalIgnoreCase))
            || (string.IsNullOrEmpty(wingetId) && !string.IsNullOrEmpty(slug)
                && string.Equals(j.Slug, slug, StringComparison.OrdinalIgnoreCase));
        // Uninstall jobs never qualify. Among matches, the latest UpdatedUtc wins.
        return jobs
            .Where(j => j != null && j.State == JobState.Unverified && j.Action != "uninstall" && Match(j))
            .OrderByDescending(j => j.UpdatedUtc)
            .FirstOrDefault();
    }

    /// <summary>Promote an Unverified job to Done after the detect state says the target is
    /// actually installed.</summary>
    public static void MarkReverified(InstallJob j)
    {
        if (j == null) return;
        // The current state is not checked here. Callers must pass only a job that is actually
        // Unverified, such as the one LatestUnverified returned.
        j.State = JobState.Done;
        j.MessageVi = "Đã cài xong · đã xác minh lại trên máy";
        j.MessageEn = "Installed · verified on this PC";
    }
}
