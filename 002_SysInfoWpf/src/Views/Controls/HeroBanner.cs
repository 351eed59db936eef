using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SysInfoWpf.Views.Controls;

/// <summary>
/// Page header banner: title, subtitle, a status line with a coloured state (<see cref="Kind"/>),
/// a live time stamp and a percent bar. Built in code; its string properties are plain CLR
/// properties that ToolsI18n translates by reflection.
/// </summary>
public sealed class HeroBanner : UserControl
{
    private readonly TextBlock _title = new() { FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _subtitle = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _status = new() { FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _live = new() { FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly ProgressBar _bar = new() { Height = 4, Maximum = 100, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Border _card;
    private HeroKind _kind;

    public HeroBanner()
    {
        _title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        _subtitle.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        _live.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var statusRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // _live is docked right and added first, so _status, the last child, takes the remaining
        // width.
        DockPanel.SetDock(_live, Dock.Right);
        statusRow.Children.Add(_live);
        statusRow.Children.Add(_status);
        _card = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 14),
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 10),
            Child = new StackPanel { Children = { _title, _subtitle, statusRow, _bar } },
        };
        _card.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        _card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Content = _card;
        // Setting Kind here gives the status line its colour before any caller sets a kind.
        Kind = HeroKind.Idle;
    }

    /// <summary>
    /// Null is stored as "", so the getters never return null.
    /// </summary>
    public string Title { get => _title.Text; set => _title.Text = value ?? ""; }
    public string Subtitle { get => _subtitle.Text; set => _subtitle.Text = value ?? ""; }
    public string StatusLine { get => _status.Text; set => _status.Text = value ?? ""; }
    public string LiveText { get => _live.Text; set => _live.Text = value ?? ""; }

    /// <summary>0 to 100.</summary>
    public double Percent { get => _bar.Value; set => _bar.Value = Math.Clamp(value, 0, 100); }

    /// <summary>The banner has no action button here; kept for callers that turn it off.</summary>
    public bool ShowAction { get; set; }

    /// <summary>Smaller title and padding.</summary>
    public bool Compact
    {
        // Compact is read back from the title size, so any title size under 20 counts as compact.
        get => _title.FontSize < 20;
        set { _title.FontSize = value ? 16 : 20; _card.Padding = value ? new Thickness(14, 10, 14, 10) : new Thickness(18, 14, 18, 14); }
    }

    public HeroKind Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            // The status colour is a fixed brush, not a theme resource, so it does not change with
            // the theme. Idle and any other kind take the last colour.
            _status.Foreground = new SolidColorBrush(value switch
            {
                HeroKind.Ok => Color.FromRgb(22, 163, 74),
                HeroKind.Partial or HeroKind.Warning => Color.FromRgb(217, 119, 6),
                HeroKind.Error or HeroKind.Danger => Color.FromRgb(220, 38, 38),
                HeroKind.Locked => Color.FromRgb(100, 116, 139),
                _ => Color.FromRgb(37, 99, 235),
            });
        }
    }
}
