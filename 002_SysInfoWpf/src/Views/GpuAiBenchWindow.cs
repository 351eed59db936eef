/*
 * Shows a window that checks which GPU adapters support hardware AI work and measures their AI
 * throughput. It lists the adapters from AiHardware once, lets the user pick one, and runs
 * AiHardware.RunGpuAiBench on a worker thread, either once or three times in deep mode, keeping
 * the best pass. The result then fills a summary header, four metric tiles, one row per check, and
 * a colored verdict. Only one window exists at a time, held in a static field. Start owns the
 * cancellation source and the _running flag, which together keep late progress updates and stale
 * runs from touching the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Licensing;

namespace SysInfoWpf.Views
{
    /// <summary>
    /// GpuAiBenchWindow — Kiểm tra khả năng hỗ trợ AI phần cứng của GPU.
    /// Truy vấn DirectML / D3D12 Feature Level + Đo tốc độ thật bằng 4 Compute Shader (FP32/FP16/INT8/Băng thông).
    /// </summary>
    public sealed class GpuAiBenchWindow : Window
    {
        /// <summary>
        /// The single open instance. ShowFor sets it and the window's Closed handler clears it, so
        /// a later ShowFor either reuses this window or builds a new one.
        /// </summary>
        static GpuAiBenchWindow _open;
        /// <summary>
        /// Numbers and times are formatted with the invariant culture, so decimals always use '.'
        /// whatever the user's regional settings are.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        static readonly Color Teal = Color.FromRgb(0x0D, 0x94, 0x88);
        static readonly Color CyanDeep = Color.FromRgb(0x03, 0x69, 0xA1);
        /// <summary>
        /// Emerald is the fill color of the progress bar.
        /// </summary>
        static readonly Color Emerald = Color.FromRgb(0x10, 0xB9, 0x81);

        /// <summary>
        /// Checks the license first. If a window is already open, it is brought forward and, given
        /// a name, switched to that GPU; a changed selection restarts the run. Otherwise a new
        /// window is shown and its first run is started.
        /// </summary>
        public static void ShowFor(Window owner, string preferredGpuName = null)
        {
            if (!ShopLicenseUi.EnsureAllowed(owner, "ai.gpu_bench")) return;
            if (_open != null)
            {
                _open.Activate();
                if (!string.IsNullOrWhiteSpace(preferredGpuName))
                    _open.SelectGpuByName(preferredGpuName);
                return;
            }
            var w = new GpuAiBenchWindow(preferredGpuName) { Owner = owner };
            _open = w;
            // Closing cancels any running measurement so its pass loop stops, and releases the
            // single-instance slot.
            w.Closed += (s, e) => { w._cts?.Cancel(); _open = null; };
            w.Show();
            // Start runs after Show, so progress is drawn in a window that is already visible.
            w.Start();
        }

        /// <summary>
        /// Fixed at construction. Combo item i always maps to _adapters[i], because items are added
        /// in list order.
        /// </summary>
        readonly List<GpuAiAdapterInfo> _adapters;
        readonly ComboBox _cmbGpu;
        readonly ProgressBar _bar;
        readonly TextBlock _step;
        readonly System.Windows.Controls.Primitives.UniformGrid _kpis;
        readonly StackPanel _list;
        readonly Border _verdict; readonly TextBlock _verdictTitle, _verdictText;
        readonly TextBlock _heroName, _heroEngine, _heroMem, _heroTops, _heroTopsUnit;
        readonly CheckBox _deep;
        readonly Button _again, _close;
        /// <summary>
        /// A new source is created for each run. Start cancels the previous one before replacing
        /// it.
        /// </summary>
        CancellationTokenSource _cts;
        GpuAiBenchResult _last;
        /// <summary>
        /// While true, a programmatic change of the combo selection does not trigger Start from the
        /// SelectionChanged handler.
        /// </summary>
        bool _suppressSelect;
        /// <summary>
        /// Read by queued dispatcher callbacks and by FillHero. When false, progress posted after a
        /// run has ended is ignored.
        /// </summary>
        volatile bool _running;

        GpuAiBenchWindow(string preferredGpuName)
        {
            Title = "Kiểm tra & Đo hiệu năng AI của GPU";
            DialogSizing.ApplyDialog(this, 720, 820, minWidth: 480, minHeight: 420);
            ShowInTaskbar = false;

            // The adapter list is queried only here; later runs never refresh it.
            _adapters = AiHardware.ListGpuAiAdapters();

            _cmbGpu = new ComboBox { Margin = new Thickness(10, 0, 0, 0), MinWidth = 340, VerticalAlignment = VerticalAlignment.Center };

            _bar = new ProgressBar
            {
                Height = 6,
                Minimum = 0, Maximum = 1,
                Margin = new Thickness(0, 10, 0, 4),
                Foreground = new SolidColorBrush(Emerald),
                BorderThickness = new Thickness(0)
            };
            // Resource references rather than fixed brushes let the colors follow a theme change.
            _bar.SetResourceReference(Control.BackgroundProperty, "TrackBrush");
            _step = new TextBlock { FontSize = 12 };
            _step.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            _kpis = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 4,
                Margin = new Thickness(0, 10, -8, 6)
            };

            _list = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

            _verdict = new Border
            {
                Visibility = Visibility.Collapsed,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 11),
                Margin = new Thickness(0, 10, 0, 0)
            };
            _verdictTitle = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap };
            _verdictText = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
            _verdictText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            _verdict.Child = new StackPanel { Children = { _verdictTitle, _verdictText } };

            _heroName = new TextBlock { FontSize = 16.5, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
            _heroEngine = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
            _heroMem = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
            _heroTops = new TextBlock { FontSize = 24, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
            _heroTopsUnit = new TextBlock { Text = "ĐỈNH TÍNH TOÁN AI", FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Right };

            _deep = new CheckBox
            {
                Content = "Đo kỹ (lâu hơn)",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
                ToolTip = "Chạy phép đo 3 lượt rồi lấy lượt cao/ổn nhất — khử nhiễu hệ thống, kết quả chính xác hơn nhưng lâu hơn."
            };
            _deep.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            PrefBind.Check(_deep, "gpuai.deep");

            _again = new Button { Content = "↻ Đo & Kiểm tra lại", Padding = new Thickness(15, 6, 15, 6), Margin = new Thickness(0, 0, 8, 0) };
            _close = new Button { Content = "Đóng", Padding = new Thickness(15, 6, 15, 6), IsCancel = true };
            _again.Click += (s, e) => Start();
            _close.Click += (s, e) => Close();
            // The primary style is applied only when the application defines it; otherwise the
            // button keeps its default look.
            if (Application.Current?.TryFindResource("PrimaryButton") is Style primary)
                _again.Style = primary;

            var root = new StackPanel { Margin = new Thickness(20, 0, 20, 10) };

            // The picker row appears only when there are two or more adapters. With exactly one,
            // the hidden combo still gets the item and index 0, so SelectedAdapter resolves it.
            // With none, the combo stays empty.
            if (_adapters.Count > 1)
            {
                // Thanh chọn GPU.
                var gpuRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                var gpuLabel = new TextBlock
                {
                    Text = "Chọn GPU cần đo AI:",
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                gpuLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

                foreach (var a in _adapters)
                    _cmbGpu.Items.Add(a.DisplayTitle);
                _cmbGpu.SelectedIndex = 0;
                // The handler is attached after SelectedIndex is set to 0, so the initial
                // selection does not start a run.
                _cmbGpu.SelectionChanged += (s, e) =>
                {
                    if (!_suppressSelect) Start();
                };

                gpuRow.Children.Add(gpuLabel);
                gpuRow.Children.Add(_cmbGpu);
                root.Children.Add(gpuRow);
            }
            else if (_adapters.Count == 1)
            {
                _cmbGpu.Items.Add(_adapters[0].DisplayTitle);
                _cmbGpu.SelectedIndex = 0;
            }

            // No automatic start here, because ShowFor calls Start once the window is shown.
            if (!string.IsNullOrWhiteSpace(preferredGpuName))
                SelectGpuByName(preferredGpuName, autoStart: false);

            root.Children.Add(Hero());
            root.Children.Add(_bar);
            root.Children.Add(_step);
            root.Children.Add(_kpis);
            root.Children.Add(_list);
            root.Children.Add(_verdict);

            var note = new TextBlock
            {
                Text = "Kiểm tra trực tiếp tập lệnh AI phần cứng (D3D12 Feature Check & DirectML) kết hợp đo thực tế bằng 4 Compute Shader thực tế (INT8 Dot-Product, FP16 Tensor, FP32 Neural FMA, Băng thông VRAM).",
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            };
            note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            root.Children.Add(note);

            var footer = new WrapPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(20, 10, 20, 18),
                Children = { _deep, _again, _close }
            };
            // The star row holds the scrolling results and the auto row holds the buttons, so the
            // buttons stay visible however long the result list grows.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var scroll = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetRow(scroll, 0);
            Grid.SetRow(footer, 1);
            grid.Children.Add(scroll);
            grid.Children.Add(footer);
            Content = grid;

            FluentShell.Apply(this,
                "\uE950",
                "Kiểm tra & Đo hiệu năng AI của GPU",
                "Kiểm tra GPU có hỗ trợ AI phần cứng không & đo thông lượng Tensor INT8 / FP16 / FP32",
                maximize: true, resizable: true, accentKey: "AccentBrush");

            // Fills placeholders before any measurement. With no result and _running still false,
            // the peak reads "—".
            FillHero(SelectedAdapter(), null);
            FillKpis(null);
        }

        /// <summary>Chọn GPU trong combo theo tên.</summary>
        void SelectGpuByName(string name, bool autoStart = true)
        {
            // Matching is a case-insensitive substring test in both directions, and the first
            // matching adapter wins. "RTX 3060" matches an adapter named "NVIDIA GeForce RTX
            // 3060", and "NVIDIA GeForce RTX 3060 Laptop GPU" also matches that adapter because it
            // contains the adapter's name.
            if (_adapters == null || _adapters.Count == 0 || string.IsNullOrWhiteSpace(name))
                return;
            int idx = _adapters.FindIndex(a =>
                a.Name.IndexOf(name.Trim(), StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf(a.Name, StringComparison.OrdinalIgnoreCase) >= 0);
            // Nothing happens when no adapter matches or it is already selected, so the current
            // run is not restarted needlessly.
            if (idx < 0 || idx == _cmbGpu.SelectedIndex) return;
            // The flag brackets the index change so the SelectionChanged handler skips Start.
            // Start is then called at most once, explicitly, depending on autoStart.
            _suppressSelect = true;
            _cmbGpu.SelectedIndex = idx;
            _suppressSelect = false;
            if (autoStart) Start();
        }

        /// <summary>
        /// Returns null when there are no adapters. An out-of-range index, such as -1 from an empty
        /// combo, falls back to the first adapter.
        /// </summary>
        GpuAiAdapterInfo SelectedAdapter()
        {
            if (_adapters == null || _adapters.Count == 0) return null;
            int i = _cmbGpu.SelectedIndex;
            return i >= 0 && i < _adapters.Count ? _adapters[i] : _adapters[0];
        }
        /// <summary>
        /// Builds the summary header: a stretching left column with name, support text and memory,
        /// and an auto-width right column with the peak figure.
        /// </summary>
        Border Hero()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel
            {
                Children = { _heroName, _heroEngine, _heroMem }
            };
            grid.Children.Add(left);

            var right = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0)
            };
            right.Children.Add(_heroTops);
            right.Children.Add(_heroTopsUnit);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            // Bold blocks (name and peak) get the main text brush; all others get the muted brush.
            foreach (var tb in new[] { _heroName, _heroEngine, _heroMem, _heroTops, _heroTopsUnit })
                tb.SetResourceReference(TextBlock.ForegroundProperty,
                    tb.FontWeight == FontWeights.Bold ? "TextBrush" : "TextMutedBrush");

            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 2, 0, 4),
                BorderThickness = new Thickness(1),
                Child = grid
            };
            border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            return border;
        }

        /// <summary>
        /// Prefers the adapter carried by the result over the one passed in. The support line falls
        /// back in order: the result's headline if non-empty, then the adapter's summary, then a
        /// checking placeholder.
        /// </summary>
        void FillHero(GpuAiAdapterInfo adp, GpuAiBenchResult r)
        {
            var a = r?.Adapter ?? adp;
            _heroName.Text = a != null ? a.Name + " (" + a.RoleText + ")" : "Card đồ họa (GPU)";
            _heroEngine.Text = r != null && r.SupportHeadline.Length > 0
                ? r.SupportHeadline
                : a != null ? a.AiSupportSummary : "Đang kiểm tra khả năng hỗ trợ AI của GPU...";
            // "0.#" drops a trailing zero. For example, 8.0 GB prints as "8" and 5.94 GB prints as
            // "5.9".
            _heroMem.Text = a != null
                ? string.Format(Inv, "VRAM riêng: {0:0.#} GB  ·  RAM chia sẻ tối đa: {1:0.#} GB  ·  {2}",
                    a.VramGb, a.SharedGb, a.AiEngineName)
                : "";
            // The peak is the largest of INT8 TOPS, FP16 TFLOPS and FP32 TFLOPS, always labelled
            // TOPS. For example, 12.3, 6.1 and 3.0 give "12.3 TOPS".
            if (r != null && r.HasValidMeasurement)
            {
                double peak = Math.Max(r.Int8Tops, Math.Max(r.Fp16Tflops, r.Fp32Tflops));
                _heroTops.Text = peak.ToString("0.##", Inv) + " TOPS";
                _heroTopsUnit.Text = "ĐỈNH TÍNH TOÁN AI";
            }
            else
            {
                // Start sets _running before calling FillHero, so a fresh run shows the measuring
                // text instead of the dash.
                _heroTops.Text = _running ? "Đang đo..." : "—";
                _heroTopsUnit.Text = "ĐỈNH TÍNH TOÁN AI";
            }
        }

        /// <summary>
        /// Rebuilds all four tiles on every call. A value is shown only when it is above zero,
        /// otherwise "—", and each subtitle falls back to a fixed description of the precision.
        /// "N0" with the invariant culture prints 1234.5 GOPS as "1,235 GOPS".
        /// </summary>
        void FillKpis(GpuAiBenchResult r)
        {
            _kpis.Children.Clear();
            string int8Val = r != null && r.Int8Gops > 0 ? r.Int8Gops.ToString("N0", Inv) + " GOPS" : "—";
            string int8Sub = r != null && r.Int8Tops > 0 ? "≈ " + r.Int8Tops.ToString("0.00", Inv) + " TOPS (INT8)" : "Lượng tử hóa 8-bit";
            string fp16Val = r != null && r.Fp16Gflops > 0 ? r.Fp16Gflops.ToString("N0", Inv) + " GFLOPS" : "—";
            // When no FP16 TFLOPS figure exists and the result flags FP16 as unreliable, the
            // subtitle shows that note instead of the generic label.
            string fp16Sub = r != null && r.Fp16Tflops > 0 ? "≈ " + r.Fp16Tflops.ToString("0.00", Inv) + " TFLOPS (FP16)" : (r != null && r.Fp16Unreliable ? "Driver rút gọn kernel — không công bố" : "Bán chính xác 16-bit");
            string fp32Val = r != null && r.Fp32Gflops > 0 ? r.Fp32Gflops.ToString("N0", Inv) + " GFLOPS" : "—";
            string fp32Sub = r != null && r.Fp32Tflops > 0 ? "≈ " + r.Fp32Tflops.ToString("0.00", Inv) + " TFLOPS (FP32)" : "Độ chính xác đơn 32-bit";
            string bwVal = r != null && r.MemoryBandwidthGbs > 0 ? r.MemoryBandwidthGbs.ToString("0.0", Inv) + " GB/s" : "—";
            // When a DirectML level is known, the subtitle shows it, plus the dispatch latency in
            // whole microseconds if that is above zero.
            string bwSub = r != null && r.DmlFeatureLevel.Length > 0
                ? "DirectML " + r.DmlFeatureLevel + (r.DispatchLatencyUs > 0 ? " · " + r.DispatchLatencyUs.ToString("0", Inv) + " µs" : "")
                : "Băng thông Tensor VRAM";

            // Only the INT8 tile is passed accent 1.
            _kpis.Children.Add(KpiTile("AI LƯỢNG TỬ HÓA (INT8)", int8Val, int8Sub, 1));
            _kpis.Children.Add(KpiTile("AI BÁN CHÍNH XÁC (FP16)", fp16Val, fp16Sub, 0));
            _kpis.Children.Add(KpiTile("AI ĐƠN CHÍNH XÁC (FP32)", fp32Val, fp32Sub, 0));
            _kpis.Children.Add(KpiTile("BĂNG THÔNG & DIRECTML", bwVal, bwSub, 0));
        }

        /// <summary>
        /// An accent of 1 selects the accent brushes for the value text and the background; any
        /// other value uses the normal surface. Tooltips repeat the value and subtitle because
        /// ellipsis trimming can cut them off.
        /// </summary>
        static Border KpiTile(string title, string val, string sub, int accent)
        {
            var t = new TextBlock { Text = title, FontSize = 10, FontWeight = FontWeights.Bold };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var v = new TextBlock { Text = val, FontSize = 16.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 3, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = val };
            v.SetResourceReference(TextBlock.ForegroundProperty, accent == 1 ? "AccentDarkBrush" : "TextBrush");
            var s = new TextBlock { Text = sub, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = sub };
            s.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var sp = new StackPanel { Children = { t, v, s } };
            var b = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 8, 6),
                BorderThickness = new Thickness(1),
                Child = sp
            };
            b.SetResourceReference(Border.BackgroundProperty, accent == 1 ? "AccentSoftBrush" : "Surface2Brush");
            b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            return b;
        }

        /// <summary>
        /// The license is checked again because runs can also be started from the button or the GPU
        /// picker. Cancelling the old source first makes an earlier pass loop stop before the next
        /// pass.
        /// </summary>
        async void Start()
        {
            if (!ShopLicenseUi.EnsureAllowed(this, "ai.gpu_bench")) return;
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _running = true;
            // The controls that could start another run are disabled until the finally block
            // re-enables them.
            _again.IsEnabled = false;
            _cmbGpu.IsEnabled = false;
            _deep.IsEnabled = false;
            _verdict.Visibility = Visibility.Collapsed;
            _bar.Visibility = Visibility.Visible;
            _bar.Value = 0;
            _list.Children.Clear();

            // The adapter and the deep flag are captured on the UI thread before the worker
            // starts, so later UI changes do not affect this run.
            var target = SelectedAdapter();
            bool deep = _deep.IsChecked == true;
            FillHero(target, null);
            FillKpis(null);

            try
            {
                // Called from the worker thread, so each update is queued to the dispatcher.
                // Because _running is checked when the update executes, updates that arrive after
                // the run finished cannot overwrite the completion text.
                Action<double, string> progress = (v, t) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!_running) return;
                        _bar.Value = v;
                        _step.Text = t;
                    }));
                };

                // Deep mode runs three passes. The first result is always kept, and a later one
                // replaces it only if it is valid and the kept one is invalid or has a lower peak.
                // Example: pass 1 invalid, pass 2 valid at 10, pass 3 valid at 9 keeps pass 2.
                // Ties keep the earlier pass.
                int passes = deep ? 3 : 1;
                GpuAiBenchResult best = null;
                for (int p = 0; p < passes && !ct.IsCancellationRequested; p++)
                {
                    if (passes > 1)
                    {
                        int pass = p + 1;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (_running) _step.Text = string.Format(Inv, "Đo kỹ — lượt {0}/{1}…", pass, passes);
                        }));
                    }
                    // If the token is already cancelled before the task starts, Task.Run produces
                    // an OperationCanceledException at the await, which the first catch handles.
                    var r = await System.Threading.Tasks.Task.Run(() =>
                        AiHardware.RunGpuAiBench(target, progress, ct), ct);
                    if (best == null) best = r;
                    else if (r.HasValidMeasurement && (!best.HasValidMeasurement || PeakTops(r) > PeakTops(best)))
                        best = r;
                }
                // Cleared before ShowResult, so progress updates still queued on the dispatcher
                // see false and are dropped.
                _running = false;
                // A cancelled run shows no result.
                if (ct.IsCancellationRequested || best == null) return;
                ShowResult(best);
                // Appended after ShowResult has written the completion line.
                if (passes > 1)
                    _step.Text += string.Format(Inv, "  ·  Đo kỹ: {0} lượt, lấy lượt cao nhất", passes);
            }
            catch (OperationCanceledException)
            {
                _running = false;
            }
            catch (Exception ex)
            {
                _running = false;
                // Other failures are passed to Diag.Silent, and their reason is shown in the step
                // line instead of a verdict.
                Diag.Silent("GpuAiBench", ex);
                _step.Text = "Không đo được: " + Diag.Reason(ex);
            }
            finally
            {
                // Runs on success, cancellation and error alike, so the controls are always
                // re-enabled.
                _running = false;
                _again.IsEnabled = true;
                _cmbGpu.IsEnabled = true;
                _deep.IsEnabled = true;
            }
        }

        /// <summary>
        /// Uses the same max-of-three peak as the header; null counts as 0. TOPS and TFLOPS are
        /// compared on one scale.
        /// </summary>
        static double PeakTops(GpuAiBenchResult r)
        {
            return r == null ? 0 : Math.Max(r.Int8Tops, Math.Max(r.Fp16Tflops, r.Fp32Tflops));
        }

        /// <summary>
        /// Stores the result, hides the progress bar, and rebuilds the header, tiles and check rows
        /// from it.
        /// </summary>
        void ShowResult(GpuAiBenchResult r)
        {
            _last = r;
            _bar.Visibility = Visibility.Collapsed;
            // For example, 12.34 seconds prints as "12.3", and the finish time uses a 24-hour
            // clock.
            _step.Text = string.Format(Inv, "Hoàn tất kiểm tra AI của GPU trong {0:0.0} giây · lúc {1:HH:mm:ss}", r.Seconds, r.At);
            FillHero(r.Adapter, r);
            FillKpis(r);

            _list.Children.Clear();
            foreach (var c in r.Checks)
                _list.Children.Add(Row(c));

            // The color is red when there is no valid measurement or no AI support, amber for
            // basic shader support, and green for the other tiers.
            var level = HelpLevel.Ok;
            if (!r.HasValidMeasurement || r.SupportTier == GpuAiSupportTier.NoAiSupport) level = HelpLevel.Bad;
            else if (r.SupportTier == GpuAiSupportTier.BasicShader) level = HelpLevel.Warn;

            string bg = level == HelpLevel.Bad ? "ErrBgBrush" : level == HelpLevel.Warn ? "WarnBgBrush" : "OkBgBrush";
            string fg = level == HelpLevel.Bad ? "ErrBrush" : level == HelpLevel.Warn ? "WarnBrush" : "OkBrush";
            _verdict.SetResourceReference(Border.BackgroundProperty, bg);
            _verdictTitle.SetResourceReference(TextBlock.ForegroundProperty, fg);

            // The text branches differ from the color rule: a valid measurement with no AI support
            // falls through to the final "no dedicated AI cores" text, but keeps red colors.
            if (!r.HasValidMeasurement)
            {
                _verdictTitle.Text = "✖  Không đo được thông lượng AI trên GPU này";
                _verdictText.Text = "GPU không phản hồi bài đo Compute Shader hoặc thiếu driver DirectX 11/12 chuẩn.";
            }
            else if (r.SupportTier == GpuAiSupportTier.DedicatedTensor)
            {
                _verdictTitle.Text = "✔  GPU HỖ TRỢ AI CHUYÊN DỤNG";
                // Uses the last check's detail. If there are no checks, or that detail is null, it
                // falls back to the result's support detail.
                _verdictText.Text = r.Checks.LastOrDefault()?.Detail ?? r.SupportDetail;
            }
            else if (r.SupportTier == GpuAiSupportTier.ShaderAccelerated)
            {
                _verdictTitle.Text = "✔  GPU HỖ TRỢ TĂNG TỐC AI QUA SHADER";
                _verdictText.Text = r.Checks.LastOrDefault()?.Detail ?? r.SupportDetail;
            }
            else
            {
                _verdictTitle.Text = "!  GPU KHÔNG CÓ NHÂN AI CHUYÊN DỤNG (HỖ TRỢ HẠN CHẾ)";
                _verdictText.Text = r.Checks.LastOrDefault()?.Detail ?? r.SupportDetail;
            }
            _verdict.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds one check row. Each state maps to an icon glyph and a brush, and any unlisted
        /// state gets the accent brush.
        /// </summary>
        static UIElement Row(NpuCheck c)
        {
            string icon; string brush;
            switch (c.State)
            {
                case NpuCheckState.Pass: icon = "\uE73E"; brush = "OkBrush"; break;
                case NpuCheckState.Warn: icon = "\uE7BA"; brush = "WarnBrush"; break;
                case NpuCheckState.Fail: icon = "\uE711"; brush = "ErrBrush"; break;
                case NpuCheckState.Skip: icon = "\uE738"; brush = "TextMutedBrush"; break;
                default: icon = "\uE946"; brush = "AccentBrush"; break;
            }
            var ico = new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 15, Width = 22,
                Margin = new Thickness(0, 2, 8, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            ico.SetResourceReference(TextBlock.ForegroundProperty, brush);
            var title = new TextBlock { Text = c.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            // Nhãn CÓ CHỮ cạnh icon — không chỉ dựa vào màu.
            var stateLabel = new TextBlock
            {
                Text = NpuTestResult.StateText(c.State),
                FontSize = 10.5, FontWeight = FontWeights.Bold,
                Margin = new Thickness(8, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top
            };
            stateLabel.SetResourceReference(TextBlock.ForegroundProperty, brush);
            var detail = new TextBlock { Text = c.Detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var body = new DockPanel();
            // In a DockPanel the last child fills the remaining space. The state label is added
            // first and docked right, so the title added after it takes the rest of the width.
            DockPanel.SetDock(stateLabel, Dock.Right);
            body.Children.Add(stateLabel);
            body.Children.Add(title);
            var inner = new StackPanel { Children = { body } };
            // The detail line is added only for a non-empty detail, so rows without one stay
            // compact.
            if (c.Detail.Length > 0) inner.Children.Add(detail);

            // A remediation panel is appended only when RemediationPanel.Build returns one for
            // this check.
            var fix = SysInfoWpf.Controls.RemediationPanel.Build(c);
            if (fix != null) inner.Children.Add(fix);

            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            // The icon is docked left and added first, so the text stack added last fills the rest
            // of the row.
            DockPanel.SetDock(ico, Dock.Left);
            row.Children.Add(ico);
            row.Children.Add(inner);
            var wrap = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 4),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = row
            };
            wrap.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
            wrap.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            return wrap;
        }
    }
}
