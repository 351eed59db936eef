using SysInfoWpf.Services.NewPc;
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
        public double Drift = 45;   // local clock ahead of network time
        public bool TimeSet, AutoTzOff;
        private static readonly DateTime Net = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

        public bool IsAdmin => Admin;
        public string LiveTimeZoneId() => Zone;
        public string RegistryTimeZoneId() => RegZone;
        public bool DisableAutoTimeZone() => AutoTzOff = true;
        public bool SetTimeZoneApi(string id) { if (ApiWorks) Zone = RegZone = id; return ApiWorks; }
        public bool SetTimeZoneTzutil(string id) { if (TzutilWorks) Zone = RegZone = id; return TzutilWorks; }
        public bool SetTimeZoneRegistry(string id) { if (RegistryWorks) RegZone = id; return RegistryWorks; }
        public void EnsureTimeService() { }
        public DateTime UtcNow => Net.AddSeconds(Drift);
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
        var rr = VnTimeLogic.Run(reg);
        Assert.Equal(("registry", NewPcState.NeedsReboot), (rr.TzMethod, rr.State));
        // Every way refused, or no network time: failed.
        Assert.Equal(NewPcState.Failed, VnTimeLogic.Run(new FakeTime { ApiWorks = false, TzutilWorks = false, RegistryWorks = false }).State);
        var offline = new FakeTime { Online = false };
        Assert.Equal(NewPcState.Failed, VnTimeLogic.Run(offline).State);
        Assert.False(offline.TimeSet);
        // A clock within 2 s is left alone.
        var close = new FakeTime { Zone = VnTimeLogic.VnTimeZoneId, Drift = 1 };
        Assert.Equal(("already", NewPcState.Success), (VnTimeLogic.Run(close).TzMethod, VnTimeLogic.Run(close).State));
        Assert.False(close.TimeSet);
        // Network sources must agree: a lone outlier is dropped; a single value agrees with nothing.
        Assert.Equal(0.5, VnTimeLogic.Consensus(new double[] { -3, 0.5, 1, 200 }));
        Assert.Null(VnTimeLogic.Consensus(new double[] { 5 }));
        Assert.False(VnTimeLogic.Plausible(new DateTime(2001, 1, 1)));
    }

    [Fact]
    public void VcRedist_ClassifiesInstalledAgainstApproved()
    {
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
        Assert.Equal(0.5, v.Fraction);
        Assert.Equal(0, new NewPcPlanView(new[] { It(NewPcPlanStatus.Present) }).Fraction);
    }

    [Fact]
    public void Wizard_StopMarksUnfinishedItemsForRetry()
    {
        var s = new WizardState { Mode = PickMode.Multi };
        Assert.Equal(WizardStep.Pick, WizardLogic.Go(s, WizardStep.Review));   // nothing picked
        WizardLogic.Toggle(s, "a"); WizardLogic.Toggle(s, "b"); WizardLogic.Toggle(s, "c");
        s.Agreed = true;
        Assert.True(WizardLogic.CanStart(s));
        WizardLogic.Begin(s, s.Selected);
        Assert.False(s.Agreed);                                               // asked again next time
        WizardLogic.Report(s, new WizardItemState("a", WizardItemKind.Done));
        WizardLogic.Report(s, new WizardItemState("b", WizardItemKind.Running, percent: 50));
        WizardLogic.Report(s, new WizardItemState("zz", WizardItemKind.Failed)); // not in the run: ignored
        Assert.Equal(50, WizardLogic.OverallPercent(s));
        WizardLogic.End(s, cancelled: true);
        Assert.Equal(new[] { "b", "c" }, WizardLogic.RetrySet(s).OrderBy(x => x));
        Assert.True(WizardLogic.Stopped(s) && WizardLogic.RetryIsPrimary(s));
        // Single mode: a new pick replaces the old one; Action mode has no selection.
        var one = new WizardState { Mode = PickMode.Single };
        WizardLogic.Toggle(one, "x"); WizardLogic.Toggle(one, "y");
        Assert.Equal(new[] { "y" }, one.Selected);
        Assert.False(WizardLogic.Toggle(new WizardState { Mode = PickMode.Action }, "x"));
    }
}
