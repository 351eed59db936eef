using System.Linq;

namespace SysInfoWpf;

// Names of the temperature-chart lines that the presets pick.
public partial class StressTestWindow
{
    /// <summary>Group of a chart line: the group it was added under, else the one its label implies.</summary>
    private string SeriesGroup(string name)
        => _seriesGroup.TryGetValue(name, out var g) ? g : GroupOfLabel(name);

    /// <summary>
    /// The main CPU line: the whole-chip temperature (Package, or Tctl/Tdie on AMD), else the
    /// hottest core, else the first general CPU line. Before any CPU line exists, the Package label.
    /// </summary>
    private string CpuMainSeriesName()
    {
        var names = TempChart.Series.Select(x => x.Name).ToList();
        return names.FirstOrDefault(n => n.StartsWith("CPU cả chip"))
            ?? names.FirstOrDefault(n => n.StartsWith("CPU nhân nóng nhất"))
            ?? names.FirstOrDefault(n => SeriesGroup(n) == GrpCpuMain)
            ?? "CPU cả chip (Package)";
    }

    /// <summary>
    /// The main GPU line: the discrete card's core, else the first graphics line. Before any GPU
    /// line exists, the discrete-core label.
    /// </summary>
    private string GpuSeriesName()
    {
        var gpu = TempChart.Series.Select(x => x.Name).Where(n => SeriesGroup(n) == GrpGpuT).ToList();
        return gpu.FirstOrDefault(n => n.StartsWith("Card đồ họa rời")) ?? gpu.FirstOrDefault() ?? "Card đồ họa rời - lõi";
    }
}
