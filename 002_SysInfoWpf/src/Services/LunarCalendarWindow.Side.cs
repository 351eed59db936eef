/*
 * Builds the lower information panel for one calendar day and the right-hand column of cards.
 * InfoRows adds rows to a StackPanel in a fixed order: day element, solar term, good hours,
 * seasonal food and habit tips, and one "coming up" line. After those come moon-phase notes, the
 * day's holidays and the day's personal reminders. RenderSide clears the side column and rebuilds
 * it, first with weather cards and then with countdown cards; any exception is passed to
 * Diag.Silent rather than rethrown. WeatherDayDetail builds an expanded forecast panel whose close
 * button clears _wxDay and calls RenderSide again. It uses WxIcon to draw each weather glyph on a
 * 24×24 canvas.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SysInfoWpf.Controls;
using SysInfoWpf.Helpers;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services;

internal sealed partial class LunarCalendarWindow : Window
{
    /// <summary>Khung thông tin phía dưới — âm lịch + thông tin bổ sung + holiday + nhắc nhở.</summary>
    private void InfoRows(StackPanel rows, DateTime d, LunarDate l, bool en, double labelW)
    {
        // The term name and its index ti come from the same date, and ti also keys TermMeaning and
        // Seasonal24 below, so the label, the help text and the tips always describe the same
        // term.
        string term = VietLunarCalendar.SolarTerm(d, en);
        int ti = VietLunarCalendar.SolarTermIndex(d);
        // nap is an index that is passed to LunarExplain for both the element name and its
        // meaning, while elem is the display string produced by VietLunarCalendar.
        int nap = VietLunarCalendar.DayNapAmIndex(d);
        string elem = VietLunarCalendar.DayElement(d, en);
        string napName = LunarExplain.NapAmElement(nap, en);

        // Each RowHelp carries three texts: one about today's value, background on the concept,
        // and how to use it. L picks the Vietnamese or English version, and the English text asks
        // NapAmMeaning for its English form by passing true.
        InfoRow(rows, _p.Special, L("Mệnh ngày", "Day element"), elem, labelW,
            new RowHelp(
                L($"{elem} = {LunarExplain.NapAmMeaning(nap, false)}. Ngày thuộc hành {napName}.",
                  $"{elem} = {LunarExplain.NapAmMeaning(nap, true)}. The day's element is {napName}."),
                L("Mỗi ngày có một \"mệnh\" theo Ngũ hành (Kim, Mộc, Thủy, Hỏa, Thổ), tính từ Can Chi của ngày. Tên mệnh là một hình ảnh dễ nhớ; chữ cuối của tên là hành.",
                  "Each day has an element in the Five Elements system (Metal, Wood, Water, Fire, Earth), worked out from its stem-branch pair. The name is an image that is easy to remember; it tells the element."),
                L("So với mệnh của bạn: hành ngày sinh ra mệnh bạn là tốt (Kim sinh Thủy, Thủy sinh Mộc, Mộc sinh Hỏa, Hỏa sinh Thổ, Thổ sinh Kim). Hành ngày khắc mệnh bạn thì cân nhắc việc lớn (Kim khắc Mộc, Mộc khắc Thổ, Thổ khắc Thủy, Thủy khắc Hỏa, Hỏa khắc Kim). Xem mệnh của bạn ở nút \"Xem tuổi\".",
                  "Compare with your own element: a day element that feeds yours is good (Metal→Water→Wood→Fire→Earth→Metal). One that overcomes yours calls for care with big decisions (Metal beats Wood, Wood beats Earth, Earth beats Water, Water beats Fire, Fire beats Metal). Find your element with the \"Age\" button.")));

        // When the term starts today, only the row value gains a suffix and the help gains an
        // extra line; the term name itself is unchanged.
        bool startsTerm = VietLunarCalendar.IsSolarTermStart(d);
        InfoRow(rows, _p.Accent, L("Tiết khí", "Solar term"),
            startsTerm ? L($"{term} (ngày giao tiết)", $"{term} (starts today)") : term, labelW,
            new RowHelp(L($"{term}: {LunarExplain.TermMeaning(ti, false)}.", $"{term}: {LunarExplain.TermMeaning(ti, true)}.")
                        + (startsTerm ? L("\nHôm nay là ngày đầu tiên của tiết này.", "\nToday is the first day of this term.") : ""),
                L("Một năm chia thành 24 tiết khí theo vị trí Mặt Trời, mỗi tiết khoảng 15 ngày. Ông bà ta dùng tiết khí để biết thời tiết và canh mùa vụ.",
                  "The year is split into 24 solar terms by the Sun's position, about 15 days each. People have long used them to read the weather and plan farm work."),
                L("Tiết khí đi theo Mặt Trời nên năm nào cũng rơi vào gần đúng ngày dương lịch cũ. Dòng \"Ăn uống\", \"Sinh hoạt\" bên dưới gợi ý cách giữ sức khỏe theo tiết này.",
                  "Solar terms follow the Sun, so they land on nearly the same Gregorian dates every year. The \"Food\" and \"Daily life\" rows below give health tips for this term.")));

        // hours is computed once and reused in the help text, so the row and its explanation
        // cannot disagree.
        string hours = VietLunarCalendar.GoodHoursText(d, en);
        InfoRow(rows, _p.Good, L("Giờ hoàng đạo", "Good hours"), hours, labelW,
            new RowHelp(L($"6 khung giờ tốt hôm nay: {hours}.", $"Today's 6 good time slots: {hours}."),
                L("Theo âm lịch, một ngày có 12 giờ, mỗi giờ dài 2 tiếng đồng hồ và mang tên một con giáp. Giờ hoàng đạo là 6 giờ tốt trong ngày.",
                  "In the lunar calendar a day has 12 double-hours of 2 clock hours each, named after the zodiac animals. The auspicious hours are the 6 good ones."),
                L("Muốn khai trương, xuất hành, ký kết, cưới hỏi thì bắt đầu trong các khung giờ này. Số trong ngoặc là giờ đồng hồ, VD Thìn (7-9) = từ 7 đến 9 giờ sáng.",
                  "To open a business, set off, sign or marry, start within these slots. Numbers in brackets are clock hours, e.g. Dragon (7-9) = 7 to 9 a.m.")));

        // The seasonal tips are keyed by the term index rather than by the date, so they change
        // only when ti changes.
        var seasonal = LunarExtras.Seasonal24(ti, en);
        string meal = seasonal.food, habit = seasonal.daily;
        // The same disclaimer is the third help text for both the food row and the daily-life row.
        string seasonalNote = L("Lời khuyên chung do EVVOVO soạn theo kinh nghiệm dân gian, chỉ để tham khảo, không thay lời khuyên của bác sĩ.",
                                "General tips written by EVVOVO from folk wisdom, for reference only, not medical advice.");
        // The row colours are built inline and frozen through Frozen, so each is a finished,
        // unmodifiable brush before it is handed to InfoRow.
        InfoRow(rows, Frozen(new SolidColorBrush(Color.FromRgb(22, 163, 74))), L("Ăn uống", "Food"), meal, labelW,
            new RowHelp(meal, L($"Món ăn hợp với thời tiết của tiết {term} (trời lạnh nên ăn ấm, trời nóng nên ăn mát…).",
                                $"Food that suits the weather of {term} (warm food when cold, cooling food when hot…)."), seasonalNote));
        InfoRow(rows, Frozen(new SolidColorBrush(Color.FromRgb(14, 159, 159))), L("Sinh hoạt", "Daily life"), habit, labelW,
            new RowHelp(habit, L($"Thói quen hằng ngày (giữ ấm, ngủ nghỉ, vận động) hợp với tiết {term}.",
                                 $"Everyday habits (keeping warm, sleep, exercise) that suit {term}."), seasonalNote));

        // "Sắp tới" = sự kiện gần hơn giữa ngày lễ và việc cá nhân (bắt đầu từ NGÀY MAI để
        // không đụng dòng "Hôm nay").
        var nextHol = NextHoliday(d);
        (LunarReminder r, DateTime date)? nextMine = LunarReminderLogic.Next(LunarReminderStore.Cached(), d.AddDays(1), 400);
        // Only one "coming up" row is shown. A reminder wins only when it is strictly earlier than
        // the next holiday; if both fall on the same date, the holiday branch runs. For example,
        // with a holiday in 3 days, a reminder in 2 days is shown, but a reminder in 3 days gives
        // way to the holiday.
        if (nextMine.HasValue && (!nextHol.HasValue || nextMine.Value.date < nextHol.Value.date))
        {
            // The whole-day difference from d drives the wording: 1 reads "tomorrow", anything
            // else reads "in N days". For example, d on the 10th and a reminder on the 12th gives
            // "in 2 days".
            int dsM = (nextMine.Value.date - d).Days;
            string tM = nextMine.Value.r.Title;
            string vM = dsM == 1 ? L($"{tM} · ngày mai", $"{tM} · tomorrow")
                                 : L($"{tM} · còn {dsM} ngày", $"{tM} · in {dsM} days");
            InfoRow(rows, _p.Mine, L("Sắp tới", "Coming up"), vM, labelW, ComingUpHelp(vM));
        }
        else if (nextHol.HasValue)
        {
            // The holiday line uses the same day count and wording as the reminder branch, but
            // with the holiday brush.
            int ds = (nextHol.Value.date - d).Days;
            string t = nextHol.Value.h.Label(en);
            string v = ds == 1 ? L($"{t} · ngày mai", $"{t} · tomorrow") : L($"{t} · còn {ds} ngày", $"{t} · in {ds} days");
            InfoRow(rows, _p.Holiday, L("Sắp tới", "Coming up"), v, labelW, ComingUpHelp(v));
        }
        // Lunar day 15 and day 1 each get their own note, and the two cases exclude each other.
        // Holidays are listed after this note, so a holiday on either day produces both lines.
        if (l.Day == 15) Note(rows, "◐ " + L("Ngày Rằm", "Full moon day"), _p.Special);
        else if (l.Day == 1) Note(rows, "● " + L("Ngày mùng 1 (đầu tháng âm)", "First day of the lunar month"), _p.Special);
        // Every holiday that Holidays returns for this solar date and lunar date becomes its own
        // starred note.
        foreach (var h in VietLunarCalendar.Holidays(d, l))
            Note(rows, "★ " + h.Label(en), _p.Holiday);

        // Việc cá nhân của ngày.
        foreach (var m in LunarReminderLogic.On(LunarReminderStore.Cached(), d))
        {
            // sub is joined with " · " and skips empty parts. For example, an empty ordinal and a
            // blank note leave only the kind name; with both present it reads "kind · ordinal ·
            // note".
            string ord = LunarReminderLogic.Ordinal(m, d, en);
            string sub = LunarReminderLogic.KindName(m.Kind, en)
                + (ord.Length > 0 ? " · " + ord : "")
                + (string.IsNullOrWhiteSpace(m.Note) ? "" : " · " + m.Note);
            // Each reminder is drawn as a MineBox with the kind icon, its title, the sub line and
            // font size 13.
            rows.Children.Add(MineBox(KindIcon(m.Kind), m.Title, sub, _p.Mine, _p.Text, 13));
        }
    }

    // ================= CỘT THỜI TIẾT + ĐẾM NGƯỢC (phía phải) =================

    /// <summary>Viền bo cho mỗi thẻ ở cột phải.</summary>
    private Border SideCard(Color hue, UIElement child, double bottom = 8)
    {
        // The base brush is frozen before tinting. A light theme uses weaker tint factors (0.06
        // for the background, 0.28 for the border) than a dark theme (0.12 and 0.4).
        var brush = new SolidColorBrush(hue);
        brush.Freeze();
        var b = new Border
        {
            Background = _light ? Tint(brush, 0.06) : Tint(brush, 0.12),
            BorderBrush = Tint(brush, _light ? 0.28 : 0.4),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(11, 6, 11, 7),
            Margin = new Thickness(0, 0, 0, bottom),
            Child = child,
        };
        return b;
    }

    /// <summary>
    /// Titles stay on one line and are cut with an ellipsis instead of wrapping.
    /// </summary>
    private TextBlock SideTitle(string text, Brush fg) => new()
    {
        Text = text, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = fg,
        VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
    };

    // Màu AQI theo thang US EPA: xanh → vàng → cam → đỏ → tím → đỏ sẫm, sáng hơn khi nền tối.
    private Brush AqiBrush(int aqi)
    {
        // A new frozen brush is made on each call from the colour that AqiColor picks for the
        // current theme.
        var b = new SolidColorBrush(AqiColor(aqi, _light));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The bands are inclusive upper bounds, and any value up to 50, including zero or negatives,
    /// is green. On a dark background each channel gains 60, capped at 255. For example, AQI 120
    /// falls in the orange band (234, 88, 12), which becomes (255, 148, 72) on a dark theme.
    /// </summary>
    internal static Color AqiColor(int aqi, bool light)
    {
        Color c = aqi <= 50 ? Color.FromRgb(22, 163, 74)
            : aqi <= 100 ? Color.FromRgb(202, 138, 4)
            : aqi <= 150 ? Color.FromRgb(234, 88, 12)
            : aqi <= 200 ? Color.FromRgb(220, 38, 38)
            : aqi <= 300 ? Color.FromRgb(147, 51, 234)
            : Color.FromRgb(127, 29, 29);
        if (!light) c = Color.FromRgb((byte)Math.Min(255, c.R + 60), (byte)Math.Min(255, c.G + 60), (byte)Math.Min(255, c.B + 60));
        return c;
    }
    private void RenderSide()
    {
        try
        {
            // The column is cleared first, so repeated calls, such as the one from the detail
            // panel's close button, rebuild the cards rather than adding more.
            _colC.Children.Clear();
            // En is read once, so the weather cards and the countdown cards use the same language
            // even if the setting changes between the two calls.
            bool en = En;
            WeatherCards(en);
            // If either builder throws, the exception is only logged, and the column keeps
            // whatever was added before the failure.
            CountdownCards(en);
        }
        catch (Exception ex) { Diag.Silent("LunarCalendarWindow.Side", ex); }
    }

    /// <summary>
    /// Frozen freezes the object in place and returns that same instance, so a brush can be created
    /// and frozen inside a single expression.
    /// </summary>
    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    /// <summary>Biểu tượng thời tiết tự vẽ (Canvas) theo mã WMO — không cần thư viện/font đồ họa.</summary>
    private static FrameworkElement WxIcon(int code, double size)
    {
        // All shapes are placed in fixed 24×24 canvas coordinates, and the Viewbox at the end
        // scales them to the requested size.
        var c = new Canvas { Width = 24, Height = 24 };
        var kind = LunarWeatherLogic.Kind(code);

        // Circle takes a centre and a radius and converts them to the ellipse's top-left corner,
        // because Canvas positions elements by their corner.
        void Circle(double cx, double cy, double r)
        {
            var el = new Ellipse { Width = r * 2, Height = r * 2, Fill = WxSun, Stroke = WxSunRay, StrokeThickness = 1 };
            Canvas.SetLeft(el, cx - r); Canvas.SetTop(el, cy - r); c.Children.Add(el);
        }
        void Line(double x1, double y1, double x2, double y2, Brush stroke, double thick)
        {
            var ln = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = stroke, StrokeThickness = thick, StrokeEndLineCap = PenLineCap.Round };
            c.Children.Add(ln);
        }
        // cụm mây: 3 vòng tròn chồng
        void Cloud(double dy)
        {
            // The three overlapping ellipses are centred at x = 8.5, 13 and 17.5. Their vertical
            // centre works out to 20.5 + dy: for example, a top of 17.5 + dy − r + 3 plus the
            // radius r gives that centre.
            foreach (var (cx, r) in new[] { (8.5, 4.2), (13, 5.6), (17.5, 4.2) })
            {
                var el = new Ellipse { Width = r * 2, Height = r * 2, Fill = WxCloud, Stroke = WxCloudEdge, StrokeThickness = 0.8 };
                Canvas.SetLeft(el, cx - r); Canvas.SetTop(el, 17.5 + dy - r + 3); c.Children.Add(el);
            }
        }

        // For precipitation kinds the cloud is lifted with dy = −4, putting its centre at y =
        // 16.5, so the rain, snow or fog marks fit beneath it.
        switch (kind)
        {
            case LunarWeatherLogic.WxKind.Sun:
                Circle(12, 12, 5);
                break;
            case LunarWeatherLogic.WxKind.SunCloud:
                Circle(9, 8.5, 3.6);
                Cloud(1.5);
                break;
            case LunarWeatherLogic.WxKind.Cloud:
                Cloud(0);
                break;
            case LunarWeatherLogic.WxKind.Fog:
                Cloud(-4);
                Line(5, 18.5, 19, 18.5, WxCloudEdge, 1.8);
                Line(7, 21.5, 17, 21.5, WxCloudEdge, 1.8);
                break;
            case LunarWeatherLogic.WxKind.Drizzle:
                Cloud(-4);
                Line(9, 17.5, 8.4, 19.5, WxRain, 1.6);
                Line(15, 17.5, 14.4, 19.5, WxRain, 1.6);
                Line(12, 20, 11.4, 22, WxRain, 1.6);
                break;
            case LunarWeatherLogic.WxKind.Rain:
                Cloud(-4);
                // i runs from 0 to 2, giving drops at x = 8, 12 and 16; each drop slants 1.2 units
                // to the left over its length.
                for (int i = 0; i < 3; i++) { double x = 8 + i * 4; Line(x, 17, x - 1.2, 21.5, WxRain, 1.8); }
                break;
            case LunarWeatherLogic.WxKind.Thunder:
                Cloud(-4);
                // The lightning bolt is drawn from the shared WxBoltGeo geometry, filled with
                // WxBolt and outlined with the sun brush.
                var bolt = new System.Windows.Shapes.Path { Data = WxBoltGeo, Fill = WxBolt, Stroke = WxSun, StrokeThickness = 0.6, StrokeLineJoin = PenLineJoin.Round };
                c.Children.Add(bolt);
                Line(7, 17, 6, 20.5, WxRain, 1.5);
                Line(18, 17, 17, 20.5, WxRain, 1.5);
                break;
            case LunarWeatherLogic.WxKind.Snow:
                Cloud(-4);
                foreach (var (x, y) in new[] { (8.0, 18.5), (12.0, 21.0), (16.0, 18.5) })
                {
                    var el = new Ellipse { Width = 2.6, Height = 2.6, Fill = WxSnow };
                    Canvas.SetLeft(el, x - 1.3); Canvas.SetTop(el, y - 1.3); c.Children.Add(el);
                }
                break;
            default:
                // Any kind not handled above falls back to a plain cloud.
                Cloud(0); // Unknown: mây trung tính
                break;
        }

        // With uniform stretching the 24-unit canvas keeps its proportions; for example, a size of
        // 18 scales it by 0.75.
        return new Viewbox { Width = size, Height = size, Child = c, Stretch = Stretch.Uniform };
    }

    /// <summary>Chi tiết một ngày dự báo: ngày + nhiệt + mưa/gió/UV/nắng + dải giờ.</summary>
    private FrameworkElement WeatherDayDetail(LunarWeatherDay d, Color sky, bool en)
    {
        // R rounds with Math.Round's default midpoint-to-even rule and formats with the invariant
        // culture, so 27.6 becomes "28" and 2.5 becomes "2".
        static string R(double x) => Math.Round(x).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        var box = new StackPanel();
        // WeekDays is indexed by the DayOfWeek value, where Sunday is 0.
        var wd = WeekDays[(int)d.Date.DayOfWeek];
        string desc = LunarWeatherLogic.Describe(d.Code, en).Text;

        // Tiêu đề: ngày + mô tả (đậm) + thu gọn lại.
        var head = new DockPanel { LastChildFill = true };
        var close = new TextBlock { Text = "✕", FontSize = 12, Foreground = _p.Muted, Cursor = System.Windows.Input.Cursors.Hand,
                                    ToolTip = L("Đóng", "Close"), VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(6, 0, 2, 0) };
        // The click is marked handled so it does not also reach the card underneath. Clearing
        // _wxDay before RenderSide makes the rebuild leave out this detail panel.
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; _wxDay = null; RenderSide(); };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        // The English date is formatted with the en-US culture, giving text such as "Jan 5"
        // whatever the system culture is; the Vietnamese date uses dd/MM.
        string head2 = d.Date == DateTime.Today ? L($"Hôm nay, {d.Date:dd/MM}", "Today, " + d.Date.ToString("MMM d", System.Globalization.CultureInfo.GetCultureInfo("en-US")))
                                                : L($"{wd.Vi}, {d.Date:dd/MM}", wd.En + ", " + d.Date.ToString("MMM d", System.Globalization.CultureInfo.GetCultureInfo("en-US")));
        var h1 = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = _p.Text };
        h1.Inlines.Add(new System.Windows.Documents.Run(head2) { FontWeight = FontWeights.Bold });
        // Only Max is checked for NaN; when it is NaN the whole temperature segment is left out,
        // Min included.
        h1.Inlines.Add(new System.Windows.Documents.Run(" · " + desc + (double.IsNaN(d.Max) ? "" : $" · {R(d.Max)}° / {R(d.Min)}°")) { FontWeight = FontWeights.SemiBold });
        head.Children.Add(h1);
        box.Children.Add(head);

        // Dòng chỉ số trong ngày.
        var info = new List<string>();
        // The feels-like range is shown only when FeelsMax is a number; FeelsMin is not checked
        // separately.
        if (!double.IsNaN(d.FeelsMax)) info.Add(L($"Cảm giác {R(d.FeelsMin)}–{R(d.FeelsMax)}°", $"Feels {R(d.FeelsMin)}–{R(d.FeelsMax)}°"));
        // A negative Rain means no probability is available, so the item is skipped. The amount in
        // millimetres is appended only when it is a number of at least 0.05. For example, 0.04 mm
        // shows just the percentage, while 2.34 mm shows "2.3 mm".
        if (d.Rain >= 0) info.Add(L(!double.IsNaN(d.RainMm) && d.RainMm >= 0.05 ? $"Mưa {d.Rain} % · {d.RainMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} mm" : $"Mưa {d.Rain} %", !double.IsNaN(d.RainMm) && d.RainMm >= 0.05 ? $"Rain {d.Rain} % · {d.RainMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} mm" : $"Rain {d.Rain} %"));
        if (!double.IsNaN(d.WindMax)) info.Add(L("Gió tới " + R(d.WindMax) + " km/h", "Wind up to " + R(d.WindMax) + " km/h"));
        if (!double.IsNaN(d.UvMax)) info.Add(L("UV " + d.UvMax.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " (" + LunarWeatherLogic.UvLevel(d.UvMax, false) + ")", "UV " + d.UvMax.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " (" + LunarWeatherLogic.UvLevel(d.UvMax, true) + ")"));
        // An empty Sunrise string means there are no sun times, and Sunset is printed without its
        // own check.
        if (d.Sunrise.Length > 0) info.Add(L("Mặt trời mọc " + d.Sunrise + " · lặn " + d.Sunset, "Sunrise " + d.Sunrise + " · sunset " + d.Sunset));
        // The available items share a single wrapped line, joined with " · ", and nothing is added
        // when none are present.
        if (info.Count > 0)
            box.Children.Add(new TextBlock { Text = string.Join(" · ", info), FontSize = 11.5, Foreground = _p.Muted,
                                             TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });

        // Dải giờ trong ngày.
        if (d.Hours.Count > 0)
        {
            // The grid has one column per hour, so all the hours share the width equally in a
            // single row.
            var grid = new UniformGrid { Columns = d.Hours.Count, Margin = new Thickness(0, 5, 0, 0) };
            foreach (var h in d.Hours)
            {
                // The tooltip always names the weather and adds the rain chance whenever it is
                // known, that is, zero or more.
                var cell = new StackPanel { ToolTip = LunarWeatherLogic.Describe(h.Code, en).Text + (h.Rain >= 0 ? L($" · mưa {h.Rain} %", $" · rain {h.Rain} %") : "") };
                cell.Children.Add(new TextBlock { Text = h.Hour.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "h", FontSize = 10.5, Foreground = _p.Muted, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                var icon = WxIcon(h.Code, 18);
                icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                icon.Margin = new Thickness(0, 1, 0, 1);
                cell.Children.Add(icon);
                cell.Children.Add(new TextBlock { Text = double.IsNaN(h.Temp) ? "–" : R(h.Temp) + "°", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = _p.Text, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                // Below the icon the rain percentage appears only from 20 % up, which keeps low
                // chances from cluttering the strip.
                if (h.Rain >= 20)
                    cell.Children.Add(new TextBlock { Text = h.Rain + "%", FontSize = 9.5, Foreground = WxRain, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                grid.Children.Add(cell);
            }
            box.Children.Add(grid);
        }

        // The panel is tinted with the card's sky colour, more strongly on a dark background
        // (0.18) than on a light one (0.08).
        var bd = new Border { Child = box, CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 6, 7, 6),
                              Margin = new Thickness(0, 6, 0, 0),
                              Background = Tint(new SolidColorBrush(sky), _light ? 0.08 : 0.18) };
        return bd;
    }
}
