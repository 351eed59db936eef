using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Printers;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Printer": the printers and the spooler, the usual fixes (restart the
/// spooler, clear stuck jobs, shared-printer errors, ghost ports), printer error codes
/// (PrinterErrorCatalog), finding printers on the network (PrinterNetScanner), installing a found
/// one and rediscovering them (PrinterFixService), and installing missing drivers from the driver
/// catalogue (PrinterDriverCatalogService).</summary>
public sealed partial class ToolsWindow
{
    /// <summary>Each real printer's diagnosed problems, for the before/after lines of "fix everything".</summary>
    private static async Task<Dictionary<string, List<string>>> PrinterIssuesAsync()
    {
        // The shared state is read once and reused for every queue's diagnosis.
        var shared = await PrinterFixService.ReadDiagnoseSharedAsync();
        var issues = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Virtual and unnamed queues are skipped. Keys ignore case, so two names that differ only
        // by case share one entry and the later one wins.
        foreach (var q in shared.Queues!.Where(q => !q.IsVirtual && !string.IsNullOrWhiteSpace(q.Name)))
            issues[q.Name!] = (await PrinterFixService.DiagnoseAsync(q.Name!, 0, shared)).Issues.Select(i => i.Title).ToList();
        return issues;
    }

    partial void BuildPrinterPage(StackPanel p)
    {
        var log = Log(null, "PnlPrinterResult");
        var list = new ListBox { MinHeight = 60, Margin = new Thickness(0, 0, 0, 10) };
        list.SetResourceReference(BackgroundProperty, "HubCardBrush");
        list.SetResourceReference(ForegroundProperty, "TextBrush");
        // Null when nothing is selected or "Read printers" has not filled the list.
        PrinterFixService.PrinterQueueInfo? SelectedQueue() => (list.SelectedItem as ListBoxItem)?.Tag as PrinterFixService.PrinterQueueInfo;
        string? Selected() => SelectedQueue()?.Name;

        var all = Section(p, L("Sửa tất cả", "Fix everything"), L("Đọc tình trạng máy, lập kế hoạch rồi sửa từng bước; bước có rủi ro chỉ chạy khi bạn đồng ý.", "Reads the machine, plans, then fixes step by step; risky steps run only if you agree."));
        Act(all, log, "BtnPrinterFixAll", L("Sửa máy in: một lần là xong", "Fix printers in one go"), async () =>
        {
            var (facts, run) = await Task.Run(PrinterFixService.ReadFixAllFactsAsync);
            var plan = PrinterFixAllPlan.Build(facts);
            // Returns before any prompt or snapshot when no step is needed.
            if (!plan.Any(s => s.Needed)) return L("Không cần sửa gì.", "Nothing needs fixing.");
            Write(log, string.Join("\n", plan.Where(s => s.Needed).Select(s => "• " + s.Title + ": " + s.Why)));
            var consent = PrinterFixAllPlan.ConsentText(plan);
            // The question is asked only when the consent text is non-empty. With no risky steps,
            // agreed stays false.
            var agreed = consent.Length > 0 && Ask(L("Các bước có rủi ro", "Risky steps"), consent, true);
            // The "before" snapshot is taken after consent, just before the steps run.
            var before = await Task.Run(PrinterIssuesAsync);
            // Each step runs off the UI thread. onDone writes each result as soon as that step
            // ends.
            var results = await PrinterFixAllPlan.RunAsync(plan, agreed, id => Task.Run(() => PrinterFixService.RunFixAllStepAsync(id, run)),
                onDone: r => Write(log, PrinterFixAllPlan.Line(r)));
            // The undo record is saved after all steps, whether or not some failed.
            await Task.Run(() => PrinterFixService.SaveFixAllUndo(run));
            var after = await Task.Run(PrinterIssuesAsync);
            // Printers missing from the "after" snapshot are compared with an empty list. Printers
            // that appear only afterwards are not listed.
            return string.Join("\n", before.Select(b => PrinterFixAllPlan.BeforeAfterLine(b.Key, b.Value, after.TryGetValue(b.Key, out var a) ? a : new List<string>())))
                + "\n" + PrinterFixAllPlan.Summary(results);
        }, main: true);
        // Asks first; No returns null and nothing is undone.
        Act(all, log, "BtnPrinterFixAllUndo", L("Hoàn tác “Sửa tất cả”", "Undo “Fix everything”"), async () =>
            Ask(L("Hoàn tác", "Undo"), L("Trả lại các thay đổi của “Sửa tất cả” (mới nhất trước)?", "Put back the changes “Fix everything” made (newest first)?"))
                ? OkText(await PrinterFixService.UndoFixAllAsync()) : null);

        var row = Section(p, L("Sửa máy in", "Printer repair"), L("Chọn một máy in trong danh sách cho các thao tác theo máy.", "Pick a printer in the list for the per-printer actions."));
        Act(row, log, "BtnPrinterList", L("Đọc máy in", "Read printers"), async () =>
        {
            // Re-reading replaces the items. Each Tag holds the queue that SelectedQueue()
            // returns.
            var qs = await PrinterFixService.GetQueuesAsync();
            list.Items.Clear();
            foreach (var q in qs)
                list.Items.Add(new ListBoxItem
                {
                    Tag = q,
                    Content = q.Name + (q.IsDefault ? L("  · mặc định", "  · default") : "") + (q.WorkOffline ? "  · offline" : "") + (q.IsPaused ? L("  · tạm dừng", "  · paused") : "") + (q.IsNetwork ? L("  · mạng", "  · network") : ""),
                });
            var sp = await Task.Run(PrinterFixService.GetSpoolerInfo);
            return qs.Count + L(" máy in  ·  Print Spooler: ", " printers  ·  Print Spooler: ") + (sp.Running ? L("đang chạy", "running") : L("đang dừng", "stopped")) + " (" + sp.StartType + ")";
        }, main: true);
        Act(row, log, "BtnPrinterRestartSpooler", L("Khởi động lại Print Spooler", "Restart the Print Spooler"), async () => OkText(await PrinterFixService.RestartSpoolerAsync()));
        Act(row, log, "BtnPrinterClearSpool", L("Xóa lệnh in bị kẹt", "Clear stuck print jobs"), async () =>
        {
            // The spool folder is cleared only when every job still there is one the user agreed to delete.
            static IEnumerable<string> Jobs(List<PrinterFixService.PrinterQueueInfo> qs) => qs.SelectMany(q => q.Jobs.Select(j => q.Name + " #" + j.Id + " " + j.DocumentName));
            // Every job text is built the same way both times (queue, #id, document), so the two
            // sets compare exactly.
            var shown = Jobs(await PrinterFixService.GetQueuesAsync()).ToList();
            // Asks only when jobs exist. With none, it goes straight to the re-check.
            if (shown.Count > 0 && !Ask(L("Xóa lệnh in bị kẹt", "Clear stuck print jobs"), L("Các lệnh in này sẽ bị xóa:\n", "These print jobs will be deleted:\n") + string.Join("\n", shown), true)) return null;
            // Queues are read again after the dialog. Any job that wasn't in the shown set blocks
            // the clear.
            if (!PrinterSpoolerLogic.CanClearSpoolFolder(Jobs(await PrinterFixService.GetQueuesAsync()), new HashSet<string>(shown)))
                return L("Có lệnh in mới từ lúc hỏi: chưa xóa gì, bấm lại để xem.", "New print jobs arrived since you were asked: nothing deleted, click again to review them.");
            return OkText(await PrinterFixService.ClearSpoolFolderAsync());
        });
        Act(row, log, "BtnPrinterTestPage", L("In trang test", "Print a test page"), async () =>
            Selected() is string n ? OkText(await PrinterFixService.PrintTestPageAsync(n)) : L("Chọn một máy in.", "Pick a printer."));
        Act(row, log, "BtnPrinterPurge", L("Xóa hàng đợi máy in này", "Clear this printer's queue"), async () =>
            Selected() is string n ? OkText(await PrinterFixService.PurgeQueueAsync(n)) : L("Chọn một máy in.", "Pick a printer."));
        // Resumes the queue, then sets it online. Both results are shown.
        Act(row, log, "BtnPrinterOnline", L("Đưa máy in về Online", "Set the printer online"), async () =>
            Selected() is string n ? OkText(await PrinterFixService.ResumeQueueAsync(n)) + "\n" + OkText(PrinterFixService.TrySetWorkOnline(n)) : L("Chọn một máy in.", "Pick a printer."));
        Act(row, log, "BtnPrinterDefault", L("Đặt làm máy in mặc định", "Set as default printer"), async () =>
            Selected() is string n ? OkText(await PrinterFixService.SetDefaultPrinterAsync(n)) : L("Chọn một máy in.", "Pick a printer."));
        Act(row, log, "BtnPrinterRemove", L("Gỡ máy in (bản trùng Copy 1…)", "Remove the printer (Copy 1 duplicates…)"), async () =>
        {
            if (Selected() is not string n) return L("Chọn một máy in.", "Pick a printer.");
            if (!Ask(L("Gỡ máy in", "Remove printer"), L("Gỡ máy in ", "Remove printer ") + n + "?")) return null;
            return OkText(await PrinterFixService.RemovePrinterAsync(n));
        });
        p.Children.Add(list);

        var one = Section(p, L("Máy in đang chọn", "The selected printer"));
        // Shared by "Diagnose" and "Check again".
        Func<Task<string?>> diagnose = async () =>
        {
            if (Selected() is not string n) return L("Chọn một máy in.", "Pick a printer.");
            // Both the shared read and the diagnosis run on a worker thread.
            var d = await Task.Run(async () => await PrinterFixService.DiagnoseAsync(n, 0, await PrinterFixService.ReadDiagnoseSharedAsync()));
            var sb = new StringBuilder((d.Queue?.Name ?? n) + "  ·  " + await Task.Run(PrinterFixService.WindowsVersionText));
            if (d.Issues.Count == 0) sb.Append('\n').Append(L("✔ Không thấy lỗi.", "✔ No problem found."));
            // The hardware note goes before the issue lines.
            if (PrinterFixCore.HasPrimaryHardwareFault(d.Issues))
                sb.Append('\n').Append(L("Lỗi ở chính máy in (kẹt giấy, hết mực, mở nắp…): xử lý bằng tay trước, phần mềm không sửa được.", "A fault at the printer itself (jam, out of ink, cover open…): handle it by hand first; software can't fix it."));
            foreach (var i in d.Issues)
            {
                sb.Append('\n').Append(i.IsWarning ? "⚠ " : "✖ ").Append(i.Title).Append(": ").Append(i.Detail);
                if (!string.IsNullOrWhiteSpace(i.ManualAction)) sb.Append("\n   → ").Append(i.ManualAction);
            }
            if (d.Discovery != null)
                foreach (var line in d.Discovery.Findings.Concat(d.Discovery.Recommendations)) sb.Append("\n   • ").Append(line);
            // Tips are keyed by the printer name and the driver name, which is empty when the
            // queue is unknown.
            foreach (var tip in PrinterErrorCatalog.BrandTips(n, d.Queue?.DriverName ?? "")) sb.Append("\n💡 ").Append(tip);
            return sb.ToString();
        };
        Act(one, log, "BtnPrinterDiagnose", L("Chẩn đoán máy in", "Diagnose the printer"), diagnose, main: true);
        Act(one, log, "BtnPrinterRecheck", L("Kiểm tra lại", "Check again"), diagnose);
        Act(one, log, "BtnPrinterInk", L("Mức mực", "Ink levels"), async () =>
            SelectedQueue() is { } q ? OkText(await PrinterFixService.GetInkLevelsAsync(await Task.Run(() => PrinterFixService.GetPortInfo(q.PortName)))) : L("Chọn một máy in.", "Pick a printer."));
        Act(one, log, "BtnPrinterCancelJob", L("Hủy lệnh in kẹt đầu hàng", "Cancel the stuck job at the head"), async () =>
        {
            if (SelectedQueue() is not { } q) return L("Chọn một máy in.", "Pick a printer.");
            // Takes the first stuck job, else the first job. The jobs come from the last "Read
            // printers", so they can be out of date.
            var job = q.Jobs.FirstOrDefault(j => PrinterFixCore.IsStuckJob(j.StatusFlags, j.AgeMinutes)) ?? q.Jobs.FirstOrDefault();
            if (job == null) return L("Máy in này không có lệnh in nào.", "This printer has no print job.");
            if (!Ask(L("Hủy lệnh in", "Cancel print job"), L("Hủy lệnh in #", "Cancel print job #") + job.Id + " (" + job.DocumentName + ")?")) return null;
            return OkText(await PrinterFixService.CancelJobAsync(q.Name!, job.Id));
        });
        Act(one, log, "BtnPrinterSnmpOff", L("Tắt SNMP trên cổng (báo Offline sai)", "Turn off SNMP on the port (false Offline)"), async () =>
            SelectedQueue() is { } q ? OkText(await PrinterFixService.SetSnmpOffAsync(q.PortName)) : L("Chọn một máy in.", "Pick a printer."));
        var portBox = new TextBox { Name = "TxtPrinterLocalPort", MinWidth = 160, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(6, 4, 6, 4) };
        one.Children.Add(portBox);
        Act(one, log, "BtnPrinterLocalPort", L("Thêm cổng cục bộ và gán cho máy in", "Add a local port and assign it"), async () =>
        {
            if (Selected() is not string n) return L("Chọn một máy in.", "Pick a printer.");
            // Emptiness is judged on the trimmed text; the box text is passed as typed.
            if (portBox.Text.Trim().Length == 0) return L("Nhập tên cổng (ví dụ \\\\máy-chủ\\máy-in hoặc C:\\in\\ra.prn) vào ô bên cạnh.", "Type a port name (e.g. \\\\server\\printer or C:\\print\\out.prn) in the box beside it.");
            return OkText(await PrinterFixService.AddLocalPortAsync(portBox.Text, n));
        });
        var ipBox = new TextBox { Name = "TxtPrinterCurrentIp", MinWidth = 120, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(6, 4, 6, 4), ToolTip = L("IP hiện tại", "Current IP") };
        one.Children.Add(ipBox);
        Act(one, log, "BtnPrinterTcpPort", L("Chuyển sang cổng TCP/IP", "Switch to a TCP/IP port"), async () =>
        {
            if (Selected() is not string n) return L("Chọn một máy in.", "Pick a printer.");
            // The address must be a valid IPv4 before the port is moved.
            if (!PrinterNetScanLogic.IsValidIPv4(ipBox.Text)) return L("Nhập IP hiện tại của máy in (xem trên màn hình máy in / router) vào ô “IP hiện tại”.", "Type the printer's current IP (see the printer's screen / the router) in the “Current IP” box.");
            return OkText(await PrinterFixService.MoveToTcpPortAsync(n, ipBox.Text));
        });

        var lan = Section(p, L("Máy in chia sẻ LAN", "Shared LAN printers"), L("Lỗi 0x0000011b, 0x709, 0x7c khi in qua mạng.", "Errors 0x0000011b, 0x709, 0x7c when printing over the network."));
        Act(lan, log, "BtnPrinterShareFix", L("Sửa lỗi máy in chia sẻ LAN", "LAN shared printer fix"), async () =>
        {
            // The first plan step decides whether anything is needed.
            var plan = PrinterFixService.ShareRpcPlan(await Task.Run(PrinterFixService.ShareRpcSet));
            if (!plan[0].Needed) return "✔ " + plan[0].Title + ": " + plan[0].Why;
            // Unlike fix-all, consent is always asked here, and agreeing runs every step.
            if (!Ask(L("Sửa lỗi máy in chia sẻ LAN", "LAN shared printer fix"), PrinterFixAllPlan.ConsentText(plan), true)) return null;
            var run = new PrinterFixService.FixAllRun();
            var results = await PrinterFixAllPlan.RunAsync(plan, true, id => Task.Run(() => PrinterFixService.RunFixAllStepAsync(id, run)),
                onDone: r => Write(log, PrinterFixAllPlan.Line(r)));
            await Task.Run(() => PrinterFixService.SaveFixAllUndo(run));
            return PrinterFixAllPlan.Summary(results);
        }, main: true);
        Act(lan, log, "BtnPrinterCsr", L("Xóa bộ nhớ đệm máy chủ in", "Clear the print server cache"), async () =>
        {
            var r = await PrinterFixService.ClearCsrCacheAsync();
            // Item1 is success and Item2 the message. The ghost-port and rediscover results use
            // the same shape.
            return (r.Item1 ? "✔ " : "✖ ") + r.Item2;
        });
        Act(lan, log, "BtnPrinterGhostPorts", L("Gỡ cổng máy in ma", "Remove ghost printer ports"), async () =>
        {
            var r = await PrinterFixService.RemoveGhostTcpPortsAsync();
            return (r.Item1 ? "✔ " : "✖ ") + r.Item2;
        });
        Act(lan, log, "BtnPrinterGuest", L("Cho phép truy cập chia sẻ khách", "Allow guest share access"), () => Task.FromResult<string?>(OkText(PrinterFixService.SetGuestShareAccess(true))));
        Act(lan, log, "BtnPrinterCred", L("Xem tài khoản đã lưu", "Show saved credentials"), async () => await PrinterFixService.ListSavedCredentialsAsync());
        // Process.Start can return null. Dispose frees the process handle when one is returned.
        Opener(lan, "BtnPrinterServerAccount", L("Tài khoản máy chủ", "Server account"), () =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("control.exe", "/name Microsoft.CredentialManager") { UseShellExecute = true })?.Dispose());
        var userBox = new TextBox { Name = "TxtPrinterShareUser", MinWidth = 120, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(6, 4, 6, 4), ToolTip = L("Tên tài khoản", "User name") };
        var passBox = new PasswordBox { Name = "TxtPrinterSharePassword", MinWidth = 120, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(6, 4, 6, 4), ToolTip = L("Mật khẩu", "Password") };
        lan.Children.Add(userBox);
        lan.Children.Add(passBox);
        Act(lan, log, "BtnPrinterShareUser", L("Tạo tài khoản chia sẻ máy in", "Create a printer-sharing account"), async () =>
            OkText(await PrinterFixService.CreateShareUserAsync(userBox.Text, passBox.Password)));
        Act(lan, log, "BtnPrinterGhostConnections", L("Dọn máy in chia sẻ “ma”", "Clean ghost shared printers"), async () =>
        {
            // The false call only previews. The removal call, with true, happens only after a
            // successful preview with connections and a Yes.
            var preview = await PrinterFixService.CleanGhostConnectionsAsync(false);
            if (!preview.Item1 || preview.Item3.Count == 0) return OkText(Tuple.Create(preview.Item1, preview.Item2));
            Write(log, preview.Item2);
            if (!Ask(L("Dọn máy in “ma”", "Clean ghost printers"), preview.Item2 + L("\n\nGỡ các kết nối này (có sao lưu)?", "\n\nRemove these connections (backed up)?"))) return null;
            var r = await PrinterFixService.CleanGhostConnectionsAsync(true);
            return OkText(Tuple.Create(r.Item1, r.Item2));
        });
        var scanners = new ListBox { MinHeight = 40, Margin = new Thickness(0, 0, 0, 10) };
        scanners.SetResourceReference(BackgroundProperty, "HubCardBrush");
        scanners.SetResourceReference(ForegroundProperty, "TextBrush");
        string? ScannerId() => ((scanners.SelectedItem as ListBoxItem)?.Tag as PrinterFixAllPlan.ScanDevice)?.PnpId;
        // Kept between clicks. The services button acts on the actions from the last scan.
        var scanActions = new List<PrinterFixAllPlan.ScanAction>();
        Act(lan, log, "BtnPrinterScanners", L("Tìm máy scan mạng mất kết nối", "Find disconnected network scanners"), async () =>
        {
            var f = new PrinterFixAllPlan.ScannerFacts { Devices = await PrinterFixService.GetDisconnectedNetworkScannersAsync() };
            await Task.Run(() => PrinterFixService.ReadScannerServices(f));
            scanners.Items.Clear();
            foreach (var d in f.Devices) scanners.Items.Add(new ListBoxItem { Tag = d, Content = d.Name + "  ·  " + d.PnpId });
            // Stored for the services button and used here for the message.
            var actions = scanActions = PrinterFixAllPlan.BuildScanner(f);
            if (actions.Count == 0) return L("Không có máy scan mạng nào mất kết nối.", "No network scanner is disconnected.");
            return string.Join("\n", actions.Select(a => "• " + a.Why)) + L("\nChọn một máy scan rồi bấm Bật lại / Khởi động lại.", "\nPick a scanner, then Enable / Restart.");
        });
        Act(lan, log, "BtnPrinterScannerServices", L("Bật dịch vụ máy scan", "Start the scanner services"), async () =>
        {
            var svc = scanActions.Where(a => a.Fix == PrinterFixAllPlan.ScanFix.StartService).ToList();
            if (svc.Count == 0) return L("Chưa có dịch vụ máy scan nào cần bật (bấm “Tìm máy scan mạng mất kết nối” trước).", "No scanner service needs starting (run “Find disconnected network scanners” first).");
            var sb = new StringBuilder();
            foreach (var a in svc)
            {
                // When setting Automatic fails, the service is not started. Otherwise it is
                // started and waited on.
                if (a.SetAutomatic && !await PrinterFixService.SetServiceStartModeAsync(a.Target, "Auto"))
                    sb.Append("✖ ").Append(a.Name).Append(L(": không đặt được Automatic", ": could not set Automatic")).Append('\n');
                else sb.Append(OkText(await Task.Run(() => PrinterFixService.StartServiceWait(a.Target)))).Append('\n');
            }
            return sb.ToString();
        });
        Act(lan, log, "BtnPrinterScannerEnable", L("Bật lại máy scan", "Enable the scanner"), async () =>
            ScannerId() is string id ? OkText(await PrinterFixService.EnablePnpDeviceAsync(id)) : L("Chọn một máy scan.", "Pick a scanner."));
        Act(lan, log, "BtnPrinterScannerRestart", L("Khởi động lại máy scan", "Restart the scanner"), async () =>
            ScannerId() is string id ? OkText(await PrinterFixService.RestartPnpDeviceAsync(id)) : L("Chọn một máy scan.", "Pick a scanner."));
        Act(lan, log, "BtnPrinterScannerReset", L("Gỡ và dò lại máy scan", "Remove and re-detect the scanner"), async () =>
        {
            if (ScannerId() is not string id) return L("Chọn một máy scan.", "Pick a scanner.");
            if (!Ask(L("Dò lại máy scan", "Re-detect scanner"), L("Gỡ thiết bị rồi để Windows dò lại: ", "Remove the device and let Windows detect it again: ") + id)) return null;
            return OkText(await PrinterFixService.ResetPnpDeviceAsync(id));
        });
        p.Children.Add(scanners);

        var spool = Section(p, L("Print Spooler", "Print Spooler"), L("Spooler tự tắt, thư mục spool hỏng, nhật ký lỗi in.", "The Spooler stopping by itself, a broken spool folder, the print error log."));
        // Holds the last analysis. Isolate refuses to act until it says a culprit can be isolated.
        PrinterFixService.CrashAnalysis? crashes = null;
        Act(spool, log, "BtnPrinterCrashes", L("Spooler hay tự tắt: tìm thủ phạm", "Spooler keeps stopping: find the culprit"), async () =>
        {
            crashes = await PrinterFixService.AnalyzeSpoolerCrashesAsync();
            return crashes.Report + (crashes.CanIsolate ? L("\n→ Bấm “Cô lập thủ phạm” để tạm gỡ nó.", "\n→ Click “Isolate the culprit” to take it out for now.") : "");
        }, main: true);
        Act(spool, log, "BtnPrinterIsolate", L("Cô lập thủ phạm", "Isolate the culprit"), async () =>
        {
            if (crashes?.CanIsolate != true) return L("Bấm “Spooler hay tự tắt: tìm thủ phạm” trước: chưa có thành phần nào cô lập được.", "Run “Spooler keeps stopping: find the culprit” first: no component can be isolated yet.");
            if (!Ask(L("Cô lập thành phần", "Isolate component"), crashes.Culprit!.Name + " (" + crashes.Culprit.Dll + ")?")) return null;
            return OkText(await PrinterFixService.IsolateComponentAsync(crashes.Culprit));
        });
        // DISM runs before SFC, because SFC restores files from the component store that DISM
        // repairs. The progress reports are discarded.
        Act(spool, log, "BtnPrinterDeepRepair", L("Sửa sâu (DISM + SFC)", "Deep repair (DISM + SFC)"), async () =>
            await RunToolAsync("dism.exe", "/online /cleanup-image /restorehealth", new Progress<int>()) + "\n" + await RunToolAsync("sfc.exe", "/scannow", new Progress<int>()));
        Opener(spool, "BtnPrinterTroubleshooter", L("Mở trình khắc phục sự cố Windows", "Open the Windows troubleshooter"), () => OpenUri("ms-settings:troubleshoot"));
        Act(spool, log, "BtnPrinterRevertIsolation", L("Hoàn tác cô lập Spooler", "Undo Spooler isolation"), async () => OkText(await PrinterFixService.RevertIsolationAsync()));
        Act(spool, log, "BtnPrinterSpoolerDefaults", L("Đặt lại cấu hình Spooler", "Reset the Spooler configuration"), async () =>
            Ask(L("Đặt lại Spooler", "Reset Spooler"), L("Đặt Spooler về cấu hình mặc định của Windows rồi khởi động lại?", "Put the Spooler back to Windows' default configuration and restart it?"))
                ? OkText(await PrinterFixService.RestoreSpoolerDefaultsAsync()) : null);
        Act(spool, log, "BtnPrinterSpoolFolder", L("Sửa thư mục spool", "Fix the spool folder"), async () =>
        {
            // The state only changes the wording of the question. Yes runs the same fix either
            // way.
            var ok = await Task.Run(PrinterFixService.SpoolFolderOk);
            if (!Ask(L("Thư mục spool", "Spool folder"), (ok ? L("Thư mục spool đang ổn. ", "The spool folder looks fine. ") : L("Thư mục spool bị hỏng. ", "The spool folder is broken. "))
                + L("Đặt lại quyền (và thư mục nếu hỏng) rồi khởi động lại Spooler?", "Reset its permissions (and the folder if broken), then restart the Spooler?"))) return null;
            return OkText(await PrinterFixService.FixSpoolFolderAsync());
        });
        Act(spool, log, "BtnPrinterLogging", L("Bật nhật ký in", "Turn on the print log"), async () => OkText(await PrinterFixService.EnablePrintLoggingAsync()));
        Act(spool, log, "BtnPrinterHistory", L("Xem lỗi gần đây", "Recent errors"), async () =>
        {
            var h = await PrinterFixService.GetRecentErrorHistoryAsync();
            return h.Count == 0 ? L("Không có lỗi in gần đây.", "No recent print errors.")
                : string.Join("\n", h.Select(e => e.Time.ToString("dd/MM HH:mm") + "  " + e.Source + (e.EventId > 0 ? " #" + e.EventId : "") + "  " + e.MessageVn));
        });

        var files = Section(p, L("Máy in PDF & sao lưu", "PDF printer & backup"));
        Act(files, log, "BtnPrinterPdf", L("Cài lại Microsoft Print to PDF", "Reinstall Microsoft Print to PDF"), async () => OkText(await PrinterFixService.InstallPrintToPdfAsync()));
        Act(files, log, "BtnPrinterBackup", L("Sao lưu máy in + driver", "Back up printers + drivers"), async () =>
        {
            // The default name carries the current date as yyyyMMdd.
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Printer backup (*.printerExport)|*.printerExport", FileName = "Printers_" + DateTime.Now.ToString("yyyyMMdd") + ".printerExport" };
            return dlg.ShowDialog(this) == true ? OkText(await PrinterFixService.BackupPrintersAsync(dlg.FileName)) : null;
        });
        Act(files, log, "BtnPrinterRestore", L("Khôi phục máy in từ bản sao lưu", "Restore printers from a backup"), async () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Printer backup (*.printerExport)|*.printerExport" };
            if (dlg.ShowDialog(this) != true) return null;
            if (!Ask(L("Khôi phục máy in", "Restore printers"), L("Khôi phục (ghi đè) máy in và driver từ ", "Restore (overwrite) printers and drivers from ") + dlg.FileName + "?")) return null;
            return OkText(await PrinterFixService.RestorePrintersAsync(dlg.FileName));
        });
        Act(files, log, "BtnPrinterImportReg", L("Nhập lại bản sao lưu registry", "Import a registry backup"), async () =>
        {
            // Opens in the printer backup folder. A false result is reported as a file outside
            // that folder.
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Registry (*.reg)|*.reg", InitialDirectory = AdminBackupStore.Ensure("Printers") };
            if (dlg.ShowDialog(this) != true) return null;
            if (!Ask(L("Nhập registry", "Import registry"), L("Nhập lại ", "Import ") + dlg.FileName + "?")) return null;
            return await PrinterFixService.ImportBackupRegAsync(dlg.FileName)
                ? "✔ " + L("Đã nhập ", "Imported ") + dlg.FileName
                : "✖ " + L("Không nhập được (chỉ nhận tệp trong thư mục sao lưu máy in): ", "Not imported (only files in the printer backup folder are accepted): ") + dlg.FileName;
        });

        var code = Section(p, L("Sửa theo mã lỗi", "Fix by error code"));
        var box = new TextBox { Name = "TxtPrinterErrorCode", MinWidth = 160, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(6, 4, 6, 4) };
        code.Children.Add(box);
        Act(code, log, "BtnPrinterErrorFind", L("Tra mã lỗi", "Look up"), () =>
        {
            // The lookup uses the trimmed text; the hint gets the text as typed.
            var e = PrinterErrorCatalog.Find(box.Text.Trim());
            return Task.FromResult<string?>(e == null ? L("Không có mã lỗi này trong danh mục.", "This code is not in the catalogue.") + "\n   " + PrinterFixCore.ErrorCodeHint(box.Text)
                : e.Code + ": " + e.Short + "\n   " + e.Cause + "\n   " + L("Sửa ở: ", "Fix on: ") + e.Where + "\n   " + string.Join("\n   ", (e.Steps ?? Array.Empty<PrinterErrorCatalog.FixStep>()).Select(s => "• " + PrinterErrorCatalog.StepLabel(s))) + "\n   " + e.After);
        });

        var scan = Section(p, L("Tự tìm & cài máy in trong mạng", "Find & install network printers"), null, "PnlNetPrinterScan");
        var netList = new ListBox { MinHeight = 60, Margin = new Thickness(0, 0, 0, 10) };
        netList.SetResourceReference(BackgroundProperty, "HubCardBrush");
        netList.SetResourceReference(ForegroundProperty, "TextBrush");
        Act(scan, log, "BtnPrinterNetScan", L("Quét máy in trong mạng", "Scan the network for printers"), async () =>
        {
            // A full scan with no cancellation. The list is replaced only after it ends.
            var found = await PrinterNetScanner.ScanAsync(null, null, CancellationToken.None);
            netList.Items.Clear();
            foreach (var f in found)
                netList.Items.Add(new ListBoxItem { Tag = f, Content = f.Ip + "  " + (f.Manufacturer + " " + f.Model).Trim() + "  · " + PrinterNetScanLogic.PortsLabel(f.Raw9100, f.Ipp631, f.Lpd515, f.Wsd, f.Mdns) });
            if (found.Count == 0) return L("Không thấy máy in nào trong mạng.", "No printer found on the network.");
            return found.Count + L(" máy in — chọn một máy rồi bấm Cài.", " printers — pick one, then Install.");
        });
        Act(scan, log, "BtnPrinterNetInstall", L("Cài máy in tự động", "Install Printers Automatically"), async () =>
        {
            // Requires a printer picked from the last scan.
            if ((netList.SelectedItem as ListBoxItem)?.Tag is not PrinterNetScanner.FoundPrinter f)
                return L("Quét mạng rồi chọn một máy in.", "Scan the network, then pick a printer.");
            // Queue name made unique against the live queues; driver plan against the installed drivers.
            var queues = await PrinterFixService.GetExistingQueuesForNetScanAsync();
            var drivers = await PrinterFixService.GetInstalledPrinterDriverNamesAsync();
            var r = await PrinterFixService.InstallNetworkPrinterAsync(new PrinterFixService.NetInstallRequest
            {
                Ip = f.Ip, Manufacturer = f.Manufacturer, Model = f.Model,
                Raw9100 = f.Raw9100, Ipp631 = f.Ipp631, Lpd515 = f.Lpd515, Wsd = f.Wsd, IppPath = f.IppPath,
                QueueName = PrinterNetScanLogic.QueueName(f.Manufacturer, f.Model, f.Ip, queues.Select(q => q.Name)),
                Plan = PrinterNetScanLogic.PlanDriver(f.Manufacturer, f.Model, f.Raw9100, f.Ipp631, f.Lpd515, drivers),
                Progress = new Progress<string>(s => Write(log, s)),
            });
            return (r.Ok ? "✔ " : "✖ ") + r.QueueName + ": " + r.Message;
        }, main: true);
        Act(scan, log, "BtnPrinterRediscover", L("Tìm lại máy in ngay", "Find the printers again now"), async () =>
        {
            var r = await PrinterFixService.RediscoverPrintersAsync();
            return (r.Item1 ? "✔ " : "✖ ") + r.Item2;
        });
        Act(scan, log, "BtnPrinterDiscoveryServices", L("Bật + chạy 4 dịch vụ tìm thiết bị", "Turn on + start the 4 discovery services"), async () =>
            string.Join("\n", await PrinterFixService.FixDiscoveryServicesAsync()));
        Opener(scan, "BtnPrinterSettings", L("Máy in của Windows", "Windows printers"), () => OpenUri("ms-settings:printers"));
        p.Children.Add(netList);

        var drv = Section(p, L("Driver máy in", "Printer drivers"), L("Cài driver cho máy in đang thiếu: driver trong danh mục trước, rồi Windows Update.", "Installs the driver a printer lacks: the catalogue driver first, then Windows Update."));
        Act(drv, log, "BtnPrinterDriverInstall", L("Tìm driver", "Find driver"), async () =>
        {
            // Loading the catalogue also sets the fix rules that the install's retry reads.
            var cat = await PrinterDriverCatalogService.LoadAsync();
            var found = await PrinterDriverCatalogService.DetectAsync();
            found.AddRange(await PrinterDriverCatalogService.DetectScannersAsync());
            // A printer picked in the network list is added to the detected devices.
            if ((netList.SelectedItem as ListBoxItem)?.Tag is PrinterNetScanner.FoundPrinter nf) found.Add(PrinterDriverCatalogService.FromNetwork(nf));
            var (plan, noMatch) = PrinterDriverAutoPlan.Decide(found, cat.Catalog!, PrinterDriverCatalogService.MachineOs, PrinterDriverCatalogService.MachineArch);
            // A catalogue load error is put at the top of the report, but the installs still run.
            var sb = new StringBuilder(cat.Catalog == null ? L("Chưa tải được danh mục driver (", "Driver catalogue not loaded (") + cat.Error + ").\n" : "");
            if (plan.Count + noMatch.Count == 0) return sb + L("Không có máy in nào thiếu driver.", "No printer is missing a driver.");
            var progress = new Progress<string>(s => Write(log, s));
            // Matched entries install first, then unmatched ones, one at a time, each result on
            // its own line.
            foreach (var it in plan.Concat(noMatch))
            {
                var r = await PrinterFixService.InstallDeviceAsync(it.D, it.P, progress, CancellationToken.None);
                sb.Append(r.Ok ? "✔ " : "✖ ").Append(it.P.Name).Append(": ").Append(r.Message).Append('\n');
            }
            return sb.ToString();
        });
        Act(drv, log, "BtnPrinterInfInstall", L("Cài driver từ file INF…", "Install a driver from an INF file…"), async () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Driver (*.inf)|*.inf" };
            if (dlg.ShowDialog(this) != true) return null;
            // The signature verdict and signer are logged and shown in the question before
            // anything is installed.
            var (sig, signer) = await PrinterFixService.CheckInfSignatureAsync(dlg.FileName);
            var about = L("Chữ ký: ", "Signature: ") + sig + (signer.Length > 0 ? " (" + signer + ")" : "");
            Write(log, dlg.FileName + "\n   " + about);
            if (!Ask(L("Cài driver", "Install driver"), about + L("\n\nCài driver từ ", "\n\nInstall the driver from ") + System.IO.Path.GetFileName(dlg.FileName) + "?", sig != PrinterSpoolerLogic.InfSignature.Valid)) return null;
            return OkText(await PrinterFixService.InstallDriverFromInfAsync(dlg.FileName));
        });
        p.Children.Add(log);
    }
}
