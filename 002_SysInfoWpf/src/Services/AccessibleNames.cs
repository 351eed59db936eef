/*
 * Gives UI Automation names to interactive elements that have none: buttons, expanders whose
 * header is not plain text, and list, tree and data-grid rows. Fill walks the logical tree once.
 * StartSweep runs a background timer that walks the visual tree of the active window, which
 * catches template parts and items created later. Each name written here is flagged with a private
 * attached property, so later passes can tell it from the element's own name. Candidate texts come
 * from TextBlocks, tooltips, data contexts or siblings, and AccessibleNameLogic picks and cleans
 * them.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace SysInfoWpf.Services;

public static class AccessibleNames
{
    /// <summary>
    /// StartSweep creates this once, and a non-null value means the sweep is already running.
    /// </summary>
    private static DispatcherTimer? _timer;

    /// <summary>
    /// Holds the model value a row was last examined for, so the same row is not rescanned until
    /// its data changes.
    /// </summary>
    private static readonly DependencyProperty AutoNameForProp = DependencyProperty.RegisterAttached(
        "QaAutoNameFor", typeof(object), typeof(AccessibleNames), new PropertyMetadata(null));

    private static readonly DependencyProperty AutoNamedProp = DependencyProperty.RegisterAttached(
        "QaAutoNamed", typeof(bool), typeof(AccessibleNames), new PropertyMetadata(false));

    /// <summary>
    /// Stands in for a null model value, so a row examined with no data differs from the property's
    /// null default.
    /// </summary>
    private static readonly object NoData = new();

    /// <summary>
    /// Text is translated only while the UI is English and the text holds Vietnamese; otherwise it
    /// is returned unchanged.
    /// </summary>
    private static string Tr(string s) => LanguageManager.IsEnglish && LanguageManager.HasVietnamese(s)
        ? LanguageManager.Translate(s, true) : s;

    /// <summary>
    /// A binding set by BindAuto also reads as a local value, which is why the auto flag is checked
    /// as well.
    /// </summary>
    private static bool HasOwnName(DependencyObject d)
    {
        if (d.ReadLocalValue(AutomationProperties.NameProperty) == DependencyProperty.UnsetValue) return false;
        // A name written by an earlier pass does not count as the element's own.
        return !(bool)d.GetValue(AutoNamedProp);
    }

    private static void SetAuto(DependencyObject d, string name)
    {
        d.SetValue(AutoNamedProp, true);
        d.SetValue(AutomationProperties.NameProperty, name);
    }

    /// <summary>
    /// A binding makes the name follow later changes to the caption or tooltip.
    /// </summary>
    private static void BindAuto(DependencyObject d, string path, object source)
    {
        d.SetValue(AutoNamedProp, true);

        BindingOperations.SetBinding(d, AutomationProperties.NameProperty,
            new Binding(path) { Source = source });
    }

    /// <summary>
    /// Collects TextBlock texts depth first and does not look inside a TextBlock. It stops below
    /// depth 8 or once more than 6 texts are held, so at most 7 are kept.
    /// </summary>
    private static void CollectTexts(DependencyObject? d, List<string> into, int depth, bool skipButtons = false)
    {
        if (d is null || depth > 8 || into.Count > 6) return;
        if (skipButtons && d is ButtonBase) return; // a sibling button's caption is not this control's caption
        if (d is TextBlock t) { into.Add(t.Text); return; }
        if (d is UIElement u && u.Visibility == Visibility.Collapsed) return; // skip collapsed branches

        var any = false;
        foreach (var o in LogicalTreeHelper.GetChildren(d))
            if (o is DependencyObject dep)
            {
                any = true;
                CollectTexts(dep, into, depth + 1, skipButtons);
            }

        // Visual children are used only when there are no logical children, as with template
        // parts.
        if (!any && (d is Visual or Visual3D))
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                CollectTexts(VisualTreeHelper.GetChild(d, i), into, depth + 1, skipButtons);
    }

    /// <summary>
    /// The logical parent comes first, and the visual parent is used when there is none.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject d)
    {
        var p = LogicalTreeHelper.GetParent(d);
        return p ?? (d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : null);
    }

    private static IEnumerable<DependencyObject> ChildrenOf(DependencyObject d)
    {
        var any = false; // logical while there are logical children (template parts have none)
        foreach (var o in LogicalTreeHelper.GetChildren(d))
            if (o is DependencyObject dep)
            {
                any = true;
                yield return dep;
            }

        // Unlike CollectTexts, this visual fallback accepts only Visual and not Visual3D.
        if (!any && d is Visual)
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                yield return VisualTreeHelper.GetChild(d, i);
    }

    // Only interactive elements, only when they have no caption of their own.
    private static bool NameOne(DependencyObject d)
    {
        switch (d)
        {
            // The sources are tried in order: string content, text inside the content, tooltip,
            // data context, then sibling text. A button this class has already named is skipped.
            case ButtonBase { } b when !HasOwnName(b) && !(bool)b.GetValue(AutoNamedProp):
                if (AccessibleNameLogic.Clean(b.Content as string) is not null) // bound, so a later caption
                {                                                               // change is followed
                    BindAuto(b, "Content", b);
                    return true;
                }
                if (b is Button && b.Content is null && AccessibleNameLogic.Clean(b.ToolTip as string) is null)
                    return false; // a content that appears later; never the narrator's type name used as 'Name'
                var parts = new List<string>();
                CollectTexts(b.Content as DependencyObject, parts, 0);
                if (AccessibleNameLogic.Pick(null, parts, null) is { } own)
                {
                    SetAuto(b, Tr(own));
                    return true;
                }
                if (AccessibleNameLogic.Clean(b.ToolTip as string) is not null) // shows for icon-only or long captions
                {
                    BindAuto(b, "ToolTip", b);
                    return true;
                }
                // The data context is used only when the button has a parent, the context is not a
                // string or FrameworkElement, and its ToString gives more than the type name.
                if (b.DataContext is { } dataContext && !(dataContext is string)
                    && ParentOf(b) is not null)
                {
                    var dataContextText = dataContext.ToString();
                    if (!AccessibleNameLogic.IsTypeNameText(dataContextText, dataContext.GetType().FullName) &&
                        AccessibleNameLogic.Clean(dataContextText) is not null && dataContext is not FrameworkElement)
                    {
                        SetAuto(b, dataContextText);
                        return true; // local cards naming their own button; never the parent caption
                    }
                }
                // Sibling texts are gathered without entering buttons, so a neighbour's caption
                // never becomes this name.
                var nearby = new List<string>();
                var siblingParent = ParentOf(b);
                if (siblingParent is not null)
                    foreach (var sib in ChildrenOf(siblingParent))
                        if (!ReferenceEquals(sib, b) && sib is not ButtonBase)
                            // never another button's caption on a caption-less one
                            CollectTexts(sib, nearby, 0, skipButtons: true);
                if (AccessibleNameLogic.Pick(null, nearby, null) is { } near)
                {
                    SetAuto(b, Tr(near));
                    return true;
                }
                return false;
            // The name is also copied to the template's HeaderSite toggle. ApplyTemplate runs
            // first so that part exists for FindName. A failure there is logged and the expander
            // still counts as named.
            case Expander ex when ex.Header is not string && ex.Header is DependencyObject h
                                  && !HasOwnName(ex) && !(bool)ex.GetValue(AutoNamedProp):
                var p = new List<string>();
                CollectTexts(h, p, 0);
                if (AccessibleNameLogic.Pick(null, p, ex.ToolTip as string) is { } named)
                {
                    named = Tr(named);
                    SetAuto(ex, named);
                    try
                    {
                        ex.ApplyTemplate();
                        if (ex.Template?.FindName("HeaderSite", ex) is ToggleButton toggle && !HasOwnName(toggle))
                            SetAuto(toggle, named);
                    }
                    catch (Exception ex2) { Diag.Silent("AccessibleNames.Expander", ex2); }
                    return true;
                }
                return false;
            // For a ListBoxItem whose content is a UIElement the model is the DataContext; other
            // content controls use Content, tree items use the Header or else the DataContext, and
            // grid rows use Item.
            case FrameworkElement { } f when f is ListBoxItem or TreeViewItem or DataGridRow:
                if (HasOwnName(f)) return false;
                var modelValue = f switch
                {
                    ContentControl c => c is ListBoxItem { Content: UIElement } ? f.DataContext : c.Content,
                    TreeViewItem tree => tree.Header is { } header ? header : f.DataContext,
                    DataGridRow row => row.Item,
                    _ => null
                };
                var dataGridEmptyMarker = modelValue ?? NoData;
                // The row is skipped only when it was auto-named for this same model value. A
                // recycled row with a new item is examined again.
                if (f.GetValue(AutoNameForProp) == dataGridEmptyMarker && (bool)f.GetValue(AutoNamedProp))
                    return false;
                if (modelValue is string) return false; // the element renders it as TextBlock
                // A model object whose ToString is meaningful is not given a name here. A name
                // written earlier, for example for the container's previous item, is cleared.
                if (modelValue is not null && modelValue is not DependencyObject &&
                    !AccessibleNameLogic.IsTypeNameText(modelValue.ToString(), modelValue.GetType().FullName))
                {
                    if ((bool)f.GetValue(AutoNamedProp))
                    {
                        f.ClearValue(AutomationProperties.NameProperty);
                        f.SetValue(AutoNamedProp, false);
                    }

                    f.SetValue(AutoNameForProp, dataGridEmptyMarker);
                    return false; // model object, not visible text
                }
                var texts = new List<string>();
                CollectTexts(f, texts, 0);
                var composite = AccessibleNameLogic.Pick(null, texts, f.ToolTip as string);
                // The marker is recorded even when no text is found. Because the check above also
                // needs the auto flag, such a row is tried again on later passes.
                f.SetValue(AutoNameForProp, dataGridEmptyMarker);
                if (composite is null) return false;
                SetAuto(f, Tr(composite));
                return true;
        }

        return false;
    }

    /// <summary>Names a tree along its logical children. Returns the count; nodes missed there are picked up
    /// by the background <see cref="SweepVisual"/>.</summary>
    public static int Fill(DependencyObject root)
    {
        var count = 0;
        // A fresh set keeps a node reached twice from being visited twice.
        try { count = WalkLogical(root, new()); }
        catch (Exception ex) { Diag.Silent("AccessibleNames.Fill", ex); }
        return count;
    }

    private static int WalkLogical(DependencyObject? d, HashSet<DependencyObject> seen)
    {
        if (d is null || !seen.Add(d)) return 0;
        var c = NameOne(d) ? 1 : 0;
        foreach (var o in LogicalTreeHelper.GetChildren(d))
            if (o is DependencyObject dep) c += WalkLogical(dep, seen);
        return c;
    }

    /// <summary>Visible-tree sweep for peer-only nodes (lazy styles/items outside the logical tree).</summary>
    public static int SweepVisual(DependencyObject root, int maxNodes = 40000)
    {
        // n counts the named elements and c counts the visited nodes, which maxNodes caps.
        var n = 0;
        var c = 0;
        try
        {
            var st = new Stack<DependencyObject>();
            st.Push(root);
            while (st.Count > 0 && c < maxNodes)
            {
                var d = st.Pop();
                c++;
                // Nodes that are not UIElements are always scanned. A hidden or collapsed
                // UIElement is skipped along with its whole subtree, because its children are
                // never pushed.
                var scan = d is not UIElement { Visibility: not Visibility.Visible };
                if (!scan) continue;
                if (NameOne(d)) n++;
                if (d is Visual)
                    for (int i = 0, k = VisualTreeHelper.GetChildrenCount(d); i < k; i++)
                        st.Push(VisualTreeHelper.GetChild(d, i));
            }
        }
        catch (Exception ex) { Diag.Silent("AccessibleNames.Sweep", ex); }
        return n;
    }

    public static void StartSweep()
    {
        // Repeat calls do nothing, and without a running Application no timer is made.
        if (_timer is not null || Application.Current is null) return;
        _timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(2500) };
        var tick = 0;
        _timer.Tick += (_, _) =>
        {
            try
            {
                // When no automation client listens for focus changes, only every fourth tick
                // sweeps, which is every 10 seconds instead of every 2.5.
                if (!AutomationPeer.ListenerExists(AutomationEvents.AutomationFocusChanged))
                    if (++tick % 4 != 0) return;
                // Only windows that are both active and visible are swept.
                foreach (Window openWindow in Application.Current.Windows)
                    if (openWindow.IsActive && openWindow.IsVisible)
                        SweepVisual(openWindow, 40000);
            }
            catch (Exception ex) { Diag.Silent("AccessibleNames.Tick", ex); }
        };
        _timer.Start();
    }

}
