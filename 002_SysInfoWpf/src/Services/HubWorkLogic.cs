using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services;

/// <summary>Rules the install hub's work loop applies to finished items.</summary>
public static class HubWorkLogic
{
    /// <summary>Exit codes meaning "the machine already has this": MSI 1638 (another version
    /// installed), winget no applicable upgrade, another version installed, newer version installed.</summary>
    public static bool AlreadyPresentExit(int? code) => code is 1638
        or WingetLogic.ErrUpdateNotApplicable
        or unchecked((int)0x8A15010D)
        or unchecked((int)0x8A15010E);

    /// <summary>Flow key of an app: its id, else its package slug, else its name (the New-PC flow
    /// keys its rows by the same id).</summary>
    public static string FlowKey(string? id, string? slug, string? name) =>
        !string.IsNullOrEmpty(id) ? id : !string.IsNullOrEmpty(slug) ? slug : name ?? "";

    /// <summary>Status chip filter: "" all, "new" not installed, "inst" installed, "upd" has an update.</summary>
    public static bool MatchStatus(string? status, bool installed, bool hasUpdate) => status switch
    {
        "new" => !installed,
        "inst" => installed,
        "upd" => hasUpdate,
        _ => true,
    };

    /// <summary>Puts an item (back) into the running flow: added when new, set waiting again when it
    /// had finished or been dropped.</summary>
    public static void Requeue(DownloadFirstPlan flow, string key, string name, FlowKind kind)
    {
        if (flow is null) return;
        var it = flow.Find(key);
        if (it is null) flow.Add(key, name, kind);
        else if (it.Status is not (FlowStatus.Waiting or FlowStatus.Downloading or FlowStatus.Downloaded or FlowStatus.Installing))
            flow.Set(it, FlowStatus.Waiting);
    }

    /// <summary>Flow row status of a finished item.</summary>
    public static FlowStatus FinalFlowStatus(bool done, bool failed, bool ok, int? exitCode)
    {
        if (failed) return HubListLogic.IsCancelExit(exitCode) ? FlowStatus.Cancelled : FlowStatus.InstallFailed;
        if (done) return ok ? FlowStatus.Installed : FlowStatus.Done;
        return FlowStatus.Cancelled;
    }

    /// <summary>Job-history state of a finished item.</summary>
    public static JobState FinalJobState(bool done, bool failed, bool ok, int? exitCode)
    {
        if (failed) return HubListLogic.IsCancelExit(exitCode) ? JobState.Cancelled : JobState.Failed;
        if (done) return ok ? JobState.Installed : JobState.Unverified;
        return JobState.Cancelled;
    }

    /// <summary>After a failed direct install, try the catalog's next version through winget/Store:
    /// not when stopped, cancelled, or declined at the UAC prompt.</summary>
    public static bool TryNextVersion(bool failed, bool stopped, bool hasNext, SoftwareInstallError? error, int? exitCode) =>
        failed && !stopped && hasNext
        && error is not (SoftwareInstallError.UserCancelled or SoftwareInstallError.UacDeclined)
        && !HubListLogic.IsCancelExit(exitCode);

    /// <summary>Note appended when the next version went in instead (vi, en).</summary>
    public static (string Vi, string En) NextVersionNote(bool store) => store
        ? ("đã cài bản kế tiếp từ Microsoft Store", "installed the next version from the Microsoft Store")
        : ("đã cài bản kế tiếp qua winget", "installed the next version through winget");

    /// <summary>A quiet msiexec removal of a machine-wide product without admin rights can't run
    /// silently: it needs the interactive command.</summary>
    public static bool SilentMsiNeedsUi(bool msi, bool machine, bool elevated) => msi && machine && !elevated;

    /// <summary>Outcome of the leftover step of a removal.</summary>
    public static RemoveOutcome AfterLeftovers(int found, bool deleted, int stuck)
    {
        if (found <= 0) return RemoveOutcome.RemovedClean;
        if (!deleted) return RemoveOutcome.KeptLeftovers;
        return stuck > 0 ? RemoveOutcome.LeftoversStuck : RemoveOutcome.CleanedLeftovers;
    }

    /// <summary>The app itself is gone in every outcome; only leftovers that could not be deleted
    /// mark the result as not fully OK.</summary>
    public static bool RemoveOk(RemoveOutcome o) => o != RemoveOutcome.LeftoversStuck;

    /// <summary>What closing the hub does: close at once when idle, else as the user chose.</summary>
    public static CloseAction Close(bool busy, bool officeBusy, CloseChoice choice)
    {
        if (!busy && !officeBusy) return CloseAction.CloseNow;
        return choice switch
        {
            CloseChoice.RunInBackground => CloseAction.Hide,
            CloseChoice.StopAllAndClose => CloseAction.StopAndClose,
            _ => CloseAction.StayOpen,
        };
    }

    /// <summary>The page to show when background work that needs attention ends: apps, then
    /// uninstall, then new PC, then Office; null when nothing needs a look.</summary>
    public static string? AttentionPage(bool apps, bool uninstall, bool newPc, bool office) =>
        apps ? "apps" : uninstall ? "*uninstall" : newPc ? "*newpc" : office ? "office" : null;
}
