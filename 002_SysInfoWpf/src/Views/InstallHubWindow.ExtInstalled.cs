/*
 * Lists the browser extensions already installed in each browser, works out whether each one can
 * be removed, installs the extensions picked in the list and deletes unpacked personal (ZIP)
 * builds. Each row and detail view reads the shared extension snapshot `_extSnap` and the pick
 * sets `_extPicked` and `_extInstPicked`. Install and remove operations first check `_extBusy`,
 * set it and a busy text, and repaint. They then do registry or file work on a background task,
 * report through ExtSay and finish with ExtRescanAsync. The rescan refreshes the snapshot so the
 * next paint shows the new states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Views;

internal sealed partial class InstallHubWindow : Window
{
    // State of an installed extension in its browser; one outside the catalog counts as
    // EVVOVO's own when EVVOVO's install key for it is present.
    private ExtBrowserState ExtInstalledState(InstalledBrowserExtension x, BrowserExtension? cat)
    {
        // Only catalog extensions have a per-browser state in the snapshot, so an extension
        // outside the catalog starts as Unknown. A catalog extension with no entry for this
        // browser is also Unknown.
        var state = cat is not null && _extSnap!.StatesOf(cat.Id).TryGetValue(x.Browser, out var known)
            ? known
            : ExtBrowserState.Unknown;
        // For an extension outside the catalog, the registry key is the only sign that EVVOVO
        // installed it. If the lookup throws, the error is logged and the state stays Unknown.
        if (cat is null)
        {
            var ours = false;
            // A fresh registry wrapper is used for each lookup, and the snapshot's Is64 flag is
            // passed along with the browser and extension id.
            try { ours = BrowserExtLogic.HasRegistryInstall(new Win32ExtRegistry(), x.Browser, x.Id, _extSnap!.Is64); }
            catch (Exception ex) { Diag.Silent("ExtInstalled.regkey", ex); }
            if (ours) state = ExtBrowserState.InstalledByQa;
        }
        return state;
    }
    /// <summary>
    /// Builds the remove options shown for one installed extension as label and action pairs. A
    /// single-browser option is always present, and a both-browsers option is added only when a
    /// plan for it exists.
    /// </summary>
    private List<(string, Action)> ExtInstalledRemove(InstalledBrowserExtension x, BrowserExtension? cat)
    {
        var list = new List<(string, Action)>();
        var act = BrowserExtLogic.RemoveAction(ExtInstalledState(x, cat));
        // When the state gives no remove action, the extensions page is offered instead, so every
        // row keeps a way to remove the extension.
        if (act == ExtRemoveAction.None) act = ExtRemoveAction.OpenExtensionsPage;
        var browser = BrowserName(x.Browser);
        var item = x;
        // The label tells the person which removal will happen: deleting the install key, or
        // opening the browser's page so they click Remove themselves.
        list.Add((act == ExtRemoveAction.DeleteRegistry
                ? L("Gỡ khỏi " + browser + " (xoá khoá cài của EVVOVO)", "Remove from " + browser + " (deletes EVVOVO's install key)")
                : L("Gỡ khỏi " + browser + " (mở trang tiện ích để bạn bấm Xoá)", "Remove from " + browser + " (opens the extensions page so you can click Remove)"),
            () => _ = ExtRemoveAsync(item.Browser, item.Id, item.Name, act)));
        // Extensions outside the catalog get a loose bulk item with an "inst-" prefixed id, the
        // same prefix used for the loose detail record below.
        var bothItem = cat is not null ? ExtCatBulkItem(cat) : ExtLooseBulkItem("inst-" + x.Id, x.Id, x.Name, null, true);
        // FirstOrDefault on a tuple list returns a default tuple whose Item2 is null, so a null
        // Item2 means no both-browsers plan exists.
        if (ExtRemovePlans(bothItem).FirstOrDefault(p => p.Item1 == ExtTarget.Both).Item2 is not null)
            list.Add((RemoveLabel(ExtTarget.Both), () => _ = ExtRemoveBothAsync(bothItem)));
        return list;
    }
    private Border ExtInstalledRow(InstalledBrowserExtension x)
    {
        // A catalog entry matches when its id for this row's browser equals the installed id. The
        // same catalog extension can therefore match separately in each browser.
        var cat = ExtCatalog.FirstOrDefault(e => e.IdFor(x.Browser) == x.Id);
        var xid = x.Id;
        var xname = x.Name;
        var browser = x.Browser;
        // Records which rows are on screen: catalog extensions by catalog id, and other extensions
        // by extension id with their name.
        if (cat is not null) _extShownCat.Add(cat.Id);
        else _extShownInst[xid] = xname;
        var profiles = x.Profiles.Count;
        var spec = new ExtRowSpec
        {
            Name = x.Name,
            Icon = ExtIcon(cat?.IconUrl, 40, x.IconPath),
            IconSource = () => ExtIconSourceAsync(cat?.IconUrl, x.IconPath),
            ColorKey = x.Id,
            Desc = cat is not null ? ExtRowLogic.OneLine(BrowserExtLogic.Description(cat, LanguageManager.IsEnglish)) : "",
            Note = x.Version.Length > 0
                ? L($"phiên bản {x.Version} · {profiles} hồ sơ", $"version {x.Version} · {profiles} profile(s)")
                : L($"{profiles} hồ sơ", $"{profiles} profile(s)"),
            Picked = cat is not null ? _extPicked.Contains(cat.Id) : _extInstPicked.ContainsKey(xid),
            CanPick = !_extBusy,
            OnPick = on =>
            {
                // Catalog rows keep their pick in `_extPicked` by catalog id. Other rows use
                // `_extInstPicked`, keyed by extension id with the name as the value.
                if (cat is not null)
                {
                    if (on) _extPicked.Add(cat.Id);
                    else _extPicked.Remove(cat.Id);
                }
                else if (on) _extInstPicked[xid] = xname;
                else _extInstPicked.Remove(xid);
                // Repaints the whole list so bulk buttons and counts follow the new pick.
                PaintExtList();
            },
            Detail = () => OpenExtDetail(() =>
            {
                // The detail view looks the extension up again in the current snapshot by browser
                // and id. After a rescan that removed it, the lookup gives null and no detail is
                // built.
                var found = ExtInstalledFind(browser, xid);
                return found is null ? null : ExtInstalledDetail(found);
            }),
        };
        // The waiting-to-enable chip is only possible for catalog extensions, because only they
        // have snapshot state. Every other row shows Installed.
        spec.Chips.Add((x.Browser, cat is not null && _extSnap!.WaitingEnable(x.Browser, cat)
            ? ExtChipKind.WaitingEnable
            : ExtChipKind.Installed));
        spec.Remove.AddRange(ExtInstalledRemove(x, cat));
        return ExtListRow(spec);
    }
    private InstalledBrowserExtension? ExtInstalledFind(BrowserKind b, string id)
    {
        // Gives null when there is no snapshot yet or the snapshot has no list for that browser.
        // Otherwise it returns the first entry with the matching id.
        if (_extSnap is null || !_extSnap.Installed.TryGetValue(b, out var list)) return null;
        return list.FirstOrDefault(i => i.Id == id);
    }
    private ExtDetailSpec ExtInstalledDetail(InstalledBrowserExtension x)
    {
        var cat = ExtCatalog.FirstOrDefault(e => e.IdFor(x.Browser) == x.Id);
        // Catalog matches reuse the catalog detail, so everything below only handles extensions
        // outside the catalog.
        if (cat is not null) return ExtCatDetail(cat);
        var browser = BrowserName(x.Browser);
        var detail = new ExtDetailSpec
        {
            Header = WithIcon(ExtIcon(null, 64, x.IconPath), ExtDetailTitle(x.Name, "", "")),
            Note = L("Tiện ích không có trong danh mục của EVVOVO (bạn hoặc chương trình khác tự cài).",
                     "This extension isn't in EVVOVO's catalog (installed by you or another program)."),
            StoreUrl = ExtWebSearchLogic.StoreUrl(x.Id),
        };
        detail.Status.Add(x.Version.Length > 0
            ? L($"{browser} · phiên bản {x.Version} · {x.Profiles.Count} hồ sơ", $"{browser} · version {x.Version} · {x.Profiles.Count} profile(s)")
            : L($"{browser} · {x.Profiles.Count} hồ sơ", $"{browser} · {x.Profiles.Count} profile(s)"));
        // A loose record with the id set only for the browser it was found in and an empty id for
        // the other browser. Enable rows are then built for that one browser.
        var loose = new BrowserExtension
        {
            Id = "inst-" + x.Id,
            Name = x.Name,
            NameEn = x.Name,
            ChromeId = x.Browser == BrowserKind.Chrome ? x.Id : "",
            EdgeId = x.Browser == BrowserKind.Edge ? x.Id : "",
        };
        ExtEnableRows(detail.Addresses, loose, new[] { x.Browser });
        // The catalog entry is null here because catalog matches returned earlier. The state
        // therefore comes from the registry-key check.
        foreach (var (label, run) in ExtInstalledRemove(x, null))
            detail.Actions.Add((label, label, run, false));
        return detail;
    }
    private void ExtSay(string text, bool warn)
    {
        // Does nothing before the message panel exists.
        if (_extMsgBox is null) return;
        _extMsg.Text = text;
        _extMsgBox.SetResourceReference(Border.BackgroundProperty, warn ? "WarnBgBrush" : "HubOkPanelBg");
        // An empty text hides the panel, so ExtSay("", false) clears any previous message.
        _extMsgBox.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The same message is mirrored into the detail pane while it is open.
        if (ExtDetailOpen) ExtDetailSay(text, warn);
    }
    private async Task ExtInstallAsync(IReadOnlyList<BrowserExtension>? only = null)
    {
        // When `only` is null, the pick set is installed, and an empty pick set returns without a
        // message.
        if (_extBusy || _extSnap is null || (only is null && _extPicked.Count == 0)) return;
        if (!ElevationService.IsElevated)
        {
            ExtSay(L("Cần chạy EVVOVO bằng quyền quản trị để cài tiện ích.", "EVVOVO must run as administrator to install extensions."), true);
            return;
        }
        // A missing catalog model, or one whose expiry time is at or before the current Unix time,
        // blocks installing.
        if (_catalogModel is null || _catalogModel.ExpiresAt <= ApiSigner.UnixNow())
        {
            ExtSay(L("Danh mục đã hết hạn — mở lại Cài phần mềm khi có mạng.", "The catalog expired — reopen Install Software when online."), true);
            return;
        }

        // The snapshot is captured locally so the background loop keeps using the states from the
        // start, even if `_extSnap` is replaced meanwhile.
        var snap = _extSnap;
        // Splits the selection by UsesZip. For example, three picked with one ZIP build gives two
        // registry installs, one ZIP, and a busy text counting 3.
        var picked = (only?.ToList() ?? ExtCatalog.Where(c => _extPicked.Contains(c.Id)).ToList())
            .Where(e => !e.UsesZip).ToList();
        // Personal builds (ZIP) are unpacked to a folder the user loads — done after this batch.
        var zips = (only ?? ExtCatalog.Where(c => _extPicked.Contains(c.Id))).Where(e => e.UsesZip).ToList();
        _extBusy = true;
        _extBusyText = L(
            $"Đang cài {picked.Count + zips.Count} tiện ích…",
            $"Installing {picked.Count + zips.Count} extension(s)…");
        PaintExtList();

        var done = new HashSet<BrowserKind>();
        var ok = 0;
        var fail = 0;
        var installed = new List<ExtEnablePanel.Item>();
        // Target browsers for each row are worked out before the background task starts, so the
        // loop only reads this dictionary.
        var rowTargets = picked.ToDictionary(e => e.Id, ExtRowTargets);
        await Task.Run(() =>
        {
            var reg = new Win32ExtRegistry();
            foreach (var ext in picked)
            {
                var states = snap.StatesOf(ext.Id);
                // Only target browsers whose snapshot state is NotInstalled are written. A browser
                // with no recorded state is skipped, and an extension with nothing to do counts as
                // neither success nor failure.
                var need = rowTargets[ext.Id].Where(b =>
                    states.TryGetValue(b, out var st) && st == ExtBrowserState.NotInstalled).ToList();
                if (need.Count == 0) continue;
                try
                {
                    // Each extension's writes are applied separately. An exception counts that
                    // extension as failed and the loop goes on with the next one.
                    BrowserExtLogic.Apply(reg, BrowserExtLogic.InstallWrites(ext, need, snap.Is64));
                    ok++;
                    foreach (var b in need) done.Add(b);
                    installed.Add(new ExtEnablePanel.Item(ext, need));
                }
                catch (Exception ex)
                {
                    fail++;
                    Diag.Log("InstallHub", "Warn", "browserext install " + ext.Id, ex);
                }
            }
        });
        // Personal builds after the store batch, before the rescan.
        var zipFail = new List<string>();
        var zipOk = 0;
        // ZIP builds are installed one after another on the window's context, each showing its own
        // guide when it succeeds.
        foreach (var ext in zips)
        {
            // The update flag is read from the starting snapshot before unpacking, so the guide
            // can say whether this was an update.
            var update = snap.ZipOf(ext.Id) == ExtZipState.UpdateAvailable;
            try
            {
                var res = await ExtZipGuide.InstallAsync(ext);
                if (res.Ok)
                {
                    zipOk++;
                    ExtZipGuide.ShowInstalled(this, ext, res.Folder!, update);
                }
                else zipFail.Add(ext.DisplayName + ": " + L(res.Vi, res.En));
            }
            catch (Exception ex)
            {
                Diag.Log("InstallHub", "Warn", "browserext zip " + ext.Id, ex);
                zipFail.Add(L(ext.DisplayName + ": lỗi ngoài dự kiến (chi tiết trong nhật ký chẩn đoán).",
                              ext.DisplayName + ": unexpected error (details in the diagnostic log)."));
            }
        }
        // The pick set is cleared whatever the outcome: all of it for a pick-set install, or only
        // the given extensions for a targeted one.
        _extBusy = false;
        if (only is null) _extPicked.Clear();
        else foreach (var e in only) _extPicked.Remove(e.Id);

        var names = NewPcBrowserExt.BrowserNames(done);
        // The message is assembled from up to four parts, joined by newlines, for registry
        // successes, registry failures, ZIP successes and each ZIP failure.
        var msg = ok > 0
            ? L($"Đã cài {ok} tiện ích cho {names}. Lần mở {names} tới, trình duyệt sẽ hỏi bật tiện ích — bấm Bật tiện ích.",
                $"Installed {ok} extension(s) for {names}. Next time you open {names}, the browser will ask to enable them — click Enable extension.")
            : "";
        if (fail > 0) msg += (msg.Length > 0 ? "\n" : "")
            + L($"{fail} tiện ích không ghi được khoá cài (chi tiết trong nhật ký chẩn đoán).",
                $"{fail} extension(s) could not be written (details in the diagnostic log).");
        if (zipOk > 0) msg += (msg.Length > 0 ? "\n" : "")
            + L($"Đã giải nén {zipOk} tiện ích cá nhân — làm theo hộp hướng dẫn để tải vào trình duyệt.",
                $"Unpacked {zipOk} personal extension(s) — follow the guide to load them in the browser.");
        if (zipFail.Count > 0)
            msg += (msg.Length > 0 ? "\n" : "") + string.Join("\n", zipFail);
        // ZIP failures are added to the count only to choose the warning colour, after the
        // registry failure line has been written.
        fail += zipFail.Count;
        // An empty message means nothing was written and no ZIP ran, because every target browser
        // already had the extension.
        if (msg.Length == 0) msg = L("Không có tiện ích nào cần cài: các tiện ích đã chọn đã có trên trình duyệt được chọn.",
                                     "Nothing to install: the selected extensions are already in the chosen browser(s).");
        ExtSay(msg, fail > 0);
        await ExtRescanAsync();
        // After the rescan, newly installed items are merged into the enable panel if one is
        // showing. The fresh snapshot is passed so the panel sees the new states.
        ExtEnableSet(ExtEnablePanel.Accumulate(_extEnableHost.Content as ExtEnablePanel, installed, _extSnap!));
    }
    /// <summary>
    /// Any ZIP state other than Installed or UpdateAvailable is described as not installed. `have`
    /// is the version already unpacked.
    /// </summary>
    private static string ZipStateText(BrowserExtension e, ExtZipState s, string have) => s switch
    {
        ExtZipState.Installed =>
            L("Bản cá nhân (ZIP) · đã giải nén, bản " + have,
              "Personal build (ZIP) · unpacked, version " + have),
        ExtZipState.UpdateAvailable =>
            L($"Có bản mới {e.ZipVersion} (đang có {have}) — tick rồi bấm Cài để cập nhật",
              $"New version {e.ZipVersion} available (you have {have}) — tick and press Install to update"),
        _ =>
            L("Bản cá nhân (ZIP) " + e.ZipVersion + " · chưa cài · EVVOVO giải nén, bạn tự tải vào trình duyệt",
              "Personal build (ZIP) " + e.ZipVersion + " · not installed · EVVOVO unpacks it, you load it in the browser"),
    };
    private async Task ExtZipRemoveAsync(BrowserExtension e)
    {
        if (_extBusy) return;
        // The folder is resolved before the busy state is set, so the same path is deleted and
        // reported.
        var folder = ExtZipGuide.FolderOf(e);
        _extBusy = true;
        _extBusyText = L("Đang xoá bản giải nén của " + e.DisplayName + "…",
                         "Deleting the unpacked copy of " + e.DisplayName + "…");
        PaintExtList();
        var ok = await Task.Run(() => ExtZipLogic.Remove(folder));
        _extBusy = false;
        // Success clears the message and shows the removed guide. Failure warns that the folder
        // may be locked, and the list is rescanned either way.
        if (ok) { ExtSay("", false); ExtZipGuide.ShowRemoved(this, e, folder); }
        else ExtSay(L("Không xoá được thư mục " + folder + " (đang bị khoá — đóng trình duyệt rồi thử lại).",
                      "Could not delete the folder " + folder + " (locked — close the browser and try again)."), true);
        await ExtRescanAsync();
    }
    private async Task ExtRemoveAsync(BrowserKind b, string extId, string name, ExtRemoveAction act)
    {
        if (_extBusy || _extSnap is null) return;
        var browser = BrowserName(b);
        // Not removable by EVVOVO: open the browser's extensions page so the person removes it there.
        if (act == ExtRemoveAction.OpenExtensionsPage)
        {
            var url = BrowserExtLogic.ExtensionsPageUrl(b, extId);
            // An empty executable path is passed when the snapshot has no executable for this
            // browser.
            var exe = _extSnap.Exe.TryGetValue(b, out var e) ? e : "";
            // An empty page URL is treated as a failure without trying to open the browser.
            var how = url.Length > 0 ? ExtBrowserOpen.Open(b, exe, url, newWindow: true) : ExtBrowserOpen.Result.Failed;
            // The instructions depend on how the browser opened. Any result other than the two
            // named ones gets the type-the-address text, and only Failed is shown as a warning.
            ExtSay(how switch
            {
                ExtBrowserOpen.Result.BrowserOpenedUrlCopied => L(
                    $"Đã mở {browser} và chép sẵn địa chỉ {url}. Dán (Ctrl+V) vào thanh địa chỉ, nhấn Enter rồi bấm Xoá ở {name}.",
                    $"{browser} is open and {url} was copied. Paste it (Ctrl+V) into the address bar, press Enter, then click Remove on {name}."),
                ExtBrowserOpen.Result.Failed => L(
                    $"Không mở được {browser}. Mở {browser}, vào trang Tiện ích rồi xoá {name}.",
                    $"Could not open {browser}. Open {browser}, go to Extensions and remove {name}."),
                _ => L(
                    $"Đã mở {browser}. Gõ {url} vào thanh địa chỉ, nhấn Enter rồi bấm Xoá ở {name}.",
                    $"{browser} is open. Type {url} in the address bar, press Enter, then click Remove on {name}."),
            }, how == ExtBrowserOpen.Result.Failed);
            return;
        }
        // Any other action ends here without a message.
        if (act != ExtRemoveAction.DeleteRegistry) return;
        if (!ElevationService.IsElevated)
        {
            ExtSay(L("Cần chạy EVVOVO bằng quyền quản trị để gỡ tiện ích.", "EVVOVO must run as administrator to remove extensions."), true);
            return;
        }
        // Is64 is copied before the background task so the task does not read `_extSnap` itself.
        var is64 = _extSnap.Is64;
        _extBusy = true;
        _extBusyText = L($"Đang gỡ {name} khỏi {browser}…", $"Removing {name} from {browser}…");
        PaintExtList();
        var ok = await Task.Run(() =>
        {
            try { BrowserExtLogic.RemoveRegistry(new Win32ExtRegistry(), b, extId, is64); return true; }
            catch (Exception ex) { Diag.Log("InstallHub", "Warn", "browserext remove " + extId, ex); return false; }
        });
        _extBusy = false;
        ExtSay(ok
            ? L($"Đã gỡ {name} khỏi {browser}. Đóng hẳn rồi mở lại {browser} để trình duyệt gỡ tiện ích.",
                $"Removed {name} from {browser}. Close {browser} completely and reopen it so the browser removes the extension.")
            : L("Không gỡ được " + name + " (chi tiết trong nhật ký chẩn đoán).", "Could not remove " + name + " (details in the diagnostic log)."), !ok);
        // A successful removal also drops this browser and id pair from the enable panel.
        if (ok) ExtEnableDrop(new[] { (b, extId) });
        await ExtRescanAsync();
    }
    /// <summary>
    /// Wraps a new row panel in a card border, styles it for the current layout, appends it to the
    /// given panel and returns the inner panel for rows.
    /// </summary>
    private CardFlowPanel ExtRowsGroup(Panel into)
    {
        var body = new CardFlowPanel();
        var card = new Border { Child = body };
        StyleExtRowsGroup(card, body);
        into.Children.Add(card);
        return body;
    }
    // A group's card: rounded bordered panel with clipped content, dropped (transparent,
    // borderless, bleeding rows) in the grid layout.
    private void StyleExtRowsGroup(Border card, CardFlowPanel rows)
    {
        // Grid mode gives radius 0, border 0 and 4/4 vertical margins. List mode gives radius 10,
        // border 1 and an 8 bottom margin, and clips rows to the rounded card.
        var grid = GridView;
        rows.IsGrid = grid;
        card.CornerRadius = new CornerRadius(grid ? 0 : 10);
        card.BorderThickness = new Thickness(grid ? 0 : 1);
        card.Margin = new Thickness(0, grid ? 4 : 0, 0, grid ? 4 : 8);
        card.ClipToBounds = !grid;
        if (grid)
        {
            card.Background = Brushes.Transparent;
            card.BorderBrush = null;
        }
        else
        {
            // Resource references keep the card's colours following theme changes.
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        }
    }
    /// <summary>
    /// Creates a compact button whose style comes from a resource key. The local MinHeight and
    /// MinWidth of 0 take precedence over any minimum set by that style.
    /// </summary>
    private static Button ExtSmallButton(string text, string style, string name, string? tip = null)
    {
        var b = new Button
        {
            Content = text,
            Padding = new Thickness(12, 3, 12, 3),
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 12.5,
            MinHeight = 0, MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        // The automation name is set separately from the visible text, and a tooltip is added only
        // when one is given.
        AutomationProperties.SetName(b, name);
        if (!string.IsNullOrEmpty(tip)) b.ToolTip = tip;
        return b;
    }
}
