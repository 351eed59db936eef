/*
 * Runs a read-only surface scan of a physical disk and shows each area's read speed as a colour
 * grid. The disk is read in 4 MiB blocks, and each block's read is timed and sorted into one of
 * four results. Blocks are mapped onto 1600 cells, and each cell keeps the worst result seen in
 * its range. The scan runs on a worker thread and writes to shared counters and a cell array. A
 * 250 ms dispatcher timer copies those into the grid and status text, and the Stop button or
 * closing the window cancels the scan.
 */
using System; using System.Diagnostics; using System.Runtime.InteropServices; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Threading; using Microsoft.Win32.SafeHandles; using SysInfoWpf.Services; using SysInfoWpf.Services.Partition;
namespace SysInfoWpf.Views.Partition;
public sealed class SurfaceTestWindow : Window
{
    /// <summary>
    /// Block is 4 &lt;&lt; 20 = 4,194,304 bytes, and it is both the read size and the unit that
    /// status counts report in.
    /// </summary>
    const uint FILE_FLAG_NO_BUFFERING = 0x20000000; const int Block = 4 << 20; const int Cells = 1600;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetFilePointerEx(SafeFileHandle h, long dist, out long newPos, uint method);
    [DllImport("kernel32.dll", SetLastError = true)] static unsafe extern bool ReadFile(SafeFileHandle h, byte* buf, int n, out int read, IntPtr ov);
    /// <summary>
    /// Returns the English text when LanguageManager.IsEnglish is set, otherwise the Vietnamese
    /// text.
    /// </summary>
    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    readonly DiskLayout _d; readonly WriteableGrid _grid; readonly TextBlock _st; readonly Button _start, _stop; CancellationTokenSource? _cts;
    public SurfaceTestWindow(Window owner, DiskLayout d)
    {
        _d = d; Owner = owner; Title = L($"Kiểm tra bề mặt - Ổ {d.Number} ({d.Model})", $"Surface Test - Disk {d.Number} ({d.Model})");
        Width = 760; Height = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBgBrush"); if (Application.Current?.TryFindResource("UiFont") is FontFamily f) FontFamily = f;
        var dock = new DockPanel { Margin = new Thickness(16) };
        var top = new StackPanel();
        var intro = new TextBlock { Text = L($"Đọc toàn bộ {PartFmt.Size(d.Size)} của ổ để tìm vùng lỗi / đọc chậm. CHỈ ĐỌC - không thay đổi dữ liệu.", $"Reads all {PartFmt.Size(d.Size)} of the disk to find bad / slow areas. READ-ONLY - no data is changed."), TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        intro.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        top.Children.Add(intro);
        var leg = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        foreach (var (col, txt) in new[] { (Color.FromRgb(22,163,74),"Tốt (< 50 ms)"), (Color.FromRgb(37,99,235),"Bình thường (50 - 500 ms)"), (Color.FromRgb(245,158,11),"Chậm (> 500 ms)"), (Color.FromRgb(220,38,38),"Lỗi đọc (bad block)"), (Color.FromRgb(209,213,219),"Chưa kiểm tra") })
        {
            leg.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(col), Margin = new Thickness(0, 0, 5, 0) });
            var label = new TextBlock { Text = txt, Margin = new Thickness(0, 0, 14, 0), FontSize = 12 };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            leg.Children.Add(label);
        }
        top.Children.Add(leg);
        DockPanel.SetDock(top, Dock.Top); dock.Children.Add(top);
        var bottom = new StackPanel();
        _st = new TextBlock { FontSize = 12.5, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        _st.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        bottom.Children.Add(_st);
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        _start = new Button { Content = "▶ Bắt đầu", Padding = new Thickness(16, 5, 16, 5), Margin = new Thickness(0, 0, 8, 0) };
        _stop = new Button { Content = "Dừng", Padding = new Thickness(16, 5, 16, 5), IsEnabled = false };
        btns.Children.Add(_start); btns.Children.Add(_stop); bottom.Children.Add(btns);
        DockPanel.SetDock(bottom, Dock.Bottom); dock.Children.Add(bottom);
        _grid = new WriteableGrid(Cells); dock.Children.Add(_grid);
        Content = dock;
        // Closing the window cancels any running scan, so the worker stops at its next block check
        // instead of reading on after the window is gone.
        _start.Click += (_, _) => Run(); _stop.Click += (_, _) => _cts?.Cancel(); Closing += (_, _) => _cts?.Cancel();
    }
    /// <summary>
    /// Status codes used throughout: 0 good (under 50 ms), 1 normal (50 to 500 ms), 2 slow (over
    /// 500 ms), 3 read failure, 4 untested; higher codes 0 to 3 mean worse results.
    /// </summary>
    async void Run()
    {
        _cts = new CancellationTokenSource(); var ct = _cts.Token; _start.IsEnabled = false; _stop.IsEnabled = true; _grid.Reset();
        // Integer division drops any remainder smaller than one block, e.g. 1,000,000,000,000
        // bytes gives 238,418 blocks, leaving 2,428,928 bytes outside the scan.
        long total = _d.Size / Block, bad = 0, slow = 0, good = 0, normal = 0;
        var sw = Stopwatch.StartNew();
        // Windows có thể đánh lại số disk giữa lúc mở cửa sổ và bấm Bắt đầu - dùng nó sẽ đo nhầm ổ khác đang online.
        string? id = string.IsNullOrEmpty(_d.UniqueId) ? null : await Task.Run(() => { try { return DiskPartitionManagerService.DiskIdFor(_d.Number, _d.UniqueId); } catch (Exception ex) { Diag.Silent("SurfaceTest.Id", ex); return ""; } });
        if (id != null && !DiskIdentity.Same(_d.UniqueId, id))
        {
            _st.Text = L($"Ổ {_d.Number} không còn là ổ lúc mở cửa sổ (Windows đã đánh số lại ổ). Đóng cửa sổ và mở lại từ trang Chia ổ.",
                         $"Disk {_d.Number} is no longer the disk this window opened with (Windows renumbered the disks). Close this window and reopen it from the Partition page.");
            _start.IsEnabled = true; _stop.IsEnabled = false; return;
        }
        // Every cell starts at 4 (untested), and the worker writes into this array while the UI
        // thread reads it.
        var cells = new int[Cells]; Array.Fill(cells, 4); long done = 0;
        var tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        void UpdateUi()
        {
            // Cells still at 4 are skipped, because the grid was already reset to that state.
            for (int k = 0; k < Cells; k++) { int v = Volatile.Read(ref cells[k]); if (v != 4) _grid.Set(k, v); }
            long dn = Interlocked.Read(ref done); if (dn <= 0) return;
            double pct = 100.0 * dn / Math.Max(1, total), secs = Math.Max(0.1, sw.Elapsed.TotalSeconds);
            double mbps = dn * (double)Block / 1e6 / secs;
            // Worked rate: 1000 blocks in 20 s is 4194.3 MB / 20 = about 209.7 MB/s; remaining MB
            // divided by that rate gives the ETA, which is capped at 360,000 s, and Math.Max keeps
            // the divisor at least 1.
            var eta = TimeSpan.FromSeconds(Math.Min(((total - dn) * (double)Block / 1e6) / Math.Max(1, mbps), 360000));
            string pctS = pct.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), mbS = mbps.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            int hh = (int)eta.TotalHours, mm = eta.Minutes, ss = eta.Seconds;
            long gd = Interlocked.Read(ref good), nm = Interlocked.Read(ref normal), sl = Interlocked.Read(ref slow), bd = Interlocked.Read(ref bad);
            string etaS = hh >= 1 ? L($"{hh} giờ {mm} phút", $"{hh} h {mm} min") : L($"{mm} phút {ss} giây", $"{mm} min {ss} s");
            _st.Text = L($"{pctS} %  ·  {mbS} MB/s  ·  còn khoảng {etaS}\nTốt: {gd}  ·  Bình thường: {nm}  ·  Chậm: {sl}  ·  Lỗi đọc: {bd} (khối 4 MB)",
                         $"{pctS} %  ·  {mbS} MB/s  ·  about {etaS} left\nGood: {gd}  ·  Normal: {nm}  ·  Slow: {sl}  ·  Read errors: {bd} (4 MB blocks)");
        }
        tick.Tick += (_, _) => UpdateUi(); tick.Start();
        try
        {
            await Task.Run(() => Scan(total, cells, ct, ref done, ref good, ref normal, ref bad, ref slow));
            // One last refresh after the timer stops makes the status show the final counts rather
            // than the last 250 ms snapshot.
            tick.Stop(); UpdateUi();
            _st.Text += bad == 0 ? L("\n✅ Xong - không phát hiện vùng lỗi đọc.", "\n✅ Done - no read errors found.") : L($"\n⚠ Xong - phát hiện {bad} khối 4 MB đọc lỗi. Nên sao lưu dữ liệu ngay.", $"\n⚠ Done - {bad} 4 MB blocks failed to read. Back up your data now.");
        }
        catch (OperationCanceledException) { tick.Stop(); UpdateUi(); _st.Text += L("\nĐã dừng.", "\nStopped."); }
        catch (Exception ex) { tick.Stop(); _st.Text = L("Không kiểm tra được: ", "Could not check: ") + Diag.UserReason(ex); Diag.Silent("SurfaceTest", ex); }
        finally { tick.Stop(); _start.IsEnabled = true; _stop.IsEnabled = false; }
    }
    unsafe void Scan(long total, int[] cells, CancellationToken ct, ref long done, ref long good, ref long normal, ref long bad, ref long slow)
    {
        // Opens the raw drive with GENERIC_READ (0x80000000), read and write sharing (3) and
        // OPEN_EXISTING (3), and without system caching, so timings reflect the device rather than
        // memory.
        using var h = CreateFile(@"\\.\PhysicalDrive" + _d.Number, 0x80000000, 3, IntPtr.Zero, 3, FILE_FLAG_NO_BUFFERING, IntPtr.Zero);
        if (h.IsInvalid) { int code = Marshal.GetLastWin32Error(); throw new InvalidOperationException(L($"Không mở được ổ (mã {code}) - cần quyền Quản trị.", $"Could not open the disk (code {code}) - administrator rights required.")); }
        // Unbuffered I/O needs a sector-aligned buffer and length; 4096-byte alignment and a 4 MiB
        // length meet this for 512- and 4096-byte sectors.
        byte* buf = (byte*)NativeMemory.AlignedAlloc(Block, 4096);
        try
        {
            for (long i = 0; i < total; i++)
            {
                // Cancellation is checked once per block, so Stop takes effect only after the
                // current 4 MiB read returns.
                ct.ThrowIfCancellationRequested();
                long t = Stopwatch.GetTimestamp();
                // Seek (method 0, from the start) and read are timed together; a failed call or a
                // short read both count as a read failure.
                bool okRead = SetFilePointerEx(h, i * Block, out _, 0) && ReadFile(h, buf, Block, out int rd, IntPtr.Zero) && rd == Block;
                double ms = (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
                int st = !okRead ? 3 : ms > 500 ? 2 : ms >= 50 ? 1 : 0;
                if (st == 3) Interlocked.Increment(ref bad); else if (st == 2) Interlocked.Increment(ref slow); else if (st == 1) Interlocked.Increment(ref normal); else Interlocked.Increment(ref good);
                // Worked mapping: with 238,418 blocks, block 1000 goes to cell 1,600,000 / 238,418
                // = 6, so each cell covers about 149 blocks; if there are fewer blocks than cells,
                // some cells are never written and stay grey.
                int c = (int)(i * cells.Length / Math.Max(1, total));
                int cur = Volatile.Read(ref cells[c]);
                // A cell only moves to a worse result, so one slow or failed block stays visible
                // even if its neighbours read quickly.
                if (cur == 4 || st > cur) Volatile.Write(ref cells[c], st);
                // done is published after the cell update, so a UI refresh that sees the new count
                // also sees that block's colour.
                Interlocked.Exchange(ref done, i + 1);
            }
        }
        finally { NativeMemory.AlignedFree(buf); }
    }
    sealed class WriteableGrid : FrameworkElement
    {
        /// <summary>
        /// Brushes are indexed by status code 0 to 4 and frozen so they can be shared across
        /// renders.
        /// </summary>
        static readonly Brush[] B = new[] { Fz(22,163,74), Fz(37,99,235), Fz(245,158,11), Fz(220,38,38), Fz(209,213,219) };
        static Brush Fz(byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromRgb(r, g, b)); x.Freeze(); return x; }
        readonly int[] _s; public WriteableGrid(int n) { _s = new int[n]; Reset(); }
        public void Reset() { Array.Fill(_s, 4); InvalidateVisual(); }
        /// <summary>
        /// Applies the same worst-wins rule as the scan and ignores out-of-range indices; it
        /// redraws only when a cell actually changes.
        /// </summary>
        public void Set(int i, int st) { if (i < 0 || i >= _s.Length) return; if (_s[i] == 4 || st > _s[i]) { _s[i] = st; InvalidateVisual(); } }
        protected override void OnRender(DrawingContext dc)
        {
            // Lays the cells out in 50 columns, so 1600 cells form 32 rows; cell height is capped
            // at 14 px, and cell width follows the element's width.
            int cols = 50, rows = (_s.Length + cols - 1) / cols; double cw = ActualWidth / cols, ch = Math.Min(14, ActualHeight / rows);
            // Each cell is inset by 1 px on every side to leave a gap, e.g. width 728 gives 14.56
            // px columns with 12.56 px tiles, never less than 1 px.
            for (int i = 0; i < _s.Length; i++) dc.DrawRoundedRectangle(B[_s[i]], null, new Rect(i % cols * cw + 1, i / cols * ch + 1, Math.Max(1, cw - 2), Math.Max(1, ch - 2)), 2, 2);
        }
    }
}
