/*
 * Closes the install hub window and keeps its long-running work in check. Closing first goes
 * through ConfirmClose: when installs, uninstalls, New PC setup or Office work are busy, the user
 * can hide the window and let the work run on, stop everything, or go back. While the window is
 * hidden, NoteBackgroundWork records which kinds of work ran, and CloseIfDrainedInBackground later
 * either re-shows a page that needs attention or closes for real. The static helpers expose the
 * same checks for app exit and restart, and the rest loads icons, builds small card visuals and
 * prepares uninstall lists and leftover scans.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System;
using System.Diagnostics;
using SysInfoWpf.Services;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Documents;
using Install = SysInfoWpf.Services.SoftwareCenter.Install;
using Uninstall = SysInfoWpf.Services.Uninstall;
using Wizard = SysInfoWpf.Services.Wizard;
using NewPc = SysInfoWpf.Services.NewPc;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    /// <summary>
    /// With killRunning false, only the prefetch and gate tokens are cancelled, so the running
    /// installer, winget call and uninstall keep going while the waiting queue is emptied.
    /// </summary>
    private void StopQueue(bool killRunning = true)
    {
        if (killRunning) _directCts?.Cancel();
        _prefetchCts?.Cancel();
        _prefetchCts = null;
        if (killRunning) _wingetCts?.Cancel();
        if (killRunning) CancelRemove();
        if (killRunning) StopItem();
        try
        {
            // The gate source may already be disposed, so cancelling can throw
            // ObjectDisposedException, which is ignored here.
            _gateCts?.Cancel();
        }
        catch (ObjectDisposedException) { }
        // Every item is dequeued, but only items still Queued are reset. Each reset item lowers
        // _queueTotal by one, leaves _batch and is finished through JobFinish. Items in any other
        // state simply drop out of the queue.
        while (_queue.Count > 0)
        {
            var item = _queue.Dequeue();
            if (item.State == ItemState.Queued)
            {
                item.State = ItemState.Idle;
                item.Locale = null;
                _queueTotal--;
                _batch.Remove(item);
                JobFinish(item);
            }
        }
        RenderStates();
        UpdateOverall();
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        // The window closes only when ConfirmClose agrees. The wizard and New PC services are told
        // to stop or wind down only after that.
        e.Cancel = !ConfirmClose();
        if (e.Cancel) return;
        _unWiz?.StopAll();
        _newPc?.HostClosing();
    }
    /// <summary>
    /// Also reads the static OfficeDeployService flag, so Office work started outside this window
    /// still counts as busy.
    /// </summary>
    private bool AnyWorkBusy => AppsBusy || (_unWiz?.IsRunning == true) || _newPc?.Busy == true || _office?.IsBusy == true || OfficeDeployService.IsOfficeBusy;

    private bool ConfirmClose()
    {
        // _forceClose lets a Close call that was already decided pass without asking again.
        if (_forceClose) return true;
        var officeBusy = _office?.IsBusy == true;
        var busy = AnyWorkBusy;
        if (!busy) return true;
        // Reaching here means a close was requested while the window was hidden with work still
        // running. The queue is dropped without killing running work, and the close goes ahead.
        if (_hiddenInBackground)
        {
            _hiddenInBackground = false;
            _forceClose = true;
            StopQueue(false);
            return true;
        }
        var what = new List<string>();
        if (AppsBusy)
        {
            var running = _running?.State == ItemState.Running ? _running
                : _apps.FirstOrDefault(x => x.State == ItemState.Running);
            what.Add(running != null ? L("cài " + running.Name, "installing " + running.Name)
                : L("cài các ứng dụng", "installing the apps"));
        }
        if (_unWiz?.IsRunning == true) what.Add(L("gỡ phần mềm", "uninstalling apps"));
        if (_newPc?.Busy == true) what.Add(L("thiết lập máy mới", "New PC setup"));
        if (officeBusy) what.Add(L("cài / gỡ Microsoft Office", "Microsoft Office install / uninstall"));
        var step = string.Join(", ", what);
        var officeMore = L("Microsoft Office đang cài / gỡ. Bấm Hủy trong phần Office và chờ dừng hẳn rồi mới đóng.",
            "Microsoft Office is installing / uninstalling. Press Cancel in the Office section and wait until it stops before closing.");
        var msg = L("Đang chạy: " + step + ". Bạn muốn làm gì?\n\n" +
            "• Chạy ngầm: cửa sổ đóng lại, EVVOVO làm tiếp mọi việc đang chạy; kết quả ghi vào Lịch sử cài đặt.\n" +
            "• Dừng hết và đóng: bỏ các mục đang chờ, kết thúc trình cài đang chạy (kể cả khi nó bị treo) rồi đóng ngay; trình gỡ đang mở tự chạy nốt. Trình cài dừng giữa chừng có thể để lại bản cài dở.",
            "Running: " + step + ". What do you want to do?\n\n" +
            "• Run in background: the window closes and EVVOVO keeps everything running; results go to the install history.\n" +
            "• Stop all and close: drop the waiting items, end the running installer (even if it is stuck) and close right away; an open uninstaller finishes on its own. An installer stopped midway may leave a partial install.")
            + (officeBusy ? "\n\n" + officeMore : "");
        // During a restart request the restart note comes first, so the user sees that both
        // non-stop choices delay the restart.
        if (_restartAsk)
            msg = L("EVVOVO sắp khởi động lại. Chọn \"Chạy ngầm\" hoặc \"Quay lại\" thì EVVOVO chưa khởi động lại lúc này.",
                "EVVOVO is about to restart. Choose \"Run in Background\" or \"Go Back\" to keep EVVOVO running for now.") + "\n\n" + msg;
        // When CloseAsk is set, it replaces the dialog and must return Yes, No or another result
        // in the same way.
        var r = CloseAsk != null ? CloseAsk(msg)
            : AppDialog.Choice(this, msg,
            Title,
            yes: L("Chạy ngầm, đóng cửa sổ", "Run in Background, Close"),
            no: L("Dừng hết và đóng", "Stop All and Close"),
            cancel: L("Quay lại", "Go Back"), icon: MessageBoxImage.Question);
        // Any result other than Yes or No, including dismissing the dialog, is treated as Cancel.
        var choice = r == MessageBoxResult.Yes ? Install.CloseChoice.RunInBackground
            : r == MessageBoxResult.No ? Install.CloseChoice.StopAllAndClose : Install.CloseChoice.Cancel;
        var action = HubWorkLogic.Close(busy, officeBusy, choice);
        // HubWorkLogic.Close turns the busy state and the user's choice into the final action.
        // Stop-all may therefore not always close at once.
        if (action == Install.CloseAction.StopAndClose)
        {
            StopAllForClose();
            return true;
        }
        if (action == Install.CloseAction.Hide)
        {
            _hiddenInBackground = true;
            // The background flags start clean at each hide, so the later attention check covers
            // only work seen from this hide onward.
            _bgApps = _bgUn = _bgNewPc = _bgOffice = false;
            NoteBackgroundWork();
            Hide();
            if (_newPc != null)
            {
                // Removing the handler before adding it keeps hiding more than once from
                // subscribing it twice.
                _newPc.RunChanged -= CloseIfDrainedInBackground;
                _newPc.RunChanged += CloseIfDrainedInBackground;
            }
            // Hiding returns false, so the Closing event is cancelled and the window stays alive
            // while hidden.
            return false;
        }
        // Stop-all did not close here because Office is busy. The user is told to cancel Office
        // from its own section first.
        if (officeBusy && choice == Install.CloseChoice.StopAllAndClose)
            AppDialog.Show(this, officeMore, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// The flags are only ever ORed, so work seen busy at any moment while hidden stays recorded
    /// until the next hide resets them.
    /// </summary>
    private void NoteBackgroundWork()
    {
        if (!_hiddenInBackground) return;
        _bgApps |= AppsBusy;
        _bgUn |= _unWiz?.IsRunning == true || _unBusy;
        _bgNewPc |= _newPc?.Busy == true;
        _bgOffice |= _office?.IsBusy == true;
    }

    private void StopAllForClose()
    {
        // _running is read before StopQueue so the item that was running can still be marked
        // afterwards.
        var running = _running;
        StopQueue();
        // An item still shown as Running after the stop is recorded as failed with exit code 1602
        // and a stopped-on-request result. JobFinish then completes its record.
        if (running != null && running.State == ItemState.Running)
        {
            running.State = ItemState.Failed;
            running.ResultOk = false;
            running.ExitCode = 1602;
            running.SetResult(() => L("Đã dừng theo yêu cầu (đóng cửa sổ khi đang cài)",
                "Stopped on request (window closed during install)"));
            JobFinish(running);
        }
        // Set last, so the Close that follows passes ConfirmClose straight away.
        _forceClose = true;
    }

    private void CloseIfDrainedInBackground()
    {
        NoteBackgroundWork();
        // Nothing happens until HubCloseLogic reports drained. Busy here also covers the uninstall
        // flag and batch items still pending in the background.
        if (!Install.HubCloseLogic.CloseWhenDrained(_hiddenInBackground, AnyWorkBusy || _unBusy || _batch.Any(x => x.BgPending))) return;
        // Each flag passed on combines "this kind ran in the background" with an outcome worth
        // showing. Examples are failed, unverified or reboot-needing installs, uninstall
        // leftovers, reboots or failures, New PC tasks needing a reboot or action, and any Office
        // work.
        var attention = HubWorkLogic.AttentionPage(
            _bgApps && _batch.Any(x => x.State == ItemState.Failed || x.VerifyReboot || x.Unverified),
            _bgUn && (_unLeft.Count > 0 || _unReboot || (_unWiz != null && Wizard.WizardLogic.Counts(_unWiz.State).Failed > 0)),
            _bgNewPc && _newPc != null && _newPc.Tasks.Any(t => !t.IsGroup && (t.State is NewPc.NewPcState.NeedsReboot or NewPc.NewPcState.Failed
                || (t.Selected && t.State == NewPc.NewPcState.NeedsAction))),
            _bgOffice);
        if (attention != null)
        {
            // When the window cannot be shown again, the call gives up and leaves the window
            // hidden.
            if (!ShowExisting()) return;
            // The apps page opens on the Run step. For Office, the current key is kept if it is
            // already an Office page, otherwise "*office:0" is used.
            if (attention == "apps") { GoNav(""); SetStep(HubStep.Run); }
            else GoNav(attention == "office" ? (PageKind(_navKey) == "office" ? _navKey : "*office:0") : attention);
        }
        else
        {
            _hiddenInBackground = false;
            _forceClose = true;
            // The close is posted to the dispatcher. If the window became visible again before it
            // runs, _forceClose is cleared and the close is skipped.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsVisible) { _forceClose = false; return; }
                try { Close(); } catch (Exception ex) { Diag.Silent("InstallHub.closeBg", ex); }
            }));
        }
    }

    /// <summary>
    /// Returns false when there is no loaded hub window or Show throws. Otherwise the window is
    /// un-hidden, restored from minimized and activated.
    /// </summary>
    internal static bool ShowExisting()
    {
        var cur = Current;
        if (cur == null || !cur.IsLoaded) return false;
        if (cur._hiddenInBackground || !cur.IsVisible)
        {
            cur._hiddenInBackground = false;
            try { cur.Show(); }
            catch (Exception ex) { Diag.Silent("InstallHub.reshow", ex); return false; }
        }
        if (cur.WindowState == WindowState.Minimized) cur.WindowState = WindowState.Normal;
        cur.Activate();
        return true;
    }

    internal static bool ConfirmAppClose()
    {
        var cur = Current;
        if (cur == null || !cur.IsLoaded) return true;
        // A busy, visible-but-maybe-minimized window is brought forward so the close dialog has
        // its owner in view.
        if (cur.AnyWorkBusy && !cur._hiddenInBackground) ShowExisting();
        if (!cur.ConfirmClose()) return false;
        // ConfirmClose has already agreed. The Close call runs OnClosing, which passes because
        // work is idle or _forceClose was set.
        try { cur.Close(); } catch (Exception ex) { Diag.Silent("InstallHub.appClose", ex); }
        return true;
    }
    /// <summary>
    /// Unlike AnyWorkBusy, this also counts the uninstall flag _unBusy.
    /// </summary>
    internal static bool AppWorkBusy => Current is { } c && c.IsLoaded && (c.AnyWorkBusy || c._unBusy);
    internal static bool ConfirmAppRestart()
    {
        var cur = Current;
        if (cur == null || !cur.IsLoaded) return true;
        // A busy hub that cannot be shown blocks the restart, because the user could not be asked.
        if (cur.AnyWorkBusy && !ShowExisting()) return false;
        // _restartAsk only changes the message wording. The finally block clears it even when the
        // close path throws.
        cur._restartAsk = true;
        try { return ConfirmAppClose(); }
        finally { cur._restartAsk = false; }
    }

    /// <summary>
    /// Polls once a second. Cancelling ct ends the wait by throwing from Task.Delay.
    /// </summary>
    internal static async Task WaitWorkDoneAsync(CancellationToken ct)
    {
        while (AppWorkBusy)
            await Task.Delay(1000, ct);
    }
    private void OpenStore()
    {
        try
        {
            // Opened through the shell. The Process returned, if any, is disposed right away since
            // nothing waits on it.
            Process.Start(new ProcessStartInfo(
                "ms-windows-store://pdp/?ProductId=9NBLGGH4NNS1") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Diag.Log("InstallHub", "Warn", "store", ex);
            // When the store link cannot be opened, the user is told to look up App Installer by
            // hand.
            AppDialog.Show(this, L("Không mở được Microsoft Store. Hãy mở Microsoft Store và tìm \"App Installer\".",
                "Could not open the Microsoft Store. Open the Microsoft Store and search for \"App Installer\"."), Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task LoadIcon(AppItem a)
    {
        // IconLoaded is set before the await so a second call during the fetch does not start
        // another load.
        if (a.IconLoaded || a.Avatar == null) return;
        a.IconLoaded = true;
        var img = await (a.IconTask = FetchIcon(a));
        // After a failed fetch, IconLoaded stays true only for an installed app with no site. Any
        // other app may try again on a later call.
        if (img == null) a.IconLoaded = a.Site.Length == 0 && a.IsInstalled;
        else a.Icon = img;
        // The avatar always gets an image. When nothing was found, the default icon is used but
        // not stored in a.Icon.
        img ??= DefaultAppIcon;
        PutIcon(a.Avatar, img, a.Hero != null ? 0.72 : 0.70);
        if (a.HeroImg != null) PaintHero(a.Hero, a.HeroImg, img, HeroKey(a));
    }

    internal static void PutIcon(Border b, ImageSource img, double scale)
    {
        // The image is a share of the border's width. For example, a 48-wide border at 0.72 gives
        // Math.Round(34.56) = 35.
        double s = Math.Round(b.Width * scale);
        var image = new Image
        {
            Source = img, Width = s, Height = s,
            Stretch = System.Windows.Media.Stretch.Uniform
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        b.Child = image;
        // Resource references rather than fixed brushes keep the card colors following the current
        // theme resources.
        b.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        b.BorderThickness = new Thickness(1);
    }

    internal static ImageSource DefaultAppIcon => SysInfoWpf.Controls.Icons.Get("apps");

    /// <summary>
    /// Sources are tried in order: catalog URL, installed program icon (on the thread pool),
    /// bundled icon by id, then the web by id or site. Any exception is logged and whatever was
    /// found so far, possibly null, is returned.
    /// </summary>
    private static async Task<ImageSource> FetchIcon(AppItem a)
    {
        ImageSource img = null;
        try
        {
            if (a.Catalog?.IconUrl.Length > 0) img = await AppIconFetcher.FromCatalogAsync(a.Catalog.IconUrl, a.Catalog.Revision);
            if (img == null && a.IsInstalled)
            {
                var name = a.InstalledName.Length > 0 ? a.InstalledName : a.Name;
                img = await Task.Run(() => AppIconFetcher.Installed(name));
            }
            img ??= AppIconFetcher.Bundled(a.Id ?? "");
            if (img == null && a.Site.Length > 0)
                img = await AppIconFetcher.FromWebAsync(!string.IsNullOrEmpty(a.Id) ? a.Id : a.Site, a.Site);
        }
        catch (Exception ex) { Diag.Silent("InstallHub.icon", ex); }
        return img;
    }

    private Border MiniIcon(AppItem a, double size)
    {
        var b = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(System.Math.Round(size / 4)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        if (a.Icon != null)
        {
            Fill(a.Icon);
        }
        else
        {
            // The default icon shows at once. The real icon loads without waiting, and LoadIcon
            // later writes it to a.Icon and a.Avatar, not to this border.
            Fill(DefaultAppIcon);
            _ = LoadIcon(a);
        }
        return b;

        void Fill(ImageSource img)
        {
            var s = Math.Round(size * 0.72);
            var im = new Image
            {
                Source = img, Width = s, Height = s,
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            RenderOptions.SetBitmapScalingMode(im, BitmapScalingMode.HighQuality);
            b.Child = im;
            b.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
            b.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
            b.BorderThickness = new Thickness(1);
        }
    }

    private void ClearGrid()
    {
        _shownList = new List<AppItem>();
        _grid.Clear();
    }

    private void FitCards() =>
        _grid.FitCards();
    private static Border Panel(UIElement child, Thickness margin)
    {
        var b = new Border
        {
            Child = child,
            Margin = margin,
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1)
        };
        b.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        return b;
    }
    private static Border PillBox(TextBlock t)
    {
        t.FontSize = 12;
        t.FontWeight = FontWeights.SemiBold;
        var b = new Border
        {
            Child = t,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        return b;
    }
    private static T Muted<T>(T t) where T : FrameworkElement
    {
        t.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
        return t;
    }

    /// <summary>
    /// Bytes under 1 MiB show as whole KB with at least 1, so 500 gives "1 KB". 5,000,000 gives
    /// "4.8 MB", and 2,147,483,648 gives "2.0 GB".
    /// </summary>
    private static string Size(long b) => b < 1_073_741_824L
        ? (b < 1_048_576L ? $"{Math.Max(1, b / 1024)} KB" : $"{b / 1048576.0:0.0} MB")
        : $"{b / 1073741824.0:0.0} GB";
    /// <summary>
    /// Case-insensitive and the same across runs, unlike string.GetHashCode. Overflow wraps inside
    /// unchecked. For example, "A" gives 23*31+97 = 810, and null hashes like "".
    /// </summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            int h = 23;
            var t = s ?? "";
            for (int i = 0; i < t.Length; i++)
                h = h * 31 + char.ToLowerInvariant(t[i]);
            return h;
        }
    }
    /// <summary>
    /// ColorConverter throws when the string is not a color it can parse.
    /// </summary>
    private static SolidColorBrush Hex(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex));
    private static List<Uninstall.InstalledApp> UnStoreApps(List<BloatwareItem> bloat)
    {
        var all = Uninstall.StoreAppService.List();
        // A null list from the store service is passed on as null rather than turned into an empty
        // list.
        if (all == null) return null;
        // Bloatware entries are keyed by package family name, ignoring case. When several share a
        // family, the first one wins.
        var byFam = (bloat ?? new()).Where(b => b.IsAppx && !string.IsNullOrEmpty(b.PackageFamilyName))
            .GroupBy(b => b.PackageFamilyName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        return all.Select(s =>
        {
            byFam.TryGetValue(s.FamilyName, out var b);
            var ico = b?.AppIcon;
            return new Uninstall.InstalledApp
            {
                Name = b?.Name is { Length: > 0 } n ? n : s.DisplayName,
                Publisher = s.Publisher,
                Version = s.Version,
                InstallDir = s.InstallLocation,
                KeyName = s.FullName,
                Store = true,
                Silent = true,
                Bloat = b != null && b.Category != BloatwareCategory.Other,
                BloatRecommended = b?.Safety == BloatwareSafety.Recommended,
                InstallDate = s.Installed,
                Bloatware = b,
                Icon = ico
            };
        }).ToList();
    }
    private static void UnFixStoreBloat(List<Uninstall.InstalledApp> store, List<(string name, string arg, DateTime when)> hist)
    {
        if (store == null || store.Count == 0) return;
        try
        {
            // Catalog names are cleaned and normalized. Keys shorter than 3 characters are
            // skipped.
            var curated = new HashSet<string>(StringComparer.Ordinal);
            var wids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in SoftwareCenterService.LoadCachedCatalog()?.Trust?.Catalog?.Packages ?? new())
            {
                foreach (var nm in new[] { p.NameEn, p.NameVi })
                {
                    var k = Uninstall.DeepMatch.Norm(Uninstall.DeepMatch.Clean(nm));
                    if (k.Length >= 3) curated.Add(k);
                }
                // The same id set is later checked against both an app's winget id and its store
                // product id.
                if (!string.IsNullOrEmpty(p.WingetId)) wids.Add(p.WingetId);
            }
            var osDate = BloatwareService.ReadOriginalOsInstallDate();
            foreach (var s in store)
            {
                if (!s.Bloat && !s.BloatRecommended) continue;
                var bw = s.Bloatware as BloatwareItem;
                bool curatedApp = curated.Contains(Uninstall.DeepMatch.Norm(Uninstall.DeepMatch.Clean(s.Name)))
                    || (!string.IsNullOrEmpty(bw?.WingetId) && wids.Contains(bw.WingetId))
                    || (!string.IsNullOrEmpty(bw?.StoreProductId) && wids.Contains(bw.StoreProductId));
                bool histo = Uninstall.UninstallLogic.HistoryDate(s.Name, hist, UninstallEngine.CleanName).HasValue;
                // Only apps already flagged are checked. StoreIsBloat weighs curation, uninstall
                // history and install date against the original OS install date, and a negative
                // answer clears both flags.
                if (!Uninstall.UninstallLogic.StoreIsBloat(true, curatedApp, histo, s.InstallDate, osDate))
                    s.Bloat = s.BloatRecommended = false;
            }
        }
        catch (Exception ex) { Diag.Silent("Uninstall.StoreBloat", ex); }
    }
    private static void UnMarkAv(IEnumerable<Uninstall.InstalledApp> win32)
    {
        try
        {
            var tools = Uninstall.AvCleanService.Tools();
            var folders = Uninstall.AvCleanService.WscProducts().Select(p => p.Display).ToList();
            // Store apps are never marked as antivirus. If listing tools or WSC products throws,
            // no app's flag is changed.
            foreach (var s in win32)
                s.Av = !s.Store && Uninstall.AvCleanLogic.IsAv(s.Name, s.Publisher, folders, tools);
        }
        catch (Exception ex) { Diag.Silent("Uninstall.MarkAv", ex); }
    }
    private async Task UnSnapshotAsync(Uninstall.InstalledApp a, UninstallEntry e)
    {
        try
        {
            // The snapshot runs on the thread pool and is stored under a lock keyed by a.Key. When
            // it fails, nothing is stored and UnScanAll takes its own snapshot.
            var t = await Task.Run(() => Uninstall.DeepSystem.Snapshot(e, a.SharedUninstaller));
            lock (_unSnap) _unSnap[a.Key] = t;
        }
        catch (Exception ex) { Diag.Log("Uninstall", "Warn", "snapshot " + a.Name, ex); }
    }
    private List<Leftover> UnScanAll(Uninstall.InstalledApp a, UninstallEntry e, string dir, Uninstall.LeftoverLevel lev,
        IEnumerable<Uninstall.RelatedTarget> related)
    {
        var leftovers = UninstallEngine.Scan(e, dir, lev, related);
        Uninstall.DeepTarget cached;
        lock (_unSnap) _unSnap.TryGetValue(a.Key, out cached);
        // No stored snapshot means one is taken now, on the calling thread.
        cached ??= Uninstall.DeepSystem.Snapshot(e, a.SharedUninstaller);
        var env = Uninstall.DeepSystem.Env();
        // The install folder is added to the deep targets only when DeepGuard allows it and no
        // existing entry matches it ignoring case. Since a stored snapshot is reused, the added
        // folder stays on it.
        if (!string.IsNullOrEmpty(dir) && Uninstall.DeepGuard.FolderAllowed(dir, env))
        {
            bool known = false;
            foreach (var d in cached.Dirs)
                if (string.Equals(d, dir, StringComparison.OrdinalIgnoreCase)) { known = true; break; }
            if (!known) cached.Dirs.Add(dir.TrimEnd('\\'));
        }
        // Results of the engine scan and the deep scan are combined by DeepSystem.Merge.
        return Uninstall.DeepSystem.Merge(leftovers, Uninstall.DeepSystem.Scan(cached, lev));
    }
    /// <summary>
    /// A deep item gives its own kind. Otherwise the Leftover kind is mapped to the DeepKind of the
    /// same name, falling back to Folder when no name matches.
    /// </summary>
    private static Uninstall.DeepKind KindOf(Leftover l)
        => l.Deep is Uninstall.DeepItem d ? d.Kind :
           (Enum.TryParse(l.Kind.ToString(), out Uninstall.DeepKind k) ? k : Uninstall.DeepKind.Folder);
}
