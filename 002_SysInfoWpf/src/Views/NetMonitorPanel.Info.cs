/*
 * Builds the WPF visual tree that describes one monitored connection row, either as a short
 * tooltip or as the full details section. BuildInfo always creates the header row and, when the
 * threat check has reasons, a coloured warning box. In tooltip mode it then passes the partly
 * filled StackPanel to TipSummary, which adds a country line, a summary group and a usage hint. In
 * full mode it goes on to add grouped sections: destination, traffic totals summed over rows of
 * the same program, IP ownership, program file facts, timing, 30-day history from _book, the note,
 * and action buttons. TrafficText formats byte and packet totals, and FlagFor loads flag images
 * and caches them in _flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Trình giám sát kết nối mạng — phần thông tin của một kết nối: chương trình, trạng thái,
/// IP kèm loại · nước + rDNS + trang web · cổng kèm dịch vụ, chiều vào-ra · tên tệp, hãng,
/// đường dẫn, chữ ký số · lưu lượng, tốc độ, ghi chú cục bộ.
/// </summary>
public sealed partial class NetMonitorPanel : UserControl
{
    // ---------------------------------------------------------------- info panel

    /// <summary>full=false → tooltip ngắn ngay dưới dòng; full=true → phần thông tin chi tiết ở dưới bảng.</summary>
    private FrameworkElement BuildInfo(RowVm vm, bool full)
    {
        // Every section is appended to root from top to bottom; TipSummary later inserts into it
        // by index, so the order of these additions matters.
        var root = new StackPanel();
        var desc = NetMonitorLogic.ParseDesc(vm.Desc);
        // ff may be null, so every value read from it uses ?. and can come out null.
        var ff = FactsOf(vm.R.ExePath);
        // fs is the base font size, and the other sizes are offsets from it; for example, in full
        // mode the subtitle is 13.5 and the threat heading is 14.5.
        double fs = full ? 14 : 13;

        // ----- hàng "Program — Status": icon · tên bold · publisher · trạng thái · chiều
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, full ? 12 : 8) };
        FrameworkElement badge;
        // A generic glyph stands in when no icon was loaded for the program.
        if (vm.Icon != null)
        {
            badge = new Image { Source = vm.Icon, Width = full ? 44 : 34, Height = full ? 44 : 34 };
        }
        else
        {
            badge = Glyph("\uECAA", full ? 34 : 26, "TextMutedBrush");
        }

        // Margin and alignment are set after the branch so the image and the glyph get the same
        // spacing.
        badge.Margin = new Thickness(0, 0, 12, 0);
        badge.VerticalAlignment = VerticalAlignment.Top;
        head.Children.Add(badge);
        var nameCol = new StackPanel();

        nameCol.Children.Add(Txt(vm.Program, full ? 21 : 17, "TextBrush", FontWeights.SemiBold));
        var sub = string.Join(" · ", new[] { ff?.Desc, vm.Publisher.Length > 0 ? vm.Publisher : ff?.Company }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase));
        if (sub.Length > 0) nameCol.Children.Add(Txt(sub, fs - 0.5, "TextMutedBrush"));
        var dirRow = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
        dirRow.Children.Add(Pill(vm.StatusText, vm.PillBg, vm.PillFg));
        dirRow.Children.Add(PillKey(vm.R.Inbound ? L("↓ Vào máy", "↓ Inbound") : L("↑ Đi ra", "↑ Outbound"), "NaBgBrush", "TextBrush"));
        // The extra Open pill is added only when the status pill does not already carry that exact
        // text, which avoids two identical pills.
        if (vm.R.Open && vm.StatusText != L("● Đang kết nối", "● Open"))
            dirRow.Children.Add(PillKey(L("● Đang kết nối", "● Open"), "OkBgBrush", "OkBrush"));
        if (vm.Trusted) dirRow.Children.Add(PillKey(L("✔ Tin cậy", "✔ Trusted"), "OkBgBrush", "OkBrush"));
        if (vm.Unsigned) dirRow.Children.Add(PillKey(L("⚠ Chưa ký số", "⚠ Unsigned"), "WarnBgBrush", "WarnBrush"));
        nameCol.Children.Add(dirRow);
        head.Children.Add(nameCol);
        root.Children.Add(head);

        // ----- cảnh báo giải thích vì sao bị đánh dấu
        if (vm.Threat.Reasons.Count > 0)
        {
            // The brush key follows the threat level: Danger gives ErrBrush, Warn gives WarnBrush,
            // and anything lower gives LinkBrush. The same key colours the icon and the heading,
            // and the border at Warn or above.
            var warn = vm.Threat.Level == ThreatLevel.Danger ? "ErrBrush"
                     : vm.Threat.Level == ThreatLevel.Warn ? "WarnBrush" : "LinkBrush";
            var box = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 10), BorderThickness = new Thickness(1),
            };
            box.SetResourceReference(Border.BackgroundProperty,
                vm.Threat.Level == ThreatLevel.Danger ? "ErrBgBrush"
                    : vm.Threat.Level == ThreatLevel.Warn ? "WarnBgBrush" : "NaBgBrush");
            // The >= comparison relies on the enum order of ThreatLevel; below Warn the border
            // uses the neutral LineBrush.
            box.SetResourceReference(Border.BorderBrushProperty, vm.Threat.Level >= ThreatLevel.Warn ? warn : "LineBrush");
            var inner = new DockPanel();
            var ico = Glyph(vm.Threat.Level >= ThreatLevel.Warn ? "\uE7BA" : "\uEA18",
                full ? 22 : 18, warn);
            ico.VerticalAlignment = VerticalAlignment.Top;
            ico.Margin = new Thickness(0, 2, 12, 0);
            inner.Children.Add(ico);
            var lines = new StackPanel();
            var head2 = vm.Threat.Level == ThreatLevel.Danger ? L("Nguy hiểm", "Danger")
                     : vm.Threat.Level == ThreatLevel.Warn ? L("Cần chú ý", "Needs attention") : L("Thông tin", "Info");
            lines.Children.Add(Txt(L($"Đánh giá an ninh: {head2}", $"Security check: {head2}"), fs + 0.5, warn, FontWeights.SemiBold));
            foreach (var r in vm.Threat.Reasons)
            {
                // In the tooltip each reason is semi-bold, while the full view passes a null
                // weight.
                var reason = Txt($"• {r}", fs, "TextBrush", full ? null : FontWeights.SemiBold);
                reason.Margin = new Thickness(0, 3, 0, 0);
                lines.Children.Add(reason);
            }
            inner.Children.Add(lines);
            box.Child = inner;
            root.Children.Add(box);
        }

        // The tooltip path ends here with only the header and threat box in root. Every section
        // below is built only for the full view.
        if (!full) return TipSummary(root, vm, desc, fs);

        // ----- IP: IPv4/IPv6 + phạm vi + trạng thái (vào / đi) + tên miền + cổng + số kết nối + tốc độ
        var ipv6 = vm.Ip.Contains(':');
        // ipv6 is decided only by whether the address text contains ':'; scope is LAN or Internet
        // according to IsLanIp.
        var ipScope = NetMonitorLogic.IsLanIp(vm.Ip) ? L("mạng nội bộ (LAN)", "local network (LAN)") : L("Internet", "Internet");
        // For inbound connections the text names vm.R.Port, the port on this machine that the
        // other device reached.
        var dirTxt = vm.R.Inbound
            ? L($"Vào máy — máy khác kết nối tới cổng {vm.R.Port} của máy này", $"Inbound — another device connects to port {vm.R.Port} on this PC")
            : L("Đi ra — máy này kết nối tới máy chủ", "Outbound — this PC connects to the server");
        // The port row appends the service name only when PortService is non-empty, giving "<port>
        // · <service>".
        Group(root, full, "\uE774", "LinkBrush", L("Đích kết nối", "Destination"), fs,
            ("IP", vm.Ip), (L("Loại địa chỉ", "Address type"), $"{(ipv6 ? "IPv6" : "IPv4")} · {ipScope}"),
            (L("Chiều", "Direction"), dirTxt), (L("Tên miền", "Domain"), vm.Domain),
            (L("Cổng", "Port"), vm.PortService.Length > 0 ? $"{vm.PortText} · {vm.PortService}" : vm.PortText),
            (L("Số kết nối", "Connections"), vm.CountText), (L("Tốc độ", "Speed"), vm.SpeedText));

        // ----- lưu lượng đo được từ lúc bật giám sát: của kết nối này và của cả chương trình,
        // kèm tốc độ hiện tại (↓ = tải về, ↑ = gửi đi).
        var prog = _rows.Where(r => SameProgram(r.R, vm.R)).ToList();
        // conn holds the totals for this connection's key. prog includes this row itself, because
        // SameProgram matches it, so the program total always contains conn.
        var conn = TotalOf(vm.R.Key);
        // agg adds up the four counters of every row of the program; for example, rows with
        // BytesIn 1000 and 500 give 1500.
        var agg = new NetRateTracker.Totals();
        foreach (var r in prog)
        {
            var t = TotalOf(r.R.Key);
            agg.BytesIn += t.BytesIn; agg.BytesOut += t.BytesOut; agg.SegsIn += t.SegsIn; agg.SegsOut += t.SegsOut;
        }
        // ProgRate gives current per-direction rates looked up by program name, separate from the
        // cumulative totals below.
        var (drIn, drOut) = ProgRate(vm.Program);
        // The heading shows _monStart as HH:mm, marking when counting began for these totals.
        Group(root, full, "\uEC4A", "LinkBrush", L($"Lưu lượng (từ lúc bật giám sát {_monStart:HH:mm})",
            $"Traffic (since monitoring started {_monStart:HH:mm})"), fs,
            (L("Tốc độ chương trình", "Program speed"), L($"↓ tải về {Rate(drIn)}   ↑ gửi đi {Rate(drOut)}",
                $"↓ download {Rate(drIn)}   ↑ upload {Rate(drOut)}")),
            (L("Tổng cả chương trình", "Program total"), TrafficText(agg)),
            (L("Tổng kết nối này", "This connection"), TrafficText(conn)));

        // The organization row falls back to the raw vm.Desc only when ParseDesc found neither an
        // organization nor a location, so unparsed descriptions still appear. The country row adds
        // GeoSource on a new line.
        Group(root, full, "\uE716", "AccentBrush", L("Ai sở hữu IP này", "Who owns this IP"), fs,
            (L("Tổ chức", "Organization"), desc.Org.Length > 0 ? desc.Org : (desc.Location.Length == 0 ? vm.Desc : "")),
            (L("Vị trí", "Location"), desc.Location),
            (L("Quốc gia", "Country"), vm.Geo.Length > 0 ? vm.Geo + (full ? "\n" + GeoSource : "") : ""),
            ("rDNS", desc.Rdns),
            (L("Trang web", "Website"), desc.Web.Length > 0 ? desc.Web +
                (full ? L("\n(tiêu đề trang chủ khi mở thẳng IP này bằng trình duyệt)", "\n(home page title when this IP is opened directly in a browser)") : "") : ""),
            (L("Nội dung", "Content"), desc.Content));

        // The IP block is checked first, so when both the IP and the program are blocked, only the
        // IP block is reported.
        var blkTxt = vm.IpBlocked ? L("IP này đang bị chặn", "This IP is blocked")
                   : AppBlocked(vm) ? L("Chương trình này đang bị chặn ra mạng", "This program is blocked from the network")
                   : L("Không chặn", "Not blocked");
        // With no exe path, the file name is empty and the path row shows the system-process
        // message instead.
        Group(root, full, "\uECAA", "OkBrush", L("Chương trình", "Program"), fs,
            (L("Tên tệp", "File name"), string.IsNullOrEmpty(vm.R.ExePath) ? "" : Path.GetFileName(vm.R.ExePath)),
            (L("Mô tả", "Description"), ff?.Desc), (L("Sản phẩm", "Product"), ff?.Product),
            (L("Hãng", "Company"), ff?.Company), (L("Phiên bản", "Version"), ff?.Version),
            (L("Kích thước", "Size"), ff?.Size), (L("Ngày sửa tệp", "File modified"), ff?.Modified),
            (L("Đường dẫn", "Path"), string.IsNullOrEmpty(vm.R.ExePath) ? L("(không đọc được — tiến trình hệ thống)", "(unreadable — system process)") : vm.R.ExePath),
            (L("Chữ ký số", "Signature"), vm.SigText), (L("Chặn", "Blocking"), blkTxt));

        // Duration is Last minus First; both timestamps include seconds.
        Group(root, full, "\uE823", "WarnBrush", L("Thời gian", "Timing"), fs,
            (L("Bắt đầu", "First seen"), vm.R.First.ToString("yyyy-MM-dd HH:mm:ss")),
            (L("Lần cuối", "Last seen"), vm.R.Last.ToString("yyyy-MM-dd HH:mm:ss")),
            (L("Kéo dài", "Duration"), NetMonitorLogic.FormatDuration(vm.R.Last - vm.R.First, En)));

        // ----- lịch sử cục bộ 30 ngày: lần đầu thấy, số IP/cổng đã tiếp xúc, nước hay tới, tên
        // miền hay tới, IP này còn xuất hiện trong những tiến trình nào
        var all30 = _book.Records.Where(r => r.Key.StartsWith("p|" + vm.Program + "|")).ToList();
        // all30 above takes history records whose key starts with "p|<program>|". otherPrograms
        // lists the distinct programs that met this IP, leaving out any name that contains this
        // program's name, ignoring case.
        var otherPrograms = _book.Records.Where(r => r.Ip == vm.Ip)
            .Select(r => r.Program).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(s => !s.Contains(vm.Program, StringComparison.OrdinalIgnoreCase)).ToList();
        // Domains are counted case-insensitively and the most frequent come first, up to six.
        var topDomains = all30.Where(r => !string.IsNullOrEmpty(r.Domain))
            .GroupBy(r => r.Domain, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count())
            .Take(full ? 6 : 3).Select(g => g.Key).ToList();
        // Each record's IP is looked up through NetGeoService.Current. When that service is null
        // every lookup is empty, so the list stays empty; entries read "<country> (<count>)".
        var topCountries = all30.Select(r => NetGeoService.Current?.Lookup(r.Ip) ?? "")
            .Where(c => c.Length > 0).GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).Take(6).Select(g => $"{g.Key} ({g.Count()})").ToList();
        // The first-seen row is empty for zero records, which avoids calling Min on an empty
        // sequence; Min throws in that case.
        Group(root, full, "\uE81C", "TextMutedBrush", L("Lịch sử 30 ngày của chương trình", "Program history (30 days)"), fs,
            (L("Lần đầu thấy", "First seen"), all30.Count == 0 ? "" : all30.Min(r => r.First).ToString("yyyy-MM-dd HH:mm")),
            (L("Số đích đã tới", "Destinations"), L($"{all30.Count} (IP + cổng) · {all30.Select(r => r.Ip).Distinct().Count()} IP khác nhau",
                $"{all30.Count} (IP + port) · {all30.Select(r => r.Ip).Distinct().Count()} distinct IPs")),
            (L("Nước hay tới", "Top countries"), string.Join(", ", topCountries)),
            (L("Tên miền hay tới", "Top domains"), string.Join(full ? "\n" : ", ", topDomains)),
            (L("IP này còn được", "Also used by"), string.Join(", ", otherPrograms)));

        // ----- ghi chú cục bộ của người dùng
        if (vm.NoteText.Length > 0)
            Group(root, full, "\uE70B", "OkBrush", L("Ghi chú của tôi", "My note"), fs,
                (L("Ghi chú", "Note"), vm.NoteText));

        // ----- thao tác
        var bar = new WrapPanel();
        // This local function captures bar and fs, and each call appends one button whose Click
        // runs act.
        void Btn(string glyph, string text, string brush, Action act)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            var g = Glyph(glyph, fs, brush);
            g.Margin = new Thickness(0, 0, 6, 0);
            content.Children.Add(g);
            content.Children.Add(Txt(text, fs, "TextBrush"));
            var btn = new Button { Content = content, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 6, 12, 6) };
            btn.Click += (_, _) => act();
            bar.Children.Add(btn);
        }

        // All the web buttons build their URLs from vm.Ip; the first opens the IP directly over
        // http.
        Btn("\uE774", L("Mở web", "Open site"), "LinkBrush", () => OpenUrl($"http://{vm.Ip}"));
        Btn("\uE946", "ipinfo.io", "LinkBrush", () => OpenUrl($"https://ipinfo.io/{vm.Ip}"));
        Btn("\uEA18", "VirusTotal", "AccentBrush", () => OpenUrl($"https://www.virustotal.com/gui/ip-address/{vm.Ip}"));
        Btn("\uE8C8", L("Copy IP", "Copy IP"), "TextMutedBrush", () => CopyText(vm.Ip));
        Btn("\uE838", L("Mở thư mục", "Open folder"), "WarnBrush", () => OnOpenFolder(vm));
        Btn("\uE70F", L("Sửa ghi chú", "Edit note"), "OkBrush", () => EditNote(vm));
        // The IP button toggles: an already blocked IP offers unblock via QuickToggleBlock,
        // otherwise BlockIp.
        if (vm.IpBlocked) Btn("\uE73E", L("Bỏ chặn IP", "Unblock IP"), "OkBrush", () => QuickToggleBlock(vm));
        else Btn("\uE733", L("Chặn IP", "Block IP"), "ErrBrush", () => BlockIp(vm));
        // A range-block button appears only when DefaultRange returns a range for this IP.
        var def = NetNotes.DefaultRange(vm.Ip);
        if (def != null) Btn("\uE733", L($"Chặn dải {def}", $"Block {def}"), "ErrBrush", () => BlockRange(vm, def));
        // appBlocked is read once so the glyph, label, brush and action all agree.
        var appBlocked = AppBlocked(vm);
        Btn(appBlocked ? "\uE73E" : "\uE733", appBlocked ? L("Bỏ chặn chương trình", "Unblock program")
            : L("Chặn chương trình", "Block program"), appBlocked ? "OkBrush" : "ErrBrush", () => ToggleApp(vm));
        // Closing is offered only while the record is marked open.
        if (vm.R.Open) Btn("\uE8BB", L("Ngắt kết nối", "Close connection"), "ErrBrush", () => OnCloseConn(vm));
        Btn("\uE7E8", L("Kết thúc tiến trình", "End process"), "ErrBrush", () => OnKill(vm));
        root.Children.Add(Card("\uE721", "AccentBrush", L("Thao tác", "Actions"), fs, bar));
        return root;
    }

    /// <summary>Tooltip: giải nghĩa bằng ngôn ngữ người (số kết nối, phạm vi IP, chiều, nơi trỏ về).</summary>
    private FrameworkElement TipSummary(StackPanel root, RowVm vm, NetMonitorLogic.DescParts d, double fs)
    {
        // ----- "Trỏ về / Đến từ <nước>" nổi bật + lá cờ — cho biết kết nối này
        // đang đẩy dữ liệu tới đâu (hoặc nhận từ đâu), không cần mở trình duyệt.
        var cc = vm.CountryLine;
        // The country line is built only when CountryLine is non-empty.
        if (cc.Length > 0)
        {
            var ccLine = cc;
            // This uses the same level-to-brush mapping as the threat box in BuildInfo.
            var ccWarn = vm.Threat.Level == ThreatLevel.Danger ? "ErrBrush"
                      : vm.Threat.Level == ThreatLevel.Warn ? "WarnBrush" : "LinkBrush";
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            FrameworkElement flagEl;
            // FlagFor returns null for missing, malformed or unloadable codes, and a globe-style
            // glyph is shown instead.
            var flag = FlagFor(vm.Cc);
            if (flag != null)
            {
                flagEl = new Image { Source = flag, Width = 24, Height = 17, Stretch = Stretch.Uniform };
            }
            else
            {
                var textBlock = Glyph("\uE774", fs + 4, ccWarn);
                flagEl = textBlock;
            }

            flagEl.Margin = new Thickness(0, 0, 8, 0);
            flagEl.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(flagEl);
            // The wording follows the direction: inbound shows where the traffic comes from,
            // outbound shows where it goes.
            head.Children.Add(Txt(vm.R.Inbound ? L($"Đến từ: {ccLine}", $"From: {ccLine}") : L($"Trỏ về: {ccLine}", $"Goes to: {ccLine}"),
                fs + 2, ccWarn, FontWeights.Bold));
            // Index 1 places the country line right after the header at index 0 and above the
            // threat box that BuildInfo may already have added.
            root.Children.Insert(1, head);
        }

        // The whole-program row stays empty when both rates are zero.
        var (progIn, progOut) = ProgRate(vm.Program);
        // Passing false keeps the group in its compact form; the time row shows clock times only,
        // with the duration in brackets.
        Group(root, false, "\uE946", "LinkBrush", L("Tóm tắt", "Summary"), fs,
            ("IP", vm.Domain.Length > 0 ? $"{vm.Ip}  ({vm.Domain})" : vm.Ip),
            (L("Cổng", "Port"), vm.PortService.Length > 0 ? $"{vm.PortText} · {vm.PortService}" : vm.PortText),
            (L("Tổ chức", "Organization"), d.Org.Length > 0 ? d.Org : (d.Location.Length == 0 ? vm.Desc : "")),
            (L("Trang web", "Website"), d.Web),
            (L("Chữ ký số", "Signature"), vm.SigText),
            (L("Thời gian", "Time"), $"{vm.R.First:HH:mm:ss} → {vm.R.Last:HH:mm:ss}  ({NetMonitorLogic.FormatDuration(vm.R.Last - vm.R.First, En)})"),
            (L("Tốc độ", "Speed"), vm.SpeedText),
            (L("Cả chương trình", "Whole program"), progIn + progOut > 0 ? $"↓ {Rate(progIn)}   ↑ {Rate(progOut)}" : ""),
            (L("Ghi chú", "Note"), vm.NoteText));
        // The hint uses a fixed size of 12 rather than fs.
        var tip = Txt(L("Bấm đúp để xem đầy đủ · chuột phải để chặn / ghi chú", "Double-click for full details · right-click to block / add a note"),
            12, "TextMutedBrush");
        tip.Margin = new Thickness(0, 6, 0, 0);
        root.Children.Add(tip);
        return root;
    }

    /// <summary>"↓ tải về 12,3 KB (5 gói)   ↑ gửi đi 4,1 KB (2 gói)" — số byte và số gói
    /// đã nhận / gửi của kết nối.</summary>
    private static string TrafficText(NetRateTracker.Totals t)
    {
        // When no bytes moved in either direction, an explanation replaces the zero figures;
        // packet counts are not consulted for this check.
        if (t.BytesIn + t.BytesOut <= 0)
            return L("chưa đo được (kết nối chưa truyền dữ liệu từ lúc bật giám sát)", "not measured yet (no data since monitoring started)");
        // N0 prints packet counts with thousands separators and no decimals, in the current
        // culture.
        return L($"↓ tải về {Bytes(t.BytesIn)} ({t.SegsIn:N0} gói)   ↑ gửi đi {Bytes(t.BytesOut)} ({t.SegsOut:N0} gói)",
            $"↓ download {Bytes(t.BytesIn)} ({t.SegsIn:N0} packets)   ↑ upload {Bytes(t.BytesOut)} ({t.SegsOut:N0} packets)");
    }

    /// <summary>Cờ quốc gia (PNG dưới Assets/Flags), lưu đệm theo mã nước.</summary>
    private static ImageSource? FlagFor(string? cc)
    {
        // Only two-letter codes are tried, and other inputs return null without touching the
        // cache.
        if (string.IsNullOrEmpty(cc) || cc.Length != 2) return null;
        // A cache hit returns the earlier result, including a stored null, so each code is loaded
        // at most once.
        if (_flags.TryGetValue(cc, out var cached)) return cached;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // The lower-cased code forms the file name; for example, "VN" becomes vn.png.
            bmp.UriSource = new Uri("pack://application:,,,/EVVOVO;component/Assets/Flags/" + cc.ToLowerInvariant() + ".png");
            // OnLoad decodes at EndInit, so a missing resource throws inside this try, and Freeze
            // makes the bitmap read-only and usable from other threads.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return _flags[cc] = bmp;
        }
        catch { return _flags[cc] = null!; /* không có cờ thì thôi — là phụ */ }
    }
}
