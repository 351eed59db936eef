/*
 * Runs a list of partition operations on a background task and shows their progress live in a
 * modal window. DiskPartitionExecutor.Run reports each output line through a callback on a worker
 * thread. That callback only writes the partition log and pushes lines onto a concurrent queue. A
 * 250 ms DispatcherTimer on the UI thread drains that queue into the visible log and into an
 * ApplyProgress tracker, then redraws the checklist, timers and bars from the executor's Status
 * snapshot. After the run, the disk layout is re-read; together with Success this decides the
 * title, summary colour, ResultText and the optional result popup. Callers read Success,
 * ErrorText, ElapsedMs, Created and NotDone once the dialog has closed.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

/// <summary>Form tiến trình áp dụng thay đổi phân vùng: checklist thao tác + thanh tiến trình 2 tầng,
/// log diskpart thời gian thực, xác minh bố cục sau khi xong.</summary>
public sealed class ProgressDialog : PDialog
{
    protected override bool AutoCard => false;
    private readonly TextBox _log;
    private readonly TextBlock _state, _opLine, _phase, _times, _ovPct, _bytes;
    private readonly ProgressBar _overall, _step;
    private readonly StackPanel _opList;
    private readonly List<(TextBlock Mark, TextBlock Text)> _opRows = [];
    private readonly TextBlock _summary;
    /// <summary>
    /// Written by the worker-thread callback and emptied only by Refresh on the UI thread; the
    /// concurrent queue lets both threads share it while keeping every WPF control off the worker
    /// thread.
    /// </summary>
    private readonly ConcurrentQueue<string> _pending = new();
    /// <summary>
    /// Captured at construction, so the "Đã chạy" clock counts from when the dialog was built, not
    /// from when Loaded starts the run.
    /// </summary>
    private readonly DateTime _t0 = DateTime.Now;
    /// <summary>
    /// Started in Loaded and stopped right after the final Refresh, so it polls only while the run
    /// and verification are in progress.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Assigned in the constructor before the timer can fire; NotDone and Refresh both depend on it
    /// being set.
    /// </summary>
    private ApplyProgress _ap = null!;
    /// <summary>
    /// Starts true so the Closing handler blocks closing from the outset; it is cleared only after
    /// verification has finished.
    /// </summary>
    private bool _running = true;
    private bool _verifying;
    /// <summary>
    /// Keeps the last computed average; it is recomputed only after the current phase has run 2 s,
    /// so a new phase shows the previous rate until then.
    /// </summary>
    private double _rate;

    /// <summary>
    /// Set true only when the executor returns true; an exception or a false return leaves it
    /// false.
    /// </summary>
    public bool Success;
    /// <summary>Phần tóm tắt (checklist, độ chính xác) - dùng làm "Kết quả thay đổi phân vùng" cho
    /// lịch sử thao tác.</summary>
    public string ResultText = "";
    /// <summary>
    /// Holds only the first error. It comes either from the first "✖ Lỗi" line, trimmed after its
    /// first colon (e.g. "✖ Lỗi: disk busy" → "disk busy"), or from the exception message. It is
    /// written from the worker thread.
    /// </summary>
    public string ErrorText = "";
    /// <summary>Thời gian thực thi backend (điểm 3 liên tục).</summary>
    public long ElapsedMs { get; private set; }
    /// <summary>Tự hiện popup ✅/❌ kết quả khi áp dụng xong (mặc định bật).</summary>
    public bool ShowResultPopup = true;
    /// <summary>The operations of the run that did not finish (the queue to keep after it).</summary>
    public List<PartitionOperation> NotDone(IList<PartitionOperation> ops) => _ap.NotDone(ops);
    /// <summary>The partitions the run created: CreatedNumber(i) → the number Windows gave them.</summary>
    public readonly Dictionary<int, int> Created = new();

    public ProgressDialog(Window owner, IList<PartitionOperation> ops) : this(owner, ops, null)
    {
    }

    /// <summary>
    /// prePerf, when it is not empty, is written to both logs before any operation runs.
    /// </summary>
    public ProgressDialog(Window owner, IList<PartitionOperation> ops, string? prePerf)
        : base(owner, "Đang áp dụng thay đổi phân vùng", "Đóng", 720)
    {
        Subtitle.Text = "Không tắt máy trong lúc thực hiện. Pin thấp: nên cắm sạc.";

        _log = new TextBox { IsReadOnly = true, Height = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), FontSize = 11.5 };
        _state = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold };
        _opLine = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        _phase = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 2) };
        _times = new TextBlock { FontSize = 12, Margin = new Thickness(0, 2, 0, 0) };
        // A maximum of 1.0 lets the executor's fractions (0–1) be assigned directly as values.
        _overall = new ProgressBar { Height = 10, Maximum = 1.0, Margin = new Thickness(0, 8, 0, 2) };
        _ovPct = new TextBlock { FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        _step = new ProgressBar { Height = 6, Maximum = 1.0, Margin = new Thickness(0, 4, 0, 2) };
        _bytes = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        _opList = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        _summary = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };

        // Giao diện sáng phải rõ ràng, không dùng màu xám nhạt khó đọc
        foreach (var t in new[] { _state, _opLine })
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        foreach (var t in new[] { _phase, _times, _ovPct, _bytes })
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        // This call comes after the muted loop and overrides it, so _phase ends up in the normal
        // text colour.
        _phase.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        var prog = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12), BorderThickness = new Thickness(1),
            Child = new StackPanel { Children = { _state, _opLine, _times, _overall, _ovPct, _phase, _step, _bytes } },
        };
        prog.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        prog.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Body.Children.Add(prog);

        // Checklist thao tác
        _ap = new ApplyProgress(ops.Count);
        for (int i = 0; i < ops.Count; i++)
        {
            // This grey circle marks an operation that has not started yet; Refresh uses the same
            // grey for any state it does not map.
            var mark = new TextBlock { Text = "○", Width = 22, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)) };
            var txt = new TextBlock { Text = (i + 1) + ". " + ops[i].Description, TextWrapping = TextWrapping.Wrap };
            txt.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            row.Children.Add(txt);
            _opList.Children.Add(row);
            _opRows.Add((mark, txt));
        }
        Text("Các thao tác", 12, true, "TextMutedBrush").Margin = new Thickness(0, 12, 0, 2);
        Body.Children.Add(_opList);
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        Body.Children.Add(_summary);
        Body.Children.Add(new Expander { Header = "Nhật ký chi tiết", Content = _log, Margin = new Thickness(0, 6, 0, 0), IsExpanded = false });

        // Together with the Closing handler, disabling Ok and hiding Cancel stop the user from
        // leaving mid-run; Ok is enabled again only at the end of Loaded.
        Ok.IsEnabled = false;
        Cancel.Visibility = Visibility.Collapsed;
        Closing += (_, e) => { if (_running) e.Cancel = true; };  // không được đóng khi chưa xong

        _tick.Tick += (_, _) => Refresh();
        // The run starts only once the window is shown, so the timer and controls exist before the
        // first progress line can arrive.
        Loaded += async (_, _) =>
        {
            _tick.Start();
            if (!string.IsNullOrEmpty(prePerf))
            {
                _log.AppendText(prePerf);           // cấu hình ghi/đĩa trước khi thao tác (nếu có)
                PartitionLog.Line(prePerf.Trim());
            }
            var sw = Stopwatch.StartNew();          // đo thời gian thực thi backend (điểm 3 liên tục)
            bool ok;
            try
            {
                // The callback runs on the worker thread, so it touches only PartitionLog, the
                // queue and ErrorText; the UI picks the lines up on the next timer tick.
                ok = await Task.Run(() => DiskPartitionExecutor.Run(ops, line =>
                {
                    PartitionLog.Line(line);
                    _pending.Enqueue(line);
                    // The ErrorText.Length check keeps the first error; later error lines still
                    // reach the log.
                    if (line.StartsWith("✖ Lỗi", StringComparison.Ordinal) && ErrorText.Length == 0)
                    {
                        var i = line.IndexOf(':');
                        ErrorText = i >= 0 ? line[(i + 1)..].Trim() : line;
                    }
                }, default, Created));
                Success = ok;
            }
            catch (Exception ex)
            {
                Success = false;
                if (ErrorText.Length == 0) ErrorText = ex.Message;
                var l = L("✖ Lỗi ngoài dự kiến: ", "✖ Unexpected error: ")
                        + SysInfoWpf.Services.Diag.UserReason(ex);
                PartitionLog.Line($"{l}\n{ex}");
                _pending.Enqueue(l);
            }
            // Stopped before the layout re-read, so ElapsedMs covers only the executor run.
            ElapsedMs = sw.ElapsedMilliseconds;
            // Validation gắt hơn: đọc lại bố cục thật sau khi xong
            _verifying = true;
            var verifyOk = false;
            var verifyMessage = "";
            try
            {
                var layouts = await Task.Run(() => DiskPartitionManagerService.ReadLayout());
                verifyOk = layouts.Count > 0;
            }
            catch (Exception ex)
            {
                verifyMessage = ex.Message;
            }
            _verifying = false;

            // _running is cleared before this last Refresh so it draws the end state: no ETA, a
            // determinate step bar, and the overall bar at 1.0 on success. The timer is then
            // stopped so it cannot overwrite the final texts set below.
            _running = false;
            Refresh();
            _tick.Stop();
            // Three outcomes: failed; succeeded but not verified ("Cần kiểm tra"); or succeeded
            // and verified ("Hoàn tất"). Only the last gets the ✅ mark and the green summary.
            var outcome = Success ? (verifyOk ? L("Hoàn tất", "Completed") : L("Cần kiểm tra", "Needs checking")) : L("Thất bại", "Failed");
            _state.Text = (Success && verifyOk ? "✅ " : "⚠ ") + outcome;
            var sec = (ElapsedMs / 1000.0).ToString("0.0");
            _summary.Text = _ap.Summary(Success) +
                (Success && !verifyOk ? L($" Không đọc lại được bố cục ổ ({verifyMessage}) - bấm Đọc lại / kiểm tra Disk Management.",
                                          $" Could not re-read the disk layout ({verifyMessage}) - click Reload / check Disk Management.") : "");
            _summary.Foreground = new SolidColorBrush(Success && verifyOk ? Color.FromRgb(22, 163, 74) : Color.FromRgb(180, 83, 9));
            _log.AppendText($"{Environment.NewLine}{L($"⏱ Backend thực thi + xác minh: {sec} s · {_summary.Text}", $"⏱ Backend run + verification: {sec} s · {_summary.Text}")}{Environment.NewLine}");
            PartitionLog.End(L($"{outcome} sau {sec} s", $"{outcome} after {sec} s"));
            Title = outcome;
            Ok.IsEnabled = true;
            // Phần tóm tắt này (checklist, độ chính xác...) cũng là "Kết quả thay đổi phân vùng"
            ResultText = _summary.Text;   // phần tóm tắt (checklist, D:) = kết quả của chính lần thay đổi này

            // Success with verification shows an Info box; failure shows a Warn box with the first
            // error reason; success without verification shows a Warn box asking for a check.
            if (ShowResultPopup)
            {
                // Counts only operations the tracker marked Done, so the shown "done/total" can be
                // below total even on success.
                var done = _ap.States.Count(s => s == OpRunState.Done);
                var total = ops.Count;
                var reason = ErrorText.Length > 0 ? L($"\nLý do: {ErrorText}", $"\nReason: {ErrorText}") : "";
                string title, msg;
                if (Success && verifyOk)
                {
                    title = L("Kết quả thay đổi phân vùng", "Partition change result");
                    msg = L(
                        $"✅ THAY ĐỔI PHÂN VÙNG THÀNH CÔNG!\n\nĐã thực hiện xong {done}/{total} thao tác trong {sec} giây.\n",
                        $"✅ PARTITION CHANGES SUCCEEDED!\n\nCompleted {done}/{total} operations in {sec} seconds.\n")
                        + _summary.Text;
                    PMsg.Info(this, msg, title);
                }
                else if (!Success)
                {
                    title = L("Kết quả thay đổi phân vùng", "Partition change result");
                    msg = L(
                        $"❌ THAY ĐỔI PHÂN VÙNG KHÔNG THÀNH CÔNG.\n\nĐã xong {done}/{total} thao tác.",
                        $"❌ PARTITION CHANGES FAILED.\n\nCompleted {done}/{total} operations.")
                        + reason + "\n\n" + _summary.Text
                        + L("\n\nXem mục \"Nhật ký chi tiết\" trong cửa sổ này để biết từng bước.",
                            "\n\nSee \"Detailed log\" in this window for each step.");
                    PMsg.Warn(this, msg, title);
                }
                else
                {
                    title = L("Kết quả thay đổi phân vùng", "Partition change result");
                    msg = L("⚠ ĐÃ THỰC HIỆN XONG nhưng chưa xác minh được bố cục ổ.\n\n",
                            "⚠ FINISHED, but the disk layout could not be verified.\n\n")
                          + _summary.Text;
                    PMsg.Warn(this, msg, title);
                }
            }
        };
    }

    /// <summary>
    /// Runs on every tick and once at the end. It feeds each queued line to _ap in arrival order,
    /// then appends the whole batch to the log in one call and scrolls once.
    /// </summary>
    private void Refresh()
    {
        var sb = new System.Text.StringBuilder();
        while (_pending.TryDequeue(out var l)) { _ap.Feed(l); sb.AppendLine(l); }
        if (sb.Length > 0) { _log.AppendText(sb.ToString()); _log.ScrollToEnd(); }

        // Checklist thao tác theo thực thi thật
        for (int i = 0; i < _opRows.Count && i < _ap.Total; i++)
        {
            var st = _ap.States[i];
            _opRows[i].Mark.Text = st switch { OpRunState.Done => "✔", OpRunState.NotRun => "–", OpRunState.Failed => "✖", OpRunState.Running => "▶", _ => "○" };
            _opRows[i].Mark.Foreground = new SolidColorBrush(st switch
            {
                OpRunState.Done => Color.FromRgb(22, 163, 74),
                OpRunState.Failed => Color.FromRgb(220, 38, 38),
                OpRunState.Running => Color.FromRgb(37, 99, 235),
                _ => Color.FromRgb(156, 163, 175),
            });
            _opRows[i].Text.FontWeight = st == OpRunState.Running ? FontWeights.SemiBold : FontWeights.Normal;
        }

        // Each tick reads a fresh snapshot; every field shown below comes from this one read.
        var snap = DiskPartitionExecutor.Status;
        var now = DateTime.Now;
        // While running, only the text is switched between verifying and executing; the final text
        // is set by Loaded.
        if (_running) _state.Text = _verifying ? "Đang xác minh bố cục ổ thật…" : "Đang thực hiện…";
        _opLine.Text = snap.OpCount > 0 ? $"Thao tác {snap.Op}/{snap.OpCount} (đã xong {snap.OpsDone}): {snap.OpTitle}" : "Đang chuẩn bị…";
        // Thời lượng còn lại ước tính theo tốc độ TRUNG BÌNH của chính giai đoạn hiện tại
        // (khi động tác nhanh lên/chậm lại thì cước tính may hơn tốc độ hiện hành)
        var eta = "";
        // An ETA is shown only for a determinate phase between 1% and 100% that has run at least 3
        // s. It is extrapolated from that phase's average pace: 60 s at fraction 0.25 gives 60 ×
        // 0.75 / 0.25 = 180 s, shown as "03:00".
        if (_running && snap.Determinate && snap.Fraction >= 0.01 && snap.Fraction < 1.0)
        {
            var elapsed = (now - snap.PhaseStart).TotalSeconds;
            if (elapsed >= 3)
            {
                var remain = TimeSpan.FromSeconds(elapsed * (1.0 - snap.Fraction) / snap.Fraction);
                // The hours field is added only when one hour or more remains; otherwise minutes
                // and seconds are shown.
                var fmt = remain.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss";
                eta = Lx(
                    $" · còn khoảng {remain.ToString(fmt)} · dự kiến xong lúc {now + remain:HH:mm}",
                    $" · about {remain.ToString(fmt)} left · done at {now + remain:HH:mm}");
            }
        }
        _times.Text = $"Đã chạy {(now - _t0):mm\\:ss}" + (snap.OpCount > 0 && _running ? $" · thao tác hiện tại {(now - snap.OpStart):mm\\:ss}" : "") + eta;
        // Once the run has ended, a success forces the bar to full, while a failure keeps the
        // executor's last overall fraction.
        _overall.Value = _running ? snap.Overall : (Success ? 1.0 : snap.Overall);
        _ovPct.Text = $"Tổng: {_overall.Value * 100:0}%";
        _phase.Text = _verifying ? "Đọc lại bố cục ổ từ Windows"
            : snap.Phase.Length > 0 ? $"Đang: {snap.Phase} · {(now - snap.PhaseStart):mm\\:ss}" : "";
        // The step bar animates as indeterminate only while running and the executor reports no
        // fraction.
        _step.IsIndeterminate = _running && !snap.Determinate;
        if (snap.Determinate)
        {
            _step.Value = snap.Fraction;
            // Tốc độ trung bình của giai đoạn hiện tại (chỉ dùng để ước lượng)
            var ph = (now - snap.PhaseStart).TotalSeconds;
            // Average write rate over the phase once it has run 2 s; dividing by 1048576 gives
            // MB/s, e.g. 500 MiB in 10 s shows "50 MB/s".
            if (ph >= 2) _rate = snap.Written / ph;
            _bytes.Text = $"{snap.Fraction * 100:0.0}% · khối {snap.Chunks}/{snap.ChunkTotal} · đọc {PartFmt.Size(snap.Read)} · ghi {PartFmt.Size(snap.Written)}"
                         + $" · xác minh {PartFmt.Size(snap.Verified)} / vùng {PartFmt.Size(snap.Total)}"
                         + (_rate > 0 ? $" · {_rate / 1048576.0:0} MB/s" : "");
        }
        else _bytes.Text = _running ? "Lệnh Windows không báo phần trăm - đang chờ hoàn tất (không phải treo)." : "";
    }
}
