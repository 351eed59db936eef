using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "BitLocker": the drives and their state, turn BitLocker off (decrypt)
/// on every drive, unlock a drive with its recovery key, show a drive's recovery key, resume a paused conversion, suspend / resume protection, turn it on, and keep
/// Windows from encrypting drives by itself (BitLockerService).</summary>
public sealed partial class ToolsWindow
{
    partial void BuildBitLockerPage(StackPanel p)
    {
        var log = Log(null);
        var drives = new ListBox { Name = "LstBitLockerDrives", MinHeight = 80, Margin = new Thickness(0, 0, 0, 10) };
        drives.SetResourceReference(BackgroundProperty, "HubCardBrush");
        drives.SetResourceReference(ForegroundProperty, "TextBrush");

        // Clearing the items also clears the selection, so after a refresh the user picks a drive
        // again. The returned line reports how many drives were read.
        async Task<string?> Refresh()
        {
            var vols = await BitLockerService.ScanStatusAsync();
            drives.Items.Clear();
            foreach (var v in vols)
                drives.Items.Add(new ListBoxItem
                {
                    Tag = v.Drive,
                    Content = $"{v.Drive}  {v.Label}  ·  {v.SizeGb:0.#} GB  ·  {BitLockerLogic.StateOf(v)}" + (v.Percent >= 0 ? $"  ·  {v.Percent:0}%" : ""),
                });
            return L("Đã đọc ", "Read ") + vols.Count + L(" ổ.", " drives.");
        }
        var key = new TextBox { Name = "TxtBitLockerKey", MinWidth = 420, Margin = new Thickness(0, 0, 8, 8), ToolTip = L("Mã khôi phục 48 số (hoặc mật khẩu)", "48-digit recovery key (or password)") };
        // Null when nothing is selected. Every per-drive action checks for that first.
        string? Selected() => (drives.SelectedItem as ListBoxItem)?.Tag as string;

        var row = Section(p, L("BitLocker — tắt hết / bật lại mọi ổ", "BitLocker — off / on for every drive"), null, "TxtRepairBitLockerStatus");
        Act(row, log, "BtnBitLockerScan", L("Quét ổ", "Scan drives"), Refresh, main: true);
        Act(row, log, "BtnBitLockerOffAll", L("Tắt BitLocker mọi ổ (giải mã)", "Turn BitLocker off on every drive (decrypt)"), async () =>
        {
            var vols = await BitLockerService.ScanStatusAsync();
            // Locked drives first, the Windows drive last and its data-drive auto-unlock keys
            // cleared before it; drives with a protector the user set are left alone.
            var steps = BitLockerLogic.PlanTurnOffAll(vols);
            // Drives with a user-set protector are reported even when no steps remain.
            var kept = BitLockerLogic.UserProtected(vols);
            var sb = new StringBuilder();
            foreach (var v in kept) sb.Append(v.Drive).Append(L(": bộ bảo vệ do người dùng đặt — giữ nguyên\n", ": protector set by the user — left as it is\n"));
            if (steps.Count == 0) return sb + L("Không ổ nào cần tắt BitLocker.", "No drive needs BitLocker turned off.");
            // Declining returns null before anything is changed.
            if (!Ask(L("Tắt BitLocker", "Turn BitLocker off"), L("Giải mã ", "Decrypt ") + string.Join(", ", steps.Select(s => s.Drive).Distinct()) + L("? Giải mã chạy nền, có thể mất nhiều giờ.", "? Decryption runs in the background and may take hours."))) return null;
            // A locked drive is unlocked with the key typed in the box; while it stays locked its
            // decrypt step is skipped.
            var locked = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With an empty box the service is not called. Both that case and a failed unlock mark
            // the drive as locked, so its later Decrypt step is skipped; the plan must list
            // NeedUnlock before that drive's Decrypt.
            async Task<string> Unlock(string d)
            {
                var r = string.IsNullOrWhiteSpace(key.Text) ? null : await BitLockerService.UnlockAsync(d, key.Text.Trim());
                if (r?.Item1 != true) locked.Add(d);
                return r?.Item2 ?? d + L(": đang khóa — nhập mã khôi phục 48 số vào ô rồi chạy lại", ": locked — type its 48-digit recovery key in the box and run again");
            }
            foreach (var s in steps)
            {
                var d = s.Drive!;
                sb.Append(s.Kind switch
                {
                    BitLockerLogic.StepKind.NeedUnlock => await Unlock(d),
                    BitLockerLogic.StepKind.Decrypt when locked.Contains(d) => d + L(": vẫn khóa — bỏ qua", ": still locked — skipped"),
                    BitLockerLogic.StepKind.AlreadyDecrypting => d + L(": đang giải mã", ": already decrypting"),
                    BitLockerLogic.StepKind.ClearAutoUnlock => OkText(await BitLockerService.ClearAutoUnlockAsync(d)),
                    BitLockerLogic.StepKind.ResumeDecrypt => OkText(await BitLockerService.ResumeConversionAsync(d)),
                    _ => OkText(await BitLockerService.DecryptAsync(d)),
                }).Append('\n');
            }
            // A rescan shows the new states. Its count line is dropped, and only the step report
            // is returned.
            await Refresh();
            return sb.ToString();
        });
        Act(row, log, "BtnBitLockerResume", L("Tiếp tục giải mã/mã hóa đang dừng", "Resume a paused conversion"), async () =>
        {
            var d = Selected();
            return d == null ? L("Chọn một ổ trong danh sách.", "Pick a drive in the list.") : d + ": " + OkText(await BitLockerService.ResumeConversionAsync(d));
        });
        Act(row, log, "BtnBitLockerSuspend", L("Tạm dừng bảo vệ", "Suspend protection"), async () =>
        {
            var d = Selected();
            // -protectors -disable suspends protection without decrypting the drive.
            return d == null ? L("Chọn một ổ trong danh sách.", "Pick a drive in the list.") : await RunToolAsync("manage-bde.exe", "-protectors -disable " + d);
        });
        Act(row, log, "BtnBitLockerProtectOn", L("Bật lại bảo vệ", "Resume protection"), async () =>
        {
            var d = Selected();
            // -protectors -enable puts suspended protectors back in force.
            return d == null ? L("Chọn một ổ trong danh sách.", "Pick a drive in the list.") : await RunToolAsync("manage-bde.exe", "-protectors -enable " + d);
        });
        // Turning on stops at the drive's own BitLocker (manage-bde -status and its protectors) and
        // at the TPM / Windows RE precheck (reagentc /info, Win32_Tpm, Winre.wim); a disabled
        // Windows RE whose image is there shows “Bật WinRE”.
        Button winRe = null!;
        // winRe is assigned further down and is read here only when a button runs, by which time
        // it is set.
        async Task<string?> TurnOn(string d)
        {
            // Protector kinds come from a fresh scan. A drive missing from it gives null.
            var kinds = (await BitLockerService.ScanStatusAsync()).FirstOrDefault(x => string.Equals(x.Drive, d, StringComparison.OrdinalIgnoreCase))?.Protectors;
            var status = BitLockerStatus.ParseManageBdeStatus(await RunToolAsync("manage-bde.exe", "-status " + d));
            // reagentc and the WMI query block, so they run on a worker thread.
            var (info, tpm) = await Task.Run(() =>
            {
                DiskPartitionManagerService.Run("reagentc.exe", "/info", out string outs);
                // Win32_Tpm answers only an administrator; without admin the TPM stays unknown.
                var t = ElevationService.IsElevated ? Wmi.First("Win32_Tpm", @"root\cimv2\Security\MicrosoftTpm", null, "BitLocker") : null;
                bool? Flag(string n) => t != null && t.Has(n) ? t.B(n) : null;
                // Without elevation, TPM readiness is null (unknown), not false.
                return (outs, ElevationService.IsElevated ? BitLockerTpmPrecheck.TpmReady(t != null, Flag("IsEnabled_InitialValue"), Flag("IsActivated_InitialValue")) : null);
            });
            // The presence of Winre.wim under System32\Recovery feeds the decision. A non-null
            // stop.Text means the turn-on stops and shows that text.
            var stop = BitLockerLogic.TurnOnStop(d, status, kinds, tpm, info, File.Exists(Path.Combine(Environment.SystemDirectory, "Recovery", "Winre.wim")));
            // Each attempt sets the WinRE button again: visible only for the EnableWinRe
            // diagnosis.
            winRe.Visibility = stop.Diagnosis == BitLockerTpmPrecheck.Diagnosis.EnableWinRe ? Visibility.Visible : Visibility.Collapsed;
            if (stop.Text != null) return stop.Text;
            if (!Ask(L("Bật BitLocker", "Turn BitLocker on"), L("Mã hóa ổ ", "Encrypt drive ") + d + L(". Hãy lưu mã khôi phục 48 số ở nơi an toàn.", ". Keep the 48-digit recovery key somewhere safe."), true)) return null;
            // -RecoveryPassword adds a numerical recovery password protector as the drive starts
            // encrypting.
            return await RunToolAsync("manage-bde.exe", "-on " + d + " -RecoveryPassword");
        }
        Act(row, log, "BtnBitLockerOn", L("Bật BitLocker (mã hóa ổ)", "Turn BitLocker on (encrypt)"), async () =>
        {
            var d = Selected();
            return d == null ? L("Chọn một ổ trong danh sách.", "Pick a drive in the list.") : await TurnOn(d);
        });
        // After a successful reagentc /enable, this goes on to turn BitLocker on for the selected
        // drive.
        winRe = Act(row, log, "BtnBitLockerWinRe", L("Bật WinRE", "Enable WinRE"), async () =>
        {
            var (code, outs) = await Task.Run(() => (DiskPartitionManagerService.Run("reagentc.exe", "/enable", out string o), o));
            // With the image missing, enabling cannot work, so the button hides and the
            // explanation is returned instead.
            if (BitLockerTpmPrecheck.IsFileNotFound(code, outs))
            {
                winRe.Visibility = Visibility.Collapsed;
                return BitLockerTpmPrecheck.Explain(BitLockerTpmPrecheck.Diagnosis.WinReImageMissing);
            }
            if (code != 0) return "✖ reagentc.exe (" + code + ")\n" + outs;
            var d = Selected();
            return "✔ reagentc /enable\n" + (d == null ? L("Chọn một ổ trong danh sách.", "Pick a drive in the list.") : await TurnOn(d));
        });
        // Hidden until a TurnOn diagnosis asks for it.
        winRe.Visibility = Visibility.Collapsed;
        // The same key box serves Unlock and the turn-off-all run.
        row.Children.Add(key);
        Act(row, log, "BtnBitLockerUnlock", L("Mở khóa ổ", "Unlock drive"), async () =>
        {
            var d = Selected();
            if (d == null) return L("Chọn một ổ trong danh sách.", "Pick a drive in the list.");
            if (string.IsNullOrWhiteSpace(key.Text)) return L("Nhập mã khôi phục 48 số.", "Enter the 48-digit recovery key.");
            var r = await BitLockerService.UnlockAsync(d, key.Text.Trim());
            // The key is cleared only on success, so a mistyped key can be corrected and tried
            // again.
            if (r.Item1) { key.Clear(); await Refresh(); }
            return r.Item2;
        });
        Act(row, log, "BtnBitLockerShowKey", L("Xem mã khôi phục", "Show recovery key"), async () =>
        {
            var d = Selected();
            if (d == null) return L("Chọn một ổ trong danh sách.", "Pick a drive in the list.");
            // ScanAsync is used here because its results carry RecoveryKeys. A locked drive shows
            // none.
            var v = (await BitLockerService.ScanAsync()).FirstOrDefault(x => string.Equals(x.Drive, d, StringComparison.OrdinalIgnoreCase));
            if (v == null || v.RecoveryKeys.Count == 0) return d + L(": không có mã khôi phục (hoặc ổ đang khóa).", ": no recovery key (or the drive is locked).");
            return d + L(" — mã khôi phục:\n", " — recovery key:\n") + string.Join("\n", v.RecoveryKeys);
        });
        p.Children.Add(drives);

        var blocks = Section(p, L("Chặn Windows tự mã hóa ổ", "Keep Windows from encrypting drives"));
        foreach (var b in BitLockerService.AllBlocks)
        {
            var block = b;
            var cb = new CheckBox { Content = BitLockerService.BlockLabel(block), Margin = new Thickness(0, 0, 16, 8) };
            cb.SetResourceReference(ForegroundProperty, "TextBrush");
            // If reading fails, the box keeps its default state and the error is recorded only by
            // Diag.Silent.
            try { cb.IsEnabled = BitLockerService.IsApplicable(block); cb.IsChecked = BitLockerService.IsBlocked(block); }
            catch (Exception ex) { Diag.Silent("ToolsWindow.BitLockerBlock", ex); }
            cb.Click += (_, _) =>
            {
                try
                {
                    var r = BitLockerService.SetBlock(block, cb.IsChecked == true);
                    Write(log, BitLockerService.BlockLabel(block) + ": " + OkText(r));
                    // The state is read back after the change, so the box shows what took effect,
                    // not what was clicked.
                    cb.IsChecked = BitLockerService.IsBlocked(block);
                }
                catch (Exception ex) { Diag.Log("ToolsWindow", "Warn", "bitlocker block: " + Diag.Reason(ex), ex); Write(log, Diag.UserReason(ex)); }
            };
            blocks.Children.Add(cb);
        }
        p.Children.Add(log);
    }
}
