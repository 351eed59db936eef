using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services
{
    /// <summary>Các hàm thuần của màn Kết nối: không chạm UI, không I/O mạng → test được trực tiếp.</summary>
    public static class NetMonitorLogic
    {
        public static bool IsValidIp(string ip)
            => IPAddress.TryParse((ip ?? "").Trim(), out _);

        /// <summary>Loopback / link-local / broadcast / multicast / rỗng: hệ thống nội bộ, không cấm kẻo chết máy.</summary>
        public static bool IsNoiseIp(string ip)
        {
            // Unparsable input counts as noise, so callers that skip or refuse noise also skip or
            // refuse garbage text.
            if (!IPAddress.TryParse((ip ?? "").Trim(), out var a)) return true;   // không biết → không cho cấm
            if (IPAddress.IsLoopback(a)) return true;
            var b = a.GetAddressBytes();
            if (a.AddressFamily == AddressFamily.InterNetwork)
            {
                if (b[0] == 0) return true;                 // 0.0.0.0 / 0.x.y.z (chưa gán)
                if (b[0] == 169 && b[1] == 254) return true; // link-local
                if (b[0] >= 224) return true;                // multicast / broadcast / dải 240-255
                return false;
            }
            // IPv6Any is "::", the unspecified address.
            if (a.IsIPv6LinkLocal || a.IsIPv6Multicast || a.Equals(IPAddress.IPv6Any)) return true;
            return false;
        }

        /// <summary> Lý do IP này KHÔNG được tự cấm (trùng với gateway/DNS/chính máy, hoặc là IP hệ thống).
        /// null = OK cho cấm. En=true → tiếng Anh. </summary>
        public static string ProtectedReason(string ip, ISet<string> gateways, ISet<string> dnsServers,
                                             ISet<string> selfIps, bool en)
        {
            ip = (ip ?? "").Trim();
            // The parse check runs first so that bad text gets "invalid IP" and not the noise
            // message, which IsNoiseIp would also return for it.
            if (!IPAddress.TryParse(ip, out _))
                return en ? "invalid IP" : "IP không hợp lệ";
            if (IsNoiseIp(ip))
                return en ? "system/loopback address" : "địa chỉ hệ thống / loopback";
            // Set lookups use the trimmed text. Gateway, DNS and self entries must be written the
            // same way as ip, because another spelling of the same address does not match.
            if (gateways != null && gateways.Contains(ip))
                return en ? "this is your gateway (router)" : "đây là gateway (bộ định tuyến) của máy";
            if (dnsServers != null && dnsServers.Contains(ip))
                return en ? "this is a DNS server" : "đây là máy chủ DNS";
            if (selfIps != null && selfIps.Contains(ip))
                return en ? "this is your own PC's IP" : "đây là IP của chính máy bạn";
            return null;
        }

        /// <summary>Gom port thành chuỗi ngắn gọn: duy nhất, bỏ port 0, tối đa <paramref name="max"/> cái,
        /// thừa thì ghi "+N" (số port thật). Dùng cho cột Port.</summary>
        public static string FormatPorts(IEnumerable<int> ports, int max = 4)
        {
            // Example: 443, 443, 0, 80, 8080, 5000, 22 with max 4 gives "22, 80, 443, 5000 +1".
            // Port 0 and duplicates are dropped before counting.
            var list = (ports ?? Enumerable.Empty<int>()).Where(p => p > 0).Distinct().OrderBy(p => p).ToList();
            if (list.Count == 0) return "";
            if (list.Count <= max) return string.Join(", ", list);
            return string.Join(", ", list.Take(max)) + " +" + (list.Count - max);
        }

        /// <summary>Gom danh sách kết nối thô thành vài dòng <see cref="NetConnGroup"/>, mỗi (process, IP đích) một dòng.
        /// <paramref name="isSystemPath"/> phân loại đường dẫn exe là Windows vs ứng dụng.</summary>
        public static List<NetConnGroup> Group(IEnumerable<NetConnection> conns, Func<string, bool> isSystemPath)
        {
            var map = new Dictionary<string, NetConnGroup>(StringComparer.Ordinal);
            foreach (var c in conns ?? Enumerable.Empty<NetConnection>())
            {
                if (c == null || string.IsNullOrWhiteSpace(c.RemoteIp) || IsNoiseIp(c.RemoteIp)) continue;
                var name = string.IsNullOrWhiteSpace(c.ProcessName) ? "(?)" : c.ProcessName;
                // The process name is lowercased but the IP is not, so "Chrome" and "chrome" share
                // a row. ExePath, Pid and System come from the first connection seen for the key.
                var key  = name.ToLowerInvariant() + "|" + c.RemoteIp;
                if (!map.TryGetValue(key, out var g))
                {
                    g = new NetConnGroup
                    {
                        ProcessName = name, ExePath = c.ExePath ?? "", Pid = c.Pid,
                        RemoteIp = c.RemoteIp, V6 = c.V6,
                        System = isSystemPath != null && !string.IsNullOrEmpty(c.ExePath) && isSystemPath(c.ExePath)
                    };
                    map[key] = g;
                }
                // Connections with port 0 still add to Count; only the port list skips them.
                if (c.RemotePort > 0) g.Ports.Add(c.RemotePort);
                g.Count++;
            }
            // Sắp: ứng dụng + nhiều kết nối lên đầu; Windows xuống cuối.
            return map.Values.OrderBy(g => g.System ? 1 : 0).ThenByDescending(g => g.Count)
                      .ThenBy(g => g.ProcessName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // ---- Chặn IP / dải IP / tên miền ----

        private static uint ToNum(IPAddress a) { var b = a.GetAddressBytes(); return (uint)(b[0] << 24) | (uint)(b[1] << 16) | (uint)(b[2] << 8) | b[3]; }
        private static string FromNum(uint n) => $"{n >> 24}.{(n >> 16) & 255}.{(n >> 8) & 255}.{n & 255}";

        // Four decimal segments of 1-3 digits each, so "010" is 10, not octal.
        private static bool TryV4(string s, out uint n) => PrinterNetScanLogic.TryParseIPv4(s, out n);

        /// <summary> PHÂN TÍCH 1 mục nhập về mặt CÚ PHÁP (chưa soi nguy hiểm): đơn lẻ, dải có dấu gạch ngang <c>a-b</c>, CIDR <c>x/n</c>, dấu sao <c>a.b.*</c>.
        /// V6: chỉ nhận địa chỉ đơn lẻ (bỏ scope-id <c>%</c> đuôi). null = sai cú pháp.</summary>
        public static NetBlockTarget ParseTarget(string token)
        {
            var s = (token ?? "").Trim();
            // The scope id is cut before anything else, so "fe80::1%5" gives the key "fe80::1".
            var pct = s.IndexOf('%'); if (pct >= 0) s = s.Substring(0, pct); // dạng "fe80::x%5"
            if (s.Length == 0) return null;
            // Dạng "a-b": dải nguyên, không phải lưới CIDR.
            var dash = s.IndexOf('-');
            if (dash > 0)
            {
                if (!TryV4(s.Substring(0, dash), out var ra) || !TryV4(s.Substring(dash + 1), out var rb) || ra > rb) return null;
                if (ra == rb) return Single(FromNum(ra), ra); // "a-b" mà a==b thì coi như một IP thôi
                return new NetBlockTarget { Key = FromNum(ra) + "-" + FromNum(rb), IsRange = true, Start = ra, End = rb };
            }
            // Dạng chuẩn CIDR a/n.
            int slash = s.IndexOf('/');
            int prefix;
            uint baseNum;
            if (slash > 0)
            {
                if (!TryV4(s.Substring(0, slash), out baseNum)) return null;
                var tail = s.Substring(slash + 1);
                // NumberStyles.None rejects signs and spaces, so "/+24" and "/ 24" fail. /0 is
                // refused as well.
                if (!int.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out prefix) || prefix < 1 || prefix > 32) return null;
            }
            // Dạng CÓ DẤU SAO "a.*"(= a.0.0.0/8), "a.b.*", "a.b.c.*".
            else if (s.Contains('*'))
            {
                var core = s.TrimEnd('*', '.');
                if (core.Length == 0 || core.Contains('*')) return null;
                var segsS = core.Split('.');
                if (segsS.Length > 3) return null;
                prefix = 8 * segsS.Length;
                if (!TryV4(string.Join(".", segsS.Concat(Enumerable.Repeat("0", 4 - segsS.Length))), out baseNum)) return null;
            }
            // Địa chỉ đơn lẻ, chấp nhận IPv6. Phải tỏ ra IP rõ ràng (có ':' hoặc 4 phần) để chuỗi bậy kiểu "a.b" không lọt.
            else
            {
                if (TryV4(s, out var v4)) return Single(FromNum(v4), v4);
                // Requiring a colon or four dotted parts keeps short forms like "10.1" out.
                // IPAddress.TryParse would otherwise accept them as addresses.
                bool lookLikeIp = s.Contains(':') || s.Split('.').Length == 4;
                if (!lookLikeIp || !IPAddress.TryParse(s, out var single)) return null;
                var sk = single.ToString();
                if (single.AddressFamily != AddressFamily.InterNetwork) return new NetBlockTarget { Key = sk, V6 = true }; // V6 không quy về số được
                return Single(sk, ToNum(single));
            }
            // Prefix 32 needs its own branch because C# masks a uint shift count to five bits.
            // 0xFFFFFFFF >> 32 shifts by 0, and the mask would come out as 0.
            uint mask  = prefix == 32 ? 0xFFFFFFFFu : ~(0xFFFFFFFFu >> prefix);
            uint start = baseNum & mask, end = start | ~mask;
            // /32 = đúng 1 máy, không phải "dải": bỏ "/32" khỏi nhãn.
            return prefix == 32 ? Single(FromNum(start), start)
                                : new NetBlockTarget { Key = FromNum(start) + "/" + prefix, IsRange = true, Start = start, End = end };
        }

        private static NetBlockTarget Single(string key, uint n)
            => new NetBlockTarget { Key = key, Start = n, End = n };

        /// <summary>Tách danh sách nhập tay (cách: khoảng trắng, phẩy, chấm phẩy, xuống dòng) thành danh sách đích.
        /// <paramref name="bad"/> = mục sai cú pháp (để báo user), <paramref name="domains"/> = mục coi là tên miền (đã chuẩn hoá).</summary>
        public static List<NetBlockTarget> ParseTargets(string text, out List<string> bad, out List<string> domains)
        {
            var list = new List<NetBlockTarget>();
            bad = new List<string>();
            domains = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Whitespace, commas and semicolons all split tokens. Empty pieces from repeated
            // separators are dropped.
            foreach (var tok in (text ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Address forms are tried before domains, so a token becomes a domain only after
                // it fails as an IP target.
                var t = ParseTarget(tok);
                if (t != null) { if (seen.Add(t.Key)) list.Add(t); continue; }
                var d = CleanDomain(tok);
                if (d != null)
                {
                    // CleanDomain returns lowercase text, so a plain Contains is enough to drop
                    // repeats.
                    if (!domains.Contains(d)) domains.Add(d);
                    continue;
                }
                bad.Add(tok);
            }
            return list;
        }

        /// <summary>Chuẩn hoá TÊN MIỀN do user nhập: bỏ scheme, đường dẫn, cổng; lowercase. null = không giống tên miền.
        /// Phải CÓ dấu chấm và toàn ký tự miền.</summary>
        public static string CleanDomain(string s)
        {
            var d = (s ?? "").Trim().ToLowerInvariant();
            var i = d.IndexOf("://", StringComparison.Ordinal);
            if (i >= 0) d = d.Substring(i + 3);
            i = d.IndexOfAny(new[] { '/', ':', '?', '#' });
            if (i >= 0) d = d.Substring(0, i);
            d = d.Trim('.');
            // Text that parses as an IP is refused here, so an address never reaches the domain
            // list.
            if (d.Length < 3 || !d.Contains('.') || IPAddress.TryParse(d, out _)) return null;
            if (!d.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.')) return null;
            var labels = d.Split('.');
            if (labels.Any(l => l.Length == 0 || l.StartsWith("-") || l.EndsWith("-"))) return null;
            // A purely numeric last label, as in "host.123", is rejected.
            if (labels.Last().All(char.IsDigit)) return null; // nhãn TLD toàn số thì là rác
            return d;
        }

        /// <summary>Chuẩn hoá cột Address trước khi ghép khoá ghi lịch sử.
        /// Gọn về IP đơn: dải "a-b" khi đầu = cuối, mặt nạ 255.255.255.255, prefix /32 (IPv4) hoặc /128 (IPv6).</summary>
        public static string NormalizeRemote(string part)
        {
            var s = (part ?? "").Trim();
            if (s.Length == 0) return s;
            var dash = s.IndexOf('-');
            if (dash >= 0)
            {
                var a = s.Substring(0, dash).Trim();
                var b = s.Substring(dash + 1).Trim();
                // For "a-b", only the equal-ends case is rewritten. Any other range text is
                // returned unchanged.
                return IPAddress.TryParse(a, out var ia) && IPAddress.TryParse(b, out var ib) && ia.Equals(ib) ? ia.ToString() : s;
            }
            int slash = s.IndexOf('/');
            if (slash < 0) return IPAddress.TryParse(s, out var one) ? one.ToString() : s;
            var baseIp = s.Substring(0, slash);
            var tail   = s.Substring(slash + 1);
            int prefix;
            if (TryV4(tail, out var mask))
            {
                prefix = 0; while (prefix < 32 && (mask & (0x80000000u >> prefix)) != 0) prefix++;
            }
            else if (!int.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out prefix)) return s;
            if (IPAddress.TryParse(baseIp, out var bip)) baseIp = bip.ToString();
            // Only a full-length prefix collapses to the bare address: /32 for IPv4, or /128 when
            // the base contains a colon. Any other prefix is kept.
            return prefix == (baseIp.Contains(':') ? 128 : 32) ? baseIp : baseIp + "/" + prefix.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Khoá (IP đích / dải) có đang cấm IP này không.</summary>
        public static bool Covers(string key, string ip)
        {
            // The key is re-parsed on each call, so every form ParseTarget accepts works as a key,
            // including CIDR and wildcard labels.
            var t = ParseTarget(key);
            if (t == null || !IPAddress.TryParse((ip ?? "").Trim(), out var a)) return false;
            // IPv6 has no numeric range here and matches only by exact canonical text. An IPv4 ip
            // never matches a V6 key, and the reverse also holds.
            if (t.V6 || a.AddressFamily != AddressFamily.InterNetwork) return string.Equals(t.Key, a.ToString(), StringComparison.OrdinalIgnoreCase);
            var n = ToNum(a);
            return n >= t.Start && n <= t.End;
        }

        /// <summary>Một dải đích có đang CHỨA địa chỉ nhạy cảm không (gateway / DNS / IP chính máy). null = an toàn.
        /// Cấm cả dải chứa gateway là internet cả máy chết.</summary>
        public static string RangeUnsafeReason(NetBlockTarget t, IEnumerable<string> protectedIps, bool en)
        {
            if (t == null || !t.IsRange) return null;
            if ((long)t.End - t.Start + 1 > (1L << 24)) // vượt /8: tránh soi vài tỷ địa chỉ
                return en ? "range too wide (wider than /8)" : "dải quá rộng (rộng hơn /8)";
            foreach (var ip in protectedIps ?? Enumerable.Empty<string>())
                if (Covers(t.Key, ip) && !IsNoiseIp(ip))
                    return en ? "range contains a system address " + ip + " (gateway / DNS / this PC)" : "dải chứa địa chỉ hệ thống " + ip + " (gateway / DNS / máy này)";
            return null;
        }

        /// <summary>Dải riêng (RFC1918) cần cảnh báo trước khi cấm: chỉ chạm nhầm thôi là chặn cả mạng cục bộ.</summary>
        public static bool IsLan(NetBlockTarget t)
        {
            bool Lan(uint n) => n >> 24 == 10 || n >> 20 == (172u << 4 | 1) || n >> 16 == (192u << 8 | 168);
            return t != null && !t.V6 && (Lan(t.Start) || Lan(t.End));
        }

        // ---------- WEB ----------

        /// <summary>Tách &lt;title&gt; và &lt;meta description&gt; khỏi HTML. Tiêu đề kiểu trang lỗi / trang mặc định thì trả rỗng cả hai.</summary>
        public static (string Title, string Desc) ParseHtmlTitle(string html)
        {
            // Entities are decoded first, then every whitespace run collapses to one space.
            string Clean(string s) => Regex.Replace(WebUtility.HtmlDecode(s ?? ""), @"\s+", " ").Trim();
            const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            var m = Regex.Match(html ?? "", @"<title[^>]*>(.*?)</title>", Ci);
            // The pattern needs name before content inside the tag, so a meta tag written with
            // content first is not matched.
            var meta = Regex.Match(html ?? "", @"<meta[^>]+name=[""']description[""'][^>]+content=[""']([^""']*)[""']", Ci);
            var title = m.Success ? Clean(m.Groups[1].Value) : "";
            // An error or default title blanks the description too.
            if (IsErrorTitle(title)) return ("", "");
            var desc = meta.Success ? Clean(meta.Groups[1].Value) : "";
            // A description over 120 characters keeps its first 120 plus "...".
            if (desc.Length > 120) desc = desc.Substring(0, 120) + "...";
            return (title, desc);
        }

        /// <summary>Tiêu đề kiểu TRANG MẶC ĐỊNH / LỖI của máy phục vụ, không phải tiêu đề trang thật.
        /// Bắt theo dạng (mã HTTP 3 chữ số, cụm từ lỗi, trang mặc định) để lỗi mới cùng họ cũng bị bắt.</summary>
        private static readonly Regex ErrorTitle = new Regex(
            @"^(error\b.*" +
            @"|an error occurred.*" +
            @"|\d{3}\b.*" +                                  // mã HTTP đủ 3 chữ số
            @"|.*\bnot found\b.*" +
            @"|.*\bforbidden|bad request|access denied|unauthori[sz]ed|service unavailable" +
            @"|bad gateway|gateway time-?out|internal server error|attention required.*" +
            @"|just a moment.*|invalid (url|request)|request rejected" +
            @"|welcome to nginx!?|it works!?" +              // trang mặc định NGINX / Apache
            @"|iis windows server|index of .*" +             // trang mặc định IIS / danh sách thư mục
            @"|default (web )?page|site not configured" +
            @"|object moved|redirect(ing)?\.*" +             // trang chuyển hướng
            @")$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The title is trimmed and the pattern is anchored at both ends, so the whole title must
        /// fit one of the forms.
        /// </summary>
        public static bool IsErrorTitle(string title)
            => !string.IsNullOrWhiteSpace(title) && ErrorTitle.IsMatch(title.Trim());

        /// <summary>Mã NƯỚC của dòng vị trí: hai chữ cái sau dấu phẩy cuối. "" nếu không có.</summary>
        public static string CountryOf(string location)
        {
            // Example: "Hanoi, VN" gives "VN". Text with no comma is tested whole, so a bare "vn"
            // gives "VN".
            var tail = (location ?? "").LastIndexOf(',') is int i and >= 0 ? location.Substring(i + 1).Trim() : (location ?? "").Trim();
            return tail.Length == 2 && char.IsLetter(tail[0]) && char.IsLetter(tail[1]) ? tail.ToUpperInvariant() : "";
        }

        /// <summary>Phần vị trí trước mã nước. Không có mã nước thì trả nguyên chuỗi (trừ chuỗi hai ký tự đơn lẻ → "").</summary>
        public static string CityOf(string location)
        {
            var s = (location ?? "").Trim();
            if (CountryOf(s).Length == 0)
                return s.Contains(',') ? s : (s.Length == 2 ? "" : s);
            int comma = s.LastIndexOf(',');
            return comma <= 0 ? "" : s.Substring(0, comma).Trim();
        }

        /// <summary>Nhãn "ND:" trong Desc đổi thành "Content:" khi UI tiếng Anh.</summary>
        public static string DisplayDesc(string desc, bool english)
        {
            if (!english || string.IsNullOrEmpty(desc)) return desc ?? "";
            // Desc is a list of segments joined by " | ". Only segments starting with "ND: " are
            // relabelled.
            var parts = desc.Split(new[] { " | " }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].StartsWith("ND: ", StringComparison.Ordinal)) parts[i] = "Content: " + parts[i].Substring(4);
            return string.Join(" | ", parts);
        }

        /// <summary>Các phần của Desc: tổ chức, vị trí, rDNS, Web, nội dung.</summary>
        public sealed class DescParts
        {
            public string Org = "", Location = "", Rdns = "", Web = "", Content = "";
        }

        public static DescParts ParseDesc(string desc)
        {
            var p = new DescParts();
            foreach (var seg in (desc ?? "").Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries))
            {
                var s = seg.Trim();
                // Tagged segments go to their own fields. Untagged ones fill Org first, then
                // Location, and any later untagged segment is ignored.
                if (s.StartsWith("rDNS: ", StringComparison.Ordinal)) p.Rdns = s.Substring(6);
                else if (s.StartsWith("Web: ", StringComparison.Ordinal))
                {
                    p.Web = s.Substring(5);
                    // Tiêu đề trang lỗi / mặc định thì bỏ.
                    if (IsErrorTitle(p.Web.Split(new[] { " — " }, StringSplitOptions.None)[0])) p.Web = "";
                }
                else if (s.StartsWith("ND: ", StringComparison.Ordinal)) p.Content = s.Substring(4);
                else if (p.Org.Length == 0) p.Org = s;
                else if (p.Location.Length == 0) p.Location = s;
            }
            return p;
        }

        /// <summary>Lấy tên chung CN=... từ chuỗi tên X.509. "" nếu không thấy.</summary>
        public static string SubjectCn(string subject)
        {
            // CN must start the string or follow a comma, so attribute names that merely end in
            // "CN" are skipped. A quoted value may contain commas.
            var m = Regex.Match(subject ?? "", @"(?:^|,\s*)CN=(?:""([^""]*)""|([^,]*))");
            return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim() : "";
        }

        /// <summary>Tên giao thức phổ biến theo port (chỉ để hiển thị).</summary>
        public static string PortName(int port)
        {
            switch (port)
            {
                case 80: case 8080: return "HTTP";
                case 443: case 8443: return "HTTPS";
                case 53: return "DNS";
                case 853: return "DNS-TLS";
                case 22: return "SSH";
                case 21: return "FTP";
                case 25: case 465: case 587: return "SMTP";
                case 993: case 143: return "IMAP";
                case 995: case 110: return "POP3";
                case 3389: return "RDP";
                case 5228: return "Google Play";
                case 5222: return "XMPP";
                case 1935: return "RTMP";
                case 3478: return "STUN";
                case 5938: return "TeamViewer";
                case 7680: return "Delivery Opt.";
                default: return "";
            }
        }

        public static string FormatDuration(TimeSpan t, bool en)
        {
            // Negative spans show as zero. Example: 3725 seconds gives "1 h 2 min".
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            if (t.TotalSeconds < 60) return en ? $"{(int)t.TotalSeconds} s" : $"{(int)t.TotalSeconds} giây";
            if (t.TotalMinutes < 60) return en ? $"{(int)t.TotalMinutes} min" : $"{(int)t.TotalMinutes} phút";
            return en ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{(int)t.TotalHours} giờ {t.Minutes} phút";
        }

        /// <summary>IP IPv4 ánh xạ trong IPv6 (::ffff:10.10.10.1) đổi về dạng IPv4; còn lại trả nguyên.</summary>
        public static string Unmap(string ip)
            => IPAddress.TryParse((ip ?? "").Trim(), out var a) && a.IsIPv4MappedToIPv6 ? a.MapToIPv4().ToString() : ip;

        /// <summary>IP IPv6 có rơi vào một trong các dải on-link <paramref name="onLink"/> (prefix /8../128) không.</summary>
        public static bool InOnLinkV6(string ip, IEnumerable<(IPAddress Ip, int Prefix)> onLink)
        {
            if (onLink == null) return false;
            if (!IPAddress.TryParse((ip ?? "").Trim(), out var a)
                || a.AddressFamily != AddressFamily.InterNetworkV6 || a.IsIPv4MappedToIPv6) return false;
            var ab = a.GetAddressBytes();
            foreach (var (nip, prefix) in onLink)
            {
                // Prefixes below 8 are skipped entirely, not treated as matching everything.
                if (nip == null || nip.AddressFamily != AddressFamily.InterNetworkV6 || prefix < 8 || prefix > 128) continue;
                var nb = nip.GetAddressBytes();
                // Example: prefix 10 compares byte 0 whole, then the top two bits of byte 1 under
                // mask 0xC0. With prefix 128, bits is 0, so index 16 is never read.
                int full = prefix / 8, bits = prefix % 8;
                bool ok = true;
                for (int i = 0; i < full && ok; i++) ok = ab[i] == nb[i];
                if (ok && bits > 0) { byte mask = (byte)((0xFF << (8 - bits)) & 0xFF); ok = (ab[full] & mask) == (nb[full] & mask); }
                if (ok) return true;
            }
            return false;
        }

        /// <summary>IP này có thuộc mạng riêng / cục bộ không? IPv4: RFC1918 + link-local 169.254.
        /// IPv6: link-local fe80, ULA fc/fd. Địa chỉ ánh xạ ::ffff: được đổi về IPv4 trước.</summary>
        public static bool IsLanIp(string ip)
        {
            var t = ParseTarget(Unmap(ip));
            if (t == null) return false;
            if (!t.V6) return IsLan(t) || (t.Start >> 16) == (169 << 8 | 254);
            var s = t.Key.ToLowerInvariant();
            // This tests the canonical text, so "fc" and "fd" cover fc00::/7, and "fe80" only
            // matches that exact leading group.
            return s.StartsWith("fe80") || s.StartsWith("fc") || s.StartsWith("fd");
        }

        /// <summary>Số địa chỉ trong đích (IPv6 hoặc null tính là 1).</summary>
        public static long AddressCount(NetBlockTarget t)
            => t != null && !t.V6 ? (long)t.End - t.Start + 1 : 1;

        /// <summary>Tên trạng thái TCP theo mã của bảng TCP.</summary>
        public static string TcpStateName(int state)
        {
            // Codes 1 to 12 follow the Windows TCP table state numbering. Any other code is shown
            // as its number.
            switch (state)
            {
                case 1: return "Closed";
                case 2: return "Listen";
                case 3: return "SynSent";
                case 4: return "SynRcvd";
                case 5: return "Established";
                case 6: return "FinWait1";
                case 7: return "FinWait2";
                case 8: return "CloseWait";
                case 9: return "Closing";
                case 10: return "LastAck";
                case 11: return "TimeWait";
                case 12: return "DeleteTcb";
                default: return state.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
