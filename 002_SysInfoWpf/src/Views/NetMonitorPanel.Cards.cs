using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Bảng kết nối mạng (giao diện đồ hoạ) — một dòng mỗi phiên: Chương trình · Thời gian · IP · Cổng · Tên miền.</summary>
public sealed partial class NetMonitorPanel : UserControl
{
    // ── Hàm dựng phần tử UI: gõ ngắn, không phải đi qua file XAML (vẽ trong code) ──

    /// <summary>Khối màu bo tròn chứa chữ (nhãn hiệu chương trình ký số, cảnh báo…).</summary>
    Border Pill(string text, Brush bg, Brush fg) => new()
    {
        Background = bg, CornerRadius = new CornerRadius(11),
        Padding = new Thickness(10, 2, 10, 3), Margin = new Thickness(0, 0, 6, 4),
        Child = new TextBlock { Text = text, Foreground = fg, FontSize = 12.5, FontWeight = FontWeights.SemiBold }
    };

    /// <summary>Khối màu theo chủ đề (khoá tài nguyên) — tự đổi khi đổi giao diện.</summary>
    static Border PillKey(string text, string bgKey, string fgKey)
    {
        var b = new Border { CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 2, 10, 3), Margin = new Thickness(0, 0, 6, 4) };
        // Resource references follow theme changes; Pill above uses fixed brushes that do not.
        b.SetResourceReference(Border.BackgroundProperty, bgKey);
        var t = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold };
        t.SetResourceReference(TextBlock.ForegroundProperty, fgKey);
        b.Child = t;
        return b;
    }

    /// <summary>Một nhóm thông tin. Bản đầy đủ: thẻ 2 cột (nhãn mờ, giá trị rõ). Bản rút gọn: 1 dòng "biểu tượng màu + nhãn đậm hơn" + các dòng giá trị.</summary>
    static void Group(Panel root, bool full, string glyph, string brush, string title, double fs,
        params IEnumerable<(string label, string value)> rows)
    {
        // Rows with blank values are dropped. If none remain, nothing is added, not even the group
        // title.
        var items = rows.Where(r => !string.IsNullOrWhiteSpace(r.value)).ToList();
        if (items.Count == 0) return;

        var grid = new Grid();
        // The label column is 150 px in the full card and 120 px in the compact layout; values
        // take the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(full ? 150 : 120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int r = 0;
        foreach (var (label, value) in items)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Txt(label, fs - 1, "TextMutedBrush");
            l.Margin = new Thickness(0, full ? 4 : 2, 10, full ? 4 : 2);     // hơi cao hơn giá trị ở bản đầy đủ
            FrameworkElement v;                                             // bản đầy đủ: bôi đen + sao chép được
            if (full)
            {
                var tb = new TextBox
                {
                    Style = null!,                                          // bỏ style mặc định (gạch đáy khi focus…)
                    Text = value, IsReadOnly = true,
                    BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    TextWrapping = TextWrapping.Wrap, FontSize = fs, Padding = new Thickness(-2, 0, 0, 0),
                    Margin = new Thickness(0, 3, 0, 3)
                };
                tb.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                v = tb;
            }
            else v = Txt(value, fs, "TextBrush") is { } raw ? ((Func<FrameworkElement>)(() => { raw.Margin = new Thickness(0, 2, 0, 2); return raw; })) () : null!;
            Grid.SetRow(l, r); Grid.SetRow(v, r); Grid.SetColumn(v, 1);
            grid.Children.Add(l); grid.Children.Add(v);
            r++;
        }
        // The full version wraps the grid in a card. The compact version adds a header row and the
        // grid straight to root.
        if (full) { root.Children.Add(Card(glyph, brush, title, fs, grid)); return; }

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 2) };
        var gl = Glyph(glyph, fs, brush);
        gl.Margin = new Thickness(0, 0, 7, 0);
        head.Children.Add(gl);
        head.Children.Add(Txt(title, fs, "TextBrush", FontWeights.SemiBold));
        root.Children.Add(head);
        root.Children.Add(grid);
    }

    /// <summary>Thẻ bo tròn cho bản đầy đủ.</summary>
    static Border Card(string glyph, string brush, string title, double fs, UIElement body)
    {
        var b = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 10) };
        b.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var sp = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        var gl = Glyph(glyph, fs + 3, brush);
        gl.Margin = new Thickness(0, 0, 9, 0);
        head.Children.Add(gl);
        head.Children.Add(Txt(title, fs + 1.5, "TextBrush", FontWeights.SemiBold));
        sp.Children.Add(head);
        sp.Children.Add(body);
        b.Child = sp;
        return b;
    }

    /// <summary>Nạp bảng IP-quốc gia nếu chưa có.
    /// Khi file nạp vào xong: cột GeoIP đổi luôn, giống đổi ngôn ngữ — khỏi đợi lần làm mới sau.</summary>
    async Task LoadGeoAsync()
    {
        bool had = NetGeoService.Current != null;
        await NetGeoService.EnsureAsync();
        // Only the first successful load forces a redraw; if the table was already present, rows
        // keep their current text.
        if (!had && NetGeoService.Current != null) RefreshAll();
    }

    /// <summary>Tên quốc gia hiển thị theo NGÔN NGỮ HIỆN TẠI (đổi ngôn ngữ → hiện theo ngôn ngữ ấy): EN lấy
    /// RegionInfo.EnglishName của Windows; VI dùng bảng ViCountries
    /// (Windows không có RegionInfo.VietnameseName). Quốc gia ngoài bảng → để mã (vd "US"), không bịa tên.</summary>
    static readonly Dictionary<string, string> _countryNames = new(StringComparer.OrdinalIgnoreCase);
    static string CountryName(string cc)
    {
        // The language is part of the key, so after a language switch the other language's cached
        // name is not reused. For example, "en:US" and "vi:US" are cached separately.
        string key = (En ? "en:" : "vi:") + cc;
        if (_countryNames.TryGetValue(key, out var cached)) return cached;
        string name = cc;
        try
        {
            // RegionInfo throws for names it does not recognise; the catch below keeps the raw
            // code.
            if (En) name = new RegionInfo(cc).EnglishName;
            else if (!ViCountries.TryGetValue(cc, out name!)) name = cc;
        }
        catch { name = cc; }   // ISO lạ/không hợp lệ (RegionInfo ném) → giữ mã
        // The fallback code is cached too, so an unknown or invalid code is not looked up again.
        _countryNames[key] = name;
        return name;
    }

    /// <summary>Mã quốc gia của IP kèm tên đầy đủ theo ngôn ngữ hiện tại (vd "US" → "US · Hoa Kỳ"); rỗng khi không tra được.</summary>
    internal string GeoText(string ip)
    {
        string? cc = NetGeoService.Current?.Lookup(ip);
        if (string.IsNullOrEmpty(cc)) return "";
        string full = CountryName(cc);
        // When no full name was found the name equals the code. Showing the code alone avoids text
        // like "US · US".
        return string.Equals(full, cc, StringComparison.OrdinalIgnoreCase) ? cc : $"{cc} · {full}";
    }

    static string GeoSource => L("Định vị IP: DB-IP (https://db-ip.com)", "IP geolocation by DB-IP (https://db-ip.com)");

    // ── Tốc độ + biểu đồ ──

    /// <summary>Đưa ảnh chụp kết nối vào bộ đo tốc độ: khoá theo phiên (pid + hai đầu) và khoá theo chương trình + đích.</summary>
    void UpdateRates(List<NetConnection> snap, DateTime now)
    {
        // The first key identifies one socket session. The second groups by lower-cased program
        // and remote IP, plus the local port for inbound or the remote port for outbound, so
        // reconnects to the same service share totals. A null program becomes "".
        _rates.Update(snap.Select(c => new NetRateTracker.Sample(
            c.Pid + "|" + c.LocalIp + "|" + c.LocalPort + "|" + c.RemoteIp + "|" + c.RemotePort,
            (c.Program ?? "").ToLowerInvariant() + "|" + c.RemoteIp + "|" + (c.Inbound ? c.LocalPort : c.RemotePort),
            c.BytesIn, c.BytesOut, c.SegsIn, c.SegsOut)), now);
    }

    internal (double inP, double outP) RateOf(string key) => _rates.Rate(key);
    internal long UsedOf(string key) => _rates.Used(key);
    internal NetRateTracker.Totals TotalOf(string key) => _rates.Total(key);

    /// <summary>
    /// Each step divides by 1024. For example, 1536 gives "1.5 KB", 5242880 gives "5.0 MB" and
    /// 1073741824 gives "1.00 GB". Values below 1024 print as whole bytes.
    /// </summary>
    internal static string Bytes(long b) => b >= 1024 * 1024 * 1024 ? $"{b / 1024.0 / 1024 / 1024:0.00} GB"
        : b >= 1024 * 1024 ? $"{b / 1024.0 / 1024:0.0} MB" : b >= 1024 ? $"{b / 1024.0:0.0} KB" : $"{b} B";

    /// <summary>Gắn biểu đồ sóng tốc độ vào dòng tiêu đề của thẻ: đường xanh dương = tải về, xanh lá = gửi đi.</summary>
    Border WithSpark(Border card)
    {
        // Clipping keeps points that fall outside the 24-pixel height inside the canvas.
        _spark = new Canvas { Height = 24, Margin = new Thickness(0, 4, 0, 0), ClipToBounds = true,
            ToolTip = L("60 giây gần nhất · xanh dương = tải về, xanh lá = gửi đi",
                        "Last 60 seconds · blue = download, green = upload") };
        // Download is drawn first and thicker; upload is added later, so it renders on top.
        _sparkDown = new Polyline { StrokeThickness = 1.5 };
        _sparkDown.SetResourceReference(Shape.StrokeProperty, "LinkBrush");
        _sparkUp = new Polyline { StrokeThickness = 1.2 };
        _sparkUp.SetResourceReference(Shape.StrokeProperty, "OkBrush");
        _spark.Children.Add(_sparkDown);
        _spark.Children.Add(_sparkUp);
        // Points depend on ActualWidth, which is 0 before layout, so each size change triggers a
        // redraw.
        _spark.SizeChanged += (_, _) => DrawSpark();     // kích thước đổi → vẽ lại
        // The chart is only inserted when the card's child is a DockPanel holding a StackPanel
        // header; otherwise the card is returned unchanged.
        if (card.Child is DockPanel dp && dp.Children.OfType<StackPanel>().FirstOrDefault() is { } head)
            head.Children.Add(_spark);                   // biểu đồ chen vào dòng tiêu đề
        return card;
    }

    /// <summary>Vẽ lại hai đường từ lịch sử tốc độ.</summary>
    void DrawSpark()
    {
        // _spark stays null until WithSpark has run.
        if (_spark == null) return;
        var (down, up) = NetGeoLogic.Spark(_speed.History, _spark.ActualWidth, _spark.Height);
        _sparkDown!.Points = new PointCollection(down.Select(p => new Point(p.Item1, p.Item2)));
        _sparkUp!.Points = new PointCollection(up.Select(p => new Point(p.Item1, p.Item2)));
    }

    /// <summary>
    /// Entries ending in "*" are star widths; plain numbers are fixed pixel widths.
    /// </summary>
    static readonly string[] ColWidths = { "5", "140", "1.25*", "1.5*", "1.7*", "1.35*", "70", "44", "124", "1.1*", "84", "30" };

    static readonly List<string> _dryLog = new();

    /// <summary>Khuôn nút dạng chip bo tròn (ToggleButton): viền nhấn khi rê chuột, nền nhấn + chữ đậm khi được chọn.</summary>
    static readonly Lazy<ControlTemplate> ChipTemplate = new(() => (ControlTemplate)XamlReader.Parse(@"
<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""ToggleButton"">
  <Border x:Name=""b"" CornerRadius=""16"" Padding=""{TemplateBinding Padding}"" BorderThickness=""1"" BorderBrush=""{DynamicResource LineBrush}"" Background=""{DynamicResource SurfaceBrush}"">
    <ContentPresenter VerticalAlignment=""Center"" HorizontalAlignment=""Center""/>
  </Border>
  <ControlTemplate.Triggers>
    <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""b"" Property=""BorderBrush"" Value=""{DynamicResource AccentBrush}""/></Trigger>
    <Trigger Property=""IsChecked"" Value=""True"">
      <Setter TargetName=""b"" Property=""Background"" Value=""{DynamicResource AccentSoftBrush}""/>
      <Setter TargetName=""b"" Property=""BorderBrush"" Value=""{DynamicResource AccentBrush}""/>
      <Setter Property=""FontWeight"" Value=""SemiBold""/>
    </Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>"));

    /// <summary>
    /// Static caches are shared by all panels. They are case-insensitive because Windows paths and
    /// country codes compare that way.
    /// </summary>
    static readonly Dictionary<string, ImageSource> _icons = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, FileFacts> _fileFacts = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, ImageSource> _flags = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Tên quốc gia tiếng Việt theo mã ISO.</summary>
    static readonly Dictionary<string, string> ViCountries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VN"] = "Việt Nam", ["US"] = "Hoa Kỳ", ["CN"] = "Trung Quốc", ["HK"] = "Hồng Kông", ["TW"] = "Đài Loan",
        ["MO"] = "Ma Cao", ["JP"] = "Nhật Bản", ["KR"] = "Hàn Quốc", ["KP"] = "Triều Tiên", ["SG"] = "Singapore",
        ["TH"] = "Thái Lan", ["MY"] = "Malaysia", ["ID"] = "Indonesia", ["PH"] = "Philippines", ["KH"] = "Campuchia",
        ["LA"] = "Lào", ["MM"] = "Myanmar", ["IN"] = "Ấn Độ", ["PK"] = "Pakistan", ["BD"] = "Bangladesh",
        ["AU"] = "Úc", ["NZ"] = "New Zealand", ["CA"] = "Canada", ["MX"] = "Mexico", ["BR"] = "Brazil",
        ["AR"] = "Argentina", ["CL"] = "Chile", ["CO"] = "Colombia", ["GB"] = "Anh", ["IE"] = "Ireland",
        ["FR"] = "Pháp", ["DE"] = "Đức", ["NL"] = "Hà Lan", ["BE"] = "Bỉ", ["LU"] = "Luxembourg",
        ["CH"] = "Thụy Sĩ", ["AT"] = "Áo", ["IT"] = "Ý", ["ES"] = "Tây Ban Nha", ["PT"] = "Bồ Đào Nha",
        ["SE"] = "Thụy Điển", ["NO"] = "Na Uy", ["DK"] = "Đan Mạch", ["FI"] = "Phần Lan", ["IS"] = "Iceland",
        ["PL"] = "Ba Lan", ["CZ"] = "Séc", ["SK"] = "Slovakia", ["HU"] = "Hungary", ["RO"] = "Romania",
        ["BG"] = "Bulgaria", ["GR"] = "Hy Lạp", ["UA"] = "Ukraina", ["BY"] = "Belarus", ["RU"] = "Nga",
        ["TR"] = "Thổ Nhĩ Kỳ", ["IL"] = "Israel", ["IR"] = "Iran", ["IQ"] = "Iraq", ["SA"] = "Ả Rập Xê Út",
        ["AE"] = "UAE", ["QA"] = "Qatar", ["EG"] = "Ai Cập", ["ZA"] = "Nam Phi", ["NG"] = "Nigeria",
        ["KE"] = "Kenya", ["MA"] = "Ma-rốc", ["LT"] = "Litva", ["LV"] = "Latvia", ["EE"] = "Estonia",
        ["MD"] = "Moldova", ["RS"] = "Serbia", ["HR"] = "Croatia", ["SI"] = "Slovenia", ["CY"] = "Síp",
        ["MT"] = "Malta", ["KZ"] = "Kazakhstan", ["SC"] = "Seychelles", ["PA"] = "Panama",
        ["VG"] = "Quần đảo Virgin thuộc Anh", ["EU"] = "Liên minh châu Âu"
    };

    /// <summary>Biểu tượng phông (glyph) cho mục menu.</summary>
    internal static object MenuGlyph(string glyph) => new TextBlock
    {
        Text = glyph, FontFamily = new FontFamily(IconFont), FontSize = 14, VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>Mục menu ngữ cảnh: chữ + biểu tượng (tuỳ chọn) + hành động khi bấm.</summary>
    internal static MenuItem MenuEntry(string text, string? glyph, Action? a, bool bold = false)
    {
        // A null glyph gives no icon; a null action leaves the item without a click handler.
        var c = new MenuItem { Header = text, Icon = glyph == null ? null : MenuGlyph(glyph) };
        if (bold) c.FontWeight = FontWeights.SemiBold;
        if (a != null) c.Click += (_, _) => a();
        return c;
    }

    /// <summary>VM một dòng bảng kết nối.</summary>
    public sealed partial class RowVm : INotifyPropertyChanged
    {
        public readonly NetRecord R;
        readonly NetMonitorPanel _p;
        bool _blocked, _appBlocked;
        NetNotes.Hit? _note;
        /// <summary>
        /// Falls back when there is no application or the key is missing or is not a Brush.
        /// </summary>
        static Brush? Res(string key, Brush fallback) => Application.Current?.TryFindResource(key) as Brush ?? fallback;
        string _status = "";
        string _geo = "";
        NetMonitorLogic.DescParts _d = new();
        /// <summary>Đánh giá nguy cơ dòng này (từ Refresh) — chi tiết ở NetThreatLogic. Mặc định = không cảnh báo.</summary>
        public ThreatResult Threat { get; private set; } = new();

        /// <summary>
        /// Refresh runs here so the row has status, country and threat text before its first
        /// binding.
        /// </summary>
        public RowVm(NetRecord r, NetMonitorPanel p) { R = r; _p = p; Icon = IconFor(r.ExePath); Refresh(); }

        /// <summary>Gán đường dẫn file EXE, nạp lại biểu tượng và đánh dấu bản ghi đã đổi.</summary>
        public void SetPath(string path) { R.ExePath = path; Icon = IconFor(path); R.Dirty = true; }

        /// <summary>Tính lại trạng thái chặn, ghi chú, quốc gia và đánh giá nguy cơ — rồi báo đổi mọi cột bằng MỘT sự kiện.</summary>
        public void Refresh()
        {
            _status = _p.BlockedStatus(R.Ip, out _blocked);
            // A program block is only checked when the IP is not blocked, so the IP block's status
            // text takes precedence.
            _appBlocked = !_blocked && _p.AppBlocked(this);
            if (_appBlocked) _status = L("Chặn chương trình", "Program blocked");
            _note = _p.NoteFor(R.Ip);
            _d = NetMonitorLogic.ParseDesc(R.Desc);
            _geo = _p.GeoText(R.Ip);     // mã + tên quốc gia theo ngôn ngữ hiện tại
            // Sig is looked up again on each access. A null result means the check is still
            // running, so SigKnown is false and WindowsFile is treated as false for this
            // assessment.
            var sig = Sig;                                // chữ ký lấy 1 LẦN
            Trusted = _p.IsTrusted(R.Program);
            Threat = NetThreatLogic.Assess(new ThreatInput
            {
                Program = R.Program, ExePath = R.ExePath,
                Ip = R.Ip, Port = R.Port, Domain = R.Domain,
                Org = _d.Org, Publisher = Publisher,
                Country = NetGeoService.Current?.Lookup(R.Ip) ?? "",
                Unsigned = Unsigned, WindowsFile = sig != null && sig.WindowsFile, SigKnown = sig != null,
                NewProgram = R.NewProgram, FanOut = _p.FanOut(R.Program),
                Inbound = R.Inbound, LocalPort = R.Inbound ? R.Port : 0,
                Scan = _p.ScanFor(R.Ip), BadIp = _p.IsBadIp(R.Ip)
            }, En);
            // Scanner hits and blocklisted IPs count as hard threats, so the user's trust mark
            // never hides them; only softer warnings are lowered below.
            bool hardThreat = _p.ScanFor(R.Ip) != null || _p.IsBadIp(R.Ip);   // dấu tay malware / IP blocklist — vượt tin cậy
            // Trust only lowers the level to Info. The reason is inserted at index 0 so it shows
            // before the assessment's own reasons.
            if (Trusted && !hardThreat && Threat.Level > ThreatLevel.Info)   // đánh dấu tin cậy → hạ cảnh báo
            {
                Threat.Level = ThreatLevel.Info;
                Threat.Reasons.Insert(0, L("Bạn đã đánh dấu TIN CẬY chương trình này — không cảnh báo (chuột phải › Bỏ tin cậy để hiện lại).",
                                           "You marked this program as TRUSTED — no warnings (right-click › Untrust to show them again)."));
            }
            // Threat text replaces the status only when neither block applies. Priority is Danger,
            // then Warn, then new program, then open or closed.
            if (!_blocked && !_appBlocked)
                _status = Threat.Level == ThreatLevel.Danger ? L("⛔ Nguy hiểm", "⛔ Danger")
                        : Threat.Level == ThreatLevel.Warn ? L("⚠ Cảnh báo", "⚠ Warning")
                        : R.NewProgram ? L("★ Chương trình lạ", "★ New program")
                        : R.Open ? L("● Đang kết nối", "● Open") : L("Đã đóng", "Closed");
            // Retries the icon when the path arrived after construction or the first load gave no
            // image.
            if (Icon == null && !string.IsNullOrEmpty(R.ExePath)) Icon = IconFor(R.ExePath);
            // A null property name tells WPF bindings that every property changed, so one event
            // refreshes all columns of the row.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
        public bool Blocked => _blocked || _appBlocked;   // chặn theo IP hoặc theo chương trình — bôi đỏ cả hàng
        public bool IpBlocked => _blocked;                // chỉ chặn theo IP
        public bool Trusted { get; private set; }         // chương trình đã đánh dấu tin cậy
        public System.Windows.Media.ImageSource? Icon { get; private set; }
        /// <summary>Thời điểm bắt đầu dạng số — để sắp xếp.</summary>
        public long FirstTicks => R.First.Ticks;
        /// <summary>Dòng 1 cột thời gian: giờ bắt đầu → giờ cuối.</summary>
        public string TimeLine1 => R.First.ToString("HH:mm:ss") + "  →  " + R.Last.ToString("HH:mm:ss");
        public string TimeLine2 => R.First.ToString("dd/MM") + " · " + NetMonitorLogic.FormatDuration(R.Last - R.First, En);
        public string Program => R.Program;
        /// <summary>Chữ ký số của file exe. NULL = chưa có kết quả (đang kiểm tra nền).</summary>
        SysInfoWpf.Services.NetMonitorService.SigInfo? Sig =>
            SysInfoWpf.Services.NetMonitorService.TryGetSignature(R.ExePath, out var s) ? s : null;
        /// <summary>
        /// False while the signature check is pending or the path is empty. Catalog-signed Windows
        /// files never count as unsigned.
        /// </summary>
        public bool Unsigned => !string.IsNullOrEmpty(R.ExePath) && Sig is { Signed: false, WindowsFile: false };
        /// <summary>
        /// Empty while the check is pending or the file has neither a publisher nor a catalog
        /// signature.
        /// </summary>
        public string Publisher => Sig is { } s && s.Publisher.Length > 0 ? s.Publisher
                                 : Sig?.WindowsFile == true ? "Microsoft Windows" : "";   // tệp Windows ký bằng catalog

        /// <summary>
        /// System and Idle have no readable program file, so they get their own label.
        /// </summary>
        bool SystemPid => String.Equals(R.Program, "System", StringComparison.OrdinalIgnoreCase)
                       || String.Equals(R.Program, "Idle", StringComparison.OrdinalIgnoreCase);
        /// <summary>Trạng thái chữ ký dạng chữ.</summary>
        public string SigText => !string.IsNullOrEmpty(R.ExePath)
            ? Sig is null ? L("Đang kiểm tra…", "Checking…")
              : !Unsigned  ? (Sig.Signed ? L("✔ Đã ký số bởi " + Publisher, "✔ Signed by " + Publisher)
                                         : L("Tệp Windows (ký bằng catalog)", "Windows file (catalog-signed)"))
              : L("⚠ Không có chữ ký số hợp lệ", "⚠ No valid digital signature")
            : (SystemPid ? L("Nhân Windows (System)", "Windows kernel (System)")
                         : L("Không đọc được tệp chương trình (tiến trình được bảo vệ)", "Can't read the program file (protected process)"));
        // Dòng 2 cột Chương trình: chương trình lạ / chưa ký / nhà phát hành / tên tệp
        public string ProgLine2 => R.NewProgram ? L("★ Chương trình lạ", "★ New program")
            : Unsigned ? L("⚠ Chưa ký số", "⚠ Unsigned")
            : Publisher.Length > 0 ? Publisher
            : !string.IsNullOrEmpty(R.ExePath) ? System.IO.Path.GetFileName(R.ExePath)
            : SystemPid ? L("Nhân Windows", "Windows kernel") : L("Không đọc được tệp", "File unreadable");

        public System.Windows.Media.Brush ProgLine2Brush =>
            R.NewProgram || Unsigned ? Res("WarnBrush", Brushes.DarkOrange) : Res("TextMutedBrush", Brushes.Gray);    // chương trình lạ/chưa ký = màu cảnh báo, còn lại = xám

        public string Ip => R.Ip;
        public int Port => R.Port;
        public string PortText => R.Port.ToString();
        public string Geo => _geo;
        public long Used => _p.UsedOf(R.Key);
        /// <summary>Tốc độ tải về/gửi đi + dung lượng đã dùng trong phiên kết nối này.</summary>
        public string SpeedText
        {
            get
            {
                var (inP, outP) = _p.RateOf(R.Key); long u = Used;
                // Rows with no measured traffic stay blank instead of showing zero rates.
                if (inP <= 0 && outP <= 0 && u <= 0) return "";
                return "↓ " + Rate(inP) + "   ↑ " + Rate(outP)
                     + L($"   ·   đã dùng {Bytes(u)} (phiên này)", $"   ·   used {Bytes(u)} (this session)");
            }
        }
        // Tải xuống/Tải lên riêng theo chương trình
        public string ProgDown => "↓ " + Rate(_p.ProgRate(R.Program).Item1);
        public string ProgUp => "↑ " + Rate(_p.ProgRate(R.Program).Item2);
    }
}
