/*
 * Builds the parts of each new-PC setup card: the status and description lines, the two-button
 * On/Off segment, the battery-mode combo box, the "recommended" label, the info button and the
 * help panel. ToggleLines and ToggleNow read task state from _toggleBlock, _parts, _wuSnap, _now
 * and _batModes to decide what each card shows and whether it is blocked. Segment and BatteryCombo
 * both send the user's pick to SetToggle as 0 (On), 1 (Off) or 2 (the user pressed the state the
 * PC is already in). The info button from HelpButton calls ShowHelp, and HelpPanel lays out the
 * four text sections of a NewPcHelp entry.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;

namespace SysInfoWpf.Views;

internal sealed partial class NewPcSetupPanel : UserControl, SysInfoWpf.Controls.Wizard.IWizardFlow
{
    /// <summary>
    /// Returns the card's "now" line, its description and whether it is blocked. With no task it
    /// falls back to the card's Sub text, an empty description and not blocked.
    /// </summary>
    private (string now, string desc, bool block) ToggleLines(PickCardItem it, NewPcTask? t)
    {
        if (t is null) return (it.Sub, "", false);
        // A card is blocked when its task is NeedsAction or Unsupported, or when its id is a key
        // in _toggleBlock.
        bool block = t.State is NewPcState.NeedsAction or NewPcState.Unsupported || _toggleBlock.ContainsKey(t.Id);
        // The battery card builds its own lines, and its description is always the mode text from
        // BatteryModeDesc.
        if (it.Id == BatteryCardId)
        {
            string now0 = StatusText(t);        // đang áp chế độ QA98 nào (rỗng nếu là mặc định Windows / giá trị lạ)
            var bm = BatteryModeDesc(t);
            // When BatteryCardUsable rejects the modes, the card is returned as blocked whatever
            // block says. It still shows the current mode if one is found, and otherwise the
            // "can't be applied" line.
            if (!NewPcSystemLogic.BatteryCardUsable(_batModes))
                return (now0.Length > 0 ? L("Hiện tại: " + now0, "Now: " + now0) : L("Không áp được chế độ pin trên máy này", "Battery modes can't be applied on this PC"), L(bm.vi, bm.en), true);
            // With no status text and no mode selected or present, this states outright that no
            // QA98 mode is in use instead of leaving the line empty.
            if (now0.Length == 0 && !_batModes.Any(m => m.Selected || m.State == NewPcState.Present))
                return (L("Hiện tại: máy chưa dùng chế độ pin nào của QA98", "Now: this PC is not using any QA98 battery mode"), L(bm.vi, bm.en), block);
            return (now0.Length > 0 ? L("Hiện tại: " + now0, "Now: " + now0) : "", L(bm.vi, bm.en), block);
        }
        // Other cards take the task's Sub pair. If that is empty, the brief help text looked up by
        // the card id is used instead.
        string vi = L(t.SubVi, t.SubEn);
        if (vi.Length == 0)
        {
            var hp0 = NewPcHelp.Of(HelpId(it));
            if (hp0 is not null) vi = NewPcHelp.Brief(hp0);
        }
        // When the wu:block task is set to Off, a prefix says whether Microsoft Store is kept,
        // joined to any existing text with " · ".
        if (t.Id == "wu:block" && !t.WantOn)                 // gỡ chặn → chỉ rõ có giữ Store không
            vi = (NewPcSystemLogic.AllowStore(t) ? L("Giữ Microsoft Store", "Keep Microsoft Store") : L("Chặn cả Microsoft Store", "Block Microsoft Store too"))
                + (vi.Length > 0 ? " · " + vi : "");
        // The Fast Startup notes go on their own line before the description. The locked case is
        // checked first, so only one of the two notes can appear.
        if (FastStartupOnLocked(t))
        {
            var fsNote = NewPcPowerRules.FastStartupNeedsHibernate;
            vi = L(fsNote.vi, fsNote.en) + (vi.Length > 0 ? "\n" + vi : "");
        }
        else if (FastStartupWillEnableHibernate(t))
            vi = L("Sẽ bật lại Ngủ đông (Khởi động nhanh cần ngủ đông).", "Will turn Hibernate back on (Fast Startup needs hibernation).") + (vi.Length > 0 ? "\n" + vi : "");
        // Toggle tasks get their now line from ToggleNowLine. Other tasks get a "Now:" line only
        // when StatusText is not empty.
        if (t.Toggle)
            return (ToggleNowLine(t), vi, block);
        string now = StatusText(t);
        return (now.Length > 0 ? L("Hiện tại: " + now, "Now: " + now) : "", vi, block);
    }

    /// <summary>Trạng thái hiện tại của 1 việc (null = chưa đọc, true = đang bật, false = đang tắt).</summary>
    internal bool? ToggleNow(NewPcTask t)
    {
        // Sources are tried in order: the task's parts, then the wu:block snapshot, then _now.
        if (t is null) return null;
        // A task with a non-empty parts list takes its state from PartsNow over those parts and
        // never looks at _now.
        if (_parts.TryGetValue(t.Id, out var parts) && parts.Count > 0) return NewPcSystemLogic.PartsNow(parts);
        if (t.Id == "wu:block")
        {
            // Item1 false means the snapshot was not read, so the state is unknown. Otherwise the
            // result is true only when Item4 and Item5 are both false.
            if (!_wuSnap.Item1) return null;
            return !_wuSnap.Item4 && !_wuSnap.Item5;
        }
        // A task with no entry in _now counts as not yet read, so null is returned.
        if (!_now.TryGetValue(t.Id, out var n)) return null;
        return n;
    }
    // 2 nút Bật | Tắt, gợi ý nằm dưới nút được khuyên.
    FrameworkElement Segment(PickCardItem it, NewPcTask? t, NewPcHelp.Entry? help)
    {
        // The task must not be null here. For an OnOnly toggle, a stored Off choice is overwritten
        // with want=on and saved before the buttons are drawn.
        if ((_toggleDefs.FirstOrDefault(d => d.Id == t!.Id)?.OnOnly ?? false) && !t!.WantOn)
        {
            t.Options["want"] = "on";
            SaveOptions(t);
        }
        // recIdx is 0 to recommend On, 1 to recommend Off, or -1 for no label when there is no
        // help entry or the task is in _toggleBlock.
        int recIdx = help is null || _toggleBlock.ContainsKey(t!.Id) ? -1 : (help.RecommendOn ? 0 : 1);
        // nowIdx is 0 for on, 1 for off and -1 when the state is unknown.
        int nowIdx = ToggleNow(t!) is bool on ? (on ? 0 : 1) : -1;
        // A selected task shows its planned choice; otherwise the current state is shown. Example:
        // not selected and currently off gives pressed = 1, so Off gets the HubBtnMain style and
        // the "pressed" tag.
        int pressed = t!.Selected ? (t.WantOn ? 0 : 1) : nowIdx;
        var box = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Tag = "seg", Margin = new Thickness(0, 0, 10, 4), VerticalAlignment = System.Windows.VerticalAlignment.Top };
        AutomationProperties.SetName(box, L("Chọn cho " + it.Title, "Choice for " + it.Title));
        var viLabels = new[] { "Bật", "Tắt" };
        var enLabels = new[] { "On", "Off" };
        bool forceOn = _toggleDefs.FirstOrDefault(d => d.Id == t!.Id)?.OnOnly ?? false;
        for (int i = 0; i < 2; i++)
        {
            int ci = i;                         // 0 = ON, 1 = OFF
            // A button is disabled while Busy or when the card is disabled. On is also disabled
            // when Fast Startup is locked, and Off is disabled for an OnOnly toggle.
            var can = !Busy && it.Enabled && !(ci == 0 && FastStartupOnLocked(t!)) && !(ci == 1 && forceOn);
            var b = new Button {
                Content = L(viLabels[i], enLabels[i]), FontSize = 13, MinWidth = 84, Height = BtnH, Padding = new Thickness(14, 0, 14, 0),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0), IsEnabled = can,
                Tag = ci == pressed ? "pressed" : null,
            };
            // SetShowOnDisabled is needed because WPF does not show tooltips on disabled controls
            // by default, and this Off button is always disabled.
            if (ci == 1 && forceOn)
            {
                b.ToolTip = L("QA98 chỉ bật chức năng này khi máy chưa có; không tắt chế độ ngủ của máy.", "QA98 only turns this on when the PC lacks it; it never turns off the PC's sleep mode.");
                System.Windows.Controls.ToolTipService.SetShowOnDisabled(b, true);
            }
            b.SetResourceReference(FrameworkElement.StyleProperty, ci == pressed ? "HubBtnMain" : "HubBtnSoft");
            AutomationProperties.SetName(b, L(it.Title + ": " + viLabels[i], it.Title + ": " + enLabels[i]));
            AutomationProperties.SetItemStatus(b, ci == pressed ? L("Đang chọn", "Selected") : "");
            // ci is a per-pass copy, so each handler keeps its own index instead of the shared
            // loop variable. Pressing the button that matches the current state sends 2 instead of
            // 0 or 1.
            b.Click += (_, e) => { e.Handled = true; SetToggle(it, ci == nowIdx ? 2 : ci); };
            // The button's margin moves to its column so the recommendation label sits directly
            // under the button.
            var col = new StackPanel { Margin = b.Margin };
            b.Margin = new Thickness(0);
            col.Children.Add(b);
            // With no recommendation, a Hidden placeholder under the On column keeps the segment
            // as tall as one with a label. Hidden, unlike Collapsed, still takes up space.
            if (ci == recIdx) col.Children.Add(RecLabel(help!, new Thickness(0, 3, 0, 0)));
            else if (ci == 0 && recIdx < 0)
                col.Children.Add(new TextBlock { Text = " ", FontSize = 11.5, Margin = new Thickness(0, 3, 0, 0), Visibility = Visibility.Hidden });
            box.Children.Add(col);
        }
        return box;
    }
    /// <summary>Mô tả 2 dòng (tóm tắt + thông số) của chế độ pin; khi Tắt là lời khôi phục cài đặt mặc định.</summary>
    (string vi, string en) BatteryModeDesc(NewPcTask? t)
    {
        // Only a non-null task set to Off gets the restore text. A null task falls through to the
        // mode text for BatteryModeOf(null).
        if (t != null && !t.WantOn) return NewPcSystemLogic.BatteryRestoreBrief;
        var m = NewPcSystemLogic.BatteryModeOf(t);
        var brief = NewPcSystemLogic.BatteryModeBrief(m);
        // The spec line depends on BatteryHibOff, so the same mode can describe itself
        // differently.
        var spec = NewPcSystemLogic.BatteryModeSpec(m, BatteryHibOff());
        return (brief.Vi + "\n" + spec.Vi, brief.En + "\n" + spec.En);
    }

    // Mỗi mục: tên + 2 dòng phụ (tóm tắt, thông số); dòng phụ ẩn khi mục bị khóa.
    static DataTemplate BatTemplate()
    {
        // The template is built once, cached in the static _batTemplate and sealed so every combo
        // box can share it.
        if (_batTemplate != null) return _batTemplate;
        var sp = new FrameworkElementFactory(typeof(StackPanel));
        sp.SetValue(FrameworkElement.MaxWidthProperty, 460.0);
        var t0 = new FrameworkElementFactory(typeof(TextBlock));
        t0.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
        t0.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        t0.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        sp.AppendChild(t0);
        // Two secondary lines follow the name: Brief at 12.5 and Spec at 11.5.
        foreach (var (path, size) in new[] { ("Brief", 12.5), ("Spec", 11.5) })
        {
            var info = new FrameworkElementFactory(typeof(TextBlock));
            info.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path));
            info.SetValue(TextBlock.FontSizeProperty, size);
            info.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            info.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 0));
            info.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            // Each line's visibility is bound to the enclosing ComboBoxItem's IsEnabled, so
            // disabled items show only their name. With no ComboBoxItem ancestor, the lines fall
            // back to Collapsed.
            info.SetBinding(TextBlock.VisibilityProperty, new System.Windows.Data.Binding("IsEnabled")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(ComboBoxItem), 1),
                Converter = new System.Windows.Controls.BooleanToVisibilityConverter(),
                FallbackValue = Visibility.Collapsed,
            });
            sp.AppendChild(info);
        }
        _batTemplate = new DataTemplate(typeof(BatOpt)) { VisualTree = sp };
        _batTemplate.Seal();
        return _batTemplate;
    }

    /// <summary>Các chế độ pin trong 1 hộp chọn; mục cuối = khôi phục cài đặt nguồn mặc định của Windows. Chọn 1 chế độ = Bật chế độ đó; chọn mục cuối = Tắt.</summary>
    FrameworkElement BatteryCombo(PickCardItem it)
    {
        var cb = new ComboBox { FontSize = 13, MinWidth = 300, Padding = new Thickness(8, 5, 8, 5), IsEnabled = !Busy };
        cb.ItemTemplate = BatTemplate();
        var itemStyle = new Style(typeof(ComboBoxItem));       // mục bị khóa khi chế độ không áp được
        // Item enablement and the accessible name come from the BatOpt's Enabled and Name.
        itemStyle.Setters.Add(new Setter(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("Enabled")));
        itemStyle.Setters.Add(new Setter(AutomationProperties.NameProperty, new System.Windows.Data.Binding("Name")));
        itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
        cb.ItemContainerStyle = itemStyle;
        AutomationProperties.SetName(cb, L("Chế độ pin", "Battery mode"));
        foreach (var mt in _batModes)
        {
            var mode = NewPcSystemLogic.BatteryModeOf(mt);
            var brief = NewPcSystemLogic.BatteryModeBrief(mode);
            var spec = NewPcSystemLogic.BatteryModeSpec(mode, BatteryHibOff());
            // A mode can be picked when it is plannable, already selected, or already present on
            // the PC.
            cb.Items.Add(new BatOpt(L(mt.Vi, mt.En), L(brief.Vi, brief.En), L(spec.Vi, spec.En), mt,
                mt.Plannable || mt.Selected || mt.State == NewPcState.Present));
        }
        // The last item is the restore choice: it has no spec and no mode, and it is enabled only
        // when the card is.
        cb.Items.Add(new BatOpt(L("Khôi phục thiết lập nguồn mặc định của Windows", "Restore the Windows default power settings"),
            L(NewPcSystemLogic.BatteryRestoreBrief.Vi, NewPcSystemLogic.BatteryRestoreBrief.En), null, null, it.Enabled));
        var cur = BatteryCurrent();
        var present = _batModes.FirstOrDefault(m => m.State == NewPcState.Present);
        // With no mode selected, the present mode is pre-selected, and IndexOf gives -1 if none is
        // present. Otherwise a current task set to Off selects the restore item, and any other
        // task selects its own index.
        cb.SelectedIndex = !_batModes.Any(m => m.Selected) ? _batModes.IndexOf(present!)
            : cur != null && !cur.WantOn ? cb.Items.Count - 1 : _batModes.IndexOf(cur!);
        cb.SelectionChanged += (_, _) =>
        {
            // Changes are ignored while Busy or when the selection is cleared to -1.
            if (Busy || cb.SelectedIndex < 0) return;
            int idx = cb.SelectedIndex;
            // Picking the last (restore) item means Off.
            if (idx == cb.Items.Count - 1) { SetToggle(it, 1); return; }
            var m = ((BatOpt)cb.Items[idx]).Mode;
            // _batPick is set before SetToggle. Picking the mode already present sends 2, and any
            // other mode sends 0.
            if (m != null) { _batPick = m; SetToggle(it, m.State == NewPcState.Present ? 2 : 0); }
        };
        // The hint sits over the combo box in the same Grid cell and ignores hit testing, so
        // clicks reach the combo. It is visible only if nothing was selected when the combo was
        // built.
        var hint = Muted(new TextBlock { Text = L("Chọn chế độ…", "Pick a mode…"), FontSize = 13, IsHitTestVisible = false, Margin = new Thickness(10, 0, 28, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Tag = "hint", Visibility = cb.SelectedIndex < 0 ? Visibility.Visible : Visibility.Collapsed });
        return new Grid { Margin = new Thickness(0, 0, 10, 4), Children = { cb, hint } };
    }

    /// <summary>
    /// Help entries are looked up by the card's own id.
    /// </summary>
    private static string HelpId(PickCardItem it) => it.Id;

    /// <summary>Nhãn "Nên chọn" dưới nút được khuyên (Tag="rec").</summary>
    TextBlock RecLabel(NewPcHelp.Entry e, Thickness margin)
    {
        var t = new TextBlock { Text = NewPcHelp.RecLabel(e), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Tag = "rec", Margin = margin, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        AutomationProperties.SetName(t, L("Gợi ý: " + t.Text, "Suggestion: " + t.Text));
        return t;
    }
    /// <summary>Nút 𝑖 (chữ Segoe Fluent trong nút trong suốt): bấm để mở giải thích; đổi màu khi rê chuột hoặc có tiêu điểm bàn phím.</summary>
    Button HelpButton(PickCardItem it, NewPcHelp.Entry e)
    {
        // The border is named "bd" so the hover setter can change its background by that target
        // name.
        var bd = new FrameworkElementFactory(typeof(Border)) { Name = "bd" };
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        bd.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        bd.AppendChild(cp);
        var tpl = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hv = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // Hover changes both the background and the foreground, while keyboard focus changes only
        // the foreground.
        hv.Setters.Add(new Setter(Border.BackgroundProperty, new System.Windows.DynamicResourceExtension("HoverBrush"), "bd"));
        hv.Setters.Add(new Setter(Control.ForegroundProperty, new System.Windows.DynamicResourceExtension("AccentBrush")));
        var kv = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        kv.Setters.Add(new Setter(Control.ForegroundProperty, new System.Windows.DynamicResourceExtension("AccentBrush")));
        tpl.Triggers.Add(hv);
        tpl.Triggers.Add(kv);
        var glyph = new TextBlock { Text = "\uE946", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15 };
        var b = new Button { Template = tpl, Content = glyph, Width = 24, Height = 24, Margin = new Thickness(8, -1, -4, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Tag = "help", Cursor = System.Windows.Input.Cursors.Hand };
        b.SetResourceReference(Control.ForegroundProperty, "TextMutedBrush");
        AutomationProperties.SetName(b, L("Giải thích: " + it.Title, "Explanation: " + it.Title));
        // Screen readers get the On, Off and Why texts joined as one help text.
        AutomationProperties.SetHelpText(b, $"{NewPcHelp.OnText(e)} {NewPcHelp.OffText(e)} {NewPcHelp.WhyText(e)}");
        b.ToolTip = L("Giải thích chi tiết", "Details");
        System.Windows.Controls.ToolTipService.SetInitialShowDelay(b, 250);
        // Click is marked handled and passes the button itself to ShowHelp along with the card and
        // its entry.
        b.Click += (_, ev) => { ev.Handled = true; ShowHelp(b, it, e); };
        b.MouseLeftButtonUp += (_, ev) => ev.Handled = true;    // không để cú bấm lan lên thẻ
        return b;
    }

    /// <summary>Nội dung giải thích: tiêu đề + 4 phần (Bật / Tắt / Nên chọn / Khởi động lại – Hoàn tác).</summary>
    internal StackPanel HelpPanel(PickCardItem it, NewPcHelp.Entry e)
    {
        // The battery card words the first two headings around picking a mode and restoring
        // defaults instead of On and Off.
        bool battery = it.Id == BatteryCardId;
        var root = new StackPanel { Tag = "helpPanel" };
        // Part appends a heading and its body text to root, so the sections appear in the order
        // Part is called.
        void Part(string head, string body)
        {
            var h = new TextBlock { Text = head, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 1) };
            h.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            root.Children.Add(h);
            var bt = new TextBlock { Text = body, FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 19 };
            bt.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            root.Children.Add(bt);
        }
        root.Children.Add(new TextBlock { Text = it.Title, FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        Part(battery ? L("Khi chọn một chế độ", "When a mode is picked") : L("Khi Bật", "When On"), NewPcHelp.OnText(e));
        Part(battery ? L("Khi khôi phục mặc định", "When restoring defaults") : L("Khi Tắt", "When Off"), NewPcHelp.OffText(e));
        Part(L("Nên chọn", "Recommendation"), NewPcHelp.WhyText(e));
        Part(L("Khởi động lại / Hoàn tác", "Restart / Undo"), NewPcHelp.UndoText(e));
        return root;
    }
}
