using System;

namespace SysInfoWpf.Services;

/// <summary>
/// Bảo đảm cửa sổ luôn có thể co đến kích thước mong muốn (900×580) và luôn nằm VỪA TRONG WorkArea,
/// kể cả màn hình nhỏ: kích thước nhỏ nhất co xuống theo phần WorkArea cho phép.
/// </summary>
public static class WindowFit
{
    /// <summary>Cửa sổ nhỏ nhất mong muốn. Trên màn nhỏ sẽ co xuống để vẫn vừa WorkArea.</summary>
    public const double PreferredMinWidth = 900;
    public const double PreferredMinHeight = 580;

    /// <summary>Mặc định: tối đa 95% mỗi chiều WorkArea.</summary>
    public const double Share = 0.95;

    public readonly struct Result
    {
        public Result(double minW, double minH, double w, double h, double left, double top, bool resized)
        { MinWidth = minW; MinHeight = minH; Width = w; Height = h; Left = left; Top = top; Resized = resized; }

        /// <summary>MinWidth/MinHeight co trên màn nhỏ.</summary>
        public double MinWidth { get; }
        public double MinHeight { get; }

        /// <summary>Kích thước/vị trí cần áp: vừa WorkArea, kẹp đủ trong WorkArea.
        /// Resized=true khi kích thước hoặc vị trí đã thay đổi.</summary>
        public double Width { get; }
        public double Height { get; }
        public double Left { get; }
        public double Top { get; }
        public bool Resized { get; }
    }

    /// <summary>Tính phần co vừa màn + kẹp vị trí vào trong WorkArea. Cửa sổ đã đủ chỗ
    /// → trả nguyên bản (Resized=false). share &lt;= 0 hoặc &gt; 1 → dùng Share.
    /// <paramref name="share"/> là phần WorkArea được phép dùng.</summary>
    public static Result Compute(double waLeft, double waTop, double waWidth, double waHeight,
        double width, double height, double left, double top, bool center,
        double prefMinW = PreferredMinWidth, double prefMinH = PreferredMinHeight, double share = Share)
    {
        // The negated comparisons make a NaN share fall back to Share as well.
        if (!(share > 0) || !(share <= 1)) share = Share;
        // If there is no usable work area (zero, negative or NaN), the input is returned unchanged
        // with the preferred minimums.
        if (!(waWidth > 0) || !(waHeight > 0))
            return new Result(prefMinW, prefMinH, width, height, left, top, false);

        double maxW = waWidth * share, maxH = waHeight * share;
        // Example: a 1280×720 work area gives a max of 1216×684 and a min of 900×580. An 800×600
        // work area gives a max of 760×570, and the min shrinks to 760×570.
        double minW = Math.Floor(Math.Min(prefMinW, maxW));
        double minH = Math.Floor(Math.Min(prefMinH, maxH));

        // A missing size (NaN or ≤ 0) starts at the full allowed size.
        double w = double.IsNaN(width) || width <= 0 ? maxW : width;
        double h = double.IsNaN(height) || height <= 0 ? maxH : height;
        bool tooBig = w > maxW || h > maxH;
        if (w > maxW) w = Math.Floor(maxW);
        if (h > maxH) h = Math.Floor(maxH);
        // minW is at most floor(maxW), so raising to the minimum never pushes past the limit.
        w = Math.Max(w, minW);
        h = Math.Max(h, minH);

        double x = left, y = top;
        bool outside = double.IsNaN(x) || double.IsNaN(y)
            || x < waLeft || y < waTop || x + w > waLeft + waWidth || y + h > waTop + waHeight;
        // && binds tighter than ||. The window is centred when it was shrunk and centring was
        // asked for, or when its position is unknown.
        if (tooBig && center || double.IsNaN(x) || double.IsNaN(y))
        {
            x = waLeft + (waWidth - w) / 2;
            y = waTop + (waHeight - h) / 2;
        }
        else if (outside)
        {
            // Min pulls the far edge inside first, then Max keeps the near edge at or after the
            // work-area start.
            x = Math.Max(waLeft, Math.Min(x, waLeft + waWidth - w));
            y = Math.Max(waTop, Math.Min(y, waTop + waHeight - h));
        }

        // Moves under half a pixel do not count, because the values are rounded anyway.
        bool resized = tooBig || Math.Abs(x - left) > 0.5 || Math.Abs(y - top) > 0.5
            || double.IsNaN(left) || double.IsNaN(top);
        return new Result(minW, minH, Math.Round(w), Math.Round(h), Math.Round(x), Math.Round(y), resized);
    }
}
