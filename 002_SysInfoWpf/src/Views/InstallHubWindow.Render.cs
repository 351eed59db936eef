/*
 * Rebuilds the hub's main page from the current navigation, filter, sort and search state, then
 * refreshes every control that depends on the selection. Render sends the Office, new-PC,
 * browser-extension, uninstall and history pages to their own painters; otherwise it builds the
 * sorted app list. It hands the grid a count plus two callbacks that read `_shownList`. A card is
 * built only when the grid first asks for an index, and it is cached on the item. RenderStates
 * runs after any page that shows cards, so already-built cards and all buttons match the current
 * picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services.Ai;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Views
{
    internal sealed partial class InstallHubWindow : Window
    {
        /// <summary>
        /// Chooses which page to draw from the Is* flags, checked in a fixed order; the first match
        /// wins. Only the app-list path falls through to sorting, searching and grid setup.
        /// </summary>
        private void Render()
        {
            // Runs before any branch, so pending state is painted even on pages that return early.
            PaintPending();
            // The Office page sets only the title and subtitle and returns. It does not clear the
            // grid or call RenderStates.
            if (IsOffice)
            {
                // Falls back to the fixed "Microsoft Office" title when the nav selection is not a
                // NavEntry.
                _pageTitle.Text = PageTitle((_nav.SelectedItem as NavEntry)?.Text ?? "Microsoft Office");
                _pageSub.Text = L("Công cụ chính thức của Microsoft. EVVOVO không cung cấp giấy phép, không kích hoạt.",
                                  "Microsoft's official tools. EVVOVO does not provide a license or activate Office.");
                return;
            }
            if (IsNewPc)
            {
                RenderNewPcPage();
                return;
            }
            if (IsBrowserExt)
            {
                RenderExtPage();
                return;
            }
            if (IsUninstall)
            {
                RenderUninstallPage();
                return;
            }
            if (IsHistory)
            {
                _pageTitle.Text = PageTitle(L("Lịch sử cài đặt", "Install history"));
                _pageSub.Text = L("Các lần cài, cập nhật, gỡ gần đây.", "Recent installs, updates and uninstalls.");
                // History replaces the grid contents with history rows, then RenderStates
                // refreshes buttons and counts for the current picks.
                ClearGrid();
                PaintHistory();
                RenderStates();
                return;
            }

            // Emptied at the start of each list render. BuildCard shows an item's AI tag only if
            // the item is in this set when its card is built.
            _aiOnly.Clear();
            IEnumerable<AppItem> visible = Visible();
            // Sort index 1 is name A–Z and index 2 is Z–A. Any other index ranks updates first
            // (0), then not-installed apps (1), then installed apps (2), with ties broken by name.
            // For example, installed "Zed" with an update, uninstalled "Bob" and installed "Amy"
            // come out as Zed, Bob, Amy.
            IOrderedEnumerable<AppItem> ordered = _sort.SelectedIndex switch
            {
                1 => visible.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
                2 => visible.OrderByDescending(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
                _ => visible.OrderBy(a => a.HasUpdate ? 0 : a.IsInstalled ? 2 : 1)
                            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
            };
            List<AppItem> list = ordered.ToList();
            // Search runs only for a non-blank query and works on the already sorted list. Its
            // result replaces the list outright.
            if (_query.Text.Trim().Length > 0)
                list = BlendSearch(list, _query.Text.Trim());

            NavEntry nav = _nav.SelectedItem as NavEntry;
            // An empty nav key means the all-apps view. Otherwise the selected entry's text is
            // used, or "" if nothing is selected.
            _pageTitle.Text = PageTitle(_navKey.Length != 0 ? nav?.Text ?? "" : L("Tất cả ứng dụng", "All apps"));
            PaintBanner();
            // The "upd" status gets the update hint. Any other status shows the count of catalog
            // apps that pass Listed, not the count of filtered results.
            _pageSub.Text = _status == "upd"
                ? L("Ứng dụng trên máy có bản mới. Chọn rồi bấm Cập nhật.", "Apps on this PC with a newer version. Select them and press Update.")
                : L($"Phần mềm chính hãng, đã kiểm tra an toàn · {_apps.Count(Listed)} ứng dụng",
                    $"Genuine software, safety-checked · {_apps.Count(Listed)} apps");

            // Must be assigned before SetSource because both callbacks index into this field when
            // the grid calls them. They read the field at call time, so a later Render changes
            // what an index resolves to.
            _shownList = list;
            FitGridMode();
            _grid.SetSource(list.Count, i =>
            {
                AppItem a = _shownList[i];
                // Builds the card once and keeps it on the item. Special items get the special
                // card; others get the grid or list layout depending on GridView. An item that
                // already has a Card keeps it, whatever GridView is now.
                return a.Card ?? (a.Card = a.Special ? BuildSpecialCard(a) : GridView ? BuildGridCard(a) : BuildCard(a));
            }, i => PaintCard(_shownList[i]), false);

            bool empty = list.Count == 0;
            _emptyBox.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            // The Store button appears only for an empty list, with no winget, not loading, and
            // the signed catalog in use.
            _btnStore.Visibility = empty && !_hasWinget && !_loading && _usingSignedCatalog ? Visibility.Visible : Visibility.Collapsed;
            string query = _query.Text.Trim();
            // Retry appears when the list is empty, loading has finished and the signed catalog is
            // not in use.
            _btnRetryLoad.Visibility = empty && !_loading && !_usingSignedCatalog ? Visibility.Visible : Visibility.Collapsed;
            // Clear-search needs an empty result, the signed catalog, at least one catalog app and
            // a non-blank query. This is what distinguishes "no matches" from "nothing loaded".
            _btnClearSearch.Visibility = empty && _usingSignedCatalog && _apps.Count > 0 && query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Search-all is offered only alongside clear-search, and only on a nav page whose kind
            // is "apps".
            _btnSearchAll.Visibility = _btnClearSearch.Visibility == Visibility.Visible && !string.IsNullOrEmpty(_navKey) && PageKind(_navKey) == "apps"
                ? Visibility.Visible : Visibility.Collapsed;

            // The branches are checked in order. The first two can set the text even when the list
            // is not empty, but the box is collapsed then, so it is never seen.
            if (_loading && _apps.Count == 0)
            {
                _emptyText.Text = L("Đang tải danh mục phần mềm đã duyệt…", "Loading the approved software catalog…");
            }
            else if (!_usingSignedCatalog)
            {
                _emptyText.Text = L("Chưa tải được danh sách phần mềm (cần mạng). Kiểm tra kết nối rồi bấm Thử lại.\nMục Gỡ cài đặt và Microsoft Office ở menu trái vẫn dùng được.",
                                    "Could not load the app list (internet required). Check the connection, then press Try again.\nUninstall and Microsoft Office in the left menu still work.");
            }
            else if (empty && _apps.Count == 0 && !_hasWinget)
            {
                _emptyText.Text = L("Máy thiếu công cụ cài của Windows (App Installer) nên một số ứng dụng chưa cài được. Bấm nút dưới để cài App Installer từ Microsoft Store, rồi mở lại cửa sổ này.",
                                    "This PC is missing the Windows install tool (App Installer), so some apps cannot be installed. Press the button below to get App Installer from the Microsoft Store, then reopen this window.");
            }
            else if (empty)
            {
                // The message depends only on the query and status. A non-blank query normally
                // maps to NoResults, and the update status to AllUpToDate.
                _emptyText.Text = HubDecisionLogic.EmptyKind(query, _status) switch
                {
                    HubEmptyKind.NoResults => L("Không tìm thấy “" + query + "”.", "No results for “" + query + "”."),
                    HubEmptyKind.AllUpToDate => L("Mọi ứng dụng đều đã là bản mới nhất.", "All apps are up to date."),
                    _ => L("Không có ứng dụng nào khớp.", "No matching apps."),
                };
            }
            RenderStates();
        }

        /// <summary>
        /// Builds the list-style card with an avatar column, a text stack and an optional footer.
        /// It keeps the avatar, subtitle, status chip, AI tag, progress bar, action button and tick
        /// on the item, so later paints can update them without rebuilding the card.
        /// </summary>
        private Border BuildCard(AppItem a)
        {
            // Compact mode shrinks the avatar to 38 from 48, hides the subtitle and the
            // description, centers the content and drops the footer.
            bool compact = _compact;
            double size = compact ? 38 : 48;
            Border avatar = new()
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(compact ? 9 : 12),
                Margin = new Thickness(0, 0, compact ? 10 : 14, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = compact ? VerticalAlignment.Center : VerticalAlignment.Top,
            };
            a.Avatar = avatar;
            PutIcon(avatar, a.Icon ?? DefaultAppIcon, 0.7);

            HorizontalAlignment align = HorizontalAlignment.Left;
            StackPanel text = new()
            {
                Margin = new Thickness(0, 0, 26, 0),
                VerticalAlignment = compact ? VerticalAlignment.Center : VerticalAlignment.Top,
            };
            text.Children.Add(new TextBlock
            {
                Text = a.Name,
                FontSize = compact ? 13.5 : 15,
                FontWeight = compact ? FontWeights.SemiBold : FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = compact ? 19 : 42,
                HorizontalAlignment = align,
            });

            // Version is empty when the item has no catalog entry or no approved version.
            string version = a.Catalog?.ApprovedVersion ?? "";
            // Picks the subtitle from what is present. Publisher "Acme" with version "2.1" gives
            // "Acme · Version …"; only a version gives "Version …"; only a publisher gives the
            // publisher; neither gives the category. Compact mode always uses the category, but
            // that block is collapsed.
            string sub = compact ? a.Category
                : a.Publisher.Length > 0 && version.Length > 0 ? L(a.Publisher + " · Phiên bản " + V(version), a.Publisher + " · Version " + V(version))
                : version.Length > 0 ? L("Phiên bản " + V(version), "Version " + V(version))
                : a.Publisher.Length > 0 ? a.Publisher : a.Category;
            a.Sub = new TextBlock
            {
                FontSize = 12.5,
                TextWrapping = compact ? TextWrapping.NoWrap : TextWrapping.Wrap,
                MaxHeight = compact ? double.PositiveInfinity : 36,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
                HorizontalAlignment = align,
                Text = sub,
                Visibility = compact ? Visibility.Collapsed : Visibility.Visible,
            };
            a.Sub.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
            text.Children.Add(a.Sub);

            // The description is limited to one trimmed line. Its tooltip carries the full text,
            // and a null or empty description adds nothing.
            if (!compact)
            {
                string desc = Description(a);
                if (desc != null && desc.Length > 0)
                {
                    TextBlock descText = new()
                    {
                        Text = desc,
                        FontSize = 12.5,
                        TextWrapping = TextWrapping.NoWrap,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(0, 3, 0, 0),
                        HorizontalAlignment = align,
                        ToolTip = desc,
                    };
                    descText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    text.Children.Add(descText);
                }
            }

            // The status text starts empty inside its pill. The chip is kept on the item so its
            // contents can be set later.
            a.Status = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Left };
            a.Chip = PillBox(a.Status);
            a.Chip.HorizontalAlignment = align;
            a.Chip.Margin = new Thickness(0, compact ? 3 : 6, 0, 0);
            a.Chip.Padding = new Thickness(8, 2, 8, 3);
            text.Children.Add(a.Chip);

            a.AiTag = AiLook.SuggestionTag();
            a.AiTag.Margin = new Thickness(0, 5, 0, 0);
            a.AiTag.Visibility = _aiOnly.Contains(a) ? Visibility.Visible : Visibility.Collapsed;
            text.Children.Add(a.AiTag);

            TextBlock policy = PolicyTag(a);
            policy.HorizontalAlignment = align;
            text.Children.Add(policy);

            if (a.NeedsClick)
            {
                Border tag = NeedsClickTag();
                tag.HorizontalAlignment = align;
                text.Children.Add(tag);
            }
            if (a.HwMismatch)
            {
                Border tag = HwVendorTag(a);
                tag.HorizontalAlignment = align;
                text.Children.Add(tag);
            }

            // Hidden until needed, with values read as 0–100.
            a.Bar = new ProgressBar
            {
                Height = 4,
                Maximum = 100,
                Margin = new Thickness(0, 6, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            a.Bar.SetResourceReference(Control.ForegroundProperty, "HubAccentBrush");
            text.Children.Add(a.Bar);

            a.CardAct = new Button
            {
                FontSize = 12.5,
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalAlignment = align,
                Visibility = Visibility.Collapsed,
            };
            a.CardAct.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
            // Marking the routed click handled stops it from bubbling up to handlers on the
            // surrounding card. The action then runs for this item only.
            a.CardAct.Click += (_, e) =>
            {
                e.Handled = true;
                CardAction(a);
            };
            text.Children.Add(a.CardAct);

            // Column 0 sizes to the avatar and column 1 takes the remaining width. Row 1 holds the
            // footer spanning both columns.
            Grid grid = new();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(text, 1);
            grid.Children.Add(avatar);
            grid.Children.Add(text);

            if (!compact)
            {
                FrameworkElement foot = CardFoot(a);
                Grid.SetRow(foot, 1);
                Grid.SetColumnSpan(foot, 2);
                grid.Children.Add(foot);
            }

            // A fixed 370 width keeps cards aligned in the grid. The tooltip shows the name and
            // the package id.
            PickCard card = new()
            {
                Width = 370,
                MinHeight = compact ? 62 : 132,
                Child = grid,
                ToolTip = a.Name + "\n" + a.Id,
            };
            Thickness pad = new(16, 14, 16, 12);
            card.Padding = pad;
            card.Pad = pad;

            // Added to the grid last, so at equal z-index it draws above the avatar and text. Only
            // its child is stored on the item.
            Border tick = card.MakeTick();
            a.Tick = tick.Child;
            grid.Children.Add(tick);
            // List cards have no hero image, so any hero references on the item are cleared.
            a.Hero = null;
            a.HeroImg = null;
            return WireCard(a, card);
        }

        /// <summary>
        /// The Details link is docked right. A license pill is docked left only when the package
        /// has a non-default license. LastChildFill is false so the last child is not stretched
        /// across the footer.
        /// </summary>
        private FrameworkElement CardFoot(AppItem a)
        {
            DockPanel foot = new() { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };

            Hyperlink link = new(new Run(L("Chi tiết", "Details")))
            {
                TextDecorations = null,
                FontWeight = FontWeights.SemiBold,
            };
            link.SetResourceReference(TextElement.ForegroundProperty, "HubAccentTextBrush");
            // Opens the detail panel for this item, then makes sure the dock is open to show it.
            link.Click += (_, _) =>
            {
                ShowDetail(a);
                SetDockOpen(true);
            };

            TextBlock linkText = new();
            linkText.Inlines.Add(link);
            linkText.FontSize = 13;
            linkText.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(link, L("Chi tiết " + a.Name, a.Name + " details"));
            DockPanel.SetDock(linkText, Dock.Right);
            foot.Children.Add(linkText);

            // With no package, the license is default and no pill is added.
            LicenseLabel license = a.Package?.License ?? default;
            if (license != default)
            {
                Border pill = WizardLook.Pill(SoftwareCenterText.License(license), "HubPillNeutralBg", "HubPillNeutralFg", null);
                DockPanel.SetDock(pill, Dock.Left);
                foot.Children.Add(pill);
            }
            return foot;
        }

        /// <summary>
        /// Clears the detail panel only when it is showing this exact item and the item is no
        /// longer selected. Otherwise nothing changes.
        /// </summary>
        private void ForgetDetailIfUnpicked(AppItem a)
        {
            if (a.Selected || _detailFor != a)
                return;
            _detailFor = null;
            PaintDetail();
        }

        /// <summary>
        /// Repaints every card that has been built, then recomputes the selection-driven buttons,
        /// texts and step from the current picks.
        /// </summary>
        private void RenderStates()
        {
            // Only items whose card already exists are repainted. Cards built later are painted by
            // the grid's paint callback.
            foreach (AppItem item in AllItems().Where(x => x.Card != null))
                PaintCard(item);

            List<AppItem> picked = Picked();
            PrefetchTerms();
            PaintSelection();
            PaintAdminWarns();

            int updates = picked.Count(a => a.HasUpdate);
            // A reinstall is an installed pick without an update, so updates and reinstalls never
            // overlap.
            int reinstalls = picked.Count(a => a.IsInstalled && !a.HasUpdate);
            int interactive = picked.Count(a => a.Catalog?.Interactive ?? false);
            // Busy while an install runs or any item waits in the queue.
            bool busy = _running != null || _queue.Count > 0;
            int count = picked.Count;

            int popular = PopularPick().Count;
            _btnPopular.Content = L($"⚡ Chọn bộ phổ biến ({popular} app)", $"⚡ Select popular set ({popular} apps)");
            // The popular-set shortcut appears only when the set is non-empty, nothing is busy and
            // nothing is picked.
            _btnPopular.Visibility = popular > 0 && !busy && count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // The label depends on whether the picks are all updates, all reinstalls or a mix. For
            // example, 3 picks with 2 updates and 1 new app read "Install 3 apps". English
            // switches to the singular form for one app.
            _btnGo.Content = count == 0 ? L("Chọn ứng dụng để cài", "Select apps to install")
                : updates == count ? L($"Cập nhật {count} ứng dụng", count == 1 ? "Update 1 app" : $"Update {count} apps")
                : reinstalls == count ? L($"Cài lại {count} ứng dụng", count == 1 ? "Reinstall 1 app" : $"Reinstall {count} apps")
                : L($"Cài {count} ứng dụng", count == 1 ? "Install 1 app" : $"Install {count} apps");
            ActionGlyph.Set(_btnGo, count == 0 ? null : updates == count ? "\uE895" : reinstalls == count ? "\uE777" : "\uE896");

            // Install is blocked while the Office tool is busy, even if consent is given.
            bool officeBusy = HubListLogic.Conflict(false, busy, _office?.IsBusy ?? false) == HubConflict.OfficeBusy;
            bool canGo = Consented(picked) && !LoadBlocks && !officeBusy;
            _btnGo.IsEnabled = canGo;
            // The tooltip precedence is Office wait, then nothing selected, then terms still
            // loading, then the consent hint whenever the button is disabled. It is null when
            // enabled.
            _btnGo.ToolTip = officeBusy ? OfficeWaitText
                : count == 0 ? L("Chọn ứng dụng trước.", "Select apps first.")
                : TermsPending(picked) ? L("Đang đọc điều khoản của các gói đã chọn…", "Reading the terms of the selected packages…")
                : !canGo ? L("Tick ô “Tôi đồng ý” ở trên để bật nút Cài.", "Tick “I accept” above to enable Install.")
                : null;
            // Lets the explanation show even while the button is disabled.
            ToolTipService.SetShowOnDisabled(_btnGo, true);
            _btnClear.IsEnabled = count > 0;

            int installed = picked.Count(a => a.IsInstalled);
            // Shown only on the "inst" status page. It counts installed picks and is disabled when
            // there are none or while loading blocks actions.
            _btnRemove.Visibility = _status == "inst" ? Visibility.Visible : Visibility.Collapsed;
            _btnRemove.Content = installed == 0 ? L("Gỡ sạch", "Uninstall") : L($"Gỡ sạch ({installed})", $"Uninstall ({installed})");
            _btnRemove.IsEnabled = installed > 0 && !LoadBlocks;
            // Enabled when at least one visible, selectable, unpicked item is either not installed
            // or has an update.
            _btnSelectAll.IsEnabled = Visible().Any(a => a.Selectable && !a.Selected && (!a.IsInstalled || a.HasUpdate));

            int hidden = HiddenPicked(picked);
            _selInfo.Text = officeBusy ? OfficeWaitText
                : LoadBlocks ? L("Đang đọc ứng dụng đã cài…", "Reading installed apps…")
                : count == 0
                    ? busy
                        ? L("Có thể chọn thêm ứng dụng; chúng sẽ cài sau các mục đang chờ.", "You can select more apps; they install after the waiting ones.")
                        : L("Chưa chọn ứng dụng nào.", "No apps selected.")
                    : L($"Đã chọn {count}", $"{count} selected")
                      + (updates > 0 ? L($" · {updates} cập nhật", $" · {updates} updates") : "")
                      + (interactive > 0 ? L($" · {interactive} cần bạn thao tác", $" · {interactive} need your input") : "")
                      + (hidden > 0 ? L($" · {hidden} đang ẩn do bộ lọc", $" · {hidden} hidden by filters") : "");

            PaintPickBar(picked, busy);
            // Leaving no picks while on the review step sends the user back to picking, unless
            // loading still blocks actions.
            if (_step == HubStep.Review && count == 0 && !LoadBlocks)
                SetStep(HubStep.Pick);
            BuildNavCountsLight();
            PaintDock();
            PaintStatusBar();
        }

        /// <summary>
        /// Counts picks filtered out of the current view. For example, 5 picks with 2 outside
        /// Visible() give 2. The Office page always reports 0.
        /// </summary>
        private int HiddenPicked(List<AppItem> sel)
        {
            if (IsOffice)
                return 0;
            HashSet<AppItem> shown = new(Visible());
            return sel.Count(a => !shown.Contains(a));
        }
    }
}
