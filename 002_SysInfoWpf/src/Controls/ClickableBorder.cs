using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;

namespace SysInfoWpf.Controls;

/// <summary>
/// A Border that acts as a button: a left click (press and release on it), or Enter/Space while it
/// has focus, raises <see cref="Click"/>. Screen readers see it as a button (chips, tabs, pills).
/// </summary>
public class ClickableBorder : Border
{
    public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
        nameof(Click), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ClickableBorder));

    public event RoutedEventHandler Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    private bool _pressed;

    public ClickableBorder()
    {
        // Transparent rather than null, so the whole area takes the click.
        Background = System.Windows.Media.Brushes.Transparent;
    }

    public void PerformClick() => RaiseEvent(new RoutedEventArgs(ClickEvent, this));

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        _pressed = true;
        if (Focusable) Focus();
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        bool was = _pressed;
        _pressed = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        // A release outside the border cancels the click, as with a button.
        if (was && IsEnabled && e.GetPosition(this) is var p
            && p.X >= 0 && p.Y >= 0 && p.X <= ActualWidth && p.Y <= ActualHeight)
        {
            e.Handled = true;
            PerformClick();
        }
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        _pressed = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || !IsEnabled) return;
        if (e.Key is Key.Enter or Key.Space)
        {
            e.Handled = true;
            PerformClick();
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ClickableBorderPeer(this);

    private sealed class ClickableBorderPeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        public ClickableBorderPeer(ClickableBorder owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override string GetClassNameCore() => nameof(ClickableBorder);
        public override object GetPattern(PatternInterface p) => p == PatternInterface.Invoke ? this : base.GetPattern(p);
        public void Invoke() => ((ClickableBorder)Owner).PerformClick();
    }
}
