/*
 * Draws and drives a month view that pairs Gregorian dates with Vietnamese lunar dates, and a live
 * clock. The window's state is `_month` (the first day of the month shown), `_selected`, `_today`
 * and `_hover`. Navigation by key, click or month shift updates this state and calls `Render`,
 * which rebuilds the header, grid, detail and side panel in that order. Each day cell sends hover
 * to the detail bar, left click to selection, and right click to a menu that edits marks and
 * redraws only the grid. Failures in drawing or in opening external targets go to `Diag.Silent`
 * and are not rethrown.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SysInfoWpf.Services;

internal sealed partial class LunarCalendarWindow : Window
{
    // Liên kết văn bản: gạch chân khi hover, bấm mở đích rồi đóng cửa sổ.
    private TextBlock MakeLink(string text, string target, double size)
    {
        // Link colour comes from the palette's accent brush, so a link matches the window theme.
        var link = new TextBlock
        {
            Text = text, FontSize = size,
            Foreground = _p.Accent,
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center
        };
        link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => link.TextDecorations = null;
        // The shell opens the target with its default handler, which allows URLs as well as files.
        // The window closes whether or not the start succeeded. Marking the event handled keeps
        // the click from reaching elements underneath.
        link.MouseLeftButtonUp += (_, e) =>
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) { Diag.Silent("LunarCalendarWindow.Link", ex); }
            Close();
            e.Handled = true;
        };
        return link;
    }

    // Thẻ tác giả: cờ bên trái, tên + trang web ở giữa, mũi tên ↗ bên phải;
    // bấm thẻ mở trang web tác giả.
    private UIElement AuthorCard()
    {
        // Both tints come from the accent colour, so the card follows the theme. The hover tint is
        // stronger than the idle one, which makes the card darken slightly under the pointer.
        var idle  = Tint(_p.Accent, 0.07);
        var hover = Tint(_p.Accent, 0.15);
        var grid = new Grid();
        // There are three columns: an auto-width flag, a star column that takes the remaining
        // width for the text, and an auto-width arrow.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var flag = Flag(24);
        flag.Margin = new Thickness(0, 0, 10, 0);
        // The flag's own tooltip is cleared so the card's tooltip shows over the whole card.
        flag.ToolTip = null;
        grid.Children.Add(flag);
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = L("Tác giả: Trần Văn Bình", "By Trần Văn Bình"),
            FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = _p.Text,
        });
        // The web-address line is kept in a variable so the card's hover handlers can underline
        // it.
        var site = new TextBlock
        {
            Text = "author-site.example", FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = _p.Accent,
        };
        stack.Children.Add(site);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        var arrow = new TextBlock
        {
            Text = "↗", FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = _p.Accent,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(arrow, 2);
        grid.Children.Add(arrow);
        var card = new Border
{
    Background        = idle,
    BorderBrush       = Tint(_p.Accent, 0.30),
    BorderThickness   = new Thickness(1),
    CornerRadius      = new CornerRadius(8),
    Padding           = new Thickness(10, 6, 10, 7),
    Margin            = new Thickness(0, 8, 0, 0),
    Cursor            = Cursors.Hand,
    Child             = grid,
    ToolTip           = L("Mở trang web tác giả", "Open the author's website"),
};
        // Hover qua Background thay cho ControlTemplate.
        card.MouseEnter += (_, _) => { card.Background = hover; site.TextDecorations = TextDecorations.Underline; };
        // Leaving restores both the idle background and the plain text, undoing exactly what
        // MouseEnter set.
        card.MouseLeave += (_, _) => { card.Background = idle; site.TextDecorations = null; };
        // This click works like `MakeLink`: it opens the fixed site through the shell, logs any
        // failure silently, closes the window and stops the event.
        card.MouseLeftButtonUp += (_, e) =>
        {
            try { Process.Start(new ProcessStartInfo("https://author-site.example/") { UseShellExecute = true }); }
            catch (Exception ex) { Diag.Silent("LunarCalendarWindow.Author", ex); }
            Close();
            e.Handled = true;
        };
        return card;
    }

    // Mục chú giải: ký hiệu + nhãn.
    private UIElement LegendItem(UIElement mark, string text)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0) };
        // Alignment and margin are only applied when the mark is a `FrameworkElement`. Any other
        // `UIElement` is added as it is.
        if (mark is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center; fe.Margin = new Thickness(0, 0, 4, 0); }
        sp.Children.Add(mark);
        sp.Children.Add(new TextBlock { Text = text, FontSize = 11, Foreground = _p.Muted, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    private void ShiftMonth(int d)
    {
        // `_month` holds the first of a month, so `AddMonths` always lands on a valid first day.
        var n = _month.AddMonths(d);
        // Months whose year falls outside 1900–2199 are ignored, and state stays unchanged. That
        // range is the same one `Select` accepts.
        if (n.Year < 1900 || n.Year > 2199) return;
        _month = n;
        // Giữ ngày đang chọn ở lại khi có thể (tháng 31 ngày sang tháng 30 ngày).
        var day = Math.Min(_selected.Day, DateTime.DaysInMonth(n.Year, n.Month));
        // Example: with January 31 selected, shifting +1 into a 28-day February gives
        // `Math.Min(31, 28) = 28`, so February 28 is selected.
        _selected = new DateTime(n.Year, n.Month, day);
        Render();
    }

    private void GoToday()
    {
        // `_today` is refreshed from the system clock first, so the today highlight is correct
        // even if the date changed while the window was open.
        _today = DateTime.Today;
        _selected = _today;
        _month = new DateTime(_today.Year, _today.Month, 1);
        Render();
    }

    private void Select(DateTime d)
    {
        // Dates outside 1900–2199 are silently refused, so arrow keys stop at the range ends.
        if (d.Year < 1900 || d.Year > 2199) return;
        _selected = d;
        // The view follows the selection into another month. For example, Left on the 1st selects
        // the last day of the previous month and switches `_month` to that month's first day.
        if (d.Year != _month.Year || d.Month != _month.Month) _month = new DateTime(d.Year, d.Month, 1);
        Render();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            // Ctrl+K mở tra cứu ngày âm/dương.
            case Key.K when Keyboard.Modifiers == ModifierKeys.Control: HideNow(); LunarToolsWindow.OpenSearch(); break;
            case Key.PageUp: ShiftMonth(-1); break;
            case Key.PageDown: ShiftMonth(1); break;
            case Key.Home: GoToday(); break;
            // ← → theo ngày, ↑ ↓ nhảy đúng một tuần.
            case Key.Left: Select(_selected.AddDays(-1)); break;
            case Key.Right: Select(_selected.AddDays(1)); break;
            case Key.Up: Select(_selected.AddDays(-7)); break;
            case Key.Down: Select(_selected.AddDays(7)); break;
            // Unhandled keys return before `e.Handled` is set, so they still reach other handlers.
            default: return;
        }
        e.Handled = true;
    }

    // ---- Render ---------------------------------------------------------------

    private void Render()
    {
        // All four parts are drawn in one try. An exception in one part skips the parts after it
        // and is only logged.
        try { RenderHeader(); RenderGrid(); RenderDetail(); RenderSide(); }
        catch (Exception ex) { Diag.Silent("LunarCalendarWindow.Render", ex); }
    }

    private void RenderClock()
    {
        try
        {
            var n = DateTime.Now;
            _clock.Text = n.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Giây riêng một TextBlock.
            _clockSec.Text = n.ToString(":ss", CultureInfo.InvariantCulture);
            // `WeekDays` is indexed by `DayOfWeek`, where Sunday is 0, and gives a Vietnamese and
            // an English name.
            var (vi, en) = WeekDays[(int)n.DayOfWeek];
            // Ngày kèm thứ; bản tiếng Anh theo định dạng en-US.
            _clockDate.Text = L($"{vi}, {n.Day:00}/{n.Month:00}/{n.Year}",
                $"{en}, {CultureInfo.GetCultureInfo("en-US").DateTimeFormat.GetAbbreviatedMonthName(n.Month)} {n.Day}, {n.Year}");
            // The hour name, can-chi and auspicious tag change only when the hour changes. Caching
            // the hour in `_clockHour` skips recomputing them on every tick.
            if (n.Hour != _clockHour)
            {
                _clockHour = n.Hour;
                var h = VietLunarCalendar.HourName(n, En);
                _hourName.Text = L("Giờ " + h.name, h.name + " hour");
                _hourCanChi.Text = h.canChi;
                var good = VietLunarCalendar.IsGoodHour(n);
                _hourTag.Text = good ? L("Giờ hoàng đạo", "Auspicious") : L("Giờ hắc đạo", "Inauspicious");
                _hourTag.Foreground = good ? _p.Good : _p.Muted;
                // Auspicious hours get the Good colours. Other hours fall back to the muted text
                // and neutral chip background.
                _hourTagBox.Background = good ? _p.GoodBg : _p.ChipBg;
            }
        }
        catch (Exception ex) { Diag.Silent("LunarCalendarWindow.Clock", ex); }
    }

    private void RenderHeader()
    {
        var m = _month.Month;
        var y = _month.Year;
        // English uses the full en-US month name. Otherwise `L` picks between the Vietnamese and
        // numeric English forms.
        _title.Text = En ? $"{CultureInfo.GetCultureInfo("en-US").DateTimeFormat.GetMonthName(m)} {y}" : L($"Tháng {m} năm {y}", $"Month {m}, {y}");
        var l0 = VietLunarCalendar.ToLunar(_month);
        // `AddMonths(1).AddDays(-1)` on the first day gives the last day of the same month. For
        // example, March 1 becomes March 31, so the subtitle covers the lunar dates of the whole
        // visible month.
        var l1 = VietLunarCalendar.ToLunar(_month.AddMonths(1).AddDays(-1));
        _sub.Text = LunarSpan(l0, l1);
    }

    private static string MonthLabel(LunarDate l, bool en)
    {
        // Vietnamese uses `MonthWord` with " nhuận" for a leap month. English shows the plain
        // number with " (leap)".
        if (!en) return VietLunarCalendar.MonthWord(l.Month) + (l.Leap ? " nhuận" : "");
        return l.Month + (l.Leap ? " (leap)" : "");
    }

    private static string LunarSpan(LunarDate a, LunarDate b)
    {
        var en = En;
        if (a.Year == b.Year)
        {
            // One label is shown only when both ends share the month number and the leap flag.
            // Otherwise a dash range is shown, for example month 3 – 4.
            var span = a.Month == b.Month && a.Leap == b.Leap ? MonthLabel(a, en) : MonthLabel(a, en) + " – " + MonthLabel(b, en);
            if (!en) return $"Âm lịch: tháng {span} năm {VietLunarCalendar.YearName(a.Year)}";
            return $"Lunar month {span}, Year of the {VietLunarCalendar.YearAnimal(a.Year, true)} ({VietLunarCalendar.YearName(a.Year, true)})";
        }
        // When the month spans two lunar years, each end carries its own year name.
        if (!en) return $"Âm lịch: tháng {MonthLabel(a, false)} {VietLunarCalendar.YearName(a.Year)} – tháng {MonthLabel(b, false)} {VietLunarCalendar.YearName(b.Year)}";
        return $"Lunar month {MonthLabel(a, true)} {VietLunarCalendar.YearName(a.Year, true)} – month {MonthLabel(b, true)} {VietLunarCalendar.YearName(b.Year, true)}";
    }

    // 6 hàng × 7 cột Thứ Hai đến Chủ Nhật, bắt đầu từ Thứ Hai của tuần chứa ngày 1.
    private void RenderGrid()
    {
        _grid.Children.Clear();
        // This converts Sunday=0…Saturday=6 into days back to Monday. Sunday gives (0+6)%7 = 6,
        // Monday gives 0, and Wednesday gives 2.
        var lead = ((int)_month.DayOfWeek + 6) % 7;   // Monday-based
        var start = _month.AddDays(-lead);
        var en = En;
        // 42 cells always fit a month, because the most leading days (6) plus the longest month
        // (31) is 37. Cells outside the month are flagged so they can be faded.
        for (int i = 0; i < 42; i++)
        {
            var d = start.AddDays(i);
            _grid.Children.Add(MakeCell(d, d.Month == _month.Month, en));
        }
    }

    private UIElement MakeCell(DateTime d, bool inMonth, bool en)
    {
        var l = VietLunarCalendar.ToLunar(d);
        var ev = VietLunarCalendar.Holidays(d, l);
        var today = d == _today;
        var sel = d == _selected;
        var lunarHol = ev.Exists(h => h.Lunar);
        var majorHol = ev.Exists(h => !h.Lunar && h.Major);
        var rewardDay = VietLunarCalendar.IsNewOrFullMoonDay(l); // mùng 1 & rằm
        // Today's number is white on the day card. Otherwise a major solar holiday or a Sunday
        // uses the Sunday colour.
        var numBrush = today ? Brushes.White : ((majorHol || d.DayOfWeek == DayOfWeek.Sunday) ? _p.Sunday : _p.Text);
        // The lunar line's colour goes in this order: today's gold, then lunar holiday, then the
        // new- or full-moon day, then muted.
        var subBrush = today ? Gold : (lunarHol ? _p.Holiday : (rewardDay ? _p.Special : _p.Muted));
        // The first lunar day shows its month, with "n" for a leap month. For example, day 1 of
        // leap month 4 shows "1/4n". Other days show only the lunar day number.
        var sub = l.Day == 1 ? $"1/{l.Month}{(l.Leap ? "n" : "")}" : l.Day.ToString(CultureInfo.InvariantCulture);

        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        stack.Children.Add(new TextBlock
        {
            Text = d.Day.ToString(CultureInfo.InvariantCulture),
            FontSize = 15,
            TextAlignment = TextAlignment.Center,
            Foreground = numBrush,
            FontWeight = (today || ev.Count > 0) ? FontWeights.Bold : FontWeights.Normal,
        });
        stack.Children.Add(new TextBlock
        {
            Text = sub,
            FontSize = 10.5,
            TextAlignment = TextAlignment.Center,
            Foreground = subBrush,
            Margin = new Thickness(0, -1, 0, 0),
            FontWeight = (rewardDay || lunarHol) ? FontWeights.SemiBold : FontWeights.Normal,
        });

        // Ngày có nhắc nhở của người dùng: chấm nhỏ ở góc trên-trái ô.
        var cellGrid = new Grid();
        cellGrid.Children.Add(stack);
        // A day counts as having a reminder when `LunarReminderLogic.On` returns at least one
        // entry for it from the cached store.
        var hasReminder = LunarReminderLogic.On(LunarReminderStore.Cached(), d).Count > 0;
        if (hasReminder)
        {
            cellGrid.Children.Add(new Ellipse
            {
                Width = 6, Height = 6,
                Fill = today ? Brushes.White : _p.Mine,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(5, 5, 0, 0),
            });
        }
        // Ngày hoàng đạo: chấm nhỏ ở góc trên-phải ô.
        if (VietLunarCalendar.DayGod(d, l, false).good)
        {
            cellGrid.Children.Add(new Ellipse
            {
                Width = 5, Height = 5,
                Fill = today ? Brushes.White : _p.Good,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 5, 0),
            });
        }

        // Ngày được đánh dấu: nét màu phía dưới ô.
        var mark = LunarMarks.Get(d);
        // A negative mark means the day is unmarked. Any other value indexes `LunarMarks.Colors`.
        if (mark >= 0)
        {
            // The colour is packed as 0xRRGGBB. Shifting by 16, by 8 and by 0, then casting to
            // byte, extracts red, green and blue in turn.
            var mb = new SolidColorBrush(Color.FromRgb((byte)(LunarMarks.Colors[mark].Color >> 16),
                (byte)(LunarMarks.Colors[mark].Color >> 8), (byte)LunarMarks.Colors[mark].Color));
            // The mark brush is never changed later, so it is frozen.
            mb.Freeze();
            cellGrid.Children.Add(new Border
            {
                Height = 4, CornerRadius = new CornerRadius(2), Background = mb,
                Margin = new Thickness(9, 0, 9, 3),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            });
        }

        // The border colour goes in this order: today has none, then the selected day, then a day
        // with a reminder, then a holiday, then the plain border. Selected and reminder days get a
        // thicker 1.6 border.
        var cell = new Border
        {
            Width = 50,
            Height = 50,
            Margin = new Thickness(2),
            CornerRadius = new CornerRadius(7),
            Background = today ? DayCardBrush : _p.Panel,
            BorderBrush = today ? Brushes.Transparent
                : (sel ? _p.Accent
                : (hasReminder ? _p.Mine
                : (ev.Count > 0 ? _p.Holiday : _p.Border))),
            BorderThickness = new Thickness(today ? 0 : ((sel || hasReminder) ? 1.6 : 1)),
            // Ngày ngoài tháng hiển thị mờ (giống tờ lịch giấy): vẫn hiện để người xem
            // nhận ra tuần bắt đầu ngày thứ mấy, nhưng không chiếm sự chú ý.
            Opacity = inMonth ? 1 : 0.38,
            Cursor = Cursors.Hand,
            Child = cellGrid,
        };

        // Hover êm trên nền thẻ (màu hover của bảng chung); ô hôm nay không hover.
        if (!today)
        {
            // The palette brushes are cast to `SolidColorBrush` to read their colours. A different
            // brush type would throw, and `Render`'s catch would log it.
            var hover = ((SolidColorBrush)_p.Hover).Color;
            var clear = ((SolidColorBrush)_p.Panel).Color;
            if (sel)   // ô đang chọn: nền pha nhẹ màu nhấn
            {
                var a = ((SolidColorBrush)_p.Accent).Color;
                // The selected cell's base colour moves 14% toward the accent. For example, panel
                // red 255 with accent red 0 gives 255 + (0 − 255) × 0.14 = 219.3, truncated to
                // 219.
                clear = Color.FromArgb(255, (byte)(clear.R + (a.R - clear.R) * 0.14),
                    (byte)(clear.G + (a.G - clear.G) * 0.14), (byte)(clear.B + (a.B - clear.B) * 0.14));
            }
            // Each cell gets its own unfrozen brush, so its colour can be animated without
            // affecting other cells.
            var bg = new SolidColorBrush(clear);
            cell.Background = bg;
            // Hovering fades in over 90 ms. Leaving fades back to the cell's own base colour over
            // 160 ms, so a selected cell keeps its tint.
            cell.MouseEnter += (_, _) => bg.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(hover, TimeSpan.FromMilliseconds(90)));
            cell.MouseLeave += (_, _) => bg.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(clear, TimeSpan.FromMilliseconds(160)));
        }
        // Every cell, today included, pushes its date to the detail bar on hover.
        cell.MouseEnter += (_, _) => ShowDetailFor(d);
        cell.MouseLeftButtonUp += (_, e) => { Select(d); e.Handled = true; };
        // Marking the right click handled before opening the menu keeps it from reaching
        // ancestors.
        cell.MouseRightButtonUp += (_, e) => { e.Handled = true; ShowDayMenu(cell, d); };
        if (mark >= 0) cell.ToolTip = L("Đã đánh dấu (" + LunarMarks.Colors[mark].Name + ") — chuột phải để đổi",
            "Marked (" + LunarMarks.Colors[mark].NameEn + ") — right-click to change");
        return cell;
    }

    // Chuột phải ô ngày: đánh dấu ngày, thêm nhắc nhở cho ngày đó (giỗ/sinh nhật…),
    // mở chi tiết.
    private void ShowDayMenu(FrameworkElement target, DateTime d)
    {
        try
        {
            var en = En;
            var menu = new ContextMenu { PlacementTarget = target };
            var cur = LunarMarks.Get(d);
            var sub = new MenuItem { Header = L($"Đánh dấu ngày {d:dd/MM}", "Mark " + d.ToString("MMM d", CultureInfo.GetCultureInfo("en-US"))) };
            // Each colour in `LunarMarks.Colors` becomes a checkable item with a swatch. Only the
            // current mark is checked.
            for (int i = 0; i < LunarMarks.Colors.Length; i++)
            {
                // The loop index is copied so each click handler keeps its own colour index
                // instead of the loop's final value.
                int idx = i;
                var (name, nameEn, color) = LunarMarks.Colors[i];
                var sw = new Border
                {
                    Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color)),
                };
                var mi = new MenuItem { Header = en ? nameEn : name, Icon = sw, IsCheckable = true, IsChecked = cur == i };
                // Choosing a colour saves the mark and redraws only the grid. The header, detail
                // and side panel are unaffected.
                mi.Click += (_, _) => { LunarMarks.Set(d, idx); RenderGrid(); };
                sub.Items.Add(mi);
            }
            menu.Items.Add(sub);
            if (cur >= 0)
            {
                var rm = new MenuItem { Header = L("Bỏ đánh dấu", "Remove mark") };
                // Setting the mark to -1 clears it, which matches the unmarked value `MakeCell`
                // checks for.
                rm.Click += (_, _) => { LunarMarks.Set(d, -1); RenderGrid(); };
                menu.Items.Add(rm);
            }
            menu.Items.Add(new Separator());
            var addRem = new MenuItem { Header = L("Thêm nhắc nhở (giỗ, sinh nhật…)", "Add a reminder (anniversary, birthday…)") };
            // The calendar hides before the tools window opens on its reminders tab. The date is
            // not passed along.
            addRem.Click += (_, _) => { HideNow(); LunarToolsWindow.Open(LunarToolsWindow.Tab.Reminders); };
            menu.Items.Add(addRem);
            var det = new MenuItem { Header = L("Xem chi tiết ngày", "Day details") };
            det.Click += (_, _) => { HideNow(); LunarToolsWindow.OpenDay(d); };
            menu.Items.Add(det);
            menu.IsOpen = true;
        }
        catch (Exception ex) { Diag.Silent("LunarCalendarWindow.DayMenu", ex); }
    }

    // Cập nhật thanh chi tiết theo ô đang hover — bỏ qua nếu ngày không đổi.
    private void ShowDetailFor(DateTime? d)
    {
        // Comparing the nullable date avoids redrawing while the pointer stays within the same
        // cell.
        if (_hover == d) return;
        _hover = d;
        try { RenderDetail(); } catch (Exception ex) { Diag.Silent("LunarCalendarWindow.Hover", ex); }
    }
}
