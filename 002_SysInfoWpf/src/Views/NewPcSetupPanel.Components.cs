/*
 * Builds the new-PC setup's software and component task lists, turns the running session into a
 * plan view, and wraps up a finished run. BuildSoftware and BuildComponents create tasks and pass
 * each one through Add, which fills the shared Tasks list and the _sw software list. The component
 * builders read .NET Framework registry values and the hub's package info to set each row's
 * starting state, and the Visual C++ children are also kept in _vc. BuildPlanView merges the job
 * with the download flow's per-package status. Finish reports the result, prunes remembered
 * settings, saves or clears the resume checkpoint and starts a new Visual C++ detection.
 * ApplyPicked applies the catalog picker's choices to _sw and can store them under
 * "newpc.extra_apps".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Prefs;
using static SysInfoWpf.Services.ProfileService;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.Inventory;

namespace SysInfoWpf.Views;

internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    // ---- session (build the run's worklist, run it, report) ----------

    /// <summary>Live plan view: grouped + per-item.</summary>
    private NewPcPlanView BuildPlanView(bool ended)
    {
        // Flow may be null; then no row is relabelled and the three download counters below report
        // 0.
        DownloadFirstPlan? flow = Flow;
        NewPcPlanView v = NewPcPlanGroups.FromTasks(
            _job, running: !ended, sessionEnded: ended, elapsed: _runSw.Elapsed,
            doneBefore: _doneBefore, cancelled: _cancelled);
        // The schedule is the selected, non-group worklist, one row per id,
        // in the automatic install order.
        var sched = NewPcOrder.Auto(_job!
            .Where(t => t.Selected && !t.IsGroup)
            .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList());
        // A4.7: a waiting row becomes "Downloading" (and a failed one stops)
        // only while the FLOW says its own file is moving (or failed) — not
        // while some other item proceeds (A30.2/A30.3 reviews).
        var items = v.Items.Select((it, i) =>
        {
            // Rows are matched to the schedule by position, so v.Items must list the same tasks in
            // the same order as sched. Only tasks that carry a wingetId option are looked up in
            // the flow.
            FlowItem? f = flow != null && sched[i].Options.TryGetValue("wingetId", out string? wid)
                ? flow.Find(wid) : null;
            // A failed download is flagged whatever the row's status is, and that status is kept
            // unchanged.
            if (f?.Status == FlowStatus.DownloadFailed)
                return it with { FailedDownload = true };
            // Only a Waiting row is relabelled Downloading, so a row already past Waiting keeps
            // its own status even while the flow still reports its file as downloading.
            return f?.Status == FlowStatus.Downloading && it.Status == NewPcPlanStatus.Waiting
                ? it with { Status = NewPcPlanStatus.Downloading }
                : it;
        }).ToList();
        // While a task is current, the step counters and the current names come from StepIndex,
        // StepTotal and that task instead of the grouped view; Stopped is true only when the
        // session has ended and _stop is set.
        NewPcTask? cur = CurrentTask;
        return new NewPcPlanView(items)
        {
            Running = v.Running,
            SessionEnded = v.SessionEnded,
            Elapsed = v.Elapsed,
            Stopped = v.SessionEnded && _stop,
            DownloadDone = flow?.DownloadDone ?? 0,
            DownloadTotal = flow?.DownloadTotal ?? 0,
            DownloadFailed = flow?.DownloadFailed ?? 0,
            InstallDone = v.InstallDone,
            InstallTotal = v.InstallTotal,
            Step = cur != null ? StepIndex : v.Step,
            StepTotal = cur != null ? StepTotal : v.StepTotal,
            CurrentVi = cur?.Vi ?? v.CurrentVi,
            CurrentEn = cur?.En ?? v.CurrentEn,
        };
    }

    private void Finish()
    {
        // Every row is repainted before the summary is spoken, so the screen shows the final
        // states.
        PaintAll();
        (string vi, string en) = RunSummary();
        // If any task is left in NeedsReboot, both language versions of the summary get a
        // restart-and-reopen instruction appended.
        if (_job!.Any(t => t.State == NewPcState.NeedsReboot))
            Say(vi + ". Hãy tự khởi động lại máy rồi mở lại Thiết lập máy mới để chạy tiếp các mục còn lại.",
                en + ". Restart the PC yourself, then reopen New PC Setup to continue with the remaining items.");
        else Say(vi, en);
        _summaryShown = true;
        // Self-healing memory: settings provably in effect need not
        // come back to the screen next run.
        List<string> forgot = NewPcSystemLogic.ForgetAfterRun(_job!);
        // Pruning happens only when the panel holds a remembered selection set. The set is written
        // back sorted with the ordinal comparer, so the stored list has a stable order.
        if (forgot.Count > 0 && _remember != null)
        {
            foreach (string id in forgot) _remember.Remove(id);
            Prefs?.Set("newpc.selected",
                _remember.OrderBy(x => x, StringComparer.Ordinal).ToList());
            Prefs?.Set(OptKey(BatteryCardId),
                new Dictionary<string, string> { ["mode"] = forgot[0] });
        }
        // Resume points stay until the software pass is done:
        // a leftover file means "Resume" is still truthful.
        if (NewPcRunLogic.HasPending(_job!, _cancelled))
        {
            // If HasPending finds unfinished work, given the job and the cancelled set, a
            // checkpoint is written to CheckpointPath. Otherwise the file is deleted, so a later
            // Resume is offered only when work remains.
            var cp = NewPcCheckpoint.From(_job!, _cancelled);
            cp.Save(CheckpointPath);
        }
        else NewPcCheckpoint.Clear(CheckpointPath);
        // Clear the Profiles screen's notice unless a profile launched this
        // run — that one owns its journal and clears it itself.
        if (_profileRun is null)
            ProfileRunState.Clear(ProfileRunState.DefaultPath);
        // Refresh inventory state so other panels see what just changed.
        InventoryService.Invalidate();
        // Legacy VC++ rows can appear once a parent install finished.
        DetectVcAsync(afterSession: true);
    }

    // ---- catalog -----------------------------------------------------

    private static (string, string, string[]) G(string vi, string en, params string[] ids) => (vi, en, ids);
    /// <summary>
    /// G and A only pack their arguments into tuples so catalog tables can be written as short
    /// calls; A's order is (id, name, vi, en), and BuildSoftware reads Item1, Item3 and Item4 of it
    /// as package id and the two group labels.
    /// </summary>
    private static (string, string, string, string) A(string id, string name, string vi, string en) => (id, name, vi, en);

    // ---- software tasks ----------------------------------------------

    private static (NewPcState, string, string) Base(NewPcState s, string vi = "", string en = "") => (s, vi, en);

    /// <summary>Runtime-stage tasks go on the Components tab, all others
    /// on the Software tab.</summary>
    private static NewPcTask SwTask(string id, string vi, string en, string subVi, string subEn,
        string iconKey, NewPcStage stage, int order, bool def, string parentId = "", bool isGroup = false)
        => new()
        {
            Id = id, Vi = vi, En = en, SubVi = subVi, SubEn = subEn, IconKey = iconKey,
            Tab = stage == NewPcStage.Runtime ? NewPcTab.Components : NewPcTab.Software,
            Stage = stage, Order = order, DefaultSelected = def, ParentId = parentId, IsGroup = isGroup,
        };

    /// <summary>Adds a task once; Software and Components tasks also join
    /// the software list.</summary>
    private void Add(NewPcTask? t)
    {
        // Duplicates are rejected with Tasks.Contains, so adding the same task twice is harmless.
        // A null from a builder such as AppTask is ignored.
        if (t == null || Tasks.Contains(t)) return;
        Tasks.Add(t);
        // Tasks on any other tab stay only in Tasks and are never put in _sw.
        switch (t.Tab)
        {
            case NewPcTab.Software:
            case NewPcTab.Components:
                if (!_sw.Contains(t)) _sw.Add(t);
                break;
        }
    }

    private void BuildSoftware()
    {
        Executors.Add(new HubAppExecutor(this));
        Executors.Add(new NetFxExecutor());
        // Basic apps are numbered from 100 and start selected. Optional group apps are numbered
        // from 200 and start unselected. For example, three basic apps get orders 100, 101 and
        // 102.
        int o = 100;
        foreach (var b in BasicApps) Add(AppTask(b.Item1, b.Item3, b.Item4, NewPcStage.App, o++, true, b.Item2));

        o = 200;
        foreach (var g in OptionalGroups)
            foreach (string id in g.Item3) Add(AppTask(id, g.Item1, g.Item2, NewPcStage.App, o++, false));

        // Remembered apps from the catalog; a package already on the list
        // is skipped.
        List<string>? extra = null;
        // A failed preference read is logged silently and treated as no remembered apps.
        try { extra = Prefs?.Get<List<string>>("newpc.extra_apps"); }
        catch (Exception ex) { Diag.Silent("NewPc.prefs.extra", ex); }
        (string gvi, string gen) = PickedGroup;
        foreach (string id in extra ?? new())
        {
            if (NewPcPlan.FindByPackage(_sw, id) != null) continue;
            // Remembered extras take their orders from _pickOrder, the same counter ApplyPicked
            // uses, so each app added this way gets a distinct order that keeps increasing.
            Add(AppTask(id, gvi, gen, NewPcStage.App, _pickOrder++, false));
        }
    }

    private static (string, string) PickedGroup => ("Đã thêm từ danh mục", "Added from the catalog");

    /// <summary>Builds the component list: .NET Framework, Visual C++ and
    /// the visible runtimes.</summary>
    private void BuildComponents()
    {
        // The component orders are: .NET 4.8 at 0, .NET 3.5 at 1, the Visual C++ group at 10 with
        // children from 11, then runtimes from 300.
        Add(NetFx48Task());
        // The install route found for 3.5 is kept in _net35Path; NetFxOptions later reads it to
        // choose which link to show.
        Add(NetFx35Task(out _net35Path));
        BuildVcGroup();
        int o = 300;
        // The runtime list is filtered with a test for whether the hub knows the package and with
        // the result of the NVIDIA GPU check.
        foreach (var r in NewPcRuntimes.Visible(id => Hub.NewPcApp(id) != null, NewPcRuntimes.HasNvidiaGpu()))
        {
            InstallHubWindow.NewPcAppInfo? hub = Hub.NewPcApp(r.WingetId);
            (string impVi, string impEn) = NewPcRuntimes.Describe(r, hub?.DescVi, hub?.DescEn);
            // AppTask can return null, and then the runtime is skipped. Each runtime's default
            // selection comes from r.Default.
            NewPcTask? t = AppTask(r.WingetId, r.Vi, r.En, NewPcStage.Runtime, o++, false, default, defOn: r.Default);
            if (t != null)
            {
                t.ImpactVi = impVi; t.ImpactEn = impEn;
                // DirectX gets its base state checked again against what is present right now.
                if (r.WingetId == "Microsoft.DirectX") ClassifyDirectX(t);
                Add(t);
            }
        }
        // Visual C++ detection runs asynchronously once the rows exist; Finish starts it again
        // with afterSession set to true.
        DetectVcAsync(false);
    }

    // ---- component task builders -------------------------------------

    private void NetFxOptions(StackPanel body, NewPcTask t)
    {
        body.Children.Add(Note(StatusText(t), 13));
        // The 4.8 row always links to the Microsoft page. The 3.5 link depends on _net35Path, and
        // a Present 3.5 gets no link at all.
        if (t.Id == "netfx48")
            body.Children.Add(LinkButton(L("Trang Microsoft", "Microsoft page"), () => OpenUrl(Net48Url)));
        else if (_net35Path == NetFx35Path.WindowsFeature)
            body.Children.Add(LinkButton(L("Mở Tính năng Windows", "Open Windows Features"), OpenWindowsFeatures));
        else if (_net35Path == NetFx35Path.StandaloneInstaller)
            body.Children.Add(LinkButton(L("Trang Microsoft", "Microsoft page"), () => OpenUrl(Net35Url)));
    }

    // ---- "Other apps": extra catalog apps ----------------------

    /// <summary>Supplies the catalog's (package, group) entries for the
    /// picker.</summary>
    internal Func<IReadOnlyList<(string wid, string vi, string en)>>? CatalogEntries { get; set; }

    private IReadOnlyList<(string wid, string vi, string en)> CatalogList()
    {
        try
        {
            var entries = CatalogEntries?.Invoke();
            // A null or empty result, or an exception, falls through to the built-in list below.
            if (entries is { Count: > 0 }) return entries;
        }
        catch (Exception ex) { Diag.Silent("NewPc.catalog", ex); }
        // Without catalog data, fall back to every canned package.
        return BasicApps.Select(b => (b.Item1, b.Item3, b.Item4))
            .Concat(OptionalGroups.SelectMany(g => g.Item3.Select(id => (id, g.Item1, g.Item2))))
            .Concat(NewPcRuntimes.All.Select(r => (r.WingetId, "Thành phần chạy ứng dụng", "Runtimes")))
            .ToList();
    }

    private void ApplyPicked(IReadOnlyList<(string wid, string vi, string en)> entries,
        ISet<string> picked, bool remember = true)
    {
        // _extra is loaded from preferences the first time it is needed. If that read fails, it
        // starts empty, and the later Set then replaces the stored list.
        if (_extra == null)
        {
            try
            {
                _extra = new HashSet<string>(
                    Prefs?.Get<List<string>>("newpc.extra_apps") ?? new(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Diag.Silent("NewPc.prefs.extra", ex);
                _extra = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }
        foreach (var e in entries)
        {
            NewPcTask? t = NewPcPlan.FindByPackage(_sw, e.wid);
            bool want = picked.Contains(e.wid);
            // A package not yet on the list is added only when it was picked; unpicked unknown
            // packages are ignored.
            if (t == null)
            {
                if (!want) continue;
                var task = AppTask(e.wid, e.vi, e.en, NewPcStage.App, _pickOrder++, false);
                if (task == null) continue;
                // A new pick is selected only if it is plannable. It is marked Touched and
                // DefaultsApplied, the same as a user decision.
                task.Selected = task.Plannable; task.Touched = task.DefaultsApplied = true;
                Add(task);
                if (remember) { _extra.Add(e.wid); Remember(task); }
                continue;
            }
            // An existing row changes only when its selection differs from the wanted value and it
            // has a wingetId option. netfx35 never gets that option, so the picker never toggles
            // it.
            if (t.Selected != (want && t.Plannable) && t.Options.ContainsKey("wingetId"))
            {
                t.Selected = want && t.Plannable;
                t.Touched = true; // an explicit decision — never auto-flipped later
                if (remember)
                {
                    // For an existing row, unpicking removes it from _extra, but picking it does
                    // not add it there; only newly created tasks are added.
                    if (!want) _extra.Remove(e.wid);
                    Remember(t);
                }
            }
        }
        // The extras are saved sorted with the ordinal comparer, and only when remember is true.
        if (remember)
            Prefs?.Set("newpc.extra_apps", _extra.OrderBy(x => x, StringComparer.Ordinal).ToList());
        QueueRefresh();
    }

    // ---- .NET Framework detection --------------------------------------

    private static int? ReadHklm64Int(string path, string name)
    {
        // The 64-bit registry view is read whatever the process bitness. A missing key or a value
        // that is not an int gives null, and any exception is logged and also gives null.
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hklm.OpenSubKey(path, false);
            return key?.GetValue(name) is int value ? value : null;
        }
        catch (Exception ex)
        {
            Diag.Silent("NewPc.netfx", ex);
            return null;
        }
    }

    private static int? Release48() =>
        ReadHklm64Int(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");

    private static int? Install35() =>
        ReadHklm64Int(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "Install");

    private NewPcTask NetFx48Task()
    {
        NewPcTask t = SwTask("netfx48", ".NET Framework 4.8 trở lên", ".NET Framework 4.8 or later",
            "Microsoft · thành phần Windows (4.8.1 cũng đáp ứng)", "Microsoft · Windows component (4.8.1 also counts)",
            "netfx", NewPcStage.Runtime, 0, true);
        // The registry-based state is set first; it is replaced below only when the hub route is
        // chosen.
        Classify48(t);
        InstallHubWindow.NewPcAppInfo? hub = Hub.NewPcApp("Microsoft.DotNet.Framework.Runtime");
        // The hub counts as usable only if it can install and offers either a direct download or
        // winget.
        bool viaHub = hub != null && hub.CanInstall && (hub.Direct || hub.HasWinget);
        if (NetFxDetectLogic.Install48ViaHub(Release48(), viaHub))
        {
            t.Approved = hub!.Approved ?? "";
            t.Options["wingetId"] = "Microsoft.DotNet.Framework.Runtime";
            var state = BaseState(hub);
            // Once the hub route is chosen, a hub report of Present is turned into Pending, so the
            // row does not show as already installed.
            if (state.Item1 == NewPcState.Present) state = Base(NewPcState.Pending);
            SetBase(t, state);
        }
        return t;
    }

    private static void Classify48(NewPcTask t)
    {
        // The Release value is read once and used both for the installed-version label and for the
        // classification.
        int? release = Release48();
        t.Installed = NetFxDetectLogic.VersionName(release);
        if (NetFxDetectLogic.Classify48(release) == NewPcState.Present)
            t.Set(NewPcState.Present, "", "");
        else
            t.Set(NewPcState.NeedsAction, "chưa có 4.8 — cài bằng bộ cài Microsoft trên trang chính thức",
                "4.8 is missing — install it with Microsoft's installer from the official page");
    }

    private static NewPcTask NetFx35Task(out NetFx35Path path)
    {
        NewPcTask t = SwTask("netfx35", ".NET Framework 3.5", ".NET Framework 3.5",
            "Microsoft · gồm 2.0 và 3.0, cho phần mềm cũ", "Microsoft · includes 2.0 and 3.0, for older apps",
            "netfx", NewPcStage.Runtime, 1, true);
        path = Classify35(t);
        return t;
    }

    private static NetFx35Path Classify35(NewPcTask t)
    {
        // The route is decided from the registry Install value together with the OS build number.
        NetFx35Path path = NetFxDetectLogic.Classify35(Install35(), Environment.OSVersion.Version.Build);
        switch (path)
        {
            case NetFx35Path.Present:
                t.Installed = "3.5";
                t.Set(NewPcState.Present, "", "");
                break;
            case NetFx35Path.WindowsFeature:
                t.Set(NewPcState.NeedsAction, "bật trong Tính năng Windows (Windows Update / nguồn sources\\sxs)",
                    "turn it on in Windows Features (Windows Update / sources\\sxs)");
                break;
            // The default branch covers every other route, including StandaloneInstaller.
            default:
                t.Set(NewPcState.NeedsAction, "Microsoft chuyển sang bộ cài độc lập",
                    "Microsoft moved it to a standalone installer");
                break;
        }
        return path;
    }

    private void ClassifyDirectX(NewPcTask t)
    {
        // Only rows whose hub base state is Pending, Waiting or Present are adjusted; any other
        // state is left as it is.
        if (!_swBase.TryGetValue(t.Id, out var b)
            || b.Item1 is not (NewPcState.Pending or NewPcState.Waiting or NewPcState.Present))
            return;
        // If DirectX is present now, the row becomes Present; otherwise it becomes Pending with
        // the original base texts.
        SetBase(t, NewPcRuntimes.DirectXPresentNow()
            ? Base(NewPcState.Present)
            : Base(NewPcState.Pending, b.Item2, b.Item3));
    }

    // ---- Visual C++ group ----------------------------------------------

    private void BuildVcGroup()
    {
        // The group row is marked isGroup, so BuildPlanView leaves it out of the schedule and only
        // its children are run.
        NewPcTask group = SwTask(VcGroupId, "Visual C++ Redistributable 2005–2026", "Visual C++ Redistributable 2005–2026",
            "Microsoft · v14 mới nhất + các dòng cũ, theo kiến trúc máy", "Microsoft · latest v14 + older lines, by PC architecture",
            "vcredist", NewPcStage.Runtime, 10, true, isGroup: true);
        Add(group);
        // The children depend on the machine architecture and on which packages the hub knows.
        foreach (VcChild c in VcRedistPlan.ChildrenFor(SoftwareCenterService.MachineArch, id => Hub.NewPcApp(id) != null))
        {
            InstallHubWindow.NewPcAppInfo? hub = Hub.NewPcApp(c.WingetId);
            NewPcTask t = SwTask(c.TaskId,
                "Visual C++ " + c.LabelVi + " · " + c.ArchName,
                "Visual C++ " + c.LabelEn + " · " + c.ArchName,
                c.Legacy ? "Phiên bản cũ, đã hết hỗ trợ" : "Microsoft · runtime C++ dùng chung cho 2015–2026",
                c.Legacy ? "Older version, no longer supported" : "Microsoft · shared C++ runtime for 2015–2026",
                "vcredist", NewPcStage.Runtime, 11 + c.Order, true, VcGroupId);
            t.Approved = hub?.Approved ?? "";
            // A child with no hub info becomes Unsupported and gets no wingetId, so the picker
            // never toggles it and the plan view never looks it up in the flow.
            if (hub == null)
                t.Set(NewPcState.Unsupported, "EVVOVO chưa có bản cài cho phần mềm này", "EVVOVO has no installer for this app yet");
            else
            {
                t.Options["wingetId"] = c.WingetId;
                // The hub's base state is kept in _swBase, and the row shows Waiting until
                // detection finishes.
                _swBase[t.Id] = BaseState(hub);
                t.Set(NewPcState.Waiting, "đang kiểm tra gói đã cài…", "checking installed packages…");
            }
            _vc.Add((c, t));
            Add(t);
        }
        // If no children were produced, the group is marked Unsupported.
        if (_vc.Count == 0)
            group.Set(NewPcState.Unsupported, "không rõ kiến trúc máy", "unknown PC architecture");
    }

    private void VcOptions(StackPanel body)
    {
        body.Children.Add(Note(L("Chọn từng bản Visual C++ sẽ cài trên máy này (theo kiến trúc máy).",
            "Pick each Visual C++ version to install on this PC (by PC architecture)."), 12.5));
        foreach (var (_, k) in _vc)
        {
            // The checkbox is enabled only when not busy and the task is plannable or already
            // selected. A selected task that is no longer plannable can therefore still be
            // unticked.
            var cb = new CheckBox
            {
                IsChecked = k.Selected,
                IsEnabled = !Busy && (k.Plannable || k.Selected),
                Margin = new Thickness(0, 4, 0, 2),
            };
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = L(k.Vi, k.En),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });
            string status = StatusText(k);
            string detail = k.Installed.Length > 0 ? k.Installed : k.Approved;
            // The separator is added only when both parts are non-empty; for example, status "A"
            // and detail "B" give "A · B". If one part is empty, only the other is shown.
            content.Children.Add(Note(detail.Length > 0 && status.Length > 0 ? status + " · " + detail : status + detail, 12));
            cb.Content = content;
            AutomationProperties.SetName(cb, L(k.Vi, k.En));
            cb.Click += (_, _) =>
            {
                // Busy is checked again at click time, and a click during a run puts the tick back
                // to the task's current value.
                if (Busy)
                {
                    cb.IsChecked = k.Selected;
                    return;
                }
                // The new value is stored and marked Touched before it is remembered, announced
                // and refreshed.
                k.Selected = cb.IsChecked == true;
                k.Touched = true;
                Remember(k);
                SelectionChanged?.Invoke(k);
                QueueRefresh();
            };
            body.Children.Add(cb);
        }
    }
}
