using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SysInfoWpf.Services;

public sealed partial class LunarToolsWindow : Window
{
    private UIElement BuildAge() => Page(L("Xem tuổi làm nhà, cưới hỏi", "Age check"), L("Kiểm tra Kim lâu, Hoang ốc, Tam tai theo tuổi mụ, gợi ý tuổi mượn và năm hợp.", "Check Kim Lau, Hoang Oc and Tam Tai by lunar age, with borrow-age and good-year hints."), AgeSection());

    private UIElement BuildCouple() => Page(L("Xem hợp tuổi vợ chồng", "Couple compatibility"), L("Nhập ngày sinh của nam và nữ: tự đổi ra tuổi âm, mệnh, cung mệnh và chấm điểm hợp nhau.", "Enter the man's and woman's dates of birth: lunar year, element and life palace are worked out and scored."), CoupleSection());

#if false // repeat of AgeSection and CoupleSection in LunarToolsWindow.Sections.cs
    private UIElement BuildAge()
    {
        // This is the lunar year of today, which can differ from the calendar year around the
        // lunar new year. It seeds the target-year box and is the base for the good-year search.
        int now = VietLunarCalendar.ToLunar(DateTime.Today).Year;
        var dob = new DatePicker { SelectedDate = new DateTime(1990, 5, 15), Width = 180, DisplayDateStart = new DateTime(1900, 1, 31), DisplayDateEnd = new DateTime(2199, 12, 31) };
        var sex = Choices(130, L("Nam", "Male"), L("Nữ", "Female"));
        var forY = Input(100, now.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var lunarNote = Tb("", 12.5, false, "TextMutedBrush", new Thickness(0, 2, 0, 0));
        var result = new StackPanel();
        void Calc()
        {
            result.Children.Clear();
            // Calc stops here unless there is a birth date and a whole-number target year between
            // 1000 and 2999.
            if (dob.SelectedDate is not { } d || !int.TryParse(forY.Text.Trim(), out int y) || y is < 1000 or > 2999)
            {
                result.Children.Add(Tb(L("Chọn ngày sinh và năm định làm.", "Pick a date of birth and a target year."), 13, false, "TextMutedBrush"));
                return;
            }
            // Any selection other than index 1, including no selection, counts as gender 0.
            int gender = sex.SelectedIndex == 1 ? 1 : 0;
            int age = VietLunarCalendar.AgeByLunar(d, y);
            var rows = new List<(string Item, string Value, string? Accent)>();
            rows.Add((L($"Tuổi làm nhà (mụ) năm {y}", $"Lunar age to build in {y}"), $"{age}", null));
            // A null GetKimLau result means the age is not a Kim lau age.
            int[]? kl = VietFengShui.GetKimLau(age);
            rows.Add((L("Tuổi Kim lâu", "Tuoi Kim lau"), kl is null ? L("Không tuổi Kim lâu", "No Kim lau year") : L("Có tuổi Kim lâu", "Kim lau year"), kl is null ? "OkBrush" : "WarnBrush"));
            int hoang = VietFengShui.GetHoangOc(gender, age);
            rows.Add((L("Tuổi Hoang ốc", "Tuoi Hoang oc"), hoang == 1 ? L("Có tuổi Hoang ốc", "Hoang oc year") : L("Không tuổi Hoang ốc", "No Hoang oc year"), hoang == 1 ? "WarnBrush" : "OkBrush"));
            int[]? tt = VietFengShui.GetTamTai(age);
            // Tam tai entries are offsets added to the target year, and three of them are read. A
            // null result means the age has no Tam tai years.
            rows.Add((L("Tuổi Tam tai", "Tuoi Tam tai"), tt is null ? L("Không tuổi Tam tai", "No Tam tai years") : L($"Tam tai: năm {y + tt[0]}, {y + tt[1]}, {y + tt[2]}", $"Tam tai: {y + tt[0]}, {y + tt[1]}, {y + tt[2]}"), tt is null ? "OkBrush" : "WarnBrush"));
            foreach (var (h, label) in VietFengShui.GetSuggestedBorrowAges(age))
                rows.Add((L("Gợi ý tuổi mượn", "Suggested borrowed age"), L($"Mượn {h} tuổi ({label})", $"Borrow {h} ({label})"), "InfoBrush"));
            // Good years are searched from the current lunar year, not from the entered target
            // year, so this row ignores the target box.
            var goodYears = VietFengShui.FindGoodBuildYears(d, now);
            if (goodYears.Count > 0)
                rows.Add((L("Năm hợp làm nhà (3 năm tới)", "Good year to build (next 3 years)"), string.Join(", ", goodYears), "OkBrush"));
            result.Children.Add(InfoGrid(rows));
            result.Children.Add(Tb(L("Xem để tham khảo. Tuổi Kim lâu tính theo đông tây trạch. Sau sinh nhật 60 thường theo tuổi chẵn giáp (khác âm giáp).",
                "For reference only. Kim lau depends on east/west house orientation. After the 60th birthday the zodiac year becomes the you're-sixty-plus-an-even-number age."),
                11.5, false, "TextMutedBrush", new Thickness(0, 8, 0, 0)));
        }
        void Sync()
        {
            if (dob.SelectedDate is { } d)
            {
                var lunar = VietLunarCalendar.ToLunar(d);
                lunarNote.Text = L($"Dương lịch {d:dd/MM/yyyy} = ngày {lunar.Day}/{lunar.Month} AL, {VietLunarCalendar.GetCanChiYear(lunar.Year)}.",
                    $"Solar {d:dd/MM/yyyy} is lunar day {lunar.Day}/{lunar.Month}, {VietLunarCalendar.GetCanChiYear(lunar.Year)}.");
            }
            // Sync always ends with Calc, so the lunar note and the result stay in step.
            Calc();
        }
        // A date change goes through Sync so the lunar note is refreshed. The other inputs only
        // need a recalculation.
        dob.SelectedDateChanged += (_, _) => Sync();
        sex.SelectionChanged += (_, _) => Calc();
        forY.TextChanged += (_, _) => Calc();
        Sync();
        return Page(L("Xem tuổi làm nhà, cưới hỏi", "Age check"), L("Kiểm tra Kim lâu, Hoang ốc, Tam tai theo tuổi mụ, gợi ý tuổi mượn và năm hợp.", "Check Kim Lau, Hoang Oc and Tam Tai by lunar age, with borrow-age and good-year hints."),
            new StackPanel { Children = { Card(new StackPanel { Children = { Fields(Field(L("Ngày sinh (dương lịch)", "Date of birth"), dob), Field(L("Giới tính", "Gender"), sex), Field(L("Năm định làm", "Target year"), forY)), lunarNote } }, null), Card(result, L("Kết quả", "Result")) } });
    }

    private UIElement BuildCouple()
    {
        var male = new DatePicker { SelectedDate = new DateTime(1990, 5, 15), Width = 180, DisplayDateStart = new DateTime(1900, 1, 31), DisplayDateEnd = new DateTime(2199, 12, 31) };
        var female = new DatePicker { SelectedDate = new DateTime(1992, 8, 20), Width = 180, DisplayDateStart = new DateTime(1900, 1, 31), DisplayDateEnd = new DateTime(2199, 12, 31) };
        var maleInfo = new StackPanel();
        var femaleInfo = new StackPanel();
        void FillInfo(StackPanel panel, DatePicker picker)
        {
            panel.Children.Clear();
            if (picker.SelectedDate is not { } d) return;
            var lunar = VietLunarCalendar.ToLunar(d);
            string cung = VietLunarCalendar.GetCungMenh(d, lunar.Year);
            panel.Children.Add(Tb(VietLunarCalendar.GetCanChiYear(lunar.Year), 14, true, "AccentBrush"));
            panel.Children.Add(Tb(L($"Mệnh {VietLunarCalendar.MenhName(VietLunarCalendar.GetMenhNap(lunar.Year), false)}", $"Element {VietLunarCalendar.MenhName(VietLunarCalendar.GetMenhNap(lunar.Year), true)}"), 13, false, "TextBrush"));
            panel.Children.Add(Tb(L($"Cung {cung} · {VietLunarCalendar.CungGroup(cung)}", $"Life palace {cung} · {VietLunarCalendar.CungGroup(cung)}"), 12.5, false, "TextMutedBrush"));
        }
        var result = new StackPanel();
        var noteText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15.5, FontStyle = FontStyles.Italic, LineHeight = 24 };
        noteText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var noteCloser = Tb("", 13, true, "AccentBrush", new Thickness(0, 10, 0, 0));
        var reply = new Border { BorderThickness = new Thickness(4, 0, 0, 0), Padding = new Thickness(14, 2, 0, 2), Child = noteText };
        reply.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
        // The note index starts at a random 0–999, so the first note varies from one opening to
        // the next. noteScore remembers the last score so "Another one" picks from the same score.
        int noteIdx = new Random().Next(1000), noteScore = 0;
        var note = new StackPanel();
        note.Children.Add(reply);
        note.Children.Add(noteCloser);
        var noteActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        noteActions.Children.Add(Btn(L("↻  Câu khác", "↻  Another one"), () =>
        {
            var (body, closer) = LunarFolk.PickLoveNote(noteScore, noteIdx);
            noteText.Text = body;
            // An empty closer leaves the line blank instead of showing a lone dash.
            noteCloser.Text = closer == "" ? "" : "— " + closer;
            // The index advances only on the button. A date change re-picks at the current index
            // with the new score.
            noteIdx++;
        }, false));
        note.Children.Add(noteActions);
        void Calc()
        {
            result.Children.Clear();
            if (male.SelectedDate is not { } md || female.SelectedDate is not { } fd)
            {
                result.Children.Add(Tb(L("Chọn ngày sinh của cả hai.", "Pick both birth dates."), 13, false, "TextMutedBrush"));
                return;
            }
            int score = VietLunarCalendar.CoupleCompatibilityScore(md, fd);
            noteScore = score;
            (string body, string closer) = LunarFolk.PickLoveNote(score, noteIdx);
            noteText.Text = body;
            noteCloser.Text = closer == "" ? "" : "— " + closer;
            result.Children.Add(Tb(score.ToString(System.Globalization.CultureInfo.InvariantCulture), 28, true, "AccentBrush"));
            // Score bands are 75 and up, 55–74, 40–54, and below 40.
            result.Children.Add(Tb(score >= 75 ? L("Rất hợp nhau", "Very compatible") : score >= 55 ? L("Khá hợp nhau", "Quite compatible") : score >= 40 ? L("Tàm tạm", "So so") : L("Nên cân nhắc thêm", "Worth some thought"), 13, false, "TextBrush", new Thickness(0, 0, 0, 8)));
            var rows = new List<(string Item, string Value, string? Accent)>();
            var maleMenh = VietLunarCalendar.GetMenhNap(VietLunarCalendar.ToLunar(md).Year);
            var femaleMenh = VietLunarCalendar.GetMenhNap(VietLunarCalendar.ToLunar(fd).Year);
            var ratio = VietLunarCalendar.NguHanhRelation(maleMenh, femaleMenh);
            // Friend, Same and either generating relation are shown in OkBrush. Every other
            // relation is shown in ErrBrush.
            rows.Add((L("Mệnh nam / nữ", "Man / woman element"), L($"{VietLunarCalendar.MenhName(maleMenh, false)} chồng, {VietLunarCalendar.MenhName(femaleMenh, false)} vợ", $"Man's {VietLunarCalendar.MenhName(maleMenh, true)}, woman's {VietLunarCalendar.MenhName(femaleMenh, true)}"), ratio == VietLunarCalendar.NguHanhRatio.Friend ? "OkBrush" : ratio is VietLunarCalendar.NguHanhRatio.SheGeneratesHe or VietLunarCalendar.NguHanhRatio.HeGeneratesShe or VietLunarCalendar.NguHanhRatio.Same ? "OkBrush" : "ErrBrush"));
            var (cm, cf) = (VietLunarCalendar.GetCungMenh(md, VietLunarCalendar.ToLunar(md).Year), VietLunarCalendar.GetCungMenh(fd, VietLunarCalendar.ToLunar(fd).Year));
            // Palaces in the same group are highlighted. Otherwise the row has no accent.
            rows.Add((L("Cung mệnh nam / nữ", "Man / woman life palace"), L($"{cm} ({VietLunarCalendar.CungGroup(cm)}) / {cf} ({VietLunarCalendar.CungGroup(cf)})", $"{cm} ({VietLunarCalendar.CungGroup(cm)}) / {cf} ({VietLunarCalendar.CungGroup(cf)})"), VietLunarCalendar.IsCungDong(cm, cf) ? "OkBrush" : null));
            result.Children.Add(InfoGrid(rows));
        }
        void SyncPick()
        {
            FillInfo(maleInfo, male);
            FillInfo(femaleInfo, female);
            Calc();
        }
        male.SelectedDateChanged += (_, _) => SyncPick();
        female.SelectedDateChanged += (_, _) => SyncPick();
        // Two fields side by side: a stacked layout would push the result off-screen.
        UIElement PickPane(string title, string emoji, string accentKey, string bgKey, DatePicker picker, StackPanel info)
        {
            var panel = new StackPanel();
            panel.Children.Add(InputStack(title, picker));
            panel.Children.Add(info);
            return WrapColor(panel, accentKey, bgKey, new Thickness(14), emoji, 15);
        }
        var picks = new StackPanel { Children = { TwoPane(PickPane(L("Nam", "Man"), "♂", "AccentBrush", "AccentSoftBrush", male, maleInfo), PickPane(L("Nữ", "Woman"), "♀", "ErrBrush", "ErrBgBrush", female, femaleInfo), 1, 1), new Border { Height = 14 }, Card(result, L("Kết quả", "Result")), Card(note, L("Lời nhắn cho hai bạn", "A note for you both")) } };
        // This first call fills both info panels, the result and the note before the page is
        // shown.
        SyncPick();
        return Page(L("Xem hợp tuổi vợ chồng", "Couple compatibility"), L("Nhập ngày sinh của nam và nữ: tự đổi ra tuổi âm, mệnh, cung mệnh và chấm điểm hợp nhau.", "Enter the man's and woman's dates of birth: lunar year, element and life palace are worked out and scored."),
            picks);
    }
#endif

    private UIElement BuildLook()
    {
        var cards = new WrapPanel();
        foreach (var th in ThemeManager.Themes)
        {
            var swatch = th.Swatch;
            var card = new Border { Tag = th.Id, CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8, 12, 8), Margin = new Thickness(0, 0, 8, 8), Cursor = Cursors.Hand, ToolTip = th.DescFor(En), MinWidth = 140 };
            card.SetResourceReference(Border.BackgroundProperty, "SectionBgBrush");
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // The dot uses swatch entries 0 and 3, so each theme's swatch needs at least four
            // colour strings. ColorConverter throws on a string it cannot parse.
            var dot = new Border { Width = 26, Height = 18, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(2), Margin = new Thickness(0, 0, 8, 0), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(swatch[0])), BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(swatch[3])) };
            row.Children.Add(dot);
            row.Children.Add(Tb(th.NameFor(En), 13.5, true, "TextBrush"));
            card.Child = row;
            // ThemeTile (LunarToolsWindow.Views.cs) applies the theme, then the cards are repainted.
            card.MouseLeftButtonUp += new ThemeTile { id = th.Id, refresh = Paint }.OnClick;
#if false // repeat of ThemeTile.OnClick in LunarToolsWindow.Views.cs
            card.MouseLeftButtonUp += (_, _) =>
            {
                ThemeManager.ApplyTheme(th.Id);
                // This cast assumes the panel holds only the Border cards added above.
                foreach (Border b in cards.Children)
                {
                    // Cards are matched by their Tag id, so the highlight follows the theme id,
                    // not the clicked card object.
                    bool on = b.Tag is string id && id == th.Id;
                    b.BorderThickness = on ? new Thickness(2) : new Thickness(0);
                    // Cards that are not selected keep their old brush, but a zero thickness hides
                    // it.
                    if (on) { b.SetResourceReference(Border.BorderBrushProperty, "AccentBrush"); }
                }
            };
#endif
            cards.Children.Add(card);
        }
        // Paint the borders now that all are built; again after each theme change.
        void Paint()
        {
            foreach (Border b in cards.Children)
            {
                // The card of the active theme is highlighted; the others get a zero thickness.
                bool on = b.Tag is string id && id == ThemeManager.CurrentId;
                b.BorderThickness = on ? new Thickness(2) : new Thickness(0);
                if (on) b.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            }
        }
        Paint();
        return Page(L("Giao diện, màu sắc", "Look & colors"), L("Chọn chủ đề có sẵn hoặc tự phối màu nhấn, nền, thẻ, chữ.", "Pick a theme or mix your own accent, background, card and text colors."),
            new StackPanel { Children = { Card(cards, L("Chủ đề màu", "Color theme")), Card(ThemeCustomEditor.Build(), L("Tuỳ chỉnh màu nâng cao", "Advanced colors")), Tb(L("Màu chọn ở đây áp cho cả EVVOVO (đồng bộ với Cài đặt › Giao diện). Cửa sổ đang mở ở tiến trình khác đổi màu khi mở lại.", "Colors apply to all of EVVOVO (same as Settings › Appearance). Windows open in another process update when reopened."), 12, false, "TextMutedBrush") } });
    }

    private UIElement BuildGoodDays()
    {
        var act = new ComboBox { Width = 190 };
        foreach (VietPhongThuy.GoodDayActivity a in Enum.GetValues(typeof(VietPhongThuy.GoodDayActivity))) act.Items.Add(VietPhongThuy.ActivityName(a, En));
        act.SelectedIndex = 0;
        var month = Numbers(1, 12, DateTime.Today.Month, 76);
        var year = Input(90, DateTime.Today.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var birth = Input(110, "");
        var count = Tb("", 13, true, "TextMutedBrush", new Thickness(0, 0, 0, 8));
        var list = new StackPanel();
        var view = new GoodDaysList { owner = this, list = list, year = year, count = count, birth = birth, month = month, act = act };
#if false // repeat of GoodDaysList.Refresh in LunarToolsWindow.Views.cs
        void Render()
        {
            list.Children.Clear();
            // SelectedIndex is zero-based, so +1 gives months 1–12, and no selection clamps to
            // January. A year that does not parse falls back to today's year.
            int m = Math.Clamp(((ComboBox)month).SelectedIndex + 1, 1, 12), y = NumOr(year, DateTime.Today.Year);
            if (y is < 1000 or > 2999)
            {
                count.Text = L("Nhập năm từ 1000 đến 2999.", "Enter a year between 1000 and 2999.");
                return;
            }
            var activity = (VietPhongThuy.GoodDayActivity)act.SelectedIndex;
            // An empty or non-numeric birth field gives an age of -1. Otherwise the birth year
            // becomes the lunar age in the chosen year. That age is passed to both GetKimLau and
            // DayRating.
            if (!int.TryParse(birth.Text.Trim(), out int age)) age = -1;
            else age = y - age + 1;
            // This is computed once per render, outside the day loop. A null result turns off the
            // Kim lau filter below.
            int[]? tuoi = VietFengShui.GetKimLau(age);
            var good = new List<(DateTime Day, LunarDate Lunar, double Score, string Officer, string Comment)>();
            for (int day = 1; day <= DateTime.DaysInMonth(y, m); day++)
            {
                var dt = new DateTime(y, m, day);
                var lunar = VietLunarCalendar.ToLunar(dt);
                string officer = VietLunarCalendar.GetTrucName(dt, false);
                var (rating, comment) = VietPhongThuy.DayRating(dt, activity, age);
                // Only days rated Official go on to the avoid-lists below. Every other rating is
                // dropped here.
                bool isHoangDao = rating == VietPhongThuy.GoodDayRating.Official;
                if (!isHoangDao) continue;
                // Vietnamese folk "ngày kỵ / hoang lịch": Nguyet Ky, Duong Cong Ky, Sat Chu, Thu Tu, Doc Than.
                if (VietLunarCalendar.IsHoangLichKy(lunar.Month, lunar.Day)) continue;
                // Tam Nuong: the 3rd, 7th and 13th of each lunar month are avoided.
                if (lunar.Day is 3 or 7 or 13) continue;
                // Tuoi Kim lau: avoid days clashing with a doomed age.
                if (tuoi != null && tuoi.Contains(lunar.Day)) continue;
                double score = VietLunarCalendar.ComputeDayScore(lunar.Month, lunar.Day, officer);
                string near = VietLunarCalendar.TietGiao(dt)?.En ?? "";
                // Days within two days of a solar-term change lose 1.2 points, but only if the
                // score is at least -0.6, so already-poor days are not pushed lower. Example: 3.0
                // one day from a term becomes 1.8.
                if (near != "" && score >= -0.6 && Math.Abs((dt - VietLunarCalendar.TietGiao(dt)!.Value.At).TotalDays) <= 2)
                { score -= 1.2; }
                good.Add((dt, lunar, score, officer, comment + (near != "" ? " · " + L("gần " + near, "turn of " + near) : "")));
            }
            // The sort is by score only, highest first. List.Sort is not stable, so days with
            // equal scores may not stay in date order.
            good.Sort((a, b) => b.Score.CompareTo(a.Score));
            var top = good.Count == 0 ? L("Không có ngày phù hợp.", "No matching day found.") : L($"{good.Count} ngày phù hợp trong {m}/{y}, hiện {Math.Min(good.Count, 25)} ngày tốt nhất:", $"{good.Count} matching days in {m}/{y}; showing the best {Math.Min(good.Count, 25)}:");
            count.Text = top;
            // Only the best 25 are listed. The count line above still reports the full number of
            // matches.
            foreach (var g in good.Take(25))
            {
                // Only the displayed number is rounded and clamped to 0–100. The colour bands use
                // the raw score, so -3.4 shows 0/100 in ErrBrush and 30 shows 30/100 in OkBrush.
                int gScore = Math.Max(0, Math.Min(100, (int)Math.Round(g.Score)));
                var comment = VietLunarCalendar.HourlyComment(g.Day, g.Lunar.Day) + " · " + VietLunarCalendar.Day12TrucCanChi(g.Day);
                list.Children.Add(NumRowButton(g.Day.Day + "/" + g.Day.Month, "USCN", "LUN: " + g.Lunar.Day + "/" + g.Lunar.Month + "  ·  BĐ " + g.Officer, $"{gScore}/100", g.Score >= 1.5 ? "AccentBrush" : "TextBrush", gScore, g.Score >= 22.5 ? "OkBrush" : g.Score >= 8 ? "AccentBrush" : g.Score >= 0 ? "InfoBrush" : "ErrBrush", comment, () => { new DayDetailWindow(g.Day).Show(); }));
            }
            if (top.Length > 40) list.Children.Add(new Border { Height = 12 });
        }
#endif
        act.SelectionChanged += view.OnSelection;
        month.SelectionChanged += view.OnSelection;
        year.TextChanged += view.OnText;
        birth.TextChanged += view.OnText;
        view.Refresh();
        var input = Fields(Field(L("Việc cần làm", "Activity"), act), Field(L("Tháng", "Month"), month, 80), Field(L("Năm", "Year"), year, 90), Field(L("Năm sinh âm (không bắt buộc)", "Lunar birth year (optional)"), birth, 190));
        return Page(L("Tìm ngày tốt", "Find good days"), L("Lọc ngày hoàng đạo có Trực hợp việc hoặc hoàng lịch ghi nên làm, bỏ ngày hoàng lịch ghi kiêng, ngày kỵ (Tam nương, Nguyệt kỵ, Dương công kỵ, Sát chủ, Thụ tử) và ngày xung tuổi.", "Auspicious days with a suitable officer or an almanac recommendation, skipping days the almanac warns against, unlucky days and days clashing with your age."),
            new StackPanel { Children = { Card(input, null), count, list } });
    }

    private UIElement BuildUnits()
    {
        bool en = En;
        var group = Choices(200, LunarFolk.Groups.Select(g => en ? g.En : g.Vi).ToArray());
        var from = new ComboBox { Width = 230 };
        var to = new ComboBox { Width = 230 };
        var val = Input(160, "1");
        // When either side has no selection, the swap falls back to the first unit.
        var swap = Btn(L("⇄ Đảo chiều", "⇄ Swap"), () => { int f = from.SelectedIndex; from.SelectedIndex = to.SelectedIndex >= 0 ? to.SelectedIndex : 0; to.SelectedIndex = f >= 0 ? f : 0; }, false);
        var outBig = Tb("", 22, true, "AccentBrush", new Thickness(0, 6, 0, 2));
        var table = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var conv = new UnitsConverter { en = en, group = group, from = from, to = to, val = val, outBig = outBig, table = table };
#if false // repeat of UnitsConverter.FillUnits/Refresh in LunarToolsWindow.Views.cs
        bool filling = false;
        void FillUnits()
        {
            // When no group is selected, the first group is used.
            int gi = Math.Max(0, group.SelectedIndex);
            // The previous positions are kept, so switching groups keeps the same From/To slots
            // when they still exist in the new group.
            int keepFrom = from.SelectedIndex, keepTo = to.SelectedIndex;
            // Clearing and refilling the two unit lists fires their SelectionChanged handlers.
            // This flag makes Render return early until both lists are refilled and their indices
            // restored.
            filling = true;
            from.Items.Clear();
            to.Items.Clear();
            foreach (var u in LunarFolk.Groups[gi].Units) { from.Items.Add(u.Name(en)); to.Items.Add(u.Name(en)); }
            from.SelectedIndex = keepFrom >= 0 && keepFrom < from.Items.Count ? keepFrom : 0;
            // The default target is the second unit, or index 0 when the group has only one unit.
            // Math.Max keeps the modulo divisor at least 1.
            to.SelectedIndex = keepTo >= 0 && keepTo < to.Items.Count ? keepTo : 1 % Math.Max(1, to.Items.Count);
            filling = false;
            table.Children.Clear();
            Render();
        }
        void Render()
        {
            if (filling) return;
            var unit = LunarFolk.Groups[Math.Max(0, group.SelectedIndex)].Units;
            int a = Math.Max(0, from.SelectedIndex), b = Math.Max(0, to.SelectedIndex);
            // This guards against indices left over from a previous group that are beyond this
            // group's units.
            if (a >= unit.Length || b >= unit.Length) return;
            var source = unit[a];
            var target = unit[b];
            // Zero, negative and unparsable values are rejected. They show the prompt and leave
            // the table empty.
            if (!(VietLunarCalendar.TryParseNumberFlex(val.Text, out double value) && value > 0))
            {
                outBig.Text = L("Nhập số cần đổi", "Enter a number to convert");
                table.Children.Clear();
                return;
            }
            outBig.Text = LunarFolk.Fmt(value) + " " + source.Short + "  =  " + LunarFolk.Fmt(LunarFolk.ConvertUnits(value, source, target)) + " " + target.Short;
            table.Children.Clear();
            string currentGroup = "";
            foreach (var u in unit)
            {
                // A header is added only when Group changes. Units sharing a group must be
                // adjacent to get one header, and units with an empty group get none.
                if (u.Group != currentGroup)
                {
                    currentGroup = u.Group;
                    if (!string.IsNullOrEmpty(currentGroup)) table.Children.Add(Tb(currentGroup, 12, true, "TextMutedBrush", new Thickness(0, 8, 0, 2)));
                }
                table.Children.Add(NumRow(u.Name(en), u.Short, LunarFolk.Fmt(LunarFolk.ConvertUnits(value, source, u))));
            }
        }
        // Group changes are ignored while a refill is already running.
        group.SelectionChanged += (_, _) => { if (!filling) { FillUnits(); } };
        from.SelectionChanged += (_, _) => Render();
        to.SelectionChanged += (_, _) => Render();
        val.TextChanged += (_, _) => Render();
#endif
        group.SelectionChanged += conv.OnGroupChanged;
        from.SelectionChanged += conv.OnUnitChanged;
        to.SelectionChanged += conv.OnUnitChanged;
        val.TextChanged += conv.OnText;
        var input = new StackPanel();
        input.Children.Add(Fields(Field(L("Loại", "Type"), group), Field(L("Giá trị", "Value"), val, 160), Field(L("Từ", "From"), from), Field(L("Sang", "To"), to)));
        var swapRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(156, 0, 0, 6) };
        swapRow.Children.Add(swap);
        input.Children.Add(swapRow);
        input.Children.Add(outBig);
        conv.FillUnits();
        return Page(L("Đổi đơn vị", "Unit converter"), L("Độ dài, khối lượng (cả lạng, yến, tạ, chỉ / cây vàng), diện tích (sào, mẫu, công theo từng miền), thể tích, tốc độ, nhiệt độ.", "Length, weight (incl. Vietnamese lang, yen, ta, gold chi / tael), area (Vietnamese sao, mau, cong by region), volume, speed, temperature."),
            new StackPanel { Children = { TwoPane(Card(input, L("Đổi đơn vị", "Convert units")), Card(table, L("Ra tất cả đơn vị cùng loại", "In every unit of this type")), 1, 1) } });
    }

    private UIElement BuildNumerology()
    {
        var birth = new DatePicker { SelectedDate = new DateTime(1990, 1, 1), Width = 170 };
        var outA = new StackPanel();
        var view = new NumerologyView { outA = outA, birth = birth, en = En };
#if false // repeat of NumerologyView.Refresh in LunarToolsWindow.Views.cs
        void Calc()
        {
            outA.Children.Clear();
            // Without a date, the output panel is left empty.
            if (birth.SelectedDate is not { } d) return;
            int y = DateTime.Today.Year;
            // Digits are summed until one digit is left, but 11, 22 and 33 are kept, even in the
            // final sum. Example for 15/08/1990: 15 → 6, 8 stays 8, 1990 → 19 → 10 → 1, and 6 + 8
            // + 1 = 15 → 6.
            int Pyth(int day, int mon, int year) { int Red(int n) { while (n > 9 && n != 11 && n != 22 && n != 33) n = n.ToString(System.Globalization.CultureInfo.InvariantCulture).Sum(c => c - '0'); return n; } return Red(Red(day) + Red(mon) + Red(year)); }
            int life = Pyth(d.Day, d.Month, d.Year);
            var rows = new List<(string Item, string Value, string? Accent)> { (L("Số chủ đạo (ngày sinh)", "Life path number"), life.ToString(System.Globalization.CultureInfo.InvariantCulture), "AccentBrush") };
            // Personal years are for the current calendar year and the two after it, each using
            // the birth day and month with that year.
            for (int yy = y; yy < y + 3; yy++) rows.Add((L($"Năm cá nhân {yy}", $"Personal year {yy}"), Pyth(d.Day, d.Month, yy).ToString(System.Globalization.CultureInfo.InvariantCulture), null));
            outA.Children.Add(InfoGrid(rows));
        }
#endif
        birth.SelectedDateChanged += view.OnDate;
        view.Refresh();
        var left = new StackPanel();
        left.Children.Add(Fields(Field(L("Ngày sinh (dương lịch)", "Date of birth"), birth)));
        left.Children.Add(outA);
        var right = Tb(L("Cách tính (Pythagoras): rút gọn ngày, tháng, năm sinh thành 1 chữ số (giữ 11, 22, 33), cộng lại rồi rút gọn lần nữa. VD 15/08/1990 → 6 + 8 + 1 = 15 → 6.\nNăm cá nhân = ngày sinh + tháng sinh + năm đang xét, rút gọn còn 1–9.\nNội dung chỉ để tham khảo, giải trí.", "Method (Pythagorean): reduce day, month and year of birth to one digit (keeping 11, 22, 33), add, then reduce again. E.g. 15/08/1990 → 6 + 8 + 1 = 15 → 6.\nPersonal year = birth day + birth month + the year in question, reduced to 1–9.\nFor reference and fun only."), 13, false, "TextMutedBrush");
        return Page(L("Thần số học", "Numerology"), L("Số chủ đạo theo ngày sinh và năm cá nhân 3 năm tới.", "Life path number from your birthday and your personal year for the next 3 years."),
            new StackPanel { Children = { TwoPane(Card(left, L("Xem số của bạn", "Your numbers")), Card(right, L("Cách tính", "How it works")), 3, 2) } });
    }

    private UIElement BuildCast()
    {
        bool en = En;
        var topic = Choices(200, LunarFolk.Topics.Select(t => en ? t.En : t.Vi).ToArray());
        var outA = new StackPanel();
        void Cast()
        {
            outA.Children.Clear();
            var now = DateTime.Now;
            var lunar = VietLunarCalendar.ToLunar(now.Date);
            // Earthly-branch hour: 23:00–00:59 is Ty (0), then one branch every two hours.
            int chi = ((now.Hour + 1) / 2) % 12;
            // Next's upper bound is exclusive, so the throw is 1 to 6.
            int dice = Random.Shared.Next(1, 7);
            var que = LunarFolk.Cast(lunar, chi, dice);
            outA.Children.Add(Tb(en ? que.En : que.Vi, 26, true, que.Good ? "OkBrush" : "WarnBrush", new Thickness(0, 8, 0, 2)));
            outA.Children.Add(Tb(que.Good ? L("Quẻ tốt", "Good omen") : L("Quẻ xấu — nên thận trọng", "Bad omen — be careful"), 13, true, que.Good ? "OkBrush" : "WarnBrush", new Thickness(0, 0, 0, 6)));
            outA.Children.Add(Tb(en ? que.SumEn : que.SumVi, 14, false, "TextBrush", new Thickness(0, 0, 0, 8)));
            // When no topic is selected, the first topic is highlighted.
            int choice = Math.Max(0, topic.SelectedIndex);
            var rows = new List<(string, string, string?)>();
            for (int t = 0; t < LunarFolk.Topics.Length; t++)
                rows.Add((en ? LunarFolk.Topics[t].En : LunarFolk.Topics[t].Vi, en ? que.TopicEn[t] : que.TopicVi[t], t == choice ? "AccentBrush" : null));
            outA.Children.Add(InfoGrid(rows));
            outA.Children.Add(Tb(L($"Gieo lúc {now:HH:mm} · giờ {VietLunarCalendar.ChiName(chi, false)} · ngày {lunar.Day}/{lunar.Month} âm lịch", $"Cast at {now:HH:mm} · {VietLunarCalendar.ChiName(chi, true)} hour · lunar {lunar.Day}/{lunar.Month}"), 12, false, "TextMutedBrush", new Thickness(0, 8, 0, 0)));
        }
        var left = new StackPanel();
        left.Children.Add(Fields(Field(L("Bạn muốn hỏi về", "Ask about"), topic)));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(156, 0, 0, 4) };
        row.Children.Add(Btn(L("Gieo quẻ", "Cast"), Cast, true));
        left.Children.Add(row);
        left.Children.Add(outA);
        var right = Tb(L("Tĩnh tâm, nghĩ rõ việc muốn hỏi rồi bấm Gieo quẻ. Quẻ theo phép Tiểu Lục Nhâm (Khổng Minh): tháng + ngày âm + giờ hiện tại và một lần gieo ngẫu nhiên → 1 trong 6 quẻ: Đại An, Lưu Niên, Tốc Hỷ, Xích Khẩu, Tiểu Cát, Không Vong.\nMỗi việc chỉ nên hỏi 1 lần. Chỉ để tham khảo, giải trí.", "Calm your mind, think of your question, then press Cast. Based on Tieu Luc Nham (Khong Minh): lunar month + day + current hour and one random throw → one of 6 signs.\nAsk each question only once. For fun only."), 13, false, "TextMutedBrush");
        return Page(L("Gieo quẻ", "Fortune casting"), L("Hỏi nhanh công việc, tài lộc, tình cảm, sức khỏe, đi xa.", "A quick sign for work, money, love, health or travel."),
            new StackPanel { Children = { TwoPane(Card(left, L("Gieo một quẻ", "Cast a sign")), Card(right, L("Cách gieo", "How it works")), 3, 2) } });
    }

    private UIElement BuildDreams()
    {
        bool en = En;
        var box = new System.Windows.Controls.TextBox { MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Stretch, ToolTip = L("Gõ có dấu hoặc không dấu, VD: ran, ca, tien", "Type a keyword, e.g. snake, fish, money") };
        _dreamBox = box;
        var list = new StackPanel();
        var view = new DreamsView { list = list, box = box, en = en };
#if false // repeat of DreamsView.Refresh in LunarToolsWindow.Views.cs
        void Show()
        {
            list.Children.Clear();
            string q = box.Text.Trim();
            var found = new List<(string[] nm, string vi, string en, bool good)>();
            // An empty query skips the search and falls through to the hint text.
            if (q.Length != 0)
            {
                // The query is normalized once. Each keyword is normalized per comparison, and the
                // raw query is passed as well.
                string key = VietLunarCalendar.NormalizeForSearch(q);
                foreach (var d in LunarFolk.Dreams)
                    if (d.Item1.Any(s => LunarFolk.DreamMatches(VietLunarCalendar.NormalizeForSearch(s), key, q))) found.Add(d);
            }
            if (found.Count == 0)
            {
                list.Children.Add(Tb(q.Length == 0 ? L("Nhập từ khóa để tra ý nghĩa (ví dụ: ran, cá, tiền, chạy, bay, đám cưới).", "Type a keyword (e.g. snake, fish, money, running, flying, a wedding).")
                    : L($"Chưa có trong sổ: “{q}”. Thử từ khóa khác, ví dụ: ván, hầm (hố), thuốc, biển, mưa.", $"Not in the book yet: \"{q}\". Try another keyword, e.g. snake, fish, money, running, flying, wedding."), 12.5, false, "TextMutedBrush"));
                return;
            }
            foreach (var d in found)
                list.Children.Add(new Grid { Children = { InfoRow(en ? d.en : d.vi, d.good ? L("Điềm tốt", "Good sign") : L("Nên cẩn thận", "Be careful"), d.good ? "OkBrush" : "InfoBrush") } });
        }
#endif
        box.TextChanged += view.OnText;
        view.Refresh();
        var input = new StackPanel();
        input.Children.Add(Fields(Field(L("Bạn mơ thấy", "You dreamt of"), box)));
        input.Children.Add(list);
        var left = new StackPanel();
        left.Children.Add(Card(input, L("Giải mộng theo dân gian", "Folk dream meanings")));
        return Page(L("Sổ mơ", "Dream book"), L("Ý nghĩa giấc mơ theo quan niệm dân gian (chữ xanh: điềm tốt, chữ cam: nên cẩn thận). Chỉ để tham khảo, giải trí.", "Folk meanings of dreams (green: good sign, orange: be careful). For fun only."),
            left);
    }
}
