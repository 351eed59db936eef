namespace SysInfoWpf.Services.NewPc;

/// <summary>One step of a simulated run: which task ran, and any rule that matched it.</summary>
public sealed class NewPcSimStep
{
    public NewPcTask Task { get; init; } = null!;
    /// <summary>True when the engine had promoted this task by the time its step was reported.</summary>
    public bool Ran { get; set; }
    /// <summary>True when a RunNext rule queued this task ahead of its turn.</summary>
    public bool RunNow { get; set; }
    public List<NewPcRuleFired> Fired { get; } = new();
}

/// <summary>Runs the guided-install engine against a simulated machine — no install, no admin, no effect —
/// so what the rules do to a plan shows in the results. Only the executors are fakes.</summary>
public static class NewPcSimulation
{
    /// <summary>
    /// This is the copy handed to the engine. It is always selected and reset to Pending with empty
    /// messages, whatever the source's state, so every task takes part. Options go into the clone's
    /// own dictionary.
    /// </summary>
    private static NewPcTask Clone(NewPcTask t)
    {
        var c = new NewPcTask
        {
            Id = t.Id, Vi = t.Vi, En = t.En, IconKey = t.IconKey, Tab = t.Tab, Stage = t.Stage,
            Order = t.Order, SystemTask = t.SystemTask, Toggle = t.Toggle, DoOn = t.DoOn,
            NeedsRestart = t.NeedsRestart, Selected = true,
        };
        foreach (var kv in t.Options) c.Options[kv.Key] = kv.Value;
        c.Set(NewPcState.Pending, "", "");
        return c;
    }

    /// <summary>One run-through. Runs each task through <see cref="NewPcRunLogic"/> with fake executors,
    /// so nothing installs and nothing reboots.
    /// <paramref name="failIds"/> names tasks to force to fail, so a "retry once, then continue" rule has
    /// something to act on.</summary>
    public static async Task<List<NewPcSimStep>> RunAsync(
        IReadOnlyList<NewPcTask> plan, IReadOnlyList<NewPcRule> rules,
        ISet<string>? failIds = null)
    {
        // Own copies, so the caller's plan never mutates.
        var work = plan.Select(Clone).ToList();
        // Forced failures match task ids without case. Null means nothing fails.
        var fail = new HashSet<string>((IEnumerable<string>?)failIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var steps = new List<NewPcSimStep>();
        // This records which clone objects the engine promoted, so each step can tell whether its
        // task had run.
        var ran = new HashSet<NewPcTask>();
        var runNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await NewPcRunLogic.RunPlanAsync(work, work, new INewPcExecutor[] { new FakeExecutor(fail) },
            stop: () => false, closing: () => false,
            cancelled: new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            onPromote: (t, _, _) => { ran.Add(t); },
            onStep: t =>
            {
                // Ran and RunNow are snapshots taken as the step is reported, so later promotions
                // leave earlier steps unchanged.
                steps.Add(new NewPcSimStep { Task = t, Ran = ran.Contains(t), RunNow = runNow.Contains(t.Id) });
            },
            cancel: System.Threading.CancellationToken.None,
            rules: rules,
            onRulesFired: (t, hit) =>
            {
                // Hits attach to the latest step, which relies on the engine reporting a task's
                // step before its rules fire.
                steps[^1].Fired.AddRange(hit);
                // A RunNext rule queues its target ahead of its turn, unless that target already had a step.
                foreach (var r in hit.Where(h => h.Rule.Action == NewPcRuleAction.RunNext))
                    if (!steps.Any(s => string.Equals(s.Task.Id, r.Rule.Target, StringComparison.OrdinalIgnoreCase)))
                        runNow.Add(r.Rule.Target);
            }).ConfigureAwait(false);

        return steps;
    }

    private sealed class FakeExecutor : INewPcExecutor
    {
        private readonly ISet<string> _fail;
        public FakeExecutor(ISet<string> fail) => _fail = fail;
        /// <summary>
        /// The fake claims every task: listed ids come back Failed, all others Ok, both
        /// synchronously.
        /// </summary>
        public bool Handles(NewPcTask t) => true;
        public Task<NewPcResult> RunAsync(NewPcTask t, IProgress<string>? log, System.Threading.CancellationToken ct) =>
            Task.FromResult(_fail.Contains(t.Id) ? new NewPcResult(NewPcState.Failed, "giả lập thất bại", "simulated failure") : NewPcResult.Ok());
    }
}
