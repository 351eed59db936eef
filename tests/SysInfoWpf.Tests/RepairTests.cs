using SysInfoWpf.Services;
using Xunit;
using static SysInfoWpf.Services.TweakLogic;

namespace SysInfoWpf.Tests;

// Repair area: tweaks (apply → undo), Defender fix plan, driver block lists, startup restore,
// full check history, help catalog, licence pick, block-restore summary, self-heal sensor sanity,
// DNS presets (set, read back, show the active one), repair by symptom.
public class RepairTests
{
    /// <summary>An in-memory registry for the tweak engine.</summary>
    private sealed class FakeReg : IReg
    {
        public readonly Dictionary<RegRef, (Kind Kind, string Value)> Values = new();
        public Snapshot? Read(RegRef r) => Values.TryGetValue(r, out var v) ? new Snapshot(true, v.Kind, v.Value) : new Snapshot(false, Kind.String, null);
        public void Write(RegRef r, Kind k, string v) => Values[r] = (k, v);
        public void Delete(RegRef r) => Values.Remove(r);
    }

    [Fact]
    public void Tweak_ApplyThenUndo_PutsTheOriginalValueBack()
    {
        var t = Catalog.Single(x => x.Id == "show_ext");
        var op = t.Ops.Single();
        var reg = new FakeReg();
        reg.Values[op.Ref] = (op.Kind, "1");   // extensions hidden before
        var store = new Store();

        var applied = TweakPresets.Run(new[] { t }, false, reg, store, false, _ => { });
        Assert.Equal(Outcome.Success, applied.Single().outcome);
        Assert.Equal("0", reg.Values[op.Ref].Value);
        Assert.True(store.ContainsKey("show_ext"));

        var undone = TweakPresets.Run(new[] { t }, true, reg, store, false, _ => { });
        Assert.Equal(Outcome.Success, undone.Single().outcome);
        Assert.Equal("1", reg.Values[op.Ref].Value);
    }

    [Fact]
    public void TweakPresets_EveryPresetIdIsInTheCatalog()
    {
        var ids = Catalog.Select(t => t.Id).ToHashSet();
        foreach (var (preset, list) in TweakPresets.Ids)
            Assert.All(list, id => Assert.True(ids.Contains(id), preset + ": " + id));
    }

    [Fact]
    public void Defender_PolicyThatDisablesIt_IsRemovedUnlessTheOrganisationOwnsIt()
    {
        var snap = new DefenderSnapshot();
        snap.PolicyValues![@"Windows Defender\DisableAntiSpyware"] = 1;
        DefenderLogic.ApplyPsOutput(snap, "AM=True\nRTP=False\nEXP=N/A");

        Assert.False(snap.Mp!.RealTimeProtectionEnabled);
        Assert.Empty(snap.ExclusionPaths);
        var plan = DefenderLogic.BuildPlan(snap);
        Assert.Contains(DefenderLogic.StepKind.RemovePolicies, plan.Steps);
        var ops = DefenderLogic.BuildRegOps(snap, plan.Steps);
        Assert.Contains(ops, o => o.Delete && o.Value == "DisableAntiSpyware" && o.Key == DefenderLogic.PolicyRoot + @"\Windows Defender");

        snap.DomainJoined = true;
        Assert.DoesNotContain(DefenderLogic.BuildRegOps(snap, new[] { DefenderLogic.StepKind.RemovePolicies }), o => o.Why.StartsWith("policy:"));
    }

    [Fact]
    public void Defender_AnotherActiveAntivirus_BlocksTheFix()
    {
        var snap = new DefenderSnapshot();
        // productState 0x41000: bits 12-15 = 1, active.
        DefenderLogic.ApplyPsOutput(snap, "AM=False\nAVP=266240|Other AV|C:\\other\\av.exe\nAVP=bad|Ignored");
        Assert.Single(snap.AvProducts);
        var plan = DefenderLogic.BuildPlan(snap);
        Assert.True(plan.Blocked);
        Assert.Empty(plan.Steps);
    }

    [Fact]
    public void DriverBlock_UnblockAllKeepsIdsEvvovoDidNotAdd()
    {
        var (pass, owned, mark) = DriverBlockVerify.PlanAdd(new[] { "PCI\\FOREIGN" }, Array.Empty<string>(), new[] { "PCI\\GPU", "pci\\foreign" });
        Assert.Equal(new[] { "PCI\\FOREIGN", "PCI\\GPU" }, pass);
        Assert.Equal(new[] { "PCI\\GPU" }, mark);
        Assert.Equal(new[] { "PCI\\FOREIGN" }, DriverBlockVerify.SurvivorsAfterUnblock(pass, owned.Contains));
    }

    [Fact]
    public void StartupRestore_DecidesByWhatIsThereNow()
    {
        Assert.Equal(StartupRestoreLogic.RestoreDecision.Absent, StartupRestoreLogic.DecideRestore(null, "\"C:\\a.exe\""));
        Assert.Equal(StartupRestoreLogic.RestoreDecision.Same, StartupRestoreLogic.DecideRestore("\"C:\\a.exe\"", "\"C:\\a.exe\""));
        Assert.Equal(StartupRestoreLogic.RestoreDecision.Conflict, StartupRestoreLogic.DecideRestore("\"C:\\other.exe\"", "\"C:\\a.exe\""));
        Assert.True(StartupRestoreLogic.IsDisabledData(new byte[] { 3, 0 }));
        Assert.False(StartupRestoreLogic.IsDisabledData(new byte[] { 2, 0 }));
    }

    [Fact]
    public void FullCheck_SessionIsSavedListedAndDeleted()
    {
        var root = Path.Combine(Path.GetTempPath(), "fullcheck-" + Guid.NewGuid().ToString("N"));
        var saved = FullCheckStore.Root;
        FullCheckStore.Root = root;
        try
        {
            var s = FullCheckService.CreateSession();
            Assert.NotEmpty(s.Steps);
            s.Steps[0].Verdict = CheckVerdict.Failed;
            s.Steps[1].Verdict = CheckVerdict.Passed;
            Assert.NotEqual("", FullCheckService.RecommendationFor(s.Steps[0].Id));
            FullCheckStore.Save(s);
            File.WriteAllText(Path.Combine(root, "broken.json"), "{not json");

            var back = Assert.Single(FullCheckStore.Recent(10));
            Assert.Equal(s.Id, back.Id);
            Assert.Equal((2, 1, 1), (back.Finished, back.Passed, back.Failed));

            FullCheckStore.Delete(s.Id);
            Assert.Empty(FullCheckStore.Recent(10));
            Assert.Throws<ArgumentException>(() => FullCheckStore.Delete("..\\x"));
        }
        finally
        {
            FullCheckStore.Root = saved;
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void HelpCatalog_ToolsEntriesAreRegistered()
    {
        Assert.NotNull(HelpCatalog.Get("tools.web"));
        Assert.Empty(HelpCatalog.DuplicateKeys);
        Assert.Null(HelpCatalog.Judge("no.such.key", "1"));
    }

    [Fact]
    public void RepairParsers_PicksTheLicensedProduct()
    {
        Assert.Equal(2, RepairParsers.PickLicenseIndex(new List<uint> { 0, 5, 1 }));
        Assert.Equal(1, RepairParsers.PickLicenseIndex(new List<uint> { 0, 5 }));
        Assert.Equal(-1, RepairParsers.PickLicenseIndex(new List<uint>()));
    }

    [Fact]
    public void BlockRestore_SummaryCountsFailures()
    {
        Assert.Contains("2", BlockRestoreService.BuildSummary(2, true));
        Assert.DoesNotContain("could not", BlockRestoreService.BuildSummary(0, true));
    }

    [Fact]
    public void SelfHeal_SensorSanityKeepsRawRegisterValuesOut_AndFlagsAdminOnlyZeros()
    {
        Assert.False(SensorSanity.Plausible(SensorKind.Temperature, 0));
        Assert.True(SensorSanity.Plausible(SensorKind.Temperature, 0, "Core #1 Distance to TjMax"));
        Assert.False(SensorSanity.Plausible(SensorKind.Power, 4.29e9));
        Assert.False(SensorSanity.Plausible(SensorKind.Fan, double.NaN));
        Assert.False(SensorSanity.PlausibleGpuPower(300, 0, "NVIDIA GeForce RTX 4070 Laptop GPU"));
        Assert.False(SensorSanity.PlausibleGpuPower(200, 60, "NVIDIA GeForce RTX 3060"));
        Assert.True(SensorSanity.PlausibleGpuPower(300, 0, "NVIDIA GeForce RTX 4090"));

        Assert.True(SensorSanity.NeedsAdminForRaplZero(SensorKind.Power, "Cpu", "CPU Package", 0, isElevated: false));
        Assert.False(SensorSanity.NeedsAdminForRaplZero(SensorKind.Power, "Cpu", "CPU DRAM", 0, isElevated: false));
        Assert.False(SensorSanity.NeedsAdminForRaplZero(SensorKind.Power, "Cpu", "CPU Package", 0, isElevated: true));

        Assert.Equal(new[] { "CPU #1", "Fan #2", "cpu #2", "Pump" },
            SensorSanity.FanDisplayNames(new[] { "Fan Speed Sensor: CPU", "", "cpu", "Pump" }));
        Assert.Equal((500d, 1d, 5000d), (SensorSanity.AvgWeightMs(1000, 0), SensorSanity.AvgWeightMs(900, 1000), SensorSanity.AvgWeightMs(70000, 1000)));
    }

    [Fact]
    public void DnsPreset_EachOfferedPresetReadsBackAsSetAndActive()
    {
        foreach (var p in DnsPresetLogic.Presets)
        {
            var (v6p, v6s) = DnsPresetLogic.Ipv6For(p.Primary);
            Assert.NotNull(v6p);
            var v4 = DnsPresetLogic.CheckServers(p.Primary + "," + p.Secondary, p.Primary, p.Secondary);
            var v6 = DnsPresetLogic.CheckServers(v6p + " " + v6s, v6p, v6s);
            Assert.Equal(DnsPresetLogic.DnsOutcome.Success, DnsPresetLogic.Combine(new[] { DnsPresetLogic.NicOutcome(v4.Primary, v4.Secondary, v6.Primary, v6.Secondary) }, true));
            Assert.Equal(p.Primary, DnsPresetLogic.ActivePreset(p.Primary + "," + p.Secondary, ""));
        }
        // Back to DHCP: no static server may remain.
        Assert.Equal((false, false), DnsPresetLogic.CheckServers("1.1.1.1", null, null));
        Assert.Equal("dhcp", DnsPresetLogic.ActivePreset("  ", ""));
    }

    [Fact]
    public void DnsPreset_SecondAddressMapsToItsPairAndOtherServersAreCustom()
    {
        Assert.Equal("8.8.8.8", DnsPresetLogic.ActivePreset("8.8.4.4, 8.8.8.8", ""));
        Assert.Equal("", DnsPresetLogic.ActivePreset("9.9.9.9", ""));
    }

    [Fact]
    public void DnsPreset_WrongIpv4PrimaryFailsTheAdapterAndAnyOtherMissIsPartial()
    {
        Assert.Equal(DnsPresetLogic.DnsOutcome.Failed, DnsPresetLogic.NicOutcome(false, true, true, true));
        Assert.Equal(DnsPresetLogic.DnsOutcome.Partial, DnsPresetLogic.NicOutcome(true, true, false, true));
    }

    /// <summary>A PC for the symptom engine: services stop and start as net.exe is told, folders rename.</summary>
    private sealed class FakeSymptomHost : ISymptomHost, IProcRunner
    {
        public readonly Dictionary<string, SvcInfo> Svc = SymptomEngine.WuServices.ToDictionary(s => s, _ => new SvcInfo { Exists = true, StartType = 3, State = "Running" });
        public readonly HashSet<string> Dirs = new() { Path.Combine("/win", "SoftwareDistribution"), Path.Combine("/win", "System32", "catroot2") };
        public readonly List<string> Renamed = new();
        public WuLockInfo Lock = new() { ReadOk = true };
        public bool IsAdmin => true;
        public bool Is64BitOs => true;
        public string WindowsDir => "/win";
        public string TempDir => "/tmp";
        public DateTime Now => new(2026, 12, 13, 10, 0, 0);
        public SvcInfo Service(string name) => Svc.TryGetValue(name, out var s) ? s : SvcInfo.Missing;
        public WuLockInfo ReadWuLock() => Lock;
        public bool DirectoryExists(string path) => Dirs.Contains(path);
        public bool FileExists(string path) => false;
        public bool Rename(string path, string newName, out string error) { error = ""; Renamed.Add(newName); return Dirs.Remove(path); }
        public void TryDelete(string path) { }
        public int? ReadHklmDword(string key, string value, bool view32) => null;
        public DownloadResult Download(string url, string destPath) => new();
        public SignatureInfo Signature(string path) => new();
        public IProcRunner Runner => this;
        public ProcResult Run(string file, IReadOnlyList<string> args, int timeoutMs, bool captureStdout = true)
        {
            if (args.Count > 1 && args[0] is "stop" or "start") Svc[args[1]].State = args[0] == "stop" ? "Stopped" : "Running";
            return new ProcResult { Started = true, ExitCode = 0 };
        }
    }

    [Fact]
    public void Symptom_WindowsUpdate_DiagnoseFixAndRediagnose()
    {
        var h = new FakeSymptomHost();
        var plan = SymptomEngine.Diagnose(Symptom.WindowsUpdate, h);
        Assert.True(plan.CanRun);
        var rep = SymptomEngine.Execute(plan, h);
        Assert.True(rep.Ran && rep.Verified);
        Assert.Equal(new[] { "SoftwareDistribution.evvovo-20261213-100000", "catroot2.evvovo-20261213-100000" }, h.Renamed);
        Assert.All(SymptomEngine.WuServices, s => Assert.True(h.Service(s).Running));
        // EVVOVO's own pause, set after the plan was shown, is found by the fresh diagnosis: nothing runs.
        h.Lock.SoftPaused = true;
        var refused = SymptomEngine.Execute(plan, h);
        Assert.Equal((false, RepairGate.WuPausedByEvvovo), (refused.Ran, refused.After!.Gate));
    }
}
