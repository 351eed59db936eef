using System.Text;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Printers;
using Xunit;
using static SysInfoWpf.Services.PrinterNetScanLogic;

namespace SysInfoWpf.Tests;

// Printers area: network printer scan (subnet, IPP, mDNS, WSD, identity), network install plan,
// WSD pairing wait, catalogue driver plan and install retry rules, fix-all driver clean-up.
public class PrintersTests
{
    // ---- job: scan the LAN for printers ----

    [Fact]
    public void Scan_SubnetHosts_SkipNetworkAndBroadcast_AndWideMasksScanOnlyTheLocal24()
    {
        // 77 masked with /29 gives network .72 and broadcast .79, so the hosts are .73 to .78.
        var hosts = HostsToScan("192.168.5.77", "255.255.255.248");
        Assert.Equal(new[] { "192.168.5.73", "192.168.5.74", "192.168.5.75", "192.168.5.76", "192.168.5.77", "192.168.5.78" }, hosts);
        var wide = HostsToScan("10.1.2.3", "255.255.0.0");
        // A /16 mask is clipped to the host's own /24, which gives .1 to .254, or 254 hosts.
        Assert.Equal(254, wide.Count);
        Assert.Equal("10.1.2.1", wide[0]);
        // A /32 has no host to scan, and a malformed address gives nothing rather than throwing.
        Assert.Empty(HostsToScan("10.1.2.3", "255.255.255.255"));
        Assert.Empty(HostsToScan("10.1.2", "255.255.255.0"));
        Assert.Equal(22, MaskToPrefix(PrefixToMask(22)));
    }

    [Fact]
    public void Scan_IppRequest_RoundTripsThroughTheParser()
    {
        var req = BuildIppGetPrinterAttributes("ipp://127.0.0.1:631/ipp/print", 7);
        // The request is fed to the response parser on purpose: the operation code sits where a
        // response carries its status.
        var (op, attrs) = ParseIppResponse(req);
        Assert.Equal(0x000B, op);                                 // Get-Printer-Attributes sits where a response has its status
        Assert.Equal("utf-8", attrs["attributes-charset"]);
        Assert.Equal("ipp://127.0.0.1:631/ipp/print", attrs["printer-uri"]);
        Assert.Equal("printer-make-and-model", attrs["requested-attributes"]);   // first value kept

        // Two bytes are too short to hold the header, so the parser returns -1 instead of
        // throwing.
        Assert.Equal(-1, ParseIppResponse(new byte[] { 1, 1 }).Item1);
    }

    [Fact]
    public void Scan_MdnsReply_GivesPtrTxtAndAddress()
    {
        var q = BuildMdnsQuery("_ipp._tcp.local", true);
        Assert.False(ParseMdnsResponse(q).IsResponse);
        Assert.Equal(0x80, q[^2]);                                // QU bit

        var b = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 3, 0, 0, 0, 0 };
        void Name(params string[] labels) { foreach (var l in labels) { b.Add((byte)l.Length); b.AddRange(Encoding.ASCII.GetBytes(l)); } b.Add(0); }
        void Rr(int type, byte[] data) { b.AddRange(new byte[] { 0, (byte)type, 0, 1, 0, 0, 0, 120, 0, (byte)data.Length }); b.AddRange(data); }
        Name("_ipp", "_tcp", "local");                            // offset 12
        var target = new List<byte> { 2, (byte)'H', (byte)'P', 0xC0, 12 };
        Rr(12, target.ToArray());
        // 0xC0 12 is a compression pointer back to the service name at offset 12, used as the
        // owner of the next record.
        b.AddRange(new byte[] { 0xC0, 12 });
        var txt = new List<byte>();
        foreach (var kv in new[] { "ty=HP LaserJet M404", "usb_MFG=HP", "rp=ipp/print" }) { txt.Add((byte)kv.Length); txt.AddRange(Encoding.ASCII.GetBytes(kv)); }
        Rr(16, txt.ToArray());
        b.AddRange(new byte[] { 0xC0, 12 });
        Rr(1, new byte[] { 192, 168, 1, 20 });

        var info = ParseMdnsResponse(b.ToArray());
        Assert.True(info.IsResponse);
        Assert.Equal("HP._ipp._tcp.local", info.PtrTargets.Single());
        Assert.Equal("HP LaserJet M404", info.Txt["ty"]);
        // A relative "rp" path gets a leading slash.
        Assert.Equal("/ipp/print", NormalizeIppPath(info.Txt["rp"]));
        Assert.Equal("192.168.1.20", MdnsPrinterIp(info.IPv4, "10.0.0.9"));
        // A link-local 169.254 address is not used; the reply's sender address is taken instead.
        Assert.Equal("10.0.0.9", MdnsPrinterIp(new[] { "169.254.1.1" }, "10.0.0.9"));
        // With no address and a loopback sender, no IP is returned.
        Assert.Equal("", MdnsPrinterIp(null, "127.0.0.1"));

        // a pointer loop ends instead of hanging
        var loop = new byte[] { 0, 0, 0x84, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 12, 0, 1 };
        Assert.Empty(ParseMdnsResponse(loop).PtrTargets);
    }

    [Fact]
    public void Scan_WsdProbeMatch_AndMetadata_AreRead_AndDtdIsRefused()
    {
        var probe = BuildWsdProbe("abc");
        Assert.Contains("wprt:PrintDeviceType", probe);
        var xml = "<e:Envelope xmlns:e='http://www.w3.org/2003/05/soap-envelope' xmlns:d='http://schemas.xmlsoap.org/ws/2005/04/discovery' xmlns:a='http://schemas.xmlsoap.org/ws/2004/08/addressing'><e:Body><d:ProbeMatches>"
                + "<d:ProbeMatch><a:EndpointReference><a:Address>urn:uuid:1</a:Address></a:EndpointReference><d:Types>wprt:PrintDeviceType</d:Types><d:XAddrs>http://127.0.0.1:5357/1 http://127.0.0.1:5358/1</d:XAddrs></d:ProbeMatch>"
                + "<d:ProbeMatch><a:EndpointReference><a:Address>urn:uuid:2</a:Address></a:EndpointReference><d:Types>wscn:ScanDeviceType</d:Types></d:ProbeMatch>"
                + "</d:ProbeMatches></e:Body></e:Envelope>";
        var m = ParseWsdProbeMatches(xml);
        Assert.Equal(2, m.Count);
        Assert.True(m[0].IsPrinter);
        Assert.Equal("urn:uuid:1", m[0].EndpointAddress);
        // XAddrs holds two URLs split on whitespace.
        Assert.Equal(2, m[0].XAddrs.Count);
        // A match whose only type is a scan device is listed but not treated as a printer.
        Assert.False(m[1].IsPrinter);

        var meta = "<x><ThisModel><Manufacturer>Brother</Manufacturer><ModelName>HL-L2350DW</ModelName></ThisModel></x>";
        Assert.Equal(("Brother", "HL-L2350DW"), ParseWsdMetadata(meta));
        // A document carrying a DTD is refused outright, so entity expansion never happens.
        Assert.Empty(ParseWsdProbeMatches("<!DOCTYPE x [<!ENTITY e 'a'>]><x>&e;</x>"));
        Assert.Equal(("", ""), ParseWsdMetadata("not xml"));
    }

    [Fact]
    public void Scan_Identity_PrefersIpp_AndPortsAloneDecidePrinterOnlyFor9100()
    {
        var id = DeriveIdentity(new IdentityInput
        {
            IppMakeModel = "HP LaserJet Pro M404dn", SysDescr = "HP ETHERNET MULTI-ENVIRONMENT", PrtSerial = "PHB123",
        });
        Assert.Equal(("HP", "LaserJet Pro M404dn", "IPP", "PHB123"), (id.Manufacturer, id.Model, id.Source, id.Serial));
        // A named identity from IPP plus open port 631 is enough to count as a printer.
        Assert.True(IsLikelyPrinter(false, true, false, id));

        var router = DeriveIdentity(new IdentityInput { SysDescr = "Linux router 5.4" });
        Assert.Equal("", router.Model);
        // Port 631 or 515 open on a host with no model is not enough.
        Assert.False(IsLikelyPrinter(false, true, true, router));   // 631/515 from an unnamed host: not a printer
        Assert.True(IsLikelyPrinter(true, false, false, router));   // JetDirect 9100 is printer-only
        // An identity with no open port is not enough either.
        Assert.False(IsLikelyPrinter(false, false, false, id));

        Assert.Equal("Epson", ManufacturerFromText("USBPRINT\\EPSONL3150_SERIES"));
        Assert.Equal("HP", ManufacturerFromText(@"USBPRINT\HPLaserJet_1020"));
        Assert.Equal("Canon", ManufacturerFromText(@"USB\VID_04A9&PID_2759"));
        Assert.Equal("", ManufacturerFromText("Shipping label"));
        Assert.Equal("HP", CanonicalManufacturer("Hewlett-Packard"));
        Assert.Equal("(Standard printers)", CanonicalManufacturer("(Standard printers)"));
        // The brand prefix and " (Copy 1)" are stripped from the model.
        Assert.Equal("LBP2900", CleanModel("Canon", "Canon LBP2900 (Copy 1)"));
    }

    // ---- job: install a found network printer ----

    [Fact]
    public void Install_PlanAndProtocol_FollowTheOpenPorts()
    {
        var inst = PlanDriver("HP", "LaserJet M404dn", true, false, false, new[] { "Canon Generic Plus", "HP LaserJet M404dn PCL 6" });
        Assert.Equal(DriverPlanKind.Installed, inst.Kind);
        // A driver already installed whose name contains the model wins over downloading one.
        Assert.Equal("HP LaserJet M404dn PCL 6", inst.InstalledMatches.Single());

        var store = PlanDriver("Brother", "HL-L2350DW", false, true, true, null);
        Assert.Equal(DriverPlanKind.WindowsStore, store.Kind);
        Assert.Equal("Brother HL-L2350DW", store.TryNames[0]);

        Assert.Equal(DriverPlanKind.Ipp, PlanDriver("", "", false, true, false, null).Kind);
        Assert.Equal(DriverPlanKind.VendorNeeded, PlanDriver("", "", false, false, false, null).Kind);

        // Raw beats LPR, and LPR beats IPP when several ports are open.
        Assert.Equal(NetPrinterProtocol.Raw, ChooseProtocol(true, true, true));
        Assert.Equal(NetPrinterProtocol.Lpr, ChooseProtocol(false, true, true));
        Assert.Equal(NetPrinterProtocol.Ipp, ChooseProtocol(false, true, false));
        Assert.Equal("IP_10.0.0.5", TcpPortName("10.0.0.5"));

        Assert.Equal("HP LaserJet", QueueName("HP", "LaserJet", "10.0.0.5", new[] { "Fax" }));
        // A name clash is matched without case, so the IP is appended. If that is taken too, a
        // counter follows.
        Assert.Equal("HP LaserJet (10.0.0.5)", QueueName("HP", "LaserJet", "10.0.0.5", new[] { "hp laserjet" }));
        Assert.Equal("HP LaserJet (10.0.0.5) 2", QueueName("HP", "LaserJet", "10.0.0.5", new[] { "HP LaserJet", "HP LaserJet (10.0.0.5)" }));
    }

    [Fact]
    public void Install_WsdPairingWait_ReadyBeatsPlaceholderBeatsTimeout()
    {
        Assert.Equal(WsdWaitOutcome.QueueReady, WsdWaitStep(500, true, 200, 90, 300));
        // The third argument reaching the fourth (90) gives NoDriver; 89 keeps waiting. The first
        // argument reaching the fifth (300) times out.
        Assert.Equal(WsdWaitOutcome.NoDriver, WsdWaitStep(100, false, 90, 90, 300));
        Assert.Equal(WsdWaitOutcome.Waiting, WsdWaitStep(100, false, 89, 90, 300));
        Assert.Equal(WsdWaitOutcome.Timeout, WsdWaitStep(300, false, -1, 90, 300));
        Assert.True(IsGenericPlaceholderDriver("prnms.inf", "Generic printer device"));
        Assert.False(IsAcceptableQueueDriver("Generic / Text Only"));
        Assert.True(IsAcceptableQueueDriver("Microsoft IPP Class Driver"));
        Assert.Equal("WSD-1a2b3c4d-0000-1111-2222-333344445555.0065",
            WsdPortFromInstanceId(@"SWD\PRINTENUM\UUID:1A2B3C4D-0000-1111-2222-333344445555.0065"));
        Assert.Equal("", WsdPortFromInstanceId("USB\\VID_1"));
        Assert.True(AepMatchesIp(null, "http://10.0.0.7:5357/abc", "10.0.0.7"));
        Assert.False(AepMatchesIp(new[] { "10.0.0.70" }, "", "10.0.0.7"));
        Assert.Equal("", WuDriverBlockReason(null, null, 1, null, null));
        Assert.NotEqual("", WuDriverBlockReason(null, null, 0, null, null));
    }

    // ---- job: install catalogue drivers for what is plugged in (--fix-printers / Printer page) ----

    private static PrinterDriverCatalogData Catalog()
    {
        var cat = new PrinterDriverCatalogData();
        // The print driver lists INF driver names, but the scanner package does not.
        cat.Drivers.Add(new PrinterDriver { Id = "hp-m404", Arch = "x64", Kind = "zip_inf", InfDriverNames = { "HP LaserJet M404 PCL 6" } });
        cat.Drivers.Add(new PrinterDriver { Id = "hp-m404-scan", Arch = "neutral", Kind = "exe", Scanner = true });
        cat.Models.Add(new PrinterModel { Brand = "HP", Model = "LaserJet M404dn", Hwids = { @"USBPRINT\HPLASERJET_M404" }, Drivers = { "hp-m404", "hp-m404-scan" } });
        return cat;
    }

    [Fact]
    public void DriverPlan_UsbPrinterNeedingDriver_GetsPrintAndScanDriversOnce()
    {
        var usb = new DetectedPrinter { Source = DetectedPrinter.Origin.Usb, Brand = "HP", Name = "HP LaserJet M404dn",
            HardwareIds = { @"USBPRINT\HPLaserJet_M404DE12" }, NeedsDriver = true };
        // A twin of the same model without hardware IDs must not add the drivers a second time.
        // The queue already on the catalogue driver adds nothing.
        var twin = new DetectedPrinter { Source = DetectedPrinter.Origin.Usb, Brand = "HP", Name = "HP LaserJet M404dn", NeedsDriver = true };
        var fine = new DetectedPrinter { Source = DetectedPrinter.Origin.Queue, Name = "Office", CurrentDriver = "HP LaserJet M404 PCL 6", NeedsDriver = true };
        var (plan, noMatch) = PrinterDriverAutoPlan.Decide(new[] { usb, twin, fine }, Catalog(), "win11", "x64");
        Assert.Equal(new[] { "hp-m404", "hp-m404-scan" }, plan.Select(i => i.D.Id));
        Assert.Equal(PrinterMatchKind.HardwareId, plan[0].Kind);
        Assert.Empty(noMatch);
        Assert.True(PrinterDriverAutoPlan.AttachesQueue(plan[0].D, usb));
        // Only the print driver is attached to the printer's queue; the scanner package is not.
        Assert.False(PrinterDriverAutoPlan.AttachesQueue(plan[1].D, usb));

        // A null catalogue matches nothing, so every printer ends up in noMatch.
        var (_, none) = PrinterDriverAutoPlan.Decide(new[] { usb }, null!, "win11", "x64");
        Assert.Single(none);
    }

    [Fact]
    public void DriverInstall_RetryAndWindowsUpdateRules()
    {
        // Install code 1618 waits and retries, 1223 gives no retry, and other codes repair and
        // then retry.
        Assert.Equal(PrinterDriverCatalog.RetryKind.WaitMsiThenRetry, PrinterDriverCatalog.RetryAfter(PrinterDriverError.InstallFailed, 1618));
        Assert.Equal(PrinterDriverCatalog.RetryKind.None, PrinterDriverCatalog.RetryAfter(PrinterDriverError.InstallFailed, 1223));
        Assert.Equal(PrinterDriverCatalog.RetryKind.RepairThenRetry, PrinterDriverCatalog.RetryAfter(PrinterDriverError.InstallFailed, 5));
        Assert.Equal(PrinterDriverCatalog.RetryKind.Retry, PrinterDriverCatalog.RetryAfter(PrinterDriverError.Network));
        // A hash mismatch is never retried.
        Assert.Equal(PrinterDriverCatalog.RetryKind.None, PrinterDriverCatalog.RetryAfter(PrinterDriverError.HashMismatch));
        Assert.True(PrinterDriverCatalog.ShouldTryMirror(PrinterDriverError.NotFound));
        Assert.False(PrinterDriverCatalog.ShouldTryMirror(PrinterDriverError.SignerMismatch));

        var p = new DetectedPrinter { HardwareIds = { @"USBPRINT\X1234567" } };
        Assert.True(PrinterDriverAutoPlan.ShouldTryWu(p, false, PrinterDriverError.None, false));
        Assert.False(PrinterDriverAutoPlan.ShouldTryWu(p, true, PrinterDriverError.Cancelled, true));
        Assert.True(PrinterDriverAutoPlan.ShouldTryWu(p, true, PrinterDriverError.Sha, false));
        Assert.False(PrinterDriverAutoPlan.ShouldTryWu(new DetectedPrinter(), false, PrinterDriverError.None, false));
    }

    // ---- job: Fix all → driver install repair removes only ticked, stale, non-built-in drivers ----

    [Fact]
    public void FixAll_RemovesOnlyApprovedStaleNonBuiltInDrivers()
    {
        var approved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Old Vendor PCL", "Microsoft PS Class Driver", "Fresh Vendor" };
        Assert.True(PrinterFixAllPlan.ShouldRemoveDriver("old vendor pcl", "3", approved, PrinterFixAllPlan.StaleDriverMonths));
        Assert.False(PrinterFixAllPlan.ShouldRemoveDriver("Other Vendor", "3", approved, PrinterFixAllPlan.StaleDriverMonths));
        // A built-in Microsoft class driver is kept even when it is ticked.
        Assert.False(PrinterFixAllPlan.ShouldRemoveDriver("Microsoft PS Class Driver", "3", approved, PrinterFixAllPlan.StaleDriverMonths));
        // A driver dated three days ago is not stale at 6 months, so it stays.
        Assert.False(PrinterFixAllPlan.ShouldRemoveDriver("Fresh Vendor", DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd"), approved, 6));
    }

    // ---- job: Tools › Printer › fix by error code ----

    [Fact]
    public void ErrorCode_LookupIgnoresCaseZerosAndHresultWrapping_TextIsNoCode()
    {
        // Spaces, case and leading zeros are ignored, so " 0x0000011B " and "11b" find the same
        // entry.
        var e = PrinterErrorCatalog.Find(" 0x0000011B ")!;
        Assert.Same(e, PrinterErrorCatalog.Find("11b"));
        Assert.NotEmpty(e.Steps);
        Assert.Equal(PrinterErrorCatalog.Side.Both, PrinterErrorCatalog.SideOf(e));
        // An 0x8007 HRESULT is unwrapped to the bare code in its low 16 bits.
        Assert.Equal("0x0000052e", PrinterErrorCatalog.Find("0x8007052E")!.Code);
        Assert.Null(PrinterErrorCatalog.Find("printer offline"));
        // Zero is not a code, and plain text is not either.
        Assert.Null(PrinterErrorCatalog.Find("0x0000"));
    }
}
