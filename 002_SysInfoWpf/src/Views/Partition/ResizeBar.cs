using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SysInfoWpf.Views.Partition;

/// <summary>
/// The drag bar of the resize / create dialogs: a span of <see cref="Range"/> bytes with the
/// partition at [<see cref="Before"/>, Before + <see cref="Size"/>). Dragging the left or right
/// edge resizes, dragging the body moves; <see cref="Used"/> is drawn inside and the size stays
/// within [<see cref="Min"/>, <see cref="Max"/>]. With <see cref="Borrow"/> &gt; 0 the right edge
/// may go past Range into the next partition (<see cref="Borrowed"/>). <see cref="NewMode"/>
/// draws a new partition (no used part, hatched free space).
/// </summary>
public sealed class ResizeBar : FrameworkElement
{
    private enum Drag { None, Left, Right, Body }
    private Drag _drag;
    private double _grab;
    private long _grabBefore;

    public long Range { get; set; } = 1;
    public long Before { get; set; }
    public long Size { get; set; }
    public long Min { get; set; }
    public long Max { get; set; } = long.MaxValue;
    public long Used { get; set; }
    /// <summary>Bytes the right edge may take from the next partition.</summary>
    public long Borrow { get; set; }
    public bool NewMode { get; set; }

    /// <summary>True while the user drags.</summary>
    public bool Busy => _drag != Drag.None;
    public long After => Math.Max(0, Range - Before - Size);
    public long Borrowed => Math.Max(0, Before + Size - Range);

    /// <summary>Raised with the new size after every change made by the user or with notify.</summary>
    public event Action<long>? ValueChanged;

    public ResizeBar()
    {
        Height = 44;
        Focusable = true;
        Cursor = Cursors.SizeWE;
    }

    /// <summary>Places the partition, clamped to the bounds, and redraws.</summary>
    public void Set(long before, long size, bool notify)
    {
        long limit = Range + Math.Max(0, Borrow);
        size = Math.Clamp(size, Math.Max(Math.Max(Min, Used), 0), Math.Max(0, Math.Min(Max, limit)));
        before = Math.Clamp(before, 0, Math.Max(0, limit - size));
        Before = before; Size = size;
        InvalidateVisual();
        if (notify) ValueChanged?.Invoke(Size);
    }

    /// <summary>Sets only the size, keeping the start.</summary>
    public void SetValue(long size, bool notify) => Set(Before, size, notify);

    private double Px(long bytes) => Range + Math.Max(0, Borrow) <= 0 ? 0 : ActualWidth * bytes / (double)(Range + Math.Max(0, Borrow));

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(226, 232, 240)), null, new Rect(0, 0, w, h), 6, 6);
        double x = Px(Before), pw = Math.Max(4, Px(Size));
        var part = new Rect(x, 0, Math.Min(pw, w - x), h);
        dc.DrawRoundedRectangle(new SolidColorBrush(NewMode ? Color.FromRgb(16, 185, 129) : Color.FromRgb(79, 70, 229)),
            new Pen(Brushes.White, 1), part, 6, 6);
        if (!NewMode && Used > 0)
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), null, new Rect(x, 0, Math.Min(Px(Used), part.Width), h));
        if (Borrowed > 0)
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(90, 217, 119, 6)), null, new Rect(Px(Range), 0, Math.Max(0, Px(Before + Size) - Px(Range)), h));
        var grip = new SolidColorBrush(Color.FromRgb(30, 41, 59));
        dc.DrawRectangle(grip, null, new Rect(x, h * 0.25, 3, h * 0.5));
        dc.DrawRectangle(grip, null, new Rect(Math.Max(x, x + part.Width - 3), h * 0.25, 3, h * 0.5));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var px = e.GetPosition(this).X;
        double l = Px(Before), r = Px(Before + Size);
        _drag = Math.Abs(px - l) <= 6 && !NewMode ? Drag.Left : Math.Abs(px - r) <= 6 ? Drag.Right : px > l && px < r ? Drag.Body : Drag.None;
        _grab = px; _grabBefore = Before;
        if (_drag != Drag.None) { CaptureMouse(); e.Handled = true; }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_drag == Drag.None || ActualWidth <= 0) return;
        long bytes = (long)((e.GetPosition(this).X - _grab) / ActualWidth * (Range + Math.Max(0, Borrow)));
        long mib = 1048576;
        switch (_drag)
        {
            case Drag.Right: Set(Before, (Px(Before + Size) > 0 ? (long)(e.GetPosition(this).X / ActualWidth * (Range + Borrow)) - Before : Size) / mib * mib, true); break;
            case Drag.Left: { long end = Before + Size; long nb = Math.Clamp((_grabBefore + bytes) / mib * mib, 0, end); Set(nb, end - nb, true); _grab = e.GetPosition(this).X; _grabBefore = Before; break; }
            case Drag.Body: Set((_grabBefore + bytes) / mib * mib, Size, true); break;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_drag == Drag.None) return;
        _drag = Drag.None;
        ReleaseMouseCapture();
        ValueChanged?.Invoke(Size);
    }
}
