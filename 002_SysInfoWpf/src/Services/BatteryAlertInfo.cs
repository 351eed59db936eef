using System;

namespace SysInfoWpf.Services;

/// <summary>An anomaly raised by the battery test: its kind, the language key of its message and the values for {0}/{1}.</summary>
public sealed class BatteryAlertInfo
{
    public BatteryAlertKind Kind { get; set; }
    public string MessageKey { get; set; } = "";
    public object[] Args { get; set; } = Array.Empty<object>();
    public DateTime Time { get; set; }
}
