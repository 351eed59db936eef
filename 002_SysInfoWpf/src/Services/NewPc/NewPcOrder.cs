/*
 * Plans the run order of new-PC setup tasks and the user rules attached to them. Auto sorts tasks
 * by a stage rank, and ApplyCustom lays a user's id list over that result. Check reports broken
 * Dependencies pairs and rules that can never take effect, and Fix reorders a list to satisfy
 * those pairs where it can. RuleProblem vets a rule before it is added. During a run, Fire applies
 * the rules triggered by a finished task to the remaining plan and a shared skip map, and the
 * remaining helpers classify tasks and build paired Vietnamese and English text.
 */
using SysInfoWpf.Services.SoftwareCenter;
namespace SysInfoWpf.Services.NewPc;
public static class NewPcOrder
{
    /// <summary>
    /// Option key holding a task's "on" or "off" choice; WuOn reads it, and Fire writes the same
    /// key as a literal.
    /// </summary>
    public const string WantKey = "want";
    public const string VnTimeId = "win:vntime";
    private static (string Vi, string En) Bi(string vi, string en) => (vi, en);
    /// <summary>
    /// True only for a Windows Update task whose want option is exactly "on"; a missing key or any
    /// other value makes WuOff true instead.
    /// </summary>
    public static bool WuOn(NewPcTask t) => t.Stage == NewPcStage.WindowsUpdate && t.Options.TryGetValue(WantKey, out var v) && v == "on";
    public static bool WuOff(NewPcTask t) => t.Stage == NewPcStage.WindowsUpdate && !WuOn(t);
    public static bool IsInstall(NewPcTask t) => t.Stage is NewPcStage.Runtime or NewPcStage.App or NewPcStage.Office;
    public static bool IsRestart(NewPcTask t) => t.NeedsRestart;
    /// <summary>
    /// Matches the single task with id win:vntime, in any case. Rank gives it 5 only when its stage
    /// falls to the default branch, and the tweak/battery dependency exempts it.
    /// </summary>
    public static bool IsEarly(NewPcTask t) => t != null && !t.IsGroup && string.Equals(t.Id, VnTimeId, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Each entry says that tasks matching First belong before tasks matching Then, and Fix uses
    /// the same pairs to reorder. The fourth pair leaves Windows Update tasks that are off out of
    /// its First side, so they may sit after restart items.
    /// </summary>
    public static readonly IReadOnlyList<Dependency> Dependencies = new Dependency[]
    {
        new(t => t.Stage == NewPcStage.BitLocker, IsRestart,
            "Tắt BitLocker phải chạy trước các bước có thể cần khởi động lại",
            "Turning off BitLocker must run before steps that may need a restart"),
        new(t => t.Stage == NewPcStage.Runtime, t => t.Stage is NewPcStage.App or NewPcStage.Office,
            "Thành phần (.NET / Visual C++ / WebView2) phải cài trước phần mềm và Office",
            "Components (.NET / Visual C++ / WebView2) must install before apps and Office"),
        new(t => IsInstall(t) && !IsAntivirus(t), t => t.Stage is NewPcStage.Tweak or NewPcStage.Battery && !IsEarly(t),
            "Cài đặt (thành phần, phần mềm, Office) nên xong trước tinh chỉnh và chế độ pin",
            "Installs (components, apps, Office) should finish before tweaks and battery mode"),
        new(t => !IsRestart(t) && !WuOff(t), IsRestart,
            "Mục cần khởi động lại nên để cuối",
            "Items that need a restart should come last"),
        new(t => !IsRestart(t) && !IsAntivirus(t), IsAntivirus,
            "Phần mềm diệt virus phải cài cuối cùng (nó có thể chặn EVVOVO)",
            "Antivirus software must install last (it may block EVVOVO)"),
        new(IsBrowser, NewPcBrowserExt.IsChild,
            "Trình duyệt (Chrome / Edge) phải cài trước tiện ích trình duyệt",
            "The browser (Chrome / Edge) must install before browser extensions"),
    };
    public static bool IsBrowser(NewPcTask t)
    {
        // Groups, non-App stages and browser-extension children never count as browsers.
        if (t == null || t.IsGroup || t.Stage != NewPcStage.App || NewPcBrowserExt.IsChild(t))
            return false;
        // The winget id comes from the wingetId option, else from the task id with an "app:"
        // prefix removed; for example, "app:Google.Chrome" gives "Google.Chrome".
        string winget = t.Options.TryGetValue("wingetId", out var w) ? w : t.Id.StartsWith("app:", StringComparison.OrdinalIgnoreCase) ? t.Id.Substring(4) : t.Id;
        // Accepts the root itself or a dotted child such as "Google.Chrome.Beta", but not
        // "Microsoft.EdgeWebView2", which lacks the dot.
        static bool Is(string x, string root) => string.Equals(x, root, StringComparison.OrdinalIgnoreCase) || x.StartsWith(root + ".", StringComparison.OrdinalIgnoreCase);
        return Is(winget, "Google.Chrome") || Is(winget, "Microsoft.Edge");
    }
    public static bool IsAntivirus(NewPcTask t) => AvOf(t).IsAv;
    public static bool IsRealtimeAntivirus(NewPcTask t) => AvOf(t).Realtime;
    /// <summary>
    /// Classifies only plain App tasks and returns default for anything else. The winget id is
    /// derived as in IsBrowser, and the name passed on is the English and Vietnamese names joined
    /// by a space.
    /// </summary>
    private static AntivirusLogic.AvInfo AvOf(NewPcTask t)
    {
        if (t == null || t.IsGroup || t.Stage != NewPcStage.App || NewPcBrowserExt.IsChild(t))
            return default;
        string winget = t.Options.TryGetValue("wingetId", out var w) ? w : t.Id.StartsWith("app:", StringComparison.OrdinalIgnoreCase) ? t.Id.Substring(4) : t.Id;
        return AntivirusLogic.Classify(null, winget, t.En + " " + t.Vi, t.SubEn, null);
    }
    /// <summary>
    /// Moves every antivirus task, keeping their relative order, to just after the last task that
    /// needs no restart, so that restart items stay at the end.
    /// </summary>
    public static List<NewPcTask> AntivirusLast(IReadOnlyList<NewPcTask> order)
    {
        var av = order.Where(IsAntivirus).ToList();
        // With no antivirus tasks, an unchanged copy is returned.
        if (av.Count == 0)
            return order.ToList();
        var rest = order.Where(t => !IsAntivirus(t)).ToList();
        // Example: rest [Tweak, Reboot], where Reboot needs a restart, gives cut 1 and the result
        // [Tweak, AV, Reboot]. If every remaining task needs a restart, FindLastIndex returns -1
        // and the antivirus goes first.
        int cut = rest.FindLastIndex(t => !IsRestart(t)) + 1;
        rest.InsertRange(cut, av);
        return rest;
    }
    /// <summary>
    /// Lower ranks run first. Windows Update that is on runs early at 10, while off sits at 80
    /// after tweaks. Antivirus apps get 85 and default-stage tasks needing a restart get 90, so
    /// they trail the rest, and browser extensions at 35 follow ordinary apps at 30.
    /// </summary>
    public static int Rank(NewPcTask t) => t.Stage switch
    {
        NewPcStage.BitLocker => 0,
        NewPcStage.WindowsUpdate => WuOn(t) ? 10 : 80,
        NewPcStage.Runtime => 20,
        NewPcStage.App => IsAntivirus(t) ? 85 : NewPcBrowserExt.IsChild(t) ? 35 : 30,
        NewPcStage.Office => 40,
        NewPcStage.Battery => 60,
        _ => IsEarly(t) ? 5 : t.NeedsRestart ? 90 : 50,
    };
    /// <summary>
    /// Ties in rank fall back to each task's Order, then to the ordinal id, so distinct tasks sort
    /// the same way whatever the input order.
    /// </summary>
    public static List<NewPcTask> Auto(IEnumerable<NewPcTask> tasks)
        => tasks.OrderBy(Rank).ThenBy(t => t.Order).ThenBy(t => t.Id, StringComparer.Ordinal).ToList();
    /// <summary>
    /// Reorders only the tasks named in custom, placing them in custom's order into the positions
    /// those tasks already hold in auto; unnamed tasks keep their places. Example: auto [A,B,C,D]
    /// with custom [C,A] gives [C,B,A,D].
    /// </summary>
    public static List<NewPcTask> ApplyCustom(IReadOnlyList<NewPcTask> auto, IReadOnlyList<string> custom)
    {
        if (custom == null || custom.Count == 0)
            return auto.ToList();
        var idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Blank ids are ignored, and a repeated id keeps its first position.
        for (int i = 0; i < custom.Count; i++)
            if (!string.IsNullOrEmpty(custom[i]))
                idx.TryAdd(custom[i], i);
        var q = new Queue<NewPcTask>(auto.Where(t => idx.ContainsKey(t.Id)).OrderBy(t => idx[t.Id]));
        // Each slot held by a named task takes the next task from the queue, which holds one task
        // per such slot.
        return auto.Select(t => idx.ContainsKey(t.Id) ? q.Dequeue() : t).ToList();
    }
    private static string Name(NewPcTask t, bool en) => en ? t.En : t.Vi;
    /// <summary>
    /// Returns bilingual warnings and leaves the order unchanged: first broken Dependencies pairs,
    /// then problems with each rule. The known list supplies names for ids that are not in the
    /// order.
    /// </summary>
    public static List<(string Vi, string En)> Check(IReadOnlyList<NewPcTask> order, IEnumerable<NewPcRule> rules = null, IEnumerable<NewPcTask> known = null)
    {
        var warnings = new List<(string, string)>();
        foreach (var d in Dependencies)
        {
            bool reported = false;
            // Looks for a Then task with a First task somewhere after it; the first such pair ends
            // the search, so each dependency adds at most one warning.
            for (int i = 0; i < order.Count && !reported; i++)
            {
                if (!d.Then(order[i]))
                    continue;
                for (int j = i + 1; j < order.Count; j++)
                {
                    // The ReferenceEquals test skips a pair where the same task object appears
                    // twice in the list.
                    if (!d.First(order[j]) || ReferenceEquals(order[i], order[j]))
                        continue;
                    warnings.Add(($"{d.Vi}: \"{Name(order[j], false)}\" đang đứng sau \"{Name(order[i], false)}\"",
                        $"{d.En}: \"{Name(order[j], true)}\" is after \"{Name(order[i], true)}\""));
                    reported = true;
                    break;
                }
            }
        }
        foreach (var r in rules ?? Enumerable.Empty<NewPcRule>())
        {
            int a = IndexOf(order, r.After);
            // A rule whose After task is missing can never fire, whatever its action.
            if (a < 0)
            {
                var (va, ea) = Resolve(r.After, known);
                warnings.Add(("Luật: mục \"" + va + "\" không có trong kế hoạch — luật không chạy", "Rule: \"" + ea + "\" is not in the plan — the rule never runs"));
                continue;
            }
            // Stop rules have no target, so nothing more is checked for them.
            if (r.Action == NewPcRuleAction.Stop)
                continue;
            int b = IndexOf(order, r.Target);
            // The target must be in the plan, distinct from the After task, and later than it,
            // because Fire only looks for targets after the finished task.
            if (b < 0)
            {
                var (va, ea) = Resolve(r.Target, known);
                warnings.Add(($"Luật sau \"{order[a].Vi}\": mục \"{va}\" không có trong kế hoạch", $"Rule after \"{order[a].En}\": \"{ea}\" is not in the plan"));
            }
            else if (b == a)
                warnings.Add(("Luật sau \"" + order[a].Vi + "\": mục đích trùng chính nó", "Rule after \"" + order[a].En + "\": the target is the same item"));
            else if (b < a)
                warnings.Add(r.Action == NewPcRuleAction.Skip
                    ? ($"Luật sau \"{order[a].Vi}\": \"{order[b].Vi}\" chạy trước nên không bỏ qua được", $"Rule after \"{order[a].En}\": \"{order[b].En}\" runs earlier, so it cannot be skipped")
                    : ($"Luật sau \"{order[a].Vi}\": \"{order[b].Vi}\" đã chạy trước đó", $"Rule after \"{order[a].En}\": \"{order[b].En}\" already runs earlier"));
        }
        return warnings;
    }
    /// <summary>
    /// Gets a display name for an id from the known tasks, else shows the id itself without an
    /// "app:" prefix; a null id shows as empty text.
    /// </summary>
    private static (string, string) Resolve(string id, IEnumerable<NewPcTask> known)
    {
        var k = known?.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        if (k != null)
            return (k.Vi, k.En);
        string clean = id ?? "";
        if (clean.StartsWith("app:", StringComparison.OrdinalIgnoreCase))
            clean = clean.Substring(4);
        return (clean, clean);
    }
    /// <summary>
    /// Case-insensitive position of id in the order, or -1 when id is null or absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<NewPcTask> order, string id)
        => id == null ? -1 : order.ToList().FindIndex(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Builds the result one task at a time, each time taking the earliest remaining task that no
    /// other remaining task must precede, which keeps the input order wherever Dependencies allow.
    /// </summary>
    public static List<NewPcTask> Fix(IReadOnlyList<NewPcTask> order)
    {
        var left = order.ToList();
        var result = new List<NewPcTask>(left.Count);
        while (left.Count > 0)
        {
            // A pair that holds both ways between two tasks is ignored, so tasks that each match
            // both sides of one dependency do not block each other.
            bool Blocked(NewPcTask t) => left.Any(o => !ReferenceEquals(o, t) && Dependencies.Any(d => d.First(o) && d.Then(t) && !(d.First(t) && d.Then(o))));
            // When every remaining task is blocked, as in a cycle between dependencies, the first
            // remaining task is taken so that the loop still ends.
            var pick = left.FirstOrDefault(t => !Blocked(t)) ?? left[0];
            result.Add(pick);
            left.Remove(pick);
        }
        return result;
    }
    /// <summary>
    /// Checks a rule about to be added and returns the first problem as a bilingual message, or
    /// null when the rule is acceptable. The checks run in order: After present, Stop duplicate,
    /// Target present, distinct and later, exact duplicate, conflicting action, then loop.
    /// </summary>
    public static (string Vi, string En)? RuleProblem(NewPcRule r, IReadOnlyList<NewPcTask> plan, IEnumerable<NewPcRule> existing)
    {
        var others = (existing ?? Enumerable.Empty<NewPcRule>()).Where(x => x != null).ToList();
        // Index of id in the plan ignoring case, or -1 for a null or empty id; a null rule also
        // yields -1 here and stops at the first check.
        int Id(string id) => string.IsNullOrEmpty(id) ? -1 : plan.ToList().FindIndex(t => Eq(t.Id, id));
        int a = Id(r?.After);
        if (a < 0)
            return Bi("Chọn mục ở ô \"Sau khi\" (mục có trong kế hoạch).", "Pick an item in the \"After\" box (an item in the plan).");
        var aa = plan[a];
        // A Stop rule is a duplicate only when an existing Stop has the same After and the same
        // When.
        if (r.Action == NewPcRuleAction.Stop)
            return others.Any(x => x.Action == NewPcRuleAction.Stop && Eq(x.After, r.After) && x.When == r.When)
                ? Bi("Luật này đã có trong danh sách.", "This rule is already in the list.")
                : (((string, string)?)null);
        int b = Id(r.Target);
        if (b < 0)
            return Bi("Chọn mục bị tác động ở ô cuối.", "Pick the affected item in the last box.");
        var bb = plan[b];
        if (b == a)
            return Bi("Một mục không thể tác động lên chính nó — chọn mục khác ở ô cuối.", "An item cannot act on itself — pick another item in the last box.");
        if (b < a)
            return (
                $"\"{bb.Vi}\" chạy trước \"{aa.Vi}\" nên luật không có tác dụng — chọn mục xếp sau.",
                $"\"{bb.En}\" runs before \"{aa.En}\", so the rule has no effect — pick an item that runs later.");
        if (others.Any(x => x.Action == r.Action && x.When == r.When && Eq(x.After, r.After) && Eq(x.Target, r.Target)))
            return Bi("Luật này đã có trong danh sách.", "This rule is already in the list.");
        // Two rules with different non-Stop actions on the same pair conflict when both When
        // values can hold at once, meaning they are equal or either is Finished. Example: an
        // existing Skip on Success clashes with a new RunNext on Finished.
        if (others.Any(x => x.Action != NewPcRuleAction.Stop && x.Action != r.Action && Eq(x.After, r.After) && Eq(x.Target, r.Target) && WhenMatch(x.When, r.When)))
            return (
                "Mâu thuẫn với luật đã có: cùng lúc vừa \"làm ngay\" vừa \"bỏ qua\" \"" + bb.Vi + "\".",
                "Conflicts with an existing rule: \"" + bb.En + "\" would be both run now and skipped.");
        // Walks from the new target along existing non-Stop rules, from After to Target. Reaching
        // the new rule's After means the rules would form a cycle, and the seen set stops any id
        // from being expanded twice.
        var map = others.Where(x => x.Action != NewPcRuleAction.Stop).ToList();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<string>();
        stack.Push(r.Target);
        while (stack.Count > 0)
        {
            string cur = stack.Pop();
            if (Eq(cur, r.After))
                return (
                    $"Tạo vòng lặp: \"{bb.Vi}\" đã có luật dẫn ngược về \"{aa.Vi}\".",
                    $"Creates a loop: \"{bb.En}\" already has a rule leading back to \"{aa.En}\".");
            if (!seen.Add(cur))
                continue;
            foreach (var nx in map.Where(e => Eq(e.After, cur)))
                stack.Push(nx.Target);
        }
        return null;
    }
    internal static bool Eq(string a, string b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Finished overlaps every When, since Matches accepts both ok and bad states for it.
    /// </summary>
    internal static bool WhenMatch(NewPcRuleWhen x, NewPcRuleWhen y) => x == y || x == NewPcRuleWhen.Finished || y == NewPcRuleWhen.Finished;
    /// <summary>
    /// Ok states are Present, Success and Waiting, and bad states are Failed, NeedsAction and
    /// Skipped. Any When other than Success or Failed matches either group, and a state in neither
    /// group matches no When.
    /// </summary>
    public static bool Matches(NewPcRuleWhen w, NewPcState s)
    {
        bool ok = s is NewPcState.Present or NewPcState.Success or NewPcState.Waiting;
        bool bad = s is NewPcState.Failed or NewPcState.NeedsAction or NewPcState.Skipped;
        return w switch { NewPcRuleWhen.Success => ok, NewPcRuleWhen.Failed => bad, _ => ok || bad };
    }
    /// <summary>
    /// Applies the rules whose After is the task at index done and whose When matches its state,
    /// and mutates plan and skip in place. Only tasks after done are searched as targets. RunNext
    /// targets are moved to just after done, one after another in rule order; a target already at
    /// or before front keeps its place. Turn sets a toggle target's on/off to the rule's Value;
    /// Require selects the target, which keeps its place. Rules apply in sequence, so a later
    /// RunNext or Require removes an earlier Skip for the same task, and a later Skip replaces it. Stop does not end the loop:
    /// all later matching rules still apply, and true is returned.
    /// </summary>
    public static bool Fire(List<NewPcTask> plan, int done, IDictionary<string, NewPcRuleFired> skip, IEnumerable<NewPcRule> rules, List<NewPcRuleFired> fired = null)
    {
        var src = plan[done];
        // front advances with each moved task, so the next RunNext target lands behind the
        // previous one.
        int front = done + 1;
        bool stop = false;
        foreach (var r in rules ?? Enumerable.Empty<NewPcRule>())
        {
            if (!string.Equals(r.After, src.Id, StringComparison.OrdinalIgnoreCase) || !Matches(r.When, src.State))
                continue;
            // Every matching rule is recorded, including Stop rules and rules whose target is not
            // found later in the plan.
            fired?.Add(new NewPcRuleFired(r, src));
            if (r.Action == NewPcRuleAction.Stop)
            {
                stop = true;
                continue;
            }
            // Only tasks after the finished one are eligible targets, and the first match by id
            // wins.
            int at = plan.FindIndex(done + 1, t => string.Equals(t.Id, r.Target, StringComparison.OrdinalIgnoreCase));
            if (at < 0)
                continue;
            // The skip map is keyed by the plan task's own id and keeps the rule and source task,
            // the same pair RuleReason takes.
            if (r.Action == NewPcRuleAction.Skip)
                skip[plan[at].Id] = new NewPcRuleFired(r, src);
            else if (r.Action == NewPcRuleAction.Turn)
            {
                // Only toggle tasks change, and only when the rule's Value is a bool; the "want"
                // key is the one WuOn reads.
                if (plan[at].Toggle && r.Value is bool on) plan[at].Options["want"] = on ? "on" : "off";
            }
            else if (r.Action == NewPcRuleAction.Require)
            {
                plan[at].Selected = true;
                skip.Remove(plan[at].Id);
            }
            else
            {
                skip.Remove(plan[at].Id);
                // Because at is at or after front, removing the target first does not shift
                // front's index before the insert.
                if (at >= front)
                {
                    var t = plan[at];
                    plan.RemoveAt(at);
                    plan.Insert(front++, t);
                }
            }
        }
        return stop;
    }
    /// <summary>
    /// Any When other than Success and Failed reads as finishing with any result.
    /// </summary>
    public static (string Vi, string En) WhenText(NewPcRuleWhen w) => w switch
    {
        NewPcRuleWhen.Success => Bi("thành công", "succeeds"),
        NewPcRuleWhen.Failed => Bi("bị lỗi", "fails"),
        _ => Bi("xong (bất kể kết quả)", "finishes (any result)"),
    };
    /// <summary>
    /// Any action not listed, Stop among them, gets the stop-the-plan text.
    /// </summary>
    public static (string Vi, string En) ActionText(NewPcRuleAction a) => a switch
    {
        NewPcRuleAction.RunNext => Bi("làm ngay mục", "run next"),
        NewPcRuleAction.Skip => Bi("bỏ qua mục", "skip"),
        NewPcRuleAction.Turn => Bi("bật/tắt mục", "turn on/off"),
        NewPcRuleAction.Require => Bi("cần cả mục", "also needs"),
        _ => Bi("dừng cả kế hoạch", "stop the whole plan"),
    };
    /// <summary>
    /// name maps a task id to its display names. Stop rules have no target, so their sentence ends
    /// with the action.
    /// </summary>
    public static (string Vi, string En) Describe(NewPcRule r, Func<string, (string Vi, string En)> name)
    {
        var a = name(r.After);
        var w = WhenText(r.When);
        var act = ActionText(r.Action);
        if (r.Action == NewPcRuleAction.Stop)
            return ($"Sau khi {a.Vi} {w.Vi} → {act.Vi}", $"When {a.En} {w.En} → {act.En}");
        var t = name(r.Target);
        return ($"Sau khi {a.Vi} {w.Vi} → {act.Vi} {t.Vi}", $"When {a.En} {w.En} → {act.En} {t.En}");
    }
    /// <summary>
    /// Both lists in one, one task per id (ignoring case): the second list's order (the run
    /// order), then any task found only in the first.
    /// </summary>
    public static List<NewPcTask> Merge(IEnumerable<NewPcTask> first, IEnumerable<NewPcTask> second)
        => (second ?? []).Concat(first ?? []).Where(t => t != null)
            .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
    /// <summary>
    /// Builds the bilingual reason shown for a task that a fired rule stopped or skipped, naming
    /// the source task and the When condition.
    /// </summary>
    public static (string Vi, string En) RuleReason(NewPcRuleFired f, bool stop)
    {
        var w = WhenText(f.Rule.When);
        return stop
            ? ("dừng theo luật: sau khi " + f.Source.Vi + " " + w.Vi, "stopped by rule: after " + f.Source.En + " " + w.En)
            : ("bỏ qua theo luật: sau khi " + f.Source.Vi + " " + w.Vi, "skipped by rule: after " + f.Source.En + " " + w.En);
    }
    /// <summary>
    /// First and Then are predicates over tasks, and Vi and En are the Vietnamese and English
    /// explanations that Check puts before each warning.
    /// </summary>
    public sealed record Dependency(Func<NewPcTask, bool> First, Func<NewPcTask, bool> Then, string Vi, string En);
}
