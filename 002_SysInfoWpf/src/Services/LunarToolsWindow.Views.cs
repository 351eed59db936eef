/*
 * Nested helper classes of LunarToolsWindow, one per tool, turn the current state of their
 * controls into freshly built output. Each helper holds references to its controls in fields and
 * has a Refresh method that clears its output panel and rebuilds it from the current input. Its
 * event handlers ignore their arguments and call Refresh (UnitsConverter's group handler calls
 * FillUnits instead). All control fields are declared null!, so the window must assign them before
 * wiring any handler or calling Refresh. PrayersView also writes its selection back into the
 * owner's _prayerPick field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SysInfoWpf.Services;

/// <summary>
/// Lunar-calendar toolbox: good days, folk measures, numerology, dream book and prayers,
/// all tools in one window.
/// </summary>
public sealed partial class LunarToolsWindow : Window
{
    /// <summary>Which tool to open on.</summary>
    public enum Tab
    {
        Day,
        Reminders,
        Health,
        Convert,
        Count,
        Age,
        Couple,
        /// <summary>Chọn ngày — good days in a month for the chosen activity.</summary>
        GoodDays,
        /// <summary>Văn khấn — prayers to pick, placeholders filled from date and name.</summary>
        Prayers,
        /// <summary>Giải mộng — dream book lookup.</summary>
        Dreams,
        Cast,
        /// <summary>Số may — life path number and personal years.</summary>
        Numerology,
        /// <summary>Đổi đơn vị — folk measures.</summary>
        Units,
        Look,
    }

    /// <summary>A theme tile: applies its theme, then redraws.</summary>
    private sealed class ThemeTile
    {
        public string id = "";
        public Action? refresh;

        /// <summary>
        /// The handler ignores its sender and arguments, so the same tile object can be attached to
        /// any clickable element.
        /// </summary>
        internal void OnClick(object s, MouseButtonEventArgs e)
        {
            // The theme is applied before the optional refresh callback runs, so the redraw sees
            // the new theme; a tile with no callback only switches the theme.
            ThemeManager.ApplyTheme(id, true);
            refresh?.Invoke();
        }
    }

    /// <summary>Good days of a month for one activity, with trực, sao and good hours.</summary>
    private sealed class GoodDaysList
    {
        /// <summary>
        /// These fields and the owner are all assigned by the window after construction; a
        /// selection or text event arriving earlier would dereference null.
        /// </summary>
        public StackPanel list = null!;
        public TextBox year = null!;
        public TextBlock count = null!;
        public TextBox birth = null!;
        public ComboBox month = null!;
        public ComboBox act = null!;
        public LunarToolsWindow owner = null!;

        internal void Refresh()
        {
            // Clearing first means an invalid year leaves an empty list and no stale rows from the
            // previous query.
            list.Children.Clear();
            // The year must parse within 1900–2199; otherwise only the message is shown and no
            // lookup runs.
            var y = IntOf(year, 1900, 2199);
            if (!y.HasValue)
            {
                count.Text = L("Năm từ 1900 đến 2199.", "Year must be 1900–2199.");
                return;
            }
            // The birth year uses the same range but is optional: its nullable result goes
            // straight to FindGoodDays rather than stopping the refresh.
            var born = IntOf(birth, 1900, 2199);
            // SelectedIndex is cast straight to the enum, so the activity combo's items must be
            // listed in enum order; with nothing selected the value is -1, which matches no named
            // member.
            var activity = (VietPhongThuy.GoodDayActivity)act.SelectedIndex;
            // SelectedItem is unboxed to int, so the month combo must hold boxed ints and have a
            // selection, or the cast throws.
            var days = VietPhongThuy.FindGoodDays(y.Value, (int)month.SelectedItem, activity, born, En);
            count.Text = days.Count == 0
                ? L("Tháng này không có ngày đủ tốt cho việc đã chọn. Thử tháng khác.", "No suitable days this month. Try another month.")
                : L($"{days.Count} ngày tốt cho {VietPhongThuy.ActivityName(activity, false)}",
                    $"{days.Count} good days for {VietPhongThuy.ActivityName(activity, true).ToLowerInvariant()}");

            foreach (var g in days)
            {
                var row = new Grid();
                // Fixed 78-unit column for the date badge; the star column gives the details all
                // the remaining width.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var badge = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(4, 6, 4, 6),
                    Margin = new Thickness(0, 0, 14, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                };
                // SetResourceReference rather than a fixed brush keeps the badge tracking later
                // theme switches.
                badge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
                var stack = new StackPanel();
                var day = Tb(g.Date.Day.ToString(), 26, true, "AccentBrush");
                day.TextAlignment = TextAlignment.Center;
                var weekday = Tb(Weekday(g.Date), 11.5, true, "AccentBrush");
                weekday.TextAlignment = TextAlignment.Center;
                var monthYear = Tb(g.Date.ToString("MM/yyyy"), 11, false, "TextMutedBrush");
                monthYear.TextAlignment = TextAlignment.Center;
                stack.Children.Add(day);
                stack.Children.Add(weekday);
                stack.Children.Add(monthYear);
                badge.Child = stack;
                row.Children.Add(badge);

                var details = new StackPanel();
                details.Children.Add(Tb(g.Lunar, 14, true, "TextBrush"));
                var chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 2) };
                // The trực and Hoàng đạo chips are always green for every listed day. The star
                // chip is green only when StarGood is set, and the almanac chip appears only when
                // Score is 2 or more.
                chips.Children.Add(owner.Chip(L("Trực " + g.Truc, g.Truc), "OkBrush", "OkBgBrush"));
                chips.Children.Add(g.StarGood
                    ? owner.Chip(L("Sao " + g.Star + " (tốt)", "Star " + g.Star + " (good)"), "OkBrush", "OkBgBrush")
                    : owner.Chip(L("Sao " + g.Star, "Star " + g.Star), "TextMutedBrush", "NaBgBrush"));
                chips.Children.Add(owner.Chip(L("Hoàng đạo", "Auspicious"), "OkBrush", "OkBgBrush"));
                if (g.Score >= 2)
                    chips.Children.Add(owner.Chip(L("✓ Hoàng lịch ghi nên làm", "✓ Almanac recommends"), "OkBrush", "OkBgBrush"));
                details.Children.Add(chips);
                details.Children.Add(Tb(L("Giờ hoàng đạo: " + g.GoodHours, "Good hours: " + g.GoodHours), 12.5, false, "TextMutedBrush"));
                // Without moving to column 1 the details would overlap the badge in column 0.
                Grid.SetColumn(details, 1);
                row.Children.Add(details);

                list.Children.Add(owner.Card(row, null, new Thickness(0, 0, 0, 8)));
            }
        }

        internal void OnSelection(object s, SelectionChangedEventArgs e) => Refresh();
        internal void OnText(object s, TextChangedEventArgs e) => Refresh();
    }

    /// <summary>Folk measures: converts between units of one group and lists the value in every other unit.</summary>
    private sealed class UnitsConverter
    {
        public bool en;
        public ComboBox from = null!;
        public ComboBox to = null!;
        /// <summary>
        /// Set while FillUnits repopulates the combos, so the SelectionChanged events from clearing
        /// and reselecting items do not run Refresh on half-filled lists.
        /// </summary>
        public bool filling;
        public ComboBox group = null!;
        public StackPanel table = null!;
        public TextBox val = null!;
        public TextBlock outBig = null!;

        internal string GroupName(LunarFolk.UnitGroup g) => en ? g.En : g.Vi;

        internal void Swap()
        {
            // Setting from's index fires SelectionChanged while both combos briefly hold the same
            // unit; the second assignment then triggers the final refresh.
            var i = from.SelectedIndex;
            from.SelectedIndex = to.SelectedIndex;
            to.SelectedIndex = i;
        }

        internal void FillUnits()
        {
            filling = true;
            // Math.Max turns an unselected group (-1) into group 0.
            var g = LunarFolk.Groups[Math.Max(0, group.SelectedIndex)];
            from.Items.Clear();
            to.Items.Clear();
            foreach (var u in g.Units)
            {
                from.Items.Add(en ? u.En : u.Vi);
                to.Items.Add(en ? u.En : u.Vi);
            }
            // The base unit is the first whose factor is exactly 1, or index 0 if none is. With
            // factors 0.5, 1, 2 the base is index 1, so from is 1 and to is 2. If the base were
            // the last of three, to would be 1; with a single unit both are 0.
            var baseUnit = Math.Max(0, Array.FindIndex(g.Units, u => u.Factor == 1d));
            from.SelectedIndex = baseUnit;
            to.SelectedIndex = baseUnit + 1 < g.Units.Length ? baseUnit + 1 : Math.Max(0, baseUnit - 1);
            // The flag is cleared before the one explicit Refresh, so the new lists produce
            // exactly one rebuild.
            filling = false;
            Refresh();
        }

        internal void Refresh()
        {
            if (filling)
                return;
            table.Children.Clear();
            var g = LunarFolk.Groups[Math.Max(0, group.SelectedIndex)];
            // With either side unselected the table stays empty but outBig keeps its previous
            // text.
            if (from.SelectedIndex < 0 || to.SelectedIndex < 0)
                return;
            if (!LunarFolk.TryParse(val.Text, out var value))
            {
                outBig.Text = L("Nhập một số, VD 1,5", "Enter a number, e.g. 1.5");
                return;
            }
            var result = LunarFolk.Convert(g, from.SelectedIndex, to.SelectedIndex, value);
            var src = g.Units[from.SelectedIndex];
            var dst = g.Units[to.SelectedIndex];
            outBig.Text = $"{LunarFolk.Format(value, en)} {(en ? src.En : src.Vi)} = {LunarFolk.Format(result, en)} {(en ? dst.En : dst.Vi)}";

            var rows = new List<(string, string, string?)>();
            for (var i = 0; i < g.Units.Length; i++)
            {
                // The source unit is left out of the table, and the target unit's row is marked
                // with AccentBrush.
                if (i == from.SelectedIndex)
                    continue;
                rows.Add((en ? g.Units[i].En : g.Units[i].Vi,
                          LunarFolk.Format(LunarFolk.Convert(g, from.SelectedIndex, i, value), en),
                          i == to.SelectedIndex ? "AccentBrush" : null));
            }
            table.Children.Add(InfoGrid(rows));
        }

        internal void OnGroupChanged(object s, SelectionChangedEventArgs e) => FillUnits();
        internal void OnUnitChanged(object s, SelectionChangedEventArgs e) => Refresh();
        internal void OnText(object s, TextChangedEventArgs e) => Refresh();
    }

    /// <summary>Life path number and the personal years from this year on.</summary>
    private sealed class NumerologyView
    {
        public StackPanel outA = null!;
        public DatePicker birth = null!;
        public bool en;

        internal void Refresh()
        {
            outA.Children.Clear();
            // Without a date the panel is simply left empty.
            if (birth.SelectedDate is not DateTime born)
                return;
            var path = LunarFolk.LifePath(born);
            var (title, text) = LunarFolk.LifePathText(path, en);
            outA.Children.Add(Tb(L($"Số chủ đạo: {path}", $"Life path number: {path}"), 24, true, "AccentBrush", new Thickness(0, 6, 0, 0)));
            outA.Children.Add(Tb(title, 15, true, "TextBrush", new Thickness(0, 2, 0, 4)));
            outA.Children.Add(Tb(text, 13.5, false, "TextBrush", new Thickness(0, 0, 0, 12)));

            var thisYear = DateTime.Today.Year;
            var rows = new List<(string, string, string?)>();
            // Three rows for this year and the next two (k = 0, 1, 2); only the current year's row
            // is highlighted.
            for (var k = 0; k < 3; k++)
            {
                var n = LunarFolk.PersonalYear(born, thisYear + k);
                rows.Add((L($"Năm {thisYear + k}: số {n}", $"{thisYear + k}: number {n}"), LunarFolk.PersonalYearText(n, en), k == 0 ? "AccentBrush" : null));
            }
            outA.Children.Add(Tb(L("Năm cá nhân", "Personal year"), 15, true, "TextBrush", new Thickness(0, 0, 0, 4)));
            outA.Children.Add(InfoGrid(rows));
        }

        internal void OnDate(object s, SelectionChangedEventArgs e) => Refresh();
    }

    /// <summary>Dream book search.</summary>
    private sealed class DreamsView
    {
        public StackPanel list = null!;
        public TextBox box = null!;
        public bool en;

        internal void Refresh()
        {
            list.Children.Clear();
            var found = LunarFolk.FindDreams(box.Text);
            if (found.Count == 0)
            {
                list.Children.Add(Tb(L("Chưa có giấc mơ này trong sổ.", "Not in the dream book yet."), 13.5, false, "TextMutedBrush"));
                return;
            }
            // A tri-state Good picks the row brush: true gives OkBrush, false gives WarnBrush, and
            // null leaves the row unmarked.
            var rows = found.Select(d => (en ? d.En : d.Vi,
                                          en ? d.MeanEn : d.MeanVi,
                                          d.Good == true ? "OkBrush" : d.Good == false ? "WarnBrush" : (string?)null));
            list.Children.Add(InfoGrid(rows));
            list.Children.Add(Tb(L($"{found.Count} giấc mơ", $"{found.Count} dreams"), 12, false, "TextMutedBrush", new Thickness(0, 8, 0, 0)));
        }

        internal void OnText(object s, TextChangedEventArgs e) => Refresh();
    }

    /// <summary>Prayer text with today's lunar date, the name, address and family filled in.</summary>
    private sealed class PrayersView
    {
        public bool en;
        public LunarToolsWindow owner = null!;
        public ComboBox pick = null!;
        public TextBox text = null!;
        public TextBox name = null!;
        public TextBox addr = null!;
        public TextBox fam = null!;
        public StackPanel info = null!;

        internal string PrayerName(LunarFolk.Prayer p) => en ? p.En : p.Vi;

        internal void Refresh()
        {
            // A missing selection is clamped to 0, and the index is stored on the owner as well as
            // used here.
            owner._prayerPick = Math.Max(0, pick.SelectedIndex);
            var prayer = LunarFolk.Prayers[owner._prayerPick];
            var today = VietLunarCalendar.ToLunar(DateTime.Today);
            var date = en
                ? $"day {today.Day} of lunar month {today.Month}, year {VietLunarCalendar.YearName(today.Year, true)}"
                : $"{today.Day} tháng {today.Month} năm {VietLunarCalendar.YearName(today.Year, false)}";
            // Lunar months 11 and 12 already count toward the coming year: in month 11 of year Y
            // the prayer names year Y+1, while months 1–10 name Y.
            var newYear = today.Month >= 11 ? today.Year + 1 : today.Year;
            text.Text = LunarFolk.FillPrayer(en ? prayer.TextEn : prayer.TextVi, name.Text, addr.Text, fam.Text, date, VietLunarCalendar.YearName(newYear, en), en);
            info.Children.Clear();
            // The info grid is rebuilt on every keystroke in the name, address or family boxes,
            // together with the prayer text.
            info.Children.Add(InfoGrid(new (string, string, string?)[]
            {
                (L("Khi nào", "When"), en ? prayer.WhenEn : prayer.WhenVi, null),
                (L("Lễ vật", "Offerings"), en ? prayer.OfferEn : prayer.Offer, null),
            }));
        }

        internal void OnSelection(object s, SelectionChangedEventArgs e) => Refresh();
        internal void OnText(object s, TextChangedEventArgs e) => Refresh();
    }
}

internal static class LunarToolsUiExt
{
    /// <summary>
    /// Runs the action on x and returns the same x, so an object can be configured inside an
    /// expression. For a struct T the action receives a copy, so its changes do not reach the
    /// returned value.
    /// </summary>
    public static T Also<T>(this T x, Action<T> a)
    {
        a(x);
        return x;
    }
}
