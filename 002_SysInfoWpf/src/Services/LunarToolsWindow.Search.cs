using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static SysInfoWpf.Services.LunarFolk;

namespace SysInfoWpf.Services;

public sealed partial class LunarToolsWindow
{
    // Open the window and jump straight to its search box.
    public static void OpenSearch()
    {
        Open(_inst?._current ?? default);
        // Runs at Input priority, after pending layout and Loaded work, so the popup opens over a
        // window that has already been shown.
        _inst?.Dispatcher.BeginInvoke(() => _inst?.ShowSearch(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Rebuilds every candidate on each call, including a 366-day holiday scan. With a blank query
    /// it returns the first 12 in insertion order, so pages come first. Otherwise every query word
    /// must appear in the hit, and at most 30 are returned.
    /// </summary>
    private List<SearchHit> SearchItems(string q)
    {
        var en = En;
        var all = new List<SearchHit>();
        foreach (var (tab, item) in _navItems)
        {
            var t = tab;
            // Uses the nav item's tooltip text, or the tab's enum name when the tooltip is not a
            // string.
            var label = item.ToolTip as string ?? t.ToString();
            all.Add(new SearchHit(label, L("Trang", "Page"), () => Select(t)));
        }
        for (var i = 0; i < Prayers.Length; i++)
        {
            // The for-loop counter is shared across iterations. Capturing i directly would make
            // every lambda see Prayers.Length.
            var idx = i;
            var p = Prayers[i];
            all.Add(new SearchHit(L("Văn khấn: ", "Prayer: ") + (en ? p.En : p.Vi),
                L("Văn khấn", "Prayers"), () =>
                {
                    _prayerPick = idx;
                    // Drops the cached Prayers page so it is rebuilt and reads the new
                    // _prayerPick. An already-built page would keep its old selection.
                    _built.Remove(Tab.Prayers);
                    Select(Tab.Prayers);
                }));
        }
        foreach (var d in Dreams)
        {
            var key = en ? d.En : d.Vi;
            all.Add(new SearchHit(L("Mơ thấy: ", "Dream: ") + key,
                L("Sổ mơ", "Dream book"), () => { Select(Tab.Dreams); if (_dreamBox != null) _dreamBox.Text = key; }));
        }
        foreach (var g in Groups)
            all.Add(new SearchHit(L("Đổi đơn vị: ", "Convert: ") + (en ? g.En : g.Vi),
                L("Đổi đơn vị", "Unit converter"), () => Select(Tab.Units)));
        // Upcoming Vietnamese-calendar days (next year).
        var from = DateTime.Today;
        // 366 days covers a full year even across a leap day. Today counts as "in 0 days".
        for (var off = from; off < from.AddDays(366); off = off.AddDays(1))
            foreach (var h in VietLunarCalendar.Holidays(off))
            {
                // Copies the loop date, because capturing off would make every hit open the end
                // date of the loop.
                var day = off;
                all.Add(new SearchHit(h.Label(en),
                    L($"{off:dd/MM/yyyy} · còn {(off - from).Days} ngày", $"{off:MMM d, yyyy} · in {(off - from).Days} days"),
                    () => OpenDay(day)));
            }
        // The same Fold runs on the query and on each hit. Words match in any order, and repeated
        // spaces yield no empty words.
        var words = Fold(q).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return all.Take(12).ToList();
        return all.Where(h =>
        {
            var hay = Fold(h.Text + " " + h.Sub);
            return words.All(hay.Contains);
        }).Take(30).ToList();
    }

    private void ShowSearch()
    {
        try
        {
            // The popup is built once. Later calls only reopen it.
            if (_search == null)
            {
                var box = new TextBox { FontSize = 15, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 8) };
                var list = new ListBox { MaxHeight = 380, BorderThickness = new Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent };
                ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
                // SearchState (LunarToolsWindow.States.cs) fills the list with text + detail rows and handles
                // the keys, the double-click and each opening.
                var view = new SearchState { list = list, box = box, owner = this };
                box.TextChanged += view.OnTextChanged;
                box.PreviewKeyDown += view.OnKeyDown;
                list.MouseDoubleClick += view.OnDoubleClick;
#if false // repeat of SearchState (Refresh/OnKeyDown/OpenSelected) in LunarToolsWindow.States.cs
                void Show()
                {
                    list.Items.Clear();
                    foreach (var h in SearchItems(box.Text))
                        list.Items.Add(h);
                }
                box.TextChanged += (_, _) => Show();
                box.PreviewKeyDown += (_, e) =>
                {
                    // Marked handled so Escape closes only the popup and does not reach the
                    // window.
                    if (e.Key == Key.Escape) { _search!.IsOpen = false; e.Handled = true; }
                    else if (e.Key is Key.Down or Key.Up)
                    {
                        if (list.Items.Count == 0) return;
                        // Clamped to the list. From no selection (-1), both Down and Up land on
                        // the first item, and Down at the end stays on the last item.
                        list.SelectedIndex = Math.Max(0, Math.Min(list.Items.Count - 1,
                            list.SelectedIndex + (e.Key == Key.Down ? 1 : -1)));
                        list.ScrollIntoView(list.SelectedItem);
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Enter)
                    {
                        // Enter with nothing selected takes the top hit. It does nothing on an
                        // empty list.
                        var hit = list.SelectedItem as SearchHit ?? list.Items.Cast<SearchHit>().FirstOrDefault();
                        if (hit != null) { _search!.IsOpen = false; hit.Go(); e.Handled = true; }
                    }
                };
                list.MouseLeftButtonUp += (_, _) =>
                {
                    if (list.SelectedItem is SearchHit h) { _search!.IsOpen = false; h.Go(); }
                };
#endif
                var panel = new StackPanel();
                panel.Children.Add(Tb(L("Tìm nhanh — trang, văn khấn, sổ mơ, ngày lễ, đổi đơn vị",
                    "Quick search — pages, prayers, dreams, holidays, units"), 12, false, "TextMutedBrush",
                    new Thickness(2, 0, 0, 6)));
                panel.Children.Add(box);
                panel.Children.Add(list);
                // A Popup so the window behind can be covered.
                var card = new Border
                {
                    Width = 520, Padding = new Thickness(14), CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1), Child = panel,
                };
                card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                card.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 24, ShadowDepth = 4, Opacity = 0.25,
                };
                // StaysOpen=false closes the popup on an outside click. AllowsTransparency lets
                // the rounded corners and drop shadow render without an opaque box. The popup is
                // centred on _host and raised 120 px.
                _search = new System.Windows.Controls.Primitives.Popup
                {
                    Child = card,
                    StaysOpen = false,
                    AllowsTransparency = true,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Center,
                    PlacementTarget = _host,
                    VerticalOffset = -120,
                };
                // Each opening starts from an empty query, showing the default 12 hits with focus
                // in the box.
                _search.Opened += view.OnOpened;
            }
            _search.IsOpen = true;
        }
        catch (Exception ex) { Diag.Silent("LunarTools.Search", ex); }
    }
}
