namespace SysInfoWpf.Services;

/// <summary>Outcome of one NPU / GPU-AI check row.</summary>
public enum NpuCheckState
{
    Pass,
    Warn,
    Fail,
    Skip,
    Info,
}
