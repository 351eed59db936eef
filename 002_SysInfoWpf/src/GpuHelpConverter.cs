using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SysInfoWpf;

/// <summary>
/// Turns a GPU dashboard tile into what its help flyout shows: the tile's value as displayed, the
/// GpuHelpText key of its texts and the source footnote (the five levels of srctext.*).
/// </summary>
public static class GpuHelpConverter
{
    // Live readings: sensors and counters read while the card is open.
    static readonly HashSet<string> LiveKeys = new(StringComparer.Ordinal) { "temp", "load", "vramuse", "clock", "pstate", "suspended" };
    // Looked up by chip (PCI device ID) in the spec tables, not read from this machine.
    static readonly HashSet<string> RefKeys = new(StringComparer.Ordinal)
    {
        "shaders", "tmurop", "arch", "clocks", "tdp", "transistors", "memtype", "membw", "tensor", "codename", "tgp", "tier"
    };

    /// <summary>The GPU of the card the tile belongs to (its DataContext is a GpuTabViewModel).</summary>
    public static GpuInfo? GpuOf(FrameworkElement? owner) => (owner?.DataContext as GpuTabViewModel)?.Gpu;

    /// <summary>The value text the tile shows now (its content, or its text blocks joined).</summary>
    public static string CurrentValue(FrameworkElement? owner)
    {
        if (owner == null) return string.Empty;
        if (owner is ContentControl { Content: string s }) return s.Trim();
        if (owner is TextBlock tb) return (tb.Text ?? "").Trim();
        var parts = new List<string>();
        Collect(owner, parts);
        return string.Join(" ", parts).Trim();
    }

    static void Collect(DependencyObject d, List<string> parts)
    {
        int n = VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            if (c is TextBlock t)
            {
                if (t.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(t.Text)) parts.Add(t.Text.Trim());
            }
            else Collect(c, parts);
        }
    }

    /// <summary>GpuHelpText key of the tile's texts: an integrated GPU's temperature is the SoC
    /// package reading and has its own texts.</summary>
    public static string TextKey(string? key, FrameworkElement? owner) => TextKeyFor(key, GpuOf(owner));

    /// <summary><see cref="TextKey(string?, FrameworkElement?)"/> for the tile's GPU.</summary>
    public static string TextKeyFor(string? key, GpuInfo? gpu)
    {
        key ??= string.Empty;
        if (key == "temp" && gpu is { IsDedicatedGpu: false }) return "temp.soc";
        return key;
    }

    /// <summary>Source footnote of the tile's value and, for chip-table values, where to look it up.</summary>
    public static void SourceInfo(string? key, FrameworkElement? owner, out string source, out string website)
        => SourceInfoFor(key, GpuOf(owner), out source, out website);

    /// <summary><see cref="SourceInfo(string?, FrameworkElement?, out string, out string)"/> for the tile's GPU.</summary>
    public static void SourceInfoFor(string? key, GpuInfo? gpu, out string source, out string website)
    {
        key ??= string.Empty;
        string level;
        if (key == "temp" && gpu is { IsDedicatedGpu: false }) level = "soc";
        else if (LiveKeys.Contains(key)) level = "live";
        else if (key == "type") level = "type";
        else if (key == "fp32") level = "calc";
        else if (RefKeys.Contains(key)) level = "ref";
        else level = "os";
        source = GpuHelpText.T("srctext." + level);
        website = level == "ref" && gpu != null && !string.IsNullOrWhiteSpace(gpu.Name)
            ? SysInfoWpf.Services.SpecSearch.Gpu(gpu.Name) ?? string.Empty
            : string.Empty;
    }
}
