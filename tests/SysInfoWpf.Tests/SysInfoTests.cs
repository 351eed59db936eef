using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using SysInfoWpf.Models.RamDeepTest;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Power;
using SysInfoWpf.Services.RamDeepTest;
using SysInfo.Services;
using Xunit;

namespace SysInfoWpf.Tests;

// System information: the collector's parsers (EDID, netsh, SMBIOS, CPUID / CPU names and spec
// lookup terms, colour gamut), the sensors page's fan tile, the RAM tests (in Windows, boot-time
// preflight and report import), battery saver and battery test (history, averages), screen dimming
// and S3 sleep; then the rules and error paths they rest on.
public class SysInfoTests
{
    // ---------- one test a job ----------

    [Fact]
    public void RamDeepTest_CleanRunPasses_InjectedBitFlipIsCaught()
    {
        // 8 MiB, one thread, one cycle, no bit fade, pinning, large pages or non-temporal stores
        // keep the run short and repeatable. FaultInjector gets (worker, word index, value) and
        // returns the value to read.
        static RamTurboEngine.Options Opt(Func<int, long, ulong, ulong>? fault) => new()
        {
            RequestedBytes = 8L << 20, Threads = 1, MaxCycles = 1, BitFadeSeconds = 0, PinThreads = false,
            TryLargePages = false, UseNonTemporal = false, Tests = new[] { RamTurboEngine.TestId.OwnAddress },
            FaultInjector = fault,
        };
        var ok = RamTurboEngine.Run(Opt(null));
        Assert.Equal("NoErrors", ok.State);
        // Bit 5 of word 1000 is flipped, so the reported Xor must be exactly 1 << 5 = 32.
        var bad = RamTurboEngine.Run(Opt((w, i, v) => i == 1000 ? v ^ (1UL << 5) : v));
        Assert.Equal("Errors", bad.State);
        Assert.Contains(bad.ErrorList, e => e.Xor == 1UL << 5);
    }

    [Fact]
    public void RamDeepBootTest_ImportStoresReportOnce_AndRebootNeedsAPassingPreflight()
    {
        // Each run gets a fresh temp folder, and the finally block deletes it.
        string root = Path.Combine(Path.GetTempPath(), "sysinfo-ramdeep-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new RamDeepSessionStore(root);
            var importer = new RamDeepReportImporter(store);
            var report = new RamDeepReport { SessionUuid = Guid.NewGuid().ToString(), Preset = "quick", Result = RamDeepResultState.ErrorsDetected };
            report.Errors.Add(new RamDeepErrorRecord { Expected = 1, Actual = 3, XorMask = 2 });
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, "report-in.json");
            File.WriteAllText(file, JsonSerializer.Serialize(report));

            Assert.Equal(RamDeepSessionStore.ImportStatus.Imported, importer.ImportFile(file).Status);
            // Importing the same report twice gives Duplicate, and the store still lists one run.
            Assert.Equal(RamDeepSessionStore.ImportStatus.Duplicate, importer.ImportFile(file).Status);
            var run = Assert.Single(store.ListRuns());
            Assert.Equal(RamDeepResultState.ErrorsDetected, run.Result);
            Assert.Equal(1, run.ErrorCount);
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }

        var items = new[]
        {
            new RamDeepPreflightItem { Name = "Engine UEFI", Status = RamDeepPreflightStatus.Fail, Detail = "missing" },
            new RamDeepPreflightItem { Name = "Secure Boot", Status = RamDeepPreflightStatus.Warn },
        };
        // A Fail item blocks the reboot and the reason names it. A Warn alone is ready, while an
        // empty list is not ready either.
        var (ready, reason) = RamDeepBootService.EvaluateRebootReadiness(items);
        Assert.False(ready);
        Assert.Contains("Engine UEFI", reason);
        Assert.True(RamDeepBootService.EvaluateRebootReadiness(items.Skip(1).ToList()).ok);
    }

    [Fact]
    public void BatterySaver_ReadsPowercfgIndexes_AndJudgesAModeApplied()
    {
        // Localised labels differ, the order does not: the last two hex values are AC then DC.
        const string q = "Power Setting GUID: e69653ca-cf7f-4f05-aa73-cb833fa90ad4  (Energy Saver threshold)\n" +
                         "  Minimum Possible Setting: 0x00000000\n  Maximum Possible Setting: 0x00000064\n" +
                         "  Possible Settings increment: 0x00000001\n  Possible Settings units: %\n" +
                         "Chỉ mục cài đặt AC hiện tại: 0x00000032\nChỉ mục cài đặt DC hiện tại: 0x00000014\n";
        // 0x32 = 50 is the AC index and 0x14 = 20 the DC index, read by position so any language's
        // labels work.
        Assert.Equal((50, 20), BatteryPowerService.ParseAcDc(q));

        var st = new BatteryPowerState
        {
            BoostOnBattery = ProcessorBoostMode.Disabled, BoostPluggedIn = ProcessorBoostMode.Disabled,
            EnergySaverThresholdDc = 100, LowerBrightnessOnSaver = true,
            LowBatteryLevelDc = 25, ReserveBatteryLevelDc = 24, CriticalBatteryLevelDc = 20, CriticalBatteryActionDc = 2,
        };
        // The third argument is the expected critical battery action. The state holds 2, so 2
        // matches.
        Assert.True(BatteryPowerService.ModeApplied(BatteryMode.EcoMax, st, 2));
        Assert.False(BatteryPowerService.ModeApplied(BatteryMode.EcoMax, st, 3));   // Hibernate off: shut down expected
        // The same state does not count as Balanced applied.
        Assert.False(BatteryPowerService.ModeApplied(BatteryMode.Balanced, st, 2));
    }

    [Fact]
    public void ScreenDimming_PlanOffSetsOnlyTheDpstBitAndZeroesCabcAndVariBright()
    {
        // Intel 0x9240 becomes 0x9250, i.e. 0x9240 | 0x10, the only bit changed. CABC is written
        // as 0 with no old value, and the AMD value goes from 1 to 0.
        var plan = ScreenDimmingLogic.PlanOff(null, new[]
        {
            new ScreenDimmingLogic.Adapter("0000", "Intel Corporation", "Intel(R) Iris(R) Xe Graphics", 0x9240, null),
            new ScreenDimmingLogic.Adapter("0001", "Advanced Micro Devices, Inc.", "AMD Radeon(TM) Graphics", null, 1),
        });
        Assert.Contains(plan, w => w.Name == ScreenDimmingLogic.CabcValue && w.New == 0 && w.Old == null);
        Assert.Contains(plan, w => w.Name == ScreenDimmingLogic.IntelValue && w.New == 0x9250 && w.Old == 0x9240);
        Assert.Contains(plan, w => w.Name == ScreenDimmingLogic.AmdValue && w.New == 0);
    }

    [Fact]
    public void SleepS3_ModernStandbyMachineWithFirmwareS3IsUnlockable_AndUndoneWhenRebootKeepsNoS3()
    {
        // Modern standby with S3 in firmware but not in the system is Unlockable. Without aoac and
        // with system S3, firmware S3 can be unknown.
        Assert.Equal(S3Support.Unlockable, SleepS3Logic.Classify(aoac: true, systemS3: false, firmwareS3: true));
        Assert.Equal(S3Support.Native, SleepS3Logic.Classify(aoac: false, systemS3: true, firmwareS3: null));
        var set = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        // A boot after the change that still lacks S3 means undo it. A boot earlier than the
        // change gives no verdict.
        Assert.Equal(S3Verdict.Undo, SleepS3Logic.AfterReboot(true, set, set.AddMinutes(5), systemS3: false));
        Assert.Equal(S3Verdict.None, SleepS3Logic.AfterReboot(true, set, set.AddMinutes(-5), systemS3: false));
    }

    [Fact]
    public void DisplayPage_EdidGivesVendorProductNativeModeAndSize()
    {
        // A 128-byte base block starting with the 8-byte EDID header.
        var e = new byte[128];
        new byte[] { 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0 }.CopyTo(e, 0);
        e[8] = 0x09; e[9] = 0xE5;          // "BOE"
        e[10] = 0x8C; e[11] = 0x0A;        // product 0x0A8C
        e[20] = 0xA5;                      // digital, 8 bits per colour
        // 1920 x 1080, 138.50 MHz, blanking 160 / 31 (59.93 Hz), image 344 x 194 mm.
        new byte[] { 0x19, 0x36, 0x80, 0xA0, 0x70, 0x38, 0x1F, 0x40, 0, 0, 0, 0, 0x58, 0xC2, 0x10 }.CopyTo(e, 0x36);

        var ed = Edid.Parse(e)!;
        Assert.Equal("BOE", ed.PnP);
        Assert.Equal("0A8C", ed.Product);
        Assert.Equal("8 bit", ed.Depth);
        Assert.Equal((344, 194), (ed.Wmm, ed.Hmm));
        var nat = ed.Modes[0];
        Assert.Equal((1920, 1080), (nat.W, nat.H));
        Assert.InRange(nat.Hz, 59.9, 60.0);
        Assert.False(EdidMode.IsReal(3840, 2160, nat));   // above native: scaled, not a panel mode
        Assert.Null(Edid.Parse(new byte[128]));           // no EDID header
    }

    [Fact]
    public void NetworkPage_NetshWifiIsParsed_AndADisconnectedInterfaceGivesNothing()
    {
        const string raw = "There is 1 interface on the system:\r\n\r\n" +
            "    Name                   : Wi-Fi\r\n    State                  : connected\r\n" +
            "    SSID                   : HomeNet\r\n    BSSID                  : aa:bb:cc:dd:ee:ff\r\n" +
            "    Radio type             : 802.11ax\r\n    Authentication         : WPA2-Personal\r\n" +
            "    Band                   : 5 GHz\r\n    Channel                : 44\r\n" +
            "    Receive rate (Mbps)    : 1201\r\n    Transmit rate (Mbps)   : 864.5\r\n    Signal                 : 92%\r\n";
        // Rates gain a " Mbps" suffix, and the signal keeps its percent sign.
        var w = NetshWlanParser.Parse(raw)!;
        Assert.Equal(("HomeNet", "802.11ax", "5 GHz", "44"), (w.Ssid, w.Radio, w.Band, w.Chan));
        Assert.Equal(("1201 Mbps", "864.5 Mbps", "92%", "WPA2-Personal"), (w.Rx, w.Tx, w.Sig, w.Auth));
        // A disconnected interface gives null rather than a half-filled result.
        Assert.Null(NetshWlanParser.Parse("    Name : Wi-Fi\r\n    State : disconnected\r\n"));
    }

    [Fact]
    public void RamPage_SmbiosModulesGiveTotalTypeChannelsEcc_AndTheAutoProfile()
    {
        var t = new List<byte>();
        // Type 16 array record with its error-correction byte (offset 6) set to 5. It has no
        // strings, so just the double NUL terminator follows.
        t.AddRange(new byte[] { 16, 0x17, 0, 0, 3, 3, 5 }); t.AddRange(new byte[0x17 - 7]); t.AddRange(new byte[] { 0, 0 });
        void Dimm(ushort size, uint extMb, string loc, string bank)
        {
            // Type 17 record: size at 0x0C, form factor 0x0D, string 1 locator, string 2 bank,
            // type 0x22, 5600 speed, string 3 maker, string 4 part number.
            var s = new byte[0x28];
            s[0] = 17; s[1] = 0x28;
            BitConverter.GetBytes(size).CopyTo(s, 0x0C);
            s[0x0E] = 0x0D; s[0x10] = 1; s[0x11] = 2; s[0x12] = 0x22;       // SO-DIMM, DDR5
            BitConverter.GetBytes((ushort)5600).CopyTo(s, 0x15);
            s[0x17] = 3; s[0x1A] = 4;
            BitConverter.GetBytes(extMb).CopyTo(s, 0x1C);
            t.AddRange(s);
            t.AddRange(Encoding.ASCII.GetBytes(loc + "\0" + bank + "\0Samsung\0M425R2GA3BB0\0\0"));
        }
        Dimm(16384, 0, "DIMM A", "P0 CHANNEL A");
        // 0x7FFF in the size word sends the reader to the 32-bit MB field at 0x1C. 16 GB + 32 GB =
        // 48 GiB total.
        Dimm(0x7FFF, 32768, "DIMM B", "P0 CHANNEL B");      // 32 GB through the extended size
        var info = RamSmBios.Parse(t.ToArray());

        Assert.Equal(48L << 30, info.TotalBytes);
        Assert.Equal("DDR5 ECC", info.TypeDisplay());
        Assert.Equal(2, info.ChannelCount);
        Assert.Equal("SO-DIMM", info.FormClass());
        Assert.Equal("extreme", RamAutoProfile.Select(info, 8).LevelId);   // ECC and 32 GB or more
    }

    [Fact]
    public void CpuPage_SignatureArchitectureGenerationAndCuratedSpecs()
    {
        // The last eight hex digits are the signature 0x000906A3: family 6, extended model 9 with
        // model A giving 0x9A, stepping 3. A string too short for one gives null.
        var sig = HwLogic.DecodeSignature("BFEBFBFF000906A3")!;
        Assert.Equal((6, 0x9A, 3), (sig.Family, sig.Model, sig.Stepping));
        Assert.Equal("Alder Lake", HwLogic.MicroArch("GenuineIntel", sig.Family, sig.Model));
        Assert.Contains("thế hệ 13", HwLogic.CpuGen("13th Gen Intel(R) Core(TM) i7-13700H"));

        // The model is the part number only; the "w/ Radeon" suffix is dropped.
        Assert.True(CpuSpecsDb.TryNormalize("AMD Ryzen 7 7840HS w/ Radeon 780M Graphics", out var v, out var model));
        Assert.Equal((CpuVendor.Amd, "7840HS"), (v, model));
        var spec = CpuSpecsDb.GetCpuSpecs("AMD Ryzen 7 7840HS w/ Radeon 780M Graphics")!;
        Assert.Equal((35, 54, 100), (spec.BasePower, spec.TurboPower, spec.TjMax));
        Assert.Null(HwLogic.DecodeSignature("1234"));
    }

    [Fact]
    public void DisplayPage_GamutCoverageOfEdidPrimaries()
    {
        var srgbPanel = Gamut.SRgb;
        Assert.Equal(100, Gamut.Cover(srgbPanel, Gamut.SRgb));
        Assert.InRange(Gamut.Cover(srgbPanel, Gamut.Ntsc), 60, 72);
        Assert.True(Gamut.Conflicts("100% NTSC", 100, 70, 15));
        Assert.False(Gamut.Conflicts("72% NTSC", 100, 70, 15));
    }

    [Fact]
    public void BatteryTest_LoadSlotsWrapInsideTheCycle()
    {
        // Slot 1 of 4 in a 1000 ms cycle starts 250 ms in, so at 100 ms it is 850 ms into its cycle.
        Assert.Equal(850, BatteryLoadMath.CyclePos(100, 1, 4, 1000));
        // 1250 − 250 = 1000, which wraps to 0 in a 1000 ms cycle, so slot 1 is exactly at its
        // start.
        Assert.Equal(0, BatteryLoadMath.CyclePos(1250, 1, 4, 1000));
    }

    [Fact]
    public void CpuPage_CoreLayoutFromProcessorRecords()
    {
        // Two GetLogicalProcessorInformationEx core records (P-core with SMT on CPUs 0-1, E-core on
        // CPU 2) and one 48 KB L1 data cache shared by CPUs 0-1.
        static byte[] Core(bool smt, byte eff, ulong mask)
        {
            // Core record: relationship 0 at offset 0, size at 4, SMT flag at 8, efficiency class
            // at 9, group count at 30, affinity mask at 32.
            var r = new byte[48]; BitConverter.GetBytes(0).CopyTo(r, 0); BitConverter.GetBytes(48).CopyTo(r, 4);
            r[8] = (byte)(smt ? 1 : 0); r[9] = eff; BitConverter.GetBytes((ushort)1).CopyTo(r, 30); BitConverter.GetBytes(mask).CopyTo(r, 32);
            return r;
        }
        // Cache record: relationship 2, level 1, 12-way, 64 B lines, 48 KB, type 2 (data), mask 3
        // at offset 40, meaning CPUs 0 and 1.
        var cache = new byte[56]; BitConverter.GetBytes(2).CopyTo(cache, 0); BitConverter.GetBytes(56).CopyTo(cache, 4);
        cache[8] = 1; cache[9] = 12; BitConverter.GetBytes((ushort)64).CopyTo(cache, 10); BitConverter.GetBytes(48 * 1024).CopyTo(cache, 12);
        BitConverter.GetBytes(2).CopyTo(cache, 16); BitConverter.GetBytes(3UL).CopyTo(cache, 40);
        var raw = Core(true, 1, 3).Concat(Core(false, 0, 4)).Concat(cache).ToArray();

        var cores = new List<CoreInfo>(); var caches = new List<CacheInstance>();
        CpuTopology.Parse(raw, cores, caches);
        // Three threads: two on the SMT core plus one on the E-core.
        Assert.Equal("2 nhân (1 P-core có SMT + 1 E-core), 3 luồng", CpuTopology.DescribeCores(cores));
        Assert.Equal("1 × 48 KB (1 nhân/khối) · 12-way · line 64 B", CpuTopology.Describe(caches, cores, 1, 2));
    }

    [Fact]
    public void DisplayAndAudio_DdcCapabilitiesMonitorPairingAndMixFormat()
    {
        Assert.Equal(("U2720Q", "2.1"), DdcCi.ParseCapabilities("(prot(monitor)type(lcd)model(U2720Q)cmds(01 02)mccs_ver(2.1))"));
        var ddc = new List<DdcInfo> { new() { DeviceId = @"\\?\DISPLAY#DELA0F5#5&2a1b&0&UID4352#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}", Brightness = 35, BrightnessMax = 50 } };
        // The monitor interface path and the PnP device id pair up by the same DISPLAY id and
        // instance; another panel's id gives null.
        Assert.Same(ddc[0], DdcCi.Match(ddc, @"DISPLAY\DELA0F5\5&2a1b&0&UID4352_0"));
        Assert.Null(DdcCi.Match(ddc, @"DISPLAY\BOE0A8C\4&1d2f&0&UID8388688_0"));

        // WAVEFORMATEXTENSIBLE: 2 ch, 48 kHz, 32-bit container with 24 valid bits.
        var wf = new byte[40];
        // Tag 0xFFFE marks the extensible form. The 24 valid bits at offset 18 win over the 32-bit
        // container at offset 14.
        BitConverter.GetBytes((ushort)0xFFFE).CopyTo(wf, 0); BitConverter.GetBytes((ushort)2).CopyTo(wf, 2);
        BitConverter.GetBytes(48000).CopyTo(wf, 4); BitConverter.GetBytes((ushort)32).CopyTo(wf, 14); BitConverter.GetBytes((ushort)24).CopyTo(wf, 18);
        Assert.Equal(new AudioEndpointFormat.Format(2, 48000, 24), AudioEndpointFormat.ParseWaveFormat(wf));
    }

    /// <summary>
    /// Defaults describe a motherboard fan read through the EC.
    /// </summary>
    static SensorReading Fan(string name, double rpm, string hwType = "Motherboard", string hw = "EC") =>
        new() { Kind = SensorKind.Fan, Name = name, Value = rpm, HardwareType = hwType, Hardware = hw };

    [Fact]
    public void SensorsPage_FanTileShowsTheCpuFanFirst_ThenTheGpuFan_AndOffersDcmOnlyWithoutAnotherFan()
    {
        var snap = new[] { Fan("GPU Fan", 2900, "GpuNvidia", "NVIDIA GeForce RTX 4060 Laptop GPU"), Fan("Fan #1", 2100), Fan("Fan #2", 3400) };
        // The highest non-GPU fan is shown. The list runs CPU fans by RPM, highest first, then GPU
        // fans tagged "(GPU)".
        var st = LaptopFanService.Resolve(snap, null, null);
        Assert.Equal(("3400 RPM", false), (st.Display, st.IsGpu));
        Assert.Equal("Fan #2 3400 RPM | Fan #1 2100 RPM | GPU Fan 2900 RPM (GPU)", st.All);

        // With only a GPU fan, its RPM is shown and IsGpu is set. The NVIDIA percent does not
        // replace the RPM.
        var gpuOnly = LaptopFanService.Resolve(snap.Take(1).ToArray(), null, new NvGpuFan { Percent = 40 });
        Assert.Equal(("2900 RPM (GPU)", true), (gpuOnly.Display, gpuOnly.IsGpu));
        // No readings: not available, the EC auto text, and an empty list.
        var none = LaptopFanService.Resolve(null, null, null);
        Assert.Equal((false, LaptopFanService.EcAutoText, ""), (none.Available, none.Display, none.All));

        // An EC fan counts as another source. GPU fans, Dell Command | Monitor's own fans and NaN
        // readings do not.
        Assert.True(DellCommandMonitorService.HasFanFromOtherSource(snap));
        Assert.False(DellCommandMonitorService.HasFanFromOtherSource(new[] { snap[0], Fan("CPU Fan", 2000, "Motherboard", "Dell Command | Monitor"), Fan("Fan", double.NaN) }));
    }

    [Fact]
    public void BatteryTest_ASessionSavedAgainKeepsItsRicherStepsAndFields()
    {
        BatterySessionStep Step(bool rate) => new() { FromPercent = 90, ToPercent = 89, DurationSec = 60, RateKnown = rate, RateMW = rate ? 8000 : 0 };
        var onDisk = new BatterySession { Id = "a", DeviceName = "Laptop X", DesignCapacityMWh = 50000, Steps = { Step(true), Step(true), Step(false) } };
        var again = new BatterySession { Id = "a", Status = BatterySessionStatus.TargetReached, Steps = { Step(false) } };

        // Three steps on disk beat one new step. Fields the new save lacks keep the disk values,
        // and the new status wins. AvgRateW is 8.0 from the two known 8000 mW steps.
        var s = BatteryReportService.MergeSession(onDisk, again);
        Assert.Equal((3, "Laptop X", 50000L, BatterySessionStatus.TargetReached), (s.Steps.Count, s.DeviceName, s.DesignCapacityMWh, s.Status));
        Assert.Equal(8.0, s.AvgRateW);
        var richer = new BatterySession { Id = "a", Steps = { Step(true), Step(true), Step(true), Step(true) } };
        // A resave with more steps replaces the stored ones.
        Assert.Equal(4, BatteryReportService.MergeSession(onDisk, richer).Steps.Count);
    }

    [Fact]
    public void CpuPage_SpecLookupTermsAreTheBareModelNumbers()
    {
        Assert.Equal("i7-12700H", Collector.IntelSearchTerm("12th Gen Intel(R) Core(TM) i7-12700H"));
        Assert.Equal("14700K", Collector.IntelSearchTerm("Intel(R) Core(TM) i7-14700K"));
        Assert.Equal("155H", Collector.IntelSearchTerm("Intel(R) Core(TM) Ultra 7 155H"));
        Assert.Equal("N100", Collector.IntelSearchTerm("Intel(R) N100"));
        Assert.Equal("Ryzen 7 5800X", Collector.AmdSearchTerm("AMD Ryzen 7 5800X 8-Core Processor"));
        Assert.Equal("Ryzen AI 9 HX 370", Collector.AmdSearchTerm("AMD Ryzen AI 9 HX 370 w/ Radeon 890M"));
    }

    // ---------- rules and error paths ----------

    [Fact]
    public void RamDeepManifest_TamperingBreaksTheChecksum()
    {
        var m = new RamDeepManifest
        {
            SessionUuid = Guid.NewGuid().ToString(), EngineVersion = "RamLabCore/1.0", PassBudget = 2,
            ReportLocation = "x", BootTargetIdentity = "usb",
        };
        m.Algorithms.Add(new RamDeepAlgorithmRef { Id = "march-c", Version = "1.0" });
        // Seal fixes the checksum, so any field changed afterwards fails validation.
        m.Seal();
        Assert.True(m.Validate().ok);
        m.PassBudget = 3;
        Assert.Contains("checksum", m.Validate().reason);
    }

    private sealed class StuckBitMemory : RamLabCore.IRamLabMemory
    {
        private readonly ulong[] _w = new ulong[64];
        public long LengthWords => _w.Length;
        public string AllocationId => "stuck";
        public ulong Read(long index) => _w[index];
        /// <summary>
        /// Bit 0 of word 5 can never be written as 1, a stuck-at-zero cell.
        /// </summary>
        public void Write(long index, ulong value) => _w[index] = index == 5 ? value & ~1UL : value;
    }

    [Fact]
    public void RamLab_StopOnFirstErrorEndsTheRunAtTheFailingPhase()
    {
        var preset = new RamDeepPreset { Id = "t", StopMode = RamDeepStopMode.StopOnFirstError, PassBudget = 2 };
        preset.Phases.Add(new RamDeepPhaseSpec { AlgorithmId = "solid" });
        preset.Phases.Add(new RamDeepPhaseSpec { AlgorithmId = "march-c" });
        var r = RamLabCore.RunPreset(new RamLabCore.RamLabRunRequest { Preset = preset, Memory = new StuckBitMemory(), ConfirmErrors = false });
        Assert.Equal(RamDeepResultState.ErrorsDetected, r.State);
        // The solid phase already fails, so the run stops there and march-c never starts: only one
        // "Pha " timeline line.
        Assert.Single(r.Timeline, t => t.StartsWith("Pha "));
    }

    [Fact]
    public void RamDeepImport_RejectsBrokenAndForeignFiles()
    {
        string root = Path.Combine(Path.GetTempPath(), "sysinfo-ramdeep-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            var importer = new RamDeepReportImporter(new RamDeepSessionStore(Path.Combine(root, "store")));
            string bad = Path.Combine(root, "bad.json");
            File.WriteAllText(bad, "{ not json");
            Assert.Equal(RamDeepSessionStore.ImportStatus.Invalid, importer.ImportFile(bad).Status);
            // Well-formed JSON with SchemaVersion 2 is still Invalid, while a missing file is
            // Failed.
            File.WriteAllText(bad, JsonSerializer.Serialize(new RamDeepReport { SchemaVersion = 2, SessionUuid = Guid.NewGuid().ToString() }));
            Assert.Equal(RamDeepSessionStore.ImportStatus.Invalid, importer.ImportFile(bad).Status);
            Assert.Equal(RamDeepSessionStore.ImportStatus.Failed, importer.ImportFile(Path.Combine(root, "missing.json")).Status);
            Assert.False(RamDeepBootService.EvaluateRebootReadiness(Array.Empty<RamDeepPreflightItem>()).ok);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void RamSlots_SocketedSticksAreNeverOnboard_SolderedOnesAre()
    {
        Assert.False(RamSlotMath.AllNonRemovable(new (bool?, int)[] { (false, 12), (false, 12) }));  // SODIMMs often report Removable = false
        Assert.True(RamSlotMath.AllNonRemovable(new (bool?, int)[] { (false, 0) }));
        Assert.False(RamSlotMath.AllNonRemovable(new (bool?, int)[] { (null, 0) }));
        Assert.True(RamSlotMath.IsOnboardDevice(0, 0x23, null, null));      // LPDDR5
        Assert.False(RamSlotMath.IsOnboardDevice(12, 0x22, null, null));    // DDR5 SODIMM
        // "A", "B", "A" holds two distinct channels, so it is dual channel.
        Assert.Equal("Kênh đôi (Dual Channel)", RamSlotMath.ChannelMode(new[] { "A", "B", "A" }));
    }

    [Fact]
    public void Spd_ModuleMatchesByPartNumberThenByPosition()
    {
        var a = new SpdModule { Index = 0, PartNumber = "KF556S40-16" };
        var b = new SpdModule { Index = 2, PartNumber = "CT16G56C46S5" };
        a.Ns["tAA"] = 14.28f;
        // Part numbers match case-insensitively and win over position. Without one, position 2
        // picks the module with Index 2.
        Assert.Same(b, SpdTimings.Match(new[] { a, b }, "ct16g56c46s5", 1));
        Assert.Same(b, SpdTimings.Match(new[] { a, b }, null, 2));
        Assert.Equal("tAA 14.28 ns", SpdTimings.Summary(a));
        // 16 × 2^30 = 17,179,869,184 bytes.
        Assert.Equal(17179869184L, SpdModule.CapacityBytesFromLhmGb(16));
    }

    [Fact]
    public void BatteryTest_KpiTimesOnlyWholeStepsOfTheRunningDirection_ButAveragesPowerOfAll()
    {
        // Each tuple reads: charging, partial, then 1, seconds, rate known, rate in mW.
        var steps = new[]
        {
            (false, false, 1, 90.0, true, 10000L),   // whole discharge step
            (false, true, 1, 20.0, true, 6000L),     // partial: power only
            (true, false, 1, 30.0, true, -20000L),   // charge step: other direction
            (false, false, 1, 30.0, false, 0L),      // whole, no power figure
        };
        var k = BatteryKpi.Compute(steps, charging: false);
        Assert.Equal("~1.0 phút / 1%", k.SpeedValue);         // (90 + 30) s over 2 %
        Assert.Equal("~8.0 W", k.PowerValue);                  // (10 + 6) W over 2 samples
        // ~1 minute per 1% × 100% = 100 minutes, shown as 1 hour 40 minutes.
        Assert.EndsWith("Dự tính 100% → 0%: ~1 giờ 40 phút", k.PowerSub);
        // Charging with only discharge steps leaves nothing to time or average, so placeholders
        // show.
        var none = BatteryKpi.Compute(steps.Take(2), charging: true);
        Assert.Equal(("Đang tính...", "Pin/BIOS chưa báo công suất"), (none.SpeedValue, none.PowerSub));
    }

    static SensorReading P(string n, double w) => new() { Kind = SensorKind.Power, HardwareType = "Cpu", Name = n, Value = w };
    [Fact]
    public void CpuTemp_PackagePowerPrefersThePackageSensor_ThenTheLargestCoreSensor()
    {
        // The package sensor wins even when the graphics sensor reads higher.
        Assert.True(CpuThermal.TryGetCpuPackagePower(new[] { P("CPU Cores", 20), P("CPU Package", 28), P("CPU Graphics", 40) }, out var w));
        Assert.Equal(28, w);
        // Without a package sensor, "CPU Cores" at 20 is taken, while graphics at 40 is not.
        Assert.True(CpuThermal.TryGetCpuPackagePower(new[] { P("CPU Cores", 20), P("CPU Graphics", 40), P("CPU Memory", 0) }, out w));
        Assert.Equal(20, w);
        // An implausible 4.29e9 W reading is rejected instead of reported.
        Assert.False(CpuThermal.TryGetCpuPackagePower(new[] { P("CPU Package", 4.29e9) }, out _));
    }

    [Fact]
    public void CopySpecs_OneLineWithoutServiceTagOrUsbDisks_AndResolutionsGetTheirSalesNames()
    {
        var q = new QuickSpecInfo
        {
            ModelName = "Dell XPS 15 9530", ServiceTag = "ABC1234", Cpu = "i7-13700H", Cores = 14, Threads = 20, TurboGhz = 5,
            RamGB = 16, RamType = "DDR5", RamMts = 4800, RamStickBytes = { 8L << 30, 8L << 30 },
            Gpus = { new QuickGpu("Intel Iris Xe Graphics", false), new QuickGpu("NVIDIA GeForce RTX 4050 Laptop GPU", true) },
            PanelInches = 15.6, ResW = 1920, ResH = 1200, RefreshHz = 60, PanelType = "IPS",
        };
        // The USB disk is left out of the specs line, and 512,110,190,592 bytes prints as 512GB.
        var disks = new[]
        {
            new SysInfoWpf.Models.DiskDriveInfo { CapacityBytes = 512_110_190_592, InterfaceKind = SysInfoWpf.Models.DiskInterfaceKind.NVMe, FormFactor = "M.2 2280", PcieMaxGen = 4 },
            new SysInfoWpf.Models.DiskDriveInfo { CapacityBytes = 1_000_204_886_016, BusType = "USB", MediaType = "HDD" },
        };
        Assert.Equal("Dell XPS 15 9530 | CPU: i7-13700H (14 nhân / 20 luồng - Turbo 5.0 GHz) | RAM: 16GB DDR5 4800 MT/s (2 x 8GB)"
            + " | Ổ cứng: SSD 512GB M.2 PCIe Gen4 NVMe | Card đồ họa onboard: Intel Iris Xe Graphics"
            + " | Card đồ họa rời: NVIDIA GeForce RTX 4050 Laptop GPU | Màn hình: 15.6\" FHD+ IPS 1920x1200",
            QuickSpecs.Format(q, disks, includeServiceTag: false));   // what Copy specs puts on the clipboard
        // Width and height are accepted in either order. A size with no sales name prints as WxH.
        Assert.Equal(("FHD", "4K UHD", "1000x700"), (QuickSpecs.SalesResolution(1080, 1920), QuickSpecs.SalesResolution(3840, 2160), QuickSpecs.SalesResolution(1000, 700)));
    }
}
