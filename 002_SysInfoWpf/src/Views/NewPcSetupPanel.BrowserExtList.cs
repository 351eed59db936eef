using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Ai;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Views;

internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    private void PaintBrowserExtList()
    {
        if (_bextListPanel == null) return;
        string raw = Host?.Search.Text?.Trim() ?? "";
        string q = ToolsSearchCore.Normalize(raw);
        // Semantic scores are only requested when there is search text; otherwise cos stays null.
        IReadOnlyDictionary<string, float>? cos = raw.Length == 0 ? null
            : SemanticSearchService.Instance.Result("hub.browserext", raw, ReflowCards)?.Scores;
        var pass = Filters[_filter].Pass;
        var list = _bext.Where(x => pass(x.Task)).ToList();
        // With search text, names containing "(" sort first, then by the better of the name rank
        // and half the description rank, plus a semantic bonus of 6000 minus 20 times the item's
        // score. A score of 0 adds 6000, 10 adds 5800, and items missing from the map add nothing.
        // Ties keep the filtered order through the original index.
        if (q.Length > 0)
            list = list.Select((x, i) => (x, i)).OrderBy(p => p.x.Ext.DisplayName.IndexOf('(') >= 0 ? 0 : 1).ThenByDescending(p =>
                Math.Max(ToolsSearchCore.Rank(p.x.Ext.DisplayName, q, null), ToolsSearchCore.Rank(BrowserExtLogic.Description(p.x.Ext, LanguageManager.IsEnglish) ?? "", q, null) * 0.5)
                + (cos?.ContainsKey(p.x.Ext.Id) == true ? 6000 - cos[p.x.Ext.Id] * 20.0 : 0))
                .ThenBy(p => p.i).Select(p => p.x).ToList();

        _bextShown.Clear(); _bextShown.AddRange(list);      // phải có MẶT TRƯỚC khi Paint build hàng bulk
        // The bulk row is rebuilt before the signature check, so its enabled buttons follow
        // _bextShown and Busy even when the rows are not redrawn.
        if (_bextBulkHost != null) _bextBulkHost.Content = BrowserExtBulkRow();
        // The signature covers everything the rows draw. When it matches, the rows are left alone
        // and focus is kept. Callers force a rebuild by setting _bextListSig to null.
        string sig = $"{Busy}|{_bextTarget}|{_bextSnap == null}|{q}|{cos != null}|{_filter}|" +
            string.Join(";", list.Select(x => x.Ext.Id + ":" + x.Task.State + ":" + x.Task.Selected));
        if (sig == _bextListSig) return;
        _bextListSig = sig;
        // Focus is read by Tag before Children.Clear() destroys the focused checkbox. It is only
        // restored when focus was inside this list.
        string? focusedId = (Keyboard.FocusedElement as FrameworkElement)?.Tag as string;
        bool hadFocus = focusedId != null && _bextListPanel.IsKeyboardFocusWithin;
        _bextListPanel.Children.Clear();

        if (list.Count == 0)
            _bextListPanel.Children.Add(Note(_bext.Count == 0
                ? L("Danh mục chưa có tiện ích trình duyệt — tìm trên Chrome Web Store ở trên.", "The catalog has no browser extensions yet — search the Chrome Web Store above.")
                : L("Không có tiện ích nào khớp.", "No matching extensions.")));
        foreach (var (e, t) in list)
        {
            bool web = NewPcBrowserExt.IsWeb(e);   // mục web ghi nhớ: mô tả theo mục + cảnh báo chưa duyệt + biểu tượng riêng
            var cb = new CheckBox
            {
                IsChecked = t.Selected,
                IsEnabled = !Busy && (t.Plannable || t.Selected),
                Margin = new Thickness(0, 5, 0, 3),
                Tag = t.Id
            };
            var col = new StackPanel();
            col.Children.Add(new TextBlock { Text = e.DisplayName, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            string? sub = web ? L(t.SubVi, t.SubEn) : BrowserExtLogic.Description(e, LanguageManager.IsEnglish);
            string statusText = StatusText(t);
            // Success is shown as already present only when the snapshot finds the extension in at
            // least one browser.
            if (t.State == NewPcState.Present || (t.State == NewPcState.Success && _bextSnap != null && BrowserExtSnapshot.Browsers.Any(b => _bextSnap.InProfile(b, e.IdFor(b)))))
                statusText = L("Đã có trên máy", "Already on this PC");
            if (sub?.Length > 0) col.Children.Add(Note(sub));
            // A missing "cws_unrev" option or a value of "0" shows no warning.
            if (web && t.Options.TryGetValue("cws_unrev", out string? unrev) && unrev != "0")
            {
                var warn = new TextBlock
                {
                    Text = L("Chưa qua EVVOVO duyệt", "Not reviewed by EVVOVO"),
                    FontSize = 12, Margin = new Thickness(0, 1, 0, 2),
                };
                warn.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
                col.Children.Add(warn);
            }
            if (statusText.Length > 0) col.Children.Add(Note(statusText));
            var tile = web
                ? ExtWebFetch.Icon(t.Options.TryGetValue("cws_icon", out string? iu) ? iu : null)
                : InstallHubWindow.ExtIcon(e.IconUrl, 40);
            cb.Content = InstallHubWindow.WithIcon(tile, col);
            System.Windows.Automation.AutomationProperties.SetName(cb, e.DisplayName);
            cb.Checked += (_, _) => SetTaskSelected(t, true);
            cb.Unchecked += (_, _) => SetTaskSelected(t, false);
            _bextListPanel.Children.Add(cb);
            if (KidTargetChips(e, t) is { } kidChips) _bextListPanel.Children.Add(kidChips);
            if (hadFocus && t.Id == focusedId)   // trả lại tiêu điểm cho ô vừa được vẽ lại
                Dispatcher.BeginInvoke(new Action(() => (_bextListPanel?.Children.OfType<CheckBox>()
                    .FirstOrDefault(c => (string?)c.Tag == focusedId))?.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    // ---------------- Hàng loạt danh mục trình duyệt ----------------

    /// <summary>Hàng thao tác hàng loạt cho các mục đang hiển thị trong danh sách trình duyệt: chọn tất cả / bỏ chọn
    /// + đặt đích cho mục ĐÃ CHỌN cùng lúc. Ai muốn từng cái lệch nhau thì tick ở hộp kiểm rồi đặt đích cho cả nhóm,
    /// đổi tiếp riêng được từng chip trên mục (ghi nhận ép rõ _bextExplicit).</summary>
    private FrameworkElement BrowserExtBulkRow()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        System.Windows.Automation.AutomationProperties.SetName(row, L("Thao tác với tiện ích đã chọn", "Actions for selected extensions"));
        // Only plannable, unselected items count, which is the same rule BextSetSelected applies.
        var sel = _bextShown.Where(x => x.Task.Plannable && !x.Task.Selected).ToList();
        var des = _bextShown.Where(x => x.Task.Selected).ToList();
        AddBulkButton(L("Chọn tất cả", "Select all"), sel.Count > 0, () => BextSetSelected(true));
        AddBulkButton(L("Bỏ chọn", "Clear selection"), des.Count > 0, () => BextSetSelected(false));
        // Đặt đích hàng loạt chỉ có ý nghĩa khi có từ hai đích trở lên để chọn — chỉ một đích thì gộp lại vô nghĩa.
        var targets = _bextSnap == null ? new List<ExtTarget>() : BrowserExtTarget.Choices(_bextSnap.Present);
        if (targets.Count >= 2)
        {
            var lbl = Note(L("Đặt đích cho mục đã chọn:", "Set target for selected:"));
            lbl.VerticalAlignment = VerticalAlignment.Center;
            lbl.Margin = new Thickness(8, 0, 6, 4);
            row.Children.Add(lbl);
            // This counts every selected item in _bext, including ones the filter hides, to match
            // what BextRetargetSelected changes.
            bool any = _bext.Any(x => x.Task.Selected && BextRetargetable(x.Ext));
            foreach (var t in targets)
            {
                string tLabel = t switch { ExtTarget.Edge => L("Edge", "Edge"), ExtTarget.Both => L("Cả hai", "Both"), _ => L("Chrome", "Chrome") };
                var btn = AddBulkButton(tLabel, any, () => BextRetargetSelected(t));
                System.Windows.Automation.AutomationProperties.SetName(btn,
                    L("Cài các tiện ích đã chọn vào " + tLabel, "Install the selected extensions into " + tLabel));
            }
        }
        return row;

        Button AddBulkButton(string txt, bool enabled, Action act)
        {
            var b = new Button
            {
                Content = txt, Margin = new Thickness(0, 0, 6, 4), Padding = new Thickness(10, 3, 10, 3),
                IsEnabled = enabled && !Busy,
            };
            b.Click += (_, _) => act();
            row.Children.Add(b);
            return b;
        }
    }

    /// <summary>Chọn/bỏ chọn hàng loạt mọi mục mà người dùng đang thấy; mỗi mục đổi được ghi nhớ và báo thay đổi.</summary>
    private void BextSetSelected(bool on)
    {
        if (Busy) return;
        // A copy is iterated so changes to _bextShown from the handlers below cannot break the
        // loop.
        foreach (var (_, t) in _bextShown.ToList())
        {
            if (t.Selected == on) continue;
            if (on && !t.Plannable) continue;   // mục không lên kế hoạch được thì không chọn hàng loạt
            t.Selected = on;
            t.Touched = true;
            Remember(t);
            SelectionChanged?.Invoke(t);
        }
        _bextListSig = null; QueueRefresh(); PaintBextTab();
    }

    /// <summary>Đặt đích cho mọi mục đã chọn đổi đích được; ghi nhận là ép rõ để không bị ghi đè khi tự phát hiện lại.</summary>
    private void BextRetargetSelected(ExtTarget t)
    {
        if (Busy) return;
        foreach (var (e, task) in _bext.Where(x => x.Task.Selected && BextRetargetable(x.Ext)).ToList())
        {
            task.Options["target"] = BrowserExtTarget.ToKey(t);
            _bextExplicit.Add(task.Id);
            SaveOptions(task);
            RestateKid(e, task);
            SelectionChanged?.Invoke(task);
        }
        _bextListSig = null; QueueRefresh(); PaintBextTab();
    }

    /// <summary>Đổi đích chỉ áp được cho mục không dùng gói zip và không bị khoá vào một trình duyệt riêng.</summary>
    private static bool BextRetargetable(BrowserExtension e) => e != null && !e.UsesZip && !BrowserExtTarget.OnlyFor(e).HasValue;

    /// <summary>Tên trình duyệt của đích hiện tại.</summary>
    private string? BextTargetNames()
        => NewPcBrowserExt.BrowserNames(BrowserExtTarget.BrowsersOf(_bextTarget.GetValueOrDefault()));

    /// <summary>Phạm vi tìm web hiện hành của hub; không có hub thì tắt.</summary>
    private BrowserExtSearchConfig BextWebConfig
        => Hub?.NewPcBrowserExtSearch ?? BrowserExtSearchConfig.Off;

    /// <summary>Lấy lại mục web ghi nhớ từ lần trước rồi thêm vào danh sách, không chọn sẵn và không ghi lại
    /// chỗ vừa đọc. Mục đã có trong phiên thì bỏ qua.</summary>
    private void LoadRememberedWeb()
    {
        List<ProfileBrowserExt>? recs = null;
        try { recs = Prefs?.Get<List<ProfileBrowserExt>>(BextWebKey); }
        catch (Exception ex) { Diag.Silent("NewPc.prefs.bextWeb", ex); }
        foreach (var item in NewPcBrowserExt.AcceptRecords(recs, BextWebConfig))
        {
            var t = AddWebTask(item, select: false, remember: false);
            // AddWebTask marks the task as new, so restored items are reset to count as untouched.
            if (t != null) { t.Touched = false; t.DefaultsApplied = false; }   // người dùng chưa bấm
        }
    }

    /// <summary>Ghi các mục web vào gợi ý. Tối đa 20 mục và không quá 7000 ký tự JSON, cũ rớt trước.</summary>
    private void SaveRememberedWeb()
    {
        // ToRecord yields null for items that are not web items, so only those are stored.
        var recs = _bext.Select(x => NewPcBrowserExt.ToRecord(x.Task)).Where(r => r != null).ToList()!;
        // Keeps the last BextWebMax records; with 25 records and a max of 20, the first 5 drop.
        // Then older records drop until the JSON fits in 7000 characters, which can leave the list
        // empty.
        if (recs.Count > BextWebMax) recs = [.. recs.Skip(recs.Count - BextWebMax)];
        while (recs.Count > 0 && JsonSerializer.Serialize(recs).Length > 7000) recs.RemoveAt(0);
        try { Prefs?.Set(BextWebKey, recs); }
        catch (Exception ex) { Diag.Silent("NewPc.prefs.bextWeb", ex); }
    }

    /// <summary>Mở lại các mục web từ hồ sơ đã lưu: mục đã có trong danh mục thì trả về, mục chưa có thì thêm vào danh sách.</summary>
    private List<NewPcTask> AddWebFromProfile(Profile p)
    {
        var added = new List<NewPcTask>();
        if (p?.BrowserExtensions == null) return added;
        foreach (var item in NewPcBrowserExt.AcceptRecords(p.BrowserExtensions, BextWebConfig))
        {
            // Only records whose setting "bext:cws-" plus the id was saved in the profile are
            // restored.
            if (p.Settings.Any(s => s.Id == "bext:cws-" + item.Id))
            {
                var cat = NewPcBrowserExt.CatalogMatch(_bext.Select(x => x.Ext), item.Id);
                // A catalog match is returned for the caller. A new web item is added unselected
                // and is not part of the returned list.
                if (cat != null) added.Add(_bext.First(x => x.Ext == cat).Task);
                else AddWebTask(item, select: false, remember: false);
            }
        }
        return added;
    }

    /// <summary>Thêm một mục web vào danh mục + bắt đầu kiểm.
    /// Trả null khi mục trùng cái ĐANG có trên danh sách. remember=false khi không cần ghi lại gợi ý.</summary>
    private NewPcTask? AddWebTask(ExtWebItem it, bool select, bool remember = true)
    {
        // The order counter advances even when the item is then rejected as a duplicate.
        var (e, t) = NewPcBrowserExt.WebChild(it, _bextWebOrder++);
        if (e == null || _bext.Any(x => x.Task.Id == t.Id)) return null;
        t.Selected = select;
        t.Set(NewPcState.Waiting, "đang kiểm tra Chrome…", "checking Chrome…");
        EnsureBextGroup();
        _bext.Add((e, t));
        Add(t);
        ApplyBrowserExtTarget();
        // Loading passes remember false so the prefs being read are not rewritten.
        if (remember) SaveRememberedWeb();
        DetectWebAsync(e, t);
        return t;
    }

    /// <summary>Kiểm lại một mục web.</summary>
    private Task RecheckWebAsync(BrowserExtension e, NewPcTask t)
    {
        t.Set(NewPcState.Waiting, "đang kiểm tra Chrome / Edge…", "checking Chrome / Edge…");
        return DetectWebAsync(e, t);
    }
}
