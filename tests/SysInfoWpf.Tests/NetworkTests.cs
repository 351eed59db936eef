using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter.Health;
using Xunit;

namespace SysInfoWpf.Tests;

// Network area: live connections (scan detector feeding the visible rows), rates, threat marks,
// the monitor's saved blocks / notes / history.
public class NetworkTests
{
    /// <summary>
    /// Fixed start instant, so every window, hold and rate below is measured from a known point
    /// rather than the wall clock.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0);

    /// <summary>
    /// Builds one probe per port from a single host. The third item is the port counted per host
    /// and the second item varies alongside it. For example, Probes(ip, 3) gives (ip, 40000, 20),
    /// (ip, 40001, 21) and (ip, 40002, 22).
    /// </summary>
    private static IEnumerable<(string, int, int, bool)> Probes(string ip, int ports, bool syn = false)
        => Enumerable.Range(0, ports).Select(i => (ip, 40000 + i, 20 + i, syn));

    // ---- job: live connections, with port-scan marks ----

    [Fact]
    public void Live_ScanningHostIsFlagged_AndItsHalfOpenRowsStayVisible()
    {
        var scan = new NetScanDetector();
        var rows = new List<NetConnection>
        {
            new() { RemoteIp = "203.0.113.9", LocalPort = 22, Inbound = true, State = "SynReceived" },
            new() { RemoteIp = "198.51.100.4", LocalPort = 443, State = "Established" },
            new() { RemoteIp = "198.51.100.5", LocalPort = 445, Inbound = true, State = "SynReceived" },
        };
        var visible = NetTableParser.Visible(rows, Probes("203.0.113.9", NetScanDetector.PortThreshold), scan, T0);
        Assert.Equal(new[] { "203.0.113.9", "198.51.100.4" }, visible.Select(c => c.RemoteIp));

        // The lookup uses the IPv4-mapped IPv6 form, so mapped and plain IPv4 addresses must
        // resolve to the same entry.
        var alert = scan.Find("::ffff:203.0.113.9");
        Assert.NotNull(alert);
        Assert.Equal(NetScanDetector.PortThreshold, alert!.Ports);
        // A scan alert by itself is enough for Danger.
        var threat = NetThreatLogic.Assess(new ThreatInput { Ip = "203.0.113.9", Scan = alert }, true);
        Assert.Equal(ThreatLevel.Danger, threat.Level);
    }

    [Fact]
    public void Scan_ThresholdWindowHoldAndLanRules()
    {
        var scan = new NetScanDetector();
        // One port short of the threshold.
        scan.Observe(Probes("203.0.113.1", NetScanDetector.PortThreshold - 1), T0);
        Assert.False(scan.IsFlagged("203.0.113.1"));
        // the same ports again later add nothing; one new port outside the window does not flag
        scan.Observe(Probes("203.0.113.1", 1).Select(p => (p.Item1, p.Item2, 999, p.Item4)), T0 + NetScanDetector.Window + TimeSpan.FromSeconds(1));
        Assert.False(scan.IsFlagged("203.0.113.1"));

        scan.Observe(Probes("192.168.1.50", 50), T0);          // LAN peers are never flagged
        scan.Observe(Probes("127.0.0.1", 50), T0);
        Assert.False(scan.IsFlagged("192.168.1.50") || scan.IsFlagged("127.0.0.1"));

        // SynThreshold SYNs to a single port flag the host, even though only one distinct port is
        // involved.
        var syn = Enumerable.Range(0, NetScanDetector.SynThreshold).Select(i => ("198.51.100.7", 50000 + i, 3389, true));
        scan.Observe(syn, T0);
        Assert.True(scan.IsFlagged("198.51.100.7"));            // a SYN flood on one port
        // A null batch is accepted and only advances time, so flags older than Hold expire.
        scan.Observe(null, T0 + NetScanDetector.Hold + TimeSpan.FromSeconds(1));
        Assert.False(scan.IsFlagged("198.51.100.7"));           // forgotten after the hold
    }

    // ---- job: per-app speed ----

    [Fact]
    public void Rates_AreDeltaOverTime_FirstPollAndBackwardCountersGiveNone()
    {
        // The first sample of a connection only sets a baseline, so the first poll reports no
        // rate.
        var r = new NetRateTracker();
        r.Update(new[] { new NetRateTracker.Sample("c1", "app", 1000, 500) }, T0);
        Assert.Equal((0d, 0d), r.Rate("app"));
        // c1 moved 4000 and 1000 in 2 s, giving 2000 and 500 per second. c2 is new, so it adds
        // nothing yet.
        r.Update(new[] { new NetRateTracker.Sample("c1", "app", 5000, 1500), new NetRateTracker.Sample("c2", "app", 10, 10) }, T0.AddSeconds(2));
        Assert.Equal((2000d, 500d), r.Rate("app"));
        Assert.Equal(5000, r.Used("app"));
        // c1's first counter drops from 5000 to 100. A backward counter gives zero rate, and Used
        // stays at 5000.
        r.Update(new[] { new NetRateTracker.Sample("c1", "app", 100, 1500) }, T0.AddSeconds(4));
        Assert.Equal((0d, 0d), r.Rate("app"));
        Assert.Equal(5000, r.Used("app"));
    }

    // ---- job: threat marks ----

    [Fact]
    public void Threat_InboundRules_RemoteDesktopPortIsDanger_LanIsIgnored()
    {
        // A public source reaching the remote desktop port is Danger. The same source on 8080 is
        // only Warn.
        var rdp = NetThreatLogic.Assess(new ThreatInput { Ip = "203.0.113.5", Inbound = true, LocalPort = 3389 }, true);
        Assert.Equal(ThreatLevel.Danger, rdp.Level);
        var web = NetThreatLogic.Assess(new ThreatInput { Ip = "203.0.113.5", Inbound = true, LocalPort = 8080 }, true);
        Assert.Equal(ThreatLevel.Warn, web.Level);
        // A LAN source stays below Warn, even on 3389.
        var lan = NetThreatLogic.Assess(new ThreatInput { Ip = "192.168.1.8", Inbound = true, LocalPort = 3389, Port = 443 }, true);
        Assert.True(lan.Level < ThreatLevel.Warn);
        // A known-bad IP alone makes even an outbound 443 connection Danger.
        var bad = NetThreatLogic.Assess(new ThreatInput { Ip = "203.0.113.5", BadIp = true, Port = 443 }, false);
        Assert.Equal(ThreatLevel.Danger, bad.Level);
    }

    // ---- job: block list, notes and history kept across runs ----

    [Fact]
    public void Store_BlocksNotesAndHistory_SurviveReload_OldHistoryIsPruned()
    {
        // A unique folder per run, so parallel or leftover runs never share files.
        var dir = Path.Combine(Path.GetTempPath(), "netstore-" + Guid.NewGuid().ToString("N"));
        try
        {
            var s = NetMonitorStore.Load(dir);
            Assert.False(s.BlockListExists);
            s.AddBlocked("203.0.113.0/24", "spam range");
            // Until is stored as the round-trip "o" string and is compared as text after reload.
            s.Blocked["203.0.113.0/24"].Until = T0.ToString("o");
            s.SaveBlocked();
            s.IpNotes["1.2.3.4"] = "router"; s.SaveNotes();
            s.Trusted.Add("app.exe"); s.SaveTrusted();
            // History pruning is measured against the real clock, not T0. The record last seen 40
            // days ago is dropped; the one from an hour ago stays.
            var now = DateTime.Now;
            s.SaveHistory(new[]
            {
                new NetRecord { Program = "app", Ip = "198.51.100.1", Port = 443, First = now.AddHours(-1), Last = now },
                new NetRecord { Program = "old", Ip = "198.51.100.2", Port = 80, First = now.AddDays(-60), Last = now.AddDays(-40) },
            });

            var back = NetMonitorStore.Load(dir);
            Assert.True(back.BlockListExists);
            Assert.Equal("spam range", back.Blocked["203.0.113.0/24"].Note);
            Assert.Equal(T0.ToString("o"), back.Blocked["203.0.113.0/24"].Until);
            Assert.Equal("router", back.IpNotes["1.2.3.4"]);
            // The name saved as "app.exe" is found as "APP.EXE" after reload.
            Assert.Contains("APP.EXE", back.Trusted);
            Assert.Equal("app", back.History.Single().Program);

            // RemoveBlocked persists at once, so a fresh Load already sees the list empty.
            back.RemoveBlocked("203.0.113.0/24");
            Assert.Empty(NetMonitorStore.Load(dir).Blocked);

            // A damaged file must load as an empty list, not throw.
            File.WriteAllText(Path.Combine(dir, "blocked.json"), "{ not json");
            Assert.Empty(NetMonitorStore.Load(dir).Blocked);   // a damaged file reads as empty
        }
        finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
    }
    // ---- job: block IPs / ranges (what ConfirmAndBlock vets and OnUnblockSelected matches) ----

    [Fact]
    public void Block_ManualInput_Targets_GatewayAndRangesOverItRefused()
    {
        var t = NetMonitorLogic.ParseTargets("1.2.3.4, 192.0.2.* ;10.0.0.1-10.0.0.50\nexample.com 1.2.3 1.2.3.4", out var bad, out var names);
        Assert.Equal(new[] { "1.2.3.4", "192.0.2.0/24", "10.0.0.1-10.0.0.50" }, t.Select(x => x.Key));
        Assert.Equal(new[] { "1.2.3" }, bad);
        Assert.Equal(new[] { "example.com" }, names);             // names are for Unblock website only

        // The gateway address itself is protected from blocking; an ordinary public address is
        // not.
        var gw = new HashSet<string> { "192.0.2.1" };
        var none = new HashSet<string>();
        Assert.NotNull(NetMonitorLogic.ProtectedReason("192.0.2.1", gw, none, none, true));
        Assert.Null(NetMonitorLogic.ProtectedReason("1.2.3.4", gw, none, none, true));
        // A range that contains the gateway is refused. A /7 is refused even with no gateway
        // known.
        Assert.NotNull(NetMonitorLogic.RangeUnsafeReason(t[1], gw, true));          // the range holds the gateway
        Assert.NotNull(NetMonitorLogic.RangeUnsafeReason(NetMonitorLogic.ParseTarget("1.0.0.0/7")!, none, true));
        // Both ends of a dash range are inclusive.
        Assert.True(NetMonitorLogic.Covers("10.0.0.1-10.0.0.50", "10.0.0.50"));
        Assert.False(NetMonitorLogic.Covers("10.0.0.1-10.0.0.50", "10.0.0.51"));
    }

    [Fact]
    public void Block_ManualInput_ZeroPaddedSegmentsReadAsDecimal()
    {
        // Zero-padded segments are read as decimal and normalised: "08" becomes 8 and "010"
        // becomes 10.
        var t = NetMonitorLogic.ParseTargets("10.0.0.08-10.0.0.09 192.168.001.010", out _, out _);
        Assert.Equal(new[] { "10.0.0.8-10.0.0.9", "192.168.1.10" }, t.Select(x => x.Key));
    }

    // ---- job: resync the saved block list with the firewall ----

    [Fact]
    public void Sync_Diff_SavedOnlyFirst_FirewallOnlySecond_IgnoringCase()
    {
        // Matching ignores case, so "A::1" and "a::1" cancel out. Results come back sorted, not in
        // input order.
        var (savedOnly, firewallOnly) = NetBlockSync.Diff(new[] { "10.0.0.0/8", "1.2.3.4", "A::1" }, new[] { "a::1", "5.6.7.8" });
        Assert.Equal(new[] { "1.2.3.4", "10.0.0.0/8" }, savedOnly);    // OnSync blocks these
        Assert.Equal(new[] { "5.6.7.8" }, firewallOnly);               // and unblocks these
    }

    // ---- job: notes on IPs and ranges ----

    [Fact]
    public void Notes_OwnIpNoteWins_ThenNarrowestRange()
    {
        // The "  " note is blank, so that IP falls through to the range notes.
        var ipNotes = new Dictionary<string, string> { ["10.16.16.1"] = "nas", ["10.16.16.2"] = "  " };
        var ranges = new Dictionary<string, string> { ["10.0.0.0/8"] = "office", ["10.16.16.*"] = "lab" };
        Assert.Equal("nas", NetNotes.Find("10.16.16.1", ipNotes, ranges)!.Text);
        var hit = NetNotes.Find("10.16.16.2", ipNotes, ranges)!;       // a blank own note falls through
        Assert.Equal(("lab", "10.16.16.*"), (hit.Text, hit.Range));
        Assert.Null(NetNotes.Find("192.0.2.1", ipNotes, ranges));
        // The default range keeps the first two octets.
        Assert.Equal("10.16.*", NetNotes.DefaultRange("10.16.16.1"));
        Assert.Null(NetNotes.DefaultRange("fe80::1"));                 // range notes are IPv4 only
    }

    // ---- job: flag known-bad IPs ----

    [Fact]
    public void BadIp_ListTakesCidrAndBareIps_SkipsWideAndV6_RetriesSoonerWithoutList()
    {
        var l = NetBadIpList.Parse("# feed\n203.0.113.0/24 ; spam\n198.51.100.7\n2001:db8::/32\n", "1.0.0.0/4");
        Assert.True(l.Contains("203.0.113.200") && l.Contains("198.51.100.7"));
        Assert.False(l.Contains("198.51.100.8") || l.Contains("1.2.3.4"));
        // With no list loaded, the next check comes in 1 hour instead of 24.
        Assert.Equal(T0.AddHours(1), NetBadIpFeed.NextCheck(T0, false));
        Assert.Equal(T0.AddHours(24), NetBadIpFeed.NextCheck(T0, true));
    }

    // ---- job: link health list refresh (ETag / Retry-After / back-off) ----

    [Fact]
    public void LinkHealth_FetchWaits_BackOffAndHonourRetryAfter()
    {
        // WaitSec(0, 0, 30) gives 930 here. It is stored with fetch time 1000, so the next fetch
        // is due at 1930.
        var meta = AvailabilityFetchPolicy.FormatMeta("\"abc\"", 1000, AvailabilityFetchPolicy.WaitSec(0, 0, 30), 0);
        var (tag, at, wait, fails) = AvailabilityFetchPolicy.ParseMeta(meta);
        Assert.Equal(("\"abc\"", 1000L, 930, 0), (tag, at, wait, fails));
        Assert.False(AvailabilityFetchPolicy.Due(1929, at, wait));
        Assert.True(AvailabilityFetchPolicy.Due(1930, at, wait));
        // A current time earlier than the stored fetch time counts as due, so a clock set back
        // cannot stall refreshes.
        Assert.True(AvailabilityFetchPolicy.Due(500, at, wait));           // clock went back
        // Two failures wait 120 s, and many failures are capped at MaxFailWaitSec. A given
        // Retry-After of 2000 is used as is.
        Assert.Equal(120, AvailabilityFetchPolicy.WaitSec(2, 0, 0));
        Assert.Equal(AvailabilityFetchPolicy.MaxFailWaitSec, AvailabilityFetchPolicy.WaitSec(30, 0, 0));
        Assert.Equal(2000, AvailabilityFetchPolicy.WaitSec(1, 2000, 0));
        // A negative time and an unreadable wait both parse as 0, not throwing.
        Assert.Equal(("x", 0L, 0, 0), AvailabilityFetchPolicy.ParseMeta("x\n-5\nabc"));
    }

    // ---- job: check a program (signature, where it runs from) ----

    [Fact]
    public void Program_UnsignedFromDownloadsIsDanger_SignedIsWarn_VendorFolderIsClean()
    {
        // Unsigned and run from Downloads is Danger, signed there is Warn, and signed under
        // Program Files gives no reasons at all.
        var x = new ThreatInput { Ip = "198.51.100.20", Port = 443, ExePath = @"C:\Users\an\Downloads\tool.exe", Unsigned = true, SigKnown = true };
        Assert.Equal(ThreatLevel.Danger, NetThreatLogic.Assess(x, true).Level);
        x.Unsigned = false;
        Assert.Equal(ThreatLevel.Warn, NetThreatLogic.Assess(x, true).Level);
        x.ExePath = @"C:\Program Files\Vendor\tool.exe";
        Assert.Empty(NetThreatLogic.Assess(x, true).Reasons);
    }

    // ---- job: Tools > Firewall, block apps and the outbound whitelist ----

    [Fact]
    public void Firewall_WhitelistBacksUpOnceAndRestoresOnlyAFullBackup_RenameFollowsAction()
    {
        // The current value 9 cannot be read, so it is backed up as Allow (1). The whitelist
        // target sets every key to 0.
        var on = FirewallBlockerLogic.PlanEnableWhitelist(new Dictionary<int, int> { [1] = 1, [2] = 0, [4] = 9 }, backupExists: false);
        Assert.Equal(new Dictionary<int, int> { [1] = 1, [2] = 0, [4] = 1 }, on.BackupToSave);   // unreadable saved as Allow
        Assert.Equal(new Dictionary<int, int> { [1] = 0, [2] = 0, [4] = 0 }, on.Target);
        // With a backup already present nothing is saved again, so the pre-whitelist state is
        // never overwritten by the blocked one.
        Assert.Empty(FirewallBlockerLogic.PlanEnableWhitelist(on.Target, backupExists: true).BackupToSave);

        // A complete backup is restored and then cleared. One null entry keeps the backup, since
        // it could not be fully restored.
        var off = FirewallBlockerLogic.PlanDisableWhitelist(on.BackupToSave.ToDictionary(kv => kv.Key, kv => (int?)kv.Value));
        Assert.True(off.ClearBackup);
        Assert.Equal(on.BackupToSave, off.Target);
        Assert.False(FirewallBlockerLogic.PlanDisableWhitelist(new Dictionary<int, int?> { [1] = 1, [2] = 0, [4] = null }).ClearBackup);

        // The rule prefix is matched without regard to case and rewritten for the new action.
        // Names that do not start with it are left alone.
        Assert.Equal("EVVOVO Allow - game.exe", FirewallBlockerLogic.RenameForAction("evvovo block - game.exe", FirewallBlockerLogic.ActAllow));
        Assert.Equal("Old EVVOVO Block - game.exe", FirewallBlockerLogic.RenameForAction("Old EVVOVO Block - game.exe", FirewallBlockerLogic.ActAllow));
    }
}
