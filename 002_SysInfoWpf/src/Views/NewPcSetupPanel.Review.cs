/*
 * Builds the wizard's review page from the selected tasks: stat counts, the step list, an optional
 * Office note and the software-terms cards, then sets the Agree button. PaintAgree reads the
 * `_review` page stored by BuildReviewPage, and it is also handed to each terms card as a
 * callback, so it runs again as cards load. RenderProgress rebuilds the progress card from scratch
 * on each call, using a plan view plus PlanKind, which prefers `_job` over the current selection.
 * AttachSidePlan ties this panel's visibility to the hub's side column, whose column definition
 * and grid child are found by walking the tree once and then cached.
 */
namespace SysInfoWpf.Views;

using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using SysInfoWpf;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.NewPc;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

// The "Prepare new PC" flavour of the app-install wizard: the review page that sums up the
// plan and its software terms, the progress view of the running job, and the hub's side column.
internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
{
    // ===== the review page ===============================================================

    private void BuildReviewPage(ReviewPage page)
    {
        // The page is stored first so PaintAgree, which returns early while `_review` is null, can
        // work once the terms cards call it back.
        _review = page;
        // `_quiet` is true only while SyncFromItems runs, and the finally block clears it even if
        // the sync throws.
        _quiet = true;
        try { SyncFromItems(); }
        finally { _quiet = false; }

        // Paint EVERY toggle card from its saved choice — the category cards are built
        // collapsed and are otherwise never painted, so opening them here revealed
        // unselected Packages over a "Selected: category/all" heading.
        foreach (PickCardItem it in _items.Values)
        {
            // The battery card is left as it is: it is neither repainted nor given a skipped
            // subtitle.
            if (it.Id == BatteryCardId)
            {
                continue;
            }

            // Only selected-or-not toggle leaves are repainted here; groups and non-toggle tasks
            // keep whatever Fill last gave them.
            if (it.Tag is NewPcTask nt && nt.Toggle && !nt.IsGroup)
            {
                Fill(it, nt);
            }

            // A leaf that is already done says so rather than showing a bare checkbox.
            if (it.Tag is NewPcTask d
                && !d.Toggle
                && !d.IsGroup
                && d.State == NewPcState.Success
                && d.Selected)
            {
                // This overwrites any earlier subtitle, but only for selected non-toggle leaves
                // whose state is Success.
                it.Sub = L("Đã có, bỏ qua (lượt trước đã cài xong)", "Already there, skipped (installed in an earlier run)");
            }
        }

        // Every count and step below is based on this list of selected leaf tasks; group tasks are
        // never counted.
        List<NewPcTask> runnable = Tasks.Where(t => t.Selected && !t.IsGroup).ToList();
        List<string> tos = ReviewTermsIds();

        var review = new StackPanel();

        // The numbers that matter, reusing the wizard's stat strip.
        int doing = runnable.Count(t => t.State is NewPcState.Pending or NewPcState.UpdateAvailable
                                                or NewPcState.Failed or NewPcState.NeedsReboot);
        // Present and Success both count as already done.
        int already = runnable.Count(t => t.State is NewPcState.Present or NewPcState.Success);
        // Manual is whatever fits neither list. For example, 10 runnable tasks with 6 to do and 3
        // already there leave 1 manual.
        int manual = runnable.Count - doing - already;
        var nums = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The apps and items stats are always shown, even at zero; the English label is singular
        // only when the count is 1.
        _ = nums.Children.Add(Stat(tos.Count, L("phần mềm sẽ cài", tos.Count == 1 ? "app to install" : "apps to install")));
        _ = nums.Children.Add(Stat(doing, L("mục cần làm", doing == 1 ? "item to do" : "items to do")));
        // The already and manual stats appear only when they are non-zero.
        if (already > 0)
        {
            _ = nums.Children.Add(Stat(already, L("đã có, bỏ qua", "already there, skipped")));
        }

        if (manual > 0)
        {
            _ = nums.Children.Add(Stat(manual, L("cần bạn thao tác / không hỗ trợ", "need your action / not supported")));
        }

        _ = review.Children.Add(nums);

        // The grouped "what happens" list.
        _ = review.Children.Add(ReviewSteps(runnable));

        // ⚠ Microsoft 365 Apps boundary.
        FrameworkElement? office = OfficeReviewNote();
        if (office != null)
        {
            _ = review.Children.Add(office);
        }

        // The Start note is skipped when nothing is selected, since there would be nothing to run.
        if (runnable.Count > 0)
        {
            _ = review.Children.Add(Note(
                L("Một lần bấm Bắt đầu chạy hết theo đúng thứ tự trên. Không tự khởi động lại máy.",
                  "One click on Start runs everything in the order above. The PC never restarts on its own."), 13));
        }

        // Agreement is required when any app has terms or Office is planned, even if the terms
        // list is empty.
        page.RequireAgree = tos.Count > 0 || OfficePlanned;

        if (tos.Count > 0)
        {
            _ = review.Children.Add(new TextBlock
            {
                Text = L("Điều khoản phần mềm", "Software terms"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 4),
            });
            _ = review.Children.Add(Note(
                L("Điều khoản thuộc về từng nhà phát hành; đã cài không có nghĩa là đã có bản quyền. Windows có thể hỏi quyền quản trị (UAC).",
                  "Terms belong to each publisher; installed does not mean licensed. Windows may ask for administrator permission (UAC)."), 12.5));

            // SAME CARD INSTANCES as the Output tab — one copy per app.
            foreach (string tid in tos)
            {
                // Cards are cached per terms id, so rebuilding the page reuses the same instance.
                // When the hub returns null, nothing is cached and that id is skipped.
                if (!_termsCards.TryGetValue(tid, out FrameworkElement? card)
                    && Hub.NewPcTermsCard(tid, PaintAgree) is { } made)
                {
                    _termsCards[tid] = card = made;
                }

                if (card != null)
                {
                    // A WPF element can have only one logical parent, so the card is detached from
                    // its previous panel before it is added here; adding it while still attached
                    // would throw.
                    if (card.Parent is Panel prev)
                    {
                        prev.Children.Remove(card);
                    }

                    _ = review.Children.Add(card);
                }
            }
        }

        // PaintAgree runs after the content is set, so the button state matches the cards that
        // already exist.
        page.OptionsHost.Content = review;
        PaintAgree();
    }

    private void PaintAgree()
    {
        if (_review == null)
        {
            return;
        }

        // Agree stays disabled until every terms card has loaded.
        List<string> tos = ReviewTermsIds();
        // Pending can only be true when there are terms; with Office alone the button is enabled
        // at once.
        bool pending = tos.Count > 0 && Hub.NewPcTermsPending(tos);
        _review.Agree.IsEnabled = !pending;
        if (_review.Agree.Content is TextBlock tb)
        {
            // Office counts as one more app. For example, 2 terms cards plus Office gives "the 3
            // apps above".
            int agreeN = tos.Count + (OfficePlanned ? 1 : 0);
            tb.Text = pending
                ? L("Đang đọc điều khoản…", "Reading terms…")
                : L($"Tôi đã đọc và đồng ý điều khoản của {agreeN} phần mềm ở trên",
                    agreeN == 1 ? "I have read and accept the terms of the app above" : $"I have read and accept the terms of the {agreeN} apps above");
        }
    }

    private static FrameworkElement Stat(int n, string label)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 0, 24, 4) };
        _ = sp.Children.Add(new TextBlock { Text = n.ToString(), FontSize = 22, FontWeight = FontWeights.Bold });
        _ = sp.Children.Add(Muted(new TextBlock { Text = label, FontSize = 12.5 }));
        // The automation name joins number and label, so a screen reader hears for example "3
        // items to do" instead of two separate texts.
        AutomationProperties.SetName(sp, $"{n} {label}");
        return sp;
    }

    // ===== the progress view ==============================================================

    private void RenderProgress(NewPcPlanView v)
    {
        // Each call starts from an empty host and a null `_progTime`, so no stale card or time
        // text survives a redraw.
        _progressHost.Children.Clear();
        _progTime = null;
        _progressHost.Visibility = v.ShowProgress ? Visibility.Visible : Visibility.Collapsed;
        if (!v.ShowProgress)
        {
            return;
        }

        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 12, 12),
            BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var panel = new StackPanel();
        card.Child = panel;

        NewPcPlanTotals tot = NewPcPlanGroups.Totals(v.Items);

        // Fraction is scaled to whole percent with Math.Round, which rounds midpoints to even by
        // default. For example, 0.456 gives 46, and 0.125 gives 12 rather than 13.
        int pct = (int)Math.Round(v.Fraction * 100);
        var head = new DockPanel();
        var pctText = new TextBlock { Text = $"{pct} %", FontSize = 20, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(pctText, Dock.Right);
        _ = head.Children.Add(pctText);
        (string headVi, string headEn) = NewPcPlanGroups.HeadText(v);
        _ = head.Children.Add(new TextBlock
        {
            Text = L(headVi, headEn),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        _ = panel.Children.Add(head);

        // One determinate bar for the whole run; the two phases below say what each part is
        // doing (never a spinner in a queued list, never a fake 90%).
        var bar = new System.Windows.Controls.ProgressBar { Minimum = 0, Maximum = 100, Value = pct, Height = 8, Margin = new Thickness(0, 8, 0, 10) };
        AutomationProperties.SetName(bar, L($"Tiến độ {pct} %", $"Progress {pct} %"));
        _ = panel.Children.Add(bar);

        var phases = new WrapPanel();
        // The download phase is shown only when something is downloaded. Any failure turns it red
        // even if the rest finished; otherwise it is OK once done reaches the total, and accent
        // before that.
        if (v.DownloadTotal > 0)
        {
            _ = phases.Children.Add(Phase(SymbolRegular.ArrowDownload24,
                v.DownloadFailed > 0 ? L($"Tải về {v.DownloadDone}/{v.DownloadTotal} · {v.DownloadFailed} lỗi", $"Download {v.DownloadDone}/{v.DownloadTotal} · {v.DownloadFailed} failed")
                : L($"Tải về {v.DownloadDone}/{v.DownloadTotal}", $"Download {v.DownloadDone}/{v.DownloadTotal}"),
                v.DownloadFailed > 0 ? "ErrBrush" : v.DownloadDone >= v.DownloadTotal ? "OkBrush" : "AccentBrush"));
        }

        // The kind is taken once and used for both the phase wording and the summary below.
        NewPcPlanKind kind = PlanKind();
        if (v.InstallTotal > 0)
        {
            (string phaseVi, string phaseEn) = NewPcWording.PhaseText(v.InstallDone, v.InstallTotal, kind);
            // Apply plans get a checkmark icon and other kinds get a sync icon. The colour turns
            // OK once installed reaches the total.
            _ = phases.Children.Add(Phase(kind == NewPcPlanKind.Apply ? SymbolRegular.CheckmarkCircle24 : SymbolRegular.ArrowSync24,
                L(phaseVi, phaseEn), v.InstallDone >= v.InstallTotal ? "OkBrush" : "AccentBrush"));
        }

        _ = panel.Children.Add(phases);

        // While running, the current step is shown only if either text is non-empty. After the
        // session ends the summary is shown instead, and if neither case holds only the time line
        // follows.
        if (v.Running && (v.CurrentVi.Length > 0 || v.CurrentEn.Length > 0))
        {
            var cur = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5, Margin = new Thickness(0, 6, 0, 0) };
            cur.Inlines.Add(new Run(L("Đang làm: ", "Now: ")) { FontWeight = FontWeights.SemiBold });
            cur.Inlines.Add(new Run(L(v.CurrentVi, v.CurrentEn)));
            _ = panel.Children.Add(cur);
        }
        else if (v.SessionEnded)
        {
            // Each fragment carries TWO meanings — colour and wording — so the outcome is
            // read as TEXT, never inferred from hue (non-colour-only).
            var sum = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
            void Part(string text, string? brush)
            {
                // A separator goes before every fragment except the first.
                if (sum.Inlines.Count > 0)
                {
                    sum.Inlines.Add(new Run(" · "));
                }

                var r = new Run(text);
                // A null brush leaves the run in the TextBlock's default foreground, which is used
                // for tones other than "ok" and "err".
                if (brush != null)
                {
                    r.SetResourceReference(TextElement.ForegroundProperty, brush);
                }

                sum.Inlines.Add(r);
            }

            IReadOnlyList<NewPcWording.SummaryPart> parts = NewPcWording.SummaryParts(tot, kind);
            foreach (NewPcWording.SummaryPart p in parts)
            {
                Part(L(p.Vi, p.En), p.Tone == "ok" ? "OkBrush" : p.Tone == "err" ? "ErrBrush" : null);
            }

            // The accessible name joins the same wordings with commas, so the outcome does not
            // depend on the coloured separators.
            AutomationProperties.SetName(sum, string.Join(", ", parts.Select(p => L(p.Vi, p.En))));
            _ = panel.Children.Add(sum);

            // The browser row appears only after the session has ended, and only when it is
            // non-null.
            FrameworkElement? browser = BrowserExtEnableRow();
            if (browser != null)
            {
                _ = panel.Children.Add(browser);
            }
        }

        // `_progTime` keeps a reference to the time line of the current card; it is null whenever
        // the card is hidden.
        _progTime = new TextBlock { Text = TimeText(v), FontSize = 13, Margin = new Thickness(0, 4, 0, 0) };
        _ = panel.Children.Add(Muted(_progTime));

        _ = _progressHost.Children.Add(card);
    }

    /// <summary>
    /// The kind of job that actually RAN — from the clicked batch, even when the run stalls
    /// before a single engine event (so it is never empty on the screen it explains).
    /// </summary>
    private NewPcPlanKind PlanKind()
    {
        // `_job` wins when it has any task; otherwise the selected leaf tasks are used, so the
        // kind follows the current selection before a run starts.
        IEnumerable<NewPcTask> basis = _job.Count > 0
            ? _job
            : Tasks.Where(t => t.Selected && !t.IsGroup);
        return NewPcWording.KindOf(basis);
    }

    private static FrameworkElement Phase(SymbolRegular sym, string text, string brush)
    {
        var icon = new Wpf.Ui.Controls.SymbolIcon
        {
            Symbol = sym,
            FontSize = 16,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference, not a fixed brush, lets the icon follow theme changes to the named
        // brush.
        icon.SetResourceReference(Control.ForegroundProperty, brush);
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 16, 2),
            Children =
            {
                icon,
                new TextBlock { Text = text, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center },
            },
        };
    }

    internal FrameworkElement SidePlan => _side;

    /// <summary>
    /// Repaints the side plan when the step tree shows or hides, and keeps the hub's side
    /// column in step with this panel's visibility.
    /// </summary>
    private void AttachSidePlan()
    {
        // The descriptor targets UIElement.Visibility, so one descriptor can watch both the step
        // tree and this panel.
        var visibility = (DependencyPropertyDescriptor)DependencyPropertyDescriptor.FromProperty(
            UIElement.VisibilityProperty, typeof(UIElement));
        visibility.AddValueChanged(Host.Steps, (_, _) => PaintSidePlan());
        visibility.AddValueChanged(this, (_, _) => SyncHubSideColumn());
        // Loaded triggers a sync too, because the parent chain that ApplyHubSideColumn walks may
        // not exist before then.
        Loaded += (_, _) => SyncHubSideColumn();
    }

    /// <summary>Applies the side column now and once more after layout has loaded.</summary>
    private void SyncHubSideColumn()
    {
        bool on = Visibility == Visibility.Visible;
        ApplyHubSideColumn(on);
        if (on)
        {
            // A second pass at Loaded priority reads Visibility again at that point, so it applies
            // whatever state holds once layout has settled.
            Dispatcher.BeginInvoke(
                (Action)(() => ApplyHubSideColumn(Visibility == Visibility.Visible)),
                DispatcherPriority.Loaded);
        }
    }

    private void ApplyHubSideColumn(bool on)
    {
        // The grid is looked for two levels up and must have at least two columns; its last column
        // is cached on first success and kept even if later calls cannot find the grid.
        if (Parent is FrameworkElement host && host.Parent is Grid grid && grid.ColumnDefinitions.Count >= 2)
        {
            _hubSideCol ??= grid.ColumnDefinitions[^1];
            if (_hubSide == null)
            {
                // This walks up the logical tree from `_side` to find which direct child of the
                // grid contains it. That child is cached only when it is not `_side` itself and
                // its parent really is the grid.
                DependencyObject child = _side;
                DependencyObject? up = LogicalTreeHelper.GetParent(child);
                while (up != null && up != grid)
                {
                    child = up;
                    up = LogicalTreeHelper.GetParent(child);
                }

                if (child != _side && child is FrameworkElement fe && LogicalTreeHelper.GetParent(fe) == grid)
                {
                    _hubSide = fe;
                }
            }
        }

        // While this panel is visible, the hub's side column and element are capped to zero width;
        // when it is hidden the cap is lifted. Each is written only when the value differs.
        var cap = on ? 0.0 : double.PositiveInfinity;
        if (_hubSideCol != null && _hubSideCol.MaxWidth != cap)
        {
            _hubSideCol.MaxWidth = cap;
        }

        if (_hubSide != null && _hubSide.MaxWidth != cap)
        {
            _hubSide.MaxWidth = cap;
        }
    }
}
