/*
 * Drives the dynamic parts of the main window's header: the battery chip in the HUD row, the
 * install-software button, snap-to-item scrolling for the navigation tree, and a generated hero
 * banner for the "cpu" and "ai" pages. UpdateBatteryHud takes a BatterySnapshot, shows or hides
 * the chip column when battery presence changes, and builds the subtitle text through
 * BatteryHudSub. ShowPageHero turns page rows into key/value facts through PageHero, and BuildHero
 * composes them into a Grid inside PageHeroCard. When a live-load delegate is passed, a shared
 * one-second DispatcherTimer calls TickHeroLive, which stops the timer once _heroLive is cleared.
 * Nav snapping hooks the tree's internal ScrollViewer and defers each snap to Background priority;
 * the _navSnapping flag makes the handler ignore the scroll the snap itself causes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.ViewModels;
using SysInfoWpf.Views;

namespace SysInfoWpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Refreshes the battery chip from a snapshot. A null snapshot is treated the same as a
        /// machine without a battery. Exceptions are logged silently, so a bad snapshot never
        /// breaks the caller's update loop.
        /// </summary>
        private void UpdateBatteryHud(BatterySnapshot b)
        {
            try
            {
                bool has = b != null && b.HasBattery;
                // Layout is touched only when battery presence flips, since _hudBat caches the
                // last state. The column gets zero width when there is no battery, the fixed
                // compact width when _hudDual is true, and otherwise a star share.
                if (_hudBat != has)
                {
                    _hudBat = has;
                    ChipBatCard.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
                    ColHudBat.Width = !has ? new GridLength(0)
                        : _hudDual == true ? new GridLength(HudCompactColW)
                        : new GridLength(1, GridUnitType.Star);
                }
                // Once the chip is collapsed, none of its text or bar values are written.
                if (!has) return;

                int pct = b.Percent;
                // A negative Percent means the level is unknown. It shows as "--" with an empty
                // bar instead of a negative value.
                ChipBatVal.Text = pct >= 0 ? pct.ToString(CultureInfo.InvariantCulture) + "%" : "--";
                ChipBatBar.Value = pct >= 0 ? pct : 0;
                // Charging takes precedence over the level. While discharging, 15% gives ErrBrush,
                // 35% gives WarnBrush and 50% or more gives OkBrush; an unknown level gives the
                // muted brush.
                string brushKey = b.Charging ? "LoadBrush"
                    : pct < 0 ? "TextMutedBrush"
                    : pct < 20 ? "ErrBrush"
                    : pct < 50 ? "WarnBrush"
                    : "OkBrush";
                // A resource reference, not a fixed brush, so the bar picks up the new brush when
                // the theme's resources change.
                ChipBatBar.SetResourceReference(Control.ForegroundProperty, brushKey);
                ChipBatLbl.Text = LanguageManager.Translate(b.Charging ? "Pin · đang sạc" : b.Discharging ? "Pin · đang xả" : "Pin");
                ChipBatSub.Text = LanguageManager.Translate(BatteryHudSub(b));
                // The tooltip always has the state and rate lines. The power-plan line is added
                // only when PowerPlan is non-empty.
                ChipBatCard.ToolTip = LanguageManager.Translate(b.PowerStateText) + "\n" + LanguageManager.Translate(b.RateText)
                    + (b.PowerPlan.Length > 0 ? "\n" + LanguageManager.Translate("Chế độ nguồn:") + " " + LanguageManager.Translate(b.PowerPlan) : "");
            }
            catch (Exception ex) { Diag.Silent("MainWindow.BatHud", ex); }
        }

        /// <summary>
        /// Formats numbers with the app's current language culture. The two-argument overload lets
        /// a caller choose the culture explicitly.
        /// </summary>
        internal static string BatteryHudSub(BatterySnapshot b)
        {
            return BatteryHudSub(b, LanguageManager.Culture);
        }

        internal static string BatteryHudSub(BatterySnapshot b, CultureInfo culture)
        {
            if (b == null) return "-";
            // RateMW is in milliwatts and is shown in watts with at most one decimal, so 15500
            // gives "15.5 W". The rate stays empty when it is unknown or not positive.
            string rate = b.RateKnown && b.RateMW > 0 ? MeasuredText.UiNum(b.RateMW / 1000d, "0.#", culture) + " W" : "";
            if (b.Charging)
                return "Đang sạc" + (rate.Length > 0 ? " +" + rate : "");
            if (b.Discharging)
            {
                string left = "";
                // Remaining time is shown only when it is positive and under 259200 seconds (three
                // days). For example, 5400 gives hours 1 and minutes 30. Under an hour, the hours
                // part is left out entirely.
                if (b.LifeSeconds > 0 && b.LifeSeconds < 259200)
                {
                    int hours = b.LifeSeconds / 3600;
                    int minutes = b.LifeSeconds % 3600 / 60;
                    left = "còn " + (hours > 0 ? hours.ToString() + " giờ " : "") + minutes.ToString() + " phút";
                }
                return "Đang xả" + (rate.Length > 0 ? " -" + rate : "") + (left.Length > 0 ? " · " + left : "");
            }
            // The cases are checked in order: charging, discharging, full, off AC, then on AC but
            // neither charging nor full.
            if (b.Full) return "Đầy · cắm AC";
            if (!b.OnAc) return "-";
            return "Cắm AC · không sạc";
        }

        /// <summary>
        /// Chooses between two literal strings by language, rather than going through a Translate
        /// lookup.
        /// </summary>
        private static string LI(string vi, string en)
        {
            return LanguageManager.IsEnglish ? en : vi;
        }

        private void ApplyInstallButtonText(int level)
        {
            // At level 3 or higher the button content is set to null, so it shows no text. The
            // tooltip is set at every level.
            string txt = level >= 3
                ? null
                : LI("Cài phần mềm", "Install Software");
            BtnInstall.Content = txt;
            BtnInstall.ToolTip = LI("Cài ứng dụng thường dùng tự động và Microsoft Office", "Install popular apps automatically, plus Microsoft Office");
        }
        private void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            // The license check runs first. If it fails, nothing opens and no existing window is
            // brought forward.
            if (!SysInfoWpf.Services.Licensing.ShopLicenseUi.EnsureAllowed(this, InstallFeatureId)) return;
            // Đã có Cài phần mềm mở: kéo lên trước, KHÔNG mở chồng (hai cửa sổ cùng ghi một hạng mục = tranh nhau apply).
            if (SysInfoWpf.Views.InstallHubWindow.ShowExisting()) return;
            // Opening the window can throw. The failure is logged with its category and then
            // reported in an error dialog owned by this window.
            try
            {
                var wInstall = new InstallHubWindow(this);
                wInstall.Show();
                return;
            }
            catch (Exception exOpen)
            {
                Diag.Log("InstallHub", "Error", "open", exOpen);
                AppDialog.Show(this,
                    LI("Không mở được cửa sổ Cài phần mềm. Đóng rồi mở lại QA98; chi tiết lỗi đã ghi vào nhật ký chẩn đoán.",
                       "Could not open the Install Software window. Close and reopen QA98; the error details were written to the diagnostic log."),
                    "QA98", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }
        /// <summary>
        /// ApplyTemplate forces the tree's template to load, so the named ScrollViewer part exists
        /// before FindName looks for it. If that part is missing, snapping stays off with no error.
        /// </summary>
        private void InitNavSnap()
        {
            try
            {
                Tree.ApplyTemplate();
                _navScroll = (Tree.Template?.FindName("_tv_scrollviewer_", Tree) as ScrollViewer);
                if (_navScroll == null) return;
                _navScroll.ScrollChanged += (s, e) =>
                {
                    // Scrolls the snap itself caused, and changes under half a pixel, are ignored.
                    // Any pending snap is aborted, so in a burst of scroll events only the last
                    // one schedules a snap, and it runs after higher-priority input and layout
                    // work.
                    if (_navSnapping || Math.Abs(e.VerticalChange) < 0.5) return;
                    _navSnapOp?.Abort();
                    _navSnapOp = Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)SnapNavScroll);
                };
            }
            catch (Exception ex) { Diag.Silent("MainWindow.NavSnap.Init", ex); }
        }
        /// <summary>
        /// Moves the scroll offset to the nearest top edge of a visible tree item. It works from
        /// the current layout, so it runs from the dispatcher after scrolling settles.
        /// </summary>
        private void SnapNavScroll()
        {
            var sv = _navScroll;
            if (sv == null || sv.ScrollableHeight <= 0) return;
            try
            {
                double cur = sv.VerticalOffset;
                // Nothing snaps at either end of the range. This keeps the very top and bottom
                // reachable even when they don't line up with an item edge.
                if (cur <= 0.5 || cur >= sv.ScrollableHeight - 0.5) return;
                var content = sv.Content as UIElement;
                if (content == null) return;
                var tops = new List<double>();
                // Item tops come from recursion in tree order, not sorted by position, so they are
                // sorted before the search.
                CollectItemTops(Tree, content, tops);
                if (tops.Count == 0) return;
                tops.Sort();
                double lower = double.NaN, higher = double.NaN;
                foreach (var y in tops)
                {
                    // lower becomes the last top at or above the offset (within 0.5), and higher
                    // becomes the first top below it. With tops 0, 30, 60 and an offset of 40,
                    // lower is 30 and higher is 60.
                    if (y <= cur + 0.5) lower = y; else { higher = y; break; }
                }
                if (double.IsNaN(lower) || Math.Abs(cur - lower) < 0.5) return;
                // Ties go to the upper item. In the example, 40 snaps to 30 because 10 <= 20,
                // while 50 would snap to 60.
                double target = (double.IsNaN(higher) || (cur - lower) <= (higher - cur)) ? lower : higher;
                target = Math.Max(0, Math.Min(sv.ScrollableHeight, target));
                // The flag is cleared at Background priority, not right after the call. That way
                // the ScrollChanged raised by ScrollToVerticalOffset still sees it set and does
                // not schedule another snap.
                _navSnapping = true;
                try
                {
                    sv.ScrollToVerticalOffset(target);
                }
                finally
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => _navSnapping = false));
                }
            }
            catch (Exception ex) { Diag.Silent("MainWindow.NavSnap", ex); }
        }

        // offset of each item top (relative to panel content)
        private static void CollectItemTops(ItemsControl parent, UIElement content, List<double> tops)
        {
            // Only realized containers count: ContainerFromItem returns null for items that have
            // no generated container yet. Collapsed or hidden items are skipped.
            foreach (var raw in parent.Items)
            {
                var tvi = parent.ItemContainerGenerator.ContainerFromItem(raw) as TreeViewItem;
                if (tvi == null || !tvi.IsVisible) continue;
                // TransformToAncestor throws InvalidOperationException when the item is not under
                // content. Such an item is just left out.
                try { tops.Add(tvi.TransformToAncestor(content).Transform(new Point(0, 0)).Y); }
                catch (InvalidOperationException) { }
                // Only expanded items are searched recursively, so children of collapsed nodes add
                // no snap points.
                if (tvi.IsExpanded) CollectItemTops(tvi, content, tops);
            }
        }

        /// <summary>
        /// Builds button content as a translated TextBlock whose colour is set separately from the
        /// button's.
        /// </summary>
        private static TextBlock HeroLabel(string text, System.Windows.Media.Brush fg)
        {
            return new TextBlock { Text = LanguageManager.Translate(text), Foreground = fg };
        }

        private void ShowPageHero(string key, List<InfoRow> rows, bool on)
        {
            try
            {
                // The timer is stopped and the live delegate dropped before anything else. This
                // keeps a previous page's delegate from being polled after the page changes or the
                // hero is hidden.
                _heroTimer?.Stop();
                _heroLive = null;
                // Only the "cpu" and "ai" keys get a hero. For any other key, or when the hero is
                // off, the card is collapsed and its content removed.
                if (!on || rows == null || (key != "cpu" && key != "ai"))
                {
                    PageHeroCard.Visibility = Visibility.Collapsed;
                    PageHeroCard.Child = null;
                    return;
                }

                // A null field or value becomes an empty string, so the lambdas below can call
                // string methods on it.
                var kv = rows.Select(r => new KeyValuePair<string, string>(r.Field ?? "", r.Value ?? "")).ToList();
                if (key == "cpu")
                {
                    var f = PageHero.Cpu(kv);
                    // If the CPU facts are empty, the card is collapsed and no banner is built.
                    if (!f.Any) { PageHeroCard.Visibility = Visibility.Collapsed; return; }
                    BuildHero(f, "cpu",
                        new System.Windows.Media.SolidColorBrush(CpuSky), CpuSky,
                        null, null, null, null);
                }
                else
                {
                    var f = PageHero.Npu(kv);
                    // Rows are found by the text of their field name. The GPU row is matched
                    // anywhere in the field, ignoring case; the others must begin with the given
                    // text. Each match also requires the delegate it needs.
                    var live = rows.FirstOrDefault(r => (r.Field ?? "").StartsWith("Tải NPU", StringComparison.Ordinal) && r.Live != null);
                    var btn = rows.FirstOrDefault(r => (r.Field ?? "").StartsWith("Kiểm tra tổng thể", StringComparison.Ordinal) && r.ClickAction != null);
                    var gpu = rows.FirstOrDefault(r => (r.Field ?? "").IndexOf("Đo tốc độ AI trên GPU", StringComparison.OrdinalIgnoreCase) >= 0 && r.ClickAction != null);
                    var cpu = rows.FirstOrDefault(r => (r.Field ?? "").StartsWith("Đo tốc độ AI trên CPU", StringComparison.Ordinal) && r.ClickAction != null);
                    // If PageHero gave no title, a fixed default title is used.
                    if (f.Title.Length == 0) f.Title = "Trung tâm Tăng tốc AI (NPU · GPU · CPU)";
                    // The NPU and GPU buttons are always shown on this page. They fall back to
                    // opening the test windows, whose empty return string is ignored. The CPU
                    // button appears only if such a row was found.
                    BuildHero(f, "cpu",
                        new System.Windows.Media.SolidColorBrush(NpuDeep), NpuDeep,
                        live?.Live,
                        btn != null ? btn.ClickAction : () => { NpuTestWindow.ShowFor(this); return ""; },
                        gpu != null ? gpu.ClickAction : () => { GpuAiBenchWindow.ShowFor(this); return ""; },
                        cpu?.ClickAction);
                }
                // The card is made visible only after the build finishes. Any exception collapses
                // it instead.
                PageHeroCard.Visibility = Visibility.Visible;
            }
            catch (Exception ex) { Diag.Silent("MainWindow.PageHero", ex); PageHeroCard.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Replaces PageHeroCard's content with a three-column grid: an auto-width icon badge,
        /// star-width text and chips, and an auto-width action column. It sets the shared
        /// _heroLiveText, _heroLiveBar, _heroLive and _heroTimer fields that TickHeroLive reads.
        /// </summary>
        private void BuildHero(HeroFacts h, string icon, System.Windows.Media.Brush bg, System.Windows.Media.Color glow,
            Func<string> live, Func<string> npuClick, Func<string> gpuClick, Func<string> cpuClick)
        {
            var white = System.Windows.Media.Brushes.White;
            // Alpha 217 of 255 is about 85% opaque white, used for secondary text.
            var dim = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(217, 255, 255, 255));

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var badge = new Border { Width = 52, Height = 52, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(51, 255, 255, 255)),
                Child = new System.Windows.Controls.Image { Width = 30, Height = 30, Source = Icons.Get(icon) } };
            grid.Children.Add(badge);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = LanguageManager.Translate(h.Title), FontSize = 18, FontWeight = FontWeights.Bold, Foreground = white, TextWrapping = TextWrapping.Wrap });
            if (h.Subtitle.Length > 0)
                text.Children.Add(new TextBlock { Text = LanguageManager.Translate(h.Subtitle), FontSize = 12.5, Foreground = dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });

            var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var kv in h.Chips)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = LanguageManager.Translate(kv.Key).ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = dim });
                // Only these chip keys have their values passed through UiDecimals. All other
                // values are shown unchanged.
                string chipVal = kv.Key is "TDP" or "Turbo (PL2)" or "Xung tối đa" or "Cache"
                    ? MeasuredText.UiDecimals(kv.Value) : kv.Value;
                panel.Children.Add(new TextBlock { Text = LanguageManager.Translate(chipVal), FontSize = 14, FontWeight = FontWeights.Bold, Foreground = white,
                    FontFamily = (System.Windows.Media.FontFamily)(TryFindResource("MonoFont") ?? new System.Windows.Media.FontFamily("Consolas")) });
                chips.Children.Add(new Border { Child = panel, Padding = new Thickness(10, 5, 12, 6), Margin = new Thickness(0, 0, 8, 6), CornerRadius = new CornerRadius(10),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 255, 255, 255)),
                    BorderThickness = new Thickness(1), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(51, 255, 255, 255)) });
            }
            // The chips row is added only when at least one chip exists, so an empty WrapPanel
            // adds no top margin.
            if (chips.Children.Count > 0)
                text.Children.Add(chips);
            Grid.SetColumn(text, 1); grid.Children.Add(text);

            // The action column is built only when a live delegate or any click handler is given.
            // The CPU page passes all nulls, so its banner has no right column.
            if (live != null || npuClick != null || gpuClick != null || cpuClick != null)
            {
                var right = new StackPanel { Width = 230, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                if (live != null)
                {
                    right.Children.Add(new TextBlock { Text = LanguageManager.Translate("TẢI NPU (TRỰC TIẾP)"), FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = dim });
                    _heroLiveText = new TextBlock { Text = "…", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = white };
                    _heroLiveBar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 3, 0, 8), BorderThickness = new Thickness(0), Foreground = white,
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 255, 255, 255)) };
                    right.Children.Add(_heroLiveText); right.Children.Add(_heroLiveBar);
                    _heroLive = live;
                    // The timer is created once and reused on later builds. Its Tick handler is
                    // therefore attached only once, so ticks don't pile up.
                    if (_heroTimer == null)
                    {
                        _heroTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
                        _heroTimer.Tick += (s, e) => TickHeroLive();
                    }
                    // One immediate tick fills the value, so "…" is not left on screen for the
                    // first second.
                    TickHeroLive(); _heroTimer.Start();
                }
                if (npuClick != null)
                {
                    var b = new Button { Content = HeroLabel("🔍 Kiểm tra & Đo NPU", new System.Windows.Media.SolidColorBrush(NpuDeep)), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 0, 5),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Foreground = new System.Windows.Media.SolidColorBrush(NpuDeep), Background = white, BorderThickness = new Thickness(0), FontWeight = FontWeights.Bold,
                        ToolTip = LanguageManager.Translate("Kiểm tra 12 bước & đo độ trễ hàng lệnh, băng thông bộ nhớ, kiểu Tensor INT8/FP16 trên NPU") };
                    // The handler's return string is discarded. Exceptions are logged, so a
                    // failing test launcher does not take down the window.
                    b.Click += (s, e) => { try { npuClick(); } catch (Exception ex) { Diag.Silent("Hero.NpuCheck", ex); } };
                    right.Children.Add(b);
                }
                if (gpuClick != null)
                {
                    var b = new Button { Content = HeroLabel("⚡ Test AI của GPU", System.Windows.Media.Brushes.White), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 0, 5),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Foreground = System.Windows.Media.Brushes.White, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 255, 255, 255)), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(136, 255, 255, 255)),
                        BorderThickness = new Thickness(1), FontWeight = FontWeights.SemiBold,
                        ToolTip = LanguageManager.Translate("Đo thông lượng AI thực tế trên GPU (INT8 TOPS, FP16 TFLOPS, FP32, Băng thông VRAM & DirectML)") };
                    b.Click += (s, e) => { try { gpuClick(); } catch (Exception ex) { Diag.Silent("Hero.GpuAiCheck", ex); } };
                    right.Children.Add(b);
                }
                if (cpuClick != null)
                {
                    var b = new Button { Content = HeroLabel("🧠 Test AI của CPU", System.Windows.Media.Brushes.White), Padding = new Thickness(10, 4, 10, 4),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Foreground = System.Windows.Media.Brushes.White, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 255, 255, 255)), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(102, 255, 255, 255)),
                        BorderThickness = new Thickness(1), FontWeight = FontWeights.SemiBold,
                        ToolTip = LanguageManager.Translate("Đo thông lượng AI INT8 & FP32 trên mọi luồng của CPU") };
                    b.Click += (s, e) => { try { cpuClick(); } catch (Exception ex) { Diag.Silent("Hero.CpuAiCheck", ex); } };
                    right.Children.Add(b);
                }
                Grid.SetColumn(right, 2); grid.Children.Add(right);
            }

            // The card's padding, corners, background, border and effect are reset on every build,
            // overwriting any styling from XAML.
            PageHeroCard.Child = grid;
            PageHeroCard.Padding = new Thickness(20, 16, 20, 16);
            PageHeroCard.CornerRadius = new CornerRadius(8);
            PageHeroCard.Background = bg;
            PageHeroCard.BorderThickness = new Thickness(0);
            PageHeroCard.Effect = null; // strip glow effect — clean background
        }

        private void TickHeroLive()
        {
            try
            {
                // The timer stops only when there is no delegate. While the card is merely hidden,
                // ticks still fire but return without sampling.
                if (_heroLive == null || PageHeroCard.Visibility != Visibility.Visible) { if (_heroLive == null) _heroTimer?.Stop(); return; }
                // No sample is taken while the window is minimized or not visible.
                if (WindowState == WindowState.Minimized || !IsVisible) return;
                string v = _heroLive();
                // A reading starting with a number followed by "%" is treated as a percentage. For
                // "37.6 %" the text shows "38 %" and the bar is set to 37.6.
                var m = Regex.Match(v ?? "", @"^(\d+(?:\.\d+)?)\s*%");
                if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double pct))
                {
                    // Hiển thị số phần trăm 0-100 không thập phân + 1 dấu % duy nhất (giống Task Manager)
                    _heroLiveText.Text = Math.Round(pct).ToString() + " %";
                    _heroLiveText.FontSize = 24;
                    // The bar value is clamped to 0–100, so readings outside that range still draw
                    // correctly.
                    _heroLiveBar.Value = Math.Max(0, Math.Min(100, pct));
                }
                else
                {
                    // Other readings are shown translated in a smaller font with an empty bar. A
                    // null or empty reading shows "N/A".
                    _heroLiveText.Text = string.IsNullOrEmpty(v) ? "N/A" : LanguageManager.Translate(v);
                    _heroLiveText.FontSize = 12.5;
                    _heroLiveBar.Value = 0;
                }
            }
            catch (Exception ex) { Diag.Silent("Hero.Live", ex); }
        }
        // ==================== Main window Spotlight search ====================

        private void InstallMainSpotlight()
        {
            // Registers the window's search hotkeys. BuildMainSpotlight is passed as the delegate
            // that supplies the search entries.
            SpotlightSearch.InstallHotkeys(this, BuildMainSpotlight);
        }
    }
}
