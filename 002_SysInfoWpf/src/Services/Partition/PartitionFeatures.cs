using System.IO;
namespace SysInfoWpf.Services.Partition;

/// <summary>Cổng đóng-mở cho tính năng TỰ GHI vào phân vùng (Khôi phục tệp + Sửa & Dọn). Mặc định
/// TẮT: công cụ có quyền ghi là rủi ro cao nên người dùng phải chủ động bật (cờ file bền
/// qua lần mở app).</summary>
public static class PartitionFeatures
{
    /// <summary>
    /// Reads are cached after the first access, so a flag file created or removed by another
    /// process is not seen until the app restarts.
    /// </summary>
    public static string FlagPath => Path.Combine(AppPaths.Common, "partition_experimental.flag");
    private static bool? _exp;
    public static bool Experimental
    {
        get
        {
            // A test override takes priority over the flag file. It is stored per async flow, so
            // parallel tests do not see each other's value.
            bool? tv = _testOverride.Value;
            if (tv.HasValue) return tv.Value;
            if (!_exp.HasValue)
            {
                // If the flag file cannot be checked, the feature counts as off.
                try { _exp = File.Exists(FlagPath); }
                catch (Exception) { _exp = false; }
            }
            return _exp.Value;
        }
        set
        {
            // The cache changes before the disk write. If the write fails, the new value holds for
            // this session but is lost on the next launch.
            _exp = value;
            try
            {
                if (value) { Directory.CreateDirectory(Path.GetDirectoryName(FlagPath)!); File.WriteAllText(FlagPath, "1"); }
                else if (File.Exists(FlagPath)) File.Delete(FlagPath);
            }
            catch (Exception ex) { Diag.Silent("FsEditLog.Catch", ex); }
        }
    }
    /// <summary>Chỉ dành cho XUnit.</summary>
    private static readonly System.Threading.AsyncLocal<bool?> _testOverride = new();
    public static void SetForTest(bool v) => _testOverride.Value = v;
}
