/*
 * Turns one observed network connection, described by a ThreatInput, into a ThreatResult holding
 * warning hits with a level, a short title and an explanation. Assess is the only entry point: it
 * derives a program key from the executable file name or the program name. It then runs an ordered
 * series of independent checks against the static tables at the end of the class, calling Hit on
 * the same result for each sign that matches. One connection can therefore collect several hits.
 * Every title and explanation is produced in both languages and chosen per call by the en flag.
 */
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>
/// Bộ logic PHÁT HIỆN hành vi mạng lạ: thuần logic + chuỗi tĩnh để test được.
/// Mỗi dấu hiệu trả về mức cảnh báo kèm lý do (tiếng Việt hoặc tiếng Anh).
/// </summary>
public static class NetThreatLogic
{
    /// <summary>
    /// Picks the English text when en is true, otherwise the Vietnamese one; every message pair in
    /// Assess goes through this helper.
    /// </summary>
    private static string L(bool en, string vi, string e) => en ? e : vi;

    /// <summary>
    /// Case-insensitive suffix test on whole labels: "a.duckdns.org" matches "duckdns.org" exactly
    /// or through ".duckdns.org", while "evilduckdns.org" does not match. A null or empty domain
    /// always returns false, so connections without a resolved name never hit the domain tables.
    /// </summary>
    private static bool DomainHas(string domain, IEnumerable<string> suffixes) =>
        !string.IsNullOrEmpty(domain) && suffixes.Any(s =>
            domain.Equals(s, System.StringComparison.OrdinalIgnoreCase) ||
            domain.EndsWith("." + s, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Chạy từ thư mục thường bị mã độc dùng (Temp / Users\Public / $Recycle.bin / ProgramData gốc…).</summary>
    public static bool SuspiciousPath(string exe)
    {
        // A missing path is treated as not suspicious rather than failing.
        if (string.IsNullOrEmpty(exe)) return false;
        // Forward slashes become backslashes and the text is lower-cased, so the literal
        // lower-case backslash patterns below match paths written either way.
        var p = exe.Replace('/', '\\').ToLowerInvariant();
        if (p.Contains(@"\appdata\local\temp\") || p.Contains(@"\windows\temp\") ||
            p.Contains(@"\$recycle.bin\") || p.Contains(@"\users\public\") ||
            p.Contains(@"\downloads\") || p.Contains(@"\appdata\local\microsoft\windows\inetcache\"))
            return true;
        // Second test looks only at the immediate parent folder: "c:\programdata\x.exe" gives
        // "c:\programdata" and matches. "c:\programdata\vendor\x.exe" gives "...\vendor" and does
        // not, so only executables placed loose in these roots are flagged.
        var dir = System.IO.Path.GetDirectoryName(p) ?? "";
        // lẻ tẻ nằm thẳng ProgramData / AppData\Roaming (không có thư mục hãng)
        return dir.EndsWith(@"\programdata") || dir.EndsWith(@"\appdata\roaming") || dir.EndsWith(@"\appdata\local");
    }

    /// <summary>Khoá nhóm phần mềm: ưu tiên tên tệp, không có thì dùng tên chương trình.</summary>
    public static string ProgramKey(string? program, string? exe)
    {
        // The executable path wins when present. GetFileNameWithoutExtension strips only the last
        // extension, so "C:\Tools\Foo.Bar.exe" yields "Foo.Bar". This is why some table keys
        // contain dots.
        string p = !string.IsNullOrEmpty(exe) ? System.IO.Path.GetFileNameWithoutExtension(exe) : (program ?? "");
        // The key is trimmed and lower-cased. An empty exe and null program give "", which matches
        // no table entry.
        return (p ?? "").Trim().ToLowerInvariant();
    }

    /// <summary>Đánh giá mọi dấu hiệu. <paramref name="en"/> = true ⇒ reason viết tiếng Anh (máy EN); false ⇒ Việt.</summary>
    public static ThreatResult Assess(ThreatInput x, bool en)
    {
        // A fresh result is returned even for null input, so callers always get an object, with no
        // hits when x is null.
        var r = new ThreatResult();
        if (x is null) return r;

        // These three values are computed once and reused: key drives every table lookup, while
        // noDomain and oddPort are combined only in the unsigned check near the end.
        string key = ProgramKey(x.Program, x.ExePath);
        bool noDomain = string.IsNullOrEmpty(x.Domain);
        bool oddPort = !CommonPorts.Contains(x.Port);

        // === CHẮC CHẮN ===
        if (x.Scan is { } sc)
            r.Hit(ThreatLevel.Danger, L(en, "Bị quét cổng / tấn công", "Port scan / attack"), sc.Reason(en));

        // BadIp arrives already decided on the input. This check only reports it, always at
        // Danger.
        if (x.BadIp)
            r.Hit(ThreatLevel.Danger, L(en, "IP xấu đã biết (botnet / spam)", "Known bad IP (botnet / spam)"),
                L(en, $"{x.Ip} nằm trong danh sách IP xấu (FireHOL level1 / Spamhaus DROP): mạng botnet, spam hoặc bị tội phạm chiếm. Nên chặn IP này.",
                      $"{x.Ip} is on the bad IP lists (FireHOL level1 / Spamhaus DROP): botnet, spam or criminal-hijacked network. Block this IP."));

        // Lookup by program key alone. A remote-control tool is reported at Warn whatever its
        // signature or direction.
        if (RemoteTools.TryGetValue(key, out var remoteName))
            r.Hit(ThreatLevel.Warn, L(en, "Điều khiển từ xa", "Remote control"),
                L(en, $"{remoteName} là phần mềm xem / điều khiển máy từ xa và đang kết nối. Nếu bạn không tự mở, có thể có người đang theo dõi màn hình hoặc điều khiển máy này.",
                      $"{remoteName} is remote viewing / control software and it is connected. If you didn't start it, someone may be watching the screen or controlling this PC."));

        // hãng / SDK proxyware (EarnApp/Honeygain/Pawns/PacketStream…).
        // Đáng báo nặng: máy trở thành điểm trung chuyển traffic cho người khác.
        bool proxySdk = false;
        // A null publisher becomes "" so the substring search below simply finds nothing.
        var pubLower = x.Publisher ?? "";
        // Vendor names are matched as case-insensitive substrings of the publisher, and the loop
        // stops at the first match.
        foreach (var v in ProxySdkVendors) if (pubLower.IndexOf(v, System.StringComparison.OrdinalIgnoreCase) >= 0) { proxySdk = true; break; }
        // Either a known proxyware file name or a proxy-SDK publisher triggers Danger. When only
        // the publisher matched, pwName is null and the message names the publisher instead.
        if (Proxyware.TryGetValue(key, out var pwName) || proxySdk)
            r.Hit(ThreatLevel.Danger, L(en, "Proxy / botnet cho thuê mạng", "Proxyware / botnet"),
                L(en, $"{pwName ?? x.Publisher} biến máy này thành điểm trung chuyển mạng cho người khác (proxy dân cư / botnet thu thập dữ liệu). Người lạ dùng IP của bạn để truy cập web — có thể bị liên đới nếu họ làm việc xấu. Nên gỡ ngay.",
                      $"{pwName ?? x.Publisher} turns this PC into a network relay for others (residential proxy / scraping botnet). Strangers browse with your IP — you may be blamed for what they do. Uninstall it."));

        // Only inbound connections whose remote IP is not reported as LAN by IsLanIp are
        // considered.
        if (x.Inbound && !NetMonitorLogic.IsLanIp(x.Ip))
        {
            // These four local ports are the ones the message labels as remote desktop / screen
            // sharing. Hitting one raises the level to Danger even for a signed program, as does
            // being unsigned.
            bool hasRemoteDesktopPort = x.LocalPort == 3389 || x.LocalPort == 5900 || x.LocalPort == 5938 || x.LocalPort == 7070;
            // Otherwise the level is Warn, e.g. a signed program receiving on local port 443 from
            // an Internet host.
            r.Hit(x.Unsigned || hasRemoteDesktopPort ? ThreatLevel.Danger : ThreatLevel.Warn,
                L(en, "Kết nối VÀO máy", "Inbound connection"),
                L(en, $"Máy ngoài Internet ({x.Ip}) đang kết nối VÀO máy này qua cổng {x.LocalPort}{(hasRemoteDesktopPort ? " (điều khiển / xem màn hình từ xa)" : "")}. Nếu bạn không mở dịch vụ nào cho người ngoài, có thể máy đang bị truy cập trái phép.",
                      $"An Internet host ({x.Ip}) is connecting INTO this PC on port {x.LocalPort}{(hasRemoteDesktopPort ? " (remote desktop / screen sharing)" : "")}. If you don't serve anything publicly, this may be unauthorized access."));
        }

        // Tunnel tools are found by program key. Being unsigned lifts the level from Warn to
        // Danger, the same pattern used by several checks below.
        if (Tunnels.TryGetValue(key, out var tunnelName))
            r.Hit(x.Unsigned ? ThreatLevel.Danger : ThreatLevel.Warn, L(en, "Đường hầm ẩn", "Hidden tunnel"),
                L(en, $"{tunnelName} tạo đường hầm đưa máy ra Internet / che giấu đích thật — mã độc hay dùng để điều khiển máy từ xa.",
                      $"{tunnelName} opens a tunnel exposing this PC to the Internet / hiding the real destination — malware uses this for remote control."));

        // Uses the suffix rule of DomainHas, so "x.onion" matches the "onion" entry.
        if (DomainHas(x.Domain, DynDomains))
            r.Hit(x.Unsigned ? ThreatLevel.Danger : ThreatLevel.Warn, L(en, "Máy chủ DNS động", "Dynamic DNS server"),
                L(en, $"Kết nối tới {x.Domain} (DNS động / đường hầm công khai) — kiểu máy chủ điều khiển của mã độc RAT, botnet.",
                      $"Connects to {x.Domain} (dynamic DNS / public tunnel) — typical of RAT / botnet command servers."));

        // MiningHints are plain substrings anywhere in the domain, not suffixes. "eu.pool.example"
        // matches through "pool.".
        // Time sync on port 123 (NTP) is not treated as a mining domain.
        bool miningName = !string.IsNullOrEmpty(x.Domain) && x.Port != 123 && MiningHints.Any(h => x.Domain.IndexOf(h, System.StringComparison.OrdinalIgnoreCase) >= 0);
        // Two independent triggers. A mining-like domain gives Danger even when signed; without
        // one, only an outbound, unsigned connection to a stratum port gives Warn. Example: domain
        // "xmr.example" on port 443 gives Danger, while a bare IP on port 3333 from an unsigned
        // program gives Warn. The message shows the domain or the port accordingly.
        if (miningName || (!x.Inbound && StratumPorts.Contains(x.Port) && x.Unsigned))
            r.Hit(miningName ? ThreatLevel.Danger : ThreatLevel.Warn, L(en, "Đào tiền ảo", "Crypto mining"),
                L(en, $"Dấu hiệu ĐÀO TIỀN ẢO ngầm ({(miningName ? x.Domain : "cổng " + x.Port)}) — máy chạy nóng, chậm, tốn điện.",
                      $"Signs of hidden CRYPTO MINING ({(miningName ? x.Domain : "port " + x.Port)}) — the PC runs hot, slow and wastes power."));

        // Outbound only. Port 4444 is in both StratumPorts and BotnetPorts, so an unsigned
        // outbound call to a bare IP on 4444 gets both a mining Warn and a Botnet Danger.
        if (!x.Inbound && BotnetPorts.Contains(x.Port))
            r.Hit(x.Unsigned ? ThreatLevel.Danger : ThreatLevel.Warn, "Botnet",
                L(en, $"Cổng {x.Port} hay dùng cho kênh điều khiển botnet (IRC) / mã độc mở cửa hậu.",
                      $"Port {x.Port} is commonly used by botnet command channels (IRC) / backdoors."));

        // Outbound Telnet on 23 or 2323 is always Warn, signed or not.
        if (!x.Inbound && (x.Port == 23 || x.Port == 2323))
            r.Hit(ThreatLevel.Warn, "Telnet",
                L(en, $"Kết nối Telnet (không mã hoá) — botnet kiểu Mirai hay dùng.",
                      $"Telnet connection (unencrypted) — used by Mirai-style botnets."));

        // The threshold is inclusive: a FanOut of 40 triggers and 39 does not. Programs in
        // Browsers are exempt whatever their count.
        if (x.FanOut >= 40 && !Browsers.Contains(key))
            r.Hit(x.Unsigned ? ThreatLevel.Danger : ThreatLevel.Warn, L(en, "Quét mạng / botnet", "Scanning / botnet"),
                L(en, $"Chương trình kết nối tới {x.FanOut} địa chỉ khác nhau trong 10 phút — giống máy bị biến thành botnet hoặc đang quét mạng.",
                      $"The program connected to {x.FanOut} different addresses in 10 minutes — like a botnet node or a network scan."));

        // The message shows the directory of the original ExePath, with its original casing, not
        // the lower-cased form used for matching.
        if (SuspiciousPath(x.ExePath))
            r.Hit(x.Unsigned ? ThreatLevel.Danger : ThreatLevel.Warn, L(en, "Chạy từ thư mục lạ", "Odd location"),
                L(en, $"Chạy từ thư mục tạm / Tải về / thư mục chung ({System.IO.Path.GetDirectoryName(x.ExePath)}) — phần mềm đàng hoàng hiếm khi ra mạng từ đây.",
                      $"Runs from a temp / Downloads / shared folder ({System.IO.Path.GetDirectoryName(x.ExePath)}) — legitimate software rarely goes online from there."));

        // Every listed tool is flagged at Warn except msiexec, which is flagged only when the
        // connection has no domain. An msiexec call to a named host therefore stays silent.
        if ((key != "msiexec" || noDomain) && Lolbins.Contains(key))
            r.Hit(ThreatLevel.Warn, L(en, "Công cụ hệ thống ra mạng", "System tool online"),
                L(en, $"{key}.exe là công cụ có sẵn của Windows hay bị mã độc lợi dụng để tải thêm mã độc / gửi dữ liệu ra ngoài. Nếu bạn không chạy lệnh nào, hãy kiểm tra.",
                      $"{key}.exe is a built-in Windows tool often abused by malware to download payloads / send data out. If you ran nothing, check it."));

        // === GỬI DỮ LIỆU RA NƯỚC NGOÀI ===
        var watchHit = WatchOrgs.FirstOrDefault(o => !string.IsNullOrEmpty(x.Org) && x.Org.IndexOf(o.Org, System.StringComparison.OrdinalIgnoreCase) >= 0);
        // FirstOrDefault on the tuple array returns a default tuple whose Org is null when nothing
        // matches, hence this test. Entries are tried in array order and the first substring of
        // x.Org wins. When no organisation matches, the else branch falls back to a direct lookup
        // of x.Country in WatchCountries for outbound connections only, without trimming the code.
        if (watchHit.Org != null)
        {
            // The publisher is compared with the entry's Needle. A match means the traffic goes to
            // the program's own vendor and is reported only as Info; otherwise it is reported as
            // Warn.
            bool isOwnMaker = !string.IsNullOrEmpty(x.Publisher) && x.Publisher.IndexOf(watchHit.Needle, System.StringComparison.OrdinalIgnoreCase) >= 0;
            string country = (x.Country ?? "").Trim().ToUpperInvariant();
            // Only a two-letter code is judged. The server counts as outside the vendor's country
            // when the code is not in WatchCountries or maps to a different country. Example: an
            // entry for China with country "US" gives true and adds ", server located in US"; with
            // "cn" (upper-cased to "CN") it gives false; with an empty country it gives false.
            bool outsideManufacturerCountry = country.Length == 2 && (!WatchCountries.TryGetValue(country, out var expectedCountry) || expectedCountry.Vi != watchHit.Vi);
            string outsideText = outsideManufacturerCountry ? L(en, ", máy chủ đặt tại " + country, ", server located in " + country) : "";
            // The outside-country flag changes only the wording of the title and message, never
            // the level.
            if (isOwnMaker)
                r.Hit(ThreatLevel.Info, outsideManufacturerCountry ? L(en, "Máy chủ công ty " + watchHit.Vi, watchHit.En + " company server") : L(en, "Máy chủ " + watchHit.Vi, "Server in " + watchHit.En),
                    L(en, $"Gửi dữ liệu cho {watchHit.Name} (công ty {watchHit.Vi}{outsideText}) — đúng hãng làm ra chương trình.",
                          $"Sends data to {watchHit.Name} ({watchHit.En} company{outsideText}) — the program's own vendor."));
            else
                r.Hit(ThreatLevel.Warn, outsideManufacturerCountry ? L(en, "Gửi dữ liệu cho công ty " + watchHit.Vi, "Data to a " + watchHit.En + " company") : L(en, "Gửi dữ liệu về " + watchHit.Vi, "Data to " + watchHit.En),
                    L(en, $"{x.Program} gửi dữ liệu cho {watchHit.Name} (công ty {watchHit.Vi}{outsideText}), không phải hãng làm ra chương trình{(string.IsNullOrEmpty(x.Publisher) ? "" : " (" + x.Publisher + ")")}. Công ty này phải tuân luật giao dữ liệu cho nhà nước {watchHit.Vi} — nếu nghi ngờ hãy chặn IP / dải này.",
                          $"{x.Program} sends data to {watchHit.Name} ({watchHit.En} company{outsideText}), not the program's own vendor{(string.IsNullOrEmpty(x.Publisher) ? "" : " (" + x.Publisher + ")")}. The company is subject to {watchHit.En}'s data-handover laws — block this IP / range if in doubt."));
        }
        else if (WatchCountries.TryGetValue(x.Country ?? "", out var wc) && !x.Inbound)
            r.Hit(ThreatLevel.Warn, L(en, "Gửi dữ liệu về " + wc.Vi, "Data to " + wc.En),
                L(en, $"{x.Program} gửi dữ liệu về máy chủ đặt tại {wc.Vi}{(string.IsNullOrEmpty(x.Org) ? "" : " (" + x.Org + ")")}. Dữ liệu có thể bị thu thập — nếu không rõ lý do hãy chặn IP / dải này, hoặc chuột phải › Tin cậy nếu là phần mềm bạn dùng.",
                      $"{x.Program} sends data to a server in {wc.En}{(string.IsNullOrEmpty(x.Org) ? "" : " (" + x.Org + ")")}. Data may be collected — block this IP / range if unsure, or right-click › Trust if it's software you use."));

        // A tracker hit is informational only, and subdomains count through the suffix rule.
        if (DomainHas(x.Domain, Trackers))
            r.Hit(ThreatLevel.Info, L(en, "Theo dõi / thu thập số liệu", "Tracking / analytics"),
                L(en, $"{x.Domain} là dịch vụ theo dõi / thu thập số liệu sử dụng (quảng cáo, phân tích, báo lỗi).",
                      $"{x.Domain} is a tracking / usage analytics service (ads, analytics, crash reports)."));

        // Every unsigned program gets exactly one of the two hits below, on top of any earlier
        // ones.
        if (x.Unsigned)
        {
            // Warn requires all three conditions: no domain, a port outside CommonPorts, and an
            // outbound direction. Example: an unsigned call to a bare IP on 9000 gives Warn, while
            // the same call on 8443 gives only Info because 8443 is a common port.
            if (noDomain && oddPort && !x.Inbound)
                r.Hit(ThreatLevel.Warn, L(en, "Chưa ký số + cổng lạ", "Unsigned + odd port"),
                    L(en, $"Chương trình CHƯA KÝ SỐ gọi thẳng IP (không tên miền) qua cổng lạ {x.Port} — cách các mã độc liên lạc với máy chủ điều khiển.",
                          $"An UNSIGNED program calls a bare IP (no domain) on unusual port {x.Port} — how malware talks to its command server."));
            else
                r.Hit(ThreatLevel.Info, L(en, "Chưa ký số", "Unsigned"), L(en, "Chương trình không có chữ ký số hợp lệ — không rõ nhà phát hành.", "The program has no valid digital signature — unknown publisher."));
        }

        // The first-seen flag is decided by the caller. This check only reports it as Info.
        if (x.NewProgram)
            r.Hit(ThreatLevel.Info, L(en, "Chương trình lạ", "New program"),
                L(en, "Lần đầu thấy chương trình này ra mạng trên máy.", "First time this program goes online on this PC."));

        // The result carries every hit added above, in the order the checks ran.
        return r;
    }

    // ---- Bảng tên / quy tắc ----
    static readonly Dictionary<string, string> RemoteTools = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["teamviewer"] = "TeamViewer", ["teamviewer_service"] = "TeamViewer", ["tv_w32"] = "TeamViewer", ["tv_x64"] = "TeamViewer",
        ["anydesk"] = "AnyDesk", ["ultraviewer"] = "UltraViewer", ["ultraviewer_desktop"] = "UltraViewer", ["ultraviewer_service"] = "UltraViewer",
        ["rustdesk"] = "RustDesk", ["screenconnect.clientservice"] = "ScreenConnect", ["screenconnect.windowsclient"] = "ScreenConnect",
        ["connectwisecontrol.client"] = "ConnectWise", ["ammyy_admin"] = "Ammyy Admin", ["aa_v3"] = "Ammyy Admin", ["remotepcservice"] = "RemotePC",
        ["rserver3"] = "Radmin", ["radmin"] = "Radmin", ["winvnc"] = "VNC", ["tvnserver"] = "TightVNC", ["vncserver"] = "VNC",
        ["uvnc_service"] = "UltraVNC", ["splashtopstreamer"] = "Splashtop", ["srserver"] = "Splashtop", ["logmein"] = "LogMeIn", ["lmiguardiansvc"] = "LogMeIn",
        ["remoting_host"] = "Chrome Remote Desktop", ["supremo"] = "Supremo", ["dwrcs"] = "DameWare", ["parsecd"] = "Parsec", ["meshagent"] = "MeshCentral",
        ["atera_agent"] = "Atera", ["netsupport"] = "NetSupport", ["client32"] = "NetSupport", ["quickassist"] = "Quick Assist", ["msra"] = "Windows Remote Assistance",
        ["zohoassist"] = "Zoho Assist", ["getscreen"] = "Getscreen"
    };

    /// <summary>
    /// Keys are program keys from ProgramKey, and values are the names shown in messages. The
    /// comparer ignores case as well.
    /// </summary>
    static readonly Dictionary<string, string> Tunnels = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["ngrok"] = "ngrok", ["cloudflared"] = "Cloudflare Tunnel", ["frpc"] = "frp", ["frps"] = "frp", ["tor"] = "Tor",
        ["chisel"] = "chisel", ["plink"] = "PuTTY plink", ["localtonet"] = "localtonet", ["playit"] = "playit.gg", ["zrok"] = "zrok", ["bore"] = "bore"
    };

    /// <summary>Phần mềm proxy dân cư / cho thuê mạng.</summary>
    static readonly Dictionary<string, string> Proxyware = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["earnapp"] = "EarnApp (Bright Data)", ["honeygain"] = "Honeygain", ["pawns-cli"] = "IPRoyal Pawns", ["pawns"] = "IPRoyal Pawns",
        ["iproyalpawns"] = "IPRoyal Pawns", ["packetstream"] = "PacketStream", ["psclient"] = "PacketStream", ["peer2profit"] = "Peer2Profit",
        ["p2pclient"] = "Peer2Profit", ["repocket"] = "Repocket", ["traffmonetizer"] = "Traffmonetizer", ["proxyrack"] = "Proxyrack",
        ["speedshare"] = "SpeedShare", ["grass"] = "Grass", ["myst"] = "Mysterium", ["bitping"] = "Bitping", ["nodepay"] = "Nodepay",
        ["proxylite"] = "ProxyLite", ["spide"] = "Spide", ["salad"] = "Salad", ["uprock"] = "UpRock"
    };

    /// <summary>Các hãng phân phối SDK proxyware, nhận diện qua tên nhà phát hành.</summary>
    static readonly string[] ProxySdkVendors = { "bright data", "luminati", "infatica", "oxylabs", "netnut", "soax", "smartproxy", "decodo", "proxyrack", "iproyal" };

    /// <summary>
    /// Built-in tools flagged when they go online. msiexec is special-cased in Assess to count only
    /// without a domain.
    /// </summary>
    static readonly HashSet<string> Lolbins = new(System.StringComparer.OrdinalIgnoreCase)
    { "powershell", "pwsh", "wscript", "cscript", "mshta", "rundll32", "regsvr32", "certutil", "bitsadmin", "msbuild", "installutil", "regasm", "regsvcs", "cmstp", "wmic", "msiexec", "hh", "forfiles", "curl" };

    /// <summary>
    /// Programs exempt from the fan-out check only. They are still subject to every other check.
    /// </summary>
    static readonly HashSet<string> Browsers = new(System.StringComparer.OrdinalIgnoreCase)
    { "chrome", "msedge", "firefox", "brave", "opera", "opera_gx", "browser", "vivaldi", "coccoc", "iexplore", "msedgewebview2", "arc", "zen", "svchost", "system", "steam", "steamwebhelper", "epicgameslauncher", "qbittorrent", "utorrent", "bittorrent", "idman" };

    /// <summary>
    /// Matched as suffixes on label boundaries by DomainHas, not as substrings.
    /// </summary>
    static readonly string[] DynDomains = { "duckdns.org", "ddns.net", "hopto.org", "zapto.org", "sytes.net", "no-ip.org", "no-ip.biz", "noip.me", "myftp.biz", "myftp.org", "servehttp.com", "serveftp.com", "redirectme.net", "dynu.net", "dyndns.org", "freedns.afraid.org", "ngrok.io", "ngrok-free.app", "ngrok.app", "trycloudflare.com", "portmap.io", "portmap.host", "serveo.net", "pagekite.me", "loca.lt", "localtonet.com", "playit.gg", "onion", "tor2web" };

    /// <summary>
    /// Unlike the suffix tables, these hints are searched anywhere in the domain without regard to
    /// case.
    /// </summary>
    static readonly string[] MiningHints = { "pool.", "xmr", "monero", "nanopool", "2miners", "ethermine", "f2pool", "nicehash", "moneroocean", "supportxmr", "hashvault", "minergate", "unmineable", "herominers", "kryptex", "c3pool" };

    /// <summary>Công ty nước ngoài cần cảnh báo khi chương trình gửi dữ liệu tới (khoá Org, tên hiển thị, quốc gia Việt / Anh, chuỗi nhận diện nhà phát hành).</summary>
    static readonly (string Org, string Name, string Vi, string En, string Needle)[] WatchOrgs =
    {
        ("huawei",       "Huawei Cloud",      "Trung Quốc", "China",  "huawei"),
        ("alibaba",      "Alibaba Cloud",     "Trung Quốc", "China",  "alibaba"),
        ("taobao",       "Alibaba (Taobao)",  "Trung Quốc", "China",  "alibaba"),
        ("aliyun",       "Alibaba Cloud",     "Trung Quốc", "China",  "alibaba"),
        ("tencent",      "Tencent",           "Trung Quốc", "China",  "tencent"),
        ("baidu",        "Baidu",             "Trung Quốc", "China",  "baidu"),
        ("bytedance",    "ByteDance",         "Trung Quốc", "China",  "bytedance"),
        ("kingsoft",     "Kingsoft Cloud",    "Trung Quốc", "China",  "kingsoft"),
        ("chinanet",     "China Telecom",     "Trung Quốc", "China",  "\u0001"),
        ("china telecom","China Telecom",     "Trung Quốc", "China",  "\u0001"),
        ("china unicom", "China Unicom",      "Trung Quốc", "China",  "\u0001"),
        ("china mobile", "China Mobile",      "Trung Quốc", "China",  "\u0001"),
        ("yandex",       "Yandex",            "Nga",        "Russia", "yandex"),
        ("mail.ru",      "VK / Mail.ru",      "Nga",        "Russia", "mail.ru"),
        ("vkontakte",    "VK",                "Nga",        "Russia", "vk"),
    };

    /// <summary>Quốc gia (mã ISO 2 ký tự) phải cảnh báo dù tên công ty không trùng <see cref="WatchOrgs"/>.</summary>
    static readonly Dictionary<string, (string Vi, string En)> WatchCountries = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["CN"] = ("Trung Quốc", "China"), ["RU"] = ("Nga", "Russia"), ["KP"] = ("Triều Tiên", "North Korea"), ["IR"] = ("Iran", "Iran")
    };

    /// <summary>
    /// Matched by DomainHas, so any subdomain of an entry counts as a tracker.
    /// </summary>
    static readonly string[] Trackers = { "google-analytics.com", "googletagmanager.com", "doubleclick.net", "app-measurement.com", "sentry.io", "appsflyer.com", "adjust.com", "mixpanel.com", "amplitude.com", "segment.io", "hotjar.com", "clarity.ms", "scorecardresearch.com", "umeng.com", "bugly.qq.com", "datadoghq.com", "newrelic.com", "branch.io", "onesignal.com", "facebook.net", "graph.facebook.com", "tiktokv.com", "byteoversea.com", "yandex.ru", "mc.yandex.ru" };

    /// <summary>
    /// Used only for outbound, unsigned, non-domain mining detection, which gives Warn.
    /// </summary>
    static readonly HashSet<int> StratumPorts = new() { 3333, 3334, 4444, 5555, 7777, 8888, 9999, 14444, 14433, 45700, 10128, 10343, 20535 };

    /// <summary>
    /// Checked only for outbound connections. 4444 overlaps with StratumPorts.
    /// </summary>
    static readonly HashSet<int> BotnetPorts = new() { 6660, 6661, 6662, 6663, 6664, 6665, 6666, 6667, 6668, 6669, 6697, 1337, 31337, 4444, 5552, 7000, 1604, 2404, 54984 };

    /// <summary>
    /// Used only to decide oddPort, which matters only in the unsigned check.
    /// </summary>
    static readonly HashSet<int> CommonPorts = new() { 80, 443, 8080, 8443, 53, 853, 123, 993, 995, 587, 465, 25, 110, 143, 5228, 5222, 3478, 19302 };
}
