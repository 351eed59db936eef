/*
 * Builds the grid-view cards for the install hub: app cards from an AppItem and browser-extension
 * cards from an ExtRowSpec. Both read the compact flag and DenseCards once and size themselves for
 * one of three layouts: full, compact (no description and a shorter hero) or dense (the hero
 * becomes a square tile beside the name). BuildGridCard stores the controls it creates back on the
 * AppItem so they can be updated after the card exists, then passes the card to WireCard.
 * ExtGridCard returns a plain Border whose buttons call delegates carried by the spec, and it
 * loads its hero icon after returning. Both kinds of card share the hover lift from AddLift.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using IoPath = System.IO.Path;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Ai;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using System.Windows.Media.Animation;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    /// <summary>
    /// Joins the category with the Id, falling back to Name and then to an empty string. For
    /// example, category "Tools" with a null Id and the name "Foo" gives "Tools|Foo".
    /// </summary>
    private static string HeroKey(AppItem a) => a.Category + "|" + (a.Id ?? a.Name ?? "");

    /// <summary>
    /// Compact cards get the smaller ratio, 0.25 against 0.3125.
    /// </summary>
    private static AspectBox HeroBox(Border hero, bool compact)
        => new() { Child = hero, Ratio = compact ? 0.25 : 0.3125 };

    /// <summary>
    /// Changes the given border in place and returns it, so a hero turned into a tile must not also
    /// be placed in a HeroBox. Callers pick one or the other by dense.
    /// </summary>
    private static Border DenseTileOf(Border hero)
    {
        hero.Width = hero.Height = DenseTile;
        hero.CornerRadius = new CornerRadius(12);
        hero.Margin = new Thickness(0, 0, 10, 0);
        hero.VerticalAlignment = VerticalAlignment.Center;
        return hero;
    }

    /// <summary>
    /// Freezing makes the effect unmodifiable, so a single instance can be shared by the Effect of
    /// every card.
    /// </summary>
    private static DropShadowEffect MakeLift()
    {
        var ef = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = 0.22, Color = Colors.Black };
        ef.Freeze();
        return ef;
    }

    /// <summary>
    /// Mouse leave resets Effect and RenderTransform to null, so any effect or transform set on the
    /// card elsewhere is lost after the first hover.
    /// </summary>
    private static void AddLift(FrameworkElement card)
    {
        card.MouseEnter += (_, _) =>
        {
            card.Effect = LiftShadow;
            // The negative Y offset raises the card 2 px while the pointer is over it.
            card.RenderTransform = new System.Windows.Media.TranslateTransform(0, -2);
        };
        card.MouseLeave += (_, _) =>
        {
            card.Effect = null;
            card.RenderTransform = null;
        };
    }

    private Border BuildGridCard(AppItem a)
    {
        // Both flags are read once, so every part of this card follows the same layout even if the
        // flags change during the build.
        var compact = _compact;
        var dense = DenseCards;
        // Icon edge length: dense 32, compact 36, full 48.
        var heroLen = dense ? 32.0 : compact ? 36.0 : 48.0;
        a.HeroImg = new Image
        {
            Width = heroLen,
            Height = heroLen,
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        RenderOptions.SetBitmapScalingMode(a.HeroImg, BitmapScalingMode.HighQuality);
        a.Hero = new Border { CornerRadius = new CornerRadius(10), Child = a.HeroImg };
        PaintHero(a.Hero, a.HeroImg, a.Icon ?? DefaultAppIcon, HeroKey(a));
        a.Avatar = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        // Avatar is the header icon only outside dense mode. In dense mode the hero tile takes its
        // place.
        PutIcon(a.Avatar, a.Icon ?? DefaultAppIcon, 0.72);
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text = a.Name, FontSize = 14.5, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var ver = a.Catalog?.ApprovedVersion ?? "";
        // Subtitle order is publisher plus version, then version alone, then publisher alone, then
        // category. For example, an empty Publisher with version "1.2" takes the version-only
        // text. Publisher must not be null, because its Length is read.
        var sub = a.Publisher.Length > 0 && ver.Length > 0
            ? L(a.Publisher + " · Phiên bản " + V(ver), a.Publisher + " · Version " + V(ver))
            : ver.Length > 0 ? L("Phiên bản " + V(ver), "Version " + V(ver)) : a.Publisher.Length > 0 ? a.Publisher : a.Category;
        a.Sub = new TextBlock
        {
            Text = sub, FontSize = 12, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0),
        };
        // A resource reference rather than a fixed brush, so the text follows a change of theme.
        a.Sub.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
        info.Children.Add(a.Sub);
        // In dense mode the 26 px left margin leaves room for the 22 px tick overlaid at the left
        // edge.
        var headDock = new DockPanel { Margin = new Thickness(dense ? 26 : 0, dense ? 0 : 8, 0, 0) };
        var headIcon = dense ? DenseTileOf(a.Hero) : a.Avatar;
        DockPanel.SetDock(headIcon, Dock.Left);
        headDock.Children.Add(headIcon);
        headDock.Children.Add(info);
        var stack = new StackPanel();
        // A Border can have only one parent. a.Hero therefore goes either into the banner here or
        // into the dense tile above, never both.
        if (!dense) {
            stack.Children.Add(HeroBox(a.Hero, compact));
        }
        stack.Children.Add(headDock);
        // The description is clipped to 35 px high. Its full text stays available in the tooltip.
        if (!compact)
        {
            var desc = Description(a);
            if (!string.IsNullOrEmpty(desc))
            {
                var d = new TextBlock
                {
                    Text = desc, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 35,
                    Margin = new Thickness(0, dense ? 5 : 6, 0, 0), ToolTip = desc,
                };
                d.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                stack.Children.Add(d);
            }
        }
        var meta = new WrapPanel { Margin = new Thickness(0, dense ? 4 : 6, 0, 0) };
        // The status text starts empty inside its pill. Chip and Status are kept on the item so
        // its state can be shown after the card exists.
        a.Status = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Left };
        a.Chip = PillBox(a.Status);
        a.Chip.HorizontalAlignment = HorizontalAlignment.Left;
        a.Chip.Margin = new Thickness(0, 0, 6, 4);
        a.Chip.Padding = new Thickness(8, 2, 8, 3);
        meta.Children.Add(a.Chip);
        a.AiTag = AiLook.SuggestionTag();
        a.AiTag.Margin = new Thickness(0, 0, 6, 4);
        // The AI tag's visibility is decided once, from _aiOnly membership at build time.
        a.AiTag.Visibility = _aiOnly.Contains(a) ? Visibility.Visible : Visibility.Collapsed;
        meta.Children.Add(a.AiTag);
        meta.Children.Add(PolicyTag(a));
        if (a.NeedsClick) meta.Children.Add(NeedsClickTag());
        if (a.HwMismatch) meta.Children.Add(HwVendorTag(a));
        stack.Children.Add(meta);
        // The progress bar starts collapsed, with a range of 0 to 100.
        a.Bar = new ProgressBar { Height = 4, Maximum = 100, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        a.Bar.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "HubAccentBrush");
        stack.Children.Add(a.Bar);
        a.CardAct = new Button
        {
            FontSize = 12.5, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 5, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed,
        };
        a.CardAct.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "HubBtnSoft");
        // Marking the routed Click event handled keeps it from reaching handlers higher up, such
        // as those on the card.
        a.CardAct.Click += (_, e) => { e.Handled = true; CardAction(a); };
        stack.Children.Add(a.CardAct);
        // The footer is docked to the bottom before stack is added. Stack, as the last child,
        // fills the rest, so the footer stays at the foot of a taller card.
        var middle = new DockPanel();
        if (!dense)
        {
            var foot = CardFoot(a);
            foot.Margin = new Thickness(0, 6, 0, 0);
            DockPanel.SetDock(foot, Dock.Bottom);
            middle.Children.Add(foot);
        }
        middle.Children.Add(stack);
        // The grid lets the tick overlay the top-left corner of the content.
        var layer = new Grid();
        layer.Children.Add(middle);
        var card = new PickCard
        {
            Width = SideNarrow, Child = layer, ToolTip = a.Name + "\n" + a.Id,
        };
        card.Pad = card.Padding = dense ? new Thickness(8, 8, 8, 8) : new Thickness(10, 10, 10, 12);
        var tick = card.MakeTick();
        tick.HorizontalAlignment = HorizontalAlignment.Left;
        tick.Width = tick.Height = 22;
        tick.Margin = dense ? new Thickness(0, 15, 0, 0) : new Thickness(8, 8, 0, 0);
        tick.ToolTip = L("Chọn / bỏ chọn", "Select / clear");
        // a.Tick keeps the tick's inner child, the mark that PaintGridTick shows or hides.
        a.Tick = tick.Child;
        layer.Children.Add(tick);
        AddLift(card);
        return WireCard(a, card);
    }

    /// <summary>
    /// The mark is visible only when sel is true. A selected, unqueued card returns early and keeps
    /// its box as it is. Otherwise the box shows only if selectable and not queued, and its brushes
    /// are reset. For example, sel=false, queued=true hides both the mark and the box. Hidden
    /// rather than Collapsed keeps the layout stable.
    /// </summary>
    private static void PaintGridTick(PickCard card, bool sel, bool queued, bool selectable)
    {
        var tick = card.TickBox;
        if (tick == null) return;
        if (tick.Child is { } g) g.Visibility = sel ? Visibility.Visible : Visibility.Hidden;
        if (sel && !queued) return;
        tick.Visibility = selectable && !queued ? Visibility.Visible : Visibility.Hidden;
        tick.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        tick.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
    }

    /// <summary>
    /// A URL takes priority over a local path. The local file is loaded on a pool thread. Any
    /// exception is logged through Diag.Silent and gives null, as does passing two empty strings.
    /// </summary>
    private static async System.Threading.Tasks.Task<ImageSource?> ExtIconSourceAsync(
        string iconUrl, string localPath)
    {
        try
        {
            if (!string.IsNullOrEmpty(iconUrl))
                return await AppIconFetcher.FromCatalogAsync(iconUrl, 1);
            if (!string.IsNullOrEmpty(localPath))
                return await System.Threading.Tasks.Task.Run<ImageSource?>(() => LoadLocalExtIcon(localPath));
        }
        catch (Exception ex) { Diag.Silent("InstallHub.extHeroIcon", ex); }
        return null;
    }

    private Border ExtGridCard(ExtRowSpec s)
    {
        // The tint key falls back to the name when ColorKey is empty.
        var key = s.ColorKey.Length > 0 ? s.ColorKey : s.Name;
        var compact = _compact;
        var dense = DenseCards;
        var heroLen = dense ? 32.0 : compact ? 36.0 : 48.0;
        var big = new Image
        {
            Source = DefaultExtIcon,
            Width = heroLen,
            Height = heroLen,
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        RenderOptions.SetBitmapScalingMode(big, BitmapScalingMode.HighQuality);
        var hero = new Border { CornerRadius = new CornerRadius(10), Child = big };
        TintHero(hero, null, key);
        // Fire-and-forget: the card is returned right away with the default icon, and the fetched
        // icon replaces it later. ExtIconSourceAsync catches its own errors, so the discarded task
        // never faults from them. A full-size card with a Store banner shows the banner instead
        // (the icon when the banner does not load).
        _ = !dense && ExtWebSearchLogic.IsStoreIcon(s.HeroUrl)
            ? new ExtCardScope { s = s, hero = hero, big = big, key = key }.LoadHeroAsync()
            : LoadExtHeroIcon();
        async System.Threading.Tasks.Task LoadExtHeroIcon()
        {
            // IconSource is optional. The fetched image is applied only while big still shows
            // DefaultExtIcon, so an icon that has already replaced it is not overwritten.
            var src = s.IconSource is { } load ? await load() : null;
            if (src == null || !ReferenceEquals(big.Source, DefaultExtIcon))
                return;
            hero.Background = System.Windows.Media.Brushes.Transparent;
            hero.BorderThickness = new Thickness(0);
            hero.SetResourceReference(Border.BorderBrushProperty, "XhtmlSnapCoolBackgroundBrush");
            big.Source = src;
            // A loaded icon is drawn at 44 px outside dense mode, regardless of whether the layout
            // is compact or full.
            big.Width = big.Height = dense ? 32 : 44;
        }
        Border? check = null;
        // A checkbox exists only when Picked has a value. It is disabled when CanPick is false,
        // and each click reports the new checked state to OnPick.
        if (s.Picked is { } ok)
        {
            var cb = new CheckBox { IsChecked = ok, IsEnabled = s.CanPick, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0) };
            AutomationProperties.SetName(cb, L("Chọn " + s.Name, "Select " + s.Name));
            cb.Click += (_, __) => s.OnPick?.Invoke(cb.IsChecked == true);
            check = new Border
            {
                Child = cb, CornerRadius = new CornerRadius(6), Padding = new Thickness(5, 4, 1, 4),
                Margin = dense ? new Thickness(0, 0, 4, 0) : new Thickness(8, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = dense ? VerticalAlignment.Center : VerticalAlignment.Top,
            };
            check.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        }
        // In full and compact modes the checkbox overlays the hero banner. In dense mode it is
        // docked left of the tile in topBar instead.
        Grid? layer = null;
        if (!dense)
        {
            layer = new Grid();
            layer.Children.Add(HeroBox(hero, compact));
            if (check != null) layer.Children.Add(check);
        }
        // Dense cards reuse the tinted hero as a tile. Others show s.Icon, falling back to
        // ExtIcon(null, 40).
        FrameworkElement heroIcon = dense ? DenseTileOf(hero) : (s.Icon ?? ExtIcon(null, 40));
        if (!dense)
        {
            heroIcon.VerticalAlignment = VerticalAlignment.Center;
            heroIcon.Margin = new Thickness(0, 0, 10, 0);
        }
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text = s.Name, FontSize = 14.5, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = s.Name,
        });
        // In dense mode a non-empty note becomes the subtitle, and its tooltip adds the publisher.
        // Otherwise the subtitle is the stats, then the publisher. For example, empty stats with
        // publisher "X" shows "X" with no tooltip. An empty subtitle adds no line at all.
        var denseNote = dense && s.Note.Length > 0;
        var sub = denseNote ? s.Note : (s.Stats.Length > 0 ? s.Stats : s.Publisher);
        if (sub.Length > 0) info.Children.Add(Muted(new TextBlock
        {
            Text = sub, FontSize = 12, TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0), ToolTip = denseNote ? s.Note + (s.Publisher.Length > 0 ? "\n" + s.Publisher : "") : s.Stats.Length > 0 && s.Publisher.Length > 0 ? s.Publisher : null,
        }));
        var topBar = new DockPanel { Margin = new Thickness(0, dense ? 0 : 10, 0, 0) };
        if (dense && check != null)
        {
            DockPanel.SetDock(check, Dock.Left);
            topBar.Children.Add(check);
        }
        DockPanel.SetDock(heroIcon, Dock.Left);
        topBar.Children.Add(heroIcon);
        topBar.Children.Add(info);
        var body = new StackPanel();
        if (layer != null) body.Children.Add(layer);
        body.Children.Add(topBar);
        // The description appears as text only on full cards. On dense cards it moves to the
        // header tooltip.
        if (s.Desc.Length > 0 && !compact && !dense)
            body.Children.Add(new TextBlock
            {
                Text = s.Desc, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 35, Margin = new Thickness(0, 6, 0, 0), ToolTip = s.Desc,
            });
        else if (s.Desc.Length > 0 & dense) topBar.ToolTip = s.Desc;
        var chips = new WrapPanel { Margin = new Thickness(0, dense ? 4 : 6, 0, 0) };
        // Chips come from the spec's (kind, state) pairs, followed by optional ZIP and unreviewed
        // chips. The panel is added only when it holds at least one chip.
        foreach (var (kind, state) in s.Chips)
        {
            var chip = ExtStateChip(kind, state);
            chip.Margin = new Thickness(0, 0, 5, 4);
            chips.Children.Add(chip);
        }
        if (s.Zip)
        {
            var chip = ExtChip("ZIP", "Surface2Brush", "TextMutedBrush",
                L("Bản cá nhân: EVVOVO giải nén, bạn tự tải vào trình duyệt.",
                  "Personal build: EVVOVO unpacks it, you load it in the browser."));
            chip.Margin = new Thickness(0, 0, 5, 4);
            chips.Children.Add(chip);
        }
        if (s.Unreviewed)
        {
            var chip = ExtChip(L("Chưa qua EVVOVO duyệt", "Not reviewed by EVVOVO"), "WarnBgBrush", "WarnBrush");
            chip.Margin = new Thickness(0, 0, 5, 4);
            chips.Children.Add(chip);
        }
        if (chips.Children.Count > 0) body.Children.Add(chips);
        // The note is skipped when it already serves as the dense subtitle. Dense cards show it on
        // one line capped at 17 px, while others wrap it up to 34 px.
        if (s.Note.Length > 0 && !denseNote)
            body.Children.Add(Muted(new TextBlock
            {
                Text = s.Note, FontSize = 12, TextWrapping = dense ? TextWrapping.NoWrap : TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = dense ? 17 : 34, Margin = new Thickness(0, 2, 0, 0), ToolTip = s.Note,
            }));
        var bar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        if (s.Install is { } inst)
        {
            var b = ExtSmallButton(inst.Label, inst.Primary ? "HubBtnMain" : "HubBtnSoft",
                L(inst.Verb + ": " + s.Name, inst.Verb + ": " + s.Name), inst.Verb);
            // The busy state is applied only when the card is built. A later change to _extBusy
            // does not update the button.
            b.IsEnabled = !_extBusy;
            var run = inst.Run;
            b.Click += (_, __) => run();
            bar.Children.Add(b);
        }
        if (s.Remove.Count > 0) bar.Children.Add(ExtRemoveButton(s.Remove, s.Name));
        if (s.Detail != null)
        {
            var b = ExtSmallButton(L("Chi tiết", "Details"), "HubBtnSoft",
                L("Chi tiết " + s.Name, "Details of " + s.Name),
                L("Xem chi tiết, quyền, địa chỉ trang tiện ích", "View details, permissions and the extensions page address"));
            var d = s.Detail;
            b.Click += (_, __) => d();
            bar.Children.Add(b);
        }
        // The action bar is docked to the bottom before the body is added, so the body fills the
        // space above it. Dense cards also tighten its top margin to 4 and align it to the bottom.
        var docked = new DockPanel();
        if (dense && bar.Children.Count > 0)
        {
            bar.Margin = new Thickness(0, 4, 0, 0);
            bar.VerticalAlignment = VerticalAlignment.Bottom;
            DockPanel.SetDock(bar, Dock.Bottom);
            docked.Children.Add(bar);
        }
        else if (bar.Children.Count > 0)
        {
            DockPanel.SetDock(bar, Dock.Bottom);
            docked.Children.Add(bar);
        }
        docked.Children.Add(body);
        var card = new Border
        {
            Child = docked,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = dense ? new Thickness(8) : new Thickness(10, 10, 10, 10),
        };
        card.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        AutomationProperties.SetName(card, s.Name);
        // A click anywhere on the card opens the details, unless the click started inside a
        // button. This stops a button click from also opening the details.
        if (s.Detail != null)
        {
            card.Cursor = Cursors.Hand;
            var d = s.Detail;
            card.MouseLeftButtonUp += (_, e) => { if (!InsideButton(e.OriginalSource)) d(); };
        }
        // The border swap on hover works alongside the shadow and raise from AddLift. Both sets of
        // handlers run.
        card.MouseEnter += (_, _) => card.SetResourceReference(Border.BorderBrushProperty, "SelectedBorderBrush");
        card.MouseLeave += (_, _) => card.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
        AddLift(card);
        return card;
    }
}
