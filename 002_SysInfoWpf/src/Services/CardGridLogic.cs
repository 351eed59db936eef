using System;

namespace SysInfoWpf.Services;

/// <summary>
/// Giữ ba chỗ nói hai mức mật độ khác nhau nên không thể lệch: phần đo kích thước
/// thẻ (Hub.cs), bảng trạng thái mật độ (SettingsTypes.cs) và phần nửa đếm hàng
/// để vẽ lại. Lỗi cũ: thẻ Dense lại tính cao Large nên mật độ "nhỏ gọn" không
/// nhỏ đi được; khiến mỗi hàng gõ thành hai lần vẽ.
/// </summary>
internal static class CardGridLogic
{
    public enum CardSize { Large, Dense }

    public static CardSize SizeFor(double viewportHeight, CardSize current)
    {
        if (double.IsNaN(viewportHeight) || double.IsInfinity(viewportHeight) || viewportHeight <= 0) return current;
        // Between 620 and 700 the current size is kept, so a height hovering near one threshold
        // does not flip density back and forth. Non-finite or non-positive heights also keep the
        // current size.
        return viewportHeight < DenseEnter ? CardSize.Dense : viewportHeight >= DenseLeave ? CardSize.Large : current;
    }

    /// <summary>Thẻ phải bằng đúng dải amber dưới tiêu đề; sai là WrapGrid từ chối bày rồi sẽ đo lại chính thẻ đó.</summary>
    public static double CardHeight(CardSize size, double cardWidth, bool compact = false)
        => size == CardSize.Dense
            ? compact ? 104 : 140
            : HeroHeight(cardWidth, compact) + (compact ? 110 : 140);
    public const double MinCell = 212;
    public const double Gap = 12;
    public const int MaxCols = 6;
    public const double HeroRatio = 0.3125;
    public const double HeroRatioCompact = 0.25;

    /// <summary>Không đổi mật độ giữa hai ngưỡng, để cuộn không giật.</summary>
    public const double DenseEnter = 620;
    public const double DenseLeave = 700;

    /// <summary>Một chuỗi duy nhất cho KV, nhãn đo, ghi và KEY CODE để Lưu → Tải lại giữ được mật độ.</summary>
    public const string PrefKey = "hub.view";
    public const string GridValue = "grid";
    public const string ListValue = "list";

    /// <summary>Bề rộng ô theo sáu cột, không nhỏ hơn ô hẹp nhất cộng khe.</summary>
    public static double CellFor(double width, double gap)
        => double.IsNaN(width) || double.IsInfinity(width) || width <= 0
            ? MinCell + gap
            : Math.Max(MinCell + gap, Math.Ceiling(width / MaxCols) + 0.5);

    public static string PrefOf(bool grid) => grid ? GridValue : ListValue;
    /// <summary>
    /// Anything other than "list", ignoring case and surrounding spaces, reads as grid, null
    /// included.
    /// </summary>
    public static bool IsGrid(string pref) => !string.Equals((pref ?? "").Trim(), ListValue, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tính theo kích thước thật của ItemsControl thay vì khung sổ. Lỗi cũ tính từ khung
    /// cuộn ngoài nên thẻ bị giãn hoặc tràn ngang chiều cuộn; 212 là chiều rộng thẻ hẹp
    /// nhất khi vẫn đủ tiêu đề, chip giá và nút cài đặt.
    /// </summary>
    public static (int cols, double cellW) Columns(double width, double minCell = MinCell, double gap = Gap, int maxCols = MaxCols)
    {
        // A non-finite or non-positive width yields one column with zero cell width.
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0) return (1, 0);
        // Adding one gap to the width allows for n cards having only n-1 gaps. Width 1000 with gap
        // 12 gives 1012/224 = 4 columns, and cells of floor((1000-36)/4) = 241.
        int c = (int)Math.Floor((width + gap) / Math.Max(1, minCell + gap));
        // The count is clamped to 1..maxCols. A width under one cell still yields one column,
        // whose cell is then narrower than MinCell.
        c = Math.Max(1, Math.Min(Math.Max(1, maxCols), c));
        double cell = Math.Floor((width - gap * (c - 1)) / c);
        return (c, Math.Max(0, cell));
    }

    /// <summary>Phần lean tile gradient hiện cao bằng 31,25% rồi cắt tròn; ảnh khớp từng pixel với viền thẻ. Thu nhỏ vẫn chỉ còn ¼.</summary>
    public static double HeroHeight(double cardWidth, bool compact = false)
        => cardWidth <= 0 || double.IsNaN(cardWidth) || double.IsInfinity(cardWidth) ? 0 : Math.Round(cardWidth * (compact ? HeroRatioCompact : HeroRatio));


    /// <summary>Nửa đếm hàng. Cao hơn hai lần khung là lần vẽ đang ở giữa một lần co dãn, chưa đếm là chạm;</summary>
    public static int Chunk(double viewportHeight, double cardHeight, int cols, int bufferRows = 2)
    {
        cols = Math.Max(1, cols);
        int vis = viewportHeight > 0 && cardHeight > 0 && !double.IsInfinity(viewportHeight)
            ? (int)Math.Ceiling(viewportHeight / cardHeight)
            : 3;
        // Rows on screen plus buffer rows, times columns, capped at 48 but never below one full
        // row. Viewport 700, card 220 and 4 columns give (4+2)*4 = 24. An unusable viewport or
        // card height assumes 3 visible rows.
        return Math.Max(cols, Math.Min(48, (vis + Math.Max(0, bufferRows)) * cols));
    }

    // ------- Màu cho phần nền: lấy từ màu chủ đạo của logo, hiện lên mà theo giao diện -------

    /// <summary>
    /// Màu chủ đạo của điểm ảnh: chia 12 nhóm sắc, không lấy nhóm sắc nào mới tổng phần nhiều nhất.
    /// Không trộn cả bức thì vẽ trắng-vàng-cam thành một vệt xám; và không dồn về một phần ba màu
    /// sáng nhất vì con mèo logo chỉ chiếm khoảng 30 điểm ảnh trên 140 ở logo mới.
    /// </summary>
    public static (byte r, byte g, byte b)? Dominant(byte[] bgra)
    {
        // Pixels are in BGRA order, four bytes each, and trailing bytes short of a whole pixel are
        // ignored. The result is null when no pixel qualifies.
        if (bgra is null || bgra.Length < 4) return null;
        var wsum = new double[12];
        var rsum = new double[12];
        var gsum = new double[12];
        var bsum = new double[12];
        int used = 0;
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            double a = bgra[i + 3] / 255.0;
            if (a < 0.5) continue;
            byte b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
            var (h, s, l) = ToHsl(r, g, b);
            // Greys, near-black and near-white pixels carry no usable hue and are skipped.
            if (s < 0.22 || l < 0.12 || l > 0.92) continue;
            // There are twelve 30° bins; Min keeps a hue at the top of the range in the last bin.
            int bin = Math.Min(11, (int)(h / 360 * 12));
            // Saturated, opaque, mid-lightness pixels count most. At lightness 0.12 or 0.92 a
            // pixel weighs about 0.6 of one at 0.5.
            double w = s * a * (1 - Math.Abs(l - 0.5)); // mảng phủ lớn vẫn có tiếng nói
            wsum[bin] += w; rsum[bin] += r * w; gsum[bin] += g * w; bsum[bin] += b * w;
            used++;
        }
        if (used == 0) return null;
        int best = 0;
        for (int i = 1; i < 12; i++) if (wsum[i] > wsum[best]) best = i;
        if (wsum[best] <= 0) return null;
        // Only the weighted mean of the heaviest hue bin is returned, not the mean of the whole
        // image, so a small vivid mark is not averaged into grey.
        return ((byte)Math.Round(rsum[best] / wsum[best]),
                (byte)Math.Round(gsum[best] / wsum[best]),
                (byte)Math.Round(bsum[best] / wsum[best]));
    }

    /// <summary>
    /// Trộn màu chủ đạo rồi mới nén vào càng rõ sắc càng tốt.
    /// </summary>
    public static (byte r, byte g, byte b) HeroTint(byte r, byte g, byte b, bool dark)
    {
        var (h, s, _) = ToHsl(r, g, b);
        // Saturation is clamped to 0.35..0.85 and lightness fixed at 0.5 before blending. A grey
        // input has hue 0.
        var (tr, tg, tb) = FromHsl(h, Math.Min(0.85, Math.Max(0.35, s)), 0.5);
        const double darkKeep = 0.78, lightKeep = 0.84; // giữ sắc để biết đổi màu
        byte Mix(byte a, double bas, double keep) => (byte)Math.Round(bas * keep + a * (1 - keep));
        // Dark themes keep 78% of (38,42,48) and light themes 84% of white. Pure red gives
        // (82,37,42) on dark and (252,217,217) on light.
        return dark
            ? (Mix(tr, 38, darkKeep), Mix(tg, 42, darkKeep), Mix(tb, 48, darkKeep))
            : (Mix(tr, 255, lightKeep), Mix(tg, 255, lightKeep), Mix(tb, 255, lightKeep));
    }

    /// <summary>Màu theo tên dùng khi không lấy được nét nào (bình chưa có ảnh): 12 mức sắc chia đều vòng tròn, giữ độ sáng 50%.</summary>
    public static (byte r, byte g, byte b) KeyColor(string key)
    {
        uint h = 2166136261; // FNV-1a; string.GetHashCode đổi giữa phiên nên không dùng được
        var s = (key ?? "").ToLowerInvariant();
        // FNV-1a over UTF-16 chars, lowercased first so letter case does not change the colour.
        // The uint multiply relies on unchecked wrap-around.
        for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
        // The hue is one of 12, 42 … 342 degrees.
        return FromHsl(h % 12 * 30.0 + 12, 0.60, 0.5);
    }

    public static (double h, double s, double l) ToHsl(byte r, byte g, byte b)
    {
        double x = r / 255.0, y = g / 255.0, z = b / 255.0;
        double max = Math.Max(x, Math.Max(y, z)), min = Math.Min(x, Math.Min(y, z));
        double l = (max + min) / 2, d = max - min;
        // Achromatic colours return hue 0 and saturation 0, which also avoids dividing by zero.
        if (d < 1e-9) return (0, 0, l);
        double s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        // Hue is in degrees 0..360; the +6 lifts the negative values of the red sector.
        double h = (max == x ? ((y - z) / d + (y < z ? 6 : 0)) : max == y ? ((z - x) / d + 2) : ((x - y) / d + 4)) * 60;
        return (h, s, l);
    }

    public static (byte r, byte g, byte b) FromHsl(double h, double s, double l)
    {
        // Any hue, negative ones included, is folded into 0..1 turns.
        h = ((h % 360) + 360) % 360 / 360.0;
        if (s <= 0) { byte u = (byte)Math.Round(l * 255); return (u, u, u); }
        double q = l < .5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
        double T(double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }
        return ((byte)Math.Round(T(h + 1.0 / 3) * 255), (byte)Math.Round(T(h) * 255), (byte)Math.Round(T(h - 1.0 / 3) * 255));
    }
}
