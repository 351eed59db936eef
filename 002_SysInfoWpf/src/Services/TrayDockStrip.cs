using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>How one cell of the taskbar dock strip is drawn.</summary>
public enum TrayDockCellKind
{
    /// <summary>Windows 11-style battery with % (BatteryBadge).</summary>
    Battery,
    /// <summary>Upload / download on two lines (NetSpeedBadge).</summary>
    Net,
    /// <summary>Any other reading on two lines (TrayMetricBadge).</summary>
    Text,
}

/// <summary>One cell of the dock strip.</summary>
public readonly record struct TrayDockCell(TrayMetric Metric, TrayDockCellKind Kind);

/// <summary>
/// What CustomTrayDockWindow shows and where, from the tray settings, with no WPF: the cells left to
/// right, and the strip's place beside the taskbar's notify area (in screen pixels).
/// </summary>
public static class TrayDockStrip
{
    /// <summary>Gap in pixels between the strip and what it sits beside.</summary>
    public const double Gap = 4;

    /// <summary>
    /// Cells left to right: the dock items that are on (the layout's first entry sits at the far
    /// right), the network speed also when its own widget switch is on, and the battery only where
    /// there is one and its style is the Windows one (the Block style draws it in the tray instead).
    /// </summary>
    public static List<TrayDockCell> Cells(string? layout, bool netWidget, TrayBatteryStyle battery, bool hasBattery)
    {
        var cells = new List<TrayDockCell>();
        foreach (var key in TrayDockLayout.LeftToRight(netWidget ? TrayDockLayout.SetOn(layout, nameof(TrayMetric.NetTotal), true) : layout))
        {
            if (!System.Enum.TryParse(key, out TrayMetric m)) continue;
            if (m == TrayMetric.BatteryPercent && (!hasBattery || battery != TrayBatteryStyle.Windows)) continue;
            cells.Add(new TrayDockCell(m, m switch
            {
                TrayMetric.BatteryPercent => TrayDockCellKind.Battery,
                TrayMetric.NetTotal => TrayDockCellKind.Net,
                _ => TrayDockCellKind.Text,
            }));
        }
        return cells;
    }

    /// <summary>The battery item is on with the Block style: a colour-block icon in the tray shows it.</summary>
    public static bool BatteryInTray(string? layout, TrayBatteryStyle battery, bool hasBattery)
        => hasBattery && battery == TrayBatteryStyle.Block && TrayDockLayout.IsOn(layout, nameof(TrayMetric.BatteryPercent));

    /// <summary>
    /// Whether the strip goes to the free space left of Start rather than beside the notify area:
    /// when asked to (dockLeft) or when the right side has no room, and only if the left side has
    /// room. startLeft is the Start button's left edge (NaN when unknown); on a centred taskbar the
    /// task buttons are taken to end as far right of the centre as Start begins left of it.
    /// </summary>
    public static bool OnLeft(Box taskbar, Box notify, double startLeft, double width, bool dockLeft)
    {
        if (double.IsNaN(startLeft)) return dockLeft;
        double centre = taskbar.Left + taskbar.Width / 2;
        bool centred = startLeft - taskbar.Left > width + 2 * Gap;
        bool roomRight = notify.Left - Gap - width >= 2 * centre - startLeft;
        return centred && (dockLeft || !roomRight);
    }

    /// <summary>
    /// Top-left corner of a strip of the given size: centred across the taskbar, its right edge
    /// against the notify area (the ^ button), or at the taskbar's left end when OnLeft. On a side
    /// taskbar it stands just above the notify area (or at the taskbar's top when on the left).
    /// </summary>
    public static (double Left, double Top) Place(Box taskbar, Box notify, double startLeft, double width, double height, bool dockLeft)
    {
        bool left = OnLeft(taskbar, notify, startLeft, width, dockLeft);
        if (taskbar.Width < taskbar.Height)
            return (taskbar.Left + (taskbar.Width - width) / 2, left ? taskbar.Top + Gap : notify.Top - Gap - height);
        return (left ? taskbar.Left + Gap : notify.Left - Gap - width, taskbar.Top + (taskbar.Height - height) / 2);
    }

    /// <summary>Every tip joined, one a line, cut to the 127 characters a tray icon's tip holds.</summary>
    public static string AllTips(IEnumerable<string?> tips)
    {
        var all = string.Join("\n", tips.Where(t => !string.IsNullOrEmpty(t)));
        return all.Length > 127 ? all[..127] : all;
    }
}
