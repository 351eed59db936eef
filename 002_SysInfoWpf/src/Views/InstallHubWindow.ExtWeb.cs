using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;

namespace SysInfoWpf.Views;

/// <summary>
/// Tiện ích Chrome/Edge lấy từ Chrome Web Store: dòng danh sách, hộp chi tiết và cài
/// vào trình duyệt. Tiện ích chưa qua duyệt được đánh dấu riêng và phải xác nhận
/// trước khi cài.
/// </summary>
internal sealed partial class InstallHubWindow : Window
{
    /// <summary>
    /// Builds one list row for a web-store extension. Chips, install and remove actions appear only
    /// once ExtWebBulkItem returns an item. Without it the row shows just the note and the pick
    /// box.
    /// </summary>
    private Border ExtWebRow(ExtWebItem it,
        Dictionary<string, ExtWebItem> shownInto)
    {
        var en = LanguageManager.IsEnglish;
        if (_extSnap != null)
        {
            // The row is recorded in shownInto only after the browser snapshot exists, so rows
            // drawn while still checking are left out.
            shownInto[it.Id] = it;
        }
        var item = ExtWebBulkItem(it);
        var spec = new ExtRowSpec
        {
            Name = it.Name,
            Desc = ExtRowLogic.OneLine(it.Description),
            Stats = ExtWebSearchLogic.Stats(it.Rating, it.Users, en),
            Icon = ExtWebIcon(it.IconUrl, 40),
            HeroUrl = it.HeroUrl ?? "",
            IconSource = () => ExtWebIconAsync(it.IconUrl),
            ColorKey = it.Id,
            Unreviewed = !it.Curated,
            Picked = _extWebPicked.ContainsKey(it.Id),
            CanPick = !_extBusy && _extSnap is not null,
            OnPick = on =>
            {
                if (on)
                {
                    _extWebPicked[it.Id] = it;
                }
                else
                {
                    _extWebPicked.Remove(it.Id);
                }
                PaintExtFooter();
            },
            Detail = () => OpenExtDetail(() => ExtWebDetail(it))
        };
        // Exactly one note at most. A missing snapshot wins over "no browser present", and a row
        // with a detected browser gets no note.
        if (_extSnap is null)
        {
            spec.Note = L("Đang kiểm tra Chrome / Edge…", "Checking Chrome / Edge…");
        }
        else if (!_extSnap.Present.Any())
        {
            spec.Note = L("Máy chưa có Chrome hoặc Edge", "Neither Chrome nor Edge is on this PC");
        }

        if (item is not null)
        {
            ExtAddChips(spec,
                b => ExtRowLogic.Chip(item.StateOf(b), waitingEnable: false));
            // Code inside this branch assumes _extSnap is set whenever item is non-null. Only
            // distinct browsers are kept, so the button label names each browser once.
            var todo = ExtBulkLogic.Plan([item], install: true, _extTarget,
                    _extSnap!.Present)
                .Select(o => o.Browser)
                .Distinct().ToList();
            // When the plan leaves nothing to install in the chosen targets, the row gets no
            // install button at all.
            if (todo.Count > 0)
            {
                var names = NewPcBrowserExt.BrowserNames(todo);
                spec.Install = (L("Cài", "Install"), L("Cài vào " + names, "Install to " + names),
                    () => _ = ExtWebInstallAsync(it, todo), it.Curated);
            }
            foreach (var (t, ops) in ExtRemovePlans(item))
            {
                spec.Remove.Add((RemoveLabel(t), () => ExtRunOne(item, ops, it)));
            }
        }
        return ExtListRow(spec);
    }

    /// <summary>Cửa sổ chi tiết của một tiện ích lấy từ web — cùng một khuôn.</summary>
    private ExtDetailSpec ExtWebDetail(ExtWebItem it)
    {
        var en = LanguageManager.IsEnglish;
        var spec = new ExtDetailSpec
        {
            Header = WithIcon(ExtWebIcon(it.IconUrl, 64),
                ExtDetailTitle(it.Name, "", ExtWebSearchLogic.Stats(it.Rating, it.Users, en))),
            Desc = it.Description,
            Unreviewed = !it.Curated,
            StoreUrl = ExtWebSearchLogic.StoreUrl(it.Id)
        };
        // Distinct drops permissions that map to the same level and text, so each line appears
        // once.
        foreach (var (level, text) in it.Permissions
                             .Select(p => ExtWebSearchLogic.Permission(p, en)).Distinct())
        {
            spec.Permissions.Add((level, text));
        }
        var item = ExtWebBulkItem(it);
        // A null item gets the same checking status as the list row, and the detail shows no
        // actions.
        if (item is null)
        {
            spec.Status.Add(L("Đang kiểm tra Chrome / Edge…", "Checking Chrome / Edge…"));
            return spec;
        }
        foreach (var b in BrowserExtSnapshot.Browsers)
        {
            spec.Status.Add(ExtStateText(b, item.StateOf(b)));
        }
        if (item.Ext is not null)
        {
            ExtEnableRows(spec.Addresses, item.Ext, _extSnap!.Present);
        }

        foreach (var (t, ops) in ExtInstallPlans(item))
        {
            var todo = ops.Select(o => o.Browser).Distinct().ToList();
            spec.Actions.Add((InstallLabel(t), InstallLabel(t), () => _ = ExtWebInstallAsync(it, todo), it.Curated));
        }
        foreach (var (t, ops) in ExtRemovePlans(item))
        {
            spec.Actions.Add((RemoveLabel(t), RemoveLabel(t), () => ExtRunOne(item, ops, it), false));
        }
        // The Edge store shortcut is offered only when the Edge executable is known and the
        // extension is not yet in Edge's profile.
        if (_extSnap!.Exe.TryGetValue(BrowserKind.Edge, out var edgeExe)
            && !_extSnap.InProfile(BrowserKind.Edge, it.Id))
        {
            spec.Actions.Add((L("Mở trên cửa hàng trong Edge", "Open the store page in Edge"),
                L("Mở trang tiện ích trên Chrome Web Store bằng Edge để bạn bấm Tải.",
                    "Opens the extension's Chrome Web Store page in Edge so you can click Get."),
                () =>
                {
                    var args = ExtEnableLinkLogic.EdgeStoreArgs(it.Id);
                    // Empty arguments count as a failed launch, so the user gets the error text
                    // and no process is started.
                    var opened = args.Length > 0 && ShellLaunch.RunAsUser(edgeExe, args);
                    ExtSay(opened
                        ? L("Đã mở trang " + it.Name + " trên Chrome Web Store bằng Edge — bấm Tải (Get) rồi Thêm tiện ích.",
                            "Opened " + it.Name + " on the Chrome Web Store in Edge — click Get, then Add extension.")
                        : L("Không mở được Edge. Mở Edge rồi vào Chrome Web Store để cài tiện ích.",
                            "Could not open Edge. Open Edge, then go to the Chrome Web Store to install the extension."),
                        !opened);
                }, false));
        }
        return spec;
    }

    /// <summary>
    /// Cài tiện ích tìm được trên web vào các trình duyệt được tick. Ngoài danh sách
    /// đã chọn lọc ⇒ hỏi trước. Ghi khoá bằng <see cref="BrowserExtLogic.InstallWrites"/>
    /// trên luồng nền, rồi quét lại và gợi ý cho bật.
    /// </summary>
    private async Task ExtWebInstallAsync(ExtWebItem it, List<BrowserKind> targets)
    {
        // One install at a time. A second click while busy, or before the snapshot exists, returns
        // silently.
        if (_extBusy || _extSnap is null)
        {
            return;
        }
        var ext = ExtWebSearchLogic.ToExtension(it);
        if (ext is null)
        {
            return;
        }
        // Null targets are treated as empty. Browsers without a known executable are dropped
        // before anything else is checked.
        targets = (targets ?? []).Where(b => _extSnap.Exe.ContainsKey(b)).ToList();
        if (targets.Count == 0)
        {
            ExtSay(L("Máy chưa có trình duyệt đã chọn — cài Chrome hoặc Edge trước.",
                "The chosen browser is not on this PC — install Chrome or Edge first."), true);
            return;
        }
        // Elevation is checked before the confirmation dialog, so the user is never asked to
        // approve an install that cannot run.
        if (!ElevationService.IsElevated)
        {
            ExtSay(L("Cần chạy EVVOVO bằng quyền quản trị để cài tiện ích.",
                "EVVOVO must run as administrator to install extensions."), true);
            return;
        }
        var names = NewPcBrowserExt.BrowserNames(targets);
        if (!it.Curated)
        {
            var answer = AppDialog.Choice(this,
                ExtWebSearchLogic.ConfirmMessage(it, LanguageManager.IsEnglish, names),
                L("Cài tiện ích chưa qua EVVOVO duyệt", "Install an extension not reviewed by EVVOVO"),
                L("Cài vào " + names, "Install to " + names),
                L("Xem trên cửa hàng", "View in store"),
                L("Huỷ", "Cancel"), MessageBoxImage.Warning);
            // No opens the store page instead of installing. Any answer other than Yes, including
            // closing the dialog, cancels.
            if (answer == MessageBoxResult.No)
            {
                var store = ExtWebSearchLogic.StoreUrl(it.Id);
                if (store.Length > 0)
                {
                    try { SoftwareCenterService.OpenUrl(store); }
                    catch (Exception ex) { Diag.Silent("InstallHub.extWebStore", ex); }
                }
                return;
            }
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }
        }
        // Is64 is read on the UI thread before Task.Run, so the worker uses the value captured
        // here.
        var is64 = _extSnap.Is64;
        // Busy is set before repainting, so rows redraw with picking disabled and the busy text
        // shown.
        _extBusy = true;
        _extBusyText = L("Đang cài " + it.Name + "…", "Installing " + it.Name + "…");
        PaintExtList();
        // Every exception is caught inside the worker and turned into false, so the await never
        // throws and _extBusy is always cleared below.
        var ok = await Task.Run(() =>
        {
            try
            {
                BrowserExtLogic.Apply(new Win32ExtRegistry(),
                    BrowserExtLogic.InstallWrites(ext, targets, is64));
                return true;
            }
            catch (Exception ex)
            {
                Diag.Log("InstallHub", "Warn", "browserext web install " + it.Id, ex);
                return false;
            }
        });
        _extBusy = false;
        ExtSay(ok
            ? L($"Đã cài {it.Name} cho {names}. "
                + $"Lần mở {names} tới, trình duyệt sẽ hỏi bật tiện ích — bấm Bật tiện ích.",
                $"Installed {it.Name} for {names}. Next time you open {names}, "
                + "the browser will ask to enable it — click Enable extension.")
            : L($"Không ghi được khoá cài cho {it.Name} (chi tiết trong nhật ký chẩn đoán).",
                $"Could not write the install key for {it.Name} (details in the diagnostic log)."), !ok);
        // The rescan runs after both success and failure, so the list reflects whatever keys ended
        // up written.
        await ExtRescanAsync();
        if (ok)
        {
            // Accumulate merges the new item into any enable panel already shown instead of
            // replacing it.
            ExtEnableSet(ExtEnablePanel.Accumulate(_extEnableHost.Content as ExtEnablePanel,
                new[] { new ExtEnablePanel.Item(ext, targets) }, _extSnap));
        }
    }

    /// <summary>
    /// Ô icon của tiện ích lấy từ web. Chỉ tải ảnh có URL thuộc cửa hàng
    /// (<see cref="ExtWebSearchLogic.IsStoreIcon"/>); URL khác giữ ô trống. Ảnh đã tải
    /// nằm trong bộ nhớ đệm theo URL.
    /// </summary>
    private static Border ExtWebIcon(string? url, double size)
    {
        var b = ExtIcon(null, size);
        if (!ExtWebSearchLogic.IsStoreIcon(url))
        {
            return b;
        }
        // This cast relies on ExtIcon returning a Border whose child is an Image.
        var im = (Image)((Decorator)b).Child!;
        // A cached null means an earlier load produced no image. The cell stays blank and no new
        // download is started.
        if (_extWebIcons.TryGetValue(url!, out var cached))
        {
            if (cached is not null)
            {
                im.Source = cached;
            }
            return b;
        }
        // Fire-and-forget load. The callback fills the cache and the image once the bytes are
        // decoded.
        // ExtWebIconAsync caches the result (null too, so a failed or empty download is not
        // retried for this URL).
        _ = new ExtWebIconScope { url = url!, im = im }.LoadAsync();
        return b;
    }

    /// <summary>Ảnh icon cửa hàng cho dòng danh sách / hộp chi tiết.</summary>
    private static Task<ImageSource?> ExtWebIconAsync(string? url)
        => ExtWebImageAsync(url, ExtWebMaxIconBytes, 48, _extWebIcons, 512);

    /// <summary>
    /// Tải một ảnh của cửa hàng. Có trong bộ nhớ đệm thì trả ngay; các lượt gọi cùng
    /// URL và cùng cỡ giải mã dùng chung một lần tải đang chạy.
    /// </summary>
    private static async Task<ImageSource?> ExtWebImageAsync(string? url, long maxBytes, int decodeWidth,
        ConcurrentDictionary<string, ImageSource?> cache, int cap)
    {
        if (!ExtWebSearchLogic.IsStoreIcon(url))
        {
            return null;
        }
        // The result cache is keyed by URL alone, so a hit is returned whatever decode width was
        // asked for.
        if (cache.TryGetValue(url!, out var hit))
        {
            return hit;
        }
        // In-flight loads are keyed by width and URL. For example, width 48 gives "48|" followed
        // by the URL, so different sizes never share one download.
        var key = decodeWidth + "|" + url;
        var pending = _extWebImgInflight.GetOrAdd(key,
            new ExtWebImageScope { url = url!, maxBytes = maxBytes, decodeWidth = decodeWidth, cache = cache, cap = cap }.Fetch);
        try
        {
            return await pending;
        }
        finally
        {
            // The in-flight entry is removed once the load finishes, so a later call after a
            // failure starts a new fetch.
            _extWebImgInflight.TryRemove(key, out _);
        }
    }

    /// <summary>The Chrome Web Store block under the extension list: results of the web search for
    /// the typed query (filled by <see cref="PaintExtWeb"/>).</summary>
    private StackPanel BuildExtWebBox()
    {
        _extWebBox = new StackPanel { Margin = new Thickness(0, 2, 0, 6), Visibility = Visibility.Collapsed };
        System.Windows.Automation.AutomationProperties.SetName(_extWebBox, L("Kết quả trên Chrome Web Store", "Results on the Chrome Web Store"));
        return _extWebBox;
    }

    /// <summary>Each keystroke restarts a 600 ms wait before the web search; a query that can't be
    /// searched, or web search set to Off, cancels it and drops the old results.</summary>
    private void ExtWebQueryChanged()
    {
        var q = ExtWebSearchLogic.NormalizeQuery(_extSearch?.Text);
        if (q is null || ExtWebConfig.Mode == ExtSearchMode.Off)
        {
            _extWebCts?.Cancel();
            _extWebTimer?.Stop();
            _extWebQuery = null; _extWebItems = new(); _extWebLoading = false; _extWebErr = ExtWebError.None;
            return;
        }
        if (q == _extWebQuery) return;
        if (_extWebTimer == null)
        {
            _extWebTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _extWebTimer.Tick += (_, _) => { _extWebTimer.Stop(); _ = ExtWebSearchAsync(); };
        }
        _extWebTimer.Stop();
        _extWebTimer.Start();
    }

    /// <summary>Searches the store for the current query: from the memory cache when fresh, else
    /// through <see cref="ExtWebFetch"/>, at most one request a second (shared with browsing). Only
    /// the newest search writes its results.</summary>
    private async Task ExtWebSearchAsync()
    {
        var q = ExtWebSearchLogic.NormalizeQuery(_extSearch?.Text);
        if (q is null) return;
        bool en = LanguageManager.IsEnglish;
        _extWebCts?.Cancel();
        var cts = _extWebCts = new CancellationTokenSource();
        _extWebQuery = q;
        _extWebErr = ExtWebError.None;
        string key = "\u0001q:" + q;
        if (ExtWebCacheMem.TryGet(key, en, out var cached)) { _extWebItems = cached; _extWebLoading = false; PaintExtWeb(); return; }
        _extWebItems = new();
        _extWebLoading = true;
        PaintExtWeb();
        List<ExtWebItem> items = new();
        var err = ExtWebError.None;
        try
        {
            var wait = _extWebLastCall + TimeSpan.FromSeconds(1) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, cts.Token);
            _extWebLastCall = DateTime.UtcNow;
            (items, err) = await ExtWebFetch.SearchAsync(ExtWebConfig, q, en, cts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { Diag.Silent("InstallHub.extWeb", ex); err = ExtWebError.Network; }
        if (cts != _extWebCts) return;
        _extWebLoading = false;
        _extWebErr = err;
        _extWebItems = items;
        if (err == ExtWebError.None && items.Count > 0) ExtWebCacheMem.Put(key, en, items);
        PaintExtWeb();
    }

    /// <summary>Paints the store results for the typed query (not in the Installed group): a header
    /// with the sort box, one note (searching, error, all below the safety floor, nothing found),
    /// the rows and the hidden-count line.</summary>
    private void PaintExtWeb()
    {
        if (_extWebBox == null) return;
        _extWebBox.Children.Clear();
        _extShownWeb.Clear();
        var q = ExtWebSearchLogic.NormalizeQuery(_extSearch?.Text);
        if (q is null || _extGroup == ExtGroupInstalled || ExtWebConfig.Mode == ExtSearchMode.Off)
        {
            _extWebBox.Visibility = Visibility.Collapsed;
            return;
        }
        _extWebBox.Visibility = Visibility.Visible;
        bool en = LanguageManager.IsEnglish;
        bool fresh = q == _extWebQuery && !_extWebLoading;
        int hidden = 0;
        List<string> known = ExtCatalog.Where(e => e.ChromeId.Length > 0).Select(e => e.ChromeId).ToList();
        List<ExtWebItem> shown = fresh && _extWebErr == ExtWebError.None
            ? ExtRowLogic.Sort(ExtWebSearchLogic.Filter(_extWebItems, ExtWebConfig, known, out hidden), _extSort)
            : new();
        _extWebBox.Children.Add(ExtStoreHeader(L("Trên Chrome Web Store", "On the Chrome Web Store"), shown.Count > 1));
        string msg = !fresh ? L("Đang tìm trên Chrome Web Store…", "Searching the Chrome Web Store…")
            : _extWebErr != ExtWebError.None ? ExtWebSearchLogic.ErrorText(_extWebErr, en)
            : shown.Count == 0 && hidden > 0 ? ExtWebSearchLogic.ThresholdText(hidden, ExtWebConfig, en)
            : shown.Count == 0 ? L("Không tìm thấy tiện ích nào trên Chrome Web Store.", "No extensions found on the Chrome Web Store.")
            : "";
        if (msg.Length > 0)
        {
            var note = new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(4, 2, 4, 8) };
            note.SetResourceReference(TextBlock.ForegroundProperty, fresh && _extWebErr != ExtWebError.None ? "WarnBrush" : "TextMutedBrush");
            _extWebBox.Children.Add(note);
        }
        if (shown.Count == 0) return;
        var rows = ExtRowsGroup(_extWebBox);
        foreach (var r in shown) rows.Children.Add(ExtWebRow(r, _extShownWeb));
        if (hidden > 0)
            _extWebBox.Children.Add(Muted(new TextBlock
            {
                Text = ExtWebSearchLogic.ThresholdText(hidden, ExtWebConfig, en),
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 2, 4, 6),
            }));
    }
}
