using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Network monitoring panel: list of all TCP connections + traffic stats +
/// firewall blocking + notes + intrusion detection.
/// </summary>
public sealed partial class NetMonitorPanel : UserControl
{
    // ================================================================ Poll

    private async Task TickAsync()
    {
        // A tick can fire again while the previous one is still awaiting the background read; this
        // flag drops the overlapping tick. It is reset in finally, so an exception never leaves
        // the poll stuck.
        if (_busy) return;
        _busy = true;

        try
        {
            var now = DateTime.Now;
            bool needDns = (now - _lastDns).TotalSeconds >= 3;
            // !_seeded forces a firewall read on the first tick, so SeedBlockList runs right away
            // instead of waiting 5 s.
            bool needFw = (now - _lastFw).TotalSeconds >= 5 || !_seeded;

            // Reading the DNS cache + connection table + firewall runs on a thread-pool
            // thread, so the UI thread just waits.
            var probes = new List<(string proto, int ip, int port, bool listening)>();
            // probes is filled on the worker thread and only read after the await, so the UI
            // thread never touches it while it is being written.
            var (tcp, dns, fw, apps, self) = await System.Threading.Tasks.Task.Run(() =>
            {
                Dictionary<string, string>? d = needDns ? NetMonitorService.ReadDnsCache() : null;
                var c = NetMonitorService.ReadConnections(probes);
                HashSet<string>? f = null; HashSet<string>? a = null;
                NetMonitorService.SelfNet? s = null;
                if (needFw)
                {
                    // A failed firewall read leaves f or a null, and ApplySnapshot then keeps the
                    // previous sets rather than clearing them.
                    try { f = FirewallBlockerService.ListBlockedIps(); } catch { }
                    try { a = new HashSet<string>(
                              FirewallBlockerService.ReadOwnRules()
                                  .Where(r => r.Enabled && r.Action == FirewallBlockerLogic.ActBlock
                                              && !string.IsNullOrWhiteSpace(r.ApplicationName))
                                  .Select(r => FirewallBlockerLogic.NormalizePath(r.ApplicationName!)),
                              StringComparer.OrdinalIgnoreCase); } catch { }
                    s = NetMonitorService.ReadSelfNet();
                }
                return (c, d, f, a, s);
            }).ConfigureAwait(true);
            // Bad IP feed: refreshed in the background when due; no need to wait for it
            // before painting the frame.
            if (now >= _badIpNext)
            {
                // The next check time is moved forward before the refresh starts, so a slow
                // refresh is not started again on every tick.
                _badIpNext = NetBadIpFeed.NextCheck(now, true);
                RefreshBadIps();
            }
            // ConfigureAwait(true) on the Task.Run brings execution back to the UI thread, which
            // ApplySnapshot requires.
            ApplySnapshot(tcp, probes, dns, fw, apps, self, now, needFw);
        }
        catch (Exception ex) { Diag.Log("NetMonitor", "Warn", "Quét lỗi: " + Diag.Reason(ex), ex); }
        finally { _busy = false; }
    }

    /// <summary>Data is read; this part MUTATES _rows and stays on the UI thread (thread affinity).</summary>
    private void ApplySnapshot(List<NetConnection> tcp,
        List<(string proto, int ip, int port, bool listening)> probes,
        Dictionary<string, string>? dns, HashSet<string>? fw, HashSet<string>? apps,
        NetMonitorService.SelfNet? self, DateTime now, bool needFw)
    {
        // _lastDns only moves when the cache was actually read, which keeps DNS reads about 3 s
        // apart.
        if (dns != null) { _dns = dns; _lastDns = now; }
        if (self != null) _scan.OnLink = self.OnLinkV6;

        var conns = NetTableParser.Visible(tcp, probes, _scan, now);

        UpdateRates(conns, now);

        int v4 = conns.Count(c => !c.V6), v6 = conns.Count - v4;
        int inbound = conns.Count(c => c.Inbound);                    // connections FROM OUTSIDE INTO this machine
        _ipMix = L($"IPv4 {v4} · IPv6 {v6}" + (inbound > 0 ? $" · {inbound} kết nối VÀO máy" : ""),
                   $"IPv4 {v4} · IPv6 {v6}" + (inbound > 0 ? $" · {inbound} inbound" : ""));

        if (needFw)
        {
            if (fw  != null) _fwKeys      = fw;
            if (apps != null) _blockedApps = apps;
            if (self != null) _self        = self;
            // This is set even when both firewall reads failed, so a failing firewall is retried
            // every 5 s, not on every tick.
            _lastFw = now;
            SeedBlockList();
        }

        // ---- update the records ----
        var items = NetTableParser.Items(conns, _dns);

        bool learning = now < _learnUntil;                       // first launch only
        var res = _book.Merge(items, now, learning, 5000);
        if (res.KnownChanged) _knownDirty = true;

        // _vmByKey and _rows must stay in step: a row leaves the grid only through its key.
        foreach (var rec in res.Removed)
            if (_vmByKey.Remove(rec.Key, out var gone)) _rows.Remove(gone);

        // Only the last added row is kept; it is used only to decide whether to scroll to the end.
        RowVm? added = null;
        foreach (var rec in res.Added)
        {
            rec.Desc = DescFor(rec.Ip);
            var vm = new RowVm(rec, this);
            _vmByKey[rec.Key] = vm;
            _rows.Add(vm);
            added = vm;
            StartLookup(rec, false);
            StartSig(rec.ExePath);
        }

        if (needFw) CheckExpiredBlocks();                        // needs _lastFw up to date
        if (res.Added.Count > 0 || needFw) FillMissingPaths();

        // ---- distinct IPs each program reached in the last 10 min ----
        var recent = now.AddMinutes(-10);
        // Records with no program are grouped under "". Example: one program with 5 records in the
        // last 10 min that reach 3 distinct IPs gets a fan-out of 3.
        _fanOut = _book.Records.Where(r => r.Last >= recent)
            .GroupBy(r => r.Program ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Ip).Distinct().Count(),
                          StringComparer.OrdinalIgnoreCase);

        // ---- program current upload/download speed ---
        _progRate = _rows.Where(v => v.R.Open)
            .GroupBy(v => v.Program ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (
                g.Sum(v => _rates.Rate(v.R.Key).In),
                g.Sum(v => _rates.Rate(v.R.Key).Out)), StringComparer.OrdinalIgnoreCase);

        // Refresh rows that changed, are open, or whose rate changed (also all of them on a firewall scan).
        var changedKeys = _rates.Changed;
        // Dirty is cleared only after Refresh, so a row changed in this pass is repainted exactly
        // once.
        foreach (var vm in _rows)
            if (vm.R.Dirty || vm.R.Open || needFw || changedKeys.Contains(vm.R.Key))
            { vm.Refresh(); vm.R.Dirty = false; }
        UpdateSpeed();

        if (added != null && _chkScroll.IsChecked == true) ScrollToEnd();

        // Open program detail — refresh every scan (the connection / byte count changes).
        if (_detailVm != null && (_detailVm.R.Open || needFw)) ShowDetail();

        // Anything changed between saves is written within about 30 s.
        if ((now - _lastSave).TotalSeconds >= 30) SaveAll();
        UpdateStatus(learning);
    }

    private void FillMissingPaths()
    {
        // A row without a path takes the path another row of the same program has.
        Dictionary<string, string>? withPath = null;
        foreach (var v in _rows)
        {
            if (!string.IsNullOrEmpty(v.R.ExePath) || string.IsNullOrEmpty(v.R.Program)) continue;
            // Built lazily, only when at least one row needs a path. For each program, the first
            // row that has a path supplies it.
            withPath ??= _rows.Where(r => !string.IsNullOrEmpty(r.R.ExePath) && !string.IsNullOrEmpty(r.R.Program))
                .GroupBy(r => r.R.Program!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().R.ExePath!, StringComparer.OrdinalIgnoreCase);
            if (withPath.TryGetValue(v.R.Program!, out var p))
            {
                v.SetPath(p);
                StartSig(p);
            }
        }
    }

    private void SeedBlockList()
    {
        if (_seeded) return;
        _seeded = true;          // Set true up front so a firewall failure doesn't retry every tick (5 s)
        // Windows firewall entries are imported only when no saved block list exists, so a saved
        // list is never overwritten. Each entry gets the current time and any matching note.
        if (_store.BlockListExists) return;
        foreach (var ip in _fwKeys)
            _store.Blocked[ip] = new() { Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Note = NoteFor(ip)?.Text ?? "" };
        _store.SaveBlocked();
    }

    private void SaveAll(bool sync = false)
    {
        if (_descDirty) { _store.SaveDesc(); _descDirty = false; }
        if (_knownDirty)
        {
            _store.Known = new(_book.Known, StringComparer.OrdinalIgnoreCase);
            _store.SaveKnown(); _knownDirty = false;
        }
        _lastSave = DateTime.Now;

        // The snapshot is taken on the UI thread, so the background save never enumerates the live
        // records.
        var snap = _book.Records.ToList();                    // Save on a BACKGROUND thread: ToList is microseconds, SaveHistory hits the disk.
        // Waits at most 2 s for a running background save, then writes on the calling thread.
        if (sync) { SpinWait.SpinUntil(() => Volatile.Read(ref _historySaving) == 0,
                                       TimeSpan.FromMilliseconds(2000)); _store.SaveHistory(snap); return; }
        // Only one background save runs at a time. If one is already running, this snapshot is
        // dropped and a later save writes newer data.
        if (Interlocked.Exchange(ref _historySaving, 1) != 0) return;
        System.Threading.Tasks.Task.Run(() => {
            try { _store.SaveHistory(snap); }
            catch (Exception ex) { Diag.Silent("NetMonitor.SaveHistory", ex); }
            finally { Interlocked.Exchange(ref _historySaving, 0); }
        });
    }

    // ================================================================ Status
    private void UpdateStatus(bool learning)
    {
        // InFirewallOnly holds keys blocked in the firewall but not saved. InSavedOnly holds keys
        // saved but not blocked.
        var diff = NetBlockSync.Diff(_store.Blocked.Keys, _fwKeys);
        int notStored = diff.InFirewallOnly.Count, notBlocked = diff.InSavedOnly.Count;
        int diffN = notStored + notBlocked;

        int ranges = _fwKeys.Count(IsRangeKey);
        int ips = _fwKeys.Count - ranges;
        SetLabel(_btnSync, diffN > 0 ? L($"Đồng bộ ({diffN})", $"Sync ({diffN})") : L("Đồng bộ", "Sync"));
        if (diffN > 0) Paint(_btnSync, Tone.Blue);
        else { _btnSync.ClearValue(Control.BackgroundProperty);
               _btnSync.ClearValue(Control.BorderBrushProperty); }
        SetLabel(_btnBlocked, L($"Danh sách chặn ({_fwKeys.Count + _blockedApps.Count})",
                                $"Block list ({_fwKeys.Count + _blockedApps.Count})"));

        var filter = BaseFilter();                          // Stats reflect the current search/filter box.
        var view  = _rows.Where(filter).ToList();
        _stOpen.Text    = view.Count(v => v.R.Open).ToString("N0");
        _stTotal.Text   = view.Count.ToString("N0");
        _stBlocked.Text = _blockedApps.Count > 0
            ? L($"{ips} IP · {ranges} dải · {_blockedApps.Count} chương trình",
                $"{ips} IP · {ranges} ranges · {_blockedApps.Count} programs")
            : L($"{ips} IP · {ranges} dải", $"{ips} IP · {ranges} ranges");
        _stNew.Text     = view.Count(v => v.R.NewProgram).ToString("N0");
        var threats     = view.Where(v => v.Risky).ToList();
        _stThreat.Text  = threats.Count.ToString("N0");

        // ---- warning banner ----
        if (threats.Count == 0)
        {
            _banner.Visibility = Visibility.Collapsed;
        }
        else
        {
            int danger = threats.Count(v => v.Threat.Level == ThreatLevel.Danger);
            // Distinct program + tag, in the order they first appear; at most 4.
            var topProgs = threats
                .GroupBy(v => v.Program + " — " + v.Threat.Tag, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Key).Take(4).ToList();
            _bannerText.Text = (danger > 0
                    ? L($"⛔ Phát hiện {danger} kết nối NGUY HIỂM, {threats.Count - danger} cần chú ý",
                        $"⛔ {danger} DANGEROUS connection(s), {threats.Count - danger} to review")
                    : L($"⚠ Có {threats.Count} kết nối cần chú ý",
                        $"⚠ {threats.Count} connection(s) to review"))
                + ":  " + string.Join("  ·  ", topProgs)
                + L("   —  bấm để xem", "   —  click to view");
            // A resource reference, not a fixed brush, so the banner follows theme changes.
            _banner.SetResourceReference(Border.BackgroundProperty,
                danger > 0 ? "ErrBgBrush" : "WarnBgBrush");
            _banner.SetResourceReference(Border.BorderBrushProperty,
                danger > 0 ? "ErrBrush" : "WarnBrush");
            _banner.Visibility = Visibility.Visible;
        }

        UpdateQuickCounts();
        // Counts through the grid's default view, so this is the number the grid actually shows,
        // out of all rows.
        int shown = CollectionViewSource.GetDefaultView(_rows).Cast<object>().Count();
        var status = L($"Đang hiển thị {shown} / {_rows.Count} dòng · {_ipMix} · cập nhật {DateTime.Now:HH:mm:ss}",
                       $"Showing {shown} / {_rows.Count} rows · {_ipMix} · updated {DateTime.Now:HH:mm:ss}");
        if (_flash != null && DateTime.Now < _flashUntil) status = _flash + "   ·   " + status;
        if (diffN > 0)
            status += L($" · Firewall lệch danh sách đã lưu {diffN} mục — bấm Đồng bộ",
                        $" · Firewall differs from the saved list by {diffN} — press Sync");
        if (learning) status += L(" · Đang học các chương trình quen thuộc (45 giây đầu, chưa báo “lạ”)",
                                  " · Learning familiar programs (first 45 s, no alerts yet)");
        if (!_admin) status += L(" · Cần quyền Admin để chặn",
                                 " · Administrator rights needed to block");
        _status.Text = status;
    }

    // ================================================================ Rules
    private static bool IsRangeKey(string k) => k.Contains('/') || k.Contains('-');

    /// <summary>This program already has a block rule in the firewall.</summary>
    private bool AppBlocked(RowVm vm)
        => !string.IsNullOrEmpty(vm.R.ExePath)
        && _blockedApps.Contains(FirewallBlockerLogic.NormalizePath(vm.R.ExePath));

    // ================================================================ Note / IP info

    /// <summary>
    /// Description of an IP: the stored cache first, then this session's lookups;
    /// LAN addresses get a fixed text, everything else shows "looking up".
    /// </summary>
    private string DescFor(string ip)
    {
        if (_store.DescCache.TryGetValue(ip, out var c)) return c;
        if (_descMem.TryGetValue(ip, out var m)) return m;
        if (NetMonitorLogic.IsLanIp(ip)) return L("Mạng nội bộ (router / thiết bị LAN)", "Local network (router / LAN device)");
        return L("Đang tra cứu...", "Looking up...");
    }

    private void StartLookup(NetRecord r, bool force)
    {
        string ip = r.Ip;
        // _pending stops a second lookup for an IP that is still in flight. It is touched only on
        // the UI thread, because the continuation runs there.
        if (NetMonitorLogic.IsLanIp(ip) || _pending.Contains(ip)) return;
        if (_store.DescCache.ContainsKey(ip)) return;                 // stored ones aren't looked up again
        if (!force && _descMem.ContainsKey(ip)) return;               // this IP was grabbed a moment ago and retrying won't change it

        // Checkbox states and the domain are captured here on the UI thread, because WPF controls
        // cannot be read from the worker.
        bool online = _chkOnline.IsChecked == true, title = _chkTitle.IsChecked == true;
        string domain = r.Domain;
        _pending.Add(ip);

        Task.Run(async () =>
        {
            // _lookupGate caps how many lookups run at once.
            await _lookupGate.WaitAsync().ConfigureAwait(false);
            try { return await NetMonitorService.LookupDescAsync(ip, domain, online, title).ConfigureAwait(false); }
            finally { _lookupGate.Release(); }
        }).ContinueWith(t =>
        {
            _pending.Remove(ip);
            // A faulted or cancelled lookup counts as an empty result and falls through to the
            // fallback text.
            var d = t.Status == TaskStatus.RanToCompletion ? t.Result : "";
            if (string.IsNullOrWhiteSpace(d))
                d = online ? L("Không tra cứu được", "Lookup failed") : L("Chưa rõ", "Unknown");
            else if (online)
            {
                _store.DescCache[ip] = d;   // Only cache the description once we know WHO OWNS it; otherwise retry on the next scan.
                _descDirty = true;
            }
            // Failure and offline texts also go here, so a non-forced StartLookup skips this IP
            // for the rest of the session.
            _descMem[ip] = d;

            foreach (var vm in _rows)
                if (vm.Ip == ip) { vm.R.Desc = d; vm.Refresh(); }

            if (_detailVm?.Ip == ip) ShowDetail();            // The detail card is open for this IP
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private NetNotes.Hit? NoteFor(string ip) => NetNotes.Find(ip, _store.IpNotes, _store.RangeNotes);

    private void EditNote(RowVm? vm)
    {
        if (vm == null) return;          // Action from a context menu right after the row was removed
        string desc = vm.Desc ?? "";
        // Example: a 400-character description shows as its first 150 characters plus "...".
        if (desc.Length > 150) desc = desc[..150] + "...";
        var existing = NoteFor(vm.Ip);
        if (existing != null && existing.Range != null)        // warn if a range note would win at block time
            desc += L($"  |  Đang áp dụng ghi chú dải {existing.Range}: {existing.Text}",
                      $"  |  Range note {existing.Range} applies: {existing.Text}");
        // cur stays null when the IP has no note of its own, so the dialog starts empty even if a
        // range note applies.
        _store.IpNotes.TryGetValue(vm.Ip, out var cur);
        // Show ONLY this IP's own note, never a note inherited from the range.
        var newNote = NetMonitorDialogs.Input(Host, L("Ghi chú cho IP " + vm.Ip, "Note for IP " + vm.Ip),
            L("Nhập ghi chú (để trống = xoá).\nMô tả tự động: " + desc,
              "Type a note (empty = delete).\nAuto description: " + desc),
            cur, false, L("Lưu", "Save"));
        // null means the dialog was cancelled. An empty string means delete.
        if (newNote == null) return;
        if (newNote.Length > 0) _store.IpNotes[vm.Ip] = newNote; else _store.IpNotes.Remove(vm.Ip);
        // Keeps a blocked entry's note equal to the IP note, including clearing it when the note
        // is deleted.
        if (_store.Blocked.TryGetValue(vm.Ip, out var b)) { b.Note = newNote; _store.SaveBlocked(); }
        _store.SaveNotes();
        RefreshAll();
    }

    private void EditRangeNote(RowVm? vm)
    {
        if (vm == null) return;          // Action from a context menu right after the row was removed
        var existing = NoteFor(vm.Ip);
        // The note is prefilled only when the match came from a range, so an IP's own note is
        // never offered as a range note.
        string range = existing?.Range ?? NetNotes.DefaultRange(vm.Ip), note = existing?.Range != null ? existing.Text : "";
        if (range == null) { Warn(L("Ghi chú theo dải chỉ hỗ trợ IPv4.", "Range notes support IPv4 only.")); return; }
        while (true)
        {
            // Range and note on one dialog; an invalid range asks again.
            var res = NetMonitorDialogs.Input2(Host, L("Ghi chú theo dải IP", "Note for an IP range"),
                L("Dải IP dạng wildcard (vd 142.250.*) hoặc CIDR (vd 142.250.0.0/16).\n"
                  + "IP có ghi chú riêng thì ghi chú riêng được ưu tiên. Để trống ghi chú = xoá dải này.",
                  "IP range as wildcard (e.g. 142.250.*) or CIDR (e.g. 142.250.0.0/16).\n"
                  + "An IP's own note wins over a range note. Empty note = delete this range."),
                L("Dải IP:", "Range:"), range, L("Ghi chú:", "Note:"), note, L("Lưu", "Save"));
            if (res == null) return;
            // The typed values are kept, so an invalid range reopens the dialog with what the user
            // entered.
            range = res.Value.range; note = res.Value.note;
            if (NetMonitorLogic.ParseTarget(range) != null)
            {
                // The comparison ignores case, so changing only the case of the range keeps the
                // old entry rather than removing it.
                if (existing?.Range != null && !string.Equals(existing.Range, range, StringComparison.OrdinalIgnoreCase))
                    _store.RangeNotes.Remove(existing.Range);   // changed the range
                if (note.Length > 0) _store.RangeNotes[range] = note; else _store.RangeNotes.Remove(range);
                _store.SaveNotes();
                RefreshAll();
                return;
            }
            Warn(L("Dải IP không hợp lệ. Dùng dạng 142.250.* hoặc 142.250.0.0/16",
                   "Invalid range. Use 142.250.* or 142.250.0.0/16"));
        }
    }
}
