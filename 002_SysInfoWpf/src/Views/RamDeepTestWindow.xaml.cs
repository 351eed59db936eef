/*
 * Runs a multi-threaded RAM stress test through RamTurboEngine in a single-instance WPF window and
 * reports the outcome. A preset button, a number key or the custom overlay picks engine Options,
 * and StartTurbo scales their bit-fade time by the detected RAM type. It then runs the engine on a
 * background task while a 250 ms timer polls engine snapshots to drive the progress ring, the
 * per-thread cells and the counters. Pause and stop reach the running engine through a shared
 * ManualResetEventSlim and CancellationTokenSource. When the run ends, the result is saved through
 * the view model and turned into a coloured verdict. A separate one-second timer refreshes the
 * system memory panel only between runs, because Poll refreshes it during a run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.ViewModels;

namespace SysInfoWpf.Views
{
    /// <summary>Cửa sổ "RAM chuyên sâu": test RAM bằng RamTurboEngine + báo cáo.</summary>
    public partial class RamDeepTestWindow : Window
    {
        // Một cửa sổ mỗi lần.
        private static RamDeepTestWindow _open;
        /// <summary>
        /// Picks the Vietnamese or English text on every call, so each string follows the language
        /// active at the moment it is built.
        /// </summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>
        /// Serves as the DataContext and owns session history, saving of results, report import and
        /// the bottom toolbar actions.
        /// </summary>
        private readonly RamDeepTestViewModel _vm = new();
        /// <summary>
        /// Created anew by StartTurbo for each run and handed to the engine as its cancellation
        /// token; StopTurbo cancels it.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;
        /// <summary>
        /// Set means the engine may run and reset means it should wait; a new one is created for
        /// each run in the set state.
        /// </summary>
        private System.Threading.ManualResetEventSlim _pause;
        /// <summary>
        /// Exists only while a run is in progress; StartTurbo's finally block stops it and sets it
        /// to null.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _poll;
        /// <summary>
        /// Blocks a second StartTurbo, the custom overlay and the number-key shortcuts, and keeps
        /// the one-second memory timer idle while a run is active.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Read by the Rerun button and by Poll, which shows ∞ as the ETA only for the "endless"
        /// preset.
        /// </summary>
        private string _lastPreset = "standard";
        /// <summary>
        /// Stays empty until a finished run is saved successfully; BtnOpenReport_Click checks it
        /// before opening anything.
        /// </summary>
        private string _lastReportPath = "";
        /// <summary>
        /// Refreshes the memory panel once a second while the window is idle; Closing stops it and
        /// sets it to null.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _memTimer;
        /// <summary>
        /// Stays empty when SMBIOS gives no type text, which makes RamProfile fall back to its
        /// "Auto" profile.
        /// </summary>
        private string _ramType = "";   // DDR4 / DDR5 / … — để chỉnh bộ test
        private string _memSpec = "";   // "64 GB DDR5 · 5600 MT/s · 2/2 khe"
        /// <summary>
        /// Keeps numbers formatted with a dot decimal separator whatever the user's system locale
        /// is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public RamDeepTestWindow()
        {
            // InitializeComponent must run first, because the sizing clamp, the DataContext and
            // the preference bindings all use elements it creates.
            InitializeComponent();
            SysInfoWpf.Controls.DialogSizing.ClampMaxSize(this);
            DataContext = _vm;
            // Ties each custom-run combo box to the named preference key through PrefBind.
            SysInfoWpf.Controls.PrefBind.ComboTag(CmbCustomTime, "ramdeep.time");
            SysInfoWpf.Controls.PrefBind.ComboTag(CmbCustomDepth, "ramdeep.depth");

            // The setup work waits for Loaded, and its order matters: UpdateMachineLine fills
            // _ramType before RamProfile reads it to build the profile hint.
            Loaded += (_, _) =>
            {
                // A failed refresh is logged quietly so the window still opens with the rest of
                // its content.
                try { _vm.RefreshSystemInfo(); } catch (Exception ex) { Diag.Silent("RamDeep.Refresh", ex); }
                UpdateMachineLine();
                SetRing(0);
                var (_, _, profHintInit) = RamProfile();
                // Joins the UI names of the engine's default test list, for example "A · B · C",
                // to show what one pass runs.
                var tn = string.Join(" · ", RamTurboEngine.DefaultTests.Select(RamTurboEngine.TestNameUi));
                TxtTestsLine.Text = L($"Bài test phù hợp: {RamProfile().type} — {profHintInit}\nMỗi chu kỳ: {tn}.",
                    $"Recommended profile: {RamProfile().type} — {profHintInit}\nPer pass: {tn}.");
                UpdateMemoryPanel();
                _memTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
                // Skips ticks during a run, because Poll already updates the same panel about four
                // times a second then.
                _memTimer.Tick += (s, e) => { if (!_running) UpdateMemoryPanel(); };
                _memTimer.Start();
            };
            // Closing asks before it interrupts a running test and always releases the singleton
            // slot, except when the user cancels.
            Closing += (_, e) =>
            {
                if (_running)
                {
                    // Any answer other than Yes cancels the close and leaves the test running.
                    if (AppDialog.Show(this, "Đang test RAM. Dừng và đóng cửa sổ?", "RAM chuyên sâu",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    { e.Cancel = true; return; }
                    // StopTurbo only signals the engine and does not wait for it, so the close
                    // goes ahead while the background task winds down.
                    StopTurbo();
                }
                // Failures while stopping the timer are ignored so the close is never blocked.
                try { _memTimer?.Stop(); _memTimer = null; } catch {}
                // Clears the singleton only when it still points at this window.
                if (ReferenceEquals(_open, this)) _open = null;
            };
        }

        /// <summary>
        /// Opens the single window after a license check passes; a second call brings the existing
        /// window forward and loads the requested session into it instead of opening another.
        /// </summary>
        public static void ShowFor(Window owner, string sessionId = null)
        {
            if (!SysInfoWpf.Services.Licensing.ShopLicenseUi.EnsureAllowed(owner, "ram.deep")) return;
            if (_open != null)
            {
                _open.Activate();
                if (!string.IsNullOrWhiteSpace(sessionId)) _open._vm.LoadSession(sessionId);
                return;
            }
            var w = new RamDeepTestWindow { Owner = owner };
            // _open is set before Show, so a repeat call made while the window is still opening
            // finds and reuses it.
            _open = w;
            if (!string.IsNullOrWhiteSpace(sessionId)) w._vm.LoadSession(sessionId);
            w.Show();
        }

        // ---------------- Chọn bài test ----------------

        private void UpdateMachineLine()
        {
            // Item1 of the engine's memory tuple is the OS-reported byte total; SMBIOS can replace
            // it below.
            var sys = RamTurboEngine.GetSystemMemory();
            long bytes = sys.Item1;
            // Tổng RAM cứng: nếu có SMBIOS thì ưu tiên số đó.
            long hwTotal = bytes;
            string hwParts = "";
            string hwType = "";
            string hwForm = "";
            // Any SMBIOS failure is swallowed, which leaves the OS total, empty type and form
            // text, and an unchanged _memSpec.
            try
            {
                var sys2 = RamSmBiosWindows.ReadSystemInfo();
                if (sys2 != null)
                {
                    if (sys2.TotalBytes > 0) hwTotal = sys2.TotalBytes;
                    int parts = 0;
                    // Counts only modules that report a capacity, so empty slots are left out of
                    // the module count.
                    foreach (var m in sys2.Modules) if (m.CapacityBytes > 0) parts++;
                    if (parts > 0)
                        hwParts = L($" · {parts} thanh", parts == 1 ? " · 1 module" : $" · {parts} modules");
                    string t = sys2.TypeDisplay();
                    // _ramType is set only when a type string exists; RamProfile later matches its
                    // upper-case prefix.
                    if (t.Length > 0) { hwType = " · " + t; _ramType = t; }
                    string f = sys2.FormClass();
                    if (f.Length > 0) hwForm = " · " + f;
                    // This loop counts every module entry as a slot, counts the populated ones and
                    // keeps the highest speed; for example, four entries with two filled at 5600
                    // give " · 5600 MT/s · 2/4 slots".
                    int spd = 0, popN = 0, slotsN = 0;
                    foreach (var m in sys2.Modules)
                    {
                        slotsN++;
                        if (m.CapacityBytes > 0) popN++;
                        if (m.SpeedMTs > spd) spd = m.SpeedMTs;
                    }
                    string khe = SysInfoWpf.Services.LanguageManager.IsEnglish ? " slots" : " khe";
                    // Builds a spec line such as "64 GB DDR5 · 5600 MT/s · 2/2 khe", leaving out
                    // each part whose source is zero or empty.
                    _memSpec = Gb(hwTotal) + (t.Length > 0 ? " " + t : "")
                        + (spd > 0 ? " · " + spd.ToString(Inv) + " MT/s" : "")
                        + (slotsN > 0 ? " · " + popN + "/" + slotsN + khe : "");
                }
            }
            catch { }

            TxtMachine.Text = "RAM " + Gb(hwTotal) + hwParts + hwType + hwForm + " · " + Environment.ProcessorCount + " luồng CPU";
            // When SMBIOS gave nothing, the spec text from the XAML is left as it is.
            if (_memSpec.Length > 0) TxtMemSpec.Text = _memSpec;
            // The chip shows the CPU thread count and adds AVX2 and non-temporal tags only when
            // the hardware intrinsics report support.
            TxtEngineChip.Text = "Engine Turbo · " + Environment.ProcessorCount + " luồng"
                + (System.Runtime.Intrinsics.X86.Avx2.IsSupported ? " · AVX2" : "")
                + (System.Runtime.Intrinsics.X86.Sse2.X64.IsSupported ? " · non-temporal" : "");
        }

        /// <summary>
        /// Rounds to the nearest whole GiB, so 17,179,869,184 bytes gives "16 GB"; zero or negative
        /// input gives "?".
        /// </summary>
        private static string Gb(long b) => b > 0 ? ((long)Math.Round(b / 1073741824.0)) + " GB" : "?";

        /// <summary>
        /// Holds one Border per engine worker, in the same order as MapCells.Items; StartTurbo
        /// clears it and UpdateCells rebuilds it.
        /// </summary>
        private readonly List<Border> _cells = new();

        private void Preset_Click(object sender, RoutedEventArgs e)
        {
            // A sender without a string Tag runs the standard preset.
            var id = (sender as FrameworkElement)?.Tag as string ?? "standard";
            // Only the deep and endless presets ask for confirmation; No is the default button,
            // and any answer other than Yes aborts.
            if (id == "deep" || id == "endless")
            {
                if (AppDialog.Show(this,
                        "🔴 NGUY HIỂM — mức Cực sâu / Qua đêm ép RAM & CPU rất nặng, máy RẤT NÓNG và chạy lâu.\n\n" +
                        "Bài test này chỉ để THAM KHẢO, KHÔNG cần và KHÔNG nên chạy thường xuyên.\n\n" +
                        "Trước khi chạy:\n" +
                        "• Bắt buộc CẮM SẠC.\n" +
                        "• Đặt máy nơi THOÁNG KHÍ, không che quạt / khe tản nhiệt.\n\n" +
                        "Chạy nóng kéo dài có thể làm GIẢM TUỔI THỌ linh kiện.\n\n" +
                        "Vẫn tiếp tục chạy mức này?",
                        L($"Cảnh báo — {PresetName(id)}", $"Warning — {PresetName(id)}"),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
            }
            StartTurbo(id);
        }

        /// <summary>
        /// Repeats the last preset; for "custom" this reuses the options stored in _customOpt.
        /// </summary>
        private void BtnRerun_Click(object sender, RoutedEventArgs e) => StartTurbo(_lastPreset);

        private void BtnCustom_Click(object sender, RoutedEventArgs e)
        {
            // The overlay cannot open during a run, so _customOpt cannot change under a running
            // test.
            if (!_running) CustomOverlay.Visibility = Visibility.Visible;
        }

        private void CustomOverlay_Close(object sender, RoutedEventArgs e) =>
            CustomOverlay.Visibility = Visibility.Collapsed;

        private void CustomOverlay_BackdropDown(object sender, MouseButtonEventArgs e) =>
            CustomOverlay.Visibility = Visibility.Collapsed;

        private void BtnCustomStart_Click(object sender, RoutedEventArgs e)
        {
            // The time tag is read in seconds; a missing item or a non-numeric tag falls back to
            // 300.
            var budget = CmbCustomTime.SelectedItem is System.Windows.Controls.ComboBoxItem ti
                         && int.TryParse(ti.Tag as string, out var m) ? m : 300;
            var depth = (CmbCustomDepth.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "normal";

            var opt = new RamTurboEngine.Options { TimeBudgetSeconds = budget };
            // A budget of 0 means no time limit, so both cycle bounds are set to 0 and the run
            // continues until stopped.
            if (budget == 0)
            {
                // "Vô hạn (tay dừng)": không tự kết thúc — chạy tới khi bấm Dừng.
                opt.MinCycles = 0;
                opt.MaxCycles = 0;
            }
            // Depth sets the minimum cycles and the bit-fade time. With budget 0, "light" still
            // raises MinCycles to 1, while "hard" and the default keep 0.
            switch (depth)
            {
                case "light":
                    opt.MinCycles = Math.Max(1, opt.MinCycles);
                    opt.BitFadeSeconds = 0;
                    break;
                case "hard":
                    opt.MinCycles = budget == 0 ? 0 : 2;
                    opt.BitFadeSeconds = 30;
                    break;
                default:
                    opt.MinCycles = budget == 0 ? 0 : 1;
                    opt.BitFadeSeconds = 20;
                    break;
            }
            // Stored for StartTurbo, which copies it field by field instead of running it
            // directly.
            _customOpt = opt;

            CustomOverlay.Visibility = Visibility.Collapsed;
            StartTurbo("custom");
        }

        /// <summary>
        /// Null until a custom run is started once; StartTurbo then uses the standard options for
        /// "custom".
        /// </summary>
        private RamTurboEngine.Options _customOpt;

        /// <summary>
        /// Builds fresh Options for each preset id; "custom" and unknown ids get the standard
        /// values, and MaxCycles is set only for "endless".
        /// </summary>
        private static RamTurboEngine.Options OptionsFor(string id)
        {
            var o = new RamTurboEngine.Options();
            switch (id)
            {
                case "quick":
                    o.TimeBudgetSeconds = 60; o.MinCycles = 1; o.BitFadeSeconds = 0; break;
                case "deep":
                    o.TimeBudgetSeconds = 7200; o.MinCycles = 2; o.BitFadeSeconds = 90; break;
                case "endless":
                    // Zero budget and zero cycle bounds make this an open-ended run that stops
                    // only on request.
                    o.TimeBudgetSeconds = 0; o.MinCycles = 0; o.MaxCycles = 0; o.BitFadeSeconds = 60; break;
                default: // standard
                    o.TimeBudgetSeconds = 300; o.MinCycles = 1; o.BitFadeSeconds = 20; break;
            }
            return o;
        }

        private static string PresetName(string id) => id switch
        {
            "quick" => L("Nhanh", "Quick"),
            "deep" => L("Cực sâu", "Extreme"),
            "custom" => L("Tùy chọn", "Custom"),
            "endless" => L("Qua đêm", "Overnight"),
            _ => L("Tiêu chuẩn", "Standard"),
        };

        /// <summary>Đặc thù theo LOẠI RAM: DDR4/DDR3 không bắt buộc phải mở rộng test; DDR5/DDR6 dễ có lỗi
        /// chập chờn do on-die ECC che lỗi yếu.
        /// bitFadeMul: nhân hệ số thời gian treo bit-fade (1.5 = test giữ dữ liệu lâu hơn một chút).</summary>
        private (string type, double bitFadeMul, string hint) RamProfile()
        {
            // The null guard and upper-casing let one prefix check match "ddr5" and "DDR5" alike.
            string t = (_ramType ?? "").ToUpperInvariant();
            if (t.Length == 0)
                return ("Auto", 1.0, L("Loại RAM không xác định — dùng bộ test tổng quát (phù hợp mọi loại).",
                    "Unknown RAM type — using general test suite (compatible with all memory types)."));
            // Giữ nguyên bộ thuật toán chuẩn của engine; DDR5/DDR6 mở rộng thêm kiểm tra giữ dữ liệu (bit-fade).
            if (t.StartsWith("DDR5") || t.StartsWith("LPDDR5") || t.StartsWith("DDR6") || t.StartsWith("LPDDR6"))
                return (_ramType, 1.5, L("RAM tốc độ cao (" + _ramType + ") — kéo dài kiểm tra giữ dữ liệu (bit-fade) do mật độ cao / ECC trên die dễ che lỗi yếu.", "High-speed RAM (" + _ramType + ") — extended data retention (bit-fade) check because high density / on-die ECC can mask weak errors."));
            if (t.StartsWith("DDR4") || t.StartsWith("LPDDR4") || t.StartsWith("DDR3") || t.StartsWith("LPDDR3"))
                return (_ramType, 1.0, L("Bộ test chuẩn cho " + _ramType + ".", "Standard test suite for " + _ramType + "."));
            return (_ramType, 1.0, L("Bộ test tổng quát cho " + _ramType + ".", "General test suite for " + _ramType + "."));
        }
        // ---------------- Engine Turbo ----------------

        private async void StartTurbo(string presetId)
        {
            // Returns silently if a run is active, so extra clicks and shortcuts are ignored.
            if (_running) return;
            // Checks the license again because reruns and number keys reach this method without
            // passing through ShowFor.
            if (!SysInfoWpf.Services.Licensing.ShopLicenseUi.EnsureAllowed(this, "ram.deep")) return;
            _running = true;
            _lastPreset = presetId;
            // The custom options are copied because the lines below change opt; without the copy
            // each rerun would scale BitFadeSeconds again, for example 20, then 30, then 45.
            var opt = presetId == "custom"
                ? (_customOpt != null
                    ? new RamTurboEngine.Options
                    {
                        TimeBudgetSeconds = _customOpt.TimeBudgetSeconds,
                        MinCycles = _customOpt.MinCycles,
                        MaxCycles = _customOpt.MaxCycles,
                        BitFadeSeconds = _customOpt.BitFadeSeconds,
                    }
                    : OptionsFor("standard"))
                : OptionsFor(presetId);
            var feat = RamProfile();
            // Scales only a non-zero bit-fade time; for example, the deep preset's 90 s on DDR5
            // becomes Math.Round(135.0) = 135.
            if (opt.BitFadeSeconds > 0) opt.BitFadeSeconds = (int)Math.Round(opt.BitFadeSeconds * feat.bitFadeMul);

            _cts = new System.Threading.CancellationTokenSource();
            // Starts in the set state, so the engine does not wait before the first pause request.
            _pause = new System.Threading.ManualResetEventSlim(initialState: true); // engine tạm dừng/tiếp tục
            opt.Cancellation = _cts.Token;
            opt.Pause = _pause;

            // Disabling the preset panel blocks new runs until the finally block enables it again.
            PnlPresets.IsEnabled = false;
            PnlVerdict.Visibility = Visibility.Collapsed;
            BtnPause.IsEnabled = true; BtnPause.Content = "⏸ Tạm dừng";
            BtnStop.IsEnabled = true;
            TxtTitle.Text = "Đang chuẩn bị bộ nhớ (khóa RAM)…";
            TxtCurrent.Text = L($"Mức {PresetName(presetId)} · Bài test: {feat.type} · Máy có thể chậm trong lúc test.",
                $"Level {PresetName(presetId)} · Test: {feat.type} · The PC may be slow during the test.");
            // Resets the error count and its colour, since Poll only ever switches the colour to
            // the error brush.
            TxtErrors.Text = "0"; TxtErrors.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "OkBrush");
            // Emptying the cell list forces UpdateCells to rebuild the map for the new run's
            // worker count.
            _cells.Clear(); MapCells.Items.Clear();

            // Poll ~4 Hz → cập nhật UI/vòng tròn/tốc độ
            _poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _poll.Tick += (_, _) => Poll();
            _poll.Start();

            // Recorded in UTC and passed to the saved result as the run's start time.
            var started = DateTime.UtcNow;
            RamTurboEngine.Result res = null;
            try
            {
                // The engine runs on a thread-pool thread; await brings control back to the UI
                // thread, so the code after it can update controls directly.
                res = await System.Threading.Tasks.Task.Run(() => RamTurboEngine.Run(opt));
            }
            catch (Exception ex) { res = new RamTurboEngine.Result { State = "Failed", FailureReason = ex.Message }; }
            finally
            {
                // Runs on success and on failure, so the timer stops and the controls come back
                // even when the engine throws.
                _poll?.Stop(); _poll = null; _running = false;
                PnlPresets.IsEnabled = true; BtnPause.IsEnabled = false; BtnStop.IsEnabled = false;
            }
            // Poll cuối cho vòng/bản đồ
            Poll();
            // Replaces the last live reading with the run average, marked "(TB)".
            if (res != null && res.AvgThroughputGBs > 0) TxtSpeed.Text = res.AvgThroughputGBs.ToString("0.0", Inv) + " GB/s (TB)";
            ShowVerdict(res, presetId, started);
        }

        private void Poll()
        {
            // Reads the engine's static snapshot; null means there is nothing to show yet, and the
            // UI is left as it is.
            var sn = RamTurboEngine.GetSnapshot();
            if (sn == null) return;
            SetRing(sn.Percent);
            TxtPercent.Text = sn.Percent.ToString("0", Inv) + "%";
            // Shows the cycle number once one has started, otherwise "allocating" during the
            // Allocating state and "ready" for any other state.
            TxtCycle.Text = sn.Cycle > 0 ? "chu kỳ " + sn.Cycle : (sn.State == "Allocating" ? "cấp phát…" : "sẵn sàng");
            if (sn.State == "Running" || sn.State == "Paused")
            {
                TxtTitle.Text = (sn.State == "Paused" ? "⏸ Tạm dừng · " : "") + sn.CurrentTest;
                TxtCurrent.Text = "Thuật toán " + sn.TestIndex + "/" + sn.TestsPerCycle + " · chu kỳ " + sn.Cycle + " · " + sn.CyclePercent.ToString("0", Inv) + "% chu kỳ · " + sn.Workers + " luồng CPU";
            }
            TxtErrors.Text = sn.Errors.ToString("N0", Inv);
            // Turns red once any error is seen and does not switch back during the run.
            if (sn.Errors > 0) TxtErrors.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ErrBrush");
            TxtSpeed.Text = sn.ThroughputGBs > 0 ? sn.ThroughputGBs.ToString("0.0", Inv) + " GB/s" : "—";
            TxtElapsed.Text = Fmt(sn.ElapsedSeconds);
            // Uses the engine's ETA when it has one; with no ETA, an active endless run shows ∞
            // and any other run shows a dash.
            TxtEta.Text = sn.EtaSeconds is double eta ? Fmt(eta) : (_lastPreset == "endless" && _running ? "∞" : "—");
            UpdateCells(sn);
            UpdateMemoryPanel();
        }

        // ---------------- Bộ nhớ (AIDA64: mỗi giây) ----------------

        private static string MemGb(ulong b) => (b / (1024.0 * 1024 * 1024)).ToString("0.0", Inv) + " GB";
        /// <summary>
        /// Values under 1 GiB show as whole MB, for example 536,870,912 bytes as "512 MB"; larger
        /// values use MemGb.
        /// </summary>
        private static string MemAuto(ulong b) =>
            b < 1024UL * 1024 * 1024 ? (b / (1024.0 * 1024)).ToString("0", Inv) + " MB" : MemGb(b);

        private void UpdateMemoryPanel()
        {
            // GlobalMemoryStatusEx requires dwLength to hold the structure size; if the call
            // fails, the whole panel keeps its previous values.
            var ms = new Native.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
            if (!Native.GlobalMemoryStatusEx(ref ms)) return;
            // Each call adds one load-percentage sample to the chart; the redraw is then
            // requested.
            RamPctChart.Add("RAM", ms.dwMemoryLoad, out _);
            RamPctChart.InvalidateVisual();
            RunRamPct.Text = "— " + ms.dwMemoryLoad.ToString(Inv) + "%";
            // Clamps to zero if available memory ever reads above the total, which avoids an
            // unsigned wrap to a huge value.
            ulong inUse = (ulong)(ms.ullTotalPhys > ms.ullAvailPhys ? (long)(ms.ullTotalPhys - ms.ullAvailPhys) : 0);
            TxtMemInUse.Text = MemGb(inUse) + "  (" + ms.dwMemoryLoad.ToString(Inv) + "%)";
            TxtMemAvail.Text = MemGb(ms.ullAvailPhys);
            // GetPerformanceInfo needs cb set to the structure size; when it fails, only the
            // commit and kernel fields keep their old text.
            var pi = new Native.PERFORMANCE_INFORMATION { cb = (uint)Marshal.SizeOf<Native.PERFORMANCE_INFORMATION>() };
            if (Native.GetPerformanceInfo(ref pi, pi.cb))
            {
                // These counters are in pages, so each is multiplied by the page size; with
                // 4096-byte pages, 262,144 pages give "1.0 GB".
                ulong k = pi.PageSize;
                TxtMemCommit.Text = MemGb(pi.CommitTotal * k) + " / " + MemGb(pi.CommitLimit * k);
                TxtMemCached.Text = MemAuto(pi.SystemCache * k);
                TxtMemPaged.Text = MemAuto(pi.KernelPaged * k);
                TxtMemNonPaged.Text = MemAuto(pi.KernelNonpaged * k);
            }
        }

        // ----- Bản đồ vùng: mỗi ô = 1 luồng CPU, thanh xanh chạy qua để biết máy còn đang test -----
        private void UpdateCells(RamTurboEngine.Snapshot sn)
        {
            // Draws one cell per engine worker; a zero or negative worker count leaves the map
            // untouched.
            int w = sn.Workers;
            if (w <= 0) return;
            // Cells are rebuilt only when the worker count changes, so normal ticks just resize
            // the existing bars.
            if (_cells.Count != w)
            {
                _cells.Clear(); MapCells.Items.Clear();
                // Integer division spreads the tested bytes evenly; for example, 32 GiB over 16
                // workers labels each cell "2 GB".
                long share = sn.TestedBytes / w;
                for (int i = 0; i < w; i++)
                {
                    var cell = new Border
                    {
                        Width = 46, Height = 30, CornerRadius = new CornerRadius(6),
                        Margin = new Thickness(0, 0, 5, 5),
                        BorderThickness = new Thickness(1), ClipToBounds = true,
                        ToolTip = "Luồng " + i + " · vùng " + Gb(share),
                    };
                    // Resource references keep the cell colours in step with the theme brushes.
                    cell.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                    cell.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
                    var grid = new Grid();
                    var bar = new Border
                    {
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 0,
                        Background = new SolidColorBrush(Color.FromArgb(153, 34, 197, 94)),
                    };
                    // The bar has to be the grid's first child, because the update loop fetches it
                    // through Children[0].
                    grid.Children.Add(bar);
                    grid.Children.Add(new TextBlock
                    {
                        Text = i.ToString(Inv), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    });
                    cell.Child = grid;
                    _cells.Add(cell);
                    MapCells.Items.Add(cell);
                }
                TxtMapTitle.Text = $"BẢN ĐỒ VÙNG RAM ĐANG TEST · {w} ô = {w} luồng CPU, mỗi ô ~{Gb(share)} (đỏ = có lỗi)";
            }
            // Stops at the shorter of the worker count and the progress array; the same index also
            // reads WorkerHasError.
            for (int i = 0; i < w && i < sn.WorkerProgress.Length; i++)
            {
                var bar = (Border)((Grid)_cells[i].Child).Children[0];
                // 44 is the 46-pixel cell width minus its two 1-pixel borders, so a progress value
                // of 0.5 draws a 22-pixel bar.
                bar.Width = Math.Max(0, 44 * sn.WorkerProgress[i]);
                bar.Background = sn.WorkerHasError[i]
                    ? new SolidColorBrush(Color.FromArgb(204, 239, 68, 68))
                    : new SolidColorBrush(Color.FromArgb(153, 34, 197, 94));
                // Once a worker reports an error, its cell border switches to the error brush for
                // the rest of the run.
                if (sn.WorkerHasError[i]) _cells[i].SetResourceReference(Border.BorderBrushProperty, "ErrBrush");
            }
        }

        private static string Fmt(double sec)
        {
            // Negative seconds clamp to zero; 125 gives "02:05" and 3725 gives "1:02:05", with
            // hours shown only from one hour up.
            var s = TimeSpan.FromSeconds(Math.Max(0, sec));
            return s.TotalHours >= 1 ? ((int)s.TotalHours) + ":" + s.Minutes.ToString("00") + ":" + s.Seconds.ToString("00")
                 : s.Minutes.ToString("00") + ":" + s.Seconds.ToString("00");
        }

        /// <summary>Vòng tiến độ: 1 cung tròn đi theo %.</summary>
        private void SetRing(double percent)
        {
            // Capped just below 100% because an arc whose end point equals its start draws
            // nothing, which would empty the ring at completion.
            double p = Math.Max(0, Math.Min(99.999, percent)) / 100.0;
            double r = 47.5, cx = 52, cy = 52;
            double ang = p * Math.PI * 2;
            var start = new System.Windows.Point(cx, cy - r);
            // The angle is measured clockwise from the top of the circle; at 25% the end point is
            // (99.5, 52).
            var end = new System.Windows.Point(cx + r * Math.Sin(ang), cy - r * Math.Cos(ang));
            var fig = new System.Windows.Media.PathFigure { StartPoint = start, IsClosed = false };
            // The large-arc flag goes on once progress passes half, so the segment takes the long
            // way around.
            fig.Segments.Add(new System.Windows.Media.ArcSegment(end, new System.Windows.Size(r, r), 0, p > 0.5,
                System.Windows.Media.SweepDirection.Clockwise, isStroked: true));
            // At 0% the geometry is cleared rather than drawn as a zero-length arc.
            RingArc.Data = p <= 0 ? null : new System.Windows.Media.PathGeometry(new[] { fig });
        }

        private void ShowVerdict(RamTurboEngine.Result res, string presetId, DateTime startedUtc)
        {
            // A null result shows nothing and saves nothing.
            if (res == null) return;
            // If saving throws, the error is logged and _lastReportPath keeps its previous value.
            try { _lastReportPath = _vm.SaveTurboResult(res, "turbo-" + presetId, startedUtc); }
            catch (Exception ex) { Diag.Silent("RamDeep.SaveTurbo", ex); }
            PnlVerdict.Visibility = Visibility.Visible;
            string verdict; string tone;
            switch (res.State)
            {
                case "NoErrors":
                    verdict = "✓ Không phát hiện lỗi RAM — " + res.CompletedCycles + " chu kỳ, " + Gb(res.TestedBytes);
                    tone = "OkBrush"; break;
                case "Errors":
                    verdict = "✗ PHÁT HIỆN " + res.Errors.ToString("N0", Inv) + " LỖI RAM";
                    tone = "ErrBrush"; break;
                // A stop after at least one full cycle reports its counts; a stop before any cycle
                // finished is shown as inconclusive.
                case "Cancelled":
                    // Dừng NGAY cũng phải kết luận ĐÚNG: nếu đã hoàn tất ít nhất 1 chu kỳ thì vẫn có ý nghĩa,
                    // còn dừng giữa chu kỳ thì không nên hiểu là "pass".
                    verdict = res.CompletedCycles > 0
                        ? "■ Đã dừng sớm — " + res.CompletedCycles + " chu kỳ trọn, " + res.Errors.ToString("N0", Inv) + " lỗi (chưa chạy hết mức đã chọn)"
                        : "■ Đã dừng — chưa xong chu kỳ nào, chưa đủ để kết luận";
                    tone = "WarnBrush"; break;
                // Covers "Failed" and any other state the engine returns, showing its failure
                // reason.
                default:
                    verdict = "Không chạy được test: " + res.FailureReason;
                    tone = "WarnBrush"; break;
            }
            TxtVerdict.Text = verdict;
            TxtVerdict.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, tone);
            PnlVerdict.SetResourceReference(Border.BorderBrushProperty, tone);

            var sb = new System.Text.StringBuilder();
            var avg = res.AvgThroughputGBs.ToString("0.0", Inv);
            // A null backend name becomes an empty string before it is translated.
            var bk = LanguageManager.Translate(res.Backend ?? "");
            sb.AppendLine(L($"Mức {PresetName(presetId)} · {Fmt(res.ElapsedSeconds)} · {res.Workers} luồng · TB {avg} GB/s · {bk}" +
                (res.Locked ? " · đã khóa trong RAM" : " · không khóa được (có thể bị đẩy ra pagefile)"),
                $"Level {PresetName(presetId)} · {Fmt(res.ElapsedSeconds)} · {res.Workers} threads · avg {avg} GB/s · {bk}" +
                (res.Locked ? " · locked in physical RAM" : " · not locked (may be paged out to pagefile)")));
            if (res.Errors > 0)
            {
                // Lists at most eight bits, those with the highest error counts, in the form "bit
                // N (count)".
                sb.AppendLine("Bit lệch: " + string.Join(", ", res.ErrorsByBit.OrderByDescending(k => k.Value).Take(8).Select(k => "bit " + k.Key + " (" + k.Value + ")")));
                sb.AppendLine("Theo luồng / vùng: " + string.Join(", ", res.ErrorsByWorker.OrderByDescending(k => k.Value).Take(8).Select(k => "#" + k.Key + " (" + k.Value + ")")));
                sb.AppendLine("Theo thuật toán: " + string.Join(", ", res.ErrorsByTest.OrderByDescending(k => k.Value).Select(k => k.Key + " (" + k.Value + ")")));
                // The hint checks a single failing bit first, then a single failing worker region,
                // and otherwise points to unstable settings or heat.
                sb.AppendLine(res.ErrorsByBit.Count == 1
                    ? "→ Lỗi dồn vào 1 bit cố định: thường là 1 chip / chân dữ liệu hỏng — thử từng thanh để tìm thanh lỗi."
                    : (res.ErrorsByWorker.Count == 1
                        ? "→ Lỗi gom ở 1 vùng: thường do 1 thanh RAM / 1 rank — thử từng thanh."
                        : "→ Lỗi rải nhiều bit / nhiều vùng: hay gặp khi XMP/EXPO / ép xung không ổn định hoặc nhiệt cao — thử tắt XMP/EXPO rồi chạy lại."));
            }
            else if (res.State == "NoErrors")
                sb.AppendLine("Không có lỗi trong " + res.CompletedCycles + " chu kỳ × " + (res.TestsPerCycle > 0 ? res.TestsPerCycle : RamTurboEngine.DefaultTests.Length) +
                              " thuật toán. Muốn chắc hơn khi nghi ngờ lỗi chập chờn: chạy mức Cực sâu hoặc Qua đêm.");
            // Every verdict ends with the history note, even when saving failed above.
            sb.Append("Kết quả đã lưu vào lịch sử (mục bên dưới).");
            TxtVerdictDetail.Text = sb.ToString();
            TxtTitle.Text = verdict; // tiêu đề cũng chuyển sang kết luận cuối
            // Shows the engine's last timeline entry, or nothing when the timeline is empty.
            TxtCurrent.Text = res.Timeline.LastOrDefault() ?? "";
        }

        private void BtnOpenReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing path or a file that has been deleted both give the "no report yet"
                // message.
                if (string.IsNullOrEmpty(_lastReportPath) || !System.IO.File.Exists(_lastReportPath))
                { AppDialog.Show(this, "Chưa có báo cáo.", "RAM chuyên sâu"); return; }
                // Reports an error if ShellLaunch cannot open the file; an exception goes to the
                // outer catch instead.
                if (!ShellLaunch.Open(_lastReportPath))
                    AppDialog.Show(this, "Không mở được báo cáo: " + _lastReportPath, "RAM chuyên sâu");
            }
            catch (Exception ex) { AppDialog.Show(this, L("Không mở được báo cáo: ", "Could not open the report: ") + Diag.UserReason(ex), "RAM chuyên sâu"); }
        }

        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when idle, so a stale click after a run ends has no effect.
            if (!_running || _pause == null) return;
            // The event state is the source of truth; the button caption is only changed to match
            // it.
            if (_pause.IsSet)
            {
                // Đang chạy → tạm dừng.
                _pause.Reset();
                BtnPause.Content = "▶ Tiếp tục";
            }
            else
            {
                _pause.Set();
                BtnPause.Content = "⏸ Tạm dừng";
            }
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e) => StopTurbo();

        private void StopTurbo()
        {
            // Setting the pause event first releases a paused run so it can act on the
            // cancellation; any error while signalling is ignored.
            try { _pause?.Set(); _cts?.Cancel(); RamTurboEngine.RequestStop(); } catch { }
            // The title keeps this text until StartTurbo's continuation replaces it with the
            // verdict.
            TxtTitle.Text = "Đang dừng…";
        }

        // ---------------- Thanh tác vụ dưới ----------------

        private void BtnPreflight_Click(object sender, RoutedEventArgs e) => _vm.RunPreflight();
        private void BtnPrepareUsb_Click(object sender, RoutedEventArgs e) => _vm.PrepareUsb();
        private void BtnReboot_Click(object sender, RoutedEventArgs e) => _vm.RequestReboot();

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Nhập báo cáo RAM Deep",
                Filter = "Báo cáo JSON (*.report.json)|*.report.json|Tất cả (*.*)|*.*",
            };
            // Only a confirmed dialog (true) passes the chosen path to the view model.
            if (dlg.ShowDialog(this) == true) _vm.ImportReport(dlg.FileName);
        }

        /// <summary>Phím tắt: Esc đóng Tùy chọn / dừng khi đang chạy / đóng cửa sổ khi rảnh;
        /// 1 = Nhanh, 2 = Tiêu chuẩn, 3 = Tùy chọn, 4 = Qua đêm (hàng số hoặc NumPad).</summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape works in order: it closes the overlay first, else stops a running test, else
            // closes the window.
            if (e.Key == Key.Escape)
            {
                if (CustomOverlay.Visibility == Visibility.Visible) CustomOverlay.Visibility = Visibility.Collapsed;
                else if (_running) StopTurbo();
                else Close();
                e.Handled = true;
                return;
            }
            // Number keys are ignored during a run and while a text box has focus, so typing
            // digits never starts a test.
            if (_running || e.OriginalSource is System.Windows.Controls.TextBox) return;
            // Key 3 opens the custom overlay instead of starting a run.
            if (e.Key == Key.D3 || e.Key == Key.NumPad3) { CustomOverlay.Visibility = Visibility.Visible; e.Handled = true; return; }
            string id = (e.Key == Key.D1 || e.Key == Key.NumPad1) ? "quick"
                      : (e.Key == Key.D2 || e.Key == Key.NumPad2) ? "standard"
                      : (e.Key == Key.D4 || e.Key == Key.NumPad4) ? "endless" : null;
            // Keys other than 1, 2 and 4 leave the event unhandled, so it keeps routing normally.
            if (id != null) { StartTurbo(id); e.Handled = true; }
        }
    }
}
