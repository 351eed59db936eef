/*
 * Builds the selectable tiles of the wizard from plain PickCardItem data: ForItem lays out a logo
 * in an auto-height top row and a centred text body in a star row below, then adds a tick overlay
 * unless the mode is Action. The owner supplies the card's state through the IsOn, CanToggle and
 * Toggle delegates. The nested automation peer reads the same delegates, so screen readers treat
 * the card as a checkbox. After the owner changes the state, NotifyToggle announces it and
 * PaintFrame restyles the border, padding and tick to match.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Controls.Wizard;

/// <summary>
/// Plain data for one tile; ForItem reads Title, Sub, Badge, BadgeTone, Icon, Id, Pick and Enabled
/// from it.
/// </summary>
public sealed class PickCardItem
{
    /// <summary>
    /// The empty-string defaults matter because ForItem tests Sub.Length and Badge.Length, which
    /// would throw on null.
    /// </summary>
    public string Id = "", Title = "", Sub = "", Badge = "", BadgeTone = "";
    public ImageSource? Icon;
    /// <summary>
    /// Enabled defaults to true; when false, ForItem only dims the card and does not block input.
    /// </summary>
    public bool Selected, Pick, Enabled = true;
    public object? Tag;
}

/// <summary>
/// Ô chọn. Cả ô nhận tiêu điểm bàn phím, và Narrator đọc ra cả tên lẫn trạng thái chọn.
/// </summary>
public class PickCard : Border
{
    public static readonly Thickness TilePad = new(12, 10, 12, 10);
    /// <summary>
    /// Gap is used as both the right and bottom margin, so neighbouring tiles in a row or column
    /// are spaced evenly.
    /// </summary>
    public const double Gap = 10, LogoSize = 44, TileMinHeight = 126;

    // Khai báo là CheckBox có TogglePattern: Narrator đọc ô này như một lựa chọn,
    // tức "checkbox X, đã chọn/chưa chọn" thay vì "nút".
    private sealed class Peer(PickCard c) : FrameworkElementAutomationPeer(c), IToggleProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.CheckBox;
        protected override string GetClassNameCore() => "PickCard";
        /// <summary>
        /// A card that is already on reports enabled even when CanToggle is false, so a locked
        /// selection is still read as available rather than greyed out.
        /// </summary>
        protected override bool IsEnabledCore() => c.CanToggle() || c.IsOn();
        public override object? GetPattern(PatternInterface p) => p == PatternInterface.Toggle ? this : base.GetPattern(p);
        public ToggleState ToggleState => c.IsOn() ? ToggleState.On : ToggleState.Off;
        /// <summary>
        /// A toggle from an automation client goes through the same CanToggle guard as a click, so
        /// it cannot bypass the owner's rule.
        /// </summary>
        public void Toggle() { if (c.CanToggle()) c.Toggle(); }
    }

    /// <summary>
    /// Until the owner assigns these, the card always reports Off and toggling does nothing.
    /// </summary>
    public Func<bool> IsOn = () => false, CanToggle = () => false;
    public Action Toggle = () => { };
    /// <summary>
    /// Last state announced; it starts false to match the default IsOn, so NotifyToggle fires only
    /// on a real change.
    /// </summary>
    bool _last;

    public void NotifyToggle()
    {
        // The old value is taken as the opposite of the new one, since the event is raised only
        // when the state flipped.
        bool to = IsOn(); if (to == _last) return; _last = to;
        // The peer is null while no automation client has asked for one; the event is then
        // skipped.
        var peer = UIElementAutomationPeer.FromElement(this);
        peer?.RaisePropertyChangedEvent(TogglePatternIdentifiers.ToggleStateProperty,
            to ? ToggleState.Off : ToggleState.On, to ? ToggleState.On : ToggleState.Off);
    }
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    public PickCard()
    {
        Margin = new Thickness(0, 0, Gap, Gap);
        Padding = TilePad;
        CornerRadius = new CornerRadius(14);
        BorderThickness = new Thickness(1);
        Cursor = Cursors.Hand;
        Focusable = true;
        // The default dashed focus rectangle is removed because PaintFrame shows keyboard focus
        // with a thicker accent border.
        FocusVisualStyle = null;
    }

    /// <summary>
    /// Stays null until MakeTick runs; Action-mode cards never get one, which is why PaintFrame
    /// checks it.
    /// </summary>
    public Border TickBox { get; private set; } = null!;
    public Thickness Pad = TilePad;

    public Border MakeTick()
    {
        var check = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 1,5 L 4.2,8.2 L 11,1.5"),
            StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            Width = 12, Height = 10,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        check.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "CheckTickBrush");
        TickBox = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(1.5),
            Child = check
        };
        // Spanning the grid rows lets the tick sit in the top-right corner over the logo and body
        // without taking layout space.
        Grid.SetRowSpan(TickBox, 2);
        Grid.SetColumnSpan(TickBox, 2);
        return TickBox;
    }

    // Đổi viền trên Border CHA, nên phần đệm phải giữ tổng chiều cao không đổi
    // nếu không ô bên cạnh sẽ nhích sang.
    public void PaintFrame(bool selected, bool running, bool showTick)
    {
        SetResourceReference(BackgroundProperty, "HubCardBrush");
        // Focus is read only when this runs, so the frame reflects focus as of the latest call.
        bool focused = IsKeyboardFocused;
        SetResourceReference(BorderBrushProperty, selected || focused || running ? "HubAccentBrush" : "HubCardBorderBrush");
        BorderThickness = new Thickness(focused || selected ? 2 : 1);
        // Example: a 2px border gives d = 1, so padding 12,10 becomes 11,9; then 2 + 11 = 1 + 12
        // and the outer size does not change.
        double d = BorderThickness.Left - 1;
        Padding = new Thickness(Pad.Left - d, Pad.Top - d, Pad.Right - d, Pad.Bottom - d);
        if (TickBox != null)
        {
            TickBox.SetResourceReference(BackgroundProperty, "HubAccentBrush");
            TickBox.SetResourceReference(BorderBrushProperty, "HubAccentBrush");
            // Tick visibility follows showTick alone, independent of selected.
            TickBox.Visibility = showTick ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public static Border Logo(string id, string title, ImageSource? icon, double size)
    {
        Border logo = new()
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(size >= 48 ? 12 : 8),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top
        };
        if (icon != null)
        {
            logo.Child = new System.Windows.Controls.Image { Source = icon, Stretch = Stretch.Uniform };
        }
        else
        {
            // The fallback icon is 62% of the box, e.g. 44 × 0.62 = 27.28, rounded to 27, framed
            // by a card-coloured border.
            double side = Math.Round(size * 0.62);
            logo.Child = new System.Windows.Controls.Image { Source = Icons.Get("apps"), Width = side, Height = side, Stretch = Stretch.Uniform };
            logo.BorderThickness = new Thickness(1);
            logo.SetResourceReference(BackgroundProperty, "HubCardBrush");
            logo.SetResourceReference(BorderBrushProperty, "HubCardBorderBrush");
        }
        return logo;
    }

    /// <summary>
    /// Huy hiệu "Gợi ý của tác giả". Tách riêng vì dùng trong ForItem và trong StepGoal,
    /// mà bước Mục tiêu thì có thẻ Tùy chỉnh (x.Pick=false) mà vẫn phải giữ gợi ý này.
    /// </summary>
    public static Border PickPill(HorizontalAlignment align)
    {
        // The language is read once when the pill is built, so an existing pill keeps its text.
        var t = new TextBlock { Text = LanguageManager.IsEnglish ? "Author's pick" : "Gợi ý của tác giả", FontSize = 12, FontWeight = FontWeights.SemiBold };
        t.SetResourceReference(TextBlock.ForegroundProperty, "HubPillOkFg");
        var b = new Border { Child = t, CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 3), Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = align };
        b.SetResourceReference(BackgroundProperty, "HubPillOkBg");
        return b;
    }

    public static PickCard ForItem(PickCardItem it, PickMode mode)
    {
        var body = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // MaxHeight 37 caps the wrapped title; any text beyond it is trimmed with an ellipsis.
        body.Children.Add(new TextBlock
        {
            Text = it.Title, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 37, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
        });
        if (it.Sub.Length > 0)
        {
            var s = new TextBlock { Text = it.Sub, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            body.Children.Add(WizardLook.Muted(s));
        }
        if (it.Badge.Length > 0)
        {
            var b = new TextBlock { Text = it.Badge, FontSize = 12, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            // Any other or empty tone falls through to the neutral colours.
            var (fg, bg) = it.BadgeTone switch
            {
                "warn" => ("WarnBrush", "WarnBgBrush"),
                "err" => ("ErrBrush", "ErrBgBrush"),
                "ok" => ("HubPillOkFg", "HubPillOkBg"),
                _ => ("HubPillNeutralFg", "HubPillNeutralBg")
            };
            b.SetResourceReference(TextBlock.ForegroundProperty, fg);
            var pill = new Border { Child = b, CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 3), Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            pill.SetResourceReference(BackgroundProperty, bg);
            body.Children.Add(pill);
        }
        if (it.Pick) body.Children.Add(PickPill(HorizontalAlignment.Center));

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The body goes in the star row; the logo stays in row 0 by default.
        Grid.SetRow(body, 1);
        grid.Children.Add(Logo(it.Id, it.Title, it.Icon, LogoSize));
        grid.Children.Add(body);

        // Bộ cài gom nhiều thứ vào một card nên tên phải nằm TRỌN và uốn được, không cắt còn một dòng;
        // và ô uốn được thì có chỗ nào cao hơn, ô bên phải không được thấp hơn ô bên trái.
        var card = new PickCard { Child = grid, MinHeight = TileMinHeight, Width = 180, ToolTip = it.Title };
        // Action-mode cards get no tick box, so they show only the frame when painted.
        if (mode != PickMode.Action) grid.Children.Add(card.MakeTick());
        AutomationProperties.SetName(card, it.Title);
        if (it.Sub.Length > 0) AutomationProperties.SetHelpText(card, it.Sub);
        // A disabled item is only faded to 0.72 opacity.
        card.Opacity = it.Enabled ? 1 : 0.72;
        return card;
    }
}
