/*
 * Drives the Office window's second tab, which shows update channel, languages and maintenance
 * tools. PaintToolsMore turns the detection result in _installed, two registry values and the
 * presence of Office executables into status text and Enabled flags for the buttons and the
 * _toolItems entries. The handlers below act on those tools: rollback, the auto-update switch,
 * per-app registry resets, Outlook launches, and clean-ups that use the Recycle Bin. The
 * destructive handlers follow one order: refuse while the affected app runs, ask for confirmation,
 * back up or rename, and only then delete. Several handlers call PaintTools afterwards so the tab
 * shows the new state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Office;

namespace SysInfoWpf.Views;

/// <summary>Update channel, Office languages, maintenance tools (tab 2).</summary>
internal sealed partial class OfficeManagerWindow
{
    /// <summary>Refresh the tab's status rows and tool states.</summary>
    private void PaintToolsMore(bool c2r)
    {
        // Returns early while _btnRoll is null, so none of the tab's controls below are touched
        // until it exists.
        if (_btnRoll == null) return;
        var o = _installed;
        // has is true only when detection finished without an error and found some kind of Office;
        // a null _installed means detection is still running.
        bool has = o != null && o.Error.Length == 0 && o.Kind != OfficeInstallKind.None;

        // Three states: null shows "Reading…", a usable result shows the version (or "unknown" if
        // empty), and anything else, including a detection error, shows "No Office".
        _stVersion.Text = o == null ? L("Đang đọc…", "Reading…")
            : has ? (o.Version.Length > 0 ? o.Version : L("không rõ", "unknown")) : L("Chưa có Office", "No Office");
        // The friendly channel name from ChannelPlain gets its first letter upper-cased, so a
        // result of "current" would show as "Current"; an empty friendly name falls back to the
        // raw Channel string.
        string realm = has ? ChannelPlain(o!.Channel) : "";
        _stChannel.Text = has && o!.Channel.Length > 0
            ? (realm.Length > 0 ? char.ToUpper(realm[0], System.Globalization.CultureInfo.CurrentCulture) + realm[1..] : o.Channel)
            : "—";
        // The raw channel string stays reachable as the tooltip whenever a friendly name replaces
        // it in the text.
        _stChannel.ToolTip = has && o!.Channel.Length > 0 ? o.Channel : null;
        _stArch.Text = has && o!.Platform.Length > 0 ? o.Platform : "—";
        // Languages are shown through LangName, while the tooltip on the next line keeps the raw
        // codes.
        _stLang.Text = has && o!.Languages.Count > 0
            ? string.Join(", ", o.Languages.Select(LangName)) : "—";
        _stLang.ToolTip = has && o!.Languages.Count > 0 ? string.Join(", ", o.Languages) : null;
        _btnLicense.IsEnabled = has;

        // The rollback button needs Click-to-Run, no tool running, and a version text that IsBuild
        // accepts.
        _btnRoll.IsEnabled = c2r && !ToolsBusy && OfficeToolsLogic.IsBuild(_rollVer.Text);
        _rollVer.IsEnabled = c2r;

        // A value under the Policies key wins: when PolicyUpdates returns non-null it becomes
        // _autoOn, and only otherwise is the ClickToRun Configuration value read.
        var policy = OfficeToolsLogic.PolicyUpdates(ReadReg(Microsoft.Win32.Registry.LocalMachine,
            @"SOFTWARE\Policies\Microsoft\office\16.0\common\officeupdate", "enableautomaticupdates"));
        _autoOn = policy ?? OfficeToolsLogic.UpdatesOn(ReadReg(Microsoft.Win32.Registry.LocalMachine,
            @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration", "UpdatesEnabled"));
        var upd = _toolItems["autoupd"];
        // The toggle is disabled when a policy exists, because the shown state then comes from the
        // policy and writing the Configuration value in SetAutoUpdates would not change it.
        upd.Enabled = c2r && policy == null && !ToolsBusy;
        upd.Sub = policy != null ? L("Do tổ chức quản lý", "Managed by your organization")
            : _autoOn ? L("Đang bật · bấm để tắt", "On · click to turn off")
            : L("Đang tắt · bấm để bật", "Off · click to turn on");
        _stUpdates.Text = !c2r ? "—"
            : policy != null ? (_autoOn ? L("Bật (tổ chức quản lý)", "On (managed)") : L("Tắt (tổ chức quản lý)", "Off (managed)"))
            : (_autoOn ? L("Bật", "On") : L("Tắt", "Off"));
        // Updates that are off on a Click-to-Run install are shown in the warning colour.
        _stUpdates.Foreground = c2r && !_autoOn ? _warn : _fg;

        // pick is the string Tag of the selected language item; it is null when nothing is
        // selected or the Tag is not a string.
        string? pick = (_langPick.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
        var langs = o?.Languages ?? Array.Empty<string>();
        _btnLangAdd.IsEnabled = c2r && !ToolsBusy && OfficeToolsLogic.CanAddLanguage(langs, pick);
        _btnLangRemove.IsEnabled = c2r && !ToolsBusy && OfficeToolsLogic.CanRemoveLanguage(langs, pick);
        // The picker is locked only by _langBusy, not by ToolsBusy, and the note below is left
        // alone while _langBusy so a running language job's message is not overwritten.
        _langPick.IsEnabled = c2r && !_langBusy;
        if (!_langBusy) _langNote.Text = !c2r
            ? L("Cần bản Office cài qua mạng (Microsoft 365, Office 2016 trở lên).", "Requires online-installed Office (Microsoft 365, Office 2016 or later).")
            : langs.Count == 0 ? "" : L("Đang có: ", "Installed: ") + string.Join(", ", langs.Select(LangName));

        // Install state per app
        string? dir = OfficeDeployService.Office16Dir();
        // Every app counts as missing when Office16Dir returns null.
        bool Has(string exe) => dir != null && File.Exists(Path.Combine(dir, exe));
        // Each safe-mode item is keyed "safe-" plus the exe name and is enabled only if that exe
        // exists.
        foreach (var a in new[] { "WINWORD.EXE", "EXCEL.EXE", "POWERPNT.EXE", "OUTLOOK.EXE" })
            _toolItems["safe-" + a].Enabled = Has(a);
        bool ol = Has("OUTLOOK.EXE");
        foreach (var k in new[] { "ol-profiles", "ol-navpane", "ol-views" }) _toolItems[k].Enabled = ol;
        _toolItems["ol-scanpst"].Enabled = Has("SCANPST.EXE");
        _toolItems["ol-mail"].Enabled = Has("MLCFG32.CPL");

        // The reset tools depend only on a usable detection result, not on the exe files, since
        // they act on registry keys.
        foreach (var k in new[] { "reset-word", "reset-excel", "reset-ppt" }) _toolItems[k].Enabled = has;

        // Redraws once, after all Enabled and Sub values have been set.
        RedrawTools();
    }

    /// <summary>
    /// The button is disabled while the query runs and re-enabled in finally, so a failed query
    /// never leaves it stuck.
    /// </summary>
    private async Task CheckLicenseAsync()
    {
        _btnLicense.IsEnabled = false;
        _stLicense.Text = L("Đang hỏi Microsoft…", "Asking Microsoft…");
        _stLicense.Foreground = _sub;
        try
        {
            // ReadLicenseState runs on the thread pool; the await resumes on the UI thread, so the
            // label updates below are made there.
            var state = await Task.Run(() => _detector.ReadLicenseState());
            _stLicense.Text = LicenseText(state);
            // Only ActivatedPerMicrosoft is shown as OK; NotActivated and GraceExpired get the
            // warning colour, and every other state uses the normal text colour.
            _stLicense.Foreground = state == OfficeLicenseState.ActivatedPerMicrosoft ? _ok
                : state is OfficeLicenseState.NotActivated or OfficeLicenseState.GraceExpired
                    ? _warn : _fg;
        }
        catch (Exception ex)
        {
            Diag.Log("OfficeTools", "Warn", "license", ex);
            // Any exception shows the Error license text in the error colour after it is logged.
            _stLicense.Text = LicenseText(OfficeLicenseState.Error);
            _stLicense.Foreground = _err;
        }
        finally { _btnLicense.IsEnabled = true; }
    }

    private void Rollback()
    {
        // The text is trimmed before RollbackArgs checks it, so stray spaces around a build number
        // do not reject it.
        string ver = _rollVer.Text.Trim();
        string? args = OfficeToolsLogic.RollbackArgs(ver);
        // Because || short-circuits, an invalid build returns silently without calling SayIfBusy.
        if (args == null || SayIfBusy()) return;
        string msg =
            $"Đưa Office về bản {ver}?\n\n" +
            $"Mọi ứng dụng Office đang mở sẽ bị đóng (lưu tài liệu trước), Office tải bản này từ Microsoft (cần mạng). " +
            $"Số bản phải đúng với kênh đang dùng ({_installed?.Channel}), không thì Microsoft báo lỗi và Office giữ nguyên.\n\n" +
            $"Sau khi xong, hãy tắt \"Cập nhật tự động\" để Office không lên lại bản mới.";
        if (!AskYes(msg,
            $"Move Office to build {ver}?\n\n" +
            $"All open Office apps will be closed (save your work first), and Office downloads this build from Microsoft (internet). " +
            $"The build must belong to the current channel ({_installed?.Channel}), otherwise Microsoft reports an error and Office stays as it is.\n\n" +
            $"When done, turn off \"Automatic updates\" so Office does not update again.",
            "Về bản trước", "Go Back to a Build", MessageBoxImage.Warning)) return;
        // The version switch is handed to OfficeC2RClient.exe through RunC2R; this method does not
        // wait for Office to finish.
        RunC2R("OfficeC2RClient.exe", args, L("Đã mở trình cập nhật Office để về bản " + ver + ". Làm theo cửa sổ của Microsoft.",
            "Office update started to go to build " + ver + ". Follow Microsoft's window."));
    }

    private void SetAutoUpdates(bool on)
    {
        // Only turning updates off asks for confirmation; on refusal the tab is repainted so the
        // switch goes back to the state stored in the registry.
        if (!on && !AskTool("autoupd-off",
                "Tắt cập nhật tự động của Office?\n\n" +
                "Office sẽ không nhận bản vá bảo mật cho đến khi bật lại. Chỉ nên tắt tạm thời (VD vừa về bản trước).",
                "Turn off Office automatic updates?\n\n" +
                "Office gets no security fixes until you turn them back on. Turn off only for a while (e.g. right after going back to an older build).",
                "Cập nhật tự động", "Automatic Updates"))
        { PaintTools(false); return; }
        try
        {
            // CreateSubKey opens the key or creates it; writing under HKLM can fail without admin
            // rights, and that failure is caught below.
            using var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
            // The value is written as a string made by UpdatesText, the same value that UpdatesOn
            // reads back in PaintToolsMore.
            k.SetValue("UpdatesEnabled", OfficeToolsLogic.UpdatesText(on), Microsoft.Win32.RegistryValueKind.String);
            if (on) ToolsSay("Đã bật cập nhật tự động của Office.", "Office automatic updates turned on.", _ok);
            else ToolsSay("Đã tắt cập nhật tự động. Nhớ bật lại khi Microsoft sửa xong lỗi.",
                "Automatic updates turned off. Remember to turn them back on once Microsoft fixes the problem.", _warn);
        }
        catch (Exception ex) { Diag.Log("OfficeTools", "Warn", "updates " + on, ex); ToolsSay("Không đổi được: " + Err(ex), "Could not change: " + Err(ex), _err); PaintTools(false); return; }
        // Repainting rereads the registry, so _autoOn and the status row show what was actually
        // written.
        PaintTools(false);
    }

    /// <summary>Per-application wipes: options, toolbars, recent documents.</summary>
    private void ResetAppSettings(string app, string id)
    {
        // Only those ResetKeys entries that exist under HKCU are kept; each probe key is disposed
        // right after the null check.
        var exist = OfficeToolsLogic.ResetKeys(app).Where(k =>
        {
            using var x = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(k);
            return x != null;
        }).ToList();
        // With no existing keys, the app is reported as already at defaults and nothing is backed
        // up or deleted.
        if (exist.Count == 0) { ToolsSay(app + " đang dùng thiết lập mặc định, không cần đặt lại.", app + " already uses default settings, nothing to reset.", _ok); return; }
        // Any app name other than Word or Excel maps to the PowerPoint process name.
        string exe = app switch { "Word" => "WINWORD", "Excel" => "EXCEL", _ => "POWERPNT" };
        // Refuses while the app is running, before any confirmation or backup.
        if (RunningOfficeApps().Contains(exe)) { ToolsSay("Đóng " + app + " trước rồi bấm lại.", "Close " + app + " first, then try again.", _warn); return; }
        if (!AskTool(id,
            $"Đặt lại thiết lập của {app}?\n\nTùy chọn, thanh công cụ và danh sách tệp gần đây của {app} về mặc định. Tài liệu không bị ảnh hưởng. Thiết lập cũ được sao lưu ra tệp .reg (bấm đúp tệp đó để khôi phục).",
            $"Reset {app} settings?\n\n{app} options, toolbars and recent file lists go back to default. Documents are not affected. Old settings are backed up to a .reg file (double-click it to restore).",
            "Đặt lại thiết lập", "Reset Settings")) return;
        // The backup folder name carries the app and a timestamp to the second, so repeated resets
        // do not overwrite earlier backups.
        string bk = Path.Combine(AppPaths.Local, "OfficeBackup", app + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        int removed = 0;
        bool backedUp = false;
        try
        {
            Directory.CreateDirectory(bk);
            // Every key is exported before any key is deleted; RegBackup throws on failure, so a
            // failed export stops the method with nothing removed.
            for (int i = 0; i < exist.Count; i++) RegBackup(exist[i], Path.Combine(bk, $"{app}-{i + 1}.reg"));
            // backedUp marks the change from the export phase to the delete phase, which picks the
            // error message below.
            backedUp = true;
            foreach (var k in exist)
            {
                // Passing false makes a missing key not throw; removed counts keys for the
                // partial-reset message, e.g. "2 of 3".
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(k, false);
                removed++;
            }
            ToolsSay($"Đã đặt lại {app}. Bản sao lưu: {bk}", $"{app} reset. Backup: {bk}", _ok);
        }
        catch (Exception ex)
        {
            Diag.Log("OfficeTools", "Warn", "reset " + app, ex);
            // A failure after backup means some keys may already be gone, so the message points to
            // the .reg files instead of saying nothing changed.
            if (backedUp)
                ToolsSay($"Mới đặt lại được một phần {app}: đã xóa {removed}/{exist.Count} khóa thiết lập rồi gặp lỗi ({Err(ex)}). Bấm đúp tệp .reg trong thư mục sao lưu để khôi phục: {bk}",
                    $"{app} was only partly reset: {removed} of {exist.Count} settings keys were deleted before an error ({Err(ex)}). Double-click the .reg files in the backup folder to restore: {bk}", _err);
            else
                ToolsSay("Không đặt lại được: " + Err(ex), "Could not reset: " + Err(ex), _err);
        }
    }

    /// <summary>
    /// "scanpst" launches SCANPST.EXE with no arguments; every other act launches OUTLOOK.EXE with
    /// the switch from OutlookArgs.
    /// </summary>
    private void RunOutlookTool(string act)
    {
        string? dir = OfficeDeployService.Office16Dir();
        string exe = act == "scanpst" ? "SCANPST.EXE" : "OUTLOOK.EXE";
        string? path = dir == null ? null : Path.Combine(dir, exe);
        if (path == null || !File.Exists(path))
        { ToolsSay("Không thấy " + exe + " trên máy.", exe + " was not found on this PC.", _warn); return; }
        string? args = act == "scanpst" ? "" : OfficeToolsLogic.OutlookArgs(act);
        // An act that OutlookArgs does not map returns silently.
        if (args == null) return;
        // For acts that need Outlook closed, a running Outlook is refused first; only the two
        // destructive switches then ask for confirmation.
        if (OfficeToolsLogic.OutlookMustBeClosed(act))
        {
            if (RunningOfficeApps().Contains("OUTLOOK"))
            { ToolsSay("Đóng Outlook trước rồi bấm lại.", "Close Outlook first, then try again.", _warn); return; }
            if (act == "/cleanviews" && !AskTool("ol-views",
                "Đặt lại mọi dạng xem thư mục của Outlook? Dạng xem tự tạo (cột, sắp xếp, bộ lọc) sẽ mất; thư và thư mục không bị ảnh hưởng.",
                "Reset all Outlook folder views? Custom views (columns, sorting, filters) are lost; mail and folders are not affected.",
                "Đặt lại dạng xem", "Reset Views")) return;
            if (act == "/resetnavpane" && !AskTool("ol-navpane",
                "Dựng lại ngăn thư mục của Outlook? Mục Yêu thích và các lối tắt trong ngăn thư mục sẽ mất; thư và thư mục không bị ảnh hưởng.",
                "Rebuild the Outlook folder pane? Favorites and shortcuts in the folder pane are lost; mail and folders are not affected.",
                "Dựng lại ngăn thư mục", "Rebuild Folder Pane")) return;
        }
        try
        {
            // The process is started through the shell and its handle disposed at once; the tool
            // is not waited on.
            Process.Start(new System.Diagnostics.ProcessStartInfo(path, args) { UseShellExecute = true })?.Dispose();
            if (act == "scanpst")
                ToolsSay("Đã mở SCANPST. Chọn tệp .pst / .ost rồi bấm Start; nên sao lưu tệp trước.", "SCANPST opened. Pick the .pst / .ost file and click Start; back the file up first.", _ok);
            else
                ToolsSay("Đã mở Outlook.", "Outlook opened.", _ok);
        }
        catch (Exception ex) { Diag.Log("OfficeTools", "Warn", "outlook " + act, ex); ToolsSay("Không mở được: " + Err(ex), "Could not open: " + Err(ex), _err); }
    }

    // ===== Tab 2 maintenance tools =====
    private static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    /// <summary>
    /// Both folder properties call GetFolderPath each time they are read.
    /// </summary>
    private static string RoamingData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// Every Process object from GetProcessesByName is disposed in finally, after the count has
    /// been taken.
    /// </summary>
    private static bool Running(string proc)
    {
        var ps = Process.GetProcessesByName(proc);
        try { return ps.Length > 0; }
        finally { foreach (var p in ps) p.Dispose(); }
    }

    /// <summary>Sao lưu một khóa registry ra .reg (reg.exe có sẵn Windows). Thiếu thư mục hoặc lỗi thì ném,
    /// để không bao giờ xóa mất thiết lập mà không giữ được bản lưu.</summary>
    private static void RegBackup(string key, string file)
    {
        // A key that RegExportArgs refuses throws, so callers treat it like a failed export and
        // delete nothing.
        var args = OfficeToolsLogic.RegExportArgs(key, file)
            ?? throw new IOException(L("khóa không được phép sao lưu", "key is not allowed for backup"));
        // reg.exe is taken from the system directory and run without a shell or window so its exit
        // code can be checked.
        var si = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "reg.exe"), args)
        { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(si)!;
        // Waits at most 30 seconds and then tries to kill the export; a failed kill is only
        // logged.
        if (!p.WaitForExit(30000))
            try { p.Kill(); } catch (Exception ex) { Diag.Silent("OfficeTools.RegBackup", ex); }
        // The backup counts only when reg.exe has exited with code 0 and the .reg file exists;
        // otherwise an IOException stops the caller before any delete.
        if (!p.HasExited || p.ExitCode != 0 || !File.Exists(file))
            throw new IOException(L("không sao lưu được registry, chưa xóa gì", "could not back up the registry, nothing was deleted"));
    }

    /// <summary>Send paths to the Recycle Bin with the shell's own dialog. STA off the UI thread;
    /// returns how many are really gone.</summary>
    private static Task<int> RecycleAsync(IReadOnlyList<string> paths)
    {
        // A dedicated STA background thread runs the shell delete dialogs, and the
        // TaskCompletionSource passes the count back to the awaiting caller.
        var tcs = new TaskCompletionSource<int>();
        var th = new Thread(() =>
        {
            int gone = 0;
            foreach (var p in paths)
            {
                try
                {
                    // Paths that no longer exist are skipped by continue and never counted, so the
                    // result can be lower than paths.Count.
                    if (Directory.Exists(p))
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(p, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
                    else if (File.Exists(p))
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(p, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing);
                    else continue;
                    // With UICancelOption.DoNothing a cancelled delete does not throw, so success
                    // is judged by checking that the path is really gone.
                    if (!Directory.Exists(p) && !File.Exists(p)) gone++;
                }
                catch (Exception ex) { Diag.Silent("OfficeTools.recycle", ex); }
            }
            // Per-path errors are caught and logged inside the loop, so the task ends with a count
            // rather than an exception.
            tcs.SetResult(gone);
        }) { IsBackground = true, Name = "OfficeRecycle" };
        // STA is set before Start, since the apartment state cannot be changed once the thread
        // runs.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        return tcs.Task;
    }

    // ~$name.ext is Office's lock file in the document folder: a stale one left by a crash or
    // power loss makes Office report "document is locked for editing". The ~$ copy holds
    // no edits, so recycling it is the accepted recovery; only ~$ files are moved.
    private void ClearLockFiles()
    {
        // Refuses while any Office app is running and names the apps in the message.
        string[] running = RunningOfficeApps();
        if (running.Length > 0)
        { ToolsSay("Đóng ứng dụng Office trước (" + string.Join(", ", running) + ") rồi bấm lại.", "Close Office apps first (" + string.Join(", ", running) + "), then try again.", _warn); return; }
        RunCardJob(_toolCur, async it =>
        {
            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Searches Desktop, Documents, Downloads and the two OneDrive folders named by
            // environment variables; those variables may be unset.
            string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.Combine(user, "Downloads"), Environment.GetEnvironmentVariable("OneDrive"), Environment.GetEnvironmentVariable("OneDriveCommercial") };
            // The search runs on the thread pool so walking the folders does not block the UI.
            var files = await Task.Run(() => OfficeToolsLogic.FindLockFiles(roots, 5));
            if (files.Count == 0) { CardSay(it, L("Không có tệp khoá nào còn sót.", "No leftover lock files."), _ok); return; }
            int done = await RecycleAsync(files);
            // The card shows success only when every lock file found was recycled; e.g. 3 of 4
            // gets the warning colour.
            CardSay(it, L($"Đã chuyển {done}/{files.Count} tệp khoá ~$ vào Thùng rác. Mở lại tài liệu sẽ không còn báo \"đang bị khoá\".", $"Moved {done}/{files.Count} ~$ lock files to the Recycle Bin. Documents no longer show \"locked for editing\"."), done == files.Count ? _ok : _warn);
        });
    }

    private void ClearTeamsCache()
    {
        // Running is passed as a method group, so any one running Teams process blocks the
        // clean-up.
        if (OfficeToolsLogic.TeamsProcs.Any(Running)) { ToolsSay("Thoát Teams trước (chuột phải biểu tượng Teams ở khay > Thoát) rồi bấm lại.", "Quit Teams first (right-click the Teams tray icon > Quit), then try again.", _warn); return; }
        // Only cache folders that exist are kept; with none left, the cache is reported empty and
        // no job starts.
        var dirs = OfficeToolsLogic.TeamsCacheDirs(LocalData, RoamingData).Where(Directory.Exists).ToList();
        if (dirs.Count == 0) { ToolsSay("Bộ nhớ đệm Teams đang trống.", "The Teams cache is already empty.", _ok); return; }
        RunCardJob(_toolCur, async it =>
        {
            int done = await RecycleAsync(dirs);
            // A shortfall means some folders stayed in place, which the message blames on files in
            // use.
            CardSay(it, done == dirs.Count ? L("Đã dọn bộ nhớ đệm Teams (vào Thùng rác). Mở Teams và đăng nhập lại nếu được hỏi.", "Teams cache cleared (moved to the Recycle Bin). Open Teams and sign in again if asked.")
                : L("Mới dọn được một phần bộ nhớ đệm Teams — có tệp đang dùng. Khởi động lại máy rồi thử lại.", "Only part of the Teams cache was cleared — some files are in use. Restart the PC and try again."), done == dirs.Count ? _ok : _warn);
        });
    }

    /// <summary>
    /// Sign-out first refuses while Office apps run, then confirms, then backs up and deletes the
    /// Identity key and recycles the identity folders.
    /// </summary>
    private void SignOutOffice()
    {
        string[] running = RunningOfficeApps();
        if (running.Length > 0)
        { ToolsSay("Đóng ứng dụng Office trước (" + string.Join(", ", running) + ") rồi bấm lại.", "Close Office apps first (" + string.Join(", ", running) + "), then try again.", _warn); return; }
        if (!AskTool("signout",
            "Đăng xuất mọi tài khoản khỏi Office? Lần mở sau Word, Excel… sẽ hỏi đăng nhập lại. Tài liệu không bị ảnh hưởng; thiết lập đăng nhập cũ được sao lưu .reg.",
            "Sign all accounts out of Office? Next time Word, Excel… ask you to sign in again. Documents are not affected; the old sign-in settings are backed up to .reg.",
            "Đăng nhập lại Office", "Sign In to Office Again")) return;
        RunCardJob(_toolCur, async it =>
        {
            // Chỉ sao lưu khi khóa còn tồn tại. Xuất một khóa không tồn tại khiến reg.exe báo
            // "Unable to find the specified registry key or value", làm thất bại cả thao tác.
            using (var idKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\16.0\\Common\\Identity"))
            {
                if (idKey != null)
                {
                    // The backup folder is timestamped like the per-app resets so earlier Identity
                    // backups are kept.
                    string bk = Path.Combine(AppPaths.Local, "OfficeBackup", "Identity-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                    Directory.CreateDirectory(bk);
                    // The export runs off the UI thread; if it throws, the lambda stops here and
                    // the delete below is never reached.
                    await Task.Run(() => RegBackup("Software\\Microsoft\\Office\\16.0\\Common\\Identity", Path.Combine(bk, "Identity.reg")));
                }
            }
            // Passing false makes deleting an absent Identity key a no-op instead of an error.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Office\\16.0\\Common\\Identity", false);
            // The recycle count is not checked, so the success message appears even if some
            // folders stayed.
            await RecycleAsync(OfficeToolsLogic.IdentityDirs(LocalData).Where(Directory.Exists).ToList());
            CardSay(it, L("Đã đăng xuất Office. Mở Word và đăng nhập lại bằng tài khoản Microsoft của bạn.", "Signed out of Office. Open Word and sign in again with your Microsoft account."), _ok);
        });
    }

    private void RebuildOst()
    {
        // Refuses while any OUTLOOK process is running, since an open Outlook holds the .ost
        // files.
        if (Running("OUTLOOK")) { ToolsSay("Đóng Outlook trước rồi bấm lại.", "Close Outlook first, then try again.", _warn); return; }
        // .ost is a rebuildable view of a server mailbox; an unsynced .ost holds real mail, so
        // rename instead of delete.
        string dir = Path.Combine(LocalData, "Microsoft", "Outlook");
        // GetFiles searches only the top level of the Outlook folder, not its subfolders.
        string[] osts = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.ost") : Array.Empty<string>();
        if (osts.Length == 0) { ToolsSay("Không có tệp .ost (tài khoản POP dùng .pst, hoặc Outlook chưa dùng trên máy này).", "No .ost file (POP accounts use .pst, or Outlook has not been used on this PC).", _ok); return; }
        // The confirmation shows the number of .ost files found.
        if (!AskTool("ol-ost", $"Dựng lại {osts.Length} tệp .ost? Outlook sẽ tải lại thư từ máy chủ (có thể lâu). Thư chưa kịp đồng bộ trong tệp cũ chỉ còn trong bản đổi tên.",
                $"Rebuild {osts.Length} .ost files? Outlook downloads mail from the server again (may take a while). Unsynced items stay only in the renamed old file.",
                "Dựng lại tệp .ost", "Rebuild .ost File")) return;
        int done = 0;
        foreach (var f in osts)
        {
            // Each file is renamed to the name OstBackupName builds from it and the current time;
            // a failed rename is logged and the loop moves on.
            try { File.Move(f, OfficeToolsLogic.OstBackupName(f, DateTime.Now)); done++; }
            catch (Exception ex) { Diag.Log("OfficeTools", "Warn", "ost", ex); }
        }
        // done == osts.Length picks the OK or warning colour, so a partly renamed set is reported
        // as such.
        ToolsSay($"Đã đổi tên {done}/{osts.Length} tệp .ost (bản cũ giữ ở {dir}). Mở Outlook để tải lại thư.", $"Renamed {done}/{osts.Length} .ost files (old copies kept in {dir}). Open Outlook to download mail again.", done == osts.Length ? _ok : _warn);
    }

    private void OpenMailProfiles()
    {
        string? dir = OfficeDeployService.Office16Dir();
        // MLCFG32.CPL is looked for only in the Office16 folder; a null folder counts as not
        // installed.
        string? cpl = dir == null ? null : Path.Combine(dir, "MLCFG32.CPL");
        if (cpl == null || !File.Exists(cpl)) { ToolsSay("Không thấy MLCFG32.CPL (Outlook chưa cài).", "MLCFG32.CPL was not found (Outlook is not installed).", _warn); return; }
        try
        {
            // The applet path is quoted before being passed to control.exe, so a path with spaces
            // stays one argument.
            Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "control.exe"), "\"" + cpl + "\"") { UseShellExecute = true })?.Dispose();
            ToolsSay("Đã mở hộp Mail. Bấm \"Show Profiles\" để thêm hoặc xoá hồ sơ Outlook.", "Mail opened. Click \"Show Profiles\" to add or remove Outlook profiles.", _ok);
        }
        catch (Exception ex) { Diag.Log("OfficeTools", "Warn", "mlcfg", ex); ToolsSay("Không mở được: " + Err(ex), "Could not open: " + Err(ex), _err); }
    }

    private void OpenDefaultApps()
    {
        // The ms-settings: URI opens only through the shell, hence UseShellExecute; a failure is
        // logged and reported.
        try { Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true })?.Dispose(); ToolsSay("Đã mở Ứng dụng mặc định. Gõ Word (hoặc Excel, PowerPoint) vào ô tìm rồi đặt làm mặc định.", "Default apps opened. Type Word (or Excel, PowerPoint) in the search box and set it as default.", _ok); }
        catch (Exception ex) { Diag.Log("OfficeTools", "Warn", "defaultapps", ex); ToolsSay("Không mở được: " + Err(ex), "Could not open: " + Err(ex), _err); }
    }
}
