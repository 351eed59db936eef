/*
 * Builds the detail pane beside the calendar grid for one day. RenderDetail clears `_detail` and
 * adds two cards: a red day card with the solar date, the lunar date, cycle chips and prev/next
 * arrows, and an information card whose body depends on `_tab`. The day shown is the hovered cell
 * when `_hover` is set, otherwise `_selected`. NavArrow and the TabBar pills change that shared
 * state, then call Select or re-run RenderDetail. Each render queues FitDetail on the dispatcher
 * so the pane can grow when wrapped rows need more height.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SysInfoWpf.Services;

internal sealed partial class LunarCalendarWindow : Window
{
    /// <summary>
    /// Rebuilds everything from scratch on each call. Clearing first means repeated calls, such as
    /// hover changes or tab switches, never stack duplicate cards. The children are then added in a
    /// fixed order: day card first, information card second.
    /// </summary>
    private void RenderDetail()
    {
        _detail.Children.Clear();
        var d = _hover ?? _selected;          // a hovered grid cell previews that day; otherwise the selected one
        var en = En;
        var lunar = VietLunarCalendar.ToLunar(d);
        // Indexed by `(int)DayOfWeek`, where Sunday is 0, so WeekDays must list Sunday first.
        var (weekdayVi, weekdayEn) = WeekDays[(int)d.DayOfWeek];
        var (dayGodName, dayGodGood) = VietLunarCalendar.DayGod(d, lunar, en);
        var white = Brushes.White;

        // Day card: a "Today"/rating badge row between the prev/next arrows, then the weekday, big numeral,
        // month + year, day-of-year + week, days left in the year, and a lunar column with cycle chips.
        // Muted text is white at ~85% so it stays legible yet de-emphasized on the red card.
        var dayMuted = Frozen<Brush>(new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF)));
        var dayStack = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };

        // The badges sit on the dark-red card in every theme, so they keep their own gold/green palette
        // regardless of the calendar's skin.
        var badges = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The "Today" badge appears only when the shown day equals `_today`. The rating badge is
        // always added, with the green chip for a good day god and the glass chip otherwise.
        if (d == _today) badges.Children.Add(Chip(L("Hôm nay", "Today"), Gold, DayInk));
        badges.Children.Add(dayGodGood
            ? Chip(L($"Ngày hoàng đạo ({dayGodName})", $"Auspicious day ({dayGodName})"), GoodChip, GoodInk)
            : Chip(L($"Ngày hắc đạo ({dayGodName})", $"Inauspicious day ({dayGodName})"), GlassChip, white));

        // Prev/next arrows flank the badge row above the day card.
        var prev = NavArrow(L("‹ Trước", "‹ Prev"), -1); prev.Margin = new Thickness(0, 0, 6, 0);
        // Each arrow steps one day from whichever day is currently shown, which may be a hovered
        // preview rather than the selection.
        var next = NavArrow(L("Sau ›", "Next ›"), +1); next.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(prev, Dock.Left);
        DockPanel.SetDock(next, Dock.Right);
        var nav = new DockPanel { LastChildFill = true };
        // The arrows are added before the badges. With LastChildFill the last child, the badge
        // row, takes the middle space between the docked arrows; adding it earlier would break
        // that layout.
        nav.Children.Add(prev); nav.Children.Add(next);
        badges.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        nav.Children.Add(badges);
        dayStack.Children.Add(nav);

        // Two weighted columns (solar day, lunar info) around a 1px divider column.
        var dayGrid = new Grid();
        // The star weights 0.85 and 1.15 split the width left after the 1px divider. The solar
        // column gets 0.85/2.0 = 42.5% and the lunar column 57.5%.
        dayGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.85, GridUnitType.Star) });
        dayGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        dayGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });

        var dayStackCenter = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

        // Vietnamese weekday names are upper-cased with the vi-VN culture so their diacritics
        // follow that culture's casing. English names use invariant casing.
        var weekdayText = en ? weekdayEn.ToUpperInvariant() : weekdayVi.ToUpper(CultureInfo.GetCultureInfo("vi-VN"));
        dayStackCenter.Children.Add(new TextBlock
        {
            Text = weekdayText,
            FontSize = 12, FontWeight = FontWeights.Bold,
            Foreground = Gold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });

        var dayNum = Big(d.Day, white);
        // Sets the big day numeral's size to CellSize.
        dayNum.FontSize = CellSize;
        dayNum.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        dayStackCenter.Children.Add(dayNum);

        dayStackCenter.Children.Add(new TextBlock
        {
            Text = L($"Tháng {d.Month} năm {d.Year}", $"{CultureInfo.GetCultureInfo("en-US").DateTimeFormat.GetMonthName(d.Month)} {d.Year}"),
            FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = white,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });

        // This is the ISO-8601 week, so it can belong to the neighbouring year. For example,
        // Friday 1 Jan 2021 shows week 53.
        var isoWeek = ISOWeek.GetWeekOfYear(d);
        // For example, 1 March 2024 falls in a leap year and shows "Day 61/366".
        var dyTotal = DateTime.IsLeapYear(d.Year) ? 366 : 365;
        dayStackCenter.Children.Add(new TextBlock
        {
            Text = L($"Ngày {d.DayOfYear}/{dyTotal} · Tuần {isoWeek}", $"Day {d.DayOfYear}/{dyTotal} · Week {isoWeek}"),
            FontSize = 11, Foreground = dayMuted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        });

        var year = new DateTime(d.Year, 12, 31);
        // Counts whole days to 31 December of the same year. On 30 December this gives 1; on 31
        // December it gives 0, which switches to the "last day" text.
        var dLeft = (year - d).Days;
        dayStackCenter.Children.Add(new TextBlock
        {
            Text = dLeft == 0 ? L("Ngày cuối năm", "Last day of the year") : L($"Còn {dLeft} ngày hết năm", $"{dLeft} days left this year"),
            FontSize = 11, Foreground = dayMuted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });

        // The solar stack takes the grid's default column 0. Only the divider and the lunar stack
        // set a column explicitly.
        dayGrid.Children.Add(dayStackCenter);

        // thin divider between the solar-day and lunar-info columns
        var divider = new Border { Background = Frozen<Brush>(new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF))), Margin = new Thickness(0, 6, 0, 6) };
        Grid.SetColumn(divider, 1);
        dayGrid.Children.Add(divider);

        var lunarStack = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };

        var monthLabel = MonthLabel(lunar, en);
        var yearName = VietLunarCalendar.YearName(lunar.Year, en);
        // A month whose MonthLength is 30 or more is labelled long (30 days); anything shorter is
        // labelled short (29 days).
        var monthNoun = VietLunarCalendar.MonthLength(d) >= 30 ? L("THÁNG ĐỦ (30 NGÀY)", "LONG MONTH (30 DAYS)") : L("THÁNG THIẾU (29 NGÀY)", "SHORT MONTH (29 DAYS)");

        lunarStack.Children.Add(new TextBlock
        {
            Text = L("ÂM LỊCH · ", "LUNAR · ") + monthNoun,
            FontSize = 10.5, FontWeight = FontWeights.Bold,
            Foreground = Gold, TextTrimming = TextTrimming.CharacterEllipsis
        });
        lunarStack.Children.Add(new TextBlock
        {
            Text = L($"Ngày {lunar.Day} tháng {monthLabel}", $"Day {lunar.Day}, month {monthLabel}"),
            FontSize = 19, FontWeight = FontWeights.Bold, Foreground = white,
            TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI")
        });
        // The year name and animal both come from the lunar year, not `d.Year`. Dates before the
        // lunar new year therefore show the previous year's cycle.
        var yearAnimal = VietLunarCalendar.YearAnimal(lunar.Year, en);
        lunarStack.Children.Add(new TextBlock
        {
            Text = L($"Năm {yearName} (con {yearAnimal})", $"Year {yearName} ({yearAnimal})"),
            TextWrapping = TextWrapping.Wrap, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = dayMuted,
            Margin = new Thickness(0, 0, 0, 6)
        });

        // Ngày/Tháng/Tiết/Cung chips
        var dayName = VietLunarCalendar.DayName(d, en);
        var monthName = VietLunarCalendar.MonthName(lunar.Month, lunar.Year, en);
        var termName = VietLunarCalendar.SolarTerm(d, en);
        var cycle = new WrapPanel();
        var zodiac = LunarExtras.Zodiac(d, en);
        // In Vietnamese every chip gets a prefix word. In English the term and zodiac chips show
        // the bare name, while the day and month chips get "Day"/"Month".
        foreach (var chipText in new[] { L("Ngày " + dayName, "Day " + dayName), L("Tháng " + monthName, "Month " + monthName), L("Tiết " + termName, termName), L("Cung " + zodiac, zodiac) })
        {
            var chip = Chip(chipText, GlassChip, white);
            chip.Margin = new Thickness(0, 0, 5, 5);
            ((TextBlock)(chip.Child)).FontSize = 11;
            cycle.Children.Add(chip);
        }
        lunarStack.Children.Add(cycle);

        Grid.SetColumn(lunarStack, 2);
        dayGrid.Children.Add(lunarStack);
        dayStack.Children.Add(dayGrid);

        _detail.Children.Add(new Border
        {
            Background = DayCardBrush,
            CornerRadius = new CornerRadius(12),
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.22, Color = Color.FromRgb(0x7A, 0x10, 0x10) },
            Child = dayStack
        });

        // Information card: label/value rows on an opaque surface, bordered like the right card.
        // Hovering a grid cell previews that day here.
        var rows = new StackPanel();

        // Tab: 0 Information, 1 Feng shui.
        rows.Children.Add(TabBar());
        // Vietnamese labels get a wider column (112) than English ones (96). The same width is
        // passed to every row, so labels line up.
        var labelW = en ? 96.0 : 112.0;
        // Any `_tab` value other than 1 falls back to the information rows, so the information tab
        // is also the default.
        if (_tab == 1) FengShuiRows(rows, d, lunar, en, labelW);
        else InfoRows(rows, d, lunar, en, labelW);

        _detail.Children.Add(new Border
        {
            Background = _p.Panel,
            BorderBrush = _p.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 8, 0, 0),
            Child = rows
        });
        // Puts the information card in row 1 of `_detail`. The day card added earlier keeps the
        // default row 0.
        System.Windows.Controls.Grid.SetRow(_detail.Children[_detail.Children.Count - 1], 1);

        // Row heights differ per tab and language, so after every paint let the detail host grow to fit
        // any row that wraps.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)FitDetail);
    }

    /// <summary>Grows the detail host to fit content that wrapped taller than the height reserved for
    /// it; never shrinks it.</summary>
    // A prev/next arrow on the day card: moves the selection by step days (from the day shown).
    private Border NavArrow(string text, int step)
    {
        // Uses the same glass chip background as the unrated badges so the arrows read as part of
        // the red card.
        var b = new Border
        {
            Background = GlassChip, CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 3),
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
        };
        b.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops the click from bubbling to elements under the card.
            e.Handled = true;
            var from = _hover ?? _selected;
            // Clears the hover before selecting. Later renders prefer `_hover`, so leaving it set
            // would keep showing the old preview instead of the newly selected day.
            _hover = null;
            Select(from.AddDays(step));
        };
        return b;
    }

    /// <summary>
    /// Scheduled at Loaded priority from RenderDetail, so it normally runs after layout has given
    /// `_detail` a width. Before that, ActualWidth is 0 and it returns without changes.
    /// </summary>
    private void FitDetail()
    {
        var w = _detail.ActualWidth;
        if (w <= 0) return;
        double need = 0;
        foreach (FrameworkElement child in _detail.Children)
        {
            // Each card is measured at the pane's current width with unlimited height, so the
            // desired height includes every wrapped line.
            child.Measure(new Size(w, double.PositiveInfinity));
            need += child.DesiredSize.Height;
        }
        // Grows only when content exceeds the current Height by more than half a pixel, rounding
        // up; for example, 412.3 becomes 413. If Height is NaN the comparison is false and nothing
        // changes.
        if (need > _detail.Height + 0.5) _detail.Height = Math.Ceiling(need);
    }

    /// <summary>Two-pill tab strip (Details / Feng shui) at the top of the information card.</summary>
    private FrameworkElement TabBar()
    {
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 3) };
        // Builds exactly two pills, for tab indices 0 and 1.
        for (var t = 0; t < 2; t++)
        {
            // The loop variable is copied per iteration because a C# for loop shares one `t`
            // across iterations. Without the copy every click handler would see `t` after the
            // loop, which is 2.
            var index = t;
            var active = index == _tab;
            var pill = new Border
            {
                Background = active ? _p.Accent : Tint(_p.Accent, 0.10),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 2, 10, 3),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = index == 1 ? L("Phong thủy", "Feng shui") : L("Thông tin", "Details"),
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = active ? _p.OnAccent : _p.Accent
                }
            };
            pill.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                // Clicking the already-active tab does nothing, which avoids a needless rebuild.
                if (_tab == index) return;
                _tab = index;
                // Exceptions from the re-render are caught and passed to Diag.Silent instead of
                // escaping the mouse handler.
                try { RenderDetail(); } catch (Exception ex) { Diag.Silent("LunarCalendarWindow.Tab", ex); }
            };
            bar.Children.Add(pill);
        }
        return bar;
    }

    /// <summary>The per-day "Feng shui" tab: officer + star, what suits and what to avoid, travel
    /// directions, matching and clashing ages, good departure hours and unlucky-day notes.</summary>
    private void FengShuiRows(StackPanel rows, DateTime d, LunarDate l, bool en, double labelW)
    {
        // Maps a signed rating to a word: positive is good, negative is bad, zero is neutral. The
        // star's boolean is turned into 1 or -1, so a star is never neutral; only the officer's
        // rating can be zero.
        string Rate(int r) => r > 0 ? L("tốt", "good") : r < 0 ? L("xấu", "bad") : L("bình thường", "neutral");

        var officer = VietPhongThuy.TrucOf(d, l, en);
        var (star, starGood) = VietPhongThuy.StarOf(d, en);
        var officerMeaning = LunarExplain.TrucMeaning(VietPhongThuy.TrucIndex(d, l), en);
        var starRate = Rate(starGood ? 1 : -1);
        // The row colour follows the officer's rating alone, using the same three-way split as
        // Rate. The star does not affect the colour.
        InfoRow(rows, officer.Rating > 0 ? _p.Good : officer.Rating < 0 ? _p.Holiday : _p.Muted,
            L("Trực · Sao", "Officer · Star"),
            L($"Trực {officer.Name} ({Rate(officer.Rating)}) · sao {star} ({Rate(starGood ? 1 : -1)})",
              $"{officer.Name} ({Rate(officer.Rating)}) · star {star} ({Rate(starGood ? 1 : -1)})"),
            labelW, new RowHelp(
                L($"Trực {officer.Name}: {officerMeaning}\nSao {star}: sao {starRate}.",
                  $"{officer.Name}: {officerMeaning}\nStar {star}: a {starRate} star."),
                L("Mỗi ngày ứng với 1 trong 12 \"Trực\" (Kiến, Trừ, Mãn, Bình, Định, Chấp, Phá, Nguy, Thành, Thu, Khai, Bế), xoay vòng theo tháng. Mỗi ngày cũng ứng với 1 trong 28 sao (Nhị thập bát tú), có sao tốt, sao xấu.",
                  "Each day falls on one of 12 \"Officers\" that cycle through the month, and on one of the 28 lunar mansions (stars), some good and some bad."),
                L("Trực và sao cùng tốt → ngày đẹp cho việc lớn. Cùng xấu → nên dời việc quan trọng sang ngày khác.",
                  "Both good → a fine day for big plans. Both bad → move important plans to another day.")));
        // The "Good for" and "Avoid" rows show the officer's text unchanged and repeat it inside
        // their help sentence.
        InfoRow(rows, _p.Good, L("Nên làm", "Good for"), officer.Good, labelW, new RowHelp(
            L("Hôm nay hợp: " + officer.Good + ".", "Today suits: " + officer.Good + "."),
            L("Những việc hợp với Trực của ngày theo sách lịch cổ.", "Activities that suit the day's Officer according to old almanacs."),
            L("Định làm việc lớn (khai trương, cưới hỏi, động thổ, chuyển nhà…) thì chọn ngày có việc đó trong mục \"Nên làm\".",
              "For a big event (opening, wedding, groundbreaking, moving house…), pick a day that lists it under \"Good for\".")));
        InfoRow(rows, _p.Holiday, L("Kiêng", "Avoid"), officer.Avoid, labelW, new RowHelp(
            L("Hôm nay nên tránh: " + officer.Avoid + ".", "Avoid today: " + officer.Avoid + "."),
            L("Những việc nên tránh theo Trực của ngày (quan niệm dân gian).", "Activities best avoided according to the day's Officer (folk belief)."),
            L("Việc không thể dời thì bắt đầu vào giờ hoàng đạo (xem thẻ Thông tin).", "If it cannot be moved, start it in an auspicious hour (see the Info tab).")));

        // Takes the two travel directions for the day; the wealth direction also drives the
        // practical tip in the help text.
        var (luckDir, wealthDir) = VietPhongThuy.Directions(d, en);
        InfoRow(rows, _p.Accent, L("Xuất hành", "Travel"), L("Hỷ thần " + luckDir + " · Tài thần " + wealthDir, "Joy " + luckDir + " · Wealth " + wealthDir), labelW,
            new RowHelp(
                L($"Đi cầu may: hướng {luckDir}. Đi cầu tài lộc, làm ăn: hướng {wealthDir}.",
                  $"For luck: head {luckDir}. For money and business: head {wealthDir}."),
                L("Hướng nên đi khi ra khỏi nhà làm việc quan trọng. Hỷ thần mang lại niềm vui, may mắn; Tài thần mang lại tiền tài.",
                  "The direction to head first when leaving home for something important. The Joy god brings happiness and luck; the Wealth god brings money."),
                L("Bước ra cửa, đi về hướng " + wealthDir + " một đoạn trước rồi mới rẽ đi tiếp.",
                  "Step out and walk " + wealthDir + " a little before turning towards where you are going.")));

        // The matching ages are a list joined with commas, while the clash is a single value shown
        // as is.
        var (match, clash) = VietPhongThuy.Ages(d, en);
        var matchS = string.Join(", ", match);
        InfoRow(rows, _p.Special, L("Tuổi", "Zodiac ages"), L("Hợp " + matchS + " · Xung " + clash, "Match " + matchS + " · Clash " + clash), labelW,
            new RowHelp(
                L($"Người tuổi {matchS}: hôm nay thuận lợi. Người tuổi {clash}: nên tránh việc lớn.",
                  $"People born in a {matchS} year: a good day. People born in a {clash} year: avoid big plans."),
                L("\"Tuổi\" là con giáp của năm sinh (Tý, Sửu, Dần…). Mỗi ngày hợp với vài tuổi và xung với 1 tuổi.",
                  "Your zodiac age is the animal of your birth year (Rat, Ox, Tiger…). Each day matches some ages and clashes with one."),
                L("Không biết mình tuổi gì? Bấm nút \"Xem tuổi\" bên dưới lịch.",
                  "Not sure of yours? Use the \"Age\" button below the calendar.")));

        // Lý Thuần Phong departure hours, good ones only.
        var lyArr = VietPhongThuy.LyThuanPhong(l, en).Where(r => r.Item5).Select(r => r.Item1 + " (" + r.Item4 + ")");
        // Each kept entry is formatted as "Item1 (Item4)". If no tuple has Item5 set, the joined
        // string is empty and the row still appears with an empty value.
        var lyThuan = string.Join(", ", lyArr);
        InfoRow(rows, _p.Good, L("Giờ xuất hành", "Departure hours"), lyThuan, labelW,
            new RowHelp(
                L("Giờ tốt để ra khỏi nhà hôm nay: " + lyThuan + ".",
                  "Good hours to set out today: " + lyThuan + "."),
                L("Cách chọn giờ đi theo Lý Thuần Phong (chỉ hiện giờ tốt): Đại an = rất yên ổn, mọi việc suôn sẻ; Tốc hỷ = tin vui đến nhanh; Tiểu cát = khá tốt, có lộc nhỏ.",
                  "Departure hours by the Ly Thuan Phong method (good hours only): Great Peace = very smooth; Quick Joy = good news comes fast; Small Luck = fairly good, a small gain."),
                L("Giờ âm lịch: Tý 23–1 giờ · Sửu 1–3 · Dần 3–5 · Mão 5–7 · Thìn 7–9 · Tỵ 9–11 · Ngọ 11–13 · Mùi 13–15 · Thân 15–17 · Dậu 17–19 · Tuất 19–21 · Hợi 21–23.",
                  "Lunar hours: Rat 23–1 · Ox 1–3 · Tiger 3–5 · Cat 5–7 · Dragon 7–9 · Snake 9–11 · Horse 11–13 · Goat 13–15 · Monkey 15–17 · Rooster 17–19 · Dog 19–21 · Pig 21–23.")));

        // The warning note is added only when at least one bad-day note exists; otherwise the tab
        // ends with the departure-hours row.
        var badDays = VietPhongThuy.BadDayNotes(d, l, en);
        if (badDays.Count > 0)
            Note(rows, "⚠ " + L("Ngày kỵ: " + string.Join(", ", badDays) + " — tránh việc lớn",
                                "Unlucky: " + string.Join(", ", badDays) + " — avoid big plans"), _p.Holiday);
    }

    /// <summary>
    /// Builds a RowHelp with the same three-text shape as the help used by the other rows: the
    /// given value first, then a fixed explanation and a tip about adding reminders.
    /// </summary>
    private RowHelp ComingUpHelp(string value) => new(value,
        L("Ngày lễ hoặc ngày nhắc của bạn (giỗ, sinh nhật…) gần nhất kể từ ngày đang chọn.",
          "The nearest holiday or personal reminder (anniversary, birthday…) after the selected day."),
        L("Thêm ngày giỗ, sinh nhật ở nút \"Nhắc ngày giỗ, sinh nhật\" bên dưới lịch.",
          "Add anniversaries and birthdays with the \"Reminders\" button below the calendar."));
}
