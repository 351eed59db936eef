/*
 * Builds the pages and shared pieces of the lunar tools window: the sidebar footer, small control
 * factories, a scrolling page frame, key/value grids, chips, a two-column layout that reflows when
 * the window is narrow, reminder badges and banners, the Day page and the Reminders page. Every
 * colour is a resource key resolved with SetResourceReference, so a theme swap restyles built
 * controls. The Day page runs through the date picker: Shift, SelectDay and the toolbar buttons
 * only set its date, and its change event calls BuildDayResult. The Reminders page stores its
 * controls in window fields, and then RefreshList and Edit(null) run once they all exist.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SysInfoWpf.Services;

public sealed partial class LunarToolsWindow
{
    /// Dòng phiên bản và tác giả ở cuối thanh bên.
    private FrameworkElement BuildFooter(string ver)
    {
        // The 6px left margin indents the footer text; the divider and button below cancel it with
        // -6 so they span the full sidebar width.
        var stack = new StackPanel { Margin = new Thickness(6, 10, 0, 0) };
        var line = new Border { Height = 1, Margin = new Thickness(-6, 0, 0, 10) };
        // A resource reference rather than a fixed brush, so the divider follows theme changes.
        line.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        stack.Children.Add(line);
        stack.Children.Add(Tb("EVVOVO " + ver, 12.5, true, "TextMutedBrush"));
        stack.Children.Add(Tb(L("Tác giả: Trần Minh Khoa", "By Trần Minh Khoa"), 12.5,
            false, "TextBrush", new Thickness(0, 2, 0, 0)));
        var site = Tb("author-site.example ↗", 12.5, true, "AccentBrush", new Thickness(0, 2, 0, 0));
        site.Cursor = Cursors.Hand;
        site.ToolTip = L("Mở trang web EVVOVO", "Open the EVVOVO website");
        // The link underlines only while hovered, and a left-button release opens the site through
        // OpenUri.
        site.MouseEnter += (_, _) => site.TextDecorations = TextDecorations.Underline;
        site.MouseLeave += (_, _) => site.TextDecorations = null;
        site.MouseLeftButtonUp += (_, _) => OpenUri("https://author-site.example/");
        stack.Children.Add(site);
        // Primary button that opens the main app window through OpenMainApp; it is stretched and
        // pulled left by 6px like the divider.
        var back = Btn(L("Mở EVVOVO", "Open EVVOVO"), OpenMainApp, primary: true);
        back.HorizontalAlignment = HorizontalAlignment.Stretch;
        back.Margin = new Thickness(-6, 12, 0, 0);
        back.ToolTip = L("Mở cửa sổ chính EVVOVO (kiểm tra máy, công cụ, cài đặt)",
            "Open the main EVVOVO window (checks, tools, settings)");
        stack.Children.Add(back);
        // The whole footer goes into _navLabels, so whatever the window does to that list also
        // reaches the footer.
        _navLabels.Add(stack);
        return stack;
    }

    /// <summary>
    /// Items are the ints from..to inclusive, and the selection is clamped into range, e.g.
    /// Numbers(1, 31, 40) selects 31. Math.Clamp throws when from &gt; to.
    /// </summary>
    private static ComboBox Numbers(int from, int to, int sel, double w = 76)
    {
        var c = new ComboBox { Width = w };
        for (int i = from; i <= to; i++) c.Items.Add(i);
        c.SelectedItem = Math.Clamp(sel, from, to);
        return c;
    }

    /// <summary>
    /// Preselects the first item, so a new form always shows the first choice.
    /// </summary>
    private static ComboBox Choices(double w, params string[] items)
    {
        var c = new ComboBox { Width = w };
        foreach (var it in items) c.Items.Add(it);
        c.SelectedIndex = 0;
        return c;
    }

    private static TextBox Input(double w, string text = "")
        => new() { Width = w, Text = text };

    /// <summary>
    /// Returns null for text that is not an integer or falls outside the inclusive range;
    /// surrounding spaces are trimmed first, so " 2024 " with 1..9999 gives 2024.
    /// </summary>
    private static int? IntOf(TextBox t, int min, int max)
    {
        if (!int.TryParse(t.Text.Trim(), out var v) || v < min || v > max) return null;
        return v;
    }

    /// <summary>
    /// Stacks heading, subtitle and body in a panel capped at 1160px wide inside a ScrollViewer.
    /// Horizontal scrolling is disabled, so content wraps to the viewport instead of widening it.
    /// </summary>
    private UIElement Page(string title, string desc, UIElement body)
    {
        var panel = new StackPanel { Margin = new Thickness(28, 22, 28, 28), MaxWidth = 1160,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        var heading = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap };
        // Theme styles are used when found; without PageSub the subtitle gets wrapping and spacing
        // directly, and a null desc shows as empty.
        if (TryFindResource("PageTitle") is Style t) heading.Style = t;
        panel.Children.Add(heading);
        var sub = new TextBlock { Text = desc ?? "" };
        if (TryFindResource("PageSub") is Style s) sub.Style = s;
        else { sub.TextWrapping = TextWrapping.Wrap; sub.Margin = new Thickness(0, 4, 0, 14); }
        panel.Children.Add(sub);
        panel.Children.Add(body);
        return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = panel };
    }

    /// <summary>
    /// Key column fixed at 150px, value column takes the rest; each tuple adds one auto-height row,
    /// and a null brush falls back to TextBrush.
    /// </summary>
    private static Grid InfoGrid(IEnumerable<(string Key, string Value, string? Brush)> rows)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int r = 0;
        foreach (var (k, v, b) in rows)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var key = Tb(k, 13.5, false, "TextMutedBrush", new Thickness(0, 4, 12, 4));
            var val = Tb(v, 13.5, true, b ?? "TextBrush", new Thickness(0, 4, 0, 4));
            Grid.SetRow(key, r); Grid.SetRow(val, r);
            Grid.SetColumn(val, 1);
            g.Children.Add(key); g.Children.Add(val);
            r++;
        }
        return g;
    }

    /// <summary>
    /// fg and bg are resource keys, not brushes; the rounded pill takes its background from bg and
    /// its bold text colour from fg.
    /// </summary>
    private Border Chip(string text, string fg, string bg)
    {
        var b = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 2, 9, 3),
            Margin = new Thickness(0, 0, 6, 4), Child = Tb(text, 12.5, true, fg) };
        b.SetResourceReference(Border.BackgroundProperty, bg);
        return b;
    }

    /// Hai khối đặt cạnh nhau, xếp lại thành một cột khi cửa sổ hẹp.
    private Grid TwoPane(UIElement a, UIElement b, double ratioA = 1.0, double ratioB = 1.0)
    {
        // Layout drops all row and column definitions and places the two children again: narrow
        // stacks a above b in one column, wide puts them side by side with star widths in
        // ratioA:ratioB.
        var g = new Grid();
        void Layout(bool narrow)
        {
            g.ColumnDefinitions.Clear();
            g.RowDefinitions.Clear();
            if (narrow)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(a, 0); Grid.SetColumn(a, 0);
                Grid.SetRow(b, 1); Grid.SetColumn(b, 0);
            }
            else
            {
                // With ratios 1.0 and 1.15, as the Reminders page uses, a gets 1/2.15 ≈ 46.5% of
                // the width and b about 53.5%.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratioA, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ratioB, GridUnitType.Star) });
                Grid.SetRow(a, 0); Grid.SetColumn(a, 0);
                Grid.SetRow(b, 0); Grid.SetColumn(b, 1); Grid.SetColumnSpan(b, 1);
            }
        }
        g.Children.Add(a);
        g.Children.Add(b);
        // Held in one variable so the same handler is both added and removed on the window's
        // NarrowChanged event.
        Action<bool> onChange = Layout;
        // Lays out once for the window's current width before the grid is shown.
        Layout(_narrow);
        NarrowChanged += onChange;
        // Removing before adding keeps a reloaded grid from subscribing twice; unloading
        // unsubscribes so a page no longer shown stops being laid out and is not held by the
        // window's event.
        g.Loaded += (_, _) => { NarrowChanged -= onChange; NarrowChanged += onChange; };
        g.Unloaded += (_, _) => NarrowChanged -= onChange;
        return g;
    }

    /// <summary>
    /// English names come from the invariant culture (e.g. "Monday"); otherwise the Vietnamese
    /// names below are used.
    /// </summary>
    private static string Weekday(DateTime d) => En ? d.ToString("dddd", System.Globalization.CultureInfo.InvariantCulture) : WeekdayVi(d.DayOfWeek);

    /// <summary>
    /// The default arm covers Sunday.
    /// </summary>
    private static string WeekdayVi(DayOfWeek w) => w switch
    {
        DayOfWeek.Monday => "Thứ Hai", DayOfWeek.Tuesday => "Thứ Ba", DayOfWeek.Wednesday => "Thứ Tư",
        DayOfWeek.Thursday => "Thứ Năm", DayOfWeek.Friday => "Thứ Sáu", DayOfWeek.Saturday => "Thứ Bảy",
        _ => "Chủ Nhật",
    };

    /// Ô vuông bo góc mang biểu tượng của loại ngày nhắc.
    private static Border KindBadge(ReminderKind k, double size = 38)
    {
        // The icon text is KindIcon without its trailing space. Font size and corner radius scale
        // with size: at 38 the glyph is 19 and the radius about 10.6.
        var (fg, bg) = KindColors(k);
        var icon = new TextBlock { Text = KindIcon(k).Trim(), FontSize = size * 0.5,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The method is static, so the optional TipFont is looked up app-wide through
        // Application.Current.
        if (Application.Current?.TryFindResource("TipFont") is FontFamily font) icon.FontFamily = font;
        var b = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.28),
            BorderThickness = new Thickness(1.5), Child = icon, VerticalAlignment = VerticalAlignment.Center };
        b.SetResourceReference(Border.BackgroundProperty, bg);
        b.SetResourceReference(Border.BorderBrushProperty, fg);
        return b;
    }

    /// <summary>
    /// Returns resource key pairs; any kind not listed, including future ones, uses the OK colours.
    /// </summary>
    private static (string Fg, string Bg) KindColors(ReminderKind k) => k switch
    {
        ReminderKind.DeathAnniversary => ("WarnBrush", "WarnBgBrush"),
        ReminderKind.Birthday => ("ErrBrush", "ErrBgBrush"),
        ReminderKind.Anniversary => ("AccentBrush", "AccentSoftBrush"),
        _ => ("OkBrush", "OkBgBrush"),
    };

    /// <summary>
    /// Badge in an auto-width left column, the title in the kind's colour beside it, and a second
    /// line only when sub is non-empty. A 4px left border in the kind colour marks the kind.
    /// </summary>
    private static Border ReminderBanner(LunarReminder r, string sub)
    {
        var (fg, bg) = KindColors(r.Kind);
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(KindBadge(r.Kind, 34));
        var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Tb(r.Title, 14, true, fg));
        if (!string.IsNullOrEmpty(sub)) text.Children.Add(Tb(sub, 12.5, false, "TextBrush"));
        Grid.SetColumn(text, 1);
        g.Children.Add(text);
        var b = new Border { Child = g, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(4, 1, 1, 1), Padding = new Thickness(8, 7, 10, 7),
            Margin = new Thickness(0, 8, 0, 0) };
        b.SetResourceReference(Border.BackgroundProperty, bg);
        b.SetResourceReference(Border.BorderBrushProperty, fg);
        return b;
    }

    /// <summary>
    /// The trailing space lets the icon prefix a title directly; KindBadge trims it off.
    /// </summary>
    private static string KindIcon(ReminderKind k) => k switch
    {
        ReminderKind.Anniversary => "💞 ",
        ReminderKind.Birthday => "🎂 ",
        ReminderKind.DeathAnniversary => "🕯 ",
        _ => "📌 ",
    };

    /// <summary>Where BuildDayResult draws the day shown on the Day page.</summary>
    private StackPanel? _resultDay;

    /// <summary>Moves the Day page n days from the shown day (from today when the picker is empty).</summary>
    private void Shift(int days) => SelectDay((_dayPicker?.SelectedDate ?? DateTime.Today).AddDays(days));

    /// <summary>Shows one day on the Day page; the picker's change event rebuilds the result.</summary>
    private void SelectDay(DateTime day)
    {
        // Only sets the picker; its SelectedDateChanged handler rebuilds the result. Picking the
        // date already shown changes nothing and triggers no rebuild, and before BuildDay creates
        // the picker the call does nothing.
        if (_dayPicker != null) _dayPicker.SelectedDate = day.Date;
    }

    /// <summary>One calendar's cell on the Day page: a small caption, the big day number and two lines under it.</summary>
    private static FrameworkElement DateIconCell(string caption, string day, string line1, string line2, string brush)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        sp.Children.Add(Tb(caption, 12, true, brush));
        sp.Children.Add(Tb(day, 44, true, brush));
        sp.Children.Add(Tb(line1, 13.5, true, "TextBrush"));
        sp.Children.Add(Tb(line2, 12, false, "TextMutedBrush"));
        return sp;
    }

    private UIElement BuildDay()
    {
        var stack = new StackPanel();
        // The date is set before the change handler is attached, which is why BuildDayResult is
        // called explicitly further down.
        _dayPicker = new DatePicker { SelectedDate = DateTime.Today, Width = 170 };

        var toolbar = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        toolbar.Children.Add(Field(L("Chọn ngày (dương lịch)", "Pick a date (solar)"), _dayPicker, 0));
        var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 10) };
        nav.Children.Add(Btn(L("‹ Hôm trước", "‹ Previous"), () => Shift(-1)));
        nav.Children.Add(Btn(L("Hôm nay", "Today"), () => SelectDay(DateTime.Today), primary: true));
        nav.Children.Add(Btn(L("Hôm sau ›", "Next ›"), () => Shift(1)));
        toolbar.Children.Add(nav);
        stack.Children.Add(toolbar);

        _resultDay = new StackPanel();
        stack.Children.Add(_resultDay);

        _dayPicker.SelectedDateChanged += (_, _) =>
        {
            // A cleared picker has no date, and the last result stays on screen.
            if (_dayPicker.SelectedDate is {} d) BuildDayResult(d);
        };
        BuildDayResult(DateTime.Today);
        return Page(L("Xem ngày", "Day details"),
            L("Toàn bộ thông tin lịch vạn niên của một ngày: âm dương, can chi, giờ tốt, phong thủy, việc nên làm và kiêng.",
              "Everything about a day: lunar date, stems and branches, good hours, feng shui, what to do and avoid."),
            stack);
    }

    /// Dữ liệu chỉ đọc từ đĩa lần đầu cần đến.
    private LunarReminderData EnsureData()
    {
        // Loads from disk only on first use and records the store's last-write stamp together with
        // it, so both always describe the same load.
        if (_data == null)
        {
            _data = LunarReminderStore.Load();
            _dataStamp = LunarReminderStore.LastWrite();
        }
        return _data;
    }

    // ---------- Nhắc ngày giỗ / sinh nhật ----------

    private UIElement BuildReminders()
    {
        // Each build replaces _list, _before and _editing, so references to controls from an
        // earlier build of this page are dropped.
        EnsureData();
        _list = new StackPanel();
        _before = new List<(int, CheckBox)>();
        _editing = null;

        // Cột trái: danh sách đã lưu.
        var listCol = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = false };
        head.Children.Add(Tb(L("Ngày đã lưu", "Saved dates"), 15, true));
        // Edit(null) resets the form for a new entry.
        var add = Btn(L("+ Thêm ngày", "+ Add date"), () => Edit(null), primary: true);
        add.Margin = new Thickness(0);
        DockPanel.SetDock(add, Dock.Right);
        head.Children.Add(add);
        listCol.Children.Add(head);
        listCol.Children.Add(_list);

        var left = new StackPanel();
        left.Children.Add(Card(listCol));
        left.Children.Add(BuildGeneral());

        // Cột phải: biểu mẫu thêm/sửa.
        var form = new StackPanel();
        _formTitle = Tb("", 15, true, "HeaderTextBrush", new Thickness(0, 0, 0, 10));
        form.Children.Add(_formTitle);
        _title = new TextBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        form.Children.Add(Field(L("Tên (VD: Giỗ ông nội, Sinh nhật mẹ)", "Name (e.g. Grandpa's anniversary)"), _title, 200));
        _kind = new ComboBox { Width = 190 };
        // Kinds are listed in enum order, so a combo index matches an enum position; the kind
        // handler below depends on this.
        foreach (var k in (ReminderKind[])Enum.GetValues(typeof(ReminderKind)))
            _kind.Items.Add(LunarReminderLogic.KindName(k, En));
        _repeat = Choices(170, L("Hằng năm", "Every year"), L("Hằng tháng", "Every month"),
            L("Một lần", "Once"));
        form.Children.Add(Fields(Field(L("Loại", "Type"), _kind), Field(L("Lặp lại", "Repeat"), _repeat)));

        _lunar = new RadioButton { Content = L("Âm lịch", "Lunar"), GroupName = "lt_basis", Margin = new Thickness(0, 0, 18, 0) };
        _solar = new RadioButton { Content = L("Dương lịch", "Solar"), GroupName = "lt_basis" };
        var basis = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        basis.Children.Add(_lunar);
        basis.Children.Add(_solar);
        // Day runs 1–31 for every month; the combo alone does not check whether the day fits the
        // month.
        _day = Numbers(1, 31, 1, 76);
        _month = Numbers(1, 12, 1, 76);
        _year = Input(90);
        _leap = new CheckBox { Content = L("Tháng nhuận", "Leap month"), Margin = new Thickness(0, 6, 0, 0) };
        form.Children.Add(Fields(Field(L("Theo lịch", "Calendar"), basis, 190),
            Field(L("Ngày", "Day"), _day, 80), Field(L("Tháng", "Month"), _month, 80),
            Field(L("Năm gốc", "Base year"), _year, 90), Field(" ", _leap, 100)));
        form.Children.Add(Tb(L("Năm gốc = năm mất / năm sinh, để tự tính \"giỗ lần thứ N\", \"tròn N tuổi\". Bỏ trống nếu không rõ. Nhắc một lần thì là năm diễn ra.",
            "Base year = year of death / birth, used to count anniversaries and ages. Optional. For one-time reminders it is the event year."),
            12, false, "TextMutedBrush", new Thickness(0, -4, 0, 10)));

        var bf = new WrapPanel();
        // Each checkbox is stored in _before with its day offset; 0 means on the day itself.
        int[] offsets = { 0, 1, 2, 3, 7, 14 };
        foreach (var off in offsets)
        {
            var cb = new CheckBox { Content = off == 0 ? L("Đúng ngày", "On the day") : L($"Trước {off} ngày", $"{off} days before"),
                Margin = new Thickness(0, 0, 16, 6) };
            _before.Add((off, cb));
            bf.Children.Add(cb);
        }
        form.Children.Add(Field(L("Nhắc khi nào", "Remind me"), bf, 200));

        _hour = Numbers(0, 23, 7, 70);
        _minute = new ComboBox { Width = 70 };
        // Minutes come only in quarter hours, stored as two-digit strings such as "00" and "45".
        foreach (var m in new[] { 0, 15, 30, 45 }) _minute.Items.Add(m.ToString("00"));
        var time = new StackPanel { Orientation = Orientation.Horizontal };
        time.Children.Add(_hour);
        time.Children.Add(new TextBlock { Text = " : ", VerticalAlignment = VerticalAlignment.Center });
        time.Children.Add(_minute);
        form.Children.Add(Field(L("Giờ nhắc", "Time"), time));

        _note = new TextBox { MinHeight = 60, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        form.Children.Add(Field(L("Ghi chú (hiện trong thông báo)", "Note (shown in the notification)"), _note, 200));

        _preview = Tb("", 13.5, true, "AccentBrush", new Thickness(0, 2, 0, 12));
        form.Children.Add(_preview);

        var actions = new System.Windows.Controls.WrapPanel();
        actions.Children.Add(Btn(L("Lưu", "Save"), () => SaveEditing(), primary: true));
        actions.Children.Add(Btn(L("Thử thông báo", "Test notification"), TestCard));
        _btnDelete = Btn(L("Xoá", "Delete"), () => DeleteEditing());
        // The danger style is applied only when the theme defines it.
        if (TryFindResource("DangerButton") is Style ds) _btnDelete.Style = ds;
        actions.Children.Add(_btnDelete);
        form.Children.Add(actions);
        _status = Tb("", 12.5, false, "TextMutedBrush", new Thickness(0, 10, 0, 0));
        form.Children.Add(_status);

        // Tự cập nhật dòng xem trước khi đổi bất cứ ô nào.
        _kind.SelectionChanged += (_, _) => { if (_kind.SelectedIndex == 0) _lunar.IsChecked = true;
            else if (_kind.SelectedIndex == 1) _solar.IsChecked = true; };
        foreach (var c in new ComboBox[] { _kind, _day, _month, _repeat, _hour, _minute })
            c.SelectionChanged += (_, _) => UpdatePreview();
        // Checked alone is enough: the two buttons share a group, so checking one unchecks the
        // other.
        _lunar.Checked += (_, _) => UpdatePreview(); _solar.Checked += (_, _) => UpdatePreview();
        _leap.Click += (_, _) => UpdatePreview();
        _year.TextChanged += (_, _) => UpdatePreview();

        // Runs after every form control exists, because filling the list and resetting the form
        // touch those fields and raise the preview handlers.
        RefreshList();
        Edit(null);
        return Page(L("Nhắc ngày giỗ, sinh nhật", "Reminders"),
            L("Đến hạn sẽ hiện thẻ nhắc ở góc màn hình, kể cả khi đã tắt EVVOVO. Máy tắt lúc đến giờ thì bật lên sẽ nhắc bù.",
              "A reminder card pops up in the screen corner when due, even with EVVOVO closed. Missed reminders are shown when the PC is back on."),
            TwoPane(left, Card(form), ratioA: 1.0, ratioB: 1.15));
    }
}
