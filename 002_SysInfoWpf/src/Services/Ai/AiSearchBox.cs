using System;
using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Services.Ai;

/// <summary>
/// Joins a search box to AI search: holds the AI button (the caller places it), and while AI search
/// is on draws the gradient ring around the box, shows the plain-words placeholder and widens the
/// given frame so longer questions fit. Off again, everything goes back as it was.
/// </summary>
internal sealed class AiSearchBox
{
    public AiSearchButton Button { get; } = new();

    readonly TextBox _box;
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
