/*
 * Builds the install-source and terms section of the hub window and runs the skip bar shown while
 * an uninstaller is running. TermsCard creates a card whose status line reads as still loading,
 * and FillTermsFor then picks one of four paths. Direct, Store and fallback items are filled at
 * once from catalog or package data. Winget items are read through `winget show` on a cached task,
 * held back by TermsGate, and written back on the dispatcher. PrefetchTerms fills that same cache
 * ahead of time. BeginUnSkipWatch and EndUnSkipWatch set shared fields on the UI thread, a
 * one-second timer repaints the bar, and AskUnSkip cancels the stored token source once the user
 * confirms.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.Uninstall;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfMenu = System.Windows.Controls.Menu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfMessageBox = System.Windows.MessageBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Hyperlink = System.Windows.Documents.Hyperlink;

namespace SysInfoWpf.Views
{
    /// <summary>Trung tâm Cài đặt: chọn phần mềm từ danh mục Microsoft winget.</summary>
    internal sealed partial class InstallHubWindow : Window
    {
        /// <summary>Dòng "nguồn cài" cho một mục: winget, Microsoft Store hoặc tải
        /// trực tiếp từ nhà phát hành (kèm dung lượng khi catalog có).</summary>
        private FrameworkElement SourceLine(AppItem a)
        {
            // The kind chosen here drives the icon, its brush and the tooltip below, so all of
            // them must be read from this one value.
            var kind = SourceOf(a);
            // Label returns a pair of texts, and both are passed together to L.
            var (nguon, baoDam) = InstallSourceText.Label(kind);
            // Dung lượng nhà phát hành đã xuất bản (khi catalog có) gắn cho mỗi
            // dòng — để biết trước cài nhiều tốn bao nhiêu rồi xếp hàng.
            long bytes = a.Catalog?.DirectVersion?.Size ?? 0;
            // A missing Catalog or DirectVersion gives 0 bytes, so no size suffix is added. Any
            // positive size is appended after " · " using Size(bytes).
            var text = L(nguon, baoDam)
                      + (bytes > 0 ? " · " + Size(bytes) : "");

            // Direct gets the shield icon and Store gets the storefront icon. Every other kind,
            // Winget included, falls through to the package icon.
            var icon = new SymbolIcon
            {
                Symbol = kind == InstallSourceKind.Direct ? SymbolRegular.ShieldCheckmark24
                       : kind == InstallSourceKind.Store  ? SymbolRegular.Storefront20
                       : SymbolRegular.Package24,
                FontSize = 14,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // A resource reference, unlike a fixed brush, follows later changes to the theme
            // dictionaries. Only Direct uses OkBrush; every other kind uses the muted brush.
            icon.SetResourceReference(Control.ForegroundProperty,
                kind == InstallSourceKind.Direct ? "OkBrush" : "TextMutedBrush");

            // The text is trimmed with an ellipsis when space runs short, and the tooltip repeats
            // the full text so the hidden part can still be read.
            var label = new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = text,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            // The icon is docked left, and the label, as the last child, fills the space left
            // over.
            var content = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            content.Children.Add(icon);
            content.Children.Add(label);

            // Left alignment keeps the pill only as wide as its content instead of stretching
            // across the card.
            var khung = new Border
            {
                Child = content,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 10, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 2),
            };
            khung.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
            // The icon carries no text, so the automation name gives screen readers the source
            // text.
            AutomationProperties.SetName(khung, L("Nguồn cài: " + text, "Install source: " + text));
            // Only Winget and Direct get a tooltip about how the installer is verified; Store
            // items get none.
            if (kind == InstallSourceKind.Winget)
                khung.ToolTip = L("winget tải trình cài từ nhà phát hành và kiểm mã băm SHA-256 theo kho winget.", "winget downloads the publisher's installer and checks its SHA-256 hash against the winget repository.");
            else if (kind == InstallSourceKind.Direct)
                khung.ToolTip = L("QA98 tải trình cài gốc từ nhà phát hành, kiểm SHA-256 và chữ ký số rồi mới chạy.", "QA98 downloads the original installer from the publisher and checks SHA-256 and the digital signature before running it.");
            return khung;
        }

        /// <summary>Hộp thông báo (cảnh báo hoặc thông tin) gồm biểu tượng, tiêu đề, nội dung.</summary>
        private static Border Notice(bool warn, string title, string body, UIElement? extra = null)
        {
            // The title and body are both optional: an empty string skips its TextBlock entirely.
            var col = new StackPanel();
            if (!string.IsNullOrEmpty(title))
            {
                var tt = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                tt.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                col.Children.Add(tt);
            }
            if (!string.IsNullOrEmpty(body))
            {
                // The 2-pixel top gap is added only when a title sits above the body, so a body
                // shown alone starts flush.
                var bd = new TextBlock { Text = body, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, string.IsNullOrEmpty(title) ? 0 : 2, 0, 0) };
                bd.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                col.Children.Add(bd);
            }
            // The extra element goes after the body; StoreNotice uses it for its "applies to" line
            // and its links.
            if (extra != null) col.Children.Add(extra);

            // With warn set, the box uses the warning icon and the Warn brushes; otherwise it uses
            // the lock-shield icon and the accent brushes.
            var icon = new SymbolIcon
            {
                Symbol = warn ? SymbolRegular.Warning24 : SymbolRegular.LockShield24,
                FontSize = 18,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            icon.SetResourceReference(Control.ForegroundProperty, warn ? "WarnBrush" : "AccentBrush");

            var content = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            content.Children.Add(icon);
            content.Children.Add(col);

            // The bottom margin of 8 spaces stacked notices apart; FillTermsFor replaces it when
            // it places a Store notice under the links.
            var box = new Border
            {
                Child = content,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
            };
            box.SetResourceReference(Border.BackgroundProperty, warn ? "WarnBgBrush" : "AccentSoftBrush");
            box.SetResourceReference(Border.BorderBrushProperty, warn ? "WarnBrush" : "AccentBrush");
            return box;
        }

        /// <summary>
        /// Builds a row of hyperlinks from url and label pairs. Any url that fails IsHttps is
        /// skipped, so the row can end up empty.
        /// </summary>
        private static WrapPanel LinkRow(params (string url, string label)[] links)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var (url, label) in links)
            {
                if (!SoftwareCatalogParser.IsHttps(url)) continue;
                var h = new Hyperlink(new Run(label)) { ToolTip = url };
                // An exception from OpenUrl is logged through Diag.Silent and goes no further than
                // the click handler.
                h.Click += (_, _) => { try { SoftwareCenterService.OpenUrl(url); } catch (Exception ex) { Diag.Silent("InstallHub.Link", ex); } };
                row.Children.Add(new TextBlock(h) { Margin = new Thickness(0, 0, 16, 0) , FontSize = 12.5});
            }
            return row;
        }

        /// <summary>Thông báo cài qua Microsoft Store: Store tự kiểm tra và cài, kèm link điều khoản.</summary>
        private static Border StoreNotice(IReadOnlyCollection<string> names)
        {
            // Null or empty names give an empty string, which drops the "applies to" line.
            // FillTermsFor passes an empty array, so that line never appears there.
            var chon = names == null || names.Count == 0 ? "" : string.Join(", ", names);
            string body = L(
                "Microsoft Store tự kiểm tra và cài phần mềm này. Cần mạng; có thể mất vài phút. Tiến trình hiện ở Hàng đợi.",
                "Microsoft Store checks and installs this app itself. Needs internet; may take a few minutes. Progress shows in the Queue.");
            var more = new StackPanel();
            if (chon.Length > 0)
            {
                var app = new TextBlock { Text = L("Áp dụng cho: ", "Applies to: ") + chon, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
                app.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                more.Children.Add(app);
            }
            more.Children.Add(LinkRow(
                ("https://www.microsoft.com/storedocs/terms-of-sale", L("Điều khoản Microsoft Store", "Microsoft Store terms")),
                ("https://www.microsoft.com/servicesagreement", L("Thỏa thuận dịch vụ Microsoft", "Microsoft Services Agreement"))));
            // Passing false gives the information styling, not the warning styling.
            var box = Notice(false, L("Cài từ Microsoft Store", "Install from Microsoft Store"), body, more);
            AutomationProperties.SetName(box, L("Thông báo cài từ Microsoft Store", "Microsoft Store install notice"));
            return box;
        }

        /// <summary>Hiện nguồn cài + điều khoản của một mục vào khung. onRead: gọi
        /// khi đọc xong điều khoản từ winget. storeNotice: thêm thông báo cài qua
        /// Store. sourceAt: vị trí chèn dòng nguồn cài.</summary>
        private void FillTermsFor(AppItem a, StackPanel body, TextBlock status,
                                  Action? onRead = null, bool storeNotice = false, int sourceAt = 1)
        {
            // Nguồn cài + dung lượng: dòng riêng sau tên (để biết cài từ đâu
            // rồi mới đọc điều khoản).
            body.Children.Insert(Math.Min(sourceAt, body.Children.Count), SourceLine(a));
            // The license text comes from the package metadata and is empty when the item has no
            // Package.
            string license = a.Package != null ? SoftwareCenterText.License(a.Package.License) : "";
            // The branches are checked in order: direct publisher package, Store catalog item,
            // winget-installable item, then plain package metadata. An item that is Direct
            // therefore takes the direct path even if its catalog also marks it as Store.
            if (a.Direct)
            {
                // The null-forgiving operator relies on Catalog being set whenever Direct is true.
                // DirectPackage itself may be null, and its fields then fall back to empty
                // strings.
                var d = a.Catalog!.DirectPackage;
                FillTerms(body, status, d?.Publisher ?? "", license, d?.LicenseUrl ?? "", "", null, a.Site);
            }
            else if (a.Catalog?.Store == true)
            {
                // Store items get a fixed Microsoft privacy statement link in place of a privacy
                // url from the package.
                FillTerms(body, status, a.Publisher, license, a.Package?.LicenseUrl ?? "",
                          "https://privacy.microsoft.com/privacystatement", null, a.Site);
                // Link trang ứng dụng — CHỈ điều hướng sang Store, không cài hộ.
                body.Children.Add(LinkRow((StoreInstall.PageUrl(a.Id), L("Trang ứng dụng trên Microsoft Store", "App page on Microsoft Store"))));
                // Thông báo quy trình Store chỉ khi hành động là Cài.
                if (storeNotice)
                {
                    // With an empty name list the notice has no "applies to" line. The top margin
                    // of 8 replaces Notice's bottom margin so the notice sits apart from the links
                    // above it.
                    var notice = StoreNotice(Array.Empty<string>());
                    notice.Margin = new Thickness(0, 8, 0, 0);
                    body.Children.Add(notice);
                }
            }
            else if (_hasWinget && a.CanInstall)
            {
                // This is the only asynchronous path, and the only one that calls onRead. The
                // status keeps its loading text until LoadWingetTerms fills the card. ContinueWith
                // runs whether the load succeeds or faults, so onRead still reaches the UI thread
                // after a failure.
                _ = LoadWingetTerms(a, body, status).ContinueWith(_ =>
                    Dispatcher.BeginInvoke(() => onRead?.Invoke()));
            }
            else
            {
                // This fallback runs when winget is unavailable or the item cannot be installed,
                // and shows only what the package metadata holds.
                FillTerms(body, status, a.Package?.Publisher ?? "", license, a.Package?.LicenseUrl ?? "", "", null, a.Site);
            }
        }

        /// <summary>
        /// Returns the card together with its body and status so the caller can hand them to
        /// FillTermsFor. Body index 0 is the name and index 1 is the status, so the default
        /// sourceAt of 1 puts the source line between them.
        /// </summary>
        private (Border card, StackPanel body, TextBlock status) TermsCard(AppItem a)
        {
            var body = new StackPanel();
            // HasUpdate is checked first, giving "installed → available". Installed items without
            // an update are labelled as a reinstall, and anything else shows just the name.
            var name = new TextBlock
            {
                Text = a.HasUpdate ? L($"{a.Name} — cập nhật {a.Installed} → {a.Available}", $"{a.Name} — update {a.Installed} → {a.Available}")
                     : a.IsInstalled ? L(a.Name + " — cài lại đè lên bản " + a.Installed, a.Name + " — reinstall over " + a.Installed)
                     : a.Name,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            body.Children.Add(name);
            var status = new TextBlock { Text = L("Đang đọc điều khoản…", "Reading terms…"), FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            status.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            body.Children.Add(status);
            var card = new Border
            {
                Child = body,
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8),
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
            };
            card.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
            return (card, body, status);
        }

        /// <summary>Đọc điều khoản một mục qua winget show; kết quả được cache theo Id.</summary>
        private Task<WingetShowInfo?> TermsFor(AppItem a)
        {
            // Dùng lại task đang chạy hoặc đã có kết quả — không spawn winget lần nữa.
            if (_termsCache.TryGetValue(a.Id, out var cached) && (!cached.IsCompleted || (!cached.IsFaulted && cached.Result != null)))
                return cached;
            // ApprovedVersion: phiên bản sẽ cài thật.
            var ver = a.Catalog?.ApprovedVersion ?? "";
            // The cache check above reuses a task that is still running or that finished with a
            // non-null result. A null result comes back when Show throws, because the inner catch
            // returns null, so the next call starts a fresh read.
            var t = Task.Run(async () =>
            {
                // WaitAsync and Release bound how many of these reads run at once. The finally
                // block returns the slot even when Show throws.
                await TermsGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Đọc có dự phòng: show kèm version có thể thất bại — thử
                    // lại không kèm version.
                    var (info, proc) = AppCenterService.Show(a.Id, ver);
                    // A second attempt with an empty version runs only when the first result did
                    // not parse and ShouldRetryWithoutVersion accepts the failed arguments and
                    // process. That second result is returned whether it parsed or not.
                    return !info.Parsed && WingetLogic.ShouldRetryWithoutVersion(WingetLogic.ShowArgs(a.Id, ver), proc, false)
                        ? AppCenterService.Show(a.Id, "").Item1 : info;
                }
                catch (Exception ex) { Diag.Silent("InstallHub.Terms", ex); return null; }
                finally { TermsGate.Release(); }
            });
            // The task is stored before it finishes, so a prefetch and a card opened right after
            // it share one winget process. The key is the Id only; the version is not part of it.
            return _termsCache[a.Id] = t;
        }

        /// <summary>Đọc sẵn điều khoản của các mục đang chọn dùng winget show.</summary>
        private void PrefetchTerms()
        {
            // Only selected, selectable items that read terms through winget show are warmed. The
            // returned tasks are discarded, since the point is to fill _termsCache.
            foreach (var a in AllItems().Where(x => x.Selected && x.Selectable && UsesWingetShow(x)))
                TermsFor(a);
        }

        private async Task LoadWingetTerms(AppItem a, StackPanel body, TextBlock status)
        {
            WingetShowInfo? info = null;
            // The cached task already turns its own exceptions into null, and this guard also
            // covers the await. Either way, a failure leaves info as null.
            try { info = await TermsFor(a); } catch (Exception ex) { Diag.Silent("InstallHub.Terms", ex); }
            // The update is marshalled onto the dispatcher so the WPF elements are changed on
            // their own thread wherever the await resumed.
            await Dispatcher.InvokeAsync(() =>
            {
                // When nothing could be parsed, all terms fields are empty and the note replaces
                // the status text, leaving only the official site link.
                if (info == null || !info.Parsed)
                    FillTerms(body, status, "", "", "", "", null, a.Site,
                        L("Chưa đọc được điều khoản của phần mềm này — xem trên trang chính thức.", "Couldn't read the terms for this app — see the official website."));
                else
                    FillTerms(body, status, info.Publisher, info.License, info.LicenseUrl, info.PrivacyUrl, info.Agreements, a.Site);
            });
        }

        /// <summary>
        /// The status text is chosen in order: the note if there is one, then the publisher and
        /// license parts, then "no license information". With both publisher and license set, the
        /// two parts are joined with "   ·   ".
        /// </summary>
        private void FillTerms(StackPanel body, TextBlock status, string publisher, string license,
                               string licenseUrl, string privacyUrl, IEnumerable<string>? agreements,
                               string site, string note = "")
        {
            // Trình bày: nhà phát hành + giấy phép trên dòng trạng thái, kèm link.
            var parts = new List<string>();
            if (publisher.Length > 0) parts.Add(L("Nhà phát hành: " + publisher, "Publisher: " + publisher));
            if (license.Length > 0) parts.Add(L("Giấy phép: " + license, "License: " + license));
            status.Text = note.Length > 0 ? note
                        : parts.Count > 0 ? string.Join("   ·   ", parts)
                        : L("Không có thông tin giấy phép.", "No license information.");

            // The link row is added to the body only if at least one of the three urls passes
            // IsHttps.
            var links = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            void Link(string? url, string label)
            {
                if (!SoftwareCatalogParser.IsHttps(url)) return;
                var h = new Hyperlink(new Run(label)) { ToolTip = url };
                h.Click += (_, _) => { try { SoftwareCenterService.OpenUrl(url); } catch (Exception ex) { Diag.Silent("InstallHub.Link", ex); } };
                links.Children.Add(new TextBlock(h) { Margin = new Thickness(0, 0, 16, 0), FontSize = 12.5 });
            }
            Link(licenseUrl, L("Điều khoản / giấy phép", "Terms / license"));
            Link(privacyUrl, L("Quyền riêng tư", "Privacy"));
            Link(site, L("Trang chính thức", "Official website"));
            if (links.Children.Count > 0) body.Children.Add(links);

            // Điều khoản gốc (tiếng Anh, do nhà phát hành viết) gấp gọn, bấm để mở.
            var lines = (agreements ?? []).ToList();
            // The panel starts collapsed and is attached to the body only when there are agreement
            // lines. With no lines, the loop below adds nothing to it.
            var more = new StackPanel { Visibility = Visibility.Collapsed };
            if (lines.Count > 0)
            {
                // The button's content is set by Refresh. With 3 lines collapsed, the label reads
                // "▸ 3 …", and it switches to "▾ 3 …" when expanded.
                var toggle = new WpfButton
                {
                    FontSize = 12.5,
                    Padding = new Thickness(8, 2, 8, 3),
                    Margin = new Thickness(0, 6, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                toggle.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
                void Refresh() => toggle.Content = L((more.Visibility == Visibility.Visible ? "▾ " : "▸ ") + lines.Count + " mục điều khoản gốc", (more.Visibility == Visibility.Visible ? "▾ " : "▸ ") + lines.Count + " original term items");
                toggle.Click += (_, _) =>
                {
                    // The visibility is flipped before Refresh so the arrow matches the new state.
                    more.Visibility = more.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                    Refresh();
                };
                // The first call gives the button its collapsed label before it is shown.
                Refresh();
                var hdr = new TextBlock { Text = L("Điều khoản gốc từ nhà phát hành (tiếng Anh):", "Original terms from the publisher (English):"), FontSize = 12.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2), TextWrapping = TextWrapping.Wrap };
                hdr.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                more.Children.Add(hdr);
                // The toggle is added before the panel so the expanded terms appear under the
                // button.
                body.Children.Add(toggle);
                body.Children.Add(more);
            }
            foreach (var ln in lines)
            {
                // Link trong điều khoản thành siêu liên kết bấm được.
                int hu = ln.IndexOf("https://", System.StringComparison.OrdinalIgnoreCase);
                // Each agreement line becomes its own wrapped TextBlock inside the collapsible
                // panel.
                var tb = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12.5,
                    Margin = new Thickness(0, 2, 0, 0),
                };
                tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                if (hu >= 0)
                {
                    var url = ln[hu..].Split(' ')[0];
                    tb.Inlines.Add(new Run(ln[..hu]));
                    var hl = new Hyperlink(new Run(url));
                    hl.Click += (_, _) => { try { SoftwareCenterService.OpenUrl(url); } catch (Exception ex) { Diag.Silent("InstallHub.TermsLink", ex); } };
                    tb.Inlines.Add(hl);
                    // The trailing run is added only when text remains after the url; a line that
                    // ends with the url gets no third run.
                    if (hu + url.Length < ln.Length) tb.Inlines.Add(new Run(ln[(hu + url.Length)..]));
                }
                else
                {
                    // Lines without a url are shown as plain text.
                    tb.Text = ln;
                }
                more.Children.Add(tb);
            }
        }

        /// <summary>Thanh nhắc khi đang chờ trình gỡ của một mục; bấm để bỏ qua mục ấy.</summary>
        private Border BuildUnSkipBar()
        {
            // The bar is built once, and its text and border are kept in fields so PaintUnSkip can
            // update them later. It starts collapsed.
            _unSkipText = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            };
            var skip = new WpfButton
            {
                Content = L("Bỏ qua mục này", "Skip this item"),
                Padding = new Thickness(12, 4, 12, 5),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L("Kết thúc trình gỡ này (cả các tiến trình con) rồi chuyển sang phần mềm tiếp theo. Mục được ghi Đã dừng.", "End this uninstaller (and its child processes), then move on to the next app. The item is marked Stopped."),
            };
            skip.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
            // Marking the click handled keeps it from bubbling on to parent handlers.
            skip.Click += (_, e) => { e.Handled = true; AskUnSkip(); };
            var row = new DockPanel();
            // The button is docked right, and the message fills the rest of the row and wraps.
            DockPanel.SetDock(skip, Dock.Right);
            row.Children.Add(skip);
            row.Children.Add(_unSkipText);
            _unSkipBar = new Border
            {
                Child = row,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 10),
                Visibility = Visibility.Collapsed,
            };
            _unSkipBar.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
            _unSkipBar.SetResourceReference(Border.BorderBrushProperty, "WarnBrush");
            return _unSkipBar;
        }

        /// <summary>Bắt đầu theo dõi trình gỡ của một mục; mỗi giây cập nhật thanh nhắc.</summary>
        private void BeginUnSkipWatch(string name, CancellationTokenSource skip)
        {
            // The field changes are queued on the dispatcher, so the shared state is only touched
            // on the UI thread. The start time and interactive flag are reset, any earlier timer
            // is stopped before it is replaced so only one ticks, and the bar is painted at once.
            Dispatcher.BeginInvoke(() =>
            {
                _unSkipCts = skip;
                _unSkipName = name ?? "";
                _unSkipStart = DateTime.Now;
                _unSkipInteractive = false;
                _unSkipTick?.Stop();
                _unSkipTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _unSkipTick.Tick += (_, _) => PaintUnSkip();
                _unSkipTick.Start();
                PaintUnSkip();
            });
        }

        /// <summary>Tắt theo dõi khi mục kết thúc.</summary>
        private void EndUnSkipWatch()
        {
            // Clearing the token source means PaintUnSkip passes false as its first argument. Both
            // watch calls queue work on the same dispatcher at the same priority, so an end queued
            // after a begin runs after it.
            Dispatcher.BeginInvoke(() =>
            {
                _unSkipTick?.Stop();
                _unSkipTick = null;
                _unSkipCts = null;
                PaintUnSkip();
            });
        }

        /// <summary>
        /// Does nothing until BuildUnSkipBar has run. Visibility comes from UninstallFlow.ShowSkip,
        /// using whether a live, uncancelled token exists, the interactive flag and the time
        /// elapsed since the watch began. The text is refreshed only when the bar is shown.
        /// </summary>
        private void PaintUnSkip()
        {
            if (_unSkipBar == null) return;
            bool show = UninstallFlow.ShowSkip(_unSkipCts != null && !_unSkipCts.IsCancellationRequested,
                                               _unSkipInteractive, DateTime.Now - _unSkipStart);
            _unSkipBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
                _unSkipText.Text = L("Đang chờ trình gỡ của " + _unSkipName + ".", "Waiting for the " + _unSkipName + " uninstaller.");
        }

        private void AskUnSkip()
        {
            // The token source and name are read before the modal dialog, because the watch can
            // end or restart while the dialog is open.
            var cts = _unSkipCts;
            if (cts == null || cts.IsCancellationRequested) return;
            var name = _unSkipName;
            // The dialog defaults to No, and any answer other than Yes leaves the item running.
            if (AppDialog.Show(this,
                    L("Kết thúc trình gỡ của " + name + " (cả các tiến trình con) và bỏ qua mục này?\n\nPhần mềm có thể chưa gỡ xong; nếu đã gỡ dở, QA98 vẫn quét tàn dư để bạn chọn xoá.", "End the " + name + " uninstaller (and its child processes) and skip this item?\n\nThe app may not be fully removed; if it was partly removed, QA98 still scans for leftovers for you to pick."),
                    L("Bỏ qua mục này", "Skip this item"),
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                    System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
                return;
            // Chỉ hủy đúng phiên của mục đã hỏi — mục mới khởi động sau đó không bị hủy nhầm.
            if (!ReferenceEquals(cts, _unSkipCts)) return;
            // Cancelling a source that was disposed while the dialog was open throws
            // ObjectDisposedException, which is swallowed here.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            // Cancellation is now requested, so this repaint passes false as the live-token
            // argument to ShowSkip.
            PaintUnSkip();
        }

        // Phạm vi: trung tâm Cài đặt đổi thành Trung tâm Phần mềm — một khung, hai mode.
        private bool IsUninstall => _navKey == "*uninstall";

        /// <summary>
        /// The search hint used when the hub is in uninstall mode.
        /// </summary>
        private string UninstallSearchHint => L("Tìm phần mềm đã cài…", "Search installed apps…");

        /// <summary>UserPrefs hiện tại, hoặc null nếu đọc lỗi.</summary>
        private static Services.Prefs.UserPrefs? UnPrefs
        {
            // Any exception from reading Current is logged and turned into null, so every caller
            // has to handle a null result.
            get { try { return Services.Prefs.UserPrefs.Current; } catch (Exception ex) { Diag.Silent("Uninstall.prefs", ex); return null; } }
        }
    }
}
