/*
 * Builds and refreshes the install hub's progress dock: the queue cards, the current item's speed
 * and elapsed time, the restart offer and the animated overall bar. PaintQueueList rebuilds every
 * card through QueueCard, which keeps references to the active card's step text, percent label,
 * bar and time hint in the _qRun fields so they can be reached after the card is built. QueueCard
 * also records failed and unverified rows in _failRows, which ShowFailInDock uses to scroll to a
 * row. TickElapsed creates and stops its own one-second DispatcherTimer, refreshes the elapsed
 * hint, and calls WatchQuiet to notice an installer that has stopped moving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.History;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.Queue;

namespace SysInfoWpf.Views;

/// <summary>Hộp Cài ứng dụng dạng tiến trình: hàng đợi cài, tiến độ từng mục, các mục lỗi và lời mời khởi động lại.</summary>
internal sealed partial class InstallHubWindow
{
    /// <summary>
    /// Asks for confirmation before scheduling a restart. When AppsBusy is true the condition
    /// short-circuits, so no dialog appears and nothing happens.
    /// </summary>
    private void RestartNow()
    {
        // Any answer other than Yes, including closing the dialog, returns without running the
        // command.
        if (AppsBusy || AppDialog.Show(this,
                L("Khởi động lại máy sau 60 giây? Lưu công việc đang mở trước. Muốn huỷ: chạy \"shutdown /a\" trong 60 giây đó.",
                  "Restart the PC in 60 seconds? Save your open work first. To cancel, run \"shutdown /a\" within those 60 seconds."),
                L("Khởi động lại", "Restart"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // Runs shutdown.exe by its full path in the system directory rather than relying on
            // PATH. /r restarts, /t 60 delays it by 60 seconds, and /d records a planned reason
            // code.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = System.IO.Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                Arguments = "/r /t 60 /d p:4:2",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Process.Start can return null, hence the null check. Only the process handle is
            // disposed; the method does not wait for the command to exit.
            System.Diagnostics.Process.Start(psi)?.Dispose();
            // Gọi được rồi mới tắt: gọi lỗi thì thanh phải còn để người dùng khởi động tay.
            _rebootLaterSig = _batchSig;
            _rebootBanner.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // On failure the banner is left visible and the user is told to restart from the Start
            // menu.
            Diag.Log("InstallHub", "Error", "restart", ex);
            AppDialog.Show(this, L("Không gọi được lệnh khởi động lại. Hãy khởi động lại máy từ menu Start.",
                "Could not start the restart. Restart the PC from the Start menu."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Keeps a smoothed bytes-per-second figure for one item at a time in _bps, with _speedFor,
    /// _speedAt and _speedBytes as the previous sample.
    /// </summary>
    private void UpdateSpeed(AppItem a, WingetProgress p)
    {
        var now = DateTime.UtcNow;
        // A byte count lower than the last sample means the download restarted, so the baseline is
        // reset instead of producing a negative rate.
        if (!ReferenceEquals(_speedFor, a) || p.Phase != WingetPhase.Downloading || p.BytesDone < _speedBytes)
        {
            // Mục khác, không còn tải, hoặc BẮT ĐẦU LẠI cùng một app (tải rồi huỷ rồi thử lại):
            // đếm lại từ đầu, không tính "tụt lùi" thành tốc độ âm rồi kẹp về 0.
            _speedFor = a; _speedAt = now; _speedBytes = p.BytesDone; _bps = 0;
            return;
        }
        var dt = (now - _speedAt).TotalSeconds;
        // Ignores samples closer than 0.4 s together, because such short gaps give noisy rates.
        // When no bytes arrive, it waits 3 s and then records a zero rate, so a stall makes _bps
        // decay by 0.7 per sample.
        if (dt < 0.4 || (p.BytesDone == _speedBytes && dt < 3)) return;
        // Example: _speedBytes 1,000,000, now 2,000,000 after 0.5 s gives an instantaneous rate of
        // 2,000,000 B/s.
        var inst = (p.BytesDone - _speedBytes) / dt;
        // The first real sample seeds the value directly. Later samples blend 70/30, so a previous
        // 1,000,000 and a new 2,000,000 give 1,300,000 B/s.
        _bps = _bps <= 0 ? inst : _bps * 0.7 + inst * 0.3;
        _speedAt = now; _speedBytes = p.BytesDone;
    }

    /// <summary>
    /// Shows whole seconds under one minute. From 60 s up it rounds minutes up, so 61 s shows as 2
    /// min and 120 s also as 2 min.
    /// </summary>
    private static string Eta(double s) =>
        s < 60 ? L($"{s:0} giây", $"{s:0} s") : L($"{Math.Ceiling(s / 60):0} phút", $"{Math.Ceiling(s / 60):0} min");

    // ---- Icon trong chip theo trạng thái ----
    private void SetIcon(AppItem? a, string bgKey)
    {
        // With an app it shows the app's 36-pixel icon on a transparent chip. Without one it fills
        // the chip with the bgKey brush and draws a glyph.
        if (a != null)
        {
            var mini = MiniIcon(a, 36);
            mini.Margin = new Thickness(0);
            _pIcon.Child = mini;
            _pIcon.Background = Brushes.Transparent;
        }  else
        {
            _pIcon.SetResourceReference(Border.BackgroundProperty, bgKey);
            // The "WarnBrush" key selects an exclamation glyph: a bar plus a near-zero segment
            // that the round caps draw as a dot. Any other key draws a check mark.
            var warn = bgKey == "WarnBrush";
            var tick = new System.Windows.Shapes.Path                        // stroke cong tròn, không răng cưa
            {
                Data = Geometry.Parse(warn ? "M 2,2 L 2,10 M 2,15 L 2,15.01" : "M 1,7 L 6,12 L 17,1"),
                StrokeThickness = warn ? 3 : 2.6, Width = warn ? 4 : 18, Height = warn ? 17 : 13,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // The stroke is a resource reference, so a theme change recolours the glyph without
            // repainting.
            tick.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "CheckTickBrush");
            _pIcon.Child = tick;
        }
    }


    // ---- Danh sách hàng đợi ----
    private void PaintQueueList()
    {
        // Cards are rebuilt from scratch, so the cached _qRun references are cleared. Otherwise
        // they would point at detached cards until QueueCard sets them again.
        _qList.Children.Clear();
        _failRows.Clear();
        _qRunFor = null; _qRunStep = null; _qRunPct = null; _qRunBar = null; _qRunTime = null;
        var idle = _running == null && _queue.Count == 0;
        var cur = DockCurrent();
        // Mục đang làm TÁCH RA KHỐI RIÊNG trên cùng, viền nhấn, TRÀN KHỎI khung cuộn:
        // gộp chung vào _qList thì mục 14 nằm khuất dưới mục 1.
        _pNow.Children.Clear();
        // Sorts the current item first, then failed or finished-but-unverified items, then the
        // rest. OrderBy is stable, so batch order is kept within each group.
        foreach (var a in _batch.OrderBy(x => ReferenceEquals(x, cur) ? 0 : x.State is ItemState.Failed || (x.State == ItemState.Done && !x.ResultOk) ? 1 : 2))
        {
            // With the detail panel collapsed, DockQueueText.KeepWhenCollapsed decides which cards
            // still appear.
            if (!_pDetailOpen && !DockQueueText.KeepWhenCollapsed(ReferenceEquals(a, cur),
                    a.State == ItemState.Failed, a.State == ItemState.Done && !a.ResultOk)) continue;
            (ReferenceEquals(a, cur) && !idle ? _pNow : _qList).Children.Add(QueueCard(a, idle));
        }
        // The current item lives in _pNow, so the scroll area hides when nothing else is listed.
        _pScroll.Visibility = _qList.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Lays out a card as three columns (icon, text, trailing controls) and four rows: name, step
    /// text, bar with Stop button, and action buttons or time hint.
    /// </summary>
    private Border QueueCard(AppItem a, bool idle)
    {
        var running = ReferenceEquals(a, _running) && a.State == ItemState.Running;
        bool failed = a.State == ItemState.Failed;
        // "done" here means finished without ResultOk, that is, not verified, not a success.
        bool done = a.State == ItemState.Done && !a.ResultOk;
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int k = 0; k < 4; k++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var ic = MiniIcon(a, 40);
        ic.VerticalAlignment = VerticalAlignment.Top;
        ic.Margin = new Thickness(0, 0, 14, 0);
        Grid.SetRowSpan(ic, 2);
        g.Children.Add(ic);

        var name = new TextBlock { Text = a.Name.Replace("++", "+⁠+"), FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var step = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        step.SetResourceReference(TextBlock.ForegroundProperty, (failed || done) ? "TextBrush" : "TextMutedBrush");
        var (via, viaEn) = InstallSourceText.Label(SourceOf(a));
        // Picks the step text in order: the running step line, a queued item's FlowNote, a waiting
        // message that names uninstall or the install source, and otherwise the stored Result.
        step.Text = running ? RunStep(a).Item1
            : a.State == ItemState.Queued && a.FlowNote.Length > 0 ? a.FlowNote
            : a.State == ItemState.Queued ? (a.Remove ? L("Đang chờ gỡ", "Waiting to uninstall") : via.Length > 0 ? L("Đang chờ · " + via, "Waiting · " + viaEn) : L("Đang chờ", "Waiting"))
            : a.Result;
        // App đã xong mới nối chữ tải từ đâu: đang tải thì RunStep đã nói rồi.
        var host = (!running && (a.State == ItemState.Done || a.State == ItemState.Failed))
            ? DownloadSourceText.Text(a.DownloadHost) : "";
        // For finished or failed items the download host is appended after the result with " · ",
        // or shown alone when there is no result.
        if (host.Length > 0) step.Text = a.Result.Length > 0 ? a.Result + " · " + host : host;
        Grid.SetColumn(name, 1);
        g.Children.Add(name);
        Grid.SetRow(step, 1); Grid.SetColumn(step, 1); Grid.SetColumnSpan(step, 2);
        g.Children.Add(step);

        var end = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        if (running)
        {
            var word = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            word.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            end.Children.Add(word);
            // Dừng từng mục từ đây.
            var stopIt = FlatButton(L("Dừng", "Stop"),
                L("Dừng mục này (đang tải thì hủy tải; trình cài đang chạy thì bị đóng). Các mục đang chờ vẫn chạy tiếp.",
                  "Stop this item (a download is cancelled; a running installer is closed). Waiting items still run."),
                L("Dừng " + a.Name, "Stop " + a.Name), accent: true, () => StopCurrent());
            stopIt.Margin = new Thickness(10, 6, 0, 0);
            // The bar stays collapsed until RunStep reports a percentage.
            var bar = new ProgressBar { Height = 4, Maximum = 100, Margin = new Thickness(0, 6, 0, 0), Template = RoundBarTemplate(), Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
            bar.SetResourceReference(ForegroundProperty, "HubAccentBrush");
            bar.SetResourceReference(BackgroundProperty, "LineBrush");
            AutomationProperties.SetName(bar, L("Tiến độ " + a.Name, a.Name + " progress"));
            Grid.SetRow(bar, 2); Grid.SetColumn(bar, 1);
            g.Children.Add(bar);
            Grid.SetRow(stopIt, 2); Grid.SetColumn(stopIt, 2);
            stopIt.HorizontalAlignment = HorizontalAlignment.Right;
            g.Children.Add(stopIt);
            // Đang làm: thanh tiến độ nằm dưới chữ.
            _qRunFor = a; _qRunStep = step; _qRunPct = word; _qRunBar = bar;
            // RunStep returns the step line and an optional percent. A null percent gives an empty
            // label and a hidden bar, and the bar value falls back to 0.
            var (ln, pr) = RunStep(a); step.Text = ln;
            word.Text = pr is double rp ? $"{rp:0}%" : "";
            bar.Value = pr ?? 0;
            bar.Visibility = pr is double ? Visibility.Visible : Visibility.Collapsed;
        }
        else if (a.State == ItemState.Queued)
            end.Children.Add(FlatButton(L("Bỏ", "Remove"), L("Bỏ mục này khỏi hàng đợi", "Remove this item from the queue"),
                L("Bỏ " + a.Name + " khỏi hàng đợi", "Remove " + a.Name + " from the queue"), accent: true,
                () => Dequeue(a)));
        else if (a.State == ItemState.Done && a.ResultOk)
        {
            // Successful items show "Not needed" for HwSkip, a warning pill when a restart is
            // needed, and "Done" otherwise.
            if (a.HwSkip)
                end.Children.Add(StatusPill(L("Không cần cài", "Not needed"), ("HubPillNeutralFg", "HubPillNeutralBg")));
            else
                end.Children.Add(StatusPill(a.VerifyReboot ? L("Cần khởi động lại", "Restart needed") : L("Xong", "Done"),
                    a.VerifyReboot ? ("WarnBrush", "WarnBgBrush") : ("HubPillOkFg", "HubPillOkBg")));
            if (!a.Remove && !a.VerifyReboot && !a.HwSkip)
            {
                // Mở app luôn.
                string? open = LaunchTarget(a, () => PaintQueueList());
                // The Open button appears only when LaunchTarget returns a target. It is offered
                // only for installs that need no restart and were not skipped.
                if (open != null) end.Children.Add(OpenAppButton(a, open));
            }
        }
        else if (failed || done)
        {
            // Chooses one pill: still installing in the background, not verified, stopped (a
            // cancel exit code), or failed.
            end.Children.Add(done && a.BgPending ? StatusPill(L("Đang cài nền", "Installing in background"), ("HubPillNeutralFg", "HubPillNeutralBg"))
                : done ? StatusPill(L("Chưa xác minh", "Not verified"), ("WarnBrush", "Surface2Brush"))
                : HubListLogic.IsCancelExit(a.ExitCode) ? StatusPill(L("Đã dừng", "Stopped"), ("TextMutedBrush", "Surface2Brush"))
                : StatusPill(L("Lỗi", "Failed"), ("ErrBrush", "Surface2Brush")));
        }
        Grid.SetColumn(end, 2);
        g.Children.Add(end);

        if (failed || done)
        {
            var item = a;
            var acts = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Local helper; the button text doubles as its automation name, and the enabled flag
            // is applied before it is added.
            void Act(string t, string? tip, bool en, Action go)
            { var b = FlatButton(t, tip, t, accent: true, go); b.IsEnabled = en; acts.Children.Add(b); }
            // Unverified items offer a re-check, which is disabled while one runs or the queue is
            // busy, plus reinstall, which needs idle and Selectable.
            if (a.Unverified)
            {
                Act(a.Rechecking ? L("Đang kiểm tra lại…", "Checking again…") : L("Kiểm tra lại", "Check again"), null, !a.Rechecking && idle, () => RecheckAfterBgInstall(item));
                Act(L("Cài lại", "Reinstall"), L("Chọn lại ứng dụng này — tick đồng ý rồi bấm Cài.", "Selects this app again — tick to accept, then press Install."), idle && item.Selectable, () => SelectAgain(item));
            }
            else if (failed && !a.Remove)
            {
                Act(L("Thử lại", "Try again"), L("Chọn lại ứng dụng này — tick đồng ý rồi bấm Cài.", "Selects this app again — tick to accept, then press Install."), idle && item.Selectable, () => SelectAgain(item));
                // Opens the publisher site through the shell; a failure is only logged.
                if (item.Site.Length > 0) Act(L("Mở trang hãng", "Open publisher site"), item.Site, true, () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.Site) { UseShellExecute = true }); } catch (Exception e) { Diag.Log("InstallHub", "Site", "open " + item.Site, e); } });
                Act(L("Bỏ qua app này", "Skip this app"), null, idle, () => SkipApp(item));
            }
            foreach (var hb in acts.Children) ((FrameworkElement)hb).Margin = new Thickness(0, 0, 6, 4);
            // Failed removals get no buttons, so the action row is added only when it has
            // children.
            if (acts.Children.Count > 0)
            {
                Grid.SetRow(acts, 3); Grid.SetColumn(acts, 1); Grid.SetColumnSpan(acts, 2);
                g.Children.Add(acts);
            }
        }

        // The time hint is shown only for the dock's current item while work is pending.
        bool curCard = ReferenceEquals(a, DockCurrent());
        if (curCard && !idle)
        {
            var hint = new TextBlock { FontSize = 13, Margin = new Thickness(0, 4, 0, 0) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Grid.SetRow(hint, 3); Grid.SetColumn(hint, 1); Grid.SetColumnSpan(hint, 2);
            g.Children.Add(hint);
            // Calls TickElapsed right away so the new hint shows text before the next timer tick.
            _qRunTime = hint; TickElapsed();
        }
        var card = new Border { Child = g, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8) };
        // A current item that is not _running, such as a flow download found by DockCurrent, is
        // styled with the accent like a running one.
        running |= curCard && !idle;
        card.SetResourceReference(Border.BackgroundProperty, running ? "HubCardBrush" : failed ? "HubErrRowBg" : done ? "WarnBgBrush" : "HubCardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, running ? "HubAccentBrush" : failed ? "HubErrRowBorderBrush" : done ? "WarnBrush" : "HubCardBorderBrush");
        // A technical code is shown only for failed or unverified items that have an exit code,
        // formatted with the invariant culture.
        string? mark = (failed || done) && a.ExitCode is int xc ? InstallHistoryLogic.CodeText(xc.ToString(System.Globalization.CultureInfo.InvariantCulture)) : null;
        string code = mark != null ? L("Mã kỹ thuật (cho nhật ký): " + mark, "Technical code (for logs): " + mark) : "";
        // The tooltip lists the host and the code on separate lines, leaving out empty parts.
        if (code.Length > 0 || host.Length > 0) card.ToolTip = string.Join("\n", new[] { host, code }.Where(s => s.Length > 0));
        AutomationProperties.SetName(card, a.Name + " — " + step.Text);    // một hàng = MỘT mục rõ tên, không rơi từng ô chữ
        // Keyed by item, so ShowFailInDock can find the latest card built for it.
        if (failed || done) _failRows[a] = card;
        return card;
    }

    /// <summary>
    /// Prefers _running. Otherwise it takes the first flow item that is downloading and matches it
    /// to the batch by FlowKey, ignoring case. It returns null when neither exists.
    /// </summary>
    private AppItem? DockCurrent()
    {
        var run = _running;
        if (run == null)
        {
            var flow = FlowNow?.Items.FirstOrDefault(i => i.Status == FlowStatus.Downloading);
            return flow == null ? null : _batch.FirstOrDefault(x => string.Equals(FlowKey(x), flow.Id, StringComparison.OrdinalIgnoreCase));
        }  return run;
    }

    private void TickElapsed()
    {
        var busy = _running != null || _queue.Count > 0;
        var key = busy && IsLoaded ? DockCurrent() : null;                    // "lần đang làm"
        // The start time resets whenever the current item changes, so the elapsed time counts per
        // item, not per batch.
        if (!ReferenceEquals(key, _curFor)) { _curFor = key; _curSince = DateTime.UtcNow; }
        if (_qRunTime != null && key != null)
        {
            // A negative span is shown as zero.
            var span = DateTime.UtcNow - _curSince; if (span < TimeSpan.Zero) span = TimeSpan.Zero;   // đồng hồ nhảy lùi: không hiện số âm
            var (t, h) = DockQueueText.Elapsed(span);
            _qRunTime.Text = L(t, h);
        }
        // Stall detection runs only while something is pending and the window is loaded.
        if (busy && IsLoaded) WatchQuiet(_running);

        // Đồng hồ 1 giây: chạy khi có mục đang làm.
        if (key != null && _dockTick == null)
        {
            _dockTick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _dockTick.Tick += (_, _) => TickElapsed();
            _dockTick.Start();
        }
        else if (key == null && _dockTick != null)
        {
            _dockTick.Stop();
            _dockTick = null;
        }
    }

    // Mục đứng yên quá lâu: nhắc MỘT lần kiểm tra hộp thoại của trình cài, không kèm nút thử lại.
    private void WatchQuiet(AppItem? a)
    {
        // Only running installs are watched; removals and idle items are skipped.
        if (a == null || a.State != ItemState.Running || a.Remove) return;
        var p = a.Progress;
        // The signature combines every visible progress field, so any change in phase, bytes,
        // stage, gate note or notice counts as movement.
        var sig = $"{p.Phase}:{p.Percent}:{p.BytesDone}:{a.DirectStage}:{a.DirectDetail}:{a.GateNote}:{a.Notice}";
        var now = DateTime.UtcNow;
        // Movement, or the first visit where MovedAt is unset, restarts the clock and withdraws a
        // hint that was already shown.
        if (sig != a.MoveSig || a.MovedAt == default)
        {
            a.MoveSig = sig; a.MovedAt = now;
            if (a.DialogHint) { a.DialogHint = false; PaintNotices(true); }
            return;
        }    bool autoOk = a.GateNote.Length == 0 && p.Phase != WingetPhase.Downloading && a.Notice != InstallNotice.MsiBusy;
        // The hint is raised once, logged with the quiet seconds, and stays until the signature
        // changes.
        if (!a.DialogHint && HubListLogic.ShowDialogHint(now - a.MovedAt, autoOk)) { a.DialogHint = true; Diag.Log("InstallHub", "Warn", $"{a.Id}: tien do dung yen {(now - a.MovedAt).TotalSeconds:0} s => nhac kiem tra hop thoai trinh cai"); PaintNotices(true); }
    }

    /// <summary>
    /// Calls StopItem, then cancels the direct, winget and gate token sources. A source that is
    /// already disposed is ignored.
    /// </summary>
    private void StopCurrent()
    {
        StopItem();
        try { _directCts?.Cancel(); } catch (Exception e) when (e is ObjectDisposedException or AggregateException) { }
        try { _wingetCts?.Cancel(); } catch (Exception e) when (e is ObjectDisposedException or AggregateException) { }
        try { _gateCts?.Cancel(); } catch (Exception e) when (e is ObjectDisposedException or AggregateException) { } // cổng còn đang chờ mạng: dừng ngay
        CancelRemove();   // winget gỡ chạy đơn lẻ không nằm trong queue — phải hủy riêng
    }

    // ---- "Xem lỗi" trên hàng: MỞ KHUNG DƯỚI VÀ CUỘN TỚI ĐÚNG HÀNG ----
    private void ShowFailInDock(AppItem a)
    {
        // Marks the detail panel as opened by the user, repaints it, and switches to the Run step.
        _pDetailOpen = true; _pDetailUser = true;
        PaintProgress(_running == null && _queue.Count == 0);
        SetStep(HubStep.Run);
        // Scrolling is deferred to Loaded priority so it runs after layout of the repainted rows.
        if (_failRows.TryGetValue(a, out var row))
            Dispatcher.BeginInvoke(new Action(() => row.BringIntoView()),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Animate(double to)
    {
        // Clamps the target to 0–100. The 320 ms ease-out starts from the bar's current animated
        // value because of SnapshotAndReplace, so rapid updates do not jump.
        to = Math.Max(0, Math.Min(100, to));
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(320))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        _pBar.BeginAnimation(RangeBase_Value, anim, HandoffBehavior.SnapshotAndReplace);
        // The big label shows the target value at once rather than following the animation.
        if (_pBig != null) _pBig.Text = $"{to:0}%";
    }

    /// <summary>
    /// A ProgressBar sizes the element named PART_Indicator against PART_Track, so these names are
    /// what make the rounded fill track Value.
    /// </summary>
    private static ControlTemplate RoundBarTemplate() =>
        (ControlTemplate)XamlReader.Parse(@"
<ControlTemplate TargetType='ProgressBar' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Grid>
    <Border x:Name='PART_Track' CornerRadius='3' Background='{TemplateBinding Background}'/>
    <Border x:Name='PART_Indicator' CornerRadius='3' HorizontalAlignment='Left' Background='{TemplateBinding Foreground}'/>
  </Grid>
</ControlTemplate>".Replace("\r\n", "\n").Replace("\n", "\r\n"));
}
