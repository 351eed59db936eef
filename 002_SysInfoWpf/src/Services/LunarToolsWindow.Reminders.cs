/*
 * Builds the content of the reminder tool's tabs: general reminder switches, the list of saved
 * lunar or solar dates with an edit form, a two-way solar/lunar converter with upcoming holidays,
 * and a date calculator. The tab builders create their controls in local variables and wire each
 * control's change event to a local refresh or save function, which they also call once so the
 * page opens already filled. The list and the form share `_editing`: clicking a row calls `Edit`,
 * which loads the form and redraws the list so the selected row is highlighted. `FromForm` reads
 * the form back into a model; preview, save and test card all go through it, and every change ends
 * in `Persist`, which writes `_data` to `LunarReminderStore` and keeps the reminder clock running
 * when anything is switched on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SysInfoWpf.Services;

public sealed partial class LunarToolsWindow : System.Windows.Window
{
    // ------------------------------------------------------------ tab Chung

    private System.Windows.UIElement BuildGeneral()
    {
        var stack = new System.Windows.Controls.StackPanel();
        // The two switch states live in locals that the switch callbacks update before calling
        // `Save`, because `Save` copies them into `_data` rather than reading the switches back.
        bool moon = _data.RemindNewFullMoon, holiday = _data.RemindHolidays;
        // Each dropdown is filled with the integers in the given range and starts on the stored
        // value, so 0–3 days ahead for new and full moon, 0–7 for holidays, and hours 0–23.
        var moonDays = Numbers(0, 3, _data.NewFullMoonDaysBefore, 70);
        var holDays = Numbers(0, 7, _data.HolidayDaysBefore, 70);
        var hour = Numbers(0, 23, _data.DefaultHour, 70);
        // Writes every general setting back to `_data` on each change, not only the one that
        // changed; the `is int` checks leave a stored value unchanged when a dropdown has no
        // selection.
        void Save()
        {
            _data.RemindNewFullMoon = moon;
            _data.RemindHolidays = holiday;
            if (moonDays.SelectedItem is int md) _data.NewFullMoonDaysBefore = md;
            if (holDays.SelectedItem is int hd) _data.HolidayDaysBefore = hd;
            if (hour.SelectedItem is int h) _data.DefaultHour = h;
            Persist();
        }
        stack.Children.Add(SwitchRow(L("Mùng 1 và Rằm", "1st and 15th lunar day"),
            L("Nhắc chuẩn bị đồ cúng.", "A heads-up to prepare offerings."), moon, v => { moon = v; Save(); }));
        stack.Children.Add(SwitchRow(L("Ngày lễ, Tết", "Holidays, Tet"),
            L("Ngày lễ, Tết và các ngày cúng truyền thống.", "Public holidays, Tet and traditional offering days."), holiday, v => { holiday = v; Save(); }));
        stack.Children.Add(Fields(
            Field(L("Mùng 1 / Rằm: nhắc trước (ngày)", "1st / 15th: days before"), moonDays, 150),
            Field(L("Ngày lễ: nhắc trước (ngày)", "Holidays: days before"), holDays, 150),
            Field(L("Giờ nhắc", "Hour"), hour, 80)));
        // Handlers are attached after the rows are built and the initial values are selected, so
        // building the tab does not trigger a save.
        moonDays.SelectionChanged += (_, _) => Save();
        holDays.SelectionChanged += (_, _) => Save();
        hour.SelectionChanged += (_, _) => Save();
        return Card(stack, L("Nhắc chung", "General reminders"));
    }

    // ------------------------------------------------- danh sách + biểu mẫu

    private void RefreshList()
    {
        _list.Children.Clear();
        var today = System.DateTime.Today;
        // An empty list gets a single hint line instead of rows.
        if (_data.Items.Count == 0)
        {
            _list.Children.Add(Tb(L("Chưa có ngày nào. Bấm \"+ Thêm ngày\" để thêm ngày giỗ, sinh nhật, kỷ niệm…",
                                    "No dates yet. Click \"+ Add date\" to add an anniversary, birthday…"),
                                  13, brush: "TextMutedBrush"));
            return;
        }
        // Orders by the next due date; items with no next occurrence map to `DateTime.MaxValue`
        // and sort to the end.
        foreach (var r in _data.Items.OrderBy(x => LunarReminderLogic.NextOccurrence(x, today) ?? System.DateTime.MaxValue))
        {
            var next = LunarReminderLogic.NextOccurrence(r, today);
            // A daysLeft of -1 marks an item with no upcoming date; it selects the grey "passed"
            // chip below.
            int daysLeft = next.HasValue ? (next.Value - today).Days : -1;
            var row = new System.Windows.Controls.Grid { Margin = new Thickness(0) };
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            // Three columns: the kind badge on the left, the title and date text stretching in the
            // middle, and the countdown chip on the right.
            row.Children.Add(KindBadge(r.Kind, 38));
            var info = new System.Windows.Controls.StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetColumn(info, 1);
            // An untitled item shows the localized name of its kind instead.
            info.Children.Add(Tb(string.IsNullOrWhiteSpace(r.Title) ? LunarReminderLogic.KindName(r.Kind, En) : r.Title,
                                 14, bold: true));
            string ordinal = next.HasValue ? LunarReminderLogic.Ordinal(r, next.Value, En) : "";
            // The second line joins the stored date text, the next solar date and the ordinal from
            // `LunarReminderLogic.Ordinal`, each added only when present.
            info.Children.Add(Tb(LunarReminderLogic.DateText(r, En)
                                 + (next.HasValue ? $" · {next.Value:dd/MM/yyyy}" : "")
                                 + (ordinal.Length > 0 ? " · " + ordinal : ""), 12.5, brush: "TextMutedBrush"));
            row.Children.Add(info);
            // Chip colour by days left: -1 is grey, 0 uses the error colours, 1 to 7 the warning
            // colours, and 8 or more the accent colours; for example 5 days shows "in 5 days" in
            // warning colours.
            var chip = daysLeft < 0
                ? Chip(L("đã qua", "passed"), "TextMutedBrush", "NaBgBrush")
                : daysLeft == 0
                    ? Chip(L("hôm nay", "today"), "ErrBrush", "ErrBgBrush")
                    : daysLeft <= 7
                        ? Chip(L($"còn {daysLeft} ngày", $"in {daysLeft} days"), "WarnBrush", "WarnBgBrush")
                        : Chip(L($"còn {daysLeft} ngày", $"in {daysLeft} days"), "AccentBrush", "AccentSoftBrush");
            chip.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(chip, 2);
            row.Children.Add(chip);

            var item = new System.Windows.Controls.Border
            {
                Child = row,
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new System.Windows.CornerRadius(6),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                Opacity = r.Enabled ? 1 : 0.55
            };
            item.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, r == _editing ? "SelectedBrush" : "SectionBgBrush");
            // Hover swaps in a brush built from the "SelectedColor" resource, and leaving restores
            // the resource reference; both skip the row being edited so its selected background is
            // not lost.
            item.MouseEnter += (_, _) => { if (!ReferenceEquals(r, _editing)) item.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Application.Current.Resources["SelectedColor"]); };
            item.MouseLeave += (_, _) => { if (!ReferenceEquals(r, _editing)) item.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "SectionBgBrush"); };
            // Clicking a row opens it in the form, and the form redraws this list.
            item.MouseLeftButtonUp += (_, _) => Edit(r);
            _list.Children.Add(item);
        }
    }

    /// <summary>
    /// Loads a reminder into the form, or with null starts a new one. `_editing` is set first
    /// because `RefreshList` at the end uses it to highlight the row.
    /// </summary>
    private void Edit(LunarReminder r)
    {
        _editing = r;
        // A new entry defaults to a death anniversary at the default hour from `_data` (7 when
        // `_data` is null), reminding on the day and one day before.
        var model = r ?? new LunarReminder { Kind = ReminderKind.DeathAnniversary, Hour = _data?.DefaultHour ?? 7,
                                             DaysBefore = new() { 0, 1 } };
        _formTitle.Text = r == null ? L("Thêm ngày mới", "New date") : L("Sửa ngày nhắc", "Edit reminder");
        _btnDelete.Visibility = r == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        _title.Text = model.Title;
        _kind.SelectedIndex = (int)model.Kind;
        _lunar.IsChecked = model.Lunar;
        _solar.IsChecked = !model.Lunar;
        // Day and month are clamped into the dropdown ranges so an out-of-range stored value still
        // selects an item.
        _day.SelectedItem = System.Math.Clamp(model.Day, 1, 31);
        _month.SelectedItem = System.Math.Clamp(model.Month, 1, 12);
        _leap.IsChecked = model.Leap;
        // A year of 0 means no year was entered and shows an empty box.
        _year.Text = model.Year > 0 ? model.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        _repeat.SelectedIndex = (int)model.Repeat;
        // Each days-before checkbox is ticked when its value is in the model's list; a null list
        // leaves all of them unticked.
        foreach (var (value, box) in _before)
            box.IsChecked = model.DaysBefore?.Contains(value) ?? false;
        _hour.SelectedItem = System.Math.Clamp(model.Hour, 0, 23);
        // Minutes snap down to the 15-minute steps offered by the dropdown: 37 gives 37 / 15 * 15
        // = 30, shown as "30".
        _minute.SelectedItem = (model.Minute / 15 * 15).ToString("00");
        _note.Text = model.Note;
        _status.Text = "";
        UpdatePreview();
        RefreshList();
    }

    /// <summary>
    /// Copies every form field into the given reminder and returns it. Callers pass a new instance
    /// when they only need to look at the values, so `_editing` is not changed until a save.
    /// </summary>
    private LunarReminder FromForm(LunarReminder into)
    {
        into.Title = _title.Text.Trim();
        // An index of -1 (nothing selected) becomes the first enum value.
        into.Kind = (ReminderKind)System.Math.Max(0, _kind.SelectedIndex);
        into.Lunar = _lunar.IsChecked == true;
        into.Day = (int)(_day.SelectedItem ?? 1);
        into.Month = (int)(_month.SelectedItem ?? 1);
        into.Leap = _leap.IsChecked == true;
        // A year that is missing or outside 1800–2199 is stored as 0, which means "no year".
        into.Year = IntOf(_year, 1800, 2199) ?? default;
        into.Repeat = (ReminderRepeat)System.Math.Max(0, _repeat.SelectedIndex);
        // Days-before becomes the values of the ticked boxes in `_before` order, and can be empty.
        into.DaysBefore = _before.Where(b => b.box.IsChecked == true).Select(b => b.value).ToList();
        into.Hour = (int)(_hour.SelectedItem ?? 7);
        // The minute dropdown holds strings such as "15"; anything that does not parse gives 0.
        into.Minute = int.TryParse(_minute.SelectedItem as string, out int mi) ? mi : 0;
        into.Note = _note.Text.Trim();
        return into;
    }

    private void UpdatePreview()
    {
        if (_preview == null || _title == null || _leap == null) return;   // events fire while building
        try
        {
            var model = FromForm(new LunarReminder());
            // The leap-month box applies only to a lunar date that occurs once.
            _leap.IsEnabled = model.Lunar && model.Repeat == ReminderRepeat.Once;
            // Monthly reminders fire every lunar day-of-month: the month has no meaning and would mislead people.
            _month.IsEnabled = model.Repeat != ReminderRepeat.Monthly;
            // A one-time reminder without a year has no date to compute, so the preview asks for
            // the year instead.
            if (model.Repeat == ReminderRepeat.Once && model.Year == 0)
            {
                _preview.Text = L("Nhắc một lần: nhập năm diễn ra.", "One-time reminder: enter the year."); return;
            }
            var next = LunarReminderLogic.NextOccurrence(model, System.DateTime.Today);
            if (next == null) { _preview.Text = L("Ngày này đã qua hoặc không có trong lịch.", "This date has passed or does not exist."); return; }
            // Counts whole days from today; a date due today shows "in 0 days".
            int left = (next.Value - System.DateTime.Today).Days;
            string suffix = LunarReminderLogic.Ordinal(model, next.Value, En);
            string lunarText = VietLunarCalendar.LongLunar(VietLunarCalendar.ToLunar(next.Value), En);
            _preview.Text = L($"Lần tới: {Weekday(next.Value)} {next.Value:dd/MM/yyyy} ({lunarText}) · còn {left} ngày",
                              $"Next: {Weekday(next.Value)} {next.Value:dd/MM/yyyy} ({lunarText}) · in {left} days")
                            + (suffix.Length > 0 ? " · " + suffix : "");
        }
        catch (System.Exception ex) { Diag.Silent("LunarTools.Preview", ex); }
    }

    private void SaveEditing()
    {
        // Validates a scratch copy first, so a rejected save leaves the edited reminder untouched.
        var model = FromForm(new LunarReminder());
        if (model.Title.Length == 0) { _status.Text = L("Nhập tên trước khi lưu.", "Enter a name first."); _title.Focus(); return; }
        if (model.Repeat == ReminderRepeat.Once && model.Year == 0)
        { _status.Text = L("Nhắc một lần cần năm.", "A one-time reminder needs a year."); _year.Focus(); return; }
        var target = _editing ?? new LunarReminder();
        FromForm(target);
        // A reminder saved with no days-before ticked still fires on the day itself.
        if (target.DaysBefore.Count == 0) target.DaysBefore.Add(0);
        // Only a new entry is appended; an existing one was changed in place in `_data.Items`.
        if (_editing == null) _data.Items.Add(target);
        Persist();
        Edit(target);   // keeps it selected, refreshes list
        _status.Text = L("✓ Đã lưu. Đến hạn sẽ hiện thẻ nhắc ở góc màn hình (tắt QA98 vẫn nhắc).",
                         "✓ Saved. A reminder card will pop up when due (works with QA98 closed).");
    }

    /// <summary>
    /// Deletes the reminder being edited after a Yes/No confirmation. Any answer other than Yes
    /// leaves everything as it was, and after removal the form resets to a new blank entry.
    /// </summary>
    private void DeleteEditing()
    {
        var target = _editing;
        if (target == null) return;
        if (System.Windows.MessageBox.Show(this, L($"Xoá \"{target.Title}\"?", $"Delete \"{target.Title}\"?"),
                Title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes) return;
        _data.Items.Remove(target);
        Persist();
        Edit(null);
    }

    /// <summary>
    /// Shows sample cards for the values now in the form without saving them.
    /// </summary>
    private void TestCard()
    {
        ShowSample(FromForm(new LunarReminder()));
    }

    /// <summary>
    /// Shows the cards that `r` would produce. `LunarReminderLogic.Due` is run on a one-item data
    /// set with moon and holiday reminders off and an empty set of already-shown keys, so only this
    /// reminder can produce cards.
    /// </summary>
    internal static void ShowSample(LunarReminder r)
    {
        // The passed reminder is modified: it gets a title if it has none and is forced on,
        // because `Due` may skip disabled items.
        if (string.IsNullOrWhiteSpace(r.Title)) r.Title = LunarReminderLogic.KindName(r.Kind, En);
        r.Enabled = true;

        var next = LunarReminderLogic.NextOccurrence(r, System.DateTime.Today);
        // If there is no next occurrence, the sample uses today as the due date.
        var baseDate = next ?? System.DateTime.Today;
        var one = new LunarReminderData { RemindNewFullMoon = false, RemindHolidays = false };
        one.Items.Add(r);
        // Takes only the largest positive days-before value; for days-before {0, 1, 7} it shows
        // the card for 7 days ahead at the reminder's hour and minute.
        foreach (int n in (r.DaysBefore ?? new()).Where(x => x > 0).OrderByDescending(x => x).Take(1))
        {
            var at = baseDate.AddDays(-n).Date.AddHours(r.Hour).AddMinutes(r.Minute);
            // A lead time that would fall before today is skipped.
            if (at.Date < System.DateTime.Today) continue;
            foreach (var d in LunarReminderLogic.Due(one, at, new System.Collections.Generic.HashSet<string>(), En))
                ReminderCard.Show(d.Title, d.Body, d.DaysLeft == 0, d.Icon);
        }
        // Then shows the due-day card by evaluating `Due` at the due date's time and keeping only
        // results with zero days left.
        foreach (var d in LunarReminderLogic.Due(one, baseDate.Date.AddHours(r.Hour).AddMinutes(r.Minute),
                                                 new System.Collections.Generic.HashSet<string>(), En).Where(x => x.DaysLeft == 0))
            ReminderCard.Show(d.Title, d.Body, true, d.Icon);
    }

    /// <summary>
    /// Saves `_data` and records the store's write stamp. If the store was written since the last
    /// stamp, one-time health entries that the stored copy has already disabled, meaning fired, are
    /// disabled here too, so this save does not switch them back on.
    /// </summary>
    private void Persist()
    {
        if (LunarReminderStore.LastWrite() != _dataStamp)
        {
            if (_data.Health?.Custom != null)
            {
                try
                {
                    // Collects ids of stored custom entries that have a one-time time and are
                    // disabled; a missing health section gives an empty set.
                    var fired = LunarReminderStore.Load().Health?.Custom?.Where(c => !c.Enabled && c.OnceAt.HasValue)
                                                                         .Select(c => c.Id).ToHashSet()
                                                                        ?? new System.Collections.Generic.HashSet<string>();
                    foreach (var c in _data.Health.Custom)
                        if (c.OnceAt.HasValue && fired.Contains(c.Id)) c.Enabled = false;
                }
                catch (System.Exception ex) { Diag.Silent("LunarTools.PersistMerge", ex); }
            }
        }
        LunarReminderStore.Save(_data);
        // The new stamp lets the next `Persist` tell whether something else wrote the store in
        // between.
        _dataStamp = LunarReminderStore.LastWrite();
        // once any reminder is switched on the clock must already be there
        if (_data.Items.Any(i => i.Enabled) || _data.RemindNewFullMoon || _data.RemindHolidays
            || _data.Health?.AnyEnabled == true)
            Services.LunarClock.LunarClockHost.EnsureForReminders();
    }

    // ------------------------------------------------------------ tab Đổi ngày

    private System.Windows.UIElement BuildConvert()
    {
        // --- dương → âm ---
        var left = new System.Windows.Controls.StackPanel();
        // Solar → lunar: the output is rebuilt on each date change and starts from today.
        var d1 = new System.Windows.Controls.DatePicker { SelectedDate = System.DateTime.Today, Width = 170 };
        left.Children.Add(Field(L("Ngày dương lịch", "Solar date"), d1));
        var outA = new System.Windows.Controls.StackPanel();
        left.Children.Add(outA);
        void RefreshA()
        {
            outA.Children.Clear();
            // A cleared date picker shows a prompt instead of a result.
            if (d1.SelectedDate is not System.DateTime day)
            { outA.Children.Add(Tb(L("Chọn ngày dương lịch.", "Pick a solar date."), 13, brush: "TextMutedBrush")); return; }
            var l = VietLunarCalendar.ToLunar(day);
            outA.Children.Add(Tb(VietLunarCalendar.LongLunar(l, En), 18, bold: true));
            outA.Children.Add(Tb(L("Tiết ", "Solar term: ") + VietLunarCalendar.SolarTerm(day, En), 12.5, brush: "TextMutedBrush"));
            outA.Children.Add(Tb(L("Giờ hoàng đạo: ", "Good hours: ") + VietLunarCalendar.GoodHoursText(day, En), 12.5, brush: "TextMutedBrush"));
        }
        d1.SelectedDateChanged += (_, _) => RefreshA();
        RefreshA();

        // --- âm → dương ---
        var right = new System.Windows.Controls.StackPanel();
        var ld = Numbers(1, 30, 1, 76);
        var lm = Numbers(1, 12, 1, 76);
        // The lunar year box starts at the current lunar year.
        var today = VietLunarCalendar.ToLunar(System.DateTime.Today);
        var ly = Input(90, today.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var leap = new System.Windows.Controls.CheckBox { Content = L("Tháng nhuận", "Leap month"), Margin = new Thickness(0, 6, 0, 0) };
        right.Children.Add(Fields(
            Field(L("Ngày âm", "Lunar day"), ld, 80),
            Field(L("Tháng âm", "Lunar month"), lm, 80),
            Field(L("Năm âm", "Lunar year"), ly, 90),
            Field(" ", leap, 110)));
        var outB = new System.Windows.Controls.StackPanel();
        right.Children.Add(outB);

        void RefreshB()
        {
            outB.Children.Clear();
            // All three inputs must be valid and the year must be within 1800–2199 before
            // conversion is tried.
            if (!(ld.SelectedItem is int lday && lm.SelectedItem is int lmon
                  && int.TryParse(ly.Text.Trim(), out int lyear) && lyear >= 1800 && lyear <= 2199))
            { outB.Children.Add(Tb(L("Nhập năm âm trong khoảng 1800–2199.", "Year must be 1800–2199."), 13, brush: "TextMutedBrush")); return; }
            // A null conversion, such as a leap month that the year lacks, becomes
            // `DateTime.MinValue` (year 1) and is rejected by the year check below.
            var s = VietLunarCalendar.ToSolar(lday, lmon, lyear, leap.IsChecked == true) ?? System.DateTime.MinValue;
            if (s.Year <= 1601) { outB.Children.Add(Tb(L("Ngày không hợp lệ (vd tháng nhuận không tồn tại).", "Invalid date (e.g. no such leap month)."), 13, brush: "TextMutedBrush")); return; }
            outB.Children.Add(Tb(Weekday(s), 12.5, brush: "TextMutedBrush"));
            outB.Children.Add(Tb($"{s.Day:00}/{s.Month:00}/{s.Year}", 26, bold: true));
        }
        ld.SelectionChanged += (_, _) => RefreshB();
        lm.SelectionChanged += (_, _) => RefreshB();
        ly.TextChanged += (_, _) => RefreshB();
        leap.Click += (_, _) => RefreshB();
        RefreshB();

        var dense = new System.Windows.Controls.StackPanel();
        dense.Children.Add(TwoPane(Card(left, L("Dương lịch → Âm lịch", "Solar → Lunar")),
                                   Card(right, L("Âm lịch → Dương lịch", "Lunar → Solar"))));

        // --- Sắp tới ---
        var now = System.DateTime.Today;
        var toLunar = VietLunarCalendar.ToLunar(now);
        // Uses this lunar year's Tet if it is today or later, otherwise next year's, so the
        // countdown is never negative.
        var tet = VietLunarCalendar.TetOf(toLunar.Year) >= now
            ? VietLunarCalendar.TetOf(toLunar.Year) : VietLunarCalendar.TetOf(toLunar.Year + 1);
        int daysToTet = (tet - now).Days;
        var moon = new System.Windows.Controls.StackPanel();
        // On Tet itself a greeting replaces the countdown.
        moon.Children.Add(Tb(daysToTet == 0 ? L("🧧 Hôm nay là Tết Nguyên Đán!", "🧧 Today is Lunar New Year!")
                                            : L($"🧧 Còn {daysToTet} ngày đến Tết Nguyên Đán ({Weekday(tet)}, {tet:dd/MM/yyyy})",
                                                $"🧧 {daysToTet} days until Lunar New Year ({Weekday(tet)}, {tet:dd/MM/yyyy})"),
                             16, bold: true, brush: "ErrBrush", m: new Thickness(0, 0, 0, 8)));
        var rows = new List<(string label, string value, string tag)>();
        var after = now;
        // Lists up to six upcoming major holidays; each search continues from the date found
        // before, and the list stops early when no holiday is returned.
        for (int i = 0; i < 6; i++)
        {
            var hol = VietLunarCalendar.NextMajorHoliday(after);
            if (hol == null) break;
            var (holiday, date) = hol.Value;
            rows.Add((holiday.Label(En), L($"{date:dd/MM/yyyy} · còn {(date - now).Days} ngày",
                                           $"{date:dd/MM/yyyy} · in {(date - now).Days} days"), null));
            after = date;
        }
        moon.Children.Add(InfoGrid(rows));
        dense.Children.Add(Card(moon, L("Sắp tới", "Coming up")));

        return Page(L("Đổi ngày âm ↔ dương", "Lunar ↔ solar converter"),
            L("Đổi qua lại giữa âm lịch và dương lịch Việt Nam (1800–2199), có tháng nhuận.",
              "Convert between the Vietnamese lunar and solar calendars (1800–2199), leap months included."),
            dense);
    }

    // ------------------------------------------------------------ tab Đếm ngày

    private System.Windows.UIElement BuildCount()
    {
        // --- khoảng cách giữa hai ngày ---
        var left = new System.Windows.Controls.StackPanel();
        // Both pickers start filled, today and 100 days later, so the result shows at once.
        var a1 = new System.Windows.Controls.DatePicker { SelectedDate = System.DateTime.Today, Width = 170 };
        var a2 = new System.Windows.Controls.DatePicker { SelectedDate = System.DateTime.Today.AddDays(100), Width = 170 };
        left.Children.Add(Fields(Field(L("Từ ngày", "From"), a1), Field(L("Đến ngày", "To"), a2)));
        var outA = new System.Windows.Controls.StackPanel();
        left.Children.Add(outA);
        void RefreshA()
        {
            outA.Children.Clear();
            if (a1.SelectedDate is not System.DateTime d1 || a2.SelectedDate is not System.DateTime d2)
            { outA.Children.Add(Tb(L("Chọn hai ngày.", "Pick two dates."), 13, brush: "TextMutedBrush")); return; }
            // Time of day is dropped, and the absolute value is shown so the order of the dates
            // does not matter; the arrow line shows the direction.
            int days = (d2.Date - d1.Date).Days;
            outA.Children.Add(Tb(L($"{System.Math.Abs(days)} ngày", $"{System.Math.Abs(days)} days"), 28, bold: true, brush: "AccentBrush"));
            outA.Children.Add(Tb($"{Weekday(d1)} {d1:dd/MM/yyyy}  →  {Weekday(d2)} {d2:dd/MM/yyyy}", 13, brush: "TextMutedBrush"));
        }
        a1.SelectedDateChanged += (_, _) => RefreshA();
        a2.SelectedDateChanged += (_, _) => RefreshA();
        RefreshA();

        // --- cộng / trừ ---
        var right = new System.Windows.Controls.StackPanel();
        var b1 = new System.Windows.Controls.DatePicker { SelectedDate = System.DateTime.Today, Width = 170 };
        // The day count is typed text, parsed on every change.
        var b2 = Input(90, "100");
        var dir = Choices(130, L("Cộng thêm", "Add"), L("Trừ đi", "Subtract"));

        right.Children.Add(Fields(Field(L("Ngày gốc", "Start date"), b1), Field(L("Phép tính", "Operation"), dir),
                                  Field(L("Số ngày", "Days"), b2, 90)));
        var outB = new System.Windows.Controls.StackPanel();
        right.Children.Add(outB);
        void RefreshB()
        {
            outB.Children.Clear();
            if (b1.SelectedDate is not System.DateTime d1) { outB.Children.Add(Tb(L("Chọn ngày gốc.", "Pick a start date."), 13, brush: "TextMutedBrush")); return; }
            if (!int.TryParse(b2.Text.Trim(), out int n)) { outB.Children.Add(Tb(L("Nhập số ngày.", "Enter a number of days."), 13, brush: "TextMutedBrush")); return; }
            // The second choice, Subtract, makes the count negative.
            int sign = dir.SelectedIndex == 1 ? -1 : 1;
            System.DateTime res;
            LunarDate lunar;
            // A result outside the `DateTime` range throws `ArgumentOutOfRangeException`, so the
            // error line replaces the result; the lunar conversion runs inside the same try.
            try { res = d1.Date.AddDays(sign * n); lunar = VietLunarCalendar.ToLunar(res); }
            catch (System.ArgumentOutOfRangeException) { outB.Children.Add(Tb(L("Số ngày quá lớn.", "Number of days is too large."), 13, brush: "TextMutedBrush")); return; }
            outB.Children.Add(Tb(L($"{Weekday(res)}, {res:dd/MM/yyyy}", $"{Weekday(res)}, {res:dd/MM/yyyy}"), 18, bold: true));
            outB.Children.Add(Tb(VietLunarCalendar.LongLunar(lunar, En), 12.5, brush: "TextMutedBrush"));
        }
        b1.SelectedDateChanged += (_, _) => RefreshB();
        b2.TextChanged += (_, _) => RefreshB();
        dir.SelectionChanged += (_, _) => RefreshB();
        RefreshB();

        var page = new System.Windows.Controls.StackPanel();
        page.Children.Add(TwoPane(Card(left, L("Khoảng cách giữa 2 ngày", "Days between two dates")),
                                  Card(right, L("Cộng / trừ ngày", "Add / subtract days"))));

        return Page(L("Đếm ngày", "Date calculator"),
            L("Tính số ngày giữa 2 ngày (VD đếm ngày cưới, 100 ngày, ngày dự sinh) hoặc cộng / trừ số ngày.",
              "Count days between two dates or add / subtract days."),
            page);
    }
}
