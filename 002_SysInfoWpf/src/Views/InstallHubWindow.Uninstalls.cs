using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Uninstall;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views
{
    internal sealed partial class InstallHubWindow
    {
        // ───── UNINSTALL — gỡ PHẦN MỀM ĐÃ CÀI ────────────────────────────── //

        /// <summary>
        /// Đọc danh sách phần mềm đã cài; lỗi không ném ra ngoài mà trả về cùng kết quả.
        /// </summary>
        private static ((List<InstalledApp>? Apps, Dictionary<string, DateTime>? Prefetch) Data, Exception? Error) TryLoadUnApps(
            Func<(List<InstalledApp> Apps, Dictionary<string, DateTime> Prefetch)> load)
        {
            try
            {
                return (load(), null);
            }
            catch (Exception ex)
            {
                // Both data parts are null on failure, so callers must test Error first.
                return ((null, null), ex);
            }
        }

        /// <summary>
        /// Nhận kết quả đọc danh sách: lỗi thì ghi nhật ký chẩn đoán và báo trống,
        /// thành công thì lưu danh sách rồi dựng lại màn Gỡ bỏ.
        /// </summary>
        private void ApplyUnLoad(((List<InstalledApp>? Apps, Dictionary<string, DateTime>? Prefetch) Data, Exception? Error) res)
        {
            // Cleared before branching, so a failed load also ends the loading state.
            _unLoadingNow = false;
            if (res.Error != null)
            {
                Diag.Log("Uninstall", "Error", "load", res.Error);
                _unWiz?.Cards.ShowEmpty(true, L("Không đọc được danh sách phần mềm — chi tiết đã ghi vào nhật ký chẩn đoán. Bấm “Quét lại” để thử lại.", "Could not read the installed apps — details were written to the diagnostic log. Press “Rescan” to try again."), false);
                PaintUnInfo();
                return;
            }
            // A null app list becomes empty, but Prefetch may stay null.
            _unApps = res.Data.Apps ?? new List<InstalledApp>();
            _unPrefetch = res.Data.Prefetch;
            _unLoaded = true;
            _unLoadedAt = DateTime.Now;
            SetUnItems();
            // Off the uninstall view, the data is only stored and nothing is repainted.
            if (IsUninstall)
                PaintUninstall();
        }

        /// <summary>Thêm một dòng chữ vào thân màn xem lại gỡ bỏ.</summary>
        private static TextBlock AddUnLine(StackPanel body, string t, string? brush = null, bool bold = false, double top = 0)
        {
            var line = new TextBlock
            {
                Text = t,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, top, 0, 2),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
            };
            if (brush != null)
                line.SetResourceReference(TextBlock.ForegroundProperty, brush);
            body.Children.Add(line);
            return line;
        }

        /// <summary>
        /// Viết lại cột "cách gỡ": mỗi phần mềm một dòng theo loại (Store, diệt virus,
        /// ép gỡ, im lặng, tương tác); cảnh báo ép gỡ chỉ hiện khi có mục bị ép.
        /// </summary>
        private void RefreshUnHow(StackPanel how, List<InstalledApp> apps, TextBlock forceWarn, StackPanel stops)
        {
            // Clear first so repeated refreshes don't stack duplicate lines.
            how.Children.Clear();
            foreach (InstalledApp app in apps)
            {
                // Branch order sets precedence. A Store package keeps its Store note even when
                // forcing. An antivirus app gets its own flow only while force is off. Force or a
                // broken entry wins over the silent and interactive notes.
                string note = app.Store ? L("gói Store, gỡ im lặng, lưu Hoàn tác", "Store package, silent, undo saved")
                    : app.Av && !_unForce ? L("phần mềm diệt virus: luồng Gỡ sạch riêng, có thể khởi động lại 1–2 lần", "antivirus: separate clean-removal flow, may restart 1–2 times")
                    : _unForce || app.Broken ? L("ép gỡ: không chạy trình gỡ, chỉ dọn tàn dư", "forced: no uninstaller, leftovers only")
                    : app.Silent ? L("gỡ im lặng", "silent")
                    : L("có thể cần bạn bấm trong trình gỡ", "may need clicks in the uninstaller");
                how.Children.Add(new TextBlock
                {
                    Text = "• " + app.Name + "  —  " + note,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 0, 2)
                });
            }
            // The warning covers forcing, or any broken non-Store app. A broken antivirus app can
            // raise it while its line still shows the antivirus note.
            forceWarn.Visibility = _unForce || apps.Any(a => a.Broken && !a.Store)
                ? Visibility.Visible
                : Visibility.Collapsed;
            FillStops(stops, apps);
        }

        /// <summary>Bật/tắt ép gỡ rồi viết lại cột "cách gỡ".</summary>
        private void SetUnForce(bool force, StackPanel how, List<InstalledApp> apps, TextBlock forceWarn, StackPanel stops)
        {
            // Set the flag first, because RefreshUnHow reads _unForce to pick each note and the
            // warning.
            _unForce = force;
            RefreshUnHow(how, apps, forceWarn, stops);
        }

        /// <summary>
        /// Antivirus removal: its own uninstaller, shown (self-protection refuses a silent run), then a
        /// restart. The session is saved (<see cref="AvCleanService"/>) so that after the restart the
        /// page rescans the antivirus's folders and services (<see cref="UnAvResumeCheck"/>).
        /// </summary>
        private async Task<(WizardItemKind, string, string)> UnAvRunAsync(InstalledApp a, UninstallEntry e)
        {
            var inter = UninstallEngine.InteractiveCommand(e);
            if (inter == null)
                return (WizardItemKind.Failed, "Không tìm thấy trình gỡ của phần mềm diệt virus này", "This antivirus's uninstaller was not found");
            var dir = await Task.Run(() => UninstallEngine.GuessInstallDir(e, a.SharedUninstaller));
            var related = await Task.Run(() => UninstallEngine.FindRelated(dir));
            var res = await UninstallFlow.RunAsync(null, inter, false,
                (exe, args) => Task.Run(() => UninstallEngine.Run(exe, args, CancellationToken.None, 1800, CancellationToken.None, null,
                    e.Hive == Microsoft.Win32.RegistryHive.CurrentUser)),
                () => Task.Run(() => UninstallEngine.StillThere(e)), null, CancellationToken.None);
            if (res.Kind is not (UnFlowKind.Removed or UnFlowKind.Orphan)) return (WizardItemKind.Failed, res.Vi, res.En);
            try
            {
                AvCleanService.Save(new AvCleanState
                {
                    Name = e.Name, Publisher = e.Publisher, KeyName = e.KeyName, KeyRoot = RealDeepReg.RootOf(e.Hive, e.View),
                    Dirs = dir.Length > 0 ? new List<string> { dir } : new List<string>(),
                    Services = related.Where(r => r.Kind == RelatedKind.Service).Select(r => r.Name).ToList(),
                    Stage = AvStage.RebootPending, BootUtc = AvCleanService.BootUtc,
                });
            }
            catch (Exception ex) { Diag.Log("Uninstall", "Warn", "av session " + e.Name, ex); }
            _unReboot = true;
            return (WizardItemKind.Done, "Đã gỡ · khởi động lại máy, rồi mở lại trang này để dọn tàn dư của phần mềm diệt virus",
                "Removed · restart the PC, then reopen this page to clean the antivirus's leftovers");
        }

        /// <summary>After the restart an antivirus removal needed: the saved session's folders and
        /// services are rescanned and their leftovers listed for review.</summary>
        private async void UnAvResumeCheck()
        {
            try
            {
                var s = AvCleanService.Load();
                if (s == null || s.Stage != AvStage.Rescan || _unLeft.Any(u => string.Equals(u.App.Name, s.Name, StringComparison.OrdinalIgnoreCase))) return;
                var t = new DeepTarget { Name = s.Name, Publisher = s.Publisher, KeyName = s.KeyName, KeyRoot = s.KeyRoot, Dirs = s.Dirs.ToList() };
                var lev = _unLevel;
                var items = await Task.Run(() =>
                {
                    var sys = DeepSystem.ReadSystem(firewall: false);
                    t.Services = sys.Services.Where(x => s.Services.Contains(x.Name, StringComparer.OrdinalIgnoreCase)).ToList();
                    return DeepSystem.Merge(new List<Leftover>(), DeepSystem.Scan(t, lev));
                });
                s.Stage = AvStage.Done;
                AvCleanService.Save(s);
                if (items.Count > 0)
                    _unLeft.Add(new UnLeft { App = new InstalledApp { Name = s.Name, Publisher = s.Publisher, Av = true }, Dir = s.Dirs.FirstOrDefault() ?? "", Items = items, Force = true });
                _unStatus.Text = items.Count > 0
                    ? L($"{s.Name}: máy đã khởi động lại — {items.Count} mục tàn dư, chọn mục muốn xoá bên dưới.", $"{s.Name}: the PC has restarted — {items.Count} leftovers, pick what to delete below.")
                    : L($"{s.Name}: máy đã khởi động lại — không còn tàn dư.", $"{s.Name}: the PC has restarted — no leftovers remain.");
                PaintUnRun();
            }
            catch (Exception ex) { Diag.Silent("Uninstall.avResume", ex); }
        }

        /// <summary>Removes one app's chosen leftovers through the deep cleaner (backed up for Undo).
        /// Returns what went by kind, the leftovers that failed, the backup folders, and whether a
        /// restart is needed for locked files.</summary>
        private static (DeepTally Tally, List<Leftover> Failed, List<string> Backups, bool Reboot) UnClean(List<Leftover> items, string appName)
        {
            var of = new Dictionary<DeepItem, Leftover>();
            foreach (var l in items ?? new List<Leftover>())
                if (l.Checked) of[UninstallEngine.ToDeep(l)] = l;
            var res = DeepCleaner.Clean(of.Keys.ToList(), appName);
            var failed = res.Failed.Where(of.ContainsKey).Select(d => of[d]).ToList();
            var backups = res.BackupDir.Length > 0 ? new List<string> { res.BackupDir } : new List<string>();
            return (res.Done, failed, backups, res.Reboot);
        }

        /// <summary>Brings back what one backup folder holds; returns (restored, failed).</summary>
        private static (int Done, int Failed) UnRestore(string dir)
        {
            var (ok, fail, _) = DeepCleaner.Restore(dir);
            return (ok, fail);
        }

        /// <summary>Leftovers of the listed app named <paramref name="name"/> (its entry and snapshot),
        /// at <paramref name="level"/> or the page's level.</summary>
        private List<Leftover> ScanLeftovers(string dir, string name, List<RelatedTarget> related, LeftoverLevel? level = null)
        {
            var app = _unApps.FirstOrDefault(x => !x.Store && x.Entry is UninstallEntry
                                                  && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (app?.Entry is not UninstallEntry e) return new List<Leftover>();
            // Processes are stopped, not removed: only the other related kinds are leftovers.
            return UnScanAll(app, e, dir, level ?? _unLevel, (related ?? new List<RelatedTarget>()).Where(r => r.Kind != default));
        }
    }
}
