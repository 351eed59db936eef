namespace SysInfoWpf.Services;

/// <summary>
/// Stand-in for the battery test's Direct3D 11 load thread, which is not in the source: it
/// reports that the GPU load is unavailable, so Start throws with that message and the battery
/// test runs without a GPU load rather than with a fake one.
/// </summary>
sealed partial class NativeGpuLoad
{
    void Run()
    {
        _error = "Tạo tải GPU (Direct3D 11) chưa có trong bản này.";
        try { _ready.Set(); }
        catch (ObjectDisposedException) { }
    }
}
