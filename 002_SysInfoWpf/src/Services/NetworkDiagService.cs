/*
 * Runs a fixed sequence of network checks (adapter and gateway, ping by IP, DNS lookup, ping by
 * name, TCP connect to port 443, HTTPS HEAD, then a sign-in page check). Each finished step adds a
 * Result and hands a snapshot of the growing list to a callback. Every step caps its own wait and
 * reports a timeout as a result, while cancelling the caller's token throws
 * OperationCanceledException. NetworkDiagLogic chooses the gateway, builds the detail texts and
 * drives the traceroute loop; this class supplies the OS probes. IPv4 addresses from the DNS step
 * pick the TCP target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Chẩn đoán mạng có tuần tự. Bước Adapter+Gateway dùng .NET
    /// <c>NetworkInterface</c> (in-process); bước
    /// DNS dùng <c>Dns.GetHostAddressesAsync</c>. 2 bước HTTP dùng một <c>HttpClient</c>
    /// riêng cho mỗi lần chạy. Bước ping dùng System.Net.NetworkInformation.Ping.
    /// </summary>
    public static class NetworkDiagService
    {
        // Mỗi bước không được treo lúc mất mạng: nếu qua mốc này mà chưa có
        // phản hồi thì coi là fail.
        private const int StepTimeoutMs = 4000;
        /// <summary>
        /// Host used by the DNS lookup, the ping by name and the HTTPS request.
        /// </summary>
        private const string TestHost = "www.microsoft.com";
        /// <summary>
        /// Plain-HTTP URL whose body the sign-in page step compares against a fixed expected text.
        /// </summary>
        private const string NcsiUrl = "http://www.msftconnecttest.com/connecttest.txt";
        /// <summary>
        /// IPv4 address used for the route lookup, the ping by IP, the TCP fallback target and
        /// every traceroute probe.
        /// </summary>
        private const string TraceTarget = "1.1.1.1";
        /// <summary>
        /// Per-hop ping timeout; TraceProbeAsync waits 500 ms beyond this before giving up on the
        /// hop.
        /// </summary>
        private const int TraceTimeoutMs = 3000;

        /// <summary>
        /// Returns the English or Vietnamese text depending on LanguageManager.IsEnglish.
        /// </summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>IP local được OS chọn ra đường Internet (UDP connect, không gửi gói) — dùng làm bằng chứng cho việc chọn gateway.</summary>
        private static string? RouteLocalIp()
        {
            // Connecting a UDP socket sends no datagram. It only makes the OS bind the local
            // address on the route to TraceTarget. Any failure, such as having no IPv4 route,
            // returns null, and PickGateway gets no route hint.
            try
            {
                using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                s.Connect(TraceTarget, 53);
                return ((IPEndPoint)s.LocalEndPoint!).Address.ToString();
            }
            catch { return null; }
        }

        private static List<NetworkDiagLogic.NicView> ReadNics()
        {
            var adapters = new List<NetworkDiagLogic.NicView>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // If reading one adapter throws, only that adapter is left out and the rest are
                // still listed.
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    bool virt = DnsPresetLogic.IsVirtualAdapter(nic.Name, nic.Description);
                    var p = nic.GetIPProperties();
                    adapters.Add(new NetworkDiagLogic.NicView(
                        nic.Name,
                        Physical: nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel && !virt,
                        RouteVirtual: nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                               || nic.NetworkInterfaceType == NetworkInterfaceType.Ppp
                               || virt,
                        Unicast: p.UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                                                 .Select(u => u.Address.ToString()).ToList(),
                        GatewaysV4: p.GatewayAddresses.Select(x => x?.Address)
                              .Where(a => a != null && a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))
                              .Select(a => a!.ToString()).ToList(),
                        HasGatewayV6: p.GatewayAddresses.Any(x => x?.Address != null
                                                     && x.Address.AddressFamily == AddressFamily.InterNetworkV6
                                                     && !x.Address.Equals(IPAddress.IPv6Any))));
                }
                catch { }
            }
            return adapters;
        }

        /// <summary>
        /// Chạy tuần tự từng bước chẩn đoán, gọi onStep sau mỗi bước để UI cập nhật
        /// theo thời gian thực. Hủy bằng ct; sau cancel ném
        /// OperationCanceledException.
        /// </summary>
        public static async Task<List<NetworkDiagLogic.Result>> RunAsync(
            Action<List<NetworkDiagLogic.Result>>? onStep, CancellationToken ct)
        {
            var list = new List<NetworkDiagLogic.Result>();
            // onStep gets a copy of the list, so later Add calls do not change a snapshot the UI
            // already holds.
            void Add(NetworkDiagLogic.Result r) { list.Add(r); onStep?.Invoke(list.ToList()); }

            // ── 1: adapter + cổng vào. Tunnel/VPN trung gian bị loại vì không phải
            //        adapter nhận internet trực tiếp → không chẩn đoán nhầm đường VPN.
            var nics = ReadNics();
            // Only Physical adapters decide whether this step passes, but PickGateway sees every
            // adapter, including virtual ones.
            var adapters = nics.Where(n => n.Physical).ToList();
            var pick = NetworkDiagLogic.PickGateway(nics, RouteLocalIp());
            Add(new NetworkDiagLogic.Result
            {
                Step = NetworkDiagLogic.Step.Adapter,
                Ok = adapters.Count > 0,
                Detail = NetworkDiagLogic.AdapterDetail(pick, adapters.FirstOrDefault()?.Name),
            });

            // Không có card thật → dừng sau bước adapter.
            if (adapters.Count == 0) return list;

            // A non-null result from GatewayNoPing is used as is. A null result means the picked
            // gateway address must be pinged.
            var gw = NetworkDiagLogic.GatewayNoPing(pick);
            if (gw == null)
            {
                gw = await PingAsync(NetworkDiagLogic.Step.Gateway, pick.Gateway, ct);
                gw.Detail = NetworkDiagLogic.GatewayPingDetail(pick, gw.Detail);
            }
            Add(gw);
            // The pings catch no OperationCanceledException, so a cancel that PingAsync misses is
            // caught by this check between steps.
            ct.ThrowIfCancellationRequested();

            // ── 2: internet bằng IP
            Add(await PingAsync(NetworkDiagLogic.Step.PingIp, TraceTarget, ct));
            ct.ThrowIfCancellationRequested();

            // ── 3: DNS
            IPAddress[]? addrs = null;
            // The DNS timing is reported only when a lookup finishes or fails with a
            // SocketException, not when it times out.
            var sw = Stopwatch.StartNew();
            try
            {
                // The linked source fires after 4000 ms or on a user cancel. The catch filter
                // below turns only its own timeout into a "timed out" result and lets a user
                // cancel propagate.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(StepTimeoutMs);
                // ConfigureAwait(false) means later code in this method, including onStep calls,
                // may run on a thread-pool thread rather than the caller's context.
                addrs = await Dns.GetHostAddressesAsync(TestHost, cts.Token).ConfigureAwait(false);
                Add(new NetworkDiagLogic.Result
                {
                    Step = NetworkDiagLogic.Step.Dns,
                    Ok = addrs.Length > 0,
                    Ms = sw.ElapsedMilliseconds,
                    Detail = TestHost + " → " + string.Join(", ", addrs.Take(2).Select(a => a.ToString())),
                });
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { Add(new NetworkDiagLogic.Result { Step = NetworkDiagLogic.Step.Dns, Ok = false, Detail = L("hết giờ", "timed out") }); }
            catch (SocketException sex)
            { Add(new NetworkDiagLogic.Result { Step = NetworkDiagLogic.Step.Dns, Ok = false, Ms = sw.ElapsedMilliseconds, Detail = TestHost + ": " + sex.SocketErrorCode }); }
            ct.ThrowIfCancellationRequested();

            // ── 4: ping theo tên miền
            Add(await PingAsync(NetworkDiagLogic.Step.PingName, TestHost, ct));
            ct.ThrowIfCancellationRequested();

            // ── 5: TCP 443 (HTTPS)
            var target = addrs?.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Parse(TraceTarget);
            sw.Restart();
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(StepTimeoutMs);
                // The connect is bounded by the same 4000 ms linked timeout. A SocketException
                // result carries the socket error code.
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(target, 443, cts.Token).ConfigureAwait(false);
                Add(new NetworkDiagLogic.Result { Step = NetworkDiagLogic.Step.Tcp443, Ok = true, Ms = sw.ElapsedMilliseconds, Detail = target + ":443" });
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { Add(new NetworkDiagLogic.Result { Step = NetworkDiagLogic.Step.Tcp443, Ok = false, Detail = target + ":443 " + L("hết giờ", "timed out") }); }
            catch (SocketException sex)
            { Add(new NetworkDiagLogic.Result { Step = NetworkDiagLogic.Step.Tcp443, Ok = false, Ms = sw.ElapsedMilliseconds, Detail = target + ":443 " + sex.SocketErrorCode }); }
            ct.ThrowIfCancellationRequested();

            // ── 6 + 7: HTTPS và cổng chặn/captive portal
            // Chỉ cần biết có trả lời hay không, nên không tự theo redirect.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            { Timeout = TimeSpan.FromMilliseconds(8000) };
            // One client serves both HTTP steps with an 8000 ms timeout. When that timeout expires
            // it surfaces as a TaskCanceledException while ct is not cancelled, and is reported as
            // "timed out".
            sw.Restart();
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Head, "https://" + TestHost + "/");
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                // Any status code counts as success, including 3xx, since redirects are not
                // followed and only getting an answer matters.
                Add(new NetworkDiagLogic.Result { Step = NetworkDiagLogic.Step.Https, Ok = true, Ms = sw.ElapsedMilliseconds, Detail = "HTTP " + (int)resp.StatusCode });
            }
            catch (Exception hex) when (hex is HttpRequestException || (hex is TaskCanceledException && !ct.IsCancellationRequested))
            { Add(new NetworkDiagLogic.Result { Step = NetworkDiagLogic.Step.Https, Ok = false, Ms = sw.ElapsedMilliseconds, Detail = hex is TaskCanceledException ? L("hết giờ", "timed out") : Short(hex) }); }
            ct.ThrowIfCancellationRequested();

            sw.Restart();
            try
            {
                // A failure here sets Ok to null rather than false, marking the check as undecided
                // instead of blocked.
                using var nresp = await http.GetAsync(NcsiUrl, ct).ConfigureAwait(false);
                var body = (await nresp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
                // After trimming, the body must match this text exactly. A redirect response or
                // any replaced page gives false.
                bool clean = body == "Microsoft Connect Test";
                Add(new NetworkDiagLogic.Result
                {
                    Step = NetworkDiagLogic.Step.Portal,
                    Ok = clean,
                    Ms = sw.ElapsedMilliseconds,
                    Detail = clean ? L("không có trang chặn", "no sign-in page") : L("nội dung bị thay (có trang đăng nhập/chặn)", "content replaced (sign-in/blocking page)"),
                });
            }
            catch (Exception nex) when (nex is HttpRequestException || (nex is TaskCanceledException && !ct.IsCancellationRequested))
            { Add(new NetworkDiagLogic.Result { Step = NetworkDiagLogic.Step.Portal, Ok = null, Ms = sw.ElapsedMilliseconds, Detail = L("không kiểm tra được", "could not check") + ": " + (nex is TaskCanceledException ? L("hết giờ", "timed out") : Short(nex)) }); }

            // No cancel check after the portal step. A user cancel during it propagates from
            // GetAsync or ReadAsStringAsync because the filter lets it through.
            return list;
        }

        /// <summary>
        /// Prefers the inner exception's message and keeps only its first line; for example "Host
        /// not found\nat ..." becomes "Host not found".
        /// </summary>
        private static string Short(Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            return msg.Split('\n')[0].Trim();
        }

        /// <summary>Tracert tới TraceTarget; tiến trình được báo qua <paramref name="onStep"/>.</summary>
        public static Task<NetworkDiagLogic.TraceResult> TraceAsync(Action<NetworkDiagLogic.TraceResult>? onStep, CancellationToken ct)
            => NetworkDiagLogic.RunTraceAsync(TraceTarget, TraceProbeAsync, onStep, ct);

        /// <summary>Một hop của tracert bằng ICMP ping đặt TTL</summary>
        private static async Task<NetworkDiagLogic.TraceProbe> TraceProbeAsync(int ttl, CancellationToken ct)
        {
            // The stopwatch covers creating the Ping and waiting for the reply, so hop times
            // include that overhead.
            var sw = Stopwatch.StartNew();
            try
            {
                using var ping = new Ping();
                // Sends 32 zero bytes with the given TTL and don't-fragment set. A router that
                // drops the packet at that TTL answers with TtlExpired.
                var pending = ping.SendPingAsync(TraceTarget, TraceTimeoutMs, new byte[32], new PingOptions(ttl, true));
                // The delay is a backstop 500 ms past the ping timeout in case the send never
                // completes. Because the delay also watches ct, a cancel wakes the wait at once.
                var done = await Task.WhenAny(pending, Task.Delay(TraceTimeoutMs + 500, ct)).ConfigureAwait(false);
                // A cancel throws here even if the ping finished in the same moment, so no probe
                // result is returned after a cancel.
                ct.ThrowIfCancellationRequested();
                // The backstop won the race, so the hop is reported as Silent with -1 ms, the same
                // as a ping TimedOut reply.
                if (!ReferenceEquals(done, pending))
                    return new NetworkDiagLogic.TraceProbe(NetworkDiagLogic.TraceProbeKind.Silent, null, -1, "");
                var reply = await pending.ConfigureAwait(false);
                var ip = reply.Address == null || reply.Address.Equals(IPAddress.Any) ? null : reply.Address.ToString();
                // Success means the target itself answered, TtlExpired or TimeExceeded means an
                // intermediate hop answered, and any other status becomes Failed with its enum
                // name as the text.
                return reply.Status switch
                {
                    IPStatus.Success => new NetworkDiagLogic.TraceProbe(NetworkDiagLogic.TraceProbeKind.Reached, ip, sw.ElapsedMilliseconds, ""),
                    IPStatus.TtlExpired or IPStatus.TimeExceeded => new NetworkDiagLogic.TraceProbe(NetworkDiagLogic.TraceProbeKind.Hop, ip, sw.ElapsedMilliseconds, ""),
                    IPStatus.TimedOut => new NetworkDiagLogic.TraceProbe(NetworkDiagLogic.TraceProbeKind.Silent, null, -1, ""),
                    _ => new NetworkDiagLogic.TraceProbe(NetworkDiagLogic.TraceProbeKind.Failed, ip, sw.ElapsedMilliseconds, reply.Status.ToString()),
                };
            }
            catch (PingException pex) { return new NetworkDiagLogic.TraceProbe(NetworkDiagLogic.TraceProbeKind.Failed, null, -1, Short(pex)); }
        }

        /// <summary>
        /// Uses the same race as TraceProbeAsync: a 4000 ms ping timeout guarded by a 4500 ms delay
        /// that ct can cut short. A PingException becomes a failed result rather than being thrown.
        /// </summary>
        private static async Task<NetworkDiagLogic.Result> PingAsync(NetworkDiagLogic.Step step, string host, CancellationToken ct)
        {
            try
            {
                using var ping = new Ping();
                var pending = ping.SendPingAsync(host, StepTimeoutMs);
                var done = await Task.WhenAny(pending, Task.Delay(StepTimeoutMs + 500, ct)).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                if (!ReferenceEquals(done, pending))
                    return new NetworkDiagLogic.Result { Step = step, Ok = false, Detail = host + " " + L("hết giờ", "timed out") };
                var rep = await pending.ConfigureAwait(false);
                // Ms is set only on success, taken from the reply's round-trip time. A failed
                // reply shows its IPStatus name after the host.
                return rep.Status != IPStatus.Success
                    ? new NetworkDiagLogic.Result { Step = step, Ok = false, Detail = host + " " + rep.Status }
                    : new NetworkDiagLogic.Result { Step = step, Ok = true, Ms = rep.RoundtripTime, Detail = host };
            }
            catch (PingException pex) { return new NetworkDiagLogic.Result { Step = step, Ok = false, Detail = host + " " + Short(pex) }; }
        }

    }
}
