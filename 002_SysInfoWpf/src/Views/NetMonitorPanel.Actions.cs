/*
 * Code-behind actions for a network-connections tab, covering notes, firewall blocks, temporary
 * blocks, speed, quick filters, trust, signatures and per-row actions. Blocking flows from
 * ParseTarget to Vet, which drops protected or already-blocked targets, then ConfirmAndBlock, then
 * BlockKeys, which calls the firewall and records each key in both _fwKeys and the store.
 * Temporary blocks store an ISO round-trip expiry in the store entry; TempLeft reads it for
 * display, and ExpireTempBlocks later lifts expired blocks, both from this panel and from the
 * static background path. Most changes end in RefreshAll, so rows, the detail pane and the status
 * line all read the same updated state. Background work (bad-IP feed, signatures, connection and
 * process lookups) returns to the UI thread before touching rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Data;
using SysInfoWpf.Controls;
using SectionHeader = SysInfoWpf.Controls.SectionHeader;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Tab "Kết nối mạng" — giám sát lưu lượng.
/// </summary>
public sealed partial class NetMonitorPanel : UserControl
{
    private void OnManageNotes()
    {
        // Builds one list: IP notes sorted by key, then range notes sorted by key, each tagged
        // with a Kind column so the picker can show both kinds together.
        var all = _store.IpNotes.OrderBy(k => k.Key)
            .Select(k => new NetMonitorDialogs.PickRow { Kind = "IP", Key = k.Key, Note = k.Value })
            .Concat(_store.RangeNotes.OrderBy(k => k.Key)
                .Select(k => new NetMonitorDialogs.PickRow { Kind = L("DẢI", "RANGE"), Key = k.Key, Note = k.Value }))
            .ToList();

        // With no notes there is nothing to pick, so the user gets a hint instead of an empty
        // dialog.
        if (all.Count == 0)
        {
            Info(L("Chưa có ghi chú nào. Bấm vào ô “Ghi chú của tôi” trên 1 dòng để thêm.",
                   "No notes yet. Click “My note” on a row to add one."));
            return;
        }

        var chosen = NetMonitorDialogs.Pick(Host,
            L("Quản lý ghi chú", "Manage notes"),
            L("Tích các dòng muốn XOÁ ghi chú rồi bấm Xoá.", "Tick the notes to DELETE, then press Delete."),
            all, L("Xoá", "Delete"),
            new[] { L("Loại", "Type"), L("Giá trị", "Value"), L("Ghi chú", "Note"), "" });

        // A null result (dialog cancelled) and an empty selection are both treated as "delete
        // nothing".
        if (chosen == null || chosen.Count == 0)
        {
            return;
        }

        // Each picked key is removed from both the IP and the range maps without checking its
        // Kind, and Remove on a key that isn't there does nothing.
        foreach (var c in chosen)
        {
            _store.IpNotes.Remove(c.Key);
            _store.RangeNotes.Remove(c.Key);
        }
        // Notes are saved once after all removals. RefreshAll then redraws rows so deleted notes
        // disappear from the list and the detail pane.
        _store.SaveNotes();
        RefreshAll();
    }

    /// <summary>
    /// Central redraw after any state change: every row re-reads its state, then the detail pane
    /// and the status line, whose flag is true while the learning window (_learnUntil) is still
    /// open.
    /// </summary>
    private void RefreshAll()
    {
        foreach (var v in _rows)
        {
            v.Refresh();
        }
        ShowDetail();
        UpdateStatus(DateTime.Now < _learnUntil);
    }

    /// <summary>IP/dải sống sót EVVOVO tuyệt đối không chặn. Dùng chung cho 1 dòng và chọn nhiều.</summary>
    private HashSet<string> ProtectedIps()
    {
        // The set ignores case and merges gateways, DNS servers and the machine's own IPs. Vet
        // passes it to the range check so a range covering any of them is refused.
        var prot = new HashSet<string>(_self.Gateways, StringComparer.OrdinalIgnoreCase);
        prot.UnionWith(_self.Dns);
        prot.UnionWith(_self.SelfIps);
        return prot;
    }

    /// <summary>Trạng thái chặn của một IP — null nếu không bị chặn.</summary>
    private string? BlockedStatus(string ip, out bool blocked)
    {
        // blocked starts true and is cleared only at the end, so both early returns report a
        // block.
        blocked = true;
        // An exact key match is checked first, so an IP that is blocked directly and also inside a
        // blocked range reports as an IP or temporary block, not a range block.
        if (_fwKeys.Contains(ip))
        {
            // A temporary block shows its remaining time. TempLeft returns Zero rather than null
            // after expiry, so the row keeps saying "temp block" until the expiry pass removes it.
            return TempLeft(ip) is { } d
                ? L("Chặn tạm · còn " + NetMonitorLogic.FormatDuration(d, false), "Temp block · " + NetMonitorLogic.FormatDuration(d, true) + " left")
                : L("Đã chặn IP", "IP blocked");
        }
        if (_fwKeys.Any(k => IsRangeKey(k) && NetMonitorLogic.Covers(k, ip)))
        {
            return L("Chặn theo dải", "Range blocked");
        }
        blocked = false;
        return null;
    }

    /// <summary>
    /// Chặn thật. Trả về false nếu có mục không chặn được (lý do nằm trong <paramref name="fail"/>),
    /// nên hộp thoại xác nhận phải nói đúng “đã chặn bao nhiêu”.
    /// </summary>
    private bool BlockKeys(List<NetBlockTarget> todo, out List<string> fail)
    {
        // Targets are processed independently: one failure is recorded with its reason and the
        // rest are still blocked.
        fail = new List<string>();
        foreach (var t in todo)
        {
            try
            {
                // The firewall rule comes first. _fwKeys and the store are updated only if it did
                // not throw, so a failed key leaves no trace of being blocked.
                FwBlockIp(t.Key);
                _fwKeys.Add(t.Key);
                // The current note text, if any, is saved with the blocked entry.
                _store.AddBlocked(t.Key, NoteFor(t.Key)?.Text);
            }
            catch (Exception ex)
            {
                fail.Add(t.Key + ": " + Diag.Reason(ex));
            }
        }

        return fail.Count == 0;
    }

    private void UnblockKeys(IEnumerable<string> keys)
    {
        var fail = new List<string>();
        // The keys are copied to a list before the loop, so the loop body can change _fwKeys and
        // the store without disturbing the sequence being walked.
        foreach (var k in keys.ToList())
        {
            try
            {
                // As with blocking, the local set and store are changed only after the firewall
                // call succeeds, so a failed unblock keeps the key listed as blocked.
                FwUnblockIp(k);
                _fwKeys.Remove(k);
                _store.RemoveBlocked(k);
            }
            catch (Exception ex)
            {
                fail.Add(k + ": " + Diag.Reason(ex));
            }
        }

        // All failures are reported together in one warning. Successful unblocks are still shown
        // by RefreshAll.
        if (fail.Count > 0)
        {
            Warn(L("Không bỏ chặn được:\n", "Couldn't unblock:\n") + string.Join("\n", fail));
        }
        RefreshAll();
    }

    /// <summary>Chuẩn hoá đích đến + bỏ mục đụng IP sống sót. Trả về mục an toàn và lý do các mục khác.</summary>
    private List<NetBlockTarget> Vet(IEnumerable<NetBlockTarget> targets, List<string> notes)
    {
        // Returns only the targets that may be blocked. The reason for each rejected target is
        // appended to the caller's notes list, which ConfirmAndBlock later shows in its dialog.
        var go = new List<NetBlockTarget>();
        var prot = ProtectedIps();
        foreach (var t in targets)
        {
            // Keys already in _fwKeys are skipped first, so a repeat request never reaches the
            // protection checks or the firewall.
            if (_fwKeys.Contains(t.Key))
            {
                notes.Add(L(t.Key + ": đã chặn từ trước", t.Key + ": already blocked"));
                continue;
            }

            // Dải được kiểm theo luật riêng của dải; IP lẻ kiểm theo danh sách IP sống sót.
            string? why = t.IsRange
                ? NetMonitorLogic.RangeUnsafeReason(t, prot, En)
                : NetMonitorLogic.ProtectedReason(t.Key, _self.Gateways, _self.Dns, _self.SelfIps, En);

            // A non-null reason means the target touches a protected address, e.g. the gateway, so
            // it goes to notes instead of the block list.
            if (why != null)
            {
                notes.Add(t.Key + ": " + why);
            }
            else
            {
                go.Add(t);
            }
        }

        return go;
    }

    /// <summary>
    /// Đích đến đã chuẩn hoá → lọc an toàn → hộp thoại xác nhận → chặn THẬT.
    /// <paramref name="temp"/> có giá trị = chặn tạm, hết giờ tự bỏ.
    /// <para>Chặn tạm cũng phải được người dùng đồng ý — chặn nhầm cả dải là mất mạng.</para>
    /// </summary>
    private void ConfirmAndBlock(List<NetBlockTarget> targets, List<string> notes, TimeSpan? temp = null)
    {
        // When nothing survives vetting, the only output is the reasons (if any). No confirmation
        // dialog is shown for an empty block.
        var go = Vet(targets, notes);
        if (go.Count == 0)
        {
            if (notes.Count > 0)
            {
                Warn(string.Join("\n", notes));
            }
            return;
        }

        // Each range line shows how many addresses it spans, formatted with thousands separators,
        // so the user sees the scale before confirming. A single IP shows just its key.
        var labels = string.Join("\n", go.Select(t => t.IsRange
            ? L($"{t.Key}  (dải {NetMonitorLogic.AddressCount(t):N0} địa chỉ)", $"{t.Key}  (range of {NetMonitorLogic.AddressCount(t):N0} addresses)")
            : t.Key));

        var msg = L("Chặn các mục sau (cả chiều vào và ra)?\n\n" + labels + "\n\nChỉ các mục này bị chặn, không ảnh hưởng IP khác.",
                    "Block these (in and out)?\n\n" + labels + "\n\nOnly these are blocked; other IPs are not affected.");
        // A LAN warning is added if any target is on the local network.
        if (go.Any(NetMonitorLogic.IsLan))
        {
            msg += L("\n\nCó mục thuộc MẠNG NỘI BỘ: chặn có thể mất kết nối tới máy in, NAS, máy khác trong mạng.",
                     "\n\nSome items are on your LOCAL NETWORK: blocking may cut printers, NAS or other PCs.");
        }
        // Rejection reasons from Vet are appended, so the dialog shows what will and will not be
        // blocked.
        if (notes.Count > 0)
        {
            msg += "\n\n" + string.Join("\n", notes);
        }
        if (temp is { } d)
        {
            msg += L("\n\nCHẶN TẠM " + NetMonitorLogic.FormatDuration(d, false) + ": hết giờ EVVOVO tự bỏ chặn.",
                     "\n\nTEMPORARY BLOCK for " + NetMonitorLogic.FormatDuration(d, true) + ": EVVOVO unblocks automatically afterwards.");
        }
        // Every block, temporary ones included, needs explicit confirmation. Declining changes
        // nothing.
        if (!Confirm(msg))
        {
            return;
        }

        // A partial failure is reported but does not stop the rest: the targets that did block
        // still get their expiry below.
        if (!BlockKeys(go, out var fail))
        {
            Warn(L("Không chặn được:\n", "Couldn't block:\n") + string.Join("\n", fail));
        }

        if (temp is { } secs)
        {
            // The expiry is saved in round-trip "o" format, which TempLeft and ExpireTempBlocks
            // parse with RoundtripKind. For a 30-minute block, it is the current time plus 30
            // minutes.
            var until = DateTime.Now.Add(secs).ToString("o");
            foreach (var t in go)
            {
                // Only entries found in the store get the expiry. A target whose firewall call
                // threw in BlockKeys was never added there by that call.
                if (_store.Blocked.TryGetValue(t.Key, out var e))
                {
                    e.Until = until;
                }
            }
            _store.SaveBlocked();
        }
        RefreshAll();
    }

    /// <summary>Thời gian còn lại của lệnh chặn tạm; null nếu không phải chặn tạm.</summary>
    private TimeSpan? TempLeft(string key)
    {
        // No entry, or an empty Until, means a permanent block, so it returns null.
        if (!_store.Blocked.TryGetValue(key, out var e) || string.IsNullOrEmpty(e.Until))
        {
            return null;
        }

        // An unparseable Until also gives null, so the row shows a plain block instead of a bogus
        // countdown.
        if (DateTime.TryParse(e.Until, null, System.Globalization.DateTimeStyles.RoundtripKind, out var until))
        {
            var rem = until - DateTime.Now;
            // The value is clamped at zero, e.g. an expiry 2 minutes ago gives Zero, not minus 2
            // minutes.
            return rem > TimeSpan.Zero ? rem : TimeSpan.Zero;
        }

        return null;
    }

    private void CheckExpiredBlocks()
    {
        // Non-admin sessions skip expiry, since unblocking requires firewall changes.
        if (!_admin)
        {
            return;
        }
        // The panel's own store is passed, so the entries removed and saved by the static method
        // are the ones this panel displays.
        var freed = ExpireTempBlocks(_store);
        if (freed.Count == 0)
        {
            return;
        }
        foreach (var k in freed)
        {
            // _fwKeys is updated separately because the static method only changes the store.
            _fwKeys.Remove(k);
        }
        Flash(L("Hết giờ chặn tạm → đã tự bỏ chặn: " + string.Join(", ", freed),
                "Temporary block ended → unblocked: " + string.Join(", ", freed)));
        RefreshAll();
    }

    /// <summary>
    /// Bỏ mọi chặn đã quá hạn. Dùng chung cho chế độ BẢO VỆ — để dù đang tắt cửa sổ
    /// EVVOVO (chạy ngầm ở khay) thì mạng cũng được bỏ chặn ĐÚNG HẠN.
    /// <para>Nếu lệnh bỏ chặn lỗi, KHÔNG ghi là “đã bỏ” — để lần sau thử lại tiếp.</para>
    /// </summary>
    /// <param name="store">null → tự đọc từ đĩa (dành cho bảo vệ chạy ngầm).</param>
    public static List<string> ExpireTempBlocks(NetMonitorStore? store = null)
    {
        var freed = new List<string>();
        // _expireRetryAt is static, so after a failure every caller waits for the shared
        // five-minute back-off and gets an empty list until then.
        if (DateTime.Now < _expireRetryAt)
        {
            return freed;
        }

        try
        {
            // With no store passed, it loads one from disk, which lets the background protection
            // path run without the panel.
            store ??= NetMonitorStore.Load();
            var now = DateTime.Now; // chốt MỘT mốc — không lệch giữa các vòng, không DateTime.Now trong LINQ

            // Expired keys are collected into a list first because the loop removes them from
            // store.Blocked, and changing a dictionary while enumerating it throws.
            foreach (var key in store.Blocked
                                      .Where(kv => !string.IsNullOrEmpty(kv.Value.Until)
                                                 && DateTime.TryParse(kv.Value.Until, null,
                                                                      System.Globalization.DateTimeStyles.RoundtripKind, out var u)
                                                 && u <= now)
                                      .Select(kv => kv.Key)
                                      .ToList())
            {
                try
                {
                    // The store entry is removed only after the firewall unblock succeeds. A
                    // failing key stays blocked and is tried again on a later call.
                    FwUnblockIp(key);
                    store.Blocked.Remove(key);
                    freed.Add(key);
                }
                catch (Exception ex)
                {
                    // Giữ là BỊ CHẶN — KHÔNG tưởng đã bỏ; thử lại 5 phút sau.
                    _expireRetryAt = now.AddMinutes(5);
                    Diag.Log("NetMonitor", "Warn", "Bỏ chặn tạm lỗi: " + Diag.Reason(ex), ex);
                }
            }

            // The store is written only if something was freed, so a pass with no expirations does
            // not touch the disk.
            if (freed.Count > 0)
            {
                store.SaveBlocked();
            }
        }
        catch (Exception ex)
        {
            // Any failure outside the per-key loop, such as loading the store, also starts the
            // five-minute back-off and is logged silently.
            _expireRetryAt = DateTime.Now.AddMinutes(5);
            Diag.Silent("NetMonitor.Expire", ex);
        }

        return freed;
    }

    private void OnTempBlock(TimeSpan d)
    {
        if (!EnsureAdmin())
        {
            return;
        }
        var ips = SelectedIps();
        if (ips.Count == 0)
        {
            return;
        }
        // Selected IPs that ParseTarget rejects (null) are dropped silently. Cast only narrows the
        // already non-null targets to NetBlockTarget.
        var targets = ips.Select(NetMonitorLogic.ParseTarget).Where(t => t != null).Cast<NetBlockTarget>().ToList();
        // It starts with a fresh notes list and passes the duration, so the confirmation and
        // stored expiry describe a temporary block.
        ConfirmAndBlock(targets, new List<string>(), d);
    }

    // ============================== tốc độ toàn hệ thống ==============================

    /// <summary>Tốc độ tải xuống / tải lên của toàn hệ thống.</summary>
    private void UpdateSpeed()
    {
        try
        {
            long dl = 0, ul = 0;
            // Byte counters are summed over interfaces that are up, skipping loopback, so
            // local-only traffic is not counted in the system rate.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                var s = nic.GetIPStatistics();
                dl += s.BytesReceived;
                ul += s.BytesSent;
            }

            // The cumulative totals and a timestamp go to _speed. The label and sparkline change
            // only when Sample returns a pair, and the pair's two values are formatted as down and
            // up.
            if (_speed.Sample(dl, ul, DateTime.Now) is { } r)
            {
                _stSpeed.Text = "↓ " + Rate(r.Item1) + "   ↑ " + Rate(r.Item2);
                DrawSpark();
            }
        }
        catch (Exception ex)
        {
            Diag.Silent("NetMonitor.Speed", ex);
        }
    }

    /// <summary>
    /// Thresholds use 1024 steps: 500 gives "500 B/s", 1536 gives "1.5 KB/s" and 2,097,152 gives
    /// "2.0 MB/s". Negative input shows zero.
    /// </summary>
    private static string Rate(double bps)
    {
        if (bps < 0)
        {
            return "0 B/s";
        }
        if (bps < 1024)
        {
            return $"{bps:0} B/s";
        }
        if (bps < 1024 * 1024)
        {
            return $"{bps / 1024:0.0} KB/s";
        }
        return $"{bps / 1024 / 1024:0.0} MB/s";
    }

    // ============================== bộ lọc nhanh ==============================

    private void UpdateQuickCounts()
    {
        // Counts come from rows passing the base filter, without the quick chip, so each chip
        // shows how many rows it would leave if clicked.
        var listed = _rows.Where(BaseFilter()).ToList();
        foreach (var b in _quickBtns)
        {
            var q = (Quick)b.Tag;
            // Any quick value without a case here gets -1, which is passed to SetChipCount as is.
            int n = q switch
            {
                Quick.Threat => listed.Count(v => v.Risky),
                Quick.Blocked => listed.Count(v => v.Blocked),
                Quick.New => listed.Count(v => v.R.NewProgram),
                Quick.Unsigned => listed.Count(v => v.Unsigned),
                Quick.Open => listed.Count(v => v.R.Open),
                _ => -1,
            };
            SetChipCount(b, n);
        }
    }

    /// <summary>Bấm 🚫 ngay trên 1 dòng: chặn/bỏ chặn CHỈ dòng đó, không tác động chọn đa số.</summary>
    private void QuickToggleBlock(RowVm vm)
    {
        // The selection is reset to this one row because the block and unblock handlers act on the
        // current selection.
        _list.SelectedItems.Clear();
        _list.SelectedItem = vm;
        // An IP block is undone first. If the row is only app-blocked, the app block is toggled
        // instead. Otherwise the row is blocked.
        if (vm.IpBlocked)
        {
            OnUnblockSelected();
            return;
        }
        if (AppBlocked(vm))
        {
            ToggleApp(vm);
            return;
        }
        OnBlockSelected();
    }

    /// <summary>Cảnh báo dò quét liên quan tới IP này (nếu có).</summary>
    public NetScanDetector.Alert? ScanFor(string ip)
    {
        return _scan.Find(ip);
    }

    /// <summary>IP có nằm trong danh sách kho xấu công cộng không?</summary>
    public bool IsBadIp(string ip)
    {
        return _badIps.Contains(ip);
    }

    /// <summary>
    /// Lấy danh sách kho xấu: dùng bản đã có ngay (để dòng được tô từ giây đầu),
    /// RỒI mới thử tải bản mới nếu bản đã lưu đã cũ.
    /// </summary>
    private void RefreshBadIps()
    {
        // Work runs off the UI thread: the cached list is read first, and the feed is downloaded
        // only if it is stale.
        _ = Task.Run(async () =>
        {
            var cached = NetBadIpFeed.LoadCached();
            var fresh = await NetBadIpFeed.UpdateIfStaleAsync(NetMonitorService.DownloadTextAsync).ConfigureAwait(false);
            // The cache is reloaded only if a fresh download was saved. Otherwise the earlier
            // cached copy is returned.
            return fresh ? NetBadIpFeed.LoadCached() : cached;
        }).ContinueWith(t =>
        {
            // A result counts only if the task completed and has at least one range. A fault or an
            // empty list keeps the current _badIps.
            bool ok = t.Status == TaskStatus.RanToCompletion && t.Result.RangeCount > 0;
            // The next check time depends on whether any usable list exists, either the new one or
            // the one already held.
            _badIpNext = NetBadIpFeed.NextCheck(DateTime.Now, ok || _badIps.RangeCount > 0);
            if (!ok)
            {
                return;
            }
            _badIps = t.Result;
            foreach (var v in _rows)
            {
                v.Refresh();           // dòng đang hiện được TÔ lại NGAY
            }
            // This continuation runs on the captured synchronization context, so RefreshBadIps
            // must be called from the UI thread for row and status updates to be valid.
            UpdateStatus(DateTime.Now < _learnUntil);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Cộng dồn KBps của 1 chương trình (tổng mọi dòng).</summary>
    internal (double DKb, double UKb) ProgRate(string program)
    {
        // A null program name is looked up as the empty key, and unknown programs return zero
        // rates.
        return _progRate.TryGetValue(program ?? "", out var r) ? r : (0, 0);
    }

    /// <summary>Số MÁY ĐÍCH mà 1 chương trình đã liên lạc.</summary>
    public int FanOut(string program)
    {
        return _fanOut.TryGetValue(program ?? "", out var n) ? n : 0;
    }

    private void SetQuick(Quick q)
    {
        _quick = q;
        foreach (var b in _quickBtns)
        {
            // Only the chip whose tag equals q stays checked, so the chips behave as one exclusive
            // group.
            b.IsChecked = (Quick)b.Tag == q;
        }
        ApplyFilter();
    }

    // ============================== chương trình tin cậy ==============================

    public bool IsTrusted(string program)
    {
        return !string.IsNullOrEmpty(program) && _store.Trusted.Contains(program);
    }

    private void ToggleTrust(string program)
    {
        if (string.IsNullOrEmpty(program))
        {
            return;
        }
        // Remove returning true means the program was trusted, so this click undoes trust.
        // Otherwise it adds it.
        if (_store.Trusted.Remove(program))
        {
            Flash(L("Đã bỏ tin cậy " + program + " — cảnh báo hiện lại.", program + " untrusted — warnings are shown again."));
        }
        else
        {
            _store.Trusted.Add(program);
            _book.Trust(program);   // dấu ỔN ĐỊNH ngay khi tin cậy — không cần đợi gặp MỘT LẦN THỨ HAI
            // _knownDirty is raised after _book.Trust changes the book.
            _knownDirty = true;
            Flash(L("Đã tin cậy " + program + " — không cảnh báo nữa (chuột phải › Bỏ tin cậy để hoàn tác).", program + " trusted — no more warnings (right-click › Untrust to undo)."));
        }
        _store.SaveTrusted();
        RefreshAll();
    }

    // ============================== tạm dừng / gộp ==============================

    private void Flash(string msg)
    {
        _flash = msg;
        // The message is kept for eight seconds after this call.
        _flashUntil = DateTime.Now.AddSeconds(8);
        UpdateStatus(DateTime.Now < _learnUntil);
    }

    private void TogglePause()
    {
        _paused = !_paused;
        SetLabel(_btnPause, _paused ? L("Tiếp tục", "Resume") : L("Tạm dừng", "Pause"), _paused ? "\uE768" : "\uE769");
        Flash(_paused ? L("Đã tạm dừng cập nhật — bấm Tiếp tục để chạy lại", "Updates paused — press Resume to continue")
                      : L("Đang cập nhật trực tiếp", "Live updates resumed"));
    }

    private void ToggleGroup()
    {
        var view = CollectionViewSource.GetDefaultView(_rows);
        var gd = view.GroupDescriptions;
        // Grouping toggles between none and one grouping by the Program property. The button label
        // and icon follow the new state.
        if (gd.Count > 0)
        {
            gd.Clear();
        }
        else
        {
            gd.Add(new PropertyGroupDescription("Program"));
        }
        SetLabel(_btnGroup, gd.Count > 0 ? L("Bỏ gộp", "Ungroup") : L("Gộp theo chương trình", "Group by program"),
                 gd.Count > 0 ? "\uE8FD" : "\uE8A9");
    }

    // ============================== chữ ký số ==============================

    private void StartSig(string path)
    {
        // It returns early for an empty path, a signature already cached, or a path already
        // pending. HashSet.Add returning false catches a check already in flight.
        if (string.IsNullOrEmpty(path) || NetMonitorService.TryGetSignature(path, out _) || !_sigPending.Add(path))
        {
            return;
        }
        _ = Task.Run(() => NetMonitorService.Signature(path))
            .ContinueWith(_ =>
            {
                _sigPending.Remove(path);
                foreach (var v in _rows)
                {
                    // Every row with the same executable, compared without case, is refreshed,
                    // since several connections can share one program.
                    if (string.Equals(v.R.ExePath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        v.Refresh();
                    }
                }
                if (string.Equals(_detailVm?.R.ExePath, path, StringComparison.OrdinalIgnoreCase))
                {
                    ShowDetail();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // ============================== phản ứng khi chặn ==============================

    private async void OnCloseConn(RowVm vm)
    {
        if (!EnsureAdmin())
        {
            return;
        }

        // ConfigureAwait(true) resumes on the UI thread so the messages below can be shown.
        var (closed, failed) = await Task.Run(() => NetMonitorService.CloseConnections(vm.Program, vm.Ip, vm.Port)).ConfigureAwait(true);
        // Zero closed and zero failed means no matching connection remained. Zero closed with
        // failures means none of the matching connections could be closed.
        if (closed == 0 && failed == 0)
        {
            Flash(L("Kết nối này đã đóng rồi.", "This connection is already closed."));
        }
        else if (closed == 0)
        {
            Warn(L("Không ngắt được (Windows chỉ cho ngắt kết nối IPv4).", "Couldn't close it (Windows only allows closing IPv4 connections)."));
        }
        else
        {
            Flash(L($"Đã ngắt {closed} kết nối của {vm.Program} → {vm.Ip}. Chương trình có thể tự kết nối lại — muốn chặn hẳn hãy dùng Chặn.",
                    $"Closed {closed} connection(s) of {vm.Program} → {vm.Ip}. The program may reconnect — use Block to stop it for good."));
        }
    }

    private async void OnKill(RowVm vm)
    {
        var pids = await Task.Run(() => NetMonitorService.PidsFor(vm.Program, vm.Ip, vm.Port)).ConfigureAwait(true);
        if (pids.Count == 0)
        {
            Info(L("Không còn tiến trình nào giữ kết nối này.", "No process holds this connection any more."));
            return;
        }

        var exe = vm.R.ExePath;
        // An empty path is treated as a system process. The || short-circuits, so Signature is
        // never called with an empty path.
        var system = string.IsNullOrEmpty(exe) || await Task.Run(() => NetMonitorService.Signature(exe!).WindowsFile).ConfigureAwait(true);
        var msg = L($"Kết thúc tiến trình {vm.Program} (PID {string.Join(", ", pids)})?\nDữ liệu chưa lưu trong chương trình đó sẽ mất.",
                    $"End process {vm.Program} (PID {string.Join(", ", pids)})?\nUnsaved data in that program will be lost.");
        if (system)
        {
            msg += L("\n\n⚠ Đây là tiến trình HỆ THỐNG — kết thúc có thể làm Windows lỗi hoặc khởi động lại.",
                     "\n\n⚠ This is a SYSTEM process — ending it may break or restart Windows.");
        }
        if (!Confirm(msg))
        {
            return;
        }

        var fail = new List<string>();
        foreach (var pid in pids)
        {
            try
            {
                // Each PID is killed on its own so one failure (e.g. access denied or an
                // already-exited process) does not stop the others.
                using var p = Process.GetProcessById(pid);
                p.Kill();
            }
            catch (Exception ex)
            {
                fail.Add($"PID {pid}: {Diag.Reason(ex)}");
            }
        }

        if (fail.Count > 0)
        {
            Warn(L("Không kết thúc được:\n", "Couldn't end:\n") + string.Join("\n", fail));
        }
        else
        {
            Flash(L("Đã kết thúc " + vm.Program + ".", "Ended " + vm.Program + "."));
        }
    }

    private async void OnVirusTotal(RowVm vm)
    {
        var path = vm.R.ExePath;
        if (string.IsNullOrEmpty(path))
        {
            Warn(L("Không đọc được đường dẫn chương trình (tiến trình hệ thống).", "Can't read the program path (system process)."));
            return;
        }

        try
        {
            Flash(L("Đang tính mã SHA-256 của tệp…", "Computing the file's SHA-256…"));
            // The hash is computed off the UI thread, and only the hash goes into the VirusTotal
            // file-page address that is opened.
            var hash = await Task.Run(() => NetMonitorService.Sha256(path)).ConfigureAwait(true);
            ShellLaunch.Open("https://www.virustotal.com/gui/file/" + hash);
        }
        catch (Exception ex)
        {
            Warn(Diag.Reason(ex));
        }
    }

    private void OnOpenFolder(RowVm vm)
    {
        if (string.IsNullOrEmpty(vm.R.ExePath))
        {
            Warn(L("Không đọc được đường dẫn chương trình (tiến trình hệ thống).", "Can't read the program path (system process)."));
            return;
        }

        ShellLaunch.SelectInExplorer(vm.R.ExePath!);
    }
}
