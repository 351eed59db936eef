namespace SysInfoWpf.Services;

// Đọc Registry an toàn qua IReg.
public static partial class TweakLogic
{
    // Đọc lỗi hoặc không có kết quả thì coi như value chưa tồn tại.
    private static Snapshot Safe(Func<Snapshot?> f)
    {
        // Use this for checks and read-back, where a failed read should simply not count as a
        // match.
        try { return f() ?? Snapshot.Missing; }
        catch { return Snapshot.Missing; }
    }

    // Đọc chặt: lỗi đọc trả về null kèm thông báo, để nơi gọi không ghi gì.
    private static Snapshot? ReadStrict(IReg reg, RegRef r, out string? error)
    {
        error = null;
        try
        {
            // A null result is turned into an error, so callers cannot mistake "no answer" for a
            // missing value and write over it.
            return reg.Read(r) ?? throw new InvalidOperationException("null");
        }
        catch (Exception ex)
        {
            error = r.Name + ": " + L("không đọc được giá trị hiện tại, không ghi", "could not read the current value, nothing written") + " (" + ex.Message + ")";
            return null;
        }
    }
}
