using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls.Wizard;

public static class WheelRouter
{
    /// <summary>
    /// Weak keys let closed windows be collected, and the lookup blocks a second handler on the
    /// same window.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> _hooked = new();

    // The previous target for re-anchoring after a middle-button autoscroll.
    private static WeakReference<ScrollViewer>? _lastSv;
    private static double _lastTarget = double.NaN;
    private static double _lastSeen;

    // Element-based entry from Page.OnLoaded. The page never holds a window
    // reference, so a recreated window simply re-hooks on its next load.
    public static void AttachTo(DependencyObject element)
    {
        var w = element == null ? null : Window.GetWindow(element);
        if (w != null) Attach(w);
    }

    public static void Attach(Window w)
    {
        if (w == null || _hooked.TryGetValue(w, out _)) return;
        _hooked.Add(w, new object());
        w.PreviewMouseWheel += OnWheel;   // one hook per window
    }

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel with Ctrl or Shift, or with zero delta, is passed through untouched.
        if (e.Handled || e.Delta == 0 || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
            return;
        if (sender is not Window window || e.OriginalSource is not DependencyObject src)
            return;
        var visual = FirstVisual(src);
        // Events whose source belongs to another presentation root are ignored.
        if (visual == null || PresentationSource.FromVisual(visual)?.RootVisual != window)
            return;                                                  // Same-Window only

        ScrollViewer? target = null;
        // Viewers that cannot move in this direction are passed over, so an outer one takes the
        // wheel. At most one viewer moves per event.
        for (DependencyObject? d = src; d != null; d = Parent(d))
        {
            if (d is ComboBox { IsDropDownOpen: true }) return;
            if (d is ScrollViewer sv
                && WheelRoute.CanScroll(sv.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled,
                                        sv.ScrollableHeight, sv.VerticalOffset, e.Delta))
            { target = sv; break; }                                  // Direct target scrolls; no chaining
        }
        if (target == null) return;                                  // Leave the event alone

        ScrollBy(target, e.Delta);
        // Handling the preview also marks the paired bubbling event, so the viewer's own wheel
        // handling does not scroll a second time.
        e.Handled = true;
    }

    // Re-anchor the next wheel step to the previous target, but only while the offset is
    // still the one we set (any other mover changes it → clear the anchor and move from the live
    // position).
    internal static void ScrollBy(ScrollViewer sv, int delta)
    {
        int lines = SystemParameters.WheelScrollLines;
        int notches = WheelRoute.Notches(delta);
        if (lines < 0)                                               // Whole viewport
        {
            for (int i = 0; i < notches; i++)
                if (delta > 0) sv.PageUp(); else sv.PageDown();
            return;
        }
        if (sv.CanContentScroll)
        {
            // Zero lines counts as 3. For example, 2 notches at 3 lines gives 6 LineUp or LineDown
            // calls.
            int steps = notches * (lines == 0 ? 3 : lines);
            for (int i = 0; i < steps; i++)
                if (delta > 0) sv.LineUp(); else sv.LineDown();
            return;
        }
        // CanContentScroll = false: move by ScrollToVerticalOffset.
        double from = sv.VerticalOffset;
        // _lastSeen is the offset read before the last request. If the offset still shows it, that
        // request has not landed yet, so the new step builds on its target.
        if (_lastSv != null && _lastSv.TryGetTarget(out var prev) && ReferenceEquals(prev, sv)
            && !double.IsNaN(_lastTarget) && from == _lastSeen)
            from = _lastTarget;                                      // own previous target
        double next = WheelScrollMath.NextOffset(from, sv.ScrollableHeight, sv.ViewportHeight, delta, lines);
        _lastSv = new WeakReference<ScrollViewer>(sv);
        _lastSeen = sv.VerticalOffset;
        _lastTarget = next;
        sv.ScrollToVerticalOffset(next);
    }

    // any frame (Window/Frame/Page/UserControl) can be an origin; walk to the first Visual
    private static Visual? FirstVisual(DependencyObject d)
    {
        // Content elements such as text runs are not Visuals, so climb the logical tree until one
        // is found.
        while (d != null && d is not Visual)
            d = LogicalTreeHelper.GetParent(d);
        return d as Visual;
    }

    // Visual parent for visual-tree elements, LOGICAL parent for non-visual ones (E3B float item)
    private static DependencyObject? Parent(DependencyObject d)
        => d is Visual or Visual3D
            ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);
}
