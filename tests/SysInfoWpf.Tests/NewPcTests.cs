using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Office;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.Wizard;
using Xunit;

namespace SysInfoWpf.Tests;

// New PC setup: the "Vietnam time" step, the VC++ runtime check, the plan progress and the shared wizard run.
public class NewPcTests
{
    /// <summary>A machine for the Vietnam-time step: the zone setters succeed as told, the clock is off by Drift seconds.</summary>
    private sealed class FakeTime : IVnTimeEnv
    {
        public bool Admin = true, ApiWorks = true, TzutilWorks = true, RegistryWorks = true, Online = true;
        public string Zone = "UTC", RegZone = "UTC";
        /// <summary>
        /// Positive drift means the local clock runs ahead of network time.
        /// </summary>
        public double Drift = 45;   // local clock ahead of network time
        public bool TimeSet, AutoTzOff;
        private static readonly DateTime Net = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

        public bool IsAdmin => Admin;
        public string LiveTimeZoneId() => Zone;
        public string RegistryTimeZoneId() => RegZone;
        public bool DisableAutoTimeZone() => AutoTzOff = true;
        /// <summary>
        /// The API and tzutil setters change both the live and the registry zone. The registry
        /// setter changes only RegZone, which is why that path ends in NeedsReboot.
        /// </summary>
        public bool SetTimeZoneApi(string id) { if (ApiWorks) Zone = RegZone = id; return ApiWorks; }
        public bool SetTimeZoneTzutil(string id) { if (TzutilWorks) Zone = RegZone = id; return TzutilWorks; }
        public bool SetTimeZoneRegistry(string id) { if (RegistryWorks) RegZone = id; return RegistryWorks; }
        public void EnsureTimeService() { }
        public DateTime UtcNow => Net.AddSeconds(Drift);
        /// <summary>
        /// A successful set leaves 0.5 s of drift, inside the 2 s tolerance.
        /// </summary>
        public bool SetSystemUtc(DateTime u) { TimeSet = true; Drift = 0.5; return true; }
        public (DateTime now, string source)? NetworkUtc() => Online ? (Net, "ntp") : null;
    }

    [Fact]
    public void VnTime_SetsTheZoneAndCorrectsTheClock()
    {
        var env = new FakeTime();
        var r = VnTimeLogic.Run(env);
        Assert.Equal(NewPcState.Success, r.State);
        Assert.Equal("api", r.TzMethod);
        Assert.Equal(VnTimeLogic.VnTimeZoneId, env.Zone);
        Assert.True(env.AutoTzOff && env.TimeSet);
        // The drift is recorded before correction: 45 s, to 3 decimal places.
        Assert.Equal(45, r.DriftBefore!.Value, 3);
    }

    [Fact]
    public void VnTime_RulesAndErrorPaths()
    {
        // Without admin rights nothing is touched.
        var noAdmin = new FakeTime { Admin = false };
        Assert.Equal(NewPcState.NeedsAction, VnTimeLogic.Run(noAdmin).State);
        Assert.False(noAdmin.AutoTzOff || noAdmin.TimeSet);
        // Only the registry write took: the zone applies after a restart.
        var reg = new FakeTime { ApiWorks = false, TzutilWorks = false };
        // With the API and tzutil failing, the registry is the last way tried.
        var rr = VnTimeLogic.Run(reg);
        Assert.Equal(("registry", NewPcState.NeedsReboot), (rr.TzMethod, rr.State));
        // Every way refused, or no network time: failed.
        Assert.Equal(NewPcState.Failed, VnTimeLogic.Run(new FakeTime { ApiWorks = false, TzutilWorks = false, RegistryWorks = false }).State);
        var offline = new FakeTime { Online = false };
        Assert.Equal(NewPcState.Failed, VnTimeLogic.Run(offline).State);
        // With no network time the clock is never set.
        Assert.False(offline.TimeSet);
        // A clock within 2 s is left alone.
        var close = new FakeTime { Zone = VnTimeLogic.VnTimeZoneId, Drift = 1 };
        // The right zone and 1 s drift change nothing, even across two runs.
        Assert.Equal(("already", NewPcState.Success), (VnTimeLogic.Run(close).TzMethod, VnTimeLogic.Run(close).State));
        Assert.False(close.TimeSet);
        // Network sources must agree: a lone outlier is dropped; a single value agrees with nothing.
        Assert.Equal(0.5, VnTimeLogic.Consensus(new double[] { -3, 0.5, 1, 200 }));
        Assert.Null(VnTimeLogic.Consensus(new double[] { 5 }));
        // A network time from 2001 is rejected as implausible.
        Assert.False(VnTimeLogic.Plausible(new DateTime(2001, 1, 1)));
    }

    [Fact]
    public void VcRedist_ClassifiesInstalledAgainstApproved()
    {
        // Nothing installed is Pending and an older build is UpdateAvailable. An equal build, or
        // no approved version to compare with, is Present.
        Assert.Equal(NewPcState.Pending, VcRedistPlan.Classify(null, "14.40.33810"));
        Assert.Equal(NewPcState.UpdateAvailable, VcRedistPlan.Classify("14.38.33130", "14.40.33810"));
        Assert.Equal(NewPcState.Present, VcRedistPlan.Classify("14.40.33810", "14.40.33810"));
        Assert.Equal(NewPcState.Present, VcRedistPlan.Classify("14.40.33810", null));
    }

    [Fact]
    public void PlanProgress_CountsFinishedOverItemsNotAlreadyPresent()
    {
        NewPcPlanItem It(NewPcPlanStatus s, bool stopped = false) => new(NewPcPlanGroup.Apps, "a", "a", "", "", s, Stopped: stopped);
        var v = new NewPcPlanView(new[]
        {
            It(NewPcPlanStatus.Present), It(NewPcPlanStatus.Done), It(NewPcPlanStatus.Failed),
            It(NewPcPlanStatus.Skipped, stopped: true), It(NewPcPlanStatus.Installing),
        });
        // Present items are left out of the count. A list of only Present items gives 0, not a
        // division by zero.
        Assert.Equal(0.5, v.Fraction);
        Assert.Equal(0, new NewPcPlanView(new[] { It(NewPcPlanStatus.Present) }).Fraction);
    }

    [Fact]
    public void Wizard_StopMarksUnfinishedItemsForRetry()
    {
        var s = new WizardState { Mode = PickMode.Multi };
        // With nothing picked, the wizard cannot leave Pick.
        Assert.Equal(WizardStep.Pick, WizardLogic.Go(s, WizardStep.Review));   // nothing picked
        WizardLogic.Toggle(s, "a"); WizardLogic.Toggle(s, "b"); WizardLogic.Toggle(s, "c");
        s.Agreed = true;
        Assert.True(WizardLogic.CanStart(s));
        WizardLogic.Begin(s, s.Selected);
        Assert.False(s.Agreed);                                               // asked again next time
        WizardLogic.Report(s, new WizardItemState("a", WizardItemKind.Done));
        WizardLogic.Report(s, new WizardItemState("b", WizardItemKind.Running, percent: 50));
        WizardLogic.Report(s, new WizardItemState("zz", WizardItemKind.Failed)); // not in the run: ignored
        // a is done (100), b is at 50 and c has not started (0), so the average is 50.
        Assert.Equal(50, WizardLogic.OverallPercent(s));
        WizardLogic.End(s, cancelled: true);
        // Only items that did not finish are offered for retry.
        Assert.Equal(new[] { "b", "c" }, WizardLogic.RetrySet(s).OrderBy(x => x));
        Assert.True(WizardLogic.Stopped(s) && WizardLogic.RetryIsPrimary(s));
        // Single mode: a new pick replaces the old one; Action mode has no selection.
        var one = new WizardState { Mode = PickMode.Single };
        WizardLogic.Toggle(one, "x"); WizardLogic.Toggle(one, "y");
        Assert.Equal(new[] { "y" }, one.Selected);
        Assert.False(WizardLogic.Toggle(new WizardState { Mode = PickMode.Action }, "x"));
    }

    // ---- New PC plan: run order, checkpoint, order rules, simulation, defaults ----
    private static NewPcTask T(string id, NewPcStage st, int order = 0, bool sel = true, NewPcState state = NewPcState.Pending)
    {
        var t = new NewPcTask { Id = id, Vi = id, En = id, Stage = st, Order = order, Selected = sel };
        t.Set(state);
        return t;
    }

    private sealed class Runner(Func<NewPcTask, NewPcResult> run) : INewPcExecutor
    {
        public readonly List<string> Ran = new();
        public bool Handles(NewPcTask t) => !t.Id.StartsWith("x:");
        public Task<NewPcResult> RunAsync(NewPcTask t, IProgress<string>? log, CancellationToken ct) { Ran.Add(t.Id); return Task.FromResult(run(t)); }
    }

    [Fact]
    public async Task OneClickRun_RunsThePickedLinesInOrderAndSavesWhatIsLeft()
    {
        var tasks = new List<NewPcTask>
        {
            T("app:7zip.7zip", NewPcStage.App), T("vc", NewPcStage.Runtime), T("tweak:a", NewPcStage.Tweak),
            T("bitlocker:os", NewPcStage.BitLocker), T("app:Present", NewPcStage.App, state: NewPcState.Present),
            T("app:off", NewPcStage.App, sel: false),
        };
        // Unselected and already-Present lines are dropped. The rest run in the order BitLocker,
        // runtime, app, tweak.
        var plan = NewPcPlan.RunOrder(tasks).ToList();
        Assert.Equal(new[] { "bitlocker:os", "vc", "app:7zip.7zip", "tweak:a" }, plan.Select(t => t.Id));
        var runner = new Runner(t => t.Id == "vc" ? new NewPcResult(NewPcState.Failed, "x", "x") : NewPcResult.Ok());
        var promoted = new List<(string, int, int)>();
        var cancelled = new HashSet<string>();
        bool stop = false;
        // The callback gets the line with its 1-based number out of the total. Setting stop while
        // the app line starts lets that line finish and cancels what follows.
        await NewPcRunLogic.RunPlanAsync(plan, tasks, new[] { runner }, () => stop, () => false, cancelled,
            (t, n, total) => { promoted.Add((t.Id, n, total)); stop = t.Id == "app:7zip.7zip"; }, _ => { });
        Assert.Equal(new[] { ("bitlocker:os", 1, 4), ("vc", 2, 4), ("app:7zip.7zip", 3, 4) }, promoted);
        Assert.Equal(NewPcState.Failed, tasks[1].State);
        // Stop: the running line finishes, the rest is skipped as cancelled and stays to do.
        Assert.Equal(NewPcState.Success, tasks[0].State);
        Assert.Equal(NewPcState.Skipped, tasks[2].State);
        Assert.Contains("tweak:a", cancelled);
        Assert.True(NewPcRunLogic.HasPending(tasks, cancelled));
        // After a checkpoint round trip, a cancelled line comes back as Pending so it runs next
        // time.
        var cp = NewPcCheckpoint.FromJson(NewPcCheckpoint.From(tasks.Where(t => t.Selected), cancelled).ToJson())!;
        Assert.Equal(NewPcState.Pending, cp.Find("tweak:a")!.State);
        // The failed vc and the cancelled tweak:a are retried.
        Assert.Equal(new[] { "vc", "tweak:a" }, NewPcRunLogic.RetryCandidates(tasks, cancelled).Select(t => t.Id).Where(i => i != "app:off"));
    }

    [Fact]
    public void Order_DependenciesAndAntivirusLast()
    {
        var av = T("app:Avast.Free", NewPcStage.App);   // AntivirusLogic classifies "Avast" as antivirus
        var chrome = T("app:Google.Chrome", NewPcStage.App);
        var ext = T("bext:ublock", NewPcStage.App);
        var rt = T("rt", NewPcStage.Runtime);
        // Runtime first, the browser before its extension, antivirus last, whatever the input
        // order.
        var auto = NewPcOrder.Auto(new[] { av, ext, chrome, rt });
        Assert.Equal(new[] { rt, chrome, ext, av }, auto);
        Assert.Empty(NewPcOrder.Check(auto));
        var bad = new List<NewPcTask> { ext, chrome, av, rt };
        Assert.NotEmpty(NewPcOrder.Check(bad));
        Assert.Empty(NewPcOrder.Check(NewPcOrder.Fix(bad)));
        // A custom order keeps the slots of the named lines only.
        var a = T("a", NewPcStage.Tweak); var b = T("b", NewPcStage.Tweak); var c = T("c", NewPcStage.Tweak);
        // Only the named lines trade places (c takes a's slot and a takes c's); b keeps its slot.
        Assert.Equal(new[] { c, b, a }, NewPcOrder.ApplyCustom(new[] { a, b, c }, new[] { "c", "a" }));
    }

    [Fact]
    public async Task Rules_FireOnResultAndRefuseLoops()
    {
        var plan = new[] { T("a", NewPcStage.Tweak, 1), T("b", NewPcStage.Tweak, 2), T("c", NewPcStage.Tweak, 3), T("d", NewPcStage.Tweak, 4) };
        var rules = new List<NewPcRule>
        {
            new() { After = "a", When = NewPcRuleWhen.Failed, Action = NewPcRuleAction.Skip, Target = "b" },
            new() { After = "a", When = NewPcRuleWhen.Failed, Action = NewPcRuleAction.RunNext, Target = "d" },
            new() { After = "c", When = NewPcRuleWhen.Finished, Action = NewPcRuleAction.Stop },
        };
        // Lines listed in the set fail in the simulation. a fails, so d is brought forward
        // (RunNow) and b skipped. The stop after c then ends the run.
        var steps = await NewPcSimulation.RunAsync(plan, rules, new HashSet<string> { "a" });
        Assert.Equal(new[] { "a:Failed", "d:Success", "b:Skipped", "c:Success" }, steps.Select(s => s.Task.Id + ":" + s.Task.State));
        Assert.True(steps[1].RunNow);
        // The simulation works on copies.
        Assert.Equal(NewPcState.Pending, plan[0].State);                    // the caller's plan is untouched
        // Succeeding instead: the failure rules do not fire.
        var ok = await NewPcSimulation.RunAsync(plan, rules);
        Assert.Equal(new[] { "a", "b", "c", "d" }, ok.Select(s => s.Task.Id));
        Assert.Equal(NewPcState.Skipped, ok[3].Task.State);                  // stopped by the rule after c
        // Editing rules: a loop, a target that runs first, or a twin is refused.
        var p = plan.ToList();
        var back = new NewPcRule { After = "d", When = NewPcRuleWhen.Success, Action = NewPcRuleAction.RunNext, Target = "a" };
        // A RunNext back to a line that runs earlier is refused.
        Assert.NotNull(NewPcOrder.RuleProblem(back, p, rules));
        var cd = new NewPcRule { After = "c", When = NewPcRuleWhen.Success, Action = NewPcRuleAction.RunNext, Target = "d" };
        // c brings d forward while d skips c, which is a loop and is refused; against the original
        // rules the same rule is fine.
        Assert.NotNull(NewPcOrder.RuleProblem(cd, p, new[] { new NewPcRule { After = "d", When = NewPcRuleWhen.Success, Action = NewPcRuleAction.Skip, Target = "c" } }));
        Assert.Null(NewPcOrder.RuleProblem(cd, p, rules));
        // A rule identical to one already present is refused as a twin.
        Assert.NotNull(NewPcOrder.RuleProblem(rules[0], p, rules));
    }

    [Fact]
    public void RulePlan_SolveReportsWhatTheRulesDoToEachResult()
    {
        var a = T("a", NewPcStage.Tweak, 1); var b = T("b", NewPcStage.Tweak, 2); var c = T("c", NewPcStage.Tweak, 3); var d = T("d", NewPcStage.Tweak, 4);
        var plan = new NewPcActionPlan(new[] { a, b, c, d }, new List<NewPcRule>
        {
            new() { A = "a", When = NewPcRuleWhen.Failed, Act = NewPcRuleAction.Skip, T = "c" },
            new() { A = "a", When = NewPcRuleWhen.Failed, Act = NewPcRuleAction.RunNext, T = "d" },
            new() { A = "b", When = NewPcRuleWhen.Success, Act = NewPcRuleAction.Stop },
        });
        // a fails: c is skipped and d brought forward; then b succeeds and its stop leaves c out.
        Assert.Equal(new[] { "c:False", "d:True", "c:False" }, plan.Solve(new[] { "b", "c", "d" }, new[] { "a" }).Select(x => x.Task.Id + ":" + x.Act));
        Assert.Equal(NewPcState.Pending, a.State);                           // the plan's own tasks are untouched
    }

    [Fact]
    public void Defaults_NeverOverrideAClickAndGroupsReadTheirChildren()
    {
        var def = new NewPcTask { Id = "app:x", DefaultSelected = true };
        var present = new NewPcTask { Id = "app:y", DefaultSelected = true }; present.Set(NewPcState.Present);
        var touched = new NewPcTask { Id = "app:z", DefaultSelected = true, Touched = true };
        // Present lines and lines the user already clicked are never seeded as selected.
        NewPcPlan.ApplyDefaults(new[] { def, present, touched });
        Assert.Equal((true, false, false), (def.Selected, present.Selected, touched.Selected));
        def.Selected = false;
        NewPcPlan.ApplyDefaults(new[] { def });                                // seeded once only
        Assert.False(def.Selected);
        // A mixed group reads as indeterminate (null), and an empty group as unchecked.
        Assert.Null(NewPcPlan.GroupCheck(new[] { T("a", NewPcStage.App), T("b", NewPcStage.App, sel: false) }));
        Assert.False(NewPcPlan.GroupCheck(Array.Empty<NewPcTask>()));
        // Failed outranks NeedsReboot. Present counts with Success. An all-Unsupported group has
        // no state.
        Assert.Equal(NewPcState.Failed, NewPcPlan.GroupState(new[] { T("a", 0, state: NewPcState.Failed), T("b", 0, state: NewPcState.NeedsReboot) }));
        Assert.Equal(NewPcState.Success, NewPcPlan.GroupState(new[] { T("a", 0, state: NewPcState.Present), T("b", 0, state: NewPcState.Success) }));
        Assert.Null(NewPcPlan.GroupState(new[] { T("a", 0, state: NewPcState.Unsupported) }));
    }

    [Fact]
    public void Checkpoint_DropsSecretsAndIgnoresABrokenFile()
    {
        var t = T("office:deploy", NewPcStage.Office, state: NewPcState.Success);
        t.Options["productKey"] = "AAAAA"; t.Options["apps"] = "Word";
        var cp = NewPcCheckpoint.From(new[] { t });
        // The product key is left out of the saved checkpoint.
        Assert.DoesNotContain("AAAAA", cp.ToJson());
        Assert.Null(NewPcCheckpoint.FromJson("{ broken"));
        // Changing the choice reopens a settled line.
        t.Options["apps"] = "Word.Excel";
        // Changing a chosen option reopens a line the checkpoint had settled.
        Assert.True(cp.Invalidate(t));
        Assert.Equal(NewPcState.Pending, cp.Find(t.Id)!.State);
        Assert.False(NewPcRunLogic.KeepDoneFromCheckpoint(t, new NewPcCheckpoint.Item { Id = t.Id, State = NewPcState.Success }, false));
    }
    [Fact]
    public void PowerRules_HibernateOffTakesFastStartupOffAndReadBackChecks()
    {
        // Hibernate planned off: Fast Startup cannot stay on, whether it was planned on or is on now.
        Assert.True(NewPcPowerRules.FastStartupOnLocked(true, false));
        Assert.Equal((true, true, false), NewPcPowerRules.ResolveFastStartup(true, false, true, true, null));
        Assert.Equal((true, true, false), NewPcPowerRules.ResolveFastStartup(true, false, false, false, true));
        Assert.False(NewPcPowerRules.ResolveFastStartup(true, false, false, false, false).Changed);
        Assert.False(NewPcPowerRules.ResolveFastStartup(true, true, true, true, null).Changed);
        // The battery cards follow the planned Hibernate choice, else what the PC has now.
        Assert.True(NewPcPowerRules.BatteryHibernateOff(true, false, true));
        Assert.False(NewPcPowerRules.BatteryHibernateOff(false, false, null));
        // Read-back after the run: a switch that did not move fails; Hibernate kept on for Fast Startup is explained.
        Assert.Null(NewPcPowerRules.FinalCheck("win:hibernate", NewPcState.Success, false, false, false));
        Assert.Equal(NewPcState.Failed, NewPcPowerRules.FinalCheck("win:faststartup", NewPcState.Success, false, true, false)!.Value.State);
        Assert.Equal(NewPcState.NeedsAction, NewPcPowerRules.FinalCheck("win:hibernate", NewPcState.Present, false, true, true)!.Value.State);
        Assert.Null(NewPcPowerRules.FinalCheck("win:hibernate", NewPcState.Failed, false, true, false));
    }
    [Fact]
    public void ProfileArgument_TakesThePathAndTheUnattendedFlag()
    {
        Assert.True(ProfileLaunch.TryHandle(new[] { "--profile", "run.json", "--unattended" }, out var p, out var u));
        Assert.True(u);
        // The profile path is turned into a full path against the current directory.
        Assert.Equal(System.IO.Path.GetFullPath("run.json"), p);
        // The inline form, quotes trimmed; the last one wins.
        Assert.True(ProfileLaunch.TryHandle(new[] { "--profile=a.json", "--profile=\"b.json\"" }, out p, out _));
        Assert.EndsWith("b.json", p);
        // A flag is never taken as the path; no path means nothing to run.
        Assert.False(ProfileLaunch.TryHandle(new[] { "--profile", "--unattended" }, out p, out u));
        Assert.True(u);
        Assert.Null(p);
        // Null arguments return false, not throwing.
        Assert.False(ProfileLaunch.TryHandle(null!, out _, out _));
    }

    [Fact]
    public void PickerFuzzyMatch_PassesTyposAndDropsOtherWords()
    {
        // The app picker lets a tickable row in on a near spelling once AI search has answered.
        var hay = "Mozilla Firefox Mozilla Firefox Mozilla Mozilla.Firefox";
        Assert.True(SysInfoWpf.Services.Ai.AiSearchHook.FuzzyScore("fierfox", hay) >= SysInfoWpf.Services.Ai.AiSearchHook.FuzzyPass);
        // Diacritics are folded, so the Vietnamese query matches its unaccented form.
        Assert.True(SysInfoWpf.Services.Ai.AiSearchHook.FuzzyScore("Trình duyệt", "trinh duyet web") >= SysInfoWpf.Services.Ai.AiSearchHook.FuzzyPass);
        Assert.True(SysInfoWpf.Services.Ai.AiSearchHook.FuzzyScore("photo editor", hay) < SysInfoWpf.Services.Ai.AiSearchHook.FuzzyPass);
        // An empty query scores 0.
        Assert.Equal(0, SysInfoWpf.Services.Ai.AiSearchHook.FuzzyScore("", hay));
    }

    [Fact]
    public void Profile_SavedFromThePlanOpensIntact_AndAnEditedOneIsFlaggedOrRefused()
    {
        var app = T("app:7zip", NewPcStage.App); app.Options["wingetId"] = "7zip.7zip"; app.Approved = "24.08";
        var tw = T("tweak:show_ext", NewPcStage.Tweak); tw.Options["want"] = "on"; tw.Options["productKey"] = "AAAAA";
        // The profile name is trimmed, unselected lines are left out, and secret options such as
        // productKey are dropped.
        var p = ProfilePlanLogic.FromTasks(new[] { app, tw, T("app:off", NewPcStage.App, sel: false) }, " Mine ", null, DateTime.UtcNow);
        Assert.Equal(("7zip.7zip", "24.08"), (p.Software.Single().Id, p.Software.Single().Version));
        Assert.Equal(new[] { "want" }, p.Settings.Single().Options.Keys);                 // a secret is never saved
        var json = ProfileFormat.Serialize(p);
        var opened = ProfileFormat.Parse(json);
        Assert.Equal((ProfileOpenStatus.Ok, "Mine"), (opened.Status, opened.Profile!.Name));
        Assert.Null(ProfileFormat.Validate(opened.Profile));
        // Edited by hand: it still opens, flagged with the changed item; a command smuggled into an option is refused.
        var edited = ProfileFormat.Parse(json.Replace("\"24.08\"", "\"99.0\""));
        Assert.Equal((ProfileOpenStatus.Modified, "software:7zip.7zip"), (edited.Status, edited.Diff.Single().Key));
        // The edits rely on the serializer writing "want": "on" with one space. If that format
        // changes, the Replace matches nothing and these checks no longer exercise an edit.
        var bad = ProfileFormat.Parse(json.Replace("\"want\": \"on\"", "\"want\": \"on & calc.exe\""));
        Assert.Equal((ProfileOpenStatus.Rejected, false), (bad.Status, bad.CanRun));
    }

    [Fact]
    public void BitLocker_DecryptsOnlyAnEncryptedOsDriveOnMainsPower()
    {
        BlVolume Os(int conversion, int protection = 1) => new() { Drive = "C:", VolumeType = 0, Conversion = conversion, Protection = protection, Lock = 0, Protectors = new() { BitLockerProtectors.Kind.Tpm } };
        // OsVolume picks the entry for the system drive "C:\\" and ignores the D: volume.
        var os = NewPcSystemLogic.OsVolume(new[] { new BlVolume { Drive = "D:", VolumeType = 1, Conversion = 1 }, Os(1) }, "C:\\");
        Assert.Equal(NewPcState.Pending, NewPcSystemLogic.BitLockerPrecheck(true, true, false, os).State);        // go ahead
        Assert.Equal(NewPcState.Present, NewPcSystemLogic.BitLockerPrecheck(true, true, true, Os(0, 0)).State);   // already decrypted
        Assert.Equal(NewPcState.Unsupported, NewPcSystemLogic.BitLockerPrecheck(true, true, true, os).State);     // left to the organisation
        os!.Protectors!.Add(BitLockerProtectors.Kind.TpmPin);
        Assert.Equal(NewPcState.Present, NewPcSystemLogic.BitLockerPrecheck(true, true, false, os).State);       // user's PIN: kept on
        // A machine with a battery on battery power must be plugged in first. A machine without a
        // battery is never gated.
        Assert.Equal(NewPcState.NeedsAction, NewPcSystemLogic.BitLockerPowerGate(hasBattery: true, onAc: false)!.Value.State);
        Assert.Null(NewPcSystemLogic.BitLockerPowerGate(hasBattery: true, onAc: true));
        Assert.Null(NewPcSystemLogic.BitLockerPowerGate(hasBattery: false, onAc: false));
    }

    [Fact]
    public void WuBlock_ReadBackMustMatchTheChosenMode()
    {
        Assert.Equal(NewPcState.Success, NewPcSystemLogic.WuVerify(allowStore: true, hardBlocked: false, storeFriendlyBlocked: true, hardPartial: false).State);
        Assert.Equal(NewPcState.Success, NewPcSystemLogic.WuVerify(false, true, false, false).State);
        Assert.Equal(NewPcState.Failed, NewPcSystemLogic.WuVerify(true, true, false, false).State);    // Store hard-blocked though kept was chosen
        Assert.Equal(NewPcState.Failed, NewPcSystemLogic.WuVerify(false, false, true, false).State);   // hard block not reached
        Assert.Equal(NewPcState.Failed, NewPcSystemLogic.WuVerify(true, false, false, true).State);    // only partly blocked
    }

    [Fact]
    public void Office_PlanOptionsBecomeAValidInstallRequest_AndNoProductMeansNoRequest()
    {
        var o = new Dictionary<string, string>
        {
            [NewPcOffice.ProductKey] = "m365-apps-business", [NewPcOffice.AppsKey] = "Word.Excel.Teams",
            [NewPcOffice.LangKey] = "VI-VN", [NewPcOffice.ArchKey] = "X64",
            [NewPcOffice.ChannelKey] = "MonthlyEnterprise", [NewPcOffice.AddOnsKey] = "visio.bogus", [NewPcOffice.KeepCacheKey] = "1",
        };
        // The work folder is trimmed, the language lower-cased and the architecture read without
        // regard to case. Apps outside the product and the unknown "bogus" add-on are dropped.
        var r = NewPcOffice.Request(o, @" C:\cache ", NewPcOffice.KeepCache(o) ?? false)!;   // as the Office step calls it
        Assert.Equal(new[] { OfficeApp.Word, OfficeApp.Excel }, r.Apps);      // Teams is not in this product
        Assert.Equal(("m365-apps-business", "vi-vn", OfficeArch.X64, "MonthlyEnterprise", "visio", @"C:\cache", true),
            (r.Product.Key, r.Languages.Single(), r.Arch, r.Channel, r.AddOns.Single(), r.WorkDir, r.KeepCache));
        Assert.Equal(OfficeErrorCode.None, OfficeConfigXml.Validate(r, true, out _));
        // An empty product gives no request, so the step is skipped.
        Assert.Null(NewPcOffice.Request(new Dictionary<string, string> { [NewPcOffice.ProductKey] = "" }, "C:\\cache"));  // step is skipped
    }

    [Fact]
    public void BrowserExt_ProfilePickMapsToTheCatalogEntry_AndStateFollowsTheBrowsers()
    {
        const string id = "cjpalhdlnbpafiamejdnhcphjbkeiagm";
        var ublock = new BrowserExtension { Id = "ublock", Name = "uBlock Origin", ChromeId = id, NewPcDefault = true };
        var web = ExtWebSearchLogic.ToExtension(new ExtWebItem { Id = id, Name = "uBlock" })!;
        // A web pick with the same Chrome id must not stand in for the catalog line.
        Assert.Same(ublock, NewPcBrowserExt.CatalogMatch(new[] { web, ublock }, id));   // a web pick never stands for the catalog line
        Assert.Null(NewPcBrowserExt.CatalogMatch(new[] { web }, id));
        Dictionary<BrowserKind, ExtBrowserState> S(ExtBrowserState c, ExtBrowserState e) =>
            new() { [BrowserKind.Chrome] = c, [BrowserKind.Edge] = e };
        // A browser that is absent does not hold the line back. Installed wherever a browser
        // exists is Present.
        Assert.Equal(NewPcState.Present, NewPcBrowserExt.BaseState(S(ExtBrowserState.Installed, ExtBrowserState.NoBrowser)).State);
        var some = NewPcBrowserExt.BaseState(S(ExtBrowserState.Installed, ExtBrowserState.NotInstalled));   // Edge still to do
        Assert.Equal((NewPcState.Pending, ""), (some.State, some.En));
        // With no usable Chrome or Edge, the line stays Pending with an explanation.
        var none = NewPcBrowserExt.BaseState(S(ExtBrowserState.NoBrowser, ExtBrowserState.Unsupported));
        Assert.Equal(NewPcState.Pending, none.State);
        Assert.Contains("no matching Chrome / Edge", none.En);
    }
}
