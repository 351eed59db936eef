using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SysInfoWpf.Services;

// Lunar tools: custom reminders and the health reminders (water first).

public sealed partial class LunarToolsWindow
{
    private void RefreshCustom()
    {
        if (_customList is null) return;
        _customList.Children.Clear();
        var inCustom = H.Custom;
        if (inCustom.Count == 0)
        {
            _customList.Children.Add(Tb(
                L("Chưa có. Gõ / nói ở ô trên, hoặc bấm \"+ Tự đặt nhắc\" để nhắc bất cứ việc gì: uống thuốc, đóng tiền, gọi điện, đón con…",
                  "Nothing yet. Type or speak above, or click \"+ New reminder\" for anything: medicine, bills, calls, school pickup…"),
                13, brush: "TextMutedBrush"));
            return;
        }

        // Enabled reminders come first, since true sorts after false and the order is descending.
        // Within each group, once reminders come in date order and repeating ones (null OnceAt)
        // come last.
        foreach (var c in inCustom.OrderByDescending(x => x.Enabled).ThenBy(x => x.OnceAt ?? DateTime.MaxValue).ToList())
        {
            // The whole card is one clickable row that opens the editor below.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(IconBadge(c.Icon, "AccentBrush", "AccentSoftBrush"));

            var body = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            body.Children.Add(Tb(c.Title, 14, bold: true));
            body.Children.Add(Tb(Schedule(c) + (string.IsNullOrWhiteSpace(c.Note) ? "" : " · " + c.Note), 12.5, brush: "TextMutedBrush"));
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);

            var toggle = new ToggleButton { IsChecked = c.Enabled, VerticalAlignment = VerticalAlignment.Center, ToolTip = L("Bật / tắt", "On / off") };
            if (TryFindResource("Switch") is Style sw) toggle.Style = sw;
            toggle.Click += (_, _) =>
            {
                c.Enabled = toggle.IsChecked == true;
                if (c.Enabled && c.OnceAt is { } at && at <= DateTime.Now) c.OnceAt = DateTime.Now.AddMinutes(5);   // a fired one-time reminder can't just stay dead
                PersistHealth();
                RefreshCustom();
            };
            Grid.SetColumn(toggle, 2);
            grid.Children.Add(toggle);

            var card = new Border
            {
                Child = grid,
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = Cursors.Hand,
                Opacity = c.Enabled ? 1 : 0.55,
            };
            // Highlights the card whose reminder is open in the editor. A new reminder has no
            // card, so nothing is highlighted for it.
            card.SetResourceReference(Border.BackgroundProperty, c == _customEditing ? "SelectedBrush" : "SectionBgBrush");
            card.MouseLeftButtonUp += (_, e) =>
            {
                // The switch sits inside the card, so its click also bubbles up here as
                // MouseLeftButtonUp. Walking up from the original source keeps a switch click from
                // also opening the editor.
                if (e.OriginalSource is not DependencyObject d || FindParent<ToggleButton>(d) is null)
                    EditCustom(c);
            };
            _customList.Children.Add(card);
        }
    }

    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T match) return match;
            // VisualTreeHelper.GetParent throws for anything that is not a Visual or Visual3D,
            // such as a Run inside a TextBlock. Those elements are walked through the logical tree
            // instead.
            d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    // Emoji on a solid badge.
    private static Border IconBadge(string icon, string fg, string bg, double size = 38)
    {
        var glyph = new TextBlock
        {
            Text = icon,
            FontSize = size * 0.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Uses TipFont for the emoji when the application defines it; otherwise the default font
        // is kept.
        if (System.Windows.Application.Current?.TryFindResource("TipFont") is FontFamily ff) glyph.FontFamily = ff;
        var b = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.28),
            BorderThickness = new Thickness(1.5), Child = glyph, VerticalAlignment = VerticalAlignment.Center,
        };
        b.SetResourceReference(Border.BackgroundProperty, bg);
        b.SetResourceReference(Border.BorderBrushProperty, fg);
        return b;
    }

    private void EditCustom(CustomReminder c)
    {
        // A brand-new reminder (clicked "+ Tự đặt nhắc") isn't in the list yet; an existing one is.
        var isNew = !H.Custom.Contains(c);
        _customEditing = isNew ? null : c;
        // Redraws the list so the highlight moves to the reminder now being edited.
        RefreshCustom();

        var f = _customForm!;
        f.Children.Clear();
        f.Visibility = Visibility.Visible;
        f.Children.Add(new Border { Height = 1, Margin = new Thickness(0, 0, 0, 10) }.Also(b => b.SetResourceReference(Border.BackgroundProperty, "LineBrush")));
        f.Children.Add(Tb(isNew ? L("Nhắc mới", "New reminder") : L("Sửa nhắc", "Edit reminder"), 15, bold: true, brush: "HeaderTextBrush", m: new Thickness(0, 0, 0, 8)));

        var title = new TextBox { Text = c.Title, MinWidth = 240 };
        var note = new TextBox { Text = c.Note, MinWidth = 240 };
        f.Children.Add(Fields(Field(L("Nhắc việc gì", "What to remember"), title, 240), Field(L("Ghi chú (không bắt buộc)", "Note (optional)"), note, 240)));

        // Sound and icon are edited in the form state, so Cancel leaves the reminder untouched; Save
        // copies them onto it.
        var soundSel = c.Sound;
        // CustomFormState (LunarToolsWindow.States.cs) holds the form, validates and saves it.
        var st = new CustomFormState { c = c, isNew = isNew, owner = this, title = title, note = note, soundSel = soundSel };
        f.Children.Add(Field(L("Âm thanh", "Sound"), SoundPicker(soundSel, st.SetSound, HealthSound.Tone.Bell), 0));

        var icon = string.IsNullOrWhiteSpace(c.Icon) ? "⏰" : c.Icon;
        st.icon = icon;
        var icons = new WrapPanel();
        var iconBorders = new List<(string Icon, Border Border)>();
        foreach (var ic in CustomIcons)
        {
            var ib = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2),
                Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand,
                Child = new TextBlock { Text = ic, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            ib.SetResourceReference(Border.BackgroundProperty, "SectionBgBrush");
            var captured = ic;
            ib.MouseLeftButtonUp += new IconPickState { key = captured, form = st }.OnClick;
            iconBorders.Add((captured, ib));
            icons.Children.Add(ib);
        }
        st.iconBorders = iconBorders.Select(x => (x.Icon, x.Border)).ToList();
        st.HighlightIcon();
        f.Children.Add(Field(L("Biểu tượng", "Icon"), icons, 240));

        var mode = Choices(230, L("Vào các giờ cố định", "At set times"), L("Lặp mỗi N phút", "Every N minutes"), L("Một lần", "Once"));
        // These indices must match the order of the three Choices labels. OnceAt is checked first
        // because a once reminder also has UseTimes set.
        mode.SelectedIndex = c.OnceAt != null ? 2 : (c.UseTimes ? 0 : 1);
        var times = new TextBox { Text = c.Times, MinWidth = 200 };
        var interval = new ComboBox { Width = 110 };
        foreach (var m in new[] { 10, 15, 20, 30, 45, 60, 90, 120, 180, 240 }) interval.Items.Add(m);
        // Snaps the stored interval to the nearest preset. On a tie the smaller one wins because
        // OrderBy is stable: 25 gives 20, and 0 gives 10.
        interval.SelectedItem = new[] { 10, 15, 20, 30, 45, 60, 90, 120, 180, 240 }.OrderBy(st.IntervalDistance).First();
        // The default is one hour from now. Taking .Date after adding the hour rolls to the next
        // day near midnight, so 23:30 becomes tomorrow at 00:30.
        var onceDate = new DatePicker { SelectedDate = (c.OnceAt ?? DateTime.Now.AddHours(1)).Date, Width = 150 };
        var onceH = Numbers(0, 23, (c.OnceAt ?? DateTime.Now.AddHours(1)).Hour, 66);
        // The minute comes from now rather than from the hour-ahead value. The two share the same
        // minute anyway.
        var onceM = Numbers(0, 59, (c.OnceAt ?? DateTime.Now).Minute, 66);
        var onceRow = new StackPanel { Orientation = Orientation.Horizontal };
        onceRow.Children.Add(onceDate);
        onceRow.Children.Add(new TextBlock { Width = 10 });
        onceRow.Children.Add(onceH);
        onceRow.Children.Add(new TextBlock { Text = " : ", VerticalAlignment = VerticalAlignment.Center });
        onceRow.Children.Add(onceM);

        var fTimes = Field(L("Các giờ, cách nhau dấu phẩy (VD 9:00, 14:30, 20h)", "Times, comma-separated (e.g. 9:00, 14:30, 20:00)"), times, 260);
        var fInterval = Field(L("Mỗi (phút)", "Every (minutes)"), interval, 120);
        var fOnce = Field(L("Ngày giờ", "Date and time"), onceRow, 300);

        var days = new WrapPanel();
        var dayBoxes = new List<CheckBox>();
        var dayNames = En ? new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" } : new[] { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
        for (int d = 0; d < 7; d++)
        {
            // Days is a bitmask with bit 0 for Monday through bit 6 for Sunday, in the same order
            // as dayNames. Monday to Friday is 0b0011111, which is 31.
            var box = new CheckBox { Content = dayNames[d], IsChecked = (c.Days & (1 << d)) != 0, Margin = new Thickness(0, 0, 12, 4) };
            dayBoxes.Add(box);
            days.Children.Add(box);
        }
        var fDays = Field(L("Ngày trong tuần", "Days"), days, 260);

        st.mode = mode; st.times = times; st.interval = interval; st.onceDate = onceDate; st.onceH = onceH; st.onceM = onceM;
        st.fTimes = fTimes; st.fInterval = fInterval; st.fOnce = fOnce; st.fDays = fDays; st.dayBoxes = dayBoxes;
        mode.SelectionChanged += st.OnModeChanged;
        f.Children.Add(Fields(Field(L("Kiểu nhắc", "Schedule"), mode, 240), fTimes, fInterval, fOnce));
        f.Children.Add(fDays);
        st.UpdateMode();

        var status = Tb("", 12.5, brush: "WarnBrush", m: new Thickness(0, 6, 0, 0));
        st.status = status;
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The form closes only after a successful save. On failure it stays open with the reason
        // shown in status.
        row.Children.Add(Btn(L("Lưu", "Save"), st.Save, primary: true));
        row.Children.Add(Btn(L("Thử thông báo", "Test"), st.Preview));
        if (!isNew)
        {
            var del = Btn(L("Xoá", "Delete"), st.Delete);
            if (TryFindResource("DangerButton") is Style ds) del.Style = ds;
            row.Children.Add(del);
        }
        row.Children.Add(Btn(L("Huỷ", "Cancel"), st.Cancel));
#if false // repeat of CustomFormState (Save/Preview/Delete/Cancel) in LunarToolsWindow.States.cs
        row.Children.Add(Btn(L("Lưu", "Save"), () => { if (!SaveCustom(c)) return; _customEditing = null; RefreshCustom(); _customForm!.Visibility = Visibility.Collapsed; }, primary: true));
        row.Children.Add(Btn(L("Thử thông báo", "Test"), () =>
        {
            // Saves quietly first so the test fires with what the form shows. A new reminder is
            // therefore added and persisted by Test. If validation fails, nothing fires and no
            // message is shown.
            if (SaveCustom(c, quiet: true)) LunarReminderRunner.FireCustom(c, H);
        }));
        if (!isNew)
        {
            var del = Btn(L("Xoá", "Delete"), () =>
            {
                // Filters by reference, so only this instance is removed, even if another reminder
                // holds identical values.
                H.Custom = H.Custom.Where(x => !ReferenceEquals(x, c)).ToList();
                _customEditing = null;
                PersistHealth();
                RefreshCustom();
                _customForm!.Visibility = Visibility.Collapsed;
            });
            if (TryFindResource("DangerButton") is Style ds) del.Style = ds;
            row.Children.Add(del);
        }
        row.Children.Add(Btn(L("Huỷ", "Cancel"), () => { _customEditing = null; RefreshCustom(); _customForm!.Visibility = Visibility.Collapsed; }));
#endif
        f.Children.Add(row);
        f.Children.Add(status);

        title.Focus();

#if false // repeat of CustomFormState (HighlightIcon/UpdateMode/ReadInto/Save) in LunarToolsWindow.States.cs
        void RefreshIconBorders()
        {
            foreach (var (glyph, border) in iconBorders)
                border.SetResourceReference(Border.BorderBrushProperty, glyph == icon ? "AccentBrush" : "SectionBgBrush");
        }

        void RefreshModeVisibility()
        {
            int m = mode.SelectedIndex;
            fTimes.Visibility = m == 0 ? Visibility.Visible : Visibility.Collapsed;
            fInterval.Visibility = m == 1 ? Visibility.Visible : Visibility.Collapsed;
            fOnce.Visibility = m == 2 ? Visibility.Visible : Visibility.Collapsed;
            fDays.Visibility = m == 2 ? Visibility.Collapsed : Visibility.Visible;
        }

        // Returns false and says why if the form can't be saved.
        bool SaveCustom(CustomReminder c, bool quiet = false)
        {
            // Only set-times mode requires at least one parsed time, and only once mode requires a
            // date. Every-N-minutes mode always passes.
            var parsed = HealthLogic.ParseTimes(times.Text);
            if (mode.SelectedIndex == 0 && parsed.Count == 0)
            {
                if (!quiet) status.Text = L("Nhập ít nhất một giờ, ví dụ 9:00, 14:30, 20h.", "Enter at least one time, e.g. 9:00, 14:30, 20:00.");
                return false;
            }
            if (mode.SelectedIndex == 2 && onceDate.SelectedDate is null)
            {
                if (!quiet) status.Text = L("Chọn ngày để nhắc.", "Pick a date for the reminder.");
                return false;
            }

            // A new reminder joins the list only after validation passes, so an invalid first save
            // leaves nothing behind.
            if (!H.Custom.Contains(c)) H.Custom.Add(c);
            c.Title = title.Text.Trim();
            c.Note = note.Text.Trim();
            c.Icon = icon;
            c.Sound = soundSel;
            // Set-times and once both store UseTimes = true. Once is told apart only by a non-null
            // OnceAt, which is the same test the mode index uses when the form opens.
            c.UseTimes = mode.SelectedIndex != 1;
            // Times are stored normalized with two-digit hours, so a parsed 9:00 is stored as
            // "09:00". They are parsed and saved in every mode, not only in set-times mode.
            c.Times = string.Join(", ", parsed.Select(t => $"{t:hh\\:mm}"));
            // Falls back to 30 when nothing is selected. The value is floored at 1, so an interval
            // is never zero.
            c.IntervalMinutes = interval.SelectedItem is int im ? Math.Max(1, im) : 30;
            c.OnceAt = mode.SelectedIndex == 2
                ? (onceDate.SelectedDate!.Value.Date + new TimeSpan((int)onceH.SelectedItem, int.Parse(onceM.SelectedItem.ToString()!, CultureInfo.InvariantCulture), 0))
                : null;
            // Rebuilt from zero so unchecked boxes clear their bit. The days are still written in
            // once mode, even though their row is hidden there.
            c.Days = 0;
            for (int d = 0; d < 7; d++) if (dayBoxes[d].IsChecked == true) c.Days |= 1 << d;
            PersistHealth();
            return true;
        }
#endif
    }

    // ── Health ──────────────────────────────────────────────────────────────────
    private UIElement BuildWater()
    {
        // Hour : minute.
        FrameworkElement Time(ComboBox hourBox, ComboBox minBox) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { hourBox, new TextBlock { Text = " : ", VerticalAlignment = VerticalAlignment.Center }, minBox },
        };

        var it = H.Get(HealthKind.Water);

        // Icon + title + description stay visible; the settings live behind "Tuỳ chỉnh ▾".
        var card = new StackPanel();
        var details = new StackPanel();
        card.Children.Add(ItemHeader(HealthKind.Water, it, details));
        card.Children.Add(details);

        var fh = Numbers(0, 23, it.FromHour, 66); var fm = MinuteBox(it.FromMinute);
        var th = Numbers(0, 23, it.ToHour, 66); var tm = MinuteBox(it.ToMinute);
        // Glasses per day range from 1 to 24.
        var times = Numbers(1, 24, it.Times, 76);
        details.Children.Add(Fields(
            Field(L("Từ", "From"), Time(fh, fm), 150),
            Field(L("Đến", "To"), Time(th, tm), 150),
            Field(L("Uống mấy lần", "Glasses per day"), times, 120)));
        var slots = Tb("", 13.5, bold: true, brush: "AccentBrush", m: new Thickness(0, 0, 0, 4));
        details.Children.Add(slots);
        // WaterState (LunarToolsWindow.States.cs) stores a change and shows the day's slots.
        var water = new WaterState { it = it, fh = fh, fm = fm, th = th, tm = tm, times = times, slots = slots, owner = this };
        water.changedHandler = water.OnChanged;
        foreach (var box in new[] { fh, fm, th, tm, times })
            box.SelectionChanged += water.changedHandler;
        // The first call only previews, so building the card never persists the stored settings.
        water.Apply(false);

        details.Children.Add(Tb(L("Tự chia đều số lần uống trong khung giờ (gồm cả giờ đầu và giờ cuối). Bấm \"Đã uống\" trên thẻ để đếm số cốc trong ngày.",
            "Glasses are spread evenly across the range (first and last time included). Click \"Done\" on the card to count glasses."),
            12, brush: "TextMutedBrush"));
        details.Children.Add(Field(L("Âm thanh", "Sound"), SoundPicker(it.Sound, water.SetSound, HealthSound.ToneFor(HealthKind.Water)), 0));
        return Card(card);

#if false // repeat of WaterState.Apply in LunarToolsWindow.States.cs
        // Live preview of the day's slots; a user change is also stored.
        void RefreshSlots(bool save)
        {
            // Minute boxes hold two-digit strings, so they are parsed with the invariant culture
            // rather than cast.
            var from = new TimeSpan((int)fh.SelectedItem, int.Parse(fm.SelectedItem.ToString()!, CultureInfo.InvariantCulture), 0);
            var to = new TimeSpan((int)th.SelectedItem, int.Parse(tm.SelectedItem.ToString()!, CultureInfo.InvariantCulture), 0);
            int count = (int)times.SelectedItem;
            if (save)
            {
                it.FromHour = from.Hours;
                it.FromMinute = from.Minutes;
                it.ToHour = to.Hours;
                it.ToMinute = to.Minutes;
                it.Times = count;
                PersistHealth();
            }
            var so = HealthLogic.WaterSlots(from, to, count);
            slots.Text = L("↳ Uống ", "↳ Drink at ") + string.Join(", ", so.Select(t => $"{t:hh\\:mm}"));
        }
#endif
    }

    private static ComboBox MinuteBox(int sel)
    {
        var box = new ComboBox { Width = 66 };
        foreach (var m in new[] { 0, 15, 30, 45 }) box.Items.Add(m.ToString("00", CultureInfo.InvariantCulture));
        // Clamps to 0–59, then rounds down to a quarter, because only 00/15/30/45 exist: 50 gives
        // 45 and 14 gives 0. The snapped value is stored the next time any water box changes.
        int v = Math.Clamp(sel, 0, 59) / 15 * 15;
        box.SelectedItem = v.ToString("00", CultureInfo.InvariantCulture);
        return box;
    }

    // Icon badge + title + description + test + on/off, shared by every health card.
    private System.Windows.FrameworkElement ItemHeader(HealthKind k, HealthItem it, System.Windows.FrameworkElement? details = null)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(IconBadge(HealthLogic.Icon(k), k == HealthKind.Water ? "AccentBrush" : "OkBrush", k == HealthKind.Water ? "AccentSoftBrush" : "OkBgBrush", 42));

        var body = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Tb(HealthLogic.Name(k, En), 15, bold: true));
        body.Children.Add(Tb(HealthLogic.Description(k, En), 12.5, brush: "TextMutedBrush"));
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (details is not null)
        {
            // Options start collapsed each time a header is built.
            details.Visibility = Visibility.Collapsed;
            details.Margin = new Thickness(0, 12, 0, 0);
            // Declared before it is assigned so the click handler can change the button's own
            // caption.
            Button? more = null;
            more = Btn(L("Tuỳ chỉnh ▾", "Options ▾"), () =>
            {
                bool show = details.Visibility != Visibility.Visible;
                details.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                more!.Content = show ? L("Thu gọn ▴", "Less ▴") : L("Tuỳ chỉnh ▾", "Options ▾");
            });
            more.MinWidth = 96;
            more.Margin = new Thickness(0, 0, 8, 0);
            right.Children.Add(more);
        }
        var test = Btn(L("Thử", "Test"), () => LunarReminderRunner.FireHealth(k, H));
        test.MinWidth = 60;
        right.Children.Add(test);
        var toggle = new ToggleButton { IsChecked = it.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), ToolTip = L("Bật / tắt", "On / off") };
        if (TryFindResource("Switch") is Style sw) toggle.Style = sw;
        // Only persists here; the health card does not redraw itself.
        toggle.Click += (_, _) => { it.Enabled = toggle.IsChecked == true; PersistHealth(); };
        right.Children.Add(toggle);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        return grid;
    }
}
