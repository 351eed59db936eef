/*
 * Shows a single non-modal window that runs an NPU self-test in the background and presents the
 * outcome as a hero card, four KPI tiles, a list of per-check rows and a coloured verdict. ShowFor
 * keeps one instance in the static _open field and restarts the test on it when called again.
 * Start checks the licence, cancels any earlier run, and runs AiHardware.RunNpuSelfTest on a
 * worker thread once, or three times in deep mode. It then passes the chosen result to ShowResult,
 * which refills the hero, the tiles, the rows built by Row and the verdict. Progress reaches the
 * UI through the dispatcher and is gated by the shared _running flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Licensing;

namespace SysInfoWpf.Views;

/// <summary>
/// "Kiểm tra NPU" mac dinh. Kiem tra trang thai NPU qua PnP / driver / DXCore /
/// MCDM / DX12 / DirectML tensor support / bo dem tai, do do tre dieu phoi
/// va hien ket luan tong the.
/// </summary>
public sealed class NpuTestWindow : Window
{
    /// <summary>
    /// The currently shown window, set by ShowFor and reset to null by the Closed handler so that
    /// the next ShowFor builds a fresh window.
    /// </summary>
    private static NpuTestWindow? _open;

    private NpuDevice? _npu;
    /// <summary>
    /// Incremented once per Start that passes the licence check, so only the very first run in this
    /// window's lifetime measures the device handed in by the caller.
    /// </summary>
    private int _refreshCount; // 0 = truoc tien (dung NPU da lap); tu lan 2: don cache de doc NPU moi nhat

    /// <summary>
    /// The licence gate runs before anything else, so a refused feature neither creates nor
    /// reactivates a window.
    /// </summary>
    public static void ShowFor(Window owner, NpuDevice? npu = null)
    {
        if (!ShopLicenseUi.EnsureAllowed(owner, "ai.npu_test")) return;
        if (_open != null)
        {
            // A null argument keeps the device from the earlier call instead of wiping it, so a
            // bare re-open still tests the same NPU.
            _open._npu = npu ?? _open._npu;
            _open.Activate();
            _open.Start();
            return;
        }
        var w = new NpuTestWindow(npu) { Owner = owner };
        _open = w;
        // Closing cancels the current run's token so the worker loop can stop, and clears _open so
        // a closed window is never reactivated.
        w.Closed += (_, _) => { w._cts?.Cancel(); _open = null; };
        w.Show();
        w.Start();
    }

    private readonly ProgressBar _bar;
    private readonly TextBlock _step;
    private readonly UniformGrid _kpis;
    private readonly StackPanel _list;
    private readonly Border _verdict;
    private readonly TextBlock _verdictTitle;
    private readonly TextBlock _verdictText;
    private readonly TextBlock _heroName, _heroArch, _heroEngines, _heroTops, _heroTopsEst, _heroTopsUnit;
    private readonly CheckBox _deep;
    private readonly Button _again, _gpuBtn, _close;
    private CancellationTokenSource? _cts;
    private NpuTestResult? _last;
    /// <summary>
    /// Written on the UI thread but read inside queued dispatcher callbacks; once false, late
    /// progress updates are ignored instead of overwriting the final step text.
    /// </summary>
    private volatile bool _running;

    /// <summary>
    /// Numbers are formatted with the invariant culture, so decimals always use a dot whatever the
    /// user's regional settings are.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    private static readonly System.Windows.Media.Color Purple = System.Windows.Media.Color.FromRgb(0x6D, 0x28, 0xD9);
    private static readonly System.Windows.Media.Color Indigo = System.Windows.Media.Color.FromRgb(0x25, 0x63, 0xEB);
    private static readonly System.Windows.Media.Color Emerald = System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81);

    private NpuTestWindow(NpuDevice? npu)
    {
        // The range is 0 to 1, so progress values reported by the self-test are read as fractions
        // of the whole run.
        _bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 10, 0, 4), BorderThickness = new Thickness(0) };
        _step = new TextBlock { FontSize = 12 };
        _kpis = new UniformGrid { Columns = 4, Margin = new Thickness(0, 10, -8, 6) };
        _list = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        _verdict = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 11), Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        _verdictTitle = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 14 };
        _verdictText = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
        _heroName = new TextBlock { FontSize = 16.5, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        _heroArch = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
        _heroEngines = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
        _heroTops = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
        _heroTopsEst = new TextBlock { FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Right, Visibility = Visibility.Collapsed };
        _heroTopsUnit = new TextBlock { Text = "SỨC TÍNH AI (THEO CHIP)", FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Right };
        _deep = new CheckBox { Content = "Đo kỹ (lâu hơn)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0), ToolTip = "Chạy phép đo 3 lượt rồi lấy lượt có độ trễ thấp/ổn nhất — khử nhiễu hệ thống, kết quả chính xác hơn nhưng lâu hơn." };
        _again = new Button { Padding = new Thickness(15, 6, 15, 6), Margin = new Thickness(0, 0, 8, 0), Content = "↻ Kiểm tra & Đo lại" };
        _gpuBtn = new Button { Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0), Content = "⚡ Đo AI của GPU" };
        _close = new Button { Padding = new Thickness(15, 6, 15, 6), IsCancel = true, Content = "Đóng" };
        _npu = npu;
        Title = "Kiểm tra tổng thể & Đo hiệu năng NPU";
        DialogSizing.ApplyDialog(this, 700, 820, 480, 420);
        ShowInTaskbar = false;

        var body = new StackPanel { Margin = new Thickness(20, 0, 20, 10) };
        body.Children.Add(Hero());
        _step.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        _bar.Foreground = new SolidColorBrush(Emerald);
        _bar.SetResourceReference(Control.BackgroundProperty, "TrackBrush");
        body.Children.Add(_bar);
        body.Children.Add(_step);
        body.Children.Add(_kpis);
        body.Children.Add(_list);

        // Ket luan co mau
        _verdictText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        _verdict.Child = new StackPanel { Children = { _verdictTitle, _verdictText } };
        body.Children.Add(_verdict);

        var note = new TextBlock
        {
            Text = "Kiểm tra trực tiếp bằng lệnh phần cứng: PnP Device Manager → Driver hãng → DXCore / MCDM → " +
                   "DirectX 12 Compute Queue → Đo độ trễ Fence (µs) & Cấp phát bộ nhớ AI → DirectML & kiểu dữ liệu Tensor (INT8/FP16/INT4) " +
                   "→ Bộ đếm tải NPU. NPU Intel không có DirectX 12: đo trực tiếp qua Intel Level Zero (driver gốc).",
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        body.Children.Add(note);

        _again.Click += (_, _) => Start();
        _gpuBtn.Click += (_, _) => GpuAiBenchWindow.ShowFor(Owner ?? this, null);
        _close.Click += (_, _) => Close();
        if (Application.Current?.TryFindResource("PrimaryButton") is Style primary) _again.Style = primary;
        _deep.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        PrefBind.Check(_deep, "npu.deep");
        var actions = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 10, 20, 18),
            Children = { _deep, _again, _gpuBtn, _close }
        };
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 0);
        Grid.SetRow(actions, 1);
        root.Children.Add(scroll);
        root.Children.Add(actions);
        Content = root;
        FluentShell.Apply(this, "\uE950", "Kiểm tra tổng thể & Đo hiệu năng NPU",
            "Chẩn đoán 12 bước phần cứng, đo độ trễ điều phối D3D12, bộ nhớ Tensor & DirectML", true, true, "AccentBrush");

        // Fills the hero and tiles with placeholders, using the caller's device if one was given,
        // before the first run finishes.
        FillHero(null);
        FillKpis(null);
    }

    private Border Hero()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Ten + kien truc + hang lenh/driver
        var left = new StackPanel { Children = { _heroName, _heroArch, _heroEngines } };
        grid.Children.Add(left);

        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        right.Children.Add(_heroTops);
        right.Children.Add(_heroTopsUnit);
        right.Children.Add(_heroTopsEst);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        _heroTopsEst.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        // Bold blocks (name and TOPS figure) get the main text brush and the rest get the muted
        // brush; the estimate tag's brush is set separately above.
        foreach (var t in new[] { _heroName, _heroArch, _heroEngines, _heroTops, _heroTopsUnit })
            t.SetResourceReference(TextBlock.ForegroundProperty, t.FontWeight == FontWeights.Bold ? "TextBrush" : "TextMutedBrush");

        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 2, 0, 4),
            BorderThickness = new Thickness(1),
            Child = grid
        };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return card;
    }

    private void FillHero(NpuTestResult? r)
    {
        var d = r?.Device ?? _npu;
        // Without a result, the architecture is looked up from the stored device's parsed device
        // id and name; with neither a result nor a device it stays null and the placeholder texts
        // are shown.
        var a = r?.Arch ?? (d == null ? null : NpuCatalog.Identify(NpuCatalog.ParsePci(d.DeviceId).Item1, NpuCatalog.ParsePci(d.DeviceId).Item2, d.Name));
        _heroName.Text = d != null ? d.Name : "Bộ xử lý AI chuyên dụng (NPU)";
        _heroArch.Text = a == null
            ? "Đang nhận diện phần cứng NPU..."
            : $"{a.Vendor} · {a.Generation}" + (a.CopilotPlus ? " · Đạt chuẩn Copilot+ PC (≥ 40 TOPS)" : " · Tăng tốc AI cục bộ tiết kiệm điện");
        _heroEngines.Text = a != null && a.Engines.Length > 0
            ? $"Nhân xử lý: {a.Engines}  ·  Chuẩn dữ liệu: {a.Precision}"
            : "";
        // An empty TopsText shows the word "NPU" instead of a figure and hides the unit caption
        // beneath it.
        _heroTops.Text = a != null && a.TopsText.Length > 0 ? a.TopsText : "NPU";
        _heroTopsUnit.Visibility = a != null && a.TopsText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _heroTopsEst.Text = Ui.EstimateTagText;
        // The estimate tag is shown only when MeasuredText.IsEstimateMarker recognises the TOPS
        // text as an estimate.
        _heroTopsEst.Visibility = MeasuredText.IsEstimateMarker(_heroTops.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FillKpis(NpuTestResult? r)
    {
        // All four tiles are rebuilt on every call; Start calls this with null so the previous
        // run's numbers are reset to dashes while the new run is in progress.
        _kpis.Children.Clear();
        bool lz = r != null && r.MeasuredViaLevelZero;
        // Level Zero runs prefer the median when it is positive, D3D12 runs show the mean; for
        // example lz true with LatencyMedianUs 8.24 gives "8.2 µs", while a DispatchLatencyUs of 0
        // gives "—".
        string lat = r != null && r.DispatchLatencyUs > 0
            // LZ: hien trung vi; D3D12: hien trung binh.
            ? ((lz && r.LatencyMedianUs > 0 ? r.LatencyMedianUs : r.DispatchLatencyUs).ToString("0.0", Inv) + " µs") : "—";
        string latSub = r != null && r.CommandRateOps > 0
            ? string.Format(Inv, "{0:N0} lệnh/giây", r.CommandRateOps) + (lz ? " · trung vị Level Zero" : "")
            : "Độ trễ hàng lệnh D3D12";
        string mem = r != null && r.MemoryAllocMb > 0 ? r.MemoryAllocMb.ToString("0", Inv) + " MB OK" : "—";
        // Subtitle fallback order: measured DMA bandwidth, then the adapter's maximum shared RAM,
        // then a fixed caption when there is no adapter either.
        string memSub = r != null && r.MemoryBandwidthGbs > 0
            ? string.Format(Inv, "DMA: {0:0.0} GB/s", r.MemoryBandwidthGbs)
            : (r?.Adapter != null ? "RAM chia sẻ tối đa " + NpuCatalog.Bytes(r.Adapter.SharedSystemMemory) : "Cấp phát bộ đệm Tensor");
        // Data types reported by the test win; otherwise the catalogue precision for the
        // architecture is used, and "—" when both are empty.
        string prec = r != null && r.SupportedDataTypes.Length > 0 ? r.SupportedDataTypes
                    : r?.Arch != null && r.Arch.Precision.Length > 0 ? r.Arch.Precision : "—";
        string precSub = r != null && r.DmlFeatureLevel.Length > 0
            ? "DirectML FL " + r.DmlFeatureLevel
            : "Kiểu dữ liệu Tensor hỗ trợ";
        string stress = r != null && r.DeviceInitMs > 0 ? r.DeviceInitMs.ToString("0.0", Inv) + " ms" : "—";
        // The pattern match succeeds only when a peak load was measured; 37.6 is rounded to "Tải
        // NPU: 38 %".
        string stressSub = r != null && r.PeakLoadPercent is double pk
            ? "Tải NPU: " + Math.Round(pk).ToString(Inv) + " %"
            : (lz ? "Khởi tạo Level Zero" : "Khởi tạo D3D12 & Tải NPU");

        _kpis.Children.Add(KpiTile("ĐỘ TRỄ ĐIỀU PHỐI", lat, latSub, true));
        _kpis.Children.Add(KpiTile(lz ? "BỘ NHỚ AI LEVEL ZERO" : "BỘ NHỚ AI D3D12", mem, memSub, false));
        _kpis.Children.Add(KpiTile("KIỂU DỮ LIỆU TENSOR", prec, precSub, false));
        _kpis.Children.Add(KpiTile("MỞ THIẾT BỊ & TẢI", stress, stressSub, false));
    }

    /// <summary>
    /// The accent flag switches the tile to the soft accent background and the darker accent value
    /// colour; only the latency tile uses it.
    /// </summary>
    private static Border KpiTile(string title, string val, string sub, bool accent)
    {
        var b = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 8, 6),
            BorderThickness = new Thickness(1)
        };
        b.SetResourceReference(Border.BackgroundProperty, accent ? "AccentSoftBrush" : "Surface2Brush");
        b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var t1 = new TextBlock { Text = title, FontSize = 10, FontWeight = FontWeights.Bold };
        t1.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var t2 = new TextBlock { Text = val, FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 3, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = val };
        t2.SetResourceReference(TextBlock.ForegroundProperty, accent ? "AccentDarkBrush" : "TextBrush");
        var t3 = new TextBlock { Text = sub, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = sub };
        t3.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        b.Child = new StackPanel { Children = { t1, t2, t3 } };
        return b;
    }

    private async void Start()
    {
        // The licence is checked again on each run because the re-test button calls Start directly
        // without going through ShowFor.
        if (!ShopLicenseUi.EnsureAllowed(this, "ai.npu_test")) return;
        // Cancelling the previous token stops any earlier run before a new token replaces it.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _running = true;
        // Re-test and the deep checkbox are disabled until the finally block, so the pass count
        // cannot change mid-run; Close stays usable.
        _again.IsEnabled = false; _deep.IsEnabled = false;
        _verdict.Visibility = Visibility.Collapsed;
        _bar.Visibility = Visibility.Visible;
        _bar.Value = 0;
        _list.Children.Clear();
        bool deep = _deep.IsChecked == true;
        FillKpis(null);

        try
        {
            // The self-test calls this from the worker thread, so each update is queued to the UI
            // thread and dropped if the run has already ended.
            var progress = new Action<double, string>((v, t) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_running) return;
                _bar.Value = v; _step.Text = t;
            })));

            // Lần làm mới đầu tiên: kiểm tra ngay bằng NPU đã nhận diện sẵn.
            // Từ lần làm mới thứ 2 trở đi: bỏ cache và đo trực tiếp NPU mới nhất để tránh số cũ.
            bool refreshed = _refreshCount > 0;
            _refreshCount++;
            if (refreshed)
                AiHardware.InvalidateNpuCache();
            // After the first run, the cached NPU is invalidated and null is passed instead of the
            // stored device, so stale readings are not reused.
            var measureNpu = refreshed ? null : _npu;

            // Do kỹ: lặp N lần, giữ lần có độ trễ điều phối hợp lệ thấp nhất.
            int passes = deep ? 3 : 1;
            NpuTestResult? best = null;
            // Cancellation is checked between passes, so a deep run stops after the pass in
            // progress.
            for (int p = 0; p < passes && !ct.IsCancellationRequested; p++)
            {
                if (passes > 1)
                {
                    int pass = p + 1;
                    Dispatcher.BeginInvoke(new Action(() => { if (_running) _step.Text = string.Format(Inv, "Đo kỹ — lượt {0}/{1}…", pass, passes); }));
                }
                // Passing the token to Task.Run also cancels the task if it has not started yet,
                // which surfaces as OperationCanceledException.
                var r = await Task.Run(() => AiHardware.RunNpuSelfTest(measureNpu, progress, ct), ct);
                // The first pass is always kept; a later pass replaces it only with a positive
                // latency that beats an invalid or higher one. Example: passes of 0, 12.4 and 9.8
                // µs keep 12.4 (the best was 0), then 9.8.
                if (best == null)
                {
                    best = r;
                }
                else if (r.DispatchLatencyUs > 0 && (best.DispatchLatencyUs <= 0 || r.DispatchLatencyUs < best.DispatchLatencyUs))
                {
                    best = r;
                }
            }

            // Cleared before showing the result so queued progress callbacks cannot overwrite the
            // summary; a cancelled run or one with no pass shows nothing.
            _running = false;
            if (ct.IsCancellationRequested || best == null) return;
            ShowResult(best);
            // In deep mode the pass count is appended to the completion line that ShowResult just
            // wrote.
            if (passes > 1) _step.Text += string.Format(Inv, "  ·  Đo kỹ: {0} lượt, lấy lượt ổn nhất", passes);
        }
        catch (OperationCanceledException)
        {
            _running = false;
        }
        catch (Exception ex)
        {
            _running = false;
            // Unexpected errors are logged silently and shown as a short reason in the step line,
            // leaving the previous list cleared.
            Diag.Silent("NpuTest", ex);
            _step.Text = "Không kiểm tra được: " + Diag.Reason(ex);
        }
        finally
        {
            // Runs on every exit path, including the early return after cancellation, so the
            // controls are always re-enabled.
            _running = false;
            _again.IsEnabled = true; _deep.IsEnabled = true;
        }
    }

    private void ShowResult(NpuTestResult r)
    {
        _last = r;
        _bar.Visibility = Visibility.Collapsed;
        // Completion line with elapsed seconds to one decimal and the invariant-format time of the
        // measurement.
        _step.Text = $"Hoàn tất 12 hạng mục kiểm tra trong {r.Seconds.ToString("0.0", Inv)} giây · lúc {r.At.ToString("HH:mm:ss", Inv)}";
        FillHero(r);
        FillKpis(r);
        _list.Children.Clear();
        foreach (var c in r.Checks) _list.Children.Add(Row(c));

        // The overall verdict comes from NpuCatalog.Summarize over all checks; any level other
        // than Ok or Warn gets the error colours and the cross prefix.
        var (level, title, text) = NpuCatalog.Summarize(r.Checks);
        _verdict.SetResourceReference(Border.BackgroundProperty,
            level == HelpLevel.Ok ? "OkBgBrush" : level == HelpLevel.Warn ? "WarnBgBrush" : "ErrBgBrush");
        _verdictTitle.SetResourceReference(TextBlock.ForegroundProperty,
            level == HelpLevel.Ok ? "OkBrush" : level == HelpLevel.Warn ? "WarnBrush" : "ErrBrush");
        _verdictTitle.Text = (level == HelpLevel.Ok ? "✔  " : level == HelpLevel.Warn ? "!  " : "✖  ") + title;
        _verdictText.Text = text;
        _verdict.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds one bordered row per check: a state glyph and matching brush chosen by the check's
    /// state (unlisted states fall to the accent brush), the title with the state text docked
    /// right, then the detail and any remediation panel.
    /// </summary>
    private static UIElement Row(NpuCheck c)
    {
        (string icon, string brushKey) = c.State switch
        {
            NpuCheckState.Pass => ("\uE73E", "OkBrush"),
            NpuCheckState.Warn => ("\uE7BA", "WarnBrush"),
            NpuCheckState.Fail => ("\uE711", "ErrBrush"),
            NpuCheckState.Skip => ("\uE738", "TextMutedBrush"),
            _                   => ("\uE946", "AccentBrush"),
        };
        var glyph = new TextBlock
        {
            Text = icon,
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 15,
            Width = 22,
            Margin = new Thickness(0, 2, 8, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        glyph.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        var title = new TextBlock { Text = c.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var state = new TextBlock { Text = NpuTestResult.StateText(c.State), FontSize = 10.5, FontWeight = FontWeights.Bold,
            Margin = new Thickness(8, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        state.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        var det = new TextBlock { Text = c.Detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
        det.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var head = new DockPanel();
        // The state label is added first and docked right, so the title, as last child, fills the
        // remaining width and wraps before the label.
        DockPanel.SetDock(state, Dock.Right);
        head.Children.Add(state);
        head.Children.Add(title);
        var textCol = new StackPanel { Children = { head } };
        // An empty detail adds no line, so a row without detail keeps its height tight.
        if (c.Detail.Length > 0) textCol.Children.Add(det);
        var remediation = SysInfoWpf.Controls.RemediationPanel.Build(c);   // chuẩn đoán + cách khắc phục nếu lỗi
        // RemediationPanel.Build can return null, in which case the row carries no remediation
        // block.
        if (remediation != null) textCol.Children.Add(remediation);

        var grid = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
        DockPanel.SetDock(glyph, Dock.Left);
        grid.Children.Add(glyph);
        grid.Children.Add(textCol);
        var b = new Border { Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 4), BorderThickness = new Thickness(1) };
        b.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        b.Child = grid;
        return b;
    }
}
