/*
 * Builds the stress-test window's sensor, statistics and log tabs in code, and turns fan and
 * temperature readings into charts, cards and labels. Each sensor tab stores its row collection
 * and note block in _lists and _notes by SensorKind. The fan tab also gets a notice panel, per-fan
 * cards and a speed chart, all of which UpdateFan feeds one reading at a time. ChartLabel turns a
 * temperature reading into a Vietnamese label. SeriesHelp, GroupOfLabel and CoreOrder read that
 * label text back by its prefix, so the label wording and those prefix tests must change together.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SysInfoWpf.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    public partial class StressTestWindow : Window
    {
        /// <summary>
        /// Stores the new list and note by kind before building the view, so update code can reach
        /// them without walking the visual tree. Calling it again for the same kind overwrites both
        /// dictionary entries.
        /// </summary>
        private void AddSensorTab(string header, SensorKind kind, string icon, TabControl target)
        {
            var list = new ObservableCollection<SensorRow>();
            _lists[kind] = list;
            var note = new TextBlock
            {
                Foreground = Res("TextMutedBrush"),
                Background = Res("Surface2Brush"),
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(8),
                Visibility = Visibility.Visible,
            };
            _notes[kind] = note;
            var panel = new DockPanel { Background = Brushes.Transparent };
            // The note is docked on top, so the table added last fills the rest of the DockPanel,
            // which fills its last child by default.
            DockPanel.SetDock(note, Dock.Top);
            panel.Children.Add(note);
            // BuildFanView appends its own table as the last child, so the fan tab keeps the same
            // "table fills the rest" layout.
            if (kind == SensorKind.Fan) BuildFanView(panel, list);
            else panel.Children.Add(MakeGrid(list));
            // The Tag holds the SensorKind itself, which is what CurrentTableTag hands back when
            // this tab is selected.
            var ti = new TabItem { Header = header, Content = panel, Tag = kind };
            Controls.Ui.SetIcon(ti, icon);
            target.Items.Add(ti);
        }

        private void AddStatsTab(TabControl target)
        {
            var ti = new TabItem { Header = "Thống kê", Content = MakeGrid(_stats, withKind: true), Tag = "stats" };
            Controls.Ui.SetIcon(ti, "stats");
            target.Items.Add(ti);
        }

        private object? CurrentTableTag()
        {
            // Yields null when no tab is selected. A SensorKind tag fails the string cast below
            // and is returned as it is.
            object? t = (Tabs.SelectedItem as TabItem)?.Tag;
            // For the tab tagged "adv", the answer is the tag of the tab selected in the nested
            // _advTabs. It is null if _advTabs is missing or has no selection.
            if (t as string == "adv") t = (_advTabs?.SelectedItem as TabItem)?.Tag;
            return t;
        }

        private void AddLogTab()
        {
            // A monospace font keeps the fixed-width timestamp prefixes from AddLog lined up.
            var lb = new ListBox { ItemsSource = _log, FontFamily = new System.Windows.Media.FontFamily("Consolas"), BorderThickness = new Thickness(0) };
            var ti = new TabItem { Header = "Nhật ký", Content = lb, Tag = "log" };
            Controls.Ui.SetIcon(ti, "log");
            Tabs.Items.Add(ti);
        }

        /// <summary>
        /// Local time in 24-hour form, e.g. "[14:05:09] message".
        /// </summary>
        private void AddLog(string s) => _log.Add($"[{DateTime.Now:HH:mm:ss}] {s}");

        // ─────────── Tab Quạt: thẻ trị số + biểu đồ tốc độ theo thời gian ───────────

        private void BuildFanView(DockPanel panel, ObservableCollection<SensorRow> list)
        {
            // Starts collapsed and is shown only by code elsewhere.
            _fanDcmPanel = new DockPanel { Margin = new Thickness(8, 8, 8, 0), LastChildFill = true, Visibility = Visibility.Collapsed };
            _fanDcmBtn = new Button
            {
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(_fanDcmBtn, Dock.Right);
            // The lambda reads _fanDcmStatus when the button is clicked, so it does not matter
            // that the field is assigned two lines later.
            _fanDcmBtn.Click += async (s, e) => await Views.DcmInstallUi.RunAsync(this, _fanDcmBtn, _fanDcmStatus);
            _fanDcmNote = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = Res("WarnBrush") };
            _fanDcmStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed, Foreground = Res("TextMutedBrush") };
            var dcmText = new StackPanel();
            dcmText.Children.Add(_fanDcmNote);
            dcmText.Children.Add(_fanDcmStatus);
            // The button is added first and docked right. The text stack is added last and takes
            // the remaining width.
            _fanDcmPanel.Children.Add(_fanDcmBtn);
            _fanDcmPanel.Children.Add(dcmText);
            DockPanel.SetDock(_fanDcmPanel, Dock.Top);
            panel.Children.Add(_fanDcmPanel);

            // NewFanCard appends one card per fan name to this panel.
            _fanCards = new WrapPanel { Margin = new Thickness(8, 8, 8, 0) };
            DockPanel.SetDock(_fanCards, Dock.Top);
            panel.Children.Add(_fanCards);

            // Vùng biểu đồ.
            var box = new System.Windows.Controls.Border
            {
                BorderBrush = Res("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(8),
                Padding = new Thickness(10, 8, 10, 6),
                Background = Res("SurfaceBrush"),
            };
            var bStack = new DockPanel();
            var topRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var title = new TextBlock { Text = L("Tốc độ quạt theo thời gian (vòng / phút)", "Fan speed over time (RPM)"),
                FontWeight = FontWeights.SemiBold, Foreground = Res("TextBrush"), VerticalAlignment = VerticalAlignment.Center };
            _fanLegend = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(_fanLegend, Dock.Right);
            // The legend is docked right and added before the title, so the title fills what is
            // left of the row.
            topRow.Children.Add(_fanLegend);
            topRow.Children.Add(title);
            DockPanel.SetDock(topRow, Dock.Top);
            bStack.Children.Add(topRow);

            _fanChart = new AidaChart { MinHeight = 190, Unit = "RPM", YMin = 0, YMax = 3000, AutoMax = true, SecondsPerPoint = 0.5, ValueFormat = "F0" };
            AutomationProperties.SetName(_fanChart, L("Biểu đồ tốc độ quạt theo thời gian", "Fan speed over time chart"));
            bStack.Children.Add(_fanChart);
            box.Child = bStack;
            DockPanel.SetDock(box, Dock.Top);
            panel.Children.Add(box);

            // The table is the only undocked child and comes last, so it takes all remaining
            // height under the chart.
            panel.Children.Add(MakeGrid(list));
        }

        private void UpdateFan(SensorReading r)
        {
            // Does nothing until BuildFanView has run. BuildFanView creates _fanCards before
            // _fanChart, so NewFanCard can rely on it.
            if (_fanChart == null) return;
            // All readings without a name share one "Fan" series and card.
            string name = r.Name ?? "Fan";
            _fanChart.Add(name, r.Value, out bool added);
            // added is true only on the first value for a new series name, so styling and the
            // legend entry are set once.
            if (added)
            {
                var sr = _fanChart.GetOrAdd(name, out _);
                // Only the first fan gets a filled area, because its card is created further down
                // and _fanStats is still empty here. A second fan finds one entry and gets Fill =
                // false.
                sr.Smooth = true; sr.Fill = _fanStats.Count == 0;
                AddLegend(_fanLegend, _fanChart, name);
            }
            if (!_fanStats.TryGetValue(name, out var fs))
            {
                // The card dot and bar use the series color of a new series. They fall back to
                // SteelBlue if the series already existed in the chart without a card.
                fs = NewFanCard(name, added ? _fanChart.GetOrAdd(name, out _).Color : Colors.SteelBlue);
                _fanStats[name] = fs;
            }
            double v = r.Value;
            // Running session statistics. The average shown is Sum / N over every reading since
            // the card was created.
            fs.Min = Math.Min(fs.Min, v); fs.Max = Math.Max(fs.Max, v);
            fs.Sum += v; fs.N++;
            fs.Value.Text = v.ToString("N0", CultureInfo.InvariantCulture) + " RPM";
            fs.Stats.Text = L($"Min {fs.Min:N0} · TB {fs.Sum / fs.N:N0} · Max {fs.Max:N0}",
                              $"Min {fs.Min:N0} · Avg {fs.Sum / fs.N:N0} · Max {fs.Max:N0}");
            // The bar shows the current speed against the session peak, clamped to 0..1. With v =
            // 1200 and Max = 1500, frac = 0.8. With Max = 0 it gives an empty bar.
            double frac = fs.Max > 0 ? Math.Max(0, Math.Min(1, v / fs.Max)) : 0;
            // ActualWidth is 0 until the card has been laid out, so 200 px is used until then. For
            // example, frac 0.8 gives 160 px on the first reading.
            fs.Bar.Width = Math.Max(0, (fs.BarHost.ActualWidth > 0 ? fs.BarHost.ActualWidth : 200) * frac);
            // The card's accessible name is rewritten on every reading, so it always carries the
            // latest speed.
            AutomationProperties.SetName(fs.Card, L($"{name}: {v:N0} vòng / phút", $"{name}: {v:N0} RPM"));
        }

        /// <summary>
        /// Builds a fan card with a color dot, the name, a large value, a bar over a track, a
        /// caption and a statistics line. It adds the card to _fanCards right away and returns the
        /// parts UpdateFan rewrites.
        /// </summary>
        private FanStat NewFanCard(string name, System.Windows.Media.Color color)
        {
            var fs = new FanStat();
            var inner = new StackPanel();
            var head = new DockPanel();
            var dot = new System.Windows.Controls.Border
            {
                Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(color), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            head.Children.Add(dot);
            head.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, Foreground = Res("TextBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
            inner.Children.Add(head);
            fs.Value = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Res("TextBrush"), Margin = new Thickness(0, 4, 0, 4) };
            inner.Children.Add(fs.Value);
            // Both borders sit in the same Grid cell, so the left-aligned bar, whose width starts
            // at 0, is drawn over the full-width track.
            fs.BarHost = new Grid { Height = 6, Margin = new Thickness(0, 0, 0, 2) };
            fs.BarHost.Children.Add(new System.Windows.Controls.Border { Background = Res("LineBrush"), CornerRadius = new CornerRadius(3) });
            fs.Bar = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(color), CornerRadius = new CornerRadius(3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 0,
            };
            fs.BarHost.Children.Add(fs.Bar);
            inner.Children.Add(fs.BarHost);
            inner.Children.Add(new TextBlock { Text = L("so với mức cao nhất đã đo trong phiên", "vs. highest speed measured this session"),
                FontSize = 11, Foreground = Res("TextMutedBrush"), Margin = new Thickness(0, 0, 0, 4) });
            fs.Stats = new TextBlock { FontSize = 12, Foreground = Res("TextMutedBrush") };
            inner.Children.Add(fs.Stats);
            fs.Card = new System.Windows.Controls.Border
            {
                Child = inner, Width = 260, Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 10, 0), CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1), BorderBrush = Res("LineBrush"), Background = Res("SurfaceBrush"),
            };
            _fanCards.Children.Add(fs.Card);
            return fs;
        }

        private void AddLegend(WrapPanel panel, AidaChart chart, string name)
        {
            // The handlers below capture this series object. Toggling the box changes that series'
            // Visible flag and repaints the chart.
            var series = chart.GetOrAdd(name, out _);
            var cb = new CheckBox
            {
                Content = name,
                Tag = name,
                IsChecked = series.Visible,
                Margin = new Thickness(0, 0, 14, 3),
                Foreground = new SolidColorBrush(series.Color),
                FontWeight = FontWeights.SemiBold,
            };
            // While _suppress is set, changing the box leaves the series as it is.
            cb.Checked += (s, e) => { if (!_suppress) { series.Visible = true; chart.InvalidateVisual(); } };
            cb.Unchecked += (s, e) => { if (!_suppress) { series.Visible = false; chart.InvalidateVisual(); } };
            panel.Children.Add(cb);
        }

        /// <summary>
        /// Returns null for non-temperature readings, threshold names, CPU distance/TjMax readings
        /// and unknown hardware types. Tests run in order, so Package wins over Core Max and Core
        /// Average.
        /// </summary>
        private static string? ChartLabel(SensorReading r)
        {
            if (r.Kind != SensorKind.Temperature) return null;
            // Các ngưỡng (TjMax/Critical) không phải cảm biến đo được.
            if (TempScale.IsThresholdName(r.Name)) return null;
            string name = (r.Name ?? "").Trim();

            if (r.HardwareType == "Cpu")
            {
                if (Has(r, "Distance") || Has(r, "TjMax")) return null;
                if (Has(r, "Package")) return "CPU cả chip (Package)";
                if (name.EndsWith("Core Max", StringComparison.OrdinalIgnoreCase)) return "CPU nhân nóng nhất (Core Max)";
                if (name.EndsWith("Core Average", StringComparison.OrdinalIgnoreCase)) return "CPU trung bình các nhân";
                // AMD: Tctl/Tdie là nhiệt độ của cả chip.
                if (Has(r, "Tctl") || Has(r, "Tdie")) return $"CPU cả chip ({name})";
                var core = RxCoreSeries.Match(name);
                if (core.Success)
                {
                    // The P/E letter is upper-cased and may be empty. A pe group of "p" with n "3"
                    // gives "CPU nhân P3", which CoreOrder later parses.
                    string pe = core.Groups["pe"].Success && core.Groups["pe"].Value.Length > 0 ? core.Groups["pe"].Value.ToUpperInvariant() : "";
                    return $"CPU nhân {pe}{core.Groups["n"].Value}";
                }
                var ccd = RxCcdSeries.Match(name);
                if (ccd.Success) return $"CPU cụm nhân CCD{ccd.Groups["n"].Value}";
                // The leading "CPU " is stripped before it is added back, so the prefix is never
                // doubled.
                return $"CPU {Regex.Replace(name, @"^CPU\s+", "")}";
            }

            if (r.HardwareType == "Storage")
            {
                // Falls back to GrpDiskT as the model text when the reading has no hardware name.
                string model = DiskViewModel.ShortModel(r.Hardware ?? GrpDiskT);
                if (name == "Temperature" || name == "Composite Temperature") return $"Ổ cứng {model}";
                // Only the word "Temperature" is swapped: "Temperature #2" becomes "cảm biến #2"
                // inside the brackets.
                return $"Ổ cứng {model} ({name.Replace("Temperature", "cảm biến").Trim()})";
            }

            if (r.HardwareType == "Acpi") return $"Bo mạch / BIOS: {name}";

            // GpuNvidia/GpuAmd/GpuIntel: quy ước của LibreHardwareMonitor.
            if (r.HardwareType?.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase) == true)
            {
                // GPU labels reach the GPU help text and group only if GrpGpuT is a prefix of both
                // kindTag strings.
                string kindTag = QuickSpecs.IsDiscreteGpu(r.Hardware) ? "Card đồ họa rời" : "Card đồ họa onboard";
                // "GPU Core" and plain "GPU" both mean the core. Otherwise Hot Spot is checked
                // before Memory, and any other name just loses its "GPU " prefix.
                string what = name.Equals("GPU Core", StringComparison.OrdinalIgnoreCase) || name.Equals("GPU", StringComparison.OrdinalIgnoreCase) ? "lõi"
                    : Has(r, "Hot Spot") ? "điểm nóng nhất (Hot Spot)"
                    : Has(r, "Memory") ? "bộ nhớ VRAM"
                    : Regex.Replace(name, @"^GPU\s+", "");
                return $"{kindTag} - {what}";
            }
            return null;
        }

        /// <summary>Chú thích tương ứng - nói ý nghĩa, không lặp lại tên.</summary>
        private static string SeriesHelp(string label)
        {
            // Order matters here. "CPU nhân nóng nhất" also starts with "CPU nhân", so it must be
            // tested before the per-core rule. A label that matches nothing is returned unchanged.
            if (label.StartsWith("CPU cả chip")) return "Nhiệt độ của cả con chip CPU - con số quan trọng nhất. Trên 90 °C khi test là nóng.";
            if (label.StartsWith("CPU nhân nóng nhất")) return "Nhân đang nóng nhất trong các nhân CPU tại từng thời điểm.";
            if (label.StartsWith("CPU trung bình")) return "Trung bình nhiệt độ của tất cả các nhân CPU.";
            if (label.StartsWith("CPU nhân") || label.StartsWith("CPU cụm")) return "Nhiệt độ của riêng nhân này. P = nhân hiệu năng cao, E = nhân tiết kiệm điện (CPU Intel đời 12 trở lên).";
            if (label.StartsWith(GrpGpuT)) return "Nhiệt độ card đồ họa (GPU). Lõi trên 85 - 90 °C khi test là nóng.";
            if (label.StartsWith(GrpDiskT)) return "Nhiệt độ ổ cứng. SSD trên 70 °C dễ tự giảm tốc độ.";
            if (label.StartsWith("Bo mạch")) return "Cảm biến nhiệt chung do BIOS công bố (không phải nhiệt từng linh kiện).";
            return label;
        }

        private static string GroupOfLabel(string label)
        {
            // Per-core and CCD labels are tested before the general "CPU" prefix, because they
            // also start with it. Anything not CPU, GPU or disk falls into GrpBoard.
            if (label.StartsWith("CPU nhân ") || label.StartsWith("CPU cụm")) return GrpCpuCores;
            if (label.StartsWith("CPU")) return GrpCpuMain;
            if (label.StartsWith(GrpGpuT)) return GrpGpuT;
            if (label.StartsWith(GrpDiskT)) return GrpDiskT;
            return GrpBoard;
        }

        /// <summary>Thứ tự nhân: P0..P3, E0..E7, rồi tới cụm AMD - xếp theo giá trị, tránh “1,10,11,…”.</summary>
        private static int CoreOrder(string? label)
        {
            // The pattern matches the exact label shapes built by ChartLabel, so a change to that
            // wording breaks this sort.
            var m = Regex.Match(label ?? "", @"^CPU (?:nhân (?<pe>[PE]?)(?<n>\d+)|cụm nhân CCD(?<c>\d+))");
            // Labels that are not a core or a CCD sort after everything else.
            if (!m.Success) return 100000;
            if (m.Groups["c"].Success && m.Groups["c"].Value.Length > 0)
                return 5000 + int.Parse(m.Groups["c"].Value, Inv);
            int n = int.Parse(m.Groups["n"].Value, Inv);
            string pe = m.Groups["pe"].Value;
            // The ranges are P = 0+n, E = 1000+n, unmarked = 2000+n and CCD = 5000+n. So "P2" → 2,
            // "E3" → 1003, "10" → 2010 and "CCD1" → 5001.
            return (pe == "P" ? 0 : pe == "E" ? 1000 : 2000) + n;
        }

        /// <summary>Bỏ tiền tố “CPU ” của nhãn trong nhóm từng nhân và viết hoa chữ đầu còn lại.</summary>
        private static string ShortSeriesText(string name, string group)
        {
            // Only labels in the per-core group are shortened. "CPU nhân P0" becomes "Nhân P0".
            if (group == GrpCpuCores && name.StartsWith("CPU "))
            {
                string rest = name[4..];
                return char.ToUpper(rest[0]) + rest[1..];
            }
            return name;
        }
    }
}
