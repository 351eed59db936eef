using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    public partial class GpuDashboardCard : UserControl
    {
        /// <summary>
        /// The single shared <see cref="ValrolioTip"/> instance bound to the detail flyout.
        /// </summary>
        private readonly ValrolioTip _tip = new ValrolioTip();
        private FrameworkElement _tipOwner;
        private Window _hostWindow;
        private readonly DispatcherTimer _liveTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(1000)
        };

        public GpuDashboardCard()
        {
            InitializeComponent();

            DetailRoot.DataContext = _tip;
            DetailRoot.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, (_, _) => CloseDetail()));
            // The online spec lookup is handled on the popup's own root, so it is reachable while the popup is open.
            DetailRoot.CommandBindings.Add(new CommandBinding(NavigationCommands.Search, LookupOnline_Executed, LookupOnline_CanExecute));
            // Escape closes the flyout and is handled there.
            DetailRoot.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { CloseDetail(); e.Handled = true; }
            };
            PreviewMouseMove += Card_PreviewMouseMove;
            PreviewMouseLeftButtonUp += Card_PreviewMouseLeftButtonUp;
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(HelpDot_Click));
            // Refresh resyncs the hardware data and closes the flyout.
            DetailRoot.CommandBindings.Add(new CommandBinding(
                NavigationCommands.Refresh, (_, _) => { AppTelemetryService.SyncHardwareDataNow(); CloseDetail(); }));
            PreviewMouseWheel += (s, e) =>
            {
                if (!IsInsideDetail(e.OriginalSource as DependencyObject)) CloseDetail();
            };
            DetailPopup.Closed += DetailPopup_Closed;
            _liveTimer.Tick += (_, _) => { if (DetailPopup.IsOpen && _tipOwner != null) RefreshTip(); };
            Loaded += (_, _) =>
            {
                GpuHelpText.Instance.PropertyChanged += OnHelpTextChanged;
                _hostWindow = Window.GetWindow(this);
                if (_hostWindow != null)
                {
                    _hostWindow.Deactivated += OnHostChanged;
                    _hostWindow.LocationChanged += OnHostChanged;
                    _hostWindow.SizeChanged += OnHostSizeChanged;
                }
            };
            Unloaded += (_, _) =>
            {
                GpuHelpText.Instance.PropertyChanged -= OnHelpTextChanged;
                if (_hostWindow != null)
                {
                    _hostWindow.Deactivated -= OnHostChanged;
                    _hostWindow.LocationChanged -= OnHostChanged;
                    _hostWindow.SizeChanged -= OnHostSizeChanged;
                    _hostWindow = null;
                }
                CloseDetail();
            };
            IsVisibleChanged += (_, _) => { if (!IsVisible) CloseDetail(); };
        }

        private void DetailScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scv)
                return;
            scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta / 2.0);
            e.Handled = true;
        }

        private void LookupOnline_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = InfoRow.IsSafeWebUrl(e.Parameter as string);
            e.Handled = true;
        }

        private void LookupOnline_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            var url = e.Parameter as string;
            CloseDetail();
            if (!InfoRow.IsSafeWebUrl(url)) return;
            _ = System.Threading.Tasks.Task.Run(() => InfoRow.OpenExternal(url));
        }

        /// <summary>
        /// Opens the GPU AI Bench for this card's GPU.
        /// </summary>
        private void BtnGpuAi_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            CloseDetail();
            var gpu = (DataContext as GpuTabViewModel)?.Gpu;
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            Views.GpuAiBenchWindow.ShowFor(owner, gpu?.Name);
        }

        /// <summary>
        /// Opens an online spec search for this card's GPU.
        /// </summary>
        private void BtnGoogle_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            CloseDetail();
            var gpu = (DataContext as GpuTabViewModel)?.Gpu;
            var url = SysInfoWpf.Services.SpecSearch.Gpu(gpu?.Name);
            if (string.IsNullOrEmpty(url)) return;
            _ = System.Threading.Tasks.Task.Run(() => InfoRow.OpenExternal(url));
        }

        private void HelpDot_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not HelpDot dot)
                return;
            e.Handled = true;
            var owner = FindTipOwner(dot);
            if (owner == null || ValrolioDetailHost.IsSuppressed(owner)) return;
            ShowDetail(owner);
            DetailPopup.Placement = PlacementMode.Bottom;
            DetailPopup.PlacementTarget = dot;
        }

        private void OnHostChanged(object sender, EventArgs e)
        {
            CloseDetail();
        }

        private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            CloseDetail();
        }

        /// <summary>
        /// Re-renders the open flyout when the help text changes.
        /// </summary>
        private void OnHelpTextChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (DetailPopup.IsOpen && _tipOwner != null)
                RefreshTip();
        }

        private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var d = e.OriginalSource as DependencyObject;
            var hot = d != null && !IsInsideDetail(d) && !IsInsideButton(d) && FindTipOwner(d) != null;
            Cursor = hot ? Cursors.Hand : null;
        }

        private void Card_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var d = e.OriginalSource as DependencyObject;
            if (d == null || IsInsideDetail(d) || IsInsideButton(d))
                return;

            var owner = FindTipOwner(d);
            if (owner == null || !HasVisibleDot(owner))
                return;
            if (ValrolioDetailHost.IsSuppressed(owner))
                return;
            ShowDetail(owner);
        }

        internal static bool HasVisibleDot(FrameworkElement owner)
        {
            var key = GpuHelp.GetKey(owner);
            if (string.IsNullOrEmpty(key)) return false;
            if (key == "temp" || key == "type" || SysInfoWpf.Services.HelpCatalog.GpuDashboardDotKeys.Contains(key)) return true;
            var text = (owner as ContentControl)?.Content as string;
            // Value-based fallback: a tile whose value is marked as a guess or estimate also shows the dot.
            return text != null
                && (text.IndexOf("Phỏng đoán", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("Guess", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("Estimate", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private bool IsInsideDetail(DependencyObject d)
        {
            return d is Visual v && DetailRoot.IsAncestorOf(v);
        }

        private static bool IsInsideButton(DependencyObject d)
        {
            while (d != null)
            {
                if (d is ButtonBase) return true;
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        private FrameworkElement FindTipOwner(DependencyObject d)
        {
            while (d != null && d != this)
            {
                if (d is FrameworkElement fe
                    && !string.IsNullOrEmpty(GpuHelp.GetKey(fe)))
                    return fe;
                d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        private void ShowDetail(FrameworkElement owner)
        {
            _tipOwner = owner;
            RefreshTip();
            DetailPopup.Placement = PlacementMode.MousePoint;
            DetailPopup.PlacementTarget = owner;
            _tip.FitToScreen(owner);
            ValrolioDetailHost.Open(DetailPopup, owner);
            _liveTimer.Start();
        }

        private void CloseDetail()
        {
            _liveTimer.Stop();
            ValrolioDetailHost.Close(DetailPopup);
        }

        private void DetailPopup_Closed(object sender, EventArgs e)
        {
            _liveTimer.Stop();
            _tipOwner = null;
        }

        private void RefreshTip()
        {
            var owner = _tipOwner;
            if (owner == null)
                return;
            var key = GpuHelp.GetKey(owner);
            string meaning, value, source, website;
            try
            {
                meaning = GpuMeaning.Build(key, owner);
                value = GpuHelpConverter.CurrentValue(owner);
                GpuHelpConverter.SourceInfo(key, owner, out source, out website);
            }
            catch (Exception)
            {
                meaning = value = source = website = string.Empty;
            }
            var textKey = GpuHelpConverter.TextKey(key, owner);
            _tip.SetIcon(ValrolioIcons.For(key));
            // Per-product search target for the flyout's lookup bar, taken from the tile's GPU.
            var gpu = GpuHelpConverter.GpuOf(owner);
            var gpuName = gpu != null && !string.IsNullOrWhiteSpace(gpu.Name) ? gpu.Name : null;
            _tip.SetLookup(
                gpuName != null ? SysInfoWpf.Services.SpecSearch.Gpu(gpuName) : null,
                GpuHelpText.T("btn.lookup"));
            var valueKey = key == "vramcap" ? "gpu.vram" : key == "type" ? "gpu.kind" : null;
            var verdict = valueKey != null ? SysInfoWpf.Services.HelpCatalog.Judge(valueKey, value) : null;
            // A judged value carries the meaning in its verdict, so the meaning row is left blank.
            var meaningText = verdict != null && !string.IsNullOrEmpty(meaning) ? string.Empty : meaning;
            if (verdict != null && !string.IsNullOrEmpty(meaning))
            {
                verdict = new SysInfoWpf.Services.HelpVerdict(
                    verdict.Level, verdict.Label.Vi, verdict.Label.En,
                    meaning, meaning);
            }
            _tip.Set(
                GpuHelpText.T(textKey + ".title"), GpuHelpText.T(textKey + ".abbr"),
                GpuHelpText.T("sec.tier1"), GpuHelpText.T(textKey + ".tech"),
                GpuHelpText.T("sec.value"), value,
                GpuHelpText.T("sec.meaning"), meaningText,
                string.Empty, string.Empty,
                GpuHelpText.T("sec.source"), source, website);
            _tip.SetVerdict(
                SysInfoWpf.Services.HelpCatalog.Ui("value", GpuHelpText.En),
                verdict, GpuHelpText.En);
            SysInfoWpf.Services.HelpEvaluator.Enrich(
                _tip, valueKey ?? key, GpuHelpText.T(textKey + ".title"), value, GpuHelpText.En);
            // Tile-driven: the flyout follows whichever tile was last hovered or clicked, so the guess notice
            // belongs to that tile's own value.
            if (!string.IsNullOrEmpty(value) && value.IndexOf("Phỏng đoán", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var gd = SysInfoWpf.Services.GuessNotice.Build(
                    SysInfoWpf.Services.GuessContext.Gpu, GpuHelpText.T(textKey + ".title"), value, null,
                    gpuName != null ? SysInfoWpf.Services.SpecSearch.Gpu(gpuName) : null,
                    gpuName);
                _tip.SetGuess(gd, SysInfoWpf.Services.HelpCatalog.Ui("guess", GpuHelpText.En));
                return;
            }
            if (_tip.Guess != null)
            {
                _tip.SetGuess(null, string.Empty);
            }
        }
    }

    /// <summary>
    /// Value-based badge converter. A trailing [HW]/[DRV]/[REF] is interpreted at
    /// bind time based on the converter parameter:
    ///  - "badge"    — returns the literal badge ("" if none)
    ///  - "kind"     — returns just the text inside the bracket ("HW"/"DRV"/"REF"), "" if none
    ///  - "value"    — returns the value with the badge stripped (translated in English mode);
    ///                 this is also the default for any other kind
    ///  - "tip"      — returns the tooltip for that badge (null if none)
    ///  - "fallback" — returns whether the value is a fallback
    /// An empty or "N/A" value is replaced by the fallback text given after a pipe in the
    /// parameter (e.g. "value|Phỏng đoán:"), or stays "N/A" when none is given.
    /// </summary>
    public sealed class GpuBadgeConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>Leading marker that flags a value as a fallback; it is stripped and no badge is parsed.</summary>
        public const char FallbackMark = '\u200B';

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Parameter format: "<kind>" optionally followed by "|<fallback>" (e.g. "value|Phỏng đoán:").
            string param = parameter as string;
            string kind = "value";
            string fallback = null;
            if (!string.IsNullOrEmpty(param))
            {
                int bar = param.IndexOf('|');
                if (bar < 0) kind = param;
                else { kind = param.Substring(0, bar); fallback = param.Substring(bar + 1); }
                if (kind.Length == 0) kind = "value";
            }
            string s = value as string;
            bool isFallback = false;
            if (string.IsNullOrEmpty(s) || string.Equals(s, "N/A", System.StringComparison.Ordinal))
            {
                if (!string.IsNullOrEmpty(fallback)) { s = fallback; isFallback = true; }
                else { s = "N/A"; }
            }
            else if (s[0] == FallbackMark)
            {
                // A value carrying the leading marker is a fallback: strip the marker.
                s = s.Substring(1);
                isFallback = true;
            }

            string val = s;
            string badge = string.Empty;

            if (!isFallback)
            {
                foreach (string c in new[] { "[HW]", "[DRV]", "[REF]" })
                {
                    string suffix = " " + c;
                    if (s.EndsWith(suffix, System.StringComparison.Ordinal))
                    {
                        val = s.Substring(0, s.Length - suffix.Length).TrimEnd();
                        badge = c;
                        break;
                    }
                }
            }

            switch (kind)
            {
                case "badge": return badge;
                case "kind":  return badge.Length > 2 ? badge.Substring(1, badge.Length - 2) : string.Empty;
                case "tip":   return badge.Length == 0 ? null : TipFor(badge);
                case "fallback": return isFallback;
            }
            return SysInfoWpf.Services.LanguageManager.IsEnglish
                ? SysInfoWpf.Services.LanguageManager.Translate(val, true) : val;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new System.NotSupportedException();

        private static string TipFor(string badge)
        {
            if (badge == "[HW]") return GpuHelpText.T("src.hw");
            if (badge == "[DRV]") return GpuHelpText.T("src.drv");
            if (badge == "[REF]") return GpuHelpText.T("src.ref");
            return string.Empty;
        }
    }

    /// <summary>
    /// A spec tile's value: <see cref="GpuSpecConverter"/>'s line read through <see cref="GpuBadgeConverter"/>
    /// (source tag and fallback mark taken off), as every other tile's value is.
    /// </summary>
    public sealed class GpuSpecBadgeConverter : System.Windows.Data.IMultiValueConverter
    {
        private static readonly GpuSpecConverter Spec = new GpuSpecConverter();
        private static readonly GpuBadgeConverter Badge = new GpuBadgeConverter();

        public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Badge.Convert(Spec.Convert(values, targetType, parameter, culture), targetType, null, culture);

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            => throw new System.NotSupportedException();
    }

    /// <summary>
    /// A tile's help dot (values: the tile, its content): shown only where a click on the tile opens
    /// the flyout (<see cref="GpuDashboardCard.HasVisibleDot"/>); the content re-runs it when a value turns into a guess.
    /// </summary>
    public sealed class GpuDotVisibilityConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => values.Length > 0 && values[0] is FrameworkElement owner && GpuDashboardCard.HasVisibleDot(owner)
                ? Visibility.Visible : Visibility.Collapsed;

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            => throw new System.NotSupportedException();
    }
}
