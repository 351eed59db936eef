namespace SysInfoWpf.Services;

// Cổng đọc/ghi Registry, dịch vụ và tính năng Windows mà TweakLogic dùng.
public static partial class TweakLogic
{
    public interface IReg
    {
        /// <summary>
        /// May return null or throw. TweakLogic handles both through Safe or ReadStrict.
        /// </summary>
        Snapshot? Read(RegRef r);
        void Write(RegRef r, Kind k, string v);
        void Delete(RegRef r);
    }
}
