using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services
{
    public static class NetMonitorService
    {
        private const int AF_INET = 2, AF_INET6 = 23, TCP_TABLE_OWNER_PID_ALL = 5;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(nint pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, int tableClass, int reserved);

        private const int TcpConnectionEstatsData = 1; // TCP_ESTATS_DATA_TYPE::TcpConnectionEstatsData
        private const uint RodSize = 96;
        [DllImport("iphlpapi.dll")]
        private static extern uint SetPerTcpConnectionEStats(nint row, int type, nint rw, uint rwVer, uint rwSize, uint offset);
        [DllImport("iphlpapi.dll")]
        private static extern uint GetPerTcpConnectionEStats(nint row, int type, nint rw, uint rwVer, uint rwSize,
            nint ros, uint rosVer, uint rosSize, nint rod, uint rodVer, uint rodSize);
        [DllImport("iphlpapi.dll")]
        private static extern uint SetPerTcp6ConnectionEStats(nint row, int type, nint rw, uint rwVer, uint rwSize, uint offset);
        [DllImport("iphlpapi.dll")]
        private static extern uint GetPerTcp6ConnectionEStats(nint row, int type, nint rw, uint rwVer, uint rwSize,
            nint ros, uint rosVer, uint rosSize, nint rod, uint rodVer, uint rodSize);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(nint h);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(nint h, int flags, System.Text.StringBuilder buf, ref int size);

        static int Self() { try { return Environment.ProcessId; } catch { return 0; } }

        // EStats summary row (offset 16/0/40/32). Estats collection MUST be switched on per connection
        // first, or the summary read fails (≠0) — plus honour the Read result so an
        // old Data>0 left in the reused buffer is never counted as fresh.
        private static bool _estatsOff;
        /// <summary>
        /// Returns (bytes in, bytes out, segments in, segments out), or all -1 when nothing fresh
        /// could be read. A connection seen for the first time only gets collection switched on, so
        /// real numbers arrive from the next scan on.
        /// </summary>
        private static (long bIn, long bOut, long sIn, long sOut) ReadEStats(nint rowPtr, bool v6, nint rw, nint rod)
        {
            if (_estatsOff) return (-1, -1, -1, -1);
            try
            {
                // The enable byte is cleared before the read, so a call that fails without
                // touching rw cannot look like "collection already on".
                Marshal.WriteInt64(rw, 0); // RW EnableCollection = 0
                uint r = v6
                    ? GetPerTcp6ConnectionEStats(rowPtr, TcpConnectionEstatsData, rw, 0,1, 0,0,0, rod, 0, RodSize)
                    : GetPerTcpConnectionEStats(rowPtr, TcpConnectionEstatsData, rw, 0,1, 0,0,0, rod, 0, RodSize);
                // A zero return with a zero enable byte means collection is still off, and the
                // counters in rod are not trusted.
                if (r == 0 && Marshal.ReadByte(rw) != 0)
                    return (Marshal.ReadInt64(rod, 16), Marshal.ReadInt64(rod, 0), Marshal.ReadInt64(rod, 40), Marshal.ReadInt64(rod, 32));

                Marshal.WriteByte(rw, 1); // enable collection, then read again next scan
                uint er = v6 ? SetPerTcp6ConnectionEStats(rowPtr, TcpConnectionEstatsData, rw, 0,1, 0)
                             : SetPerTcpConnectionEStats(rowPtr, TcpConnectionEstatsData, rw, 0,1, 0);
                // 5 ERROR_ACCESS_DENIED, 50 ERROR_NOT_SUPPORTED, 120 ERROR_CALL_NOT_IMPLEMENTED → stop asking.
                if (er == 5 || er == 50 || er == 120) { _estatsOff = true; }
            }
            catch (Exception) { _estatsOff = true; }
            return (-1, -1, -1, -1);
        }

        // TCP_ROW stores ports in network byte order, so the u32 reads back byte-swapped.
        private static uint WirePort(int p) => (uint)((p & 0xFF) << 8 | (p >> 8) & 0xFF);

        // Fill bytes + segments per established connection. Once _estatsOff flips true this
        // returns before a single further syscall.
        private static void FillEStats(List<NetConnection> list)
        {
            if (_estatsOff || list.Count == 0) return;
            nint row = Marshal.AllocHGlobal(52), rw = Marshal.AllocHGlobal(8), rod = Marshal.AllocHGlobal(128);
            try
            {
                foreach (var c in list)
                {
                    // ReadEStats can flip the flag partway through the list, so it is checked
                    // again for every row.
                    if (_estatsOff) return;
                    // Rows that are not established, or whose IPs don't parse, keep whatever
                    // counter values they already had. Only rows that reach ReadEStats get new
                    // values or -1.
                    if (c.State != "Established" || !IPAddress.TryParse(c.LocalIp, out var lip)
                        || !IPAddress.TryParse(c.RemoteIp, out var rip)) continue;
                    byte[] lb = lip.GetAddressBytes(), rb = rip.GetAddressBytes();
                    bool v6 = c.V6;
                    int n = v6 ? 16 : 4;
                    if (lb.Length != n || rb.Length != n) continue;
                    // One 52-byte buffer serves both families. An IPv4 row uses bytes 0..19 only;
                    // an IPv6 row fills address 4..19, scope 20, port 24, address 28..43, scope 44
                    // and port 48, ending at 52.
                    Marshal.WriteInt32(row, 0, 5); // TCP_STATE_ESTABLISHED
                    if (!v6)
                    {
                        Marshal.Copy(lb, 0, nint.Add(row, 4), 4);
                        Marshal.WriteInt32(row, 8, (int)WirePort(c.LocalPort));
                        Marshal.Copy(rb, 0, nint.Add(row, 12), 4);
                        Marshal.WriteInt32(row, 16, (int)WirePort(c.RemotePort));
                    }
                    else
                    {
                        Marshal.Copy(lb, 0, nint.Add(row, 4), 16);
                        Marshal.WriteInt32(row, 20, (int)lip.ScopeId);
                        Marshal.WriteInt32(row, 24, (int)WirePort(c.LocalPort));
                        Marshal.Copy(rb, 0, nint.Add(row, 28), 16);
                        Marshal.WriteInt32(row, 44, (int)rip.ScopeId);
                        Marshal.WriteInt32(row, 48, (int)WirePort(c.RemotePort));
                    }
                    var (bIn, bOut, sIn, sOut) = ReadEStats(row, v6, rw, rod);
                    c.BytesIn = bIn; c.BytesOut = bOut; c.SegsIn = sIn; c.SegsOut = sOut;
                }
            }
            finally { Marshal.FreeHGlobal(row); Marshal.FreeHGlobal(rw); Marshal.FreeHGlobal(rod); }
        }

        /// <summary>Reads the IPv4 and IPv6 TCP tables, resolves each owning process once per pid and
        /// fills the per-connection traffic counters. Inbound probes are appended to <paramref name="probes"/>
        /// when it is given.</summary>
        public static List<NetConnection> ReadConnections(List<(string laddr, int lport, int pid, bool v6)> probes = null)
        {
            var names = new Dictionary<int, (string desc, string path, string real)>();     // one process lookup per pid
            var rows  = NetTableParser.ParseTcp(ReadTable(AF_INET), false);
            rows.AddRange(NetTableParser.ParseTcp(ReadTable(AF_INET6), true));
            // Inbound probes are taken from the raw rows before they are grouped into connections.
            probes?.AddRange(NetTableParser.InboundProbes(rows));
            // Passes this process's id, or 0 when it can't be read.
            var list = NetTableParser.BuildTcp(rows, Self(), pid => ResolveProcess(pid, names));
            FillEStats(list);
            return list;
        }

        private static byte[] ReadTable(int family)
        {
            // Re-query up to three times while the buffer is reported too small: connections can
            // appear/vanish between two GetExtendedTcpTable calls.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                int bufLen = 0;
                GetExtendedTcpTable(nint.Zero, ref bufLen, false, family, TCP_TABLE_OWNER_PID_ALL, 0);
                // No reported size means no usable table for this family, and the result is empty.
                if (bufLen <= 0) return Array.Empty<byte>();
                // The 4 KB slack covers rows added between the size probe and the real read.
                bufLen += 4096; int before = bufLen;
                nint ptr = Marshal.AllocHGlobal(bufLen);
                try
                {
                    uint rc = GetExtendedTcpTable(ptr, ref bufLen, false, family, TCP_TABLE_OWNER_PID_ALL, 0);
                    if (rc == 0)
                    {
                        // The copy is clamped to the allocated size, so it never reads past the
                        // buffer even if bufLen comes back larger.
                        var res = new byte[Math.Min(Math.Max(bufLen, 0), before)];
                        Marshal.Copy(ptr, res, 0, res.Length);
                        return res;
                    }
                    // Three failed attempts fall through to an empty table rather than throwing.
                    if (rc == 122) continue; // ERROR_INSUFFICIENT_BUFFER — actual size differs from the probe
                    return Array.Empty<byte>();
                }
                finally { Marshal.FreeHGlobal(ptr); }
            }
            return Array.Empty<byte>();
        }

        // Full Win32 path of a process (QueryFullProcessImageName). Pid 0/4 and pids we can't open
        // give "" — callers must not throw on access-denied for elevated system processes.
        internal static string ImagePath(int pid)
        {
            // Covers pid 0 and 4 and everything below; those are never opened.
            if (pid <= 4) return "";
            nint h = OpenProcess(0x1000 /*QUERY_LIMITED*/, false, pid);
            if (h == nint.Zero) return "";
            try
            {
                var sb = new StringBuilder(1024); int cap = sb.Capacity;
                // On success cap is updated to the number of characters written, so only the path
                // is taken from the builder.
                return QueryFullProcessImageName(h, 0, sb, ref cap) ? sb.ToString(0, cap) : "";
            }
            finally { CloseHandle(h); }
        }

        // Resolve, in order of how friendly each answer is:
        //   1. the exe's FileDescription version-info field, if the publisher filled it in;
        //   2. else the file base name;
        //   3. else the bare processname.
        //   real = the actual processname, path = the full exe path ("" when it can't be read).
        // Pids that can't be read keep the "(pid n)" fallback; every result is cached per scan.
        private static readonly ConcurrentDictionary<string, string> _descByPath =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static (string desc, string path, string real) ResolveProcess(int pid, Dictionary<int, (string, string, string)> cache)
        {
            // This cache is per call of ReadConnections; the per-path description cache lives
            // across scans.
            if (cache.TryGetValue(pid, out var v)) return v;
            string desc = "(pid " + pid + ")", path = "",
                real = LanguageManager.IsEnglish ? "(unknown)" : "(không rõ)";
            try
            {
                using var p = Process.GetProcessById(pid);
                real = p.ProcessName;
                path = ImagePath(pid);
                // MainModule can throw for processes that can't be read, and that case also ends
                // as "".
                if (path.Length == 0) { try { path = p.MainModule?.FileName ?? ""; } catch { path = ""; } }
                string ver = null;
                if (!string.IsNullOrEmpty(path))
                    // Per-path cache: the version info is read once per exe instead of on every scan.
                    ver = _descByPath.GetOrAdd(path, p0 => { try
                    {
                        var vi = FileVersionInfo.GetVersionInfo(p0);
                        // A missing description is cached as null too, so an exe without one is
                        // not re-read each scan.
                        return string.IsNullOrWhiteSpace(vi.FileDescription) ? null : vi.FileDescription.Trim();
                    } catch { return null; } });
                // Order: FileDescription, then the exe base name, then the process name when no
                // path could be read.
                desc = ver ?? (string.IsNullOrEmpty(path) ? p.ProcessName : Path.GetFileNameWithoutExtension(path));
            }
            catch { /* GetProcessById throws for pids that can't be read — keep the fallback values */ }
            v = (desc, path, real);
            cache[pid] = v;
            return v;
        }

        // ---------------- network adapters + DNS cache ----------------

        /// <summary>Gateways, DNS servers, own addresses and on-link IPv6 prefixes of the adapters that are up.</summary>
        public sealed class SelfNet
        {
            public HashSet<string> Gateways = new(), Dns = new(), SelfIps = new();
            public List<(IPAddress addr, int bits)> OnLinkV6 = new();   // on-link IPv6 prefixes (LAN peers)
        }

        // Enumerate adapters that are up: gateways, DNS servers and own unicast addresses.
        public static SelfNet ReadSelfNet()
        {
            var s = new SelfNet();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    var pr = ni.GetIPProperties();
                    foreach (var g in pr.GatewayAddresses) if (g?.Address != null) s.Gateways.Add(g.Address.ToString());
                    foreach (var d in pr.DnsAddresses)     if (d != null)          s.Dns.Add(d.ToString());
                    foreach (var u in pr.UnicastAddresses)
                    {
                        if (u?.Address is null) continue;
                        s.SelfIps.Add(u.Address.ToString());
                        // Only global or unique-local IPv6 prefixes from /8 to /127 are kept.
                        // Link-local addresses and /128 host entries are left out.
                        if (u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                            && !u.Address.IsIPv6LinkLocal && u.PrefixLength >= 8 && u.PrefixLength < 128)
                            s.OnLinkV6.Add((u.Address, u.PrefixLength));
                    }
                }
            }
            catch (Exception e)
            {
                Diag.Silent("NetMonitor.SelfNet", e);
            }
            return s;
        }

        /// <summary>IP -> hostname from Windows' own DNS cache (A and AAAA rows only).</summary>
        public static Dictionary<string, string> ReadDnsCache()
        {
            var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    @"root\StandardCimv2", "SELECT Entry, Data, Type FROM MSFT_DNSClientCache"))
                foreach (var mo in searcher.Get())
                using (mo)
                {
                    // A missing Type becomes 0 and is skipped. 1 and 28 are the DNS record types A
                    // and AAAA.
                    int t = Convert.ToInt32(mo["Type"] ?? 0);
                    if (t != 1 && t != 28) continue;
                    if (mo["Data"] is string ip && mo["Entry"] is string host
                        && !string.IsNullOrWhiteSpace(ip) && !string.IsNullOrWhiteSpace(host))
                        cache[ip.Trim()] = host.Trim();
                }
            }
            catch (Exception e) { Diag.Silent("NetMonitor.DnsCache", e); }   // rDNS fallback still resolves
            return cache;
        }

        // ---------------- ONLINE IDENTIFICATION ----------------

        private static HttpClient MakeHttp(int timeoutSec)
        {
            var h = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = true, MaxAutomaticRedirections = 3,
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(5),   // CDN IPs rotate fast
                // Record the IP the connection ACTUALLY used, so our own lookups can be told apart
                // from the traffic being monitored.
                ConnectCallback = async (ctx, ct) =>
                {
                    var s = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        await s.ConnectAsync(ctx.DnsEndPoint, ct).ConfigureAwait(false);
                        if (s.RemoteEndPoint is IPEndPoint ep)
                        {
                            // A socket built without an address family is dual-mode, so IPv4 peers
                            // arrive as mapped IPv6. They are stored as plain IPv4 text to match
                            // the connection rows.
                            var a = ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address;
                            SelfLookupIps[a.ToString()] = DateTime.Now;   // anti feedback-loop
                        }
                        return new NetworkStream(s, ownsSocket: true);
                    }
                    catch { s.Dispose(); throw; }
                },
            })
            { Timeout = TimeSpan.FromSeconds(timeoutSec) };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0"); // many hosts 403 the default UA
            return h;
        }
        public static readonly ConcurrentDictionary<string, DateTime> SelfLookupIps = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, SigInfo> _sig = new(StringComparer.OrdinalIgnoreCase);
        public sealed class SigInfo { public bool Signed, WindowsFile; public string Publisher = ""; }
        private static readonly HttpClient _http      = MakeHttp(6);   // ipinfo / page title
        private static readonly HttpClient _httpLong = Capped(MakeHttp(30));   // bulk lists — bounded buffer

        // >=32 MB of line-by-line text would LOH-pin forever; no list we read is anywhere near this big.
        private static HttpClient Capped(HttpClient h) { h.MaxResponseContentBufferSize = 32 * 1024 *1024; return h; }

        /// <summary>Cached signature result for an exe path, if <see cref="Signature"/> has already checked it.</summary>
        public static bool TryGetSignature(string path, out SigInfo s) => _sig.TryGetValue(path ?? "", out s);

        // Authenticode check once per exe path (cached), not once per row on every scan.
        public static SigInfo Signature(string path)
        {
            if (string.IsNullOrEmpty(path)) return new SigInfo();
            if (_sig.TryGetValue(path, out var c)) return c;
            c = new SigInfo();
            string root = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The trailing backslash keeps "C:\WindowsApps\x.exe" from counting as under
            // "C:\Windows".
            c.WindowsFile = !string.IsNullOrEmpty(root) && path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
            try
            {
                // If the signed-file certificate read below throws, Signed stays true with an
                // empty Publisher.
                c.Signed = File.Exists(path) && UpdateSignature.IsTrustedFile(path);
                if (c.Signed)
                {
                    using var cert = X509Certificate.CreateFromSignedFile(path);
                    c.Publisher = NetMonitorLogic.SubjectCn(cert.Subject);
                }
            }
            catch (Exception) { }
            // Results are cached per path, case-insensitive, including failures, so a file signed
            // later keeps its old result until restart.
            _sig[path] = c;
            return c;
        }

        public static string Sha256(string path)
        {
            using var st = File.OpenRead(path);
            // Lowercase hex, 64 characters. A missing or locked file throws to the caller.
            return Convert.ToHexString(SHA256.HashData(st)).ToLowerInvariant();
        }

        public static async Task<string> LookupDescAsync(string ip, string domain, bool online, bool title)
        {
            var parts = new List<string>();
            if (online)   // ipinfo: org, geo, rDNS
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(
                        await _http.GetStringAsync("https://ipinfo.io/" + Uri.EscapeDataString(ip) + "/json").ConfigureAwait(false));
                    var root = doc.RootElement;
                    // Returns null for a missing field or a non-string value, e.g. a numeric "org"
                    // is ignored.
                    string G(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(G("org")))  parts.Add(G("org"));
                    var geo = string.Join(", ", new[] { G("city"), G("country") }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (geo.Length > 0) parts.Add(geo);
                    if (!string.IsNullOrWhiteSpace(G("hostname"))) parts.Add("rDNS: " + G("hostname"));
                }
                catch (Exception e) { Diag.Silent("NetMonitor.ipinfo", e); }   // offline / rate-limited -> skip

            // The system resolver is asked only when ipinfo gave no hostname, or was not asked at
            // all.
            if (!parts.Any(p => p.StartsWith("rDNS: ", StringComparison.Ordinal)))
            {
                string rdns = await ReverseDnsAsync(ip).ConfigureAwait(false);   // one per IP (cache)
                if (rdns.Length > 0) parts.Add("rDNS: " + rdns);
            }

            if (title && !string.IsNullOrWhiteSpace(domain))
            {
                try
                {
                    // HTTPS only; at most 256 KB of the page is read.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    using var resp = await _http.GetAsync("https://" + domain,
                        HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                    using var st = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                    var buf = new byte[262144]; int n = 0, k;
                    while (n < buf.Length && (k = await st.ReadAsync(buf.AsMemory(n), cts.Token).ConfigureAwait(false)) > 0) n += k;
                    // The bytes are decoded as UTF-8 whatever charset the page declares. A
                    // multi-byte character cut at the 256 KB boundary becomes a replacement
                    // character.
                    var (t, site) = NetMonitorLogic.ParseHtmlTitle(Encoding.UTF8.GetString(buf, 0, n));
                    // Title and site name are added independently.
                    if (t.Length > 0)    parts.Add("Web: " + t);
                    if (site.Length > 0) parts.Add("ND: " + site);
                }
                catch (Exception e) { Diag.Silent("NetMonitor.title", e); }  // offline / timeout -> skip
            }

            // Empty string when every source failed or returned nothing.
            return string.Join(" | ", parts);                  // org + geo + rdns + title
        }

        /// <summary>Bulk-list download as text: 30 s timeout, response buffer capped at 32 MB.</summary>
        public static async Task<string> DownloadTextAsync(string url)
        {
            // This token and the client's own timeout are both 30 s, so whichever fires first ends
            // the download.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var resp = await _httpLong.GetAsync(url, cts.Token).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        }

        /// <summary>True if ip:port completes a TLS handshake within ms. This only probes whether the port
        /// speaks TLS (the target name is a bare IP), so the peer certificate is not validated and nothing
        /// is sent over the stream.</summary>
        public static bool TestTls(string ip, int port, int ms)
        {
            try
            {
                using var tcp = new TcpClient();
                // A connect timeout returns false; a refused or unreachable port throws and also
                // ends as false.
                if (!tcp.ConnectAsync(ip, port).Wait(ms)) return false;
                using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
                // Each Wait gets its own ms, so a slow connect plus a slow handshake can take
                // close to twice ms in total.
                return ssl.AuthenticateAsClientAsync(ip).Wait(ms);
            }
            catch { return false; }
        }

        // ---- Close connection ----------------
        // MIB_TCP_STATE_DELETE_TCB — SetTcpEntry resets the connection immediately (IPv4 only).
        // Narrow (ip,port) match — 2 rows with same remote are different connections; only the matching ones go.
        private const uint MIB_TCP_STATE_DELETE_TCB = 12;

        [StructLayout(LayoutKind.Sequential)]
        private struct MibTcpRow { public uint state, localAddr, localPort, remoteAddr, remotePort; }

        [DllImport("iphlpapi.dll")]
        private static extern uint SetTcpEntry(ref MibTcpRow row);

        /// <summary>Live connections of a program to ip on port (the local port for inbound rows,
        /// the remote port for outbound rows).</summary>
        private static IEnumerable<NetConnection> Matching(string program, string ip, int port)
        {
            foreach (var c in ReadConnections())
            {
                if (!string.Equals(c.Program, program, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(c.RemoteIp, ip, StringComparison.OrdinalIgnoreCase)) continue;
                if ((c.Inbound ? c.LocalPort : c.RemotePort) != port) continue;
                yield return c;
            }
        }

        /// <summary>Close ALL matching connections of a program. Returns (deleted, failed).</summary>
        public static (int deleted, int failed) CloseConnections(string program, string ip, int port)
        {
            int ok = 0, fail = 0;
            // Matching re-reads the live tables, so this set can differ from the one PidsFor
            // returned a moment earlier.
            foreach (var c in Matching(program, ip, port))
            {
                // IPv6 rows and rows whose IPs don't parse count as failures, not as skipped.
                if (c.V6 || !IPAddress.TryParse(c.LocalIp, out var la) || !IPAddress.TryParse(c.RemoteIp, out var ra))
                { fail++; continue; }                                    // SetTcpEntry is IPv4 only
                var row = new MibTcpRow {
                    state = MIB_TCP_STATE_DELETE_TCB,
                    localAddr = BitConverter.ToUInt32(la.GetAddressBytes(), 0), localPort = WirePort(c.LocalPort),
                    remoteAddr = BitConverter.ToUInt32(ra.GetAddressBytes(), 0), remotePort = WirePort(c.RemotePort) };
                if (SetTcpEntry(ref row) == 0) ok++; else fail++;   // 0 NO_ERROR   5 ACCESS_DENIED -> elevate first
            }
            return (ok, fail);
        }

        /// <summary>PIDs behind the same (program, ip, port) the close action acts on — lets the caller
        /// know whether it is even allowed to kill them.</summary>
        public static List<int> PidsFor(string program, string ip, int port)
                 => Matching(program, ip, port).Select(c => c.Pid).Distinct().ToList();

        /// <summary>Reverse DNS (PTR) of ip, cached per IP; "" when there is none.</summary>
        public static async System.Threading.Tasks.Task<string> ReverseDnsAsync(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return "";
            if (_hostCache.TryGetValue(ip, out var c)) return c;
            string host = "";
            try
            {
                var e = await System.Net.Dns.GetHostEntryAsync(ip).ConfigureAwait(false);
                // A "name" equal to the IP itself counts as no PTR record.
                if (!string.IsNullOrWhiteSpace(e?.HostName) && !string.Equals(e.HostName, ip, StringComparison.OrdinalIgnoreCase))
                    host = e.HostName;
            }
            catch { host = ""; }                                          // NXDOMAIN / SERVFAIL
            // Empty results are stored like names, so an IP without a PTR record is not looked up
            // again.
            _hostCache[ip] = host;                                        // failures are cached too
            return host;
        }
        private static readonly ConcurrentDictionary<string, string> _hostCache = new();
    }
}
