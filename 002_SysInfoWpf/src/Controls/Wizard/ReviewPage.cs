using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Controls.Wizard;

/// <summary>
/// Step 2 of the wizard: the picked items (each removable), the flow's options and terms, the
/// agreement box, and Back / Start in the footer. A host with its own parts calls <see cref="UseParts"/>.
/// </summary>
public sealed class ReviewPage : UserControl
{
    public readonly TextBlock Title = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 16, 24, 8) };
    public readonly ScrollViewer Scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>Where the flow puts its options.</summary>
    public readonly ContentControl OptionsHost = new() { Margin = new Thickness(24, 8, 24, 0) };
    /// <summary>Where the flow puts its terms.</summary>
    public readonly ContentControl TermsHost = new() { Margin = new Thickness(24, 8, 24, 0) };
    public readonly CheckBox Agree = new() { Margin = new Thickness(24, 12, 24, 12), FontWeight = FontWeights.SemiBold };
    public readonly TextBlock Hint = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    public readonly Button Primary = new() { MinWidth = 170, MinHeight = 38, VerticalAlignment = VerticalAlignment.Center };
    public readonly Button Back = new() { MinHeight = 38, VerticalAlignment = VerticalAlignment.Center };
    public readonly Border Foot = new() { Padding = new Thickness(20, 10, 20, 10), BorderThickness = new Thickness(0, 1, 0, 0) };

    /// <summary>Whether Start waits for the agreement box (the flow may lower it in BuildReview).</summary>
    public bool RequireAgree { get; set; } = true;

    public event Action? BackRequested;
    public event Action? StartRequested;
    public event Action? AgreeChanged;
    /// <summary>The user took an item off the review.</summary>
    public event Action<PickCardItem>? ItemRemoved;

    private readonly StackPanel _picked = new() { Margin = new Thickness(24, 0, 24, 0) };
    private readonly StackPanel _body = new();
    private readonly StackPanel _footRight = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

    public ReviewPage()
    {
        Agree.Content = new TextBlock
        {
            Text = WizardText.L("Tôi đã kiểm tra danh sách và đồng ý.", "I have checked the list and agree."),
            TextWrapping = TextWrapping.Wrap,
        };
        Agree.Checked += (_, _) => AgreeChanged?.Invoke();
        Agree.Unchecked += (_, _) => AgreeChanged?.Invoke();
        Back.Content = WizardText.L("← Quay lại", "← Back");
        Back.ToolTip = WizardText.BackToPick;
        Back.SetResourceReference(StyleProperty, "HubBtnSoft");
        Back.Click += (_, _) => BackRequested?.Invoke();
        Primary.SetResourceReference(StyleProperty, "HubBtnMain");
        Primary.Click += (_, _) => StartRequested?.Invoke();
        WizardLook.Muted(Hint);

        _body.Children.Add(Title);
        _body.Children.Add(_picked);
        _body.Children.Add(OptionsHost);
        _body.Children.Add(TermsHost);
        _body.Children.Add(Agree);
        Scroll.Content = _body;

        _footRight.Children.Add(Hint);
        _footRight.Children.Add(Primary);
        var foot = new DockPanel();
        DockPanel.SetDock(Back, Dock.Left);
        DockPanel.SetDock(_footRight, Dock.Right);
        foot.Children.Add(Back);
        foot.Children.Add(_footRight);
        foot.Children.Add(new Border());
        Foot.Child = foot;
        Foot.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        Foot.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");

        var root = new DockPanel();
        DockPanel.SetDock(Foot, Dock.Bottom);
        root.Children.Add(Foot);
        root.Children.Add(Scroll);
        Content = root;
    }

    /// <summary>
    /// Lists the picked items (wizard cards get a remove button) and sets the title and the primary text.
    /// </summary>
    public void SetPicked(IEnumerable picked, string primaryText)
    {
        _picked.Children.Clear();
        int n = 0;
        foreach (var o in picked ?? Array.Empty<object>())
        {
            n++;
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            if (o is PickCardItem it)
            {
                var remove = new Button { Content = "✕", Padding = new Thickness(8, 2, 8, 2), ToolTip = WizardText.L("Bỏ mục này", "Remove this item") };
                remove.SetResourceReference(StyleProperty, "HubBtnSoft");
                remove.Click += (_, _) => ItemRemoved?.Invoke(it);
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
            }
            row.Children.Add(new TextBlock
            {
                Text = "• " + (o is PickCardItem p ? p.Title : o?.ToString() ?? ""),
                FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            _picked.Children.Add(row);
        }
        Title.Text = WizardText.L($"Kiểm tra {n} mục đã chọn", n == 1 ? "Review 1 picked item" : $"Review {n} picked items");
        Primary.Content = primaryText;
        Agree.Visibility = RequireAgree ? Visibility.Visible : Visibility.Collapsed;
        Paint(!RequireAgree || Agree.IsChecked == true);
    }

    /// <summary>Enables Start and shows the hint while it is held back.</summary>
    public void Paint(bool canStart)
    {
        Primary.IsEnabled = canStart;
        Agree.Visibility = RequireAgree ? Visibility.Visible : Visibility.Collapsed;
        Hint.Text = canStart || !RequireAgree ? "" : WizardText.L("Tick ô xác nhận ở trên để bắt đầu.", "Tick the confirmation box above to start.");
        Hint.Visibility = Hint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// For a host that builds its own review: its body and terms box replace the page's list, options,
    /// terms and agreement; its start button and hint replace the footer's.
    /// </summary>
    public void UseParts(FrameworkElement body, FrameworkElement? terms, Button go, TextBlock? hint)
    {
        _body.Children.Clear();
        _body.Children.Add(body);
        if (terms != null) _body.Children.Add(terms);
        _footRight.Children.Clear();
        if (hint != null) _footRight.Children.Add(hint);
        _footRight.Children.Add(go);
    }
}
