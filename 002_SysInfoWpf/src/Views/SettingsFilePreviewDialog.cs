/*
 * Builds a settings-preview window in code and reports which setting groups the user ticked. Each
 * group gets a checkbox and a list of rows showing each item's current and new value. The
 * preview's source picks the layout. An account source gets Use / Keep / Later buttons; any other
 * source gets Apply / Cancel, and the Apply caption and enabled state follow the ticked groups'
 * change count. ChooseFirstLogin builds an account preview, shows the dialog and turns the
 * unticked groups into keys to keep locally. WireApp starts auto-save and routes the sync
 * service's callbacks onto the main window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Controls = SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.SettingsFile;

namespace SysInfoWpf.Views;

// The same dialog two ways: confirm-an-import (OK/Cancel, selective)
// and the first-login offer (exactly Use / Keep / Later).
internal sealed class SettingsFilePreviewDialog : Window
{
    private readonly SettingsPreview _pv;
    /// <summary>
    /// Group id to its checkbox, filled by GroupBox. SelectedGroups is derived from it, so any
    /// group built here can be selected.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _checks = new(StringComparer.Ordinal);
    /// <summary>
    /// Every item row across all groups, kept so PaintRows can show or hide rows without rebuilding
    /// the layout.
    /// </summary>
    private readonly List<(PreviewItem Item, FrameworkElement Row)> _rows = new();
    private readonly Button _apply;
    /// <summary>
    /// Set from the "show all" checkbox. While false, rows whose state is Same are collapsed.
    /// </summary>
    private bool _showAll;

    /// <summary>
    /// Picks the language when called, so text already placed in controls does not change if the
    /// language switches later.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>
    /// Only Done changes this, so Cancel, Later and closing the window all leave it at Later.
    /// </summary>
    public FirstLoginChoice Choice { get; private set; } = FirstLoginChoice.Later;

    /// <summary>
    /// A new set is built on each read, and an indeterminate (null) check counts as unticked. A
    /// disabled box that starts ticked through DefaultChecked still counts.
    /// </summary>
    public HashSet<string> SelectedGroups => new(
        _checks.Where(c => c.Value.IsChecked ?? false).Select(c => c.Key), StringComparer.Ordinal);

    internal SettingsFilePreviewDialog(SettingsPreview pv, bool syncOn,
        string? titleVi = null, string? titleEn = null)
    {
        _pv = pv;
        // Account source means the first-login offer: it selects the title, the explanatory note
        // and the three-button layout.
        bool first = pv.Source == SettingsSource.Account;
        // When titleVi is given, titleEn must also be given; it is dereferenced with the
        // null-forgiving operator.
        Title = first ? L("Cài đặt từ tài khoản", "Settings From Account")
            : titleVi != null ? L(titleVi, titleEn!) : L("Mở hồ sơ cài đặt", "Open Settings Profile");
        Width = 720; Height = 640; MinWidth = 520; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        ProfileUi.Style(this);
        SysInfoWpf.Controls.DialogSizing.ClampMaxSize(this);

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        panel.Children.Add(ProfileUi.Text(Title, 20, bold: true));
        panel.Children.Add(ProfileUi.Text(Header(pv), 12.5, muted: true));
        if (first)
            panel.Children.Add(ProfileUi.Text(L(
                "Máy này đã có cài đặt riêng khác bản trên tài khoản. Chọn nhóm muốn lấy từ tài khoản; nhóm không tích giữ bản máy này và được lưu lên tài khoản. Bản hiện tại được sao lưu, Hoàn tác ở trang Hồ sơ cài đặt.",
                "This PC already has its own settings that differ from your account. Choose the groups to take from the account; unticked groups keep this PC's settings and are saved to the account. The current settings are backed up and can be undone on the Settings Profile page."),
                12.5));
        else if (syncOn && pv.Source == SettingsSource.File)
            panel.Children.Add(ProfileUi.Text(L("Các thay đổi này cũng được lưu vào tài khoản và áp cho máy khác của bạn.",
                "These changes are also saved to your account and applied to your other PCs."),
                12.5));

        var showAll = new CheckBox { Content = L("Hiện tất cả mục", "Show all items"), Margin = new Thickness(0, 6, 0, 2) };
        showAll.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        // Only row visibility is repainted here; the Apply caption is unaffected by showing or
        // hiding rows.
        showAll.Click += (_, _) => { _showAll = showAll.IsChecked == true; PaintRows(); };
        panel.Children.Add(showAll);

        // Each call registers the group's checkbox in _checks and its rows in _rows as a side
        // effect.
        foreach (var g in pv.Groups)
            panel.Children.Add(GroupBox(g, pv.SameMachine));

        var skipped = new List<string>();
        // Skipped counts appear only when above zero, and the whole note is left out when both are
        // zero.
        if (pv.Unsupported > 0) skipped.Add(L($"{pv.Unsupported} mục bản này chưa hỗ trợ",
            $"{pv.Unsupported} items not supported by this version"));
        if (pv.Invalid > 0) skipped.Add(L($"{pv.Invalid} mục giá trị không hợp lệ",
            $"{pv.Invalid} items with invalid values"));
        if (skipped.Count > 0)
            panel.Children.Add(ProfileUi.Text(L("Bỏ qua: ", "Skipped: ") + string.Join(" · ", skipped),
                12, muted: true));

        var bar = new DockPanel { LastChildFill = true, Margin = new Thickness(20, 8, 20, 14) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        if (first)
        {
            // _apply is readonly, so both branches must assign it here in the constructor.
            _apply = ProfileUi.Btn(L("Dùng cài đặt từ tài khoản", "Use Account Settings"), primary: true,
                () => Done(FirstLoginChoice.UseAccount));
            _apply.IsDefault = true;
            buttons.Children.Add(_apply);
            buttons.Children.Add(ProfileUi.Btn(L("Giữ cài đặt máy này", "Keep This PC's Settings"),
                onClick: () => Done(FirstLoginChoice.KeepLocal)));
            var later = ProfileUi.Btn(L("Để sau", "Later"), onClick: () => Done(FirstLoginChoice.Later));
            later.IsCancel = true;
            buttons.Children.Add(later);
        }
        else
        {
            // Starts with no caption because PaintApply fills it. It reuses Done(UseAccount), so
            // Choice reads UseAccount after any confirmed import; callers rely on DialogResult and
            // SelectedGroups.
            _apply = ProfileUi.Btn("", primary: true, onClick: () => Done(FirstLoginChoice.UseAccount));
            _apply.IsDefault = true;
            buttons.Children.Add(_apply);
            // Setting DialogResult to false closes the modal dialog without touching Choice.
            var cancel = ProfileUi.Btn(L("Huỷ", "Cancel"), onClick: () => { DialogResult = false; });
            cancel.IsCancel = true;
            buttons.Children.Add(cancel);
        }
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);

        var outer = new DockPanel();
        // The bar is docked to the bottom and added before the ScrollViewer, so the ScrollViewer
        // fills the remaining space and the buttons stay visible while the content scrolls.
        DockPanel.SetDock(bar, Dock.Bottom);
        outer.Children.Add(bar);
        outer.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = outer;
        // Runs only after every group is built, because both methods walk _rows and _checks.
        PaintRows();
        PaintApply();
    }

    /// <summary>
    /// Account and Defaults sources return a fixed line. File sources join whichever parts exist
    /// with " · ". For example, label "Work", no save time and version "1.2" give "Work ·
    /// &lt;app&gt; 1.2 · Saved on this PC".
    /// </summary>
    private static string Header(SettingsPreview pv)
    {
        var m = pv.Model;
        if (pv.Source == SettingsSource.Account)
            return L("Nguồn: tài khoản của bạn.", "Source: your account.");
        if (pv.Source == SettingsSource.Defaults)
            return L("Đưa các nhóm đã chọn về mặc định của QA98.",
                     "Return the selected groups to QA98 defaults.");
        var bits = new List<string>();
        if (m.Label.Length > 0) bits.Add(m.Label);
        // DateTime.MinValue marks a missing save time, and the part is then left out. Each
        // language uses its own date pattern with invariant culture.
        if (m.SavedUtc > DateTime.MinValue)
            bits.Add(L("Lưu lúc " + m.SavedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm",
                     System.Globalization.CultureInfo.InvariantCulture),
                "Saved " + m.SavedUtc.ToLocalTime().ToString("MMM d, yyyy h:mm tt",
                     System.Globalization.CultureInfo.InvariantCulture)));
        if (m.AppVersion.Length > 0) bits.Add("QA98 " + m.AppVersion);
        bits.Add(pv.SameMachine ? L("Lưu từ máy này", "Saved on this PC") : L("Lưu từ máy khác", "Saved on another PC"));
        return string.Join(" · ", bits);
    }

    private FrameworkElement GroupBox(PreviewGroup g, bool same)
    {
        var stack = new StackPanel();
        // Starts ticked from DefaultChecked. It is disabled when the group is damaged or has no
        // changes, so the user cannot change it then.
        var check = new CheckBox { IsChecked = g.DefaultChecked, IsEnabled = !g.Damaged && g.Changes > 0,
            FontWeight = FontWeights.SemiBold };
        check.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        int total = g.Items.Count;
        string headline = L($"{g.Group.Label}: {total} mục, {g.Changes} mục khác hiện tại",
            $"{g.Group.Label}: {total} items, {g.Changes} differ from current");
        check.Content = new TextBlock { Text = headline, TextWrapping = TextWrapping.Wrap };
        check.Click += (_, _) => PaintApply();
        // A repeated group id replaces the earlier checkbox, so only the last box with that id
        // feeds SelectedGroups.
        _checks[g.Group.Id] = check;
        stack.Children.Add(check);

        if (g.Damaged)
            stack.Children.Add(ProfileUi.Text(L("Nhóm này bị hỏng (mã kiểm không khớp), không áp được.",
                "This group is damaged (checksum mismatch) and cannot be applied."), 12, muted: true));
        else if (g.Group.Id == "machine" && !same)
            stack.Children.Add(ProfileUi.Text(L("Các mục này thuộc máy đã lưu tệp; chỉ tích khi bạn chắc máy này giống máy đó.",
                "These items belong to the PC that saved the file; tick only if this PC is set up the same way."),
                12, muted: true));
        if (g.Images > 0)
            stack.Children.Add(ProfileUi.Text(L($"Kèm {g.Images} ảnh riêng cho icon khay.",
                $"Includes {g.Images} custom tray icon images."), 12, muted: true));
        if (g.Library > 0)
            stack.Children.Add(ProfileUi.Text(L($"Kèm {g.Library} hồ sơ bộ app chỉ có trên máy đã lưu.",
                $"Includes {g.Library} app set profiles stored only on the saving PC."), 12, muted: true));

        var details = new StackPanel { Margin = new Thickness(26, 2, 0, 0) };
        foreach (var it in g.Items)
        {
            // Only rows whose state is Change are drawn at full strength; all others are muted.
            var tb = ProfileUi.Text(ItemText(it), 12, muted: it.State != PreviewItemState.Change);
            details.Children.Add(tb);
            _rows.Add((it, tb));
        }
        stack.Children.Add(new Expander
        {
            Header = L("Chi tiết", "Details"), Content = details,
            IsExpanded = g.DefaultChecked && g.Changes <= 6,
            Margin = new Thickness(18, 2, 0, 0),
        });
        return ProfileUi.Box(stack);
    }

    private static string ItemText(PreviewItem it)
    {
        // Shows "label: current → new". Blocked items also get their reason appended after " · ".
        string s = $"{it.Label}: {Value(it.Current)} → {Value(it.New)}";
        if (it.State == PreviewItemState.Blocked) s += " · " + it.BlockReason;
        return s;
    }

    /// <summary>
    /// Null shows as Default, and arrays and objects show their element count. True and false show
    /// as On/Off. Strings over 60 characters are cut: a 75-character string shows its first 60
    /// characters plus "…". An empty string shows "(empty)". Numbers and other values fall through
    /// to raw JSON text.
    /// </summary>
    internal static string Value(JsonNode? v)
    {
        if (v == null) return L("Mặc định", "Default");
        if (v is JsonArray a) return L($"{a.Count} mục", $"{a.Count} items");
        if (v is JsonObject o) return L($"{o.Count} mục", $"{o.Count} items");
        if (v is JsonValue jv)
        {
            if (jv.GetValueKind() == JsonValueKind.True) return L("Bật", "On");
            if (jv.GetValueKind() == JsonValueKind.False) return L("Tắt", "Off");
            if (jv.TryGetValue<string>(out var s))
                return s.Length == 0 ? L("(trống)", "(empty)") : (s.Length > 60 ? s[..60] + "…" : s);
        }
        return v.ToJsonString();
    }

    private void PaintRows()
    {
        // A row is visible when show-all is on or the item differs from the current setting.
        foreach (var (item, row) in _rows)
            row.Visibility = _showAll || item.State != PreviewItemState.Same
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PaintApply()
    {
        // The account layout has fixed captions and stays enabled, so there is nothing to repaint.
        if (_pv.Source == SettingsSource.Account) return;
        int n = _pv.ChangesIn(SelectedGroups);
        // Checked across all groups, not only ticked ones. If some groups have changes but none is
        // ticked, the caption reads "Apply (0 items)" and the button is disabled.
        bool none = _pv.Groups.All(g => g.Changes == 0);
        _apply.Content = none ? L("Cài đặt hiện tại đã giống tệp", "Current settings already match the file")
            : L($"Áp dụng ({n} mục)", $"Apply ({n} items)");
        _apply.IsEnabled = n > 0;
    }

    /// <summary>
    /// Choice is stored before DialogResult, because setting DialogResult on a modal window closes
    /// it.
    /// </summary>
    private void Done(FirstLoginChoice c)
    {
        Choice = c;
        DialogResult = true;
    }

    // Prefer the active, visible window; otherwise the given one.
    private static Window? OwnerOf(Window fallback)
    {
        // Falls back to the given window when there is no application or no window is both active
        // and visible.
        var w = Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w.IsVisible) ?? fallback;
        return w;
    }

    // First-login offer: the dialog with exactly Use / Keep / Later.
    internal static FirstLoginDecision ChooseFirstLogin(Window owner, FirstLoginOffer offer)
    {
        // Key filter handed to Preview: it keeps keys whose catalog entry is Local scope, or keys
        // that roam by default.
        bool KeyOk(string k)
        {
            var pd = PrefCatalog.Find(k);
            return (pd is { Scope: PrefScope.Local }) || RoamDefaults.IsRoamed(k);
        }
        var svc = SettingsFileApp.Service;
        // Wraps the account data in the file model with an empty label and the current UTC time,
        // so the same preview and dialog code handles both account and file sources.
        var model = SettingsFileFormat.Build(offer.Account, svc.Machine, svc.AppVersion, "",
            DateTime.UtcNow, null, null, null);
        var pv = svc.Preview(model, SettingsSource.Account, KeyOk);
        var dlg = new SettingsFilePreviewDialog(pv, syncOn: true);
        var w = OwnerOf(owner);
        // The owner is used only when visible; otherwise the dialog keeps its screen-centred
        // start.
        if (w != null && w.IsVisible) { dlg.Owner = w; dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        // Any result other than true counts as Later, with no keep set.
        if (dlg.ShowDialog() != true) return new FirstLoginDecision { Choice = FirstLoginChoice.Later };
        var chosen = dlg.SelectedGroups;
        // Collects every item key from the unticked groups. For example, with A ticked and B
        // unticked holding x and y, the keep set is {x, y}.
        var keep = new HashSet<string>(pv.Groups.Where(g => !chosen.Contains(g.Group.Id))
            .SelectMany(g => g.Items).Select(i => i.Key), StringComparer.Ordinal);
        return new FirstLoginDecision { Choice = dlg.Choice, KeepLocalKeys = keep };
    }

    // Main window: auto save on, a status note a few seconds after QA98 starts
    // when the profile next to the app was loaded, and the first-login dialog once sign-in finishes.
    internal static void WireApp(Window main, Action<string> status)
    {
        // Any failure while wiring is logged through Diag.Silent and swallowed, so startup
        // continues without these hooks.
        try
        {
            var svc = SettingsFileApp.Service;
            svc.StartAutoSave(5000);
            var sync = PrefsSyncService.Current;
            if (sync != null)
            {
                // The sync service gets a task that completes once the dialog, run on main's
                // dispatcher, returns a decision.
                sync.ChooseFirstLogin = offer =>
                    ((System.Windows.Threading.DispatcherObject)main).Dispatcher
                    .InvokeAsync(() => ChooseFirstLogin(main, offer)).Task;
                // A backup is taken before account settings are applied, which the Undo note in
                // the status text refers to.
                sync.BeforeAccountApply = () => svc.Backup();
                // Posted to main's dispatcher so status always runs on the UI thread.
                sync.AccountApplied += () => ((System.Windows.Threading.DispatcherObject)main).Dispatcher.BeginInvoke(new Action(
                    () => status(L("Đã nạp cài đặt từ tài khoản. Hoàn tác ở Cài đặt › Hồ sơ cài đặt.",
                        "Settings loaded from your account. Undo in Settings › Settings Profile."))));
            }
            // Only when the profile beside the app was applied at seeding. The note waits about
            // six seconds on the thread pool, then posts status to the UI thread.
            if (svc.LastSeed == SeedOutcome.Applied)
                Task.Delay(6000).ContinueWith(_ => ((System.Windows.Threading.DispatcherObject)main).Dispatcher.BeginInvoke(new Action(
                    () => status(L("Đã nạp hồ sơ cài đặt cạnh phần mềm. Hoàn tác ở Cài đặt › Hồ sơ cài đặt.",
                        "Loaded the settings profile next to the app. Undo in Settings › Settings Profile.")))),
                    TaskScheduler.Default);
        }
        catch (Exception ex) { Diag.Silent("SettingsFile.wire", ex); }
    }
}
