/*
 * Builds and runs the Tools section of the Office manager window, and lets the install wizard's
 * pick page move to another host. Each tool card carries a Tag of (group, act). When act is an
 * Action, InvokeTool runs it at once. When act is a prebuilt UIElement, ShowToolPanel shows it
 * below the grid as a detail panel. Several fields hold the shared state: _toolItems maps card ids
 * to cards, _toolChip holds the selected group, _toolOpen holds the open panel's id and _toolCur
 * holds the card whose action is running. BuildToolsTab fills these first, and PaintToolChips,
 * InvokeTool and ShowToolPanel read them afterwards. RunCardJob wraps long jobs with a badge on
 * the card and an error report on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SysInfoWpf;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services.Office;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Prefs;
using Wizard = SysInfoWpf.Controls.Wizard;
namespace SysInfoWpf.Views;

/// <summary>
/// Office management center: the install wizard's pick page and the Tools
/// section.
/// </summary>
internal sealed partial class OfficeManagerWindow : Window
{
    /// <summary>Hand the pick page over to another host: the window lets go
    /// of its content and theme dictionaries, and the detection reads start
    /// once the detached page is loaded.</summary>
    internal FrameworkElement DetachPlanContent()
    {
        // A WPF element can have only one parent, so the window drops its Content and the panel
        // drops the page before the page goes into the new Border.
        Content = null;
        (_pickPage.Parent as Panel)?.Children.Remove(_pickPage);
        // Product chips are hidden in the detached view.
        _prodChips.Visibility = Visibility.Collapsed;
        var b = new Border { Child = _pickPage, Margin = new Thickness(20, 0, 20, 0) };
        // ToList takes a snapshot first, because removing dictionaries from the collection while
        // looping over it directly would throw. Moving them keeps the page's brushes and styles
        // resolvable in the new host, and the window no longer has them.
        foreach (var d in Resources.MergedDictionaries.ToList())
        {
            Resources.MergedDictionaries.Remove(d);
            b.Resources.MergedDictionaries.Add(d);
        }
        // Foreground is set on the Border so the page's text inherits the theme colour in a host
        // that does not set one.
        TextElement.SetForeground(b, _fg);
        b.Loaded += async (_, _) =>
        {
            // Loaded can fire each time the Border enters a visual tree. The flag is set before
            // the await, so a second Loaded during detection returns at once and does not start
            // another read.
            if (_readsStarted) return;
            _readsStarted = true;
            await DetectAsync();
        };
        SnapshotPlan();
        return b;
    }

    /// <summary>Run a card's background job with a running badge on the card
    /// and the failure reported on it.</summary>
    private async void RunCardJob(PickCardItem it, Func<PickCardItem, Task> job)
    {
        // The card is disabled while its job runs. A null card is allowed; the job then gets null
        // and only the tools status line shows progress.
        if (it != null) { it.Enabled = false; CardBadge(it, L("Đang chạy…", "Running…"), ""); }
        ToolsSay("Đang chạy…", "Running…", _sub);
        // This method is async void, so the job's exceptions are caught here. Otherwise they would
        // reach the dispatcher instead of being shown on the card.
        try { await job(it); }
        catch (Exception ex)
        {
            Diag.Log("OfficeTools", "Warn", "job " + it?.Id, ex);
            CardSay(it, L("Không làm được: " + Err(ex), "Failed: " + Err(ex)), _err);
        }
        finally
        {
            // Runs after success and after failure alike, so the card is always enabled again and
            // the view repainted.
            if (it != null) { it.Enabled = true; RedrawTools(); }
            PaintTools();
        }
    }

    /// <summary>
    /// Creates the status card, chips, chip note, card grid, status line and detail host in that
    /// order. Groups are registered in display order with an id, two titles and two notes. Cards
    /// are keyed by id in _toolItems, so a repeated id would replace the earlier card there.
    /// </summary>
    private UIElement BuildToolsTab()
    {
        // Square glyph badges for the group cards.
        ImageSource G(string glyph, string c1, string c2) => BadgeImage(glyph, c1, c2, "Segoe MDL2 Assets");

        var root = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        var items = new List<PickCardItem>();
        // One tool card; Tag = (group, act) where act is an Action to run or a panel to open.
        void AddGroupCard(string group, string id, ImageSource icon, string vi, string en, string subVi, string subEn, object act)
        {
            // The Tag is later read back as (string Group, object Act). Tuple element names do not
            // exist at runtime, so only the order group-then-act matters.
            var it = new PickCardItem { Id = id, Title = L(vi, en), Sub = L(subVi, subEn), Icon = icon, Tag = (group, act) };
            _toolItems[id] = it;
            items.Add(it);
        }
        _btnLicense = Btn(L("Xem giấy phép", "Check License"), _card, _line, (_, _) => ShowLicense());
        root.Children.Add(BuildStatusCard());
        _toolGroups.Add(("repair", "Sửa lỗi", "Repair",
            "Word, Excel… lỗi, không mở được hoặc chạy chập chờn. Thử theo thứ tự từ trái sang phải.",
            "Word, Excel… crash, won't open or misbehave. Try them from left to right."));
        // The repair mode passed to RunRepair is the only difference between the quick and online
        // cards.
        AddGroupCard("repair", "quick", G("\uE90F", "#22C55E", "#15803D"), "Sửa nhanh", "Quick Repair", "Vài phút, không cần mạng", "A few minutes, offline",
            () => RunRepair("QuickRepair"));
        AddGroupCard("repair", "full", G("\uE753", "#3B82F6", "#1D4ED8"), "Sửa trực tuyến", "Online Repair", "Cài lại Office, cần mạng", "Reinstalls Office, online",
            () => RunRepair("FullRepair"));
        var apps = new (OfficeApp a, string k)[] {
            (OfficeApp.Word, "WINWORD.EXE"), (OfficeApp.Excel, "EXCEL.EXE"),
            (OfficeApp.PowerPoint, "POWERPNT.EXE"), (OfficeApp.Outlook, "OUTLOOK.EXE") };
        // Each app gets a card with id "safe-" plus the exe name, for example "safe-WINWORD.EXE",
        // which starts that exe with /safe.
        foreach (var (app, exe) in apps)
            AddGroupCard("repair", "safe-" + exe, AppIcon(app), AppName(app) + " an toàn", AppName(app) + " Safe Mode", "Mở không nạp add-in", "Opens without add-ins",
                () => Start(exe, "/safe"));
        var addinBox = new StackPanel();
        addinBox.Children.Add(GroupNote("Add-in (phần bổ trợ) hỏng hay làm Word, Excel, Outlook treo, chậm. Tắt bớt rồi mở lại ứng dụng để thử; bật lại bất cứ lúc nào.", "A broken add-in often makes Word, Excel or Outlook hang or slow down. Turn some off, then reopen the app to test; turn them back on any time."));
        // The shared add-in list is placed inside the panel. InvokeTool fills it each time the
        // add-ins card is opened.
        _addinList.Margin = new Thickness(0, 10, 0, 0);
        addinBox.Children.Add(_addinList);
        // The act here is a panel from Expand, not an Action, so clicking the card toggles the
        // panel instead of running something.
        AddGroupCard("repair", "addins", G("\uEA86", "#A855F7", "#7E22CE"), "Xem / tắt add-in", "View / Turn Off Add-ins", "Add-in làm Office treo, chậm", "Add-ins that hang Office",
            Expand("\uEA86", "#A855F7", "#7E22CE", "Xem / tắt add-in", "View / Turn Off Add-ins", addinBox));

        _toolGroups.Add(("update", "Cập nhật", "Updates", "Chỉ cho bản Office cài qua mạng (Microsoft 365, Office 2016 trở lên). Tải từ máy chủ Microsoft.", "Online-installed Office only (Microsoft 365, Office 2016 or later). Downloads from Microsoft's servers."));
        foreach (var ch in OfficeToolsLogic.Channels) _channel.Items.Add(Item(ChannelName(ch), ch));
        // Starts on the first channel in OfficeToolsLogic.Channels.
        _channel.SelectedIndex = 0;
        _channel.Padding = new Thickness(8, 5, 8, 5);      // dropdown row parity
        _channel.FontSize = 13;
        _btnChannel = Btn(L("Đổi kênh", "Change Channel"), _card, _line, (_, _) => ChangeChannel());
        _rollVer.FontSize = 13;
        _rollVer.Padding = new Thickness(6, 4, 6, 4);
        _rollVer.Width = 170;
        _rollVer.ToolTip = L("Số bản, VD 16.0.17928.20156 (xem trang \"Lịch sử cập nhật Microsoft 365 Apps\" của Microsoft)", "Build number, e.g. 16.0.17928.20156 (see Microsoft's \"Update history for Microsoft 365 Apps\" page)");
        // The handler reads _btnRoll when text changes, not when it is attached, so assigning the
        // button on the next line is in time. The button is enabled only while the trimmed text
        // parses as a Ver, for example "16.0.17928.20156".
        _rollVer.TextChanged += (_, _) => _btnRoll.IsEnabled = Ver.TryParse(_rollVer.Text.Trim(), out _);
        _btnRoll = Btn(L("Về bản này", "Go to Build"), _card, _line, (_, _) => Rollback());
        AddGroupCard("update", "update", G("\uE895", "#06B6D4", "#0E7490"), "Cập nhật Office ngay", "Update Office Now", "Bản vá mới nhất của kênh", "Latest build of the channel",
            () => UpdatesBusy(OfficeResources.UpdCheckingFor, OfficeToolsLogic.UpdateNow));
        AddGroupCard("update", "autoupd", G("\uE777", "#64748B", "#334155"), "Cập nhật tự động", "Automatic Updates", "Bật / tắt tự cập nhật", "Turn updates on or off", () => RunOfficeUpdate("Automatic Updates", L("Đã tắt tự cập nhật.", "Automatic updates turned off."), L("Đã bật tự cập nhật.", "Automatic updates turned on.")));
        AddGroupCard("update", "channel", G("\uE8AB", "#8B5CF6", "#6D28D9"), "Kênh cập nhật", "Update Channel", "Hằng tháng, 6 tháng…", "Monthly, every 6 months…",
            Expand("\uE8AB", "#8B5CF6", "#6D28D9", "Kênh cập nhật", "Update Channel",
                GroupNote("Current: tính năng mới hằng tháng. Monthly Enterprise: ổn định hơn. Semi-Annual: 6 tháng, ổn định nhất.", "Current: new features monthly. Monthly Enterprise: more stable. Semi-Annual: every 6 months, most stable."), FirstWin(_channel, _btnChannel)));
        AddGroupCard("update", "rollback", G("\uE7A7", "#F59E0B", "#B45309"), "Về bản trước", "Go Back to a Build", "Khi bản mới gây lỗi", "When a new build breaks",
            Expand("\uE7A7", "#F59E0B", "#B45309", "Về bản trước", "Go Back to a Build",
                GroupNote("Bản mới gây lỗi? Nhập số bản cũ (VD 16.0.17928.20156) để quay về. Nên tắt tự cập nhật ngay sau đó, không Office lại lên bản lỗi.", "New build broke something? Enter an older build number (e.g. 16.0.17928.20156) to go back. Turn off automatic updates afterwards, or Office updates again."), FirstWin(_rollVer, _btnRoll)));

        _toolGroups.Add(("outlook", "Outlook & Teams", "Outlook & Teams", "Công cụ chính thức của Outlook. Đóng Outlook trước khi bấm; thư trên máy chủ không bị ảnh hưởng.", "Outlook's official tools. Close Outlook before clicking; mail on the server is not affected."));
        AddGroupCard("outlook", "ol-profiles", AppIcon(OfficeApp.Outlook), "Chọn hồ sơ Outlook", "Choose Outlook Profile", "Mở Outlook với hồ sơ khác", "Open with another profile",
            () => RunOutlookTool("/profiles"));
        AddGroupCard("outlook", "ol-navpane", G("\uE8A0", "#0EA5E9", "#0369A1"), "Dựng lại ngăn thư mục", "Rebuild Folder Pane", "Ngăn thư mục trống hoặc lỗi", "Folder pane empty or broken",
            () => RunOutlookTool("/resetnavpane"));
        AddGroupCard("outlook", "ol-views", G("\uE8FD", "#0EA5E9", "#0369A1"), "Đặt lại dạng xem", "Reset Folder Views", "Danh sách thư hiện lạ", "Mail list looks wrong", ResetFolderViews);
        AddGroupCard("outlook", "ol-scanpst", G("\uE90F", "#0284C7", "#075985"), "Sửa tệp .pst", "Repair .pst File", "SCANPST của Microsoft", "Microsoft's SCANPST", ScanPst);
        AddGroupCard("outlook", "ol-ost", G("\uE72C", "#0284C7", "#075985"), "Dựng lại tệp .ost", "Rebuild .ost File", "Thư không đồng bộ, lỗi tệp", "Mail not syncing, file errors", RebuildOst);
        AddGroupCard("outlook", "ol-mail", G("\uE715", "#0EA5E9", "#0369A1"), "Hồ sơ thư (Mail)", "Mail Profiles", "Thêm, xoá hồ sơ Outlook", "Add or remove profiles", OpenMailProfiles);
        AddGroupCard("outlook", "teams-cache", AppIcon(OfficeApp.Teams), "Dọn bộ nhớ đệm Teams", "Clear Teams Cache", "Teams chậm, lỗi đăng nhập", "Teams slow, sign-in errors", ClearTeamsCache);

        _toolGroups.Add(("lang", "Ngôn ngữ", "Languages", "Đổi ngôn ngữ hiển thị sau khi thêm: Tệp > Tùy chọn > Ngôn ngữ.", "Switch the display language after adding: File > Options > Language."));
        foreach (var l in OfficeToolsLogic.Languages) _langPick.Items.Add(Item(LangName(l), l));
        // The last picked language is restored from prefs. Math.Max keeps the index at 0 or above,
        // so a negative result from IndexOfTag falls back to the first language.
        _langPick.SelectedIndex = Math.Max(0, IndexOfTag(_langPick, Prefs.Get<string>("office.tools.lang_pick")));
        _langPick.Padding = new Thickness(8, 5, 8, 5);
        _langPick.FontSize = 13;
        _langPick.Width = 190;
        _langPick.SelectionChanged += (_, _) => RefreshLangControls();
        // Both buttons use the same routine; true adds the picked language, false removes it.
        _btnLangAdd = Btn(L("Thêm", "Add"), _card, _line, async (_, _) => await DoLanguageAsync(true));
        _btnLangRemove = Btn(L("Gỡ", "Remove"), _card, _line, async (_, _) => await DoLanguageAsync(false));
        Styled(_langNote, _sub).Margin = new Thickness(0, 8, 0, 0);
        var langBox = new StackPanel();
        langBox.Children.Add(GroupNote("Thêm gói ngôn ngữ (giao diện, soát chính tả) hoặc gỡ ngôn ngữ không dùng. Dùng Office Deployment Tool của Microsoft, giữ nguyên phiên bản đang cài; cần mạng.", "Add a language pack (interface, proofing) or remove one you don't use. Uses Microsoft's Office Deployment Tool and keeps the installed version; needs internet."));
        langBox.Children.Add(_langNote);
        AddGroupCard("lang", "lang", G("\uE775", "#14B8A6", "#0F766E"), "Thêm / gỡ ngôn ngữ Office", "Add / Remove Office Languages", "Gói giao diện, soát chính tả", "Interface, proofing packs",
            Expand("\uE775", "#14B8A6", "#0F766E", "Thêm / gỡ ngôn ngữ Office", "Add / Remove Office Languages", langBox, FirstWin(_langPick, _btnLangAdd, _btnLangRemove)));

        _toolGroups.Add(("reset", "Đặt lại & dọn dẹp", "Reset & Clean Up", "Chạy ngay trên máy, không tải gì. Mọi thứ bị thay đều được giữ bản cũ (đổi tên, sao lưu .reg hoặc vào Thùng rác).", "Runs on this PC, downloads nothing. Everything replaced is kept (renamed, backed up to .reg or moved to the Recycle Bin)."));
        AddGroupCard("reset", "lockfiles", G("\uE72E", "#F97316", "#C2410C"), "Xoá tệp khoá ~$", "Remove ~$ Lock Files", "Báo tệp đang mở dù không ai mở", "\"File in use\" by nobody", ClearLockFiles);
        AddGroupCard("reset", "cache", G("\uE753", "#0EA5E9", "#0369A1"), "Xóa bộ nhớ đệm tài liệu", "Clear Document Cache", "Lỗi đồng bộ OneDrive trong Office", "OneDrive sync issues in Office", ClearOfficeCache);
        AddGroupCard("reset", "signout", G("\uE77B", "#8B5CF6", "#6D28D9"), "Đăng nhập lại Office", "Sign In to Office Again", "Lỗi tài khoản, kẹt đăng nhập", "Account errors, stuck sign-in", SignOutOffice);
        AddGroupCard("reset", "start", G("\uE8A5", "#EC4899", "#BE185D"), "Bỏ màn hình bắt đầu", "Skip the Start Screen", "Mở thẳng tài liệu trống", "Open a blank document", ToggleStartScreen);
        // Each reset card's id also goes to ResetAppSettings, for example "reset-ppt" for
        // PowerPoint.
        AddGroupCard("reset", "assoc", G("\uE8E5", "#10B981", "#047857"), "Chọn Office mở tệp", "Open Files with Office", ".docx, .xlsx không mở bằng Office", ".docx, .xlsx not opening in Office", OpenDefaultApps);
        // The short keys go into the card ids, which ResetAppSettings hands to AskTool.
        var resetApps = new (OfficeApp a, string key)[] { (OfficeApp.Word, "word"), (OfficeApp.Excel, "excel"), (OfficeApp.PowerPoint, "ppt") };
        foreach (var (app, key) in resetApps)
            AddGroupCard("reset", "reset-" + key, AppIcon(app), "Đặt lại " + AppName(app), "Reset " + AppName(app), "Thiết lập về mặc định, có sao lưu", "Default settings, backed up",
                () => ResetAppSettings(AppName(app), "reset-" + key));
        AddGroupCard("reset", "normal", G("\uE8A5", "#2563EB", "#1E40AF"), "Đặt lại mẫu Word", "Reset Word Template", "Normal.dotm, mẫu cũ được giữ", "Normal.dotm, old one kept", ResetNormalTemplate);

        _toolGroups.Add(("docs", "Tài liệu & mẫu", "Documents & Templates", "Dùng chính Word, Excel, PowerPoint trên máy; macro không chạy.", "Uses Word, Excel and PowerPoint on this PC; macros do not run."));
        AddGroupCard("docs", "unsaved", G("\uE81C", "#F59E0B", "#B45309"), "Tìm tài liệu chưa lưu", "Find Unsaved Documents", "Bản tự lưu khi Office bị tắt", "Autosaved when Office closed", OpenUnsaved);
        AddGroupCard("docs", "conv-new", G("\uE8AB", "#F59E0B", "#B45309"), "Chuyển sang định dạng mới", "Convert to New Format", ".doc → .docx, .xls → .xlsx", ".doc → .docx, .xls → .xlsx", () => RunConvert("new"));
        AddGroupCard("docs", "conv-pdf", G("\uEA90", "#DC2626", "#991B1B"), "Xuất PDF", "Export PDF", "Word, Excel, PowerPoint → PDF", "Word, Excel, PowerPoint → PDF", () => RunConvert("pdf"));
        // BuildWordFormatGroup returns a panel, so this card opens a detail pane like the add-in
        // card.
        AddGroupCard("docs", "format", G("\uE8D2", "#2563EB", "#1E40AF"), "Bộ định dạng Word, Excel, PowerPoint", "Word, Excel, PowerPoint format preset", "A4 · font · giãn dòng · lề", "A4 · font · line spacing · margins", BuildWordFormatGroup());

        _toolGroups.Add(("remove", "Gỡ cài đặt", "Uninstall", "Gỡ Office bằng phương thức chính thức: chọn bản, xem kế hoạch và đồng ý, rồi theo dõi tiến độ.", "Remove Office with official methods: pick the editions, review the plan and accept, then follow the progress."));
        // Office's own standard / full removal, shown over the tools view.
        AddGroupCard("remove", "remove", G("\uE74D", "#EF4444", "#B91C1C"), "Gỡ Office", "Uninstall Office", "Gỡ thường hoặc gỡ sạch", "Standard or full removal", () => ShowUninstall(true));

        Styled(_toolChipNote, _sub).Margin = new Thickness(2, 0, 2, 8); _toolChipNote.FontSize = 12.5;
        root.Children.Add(_toolChips);
        root.Children.Add(_toolChipNote);
        _toolGrid.Panel.Margin = new Thickness(0, 0, 0, 4);
        _toolGrid.SetItems(items);
        PaintStartScreen();
        // Mouse wheel input over the card grid is passed on so the outer scroll viewer still
        // scrolls.
        PassWheel(_toolGrid);
        root.Children.Add(_toolGrid);
        Styled(_toolsStatus, _ok).Margin = new Thickness(2, 0, 2, 8); _toolsStatus.FontSize = 13.5; _toolsStatus.FontWeight = FontWeights.SemiBold;
        _toolsStatus.Visibility = Visibility.Collapsed;
        // Any code that sets _toolsStatus.Text also shows or hides the line. Empty or null text
        // collapses it, so no caller has to manage visibility.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock))
            .AddValueChanged(_toolsStatus, (_, _) => _toolsStatus.Visibility =
                string.IsNullOrEmpty(_toolsStatus.Text) ? Visibility.Collapsed : Visibility.Visible);
        root.Children.Add(_toolsStatus);
        root.Children.Add(_toolDetail);

        // Switching chips clears _toolOpen before repainting, so the new group does not show with
        // an open panel from the old one.
        _toolChips.ChipChanged += id => { _toolChip = id; _toolOpen = null; PaintTools(); };
        _toolGrid.CardInvoked += InvokeTool;
        // A saved chip is used only if it still names a registered group. An unknown or missing
        // value leaves _toolChip unchanged.
        var saved = Prefs.Get<string>("office.tools.chip");
        if (_toolGroups.Any(g => g.Id == saved)) _toolChip = saved;

        PaintToolChips();
        PaintTools(syncChannel: true);
        _toolsScroll = Scroll(root);
        // The scroll view and the uninstall page share one Grid cell, so _unPage draws over the
        // tools view.
        return new Grid { Children = { _toolsScroll, _unPage } };
    }

    private void PaintToolChips()
    {
        // Rebuilds the chips from _toolGroups with the current chip marked.
        _toolChips.SetChips(_toolGroups.Select(g => new ChipItem(g.Id, g.Vi, g.En)).ToList(), _toolChip);
        var cur = _toolGroups.FirstOrDefault(g => g.Id == _toolChip);
        // FirstOrDefault on a value tuple gives a default tuple with a null Id when no group
        // matches, and then the note is empty.
        _toolChipNote.Text = cur.Id == null ? "" : L(cur.ViNote, cur.EnNote);
        // Only cards whose Tag group equals the current chip are shown.
        _toolGrid.SetFilter(it => (((string Group, object Act))it.Tag).Group == _toolChip);
        // A panel left open from another group is closed, so the detail pane never belongs to a
        // hidden card.
        if (_toolOpen != null && (((string Group, object Act))_toolItems[_toolOpen].Tag).Group != _toolChip) ShowToolPanel(null);
    }

    /// <summary>Run a tool card: flat actions directly, the group cards by
    /// opening or closing their detail panel.</summary>
    private void InvokeTool(PickCardItem it)
    {
        // Matches only a non-null Action. Panel cards, and any card without an Action, fall
        // through to the toggle below.
        if (((string, object Act))it.Tag is { Act: Action a } && a != null)
        {
            // Any open panel is closed before a flat action runs.
            ShowToolPanel(null);
            _toolCur = it;
            // _toolCur names the invoked card only while the action runs synchronously. The
            // finally block clears it even if the action throws.
            try { a(); }
            finally { _toolCur = null; }
            return;
        }
        // The add-in list is refilled only when the panel is about to open, not when the same card
        // closes it.
        if (it.Id == "addins" && _toolOpen != it.Id) FillAddins();
        // Clicking the open card again passes null and closes its panel; any other card opens its
        // own.
        ShowToolPanel(_toolOpen == it.Id ? null : it.Id);
    }

    /// <summary>Repaint the tool cards after a badge change.</summary>
    private void RedrawTools()
    {
        // SetItems is given a copy of the current items to rebuild the cards with new badges. It
        // does nothing before the tab is built.
        if (_toolItems.Count > 0 && _toolGrid.Items.Count > 0) _toolGrid.SetItems(_toolGrid.Items.ToList());
    }

    /// <summary>Put live text on a tool card: set its badge and redraw.</summary>
    private void CardBadge(PickCardItem it, string text, string tone)
    {
        if (it == null) return;
        // Null text or tone is stored as an empty string.
        it.Badge = text ?? ""; it.BadgeTone = tone ?? "";
        RedrawTools();
    }

    private void ShowToolPanel(string id)
    {
        // A card of another group means its chip too, so its own filter
        // never empties the page behind the panel.
        var group = id == null ? null : (((string Group, object Act))_toolItems[id].Tag).Group;
        // _toolOpen is cleared before PaintToolChips. Otherwise its check for an open panel in
        // another group would call ShowToolPanel(null) while this call is still running.
        if (group != null && group != _toolChip) { _toolChip = group; _toolOpen = null; PaintToolChips(); }
        _toolOpen = id;
        // Only the card with this id is marked Selected. A null id unselects every card.
        foreach (var c in _toolItems.Values) c.Selected = c.Id == id;   // selection lift on the open card
        _toolGrid.RefreshCards();
        if (id == null) { _toolDetail.Content = null; return; }
        // For panel cards the Act in the Tag is the prebuilt UIElement itself, so the same
        // instance is shown each time.
        var panel = (UIElement)(((string Group, object Act))_toolItems[id].Tag).Act;
        var x = Btn("✕", _card, _line, (_, _) => ShowToolPanel(null));
        x.ToolTip = L("Đóng", "Close");
        AutomationProperties.SetName(x, L("Đóng", "Close"));
        x.HorizontalAlignment = HorizontalAlignment.Right;
        x.VerticalAlignment = VerticalAlignment.Top;
        x.Margin = new Thickness(0, 10, 22, 0);
        x.Padding = new Thickness(9, 3, 9, 3);
        // The prebuilt group panes are detached from the grid that held them
        // the last time they were shown.
        if (panel is FrameworkElement pe && pe.Parent is Grid old) old.Children.Clear();
        var wrap = new Grid();
        wrap.Children.Add(panel);
        wrap.Children.Add(x);
        _toolDetail.Content = wrap;
        // BringIntoView is queued at Loaded priority so it runs after the new wrap has been laid
        // out and has a position to scroll to.
        Dispatcher.BeginInvoke(() => wrap.BringIntoView(), DispatcherPriority.Loaded);
    }
}
