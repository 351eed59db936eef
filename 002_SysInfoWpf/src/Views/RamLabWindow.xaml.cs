/*
 * Builds a WPF window that checks RAM by filling a managed ulong array with known patterns and
 * reading each word back to compare. The constructor builds the controls in code and restores the
 * saved test selection. RunAsync parses the chosen size and moves RunTests onto a worker thread.
 * RunTests allocates one buffer and passes it to each selected test routine in order. The routines
 * count mismatches, send the first few to the log through ReportError, and update progress through
 * dispatcher calls; one CancellationTokenSource per run lets Stop or closing the window end the
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SysInfoWpf.Views;

/// <summary>
/// RAM chuyên sâu (cần khi bộ nhớ vẫn hư sau khi dùng máy, nhưng không boot được).
/// Ghi mẫu vào bộ nhớ ảo của Windows 64-bit rồi đọc lại kiểm tra — phát hiện bit bị
/// kẹt (stuck bit), dính bit (coupling), ô lỗi, lỗi giải mã địa chỉ. Không cần USB,
/// chạy trong Windows, nhưng chỉ thấy RAM mà máy đang cấp cho nó (xem ghi chú trong UI).
/// </summary>
public sealed class RamLabWindow : Window
{
    private readonly ComboBox _cmbSize;
    /// <summary>
    /// Each checkbox is paired with the key that RunTests switches on; the keys are also the values
    /// saved to and restored from preferences.
    /// </summary>
    private readonly List<(CheckBox Box, string Key)> _tests = new();
    private readonly Button _btnStart, _btnStop;
    private readonly ProgressBar _bar;
    private readonly TextBlock _status;
    private readonly TextBox _log;
    /// <summary>
    /// A new source is created for each run in RunAsync; the Stop button and the Closing handler
    /// cancel whichever one is current.
    /// </summary>
    private CancellationTokenSource? _cts;

    private const int WalkWindowWords = 4 * 1024 * 1024; // 32 MB mỗi lần "dịch bit"

    /// <summary>
    /// Keeps one window open at a time: if an instance is still loaded, it is restored from
    /// minimized and activated instead of creating a second one.
    /// </summary>
    public static void ShowFor(Window owner)
    {
        // The window is not shown at all when EnsureAllowed returns false for the "ram.deep" key.
        if (!Services.Licensing.ShopLicenseUi.EnsureAllowed(owner, "ram.deep"))
            return;
        if (_instance is { IsLoaded: true })
        {
            if (_instance.WindowState == WindowState.Minimized) _instance.WindowState = WindowState.Normal;
            _instance.Activate();
            return;
        }
        _instance = new RamLabWindow { Owner = owner };
        // Clearing the static reference on close lets the next call create a fresh window instead
        // of activating a closed one.
        _instance.Closed += (_, _) => _instance = null;
        _instance.Show();
    }

    private static RamLabWindow? _instance;
    // Giới hạn số dòng lỗi ghi ra log: 64M mẫu đều có thể sai hàng loạt khi RAM hỏng,
    // đếm đủ nhưng chỉ in chi tiết 20 dòng đầu, phần còn lại in tóm tắt cuối.
    private const int MaxLoggedErrors = 20;
    /// <summary>
    /// Incremented with Interlocked from the worker thread and read with Volatile from the UI
    /// thread after cancellation, so it counts every reported mismatch, not just the ones logged.
    /// </summary>
    private int _loggedErrors = 0;

    // Tham số giữ tương thích constructor cũ (RamLabWindow() hoặc RamLabWindow(int)).
    public RamLabWindow() : this(0) { }

    // MinWidth đủ chứa thanh tuỳ chọn dài nhất (nút boot + dòng giải thích UEFI) ở một dòng;
    // dưới ngưỡng này nội dung tự xuống dòng thay vì bị cắt/đè.
    public RamLabWindow(int initialTab)
    {
        Title = "RAM chuyên sâu — kiểm tra bit trong Windows";
        Width = 820; Height = 620; MinWidth = 640; MinHeight = 460;
        SysInfoWpf.Controls.DialogSizing.ClampMaxSize(this);
        SysInfoWpf.Controls.DialogSizing.ClampMinSize(this);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (Application.Current?.TryFindResource("UiFont") is FontFamily fontFamily)
            FontFamily = fontFamily;

        var root = new DockPanel { Margin = new Thickness(16) };

        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        bar.Children.Add(new TextBlock { Text = "Dung lượng RAM cần kiểm tra:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        _cmbSize = new ComboBox { Width = 110, Margin = new Thickness(0, 0, 12, 0) };
        // Chỉ cho phép vùng <= nửa RAM trống hiện có, tránh trường hợp cấp phát thất bại.
        long availBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Example: with 3 GB available, half is 1.5 GB, so 128, 256, 512 and 1024 MB are offered
        // and 2 GB is left out.
        foreach (var mb in new[] { 128, 256, 512, 1024, 2048 })
        {
            if ((long)mb * 1024 * 1024 <= availBytes / 2)
                _cmbSize.Items.Add(mb >= 1024 ? $"{mb / 1024} GB" : $"{mb} MB");
        }
        // If even 128 MB exceeds half the available memory, a single 64 MB entry is offered so the
        // list is never empty; RunAsync can parse this label too.
        if (_cmbSize.Items.Count == 0) _cmbSize.Items.Add("64 MB");
        // Selects the second entry (256 MB) when there are at least two choices, otherwise the
        // only one.
        _cmbSize.SelectedIndex = Math.Min(1, _cmbSize.Items.Count - 1);
        bar.Children.Add(_cmbSize);
        _btnStart = new Button { Content = "▶ Bắt đầu", Padding = new Thickness(16, 5, 16, 5), Margin = new Thickness(0, 0, 8, 0) };
        _btnStart.Click += async (_, _) =>
        {
            // The licence check is repeated on every start, not only when the window opens.
            if (Services.Licensing.ShopLicenseUi.EnsureAllowed(this, "ram.deep"))
                await RunAsync();
        };
        bar.Children.Add(_btnStart);
        _btnStop = new Button { Content = "■ Dừng", Padding = new Thickness(16, 5, 16, 5), IsEnabled = false };
        _btnStop.Click += (_, _) => _cts?.Cancel();
        bar.Children.Add(_btnStop);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var bootRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        var btnBoot = new Button
        {
            Content = "Khởi động lại để test — Chưa có engine UEFI",
            IsEnabled = false,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 0, 10, 0),
            ToolTip = "Chưa có EFI/engine ngoài Windows nên không thể kiểm tra khả năng boot, chuẩn bị USB hay đặt lần khởi động một lần."
        };
        bootRow.Children.Add(btnBoot);
        bootRow.Children.Add(new TextBlock
        {
            Text = "Kiểm tra ngoài Windows (UEFI): chưa triển khai. Hãy dùng USB MemTest86 nếu cần quét ngoài Windows.",
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520
        });
        DockPanel.SetDock(bootRow, Dock.Top);
        root.Children.Add(bootRow);

        var testPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };

        // Local helper that registers each test checked by default, so every test runs unless
        // saved preferences say otherwise.
        void Add(string key, string text, string tip)
        {
            var cb = new CheckBox { Content = text, IsChecked = true, Margin = new Thickness(0, 0, 16, 4), ToolTip = tip };
            _tests.Add((cb, key));
            testPanel.Children.Add(cb);
        }

        Add("walk1", "Dịch bit 1 (mẫu 32 MB đầu)",
            "CHỈ chạy trên 32 MB đầu của vùng (sampled), không phải toàn vùng. Ghi lần lượt từng bit 1 chạy qua 64 vị trí rồi đọc lại. Phát hiện bit bị kẹt ở mức 0 hoặc bị chập với bit bên cạnh.");
        Add("walk0", "Dịch bit 0 (mẫu 32 MB đầu)",
            "CHỈ chạy trên 32 MB đầu của vùng (sampled), không phải toàn vùng. Ngược lại với \"Dịch bit 1\": một bit 0 chạy qua 64 vị trí giữa các bit 1. Phát hiện bit bị kẹt ở mức 1.");
        Add("check", "Bàn cờ",
            "Ghi xen kẽ 1010… rồi 0101… vào toàn bộ vùng nhớ. Phát hiện hai ô nhớ kề nhau ảnh hưởng lẫn nhau.");
        Add("addr", "Theo địa chỉ",
            "Mỗi ô nhớ được ghi một giá trị riêng tính từ địa chỉ của nó. Phát hiện lỗi đường địa chỉ (hai địa chỉ trỏ vào cùng một ô).");
        Add("marchc", "March C- (quét lên/xuống)",
            "Thuật toán March chuẩn: ghi 0 và 1 lần lượt theo chiều tăng rồi giảm địa chỉ. Bắt được nhiều kiểu lỗi ô nhớ nhất, nhưng chạy lâu hơn.");
        Add("random", "Dữ liệu ngẫu nhiên",
            "Ghi một dãy dữ liệu giả ngẫu nhiên rồi tạo lại đúng dãy đó để so sánh. Gần với dữ liệu thật khi dùng máy.");
        try
        {
            // A saved list replaces the defaults completely: any key not in the list is unchecked.
            // A failure while reading is logged and the defaults are kept.
            var saved = Services.Prefs.UserPrefs.Current.Get<string[]?>("ramlab.tests", null);
            if (saved != null)
                foreach (var t in _tests)
                    t.Box.IsChecked = Array.IndexOf(saved, t.Key) >= 0;
        }
        catch (Exception ex) { Services.Diag.Silent("RamLab.prefs", ex); }
        DockPanel.SetDock(testPanel, Dock.Top);
        root.Children.Add(testPanel);

        _bar = new ProgressBar { Height = 14, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 10, 0, 6) };
        DockPanel.SetDock(_bar, Dock.Top);
        root.Children.Add(_bar);

        _status = new TextBlock { Text = "Sẵn sàng. Bấm \"Bắt đầu\" để kiểm tra.", Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(_status, Dock.Top);
        root.Children.Add(_status);

        _log = new TextBox
        {
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            Padding = new Thickness(8),
        };
        // Added last with no dock set, so the log fills whatever space the DockPanel has left.
        root.Children.Add(_log);

        Content = root;
        // Closing during a run cancels the worker; the token is checked about every million words,
        // so the worker stops soon after.
        Closing += (_, _) => _cts?.Cancel();

        Log("Cách dùng: chọn dung lượng, tick các bài test rồi bấm \"Bắt đầu\". Di chuột vào tên bài test để xem giải thích.");
        Log("Giới hạn: chỉ kiểm tra vùng bộ nhớ ảo Windows cấp cho tiến trình này (không biết địa chỉ vật lý, không phải toàn bộ RAM lắp máy). Không phát hiện lỗi trong một phiên không chứng minh RAM hoàn toàn không lỗi.");
    }

    private async Task RunAsync()
    {
        // The selection is saved before the run, so it is kept even if the run later fails or is
        // cancelled.
        var selected = _tests.Where(t => t.Box.IsChecked == true).Select(t => t.Key).ToList();
        if (selected.Count == 0)
        {
            _status.Text = "Hãy tick ít nhất một bài test.";
            return;
        }
        Services.Prefs.UserPrefs.Current.Set("ramlab.tests", selected.ToArray());

        string size = (_cmbSize.SelectedItem?.ToString() ?? "64 MB");
        // The label is parsed back into a byte count, e.g. "2 GB" gives 2 × 1024³ = 2147483648
        // bytes and "256 MB" gives 268435456.
        long bytes = size.EndsWith("GB")
            ? long.Parse(size.Split(' ')[0]) * 1024L * 1024 * 1024
            : long.Parse(size.Split(' ')[0]) * 1024L * 1024;

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetRunning(true);
        _log.Clear();
        // Resets the shared counter so a cancelled run reports only mismatches from this run.
        _loggedErrors = 0;
        Log($"Bắt đầu: vùng {size} bộ nhớ ảo, {selected.Count} bài. Bài Dịch bit 1/0 chỉ chạy mẫu 32 MB đầu (sampled); các bài còn lại quét toàn vùng.");
        int totalErrors = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The tests run on a thread-pool thread so the UI stays responsive. Exceptions from
            // the worker, including allocation failure and cancellation, are rethrown here by the
            // await.
            totalErrors = await Task.Run(() => RunTests(bytes, selected, ct), ct);
            Log($"HOÀN TẤT lịch đã chọn sau {sw.Elapsed.TotalSeconds:F1} giây. Số sai khác dữ liệu: {totalErrors}.");
            if (totalErrors == 0)
                _status.Text = "NO_ERRORS_DETECTED: không phát hiện sai khác trong vùng và lịch đã chạy. Điều này không chứng minh RAM không lỗi.";
            else
                _status.Text = $"ERRORS_DETECTED: {totalErrors} sai khác dữ liệu. Có thể do RAM, CPU/cache, bo mạch hoặc cấu hình — hãy lặp lại ở cấu hình mặc định và thử từng thanh.";
        }
        catch (OperationCanceledException)
        {
            // On cancel, RunTests never returns its total, so the count comes from the counter
            // ReportError has kept up to that point.
            int logged = Volatile.Read(ref _loggedErrors);
            Log("Đã dừng — kết quả INCOMPLETE (chưa chạy hết lịch).");
            _status.Text = logged > 0
                ? $"ERRORS_DETECTED (INCOMPLETE): đã thấy {logged} sai khác trước khi dừng."
                : "INCOMPLETE: đã dừng, chưa đủ lịch để kết luận.";
        }
        catch (OutOfMemoryException)
        {
            Log("EXECUTION_FAILED: không đủ RAM trống để cấp vùng kiểm tra. Hãy chọn dung lượng nhỏ hơn.");
            _status.Text = "EXECUTION_FAILED: thiếu RAM trống.";
        }
        catch (Exception ex)
        {
            Log($"EXECUTION_FAILED: {ex.Message}");
            _status.Text = "EXECUTION_FAILED: lỗi khi chạy test (không phải kết quả RAM).";
        }
        finally
        {
            // Runs on every outcome so the buttons and checkboxes are always re-enabled after a
            // run.
            SetRunning(false);
            _bar.Value = 0;
        }
    }

    private void SetRunning(bool running)
    {
        _btnStart.IsEnabled = !running;
        _btnStop.IsEnabled = running;
        _cmbSize.IsEnabled = !running;
        foreach (var t in _tests) t.Box.IsEnabled = !running;
    }

    /// <summary>
    /// BeginInvoke queues the action without waiting, so worker threads never block on the UI
    /// thread.
    /// </summary>
    private void Ui(Action a) => Dispatcher.BeginInvoke(a);
    private void Log(string s)
    {
        // On the UI thread the text is appended immediately, which keeps messages in order with
        // the status updates in RunAsync.
        if (Dispatcher.CheckAccess()) { AppendLog(s); return; }
        Ui(() => AppendLog(s));
    }
    private void AppendLog(string s)
    {
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {s}\n");
        _log.ScrollToEnd();
    }
    private void Progress(double pct, string text)
    {
        Ui(() =>
        {
            // Clamped at 100 in case rounding pushes base plus span slightly over the top.
            _bar.Value = Math.Min(100, pct);
            _status.Text = text;
        });
    }

    private int RunTests(long bytes, List<string> keys, CancellationToken ct)
    {
        // One ulong holds 8 bytes, so 256 MB gives 33554432 words. The array is allocated once and
        // reused by every test.
        int n8 = (int)(bytes / 8);
        // Each test writes the whole range it checks before reading it, so results do not depend
        // on what the previous test left in the buffer.
        var mem = new ulong[n8];
        int errors = 0;

        for (int ti = 0; ti < keys.Count; ti++)
        {
            ct.ThrowIfCancellationRequested();
            var key = keys[ti];
            // Each test gets an equal share of the progress bar; with 3 tests, the second covers
            // 33.3% to 66.7%.
            double base_ = 100.0 * ti / keys.Count;
            double span = 100.0 / keys.Count;
            var testSw = System.Diagnostics.Stopwatch.StartNew();
            int e;
            string displayName;
            switch (key)
            {
                case "walk1": displayName = "Dịch bit 1 (mẫu 32 MB)"; e = Walking(mem, false, displayName, base_, span, ct); break;
                case "walk0": displayName = "Dịch bit 0 (mẫu 32 MB)"; e = Walking(mem, true, displayName, base_, span, ct); break;
                case "check": displayName = "Bàn cờ"; e = Checkerboard(mem, displayName, base_, span, ct); break;
                case "addr": displayName = "Theo địa chỉ"; e = AddressTest(mem, displayName, base_, span, ct); break;
                case "marchc": displayName = "March C-"; e = MarchC(mem, displayName, base_, span, ct); break;
                // Any key not matched above runs the random-data test.
                default: displayName = "Dữ liệu ngẫu nhiên"; e = RandomTest(mem, displayName, base_, span, ct); break;
            }
            errors += e;
            Log($"{(e == 0 ? "KHÔNG PHÁT HIỆN SAI KHÁC" : "PHÁT HIỆN SAI KHÁC")}  Bài \"{displayName}\" — {testSw.Elapsed.TotalSeconds:F1} giây, {e} lỗi");
        }

        return errors;
    }

    // Ghi chi tiết lỗi: vị trí, giá trị kỳ vọng, giá trị đọc được, và số bit chênh.
    private void ReportError(string test, long index, ulong expected, ulong actual)
    {
        // Every call increments the counter, but only calls up to MaxLoggedErrors write a line;
        // later mismatches are still counted by the callers.
        if (Interlocked.Increment(ref _loggedErrors) <= MaxLoggedErrors)
            Log($"  ⚠ Lỗi ở bài \"{test}\": ô nhớ số {index} (cách đầu vùng 0x{index * 8:X} byte). Đáng lẽ là 0x{expected:X16} nhưng đọc ra 0x{actual:X16}. Các bit sai: 0x{expected ^ actual:X16}");
    }

    private int FillVerify(ulong[] mem, int start, int length, ulong pattern, string test, CancellationToken ct)
    {
        var span = mem.AsSpan(start, length);
        // The whole range is written first and then read back in a separate pass, so each check
        // reads memory that was written earlier, not a value still held in a register.
        span.Fill(pattern);
        int errors = 0;
        for (int i = 0; i < span.Length; i++)
        {
            // Masking with 0xFFFFF checks for cancellation once every 1048576 words (8 MB), so the
            // check costs little compared with the loop.
            if ((i & 0xFFFFF) == 0) ct.ThrowIfCancellationRequested();
            if (span[i] != pattern)
            {
                errors++;
                ReportError(test, start + i, pattern, span[i]);
            }
        }
        return errors;
    }

    private int Walking(ulong[] mem, bool zeros, string name, double basePct, double span, CancellationToken ct)
    {
        // Only the first WalkWindowWords words are tested, or the whole array if it is smaller.
        // This is done 64 times, once per bit position.
        int wordsPerBit = Math.Min(mem.Length, WalkWindowWords);
        int errors = 0;
        for (int bit = 0; bit < 64; bit++)
        {
            // Example: bit 5 gives 0x20. With zeros set, ~0x20 = 0xFFFFFFFFFFFFFFDF, a single 0
            // among 1s.
            ulong p = 1UL << bit;
            if (zeros) p = ~p;
            errors += FillVerify(mem, 0, wordsPerBit, p, name, ct);
            Progress(basePct + span * (bit + 1) / 64.0, $"{name}: vị trí bit {bit + 1}/64");
        }
        return errors;
    }

    private int Checkerboard(ulong[] mem, string name, double basePct, double span, CancellationToken ct)
    {
        // The two patterns are bitwise complements, so every bit is checked holding both 1 and 0.
        int errors = FillVerify(mem, 0, mem.Length, 0xAAAAAAAAAAAAAAAAUL, name, ct);
        Progress(basePct + span * 0.5, name + ": ghi mẫu 1010…");
        errors += FillVerify(mem, 0, mem.Length, 0x5555555555555555UL, name, ct);
        Progress(basePct + span, name + ": ghi mẫu 0101…");
        return errors;
    }

    // Mỗi ô nhớ ghi một giá trị riêng tính từ địa chỉ của nó, rồi đọc lại so sánh.
    // Bắt lỗi "address decode": hai địa chỉ bị giải mã trỏ vào cùng một ô.
    private int AddressTest(ulong[] mem, string name, double basePct, double span, CancellationToken ct)
    {
        for (int i = 0; i < mem.Length; i++)
        {
            if ((i & 0xFFFFF) == 0) ct.ThrowIfCancellationRequested();
            // The value depends only on the index, so the read-back pass below can recompute it
            // without keeping a copy. If two indices hit the same cell, the later write makes the
            // earlier check fail.
            mem[i] = (ulong)i * 0x9E3779B97F4A7C15UL;
        }
        Progress(basePct + span * 0.5, name + ": ghi xong, đang đọc lại để so sánh");
        int errors = 0;
        for (int i = 0; i < mem.Length; i++)
        {
            if ((i & 0xFFFFF) == 0) ct.ThrowIfCancellationRequested();
            ulong expect = (ulong)i * 0x9E3779B97F4A7C15UL;
            if (mem[i] != expect)
            {
                errors++;
                ReportError(name, i, expect, mem[i]);
            }
        }
        Progress(basePct + span, name + ": đã đọc lại xong");
        return errors;
    }

    // March C- đơn giản: bạn ghi 0 đi lên, đọc 0 / ghi 1 đi lên, đọc 1 / ghi 0 đi xuống,
    // đọc 0 / ghi 1 đi xuống, đọc 1. Bắt được nhiều loại lỗi ô nhớ nhất.
    private int MarchC(ulong[] mem, string name, double basePct, double span, CancellationToken ct)
    {
        int n = mem.Length;
        int errs = 0;
        // One March element: each word is read and compared when hasRead is true, then written if
        // write is set, going through the array in the chosen direction. Mismatches are added to
        // errs through the closure.
        void Step(int stepNo, bool asc, ulong read, ulong? write, bool hasRead)
        {
            for (int k = 0; k < n; k++)
            {
                int i = asc ? k : (n - 1 - k);
                // k counts elements visited, not the index, so cancellation is checked at the same
                // rate in both directions.
                if ((k & 0xFFFFF) == 0) ct.ThrowIfCancellationRequested();
                if (hasRead && mem[i] != read)
                {
                    errs++;
                    ReportError(name, i, read, mem[i]);
                }
                if (write != null) mem[i] = write.Value;
            }
            Progress(basePct + span * stepNo / 6.0, $"{name}: bước {stepNo}/6");
        }
        // The first element only writes zeros, which sets the known starting state that step 2
        // reads.
        Step(1, true, 0, 0, false);        // up: w0
        Step(2, true, 0, ulong.MaxValue, true);   // up: r0, w1
        Step(3, true, ulong.MaxValue, 0, true);   // up: r1, w0
        Step(4, false, 0, ulong.MaxValue, true);  // down: r0, w1
        Step(5, false, ulong.MaxValue, 0, true);  // down: r1, w0
        // The last element reads only, to confirm the zeros written in step 5.
        Step(6, true, 0, null, true);      // up: r0
        return errs;
    }

    // xorshift64 — sinh dãy số giả ngẫu nhiên rẻ, không cần gợi một ô nhớ có địa chỉ
    // trùng lặp; ghi xong thì tạo lại y hệt dãy trên để so sánh đọc lại.
    private int RandomTest(ulong[] mem, string name, double basePct, double span, CancellationToken ct)
    {
        // A fixed, nonzero seed lets the read-back pass regenerate exactly the same sequence;
        // xorshift started from zero would stay at zero.
        ulong seed = 0x1234ABCD5678EF01UL;
        for (int i = 0; i < mem.Length; i++)
        {
            if ((i & 0xFFFFF) == 0) ct.ThrowIfCancellationRequested();
            // One xorshift64 step with shifts 13, 7 and 17; each word takes the next value in the
            // sequence.
            seed ^= seed << 13; seed ^= seed >> 7; seed ^= seed << 17;
            mem[i] = seed;
        }
        Progress(basePct + span * 0.5, name + ": ghi xong, đang đọc lại để so sánh");
        // Resetting to the same seed makes the second loop produce the same values in the same
        // order as the write loop.
        seed = 0x1234ABCD5678EF01UL;
        int errors = 0;
        for (int i = 0; i < mem.Length; i++)
        {
            if ((i & 0xFFFFF) == 0) ct.ThrowIfCancellationRequested();
            seed ^= seed << 13; seed ^= seed >> 7; seed ^= seed << 17;
            if (mem[i] != seed)
            {
                errors++;
                ReportError(name, i, seed, mem[i]);
            }
        }
        Progress(basePct + span, name + ": đã đọc lại xong");
        return errors;
    }
}
