using SysInfoWpf.Services;
using Xunit;

namespace SysInfoWpf.Tests;

// GPU page, spec database, engine counters, stress verdict and VRAM test verdict.
public class GpuTests
{
    [Fact]
    public void Collector_FillsCardFromSpecDatabaseByPciId()
    {
        var g = new GpuInfo { VendorId = 0x10DE, DeviceId = 0x2204, Name = "NVIDIA GeForce RTX 3090" };
        GpuCollector.ApplySpecs(g);
        Assert.Equal(1, g.SpecMatchTier);
        Assert.Equal("Ampere", g.Architecture);
        Assert.Equal(DataSource.DatabaseRef, g.ArchitectureSource);
        Assert.Equal(10496, g.CudaCoresCount);
        Assert.True(g.Fp32Tflops > 30);
        Assert.Equal(24, GpuSpecsDb.FindByPciId(0x10DE, 0x2204)!.VramGb);
    }

    [Fact]
    public void Collector_ReappliesSpecsWhenTheDatabaseIsReloaded()
    {
        // This device id is absent from the bundled data, so the card starts at tier 3 with
        // name-only data.
        var g = new GpuInfo { VendorId = 0x10DE, DeviceId = 0xFFF1, Name = "Zeta Reload Probe 77" };
        GpuCollector.ApplySpecs(g);
        Assert.Equal(3, g.SpecMatchTier);
        // The card is handed to a live collector so that the database load below reaches it.
        using var collector = new GpuCollector(new[] { g });
        try
        {
            Assert.True(GpuSpecsDb.LoadRemoteSpecsFromJson(
                "{\"version\":\"t\",\"gpus\":[{\"vendor\":\"nvidia\",\"name\":\"Zeta Reload Probe 77\",\"device_ids\":[\"0xFFF1\"],\"architecture\":\"Zeta\",\"bus_width_bits\":96}]}") > 0);
            Assert.Equal(1, g.SpecMatchTier);
            Assert.Equal("Zeta", g.Architecture);
            Assert.Equal(96, g.BusWidthBits);
        }
        finally { GpuSpecsDb.Reload(); }
    }

    [Fact]
    public void SpecLookup_FallsBackToNameThenPatternThenReference()
    {
        // A zero device id forces the name match, which is tier 2.
        var byName = GpuSpecsDb.FindSpecs(0x10DE, 0, "NVIDIA GeForce RTX 4060 Laptop GPU");
        Assert.Equal(2, byName.MatchTier);
        Assert.Equal("AD107", byName.Codename);
        // An unlisted wording of an RTX A laptop name resolves through the name patterns.
        Assert.Equal("NVIDIA RTX A2000 Laptop GPU", GpuSpecsDb.FindSpecs(0x10DE, 0, "NVIDIA RTX A2000 Laptop GPU with Max-Q").CommercialName);
        // A device id shared by a whole chip family yields to the SKU the driver names.
        Assert.True(GpuSpecsDb.FindByPciId(0x1002, 0x744C)!.IsFamily);
        Assert.Equal("AMD Radeon RX 7900 XTX", GpuSpecsDb.FindSpecs(0x1002, 0x744C, "AMD Radeon RX 7900 XTX").CommercialName);

        var unknown = GpuSpecsDb.FindSpecs(0x10DE, 0xFFFE, "Made Up GPU 9999");
        Assert.Equal(3, unknown.MatchTier);
        Assert.Equal("Made Up GPU 9999", unknown.CommercialName);
        var g = new GpuInfo { VendorId = 0x10DE, DeviceId = 0xFFFE, Name = "Made Up GPU 9999" };
        GpuCollector.ApplySpecs(g);
        Assert.Equal(GpuSpecsDb.TierLabelReference, g.SpecTierLabel);
        Assert.True(string.IsNullOrEmpty(g.Architecture));
    }

    [Fact]
    public void SpecJson_ValidatesRootAndSkipsBadRecords()
    {
        Assert.False(GpuSpecsDb.Validate("42", out _, out _, out _));
        Assert.False(GpuSpecsDb.Validate("{\"version\":\"1\"}", out _, out _, out _));
        // The second record has no vendor or device ids, so it is skipped and the count is 1.
        Assert.True(GpuSpecsDb.Validate(
            "{\"version\":\"7\",\"gpus\":[{\"vendor\":\"nvidia\",\"name\":\"X\",\"device_ids\":[\"0x2204\"]},{\"name\":\"no vendor\"}]}",
            out int count, out string? version, out _));
        Assert.Equal(1, count);
        Assert.Equal("7", version);
    }

    [Fact]
    public void Collector_DiffKeepsKnownCardsAndReportsAddedAndRemoved()
    {
        var a = new GpuInfo { AdapterLuid = 1, Name = "A" };
        var b = new GpuInfo { AdapterLuid = 2, Name = "B" };
        var c = new GpuInfo { AdapterLuid = 3, Name = "C" };
        // Cards are matched by AdapterLuid, and the old instance is kept, not the new one.
        var change = GpuCollector.Diff(new[] { a, b }, new[] { new GpuInfo { AdapterLuid = 1, Name = "A" }, c }, out var current);
        Assert.NotNull(change);
        Assert.Same(a, current[0]);
        Assert.Same(c, Assert.Single(change!.Added));
        Assert.Same(b, Assert.Single(change.Removed));
        // The same LUIDs give null even though the new card has no name, so a name change is not a
        // change.
        Assert.Null(GpuCollector.Diff(new[] { a }, new[] { new GpuInfo { AdapterLuid = 1 } }, out _));
    }

    [Fact]
    public void EngineMath_SumsProcessesPerEngineAndFiltersLuid()
    {
        var s = new[]
        {
            ("pid_4_luid_0x0_0x1A_phys_0_eng_0_engtype_3D", 30.0),
            ("pid_9_luid_0x0_0x1A_phys_0_eng_0_engtype_3D", 50.0),
            ("pid_9_luid_0x0_0x2B_phys_0_eng_1_engtype_Copy", 90.0),
        };
        // For LUID 0x1A the two 3D processes add up per engine, 30 + 50 = 80. The Copy engine on
        // 0x2B is left out.
        Assert.Equal(80, GpuEngineMath.BusiestEngine(s, 0x1A));
        Assert.Equal(0, GpuEngineMath.TaskManagerUtil(s, 0x77, strictLuid: true));
        // With no matching LUID and no strict flag, all instances count, and the Copy engine's 90
        // beats the summed 80.
        Assert.Equal(90, GpuEngineMath.BusiestEngine(s, 0x77));
    }

    [Fact]
    public void StressVerdict_HotWarmGoodAndUnknown()
    {
        StressVerdict Run(double? temp, bool throttle)
        {
            var s = new StressSession();
            s.Start();
            // Throttling is flagged only in the first 5 of 100 samples, and at 70 °C that alone
            // drops Good to Warm.
            for (int t = 0; t < 100; t++) s.Sample(t, temp, null, 20, 3000, 100, throttle && t < 5);
            return s.Finish(TimeSpan.FromMinutes(2), false, false, "").Verdict;
        }
        Assert.Equal(StressVerdict.Hot, Run(96, false));
        Assert.Equal(StressVerdict.Warm, Run(70, true));
        Assert.Equal(StressVerdict.Good, Run(70, false));
        Assert.Equal(StressVerdict.Unknown, Run(null, false));
    }

    [Fact]
    public void VramVerdict_FailsOnErrorsAndPassesOnlyWhenCovered()
    {
        long free = 8L << 30;
        // 96% of 8 GiB free is allocated in one round, which is enough coverage to pass.
        var full = new GpuVramAutoMax.RunStats { FreeBytesAtStart = free, AllocatedBytes = (long)(free * 0.96), RoundsDone = 1 };
        Assert.Equal(GpuVramAutoMax.Verdict.Pass, GpuVramAutoMax.Judge(full));
        full.BitErrors = 1;
        Assert.Equal(GpuVramAutoMax.Verdict.Fail, GpuVramAutoMax.Judge(full));
        // Three rounds over half the free memory still give only Review, so coverage decides and
        // the round count does not.
        var partial = new GpuVramAutoMax.RunStats { FreeBytesAtStart = free, AllocatedBytes = free / 2, RoundsDone = 3 };
        Assert.Equal(GpuVramAutoMax.Verdict.Review, GpuVramAutoMax.Judge(partial));
    }

    [Fact]
    public void BoardMaker_ComesFromSubsystemVendor()
    {
        Assert.Equal("ASUS", GpuBoardInfo.BoardPartnerText(0x87C11043, 0x10DE));
        // A subsystem vendor equal to the GPU vendor means a reference board, labelled with the
        // chip maker.
        Assert.StartsWith("NVIDIA", GpuBoardInfo.BoardPartnerText(0x147110DE, 0x10DE));
        Assert.Equal("", GpuBoardInfo.BoardPartnerText(0, 0x10DE));
    }

    [Fact]
    public void BurnInVerdict_FailsOnTdrOrHeatAndNeverPassesWithoutTemperature()
    {
        GpuBurnInCore.VerdictKind Run(double temp, bool tdr) => GpuBurnInCore.Evaluate(new GpuBurnInCore.VerdictInput
        {
            Samples = new[] { new GpuBurnInCore.BurnSample(10, temp, 1500, null), new GpuBurnInCore.BurnSample(60, temp, 1500, null) },
            Tdr = tdr, AvgLoadPercent = 99, RanSeconds = 60,
        }).Kind;
        Assert.Equal(GpuBurnInCore.VerdictKind.Fail, Run(70, tdr: true));
        Assert.Equal(GpuBurnInCore.VerdictKind.Fail, Run(95, tdr: false));
        // With no temperature reading, the heat check cannot pass.
        Assert.NotEqual(GpuBurnInCore.VerdictKind.Pass, Run(double.NaN, tdr: false));
    }

    [Fact]
    public void GpuAiTier_FollowsVendorAndSeries()
    {
        GpuAiSupportTier Tier(uint vendor, string name, bool discrete)
        {
            AiHardware.ClassifyGpuAiStatic(vendor, 0, name, discrete, 0, out _, out var tier, out _, out _);
            return tier;
        }
        Assert.Equal(GpuAiSupportTier.DedicatedTensor, Tier(0x10DE, "NVIDIA GeForce RTX 4060", true));
        Assert.Equal(GpuAiSupportTier.ShaderAccelerated, Tier(0x10DE, "NVIDIA GeForce GTX 1650", true));
        Assert.Equal(GpuAiSupportTier.BasicShader, Tier(0x8086, "Intel(R) UHD Graphics 620", false));
    }

    [Fact]
    public void NpuSummary_CriticalFailureMakesNpuUnusable()
    {
        // The last argument marks a check as critical. Info on a non-critical check keeps the
        // summary Ok.
        var checks = new List<NpuCheck> { new("A", NpuCheckState.Pass, "", true), new("B", NpuCheckState.Info, "", false) };
        Assert.Equal(HelpLevel.Ok, NpuCatalog.Summarize(checks).level);
        checks.Add(new NpuCheck("C", NpuCheckState.Fail, "", true));
        Assert.Equal(HelpLevel.Bad, NpuCatalog.Summarize(checks).level);
    }

    [Fact]
    public void NvmlPower_DecodesFieldSamplesAndKeepsOnlyPlausibleWatts()
    {
        // Value type 1 is an integer in milliwatts, 225 500 → 225.5 W. Type 0 is a double in the
        // raw bits, 500.0 → 0.5 W.
        Assert.Equal(225.5, GpuNvmlFormat.FieldMilliwattsToWatts(0, 1, 225_500));
        Assert.Equal(0.5, GpuNvmlFormat.FieldMilliwattsToWatts(0, 0, (ulong)BitConverter.DoubleToInt64Bits(500.0)));
        Assert.Null(GpuNvmlFormat.FieldMilliwattsToWatts(0, 5, 0xFFFFFFFF));   // -1 as a signed int
        Assert.Null(GpuNvmlFormat.FieldMilliwattsToWatts(3, 1, 225_500));      // NVML error
        // The instant field first; power usage when the field is implausible (over 3 × TGP); laptop cap 250 W.
        Assert.Equal(200, GpuNvmlFormat.PickInstant(900, 200, 150, "RTX 4070"));
        // With no TGP, both readings are judged against the 250 W laptop cap and both fail it.
        Assert.Null(GpuNvmlFormat.PickInstant(300, 260, 0, "RTX 4090 Laptop GPU"));
        // An average of zero counts as no reading.
        Assert.Null(GpuNvmlFormat.PickAverage(0, 150, "RTX 4070"));
        Assert.Equal("225 / — W", GpuNvmlFormat.Limit(225, null));
    }
}
