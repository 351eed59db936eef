using System.Globalization;

namespace SysInfoWpf.Services;

/// <summary>
/// CPU 温度读取结果。
/// </summary>
internal sealed class CpuTempResult
{
    /// <summary>温度是否已读取。</summary>
    public bool Available;

    /// <summary>CPU 温度（°C）。</summary>
    public double Celsius;

    /// <summary>读取来源级别（1 = LibreHardwareMonitor 传感器）。</summary>
    public int Tier;

    public string SourceTag => "(" + Source + ")";

    /// <summary>
    /// Available takes precedence over Probing; the reading is rounded to whole degrees, e.g. 72.6
    /// gives "73 °C".
    /// </summary>
    public string TempText =>
        Available ? Celsius.ToString("0", CultureInfo.InvariantCulture) + " °C"
        : Probing ? "Đang dò..." : "N/A";

    /// <summary>
    /// Any Tier other than 1 shows the ACPI/native text and ignores SensorCount.
    /// </summary>
    public string StatusDetail =>
        Tier == 1 ? SensorCount + " cảm biến (LHM)" : "Chế độ ACPI / Windows Native";

    /// <summary>Count of sensors LibreHardwareMonitor exposed (0 when LHM failed to init or has no thermals).</summary>
    public int SensorCount;

    /// <summary>
    /// True while a background probe is still filling in the reading. Reading stays
    /// <c>Available == false</c> and the UI shows a probing text instead of "N/A".
    /// </summary>
    public bool Probing;

    public string Source = "";
    public string Detail = "";
}
