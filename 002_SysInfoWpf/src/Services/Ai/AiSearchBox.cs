using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SysInfoWpf.Services.Ai;

/// <summary>
/// Joins a search box to AI search: holds the AI button (the caller places it), and while AI search
/// is on draws the gradient ring around the box, shows the plain-words placeholder and widens the
/// given frame so longer questions fit. Off again, everything goes back as it was.
/// </summary>
internal sealed class AiSearchBox
{
    public AiSearchButton Button { get; } = new();

    /// <summary>The search text box.</summary>
    public TextBox Box => _box;

    readonly TextBox _box;
    readonly Panel _wrap;
    TextBlock? _status;
    readonly TextBlock? _placeholder;
    readonly string? _plainHint;
    readonly string? _aiHint;
    readonly FrameworkElement? _frame;
    readonly int _widen;
    readonly Border _ring;
    double _frameBase = double.NaN;

    /// <param name="box">The search text box.</param>
    /// <param name="placeholder">Its placeholder text, if any.</param>
    /// <param name="wrap">The panel the ring is drawn in (behind the box, same cell).</param>
    /// <param name="radius">Corner radius of the ring.</param>
    /// <param name="ringMargin">Margin of the ring inside <paramref name="wrap"/>.</param>
    /// <param name="frame">Element widened by <paramref name="widen"/> pixels while AI is on (null = none).</param>
    /// <param name="widen">Extra width for <paramref name="frame"/> while AI is on.</param>
    /// <param name="aiHint">Placeholder shown while AI is on (null = keep the normal one).</param>
    public AiSearchBox(TextBox box, TextBlock? placeholder, Panel wrap, CornerRadius radius, Thickness ringMargin,
                       FrameworkElement? frame, int widen, string? aiHint)
    {
        _box = box;
        _placeholder = placeholder;
        _plainHint = placeholder?.Text;
        _aiHint = aiHint;
        _frame = frame;
        _widen = widen;
        _wrap = wrap;
        _ring = new Border
        {
            CornerRadius = radius,
            Margin = ringMargin,
            BorderThickness = new Thickness(1.5),
            BorderBrush = AiLook.Gradient(),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        wrap.Children.Add(_ring);

        var svc = SemanticSearchService.Instance;
        Action onChanged = () => _box.Dispatcher.BeginInvoke(new Action(Paint));
        // Subscribed while the box is on screen only, so a closed window is not kept alive.
        _box.Loaded += (_, _) => { svc.Changed -= onChanged; svc.Changed += onChanged; Paint(); };
        _box.Unloaded += (_, _) => svc.Changed -= onChanged;
        Button.Toggled += Paint;
    }

    /// <summary>
    /// A small muted line under the box for what AI search is doing or found, collapsed until
    /// shown. Made on first use: in a new row of <c>wrap</c> when it is a grid, else at its end;
    /// it wraps within the box's width.
    /// </summary>
    public TextBlock StatusLine
    {
        get
        {
            if (_status != null) return _status;
            _status = new TextBlock
            {
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 3, 2, 0),
                HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed,
            };
            _status.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            _status.SetBinding(FrameworkElement.MaxWidthProperty, new Binding(nameof(FrameworkElement.ActualWidth)) { Source = _box });
            if (_wrap is Grid g)
            {
                // The grid's one implicit row holds the box, the ring and the button; the line goes below.
                if (g.RowDefinitions.Count == 0) g.RowDefinitions.Add(new RowDefinition());
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(_status, g.RowDefinitions.Count - 1);
                if (g.ColumnDefinitions.Count > 1) Grid.SetColumnSpan(_status, g.ColumnDefinitions.Count);
            }
            _wrap.Children.Add(_status);
            return _status;
        }
    }

    /// <summary>
    /// Shows <paramref name="text"/> on the status line as the answer to <paramref name="question"/>;
    /// an empty text hides the line. An answer to a question the box no longer holds is dropped
    /// (an empty question always applies).
    /// </summary>
    public void Answer(string question, string text)
    {
        try
        {
            var qn = (question ?? "").Trim();
            if (qn.Length > 0 && _box.Text.Trim() != qn) return;
            if (string.IsNullOrEmpty(text))
            {
                if (_status != null) { _status.Text = ""; _status.Visibility = Visibility.Collapsed; }
                return;
            }
            StatusLine.Text = text;
            StatusLine.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Diag.Silent("AiSearchBox.Answer", ex); }
    }

    static bool IsOn
    {
        get
        {
            var svc = SemanticSearchService.Instance;
            return svc.Enabled && svc.State == AiSearchState.Ready;
        }
    }

    void Paint()
    {
        try
        {
            bool on = IsOn;
            _ring.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (_placeholder != null && _aiHint != null)
                _placeholder.Text = on ? _aiHint : _plainHint ?? "";
            if (_frame != null && _widen > 0)
            {
                if (double.IsNaN(_frameBase)) _frameBase = _frame.MinWidth;
                _frame.MinWidth = on ? _frameBase + _widen : _frameBase;
            }
        }
        catch (Exception ex) { Diag.Silent("AiSearchBox.Paint", ex); }
    }
}
