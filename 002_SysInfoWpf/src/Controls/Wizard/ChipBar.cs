using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace SysInfoWpf.Controls.Wizard;

/// <summary>
/// Thanh chọn nhóm: một hàng, căn giữa. Hẹp quá thì nhóm đứng cuối rút lại thành hàng Khác.
/// </summary>
public sealed class ChipBar : UserControl
{
    // Giữ Grid làm gốc hiển thị. Chip nằm trong StackPanel Horizontal để chip.Measure(vô hạn)
    // vẫn ra chiều rộng thật; khi nằm trong chính Grid này thì chip đứng giữa lại bị Grid ép
    // cho bằng không, thành ra không dựng ra chữ nào.
    public readonly Grid Host = new() { ClipToBounds = true };
    public readonly StackPanel Panel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    public readonly StackPanel Side = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    public Border More = null!;
    public readonly List<ChipItem> Hidden = new();
    public string ActiveKey { get; private set; } = "";
    public event Action<string>? ChipChanged;
    public event Action<string>? SideChipChanged;
    string? _sig;
    readonly List<(Border chip, ChipItem item)> _chips = new();
    bool _wrap;

    // Nhiều dòng cho bước Cấu phần: bật lên là bỏ lối thu gọn sang "Khác".
    public bool WrapAll
    {
        get => _wrap;
        set
        {
            if (_wrap == value) return;
            _wrap = value;
            Host.Children.Clear();
            Host.Children.Add(value ? _wrapPanel : Panel);
            // Forces the next SetChips to rebuild into the newly shown panel, even when the chips
            // and the active key have not changed.
            _sig = null;
        }
    }
    readonly WrapPanel _wrapPanel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    Panel Row => _wrap ? _wrapPanel : Panel;

    public ChipBar()
    {
        var bar = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
        Host.Children.Add(Panel);
        Host.SizeChanged += (_, _) => LayoutChips();
        bar.Children.Add(Host); // cột Star
        Grid.SetColumn(Side, 1);
        bar.Children.Add(Side);
        Content = bar;
        AutomationProperties.SetName(this, WizardText.Categories);
    }

    public void SetChips(IReadOnlyList<ChipItem> chips, string activeKey)
    {
        chips ??= Array.Empty<ChipItem>();
        // The signature covers keys, texts and the active key, so an identical call returns early.
        // For example, keys a and b with texts A and B and active b give "a/A|b/B#b". A null
        // activeKey gives the same signature as "".
        string sig = string.Join("|", chips.Select(c => c.Key + "/" + c.Text)) + "#" + activeKey;
        if (sig == _sig) return;
        _sig = sig;
        ActiveKey = activeKey ?? "";
        Row.Children.Clear();
        _chips.Clear();
        foreach (var c in chips)
        {
            var item = c;
            // A click only raises ChipChanged and never repaints here. The owner must call
            // SetChips again with the new key to move the highlight.
            var chip = MakeChip(c.Text, c.Key == ActiveKey, () => Pick(item.Key));
            if (_wrap) chip.Margin = new Thickness(0, 2, 6, 2);
            Row.Children.Add(chip);
            _chips.Add((chip, c));
        }
        // More is rebuilt on every SetChips and added last, so it always follows the chips.
        More = MakeChip(WizardText.More, false, OpenMoreMenu);
        More.ToolTip = WizardText.MoreTip;
        Row.Children.Add(More);
        if (_wrap) More.Visibility = Visibility.Collapsed;
        else LayoutChips();
    }

    public void SetSide(IReadOnlyList<ChipItem> chips, string? activeKey)
    {
        Side.Children.Clear();
        foreach (var c in chips ?? Array.Empty<ChipItem>())
        {
            var key = c.Key;
            // Side chips keep no signature and are rebuilt on every call. A null activeKey
            // highlights none of them.
            Side.Children.Add(MakeChip(c.Text, key == activeKey, () => SideChipChanged?.Invoke(key), small: true));
        }
    }

    void Pick(string key) => ChipChanged?.Invoke(key);
    public void Select(string key) => Pick(key);

    /// <summary>Xếp chip cho vừa chiều rộng. ActualWidth phải là chiều rộng do bố cục đặt, không phải vô hạn.</summary>
    public void LayoutChips()
    {
        // SizeChanged can fire before the first SetChips, while More is still null.
        if (More == null || _chips.Count == 0 || _wrap) return;
        double W = Host.ActualWidth;
        // The width is zero before the first layout pass, so there is nothing to fit yet.
        if (W <= 0) return;
        var inf = new Size(double.PositiveInfinity, double.PositiveInfinity);
        // Collapsed elements measure to zero, so every chip is made visible again before it is
        // measured.
        foreach (var (ch, _) in _chips) { ch.Visibility = Visibility.Visible; ch.Measure(inf); }
        ((TextBlock)More.Child).Text = WizardText.More;
        More.Measure(inf);
        // This is -1 when the active key is not among the chips.
        int fromKeep = _chips.FindIndex(c => c.item.Key == ActiveKey);
        var widths = _chips.Select(c => c.chip.DesiredSize.Width).ToList();
        int keep = SysInfoWpf.Services.Wizard.WizardLogic.VisibleChips(widths, W, fromKeep, More.DesiredSize.Width);
        Hidden.Clear();
        // Overflow is always the tail from index keep onward, and Hidden keeps the chips' order.
        for (int i = keep; i < _chips.Count; i++) { _chips[i].chip.Visibility = Visibility.Collapsed; Hidden.Add(_chips[i].item); }
        if (Hidden.Count == 0) { More.Visibility = Visibility.Collapsed; return; }

        // Đang chọn nằm trong Khác thì cho thấy luôn tên nó, đừng bắt người ta bấm mới biết.
        var sel = Hidden.FirstOrDefault(c => c.Key == ActiveKey);
        // The label changes only when the active chip is hidden. Otherwise it stays the plain More
        // text.
        if (sel != null) ((TextBlock)More.Child).Text = sel.Text + " ▾";
        PaintChip(More, sel != null);
        // The accessible name follows the visible label, including the selected name.
        AutomationProperties.SetName(More, ((TextBlock)More.Child).Text);
        More.Visibility = Visibility.Visible;
    }

    void OpenMoreMenu()
    {
        // The menu is built fresh on every open from the current Hidden list.
        var menu = new ContextMenu { PlacementTarget = More, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var c in Hidden)
        {
            var k = c.Key;
            var mi = new MenuItem { Header = c.Text, IsChecked = c.Key == ActiveKey };
            mi.Click += (_, _) => Pick(k);
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    // ---- dựng chip ----
    // Cả pill là một Button: tab tới được, dùng phím được, và Narrator đọc ra tên + trạng thái chọn.
    public static Border MakeChip(string text, bool on, Action pick, bool small = false)
    {
        var label = new TextBlock { Text = text, FontSize = 12.5 };
        var chip = new ClickableBorder
        {
            Child = label, CornerRadius = new CornerRadius(18),
            Padding = small ? new Thickness(10, 4, 10, 5) : new Thickness(14, 5, 14, 6),
            Margin = new Thickness(0, 0, 6, 0), BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand, Focusable = true
        };
        PaintChip(chip, on);
        AutomationProperties.SetName(chip, text);
        chip.Click += (_, _) => pick();
        return chip;
    }

    public static void PaintChip(Border chip, bool on)
    {
        // The cast assumes the chip's child is a TextBlock, as MakeChip builds it. Any other child
        // throws.
        var label = (TextBlock)chip.Child;
        label.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        // Màu chữ đặt riêng cho chip đang chọn: dùng theo nền là hồng lên nền hồng, không đọc được.
        label.SetResourceReference(TextBlock.ForegroundProperty, on ? "CheckTickBrush" : "TextBrush");
        // The active chip is inverted, with the text brush as its background. Resource references
        // keep it in step with a theme change.
        chip.SetResourceReference(Border.BackgroundProperty, on ? "TextBrush" : "HubCardBrush");
        chip.SetResourceReference(Border.BorderBrushProperty, on ? "TextBrush" : "HubCardBorderBrush");
    }
}
