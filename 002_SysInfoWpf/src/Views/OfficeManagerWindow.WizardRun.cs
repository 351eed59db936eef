/*
 * Runs the Office wizard from picked apps through a review page to a running install with live
 * progress. GoNext or QuickInstall fill the review (FillReview, Conflicts), StartInstall validates
 * and stores _request, and RunAsync then runs OfficeDeployService. While it runs, OnProgress and a
 * one-second OnRunTick timer update shared fields (_stage, _dlPct, _instPct, _officeBase,
 * _officeNow), and PaintRun and PaintStage render them. Percentages are estimates from network
 * byte counts and Office file growth. They are held at 99 or below until a final result sets them
 * to 100.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Office;
using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Views;

internal sealed partial class OfficeManagerWindow
{
    /// <summary>
    /// Yields localized warnings about conditions that block an install, up to three (MSI Office,
    /// architecture mismatch, open Office apps). It yields nothing when detection has not run
    /// (_installed is null) or recorded an error.
    /// </summary>
    IEnumerable<string> Conflicts()
    {
        var o = _installed;
        if (o is null || o.Error.Length > 0) yield break;
        // Fires on either a listed MSI product or an Msi/Both kind, so an MSI kind with an empty
        // product list still warns, with an empty list in the parentheses.
        if (o.MsiProducts.Count > 0 || o.Kind is OfficeInstallKind.Msi or OfficeInstallKind.Both)
            yield return L($"Máy có Office bản MSI ({string.Join(", ", o.MsiProducts)}). Bản MSI không cài chung được với bản Office cài qua mạng (Microsoft 365, Office 2016 trở lên); hãy tự gỡ bản MSI trong Cài đặt → Ứng dụng trước khi cài.",
                $"This PC has MSI Office ({string.Join(", ", o.MsiProducts)}). MSI Office cannot coexist with online-installed Office (Microsoft 365, Office 2016 or later); remove the MSI version yourself in Settings → Apps before installing.");
        // want is the resolved bitness string from the selected Arch, OS bitness and installed
        // Office; ArchConflictText compares it against "64".
        var want = OfficeConfigXml.ResolveArch(Arch, _os64, o);
        if (OfficeDeployLogic.ArchConflict(o, want)) yield return ArchConflictText(want);
        if (o.RunningApps.Count > 0)
            yield return L($"Office đang mở: {string.Join(", ", o.RunningApps)}. Hãy lưu và đóng trước khi cài.",
                $"Office is running: {string.Join(", ", o.RunningApps)}. Save your work and close it before installing.");
    }

    static string ArchConflictText(string want)
    {
        // Treats bitness as two-valued: any want other than "64" makes have "64". For example,
        // want "32" gives have "64", and the text suggests choosing 64-bit.
        var have = want == "64" ? "32" : "64";
        return L($"Office trên máy là {have}-bit nhưng đang chọn {want}-bit. Không cài được khác kiến trúc khi bản cũ còn trên máy; chọn {have}-bit hoặc tự gỡ bản cũ trước.",
            $"Installed Office is {have}-bit but {want}-bit is selected. A different architecture cannot be installed while the old one is present; choose {have}-bit or remove the old version yourself first.");
    }

    async Task PaintDiskInfoAsync()
    {
        // Each call takes a new generation number, and only the newest call may paint, so a slow
        // lookup for an older path cannot overwrite a newer result.
        var gen = ++_diskGen;
        var dir = _cacheDir.Text.Trim();
        // The folder text is read on the UI thread first; only the drive query runs on the thread
        // pool.
        var text = await Task.Run(() => DiskText(dir));
        if (gen == _diskGen) _diskInfo.Text = text;   // user may have typed since
    }

    static string DiskText(string dir)
    {
        try
        {
            // Any exception here (invalid characters, a drive that is not ready, and so on) ends
            // in the catch and shows the invalid-path message instead of throwing.
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            // A path with no root produces an empty disk line.
            if (string.IsNullOrEmpty(root)) return "";
            var free = new DriveInfo(root).AvailableFreeSpace;
            var fmt = StorageToolsService.FormatBytes(free);
            // The threshold is 10 GiB (10,737,418,240 bytes); a drive with 8 GB free gets the "may
            // not be enough" wording.
            return free < 10L * 1024 * 1024 * 1024
                ? L($"Ổ {root} còn trống {fmt} — có thể không đủ (nên còn ít nhất 10 GB).",
                    $"Drive {root} has {fmt} free — may not be enough (at least 10 GB recommended).")
                : L($"Ổ {root} còn trống {fmt}.", $"Drive {root} has {fmt} free.");
        }
        catch { return L("Đường dẫn thư mục không hợp lệ.", "The folder path is not valid."); }
    }

    void BrowseDir()
    {
        var dlg = new OpenFolderDialog
        {
            Title = L("Chọn thư mục tải bộ cài Office", "Choose the folder for Office downloads"),
        };
        // The owner is the window holding _tabs, falling back to this window; only a confirmed
        // dialog (true) changes the folder text.
        if (dlg.ShowDialog(Window.GetWindow(_tabs) ?? this) == true) _cacheDir.Text = dlg.FolderName;
    }

    /// <summary>Mở trang chính thức nơi lấy bộ cài.</summary>
    void OpenPortal()
    {
        var product = Product;
        // With no product or an empty portal URL, nothing happens.
        if (product is null || product.PortalUrl.Length == 0) return;
        // UseShellExecute lets the shell open the URL; a failure is shown in the status line
        // rather than thrown.
        try { Process.Start(new ProcessStartInfo(product.PortalUrl) { UseShellExecute = true }); }
        catch (Exception ex) { _status.Text = L("Không mở được trang: " + Diag.UserReason(ex), "Could not open the page: " + Diag.UserReason(ex)); }
    }

    /// <summary>
    /// Nothing is persisted while _restoring, so loading values into controls does not write them
    /// back. When a plan is loaded and PlanKey returns non-null for the key, the plan is
    /// re-snapshotted instead of writing global Prefs.
    /// </summary>
    void Save<TV>(string key, TV value)
    {
        if (_restoring) return;
        if (_plan is not null && PlanKey(key) is not null) { SnapshotPlan(); return; }
        Prefs.Set(key, value);
    }
    void SaveApps() => Save("office.apps", SelectedApps().Select(a => a.ToString()).ToArray());
    /// <summary>
    /// Keeps only enabled and checked add-ons, the same filter as SelectedAddOns.
    /// </summary>
    void SaveAddOns() => Save("office.addons", _addOns.Where(kv => kv.Value.IsEnabled && kv.Value.IsChecked == true)
        .Select(kv => kv.Key).ToArray());

    /// <summary>
    /// Linear search comparing Tag with object.Equals, so boxed values match by value; returns -1
    /// when nothing matches or an item is not a ComboBoxItem.
    /// </summary>
    static int IndexOfTag(ComboBox cb, object tag)
    {
        for (var i = 0; i < cb.Items.Count; i++)
            if (Equals((cb.Items[i] as ComboBoxItem)?.Tag, tag)) return i;
        return -1;
    }

    /// <summary>
    /// Acts only when the current page's primary button is enabled, so callers such as QuickInstall
    /// cannot skip that page's own enabling rules; on other steps it does nothing.
    /// </summary>
    void GoNext()
    {
        if (_step == OfficeWizardStep.Pick && _bar.Primary.IsEnabled)
        {
            FillReview();
            Show(OfficeWizardStep.Review);
        }
        else if (_step == OfficeWizardStep.Review && _review.Primary.IsEnabled)
        {
            StartInstall();
        }
    }

    void GoBack()
    {
        // Refuses while Busy or when CanBack rejects the step; going back always lands on Pick.
        if (Busy || !OfficeWizardLogic.CanBack(_step)) return;
        Show(OfficeWizardStep.Pick);
    }

    /// <summary>Quick path: one click takes the user from the picked apps to a started install.
    /// The license terms are confirmed once and remembered; everything else goes through the Review page.</summary>
    void QuickInstall()
    {
        // QuickPath picks Disabled, Review, AskTerms or, by falling through, an immediate install,
        // from the product, app count and whether terms were accepted before.
        var path = OfficeWizardLogic.QuickPath(
            Product, SelectedApps().Count, Prefs.Get("office.terms_ok", false));
        if (path == OfficeWizardLogic.QuickInstall.Disabled) return;
        // The Review case goes through GoNext, which still requires Pick's primary button to be
        // enabled.
        if (path == OfficeWizardLogic.QuickInstall.Review) { GoNext(); return; }
        if (path == OfficeWizardLogic.QuickInstall.AskTerms)
        {
            if (!AskYes(Profile.OfficeLicense.Item1 + ".\n\nQA98 hỗ trợ tải và cài đặt Microsoft Office từ nguồn chính thức. Bạn cần có giấy phép Microsoft phù hợp để sử dụng các tính năng yêu cầu bản quyền. Điều khoản sử dụng do Microsoft hiển thị — bạn tự đọc và chấp nhận.",
                Profile.OfficeLicense.Item2 + ".\n\nQA98 helps you download and install Microsoft Office from the official source. You need a suitable Microsoft license to use features that require one. Microsoft shows its license terms — you read and accept them yourself.",
                "Đồng ý điều khoản", "Accept Terms", MessageBoxImage.Question)) return;
            // Stored only after a Yes, so later quick installs skip the dialog.
            Prefs.Set("office.terms_ok", true);
        }
        // FillReview resets Agree to false, so setting it true must come afterwards;
        // StartInstall's CanStart checks it.
        FillReview();
        Show(OfficeWizardStep.Review);
        _review.Agree.IsChecked = true;   // the click above is the confirmation
        StartInstall();
    }

    void FillReview()
    {
        var product = Product;
        // With no product or no enabled selected app, it returns early and leaves the previous
        // review content in place.
        var apps = _appItems.Where(i => i.Selected && i.Enabled).ToList();
        if (product is null || apps.Count == 0) return;
        _review.Agree.IsChecked = false;   // a new review always starts unconfirmed
        _review.SetPicked(apps, _downloadOnly.IsChecked == true
            ? L("Tải về", "Download") : L("Cài đặt", "Install"));
        _review.Title.Text = L(
            $"Xem lại: {product.NameVi} · {apps.Count} ứng dụng",
            $"Review: {product.NameEn} · {apps.Count} apps");
        // The estimate here passes a single language; the running meter later uses the request's
        // language count.
        _reviewSize.Text = L(
            "Dung lượng tải ước tính: khoảng " + StorageToolsService.FormatBytes(
                OfficeWizardLogic.DownloadEstimateBytes(1, SelectedAddOns().Count)) + ". Microsoft không báo trước tổng dung lượng nên đây là ước lượng.",
            "Estimated download: about " + StorageToolsService.FormatBytes(
                OfficeWizardLogic.DownloadEstimateBytes(1, SelectedAddOns().Count)) + ". Microsoft does not report the total size in advance, so this is an estimate.");

        var warns = new List<string>();
        // Matches only a detection with no error and some Office kind; version and platform are
        // joined and trimmed so missing parts leave no stray spaces.
        if (_installed is { Error.Length: 0, Kind: not OfficeInstallKind.None } o)
        {
            var ver = (o.Version + " " + o.Platform).Trim();
            warns.Add(ver.Length > 0
                ? L($"Máy đang có Office {ver}. Muốn thay hẳn bản cũ thì gỡ trước ở mục Công cụ.",
                    $"Office {ver} is already on this PC. To replace it completely, uninstall it first in Toolbox.")
                : L("Máy đang có Office. Muốn thay hẳn bản cũ thì gỡ trước ở mục Công cụ.",
                    "Office is already on this PC. To replace it completely, uninstall it first in Toolbox."));
        }
        // Conflict warnings follow the existing-Office note, one per line; the warning panel
        // collapses when the list is empty.
        warns.AddRange(Conflicts());
        _reviewWarnText.Text = string.Join(Environment.NewLine, warns);
        _reviewWarn.Visibility = warns.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Clears a validation error left by an earlier StartInstall attempt.
        _configError.Visibility = Visibility.Collapsed;
        _review.Scroll.ScrollToTop();
    }

    List<string> SelectedAddOns() =>
        _addOns.Where(kv => kv.Value.IsEnabled && kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();

    /// <summary>Builds and validates the request; on a validation error it shows the reason and stays on the Review page.</summary>
    void StartInstall()
    {
        var product = Product;
        var apps = SelectedApps();
        // When CanStart fails, nothing is shown; the method just returns.
        if (!OfficeWizardLogic.CanStart(product, apps.Count, _volume.IsChecked == true,
            _review.Agree.IsChecked == true)) return;
        // The casts expect _lang to have a selected ComboBoxItem with a string Tag; the channel is
        // sent as "" while the channel combo is disabled.
        var request = OfficeWizardLogic.BuildRequest(
            product, apps,
            (string)((ComboBoxItem)_lang.SelectedItem).Tag,
            Arch, _cacheDir.Text, _keepCache.IsChecked == true,
            _volume.IsChecked == true,
            _deployChannel.IsEnabled ? (string)((ComboBoxItem)_deployChannel.SelectedItem).Tag : "",
            SelectedAddOns(), _downloadOnly.IsChecked == true);
        // The architecture check runs only after validation passes and only for real installs,
        // because a download-only request does not install over existing Office.
        var code = OfficeConfigXml.Validate(request, _os64, out var detail);
        var want = OfficeConfigXml.ResolveArch(request.Arch, _os64, _installed);
        if (code == OfficeErrorCode.None && !request.DownloadOnly
            && OfficeDeployLogic.ArchConflict(_installed, want))
        { code = OfficeErrorCode.WrongArchitecture; detail = ArchConflictText(want); }
        if (code != OfficeErrorCode.None)
        {
            var err = OfficeErrorCatalog.Describe(code);
            // Builds "[id] title", then adds the detail and the fix text on their own lines, each
            // only when non-empty.
            _configError.Text = L($"[{err.Id}] {err.TitleVi}", $"[{err.Id}] {err.TitleEn}")
                + (detail.Length > 0 ? "\n" + detail : "")
                + ((Pick(err.FixVi, err.FixEn) is { Length: > 0 } fix) ? "\n" + fix : "");
            _configError.Visibility = Visibility.Visible;
            _review.Scroll.ScrollToTop();
            return;
        }
        // _request is set only after validation passes; RunAsync is started without awaiting, so
        // the click handler returns at once.
        _request = request;
        RunAsync();
    }

    async Task RunAsync()
    {
        // Guards against a second start while the Running page is already shown.
        if (_request is null || _step == OfficeWizardStep.Running) return;
        // Only one Office operation may run at a time — refuse rather than start a second one.
        if (ToolsBusy)
        {
            _configError.Text = L("Đang có thao tác Office khác chạy — chờ xong rồi thử lại.",
                "Another Office operation is running — wait until it finishes, then try again.");
            _configError.Visibility = Visibility.Visible;
            return;
        }
        // Resets all run state. _officeBase = -1 marks the baseline as not yet measured, so
        // OnRunTick skips Office file sampling until it is set.
        _failDetail = "";
        Show(OfficeWizardStep.Running);
        LockTabs(true);
        _stage = OfficeStage.CheckSystem;
        foreach (var s in Stages) PaintStage(s);
        _log.Clear(); _techLog.Clear();
        _bar3.IsIndeterminate = false; _bar3.Value = 0;
        _bytes.Text = "";
        _runStart = DateTime.Now;
        _meterClock.Restart();
        _meter.Start(NetBytes(), 0);
        _officeBase = -1; _dlPct = _instPct = 0;
        // The baseline size is measured off the UI thread, and the continuation runs on the UI
        // context so the fields are written there.
        _ = Task.Run(OfficeFilesBytes).ContinueWith(t =>
        {
            _officeBase = t.Result; _officeNow = t.Result;   // no growth until ODT starts
        }, TaskScheduler.FromCurrentSynchronizationContext());
        // The timer is created once and reused; removing the handler before adding it keeps
        // exactly one OnRunTick subscription across repeated runs.
        _runTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _runTimer.Tick -= OnRunTick;
        _runTimer.Tick += OnRunTick;
        _runTimer.Start();
        PaintRun();
        _runPage.Stop.IsEnabled = true;
        _cts = new CancellationTokenSource();
        // Progress created on the UI thread posts OnProgress back to that thread.
        var progress = new Progress<OfficeProgress>(OnProgress);
        OfficeRunResult result;
        // Cancellation becomes a Cancelled result, and any other exception is logged and becomes
        // Unknown with the exception text as the tech log. The finally block always disposes the
        // token source and sets it to null, so CancelRun becomes a no-op afterwards.
        try { result = await new OfficeDeployService(_detector).RunAsync(_request, progress, _cts.Token); }
        catch (OperationCanceledException) { result = new OfficeRunResult { Error = OfficeErrorCode.Cancelled }; }
        catch (Exception ex) { Diag.Log("Office", "Error", "RunAsync", ex); result = new OfficeRunResult { Error = OfficeErrorCode.Unknown, TechLog = ex.ToString() }; }
        finally { _cts.Dispose(); _cts = null; _runTimer?.Stop(); }

        AppTelemetryService.TrackOfficeInstall(_request, result);

        if (result.TechLog.Length > 0) _techLog.AppendText(result.TechLog + "\n");
        // The result flags snap the bars to 100, since the running estimates stop at 99.
        if (result.Downloaded) _dlPct = 100;
        if (result.Installed) _instPct = 100;
        _meter.Finish();
        PaintRun();
        ShowResult(result);
        LockTabs(false);
        // MarkFlow(3) runs only on success; detection and inventory are then refreshed so the
        // window reflects what is now installed.
        if (result.Error == OfficeErrorCode.None) MarkFlow(3);
        await DetectAsync();
        LoadInventoryAsync(force: false);
    }

    void OnProgress(OfficeProgress p)
    {
        // _stage only moves forward by index in Stages, so a late report for an earlier stage
        // cannot undo OnRunTick's own move to Install.
        if (Array.IndexOf(Stages, p.Stage) > Array.IndexOf(Stages, _stage))
        {
            _stage = p.Stage;
            foreach (var s in Stages) PaintStage(s);
        }
        // Exact byte counts during download feed the meter. Any later stage, or Failed/Cancelled,
        // finishes the meter, but download is set to 100 only when the run did not fail or cancel.
        if (p.Stage == OfficeStage.DownloadOffice && p.BytesDone is { } exact)
            _meter.Report(exact, p.BytesPerSecond);
        else if (p.Stage is OfficeStage.Failed or OfficeStage.Cancelled
            || Array.IndexOf(Stages, p.Stage) > Array.IndexOf(Stages, OfficeStage.DownloadOffice))
        {
            if (p.Stage is not (OfficeStage.Failed or OfficeStage.Cancelled)) _dlPct = 100;
            _meter.Finish();
        }
        PaintRun();
        var detail = Pick(p.DetailVi, p.DetailEn);
        // Keeps the latest non-empty detail from a Failed or Cancelled report.
        if (detail.Length > 0 && p.Stage is OfficeStage.Failed or OfficeStage.Cancelled) _failDetail = detail;
        if (detail.Length > 0)
        {
            // Each user-visible detail is logged with a local HH:mm:ss timestamp.
            _log.AppendText($"{DateTime.Now:HH:mm:ss}  {detail}\n");
            _log.ScrollToEnd();
        }
        if (p.TechLine.Length > 0)
        {
            _techLog.AppendText(p.TechLine + "\n");
            _techLog.ScrollToEnd();
        }
    }

    void OnRunTick(object? sender, EventArgs e)
    {
        // Feeds the meter the cumulative adapter byte count with the elapsed seconds.
        _meter.Sample(NetBytes(), _meterClock.Elapsed.TotalSeconds);
        // While downloading, estimate progress from the measured bytes, but never report 100 early.
        var dlStage = _stage is OfficeStage.DownloadOffice or OfficeStage.Install;
        // If DownloadEstimate returned 2,000,000,000 and the meter had counted 1,000,000,000
        // bytes, this gives 50. Math.Max keeps the value from moving backwards.
        if (dlStage && _dlPct < 100 && !_meter.Finished)
            _dlPct = Math.Max(_dlPct, Math.Min(99, 100.0 * _meter.Bytes / DownloadEstimate()));
        // .Seconds is only the 0–59 seconds part of the elapsed time, so a measurement starts
        // about every third tick. It requires a baseline to exist and no measurement to be in
        // flight.
        if (dlStage && _officeBase >= 0 && !_officeMeasuring && (DateTime.Now - _runStart).Seconds % 3 == 0)
        {
            _officeMeasuring = true;
            _ = Task.Run(OfficeFilesBytes).ContinueWith(t =>
            {
                _officeMeasuring = false;
                _officeNow = t.Result;
                // Growth above the baseline divided by the estimate, clamped to 0–99 and never
                // decreasing: 500 MB of growth against a 2,000 MB estimate gives 25.
                _instPct = Math.Max(_instPct, Math.Min(99,
                    100.0 * Math.Max(0L, _officeNow - _officeBase) / InstallEstimate()));
                // Progress.Report can arrive late; direct evidence of growth means ODT really is installing.
                if (_stage == OfficeStage.DownloadOffice && _request?.DownloadOnly == false
                    && _officeNow - _officeBase > 100L * 1024 * 1024)
                {
                    _stage = OfficeStage.Install;
                    foreach (var s in Stages) PaintStage(s);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        PaintRun();
    }

    /// <summary>Expected download in bytes for the requested languages and add-ons.</summary>
    long DownloadEstimate() => OfficeWizardLogic.DownloadEstimateBytes(
        _request?.Languages.Count ?? 1, _request?.AddOns.Count ?? 0);

    /// <summary>Rough amount that will land on disk — taken as the download estimate.</summary>
    long InstallEstimate() => DownloadEstimate();

    void PaintRun()
    {
        // Values of 100 or more show as exactly "100 %"; lower values are truncated with "about",
        // so 99.7 shows as "about 99 %".
        static string fmt(double v) => v >= 100 ? "100 %" : L($"khoảng {(int)v} %", $"about {(int)v} %");
        var dlOnly = _request?.DownloadOnly == true;
        // An install averages both phases: download 100 and install 40 give 70. The bar never
        // moves backwards because of the Math.Max below.
        var total = dlOnly ? _dlPct : (_dlPct + _instPct) / 2;
        _bar3.Value = Math.Max(_bar3.Value, total);
        var sec = (int)(DateTime.Now - _runStart).TotalSeconds;
        // Shown may return null bytes or rate; each missing part is left out of the line.
        var (netBytes, netRate) = _meter.Shown(DownloadEstimate());
        var got = netBytes is { } nb ? StorageToolsService.FormatBytes(nb) : "";
        var speed = netRate is { } nr ? StorageToolsService.FormatBytes((long)nr) : "";
        var rate = speed.Length > 0 ? L(speed + "/giây", speed + "/s") : "";
        var netLine = (got.Length > 0 ? $"   ·   {got}" : "")
                    + (rate.Length > 0 ? $"   ·   {rate}" : "");
        _dlLine.Text = L("Tải về: " + fmt(_dlPct) + netLine, "Download: " + fmt(_dlPct) + netLine);
        _instLine.Text = L("Cài đặt: " + fmt(_instPct), "Install: " + fmt(_instPct));
        _instLine.Visibility = dlOnly ? Visibility.Collapsed : Visibility.Visible;
        // Elapsed time splits into minutes and seconds: 125 s shows as 2 min 5 s.
        _bytes.Text = L(
            $"Đã chạy {sec / 60} phút {sec % 60} giây. Microsoft không báo tổng dung lượng nên % là ước lượng.",
            $"Running for {sec / 60} min {sec % 60} s. Microsoft does not report the total size, so % is an estimate.");
    }

    /// <summary>Total received bytes across the adapters that count for the download meter.</summary>
    static long NetBytes()
    {
        // Sums received bytes over the adapters CountsForDownload accepts. On an exception it logs
        // silently and returns whatever was summed before the failure.
        long t = 0;
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                if (OfficeDeployLogic.CountsForDownload(nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up,
                    nic.NetworkInterfaceType, nic.Name, nic.Description))
                    t += nic.GetIPStatistics().BytesReceived;
        }
        catch (Exception ex) { Diag.Silent("Office.NetBytes", ex); }
        return t;
    }

    void PaintStage(OfficeStage s)
    {
        // Earlier stages get ✓, the current one ►, and later ones ○; once at Done, the current row
        // also gets ✓.
        var curIdx = Array.IndexOf(Stages, _stage);
        var idx = Array.IndexOf(Stages, s);
        var mark = idx < curIdx || (_stage == OfficeStage.Done && idx == curIdx) ? "✓"
            : idx == curIdx ? "►" : "○";
        var tb = _stageRows[s];
        tb.Text = mark + "  " + StageName(s);
        // At Done, every row takes the _ok colour; otherwise only earlier rows do.
        tb.Foreground = idx < curIdx || _stage == OfficeStage.Done ? _ok : idx == curIdx ? _accent : _sub;
        tb.FontWeight = idx == curIdx ? FontWeights.SemiBold : FontWeights.Normal;
    }

    void CancelRun()
    {
        // Does nothing when no run is active. Cancel only signals; RunAsync's catch turns it into
        // a Cancelled result, and disabling Stop prevents repeated requests.
        if (_cts is null) return;
        _cts.Cancel();
        _runPage.Stop.IsEnabled = false;
        _status.Text = L("Đang hủy — chờ tiến trình dừng hẳn…", "Cancelling — waiting for the process to stop…");
    }
}
