/*
 * Builds and keeps in sync the temperature chart's series picker: grouped checkboxes per series, a
 * compact legend of the visible lines, preset modes and two overlays. AddTempSeries registers each
 * new series in shared maps (_seriesGroup, _legend, _dots, _groupPanels, _groupCount) that every
 * later method reads by series name. Bulk changes set _suppress so checkbox and radio handlers
 * skip their own work, then refresh once through OnSeriesVisibilityChanged. A manual checkbox
 * change drops the window into custom mode (3); presets 0 and 2 and the default CPU+GPU set are
 * computed by PresetSet and applied by ApplyTempMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using LibreHardwareMonitor.Hardware;
using EVVOVO.Licensing;

namespace SysInfoWpf;

public partial class StressTestWindow
{
    /// <summary>
    /// Creates the group card on first use of a group, then adds a checkbox for the series into
    /// that group's panel. The checkbox starts from the series' current Visible flag and writes
    /// back to it.
    /// </summary>
    private void AddTempSeries(string name, string group)
    {
        var s = TempChart.GetOrAdd(name, out _);
        _seriesGroup[name] = group;
        if (!_groupPanels.TryGetValue(group, out var panel))
        {
            // The CPU-core group gets a 5-column grid; every other group gets a wrap panel.
            panel = group == GrpCpuCores
                ? new UniformGrid { Columns = group == GrpCpuCores ? 5 : 1 }
                : new WrapPanel();
            _groupPanels[group] = panel;
            var wrap = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 10, 14, 8), Margin = new Thickness(0, 0, 0, 10), Tag = group
            };
            wrap.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Surface2Brush");
            wrap.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");
            var stack = new StackPanel();
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var btnAll = new System.Windows.Controls.Button { Content = "Bật cả nhóm", Padding = new Thickness(10, 2, 10, 2), FontSize = 11.5 };
            var btnNone = new System.Windows.Controls.Button { Content = "Tắt cả nhóm", Padding = new Thickness(10, 2, 10, 2), FontSize = 11.5, Margin = new Thickness(6, 0, 0, 0) };
            btnAll.Click += (_, _) => SetGroupVisible(group, true);
            btnNone.Click += (_, _) => SetGroupVisible(group, false);
            DockPanel.SetDock(btnNone, Dock.Right); DockPanel.SetDock(btnAll, Dock.Right);
            head.Children.Add(btnNone); head.Children.Add(btnAll);
            var title = new TextBlock { Text = group, FontWeight = FontWeights.Bold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            var cnt = new TextBlock { FontSize = 12, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            cnt.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            _groupCount[group] = cnt;
            var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            titleRow.Children.Add(title); titleRow.Children.Add(cnt);
            head.Children.Add(titleRow);
            stack.Children.Add(head); stack.Children.Add(panel);
            wrap.Child = stack;
            // Keeps cards in GroupOrderT order by inserting before the first card whose group
            // ranks later. A group missing from GroupOrderT gets index -1, so it lands before the
            // first listed group.
            var gap = Array.IndexOf(GroupOrderT, group);
            int at = 0;
            for (; at < SeriesGroups.Children.Count; at++)
            {
                if (SeriesGroups.Children[at] is System.Windows.Controls.Border wb && wb.Tag is string gg
                    && Array.IndexOf(GroupOrderT, gg) > gap) break;
            }
            SeriesGroups.Children.Insert(at, wrap);
        }
        var dot = new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(s.Color), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        _dots[name] = dot;
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(dot);
        content.Children.Add(new TextBlock { Text = ShortSeriesText(name, group), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var box = new CheckBox
        {
            Content = content, Tag = name, IsChecked = s.Visible,
            Margin = new Thickness(0, 0, 14, 6), MinWidth = group == GrpCpuCores ? 0 : 200,
            ToolTip = name + "\n" + SeriesHelp(name),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Skipped while _suppress is set, so bulk updates that set IsChecked do not each switch to
        // custom mode.
        box.Checked += (_, _) => { if (!_suppress) { s.Visible = true; SetCustomMode(); } };
        box.Unchecked += (_, _) => { if (!_suppress) { s.Visible = false; SetCustomMode(); } };
        // Non-core series append at the end. Core checkboxes go before the first checkbox with a
        // larger CoreOrder, so cores stay sorted and equal orders keep insertion order.
        var pos = panel.Children.Count;
        if (group == GrpCpuCores)
        {
            int n2 = CoreOrder(name);
            pos = 0;
            while (pos < panel.Children.Count)
            {
                if (panel.Children[pos] is not CheckBox cb || CoreOrder(cb.Tag as string) > n2) break;
                pos++;
            }
        }
        panel.Children.Insert(pos, box);
        _legend[name] = box;
        // Adding one core changes the hue spacing for all cores, so the whole group is recolored.
        if (group == GrpCpuCores) RecolorCores();
    }

    /// <summary>
    /// Spreads the core series evenly around the hue wheel, starting at 200°. For example, with
    /// n=8, core 1 gets 245° and core 4 gets 380 mod 360 = 20°. Lightness alternates between
    /// neighbours so adjacent hues stay distinguishable, and it is brighter on the dark theme. Both
    /// the chart colour and the checkbox dot are updated.
    /// </summary>
    private void RecolorCores()
    {
        var cores = TempChart.Series.Where(x => _seriesGroup.TryGetValue(x.Name, out var g) && g == GrpCpuCores)
            .OrderBy(x => CoreOrder(x.Name)).ToList();
        int n = cores.Count;
        if (n == 0) return;
        bool dk = ThemeManager.IsDark;
        for (int i = 0; i < n; i++)
        {
            double hue = (i * 360.0 / n + 200) % 360;
            double lum = dk ? (i % 2 == 0 ? 0.62 : 0.70) : (i % 2 == 0 ? 0.42 : 0.50);
            var c = Hsl(hue, 0.78, lum);
            cores[i].Color = c;
            if (_dots.TryGetValue(cores[i].Name, out var d)) d.Fill = new SolidColorBrush(c);
        }
        RebuildActiveLegend();
        TempChart.InvalidateVisual();
    }

    /// <summary>
    /// Converts HSL to RGB. Example h=200, s=0.78, l=0.62: c=0.5928, hp=1.333, x=0.3952, m=0.3236.
    /// The 180–240 branch gives g1=x and b1=c, so the result is RGB(83, 183, 234).
    /// </summary>
    private static System.Windows.Media.Color Hsl(double h, double s, double l)
    {
        double c = (1 - Math.Abs(2 * l - 1)) * s;
        double hp = (h / 60.0) % 2;
        double x = c * (1 - Math.Abs(hp - 1));
        double m = l - c / 2;
        double r1 = 0, g1 = 0, b1 = 0;
        if (h < 60) { r1 = c; g1 = x; }
        else if (h < 120) { r1 = x; g1 = c; }
        else if (h < 180) { g1 = c; b1 = x; }
        else if (h < 240) { g1 = x; b1 = c; }
        else if (h < 300) { r1 = x; b1 = c; }
        else { r1 = c; b1 = x; }
        // Adds the lightness offset m, scales to 0–255, rounds and clamps to the byte range.
        byte B(double v) => (byte)Math.Max(0, Math.Min(255, Math.Round((v + m) * 255)));
        return System.Windows.Media.Color.FromRgb(B(r1), B(g1), B(b1));
    }

    /// <summary>
    /// Sets Visible and the checkbox state for every series in the group under _suppress, then
    /// makes one custom-mode refresh instead of one per checkbox.
    /// </summary>
    private void SetGroupVisible(string group, bool on)
    {
        _suppress = true;
        try
        {
            foreach (var s in TempChart.Series)
                if (_seriesGroup.TryGetValue(s.Name, out var g) && g == group)
                {
                    s.Visible = on;
                    if (_legend.TryGetValue(s.Name, out var cb)) cb.IsChecked = on;
                }
        }
        finally { _suppress = false; }
        SetCustomMode();
    }

    private void SetCustomMode()
    {
        // Select the "Tự chọn" (custom) mode without running its Checked handler,
        // then refresh explicitly.
        _tempMode = 3; _customSeries = true;
        // Keeps RdoPreset_Checked from calling ApplyTempMode, which would otherwise re-apply a
        // preset over the manual choice.
        _suppress = true;
        try { RdoPreset3.IsChecked = true; }
        finally { _suppress = false; }
        OnSeriesVisibilityChanged();
    }

    private void OnSeriesVisibilityChanged()
    {
        RebuildActiveLegend();
        UpdatePickerText();
        TempChart.InvalidateVisual();
    }

    /// <summary>
    /// Refreshes the picker button caption, the overall visible/total count and the per-group "on /
    /// total" counters, all recounted from TempChart.Series. Mode 3 or any index outside
    /// PresetNames falls back to the custom label.
    /// </summary>
    private void UpdatePickerText()
    {
        int vis = TempChart.Series.Count(x => x.Visible);
        string modeName = _tempMode >= 0 && _tempMode < PresetNames.Length ? PresetNames[_tempMode] : "Tự chọn";
        BtnSeriesPicker.Content = "📈  Đồ thị nhiệt: " + modeName + " · " + vis + " đường  ▾";
        TxtSeriesCount.Text = "Đang hiện " + vis + " / " + TempChart.Series.Count + " đường trên đồ thị";
        foreach (var kv in _groupCount)
        {
            int total = 0, on = 0;
            foreach (var s in TempChart.Series)
                if (_seriesGroup.TryGetValue(s.Name, out var g) && g == kv.Key) { total++; if (s.Visible) on++; }
            kv.Value.Text = on + " / " + total + " đang bật";
        }
        TxtAutoDesc.Text = "Đang chọn: " + LoadTargetText() + ".\n" +
            "CPU → cả chip + từng nhân · GPU → card đồ họa · Đĩa → ổ cứng.";
    }

    /// <summary>
    /// Summarises the ticked load targets. CPU, FPU and cache tests all count as a single "CPU"
    /// entry; with none ticked it returns a "no target selected" message.
    /// </summary>
    private string LoadTargetText()
    {
        var parts = new List<string>();
        if (ChkCpu.IsChecked == true || ChkFpu.IsChecked == true || ChkCache.IsChecked == true) parts.Add("CPU");
        if (ChkMem.IsChecked == true) parts.Add("RAM");
        if (ChkDisk.IsChecked == true) parts.Add("Đĩa");
        if (ChkGpu.IsChecked == true) parts.Add("GPU");
        return parts.Count == 0 ? "chưa chọn đối tượng tải" : string.Join(" + ", parts);
    }

    /// <summary>
    /// Rebuilds the legend from scratch with one chip per visible series, in chart order.
    /// </summary>
    private void RebuildActiveLegend()
    {
        TempLegend.Children.Clear();
        var actives = TempChart.Series.Where(x => x.Visible).ToList();
        var cores = actives.Where(x => _seriesGroup.TryGetValue(x.Name, out var g) && g == GrpCpuCores).ToList();
        foreach (var s in actives)
        {
            // With more than 4 visible core lines, a single summary chip replaces them, placed
            // where the first core would appear. The remaining cores are skipped.
            if (cores.Count > 4 && cores.Contains(s))
            {
                if (s == cores[0])
                {
                    var chipAll = MakeChip(null, "CPU từng nhân (" + cores.Count + " đường)",
                        "Mỗi nhân 1 màu riêng - bấm \"Xem từng nhân\" để xem số cụ thể.\n(Bấm để ẩn các đường từng nhân)");
                    // Hides every core line at once, which also switches to custom mode.
                    chipAll.MouseLeftButtonUp += (_, _) => SetGroupVisible(GrpCpuCores, false);
                    TempLegend.Children.Add(chipAll);
                }
                continue;
            }
            var chip = MakeChip(s.Color, s.Name, SeriesHelp(s.Name) + "\n(Bấm để ẩn đường này)");
            // Copies the name so each handler unchecks its own series. Unchecking runs the
            // checkbox's Unchecked handler, which hides the line and switches to custom mode.
            string nm = s.Name;
            chip.MouseLeftButtonUp += (_, _) => { if (_legend.TryGetValue(nm, out var cb)) cb.IsChecked = false; };
            TempLegend.Children.Add(chip);
        }
        // An empty legend shows a hint instead: it waits for sensors if no series exist yet,
        // otherwise it asks the user to pick lines.
        if (TempLegend.Children.Count == 0)
        {
            var hint = new TextBlock { Text = TempChart.Series.Count == 0 ? "Đang chờ cảm biến nhiệt..." : "Chưa chọn đường nào - bấm nút bên trái để chọn", FontSize = 11.5, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            TempLegend.Children.Add(hint);
        }
    }

    /// <summary>
    /// Builds a clickable pill with a colored dot and text. A null color means the grouped-core
    /// chip, which gets a three-hue gradient dot and the theme text brush in place of a solid
    /// color.
    /// </summary>
    private Border MakeChip(System.Windows.Media.Color? color, string text, string tip)
    {
        var b = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 1, 8, 1), Margin = new Thickness(0, 0, 6, 4), BorderThickness = new Thickness(1) };
        b.Cursor = System.Windows.Input.Cursors.Hand;
        b.ToolTip = tip;
        b.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Surface2Brush");
        b.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (color is { } c)
        {
            sp.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(c), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        else
        {
            var g = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 1) };
            g.GradientStops.Add(new GradientStop(Hsl(200, 0.78, 0.55), 0));
            g.GradientStops.Add(new GradientStop(Hsl(320, 0.78, 0.55), 0.5));
            g.GradientStops.Add(new GradientStop(Hsl(60, 0.78, 0.55), 1));
            sp.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = g, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        var tb = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        if (color is not null) tb.Foreground = new SolidColorBrush(color.Value); else tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        sp.Children.Add(tb);
        b.Child = sp;
        return b;
    }

    /// <summary>
    /// Returns the names a preset should show. Mode 2 shows every series. Mode 0 follows the ticked
    /// load targets. Any other mode shows just the main CPU and GPU series.
    /// </summary>
    private HashSet<string> PresetSet(int mode)
    {
        var all = TempChart.Series.Select(x => x.Name).ToList();
        var res = new HashSet<string>();
        if (mode == 2)
        {
            foreach (var n in all) res.Add(n);
            return res;
        }
        if (mode == 0)
        {
            // A RAM test also selects the CPU lines, with the count taken from the saved
            // StressCpuLines setting.
            if (ChkCpu.IsChecked == true || ChkFpu.IsChecked == true || ChkCache.IsChecked == true || ChkMem.IsChecked == true)
                foreach (var n in CpuLines(all, CpuMainSeriesName(), AppSettings.StressCpuLines)) res.Add(n);
            if (ChkGpu.IsChecked == true) res.Add(GpuSeriesName());
            if (ChkDisk.IsChecked == true)
                foreach (var n in all) if (SeriesGroup(n) == GrpDiskT) res.Add(n);
            // With no load target ticked, mode 0 falls back to the same CPU+GPU pair as the other
            // presets.
            if (res.Count == 0) { res.Add(CpuMainSeriesName()); res.Add(GpuSeriesName()); }
            return res;
        }
        // other presets: main CPU and GPU series only
        res.Add(CpuMainSeriesName()); res.Add(GpuSeriesName());
        return res;
    }

    // How many CPU lines to plot, in display order: chip first, then the standard summary stats
    // for a chip (hottest core, core average) and finally individual cores - up to n. Asking for
    // more than the standard lines back-fills with individual cores.
    private List<string> CpuLines(List<string> all, string main, int n)
    {
        var order = new List<string>();
        // Skips nulls from FirstOrDefault when a summary series does not exist, and skips
        // duplicates, so each name appears once.
        void Add(string s) { if (s != null && order.IndexOf(s) < 0) order.Add(s); }
        Add(main);
        Add(all.FirstOrDefault(x => x.StartsWith("CPU nhân nóng nhất")));
        Add(all.FirstOrDefault(x => x.StartsWith("CPU trung bình các nhân")));
        // Individual cores are sorted by ordinal string comparison of their full names.
        foreach (var s in all.Where(x => x.StartsWith("Nhân ")).OrderBy(x => x, StringComparer.Ordinal))
            Add(s);
        // The count is clamped to 1–4. For example, n=6 plots 4 lines and n=0 plots 1.
        return order.Take(Math.Max(1, Math.Min(4, n))).ToList();
    }

    private void CboCpuLines_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress || CboCpuLines.SelectedIndex < 0) return;
        // Combo index 0 means one line, so the stored setting is index + 1.
        AppSettings.StressCpuLines = CboCpuLines.SelectedIndex + 1;
        if (_tempMode != 0)
        {
            // switch back to the load-based preset
            _tempMode = 0; _customSeries = false;
            // Ticks the load-based radio without running its handler; ApplyTempMode below applies
            // the preset once.
            _suppress = true;
            try { RdoPreset0.IsChecked = true; }
            finally { _suppress = false; }
        }
        ApplyTempMode();
    }

    private void ApplyTempMode()
    {
        // "Tự chọn" keeps the user's own selection - only refresh the legend text.
        if (_tempMode == 3) { OnSeriesVisibilityChanged(); return; }
        // Forces every series' Visible flag and checkbox to match the preset set, under _suppress
        // so the checkbox handlers do not flip the mode to custom.
        var set = PresetSet(_tempMode);
        _suppress = true;
        try
        {
            foreach (var s in TempChart.Series)
            {
                bool on = set.Contains(s.Name);
                s.Visible = on;
                if (_legend.TryGetValue(s.Name, out var b)) b.IsChecked = on;
            }
        }
        finally { _suppress = false; }
        OnSeriesVisibilityChanged();
    }

    private void RdoPreset_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppress) return;
        // The radio button's Tag carries the mode number as text; a missing or non-numeric tag is
        // ignored.
        if (sender is not System.Windows.Controls.RadioButton rb || !int.TryParse(rb.Tag as string, out int m)) return;
        _tempMode = m;
        _customSeries = m == 3;
        ApplyTempMode();
    }

    private void LoadTarget_Changed(object sender, RoutedEventArgs e)
    {
        // Only mode 0 depends on the load targets, so other modes just refresh the description
        // text.
        if (_tempMode == 0) ApplyTempMode(); else UpdatePickerText();
    }

    /// <summary>
    /// Unchecks and hides every series, then switches to custom mode so the empty selection sticks.
    /// </summary>
    private void BtnClearSeries_Click(object sender, RoutedEventArgs e)
    {
        _suppress = true;
        try
        {
            foreach (var s in TempChart.Series) { s.Visible = false; if (_legend.TryGetValue(s.Name, out var cb)) cb.IsChecked = false; }
        }
        finally { _suppress = false; }
        SetCustomMode();
    }

    /// <summary>
    /// Shows at most one overlay and collapses the other; null closes both. The shown overlay fades
    /// in from opacity 0 over 140 ms.
    /// </summary>
    private void ShowOverlay(Grid? overlay)
    {
        SeriesOverlay.Visibility = overlay == SeriesOverlay ? Visibility.Visible : Visibility.Collapsed;
        CoreOverlay.Visibility = overlay == CoreOverlay ? Visibility.Visible : Visibility.Collapsed;
        if (overlay is not null)
        {
            overlay.Opacity = 0;
            overlay.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                0, 1, TimeSpan.FromMilliseconds(140)));
        }
    }

    private void BtnSeriesPicker_Click(object sender, RoutedEventArgs e)
    {
        // Recounts first so the overlay opens with current numbers.
        UpdatePickerText();
        ShowOverlay(SeriesOverlay);
    }
    private void BtnCoreDetail_Click(object sender, RoutedEventArgs e) => ShowOverlay(CoreOverlay);
    private void BtnCloseOverlay_Click(object sender, RoutedEventArgs e) => ShowOverlay(null);
    private void Overlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Closes only when the press lands on the overlay backdrop itself, not on an element
        // inside it.
        if (e.OriginalSource == sender) ShowOverlay(null);
    }
    /// <summary>
    /// Marks presses inside the dialog as handled so they stop bubbling further.
    /// </summary>
    private void Dialog_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;
}
