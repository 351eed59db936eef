namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// One line of the new-PC task list: identity, placement, detected state and selection.
/// </summary>
public sealed class NewPcTask
{
    public string Id { get; init; } = "";
    public string Vi { get; init; } = "";
    public string En { get; init; } = "";
    public NewPcTab Tab { get; init; }
    public NewPcStage Stage { get; init; }
    /// <summary>Run order within a stage (lower first).</summary>
    public int Order { get; init; }
    public string IconKey { get; init; } = "task";
    /// <summary>Grouping parent. Empty = a stage root.</summary>
    public string ParentId { get; init; } = "";
    public bool IsGroup { get; init; }

    /// <summary>Short summary shown past the label/status.</summary>
    public string SubVi { get; set; } = "";
    public string SubEn { get; set; } = "";
    /// <summary>"What this does" for the expand panel.</summary>
    public string ImpactVi { get; set; } = "";
    public string ImpactEn { get; set; } = "";

    public NewPcState State { get; set; } = NewPcState.Pending;
    public string Installed { get; set; } = "";
    public string Approved { get; set; } = "";
    public string ReasonVi { get; set; } = "";
    public string ReasonEn { get; set; } = "";

    public bool Selected { get; set; }
    public bool DefaultSelected { get; init; }
    /// <summary>Hardware mismatch — never selected by the defaults or the remembered restore.</summary>
    public bool HwMismatch { get; set; }
    /// <summary>
    /// Groups never run, and neither do Present, Success, Running, NeedsAction or Unsupported
    /// lines.
    /// </summary>
    public bool Runnable => !IsGroup && State is NewPcState.Pending or NewPcState.UpdateAvailable
                                        or NewPcState.NeedsReboot or NewPcState.Waiting or NewPcState.Failed;
    /// <summary>
    /// A Terms-gated line still waiting for acceptance: plannable, though Runnable stays false.
    /// </summary>
    public bool AwaitingTerms { get; set; }
    /// <summary>
    /// A Terms-gated line can be planned while Runnable is still false.
    /// </summary>
    public bool Plannable => !IsGroup && (Runnable || AwaitingTerms);
    public bool SystemTask { get; init; }
    /// <summary>A step that takes a snapshot of the machine; a test run never makes it fail.</summary>
    public bool Snapshot { get; init; }
    /// <summary>Key of the machine setting this step writes, if any; a test run never makes such a step fail.</summary>
    public string MachineConfigKey { get; init; } = "";
    /// <summary>The user clicked this line — later default passes must not re-default it.</summary>
    public bool Touched { get; set; }
    /// <summary>Set once the defaults have been seeded for this line.</summary>
    public bool DefaultsApplied { get; set; }

    /// <summary>
    /// Option keys ignore case. WantOn compares the "want" value exactly, so any value other than
    /// "on" reads as off.
    /// </summary>
    public Dictionary<string, string> Options { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Toggle line: the checkbox picks the wanted polarity from Options["want"], not Do.
    /// </summary>
    public bool Toggle { get; init; }

    /// <summary>
    /// Wanted polarity for a toggle line: Options["want"] when set, else DoOn.
    /// </summary>
    public bool WantOn =>
        Options.TryGetValue("want", out var want) ? want == "on" : DoOn;

    /// <summary>
    /// True when this feature needs a Windows restart before it truly does anything.
    /// </summary>
    public bool NeedsRestart { get; init; }

    /// <summary>Set state plus its bilingual reason together — the reason follows the state.</summary>
    public void Set(NewPcState s, string vi = "", string en = "")
    {
        State = s;
        // Null reasons are stored as empty strings.
        ReasonVi = vi ?? "";
        ReasonEn = en ?? "";
    }

    /// <summary>For a toggle line: does checking it mean "do it" (Do=true) or "undo" (Do=false)?</summary>
    public bool DoOn { get; init; } = true;
}

/// <summary>
/// Pure planning logic over the task list.
/// </summary>
public static class NewPcPlan
{
    /// <summary>Selected runnable tasks, one per id, in run order.</summary>
    public static IReadOnlyList<NewPcTask> RunOrder(IEnumerable<NewPcTask> tasks) =>
        NewPcOrder.Auto(tasks.Where(t => t.Selected && t.Runnable)
                             .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
                             .Select(g => g.First()));

    /// <summary>
    /// Seed selection once per line from NewPcDefaults. Never overrides a line the user clicked.
    /// A system line in NEEDS_ACTION or unsupported is never seeded; other lines keep a
    /// NEEDS_ACTION selection only while they await Terms acceptance.
    /// </summary>
    public static void ApplyDefaults(IEnumerable<NewPcTask> tasks)
    {
        foreach (var t in tasks)
        {
            // Seeding runs once per line; a clicked line keeps its selection.
            if (t.Touched || t.DefaultsApplied) continue;
            // A system line without a SystemWants entry falls to the else branch, where
            // !SystemTask leaves it unselected.
            if (t.SystemTask && !t.IsGroup && NewPcDefaults.SystemWants.TryGetValue(t.Id, out var want))
            {
                // Toggle lines pick the wanted polarity (Options["want"]) from the default want.
                if (t.Toggle)
                {
                    t.Options["want"] = want;
                    if (NewPcSystemLogic.FeatureOff(t.Id)) t.Options["sem"] = "x";
                }
                // A toggle line stays selected even when Present, because its wanted polarity may
                // undo the feature; a non-toggle Present line is not.
                t.Selected = t.State != NewPcState.NeedsAction && t.State != NewPcState.Unsupported
                             && (t.Toggle || t.State != NewPcState.Present);
            }
            else
            {
                t.Selected = !t.SystemTask && t.DefaultSelected && !t.HwMismatch
                             && t.State != NewPcState.Present && t.State != NewPcState.Unsupported
                             && (t.State != NewPcState.NeedsAction || t.AwaitingTerms);
            }
            // Marked even when left unselected, so a later pass cannot seed it.
            t.DefaultsApplied = true;
        }
    }

    /// <summary>
    /// Restore a remembered selection once. A null snapshot means a first run and falls back
    /// to ApplyDefaults. Never overrides a line the user already touched, and never selects
    /// an unplannable or hardware-mismatched line.
    /// </summary>
    public static void ApplyRemembered(IEnumerable<NewPcTask> tasks, ICollection<string>? remembered)
    {
        // Only null falls back to defaults. An empty snapshot restores an empty selection.
        if (remembered is null) { ApplyDefaults(tasks); return; }
        var set = new HashSet<string>(remembered, StringComparer.OrdinalIgnoreCase);
        foreach (var t in tasks)
        {
            // Groups are skipped and left unmarked; their check state comes from GroupCheck.
            if (t.Touched || t.DefaultsApplied || t.IsGroup) continue;
            // Plannable admits lines still awaiting Terms, unlike Runnable.
            t.Selected = set.Contains(t.Id) && t.Plannable && !t.HwMismatch;
            t.DefaultsApplied = true;
        }
    }

    /// <summary>
    /// Gate for leaving Software for a feature tab: a loaded catalog or a load in progress.
    /// </summary>
    public static bool Enterable(int catalogApps, bool loading) => catalogApps > 0 || loading;

    /// <summary>
    /// Whether a leaf may be re-stated: never a group or during a job; a Waiting line or one
    /// whose state still equals the base state.
    /// </summary>
    public static bool CanRestate(NewPcTask t, NewPcState? baseState, bool inJob) =>
        !t.IsGroup && !inJob && (t.State == NewPcState.Waiting || baseState == t.State);

    /// <summary>Drop the seeded default on a non-plannable line.</summary>
    public static void DropUnplannable(NewPcTask t)
    {
        if (!t.Touched && !t.Plannable) t.Selected = false;
    }

    public static void DropUnplannable(IEnumerable<NewPcTask> tasks)
    {
        foreach (var t in tasks ?? []) DropUnplannable(t);
    }

    /// <summary>Inverse package-id resolution: the catalog line owning a winget id.</summary>
    public static NewPcTask? FindByPackage(IEnumerable<NewPcTask> tasks, string wingetId) =>
        tasks.FirstOrDefault(t => !t.IsGroup &&
            (string.Equals(t.Id, "app:" + wingetId, StringComparison.OrdinalIgnoreCase) ||
             (t.Options.TryGetValue("wingetId", out var v) && string.Equals(v, wingetId, StringComparison.OrdinalIgnoreCase))));

    /// <summary>
    /// GroupCheck: all plannable children selected → true, none → false, mixed → null.
    /// </summary>
    public static bool? GroupCheck(IEnumerable<NewPcTask> kids)
    {
        var plannable = kids.Where(k => k.Plannable).ToList();
        var n = plannable.Count(k => k.Selected);
        // No plannable children, or none selected, gives false. Zero is tested first, so an empty
        // group never reads as fully checked.
        return n == 0 ? false : n == plannable.Count ? true : (bool?)null;
    }

    /// <summary>Header click: toggle every plannable child and remember it.</summary>
    public static void SetGroup(IEnumerable<NewPcTask> kids, bool on)
    {
        // Non-plannable children are cleared, and every child is marked Touched so default passes
        // leave them alone.
        foreach (var k in kids) { k.Selected = on && k.Plannable; k.Touched = true; }
    }

    /// <summary>
    /// Summary counts, one number per button, computed on one id-set so the buttons never
    /// disagree. Present counts non-system lines already on the machine.
    /// </summary>
    public readonly record struct Counts(int Selected, int Ready, int AwaitingTerms,
                                        int NeedsAction, int Present);

    public static Counts Count(IEnumerable<NewPcTask> tasks)
    {
        // Groups are excluded and ids deduplicated first, keeping the first occurrence, so every
        // count uses the same lines.
        var items = tasks.Where(t => !t.IsGroup)
                         .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
                         .Select(g => g.First()).ToList();
        return new Counts(
            Selected: items.Count(t => t.Selected),
            Ready: RunOrder(items).Count,
            AwaitingTerms: items.Count(t => t.Selected && t.AwaitingTerms),
            NeedsAction: items.Count(t => t.Selected && t.State == NewPcState.NeedsAction && !t.AwaitingTerms),
            Present: items.Count(t => !t.SystemTask && IsOnMachine(t.State)));
    }

    /// <summary>
    /// True when a state means "on this machine already": Present or Success.
    /// </summary>
    public static bool IsOnMachine(NewPcState s) => s is NewPcState.Present or NewPcState.Success;

    /// <summary>
    /// State of a derived group row: Running, then Failed, NeedsReboot; all on the machine
    /// gives Success (if any child succeeded) or Present; Waiting only while no child is
    /// Pending or UpdateAvailable; else Pending. Unsupported children don't count. Null when
    /// no child counts.
    /// </summary>
    public static NewPcState? GroupState(IEnumerable<NewPcTask> kids)
    {
        var live = kids.Where(k => k.State != NewPcState.Unsupported).ToList();
        if (live.Count == 0) return null;
        // The checks run in priority order. For example, Running plus Failed gives Running, and
        // Failed plus NeedsReboot gives Failed.
        if (live.Any(k => k.State == NewPcState.Running)) return NewPcState.Running;
        if (live.Any(k => k.State == NewPcState.Failed)) return NewPcState.Failed;
        if (live.Any(k => k.State == NewPcState.NeedsReboot)) return NewPcState.NeedsReboot;
        // Reached only with no Running, Failed or NeedsReboot child. Present plus Success gives
        // Success.
        if (live.All(k => IsOnMachine(k.State)))
            return live.Any(k => k.State == NewPcState.Success) ? NewPcState.Success : NewPcState.Present;
        // Waiting plus Present gives Waiting; Waiting plus Pending gives Pending.
        if (live.Any(k => k.State == NewPcState.Waiting) &&
            !live.Any(k => k.State is NewPcState.Pending or NewPcState.UpdateAvailable))
            return NewPcState.Waiting;
        return NewPcState.Pending;
    }

    /// <summary>
    /// Expanded = the user's open state OR an active search match inside.
    /// </summary>
    public static bool GroupExpanded(bool userOpen, bool searchHasChildMatch) =>
        userOpen || searchHasChildMatch;

    /// <summary>
    /// Runnable non-system tasks only: Select all never checks what the buttons refuse to run.
    /// </summary>
    public static void SelectAll(IEnumerable<NewPcTask> tasks, bool on)
    {
        // Group rows are left as they are, and Touched is not set, unlike SetGroup.
        foreach (var t in tasks.Where(t => !t.SystemTask && !t.IsGroup)) t.Selected = on && t.Runnable;
    }
}

/// <summary>A result state plus its bilingual reason.</summary>
public readonly record struct NewPcResult(NewPcState State, string ReasonVi = "", string ReasonEn = "")
{
    public static NewPcResult Ok() => new(NewPcState.Success);
}
