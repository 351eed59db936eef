using System.Linq;
using SysInfoWpf.Services;
using Xunit;

namespace SysInfoWpf.Tests;

public class TrayDockTests
{
    private static TrayMetric[] Metrics(string? layout, bool netWidget = false,
        TrayBatteryStyle battery = TrayBatteryStyle.Windows, bool hasBattery = true)
        => TrayDockStrip.Cells(layout, netWidget, battery, hasBattery).Select(c => c.Metric).ToArray();

    // ---- which cells, which order ----

    [Fact]
    public void Default_strip_is_lunar_date_network_speed_and_battery_and_a_quick_switch_adds_its_cell_in_place()
    {
        // An empty saved TrayDock is read as the default layout; its first entry sits at the far right.
        var cells = TrayDockStrip.Cells("", false, TrayBatteryStyle.Windows, true);
        Assert.Equal(new[]
        {
            new TrayDockCell(TrayMetric.LunarDate, TrayDockCellKind.Text),
            new TrayDockCell(TrayMetric.NetTotal, TrayDockCellKind.Net),
            new TrayDockCell(TrayMetric.BatteryPercent, TrayDockCellKind.Battery),
        }, cells);
        var withCpu = TrayDockLayout.SetOn(TrayDockLayout.Default, "CpuTemp", true);
        Assert.Equal(new[] { TrayMetric.LunarDate, TrayMetric.NetTotal, TrayMetric.CpuTemp, TrayMetric.BatteryPercent }, Metrics(withCpu));
    }

    [Fact]
    public void Network_widget_switch_shows_the_speed_cell_in_its_place_even_when_the_dock_item_is_off()
    {
        var noNet = TrayDockLayout.SetOn(TrayDockLayout.Default, "NetTotal", false);
        Assert.Equal(new[] { TrayMetric.LunarDate, TrayMetric.BatteryPercent }, Metrics(noNet));
        Assert.Equal(new[] { TrayMetric.LunarDate, TrayMetric.NetTotal, TrayMetric.BatteryPercent }, Metrics(noNet, netWidget: true));
    }

    [Fact]
    public void Battery_cell_needs_a_battery_and_the_windows_style_else_the_block_goes_to_the_tray()
    {
        Assert.DoesNotContain(TrayMetric.BatteryPercent, Metrics(TrayDockLayout.Default, hasBattery: false));
        Assert.False(TrayDockStrip.BatteryInTray(TrayDockLayout.Default, TrayBatteryStyle.Block, false));

        Assert.DoesNotContain(TrayMetric.BatteryPercent, Metrics(TrayDockLayout.Default, battery: TrayBatteryStyle.Block));
        Assert.True(TrayDockStrip.BatteryInTray(TrayDockLayout.Default, TrayBatteryStyle.Block, true));
        Assert.False(TrayDockStrip.BatteryInTray(TrayDockLayout.Default, TrayBatteryStyle.Windows, true));
    }

    // ---- left or right ----

    // A 1920x48 bottom taskbar, centred, with Start at x 700 and the notify area from x 1700.
    private static readonly Box Taskbar = new(0, 1032, 1920, 48);
    private static readonly Box Notify = new(1700, 1032, 220, 48);

    [Fact]
    public void Strip_sits_against_the_notify_area_centred_across_the_taskbar()
    {
        var (left, top) = TrayDockStrip.Place(Taskbar, Notify, 700, 150, 34, dockLeft: false);
        Assert.Equal(1700 - TrayDockStrip.Gap - 150, left);
        Assert.Equal(1032 + 7, top);
    }

    [Fact]
    public void Dock_left_setting_or_no_room_on_the_right_puts_the_strip_left_of_start()
    {
        Assert.Equal(TrayDockStrip.Gap, TrayDockStrip.Place(Taskbar, Notify, 700, 150, 34, dockLeft: true).Left);
        // Task buttons taken to reach 1220 (as far right of centre as Start begins left of it).
        Assert.True(TrayDockStrip.OnLeft(Taskbar, Notify, 700, 500, dockLeft: false));
        Assert.False(TrayDockStrip.OnLeft(Taskbar, Notify, 700, 400, dockLeft: false));
    }

    [Fact]
    public void Left_aligned_taskbar_keeps_the_strip_on_the_right_even_with_dock_left()
    {
        Assert.False(TrayDockStrip.OnLeft(Taskbar, Notify, 0, 150, dockLeft: true));
    }
}
