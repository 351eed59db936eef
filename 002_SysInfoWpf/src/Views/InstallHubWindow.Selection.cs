using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    /// <summary>
    /// Builds the installer-language list for one selection. Apps without a catalog entry or not
    /// read through winget add nothing, and a missing approved version is passed as "". Duplicates
    /// collapse case-insensitively. Example: fr-FR, en-US, vi-VN, de-DE are offered as vi-VN,
    /// en-US, de-DE, fr-FR.
    /// </summary>
    private async Task RefreshLangsAsync(List<AppItem> pick, string sig)
    {
        // Ask winget for every selected manifest in parallel; the combo offers every language
        // any of them supports, and it is the Locale driving each installer.
        var lists = await Task.WhenAll(pick
            .Where(a => UsesWingetShow(a) && a.Catalog is not null)
            .Select(a => WingetLocales.GetAsync(a.Id, a.Catalog!.ApprovedVersion ?? "")));
        // sig is the full selection-plus-state signature that PaintSelection stored, so a result
        // finishing after any later change is dropped.
        if (sig != _selSig) return; // user changed the selection meanwhile
        // Vietnamese and English first, then the rest alphabetically.
        FillLangs(lists.SelectMany(x => x).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x.StartsWith("vi", StringComparison.OrdinalIgnoreCase) ? 0
                       : x.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ThenBy(x => x, StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Index 0 is always the publisher default with Tag "", so combo index = list index + 1.
    /// </summary>
    private void FillLangs(IReadOnlyList<string> locales)
    {
        // Suppresses the SelectionChanged handler, so refilling and preselecting here never
        // overwrites or re-saves the user's choice.
        _langSync = true;
        try
        {
            _lang.Items.Clear();
            _lang.Items.Add(new ComboBoxItem { Content = L("Mặc định của nhà phát hành", "Publisher default"), Tag = "" });
            foreach (var code in locales)
            {
                var (vi, en) = WingetLocales.Name(code);
                _lang.Items.Add(new ComboBoxItem { Content = L(vi, en), Tag = code });
            }
            // Example: locales [vi-VN, en-US] with LocalePref "en-us" gives keep 1, index 2. If
            // the preference isn't offered, keep is -1, the default is chosen and the install
            // locale becomes "".
            var keep = locales.ToList().FindIndex(x => string.Equals(x, LocalePref, StringComparison.OrdinalIgnoreCase));
            _installLocale = keep < 0 ? "" : locales[keep];
            _lang.SelectedIndex = keep + 1; // 0 = publisher default
            _lang.IsEnabled = locales.Count > 0; // nothing to choose
        }
        finally { _langSync = false; }
    }

    private Border BuildSelectionPanel()
    {
        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        var row = new DockPanel();
        _lang.HorizontalAlignment = HorizontalAlignment.Stretch;
        _lang.ToolTip = L("Chỉ liệt kê ngôn ngữ mà trình cài của phần mềm đã chọn thật sự có. Phần mềm không có ngôn ngữ đó thì cài bản mặc định.",
            "Lists only languages the selected apps’ installers actually offer. Apps without that language install their default version.");
        System.Windows.Automation.AutomationProperties.SetName(_lang, L("Ngôn ngữ trình cài", "Installer language"));
        _lang.SelectionChanged += (_, _) =>
        {
            if (_langSync || _lang.SelectedItem is not ComboBoxItem it) return;
            // Updates both the locale for this batch and the remembered preference, then persists
            // it. Choosing the default item stores "".
            _installLocale = _localePref = (string)it.Tag;
            HubPrefs?.Set("hub.install_locale", _installLocale);
        };
        // Starts with only the default item, disabled, until a selection supplies locales.
        FillLangs([]); // filled per selection once the winget manifests arrive
        _selHead.FontSize = 24;
        _selHead.FontWeight = FontWeights.Bold;
        _selHead.VerticalAlignment = VerticalAlignment.Center;
        _selHead.TextWrapping = TextWrapping.Wrap;
        row.Children.Add(_selHead);
        head.Children.Add(row);
        _selNotices.Margin = new Thickness(0, 4, 0, 0);
        head.Children.Add(_selNotices);
        _selNotes.FontSize = 12.5;
        _selNotes.TextWrapping = TextWrapping.Wrap;
        _selNotes.Margin = new Thickness(0, 6, 0, 0);
        Muted(_selNotes);
        _selScroll = new ScrollViewer
        {
            Content = _selList,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Head on top, notes at the bottom; the cards fill the space between.
        var sp = new DockPanel();
        DockPanel.SetDock(head, Dock.Top); // head above the cards: the cards sit above the notes
        sp.Children.Add(head);
        var why = WizardLook.InfoBox(
            L("Vì sao phải xem lại?", "Why review?"),
            L("Để bạn chắc chắn không cài nhầm phần mềm lạ. Mọi phiên bản ở đây đều là bản đã duyệt trong danh mục ký số của EVVOVO.",
              "So you are sure you are not installing anything unexpected. Every version here is an approved one from EVVOVO's signed catalog."));
        why.Margin = new Thickness(0, 12, 0, 0);
        var bottom = new StackPanel(); // notes + "why review" boxed below the cards, together
        bottom.Children.Add(_selNotes);
        bottom.Children.Add(why);
        DockPanel.SetDock(bottom, Dock.Bottom);
        sp.Children.Add(bottom);
        // Must be added last: a DockPanel's last child fills what head and bottom leave, so the
        // cards get the middle.
        sp.Children.Add(_selScroll);
        return new Border { Child = sp, Margin = new Thickness(12, 12, 12, 0), Padding = new Thickness(0, 4, 0, 12), Visibility = Visibility.Collapsed };
    }

    // One selected app: icon, name, install state and a "×" button, then its terms.
    private Border SelRow(AppItem a)
    {
        // The name TextBlock is expected at rs.Children[0]; the state line is inserted at index 1
        // after FillTermsFor.
        var (card, rs, updNotes) = TermsCard(a);
        card.Margin = new Thickness(0, 0, 0, 10);
        card.Padding = new Thickness(16, 12, 12, 12);
        // Rows are built only for apps that have a catalog entry; Catalog is not null-checked
        // here.
        var cur = V(a.Catalog!.ApprovedVersion);
        // Three cases: update (with a warning if the installer type differs), reinstall over an
        // existing copy, or new install.
        var state = a.HasUpdate ? (InstallerMismatch(a)
            ? L($"Cập nhật {V(a.Installed)} → {cur} · bản trên máy cài bằng kiểu khác (MSI / EXE), trình cài có thể từ chối; EVVOVO không tự gỡ bản cũ",
                $"Update {V(a.Installed)} → {cur} · the copy on this PC uses a different installer type (MSI / EXE) and the installer may refuse; EVVOVO never removes the old copy")
            : L("Cập nhật " + V(a.Installed) + " → " + cur, "Update " + V(a.Installed) + " → " + cur))
            : (a.IsInstalled ? L("Cài lại đè lên " + V(a.Installed), "Reinstall over " + V(a.Installed)) : L("Cài mới · " + cur, "New install · " + cur));
        var detail = new TextBlock
        {
            // A "needs you" app carries the detection info AND the second-stage note on one
            // line (otherwise every such card would hold a third, mostly-empty line).
            Text = a.Catalog.Interactive ? state + L(" · cần bạn thao tác", " · needs your input") : state,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        detail.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
        ((TextBlock)rs.Children[0]).Text = a.Name;
        FillTermsFor(a, rs, updNotes, () => RenderStates(), storeNotice: false);
        rs.Children.Insert(1, detail);
        var remove = new Button { Content = "×", FontSize = 16, Width = 30, Height = 30, Padding = new Thickness(0, -2, 0, 0), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0) };
        remove.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
        remove.ToolTip = L("Bỏ " + a.Name + " khỏi lựa chọn", "Remove " + a.Name + " from the selection");
        System.Windows.Automation.AutomationProperties.SetName(remove, L("Bỏ " + a.Name, "Remove " + a.Name));
        // The row is rebuilt without this app, so focus moves to the consent box instead of being
        // lost with the removed button.
        remove.Click += (_, _) => { a.Selected = false; RenderStates(); _agree.Focus(); };
        // Icon in the left column; the name's right margin leaves room for the remove button.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // the icon holds its exact size
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var mini = MiniIcon(a, 44);
        mini.VerticalAlignment = VerticalAlignment.Top;
        mini.Margin = new Thickness(0, 0, 14, 0);
        grid.Children.Add(mini);
        ((TextBlock)rs.Children[0]).Margin = new Thickness(0, 0, 36, 0);
        ((TextBlock)rs.Children[0]).FontSize = 15;
        ((TextBlock)rs.Children[0]).FontWeight = FontWeights.Bold;
        // Clears the card's content first, so anything it held can be moved into the grid; a WPF
        // element accepts only one parent.
        card.Child = null;
        Grid.SetColumn(rs, 1);
        grid.Children.Add(rs);
        remove.HorizontalAlignment = HorizontalAlignment.Right;
        remove.Margin = new Thickness(0);                       // the remove button sheds its own old left gap
        // Shares column 1 with rs, right-aligned and overlapping. The name's 36 px right margin
        // leaves room for the 30 px button.
        Grid.SetColumn(remove, 1);
        grid.Children.Add(remove);
        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Cards and icons are dropped so they rebuild at the new density. The main grid re-renders
    /// only outside the Office, new-PC, history and uninstall views.
    /// </summary>
    private void ApplyCompact(bool compact)
    {
        PaintHeaderDensity();
        // The dense grid's bottom readout: thin, like the drives tab's lower bar.
        if (_statusBar is not null)
            _statusBar.Padding = compact ? new Thickness(20, 3, 20, 4) : new Thickness(24, 7, 24, 8);
        // Cards rebuild lazily as pages draw, so flipping size re-renders the current page too.
        foreach (var a in AllItems()) { a.Card = null; a.IconLoaded = false; }
        FitGridMode(); // icon size follows density; the dense grid has its own column math
        if (!IsOffice && !IsNewPc && !IsHistory && !IsUninstall) Render();
        PaintSelection();
        PaintProgress(false);
    }

    // Short screens: hide the subtitle and shrink the header's padding and type.
    private void PaintHeaderDensity()
    {
        // Dense cards without compact mode: the subtitle stays on one short line.
        bool tight = !_compact && _cardSize == CardGridLogic.CardSize.Dense;
        // Compact mode is checked first, so tight applies only when not compact. Example: compact
        // gives a 17 pt title, dense gives 20 pt, normal gives 24 pt.
        _pageSub.Visibility = _compact ? Visibility.Collapsed : Visibility.Visible;
        _pageSub.TextWrapping = tight ? TextWrapping.NoWrap : TextWrapping.Wrap;
        _pageSub.MaxHeight = tight ? 20 : 36;
        PaintBanner();
        if (_header is not null)
        {
            _header.Padding = _compact ? new Thickness(20, 6, 20, 6)
                             : tight ? new Thickness(22, 6, 22, 6)
                             : new Thickness(22, 10, 22, 10);
            _pageTitle.FontSize = _compact ? 17 : tight ? 20 : 24;
        }
    }

    // True while any winget-backed app's terms are still loading.
    private bool TermsPending(IEnumerable<AppItem> pick)
        => pick.Any(a => UsesWingetShow(a) && !TermsFor(a).IsCompleted);

    // Notices between head and cards: store-bound apps, and apps whose installer needs you
    // to click in it.
    private void PaintSelNotices(List<AppItem> pick, string sig)
    {
        // Called on every PaintSelection; notices are rebuilt only when the signature changes.
        if (sig == _noticeSig) return;
        _noticeSig = sig;
        _selNotices.Children.Clear();
        // A missing catalog counts as not store-bound. An app can appear in both notices.
        var store = pick.Where(a => a.Catalog?.Store == true).Select(a => a.Name).ToList();
        if (store.Count > 0) _selNotices.Children.Add(StoreNotice(store));
        // Interactive apps and apps that need a click share one notice.
        var clickFirst = pick.Where(a => a.Catalog?.Interactive == true || a.NeedsClick)
            .Select(a => a.Name).ToList();
        if (clickFirst.Count > 0)
            _selNotices.Children.Add(Notice(true,
                L($"{clickFirst.Count} phần mềm cần bạn bấm trong trình cài",
                  clickFirst.Count == 1 ? "1 app needs you to click in its installer" : $"{clickFirst.Count} apps need you to click in their installer"),
                L("Trình cài sẽ mở cửa sổ riêng; làm theo cửa sổ đó để cài xong: "
                    + string.Join(", ", clickFirst) + ".",
                  "The installer opens its own window; follow it to finish: "
                    + string.Join(", ", clickFirst) + ".")));
        _selNotices.Visibility = _selNotices.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PaintSelection()
    {
        if (_selPanel is null) return; // build order: options may fire before the panel exists
        var pick = Picked();
        var sig = Signature(pick);
        // never reuse an answer that was given before a different selection
        if (sig != _agreeSig && _agree.IsChecked == true) _agree.IsChecked = false;
        var stateSig = InstallStateSig(pick); // does any row's look/rule change?
        var fullSig = sig + "#" + stateSig;
        if (fullSig != _selSig)
        {
            // Row text depends on install state, so any state change discards every cached row.
            if (stateSig != _selStateSig) { _selRows.Clear(); _selStateSig = stateSig; }
            _selSig = fullSig; sig = fullSig;
            // Rows for apps still selected keep their controls (focus, scroll); only changes rebuild.
            foreach (var gone in _selRows.Keys.Where(k => !pick.Contains(k)).ToList()) _selRows.Remove(gone);
            _selList.Children.Clear();
            foreach (var a in pick)
                _selList.Children.Add(_selRows.TryGetValue(a, out var row) ? row : (_selRows[a] = SelRow(a)));
            // Not awaited: RefreshLangsAsync discards its own result if the selection changed
            // meanwhile.
            _ = RefreshLangsAsync(pick, sig); // fills the language combo once the manifests arrive
        }
        _selPanel.Visibility = pick.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The head names the truth of the batch: a mixed set is a combo of both, not "updates".
        var upd = pick.Count(a => a.HasUpdate);
        // upd > 0 keeps an empty pick (0 == 0) from being titled as updates; a mixed batch reads
        // as install.
        _selHead.Text = upd == pick.Count && upd > 0
            ? L($"Xem lại {pick.Count} ứng dụng sẽ cập nhật", pick.Count == 1 ? "Review the app to update" : $"Review the {pick.Count} apps to update")
            : L($"Xem lại {pick.Count} ứng dụng sẽ cài", pick.Count == 1 ? "Review the app to install" : $"Review the {pick.Count} apps to install");
        PaintSelNotices(pick, sig);
        // Reinstalling over a present copy: tell the user which way a failure goes — the
        // installed copy is kept.
        var notes = new List<string>();
        // Only a reinstall, meaning installed with no update, gets the keep-on-failure note.
        if (pick.Any(a => a.IsInstalled && !a.HasUpdate))
            notes.Add(L("Cài lại = cài đè, giữ dữ liệu; lỗi thì bản đang dùng được giữ nguyên, EVVOVO không tự gỡ.",
                        "Reinstall = install over the existing copy, data kept; on failure the current copy is kept, EVVOVO never removes it."));
        notes.Add(L("Windows có thể hỏi quyền quản trị (UAC). Điều khoản thuộc về từng nhà phát hành; đã cài không có nghĩa là đã có bản quyền.", "Windows may ask for administrator permission (UAC). Terms belong to each publisher; installed does not mean licensed."));
        _selNotes.Text = string.Join("\n", notes);
        var pending = TermsPending(pick);
        // Pending terms change only the label; the box stays enabled unless catalog loading
        // blocks.
        _agree.IsEnabled = pick.Count > 0 && !LoadBlocks; // honest: no install while catalog blocks
        _agree.Visibility = pick.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ((TextBlock)_agree.Content).Text = pending
            ? L("Đang đọc điều khoản…", "Reading terms…")
            : L($"Tôi đồng ý điều khoản của {pick.Count} phần mềm",
                pick.Count == 1 ? "I accept the terms of the app" : $"I accept the terms of the {pick.Count} apps");
        // Nudge: while the box waits for consent, frame it in the warning colour and show the
        // action bar's hint.
        var nudge = pick.Count > 0 && !LoadBlocks && !pending && _agree.IsChecked != true;
        // Forces the template to be built so FindName("Box") can succeed on a window not yet
        // shown. Without a "Box" border, no highlight is painted.
        _agree.ApplyTemplate(); // the box lives in the template: a fresh window may not have it yet
        if (_agree.Template?.FindName("Box", _agree) is Border fr)
        {
            if (nudge) fr.SetResourceReference(Border.BorderBrushProperty, "WarnBrush");
            else fr.ClearValue(Border.BorderBrushProperty);
        }
        // Hidden keeps the hint's space while a selection exists, so toggling consent doesn't
        // shift the bar. Collapsed applies only when nothing is picked.
        if (_goHint is not null)
            _goHint.Visibility = nudge ? Visibility.Visible
                : pick.Count > 0 ? Visibility.Hidden : Visibility.Collapsed;
    }

    private void WireAgree()
    {
        _agree.FontWeight = FontWeights.SemiBold;
        _agree.VerticalAlignment = VerticalAlignment.Center;
        _agree.Margin = new Thickness(0, 6, 0, 0);
        // Records the selection this consent applies to; PaintSelection unchecks when it differs.
        _agree.Checked += (_, _) => { _agreeSig = Signature(Picked()); RenderStates(); };
        _agree.Unchecked += (_, _) => { _agreeSig = ""; RenderStates(); }; // rules paint live
    }

    private Border BuildDetailPane()
    {
        var card = Panel(_detailBody, new Thickness(12, 12, 12, 0));
        card.CornerRadius = new CornerRadius(16);
        card.Padding = new Thickness(18, 16, 18, 16);
        card.Visibility = Visibility.Collapsed;
        System.Windows.Automation.AutomationProperties.SetName(card, L("Chi tiết ứng dụng", "App details"));
        return card;
    }
}
