/*
 * Draws a search-bar toggle whose look follows the shared SemanticSearchService singleton. When
 * idle or on it shows a star with an "AI" label, and while the service is busy it shows a progress
 * ring. It also sets a localized accessibility name, help text and tooltip. A click closes any
 * hover panel, hands the toggle to AiSearchDialogs with the owning window, then raises Toggled.
 * While the service is enabled and Ready, hovering starts a 350 ms timer that opens a card with
 * Turn off and Remove links; leaving starts a 250 ms timer that closes it unless the pointer rests
 * on the button or the card. Loaded subscribes Paint to the service's Changed event, and Unloaded
 * undoes that and stops the popup and the spin.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace SysInfoWpf.Services.Ai;

/// <summary>
/// Nút AI trên thanh tìm kiếm. Khi tắt: ngôi sao gradient kèm nhãn "AI"; khi bật:
/// nền gradient, ngôi sao trắng. Bấm để bật/tắt. Rê chuột vào lúc đang bật thì hiện
/// panel giải thích kèm nút Tắt và Gỡ. Trong lúc tải model hay chuẩn bị chỉ mục thì
/// thay ngôi sao bằng một vòng cung kéo theo % — chưa rõ % thì quay tròn.
/// </summary>
internal sealed class AiSearchButton : Button
{
    /// <summary>
    /// Reads LanguageManager.IsEnglish at call time, so displayed strings switch language only when
    /// Paint or BuildPop runs again.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Template bo góc, có viền khi focus bằng bàn phím.</summary>
    private static ControlTemplate Template0 => _template ??=
        (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        """
        <ControlTemplate TargetType="Button" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Grid>
            <Border x:Name="Bd" CornerRadius="8" Background="{TemplateBinding Background}"
                    BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}"
                    Padding="{TemplateBinding Padding}" SnapsToDevicePixels="True">
              <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" />
            </Border>
            <Border x:Name="Focus" CornerRadius="9" Margin="-2" BorderThickness="2"
                    BorderBrush="{DynamicResource AccentBrush}" Visibility="Collapsed" IsHitTestVisible="False"/>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Focus" Property="Visibility" Value="Visible"/></Trigger>
            <Trigger Property="IsPressed" Value="True"><Setter TargetName="Bd" Property="Opacity" Value="0.8"/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);
    /// <summary>
    /// Cache for Template0, parsed from XAML on first access and then shared by every instance; its
    /// focus border appears only on keyboard focus, and pressing dims the inner border to 0.8
    /// opacity.
    /// </summary>
    private static ControlTemplate? _template;

    /// <summary>
    /// Raised once per click, after AiSearchDialogs.Toggle has returned.
    /// </summary>
    public event Action? Toggled;

    private readonly Path _star;
    private readonly Grid _ring;
    /// <summary>
    /// Pivot (7,7) is the centre of the 14×14 ring, so the animated angle spins the arc in place.
    /// </summary>
    private readonly RotateTransform _arcRot = new(0, 7, 7);
    private readonly Path _arc;
    private readonly TextBlock _label = new()
    {
        Text = "AI",
        FontSize = 11.5,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(4, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// StaysOpen is true, so the popup never closes itself on an outside click; the close timer,
    /// ClosePop, Paint (when not on) and Unloaded are what shut it.
    /// </summary>
    private readonly Popup _pop = new()
    {
        AllowsTransparency = true,
        PopupAnimation = PopupAnimation.Fade,
        Placement = PlacementMode.Bottom,
        StaysOpen = true,
        VerticalOffset = 6,
    };

    /// <summary>
    /// Delays before opening on hover and before closing after the pointer leaves; the close delay
    /// lets the pointer cross the gap into the card.
    /// </summary>
    private readonly DispatcherTimer _popOpen = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly DispatcherTimer _popClose = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public AiSearchButton()
    {
        Template = Template0;
        // The template draws its own keyboard focus border, so the default dashed focus visual is
        // removed.
        FocusVisualStyle = null;
        Padding = new Thickness(7, 3, 8, 3);
        MinHeight = 24;
        BorderThickness = new Thickness(1);
        VerticalAlignment = VerticalAlignment.Center;
        Cursor = Cursors.Hand;
        ToolTipService.SetInitialShowDelay(this, 300);

        _star = AiLook.SparkleIcon(12);

        // Full circle in LineBrush acting as the track under the gradient arc.
        var catcher = new Ellipse { Width = 14, Height = 14, StrokeThickness = 2 };
        catcher.SetResourceReference(Shape.StrokeProperty, "LineBrush");
        _arc = new Path
        {
            Width = 14,
            Height = 14,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stroke = AiLook.Gradient(),
            RenderTransform = _arcRot,
        };
        // Starts collapsed; star and ring share one 14×14 cell and Paint shows exactly one of them
        // depending on svc.Busy.
        _ring = new Grid { Width = 14, Height = 14, Visibility = Visibility.Collapsed };
        _ring.Children.Add(catcher);
        _ring.Children.Add(_arc);

        var glyph = new Grid { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
        glyph.Children.Add(_star);
        glyph.Children.Add(_ring);

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(glyph);
        content.Children.Add(_label);
        Content = content;

        Click += (_, _) =>
        {
            // Closes the hover panel first so it is not left over the dialog or the new state.
            ClosePop();
            AiSearchDialogs.Toggle(AiLook.DialogOwner(this));
            Toggled?.Invoke();
        };

        Loaded += (_, _) =>
        {
            // Removing before adding keeps a second Loaded (e.g. after re-parenting) from
            // subscribing Paint twice.
            SemanticSearchService.Instance.Changed -= Paint;
            SemanticSearchService.Instance.Changed += Paint;
            Paint();
        };
        Unloaded += (_, _) =>
        {
            // Drops the singleton's delegate to this button so an unloaded button stops
            // repainting.
            SemanticSearchService.Instance.Changed -= Paint;
            ClosePop();
            StopSpin();
        };

        MouseEnter += (_, _) =>
        {
            PaintHover();
            _popClose.Stop();
            // The hover panel only describes the on state, so nothing is scheduled while off or
            // busy.
            if (IsOn) _popOpen.Start();
        };
        MouseLeave += (_, _) =>
        {
            PaintHover();
            _popOpen.Stop();
            // Started even if the popup is closed; ClosePop then just stops timers.
            _popClose.Start();
        };
        _popOpen.Tick += (_, _) =>
        {
            _popOpen.Stop();
            // Rechecked because the state or the pointer may have changed during the 350 ms wait.
            if (IsOn && IsMouseOver) OpenPop();
        };
        _popClose.Tick += (_, _) =>
        {
            _popClose.Stop();
            // The pattern is true when the popup has no child or the child is not hovered, so the
            // card stays open while the pointer is on it.
            if (!IsMouseOver && _pop.Child is not { IsMouseOver: true }) ClosePop();
        };
        _pop.PlacementTarget = this;
    }

    /// <summary>
    /// Enabled alone is not enough: an enabled service that is still downloading or indexing counts
    /// as off here.
    /// </summary>
    private static bool IsOn
    {
        get
        {
            var svc = SemanticSearchService.Instance;
            return svc.Enabled && svc.State == AiSearchState.Ready;
        }
    }

    /// <summary>Bật thì gradient, tắt thì không nền — rê vào mới sáng lên như
    /// một nút chưa bật.</summary>
    private void PaintHover()
    {
        // When on, Paint owns the background (gradient), so hover must not overwrite it.
        if (IsOn) return;
        if (IsMouseOver) SetResourceReference(BackgroundProperty, "Surface2Brush");
        else Background = Brushes.Transparent;
    }

    private void Paint()
    {
        var svc = SemanticSearchService.Instance;
        bool busy = svc.Busy;
        bool on = IsOn;
        // Progress is a 0..1 fraction, e.g. 0.456 gives "46"; a negative value means unknown and
        // yields an empty string, which selects the texts without a percentage below.
        var pct = svc.Progress >= 0 ? $"{Math.Round(svc.Progress * 100)}" : "";

        _star.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        _ring.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Not busy always stops any running spin so the ring restarts cleanly next time.
        if (busy) PaintProgress(svc.Progress);
        else StopSpin();

        if (on)
        {
            Background = AiLook.Gradient();
            BorderBrush = Brushes.Transparent;
            _star.Fill = Brushes.White;
            _label.Foreground = Brushes.White;
        }
        else
        {
            PaintHover();
            SetResourceReference(BorderBrushProperty, "LineBrush");
            // In the Error state the star uses WarnBrush, falling back to orange when the resource
            // is missing.
            _star.Fill = svc.State == AiSearchState.Error ? (Brush?)TryFindResource("WarnBrush") ?? Brushes.Orange : AiLook.Gradient();
            _label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        }

        // The panel only makes sense while on, so turning off (including via its own Turn off
        // link) closes it.
        if (!on) ClosePop();

        string text, help;
        switch (svc.State)
        {
            case AiSearchState.Downloading:
                text = pct.Length > 0 ? L($"Tìm bằng AI: đang tải {pct}%", $"AI search: downloading {pct}%") : L("Tìm bằng AI: đang tải", "AI search: downloading");
                help = pct.Length > 0
                    ? L($"Đang tải model AI… {pct}%\nBấm để huỷ (phần đã tải được giữ lại để lần sau tải tiếp).", $"Downloading the AI model… {pct}%\nClick to cancel (the downloaded part is kept to resume later).")
                    : L("Đang tải model AI…\nBấm để huỷ (phần đã tải được giữ lại để lần sau tải tiếp).", "Downloading the AI model…\nClick to cancel (the downloaded part is kept to resume later).");
                break;
            case AiSearchState.Indexing:
                text = pct.Length > 0 ? L($"Tìm bằng AI: đang chuẩn bị {pct}%", $"AI search: preparing {pct}%") : L("Tìm bằng AI: đang chuẩn bị", "AI search: preparing");
                help = pct.Length > 0
                    ? L($"Đang chuẩn bị chỉ mục AI… {pct}%\nBấm để huỷ (phần đã tính được giữ lại để lần sau làm tiếp).", $"Preparing the AI index… {pct}%\nClick to cancel (finished work is kept to resume later).")
                    : L("Đang chuẩn bị chỉ mục AI…\nBấm để huỷ (phần đã tính được giữ lại để lần sau làm tiếp).", "Preparing the AI index…\nClick to cancel (finished work is kept to resume later).");
                break;
            // Ready but disabled is not matched here and falls through to the "off" texts in
            // default.
            case AiSearchState.Ready when svc.Enabled :
                text = L("Tìm bằng AI: đang bật", "AI search: on");
                // No tooltip while on, because the hover panel explains instead; the automation
                // help text then falls back to the "click to turn off" line.
                help = null;
                break;
            case AiSearchState.Error :
                text = L("Tìm bằng AI: lỗi", "AI search: error");
                help = svc.Error + "\n" + L("Bấm để thử lại.", "Click to try again.");
                break;
            default :
                text = L("Tìm bằng AI: đang tắt", "AI search: off");
                help = L("Tìm bằng AI: gõ theo nghĩa, không cần đúng tên.\nChạy trên máy này, câu tìm không gửi đi đâu. Bấm để bật.", "AI search: type what you mean, no exact name needed.\nRuns on this PC; searches are never sent. Click to turn on.");
                break;
        }

        AutomationProperties.SetName(this, text);
        AutomationProperties.SetHelpText(this, help ?? L("Bấm để tắt tìm bằng AI.", "Click to turn off AI search."));
        ToolTip = help;
    }

    /// <summary>Cung kéo theo %; chưa rõ % thì là một đoạn 28% quay tròn
    /// cho biết là đã bắt đầu.</summary>
    private void PaintProgress(double p)
    {
        // Unknown progress (negative) and 1 or more both show a fixed 28% arc spun once per
        // second.
        if (p < 0 || p >= 1)
        {
            _arc.Data = Arc(0.28);
            // Guard so repeated Paint calls during one busy phase don't restart the rotation from
            // zero.
            if (!_spinning)
            {
                _spinning = true;
                _arcRot.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            }
            return;
        }
        StopSpin();
        // Floor of 0.02 keeps a visible dot at the top at 0%, e.g. p = 0.01 draws a 0.02 sweep.
        _arc.Data = Arc(Math.Max(0.02, p));
    }

    private bool _spinning;

    private void StopSpin()
    {
        if (!_spinning) return;
        _spinning = false;
        // Passing null removes the animation; resetting Angle afterwards puts the arc start back
        // at the top.
        _arcRot.BeginAnimation(RotateTransform.AngleProperty, null);
        _arcRot.Angle = 0;
    }

    /// <summary>Cung từ đỉnh, thuận kim đồng hồ, gần trọn vòng khi frac = 1.</summary>
    private static Geometry Arc(double frac)
    {
        // Capped at 0.999 because a full turn would end on its start point, which draws no arc.
        var sweep = Math.Min(frac, 0.999) * 2 * Math.PI;
        // Point on a radius-6 circle centred at (7,7), measured clockwise from the top (7,1); e.g.
        // frac 0.25 gives sweep π/2 and end (13,7).
        var end = new System.Windows.Point(7 + 6 * Math.Sin(sweep), 7 - 6 * Math.Cos(sweep));
        var fig = new PathFigure { StartPoint = new System.Windows.Point(7, 1), IsClosed = false, IsFilled = false };
        // The large-arc flag is needed past half a turn, e.g. frac 0.75 ends at (1,7) and must go
        // the long way clockwise.
        fig.Segments.Add(new ArcSegment(end, new Size(6, 6), 0, frac > 0.5, SweepDirection.Clockwise, true));
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        // Frozen because it is assigned to a Path and never edited afterwards.
        geo.Freeze();
        return geo;
    }

    private void OpenPop()
    {
        // Rebuilt on every open so its texts follow the current language.
        _pop.Child = BuildPop();
        _pop.IsOpen = true;
    }

    private void ClosePop()
    {
        _popOpen.Stop();
        _popClose.Stop();
        // Assigned only when open, which skips a redundant property change.
        if (_pop.IsOpen) _pop.IsOpen = false;
    }

    private UIElement BuildPop()
    {
        // Caps width so the explanation lines wrap instead of widening the card.
        var stack = new StackPanel { MaxWidth = 300 };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(AiLook.SparkleIcon(14));
        var title = new TextBlock
        {
            Text = L("Tìm bằng AI đang bật", "AI search is on"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13.5,
            Margin = new Thickness(7, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        head.Children.Add(title);
        stack.Children.Add(head);

        foreach (var line in new[]
        {
            L("Gõ theo nghĩa, không cần đúng tên: \"làm ảnh\" ra phần mềm chỉnh ảnh.", "Type what you mean, no exact name needed: \"photo editing\" finds image editors."),
            L("Kết quả khớp tên luôn đứng trước, gợi ý AI có nhãn ✦ xếp sau.", "Name matches always come first; AI suggestions marked ✦ follow."),
            L("Chạy trên máy này, câu tìm không gửi đi đâu.", "Runs on this PC; your searches are never sent."),
        })
        {
            var t = new TextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Margin = new Thickness(0, 0, 0, 3),
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            stack.Children.Add(t);
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(Link(L("Tắt AI", "Turn off AI"), () =>
        {
            SemanticSearchService.Instance.TurnOff();
        }));
        actions.Children.Add(Link(L("Gỡ AI", "Remove AI"), () =>
        {
            // The returned task is discarded; RemoveAsync gets the owner window for any dialog it
            // shows.
            _ = SemanticSearchService.Instance.RemoveAsync(AiLook.DialogOwner(this));
        }));
        stack.Children.Add(actions);

        var card = new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(10, 4, 10, 14),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Direction = 270, Opacity = 0.25 },
        };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.BorderBrush = AiLook.Gradient(0.6);

        // Popup ở cửa sổ riêng, phông hay scale mặc định của nó không theo
        // cửa sổ chủ — chép từ chủ vào thì ô này đi chung cái nhìn của app.
        card.MouseLeave += (_, _) => _popClose.Start();
        // Mirrors the button's hover handling so the pointer can move between button and card
        // without the close timer firing.
        card.MouseEnter += (_, _) => _popClose.Stop();
        // Applied only when the button is attached to a window; otherwise the popup keeps its own
        // defaults.
        if (Window.GetWindow(this) is { } owner)
        {
            TextElement.SetFontFamily(card, owner.FontFamily);
            TextOptions.SetTextFormattingMode(card, TextOptions.GetTextFormattingMode(owner));
        }
        return card;
    }

    private Button Link(string text, Action act)
    {
        var label = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold };
        label.SetResourceReference(TextBlock.ForegroundProperty, "LinkBrush");
        // A bare ContentPresenter template gives a text-only button with no chrome; the underline
        // on hover stands in for feedback.
        var button = new Button
        {
            Content = label,
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 0, 16, 0),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                """<ControlTemplate TargetType="Button" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"><ContentPresenter/></ControlTemplate>"""),
        };
        AutomationProperties.SetName(button, text);
        button.MouseEnter += (_, _) => label.TextDecorations = TextDecorations.Underline;
        button.MouseLeave += (_, _) => label.TextDecorations = null;
        button.Click += (_, _) =>
        {
            // Closes the panel before running the action, since TurnOff triggers a repaint and
            // RemoveAsync may show a dialog.
            ClosePop();
            act();
        };
        return button;
    }
}
