namespace SysInfoWpf.Services;

/// <summary>
/// Logic thuần quyết định con lăn chuột trong ScrollViewer tuỳ biến: viewer này cuộn
/// hay để sự kiện nổi lên viewer ngoài. Tách thành hàm thuần để khoá bằng test.
/// </summary>
internal static class WheelRoute
{
    /// <summary>Số bậc lăn từ Delta don vị 120, quy ước 120 Delta bằng 1 bậc.</summary>
    public static int Notches(int delta)
    {
        // 120 gives 1, 360 gives 3, -240 gives 2; any nonzero delta counts as at least 1.
        // Math.Round rounds half to even: 300 gives 2.
        return delta == 0 ? 0 : Math.Max(1, (int)Math.Round(Math.Abs(delta) / 120.0));
    }

    /// <summary>
    /// Con lăn có cuộn được hay không. Vượt đầu hoặc cuối thì không nuốt sự kiện: nó nổi lên để
    /// kệ ngoài cuộn tiếp. Nội dung vừa khung hoặc Delta bằng 0 thì cũng không nuốt.
    /// </summary>
    /// <param name="verticalDisabled">HorizontalOnly: trang chỉ cuộn ngang, con lăn phải
    /// nổi lên viewer ngoài thay vì bị viewer ngang nuốt.</param>
    public static bool CanScroll(bool verticalDisabled, double scrollable, double offset, int delta)
    {
        if (verticalDisabled || delta == 0 || scrollable <= 0.5)
        {
            return false;
        }

        // Positive delta scrolls toward the start. The 0.01 tolerance treats a near-edge offset as
        // the edge.
        return delta > 0 ? offset > 0.01 : offset < scrollable - 0.01;
    }
}
