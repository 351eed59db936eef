/*
 * Holds the throttle-monitoring state: readiness, whether throttling is active, the TjMax
 * threshold, peak core temperature, trigger text and hardware flag.
 */
namespace SysInfoWpf.Services;

internal sealed class ThrottleStatus
{
    /// <summary>
    /// Invariant culture keeps the threshold as plain digits in any locale.
    /// </summary>
    public string ReadyText =>
        $"Sẵn sàng giám sát (Ngưỡng MSR/TjMax: {TjMax.ToString(System.Globalization.CultureInfo.InvariantCulture)}°C)";

    public bool Ready;
    public bool Active;
    public int TjMax = 95;
    /// <summary>核心最高温度（°C）。</summary>
    public double CoreMax = double.NaN;
    /// <summary>触发原因的可读描述。</summary>
    public string Trigger = "";
    /// <summary>是否已验证 TjMax 值（非默认 95，而是从硬件读到真实数字）。</summary>
    public bool TjMaxMeasured;
    /// <summary>硬件降频标志。</summary>
    public bool HardwareFlag;
}
