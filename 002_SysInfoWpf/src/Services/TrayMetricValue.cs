using System.Text.Json;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace SysInfoWpf.Services;

/// <summary>One tray icon's reading: the short text of its icon, the full line
/// for its hint, and its severity level. Frac is -1 when there's no value
/// or no 0..1 scale.</summary>
internal sealed class TrayMetricValue
{
    /// <summary>Placeholder for a metric that couldn't be read: "--" with a matching hint.</summary>
    public static TrayMetricValue Missing(TrayMetric m) => new()
    {
        Short = "--",
        Tip = $"{TrayMetricReader.Label(m)}: {LanguageManager.T("tray.na")}",
        Level = -1,
        Metric = m
    };

    public TrayMetric Metric;
    /// <summary>
    /// Same "--" as the Missing placeholder, so an unfilled reading looks missing.
    /// </summary>
    public string Short = "--";
    /// <summary>Optional prefix mark for the icon, or "" for none.</summary>
    public string Prefix = "";
    /// <summary>
    /// NaN means no numeric value was read.
    /// </summary>
    public double Raw = double.NaN;
    public float Frac = -1f;
    public string Tip = "";
    /// <summary>
    /// -1 is the level Missing uses for "no reading".
    /// </summary>
    public int Level = -1;
}
