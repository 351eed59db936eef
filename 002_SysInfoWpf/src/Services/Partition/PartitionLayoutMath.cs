namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Width arithmetic of the partition page: when the side panel stacks under the main area, how
/// wide it is beside it, which table columns fit, and how a row is split by weight.
/// </summary>
public static class PartitionLayoutMath
{
    /// <summary>Below this page width the side panel moves under the main area.</summary>
    public const double StackBelow = 900;

    /// <summary>Column priority of the partition table (Partition, Capacity, Used, Free, FS, Type,
    /// Status): the columns dropped first as the width shrinks come first.</summary>
    private static readonly int[] DropOrder = { 6, 2, 3, 5, 4 };

    /// <summary>Minimum width per visible column.</summary>
    private const double MinColumn = 110;

    public static bool IsStacked(double width) => width > 0 && width < StackBelow;

    /// <summary>A quarter of the page, kept between 260 and 360 pixels (300 when the width is not known yet).</summary>
    public static double SideWidth(double width) =>
        double.IsNaN(width) || double.IsInfinity(width) || width <= 0 ? 300 : Math.Clamp(width * 0.25, 260, 360);

    /// <summary>
    /// Which of the table's columns are shown at <paramref name="width"/>: all when they fit at
    /// <see cref="MinColumn"/> each, else the columns of <paramref name="dropOrder"/> go first
    /// (the first column always stays).
    /// </summary>
    public static bool[] VisibleColumns(double width, double[]? widths = null, int[]? dropOrder = null)
    {
        int n = widths?.Length ?? 7;
        var order = dropOrder ?? DropOrder;
        var shown = Enumerable.Repeat(true, n).ToArray();
        int count = n;
        foreach (var c in order)
        {
            if (count * MinColumn <= width) break;
            if (c > 0 && c < n && shown[c]) { shown[c] = false; count--; }
        }
        return shown;
    }

    /// <summary>
    /// Splits <paramref name="total"/> between items by weight, each at least
    /// <paramref name="minItem"/> (when the total allows it): items that would fall below the
    /// minimum get it, and the rest is shared by weight among the others. Negative weights count as 0.
    /// </summary>
    public static double[] Split(double total, IReadOnlyList<double> weights, double minItem)
    {
        int n = weights.Count;
        var r = new double[n];
        if (n == 0 || total <= 0) return r;
        if (minItem * n >= total) { for (int i = 0; i < n; i++) r[i] = total / n; return r; }
        var fixedAt = new bool[n];
        while (true)
        {
            double rest = total, sum = 0;
            for (int i = 0; i < n; i++) if (fixedAt[i]) rest -= minItem; else sum += Math.Max(0, weights[i]);
            bool changed = false;
            for (int i = 0; i < n; i++)
            {
                if (fixedAt[i]) { r[i] = minItem; continue; }
                r[i] = sum > 0 ? rest * Math.Max(0, weights[i]) / sum : 0;
                if (r[i] < minItem) { fixedAt[i] = true; changed = true; }
            }
            if (!changed) return r;
        }
    }
}
