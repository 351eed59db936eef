using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// The new-PC run engine: takes a plan (tasks in run order) and hands each task to the first executor
/// that handles it, applying the if-then rules after each one; plus the pure rules about which states
/// are settled, what a retry reruns and how a run is summed up.
/// </summary>
public static class NewPcRunLogic
{
    /// <summary>Option keys a checkpoint never stores (same pattern as NewPcCheckpoint).</summary>
    private static readonly System.Text.RegularExpressions.Regex Sensitive = new(
        "pass|pwd|secret|token|recovery|key",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Settled: on the machine, done by a run, or done pending a restart.</summary>
    public static bool IsDone(NewPcState s) => s is NewPcState.Success or NewPcState.Present or NewPcState.NeedsReboot;

    /// <summary>Still to go: not run yet, running, or handed on and still going.</summary>
    public static bool IsPending(NewPcState s) => s is NewPcState.Pending or NewPcState.UpdateAvailable
        or NewPcState.Running or NewPcState.Waiting;

    /// <summary>Whether a job still has work: a pending line, or one a stop cancelled (Skipped and in <paramref name="cancelled"/>).</summary>
    public static bool HasPending(IEnumerable<NewPcTask> job, ISet<string>? cancelled = null) =>
        (job ?? []).Any(t => t != null && !t.IsGroup && (IsPending(t.State)
            || t.State == NewPcState.Skipped && cancelled != null && cancelled.Contains(t.Id)));

    /// <summary>True when there is at least one task and every one is settled.</summary>
    public static bool AllDone(IEnumerable<NewPcTask> tasks)
    {
        var list = (tasks ?? []).Where(t => t != null).ToList();
        return list.Count > 0 && list.All(t => IsDone(t.State));
    }

    /// <summary>The number the start button shows: picked cards not done yet, or all of them when every one is a repeat.</summary>
    public static int StartCount(int picked, int done) => picked - done > 0 ? picked - done : picked;

    /// <summary>Ids of the job's lines already settled before the run (not in the plan, so they never run).</summary>
    public static HashSet<string> DoneBefore(IEnumerable<NewPcTask> job, IEnumerable<NewPcTask> plan)
    {
        var inPlan = new HashSet<string>((plan ?? []).Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
        return new HashSet<string>((job ?? []).Where(t => t != null && !t.IsGroup && IsDone(t.State) && !inPlan.Contains(t.Id))
            .Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>What a retry reruns: failed lines, lines that need the user, skipped (stopped or postponed) lines and lines never reached.</summary>
    public static List<NewPcTask> RetryCandidates(IEnumerable<NewPcTask> job, ISet<string>? cancelled = null) =>
        (job ?? []).Where(t => t != null && !t.IsGroup && t.State is NewPcState.Failed or NewPcState.NeedsAction
            or NewPcState.Skipped or NewPcState.Pending or NewPcState.UpdateAvailable).ToList();

    /// <summary>
    /// The state a picked line goes back to before a new run, or null to leave it. Only a line of the last
    /// job that failed, was skipped or needed the user is reset: to its probed base state, else Pending.
    /// </summary>
    public static NewPcState? RetryReset(NewPcTask t, bool inJob, NewPcState? baseState)
    {
        if (t == null || t.IsGroup || !inJob) return null;
        if (t.State is not (NewPcState.Failed or NewPcState.Skipped or NewPcState.NeedsAction)) return null;
        return baseState is { } b && !IsDone(b) ? b : NewPcState.Pending;
    }

    /// <summary>Same options (leaving out the sensitive ones a checkpoint never stores) and same approved version.</summary>
    public static bool SameChoice(NewPcTask t, NewPcCheckpoint.Item i)
    {
        if (t == null || i == null) return false;
        if (i.Approved.Length > 0 && !string.Equals(i.Approved, t.Approved, StringComparison.OrdinalIgnoreCase)) return false;
        var now = t.Options.Where(o => !Sensitive.IsMatch(o.Key)).ToList();
        var was = (i.Options ?? new()).Where(o => !Sensitive.IsMatch(o.Key)).ToList();
        return now.Count == was.Count && now.All(o => was.Any(w => string.Equals(w.Key, o.Key, StringComparison.OrdinalIgnoreCase)
                                                              && string.Equals(w.Value, o.Value, StringComparison.Ordinal)));
    }

    /// <summary>
    /// A settled state from a checkpoint stands only for the same choice, and not when the machine is read
    /// and no longer matches (<paramref name="liveMatches"/> false; null = could not read).
    /// </summary>
    public static bool KeepDoneFromCheckpoint(NewPcTask t, NewPcCheckpoint.Item ck, bool? liveMatches) =>
        ck != null && IsDone(ck.State) && SameChoice(t, ck) && liveMatches != false;

    /// <summary>A task that threw: a cancel reads as stopped, anything else as failed with the reason.</summary>
    public static NewPcResult FromException(Exception ex)
    {
        if (ex is OperationCanceledException)
            return new(NewPcState.Skipped, "đã dừng", "stopped");
        var (vi, en) = Diag.UserReasonBoth(ex);
        return new(NewPcState.Failed, "Lỗi: " + vi, "Error: " + en);
    }

    /// <summary>Wizard card state of one step.</summary>
    public static WizardItemKind CardKindOf(NewPcTask t, ISet<string>? cancelled = null)
    {
        bool stopped = cancelled != null && t != null && cancelled.Contains(t.Id);
        return t?.State switch
        {
            NewPcState.Running or NewPcState.Waiting => WizardItemKind.Running,
            NewPcState.Success or NewPcState.Present or NewPcState.NeedsReboot => WizardItemKind.Done,
            NewPcState.Failed or NewPcState.NeedsAction => WizardItemKind.Failed,
            NewPcState.Unsupported => WizardItemKind.Skipped,
            NewPcState.Skipped => stopped ? WizardItemKind.Stopped : WizardItemKind.Skipped,
            _ => stopped ? WizardItemKind.Stopped : WizardItemKind.Pending,
        };
    }

    /// <summary>
    /// One card from its steps: Running while any step runs or the card is part way; then Pending; then
    /// Failed, Stopped; Skipped when every step was skipped; else Done.
    /// </summary>
    public static WizardItemKind CardKind(IReadOnlyList<WizardItemKind> steps)
    {
        if (steps == null || steps.Count == 0) return WizardItemKind.Pending;
        if (steps.Any(k => k == WizardItemKind.Running)) return WizardItemKind.Running;
        bool open = steps.Any(k => k is WizardItemKind.Pending or WizardItemKind.Waiting);
        if (open) return steps.All(k => k is WizardItemKind.Pending or WizardItemKind.Waiting) ? WizardItemKind.Pending : WizardItemKind.Running;
        if (steps.Any(k => k == WizardItemKind.Failed)) return WizardItemKind.Failed;
        if (steps.Any(k => k == WizardItemKind.Stopped)) return WizardItemKind.Stopped;
        return steps.All(k => k == WizardItemKind.Skipped) ? WizardItemKind.Skipped : WizardItemKind.Done;
    }

    /// <summary>Card counts of one run.</summary>
    public readonly record struct CardTally(int Done, int Already, int Failed, int Stopped, int Skipped, int Total);

    /// <summary>
    /// Counts the cards of a run. A card whose steps were all settled before the run counts as already there;
    /// with <paramref name="stop"/>, a card never finished counts as stopped.
    /// </summary>
    public static CardTally TallyCards(IEnumerable<List<NewPcTask>> cards, ISet<string>? cancelled, ISet<string>? doneBefore, bool stop)
    {
        int done = 0, already = 0, failed = 0, stopped = 0, skipped = 0, total = 0;
        foreach (var ts in cards ?? [])
        {
            if (ts == null || ts.Count == 0) continue;
            total++;
            if (doneBefore != null && ts.All(t => doneBefore.Contains(t.Id)) && AllDone(ts)) { already++; continue; }
            var kind = CardKind(ts.Select(t => CardKindOf(t, cancelled)).ToList());
            switch (kind)
            {
                case WizardItemKind.Done: done++; break;
                case WizardItemKind.Failed: failed++; break;
                case WizardItemKind.Skipped: skipped++; break;
                case WizardItemKind.Stopped: stopped++; break;
                default: if (stop) stopped++; break;
            }
        }
        return new CardTally(done, already, failed, stopped, skipped, total);
    }

    /// <summary>End-of-run sentence by cards; <paramref name="apply"/> words it for settings rather than installs.</summary>
    public static (string Vi, string En) CardSummary(CardTally c, bool apply)
    {
        var vi = new List<string> { apply ? $"Đã áp dụng {c.Done}/{c.Total}" : $"Đã xong {c.Done}/{c.Total}" };
        var en = new List<string> { apply ? $"Applied {c.Done}/{c.Total}" : $"Done {c.Done}/{c.Total}" };
        if (c.Already > 0) { vi.Add($"đã có sẵn {c.Already}"); en.Add($"already there {c.Already}"); }
        if (c.Failed > 0) { vi.Add($"lỗi {c.Failed}"); en.Add($"failed {c.Failed}"); }
        if (c.Stopped > 0) { vi.Add($"đã dừng {c.Stopped}"); en.Add($"stopped {c.Stopped}"); }
        if (c.Skipped > 0) { vi.Add($"bỏ qua {c.Skipped}"); en.Add($"skipped {c.Skipped}"); }
        return (string.Join(" · ", vi), string.Join(" · ", en));
    }

    /// <summary>End-of-run sentence by steps.</summary>
    public static (string Vi, string En) Summary(IEnumerable<NewPcTask> job)
    {
        var list = (job ?? []).Where(t => t != null && !t.IsGroup).ToList();
        int done = list.Count(t => IsDone(t.State));
        int failed = list.Count(t => t.State is NewPcState.Failed or NewPcState.NeedsAction);
        int reboot = list.Count(t => t.State == NewPcState.NeedsReboot);
        int left = list.Count - done - failed;
        var vi = $"Đã xong {done}/{list.Count} mục";
        var en = $"Done {done}/{list.Count} items";
        if (failed > 0) { vi += $" · lỗi {failed}"; en += $" · failed {failed}"; }
        if (left > 0) { vi += $" · chưa xong {left}"; en += $" · not finished {left}"; }
        if (reboot > 0) { vi += $" · {reboot} mục chờ khởi động lại"; en += $" · {reboot} waiting for a restart"; }
        return (vi, en);
    }

    /// <summary>
    /// Runs <paramref name="plan"/> in order. Before each task it checks <paramref name="stop"/> and
    /// <paramref name="closing"/> (and the token): once set, every task not yet run is marked Skipped and
    /// added to <paramref name="cancelled"/>. A task a rule skipped is marked Skipped with the rule's reason;
    /// one no executor handles is Unsupported. Each task that runs is reported to
    /// <paramref name="onPromote"/> (task, 1-based position, plan length) before it runs; every settled task
    /// to <paramref name="onStep"/>, before its rules fire (<paramref name="onRulesFired"/>). A Stop rule ends
    /// the run, the tasks after it Skipped with the rule's reason. An executor that throws gives
    /// <see cref="FromException"/>. Lines of <paramref name="job"/> still Running at the end are failed.
    /// </summary>
    public static async Task RunPlanAsync(List<NewPcTask> plan, IEnumerable<NewPcTask> job, IReadOnlyList<INewPcExecutor> executors,
        Func<bool> stop, Func<bool> closing, ISet<string> cancelled,
        Action<NewPcTask, int, int> onPromote, Action<NewPcTask> onStep,
        IProgress<string>? log = null, CancellationToken cancel = default,
        IReadOnlyList<NewPcRule>? rules = null, Action<NewPcTask, List<NewPcRuleFired>>? onRulesFired = null)
    {
        var skip = new Dictionary<string, NewPcRuleFired>(StringComparer.OrdinalIgnoreCase);
        int total = plan.Count;
        for (int i = 0; i < plan.Count; i++)
        {
            var t = plan[i];
            if (stop() || closing() || cancel.IsCancellationRequested)
            {
                for (int j = i; j < plan.Count; j++)
                {
                    var r = plan[j];
                    r.Set(NewPcState.Skipped, "đã dừng trước khi chạy", "stopped before it ran");
                    cancelled?.Add(r.Id);
                    onStep(r);
                }
                break;
            }
            if (skip.TryGetValue(t.Id, out var why))
            {
                var (vi, en) = NewPcOrder.RuleReason(why, false);
                t.Set(NewPcState.Skipped, vi, en);
                onStep(t);
                continue;
            }
            var ex = executors.FirstOrDefault(e => e.Handles(t));
            NewPcResult res;
            if (ex == null)
            {
                t.Set(NewPcState.Unsupported, "Bản EVVOVO này không chạy được mục này", "This EVVOVO version cannot run this item");
                onStep(t);
            }
            else
            {
                t.Set(NewPcState.Running);
                onPromote(t, i + 1, total);
                try { res = await ex.RunAsync(t, log, cancel); }
                catch (Exception e)
                {
                    if (e is not OperationCanceledException) Diag.Log("NewPc", "Error", "run " + t.Id, e);
                    res = FromException(e);
                }
                t.Set(res.State, res.ReasonVi, res.ReasonEn);
                if (res.State == NewPcState.Skipped && cancel.IsCancellationRequested) cancelled?.Add(t.Id);
                onStep(t);
            }
            var fired = new List<NewPcRuleFired>();
            bool halt = NewPcOrder.Fire(plan, i, skip, rules ?? [], fired);
            if (fired.Count > 0) onRulesFired?.Invoke(t, fired);
            if (halt)
            {
                var byRule = fired.Last(f => f.Rule.Action == NewPcRuleAction.Stop);
                var (vi, en) = NewPcOrder.RuleReason(byRule, true);
                for (int j = i + 1; j < plan.Count; j++)
                {
                    plan[j].Set(NewPcState.Skipped, vi, en);
                    onStep(plan[j]);
                }
                break;
            }
        }
        foreach (var t in (job ?? []).Where(t => t != null && t.State == NewPcState.Running))
            t.Set(NewPcState.Failed, "bị ngắt giữa chừng", "interrupted");
    }
}
