using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Logic thuần cho công cụ Chẩn đoán mạng. Tách khỏi UI để đóng băng
/// bằng test: TEST-NETDIAG-01..06 & 09..15, TEST-TRACE-01..06.
///
/// Chỉ ĐỌC trạng thái mạng — TUYỆT ĐỐI không bật/tắt adapter, không đổi DNS, không
/// xóa route, không flush DNS. Lý do: tool chạy quyền admin; chỉ xem nhầm một
/// adapter (vEthernet/WSL/Hyper-V/Docker) là tắt luôn Wi-Fi thật của khách. Mọi
/// hành động "tự sửa" sẽ là thao tác có ý thức, in lệnh ra trước, trên một hộp
/// thoại riêng — KHÔNG nằm ở đây.
/// </summary>
public static class NetworkDiagLogic
{
    public enum Step
    {
        Adapter,
        Gateway,
        PingIp,
        Dns,
        PingName,
        Tcp443,
        Https,
        Portal,
    }

    /// <summary>Tên hiển thị của một bước (vi/en).</summary>
    public static string StepName(Step s) => s switch
    {
        Step.Adapter  => L("Card mạng thật đang kết nối", "Connected physical adapter"),
        Step.Gateway  => L("Ping cổng mặc định (router)", "Ping default gateway (router)"),
        Step.PingIp   => L("Ping Internet theo IP", "Ping the Internet by IP"),
        Step.Dns      => L("Phân giải tên miền (DNS)", "Name resolution (DNS)"),
        Step.PingName => L("Ping Internet theo tên", "Ping the Internet by name"),
        Step.Tcp443   => L("Kết nối TCP cổng 443", "TCP connection on port 443"),
        Step.Https    => L("Truy cập HTTPS", "HTTPS access"),
        Step.Portal   => L("Kiểm tra trang đăng nhập Wi-Fi (Microsoft NCSI)", "Captive portal check (Microsoft NCSI)"),
        _             => s.ToString(),
    };

    /// <summary>Kết quả một bước. Ok == null nghĩa là SKIPPED (chưa xác minh), không phải lỗi.</summary>
    public sealed class Result
    {
        public Step Step { get; set; }
        public bool? Ok { get; set; }
        public string Detail { get; set; } = "";
        /// <summary>
        /// -1 means the step was not timed, and Format then leaves out the "(n ms)" part.
        /// </summary>
        public long Ms { get; set; } = -1;
    }

    private static string L(string vi, string en)
        => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// A step missing from the list and a skipped step both give null, so the rules below treat
    /// them the same way.
    /// </summary>
    private static bool? Get(IEnumerable<Result> r, Step s)
        => r.FirstOrDefault(x => x.Step == s)?.Ok;

    /// <summary>
    /// Kết luận cho phép đoán thận trọng — chỉ khi DNS/TCP/HTTPS cho thấy có lỗi thật.
    /// Không bao giờ kết luận nhà mạng đứt khi chưa xác minh được tuyến mặc định.
    /// </summary>
    public static string Conclusion(IReadOnlyCollection<Result> r)
    {
        // Only an explicit false stops here. A missing or skipped Adapter step falls through to
        // the rules below.
        if (Get(r, Step.Adapter) == false)
            return L("Không có card mạng thật nào đang kết nối — kiểm tra cáp / Wi-Fi / chế độ máy bay.",
                     "No physical adapter is connected — check the cable / Wi-Fi / airplane mode.");

        var gwOk = Get(r, Step.Gateway);
        var ipOk = Get(r, Step.PingIp);
        var dnsOk = Get(r, Step.Dns);
        var tcpOk = Get(r, Step.Tcp443);
        var httpsOk = Get(r, Step.Https);
        var portal = Get(r, Step.Portal);

        // A portal result is only used once HTTPS has passed. A failed portal check on its own
        // does not lead to the sign-in page answer.
        if (httpsOk == true && portal == false)
            return L("Có Internet nhưng mạng đang chặn bằng trang đăng nhập (Wi-Fi khách sạn/quán) — mở trình duyệt để đăng nhập.",
                     "Internet works but the network shows a sign-in page (hotel/café Wi-Fi) — open a browser to sign in.");
        if (httpsOk == true)
            return L("Mạng hoạt động bình thường (DNS, TCP, HTTPS đều đạt).",
                     "The network works normally (DNS, TCP and HTTPS all passed).");

        // HTTPS chưa đạt từ đây trở đi.
        if (dnsOk == false && (ipOk == true || tcpOk == true))
            return L("Lỗi DNS: có Internet theo IP nhưng không phân giải được tên miền — thử đổi DNS (Cloudflare/Google) hoặc tắt VPN.",
                     "DNS problem: the Internet is reachable by IP but names do not resolve — try another DNS (Cloudflare/Google) or turn off the VPN.");
        // This rule comes after the DNS rule, and it needs TCP not to have passed. A gateway that
        // ignores ping while TCP 443 works is not reported as a router fault.
        if (gwOk == false && ipOk == false && tcpOk != true)
            return L("Không tới được router — lỗi mạng nội bộ (cáp, Wi-Fi yếu, router). Khởi động lại router/card mạng.",
                     "Cannot reach the router — local network problem (cable, weak Wi-Fi, router). Restart the router/adapter.");
        if (tcpOk == true && httpsOk == false)
            return L("TCP được nhưng HTTPS lỗi — kiểm tra giờ hệ thống, proxy, phần mềm diệt virus quét HTTPS hoặc VPN.",
                     "TCP works but HTTPS fails — check the system clock, proxy, HTTPS-scanning antivirus or VPN.");
        if (tcpOk == false && (gwOk == true || ipOk == true))
            return L("Router trả lời nhưng không ra được Internet (TCP 443 lỗi) — nhà mạng, tường lửa hoặc proxy chặn.",
                     "The router answers but the Internet is unreachable (TCP 443 failed) — ISP, firewall or proxy is blocking.");
        // A skipped step whose Detail is set means it was stopped part way. Skipped steps with an
        // empty Detail, and the Adapter step, do not make the diagnosis count as incomplete.
        if (r.Any(x => x.Ok == null && x.Detail.Length > 0 && x.Step != Step.Adapter))
            return L("Chẩn đoán chưa hoàn tất (đã hủy hoặc hết giờ).", "Diagnosis incomplete (cancelled or timed out).");
        return L("Chưa xác định được nguyên nhân — xem chi tiết từng bước.", "Cause not determined — see each step.");
    }

    /// <summary>
    /// Báo cáo dán hỗ trợ. <paramref name="share"/> che IP bằng HeadlessReport.ScrubIp.
    /// </summary>
    public static string Format(IReadOnlyCollection<Result> r, bool share)
    {
        var sb = new StringBuilder();
        sb.AppendLine(L("=== CHẨN ĐOÁN MẠNG (chỉ đọc, không đổi cấu hình) ===",
                        "=== NETWORK DIAGNOSIS (read-only, no settings changed) ==="));
        foreach (var x in r)
        {
            // The three marks match Ok true, false and null (skipped).
            var mark = x.Ok == true ? "✓" : x.Ok == false ? "✗" : "•";
            var detail = share ? HeadlessReport.ScrubIp(x.Detail) : x.Detail;
            var ms = x.Ms >= 0 ? $" ({x.Ms} ms)" : "";
            sb.AppendLine($"{mark} {StepName(x.Step)}{ms}{(string.IsNullOrWhiteSpace(detail) ? "" : ": " + detail)}");
        }
        sb.AppendLine(L("→ Kết luận: ", "→ Conclusion: ") + Conclusion(r));
        if (share)
            sb.AppendLine(L("(Đã che địa chỉ IP trong bản sao chép.)",
                            "(IP addresses are masked in this copy.)"));
        // TrimEnd drops the newline after the last line, so the text pastes without a blank tail.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Kết luận cặp gateway/adapter.</summary>
    public enum GatewayKind
    {
        /// <summary>Gateway của NIC chứa route mặc định — bình thường.</summary>
        Route,
        /// <summary>VPN chỉ có 1 NIC vật lý hợp lệ: báo gateway đó nhưng ghi rõ route đi qua VPN.</summary>
        VpnUnderlay,
        /// <summary>Không xác định được cổng nào ứng với tuyến mặc định — KHÔNG kết luận trái tuyến thật.</summary>
        Unverified,
        /// <summary>Không có gateway nào trên NIC vật lý.</summary>
        NoGateway,
        /// <summary>Chỉ có gateway IPv6, không có IPv4.</summary>
        V6Only,
    }

    /// <summary>Đại diện một NIC đủ thông tin để chọn gateway.</summary>
    public sealed record NicView(
        string Name,
        bool Physical,         // chặn vEthernet/WSL/Hyper-V/Docker
        bool RouteVirtual,      // card VPN/ảo
        IReadOnlyList<string> Unicast,
        IReadOnlyList<string> GatewaysV4,
        bool HasGatewayV6);

    /// <summary>Kết quả ghim gateway để diag dùng.</summary>
    public sealed record GatewayPick(GatewayKind Kind, string? Nic, string? Gateway, string? RouteNic, bool RouteVirtual);

    /// <summary>
    /// VPN có thể giấu adapter vật lý; route thật đi qua NIC ảo. Nếu duy nhất 1 NIC vật lý
    /// hợp lệ, coi đó là underlay VPN — nếu không xác định được thì KHÔNG ghim gateway
    /// rồi đổ lỗi cho router.
    /// </summary>
    public static GatewayPick PickGateway(IReadOnlyList<NicView> nics, string? routeLocalIp)
    {
        // The route's local IP is matched by exact string against each NIC's unicast list. If
        // nothing matches, routeNic stays null and the result can only be Unverified, NoGateway or
        // V6Only.
        var routeNic = routeLocalIp is null
            ? null
            : nics.FirstOrDefault(n => n.Unicast.Contains(routeLocalIp));
        // Only physical NICs with an IPv4 gateway count here. A NIC with only an IPv6 gateway can
        // lead to V6Only but is never picked.
        var validPhysical = nics.Where(n => n.Physical && n.GatewaysV4.Count > 0).ToList();
        var routeName = routeNic?.Name;
        var routeVirtual = routeNic?.RouteVirtual ?? false;

        // RouteNic and RouteVirtual are still filled in on the early returns, so AdapterDetail can
        // say where traffic goes.
        if (validPhysical.Count == 0)
            return new GatewayPick(nics.Any(n => n.Physical && n.HasGatewayV6) ? GatewayKind.V6Only : GatewayKind.NoGateway,
                                   null, null, routeName, routeVirtual);

        // Card giữ route thực tế và có gateway IPv4 → ghim đúng card đó, giữ nguyên hành vi.
        if (routeNic != null && routeNic.Physical && routeNic.GatewaysV4.Count > 0)
            return new GatewayPick(GatewayKind.Route, routeNic.Name, routeNic.GatewaysV4[0], routeName, routeVirtual);

        // Route đi qua NIC ảo (VPN consumer giấu gateway thật) và chỉ có đúng 1 NIC vật lý
        // hợp lệ → coi đây là underlay của VPN, không phải router của khách.
        if (routeNic != null && routeNic.RouteVirtual && validPhysical.Count == 1)
            return new GatewayPick(GatewayKind.VpnUnderlay, validPhysical[0].Name, validPhysical[0].GatewaysV4[0], routeName, routeVirtual);

        // Nhiều NIC vật lý hoặc không phải cả hai quy tắc trên: KHÔNG ghim gateway, không kết luận sai.
        return new GatewayPick(GatewayKind.Unverified, null, null, routeName, routeVirtual);
    }

    /// <summary>
    /// Dòng "Card mạng thật" trong diag/Full — nói thật gateway tìm được thuộc card nào
    /// và route thực tế đi qua card nào.
    /// </summary>
    public static string AdapterDetail(GatewayPick p, string? firstPhysical)
    {
        // When no gateway was pinned, the caller's first physical adapter is shown instead,
        // together with a note that the route is unverified or goes elsewhere.
        var card = p.Nic ?? firstPhysical;
        if (card == null) return L("không có", "none");
        if (p.RouteNic == null)
            return L(card + " · chưa xác minh được tuyến mặc định", card + " · default route not verified");
        // NIC names are compared case-insensitively, so the same adapter is not reported as
        // routing through itself.
        if (string.Equals(p.RouteNic, card, StringComparison.OrdinalIgnoreCase))
            return card;
        return p.RouteVirtual
            ? L(card + " · tuyến thực tế đi qua " + p.RouteNic + " (VPN/card ảo)", card + " · traffic actually routes via " + p.RouteNic + " (VPN/virtual adapter)")
            : L(card + " · tuyến thực tế đi qua " + p.RouteNic, card + " · traffic actually routes via " + p.RouteNic);
    }

    /// <summary>
    /// Kết quả bước Gateway khi KHÔNG ping cổng (V6Only, NoGateway, Unverified) — nói thật
    /// là CHƯA kiểm tra được, không kết luận sai. Các loại khác trả về null.
    /// </summary>
    public static Result? GatewayNoPing(GatewayPick p)
    {
        // V6Only gives Ok = null, not false, so it cannot trigger the "cannot reach the router"
        // conclusion.
        if (p.Kind == GatewayKind.V6Only)
            return new Result
            {
                Step = Step.Gateway,
                Ok = null,
                Detail = L("chỉ có cổng mặc định IPv6 (không có IPv4) — các bước IPv4 có thể lỗi dù mạng vẫn dùng được",
                           "only an IPv6 default gateway (no IPv4) — IPv4 steps may fail even though the network works"),
            };
        // NoGateway is a real failure and is the only gateway case marked false without a ping.
        if (p.Kind == GatewayKind.NoGateway)
            return new Result { Step = Step.Gateway, Ok = false, Detail = L("card không có cổng mặc định (chưa nhận IP từ router?)", "the adapter has no default gateway (no IP from the router?)") };
        // Route and VpnUnderlay return null, and the caller then pings the pinned gateway.
        if (p.Kind != GatewayKind.Unverified)
            return null;
        return new Result
        {
            Step = Step.Gateway,
            Ok = null,
            Detail = p.RouteNic == null
                ? L("chưa xác minh: không xác định được card giữ tuyến mặc định — bỏ qua ping cổng",
                    "not verified: could not determine which adapter holds the default route — gateway ping skipped")
                : L("chưa xác minh: không xác định được cổng của card " + p.RouteNic + " — bỏ qua ping cổng",
                    "not verified: could not determine the gateway of adapter " + p.RouteNic + " — gateway ping skipped"),
        };
    }

    /// <summary>
    /// Chú giải gắn vào detail của ping gateway: ghi rõ card, và với underlay VPN ghi rõ
    /// tuyến mặc định đi qua card nào.
    /// </summary>
    public static string GatewayPingDetail(GatewayPick p, string pingDetail)
        => p.Kind == GatewayKind.VpnUnderlay
            ? L($"{pingDetail} · card {p.Nic} (tuyến mặc định đi qua {p.RouteNic})", $"{pingDetail} · adapter {p.Nic} (default route goes via {p.RouteNic})")
            : L($"{pingDetail} · card {p.Nic}", $"{pingDetail} · adapter {p.Nic}");

    // ---------------- Trace route ----------------

    /// <summary>Trần cứng 30 chặng.</summary>
    public const int TraceMaxHops = 30;

    /// <summary>Ngừng sau 6 chặng liên tiếp im lặng (không HOP, REACHED hay FAIL).</summary>
    public const int TraceMaxSilent = 6;

    /// <summary>Kiểu kết quả từng chặng do runner trả về.</summary>
    public enum TraceProbeKind { Hop, Reached, Silent, Failed }

    public readonly record struct TraceProbe(TraceProbeKind Kind, string? Address, long Ms, string Detail = "");

    /// <summary>Một chặng đã có kết quả, hiển thị được ngay.</summary>
    public sealed record TraceHop(int Ttl, string? Address, long Ms);

    /// <summary>Lý do dừng — để báo cáo trung thực trường hợp không tới đích.</summary>
    public enum TraceEnd { Reached, NoReply, MaxHops, Failed }

    /// <summary>
    /// Trạng thái tích lũy 1 lần trace. LUÔN tạo bản sao qua Snapshot() trước khi đẩy ra
    /// ngoài: nếu đẩy tham chiếu thẳng, vòng lặp tiếp tục Add chặng sau vào cùng danh sách.
    /// </summary>
    public sealed class TraceResult
    {
        public string Target { get; init; } = "";
        public List<TraceHop> Hops { get; init; } = new();
        public TraceEnd? End { get; set; }
        public string Detail { get; set; } = "";

        /// <summary>
        /// Hops is copied into a new list, so later Adds in the loop do not change a snapshot
        /// already handed out.
        /// </summary>
        public TraceResult Snapshot()
            => new() { Target = Target, Hops = Hops.ToList(), End = End, Detail = Detail };
    }

    /// <summary>
    /// Vòng lặp trace: đi lên từng TTL, dừng khi tới đích (REACHED), gặp 6 chặng liên tiếp
    /// im lặng, hết trần 30 chặng, hoặc host lỗi (FAIL). Mỗi chặng HOP/SILENT/REACHED được
    /// đẩy qua onStep ngay (TEST-TRACE-05). Runner lo cơ chế Win32; đây chỉ là logic thuần.
    /// </summary>
    public static async Task<TraceResult> RunTraceAsync(
        string target,
        Func<int, CancellationToken, Task<TraceProbe>> probe,
        Action<TraceResult>? onStep,
        CancellationToken ct)
    {
        var result = new TraceResult { Target = target };
        var silent = 0;
        for (var ttl = 1; ttl <= TraceMaxHops; ttl++)
        {
            // Cancelling throws instead of returning a partial result; callers only keep what
            // onStep already received.
            ct.ThrowIfCancellationRequested();
            var p = await probe(ttl, ct).ConfigureAwait(false);
            // A silent hop always stores a null address, even if the probe filled one in;
            // FormatTrace prints those hops as "*".
            result.Hops.Add(new TraceHop(ttl, p.Kind == TraceProbeKind.Silent ? null : p.Address, p.Ms));
            // Any non-silent probe resets the count, so NoReply needs six silent hops in a row,
            // not six in total.
            silent = p.Kind == TraceProbeKind.Silent ? silent + 1 : 0;

            // Reached and Failed are checked before the silence and hop limits, so a reply on TTL
            // 30, or on the sixth silent-looking TTL, still counts as the real end.
            if (p.Kind == TraceProbeKind.Reached)
                result.End = TraceEnd.Reached;
            else if (p.Kind == TraceProbeKind.Failed)
            {
                result.End = TraceEnd.Failed;
                // A default TraceProbe has a null Detail, so this keeps TraceResult.Detail
                // non-null.
                result.Detail = p.Detail ?? "";
            }
            else if (silent >= TraceMaxSilent)
                result.End = TraceEnd.NoReply;
            else if (ttl == TraceMaxHops)
                result.End = TraceEnd.MaxHops;

            // The snapshot is sent before the break, so onStep always sees the final End and
            // Detail, not only the hops in between.
            onStep?.Invoke(result.Snapshot());
            if (result.End != null) break;
        }
        return result;
    }

    /// <summary>Báo cáo dán hỗ trợ cho trace, giữ đủ chặng.</summary>
    public static string FormatTrace(TraceResult r)
    {
        var sb = new StringBuilder();
        sb.AppendLine(L("=== DÒ ĐƯỜNG MẠNG tới " + r.Target + " (chỉ đọc) ===",
                        "=== TRACE ROUTE to " + r.Target + " (read-only) ==="));
        // {h.Ttl,2} right-aligns hop numbers 1–30 in a two-character column.
        foreach (var h in r.Hops)
            sb.AppendLine(h.Address == null ? $"{h.Ttl,2}  *" : $"{h.Ttl,2}  {h.Ms} ms  {h.Address}");
        var n = r.Hops.Count;
        // For NoReply the last six hops are silent, so this is the first of them: if silence
        // starts at TTL 4, the loop stops at TTL 9, and 9 - 6 + 1 = 4. This is only printed under
        // NoReply because the sum holds only there.
        var first = n - TraceMaxSilent + 1;
        switch (r.End)
        {
            case TraceEnd.Reached:
                sb.AppendLine(L($"→ Đã tới đích sau {n} chặng.", $"→ Reached the target in {n} hops."));
                break;
            case TraceEnd.NoReply:
                sb.AppendLine(L($"→ Không có phản hồi từ chặng {first} trở đi. Nhiều router chặn ICMP nên đây chưa chắc là điểm hỏng.",
                                $"→ No reply from hop {first} onward. Many routers block ICMP, so this is not necessarily the fault."));
                break;
            case TraceEnd.MaxHops:
                sb.AppendLine(L($"→ Chưa tới đích sau {n} chặng.", $"→ Target not reached after {n} hops."));
                break;
            case TraceEnd.Failed:
                sb.AppendLine(L($"→ Dừng ở chặng {n}: {r.Detail}", $"→ Stopped at hop {n}: {r.Detail}"));
                break;
        }
        return sb.ToString().TrimEnd();
    }
}
