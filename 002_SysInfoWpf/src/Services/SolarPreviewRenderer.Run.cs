namespace SysInfoWpf.Services;

/// <summary>
/// Stand-in for the render thread: the Direct3D 11 Solar sky renderer is not part of this
/// source, so the thread renders nothing. It reports an Error and ends; GpuBurnInWindow, seeing
/// Error, disposes the preview and shows its WPF scene instead.
/// </summary>
public sealed partial class SolarPreviewRenderer
{
    private void Run()
    {
        Error = LanguageManager.IsEnglish
            ? "The GPU sky preview is not available in this build."
            : "Bản dựng này không có bản xem trước bầu trời bằng GPU.";
    }
}
