/*
 * Holds one battery session together with a set of text values and a deletion flag, as a plain
 * settable record with no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using SysInfo.Services;
using Wpf.Ui.Controls;
using WpfAppearance = Wpf.Ui.Appearance;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;

namespace SysInfoWpf.Views;

public sealed class BatteryHistoryRow
{
    /// <summary>
    /// The null! initializer only silences the nullable warning, so Session is still null until
    /// whoever builds the row assigns it.
    /// </summary>
    public BatterySession Session { get; set; } = null!;
    public string StartText { get; set; }
    public string DurationText { get; set; }
    public string DropText { get; set; }
    public string RateText { get; set; }
    public string DesignText { get; set; }
    public string FullText { get; set; }
    public string WearText { get; set; }
    public string HealthText { get; set; }
    public string ViewText { get; set; }
    public string DeleteText { get; set; }
    /// <summary>
    /// Nothing in this class ties CanDelete to DeleteText, so each must be set on its own.
    /// </summary>
    public bool CanDelete { get; set; }
}
