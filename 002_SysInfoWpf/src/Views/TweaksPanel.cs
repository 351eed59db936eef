/*
 * Builds a WPF panel entirely in code: registry tweaks grouped into cards, where each row is a
 * check box plus a tag area, along with preset cards, Windows Settings shortcuts, a view-only
 * power card and a bottom action bar. The _rows list ties each tweak to its check box and tag
 * panel, and selection, presets, Reveal and Refresh all work through it. Refresh reads state
 * through a fast reader; if some tweaks are still pending, it starts WarmAsync, which warms them
 * on a worker thread and then renders again. Preview, Undo, Apply and the presets all end in Run,
 * which reloads the backup store, asks for confirmation with a preview, checks the store can be
 * written, applies the changes, saves the store and refreshes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using static SysInfoWpf.Services.TweakLogic;
using Preset = SysInfoWpf.Services.TweakPresets.Preset;

namespace SysInfoWpf.Views;

/// <summary>
/// "Windows tweaks" panel: a list of safe (no security-surface) registry
/// toggles with preview / apply / undo, presets, Windows Settings shortcuts,
/// and read-only context info. Applying saves the original values so undo
/// can restore them.
/// </summary>
public sealed class TweaksPanel : UserControl
{
    /// <summary>
    /// Picks the English or Vietnamese text from LanguageManager.IsEnglish at the moment of the
    /// call, so each string reflects the language current when it was built.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    /// <summary>
    /// Creates a new full registry reader for each call; preview and apply use it, possibly on a
    /// worker thread, while labels use the fast reader _reg.
    /// </summary>
    private static IReg SlowReg() => new TweakService.RealReg();
    private string Caption => L("Tinh chỉnh Windows", "Windows tweaks");
    /// <summary>
    /// Window.GetWindow returns null while the panel is not inside a window; that value is passed
    /// unchanged to AppDialog.Show.
    /// </summary>
    private Window Host => Window.GetWindow(this);

    public TweaksPanel()
    {
        // Merge the Wpf.Ui card style and fonts so the preset cards render
        // under whichever window hosts this panel.
        foreach (var name in new[] { "Controls/CardControl/CardControl.xaml", "Resources/Fonts.xaml" })
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Wpf.Ui;component/" + name),
            });

        // Row 0 is a star-sized scrolling area and row 1 is sized to content, so the action bar
        // stays pinned at the bottom while everything above it scrolls.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new StackPanel { Margin = new Thickness(28, 22, 28, 18) };
        header.Children.Add(Header());
        header.Children.Add(StatusCard());
        header.Children.Add(Section(L("BỘ CẤU HÌNH", "PRESETS")));
        // Each preset card has a right margin of 10; the -10 right margin cancels it so the last
        // column lines up with the full-width cards below.
        var presets = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, -10, 6) };
        // One card per Preset enum value, in the order Enum.GetValues returns them.
        foreach (Preset p in Enum.GetValues(typeof(Preset)))
            presets.Children.Add(PresetCard(p));
        header.Children.Add(presets);
        // Preset columns and the tag column width follow the panel width.
        SizeChanged += (_, _) =>
        {
            // Worked widths: 480 gives 1 column, 700 gives 2 columns, and 1000 gives 4 columns.
            presets.Columns = ActualWidth < 520 ? 1 : ActualWidth < 900 ? 2 : 4;
            // Each tag panel's Width was fixed when its row was built, so it has to be set again
            // here whenever the panel width crosses TagWidth's threshold.
            foreach (var (_, _, wp) in _rows) wp.Width = TagWidth;
        };

        header.Children.Add(Section(L("DANH SÁCH TINH CHỈNH", "TWEAKS")));
        // GroupBy keeps groups in the order they first appear in Catalog, and keeps each group's
        // tweaks in catalog order; this also sets the order of _rows.
        foreach (var g in Catalog.GroupBy(t => t.Group))
            header.Children.Add(GroupCard(g.Key, g));

        header.Children.Add(Section(L("LỐI TẮT & THÔNG TIN", "SHORTCUTS & INFO")));
        var cols = new Grid();
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        // The settings grid takes 3/5 of the width and the power card 2/5; the two inner margins
        // of 7 together leave a 14-unit gap between them.
        var sc = SettingsCard();
        sc.Margin = new Thickness(0, 0, 7, 0);
        var pwr = PowerCard();
        pwr.Margin = new Thickness(7, 0, 0, 0);
        Grid.SetColumn(pwr, 1);
        cols.Children.Add(sc);
        cols.Children.Add(pwr);
        header.Children.Add(cols);

        grid.Children.Add(new ScrollViewer
        {
            Content = header,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        // The action bar is not inside the ScrollViewer, so the Apply and Undo buttons stay
        // reachable however long the list grows.
        var bar = ActionBar();
        Grid.SetRow(bar, 1);
        grid.Children.Add(bar);
        Content = grid;
        // Field initializers run before this body, so _rows is already filled by GroupCard by this
        // point; Refresh can therefore render every row's tags and counts straight away.
        Refresh();
    }

    // ===== Header ===========================================================

    private FrameworkElement Header()
    {
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        // The title must not wrap; on a narrow column it is clipped rather than pushing the info
        // badge onto a second line.
        var title = Txt(Caption, 22, "TextBrush");
        title.FontWeight = FontWeights.Bold;
        title.TextWrapping = TextWrapping.NoWrap;
        head.Children.Add(title);
        // "i" badge, like the other panes' cards: hover shows the safety policy
        // without adding a line that could run off a narrow column.
        var info = new Border
        {
            Width = 20, Height = 20,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(10, 4, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Help,
            ToolTip = L(
                "Chỉ gồm thiết lập registry đơn giản, đảo ngược được; không có mục nào tắt UAC, Defender, " +
                "SmartScreen, tường lửa, VBS hay Windows Update. Áp dụng sẽ lưu giá trị gốc để Hoàn tác trả lại đúng như cũ.",
                "Only simple, reversible registry settings; nothing turns off UAC, Defender, SmartScreen, " +
                "the firewall, VBS or Windows Update. Applying saves the original values so Undo puts them back exactly."),
        };
        // Brushes are set as resource references rather than fixed values, so they follow any
        // theme dictionary swap at runtime.
        Res(info, Border.BorderBrushProperty, "LineStrongBrush");
        Res(info, Border.BackgroundProperty, "Surface2Brush");
        info.Child = new TextBlock
        {
            Text = "i", FontSize = 12, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
        };
        Res((TextBlock)info.Child, TextBlock.ForegroundProperty, "TextMutedBrush");
        // Shows the tooltip after 150 ms and keeps it up for 30 s, because the policy text is long
        // enough to need time to read.
        ToolTipService.SetInitialShowDelay(info, 150);
        ToolTipService.SetShowDuration(info, 30000);
        head.Children.Add(info);
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12), Children = { head } };
        var sub = Txt(L("Xem trước, áp dụng và hoàn tác thiết lập Windows — luôn lưu giá trị gốc để trả lại.",
                        "Preview, apply and undo Windows settings — original values are always saved for undo."),
            13.5, "TextMutedBrush");
        sub.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(sub);
        return panel;
    }

    // ===== Status cards =====================================================

    private readonly IReg _reg = new TweakService.RealReg { NoSlowReads = true };
    /// <summary>
    /// Administrator status is read once at construction and reused for every tag, preview and run.
    /// </summary>
    private readonly bool _admin = Native.IsAdmin();
    /// <summary>
    /// Map of saved original values keyed by tweak Id; several paths replace it with a fresh load
    /// before they use it.
    /// </summary>
    private Store _store = TweakService.LoadStore();
    private readonly TextBlock _region = Txt("", 12.5, "TextMutedBrush");
    private readonly TextBlock _power = Txt("", 12.5, "TextMutedBrush");
    private readonly TextBlock _system = Txt("", 12.5, "TextMutedBrush");
    /// <summary>
    /// Shows the "N of M items on" count that Refresh writes.
    /// </summary>
    private readonly TextBlock _appliedChip = Txt("", 12, "AccentDarkBrush");

    private FrameworkElement StatusCard()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Left column of the status row: the OS icon, then the system line that stretches, then
        // the applied-count chip sized to its content.
        grid.Children.Add(Bubble("os", 36));
        _system.VerticalAlignment = VerticalAlignment.Center;
        _system.Margin = new Thickness(12, 0, 12, 0);
        Grid.SetColumn(_system, 1);
        grid.Children.Add(_system);

        _appliedChip.FontWeight = FontWeights.SemiBold;
        _appliedChip.TextWrapping = TextWrapping.NoWrap;
        var chipHost = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 4, 12, 5),
            VerticalAlignment = VerticalAlignment.Center,
            Child = _appliedChip,
        };
        Res(chipHost, Border.BackgroundProperty, "AccentSoftBrush");
        Grid.SetColumn(chipHost, 2);
        grid.Children.Add(chipHost);

        var card = Card(grid);
        card.Padding = new Thickness(14, 10, 14, 10);
        return card;
    }

    private FrameworkElement PresetCard(Preset p)
    {
        // Any preset not matched above falls into the default branch and gets the undo icon and
        // text.
        var (icon, desc) = p switch
        {
            Preset.Work => ("apps", L("Explorer gọn, bớt gợi ý và quảng cáo", "Tidier Explorer, fewer tips and ads")),
            Preset.Gaming => ("rocket", L("Game Mode, chuột chính xác, bớt làm phiền", "Game Mode, precise mouse, fewer pop-ups")),
            Preset.Vietnam => ("globe", L("Ngày dd/MM/yyyy, giờ 24h, số kiểu Việt Nam", "dd/MM/yyyy dates, 24h time, Vietnamese numbers")),
            _ => ("undo", L("Trả các mục EVVOVO đã đổi về giá trị gốc", "Restore items EVVOVO changed to their originals")),
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = Txt(TweakPresets.PresetName(p), 14.5, "TextBrush");
        name.FontWeight = FontWeights.SemiBold;
        text.Children.Add(name);
        var description = Txt(desc, 13, "TextMutedBrush");
        description.Margin = new Thickness(0, 2, 0, 0);
        text.Children.Add(description);
        var content = new DockPanel();
        var badge = Bubble(icon, 32);
        badge.VerticalAlignment = VerticalAlignment.Top;
        badge.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(badge, Dock.Left);
        content.Children.Add(badge);
        content.Children.Add(text);

        // The chevron sits in the card's Content slot, and the icon with the texts sits in Header.
        var arrow = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.ChevronRight12, FontSize = 16 };
        arrow.SetResourceReference(Control.ForegroundProperty, "TextMutedBrush");
        var card = new Wpf.Ui.Controls.CardControl
        {
            Header = content,
            Content = arrow,
            FontSize = 13,
            MinHeight = 72,
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 10, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        card.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        card.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        // Hover swaps only the border resource key, so the accent border still follows theme
        // changes.
        card.MouseEnter += (_, _) => card.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
        card.MouseLeave += (_, _) => card.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        // The header is a composite panel with no single text, so the accessible name is set
        // explicitly to the preset name.
        AutomationProperties.SetName(card, TweakPresets.PresetName(p));
        // Clicking runs the preset straight away; RunPreset still asks for confirmation before
        // anything is written.
        card.Click += (_, _) => RunPreset(p);
        return card;
    }

    /// <summary>
    /// Maps each tweak group to an icon key; any group not listed gets the "sec" icon.
    /// </summary>
    private static string GroupIcon(Group g) => g switch
    {
        Group.General => "folder",
        Group.Taskbar => "dash",
        Group.Game => "rocket",
        Group.BrowserAi => "globe",
        Group.Region => "clock",
        _ => "sec",
    };

    private FrameworkElement GroupCard(Group key, IEnumerable<Tweak> items)
    {
        var stack = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(Bubble(GroupIcon(key), 30));
        var title = Txt(GroupName(key), 15, "TextBrush");
        title.FontWeight = FontWeights.Bold;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(10, 0, 0, 0);
        head.Children.Add(title);
        stack.Children.Add(head);

        // Only the Region group gets the time zone hint box; _region is filled later by Refresh,
        // not here.
        if (key == Group.Region)
        {
            var hint = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 4, 0, 6),
            };
            Res(hint, Border.BackgroundProperty, "Surface2Brush");
            var h = new StackPanel();
            h.Children.Add(_region);
            var openTime = SmallBtn(L("Mở Ngày và giờ để đặt múi giờ", "Open Date & Time to set the time zone"), "clock",
                () => OpenWindowsSettings("dateandtime"));
            openTime.HorizontalAlignment = HorizontalAlignment.Left;
            openTime.Margin = new Thickness(0, 8, 0, 0);
            h.Children.Add(openTime);
            hint.Child = h;
            stack.Children.Add(hint);
        }

        // The first row has no separator line and gets a 2-unit top margin in its place; every
        // later row draws a 1-unit line across both columns at its top.
        bool first = true;
        foreach (var t in items)
        {
            var row = new Grid { Margin = new Thickness(0, first ? 2 : 0, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (!first)
            {
                var sep = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top };
                Res(sep, Border.BackgroundProperty, "LineBrush");
                Grid.SetColumnSpan(sep, 2);
                row.Children.Add(sep);
            }

            var label = new StackPanel();
            var name = Txt(TweakLogic.Name(t), 14, "TextBrush");
            name.FontWeight = FontWeights.SemiBold;
            label.Children.Add(name);
            // Tweaks with an empty note show only their name line.
            if (Note(t).Length > 0)
            {
                var note = Txt(Note(t), 13, "TextMutedBrush");
                note.Margin = new Thickness(0, 2, 0, 0);
                label.Children.Add(note);
            }
            var box = new CheckBox { Content = label, VerticalContentAlignment = VerticalAlignment.Top };
            box.Margin = new Thickness(0, 9, 12, 9);
            // Each check change recomputes the count, so Tick updates the counter once per row it
            // changes.
            box.Checked += (_, _) => { UpdateCount(); };
            box.Unchecked += (_, _) => { UpdateCount(); };
            row.Children.Add(box);
            // Tag panels start empty; Refresh clears and refills them on every pass.
            var tag = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, Width = TagWidth };
            Grid.SetColumn(tag, 1);
            row.Children.Add(tag);
            stack.Children.Add(row);
            // Registers the row; Selected, Tick, Refresh, Reveal and the width handler all find
            // the tweak, its check box and its tag panel through this tuple.
            _rows.Add((t, box, tag));
            first = false;
        }
        return Card(stack);
    }

    // ===== Windows Settings / power =========================================

    private FrameworkElement SettingsCard()
    {
        var stack = new StackPanel();
        // Passing null for the extra element gives a header with only the icon and title.
        stack.Children.Add(CardHead("gear", L("Mở Cài đặt Windows", "Open Windows Settings"), null));
        var grid = new UniformGrid { Columns = 2 };
        var links = new[]
        {
            (L("Ngày và giờ", "Date & Time"), "dateandtime", "clock"),
            (L("Khu vực và định dạng", "Region & Format"), "regionformatting", "globe"),
            (L("Ngôn ngữ và bàn phím", "Language & Keyboard"), "regionlanguage", "globe"),
            (L("Thông báo", "Notifications"), "notifications", "alert"),
            (L("Nguồn điện và chế độ ngủ", "Power & Sleep"), "powersleep", "power"),
            (L("Màn hình và độ sáng", "Display & Brightness"), "display", "disp"),
            (L("Tùy chọn đăng nhập", "Sign-in Options"), "signinoptions", "key"),
            (L("Thông tin và tên máy", "PC Info & Name"), "about", "info"),
            (L("Mạng và Internet", "Network & Internet"), "network-status", "net"),
            (L("Bảo mật Windows", "Windows Security"), "windowsdefender", "sec"),
        };
        // The two-column UniformGrid lays out the ten shortcuts in five rows; each button opens
        // the ms-settings page named in its tuple.
        foreach (var (title, page, icon) in links)
        {
            var b = SmallBtn(title, icon, () => OpenWindowsSettings(page));
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.Margin = new Thickness(0, 0, 6, 6);
            grid.Children.Add(b);
        }
        stack.Children.Add(grid);
        return Card(stack);
    }

    private FrameworkElement PowerCard()
    {
        var stack = new StackPanel();
        // The "View only" chip marks that this card only displays the power plan and changes
        // nothing in it.
        var chip = Pill(L("Chỉ xem", "View only"), "NaBgBrush", "TextMutedBrush");
        chip.Margin = new Thickness(8, 0, 0, 0);
        chip.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(CardHead("power", L("Nguồn điện", "Power"), chip));
        var note = Txt(L("Gói nguồn đang dùng · đổi trong Cài đặt Windows hoặc trang Pin",
                         "Active power plan · change it in Windows Settings or the Battery page"), 13, "TextMutedBrush");
        note.Margin = new Thickness(0, 0, 0, 8);
        stack.Children.Add(note);
        // _power is filled by Refresh from TweakService.PowerPreview.
        stack.Children.Add(_power);
        stack.Children.Add(new Separator { Margin = new Thickness(0, 12, 0, 0) });
        stack.Children.Add(new ScreenDimSwitch { Margin = new Thickness(0, 12, 0, 0) });
        return Card(stack);
    }

    // ===== Selection + actions ==============================================

    private FrameworkElement ActionBar()
    {
        var bar = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(28, 10, 28, 10) };
        Res(bar, Border.BackgroundProperty, "SurfaceBrush");
        Res(bar, Border.BorderBrushProperty, "LineBrush");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Selection count + quick selection controls.
        var left = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // _selCount is declared further down, but as a field it is already initialized when this
        // method runs from the constructor.
        _selCount.FontWeight = FontWeights.SemiBold;
        _selCount.VerticalAlignment = VerticalAlignment.Center;
        _selCount.TextWrapping = TextWrapping.NoWrap;
        _selCount.Margin = new Thickness(0, 0, 14, 0);
        left.Children.Add(_selCount);
        // Ticks exactly the rows in the recommended set and unticks all others.
        left.Children.Add(SmallBtn(L("Chọn bộ khuyến nghị", "Select recommended"), "ok", () => Tick(RecommendedSet())));
        // An empty collection unticks every row.
        left.Children.Add(SmallBtn(L("Bỏ chọn", "Clear selection"), "clear", () => Tick([])));
        grid.Children.Add(left);

        // Actions, right-justified on wide windows; wraps under narrow ones.
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The lambdas call Selected() at click time, so they act on the check boxes as they are
        // when the button is pressed.
        right.Children.Add(Btn(L("Xem trước", "Preview"), "search", null, () => Preview()));
        right.Children.Add(Btn(L("Hoàn tác", "Undo"), "undo", null, () => Run(Selected(), true)));
        // Apply's text content is replaced by a TextBlock so its foreground can come from the
        // CheckTickBrush resource; its zero margin drops the trailing gap because it is the last
        // button.
        var apply = Btn(L("Áp dụng", "Apply"), null, "HubBtnMain", () => Run(Selected(), false));
        apply.MinWidth = 120;
        apply.Margin = new Thickness(0);
        var applyText = new TextBlock { Text = L("Áp dụng", "Apply"), FontWeight = FontWeights.SemiBold };
        applyText.SetResourceReference(TextBlock.ForegroundProperty, "CheckTickBrush");
        apply.Content = applyText;
        right.Children.Add(apply);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // On a narrow window the row doesn't fit one line; drop the right group
        // under the left. 760 isn't a design width — it's roughly where its
        // measured extent (selection count + four buttons) stops fitting.
        bar.SizeChanged += (_, _) =>
        {
            // Worked case: a bar 700 wide stacks the action buttons on row 1 spanning both
            // columns, right-aligned with an 8-unit top gap; at 800 they return to column 1 of row
            // 0.
            bool stack = bar.ActualWidth < 760;
            Grid.SetColumn(right, stack ? 0 : 1);
            Grid.SetRow(right, stack ? 1 : 0);
            Grid.SetColumnSpan(right, stack ? 2 : 1);
            right.HorizontalAlignment = stack ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            right.Margin = new Thickness(0, stack ? 8 : 0, 0, 0);
        };

        bar.Child = grid;
        return bar;
    }

    // ===== Helpers ==========================================================

    private static void Res(FrameworkElement el, DependencyProperty p, string key) => el.SetResourceReference(p, key);
    private static TextBlock Txt(string text, double size, string brush)
    {
        // Every text made here wraps by default; callers that need a single line switch wrapping
        // off afterwards.
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        Res(t, TextBlock.ForegroundProperty, brush);
        return t;
    }
    private static TextBlock Section(string text)
    {
        var t = Txt(text, 12, "TextMutedBrush");
        t.FontWeight = FontWeights.Bold;
        t.Margin = new Thickness(2, 12, 0, 8);
        return t;
    }
    private static Border Card(UIElement child)
    {
        var b = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 14, 16, 12),
            Margin = new Thickness(0, 0, 0, 12),
            Child = child,
        };
        Res(b, Border.BackgroundProperty, "SurfaceBrush");
        Res(b, Border.BorderBrushProperty, "LineBrush");
        return b;
    }

    private static Border Bubble(string icon, double size)
    {
        var b = new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(size / 4),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Res(b, Border.BackgroundProperty, "Surface2Brush");
        Res(b, Border.BorderBrushProperty, "LineBrush");
        b.Child = new System.Windows.Controls.Image
        {
            Source = Icons.Get(icon),
            Width = size * 0.55, Height = size * 0.55,
            Stretch = Stretch.Uniform,
        };
        return b;
    }

    private static FrameworkElement CardHead(string icon, string title, UIElement? extra)
    {
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        head.Children.Add(Bubble(icon, 30));
        var text = Txt(title, 15, "TextBrush");
        text.FontWeight = FontWeights.Bold;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Margin = new Thickness(10, 0, 0, 0);
        text.TextWrapping = TextWrapping.NoWrap;
        head.Children.Add(text);
        // The extra element, if given, goes after the title in the same horizontal row.
        if (extra is not null) head.Children.Add(extra);
        return head;
    }

    /// <summary>
    /// Builds the small rounded tag used for row states; the tooltip is set only when one is given.
    /// </summary>
    private static Border Pill(string text, string bg, string fg, string? tip = null)
    {
        var t = Txt(text, 12, fg);
        t.FontWeight = FontWeights.SemiBold;
        t.TextWrapping = TextWrapping.NoWrap;
        var node = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 4),
            Margin = new Thickness(0, 2, 6, 2),
            ToolTip = tip,
            Child = t,
        };
        Res(node, Border.BackgroundProperty, bg);
        return node;
    }

    private static Button Btn(string text, string? icon, string? style, Action click)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), MinHeight = 36, Padding = new Thickness(16, 7, 16, 7) };
        // Style and icon are optional; a null value keeps the default button style or leaves the
        // button without an icon.
        if (style != null) b.SetResourceReference(StyleProperty, style);
        if (icon != null) Ui.SetIcon(b, icon);
        b.Click += (_, _) => click();
        return b;
    }
    private static Button SmallBtn(string text, string? icon, Action click)
    {
        var b = Btn(text, icon, null, click);
        b.MinHeight = 32;
        b.FontSize = 12.5;
        b.Padding = new Thickness(11, 5, 11, 5);
        // Small buttons keep a right gap of 6 between neighbours.
        b.Margin = new Thickness(0, 0, 6, 0);
        return b;
    }

    private void OpenWindowsSettings(string page)
    {
        try
        {
            // UseShellExecute lets the shell resolve the ms-settings: URI scheme; the using
            // disposes the returned Process handle, and a null return is also handled.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"ms-settings:{page}")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only a shell launch failure or an invalid start shows this hint; other exceptions
            // pass through.
            Say(L(
                "Không mở được trang này. Hãy nhấn Win + I để mở Cài đặt Windows.",
                "This page could not be opened. Press Win + I to open Windows Settings."),
                Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Worked values: before the first layout ActualWidth is 0, giving 190; a 600-wide panel gives
    /// 140; an 800-wide panel gives 190.
    /// </summary>
    private double TagWidth => ActualWidth > 0 && ActualWidth < 700 ? 140 : 190;
    private readonly List<(Tweak, CheckBox, WrapPanel)> _rows = [];
    /// <summary>
    /// Returns checked tweaks in row order, which is catalog group order, not the order in which
    /// they were ticked.
    /// </summary>
    private List<Tweak> Selected() =>
        _rows.Where(r => r.Item2.IsChecked == true).Select(r => r.Item1).ToList();
    private void Tick(IEnumerable<Tweak> set)
    {
        // Builds a hash set for membership tests; each row is ticked if its tweak is in the set
        // and unticked otherwise, so ticking is a full replace, not an addition.
        var names = set.ToHashSet();
        foreach (var (t, box, _) in _rows) box.IsChecked = names.Contains(t);
    }
    private void UpdateCount()
    {
        int n = _rows.Count(r => r.Item2.IsChecked == true);
        // Example output: 3 of 12 rows ticked gives "3 of 12 selected".
        _selCount.Text = L($"Đã chọn {n}/{_rows.Count} mục", $"{n} of {_rows.Count} selected");
    }
    private readonly TextBlock _selCount = Txt("", 13, "TextBrush");

    /// <summary>Reloads the backup store and re-reads every tweak's state.</summary>
    public void Reload()
    {
        // Picks up backups written elsewhere before tags are redrawn, so the "Backup saved" tags
        // match the file on disk.
        _store = TweakService.LoadStore();
        Refresh();
    }

    /// <summary>Scrolls to a tweak's row, focuses it and briefly highlights it.</summary>
    public void Reveal(string id)
    {
        // When no row matches, FirstOrDefault returns a default tuple whose check box is null;
        // that is the not-found test below.
        var hit = _rows.FirstOrDefault(x => x.Item1.Id == id);
        if (hit.Item2 is null)
        {
            return;
        }
        // Queued at Loaded priority, so it runs after layout and render work already queued, for
        // example when the panel has only just been shown.
        Dispatcher.BeginInvoke(() =>
        {
            // The check box's parent is the row Grid built in GroupCard; that grid gets scrolled
            // into view and highlighted.
            if (hit.Item2.Parent is not Grid row)
            {
                return;
            }
            row.BringIntoView();
            hit.Item2.Focus();
            Res(row, Panel.BackgroundProperty, "AccentSoftBrush");
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // The timer fires once and then stops itself; ClearValue removes the resource
            // reference so the row goes back to having no background.
            t.Tick += (_, _) => { t.Stop(); row.ClearValue(Panel.BackgroundProperty); };
            t.Start();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Refresh()
    {
        // Labels are read through the fast reader (no slow reads), so showing
        // the tab never stalls on slow registry or DISM calls.
        string? Cur(string name)
        {
            try
            {
                // Reads a value under HKCU\Control Panel\International; a missing value, a
                // non-string value or any read failure returns null.
                var s = _reg.Read(new(Hive.HKCU, "Control Panel\\International", name));
                return s is { Exists: true, Kind: Kind.String } ? s.Value : null;
            }
            catch
            {
                return null;
            }
        }
        // "SE Asia Standard Time" is the Windows time zone ID for UTC+07:00, and the text below
        // names it the Vietnam zone; only the message changes, and the zone itself is never
        // altered.
        bool vnTime = TimeZoneInfo.Local.Id == "SE Asia Standard Time";
        string tzLine = vnTime
            ? L("Múi giờ: " + TimeZoneInfo.Local.DisplayName + " (đã đúng Việt Nam)",
                "Time zone: " + TimeZoneInfo.Local.DisplayName + " (already Vietnam)")
            : L("Múi giờ: " + TimeZoneInfo.Local.DisplayName + " — Việt Nam là (UTC+07:00) Bangkok, Hanoi, Jakarta; đổi trong Ngày và giờ (cần quyền quản trị, EVVOVO không tự đổi)",
                "Time zone: " + TimeZoneInfo.Local.DisplayName + " — Vietnam is (UTC+07:00) Bangkok, Hanoi, Jakarta; change it in Date & Time (needs admin rights, EVVOVO does not change it)");
        // The four locale values are read twice because each language branch builds its own
        // string; null values are passed on to FormatSample unchanged.
        _region.Text = tzLine + "\n" + L("Ví dụ hiện tại: " + TweakPresets.FormatSample(Cur("sShortDate"), Cur("sShortTime"), Cur("sDecimal"), Cur("sThousand")),
                                         "Current example: " + TweakPresets.FormatSample(Cur("sShortDate"), Cur("sShortTime"), Cur("sDecimal"), Cur("sThousand")))
                       + "\n" + L("Sau bộ Việt Nam: " + TweakPresets.VietnamSample() + " · ngôn ngữ hiển thị và bàn phím giữ nguyên",
                                  "After the Vietnam preset: " + TweakPresets.VietnamSample() + " · display language and keyboard unchanged");
        // A failure here is logged silently and replaced by a short message, so one bad read does
        // not stop the rest of the panel from rendering.
        try { _power.Text = TweakService.PowerPreview(); }
        catch (Exception ex) { Diag.Silent("Tweaks.PowerPreview", ex); _power.Text = L("Không đọc được gói nguồn.", "Could not read the power plan."); }
        try { _system.Text = TweakService.SystemLine(); }
        catch (Exception ex) { Diag.Silent("Tweaks.SystemLine", ex); _system.Text = ""; }

        int applied = 0;
        bool pending = false;
        // Exactly one state tag is chosen per row, in the priority order pending, unavailable,
        // managed, applied, not applied; only the applied case adds to the count.
        foreach (var (tweak, _, tags) in _rows)
        {
            tags.Children.Clear();
            // Binds the tag panel's Add method to a local delegate so each branch below appends to
            // that row's tags.
            var Add = tags.Children.Add;
            if (TweakService.SlowPending(tweak))
            {
                // Not yet read; warm it off the UI thread and re-render when done.
                pending = true;
                Add(Pill(L("Đang đọc…", "Reading…"), "NaBgBrush", "TextMutedBrush",
                    L("Đang đọc trạng thái tính năng Windows (DISM)", "Reading the Windows feature state (DISM)")));
            }
            else if (IsUnavailable(tweak, _reg))
            {
                Add(Pill(L("Không có trên máy này", "Not on this PC"), "NaBgBrush", "TextMutedBrush", L("Không có trên bản Windows này", "Not available on this Windows")));
            }
            else if (IsManaged(tweak, _reg))
            {
                Add(Pill(L("Bị quản lý", "Managed"), "WarnBgBrush", "WarnBrush", L("Bị chính sách quản lý (Group Policy/MDM)", "Managed by policy (Group Policy/MDM)")));
            }
            else if (IsApplied(tweak, _reg))
            {
                applied++;
                Add(Pill(L("Đang bật", "On"), "OkBgBrush", "OkBrush"));
            }
            else
            {
                Add(Pill(L("Chưa áp dụng", "Not applied"), "NaBgBrush", "TextMutedBrush"));
            }
            // The unsupported, admin and backup tags are added independently of the state tag, so
            // one row can show several tags.
            if (!BuildOk(tweak))
            {
                Add(Pill(L("Không hỗ trợ", "Unsupported"), "WarnBgBrush", "WarnBrush", BuildReason(tweak)));
            }
            if (tweak.NeedsAdmin && !_admin)
            {
                Add(Pill(L("Cần Administrator", "Needs Administrator"), "WarnBgBrush", "WarnBrush"));
            }
            if (_store.ContainsKey(tweak.Id))
            {
                Add(Pill(L("Có bản sao lưu", "Backup saved"), "AccentSoftBrush", "AccentDarkBrush", L("Có bản sao lưu để hoàn tác", "Backup saved for undo")));
            }
        }
        // Worked example: 5 rows tagged On out of 20 shows "5 of 20 items on".
        _appliedChip.Text = L($"Đang bật {applied}/{_rows.Count} mục", $"{applied} of {_rows.Count} items on");
        UpdateCount();
        // The task is discarded on purpose; WarmAsync catches its own failures from WarmSlow and
        // re-renders later.
        if (pending) _ = WarmAsync();
    }

    // Warm the DISM-backed snapshots off the UI thread, then re-render once
    // nothing is pending any more.
    private bool _warming;
    private async Task WarmAsync()
    {
        // Refresh can call this again while a warm is already running; the flag makes later calls
        // return at once, so only one warm runs at a time.
        if (_warming) return;
        _warming = true;
        try
        {
            // Passes only the slow tweaks, as a list made on the UI thread before the worker
            // starts.
            await Task.Run(() => TweakService.WarmSlow(_rows.Select(r => r.Item1).Where(t => t.Slow).ToList()));
        }
        catch (Exception ex) { Diag.Silent("Tweaks.WarmSlow", ex); }
        finally { _warming = false; }
        // The continuation resumes on the UI thread, so Refresh may touch controls here; if any
        // tweak is still pending, the "Reading…" tags stay as they are and no further warm starts
        // from this point.
        if (!_rows.Any(r => TweakService.SlowPending(r.Item1))) Refresh();
    }

    // ===== Actions ==========================================================

    private MessageBoxResult Say(string text, string caption, MessageBoxButton b, MessageBoxImage i) =>
        AppDialog.Show(Host, text, caption, b, i);

    private bool EnsureSelection(List<Tweak> sel)
    {
        // An empty selection shows a hint and stops before any preview or registry work.
        if (sel.Count > 0) return true;
        Say(L("Hãy tích chọn ít nhất 1 mục.", "Tick at least one item."), Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Uses a new SlowReg because OffUi may run the preview on a worker thread; the dialog opens
    /// only after the text is ready.
    /// </summary>
    private async void Preview()
    {
        var sel = Selected();
        if (!EnsureSelection(sel)) return;
        var text = await OffUi(() => PreviewText(sel, SlowReg(), _admin), sel);
        Say(text, L("Xem trước (chưa ghi gì)", "Preview (nothing written)"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Runs work off the UI thread when the selection holds slow
    /// tweaks, with the panel disabled and the wait cursor shown while it runs.
    /// Fast sets stay sync.</summary>
    private async Task<T> OffUi<T>(Func<T> f, IEnumerable<Tweak> sel)
    {
        // With no slow tweak selected, the work runs synchronously on the calling thread and the
        // panel stays enabled.
        if (!sel.Any(t => t.Slow)) return f();
        // Disabling the whole panel blocks further clicks while the worker runs; the finally block
        // re-enables it and restores the cursor even when the work throws.
        IsEnabled = false;
        var old = Cursor;
        Cursor = Cursors.Wait;
        try
        {
            return await Task.Run(f);
        }
        finally
        {
            IsEnabled = true;
            Cursor = old;
        }
    }

    private void RunPreset(Preset p)
    {
        // Resolve receives the store, so it is reloaded first to pick up the current backups.
        _store = TweakService.LoadStore();
        var setIds = TweakPresets.Resolve(p, _store);
        // The rows are ticked before confirmation, so the preset's choice stays visible even if
        // the user then cancels.
        Tick(setIds);
        if (setIds.Count == 0)
        {
            // When the preset resolves to no tweaks, only UndoPreviewText for the empty list is
            // shown and nothing is run.
            Say(TweakPresets.UndoPreviewText(setIds, _reg, _store, _admin),
                Caption, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Run(setIds, TweakPresets.IsUndo(p), TweakPresets.PresetName(p));
    }

    private async void Run(List<Tweak> sel, bool undo, string? presetName = null)
    {
        if (!EnsureSelection(sel)) return;

        // Preview and confirmation may read slow registry paths; never on the UI thread.
        _store = TweakService.LoadStore();
        // Captures the current store in a local so the worker-thread lambda works on this object
        // even if _store is reassigned, for example by Reload, while it runs.
        var previewStore = _store;
        var preview = await OffUi(() => undo
            ? TweakPresets.UndoPreviewText(sel, SlowReg(), previewStore, _admin)
            : PreviewText(sel, SlowReg(), _admin), sel);
        var n = sel.Count;
        // English has separate singular and plural wording, picked by n == 1; the Vietnamese text
        // has one form. The preview text is appended after the blank line.
        string msg = (presetName != null
            ? (undo ? L($"Bộ \"{presetName}\": hoàn tác {n} mục về giá trị gốc đã lưu?\n\n",
                        n == 1 ? "Preset \"" + presetName + "\": undo 1 item back to the saved original value?\n\n" : $"Preset \"{presetName}\": undo {n} items back to the saved original values?\n\n")
                    : L($"Bộ \"{presetName}\": áp dụng {n} mục sau?\n\n",
                        n == 1 ? "Preset \"" + presetName + "\": apply this item?\n\n" : $"Preset \"{presetName}\": apply these {n} items?\n\n"))
            : undo ? L($"Hoàn tác {n} mục về giá trị gốc đã lưu?\n\n",
                       n == 1 ? "Undo 1 item back to the saved original value?\n\n" : $"Undo {n} items back to the saved original values?\n\n")
                   : L($"Áp dụng {n} mục sau?\n\n",
                       n == 1 ? "Apply this item?\n\n" : $"Apply these {n} items?\n\n")) + preview;
        // Closing the dialog or choosing No returns before anything is written.
        if (Say(msg, Caption, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // The store is loaded again after the dialog and saved at once, as a write check: if the
        // backup file cannot be written, the run stops before any registry change.
        _store = TweakService.LoadStore();
        try { TweakService.SaveStore(_store); }
        catch (Exception ex)
        {
            Say(L("Không ghi được tệp sao lưu giá trị gốc, chưa thay đổi gì: " + Diag.UserReason(ex),
                  "Could not write the original-value backup file; nothing was changed: " + Diag.UserReason(ex)),
                Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var store = _store;
        // TweakPresets.Run gets SaveStore as a callback along with the store, and returns one
        // tuple per tweak: the tweak, its outcome and optional detail text.
        var results = await OffUi(() => TweakPresets.Run(sel, undo, SlowReg(), store, _admin, TweakService.SaveStore), sel);
        // Each line reads "outcome — tweak name", with the detail appended in parentheses only
        // when it is not blank.
        var lines = results.Select(r => OutcomeLabel(r.Item2) + " — " + TweakLogic.Name(r.Item1)
            + (string.IsNullOrWhiteSpace(r.Item3) ? "" : " (" + r.Item3 + ")")).ToList();
        string? saveNote = null;
        // The final save failing does not undo the changes already made; the message is logged and
        // added to the result as a warning line.
        try { TweakService.SaveStore(store); }
        catch (Exception ex) { saveNote = ex.Message; Diag.Log("Tweaks", "Error", "Không lưu được bản sao lưu tinh chỉnh: " + Diag.Reason(ex), ex); }

        // Runs only when a Region tweak was in the selection, so other windows are told about the
        // international setting change.
        if (sel.Any(t => t.Group == Group.Region)) TweakService.BroadcastIntlChanged();
        if (saveNote != null) lines.Add(L("⚠ Không lưu được bản sao lưu giá trị gốc: " + saveNote, "⚠ Could not save the original-value backup: " + saveNote));
        // The tags are redrawn before the result dialog opens, so the panel already shows the new
        // states behind it.
        Refresh();
        // The dialog uses the warning icon only when the final backup save failed.
        Say(string.Join("\n", lines), undo ? L("Kết quả hoàn tác", "Undo result") : L("Kết quả áp dụng", "Apply result"),
            MessageBoxButton.OK, saveNote == null ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
}
