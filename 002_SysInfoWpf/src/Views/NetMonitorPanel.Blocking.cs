/*
 * These handlers block and unblock addresses, ranges and programs for the network monitor panel.
 * They gather targets from the selected rows, typed input, website names or the saved store, ask
 * the user to confirm, and then pass firewall keys to shared helpers such as ConfirmAndBlock,
 * BlockKeys and UnblockKeys. They share _fwKeys (the IP and range keys now in the firewall),
 * _blockedApps (normalized program paths) and _store, and update the first two where a firewall
 * change is made here. BuildMenu builds a row's right-click menu from that row's current state and
 * wires each entry to these handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

public sealed partial class NetMonitorPanel : UserControl
{
    // ---------------- Thao tác ----------------

    /// <summary>Chặn toàn bộ IP đang chọn. Chọn nhiều dòng (giữ Ctrl/Shift) rồi chặn một lần.</summary>
    private void OnBlockSelected()
    {
        if (!EnsureAdmin()) return;
        var ips = SelectedIps();
        if (ips.Count == 0) { Info(L("Chọn 1 hoặc nhiều dòng trong bảng trước (giữ Ctrl / Shift để chọn nhiều).",
            "Select one or more rows first (hold Ctrl / Shift for several).")); return; }
        // Selected IPs that ParseTarget rejects are dropped without notice, so the confirm step
        // may list fewer targets than rows selected. The ! only tells nullable analysis that the
        // filter has already removed nulls.
        var targets = ips.Select(NetMonitorLogic.ParseTarget).Where(t => t != null).ToList();
        // An empty warning list is passed because nothing was typed by the user, so there is
        // nothing invalid to report.
        ConfirmAndBlock(targets!, new List<string>());
    }

    private void OnUnblockSelected()
    {
        if (!EnsureAdmin()) return;
        var ips = SelectedIps();
        if (ips.Count == 0) { Info(L("Chọn 1 hoặc nhiều dòng trong bảng trước (giữ Ctrl / Shift để chọn nhiều).",
            "Select one or more rows first (hold Ctrl / Shift for several).")); return; }

        // An IP that has its own key is handled by that key alone, so a range that also covers it
        // is not offered and stays in place.
        var ipHits = ips.Where(_fwKeys.Contains).ToList();                          // chặn chính xác IP này
        // Một dải trùng nhiều IP đang chọn chỉ cần xuất hiện MỘT lần — gom trước khi hiện hộp thoại.
        var rangeOnly = ips.Where(ip => !_fwKeys.Contains(ip))
            .SelectMany(ip => _fwKeys.Where(k => IsRangeKey(k) && NetMonitorLogic.Covers(k, ip)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();                   // IP bị chặn qua dải
        // Returns before any prompt when no selected IP matches either an exact key or a covering
        // range.
        if (ipHits.Count == 0 && rangeOnly.Count == 0)
            { Info(L("Các IP đã chọn không bị chặn.", "The selected IPs aren't blocked.")); return; }

        var toRemove = new List<string>(ipHits);
        // If the user declines the range prompt, the exact hits are still unblocked. If there were
        // no exact hits, UnblockKeys receives an empty list.
        if (rangeOnly.Count > 0 && Confirm(L("Các IP đã chọn thuộc dải đang bị chặn:\n\n" + string.Join("\n", rangeOnly)
            + "\n\nBỏ chặn CẢ DẢI này?",
            "The selected IPs are in blocked ranges:\n\n" + string.Join("\n", rangeOnly)
            + "\n\nUnblock the WHOLE ranges?")))
            toRemove.AddRange(rangeOnly);
        UnblockKeys(toRemove);
    }

    /// <summary>
    /// prefill seeds the input box. Entries that ParseTargets cannot read go into invalid, and bare
    /// website names go into names. Neither kind is blocked; both are only reported as warnings
    /// next to the confirm.
    /// </summary>
    private void OnManualBlock(string prefill)
    {
        if (!EnsureAdmin()) return;
        var input = NetMonitorDialogs.Input(Host!, L("Chặn IP / dải IP nhập tay", "Block IP / range manually"),
            L("Nhập IP hoặc DẢI IP cần chặn. Ví dụ:\n  1.2.3.4   |   192.138.*   |   192.138.0.0/16   |   10.0.0.1-10.0.0.50\n" +
              "Nhiều mục: mỗi mục một dòng, hoặc ngăn cách bằng dấu cách, phẩy, chấm phẩy. Dải IP chỉ hỗ trợ IPv4.",
              "Type the IPs or IP RANGES to block. Examples:\n  1.2.3.4   |   192.138.*   |   192.138.0.0/16   |   10.0.0.1-10.0.0.50\n" +
              "Several items: one per line, or separated by spaces, commas, semicolons. Ranges are IPv4 only."),
            prefill, true, L("Chặn", "Block"));
        // A cancelled or blank input ends here, before any parsing or warnings.
        if (string.IsNullOrWhiteSpace(input)) return;

        // Nhận cả dải IP — đây là cách chặn cả nhóm bot thay vì chặn từng IP một.
        var targets = NetMonitorLogic.ParseTargets(input, out var invalid, out var names);
        var warn = new List<string>();
        if (invalid.Count > 0) warn.Add(L("Không hợp lệ (bỏ qua): ", "Invalid (skipped): ") + string.Join(", ", invalid));
        if (names.Count > 0)   warn.Add(L("Tên trang web chỉ dùng để Bỏ chặn (IP của trang hay đổi): ",
            "Website names are for Unblock only (their IPs change): ") + string.Join(", ", names));
        // targets may be empty when every item was invalid or a name. The call is still made so
        // that the warnings reach ConfirmAndBlock.
        ConfirmAndBlock(targets, warn);
    }

    // Bỏ chặn theo TÊN TRANG: tra ra IP của trang rồi bỏ chặn mọi mục (IP đơn / dải) đang chặn chính IP đó.
    private async Task OnUnblockWebAsync(string prefill)
    {
        if (!EnsureAdmin()) return;
        var input = NetMonitorDialogs.Input(Host!, L("Bỏ chặn trang web", "Unblock website"),
            L("Nhập tên trang web cần bỏ chặn (vd example.com hoặc https://example.com/).\n" +
              "Nhiều trang: mỗi trang một dòng, hoặc ngăn cách bằng dấu cách, phẩy, chấm phẩy.\n" +
              "EVVOVO tìm IP của trang và bỏ chặn các IP / dải IP đang chặn nó.",
              "Type the website to unblock (e.g. example.com or https://example.com/).\n" +
              "Several sites: one per line, or separated by spaces, commas, semicolons.\n" +
              "EVVOVO finds the site's IPs and unblocks the IPs / ranges blocking it."),
            prefill, true, L("Tìm & bỏ chặn", "Find & unblock"));
        if (string.IsNullOrWhiteSpace(input)) return;

        // Uses the same separators as the manual block box and drops anything CleanDomain rejects.
        // Distinct uses default string equality, so duplicates that differ only in case collapse
        // only if CleanDomain already folds case.
        var domains = input.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(NetMonitorLogic.CleanDomain).Where(d => d != null).Distinct().ToList();
        if (domains.Count == 0) { Warn(L("Không có tên trang web hợp lệ.", "No valid website name.")); return; }

        // Keyed by firewall key, so a range that covers several found IPs or several sites appears
        // once. A later site overwrites the label of an earlier site for the same key.
        var hits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // key chặn -> trang nào
        var seen = new List<string>();    // "domain → ip" đã tìm được
        var noRes = new List<string>();   // trang không tra được

        // Sites are resolved one after another with await. The UI thread stays free, but the total
        // wait grows with the number of sites.
        foreach (var d in domains)
        {
            // The case-insensitive set keeps an address found by DNS and in several log records
            // from being checked twice. Log records add their IP when their domain is the site
            // itself or ends in "." plus the site: cdn.example.com matches example.com, but
            // notexample.com does not.
            var ips = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Any resolution failure is swallowed, so the connection log becomes the only source
            // of addresses for that site.
            try { foreach (var a in await Dns.GetHostAddressesAsync(d!)) ips.Add(a.ToString()); }
            catch { /* không phân giải được thì dựa vào log */ }

            // Log kết nối cũng biết IP của trang (kể cả tên miền con).
            foreach (var r in _book.Records)
                if (!string.IsNullOrEmpty(r.Domain) && (string.Equals(r.Domain, d, StringComparison.OrdinalIgnoreCase)
                    || r.Domain.EndsWith("." + d, StringComparison.OrdinalIgnoreCase)))
                    ips.Add(r.Ip);

            // A site with no address from either source is listed as unresolved, and the remaining
            // sites are still processed.
            if (ips.Count == 0) { noRes.Add(d!); continue; }
            foreach (var ip in ips)
            {
                seen.Add(d + " → " + ip);
                // Every firewall key is tested against every found IP, so exact IP keys and
                // covering ranges are both collected.
                foreach (var key in _fwKeys)
                    if (NetMonitorLogic.Covers(key, ip)) hits[key] = d + " (" + ip + ")";
            }
        }

        // When nothing matched, the message shows up to 20 "domain → ip" lines plus the unresolved
        // sites, to help explain why no key matched.
        if (hits.Count == 0)
        {
            var msg = L("Không tìm thấy IP / dải IP nào đang chặn các trang này.", "No blocked IP / range matches these sites.");
            if (seen.Count > 0) msg += L("\n\nIP đã tìm được:\n", "\n\nIPs found:\n") + string.Join("\n", seen.Take(20));
            if (noRes.Count > 0) msg += L("\n\nKhông phân giải được tên miền:\n", "\n\nCouldn't resolve:\n") + string.Join("\n", noRes);
            Info(msg);
            return;
        }

        var list = string.Join("\n", hits.Select(h => h.Key + "   (" + h.Value + ")"));
        var ask = L("Sẽ bỏ chặn các mục sau:\n\n" + list, "These will be unblocked:\n\n" + list);
        // Adds a separate warning when any chosen key is a range, because removing it unblocks
        // more than this site.
        if (hits.Keys.Any(IsRangeKey)) ask += L("\n\nMục là DẢI IP sẽ bỏ chặn CẢ DẢI.", "\n\nRange items unblock the WHOLE range.");
        if (noRes.Count > 0) ask += L("\n\nKhông phân giải được: ", "\n\nCouldn't resolve: ") + string.Join(", ", noRes);
        if (!Confirm(ask + L("\n\nTiếp tục?", "\n\nContinue?"))) return;
        // Only the keys are passed on; the site labels exist only for the prompt.
        UnblockKeys(hits.Keys);
    }

    // Toàn bộ EVVOVO đang chặn — để bỏ chặn hàng loạt mà không phải tìm lại từng IP.
    private void OnBlockedList()
    {
        if (_fwKeys.Count == 0 && _blockedApps.Count == 0)
            { Info(L("Chưa chặn IP / dải IP / chương trình nào.", "No IP / range / program blocked yet.")); return; }

        var kindApp = L("CHƯƠNG TRÌNH", "PROGRAM");

        // Single IPs sort before ranges, then by key ignoring case. Program rows follow in their
        // own case-insensitive order.
        var rows = _fwKeys.OrderBy(k => IsRangeKey(k) ? 1 : 0).ThenBy(k => k, StringComparer.OrdinalIgnoreCase)
            .Select(k =>
            {
                // entry is null for a key that is in the firewall but missing from the saved
                // store. In that case the time falls back to empty and the note falls back to
                // NoteFor.
                _store.Blocked.TryGetValue(k, out var entry);
                var time = entry?.Time ?? "";
                // A remaining duration is appended only when TempLeft returns one. Each language
                // gets its own wording of the duration.
                var left = TempLeft(k);
                if (left is { } rest) time += L("  (chặn tạm, còn " + NetMonitorLogic.FormatDuration(rest, false) + ")",
                    "  (temp, " + NetMonitorLogic.FormatDuration(rest, true) + " left)");
                // Range rows show the number of addresses that AddressCount gives, formatted with
                // group separators. The description is taken from the store cache first, then from
                // _descMem, and is empty when neither has it.
                return new NetMonitorDialogs.PickRow
                {
                    Kind = IsRangeKey(k) ? L($"DẢI ({NetMonitorLogic.AddressCount(NetMonitorLogic.ParseTarget(k)):N0} IP)",
                                             $"RANGE ({NetMonitorLogic.AddressCount(NetMonitorLogic.ParseTarget(k)):N0} IPs)") : "IP",
                    Key = k,
                    Note = (entry?.Note.Length > 0 ? entry.Note : NoteFor(k)?.Text) ?? "",
                    Desc = NetMonitorLogic.DisplayDesc((_store.DescCache.TryGetValue(k, out var d) ? d
                           : _descMem.TryGetValue(k, out var dm) ? dm : ""), LanguageManager.IsEnglish),
                    Time = time,
                };
            }).Concat(_blockedApps.OrderBy(a => a, StringComparer.OrdinalIgnoreCase).Select(a => new NetMonitorDialogs.PickRow
            {
                Kind = kindApp, Key = a,
                Desc = L("Chặn mọi kết nối của chương trình (vào + ra)", "All connections of the program blocked (in + out)"),
            })).ToList();
        // The picker returns the ticked rows. Null or empty is treated as cancel.
        var picked = NetMonitorDialogs.Pick(Host!, L("Danh sách đã chặn (" + rows.Count + ")",
                "Blocked list (" + rows.Count + ")"),
            L("Mọi IP, dải IP và chương trình EVVOVO đang chặn. Tích các mục muốn BỎ CHẶN (gõ ô tìm để lọc) rồi bấm Bỏ chặn.",
              "Every IP, range and program EVVOVO is blocking. Tick the items to UNBLOCK (type in the search box to filter), then press Unblock."),
            rows, L("Bỏ chặn mục đã chọn", "Unblock selected"),
            L("Loại", "Type"), L("IP / dải / chương trình", "IP / range / program"), L("Ghi chú", "Note"),
            L("Mô tả", "Description"), L("Chặn lúc", "Blocked at"));
        if (picked == null || picked.Count == 0) return;
        // Admin rights are checked only after picking, so the list can be viewed without them.
        if (!EnsureAdmin()) return;

        // Bỏ chặn chương trình — bỏ rule vào + ra của từng đường dẫn ngay ở đây.
        var apps = picked.Where(r => r.Kind == kindApp).Select(r => r.Key).ToList();
        // Program rows are recognised by their Kind, which matches the localized label in kindApp.
        // Every other ticked row is passed on as an IP or range key.
        if (apps.Count > 0)
        {
            try
            {
                // Firewall rules are matched through PathsEqual, so a stored path and a rule path
                // match by normalized form rather than as raw strings.
                FwUnblockApps(n => apps.Any(a => FirewallBlockerLogic.PathsEqual(n, a)));
                // Programs leave _blockedApps only if FwUnblockApps did not throw. If it throws,
                // the warning is shown and the IP keys are still unblocked below.
                foreach (var a in apps) _blockedApps.Remove(a);
            }
            catch (Exception ex) { Warn(Diag.Reason(ex)); }
        }
        UnblockKeys(picked.Where(r => r.Kind != kindApp).Select(r => r.Key));
    }

    /// <summary>So danh sách đã lưu với luật Firewall EVVOVO rồi, khi được đồng ý,
    /// chặn thêm những mục lỡ mất và bỏ chặn cái đang chặn mà danh sách không có.</summary>
    private void OnSync()
    {
        // Fmt shows at most 15 indented keys, followed by a count of the rest. For example, 18
        // keys give 15 lines plus a line saying 3 more.
        string Fmt(List<string> l) => string.Join("\n", l.Take(15).Select(k => "  " + k))
            + (l.Count > 15 ? L($"\n  ... và {l.Count - 15} mục nữa", $"\n  ... and {l.Count - 15} more") : "");
        if (!EnsureAdmin()) return;

        // add holds saved keys that are missing from the firewall; stale holds firewall keys that
        // are not in the saved list.
        var (add, stale) = NetBlockSync.Diff(_store.Blocked.Keys, _fwKeys);
        if (add.Count == 0 && stale.Count == 0)
            { Info(L($"Firewall đã khớp với danh sách đã lưu ({_store.Blocked.Count} mục).",
                $"Firewall matches the saved list ({_store.Blocked.Count} items).")); return; }

        var msg = L("Đồng bộ Firewall theo danh sách đã lưu:\n", "Sync the Firewall with the saved list:\n");
        if (add.Count > 0)
            msg += L($"\nSẼ CHẶN THÊM ({add.Count}):\n", $"\nWILL BLOCK ({add.Count}):\n") + Fmt(add) + "\n";
        if (stale.Count > 0)
            msg += L($"\nSẼ BỎ CHẶN ({stale.Count}) — đang chặn nhưng không có trong danh sách:\n",
                $"\nWILL UNBLOCK ({stale.Count}) — blocked but not in the list:\n") + Fmt(stale) + "\n";
        if (!Confirm(msg + L("\nTiến hành đồng bộ?", "\nSync now?"))) return;

        var deny = new List<string>();
        // Keys that ParseTarget cannot read are dropped before Vet. Vet returns the targets
        // allowed to proceed and collects the refused ones in deny.
        var ok = Vet(add.Select(NetMonitorLogic.ParseTarget).Where(t => t != null).ToList()!, deny);
        // failed starts with BlockKeys' failures, and the stale loop below appends its own.
        BlockKeys(ok, out var failed);
        foreach (var key in stale)
        {
            // A stale key leaves _fwKeys only after its firewall rule is removed, so a failing key
            // stays listed for the next sync.
            try { FwUnblockIp(key); _fwKeys.Remove(key); }
            catch (Exception ex) { failed.Add(key + ": " + Diag.Reason(ex)); }
        }
        // deny is merged into failed only after this count, so refused items do not lower it.
        // Example: 4 vetted plus 2 stale minus 1 failure gives 5.
        var done = ok.Count + stale.Count - failed.Count;
        var head = L($"Đã đồng bộ xong: {done} mục.", $"Sync done: {done} items.");
        failed.AddRange(deny);
        if (failed.Count > 0) Warn(head + L("\n\nKhông xử lý được:\n", "\n\nCouldn't process:\n") + string.Join("\n", failed));
        else Info(head);
        RefreshAll();
    }

    // Chặn / bỏ chặn CHƯƠNG TRÌNH. Danh sách nhớ đường dẫn đã chuẩn hóa; bỏ chặn so đường dẫn
    // theo dạng chuẩn chứ không theo chuỗi.
    private void ToggleApp(RowVm vm)
    {
        if (!EnsureAdmin()) return;
        // The path is checked for null or empty just below, before any firewall call.
        var path = vm.R.ExePath!;
        if (string.IsNullOrEmpty(path)) { Warn(L("Không đọc được đường dẫn chương trình (tiến trình quyền cao).",
            "Can't read the program path (elevated process).")); return; }
        try
        {
            // _blockedApps holds normalized paths, so the membership test and removal use norm,
            // while the firewall calls receive the raw path.
            var norm = FirewallBlockerLogic.NormalizePath(path);
            if (_blockedApps.Contains(norm))
            {
                FwUnblockApps(n => FirewallBlockerLogic.PathsEqual(n, path));
                _blockedApps.Remove(norm);
            }
            else
            {
                // A path under the Windows folder gets an extra confirm before the normal one. The
                // test is a case-insensitive prefix match on the path.
                var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (!string.IsNullOrEmpty(win) && path.StartsWith(win, StringComparison.OrdinalIgnoreCase))
                    if (!Confirm(L("Đây là tiến trình HỆ THỐNG (trong C:\\Windows). Chặn có thể gây lỗi Windows. Vẫn chặn?",
                        "This is a SYSTEM process (in C:\\Windows). Blocking may break Windows. Block anyway?"))) return;
                if (!Confirm(L("Chặn chương trình “" + vm.Program + "” truy cập mạng (cả ra và vào, mọi IP)?\n" + path,
                    "Block program \"" + vm.Program + "\" from the network (in and out, all IPs)?\n" + path))) return;
                FwBlockApp(path);
                _blockedApps.Add(norm);
            }
            // The refresh runs only when the chosen branch finished. An exception from either
            // branch is shown as a warning, and the refresh is skipped.
            RefreshAll();
        }
        catch (Exception ex) { Warn(Diag.Reason(ex)); }
    }

    // ---------------- Menu ngữ cảnh ----------------

    private ContextMenu BuildMenu(RowVm vm)
    {
        // A fresh menu is built on each call from the row's current state. n counts the selected
        // rows and decides whether entries are worded for one IP or for several.
        var m = new ContextMenu();
        int n = _list.SelectedItems.Count;
        void Sep() => m.Items.Add(new Separator());
        // P adds a clickable entry straight to the menu, M makes a submenu header with no action,
        // and Add attaches an entry under a header.
        void P(string text, string? icon, Action onClick, bool bold = false) => m.Items.Add(MenuEntry(text, icon, onClick, bold));
        MenuItem M(string text, string? icon) => MenuEntry(text, icon, null, false);
        static void Add(MenuItem parent, MenuItem child) => parent.Items.Add(child);

        P(L("Xem chi tiết", "View details"), "\uE946", () => ShowDetails(vm), bold: true);
        P(L("Mở trang web (tự chọn http/https)", "Open website (auto http/https)"), "\uE774", () => OpenIp(vm, "auto"));
        var openWith = M(L("Mở bằng", "Open with"), null);
        // The two scheme entries open the row's domain and fall back to the bare IP when the row
        // has no domain.
        Add(openWith, MenuEntry("https://", null, () => Process.Start(new ProcessStartInfo("https://" + (vm.Domain ?? vm.Ip)) { UseShellExecute = true }), false));
        Add(openWith, MenuEntry("http://", null, () => Process.Start(new ProcessStartInfo("http://" + (vm.Domain ?? vm.Ip)) { UseShellExecute = true }), false));
        Add(openWith, MenuEntry(L("ipinfo.io (xem tổ chức sở hữu IP)", "ipinfo.io (see who owns the IP)"), null, () => OpenUrl("https://ipinfo.io/" + vm.Ip), false));
        Add(openWith, MenuEntry(L("Whois (thông tin đăng ký IP)", "Whois (IP registration)"), null, () => OpenUrl("https://bgp.he.net/ip/" + vm.Ip), false));
        m.Items.Add(openWith);
        Sep();

        // Whether the entry says block or unblock depends only on the clicked row's IpBlocked
        // flag, but both handlers act on every selected row.
        if (vm.IpBlocked) P(n > 1 ? L("Bỏ chặn " + n + " IP đang chọn", "Unblock " + n + " selected IPs") : L("Bỏ chặn IP " + vm.Ip, "Unblock IP " + vm.Ip), "\uE785", OnUnblockSelected);
        else P(n > 1 ? L("Chặn " + n + " IP đang chọn", "Block " + n + " selected IPs") : L("Chặn IP " + vm.Ip, "Block IP " + vm.Ip), "\uE72E", OnBlockSelected);

        // When DefaultRange returns null, neither the range-block entry nor the range-note entry
        // below is added.
        var def = NetNotes.DefaultRange(vm.Ip);
        if (def != null)
            P(L("Chặn cả dải " + def + "…", "Block the whole range " + def + "…"), "\uE72E", () =>
            ConfirmAndBlock(new List<NetBlockTarget> { NetMonitorLogic.ParseTarget(def)! }, new List<string>()));

        P(AppBlocked(vm) ? L("Bỏ chặn chương trình " + vm.Program, "Unblock program " + vm.Program) : L("Chặn chương trình " + vm.Program + " (mọi IP)…", "Block program " + vm.Program + " (all IPs)…"), "\uE7BA", () => ToggleApp(vm));

        if (!string.IsNullOrEmpty(vm.Domain))
            P(L("Bỏ chặn trang " + vm.Domain + "…", "Unblock site " + vm.Domain + "…"), "\uE785", () => _ = OnUnblockWebAsync(vm.Domain!));

        // Temporary blocks are offered only while the row is not already blocked.
        if (!vm.Blocked)
        {
            var temp = M(L("Chặn tạm thời (tự bỏ chặn khi hết giờ)", "Block temporarily (auto-unblocks)"), "\uE916");
            // Each lambda captures its own loop value d, so every entry blocks for its own
            // duration. It goes through ConfirmAndBlock with the row's single IP.
            foreach (var (d, label) in new[] { (TimeSpan.FromMinutes(15), L("15 phút", "15 minutes")),
                                               (TimeSpan.FromHours(1), L("1 giờ", "1 hour")),
                                               (TimeSpan.FromHours(8), L("8 giờ", "8 hours")),
                                               (TimeSpan.FromDays(1), L("24 giờ", "24 hours")) })
                Add(temp, MenuEntry(label, null, () => ConfirmAndBlock(new List<NetBlockTarget> { NetMonitorLogic.ParseTarget(vm.Ip)! },
                    new List<string>(), temp: d), false));
            m.Items.Add(temp);
        }

        Sep();
        // The close entry appears only while the record is still open.
        if (vm.R.Open) P(L("Ngắt kết nối ngay", "Close connection now"), "\uE711", () => OnCloseConn(vm));
        P(L("Kết thúc tiến trình " + vm.Program + "…", "End process " + vm.Program + "…"), "\uE74D", () => OnKill(vm));
        {
            var pg = M(L("Chương trình", "Program"), "\uE7C3");
            Add(pg, MenuEntry(L("Mở thư mục chứa tệp", "Open file location"), "\uE838", () => OnOpenFolder(vm), false));
            Add(pg, MenuEntry(L("Kiểm tra trên VirusTotal (gửi mã băm, không gửi tệp)", "Check on VirusTotal (sends the hash, not the file)"), "\uE721", () => OnVirusTotal(vm), false));
            Add(pg, MenuEntry(L("Tìm tên chương trình trên Google", "Search the program on Google"), "\uE774",
                () => OpenUrl("https://www.google.com/search?q=" + Uri.EscapeDataString(vm.Program + " windows process")), false));
            m.Items.Add(pg);
        }
        Sep();
        P(L("Ghi chú cho IP này…", "Note for this IP…"), "\uE70F", () => EditNote(vm));
        if (def != null) P(L("Ghi chú cho dải " + def + "…", "Note for range " + def + "…"), "\uE70F", () => EditRangeNote(vm));
        Sep();
        P(L("Chỉ xem chương trình " + vm.Program, "Show only " + vm.Program), "\uE71C", () => _filter.Text = vm.Program);
        if (!string.IsNullOrEmpty(vm.Domain))
            P(L("Chỉ xem tên miền " + vm.Domain, "Show only " + vm.Domain), "\uE71C", () => _filter.Text = vm.Domain!);
        // The clear-filter entry appears only when a filter is set.
        if (!string.IsNullOrEmpty(_filter.Text)) P(L("Bỏ lọc", "Clear filter"), "\uE894", () => _filter.Text = "");

        Sep();
        {
            var copy = M(L("Copy", "Copy"), "\uE8C8");
            Add(copy, MenuEntry("IP", null, () => CopyText(vm.Ip), false));
            if (!string.IsNullOrEmpty(vm.Domain)) Add(copy, MenuEntry(L("Tên miền", "Domain"), null, () => CopyText(vm.Domain!), false));
            if (!string.IsNullOrEmpty(vm.R.ExePath)) Add(copy, MenuEntry(L("Đường dẫn chương trình", "Program path"), null, () => CopyText(vm.R.ExePath!), false));
            // Copies the organisation and location from ParseDesc joined by a space and trimmed,
            // so an empty part leaves no stray space at the ends.
            Add(copy, MenuEntry(L("Mô tả (tổ chức / vị trí)", "Description (owner / location)"), null, () => CopyText(NetMonitorLogic.ParseDesc(vm.R.Desc) is var d ? (d.Org + " " + d.Location).Trim() : ""), false));
            m.Items.Add(copy);
        }

        // Tin cậy = tắt cảnh báo; cung cấp luôn chiều ngược lại
        bool trusted = IsTrusted(vm.Program);
        // The trust entry appears when the program is already trusted, is tagged as new, or has a
        // threat level of Caution or higher. The one entry toggles in both directions.
        if (trusted || vm.R.NewProgram || vm.Threat.Level >= ThreatLevel.Caution)
        {
            Sep();
            P(trusted ? L("Bỏ tin cậy " + vm.Program + " (hiện lại cảnh báo)", "Untrust " + vm.Program + " (show warnings again)")
                      : L("Tin cậy " + vm.Program + " (bỏ nhãn lạ, không cảnh báo nữa)", "Trust " + vm.Program + " (remove new tag, no more warnings)"),
                trusted ? "" : "", () => ToggleTrust(vm.Program));
        }

        return m;
    }
}
