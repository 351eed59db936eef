/*
 * Finds network printers on the machine's IPv4 subnets by talking to them over TCP/IP, not through
 * the Windows print system. GetLocalSubnets picks the adapters to use. ScanAsync expands them into
 * host addresses and starts WSD and mDNS multicast discovery as one task. It then probes ports
 * 9100, 631 and 515 on every host. Hosts with an open port wait for that discovery task, then pass
 * through IdentifyAsync, which merges announcement data, SNMP values and IPP attributes and
 * decides whether the host is a printer. Announced hosts that the sweep never reached are probed
 * the same way afterwards, and results are keyed by IP in shared concurrent dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services;

/// <summary>
/// Quét mạng tìm máy in mạng (network printer) truyền thẳng qua TCP/IP, không phụ thuộc Windows
/// Print Spooler — cáp LAN/Wi-Fi, IP cố định DHCP hay card mạng riêng cũng được.
///
/// <para><b>Cách tìm:</b>
/// 1) Probe mở TCP tới 9100 (RAW/JetDirect), 631 (IPP/CUPS — đa số máy in mạng), 515 (LPD).
/// 2) Song song lắng nghe quảng bá mDNS/Bonjour (5353) và WSD (Web Services for Devices, UDP 3702)
///    để lấy thêm hãng/model và tìm cả máy in nằm ngoài dải host đã quét.
/// 3) Host nào có bất kỳ đặc trưng nào ở trên thì đọc nhãn (sysDescr / printer-make-and-model /
///    manufacturer / serial…) từ snmp (UDP 161, <see cref="SnmpClient"/>), IPP <c>Get-Printer-Attributes</c>
///    (<see cref="QueryIppAsync"/>), WSD <c>Get-Metadata</c> (<see cref="WsdProbe"/>) và TXT record mDNS
///    (<see cref="MdnsQuery"/> + <see cref="PrinterNetScanLogic.ParseMdnsResponse"/>) để biết hãng/model —
///    không đoán bừa.
/// </para>
/// </summary>
public static class PrinterNetScanner
{
    /// <summary>
    /// Reads LanguageManager.IsEnglish on each call, so a phase or label text is fixed in whatever
    /// language is active when the string is built.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    /// <summary>
    /// Every IPP and WSD metadata request shares this one client. UseProxy is off, so requests to
    /// LAN devices go straight to the device, and redirects are not followed. Callers also cancel
    /// each request after MulticastWindowMs, which is shorter than the 4 s timeout here.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(4) };

    /// <summary>Thời gian chờ kết nối 1 cổng mỗi host.</summary>
    public const int TcpTimeoutMs = 400;
    /// <summary>Số host probe song song tối đa.</summary>
    public const int TcpConcurrency = 64;
    /// <summary>Số host đọc SNMP/IPP song song tối đa.</summary>
    public const int IdentifyConcurrency = 16;
    /// <summary>Thời gian lắng nghe một lần quảng bá (WSD/mDNS) trước khi trả kết quả.</summary>
    public const int MulticastWindowMs = 2000;

    // OID đọc từ máy in (máy rẻ thường chỉ nhả sysDescr; máy HP/Epson cho cả tên model chuẩn RFC 3805).
    private const string OidSysDescr = "1.3.6.1.2.1.1.1.0";
    private const string OidSysObjectId = "1.3.6.1.2.1.1.2.0";
    private const string OidSysName = "1.3.6.1.2.1.1.5.0";
    private const string OidHrDeviceType = "1.3.6.1.2.1.25.3.2.1.2.1";   // HOST-RESOURCES: loại thiết bị
    private const string OidHrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3.1";
    private const string OidPrtName = "1.3.6.1.2.1.43.5.1.1.16.1";       // Printer-MIB: prtGeneralPrinterName
    private const string OidPrtSerial = "1.3.6.1.2.1.43.5.1.1.17.1";     // Printer-MIB: số seri
    /// <summary>
    /// The SNMP fallback in QuerySnmp asks only for sysDescr, hrDeviceDescr, prtGeneralPrinterName
    /// and sysObjectID, so the single bulk request is the only way to get sysName, hrDeviceType and
    /// the serial.
    /// </summary>
    private static readonly string[] SnmpOids =
    {
        OidSysDescr, OidSysObjectId, OidSysName, OidHrDeviceType, OidHrDeviceDescr, OidPrtName, OidPrtSerial,
    };

    /// <summary>Một máy in mạng tìm được khi đi quét mạng.</summary>
    public sealed class FoundPrinter
    {
        public string Ip = "";
        /// <summary>
        /// The first three flags record which TCP ports accepted a connection. Wsd and Mdns are
        /// copied from the host's Announce entry.
        /// </summary>
        public bool Raw9100, Ipp631, Lpd515, Wsd, Mdns;
        /// <summary>
        /// This default is replaced by the normalized mDNS rp path, and again by whichever path
        /// actually answered the IPP query.
        /// </summary>
        public string IppPath = "/ipp/print";
        public string Manufacturer = "";
        public string Model = "";
        public string Serial = "";
        /// <summary>
        /// Holds the source reported by DeriveIdentity, or the localized "TCP port" label when that
        /// source is empty.
        /// </summary>
        public string IdentitySource = "";
        /// <summary>
        /// Stays empty when SNMP gave no sysName.
        /// </summary>
        public string SysName = "";
    }

    /// <summary>Tiến độ quét — gọi mỗi khi xong 1 host || tìm thấy 1 máy in.</summary>
    public sealed class ScanProgress
    {
        /// <summary>
        /// Done and Found are changed with Interlocked by many concurrent tasks. Total grows when
        /// announced hosts are added after the sweep.
        /// </summary>
        public int Done;
        public int Total;
        public int Found;
        public string Phase = "";
    }

    /// <summary>Card mạng đang dùng để quét, cho bên gọi hiện lên UI nếu cần.</summary>
    public sealed class LocalSubnet
    {
        public string Adapter = "";
        public string Ip = "";
        public string Mask = "";
    }

    /// <summary>Trả về danh sách card mạng có IPv4 hợp lệ, bỏ card ảo — gọi trước khi quyết định quét.</summary>
    public static List<LocalSubnet> GetLocalSubnets()
    {
        // Hyper-V switch adapters go into a separate list that is used only when no physical
        // adapter qualifies.
        var physical = new List<LocalSubnet>();
        var vswitch = new List<LocalSubnet>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    // Loopback, tunnel and PPP links are never scanned, and neither are adapters
                    // that are not up.
                    if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp) continue;
                    var dest = physical;
                    if (PrinterNetScanLogic.IsVirtualAdapter(nic.Name, nic.Description))
                    {
                        // Virtual adapters are dropped unless IsHyperVSwitchAdapter accepts them.
                        // A host whose LAN is bridged through a Hyper-V switch is then left with
                        // only those adapters to offer as the fallback list.
                        if (!PrinterNetScanLogic.IsHyperVSwitchAdapter(nic.Name, nic.Description)) continue;
                        dest = vswitch;
                    }
                    var ipProps = nic.GetIPProperties();
                    // An adapter needs at least one IPv4 gateway other than 0.0.0.0. Adapters with
                    // no usable gateway are skipped entirely.
                    if (!ipProps.GatewayAddresses.Any(g => g?.Address is { AddressFamily: AddressFamily.InterNetwork } ga && !ga.Equals(IPAddress.Any))) continue;
                    foreach (var ua in ipProps.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var ip = ua.Address.ToString();
                        if (!PrinterNetScanLogic.TryParseIPv4(ip, out var ipv)) continue;
                        if (!PrinterNetScanLogic.IsUsableHostIPv4(ipv)) continue;
                        // A missing mask falls back to a /24 mask.
                        var mask = ua.IPv4Mask?.ToString() ?? "255.255.255.0";
                        // An all-zero mask is rebuilt from the address's prefix length.
                        if (mask == "0.0.0.0") mask = PrinterNetScanLogic.FormatIPv4(PrinterNetScanLogic.PrefixToMask(ua.PrefixLength));
                        dest.Add(new LocalSubnet { Adapter = nic.Name, Ip = ip, Mask = mask });
                    }
                }
                catch { /* bỏ qua card lỗi, tiếp tục card sau */ }
            }
        }
        catch (Exception ex) { Diag.Log("PrinterNet", "Warn", "Không liệt kê được card mạng: " + Diag.Reason(ex), ex); }
        // Example: Ethernet plus a Hyper-V switch yields only the Ethernet subnet; a machine whose
        // only qualifying adapter is the switch gets the switch subnet.
        return physical.Count > 0 ? physical : vswitch;
    }

    /// <summary>
    /// Quét toàn bộ host trong các subnet cục bộ || trả về danh sách máy in mạng đã nhận diện được.
    /// <paramref name="progress"/> gọi từ luồng nền (UI thread tự Dispatcher). <paramref name="onFound"/>
    /// gọi NGAY khi tìm thấy từng máy (cũng luồng nền) để UI hiện dần thay vì chờ hết quét.
    /// </summary>
    public static async Task<List<FoundPrinter>> ScanAsync(IProgress<ScanProgress>? progress, Action<FoundPrinter>? onFound, CancellationToken ct)
    {
        var subnets = GetLocalSubnets();
        Diag.Log("PrinterNet", "Info", "Bắt đầu quét máy in mạng: " + (subnets.Count == 0 ? "không có card mạng phù hợp" : string.Join("; ", subnets.Select(s => s.Adapter + " " + s.Ip + "/" + PrinterNetScanLogic.MaskToPrefix(PrinterNetScanLogic.TryParseIPv4(s.Mask, out var mv) ? mv : 0)))), null);
        // With no usable adapter the result is empty, and no multicast discovery is started.
        if (subnets.Count == 0) return new();
        // Each machine's own addresses are removed from the targets so it never probes itself, and
        // they are also excluded from the announced extra hosts.
        var localIps = new HashSet<string>(subnets.Select(s => s.Ip));
        // Lắng nghe quảng bá chạy song song với quét TCP để đỡ tốn thêm thời gian chờ.
        var targets = subnets
            .SelectMany(s => PrinterNetScanLogic.HostsToScan(s.Ip, s.Mask))
            .Where(h => !localIps.Contains(h))
            .Distinct()
            .ToList();
        // The announcement task runs once. InspectDevice and the extra-host step both await the
        // same task, so every awaiter sees the same dictionary.
        var announceTask = DiscoverAnnouncementsAsync(subnets.Select(s => s.Ip).ToList(), ct);

        var st = new ScanProgress { Total = targets.Count, Phase = L("Đang quét cổng 9100 / 631 / 515…", "Scanning ports 9100 / 631 / 515…") };
        progress?.Report(Snapshot(st));
        // The two gates are separate, and ProbeOne releases its TCP slot before identification
        // starts. Slow SNMP or IPP reads therefore never block further port probes. Up to 64
        // probes and 16 identifications run at once.
        var tcpGate = new SemaphoreSlim(TcpConcurrency);
        var idGate = new SemaphoreSlim(IdentifyConcurrency);
        // TryAdd on this map means each IP is reported to onFound and counted in Found once,
        // however many paths reach it.
        var found = new ConcurrentDictionary<string, FoundPrinter>();
        // Records every swept IP, including hosts with all ports closed, so the later step can
        // tell which announced IPs were never probed.
        var scanned = new ConcurrentDictionary<string, bool>();

        // Hosts with all three ports closed stop here. Others wait for the whole announcement
        // task, so no identification begins before multicast discovery ends. A failed discovery
        // task becomes an empty map rather than an error.
        async Task InspectDevice(string ip, bool[] ports)
        {
            if (!ports[0] && !ports[1] && !ports[2]) return;
            Dictionary<string, Announce> ann;
            try { ann = await announceTask.ConfigureAwait(false); } catch { ann = new Dictionary<string, Announce>(); }
            ann.TryGetValue(ip, out var pa);

            // The identify gate is held only around IdentifyAsync, and the finally block returns
            // it even when identification throws.
            await idGate.WaitAsync(ct).ConfigureAwait(false);
            FoundPrinter? p;
            try { p = await IdentifyAsync(ip, ports[0], ports[1], ports[2], pa, ct).ConfigureAwait(false); }
            finally { idGate.Release(); }
            if (p is null) return;
            if (found.TryAdd(ip, p))
            {
                Interlocked.Increment(ref st.Found);
                Diag.Log("PrinterNet", "Info", "Tìm thấy máy in " + ip + ": " + p.Manufacturer + " " + p.Model + " [" + PrinterNetScanLogic.PortsLabel(p.Raw9100, p.Ipp631, p.Lpd515, p.Wsd, p.Mdns) + "] nguồn " + p.IdentitySource, null);
                // Exceptions from the caller's callback are swallowed so a faulty handler cannot
                // abort the scan.
                try { onFound?.Invoke(p); } catch { }
                progress?.Report(Snapshot(st));
            }
        }

        async Task ProbeOne(string ip)
        {
            await tcpGate.WaitAsync(ct).ConfigureAwait(false);
            bool[] ports;
            try { ports = await ProbePortsAsync(ip, ct).ConfigureAwait(false); }
            finally { tcpGate.Release(); }
            // Set before the port results are inspected, so a host counts as scanned even when
            // nothing answered.
            scanned[ip] = true;
            Interlocked.Increment(ref st.Done);
            // Reports on every 8th completed host and on the last one. (Done & 7) == 0 holds for
            // 8, 16, 24 and so on; with Total 254, reports also fire at 254.
            if ((st.Done & 7) == 0 || st.Done == st.Total) progress?.Report(Snapshot(st));
            await InspectDevice(ip, ports).ConfigureAwait(false);
        }

        var tasks = targets.Select(ProbeOne).ToList();
        // A non-cancellation failure in any host task is logged, and the scan continues with the
        // printers already in found.
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Diag.Log("PrinterNet", "Warn", "Lỗi khi quét host: " + Diag.Reason(ex), ex); }
        // Stops here when the caller cancels, before the extra-host step begins.
        ct.ThrowIfCancellationRequested();

        Dictionary<string, Announce> anns;
        try { anns = await announceTask.ConfigureAwait(false); }
        catch { anns = new Dictionary<string, Announce>(); }
        // These are IPs that answered WSD or mDNS but lie outside the swept ranges and are not
        // local addresses.
        var ghosts = anns.Keys.Where(ip => !scanned.ContainsKey(ip) && !localIps.Contains(ip)).ToList();
        if (ghosts.Count > 0)
        {
            st.Phase = L("Kiểm tra " + ghosts.Count + " máy in quảng bá qua WSD / mDNS…", "Checking " + ghosts.Count + " printers advertised over WSD / mDNS…");
            // Total grows by the number of extra hosts so Done can still reach it. These probes do
            // not take the TCP gate.
            st.Total += ghosts.Count;
            progress?.Report(Snapshot(st));
            await Task.WhenAll(ghosts.Select(async ip =>
            {
                var ports = await ProbePortsAsync(ip, ct).ConfigureAwait(false);
                Interlocked.Increment(ref st.Done);
                await InspectDevice(ip, ports).ConfigureAwait(false);
            })).ConfigureAwait(false);
        }

        st.Phase = L("Xong", "Done");
        progress?.Report(Snapshot(st));
        Diag.Log("PrinterNet", "Info", "Quét máy in mạng xong: " + st.Done + " host, " + found.Count + " máy in.", null);
        return found.Values.OrderBy(f => PrinterNetScanLogic.TryParseIPv4(f.Ip, out var v) ? v : 0u).ToList();
    }

    /// <summary>
    /// Gives IProgress receivers their own copy, so later changes to the live counters and Phase on
    /// background threads do not alter a report already sent.
    /// </summary>
    private static ScanProgress Snapshot(ScanProgress s)
        => new ScanProgress { Done = Volatile.Read(ref s.Done), Total = s.Total, Found = Volatile.Read(ref s.Found), Phase = s.Phase };

    // ---------------------------------------------------------------------
    // 1) TCP probe
    // ---------------------------------------------------------------------

    private static async Task<bool[]> ProbePortsAsync(string ip, CancellationToken ct)
    {
        // An unparsable address reports all three ports closed.
        if (!IPAddress.TryParse(ip, out var addr)) return new bool[3];
        // All ports are tried in parallel, so one host costs about TcpTimeoutMs. Callers read
        // index 0, 1 and 2 as 9100, 631 and 515, so the order of ScanPorts must match.
        var tasks = PrinterNetScanLogic.ScanPorts.Select(p => TcpOpenAsync(addr, p, TcpTimeoutMs, ct)).ToArray();
        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private static async Task<bool> TcpOpenAsync(IPAddress ip, int port, int timeoutMs, CancellationToken ct)
    {
        // The linked source ends the connect either on the caller's cancellation or after
        // timeoutMs, whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        cts.CancelAfter(timeoutMs);
        try
        {
            await s.ConnectAsync(new IPEndPoint(ip, port), cts.Token).ConfigureAwait(false);
            var open = s.Connected;
            // The connection is closed straight after the check, and shutdown errors are ignored
            // because only the connect result matters.
            try { s.Shutdown(SocketShutdown.Both); } catch { }
            return open;
        }
        catch
        {
            // A timeout, refusal or other error means the port is closed. Only cancellation by the
            // caller is rethrown, so the scan stops instead of reporting closed ports.
            ct.ThrowIfCancellationRequested();
            return false;
        }
    }

    // ---------------------------------------------------------------------
    // 3-4) Nhận diện máy in || đọc model/hãng
    // ---------------------------------------------------------------------

    private sealed class Announce
    {
        /// <summary>
        /// Announcement data for one source IP. The WSD listener, the mDNS listener and the
        /// metadata fetch write it concurrently, always under lock on the instance.
        /// </summary>
        public bool Wsd, Mdns, AnnouncedPrinter;
        public string WsdManufacturer = "";
        public string WsdModel = "";
        public string MdnsTy = "";
        public string MdnsUsbMfg = "";
        public string MdnsUsbMdl = "";
        public string MdnsRp = "";      // mDNS _ipp._tcp rp= → path IPP thực (rp cũ bỏ dấu "/")
    }

    /// <summary>
    /// Builds one IdentityInput from announcements, SNMP and IPP, then lets DeriveIdentity and
    /// IsLikelyPrinter decide. Returns null when the host does not look like a printer.
    /// </summary>
    private static async Task<FoundPrinter?> IdentifyAsync(string ip, bool raw, bool ipp, bool lpd, Announce? a, CancellationToken ct)
    {
        var input = new PrinterNetScanLogic.IdentityInput();
        // The normalized mDNS rp path becomes the first IPP path tried, or the default path when
        // there is no announcement.
        var ippPath = PrinterNetScanLogic.NormalizeIppPath(a?.MdnsRp);
        if (a != null)
        {
            input.WsdManufacturer = a.WsdManufacturer;
            input.WsdModel = a.WsdModel;
            input.MdnsTy = a.MdnsTy;
            input.MdnsUsbMfg = a.MdnsUsbMfg;
            input.MdnsUsbMdl = a.MdnsUsbMdl;
            input.AnnouncedAsPrinter = a.AnnouncedPrinter;
        }

        // The SNMP query is synchronous, so it runs on the thread pool while the IPP query runs
        // alongside it.
        var snmpTask = Task.Run(() => QuerySnmp(ip), ct);
        // IPP is queried only when port 631 accepted a connection.
        var ippTask = ipp ? QueryIppAsync(ip, ippPath, ct) : Task.FromResult<Tuple<string, Dictionary<string, string>>?>(null);

        Dictionary<string, string>? snmp = null;
        Tuple<string, Dictionary<string, string>>? ippRes = null;
        // A failure in either source just leaves its fields empty. Cancellation is the only error
        // rethrown.
        try { snmp = await snmpTask.ConfigureAwait(false); } catch (OperationCanceledException) { throw; } catch { }
        try { ippRes = await ippTask.ConfigureAwait(false); } catch (OperationCanceledException) { throw; } catch { }
        ct.ThrowIfCancellationRequested();

        if (snmp != null)
        {
            // A missing OID becomes an empty string.
            string G(string oid) => snmp.TryGetValue(oid, out var v) ? v : "";
            input.SysDescr = G(OidSysDescr);
            input.SysObjectId = G(OidSysObjectId);
            input.SysName = G(OidSysName);
            input.HrDeviceType = G(OidHrDeviceType);
            input.HrDeviceDescr = G(OidHrDeviceDescr);
            input.PrtGeneralPrinterName = G(OidPrtName);
            input.PrtSerial = G(OidPrtSerial);
            // Either Printer-MIB value is enough to mark the host as exposing that MIB.
            input.HasPrinterMib = snmp.ContainsKey(OidPrtName) || snmp.ContainsKey(OidPrtSerial);
        }
        if (ippRes != null)
        {
            // The path that actually answered replaces the guessed one and is stored in IppPath.
            ippPath = ippRes.Item1;
            ippRes.Item2.TryGetValue("printer-make-and-model", out var mam);
            ippRes.Item2.TryGetValue("printer-device-id", out var did);
            input.IppMakeModel = mam ?? "";
            input.IppDeviceId = did ?? "";
        }

        var ident = PrinterNetScanLogic.DeriveIdentity(input);
        // Hosts rejected here are logged with a shortened sysDescr and never reach found.
        if (!PrinterNetScanLogic.IsLikelyPrinter(raw, ipp, lpd, ident))
        {
            Diag.Log("PrinterNet", "Info", "Bỏ qua " + ip + " (không giống máy in): " + Short(input.SysDescr), null);
            return null;
        }
        return new FoundPrinter
        {
            Ip = ip,
            Raw9100 = raw, Ipp631 = ipp, Lpd515 = lpd, Wsd = a?.Wsd == true, Mdns = a?.Mdns == true,
            IppPath = ippPath,
            Manufacturer = ident.Manufacturer,
            Model = ident.Model,
            Serial = ident.Serial,
            IdentitySource = ident.Source.Length > 0 ? ident.Source : L("cổng TCP", "TCP port"),
            SysName = input.SysName,
        };
    }

    /// <summary>
    /// Trims the text and caps it at 120 characters plus an ellipsis. A 200-character sysDescr
    /// becomes its first 120 characters followed by "…"; null becomes "".
    /// </summary>
    private static string Short(string? s)
    {
        s = (s ?? "").Trim();
        return s.Length > 120 ? s[..120] + "…" : s;
    }

    // ---------------------------------------------------------------------
    // 3b) SNMP (UDP 161, v1/v2c, "public")
    // ---------------------------------------------------------------------

    private static Dictionary<string, string> QuerySnmp(string ip)
    {
        // Thử hỏi tất cả OID trong một lần trước.
        if (SnmpClient.TryGetValues(ip, SnmpOids, 900, out var bulk1, 1, "public") && bulk1.Count > 0) return bulk1;
        // Fallback: hỏi từng OID một; không trả lời sysDescr thì thôi.
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        // The fallback may return an empty dictionary. IdentifyAsync treats that as an SNMP reply
        // and sets every SNMP field to "".
        foreach (var oid in new[] { OidSysDescr, OidHrDeviceDescr, OidPrtName, OidSysObjectId })
        {
            if (!SnmpClient.TryGetValues(ip, new[] { oid }, 700, out var one, 0, "public")) { if (oid == OidSysDescr) break; continue; }
            foreach (var kv in one) merged[kv.Key] = kv.Value;
        }
        return merged;
    }

    // ---------------------------------------------------------------------
    // 3c) IPP Get-Printer-Attributes (TCP 631)
    // ---------------------------------------------------------------------

    private static async Task<Tuple<string, Dictionary<string, string>>?> QueryIppAsync(string ip, string preferredPath, CancellationToken ct)
    {
        // Removes duplicates while keeping order, preferred path first. A preferred "/ipp" gives
        // "/ipp", "/ipp/print", "/".
        var paths = new List<string>();
        foreach (var p in new[] { preferredPath, "/ipp/print", "/ipp", "/" })
        {
            if (!paths.Contains(p)) paths.Add(p);
        }

        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            var url = PrinterNetScanLogic.IppUrl(ip, path);
            var uri = "ipp://" + ip + ":" + 631 + path;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each path attempt gets its own MulticastWindowMs limit, so four paths can take
                // about 8 s on a silent host.
                cts.CancelAfter(MulticastWindowMs);
                using var content = new ByteArrayContent(PrinterNetScanLogic.BuildIppGetPrinterAttributes(uri, 1));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
                using var resp = await Http.PostAsync(url, content, cts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) continue;
                var body = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                var parsed = PrinterNetScanLogic.ParseIppResponse(body);
                // A reply is accepted only when ParseIppResponse's first value lies in 0–1023 and
                // at least one attribute came back. Otherwise the next path is tried.
                if (parsed.Item1 >= 0 && parsed.Item1 < 1024 && parsed.Item2.Count > 0)
                    return Tuple.Create(path, parsed.Item2);
            }
            catch (OperationCanceledException) { if (ct.IsCancellationRequested) throw; }
            catch { }
        }
        return null;
    }

    // ---------------------------------------------------------------------
    // 2a) WSD (UDP 3702 multicast) + WSD Get-Metadata (HTTP 5357)
    // ---------------------------------------------------------------------

    private static async Task<Dictionary<string, Announce>> DiscoverAnnouncementsAsync(List<string> localIps, CancellationToken ct)
    {
        // result is keyed by sender or announced IP. wsdEndpoints keeps the first printer WSD
        // match per IP for the metadata step.
        var result = new ConcurrentDictionary<string, Announce>();
        var wsdEndpoints = new ConcurrentDictionary<string, Tuple<string, PrinterNetScanLogic.WsdMatch>>();

        var tasks = new List<Task>();
        foreach (var lip in localIps)
        {
            // Each local IP gets one WSD listener and one mDNS listener. Each blocks for about
            // MulticastWindowMs, so they run on the thread pool in parallel.
            tasks.Add(Task.Run(() => WsdProbe(lip, result, wsdEndpoints, ct), ct));
            tasks.Add(Task.Run(() => MdnsQuery(lip, result, ct), ct));
        }
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Diag.Log("PrinterNet", "Warn", "WSD / mDNS lỗi: " + Diag.Reason(ex), ex); }

        // The metadata step runs only after all listeners finish. It tries at most the first two
        // XAddrs per device and stops at the first reply giving a manufacturer or model, so
        // discovery can take about 2 s of listening plus up to 4 s here.
        await Task.WhenAll(wsdEndpoints.Select(async kv =>
        {
            var ip = kv.Key;
            var m = kv.Value.Item2;
            foreach (var addr in m.XAddrs.Take(2))
            {
                try
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(MulticastWindowMs);
                    using var content = new StringContent(PrinterNetScanLogic.BuildWsdGetMetadata(m.EndpointAddress, Guid.NewGuid().ToString()), Encoding.UTF8);
                    content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/soap+xml; charset=utf-8");
                    using var resp = await Http.PostAsync(addr, content, cts.Token).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) continue;
                    var xml = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                    var meta = PrinterNetScanLogic.ParseWsdMetadata(xml);
                    // Metadata is applied only when both manufacturer and model are not empty at
                    // once is not required: either one is enough, and only when the IP already has
                    // an Announce entry.
                    if (result.TryGetValue(ip, out var ann) && (meta.Item1.Length > 0 || meta.Item2.Length > 0))
                        lock (ann) { ann.WsdManufacturer = meta.Item1; ann.WsdModel = meta.Item2; return; }
                }
                catch (OperationCanceledException) { if (ct.IsCancellationRequested) return; }
                catch { }
            }
        })).ConfigureAwait(false);

        ct.ThrowIfCancellationRequested();
        Diag.Log("PrinterNet", "Info", "WSD / mDNS: " + result.Count + " thiết bị quảng bá máy in.", null);
        // Returns a plain copy, which is shared read-only by every InspectDevice call.
        return new Dictionary<string, Announce>(result);
    }

    private static void WsdProbe(string localIp, ConcurrentDictionary<string, Announce> result, ConcurrentDictionary<string, Tuple<string, PrinterNetScanLogic.WsdMatch>> endpoints, CancellationToken ct)
    {
        try
        {
            // Binding to the adapter's IP on an ephemeral port and setting the multicast interface
            // sends the probe out through that adapter. TTL 1 keeps it on the local link.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(localIp), 0));
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Parse(localIp).GetAddressBytes());
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
            var probe = PrinterNetScanLogic.BuildWsdProbe(Guid.NewGuid().ToString());
            var bytes = Encoding.UTF8.GetBytes(probe);
            // The standard WS-Discovery multicast group and port.
            var to = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702);
            udp.Send(bytes, bytes.Length, to);
            ReceiveLoop(udp, ct, (data, from) =>
            {
                // Only matches flagged IsPrinter count, keyed by the packet's source address.
                foreach (var m in PrinterNetScanLogic.ParseWsdProbeMatches(Encoding.UTF8.GetString(data)).Where(x => x.IsPrinter))
                {
                    var key = from.Address.ToString();
                    var ann = result.GetOrAdd(key, _ => new Announce());
                    lock (ann) { ann.Wsd = true; ann.AnnouncedPrinter = true; }
                    // TryAdd keeps the first match per IP when a device answers more than once.
                    endpoints.TryAdd(key, Tuple.Create(key, m));
                }
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Diag.Log("PrinterNet", "Info", "WSD probe trên " + localIp + " không chạy được: " + Diag.Reason(ex), null);
        }
    }

    // ---------------------------------------------------------------------
    // 2b) mDNS/Bonjour (_ipp._tcp.local PTR)
    // ---------------------------------------------------------------------

    private static void MdnsQuery(string localIp, ConcurrentDictionary<string, Announce> result, CancellationToken ct)
    {
        try
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(localIp), 0));
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Parse(localIp).GetAddressBytes());
            // mDNS uses a TTL of 255 on outgoing packets.
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            var q = PrinterNetScanLogic.BuildMdnsQuery("_ipp._tcp.local", true);
            var to = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
            udp.Send(q, q.Length, to);
            ReceiveLoop(udp, ct, (data, from) =>
            {
                var info = PrinterNetScanLogic.ParseMdnsResponse(data);
                if (!info.IsResponse) return;
                // A reply counts when a PTR target names _ipp._tcp or when it carries any TXT
                // record.
                var looksLikeIpp = info.PtrTargets.Any(t => t.IndexOf("_ipp._tcp", StringComparison.OrdinalIgnoreCase) >= 0)
                                   || info.Txt.Count > 0;
                if (!looksLikeIpp) return;
                // MdnsPrinterIp chooses the key from the response's IPv4 data and the sender
                // address. An empty key drops the packet.
                var key = PrinterNetScanLogic.MdnsPrinterIp(info.IPv4, from.Address.ToString());
                if (key.Length == 0) return;
                var ann = result.GetOrAdd(key, _ => new Announce());
                lock (ann)
                {
                    ann.Mdns = true;
                    ann.AnnouncedPrinter = true;
                    // Only keys present in this packet overwrite stored values, so a later reply
                    // without TXT data keeps the earlier ones.
                    if (info.Txt.TryGetValue("ty", out var ty)) ann.MdnsTy = ty;
                    if (info.Txt.TryGetValue("usb_MFG", out var um)) ann.MdnsUsbMfg = um;
                    if (info.Txt.TryGetValue("usb_MDL", out var ud)) ann.MdnsUsbMdl = ud;
                    if (info.Txt.TryGetValue("rp", out var rp)) ann.MdnsRp = rp;
                }
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Diag.Log("PrinterNet", "Info", "mDNS trên " + localIp + " không chạy được: " + Diag.Reason(ex), null);
        }
    }

    /// <summary>Nhận và chuyển mọi gói trả lời vào <paramref name="handle"/> cho đến khi hết <see cref="MulticastWindowMs"/>.</summary>
    private static void ReceiveLoop(UdpClient udp, CancellationToken ct, Action<byte[], IPEndPoint> handle)
    {
        // Every listener stops after MulticastWindowMs, however many replies arrive.
        var deadline = DateTime.UtcNow.AddMilliseconds(MulticastWindowMs);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // Blocking receives are clamped to 50–250 ms, so cancellation is checked at least
            // every 250 ms. With 1800 ms left the slice is 250; with 30 ms left it is 50, so the
            // loop can run slightly past the deadline.
            var slice = (int)Math.Max(50, Math.Min(250, (deadline - DateTime.UtcNow).TotalMilliseconds));
            udp.Client.ReceiveTimeout = slice;
            try
            {
                IPEndPoint? ep = new IPEndPoint(IPAddress.Any, 0);
                var data = udp.Receive(ref ep);
                // Empty packets and non-IPv4 senders are skipped.
                if (data is null || data.Length == 0 || ep.AddressFamily != AddressFamily.InterNetwork) continue;
                // Handler exceptions are swallowed so one malformed packet does not end listening.
                try { handle(data, ep); } catch { }
            }
            catch (SocketException) { }   // ReceiveTimeout: vòng lặp tự kiểm tra hạn chót để thoát hay lặp tiếp
        }
    }
}
