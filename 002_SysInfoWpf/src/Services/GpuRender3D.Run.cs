namespace SysInfoWpf.Services;

/// <summary>
/// Stand-in for the burn-in's Direct3D 11 render loop, which is not in the source: Run reports
/// that 3D rendering is unavailable, so the burn-in window shows the error instead of frame rates.
/// </summary>
public static partial class GpuRender3D
{
	public static void Run(CancellationToken ct, Options opt)
	{
		Fail("Dựng hình 3D (Direct3D 11) chưa có trong bản này.");
	}
}
