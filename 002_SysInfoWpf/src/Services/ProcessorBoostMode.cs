namespace SysInfoWpf.Services;

/// <summary>Windows processor performance boost mode (powercfg PERFBOOSTMODE index values).</summary>
public enum ProcessorBoostMode
{
    Disabled = 0,
    Enabled = 1,
    Aggressive = 2,
    EfficientEnabled = 3,
    EfficientAggressive = 4,
}
