using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SysInfoWpf.Services;
using SysInfoWpf.Views;
using MessageBox = System.Windows.MessageBox;

namespace SysInfoWpf;

/// <summary>
/// Stress Test kiểu AIDA64 - có cả quá tải thật (CPU/Cache/RAM/Ổ đĩa/GPU),
/// ghi nhận theo thời gian, biểu đồ nhiệt độ + %CPU, tự ngừng an toàn.
/// </summary>
public partial class StressTestWindow : Window
{
    /// <summary>
    /// Invariant culture kept in one static field so that number text does not depend on the user's
    /// regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Matches a whole sensor name such as "Core #3", "CPU P-Core #0" or "e-core # 12", ignoring
    /// case. Group pe captures the P or E letter and group n the core number, so "CPU P-Core #2"
    /// gives pe = "P" and n = "2".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxCoreSeries =
        new(@"^(?:CPU\s+)?(?:(?<pe>[PE])-)?Core\s*#\s*(?<n>\d+)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches "CCD" plus digits, optionally after "CPU ". There is no end anchor, so text may
    /// follow the number: "CPU CCD1 (Tdie)" gives n = "1".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxCcdSeries =
        new(@"^(?:CPU\s+)?CCD\s*(?<n>\d+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly string[] GroupOrderT =
        { "CPU - tổng quát", "CPU - từng nhân", "Card đồ họa", "Ổ cứng", "Bo mạch / BIOS" };

    private static readonly string[] PresetNames =
        { "Theo đối tượng tải", "Đơn giản", "Tất cả cảm biến", "Tự chọn" };

    /// <summary>
    /// Dependency property for the number of tile columns, defaulting to 4.
    /// OverviewGrid_SizeChanged sets it to 2, 3 or 4.
    /// </summary>
    public static readonly DependencyProperty TileColumnsProperty =
        DependencyProperty.Register(nameof(TileColumns), typeof(int), typeof(StressTestWindow),
            new PropertyMetadata(4));

    public int TileColumns
    {
        get => (int)GetValue(TileColumnsProperty);
        set => SetValue(TileColumnsProperty, value);
    }

    /// <summary>
    /// Accepts the same core-name forms as RxCoreSeries, with the same pe and n groups.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxCoreNo =
        new(@"^(?:CPU\s+)?(?:(?<pe>[PE])-)?Core\s*#\s*(?<n>\d+)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Unlike RxCcdSeries, the name must begin with CCD. "CCD2 Temp" gives n = "2", while "CPU
    /// CCD2" does not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RxCcd =
        new(@"^CCD\s*(?<n>\d+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Ghi nhận mức tối thiểu/trung bình/tối đa của 1 quạt.</summary>
    private sealed class FanStat
    {
        /// <summary>
        /// Max and Sum start at zero and N counts the samples.
        /// </summary>
        public double Max, Sum;
        public long N;
        /// <summary>
        /// Min starts at double.MaxValue so the first reading is lower and replaces it.
        /// </summary>
        public double Min = double.MaxValue;
        /// <summary>
        /// The card's UI elements are marked null! because they are assigned after construction.
        /// </summary>
        public TextBlock Value = null!, Stats = null!;
        public Border Bar = null!, Card = null!;
        public Grid BarHost = null!;
    }
    private void CboWindow_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early if either chart field is not yet set.
        if (TempChart == null || UsageChart == null) return;
        // The item's Tag holds a number of seconds as a string; a missing or non-numeric tag
        // leaves the charts unchanged.
        if (CboWindow.SelectedItem is not ComboBoxItem it
            || !int.TryParse(it.Tag as string, out int sec)) return;
        foreach (var c in new[] { TempChart, UsageChart })
        {
            // A tag of 0 or less shows the whole history: "60" sets ShowAll false and MaxPoints
            // 60, while "0" sets ShowAll true and MaxPoints 240.
            c.ShowAll = sec <= 0;
            c.MaxPoints = sec > 0 ? sec : 240;
            c.InvalidateVisual();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnOpenRamLab_Click(object sender, RoutedEventArgs e)
    {
        // A failure to open is shown as a warning dialog instead of escaping the click handler.
        try { RamDeepTestWindow.ShowFor(this, null); }
        catch (Exception ex)
        {
            AppDialog.Show(this,
                L("Không mở được RAM chuyên sâu: ", "Could not open the RAM deep test: ") + Diag.UserReason(ex),
                "Stress Test", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OverviewGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        double w = OverviewGrid.ActualWidth;
        double h = OverviewGrid.ActualHeight;
        // A width of 500 gives 3 columns and 400 gives 2; the property is written only when the
        // value changes.
        int cols = w >= 640 ? 4 : w >= 470 ? 3 : 2;
        if (TileColumns != cols) TileColumns = cols;

        // Biểu đồ xếp chồng khi khung cao hoặc hẹp, ngược lại đặt cạnh nhau.
        bool stacked = h >= 640 || w < 520;
        // Rows and columns are rearranged only when the stacked state flips, so resizes within the
        // same mode stop here.
        if (_chartsStacked == stacked) return;
        _chartsStacked = stacked;

        if (stacked)
        {
            // Temperature chart spans all three columns of the top row, and the usage chart moves
            // to row 2 below an 8-pixel gap, with the top row 1.4 times the bottom.
            ChartRowTop.Height = new GridLength(1.4, GridUnitType.Star);
            ChartRowGap.Height = new GridLength(8);
            ChartRowBottom.Height = new GridLength(1, GridUnitType.Star);
            Grid.SetColumnSpan(TempChartBox, 3);
            Grid.SetRow(UsageChartBox, 2);
            Grid.SetColumn(UsageChartBox, 0);
            Grid.SetColumnSpan(UsageChartBox, 3);
        }
        else
        {
            // Both charts share row 0, temperature in column 0 and usage in column 2, while the
            // gap and bottom rows collapse to zero height.
            ChartRowTop.Height = new GridLength(1, GridUnitType.Star);
            ChartRowGap.Height = new GridLength(0);
            ChartRowBottom.Height = new GridLength(0);
            Grid.SetColumnSpan(TempChartBox, 1);
            Grid.SetRow(UsageChartBox, 0);
            Grid.SetColumn(UsageChartBox, 2);
            Grid.SetColumnSpan(UsageChartBox, 1);
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Marks the window closed and stops the timer before the background shutdown begins.
        _closed = true;
        _timer.Stop();
        // Dừng tải và xoá file tạm ở luồng nền để không chặn giao diện khi đóng.
        _ = Task.Run(async () =>
        {
            // A failed stop is logged, and the temporary file is still deleted afterwards.
            try { StressEngine.Stop(); }
            catch (Exception ex) { Diag.Log("Stress", "Warn", "Dừng khi đóng cửa sổ lỗi: " + ex.Message, ex); }
            // Xoá file tạm với thử lại.
            for (int i = 0; i < 10; i++)
            {
                try { StressEngine.DeleteDiskFile(); }
                catch (Exception ex) { Diag.Silent("Stress.DeleteDiskFile", ex); }
                if (!File.Exists(StressEngine.DiskFilePath)) break;
                await Task.Delay(500);
            }
        });
        // Runs on the calling thread at once, without waiting for the background task.
        _sensors.SetActive(false);
    }
}
