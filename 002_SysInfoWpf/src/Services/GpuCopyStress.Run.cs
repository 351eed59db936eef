namespace SysInfoWpf.Services;

/// <summary>
/// Stand-in for the copy-engine load (D3D12 copy queue), which is not in the source: Run only
/// sets a status saying the copy load is unavailable, and creates no load.
/// </summary>
public static partial class GpuCopyStress
{
    public static void Run(CancellationToken ct, long preferLuid)
    {
        _active = false;
        _status = "Tải copy engine (Direct3D 12) chưa có trong bản này.";
    }
}
