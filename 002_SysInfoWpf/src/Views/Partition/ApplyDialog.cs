/*
 * Three WPF dialogs built on PDialog ask the user to confirm partition operations before they run.
 * ApplyDialog lists the pending operations, marks the ones that run before Windows starts, and
 * draws the safety gate results; its OK button stays disabled while any hard gate remains. Buttons
 * on each hard-gate card can suspend BitLocker, open chkdsk or re-run the recheck delegate, and
 * each of these ends by rebuilding the gate area. PreOsDialog shows a boot plan split into now,
 * pre-boot and after-restart stages, and records the user's choice in Choice. ConfirmApplyDialog
 * unlocks its run button only after a checkbox is ticked and an exact phrase is typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

/// <summary>Xác nhận cuối cùng trước khi thực thi: tóm tắt + cảnh báo an toàn.</summary>
public sealed class ApplyDialog : PDialog
{
    /// <summary>
    /// Optional source of fresh gate results. It is called on a pool thread inside RecheckAsync,
    /// and when it is null no "Kiểm tra lại" button is shown.
    /// </summary>
    private readonly Func<List<GateResult>>? _recheck;
    /// <summary>
    /// Only selects the count passed to SuspendBitLocker: 2 in boot mode, 1 otherwise.
    /// </summary>
    private readonly bool _bootMode;
    /// <summary>
    /// Current gate list. RecheckAsync replaces it with a new list, and RenderGates, Gates and
    /// Validate all read it.
    /// </summary>
    private List<GateResult> _warnings;
    /// <summary>
    /// Added to Body once in the constructor. RenderGates only refills its children, so the gate
    /// area keeps its place between the estimate line and the closing notes.
    /// </summary>
    private readonly StackPanel _gates = new();

    /// <summary>
    /// bootNeed maps an operation Id to the reason it must run before startup. When it has any
    /// entry, the OK caption also mentions the restart.
    /// </summary>
    public ApplyDialog(Window owner, IList<PartitionOperation> ops, IEnumerable<GateResult> warnings,
                       IDictionary<string, string>? bootNeed = null,
                       Func<List<GateResult>>? recheck = null, bool bootMode = false)
        : base(owner, "Áp dụng thay đổi?", bootNeed is { Count: > 0 } ? "Có, áp dụng (cần khởi động lại)" : "Có, áp dụng", 640)
    {
        _recheck = recheck;
        _bootMode = bootMode;
        // ToList takes a private copy, so later replacements never touch the caller's sequence.
        _warnings = warnings.ToList();
        Cancel.Content = L("Không", "No");
        // Chỉ rõ NGUỒN → ĐÍCH cho thao tác di chuyển.
        Text(L($"Áp dụng {ops.Count} thao tác đang chờ:", $"Apply {ops.Count} pending operations:"), 13, true);
        int i = 1;
        foreach (var op in ops)
        {
            // Example: DiskNumber 1 with DestDisk 2 shows "[Disk 1 → Disk 2]". A negative
            // DestDisk, or one equal to the source, shows only "[Disk 1]".
            var where = op.DestDisk >= 0 && op.DestDisk != op.DiskNumber
                ? L($"[Ổ {op.DiskNumber} → Ổ {op.DestDisk}]", $"[Disk {op.DiskNumber} → Disk {op.DestDisk}]")
                : L($"[Ổ {op.DiskNumber}]", $"[Disk {op.DiskNumber}]");
            // Irreversible operations use the error brush so they stand out in the list.
            Text($"  {i++}. {where} {op.Description}", 12.5, false, op.Irreversible ? "ErrBrush" : "TextBrush");
            // The boot-time line is added only for operations whose Id appears in bootNeed, and it
            // shows the stored reason.
            if (bootNeed is not null && bootNeed.TryGetValue(op.Id, out var why))
                Text(L($"       ↻ chạy TRƯỚC KHI WINDOWS KHỞI ĐỘNG ({why})", $"       ↻ runs BEFORE WINDOWS STARTS ({why})"), 12, false, "WarnBrush");
        }
        Text(ApplyEstimate.Text(ops), 12.5, true, "AccentBrush");
        // The explanation of pre-startup steps appears only when at least one operation needs the
        // boot phase.
        if (bootNeed is not null && bootNeed.Count > 0)
            Text(L("Giống MiniTool: các bước đánh dấu ↻ được thực hiện ở màn hình đen TRƯỚC khi Windows khởi động xong (cùng lúc với kiểm tra đĩa autochk) - lúc đó không tệp nào bị khóa. Các bước trước đó chạy ngay; khi Windows vào lại, EVVOVO tự mở và chạy tiếp các bước còn lại.",
                   "Like MiniTool: steps marked ↻ run on the black screen BEFORE Windows finishes starting (together with the autochk disk check) - no files are locked then. Earlier steps run now; when Windows starts again, EVVOVO reopens and runs the remaining steps."), 12, false, "WarnBrush");
        Body.Children.Add(_gates);
        // RenderGates also sets Ok.IsEnabled and FooterHint, so it must run after the base
        // constructor has created them.
        RenderGates();
        Text(L("Hãy đóng các ứng dụng khác đang dùng ổ liên quan trước khi áp dụng. Trong khi thực hiện: không tắt máy, không rút sạc.",
               "Close other apps using the affected drives before applying. While it runs: do not turn off the PC, do not unplug the charger."), 12, false, "TextMutedBrush");
        Text(L("Cung cấp theo nguyên trạng (As-Is). Hãy tự sao lưu dữ liệu quan trọng trước. Trong phạm vi pháp luật cho phép, tác giả miễn trừ MỌI trách nhiệm với mất mát/hư hỏng dữ liệu — dù do lỗi phần mềm, mất điện, lỗi phần cứng hay thao tác người dùng. Không đồng ý thì vui lòng không dùng.",
               "Provided as-is. Back up important data yourself first. To the extent permitted by law, the author disclaims ALL liability for data loss/damage — whether caused by software bugs, power loss, hardware faults or user actions. If you do not agree, please do not use it."), 11.5, false, "TextMutedBrush");
    }

    /// <summary>Kết quả rào an toàn MỚI NHẤT (có thể đã được Kiểm tra lại).</summary>
    public IReadOnlyList<GateResult> Gates => _warnings;

    /// <summary>Dựng lại vùng cảnh báo rào an toàn từ <see cref="_warnings"/> hiện tại.</summary>
    private void RenderGates()
    {
        // TextBlock chỉ chứa PHẦN CHỮ (tiêu đề đỏ / chi tiết); nút bấm xử lý tách riêng để
        // không bị nằm kẹt trong dòng text.
        TextBlock T(string s, double size, bool bold, string brush)
        {
            // Wrapping lets long gate details fit the fixed dialog width instead of being clipped.
            var tb = new TextBlock { Text = s, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 2) };
            // A resource reference, not a fixed brush, so the colour follows the theme resources
            // when they change.
            tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return tb;
        }

        // Clearing first keeps a recheck from stacking new cards under the old ones.
        _gates.Children.Clear();
        // Hard gates come first, each as a red-bordered card with its own action row.
        foreach (var g in _warnings.Where(x => x.Hard))
        {
            var blk = new StackPanel();
            blk.Children.Add(T("⛔ " + g.Title, 12.5, true, "ErrBrush"));
            if (g.Detail.Length > 0) blk.Children.Add(T(g.Detail, 12, false, "TextBrush"));
            // The action row is attached only if at least one button ends up in it.
            var acts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // Nút TẠM DỪNG BitLocker ngay tại đây.
            if (g.Action.StartsWith("bitlocker-suspend:", StringComparison.Ordinal) && g.Action.Length > 18)
            {
                // The prefix "bitlocker-suspend:" is 18 characters long, so index 18 holds the
                // drive letter; "bitlocker-suspend:C" gives 'C'. The length check guarantees that
                // character exists.
                char bl = g.Action[18];
                var susp = new Button { Content = "Tạm dừng BitLocker ổ " + bl + ":", MinHeight = 30, Padding = new Thickness(12, 3, 12, 3) };
                susp.Click += async (_, _) =>
                {
                    // Both buttons are disabled so the user cannot apply or click again while the
                    // suspension runs. RenderGates later replaces this button.
                    susp.IsEnabled = false; Ok.IsEnabled = false;
                    string susErr = ""; Mouse.OverrideCursor = Cursors.Wait;
                    int nSusp = _bootMode ? 2 : 1;
                    // Runs off the UI thread. An empty string means success, and a thrown
                    // exception is turned into its message so the same warning path handles it.
                    try { susErr = await Task.Run(() => DiskPartitionSafetyGuard.SuspendBitLocker(bl, nSusp)); }
                    catch (Exception ex) { susErr = ex.Message; }
                    finally { Mouse.OverrideCursor = null; }
                    if (susErr.Length > 0) PMsg.Warn(this, "Không tạm dừng được BitLocker trên " + bl + ": " + susErr + "\nHãy tạm dừng trong Control Panel → BitLocker Drive Encryption → Suspend protection, rồi bấm Kiểm tra lại.", "Quản lý phân vùng");
                    // The recheck runs whether or not suspension succeeded, so the card reflects
                    // the drive's actual state.
                    await RecheckAsync();
                };
                acts.Children.Add(susp);
            }
            // Mở chkdsk trong cửa sổ lệnh.
            if (g.Action.StartsWith("chkdsk:", StringComparison.Ordinal) && g.Action.Length > 7)
            {
                // "chkdsk:" is 7 characters long, so index 7 is the drive letter, for example
                // "chkdsk:D" gives 'D'.
                char chkDrv = g.Action[7];
                var chk = new Button { Content = "Mở kiểm tra lỗi ổ " + chkDrv + ": (chkdsk)", MinHeight = 30, Padding = new Thickness(12, 3, 12, 3) };
                // /k keeps the console open after the read-only /scan, then echoes the /f command
                // as a hint. A failure to start the process is only logged.
                chk.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "cmd.exe", Arguments = $"/k chkdsk {chkDrv}: /scan & echo. & echo O dia he thong (C:) can khoi dong lai: chkdsk {chkDrv}: /f", UseShellExecute = true }); } catch (Exception ex) { Services.Diag.Silent("Partition.Chkdsk", ex); } };
                acts.Children.Add(chk);
            }
            if (_recheck is not null)
            {
                var re = new Button { Content = "Kiểm tra lại", MinHeight = 30, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(8, 0, 0, 0) };
                // The button disables itself; RenderGates rebuilds the row once the recheck
                // finishes.
                re.Click += async (_, _) => { re.IsEnabled = false; await RecheckAsync(); };
                acts.Children.Add(re);
            }
            if (acts.Children.Count > 0) blk.Children.Add(acts);
            var card = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 10), Margin = new Thickness(0, 6, 0, 4), Child = blk };
            card.SetResourceReference(Border.BorderBrushProperty, "ErrBrush");
            _gates.Children.Add(card);
        }
        // Soft gates follow the hard cards as plain lines: Info level without a marker, every
        // other level with ⚠ in the warning brush.
        foreach (var g in _warnings.Where(x => !x.Hard))
        {
            if (g.Level == GateLevel.Info)
                _gates.Children.Add(T(g.Title + (g.Detail.Length > 0 ? ":\n" + g.Detail : ""), 12, false, "TextBrush"));
            else
                _gates.Children.Add(T("⚠ " + g.Title + (g.Detail.Length > 0 ? " - " + g.Detail : ""), 12, false, "WarnBrush"));
        }
        // Rào cứng chưa hết → KHÔNG cho thực thi.
        bool hard = _warnings.Any(x => x.Hard);
        // Apply is allowed only when no hard gate remains, and Validate enforces the same rule.
        Ok.IsEnabled = !hard;
        FooterHint.Text = hard ? "⛔ Còn điều kiện an toàn chưa đạt - xử lý ở khung đỏ rồi bấm Kiểm tra lại."
                               : "⚠  Nên sao lưu dữ liệu trước khi thay đổi phân vùng.";
        FooterHint.Visibility = Visibility.Visible;
    }

    /// <summary>Quét an toàn lại (gate mất thời gian) - chạy ngay tại đây, cập nhật khung đỏ.</summary>
    private async Task RecheckAsync()
    {
        if (_recheck is null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        // Blocks Apply during the scan. RenderGates at the end decides the final state.
        Ok.IsEnabled = false;
        try
        {
            // The snapshot is taken on the UI thread before Task.Run, so the background lambda
            // reads a stable copy.
            var old = _warnings.ToList();
            _warnings = await Task.Run(() =>
            {
                // The result merges old and fresh gates. An old gate is kept only if the fresh
                // scan has no gate with the same Gate name, and then only if it is soft, or if it
                // is "dirty", has a drive letter, and IsDirty does not return false for that
                // letter. Example: an old hard BitLocker gate missing from the fresh scan is
                // dropped, while an old soft gate is kept. Fresh gates are appended after the kept
                // ones.
                var fresh = _recheck();
                // Giữ lại cảnh báo cũ mà lần quét mới không trả về: cảnh báo mềm, và ổ vẫn
                // chưa được xác nhận là hết cờ dirty.
                return old.Where(x => !fresh.Any(f => f.Gate == x.Gate) &&
                                       (x.Gate != "dirty" ? !x.Hard : x.Action.Length > 7 &&
                                         DiskPartitionSafetyGuard.IsDirty(x.Action[7]) != false))
                    .Concat(fresh).ToList();
            });
        }
        catch (Exception ex) { PMsg.Warn(this, L("Kiểm tra lại lỗi: ", "Re-check failed: ") + Services.Diag.UserReason(ex), "Quản lý phân vùng"); }
        finally { Mouse.OverrideCursor = null; }
        // This runs after success or failure. On failure _warnings is unchanged and this restores
        // Ok, which was disabled above.
        RenderGates();
    }

    /// <summary>
    /// Rechecked at OK time, so even an enabled button cannot pass while a hard gate remains.
    /// </summary>
    protected override bool Validate() => !_warnings.Any(x => x.Hard);
}

/// <summary>Hỏi cách chạy các thao tác cần khởi động lại (trước OS hoặc trong Windows).</summary>
public sealed class PreOsDialog : PDialog
{
    /// <summary>
    /// Stays empty unless a button sets it: "reboot" through Validate on OK, or "online" through
    /// the in-Windows button.
    /// </summary>
    public string Choice = "";
    public PreOsDialog(Window owner, OperationPlanner.BootPlan plan)
        : base(owner, "Cần khởi động lại để thực hiện", "Khởi động lại ngay", 600)
    {
        SetIcon("\uE713", Color.FromRgb(245, 158, 11));
        Cancel.Content = "Hủy";
        Text("Thao tác có tác động đến phân vùng hệ thống Windows. Để bảo vệ an toàn dữ liệu và tránh file bị khóa, máy tính cần khởi động lại để xử lý ở chế độ an toàn (Pre-OS Mode) giống MiniTool. Bạn có muốn khởi động lại ngay không?", 13, true);
        // The now and after-restart sections are shown only when non-empty; the boot section is
        // always listed.
        if (plan.Pre.Count > 0)
        {
            Text(L("Chạy ngay bây giờ (trong Windows):", "Runs now (in Windows):"), 12.5, true, "TextMutedBrush");
            foreach (var op in plan.Pre)
                Text("  • " + op.Description, 12.5, false, "TextBrush");
        }
        Text(L("Chạy ở màn hình đen trước khi Windows khởi động:", "Runs on the black screen before Windows starts:"), 12.5, true, "WarnBrush");
        // A reason is appended only when plan.Why has an entry for the operation Id.
        foreach (var op in plan.Boot)
            Text("  ↻ " + op.Description + (plan.Why.TryGetValue(op.Id, out var why) ? "  (" + why + ")" : ""), 12.5, false, "TextBrush");
        if (plan.Post.Count > 0)
        {
            Text(L("EVVOVO tự mở và chạy tiếp khi Windows vào lại:", "EVVOVO reopens and continues when Windows starts again:"), 12.5, true, "TextMutedBrush");
            foreach (var op in plan.Post)
                Text("  • " + op.Description, 12.5, false, "TextBrush");
        }
        Text("Máy sẽ khởi động lại ĐẦY ĐỦ (Restart). Đừng tắt máy khi đang ở màn hình đen \"EVVOVO\" - Windows tự vào tiếp khi xong. Nếu mất điện giữa chừng: lần bật sau Windows vẫn khởi động bình thường (EVVOVO tự gỡ khỏi danh sách chạy lúc khởi động ngay khi bắt đầu); mở EVVOVO để Chạy tiếp / Hoàn tác.", 12, false, "TextMutedBrush");
        // The in-Windows option is offered only for plans that are not Hard. It is inserted at
        // index 1 of the panel that holds Ok.
        if (!plan.Hard)
        {
            var win = new Button { Content = "Chạy trong Windows", MinWidth = 96, MinHeight = 32, Padding = new Thickness(18, 4, 18, 4), Margin = new Thickness(8, 0, 0, 0), ToolTip = "Không khởi động lại: Windows tự thu nhỏ trong lúc chạy - nhanh hơn nhưng có thể không thu nhỏ được tới mức đã chọn nếu pagefile / tệp hệ thống nằm ở phần bị cắt." };
            // Choice is set before DialogResult closes the dialog, so the caller sees "online".
            win.Click += (_, _) => { Choice = "online"; DialogResult = true; };
            ((StackPanel)Ok.Parent).Children.Insert(1, win);
        }
    }
    protected override bool Validate()
    {
        // Reaching Validate means OK was pressed, so the choice is a full restart, and the check
        // always passes.
        Choice = "reboot";
        return true;
    }
}

/// <summary>Xác nhận thủ công: checkbox + gõ "DONG Y".</summary>
public sealed class ConfirmApplyDialog : PDialog
{
    private readonly CheckBox _chk;
    private readonly TextBox _type;

    public ConfirmApplyDialog(Window owner, IList<PartitionOperation> ops, string backupInfo)
        : base(owner, L("Xác nhận áp dụng thay đổi", "Confirm applying changes"), L("Bắt đầu thực thi", "Start"), 640)
    {
        // A TextBlock is used as content so the long confirmation sentence can wrap.
        _chk = new CheckBox { Content = new TextBlock { Text = L("Tôi xác nhận đã sao lưu toàn bộ dữ liệu quan trọng và hoàn toàn chịu trách nhiệm về dữ liệu của mình.", "I confirm I have backed up all important data and take full responsibility for my own data."), TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 10, 0, 6) };
        _type = new TextBox { Padding = new Thickness(6, 4, 6, 4) };
        Banner(L("CẢNH BÁO RỦI RO: thao tác ghi trực tiếp lên ổ đĩa. Không tắt máy, không rút sạc cho tới khi xong.",
                 "RISK WARNING: this writes directly onto the drive. Don't turn off the PC or unplug the charger until it's done."),
               Color.FromRgb(254, 226, 226), Color.FromRgb(153, 27, 27));
        Text("Các thao tác sẽ thực hiện:", 12.5, true);
        int n = 1;
        foreach (var op in ops) Text($"  {n++}. {op.Description}", 12.5, false, op.Irreversible ? "ErrBrush" : "TextBrush");
        Text(backupInfo, 11.5, false, "TextMutedBrush");
        Text(L("Nếu một bước lỗi, phần mềm tự hoàn tác các bước đã làm (trừ Xóa / Định dạng) để đưa ổ về như ban đầu.", "If a step fails, the app automatically undoes the completed steps (except Delete / Format) to restore the drive to its original state."), 11.5, false, "TextMutedBrush");
        Text(Disclaimer, 11.5, false, "TextMutedBrush");
        _chk.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        Body.Children.Add(_chk);
        Text(L("Gõ chính xác DONG Y để mở khóa nút thực thi:", "Type DONG Y exactly to unlock the run button:"), 12.5, true);
        Body.Children.Add(_type);
        // The button starts locked. Gate re-evaluates it on every checkbox click and every text
        // change.
        Ok.IsEnabled = false;
        _chk.Click += (_, _) => Gate();
        _type.TextChanged += (_, _) => Gate();
    }
    /// <summary>
    /// Only surrounding spaces are trimmed; the comparison is otherwise exact and case-sensitive,
    /// so " DONG Y " passes but "dong y" does not.
    /// </summary>
    private void Gate() => Ok.IsEnabled = _chk.IsChecked == true && _type.Text.Trim() == "DONG Y";
}
