/*
 * Builds four cards for the lunar tools window: a solar/lunar converter, a day-count calculator,
 * an age report and a couple match. Each builder creates its input controls and a local Show
 * closure that clears an output panel and rebuilds it from the current inputs. Every input-change
 * event is wired to that closure, and the closure is called once so each card opens already
 * filled. The calendar and fortune rules come from VietLunarCalendar and VietPhongThuy. This code
 * checks input ranges, picks Vietnamese or English text through L, and chooses brush keys for
 * colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SysInfoWpf.Services;

/// <summary>
/// Vietnamese Lunar tools (Lịch): the lunar/solar converter, the day-count calculator,
/// Xem tuổi — an age report modelled on Vietnamese fortune sites: Kim Lâu (cưới hỏi),
/// Hoang Ốc (làm nhà), Tam Tai and Cửu Trạch by lunar-year age, plus borrowed-age
/// suggestions and a ten-year outlook — and the couple match. Vietnamese UI adapts to the
/// app language; everything runs offline.
/// </summary>
public sealed partial class LunarToolsWindow : Window
{
    /// <summary>
    /// Every section builder below returns through this wrapper, so all four cards share the same
    /// Card call and 16-unit thickness.
    /// </summary>
    private UIElement SectionCard(UIElement content) => Card(content, null, new Thickness(16));

    private UIElement ConverterSection()
    {
        // The solar-to-lunar result goes into outSolar and the lunar-to-solar result into
        // outLunar; each Show closure clears only its own panel.
        var outSolar = new StackPanel();
        var outLunar = new StackPanel();
        var dpSolar = new DatePicker();
        dpSolar.SelectedDate = DateTime.Today;

        // Converts the picked solar date to lunar and shows two lines: the long lunar date, then
        // the weekday with the day and month names. Tb is called as text, font size, bold, brush
        // key, margin.
        void ShowSolar()
        {
            outSolar.Children.Clear();
            // A cleared DatePicker gives a null SelectedDate, which leaves the panel empty instead
            // of showing a stale result.
            if (dpSolar.SelectedDate is not DateTime d) return;
            var lun = VietLunarCalendar.ToLunar(d);
            outSolar.Children.Add(Tb(VietLunarCalendar.LongLunar(lun, En), 17, true, "ErrBrush",
                new Thickness(0, 4, 0, 4)));
            // DayName is fed the solar date, while MonthName needs the lunar month and lunar year
            // from the conversion.
            outSolar.Children.Add(Tb(L(
                $"{Weekday(d)} · ngày {VietLunarCalendar.DayName(d)} · tháng {VietLunarCalendar.MonthName(lun.Month, lun.Year)}",
                $"{Weekday(d)} · day {VietLunarCalendar.DayName(d, en: true)} · month {VietLunarCalendar.MonthName(lun.Month, lun.Year, en: true)}"),
                13, false, "TextMutedBrush", null));
        }
        // Subscribing first and then calling once keeps the initial display and later edits on the
        // same code path.
        dpSolar.SelectedDateChanged += (_, _) => ShowSolar();
        ShowSolar();

        var inA = new StackPanel { Orientation = Orientation.Horizontal };
        inA.Children.Add(new TextBlock
        {
            Text = L("Dương lịch:", "Solar:"), VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(0, 0, 8, 0),
        });
        inA.Children.Add(dpSolar);

        var card1 = new StackPanel();
        card1.Children.Add(Field(L("Dương lịch", "Solar"), inA));
        card1.Children.Add(outSolar);

        // The lunar input is a free-text year, a day combo, a month combo of plain ints 1–12 and a
        // leap-month flag; all four feed ShowLunar.
        var ly = new TextBox { Text = DateTime.Today.Year.ToString(), Width = 80 };
        var ld = new ComboBox { ItemsSource = VietLunarCalendar.DayNamesCached, SelectedIndex = 0, Width = 150 };
        ld.SetBinding(Control.HeightProperty, new System.Windows.Data.Binding("ActualHeight") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self) });
        var lm = new ComboBox { ItemsSource = Enumerable.Range(1, 12).ToArray(), SelectedIndex = 0, Width = 48 };
        lm.SetBinding(Control.HeightProperty, new System.Windows.Data.Binding("ActualHeight") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self) });
        var leap = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

        // Rebuilds the lunar-to-solar result whenever any of the four inputs changes.
        void ShowLunar()
        {
            outLunar.Children.Clear();
            // IntOf gives an int only when the text parses inside 1800–2199. Anything else,
            // including a half-typed year such as "19", shows the range warning.
            if (IntOf(ly, 1800, 2199) is not int y)
            {
                outLunar.Children.Add(Tb(L("Năm từ 1800 đến 2199.", "Year must be 1800–2199."), 13, false, "WarnBrush", null));
                return;
            }
            // The selected items are cast straight to int, so both combo item sources must hold
            // ints. ToSolar returns null when the lunar date does not exist, which leads to the
            // warning branch.
            if (VietLunarCalendar.ToSolar((int)ld.SelectedItem, (int)lm.SelectedItem, y, leap.IsChecked == true) is DateTime s)
            {
                outLunar.Children.Add(Tb($"{Weekday(s)}, {s:dd/MM/yyyy}", 17, true, "OkBrush", new Thickness(0, 4, 0, 4)));
                outLunar.Children.Add(Tb(L("Ngày " + VietLunarCalendar.DayName(s),
                    "Day " + VietLunarCalendar.DayName(s, en: true)), 13, false, "TextMutedBrush", null));
            }
            else
                outLunar.Children.Add(Tb(leap.IsChecked == true
                    ? L("Năm này không có tháng nhuận đó, hoặc tháng chỉ có 29 ngày.", "That leap month does not exist this year, or the month has only 29 days.")
                    : L("Tháng này chỉ có 29 ngày.", "This month has only 29 days."),
                    13, false, "WarnBrush", null));
        }
        ld.SelectionChanged += (_, _) => ShowLunar();
        lm.SelectionChanged += (_, _) => ShowLunar();
        ly.TextChanged += (_, _) => ShowLunar();
        // CheckBox raises Checked and Unchecked as separate events, so one handler is attached to
        // both to catch every toggle.
        RoutedEventHandler onLeap = (_, _) => ShowLunar();
        leap.Checked += onLeap;
        leap.Unchecked += onLeap;
        ShowLunar();

        var inB = new StackPanel { Orientation = Orientation.Horizontal };
        inB.Children.Add(new TextBlock
        {
            Text = L("Âm lịch:", "Lunar:"), VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(0, 0, 8, 0),
        });
        inB.Children.Add(ly);
        inB.Children.Add(ld);
        inB.Children.Add(lm);
        inB.Children.Add(leap);
        inB.Children.Add(Tb(L("nhuận", "leap"), 12, false, "TextMutedBrush", new Thickness(4, 0, 0, 0)));

        var card2 = new StackPanel();
        card2.Children.Add(Field(L("Âm lịch", "Lunar"), inB));
        card2.Children.Add(outLunar);

        // Three columns: two equal star columns for the cards with a fixed 16-unit gutter between
        // them, so the cards go in columns 0 and 2.
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        System.Windows.Controls.Grid.SetColumn(card1, 0);
        System.Windows.Controls.Grid.SetColumn(card2, 2);
        grid.Children.Add(card1);
        grid.Children.Add(card2);

        return SectionCard(grid);
    }

    private UIElement DaySpanSection()
    {
        var out1 = new StackPanel();
        // The span defaults to 1 January of the current year through today, so it first shows the
        // day of the year elapsed so far.
        var d1 = new DatePicker { SelectedDate = new DateTime(DateTime.Today.Year, 1, 1) };
        var d2 = new DatePicker { SelectedDate = DateTime.Today };

        void Show()
        {
            out1.Children.Clear();
            if (d1.SelectedDate is not DateTime a || d2.SelectedDate is not DateTime b) return;
            // Both dates are truncated with .Date and the signed difference is reduced with
            // Math.Abs, so the order of the two pickers does not matter. Example: 1 Jan to 1 Mar
            // 2024 is 60 days, shown as 8 weeks 4 days and 60 / 30.44 ≈ "2.0" months.
            int days = (b.Date - a.Date).Days;
            out1.Children.Add(Tb(L($"{Math.Abs(days)} ngày", $"{Math.Abs(days)} days"), 22, true, "AccentBrush", new Thickness(0, 4, 0, 2)));
            out1.Children.Add(Tb(L($"= {Math.Abs(days) / 7} tuần {Math.Abs(days) % 7} ngày · khoảng {Math.Abs(days) / 30.44:0.0} tháng",
                $"= {Math.Abs(days) / 7} weeks {Math.Abs(days) % 7} days · about {Math.Abs(days) / 30.44:0.0} months"), 13, false, "TextMutedBrush", null));
        }
        d1.SelectedDateChanged += (_, _) => Show();
        d2.SelectedDateChanged += (_, _) => Show();
        Show();

        var card1 = new StackPanel();
        card1.Children.Add(Field(L("Từ ngày", "From"), d1));
        card1.Children.Add(Field(L("Đến ngày", "To"), d2));
        card1.Children.Add(out1);

        var out2 = new StackPanel();
        var n3 = new TextBox { Text = "100", Width = 80 };
        var d3 = new DatePicker { SelectedDate = DateTime.Today };
        // Index 0 ("After") adds the day count and index 1 ("Before") subtracts it; ShowShift
        // reads SelectedIndex rather than the text.
        var dir = new ComboBox { ItemsSource = new[] { L("Sau", "After"), L("Trước", "Before") }, SelectedIndex = 0, Width = 110 };
        dir.SetBinding(Control.HeightProperty, new System.Windows.Data.Binding("ActualHeight") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self) });

        // Shifts the start date by n days and shows the weekday and date, plus the lunar date when
        // it is in range.
        void ShowShift()
        {
            out2.Children.Clear();
            // The count must parse in 0–100000, and both it and the start date must be present, or
            // the panel stays empty.
            if (IntOf(n3, 0, 100000) is not int n || d3.SelectedDate is not DateTime b) return;
            DateTime r;
            // DateTime.AddDays throws ArgumentOutOfRangeException when the result falls outside
            // year 1–9999. For example, 100000 days (about 274 years) after 9900 overflows, and
            // the output is then left blank.
            try { r = b.AddDays(dir.SelectedIndex == 0 ? n : -n); }
            catch (ArgumentOutOfRangeException) { return; }
            out2.Children.Add(Tb($"{Weekday(r)}, {r:dd/MM/yyyy}", 20, true, "AccentBrush", new Thickness(0, 4, 0, 2)));
            // The lunar line is limited to 1800–2199, the same year range the converter accepts.
            if (r.Year is >= 1800 and <= 2199)
                out2.Children.Add(Tb(VietLunarCalendar.LongLunar(VietLunarCalendar.ToLunar(r), En), 13, false, "TextMutedBrush", null));
        }
        n3.TextChanged += (_, _) => ShowShift();
        d3.SelectedDateChanged += (_, _) => ShowShift();
        dir.SelectionChanged += (_, _) => ShowShift();
        ShowShift();

        var inRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        inRow.Children.Add(n3);
        inRow.Children.Add(new TextBlock { Text = L("ngày kể từ", "days from"), VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("TextMutedBrush"), Margin = new Thickness(8, 0, 8, 0) });
        inRow.Children.Add(dir);

        var card2 = new StackPanel();
        card2.Children.Add(Field(L("Ngày gốc", "Start date"), d3));
        card2.Children.Add(inRow);
        card2.Children.Add(out2);

        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        System.Windows.Controls.Grid.SetColumn(card1, 0);
        System.Windows.Controls.Grid.SetColumn(card2, 2);
        grid.Children.Add(card1);
        grid.Children.Add(card2);

        return SectionCard(grid);
    }


    // ---------- Xem tuổi (Kim Lâu / Hoang Ốc / Tam Tai / Cửu Trạch) ----------

    private UIElement AgeSection()
    {
        // The inputs are the year to look at (default this year), a solar date of birth and a sex
        // choice. result holds the report, and lunarNote shows how the birth date was read.
        var forY = new TextBox { Text = DateTime.Today.Year.ToString(), Width = 90 };
        var dob = new DatePicker { SelectedDate = new DateTime(1980, 1, 1) };
        var sex = new ComboBox { ItemsSource = new[] { L("Nam", "Male"), L("Nữ", "Female") }, SelectedIndex = 0, Width = 110 };
        sex.SetBinding(Control.HeightProperty, new System.Windows.Data.Binding("ActualHeight")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self) });
        var result = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        // lunarNote sits outside result, so result.Children.Clear does not reset it; Show blanks
        // it by hand on invalid input.
        var lunarNote = Tb("", 12, false, "TextMutedBrush", new Thickness(0, 6, 0, 0));

        void Show()
        {
            result.Children.Clear();
            // Both the birth year and the year to view must be within 1900–2199 before any lunar
            // conversion runs.
            if (dob.SelectedDate is not DateTime d || d.Year < 1900 || d.Year > 2199
                || IntOf(forY, 1900, 2199) is not int year)
            {
                lunarNote.Text = "";
                result.Children.Add(Tb(L("Chọn ngày sinh và nhập năm cần xem (1900–2199).",
                    "Pick a date of birth and enter a year (1900–2199)."), 13, false, "WarnBrush", null));
                return;
            }
            // The report is keyed on the lunar birth year, not the solar one. A January birth is
            // always before Tết, so 1 January 1980 counts as lunar year 1979.
            var lun = VietLunarCalendar.ToLunar(d);
            int y = lun.Year;
            lunarNote.Text = L($"Âm lịch: {VietLunarCalendar.LongLunar(lun)} — tính theo năm âm {y} (sinh trước Tết đã tự lùi năm).",
                $"Lunar: {VietLunarCalendar.LongLunar(lun, en: true)} — uses lunar year {y} (births before Tet already count as the previous year).");
            // The view year is compared with the lunar birth year. Someone born 1 January 1980 can
            // therefore be viewed for 1979.
            if (year < y)
            {
                result.Children.Add(Tb(L("Năm cần xem phải từ năm sinh trở đi.", "The year must not be before the birth year."), 13, false, "WarnBrush", null));
                return;
            }

            bool male = sex.SelectedIndex == 1;
            // AgeReport gives the age, can-chi, animal, element and the Kim Lâu, Hoang Ốc and Tam
            // Tai verdicts for lunar birth year y seen in the year to view.
            var info = VietPhongThuy.AgeReport(y, year, En);
            int age = info.Age;
            // r9 drives both the Kim Lâu wording and the "mod 9" figure shown. Example: age 37
            // gives 37 % 9 = 1, so the text is "harms the owner".
            int r9 = age % 9;
            var (cuuName, cuuGood) = VietPhongThuy.CuuTrach(age, En);
            // Remainders other than 1, 3, 6 and 8 give an empty string. The text is printed only
            // when AgeReport reports a Kim Lâu name.
            string kimText = r9 == 1 ? L("hại bản thân gia chủ", "harms the owner")
                : r9 == 3 ? L("hại vợ / chồng", "harms the spouse")
                : r9 == 6 ? L("hại con cái", "harms the children")
                : r9 == 8 ? L("hại vật nuôi, làm ăn", "harms livestock and business")
                : "";

            result.Children.Add(Tb(L($"Tuổi {info.CanChi} ({info.Animal}) · mệnh {info.Element}",
                $"{info.CanChi} ({info.Animal}) · element {info.Element}"), 18, true, "HeaderTextBrush", null));
            result.Children.Add(Tb(L($"{age} tuổi mụ vào năm {VietLunarCalendar.YearName(year)} ({year})",
                $"Age {age} (lunar count) in {VietLunarCalendar.YearName(year, en: true)} ({year})"),
                13, false, "TextMutedBrush", new Thickness(0, 2, 0, 10)));

            // InfoGrid takes (label, value, brush key) tuples. Each verdict turns OkBrush when
            // clear and ErrBrush when struck, except Cửu Trạch, which only goes to WarnBrush
            // because it is extra reference.
            result.Children.Add(InfoGrid(new[]
            {
                (L("Kim lâu", "Kim Lau"),
                    info.KimLau == null ? L($"không phạm ({age} chia 9 dư {r9})", $"clear ({age} mod 9 = {r9})")
                    : L($"phạm {info.KimLau} — {kimText} ({age} chia 9 dư {r9})", $"{info.KimLau} — {kimText} ({age} mod 9 = {r9})"),
                    info.KimLau == null ? "OkBrush" : "ErrBrush"),
                (L("Hoang ốc", "Hoang Oc"),
                    info.HoangOcGood ? L(info.HoangOc + " — tốt", info.HoangOc + " — good")
                         : L("phạm " + info.HoangOc + " — xấu", info.HoangOc + " — bad"),
                    info.HoangOcGood ? "OkBrush" : "ErrBrush"),
                (L("Tam tai", "Tam Tai"),
                    info.TamTai ? L($"phạm (các năm {info.TamTaiYears})", $"affected (years {info.TamTaiYears})")
                          : L($"không phạm (tam tai rơi vào năm {info.TamTaiYears})",
                              $"clear (tam tai years: {info.TamTaiYears})"),
                    info.TamTai ? "ErrBrush" : "OkBrush"),
                (L("Cửu trạch", "Cuu Trach"),
                    cuuGood
                        ? L($"{cuuName} — tốt (tham khảo thêm)", $"{cuuName} — good (extra reference)")
                        : L($"{cuuName} — xấu (tham khảo thêm)", $"{cuuName} — bad (extra reference)"),
                    cuuGood ? "OkBrush" : "WarnBrush"),
            }));

            // The building chip follows GoodForBuilding. The marriage chip depends on male: only
            // when it is true does the chip show a Kim Lâu marriage verdict; otherwise it shows a
            // neutral note.
            var chips = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            chips.Children.Add(info.GoodForBuilding
                ? Chip(L("✓ Hợp làm nhà", "✓ Good for building"), "OkBrush", "OkBgBrush")
                : Chip(L("✗ Không nên đứng tên làm nhà", "✗ Avoid building in your name"), "ErrBrush", "ErrBgBrush"));
            if (male)
                chips.Children.Add(info.GoodForWedding
                    ? Chip(L("✓ Hợp cưới hỏi (không phạm Kim lâu)", "✓ Good for marriage (no Kim Lau)"), "OkBrush", "OkBgBrush")
                    : Chip(L("✗ Phạm Kim lâu cưới — nên chọn năm khác", "✗ Kim Lau for marriage — consider another year"), "ErrBrush", "ErrBgBrush"));
            else
                chips.Children.Add(Chip(L("Cưới hỏi: Kim lâu xét theo tuổi cô dâu", "Marriage: Kim Lau is checked on the bride's age"), "TextMutedBrush", "NaBgBrush"));
            result.Children.Add(chips);

            // Borrowed-age suggestions appear only when the person is not good for building that
            // year. BorrowYears is given the view year and the 25–65 age bounds, and each returned
            // birth year becomes a chip with its year name.
            if (!info.GoodForBuilding)
            {
                int[] suggest = VietPhongThuy.BorrowYears(year, 25, 65);
                result.Children.Add(Tb(
                    L($"Mượn tuổi làm nhà năm {year} — người sinh các năm sau không phạm cả 3 (nên là nam, tuổi 25–65):",
                      $"Borrow an age for {year} — people born in these years are clear of all three (ideally male, age 25–65):"),
                    13, true, "TextBrush", new Thickness(0, 12, 0, 4)));
                var borrow = new WrapPanel();
                foreach (int born in suggest)
                    borrow.Children.Add(Chip($"{born} · {VietLunarCalendar.YearName(born, En)}", "OkBrush", "OkBgBrush"));
                result.Children.Add(borrow);
            }

            // The outlook covers ten years, from the year to view through year + 9, and reruns
            // AgeReport for each one with the same lunar birth year.
            var plot = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            for (int future = year; future < year + 10; future++)
            {
                var next = VietPhongThuy.AgeReport(y, future, En);
                // The reasons gathered are Kim Lâu, Hoang Ốc and Tam Tai, the three checks behind
                // GoodForBuilding; Cửu Trạch is not included. A year with no reasons shows "clear"
                // in its tooltip.
                var reasons = new List<string>();
                if (next.KimLau != null) reasons.Add(next.KimLau);
                if (!next.HoangOcGood) reasons.Add(next.HoangOc);
                if (next.TamTai) reasons.Add(L("Tam tai", "Tam Tai"));
                // Good years get a ✓ chip in OkBrush; other years get a muted ✗ chip, and the
                // detail is only in the tooltip.
                var chip = next.GoodForBuilding
                    ? Chip($"{future} ✓", "OkBrush", "OkBgBrush")
                    : Chip($"{future} ✗", "TextMutedBrush", "NaBgBrush");
                chip.ToolTip = L($"{future} — tuổi mụ {next.Age}: ", $"{future} — age {next.Age}: ")
                    + (reasons.Count == 0 ? L("không phạm", "clear") : string.Join(", ", reasons));
                plot.Children.Add(chip);
            }

            result.Children.Add(Tb(L("10 năm tới — năm hợp làm nhà (rê chuột xem lý do):", "Next 10 years — good years to build (hover for reasons):"), 13, true, "TextBrush", new Thickness(0, 12, 0, 4)));
            result.Children.Add(plot);
            // The footer restates the counting rules (Kim Lâu remainders, the six Hoang Ốc houses,
            // Tam Tai groups, Cửu Trạch by mod 9), so its wording should change whenever those
            // rules change.
            result.Children.Add(Tb(L("Kim lâu: tuổi mụ chia 9 dư 1, 3, 6, 8. Hoang ốc: đếm tuổi mụ qua 6 cung Nhất cát, Nhì nghi, Tam địa sát, Tứ tấn tài, Ngũ thọ tử, Lục hoang ốc. Tam tai: 3 năm liên tiếp theo nhóm tuổi. Cửu trạch: tuổi mụ chia 9, chỉ tham khảo thêm. Theo quan niệm dân gian, chỉ để tham khảo.",
                "Kim Lau: lunar age mod 9 is 1, 3, 6 or 8. Hoang Oc: count the lunar age through 6 houses. Tam Tai: 3 straight years by zodiac group. Cuu Trach: lunar age mod 9, extra reference only. Folk beliefs, for reference only."),
                12, false, "TextMutedBrush", new Thickness(0, 10, 0, 0)));
        }
        // All three inputs rerun the whole report; nothing is cached between runs.
        forY.TextChanged += (_, _) => Show();
        dob.SelectedDateChanged += (_, _) => Show();
        sex.SelectionChanged += (_, _) => Show();
        Show();

        var labelMid = new Thickness(0, 0, 8, 0);
        var inRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        inRow.Children.Add(new TextBlock { Text = L("Năm xem:", "For year:"), VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextMutedBrush"), Margin = labelMid });
        inRow.Children.Add(forY);
        // The leading spaces in the label text make the gap between the year box and the sex
        // combo.
        inRow.Children.Add(new TextBlock { Text = "      " + L("Giới tính:", "Sex:"), VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("TextMutedBrush"), Margin = labelMid });
        inRow.Children.Add(sex);

        var inner = new StackPanel();
        inner.Children.Add(Field(L("Ngày sinh (dương lịch)", "Date of birth"), dob));
        inner.Children.Add(lunarNote);
        inner.Children.Add(inRow);
        inner.Children.Add(result);
        return SectionCard(inner);
    }

    private UIElement CoupleSection()
    {
        var result = new StackPanel();
        // The quote line and its closer are two italic TextBlocks created before Show, because the
        // first Show call writes to them through ShowNote.
        TextBlock noteText = Tb("", 12, false, "TextMutedBrush", new Thickness(2, 8, 0, 0));
        noteText.FontStyle = FontStyles.Italic;
        TextBlock noteCloser = Tb("", 11, false, "TextMutedBrush", new Thickness(2, 2, 0, 0));
        noteCloser.FontStyle = FontStyles.Italic;
        // Quote state shared by ShowNote, NextNote and Show: noteScore holds -1 until a couple
        // result exists, and noteIdx starts at 50. Both are handed to CoupleQuotes.Pick, and the
        // index alone to Closer.
        int noteScore = -1, noteIdx = 50;
        // Rewrites the quote in curly quotes and the closer line in the current language from
        // noteScore and noteIdx.
        void ShowNote()
        {
            var q = CoupleQuotes.Pick(noteScore, noteIdx);
            noteText.Text = "“" + (En ? q.En : q.Vi) + "”";
            var c = CoupleQuotes.Closer(noteIdx);
            noteCloser.Text = En ? c.En : c.Vi;
        }
        // Moving the index and redrawing keeps the current score, so only the quote changes.
        void NextNote() { noteIdx++; ShowNote(); }

        // Builds one partner's card: an icon tile in the given soft and strong brushes, a title,
        // the birth-date field, and the info panel that FillPersonInfo later fills.
        FrameworkElement Person(string title, string glyph, string brush, string soft,
            DatePicker dp, System.Windows.Controls.StackPanel info)
        {
            var s = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            var icon = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 10, 0),
                Background = (Brush)System.Windows.Application.Current.FindResource(soft),
                Child = new TextBlock { Text = glyph, FontSize = 18, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)System.Windows.Application.Current.FindResource(brush) },
            };
            head.Children.Add(icon);
            var t = Tb(title, 16, true, "TextBrush", null);
            t.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(t);
            s.Children.Add(head);
            s.Children.Add(Field(L("Ngày sinh (dương lịch)", "Date of birth"), dp));
            s.Children.Add(info);
            return Card(s, null, new Thickness(0));
        }

        var male = new DatePicker { SelectedDate = new DateTime(1980, 1, 1) };
        var female = new DatePicker { SelectedDate = new DateTime(1982, 1, 1) };
        var maleInfo = new StackPanel();
        var femaleInfo = new StackPanel();

        // Recomputes the match from both solar birth dates. It updates the score used by the quote
        // before redrawing it, then refills both partner panels and rebuilds the result list.
        void Show()
        {
            result.Children.Clear();
            if (male.SelectedDate is not DateTime dm || female.SelectedDate is not DateTime df)
            {
                result.Children.Add(Tb(L("Chọn ngày sinh của nam và nữ.", "Pick both dates of birth."), 13, false, "WarnBrush", null));
                return;
            }
            // CoupleByBirth takes the solar dates directly; unlike the age section, no lunar
            // conversion happens here.
            var c = VietPhongThuy.CoupleByBirth(dm, df, En);
            noteScore = c.Score;
            ShowNote();
            FillPersonInfo(maleInfo, c.Male, dm);
            FillPersonInfo(femaleInfo, c.Female, df);

            result.Children.Add(Tb(L($"Nam {c.Male.YearName}  ✕  Nữ {c.Female.YearName}",
                $"Man {c.Male.YearName}  ✕  Woman {c.Female.YearName}"), 18, true, "HeaderTextBrush", null));
            // The score bar is a 420-wide track with a fill of 420 × Score / 10. Example: a score
            // of 7 gives 294 in OkBrush, and a score of 5 gives 210 in WarnBrush (6 and up is Ok,
            // 4–5 Warn, below 4 Err).
            var grade = new Grid { Height = 10, Margin = new Thickness(0, 10, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Left, Width = 420 };
            var track = new Border { CornerRadius = new CornerRadius(5) };
            // SetResourceReference keeps a live link to the resource, so the bar follows theme
            // changes. The FindResource calls elsewhere read a brush only once.
            track.SetResourceReference(Border.BackgroundProperty, "TrackBrush");
            var fill = new Border { CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left,
                Width = 420.0 * c.Score / 10 };
            string gBrush = c.Score >= 6 ? "OkBrush" : c.Score >= 4 ? "WarnBrush" : "ErrBrush";
            fill.SetResourceReference(Border.BackgroundProperty, gBrush);
            grade.Children.Add(track);
            grade.Children.Add(fill);
            result.Children.Add(grade);
            result.Children.Add(Tb(L($"{c.Score}/10 điểm · {c.Summary}", $"{c.Score}/10 · {c.Summary}"),
                16, true, gBrush, new Thickness(0, 2, 0, 10)));
            result.Children.Add(InfoGrid(c.Items.Select(i =>
            {
                // Item colour: 3 or more points is OkBrush; exactly 2 points is OkBrush only when
                // the label is non-empty and the verdict contains "good" or "tốt" in the current
                // language; 0 points is ErrBrush; anything else passes a null brush key.
                string b = i.Points >= 3 || (i.Points == 2 && i.Label.Length > 0 &&
                    i.Verdict.Contains(En ? "good" : "tốt")) ? "OkBrush"
                    : i.Points == 0 ? "ErrBrush" : null;
                return (i.Label, i.Verdict, b);
            })));
            result.Children.Add(Tb(L("Tính trên máy theo cách các trang xem tuổi dùng: mệnh ngũ hành nạp âm, thiên can, địa chi, cung mệnh bát trạch (nam / nữ khác nhau) và thiên mệnh. Theo quan niệm dân gian, chỉ để tham khảo.",
                "Calculated offline the way Vietnamese fortune sites do: element, stem, branch, Eight Mansions life palace (differs for men and women) and palace element. Folk belief, for reference only."),
                12, false, "TextMutedBrush", new Thickness(0, 10, 0, 0)));
        }

        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Both partner panes are built before Show runs, so the first FillPersonInfo call already
        // has panels that are in the layout.
        var malePane = Person(L("Nam", "Man"), "♂", "InfoBlueBrush", "InfoBlueSoftBrush", male, maleInfo);
        var femalePane = Person(L("Nữ", "Woman"), "♀", "PinkBrush", "PinkSoftBrush", female, femaleInfo);
        Grid.SetColumn(malePane, 0);
        Grid.SetColumn(femalePane, 2);
        grid.Children.Add(malePane);
        grid.Children.Add(femalePane);

        // Either date change reruns the full match, including a new quote for the new score.
        male.SelectedDateChanged += (_, _) => Show();
        female.SelectedDateChanged += (_, _) => Show();
        Show();

        // Heart glyph on the left; the quote and closer are stacked in a one-star-column grid
        // beside it.
        var notePanel = new StackPanel { Orientation = Orientation.Horizontal };
        notePanel.Children.Add(new TextBlock
        {
            Text = "♡",
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = (Brush)System.Windows.Application.Current.FindResource("ErrBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        });
        var noteCol = new StackPanel();
        noteCol.Children.Add(noteText);
        noteCol.Children.Add(noteCloser);
        Grid.SetColumn(noteCol, 0);
        var noteGrid = new Grid { Margin = new Thickness(0, 8, 0, 2) };
        noteGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        noteGrid.Children.Add(noteCol);
        notePanel.Children.Add(noteGrid);

        // Another thought on demand: each click moves on to the next quote.
        var next = new Button
        {
            Content = L("Lời khác", "Another thought"),
            Padding = new Thickness(10, 2, 10, 2),
            FontFamily = new FontFamily("Lexend"), FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Resource references let the button pick up theme brush changes along with the rest of
        // the card.
        next.SetResourceReference(BackgroundProperty, "NaBgBrush");
        next.SetResourceReference(BorderBrushProperty, "LineBrush");
        next.SetResourceReference(ForegroundProperty, "TextMutedBrush");
        next.Click += (_, _) => NextNote();

        // Order in the card: quote, "another thought" button, the two partner panes, then the
        // match result.
        var inner = new StackPanel();
        inner.Children.Add(notePanel);
        inner.Children.Add(next);
        inner.Children.Add(grid);
        inner.Children.Add(result);
        return SectionCard(inner);
    }

}
