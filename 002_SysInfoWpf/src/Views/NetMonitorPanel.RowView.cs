/*
 * Computed display properties for one network-monitor row, plus small private helper types: a
 * file-facts holder, two tables of glyph strings and the Quick and Tone enums. Each row property
 * derives its text, brush, visibility or sort key on every read from R, _d, _note, _geo and the
 * panel _p, with nothing cached. Text comes from L with a Vietnamese and an English variant, and
 * each brush comes from Res with a resource key and a fallback brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Ai đang dùng mạng — ứng dụng nào nói chuyện với ai.
/// </summary>
public sealed partial class NetMonitorPanel : UserControl
{
    public sealed partial class RowVm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The per-program speed cell appears only while the connection is open.
        /// </summary>
        public Visibility ProgSpeedVis => R.Open ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The program's total rate makes up the whole part, and the connection's own rate, scaled
        /// down by 1e9, only breaks ties. For example, program 2000 out and 1000 in with connection
        /// 500 and 500 gives 3000.000001. If either pattern does not match, the key is 0.
        /// </summary>
        private double SpeedKey => _p.ProgRate(R.Program) is var (po, pi)
            && _p.RateOf(R.Key) is var (ko, ki) ? po + pi + (ko + ki) / 1e9 : 0;
        /// <summary>
        /// Closed rows get -1 here and double.MaxValue below, so a descending sort on this key and
        /// an ascending sort on the next both place closed rows after open ones.
        /// </summary>
        public double SpeedDesc => R.Open ? SpeedKey : -1;
        public double SpeedAsc => R.Open ? SpeedKey : double.MaxValue;
        /// <summary>
        /// The live rate is shown once in and out together reach 1. A total of 0.4 + 0.3 = 0.7
        /// falls back to the service text.
        /// </summary>
        public string PortLine2 => _p.RateOf(R.Key) is var (ro, ri) && ro + ri >= 1d
            ? NetGeoLogic.ShortRate(ro, ri) : PortService;
        /// <summary>
        /// Inbound rows get a prefix, and the separator is added only when the port has a name. An
        /// outbound row on an unnamed port yields "".
        /// </summary>
        public string PortService => (R.Inbound ? L("↓ Vào máy", "↓ Inbound") + (NetMonitorLogic.PortName(R.Port).Length > 0 ? " · " : "") : "")
            + NetMonitorLogic.PortName(R.Port);
        public string BlockAction => Blocked ? L("↺ Bỏ chặn", "↺ Unblock") : L("⛔ Chặn", "⛔ Block");
        public Brush BlockActionBrush => Blocked ? Res("OkBrush", Brushes.SeaGreen) : Res("ErrBrush", Brushes.Red);
        public int Count => R.Count;
        public string CountText => R.Count.ToString();

        /// <summary>
        /// The connection's own domain wins, then reverse DNS, otherwise an empty string.
        /// </summary>
        public string Domain => !string.IsNullOrEmpty(R.Domain) ? R.Domain
            : _d.Rdns.Length > 0 ? _d.Rdns : "";

        public string StatusText => _status;
        public string Desc => NetMonitorLogic.DisplayDesc(R.Desc, LanguageManager.IsEnglish);
        /// <summary>Tổ chức gọn — rỗng thì lùi về dòng mô tả.</summary>
        public string OrgLine => _d.Org.Length > 0 ? _d.Org : Desc;
        /// <summary>Mã quốc gia ưu tiên từ phần vị trí; không có mới hỏi
        /// dịch vụ định vị IP.</summary>
        public string Cc => (NetMonitorLogic.CountryOf(_d.Location) is { Length: 2 } c
            ? c : NetGeoService.Current?.Lookup(R.Ip) ?? "");
        public ImageSource? Flag => FlagFor(Cc);
        public Visibility FlagVis => Flag != null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>Quốc gia · thành phố. Không có mã quốc gia: IP nội bộ
        /// hiện "Mạng nội bộ", còn lại chỉ thành phố.</summary>
        public string CountryLine
        {
            // Only a two-letter code from Cc reaches CountryName. When the city equals the country
            // name (case-insensitive), only the country is shown, so no duplicate like "X · X"
            // appears.
            get
            {
                var cc = Cc;
                var city = NetMonitorLogic.CityOf(_d.Location);
                if (cc.Length == 0)
                    return NetMonitorLogic.IsLanIp(R.Ip)
                        ? L("Mạng nội bộ", "Local network") : city;
                var country = CountryName(cc);
                return city.Length <= 0
                    || string.Equals(city, country, StringComparison.OrdinalIgnoreCase)
                        ? country
                        : country + " · " + city;
            }
        }
        /// <summary>Đỏ khi nguy hiểm, cam khi cảnh báo — dòng đã chặn thì
        /// màu chữ thường.</summary>
        public Brush CountryBrush => !Blocked && Threat.Level == ThreatLevel.Danger ? Res("ErrBrush", Brushes.Red)
            : !Blocked && Threat.Level == ThreatLevel.Warn ? Res("WarnBrush", Brushes.DarkOrange)
            : Res("TextBrush", Brushes.Black);

        /// <summary>
        /// Leading spaces and a dot are added only when reverse DNS exists, so the line can sit
        /// directly after other text.
        /// </summary>
        public string OrgLine3 => _d.Rdns.Length > 0 ? "  ·  " + _d.Rdns : "";
        /// <summary>
        /// Location is preferred over the geo lookup. Empty parts are dropped before joining, so
        /// with no location, geo "VN" and rDNS "a.b" the result is "🌐 VN · a.b", and all-empty
        /// input gives "".
        /// </summary>
        public string OrgLine2 => string.Join(" · ", new[] { _d.Location.Length > 0 ? _d.Location :
            _geo.Length > 0 ? "🌐 " + _geo : "", _d.Rdns }.Where(x => !string.IsNullOrEmpty(x)));

        public string WebLine => _d.Web;
        public string WebLine2 => _d.Content;
        /// <summary>
        /// The range suffix is added only when the note carries a range. A missing note gives "".
        /// </summary>
        public string NoteText => _note == null ? ""
            : _note.Range == null ? _note.Text
            : _note.Text + L("  (dải " + _note.Range + ")", "  (range " + _note.Range + ")");

        /// <summary>Dựng tooltip lúc rê chuột.</summary>
        public FrameworkElement BuildTip() => _p.RowTip(this);

        /// <summary>Tooltip dạng chữ của dòng.</summary>
        public string Tip
        {
            // Add skips blank values, so absent fields leave no empty labels. The final hint is
            // appended without a line break, so the tooltip ends without a trailing newline.
            get
            {
                var sb = new System.Text.StringBuilder();
                void Add(string label, string v)
                {
                    if (!string.IsNullOrWhiteSpace(v)) sb.Append(label).Append(": ").AppendLine(v);
                }
                sb.AppendLine(R.Program + (string.IsNullOrEmpty(R.ExePath) ? "" : "  —  " + R.ExePath));
                Add(L("Trạng thái", "Status"), StatusText);
                Add(L("Chữ ký số", "Signature"), SigText);
                // The security section appears only when at least one reason exists.
                if (Threat.Reasons.Count > 0)
                    sb.AppendLine(L("Đánh giá an ninh:", "Security check:")).AppendLine(ThreatText);
                Add("IP", R.Ip);
                // The port number is shown with its service in parentheses only when PortService
                // has text. Otherwise PortText is used.
                Add(L("Tên miền", "Domain"), Domain); Add(L("Cổng", "Port"), PortService.Length > 0 ? $"{R.Port} ({PortService})" : PortText);
                Add(L("Số kết nối", "Connections"), CountText);
                var org = _d.Org.Length > 0 ? _d.Org : Desc;
                Add(L("Tổ chức", "Organization"), org);
                Add(L("Vị trí", "Location"), _d.Location);
                // The guard is needed because the appended attribution would otherwise make the
                // value non-blank even with no geo result.
                if (_geo.Length > 0) Add(L("Quốc gia", "Country"), _geo + L("  (định vị IP: DB-IP)", "  (IP geolocation by DB-IP)"));
                Add(L("Tốc độ", "Speed"), SpeedText);
                Add("rDNS", _d.Rdns); Add(L("Trang web", "Website"), _d.Web);
                Add(L("Nội dung", "Content"), _d.Content);
                // First seen includes the date, while Last seen shows only the time plus the
                // elapsed span between the two.
                sb.AppendLine(L("Bắt đầu", "First seen") + ": " + R.First.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine(L("Lần cuối", "Last seen") + ": " + R.Last.ToString("HH:mm:ss")
                    + "  (" + NetMonitorLogic.FormatDuration(R.Last - R.First, En) + ")");
                Add(L("Ghi chú", "Note"), NoteText);
                sb.Append(L("Bấm để mở chi tiết · chuột phải để chặn / ghi chú", "Click for details · right-click to block / add a note"));
                return sb.ToString();
            }
        }
        /// <summary>
        /// An empty note becomes a clickable-looking placeholder.
        /// </summary>
        public string NoteCell => NoteText.Length > 0 ? NoteText : L("+ thêm ghi chú", "+ add note");
        public Brush NoteBrush => _note != null ? Res("OkBrush", Brushes.SeaGreen)
            : Res("TextMutedBrush", Brushes.Gray);
        public FontWeight NoteWeight => _note != null ? FontWeights.SemiBold : FontWeights.Normal;
        /// <summary>
        /// Only rows that are both closed and not blocked are muted. A blocked closed row keeps
        /// normal text.
        /// </summary>
        public Brush RowBrush => !R.Open && !Blocked
            ? Res("TextMutedBrush", Brushes.Gray)
            : Res("TextBrush", Brushes.Black);
        public Brush IpBrush => Blocked ? Res("ErrBrush", Brushes.Red) : Res("LinkBrush", Brushes.RoyalBlue);
        /// <summary>
        /// The &gt;= comparison counts every level ordered at or after Danger, but blocked rows
        /// never count.
        /// </summary>
        public bool Risky => !Blocked && Threat.Level >= ThreatLevel.Danger;
        /// <summary>
        /// Each reason is prefixed with a bullet and placed on its own line.
        /// </summary>
        public string ThreatText => Threat.Reasons.Count == 0 ? ""
            : string.Join("\n", Threat.Reasons.Select(s => "• " + s));
        /// <summary>
        /// Checks run in order, so Blocked wins over any threat. A blocked Danger row gets the
        /// neutral background, while PillFg still paints it red.
        /// </summary>
        public Brush PillBg => Blocked ? Res("NaBgBrush", Brushes.WhiteSmoke)
            : Threat.Level == ThreatLevel.Danger ? Res("ErrBgBrush", Brushes.MistyRose)
            : Threat.Level == ThreatLevel.Warn || R.NewProgram ? Res("WarnBgBrush", Brushes.LemonChiffon)
            : R.Open ? Res("OkBgBrush", Brushes.Honeydew)
            : Res("NaBgBrush", Brushes.WhiteSmoke);
        /// <summary>
        /// Blocked and Danger share the red foreground. A new program without a threat is styled
        /// like a warning.
        /// </summary>
        public Brush PillFg => Blocked ? Res("ErrBrush", Brushes.Red)
            : Threat.Level == ThreatLevel.Danger ? Res("ErrBrush", Brushes.Red)
            : Threat.Level == ThreatLevel.Warn || R.NewProgram ? Res("WarnBrush", Brushes.DarkOrange)
            : R.Open ? Res("OkBrush", Brushes.SeaGreen)
            : Res("NaBrush", Brushes.Gray);

        /// <summary>
        /// The properties above hold no cache, so bindings see current values whenever this event
        /// prompts a re-read.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Every field starts as an empty string, so readers can test Length without a null check.
    /// </summary>
    private sealed class FileFacts
    {
        public string Desc = "";
        public string Product = "";
        public string Company = "";
        public string Version = "";
        public string Size = "";
        public string Modified = "";
    }

    /// <summary>
    /// Each constant is a one-character string used as an icon, keyed by name.
    /// </summary>
    private static class DetailGlyphs
    {
        public const string Shield = "\uEA18";
        public const string Warn = "\uE7BA";
        public const string Globe = "\uE774";
        public const string People = "\uE716";
        public const string Clock = "\uE823";
        public const string App = "\uECAA";
        public const string History = "\uE81C";
        public const string Speed = "\uEC4A";
        public const string Note = "\uE70B";
        public const string Info = "\uE946";
        public const string Copy = "\uE8C8";
        public const string Folder = "\uE838";
        public const string Edit = "\uE70F";
        public const string Block = "\uE733";
        public const string Unblock = "\uE73E";
        public const string Close = "\uE8BB";
        public const string Power = "\uE7E8";
        public const string Search = "\uE721";
    }

    /// <summary>
    /// Several names here carry the same strings as in DetailGlyphs, for example Block, Unblock,
    /// Globe, Search and Note.
    /// </summary>
    private static class ToolGlyphs
    {
        public const string Block = "\uE733";
        public const string Unblock = "\uE73E";
        public const string Add = "\uE710";
        public const string Globe = "\uE774";
        public const string List = "\uE8FD";
        public const string Sync = "\uE895";
        public const string Note = "\uE70B";
        public const string Pause = "\uE769";
        public const string Play = "\uE768";
        public const string Group = "\uE8A9";
        public const string Search = "\uE721";
        public const string All = "\uE8B3";
        public const string Warn = "\uE7BA";
        public const string Live = "\uE71B";
        public const string Star = "\uE734";
        public const string Shield = "\uEA18";
        public const string History = "\uE81C";
        public const string Speed = "\uEC4A";
    }

    /// <summary>
    /// Values are fixed explicitly from 0 to 5, so an int stored or passed for a quick filter keeps
    /// its meaning even if members are reordered.
    /// </summary>
    private enum Quick
    {
        All = 0,
        Threat = 1,
        Open = 2,
        Blocked = 3,
        New = 4,
        Unsigned = 5,
    }

    /// <summary>
    /// Values are fixed explicitly, with None at 0, which is the enum's default value.
    /// </summary>
    private enum Tone
    {
        None = 0,
        Red = 1,
        Green = 2,
        Blue = 3,
    }
}
