namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// A run order with its if-then rules: the steps the run would run, and what the rules do once
/// the steps' results are known (the same <see cref="NewPcOrder.Fire"/> the real run applies).
/// </summary>
public sealed class NewPcActionPlan
{
    private readonly List<NewPcTask> _order;
    private readonly List<NewPcRule> _rules;

    /// <summary><paramref name="order"/>: the steps in run order (null = none).</summary>
    public NewPcActionPlan(IEnumerable<NewPcTask>? order, IEnumerable<NewPcRule>? rules)
    {
        _order = (order ?? []).Where(t => t != null).ToList();
        _rules = (rules ?? []).Where(r => r != null).ToList();
    }

    public List<NewPcTask> Order() => _order.ToList();

    /// <summary>The steps the run would run, in order: no group, one per id, each still to do.</summary>
    public IEnumerable<NewPcTask> Runnable() => _order.Where(t => !t.IsGroup && t.Runnable)
        .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First());

    /// <summary>
    /// Plays the rules over the run order as the real run does, with each step's result taken from
    /// <paramref name="doneIds"/> (succeeded) or <paramref name="failedIds"/> (failed); the walk ends at
    /// the first step in neither. Returns each task a rule acted on, once per firing: Act true when a
    /// run-next rule brings it forward, false when it is skipped, turned or required by a rule, or left
    /// out by a stop rule. Nothing of the plan's own tasks is changed.
    /// </summary>
    public List<(NewPcTask Task, bool Act)> Solve(IEnumerable<string> doneIds, IEnumerable<string> failedIds)
    {
        var done = new HashSet<string>(doneIds ?? [], StringComparer.OrdinalIgnoreCase);
        var failed = new HashSet<string>(failedIds ?? [], StringComparer.OrdinalIgnoreCase);
        var real = new Dictionary<string, NewPcTask>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Runnable()) real.TryAdd(t.Id, t);
        // Copies carry only what the rules read (id, state), so the real tasks keep their states.
        var work = real.Values.Select(t => new NewPcTask { Id = t.Id, Vi = t.Vi, En = t.En }).ToList();
        var skip = new Dictionary<string, NewPcRuleFired>(StringComparer.OrdinalIgnoreCase);
        var affected = new List<(NewPcTask Task, bool Act)>();
        for (int i = 0; i < work.Count; i++)
        {
            var t = work[i];
            // A step a rule skipped ends Skipped whatever its result would have been, and fires no rule (as in the real run).
            if (skip.ContainsKey(t.Id)) { t.Set(NewPcState.Skipped); continue; }
            if (failed.Contains(t.Id)) t.Set(NewPcState.Failed);
            else if (done.Contains(t.Id)) t.Set(NewPcState.Success);
            else break;
            var fired = new List<NewPcRuleFired>();
            bool halt = NewPcOrder.Fire(work, i, skip, _rules, fired);
            foreach (var f in fired.Where(f => f.Rule.Action != NewPcRuleAction.Stop))
                if (work.FindIndex(i + 1, x => NewPcOrder.Eq(x.Id, f.Rule.Target)) >= 0 && real.TryGetValue(f.Rule.Target, out var hit))
                    affected.Add((hit, f.Rule.Action == NewPcRuleAction.RunNext));
            if (halt)
            {
                foreach (var rest in work.Skip(i + 1)) affected.Add((real[rest.Id], false));
                break;
            }
        }
        return affected;
    }
}
