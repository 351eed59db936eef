/*
 * Turns one GpuInfo model into display strings for a GPU tab. Each value is tagged with the badge
 * of its DataSource, and a value with no usable data shows as "N/A" or as the suspended text.
 * Getters read the model directly, and the spec-database and board lookups are re-run on every
 * read, except that VbiosText caches its first result. Live updates arrive through
 * GpuInfo.PropertyChanged. The changed names are collected under a lock, mapped through
 * DependencyMap to the dependent view-model names in one Flush on the UI dispatcher, and raised
 * once per name. Dispose unhooks the model handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    /// <summary>
    /// One ViewModel per GPU tab. Wraps a GpuInfo with display-ready strings.
    /// Every value is tagged with a source badge so the UI can show where it came from:
    /// [HW] hardware, [DRV] driver, [REF] phỏng đoán.
    ///
    /// LIVE BINDING:
    /// Listens to GpuInfo.PropertyChanged and posts a single coalesced notification batch
    /// (maps GPU property names -> derived VM property names) on the UI thread via
    /// DispatcherPriority.Background, so background updates never raise bindings on a
    /// worker thread and never hammer the UI thread once per change.
    /// </summary>
    public sealed class GpuTabViewModel : INotifyPropertyChanged, IDisposable, IGuessSource
    {
        // ------ Fixed presentation constants ----------------------------------------------

        // Source badges.
        public const string BadgeHardware  = "[HW]";
        public const string BadgeDriver    = "[DRV]";
        public const string BadgeReference = "[REF]";

        // Emoji-class codepoints so they render without a custom font.
        public const string IconIntegrated = "🎮"; // U+1F3AE
        public const string IconDedicated  = "🚀"; // U+1F680

        /// <summary>
        /// Sentinel text for missing data. WithBadge compares its input against this exact string
        /// and returns it unbadged, so "N/A" never gains a badge or a guess prefix.
        /// </summary>
        public const string NotAvailable = "N/A";
        public const string SuspendedText = "💤 Đang ngủ (Tiết kiệm pin)";

        /// <summary>
        /// Upper bound on ShortName length, ellipsis included: BuildShortName keeps 27 characters,
        /// trims trailing spaces and appends "…".
        /// </summary>
        private const int MaxShortNameLength = 28;

        /// <summary>
        /// Captured once when the type initializes, so a later change to CurrentCulture is not
        /// picked up. The decimal separator in every Ci-formatted number, such as "4.5 GB" or "4,5
        /// GB", follows that first culture.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.CurrentCulture;

        /// <summary>
        /// Matches the trailing " with Max-Q Design" phrase in any letter case. BuildShortName
        /// replaces it with " Max-Q".
        /// </summary>
        private static readonly Regex MaxQRegex = new Regex(@"\s+with\s+Max-Q\s+Design",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Strips a leading vendor token and an optional following "GeForce " token. It is anchored
        /// at the start, so the same words in the middle of a name stay.
        /// </summary>
        private static readonly Regex NvidiaPrefixRegex = new Regex(@"^NVIDIA\s+(GeForce\s+)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex AmdPrefixRegex = new Regex(@"^AMD\s+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex TrailingGpuRegex = new Regex(@"\s+GPU$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Removes every whitespace-plus-"Graphics" word, not only a trailing one. BuildShortName
        /// applies it only to names that start with "Intel".
        /// </summary>
        private static readonly Regex IntelGraphicsRegex = new Regex(@"\s+Graphics\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookbehind needs "Radeon", whitespace and at least one more token before " Graphics"
        /// at the end. So "Radeon 890M Graphics" loses the suffix, while a bare "Radeon Graphics"
        /// is left unchanged.
        /// </summary>
        private static readonly Regex RadeonGraphicsRegex = new Regex(@"(?<=Radeon\s+\S+)\s+Graphics$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Used to collapse any whitespace run to one space after the glyph and prefix removals.
        /// </summary>
        private static readonly Regex SpacesRegex = new Regex(@"\s+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly GpuInfo   _gpu;
        /// <summary>
        /// UI dispatcher captured at construction. It stays null when no WPF Application exists,
        /// and then OnGpuPropertyChanged flushes synchronously on the raising thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// True while a Flush is queued but has not yet drained _pending. It is read and written
        /// only under _pendingLock, so at most one flush is queued at a time.
        /// </summary>
        private bool _flushScheduled;
        private bool _disposed;
        /// <summary>
        /// Set after the first NaReport call, so VramMakerText reports a missing VRAM maker at most
        /// once for each view model, however often the getter runs.
        /// </summary>
        private bool _naReported;
        /// <summary>
        /// Lazy VBIOS text cache: null until VbiosText first reads it, then reused for the lifetime
        /// of this instance.
        /// </summary>
        private string _vbios;

        /// <summary>
        /// Guards _pending and _flushScheduled, which model-update threads and the UI-thread Flush
        /// both touch.
        /// </summary>
        private readonly object _pendingLock = new object();
        /// <summary>
        /// Model property names raised since the last flush. A HashSet, so repeated raises of one
        /// name before the flush collapse into one entry.
        /// </summary>
        private readonly HashSet<string> _pending = new HashSet<string>(StringComparer.Ordinal);

        public event PropertyChangedEventHandler PropertyChanged;

        // Re-fire every binding after a live language switch.
        public void NotifyLanguageChanged()
        {
            // Refreshes both layers. The model's NotifyAll reaches Flush through the normal path,
            // and the direct empty-name event tells WPF bindings that every property of this
            // object changed. Any exception is swallowed, so a language switch cannot fail here.
            try
            {
                _gpu?.NotifyAll();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }
            catch { }
        }
        public GpuTabViewModel(GpuInfo gpu)
        {
            // A null model is rejected up front; every getter dereferences _gpu without a check.
            if (gpu == null) throw new ArgumentNullException(nameof(gpu));
            _gpu = gpu;
            // Application.Current is null outside a running WPF app, such as in unit tests. The
            // dispatcher then stays null and updates flush inline.
            if (Application.Current != null)
            {
                _dispatcher = Application.Current.Dispatcher;
            }
            // Hooked last, after all fields are set, so a raise that arrives at once already finds
            // the dispatcher chosen. Dispose removes this handler.
            _gpu.PropertyChanged += OnGpuPropertyChanged;
        }

        // ------------------------------------------------------------------ Title / shortcut

        /// <summary>Raw model, exposed so UI / tests can introspect source tags directly.</summary>
        public GpuInfo Gpu { get { return _gpu; } }

        /// <summary>Short tab icon: 🚀 dedicated, 🎮 integrated.</summary>
        public string TabIcon
        {
            get {
                if (!_gpu.IsDedicatedGpu) {
                    return IconIntegrated;
                }
                return IconDedicated;
            }
        }

        /// <summary>Dropdown-friendly GPU name with vendor prefix / brand glyphs / "GPU" suffix removed.</summary>
        public string ShortName => BuildShortName(_gpu.Name);

        /// <summary>Tab-strip header label = icon + short name, e.g. "🚀 RTX 4060 Ti".</summary>
        public string TabHeader => TabIcon + " " + ShortName;

        /// <summary>
        /// Lets a ComboBox or debugger show the short name without a DataTemplate. The null guard
        /// is defensive, since BuildShortName returns "GPU" for blank input.
        /// </summary>
        public override string ToString() => ShortName ?? "";

        // ------------------------------------------------------------------ One-GPU-view

        /// <summary>Badges for the GPU role switcher.</summary>
        public bool IsOnboard  { get { return !_gpu.IsDedicatedGpu; } }
        public bool IsDiscrete { get { return  _gpu.IsDedicatedGpu; } }

        /// <summary>Detail-pane title: the FULL GPU name (tab header shows the short one).</summary>
        public string SelectorTitle { get { return TabIcon + " " + CleanFullName(_gpu.Name); } }

        public const string RoleBadgeOnboard = "⚡ Onboard • Tiết kiệm điện";
        public const string RoleBadgeDiscrete = "🚀 Card rời (dGPU)";
        public const string StatusRunningText = "🟢 Hoạt động";
        public const string StatusSleepingText = "💤 Đang ngủ";
        public const string StatusNoDriverText = "⚠\uFE0F Chưa cài driver";
        /// <summary>
        /// The badge constants are written in Vietnamese. In English mode the chosen one goes
        /// through LanguageManager.Translate, so a display change needs a matching translation
        /// entry.
        /// </summary>
        public string RoleBadgeText
        {
            get
            {
                var raw = _gpu.IsDedicatedGpu ? RoleBadgeDiscrete : RoleBadgeOnboard;
                return LanguageManager.IsEnglish
                    ? LanguageManager.Translate(raw, true)
                    : raw;
            }
        }

        /// <summary>
        /// Truth table: a missing driver means neither running nor sleeping. An integrated GPU with
        /// a driver counts as running even when suspended. A dedicated GPU with a driver is
        /// sleeping when IsTelemetrySuspended is true, and running otherwise.
        /// </summary>
        public bool IsRunning  { get { return !_gpu.IsDriverMissing && (!_gpu.IsDedicatedGpu || !IsTelemetrySuspended); } }
        public bool IsSleeping { get { return  _gpu.IsDedicatedGpu && !_gpu.IsDriverMissing && IsTelemetrySuspended; } }
        public string PowerStatusText
        {
            get
            {
                // Precedence matches IsRunning and IsSleeping: a missing driver wins over sleep,
                // and sleep applies only to a dedicated GPU.
                var raw = _gpu.IsDriverMissing ? StatusNoDriverText
                        : (_gpu.IsDedicatedGpu && IsTelemetrySuspended) ? StatusSleepingText
                        : StatusRunningText;
                return LanguageManager.IsEnglish
                    ? LanguageManager.Translate(raw, true)
                    : raw;
            }
        }

        /// <summary>Status line (StatusText is Vietnamese -> translated in English mode).</summary>
        public string StatusText
        {
            get
            {
                // The model's own status line takes priority. Only an empty one falls back to
                // PowerStatusText, which is already translated, so in English mode Translate is
                // applied to it a second time.
                var raw = string.IsNullOrEmpty(_gpu.StatusText) ? PowerStatusText : _gpu.StatusText;
                return LanguageManager.IsEnglish
                    ? LanguageManager.Translate(raw, true)
                    : raw;
            }
        }

        // ------------------------------------------------------------------ Helpers

        /// <summary>Count text, e.g. "1 GPU", "4 GPU".</summary>
        public static string CountText(int count) => Math.Max(0, count).ToString(CultureInfo.InvariantCulture) + " GPU";

        /// <summary>
        /// Pick the tab that should be selected on first paint:
        ///  1. First dedicated GPU that has a driver.
        ///  2. Otherwise first dedicated GPU at all.
        ///  3. Otherwise first GPU in the list (iGPU only machine).
        /// Returns null when the input is empty.
        /// </summary>
        public static GpuTabViewModel PickDefault(IEnumerable<GpuTabViewModel> tabs)
        {
            // Single pass with an early return. Example: [iGPU, dGPU without driver, dGPU with
            // driver] returns the third tab, and [iGPU, dGPU without driver] returns the second.
            // Null entries are skipped, and a null or empty sequence gives null.
            if (tabs == null) return null;
            GpuTabViewModel first = null;
            GpuTabViewModel firstDedicated = null;
            foreach (var t in tabs)
            {
                if (t == null) continue;
                if (first == null) first = t;
                // An integrated GPU only ever fills "first"; it can never win over a dedicated
                // one.
                if (!t.Gpu.IsDedicatedGpu) continue;
                if (!t.Gpu.IsDriverMissing) return t;
                if (firstDedicated == null) firstDedicated = t;
            }
            return firstDedicated ?? first;
        }

        /// <summary>Strip trademark glyphs only; the vendor tokens stay.</summary>
        public static string CleanFullName(string fullName)
        {
            // Unlike BuildShortName, vendor words and suffixes are kept. Example: "Intel(R)
            // Iris(R) Xe Graphics" becomes "Intel Iris Xe Graphics". Blank input, or input made
            // only of glyphs, yields "GPU".
            if (string.IsNullOrWhiteSpace(fullName)) return "GPU";
            string s = fullName
                .Replace("(R)", string.Empty).Replace("(r)", string.Empty)
                .Replace("(TM)", string.Empty).Replace("(tm)", string.Empty)
                .Replace("®", string.Empty).Replace("™", string.Empty);
            // The glyph removals can leave double spaces, such as "Iris(R) Xe" becoming "Iris Xe"
            // with two spaces; this collapses them.
            s = SpacesRegex.Replace(s, " ").Trim();
            return s.Length == 0 ? "GPU" : s;
        }

        // ------------------------------------------------------------------ Device Identity

        public string FullName      => WithBadge(TextOrNa(_gpu.Name), _gpu.NameSource);
        public string VendorText    => WithBadge(TextOrNa(_gpu.VendorName), _gpu.VendorNameSource);
        /// <summary>
        /// The label text is fixed English and is not translated. Only the badge depends on the
        /// model, through IsDedicatedGpuSource.
        /// </summary>
        public string GpuTypeText   => WithBadge(_gpu.IsDedicatedGpu ? "Discrete GPU (dGPU)" : "Integrated GPU (iGPU)",
                                                 _gpu.IsDedicatedGpuSource);
        public string PciIdText
        {
            get
            {
                // A non-empty preformatted PCI string wins. Otherwise both ids being Unknown gives
                // N/A, and anything else formats the ids as uppercase hex padded to four digits:
                // vendor 0x1234 and device 0xABCD give "1234:ABCD", badged with DeviceIdSource
                // only.
                if (!string.IsNullOrEmpty(_gpu.PciIdString)) return WithBadge(_gpu.PciIdString, _gpu.PciIdStringSource);
                if (_gpu.VendorIdSource == DataSource.Unknown && _gpu.DeviceIdSource == DataSource.Unknown) return NotAvailable;
                return WithBadge(_gpu.VendorId.ToString("X4", CultureInfo.InvariantCulture) + ":" + _gpu.DeviceId.ToString("X4", CultureInfo.InvariantCulture),
                                 _gpu.DeviceIdSource);
            }
        }
        public string AdapterLuidText
        {
            get
            {
                // The LUID value itself is not checked; only its source tag decides between N/A
                // and PdhLuid.Format.
                if (_gpu.AdapterLuidSource == DataSource.Unknown) return NotAvailable;
                return WithBadge(PdhLuid.Format(_gpu.AdapterLuid), _gpu.AdapterLuidSource);
            }
        }

        // ------------------------------------------------------------------ Runtime Status

        public bool IsTelemetrySuspended => _gpu.IsPowerSaving || string.Equals(_gpu.PowerStateDescription, "Idle / Telemetry Suspended", StringComparison.Ordinal);
        /// <summary>
        /// IsTelemetrySuspended, which this mirrors, is true when the model flags power saving or
        /// when PowerStateDescription equals "Idle / Telemetry Suspended" exactly under an ordinal,
        /// case-sensitive comparison.
        /// </summary>
        public bool IsPowerSaving => IsTelemetrySuspended;
        public string PowerSavingLabel => IsTelemetrySuspended ? SuspendedText : string.Empty;
        public string PowerStateText {
            get {
                // An empty description gives N/A even if its source tag is known.
                if (string.IsNullOrEmpty(_gpu.PowerStateDescription)) return NotAvailable;
                return WithBadge(_gpu.PowerStateDescription, _gpu.PowerStateDescriptionSource);
            }
        }

        /// <summary>Card driver not installed.</summary>
        public bool IsDriverMissing => _gpu.IsDriverMissing;
        /// <summary>
        /// The model's label is shown only while IsDriverMissing is true, so a stale label from an
        /// earlier state stays hidden.
        /// </summary>
        public string DriverMissingLabel => _gpu.IsDriverMissing
            ? (_gpu.DriverMissingLabel ?? string.Empty) : string.Empty;

        /// <summary>Spec match tier label from the model.</summary>
        public string SpecTierLabel => _gpu.SpecTierLabel ?? string.Empty;

        public bool IsReferenceNominal => _gpu.IsReferenceNominal;

        // ------------------------------------------------------------------ Performance

        /// <summary>0..100 for ProgressBar; 0 if not available so the bar stays clear.</summary>
        public double LoadPercent
        {
            get {
                // Returns a bare number for a ProgressBar, so there is no N/A text. An Unknown
                // source gives 0, and the value is clamped to 0..100, with NaN also becoming 0
                // through Clamp.
                if (_gpu.GpuLoadPercentageSource == DataSource.Unknown) return 0.0;
                return Clamp(_gpu.GpuLoadPercentage, 0.0, 100.0);
            }
        }
        public string LoadText
        {
            get {
                // For a suspended dedicated GPU the suspended text wins even over a known load.
                // Example: a load of 37.25 with a driver source shows "37.3 %" followed by the
                // [DRV] badge (decimal separator per Ci).
                if (IsTelemetrySuspended && _gpu.IsDedicatedGpu) return SuspendedText;
                if (_gpu.GpuLoadPercentageSource == DataSource.Unknown) return NotAvailable;
                return WithBadge(string.Format(Ci, "{0:0.#} %", Clamp(_gpu.GpuLoadPercentage, 0.0, 100.0)),
                                 _gpu.GpuLoadPercentageSource);
            }
        }

        public double VramUsagePercent
        {
            get {
                // Zero total guards the division. Example: 3 GiB used of 8 GiB gives 37.5. A used
                // value above the total clamps to 100.
                if (_gpu.DedicatedMemoryTotalBytes == 0 || _gpu.DedicatedMemoryUsedBytesSource == DataSource.Unknown) return 0.0;
                return Clamp(_gpu.DedicatedMemoryUsedBytes * 100.0 / _gpu.DedicatedMemoryTotalBytes, 0.0, 100.0);
            }
        }

        public string VramText
        {
            get {
                // The total counts as known only when it is non-zero and its source is not
                // Unknown; a zero total is treated like a missing one.
                bool usedKnown  = _gpu.DedicatedMemoryUsedBytesSource  != DataSource.Unknown;
                bool totalKnown = _gpu.DedicatedMemoryTotalBytesSource != DataSource.Unknown && _gpu.DedicatedMemoryTotalBytes != 0;
                if (!usedKnown && !totalKnown) return NotAvailable;

                string used  = usedKnown  ? FormatGb(_gpu.DedicatedMemoryUsedBytes)  : NotAvailable;
                string total = totalKnown ? FormatGb(_gpu.DedicatedMemoryTotalBytes) : NotAvailable;
                // Either half can be N/A on its own, as in "3.0 GB / N/A". The badge comes from
                // the used value when known, otherwise from the total.
                DataSource dataSource = usedKnown ? _gpu.DedicatedMemoryUsedBytesSource : _gpu.DedicatedMemoryTotalBytesSource;
                return WithBadge(used + " / " + total, dataSource);
            }
        }

        /// <summary>Third line of the dGPU VRAM block, e.g. "GDDR6 • 12%" (iGPU: shared pool).</summary>
        public string VramSubText
        {
            get {
                // An integrated GPU shows its shared and reserved pools instead, and that line can
                // be empty. Example for a dedicated card: type "GDDR6" with 3 of 8 GiB used gives
                // "GDDR6 • 38 %".
                if (!_gpu.IsDedicatedGpu) return IntegratedMemoryLine();
                string type = ShortMemoryType();
                // The percent is shown only when the used value is known and the total is
                // non-zero. The total's source tag is not checked here, unlike VramText.
                string pct  = (_gpu.DedicatedMemoryUsedBytesSource != DataSource.Unknown && _gpu.DedicatedMemoryTotalBytes != 0)
                              ? string.Format(Ci, "{0:0} %", VramUsagePercent) : string.Empty;
                if (type.Length > 0 && pct.Length > 0) return type + " • " + pct;
                // With neither type nor percent, a fixed Vietnamese caption is returned rather
                // than N/A.
                return type.Length > 0 ? type : (pct.Length > 0 ? pct : "Bộ nhớ đồ họa");
            }
        }

        /// <summary>Compact single-line dGPU memory summary, e.g. "11.9 / 12.0 GB GDDR6 (8%)".</summary>
        public string VramSummaryText
        {
            get {
                // An integrated GPU takes the badge from SharedMemoryTotalBytesSource, even when
                // the line holds only the reserved part.
                if (!_gpu.IsDedicatedGpu)
                {
                    var t = IntegratedMemoryLine();
                    return t.Length > 0 ? WithBadge(t, _gpu.SharedMemoryTotalBytesSource) : NotAvailable;
                }
                // A zero dedicated total gives N/A even when a used value is known. Example: 3 GiB
                // used of 8 GiB with type "GDDR6" gives "3.0 GB / 8.0 GB GDDR6 (38%)" plus the
                // used value's badge.
                if (_gpu.DedicatedMemoryTotalBytes == 0) return NotAvailable;
                bool hasUsed = _gpu.DedicatedMemoryUsedBytesSource != DataSource.Unknown;
                string type  = ShortMemoryType();
                string s     = (hasUsed ? FormatGb(_gpu.DedicatedMemoryUsedBytes) + " / " : string.Empty)
                               + FormatGb(_gpu.DedicatedMemoryTotalBytes);
                if (type.Length > 0) s += " " + type;
                if (hasUsed) s += string.Format(Ci, " ({0:0}%)", VramUsagePercent);
                return WithBadge(s, hasUsed ? _gpu.DedicatedMemoryUsedBytesSource : _gpu.DedicatedMemoryTotalBytesSource);
            }
        }

        /// <summary>iGPU memory composition, e.g. "2.8 GB dùng chung động • 1.0 GB phần cứng giữ riêng".</summary>
        private string IntegratedMemoryLine()
        {
            // Zero means absent for both pools; a zero reserved pool is simply left out of the
            // line.
            bool hasShared   = _gpu.SharedMemoryTotalBytes   != 0;
            bool hasReserved = _gpu.DedicatedReservedBytes   != 0;
            if (!hasShared && !hasReserved) return string.Empty;
            var shared   = hasShared   ? L(FormatGb(_gpu.SharedMemoryTotalBytes) + " dùng chung động",        FormatGb(_gpu.SharedMemoryTotalBytes) + " Dynamic Shared")        : string.Empty;
            var reserved = hasReserved ? L(FormatGb(_gpu.DedicatedReservedBytes) + " phần cứng giữ riêng", FormatGb(_gpu.DedicatedReservedBytes) + " Hardware Reserved") : string.Empty;
            // The bullet separator appears only when both parts exist, so a single part has no
            // dangling separator.
            return shared.Length > 0 && reserved.Length > 0 ? shared + " • " + reserved : shared + reserved;
        }

        /// <summary>Two-variant strings for the current display language.</summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>"GDDR6 (...)" -> "GDDR6"; a database-guessed memory type gets its guess word.</summary>
        private string ShortMemoryType()
        {
            // Keeps the text before the first "(". Example: "GDDR6 (x)" becomes "GDDR6". A "(" at
            // index 0 is not treated as a cut point, because paren must be above 0.
            string t = _gpu.MemoryType ?? string.Empty;
            int paren = t.IndexOf('(');
            if (paren > 0) t = t.Substring(0, paren);
            t = t.Trim();
            // A database-sourced type gets a guess suffix. The suffix is not added to an empty
            // type, so the callers' empty checks still hold.
            if (t.Length > 0 && _gpu.MemoryTypeSource == DataSource.DatabaseRef) t += " (phỏng đoán)";
            return t;
        }
        public string SharedMemoryText
        {
            get {
                // Only the source tag decides between N/A and a value; a zero byte count with a
                // known source shows as "0 MB".
                if (_gpu.SharedMemoryUsedBytesSource == DataSource.Unknown) return NotAvailable;
                return WithBadge(FormatBytes(_gpu.SharedMemoryUsedBytes), _gpu.SharedMemoryUsedBytesSource);
            }
        }

        public string TemperatureText
        {
            get {
                // An estimated reading is shown as "~48 °C" with no decimals and no badge. A
                // measured one goes through FormatTelemetry with one optional decimal, as in "48.5
                // °C" plus its badge.
                if (_gpu.GpuTemperatureC != null) {
                    if (_gpu.IsTemperatureEstimated)
                        return string.Format(Ci, "~{0:0} °C", _gpu.GpuTemperatureC.Value);
                    return FormatTelemetry(_gpu.GpuTemperatureC, _gpu.GpuTemperatureCSource, "{0:0.#} °C");
                }
                if (!_gpu.IsDedicatedGpu) {
                    // The integrated-GPU messages are prefixed with a zero-width space (U+200B).
                    // The three cases are probing not done, elevated with no sensor found, and not
                    // elevated.
                    if (!_gpu.TemperatureProbeDone) return "\u200B" + L("Đang dò cảm biến nhiệt", "Probing thermal sensor");
                    return "\u200B" + (SysInfoWpf.Services.ElevationService.IsElevated
                        ? L("Không có cảm biến", "No sensor")
                        : L("Không đọc được (cần quyền Admin)", "Not readable (requires Admin)"));
                }
                // A dedicated GPU with no reading falls to FormatTelemetry, which shows the
                // suspended text while suspended and N/A otherwise.
                var none = (double?)null;
                return FormatTelemetry(none, DataSource.Unknown, "{0:0.#} °C");
            }
        }

        /// <summary>"Cool" / "Warm" / "Hot" for color thresholds and iGPU icon swap.</summary>
        public string TemperatureLevel
        {
            get {
                // "None" is returned for a missing reading, in addition to the three levels.
                if (_gpu.GpuTemperatureC == null) return "None";
                double t = _gpu.GpuTemperatureC.Value;
                // Boundaries: 64.9 is Cool, 65 through 80 inclusive is Warm, and 80.1 is Hot.
                if (t < 65) return "Cool";
                if (t <= 80) return "Warm";
                return "Hot";
            }
        }

        /// <summary>Subtitle under the big GPU temperature number - explains where the value came from.</summary>
        public string TemperatureSubText
        {
            get {
                // Integrated path first. Without a reading, the text depends on probe progress and
                // elevation. With a reading, the precedence is estimated, then SoC-shared, then
                // DriverReport source, then the iGPU's own sensor.
                if (!_gpu.IsDedicatedGpu) {
                    if (_gpu.GpuTemperatureC == null) {
                        if (!_gpu.TemperatureProbeDone) return "Đang dò cảm biến CPU / SoC (iGPU dùng chung nhiệt kế với CPU)";
                        if (!SysInfoWpf.Services.ElevationService.IsElevated) return L(
                            "Chạy app bằng quyền Admin để đọc cảm biến nhiệt CPU / SoC",
                            "Run the app as Admin to read the CPU / SoC thermal sensor");
                        return L(
                            "Máy không công bố cảm biến nhiệt CPU / SoC (iGPU dùng chung nhiệt kế với CPU)",
                            "This machine exposes no CPU / SoC thermal sensor (the iGPU shares the CPU's thermometer)");
                    }
                    if (_gpu.IsTemperatureEstimated) return "Ước tính theo công suất / tải CPU (máy không công bố cảm biến)";
                    if (_gpu.IsSocShared) return "Nhiệt độ chung CPU / SoC (iGPU không có cảm biến riêng)";
                    return _gpu.GpuTemperatureCSource == DataSource.DriverReport
                        ? "Lõi GPU • cùng số với Task Manager"
                        : "Cảm biến riêng của iGPU";
                }
                // Dedicated path. The hotspot suffix is added whenever a hotspot reading exists,
                // even while suspended. Only when there is no hotspot does suspension replace the
                // base text.
                var baseText = _gpu.GpuTemperatureCSource == DataSource.DriverReport
                    ? "Lõi GPU • cùng số với Task Manager" : "Lõi GPU (Core)";
                if (_gpu.HotspotTemperatureC != null)
                    return baseText + string.Format(Ci, " • Hotspot (điểm nóng nhất): {0:0.#} °C", _gpu.HotspotTemperatureC.Value);
                // Example: core reading known, no hotspot and suspended gives the resting text;
                // the same state while not suspended gives baseText.
                return IsTelemetrySuspended ? "Card đang nghỉ - chưa có số mới" : baseText;
            }
        }

        public string HotspotText =>
            FormatTelemetry(_gpu.HotspotTemperatureC, _gpu.HotspotTemperatureCSource, "{0:0.#} °C");

        public string GraphicsClockText
        {
            get {
                // A live clock always wins. An integrated GPU without one falls back to the
                // model's clock-range text, and its Unknown source shows the
                // zero-width-space-prefixed "not readable" text.
                if (_gpu.GraphicsClockMhz != null)
                    return FormatTelemetry(_gpu.GraphicsClockMhz, _gpu.GraphicsClockMhzSource, "{0:0} MHz");
                // An empty range text on an integrated GPU continues to the shared N/A or
                // suspended fallback below.
                if (!_gpu.IsDedicatedGpu && !string.IsNullOrEmpty(_gpu.ClockRangeText)) {
                    if (_gpu.ClockRangeTextSource == DataSource.Unknown)
                        return "\u200B" + L("Không đọc được", "Not readable");
                    return WithBadge(_gpu.ClockRangeText, _gpu.ClockRangeTextSource);
                }
                double? none = null;
                return FormatTelemetry(none, DataSource.Unknown, "{0:0} MHz");
            }
        }
        public string MemoryClockText =>
            FormatTelemetry(_gpu.MemoryClockMhz, _gpu.MemoryClockMhzSource, "{0:0} MHz");

        /// <summary>Small sub-label under the graphics clock.</summary>
        public string ClockSubText
        {
            get {
                // The integrated sub-label depends only on whether a live clock exists. The
                // dedicated one prefers the memory clock, as in "VRAM: 7001 MHz", then the
                // suspended text, then a fixed caption.
                if (!_gpu.IsDedicatedGpu) {
                    return !_gpu.GraphicsClockMhz.HasValue
                        ? L("Dải xung tăng tốc động", "Dynamic Boost (clock range)")
                        : "Xung iGPU hiện tại";
                }
                return _gpu.MemoryClockMhz.HasValue
                    ? string.Format(Ci, "VRAM: {0:0} MHz", _gpu.MemoryClockMhz.Value)
                    : (IsTelemetrySuspended ? "Đang nghỉ" : "Xung đồ họa thực tế");
            }
        }

        public string PowerText
        {
            get {
                // Four cases. Neither reading: range text or N/A or suspended. Both: "45.2 W
                // (limit 80 W)". Live only: "45.2 W", with " (SoC Package)" added when the model
                // flags it. Limit only: "limit 80 W".
                bool hasLive = _gpu.CurrentPowerWatts.HasValue;
                bool hasLimit = _gpu.PowerManagementLimitWatts.HasValue;
                if (!hasLive && !hasLimit)
                {
                    // iGPU: show the power range text when both readings are empty.
                    if (!_gpu.IsDedicatedGpu
                        && !string.IsNullOrEmpty(_gpu.PowerRangeText))
                    {
                        if (_gpu.PowerRangeTextSource == DataSource.Unknown)
                            return "\u200B" + L("Không đọc được (SoC Package)", "Not readable (SoC Package)");

                        return WithBadge(_gpu.PowerRangeText + " (SoC Package)",
                                         _gpu.PowerRangeTextSource);
                    }
                    // Reached for a dedicated GPU, or for an integrated one without range text.
                    // Suspension here is not limited to dedicated GPUs.
                    if (!IsTelemetrySuspended)
                    {
                        return NotAvailable;
                    }
                    return SuspendedText;
                }

                string s;
                if (hasLive && hasLimit)
                {
                    s = string.Format(Ci, "{0:0.#} W (limit {1:0.#} W)",
                                      _gpu.CurrentPowerWatts.Value,
                                      _gpu.PowerManagementLimitWatts.Value);
                }
                else if (hasLive)
                {
                    s = string.Format(Ci, "{0:0.#} W", _gpu.CurrentPowerWatts.Value);
                    if (_gpu.IsPowerSocPackage) s += " (SoC Package)";
                }
                else
                {
                    s = string.Format(Ci, "limit {0:0.#} W", _gpu.PowerManagementLimitWatts.Value);
                }

                // The live reading's source sets the badge whenever it exists, even when the limit
                // came from elsewhere.
                DataSource dataSource = hasLive ? _gpu.CurrentPowerWattsSource : _gpu.PowerManagementLimitWattsSource;
                return WithBadge(s, dataSource);
            }
        }

        // ------------------------------------------------------------------ Hardware Specs DB reference

        /// <summary>True when any spec row carries the "Phỏng đoán" (database guess) prefix.</summary>
        public bool HasReferenceGuess
        {
            get {
                // WithBadge puts the guess word at the start of every DatabaseRef value, so
                // finding it in any of the eleven spec rows means at least one row is a database
                // guess. A failure in any getter is logged and treated as no guess.
                try
                {
                    foreach (var t in new[] { ArchitectureText, ProcessText, ShaderUnitsText,
                                              RayTracingText, TensorText, AiTopsText,
                                              BusWidthText, BandwidthText, MemoryTypeText,
                                              PcieText, ComputeCapabilityText })
                    if (t != null && t.IndexOf("Phỏng đoán", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
                catch (Exception ex) { Diag.Silent("GpuTabViewModel.Catch", ex); }
                return false;
            }
        }

        /// <summary>
        /// These three members, with BuildGuessDetail, supply the guess drawer. The notice text
        /// comes from GuessNotice for the GPU context; IsEstimateOnly is fixed false.
        /// </summary>
        public string GuessTitleText   => GuessNotice.Title(GuessContext.Gpu);
        public string GuessNoteText    => GuessNotice.Note(GuessContext.Gpu);
        /// <summary>Always false.</summary>
        public bool IsEstimateOnly => false;

        /// <summary>Per-value drawer content: only the rows whose current text is a guess.
        ///     Null = every value is direct.</summary>
        public GuessDetail BuildGuessDetail()
        {
            try
            {
                // Labels are picked once for the current language, and the row values are read
                // from the same getters HasReferenceGuess checks, so the two agree on which rows
                // are guesses.
                bool en = LanguageManager.IsEnglish;
                var fields = new[]
                {
                    (en ? "Architecture" : "Kiến trúc",                ArchitectureText),
                    (en ? "Process node" : "Tiến trình",             ProcessText),
                    (en ? "Shader units" : "Số nhân xử lý (Shader)",   ShaderUnitsText),
                    (en ? "RT cores" : "Nhân Ray Tracing",         RayTracingText),
                    (en ? "Tensor cores" : "Nhân Tensor",       TensorText),
                    (en ? "AI performance" : "Hiệu năng AI",        AiTopsText),
                    (en ? "Memory bus width" : "Độ rộng bus bộ nhớ",   BusWidthText),
                    (en ? "Memory bandwidth" : "Băng thông bộ nhớ",      BandwidthText),
                    (en ? "Memory type" : "Loại bộ nhớ",        MemoryTypeText),
                    (en ? "PCIe link" : "Kết nối PCIe",          PcieText),
                    ("Compute Capability", ComputeCapabilityText)
                };

                var lines = new List<string>();
                string lastLabel = null;
                foreach (var field in fields)
                {
                    string text = field.Item2;
                    // Same case-insensitive guess-word test as HasReferenceGuess. Matching rows
                    // keep their label and have the guess word stripped from the value.
                    if (text != null && text.IndexOf("Phỏng đoán", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        lines.Add(field.Item1 + ":  " + GuessNotice.StripGuessWord(text));
                        lastLabel = field.Item1;
                    }
                }
                // No guessed rows means null, which callers treat as every value being direct.
                if (lines.Count == 0) return null;

                string brandName = CleanFullName(_gpu.Name);
                // The single label is passed only when exactly one row is a guess; with several
                // rows an empty label is passed. The search text uses the glyph-free full name.
                var detail = GuessNotice.Build(GuessContext.Gpu, lines.Count == 1 ? lastLabel : "",
                    string.Join("\n", lines), "", SpecSearch.Gpu(brandName), brandName);
                // ReferenceNote runs its own database lookup; a non-blank note is added as a new
                // line under the detail's source text.
                string note = ReferenceNote;
                if (!string.IsNullOrWhiteSpace(note))
                    detail.SourceText = detail.SourceText + "\n" + note.Trim();
                return detail;
            }
            catch (Exception ex) { Diag.Silent("GpuTabViewModel.BuildGuessDetail", ex); return null; }
        }

        /// <summary>Notes from the spec database row for this GPU, or empty.</summary>
        public string ReferenceNote
        {
            get {
                try
                {
                    // The lookup uses the ids and the name on every read, with no cache. A missing
                    // row, an empty note or any exception all give an empty string.
                    GpuSpecRecord rec = GpuSpecsDb.FindSpecs(_gpu.VendorId, _gpu.DeviceId, _gpu.Name);
                    return rec == null || string.IsNullOrEmpty(rec.Notes) ? string.Empty : rec.Notes;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>VRAM chip maker: NVIDIA driver report first, else a looked-up guess for dedicated cards.</summary>
        public string VramMakerText
        {
            get {
                // The driver query runs only for the one vendor id checked here; any other id
                // skips straight to the lookup.
                string maker = _gpu.VendorId == 0x10DE ? SysInfoWpf.Services.NvApiInfo.SingleRamMaker() : "";
                if (maker.Length > 0) return maker + "   (driver NVIDIA báo)";
                string name = _gpu.Name ?? "";
                // Names shorter than 3 characters and integrated GPUs give N/A without a lookup or
                // a report.
                if (name.Length < 3 || !_gpu.IsDedicatedGpu) return NotAvailable;
                string detail;
                string found = Collector.NaLookup(name, "Hãng chip nhớ VRAM", out detail);
                if (found != null) return "Phỏng đoán " + found + "   (AI tra web - chưa xác thực từ phần cứng)";
                // Reported once per instance through _naReported, and only after a failed lookup,
                // so a getter read by bindings many times sends one report.
                if (!_naReported)
                {
                    _naReported = true;
                    Collector.NaReport(name, "Hãng chip nhớ VRAM", "GPU dedicated");
                }
                return NotAvailable;
            }
        }

        public string BoardPartnerText
        {
            get {
                // The model's subsystem id is tried first. If that gives empty text, the id is
                // parsed out of the PnP instance string and tried again.
                string s = GpuBoardInfo.BoardPartnerText(_gpu.SubSysId, _gpu.VendorId);
                if (s.Length == 0) s = GpuBoardInfo.BoardPartnerText(ParseSubSys(_gpu.PnpInstanceId), _gpu.VendorId);
                return s.Length > 0 ? s : NotAvailable;
            }
        }

        public string VbiosText
        {
            get {
                // Read on first access and cached, so a later change to PnpInstanceId is not
                // reflected. Bindings that re-read this property get the cached text.
                if (_vbios == null) _vbios = GpuBoardInfo.ReadVbios(_gpu.PnpInstanceId);
                return _vbios.Length > 0 ? _vbios : NotAvailable;
            }
        }

        private static uint ParseSubSys(string pnp)
        {
            // Takes the 8 hex digits after "SUBSYS_" in any case. Example:
            // "...SUBSYS_12345678&..." gives 0x12345678. A null string or no match gives 0.
            var m = Regex.Match(pnp ?? "", "SUBSYS_([0-9A-F]{8})", RegexOptions.IgnoreCase);
            if (!m.Success) return 0u;
            return uint.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------ Architecture & Limits

        public string ArchitectureText  => WithBadge(TextOrNa(_gpu.Architecture), _gpu.ArchitectureSource);
        public string ProcessText
        {
            get {
                // The node is printed with Ci and " nm", for example "5 nm", then badged with
                // ProcessNmSource.
                if (_gpu.ProcessNm == null) return NotAvailable;
                return WithBadge(_gpu.ProcessNm.Value.ToString(Ci) + " nm", _gpu.ProcessNmSource);
            }
        }
        public string ShaderUnitsText
        {
            get {
                if (_gpu.CudaCoresCount == null) return NotAvailable;
                // The count is grouped per Ci, as in "3,072" or "3.072", and followed by the
                // shader label chosen by ShaderUnitLabel.
                return WithBadge(_gpu.CudaCoresCount.Value.ToString("N0", Ci) + " " + ShaderUnitLabel(),
                                 _gpu.CudaCoresCountSource);
            }
        }
        public string RayTracingText
        {
            get {
                if (_gpu.RayTracingCoresCount == null) return NotAvailable;
                int n = _gpu.RayTracingCoresCount.Value;
                // A zero or negative count shows "None" but still carries the source badge, so a
                // known-absent feature reads differently from N/A.
                return WithBadge(n <= 0 ? "None" : n.ToString("N0", Ci) + " " + RayTracingLabel(),
                                 _gpu.RayTracingCoresCountSource);
            }
        }
        public string TensorText
        {
            get {
                if (_gpu.TensorCoresCount == null) return NotAvailable;
                int n = _gpu.TensorCoresCount.Value;
                // The generation suffix is added only when the model has one; the badge always
                // comes from the count's source.
                if (n <= 0) return WithBadge("None", _gpu.TensorCoresCountSource);
                string s = n.ToString("N0", Ci) + " " + TensorLabel();
                if (_gpu.TensorCoreGen != null) s += " (Gen " + _gpu.TensorCoreGen.Value.ToString(Ci) + ")";
                return WithBadge(s, _gpu.TensorCoresCountSource);
            }
        }
        public string AiTopsText
        {
            get {
                if (_gpu.EstimatedInt8DenseTops == null) return NotAvailable;
                // The "~" prefix and "est." wording are fixed, so the row reads as an estimate
                // whatever badge it gets.
                return WithBadge(string.Format(Ci, "~{0:0.#} TOPS INT8 (dense, est.)", _gpu.EstimatedInt8DenseTops.Value),
                                 _gpu.EstimatedInt8DenseTopsSource);
            }
        }
        public string BusWidthText
        {
            get {
                if (_gpu.BusWidthBits == null) return NotAvailable;
                return WithBadge(_gpu.BusWidthBits.Value.ToString(Ci) + "-bit", _gpu.BusWidthBitsSource);
            }
        }
        public string BandwidthText
        {
            get {
                if (_gpu.BandwidthGbps == null) return NotAvailable;
                return WithBadge(string.Format(Ci, "{0:0.#} GB/s", _gpu.BandwidthGbps.Value), _gpu.BandwidthGbpsSource);
            }
        }
        public string MemoryTypeText    => WithBadge(TextOrNa(_gpu.MemoryType), _gpu.MemoryTypeSource);
        public string PcieText
        {
            get {
                bool hasCur = !string.IsNullOrEmpty(_gpu.PcieLinkCurrent);
                bool hasMax = !string.IsNullOrEmpty(_gpu.PcieLinkMax);
                if (!hasCur && !hasMax) return NotAvailable;
                string s; DataSource ds;
                // When both links exist and differ, ignoring case, the current link is shown with
                // the max in brackets. When they are equal, only the current link is shown. With
                // only the max, it is shown as "max …".
                if (hasCur && hasMax && !string.Equals(_gpu.PcieLinkCurrent, _gpu.PcieLinkMax, StringComparison.OrdinalIgnoreCase))
                {
                    s = _gpu.PcieLinkCurrent + " (max " + _gpu.PcieLinkMax + ")";
                    ds = _gpu.PcieLinkCurrentSource;
                }
                else if (hasCur) { s = _gpu.PcieLinkCurrent; ds = _gpu.PcieLinkCurrentSource; }
                else              { s = "max " + _gpu.PcieLinkMax; ds = _gpu.PcieLinkMaxSource; }
                return WithBadge(s, ds);
            }
        }
        public string ComputeCapabilityText => WithBadge(TextOrNa(_gpu.CudaComputeCapability), _gpu.CudaComputeCapabilitySource);

        // ------------------------------------------------------------------ Driver / Software Stack

        public string DriverText
        {
            get {
                if (string.IsNullOrEmpty(_gpu.DriverVersion)) return NotAvailable;
                string s = _gpu.DriverVersion;
                // The date uses invariant dd/MM/yyyy whatever the UI culture. The provider is
                // appended after " - " when present, and the badge comes from DriverVersionSource.
                if (_gpu.DriverDate.HasValue) s += " (" + _gpu.DriverDate.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ")";
                if (!string.IsNullOrEmpty(_gpu.DriverProvider)) s += " - " + _gpu.DriverProvider;
                return WithBadge(s, _gpu.DriverVersionSource);
            }
        }
        public string DirectXText
        {
            get {
                bool hasVer = !string.IsNullOrEmpty(_gpu.DirectXVersion);
                bool hasLvl = !string.IsNullOrEmpty(_gpu.DirectXFeatureLevel);
                if (!hasVer && !hasLvl) return NotAvailable;
                // Without a version string the word "DirectX" stands in front of the feature
                // level. The badge follows the version's source when it exists.
                string s = hasVer ? _gpu.DirectXVersion : "DirectX";
                if (hasLvl) s += " (Feature Level " + _gpu.DirectXFeatureLevel + ")";
                DataSource ds = hasVer ? _gpu.DirectXVersionSource : _gpu.DirectXFeatureLevelSource;
                return WithBadge(s, ds);
            }
        }
        public string DirectMlText      => WithBadge(TextOrNa(_gpu.DirectMlStatus), _gpu.DirectMlStatusSource);
        public string WddmText          => WithBadge(TextOrNa(_gpu.WddmVersion), _gpu.WddmVersionSource);
        public string CodecsText        => WithBadge(TextOrNa(_gpu.VideoCodecsSupported), _gpu.VideoCodecsSupportedSource);

        // ------------------------------------------------------------------ Helpers

        public static string Badge(DataSource source)
        {
            // Unknown, and any value not listed, gives an empty badge, so WithBadge then appends
            // nothing.
            switch (source)
            {
                case DataSource.HardwareDirect: return BadgeHardware;
                case DataSource.DriverReport:   return BadgeDriver;
                case DataSource.DatabaseRef:    return BadgeReference;
                default:                        return string.Empty;
            }
        }

        public static string WithBadge(string text, DataSource source)
        {
            // Null, empty or "N/A" input passes through as "N/A" with no badge and no guess
            // prefix. That is why getters can hand TextOrNa output straight in.
            if (string.IsNullOrEmpty(text) || string.Equals(text, NotAvailable, StringComparison.Ordinal))
                return NotAvailable;
            var badge = Badge(source);
            // Example: "8 GB" from DatabaseRef becomes "Phỏng đoán 8 GB [REF]". HasReferenceGuess
            // and BuildGuessDetail look for this prefix.
            if (source == DataSource.DatabaseRef) text = "Phỏng đoán " + text;
            return badge.Length == 0 ? text : text + " " + badge;
        }

        public static string FormatBytes(ulong bytes)
        {
            // Binary units with a 1 GiB switch-over and two decimals: 1610612736 bytes gives "1.50
            // GB", and 536870912 gives "512 MB".
            if (bytes >= 1024UL * 1024 * 1024)
                return string.Format(Ci, "{0:0.00} GB", bytes / (1024.0 * 1024 * 1024));
            return string.Format(Ci, "{0:0} MB", bytes / (1024.0 * 1024));
        }

        /// <summary>1 decimal GB, MB below 1 GB.</summary>
        public static string FormatGb(ulong bytes)
        {
            // Same switch-over as FormatBytes with one decimal: 1610612736 bytes gives "1.5 GB".
            // Values just under 1 GiB stay in MB, as in "1023 MB".
            if (bytes >= 1024UL * 1024 * 1024)
                return string.Format(Ci, "{0:0.0} GB", bytes / (1024.0 * 1024 * 1024));
            return string.Format(Ci, "{0:0} MB", bytes / (1024.0 * 1024));
        }

        /// <summary>
        /// Display a GPU name without its vendor prefix or any of its suffixes:
        ///   "NVIDIA GeForce GTX 1660 Ti with Max-Q Design"  ->  "GTX 1660 Ti Max-Q"
        ///   "AMD Radeon RX 6700 XT"                          ->  "Radeon RX 6700 XT"
        ///   "Radeon 890M Graphics"  (Strix Point iGPU)       ->  "Radeon 890M"
        ///   "Intel Iris Xe Graphics"                         ->  "Intel Iris Xe"
        ///   "Adreno (TM) 680"       (Qualcomm SoC iGPU)      ->  "Adreno 680"
        /// Names longer than the limit are cut with an ellipsis.
        /// </summary>
        public static string BuildShortName(string fullName)
        {
            // Glyphs are stripped first so the vendor-prefix regexes see the vendor token at the
            // start. Blank input, or input that becomes empty, gives "GPU".
            if (string.IsNullOrWhiteSpace(fullName)) return "GPU";
            string s = fullName
                .Replace("(R)", string.Empty).Replace("(r)", string.Empty)
                .Replace("(TM)", string.Empty).Replace("(tm)", string.Empty)
                .Replace("®", string.Empty).Replace("™", string.Empty);
            // Collapse repeated spaces left behind by the glyph stripping.
            s = SpacesRegex.Replace(s, " ").Trim();
            // The vendor prefixes are removed before the Max-Q and "GPU" suffix rules, which are
            // not anchored to vendors.
            s = NvidiaPrefixRegex.Replace(s, string.Empty);
            s = AmdPrefixRegex.Replace(s, string.Empty);
            // Example: "GTX 1660 Ti with Max-Q Design" becomes "GTX 1660 Ti Max-Q".
            s = MaxQRegex.Replace(s, " Max-Q");
            s = TrailingGpuRegex.Replace(s, string.Empty);
            // The Graphics removal depends on the name's start after the vendor prefixes are gone,
            // so one vendor's "Radeon" names use the narrower end-anchored rule.
            if (s.StartsWith("Intel", StringComparison.OrdinalIgnoreCase))
                s = IntelGraphicsRegex.Replace(s, string.Empty);
            else if (s.StartsWith("Radeon", StringComparison.OrdinalIgnoreCase))
                s = RadeonGraphicsRegex.Replace(s, string.Empty);
            // The removals can leave edge or double spaces; collapsing again keeps the length
            // check accurate.
            s = SpacesRegex.Replace(s, " ").Trim();
            if (s.Length == 0) return "GPU";
            // Example: a 35-character name keeps its first 27 characters, minus any trailing
            // space, plus "…", for at most 28 characters.
            if (s.Length > MaxShortNameLength)
                s = s.Substring(0, MaxShortNameLength - 1).TrimEnd() + "…";
            return s;
        }

        private string FormatTelemetry(double? value, DataSource source, string format)
        {
            // Unlike LoadText, a null value shows the suspended text for integrated GPUs too,
            // whenever IsTelemetrySuspended is true.
            if (value == null) {
                return IsTelemetrySuspended ? SuspendedText : NotAvailable;
            }
            return WithBadge(string.Format(Ci, format, value.Value), source);
        }

        private static string TextOrNa(string s)
        {
            // Whitespace-only text counts as missing; other text is trimmed before display.
            return string.IsNullOrWhiteSpace(s) ? NotAvailable : s.Trim();
        }

        private static double Clamp(double v, double min, double max)
        {
            // NaN maps to the minimum because every comparison with NaN is false, so without this
            // check NaN would pass through unclamped.
            if (double.IsNaN(v)) return min;
            return v < min ? min : (v > max ? max : v);
        }

        /// <summary>Vendor-specific shader-unit label, e.g. NVIDIA "CUDA Cores", AMD "Stream Processors".</summary>
        private string ShaderUnitLabel()
        {
            // 1) Model says it directly.
            if (!string.IsNullOrWhiteSpace(_gpu.ShaderUnitLabel)) return _gpu.ShaderUnitLabel;

            // 2) GpuSpecsDb row carries the label.
            var rec = GpuSpecsDb.FindByPciId(_gpu.VendorId, _gpu.DeviceId);
            // The database row is looked up by PCI ids only, not by name, and is consulted only
            // when the model gives no label; the vendor-id switch is the last fallback.
            if (rec != null && !string.IsNullOrEmpty(rec.ShaderUnitLabel))
                return rec.ShaderUnitLabel;

            // 3) Vendor fallback.
            switch (_gpu.VendorId)
            {
                case 0x10DE: return "CUDA Cores";
                case 0x1002: return "Stream Processors";
                case 0x8086: return "EUs";
                default:      return "Shader Units";
            }
        }
        private string RayTracingLabel()
        {
            // Only the two listed vendor ids get their own labels; every other id, including
            // unknown 0, gets "RT Cores". TensorLabel follows the same pattern.
            switch (_gpu.VendorId)
            {
                case 0x1002: return "Ray Accelerators";
                case 0x8086: return "RT Units";
                default:      return "RT Cores";
            }
        }
        private string TensorLabel()
        {
            switch (_gpu.VendorId)
            {
                case 0x1002: return "AI Accelerators";
                case 0x8086: return "XMX Engines";
                default:      return "Tensor Cores";
            }
        }

        // ------------------------------------------------------------------ Coalesced INotifyPropertyChanged

        /// <summary>GpuInfo property name -> derived VM properties that must re-raise when the
        /// source raises. Built once at class-init so OnGpuPropertyChanged stays O(1).</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> DependencyMap
            = BuildDependencyMap();

        /// <summary>
        /// Built once when the type initializes. A model property missing from the map sends Flush
        /// into its wildcard path, which refreshes every AllProperties name, so an unmapped name
        /// costs a full refresh rather than a missed update.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string[]> BuildDependencyMap() {
            var map = new System.Collections.Generic.Dictionary<string, string[]>(StringComparer.Ordinal);
            Action<string, string[]> wire = (gpuProp, vmProps) => {
                map[gpuProp] = vmProps;
                map[gpuProp + "Source"] = vmProps; // every Source tag re-pushes its sibling Value badge
            };
            wire(nameof(GpuInfo.Name),                  new[] { nameof(ShortName), nameof(TabHeader), nameof(FullName),
                                                                 nameof(SelectorTitle) });
            wire(nameof(GpuInfo.VendorName),            new[] { nameof(VendorText) });
            // A role change touches the icon, header, badges, status and every text that branches
            // on dedicated versus integrated.
            wire(nameof(GpuInfo.IsDedicatedGpu),        new[] { nameof(TabIcon), nameof(TabHeader),
                                                                 nameof(SelectorTitle), nameof(IsOnboard), nameof(IsDiscrete),
                                                                 nameof(RoleBadgeText), nameof(IsRunning), nameof(IsSleeping),
                                                                 nameof(PowerStatusText), nameof(GpuTypeText),
                                                                 nameof(VramSubText), nameof(VramSummaryText),
                                                                 nameof(TemperatureText), nameof(TemperatureSubText),
                                                                 nameof(GraphicsClockText), nameof(ClockSubText),
                                                                 nameof(PowerText) });
            wire(nameof(GpuInfo.AdapterLuid),           new[] { nameof(AdapterLuidText) });
            wire(nameof(GpuInfo.PciIdString),           new[] { nameof(PciIdText) });
            wire(nameof(GpuInfo.VendorId),              new[] { nameof(PciIdText), nameof(ShaderUnitsText),
                                                                 nameof(RayTracingText), nameof(TensorText),
                                                                 nameof(ReferenceNote), nameof(HasReferenceGuess) });
            wire(nameof(GpuInfo.DeviceId),              new[] { nameof(PciIdText), nameof(ShaderUnitsText),
                                                                 nameof(RayTracingText), nameof(TensorText),
                                                                 nameof(ReferenceNote), nameof(HasReferenceGuess) });
            wire(nameof(GpuInfo.SubSysId),              new[] { nameof(PciIdText) });
            wire(nameof(GpuInfo.GpuLoadPercentage),     new[] { nameof(LoadPercent), nameof(LoadText) });
            wire(nameof(GpuInfo.DedicatedMemoryUsedBytes),  new[] { nameof(VramUsagePercent), nameof(VramText), nameof(VramSubText), nameof(VramSummaryText) });
            wire(nameof(GpuInfo.DedicatedMemoryTotalBytes), new[] { nameof(VramUsagePercent), nameof(VramText), nameof(VramSubText), nameof(VramSummaryText) });
            wire(nameof(GpuInfo.SharedMemoryTotalBytes),    new[] { nameof(VramSubText), nameof(VramSummaryText) });
            wire(nameof(GpuInfo.DedicatedReservedBytes),    new[] { nameof(VramSubText), nameof(VramSummaryText) });
            wire(nameof(GpuInfo.SharedMemoryUsedBytes),     new[] { nameof(SharedMemoryText) });
            wire(nameof(GpuInfo.GpuTemperatureC),       new[] { nameof(TemperatureText), nameof(TemperatureLevel), nameof(TemperatureSubText) });
            wire(nameof(GpuInfo.HotspotTemperatureC),   new[] { nameof(HotspotText), nameof(TemperatureSubText) });
            wire(nameof(GpuInfo.GraphicsClockMhz),      new[] { nameof(GraphicsClockText), nameof(ClockSubText) });
            wire(nameof(GpuInfo.MemoryClockMhz),        new[] { nameof(MemoryClockText), nameof(ClockSubText) });
            wire(nameof(GpuInfo.CurrentPowerWatts),     new[] { nameof(PowerText) });
            wire(nameof(GpuInfo.PowerManagementLimitWatts), new[] { nameof(PowerText) });
            wire(nameof(GpuInfo.IsSocShared),            new[] { nameof(TemperatureText), nameof(TemperatureSubText) });
            wire(nameof(GpuInfo.IsTemperatureEstimated), new[] { nameof(TemperatureText), nameof(TemperatureSubText) });
            wire(nameof(GpuInfo.TemperatureProbeDone),    new[] { nameof(TemperatureText), nameof(TemperatureSubText) });
            wire(nameof(GpuInfo.IsPowerSocPackage),      new[] { nameof(PowerText) });
            wire(nameof(GpuInfo.ClockRangeText),         new[] { nameof(GraphicsClockText), nameof(ClockSubText) });
            wire(nameof(GpuInfo.PowerRangeText),         new[] { nameof(PowerText) });
            wire(nameof(GpuInfo.WddmVersion),            new[] { nameof(WddmText) });
            // The power-state description feeds IsTelemetrySuspended, so every getter that shows
            // the suspended text or reads sleep state is listed here. The IsPowerSaving entry
            // below covers the same set.
            wire(nameof(GpuInfo.PowerStateDescription), new[] { nameof(PowerStateText), nameof(IsTelemetrySuspended),
                                                                 nameof(TemperatureText), nameof(HotspotText),
                                                                 nameof(GraphicsClockText), nameof(MemoryClockText),
                                                                 nameof(PowerText), nameof(TemperatureSubText),
                                                                 nameof(ClockSubText), nameof(IsPowerSaving), nameof(PowerSavingLabel),
                                                                 nameof(LoadText),
                                                                 nameof(IsRunning), nameof(IsSleeping), nameof(PowerStatusText) });
            wire(nameof(GpuInfo.IsPowerSaving),         new[] { nameof(IsTelemetrySuspended), nameof(IsPowerSaving), nameof(PowerSavingLabel),
                                                                 nameof(LoadText), nameof(TemperatureText), nameof(HotspotText),
                                                                 nameof(GraphicsClockText), nameof(MemoryClockText),
                                                                 nameof(PowerText), nameof(TemperatureSubText), nameof(ClockSubText),
                                                                 nameof(IsRunning), nameof(IsSleeping), nameof(PowerStatusText) });
            wire(nameof(GpuInfo.PowerSavingLabel),      new[] { nameof(PowerSavingLabel) });
            wire(nameof(GpuInfo.StatusText),            new[] { nameof(StatusText) });
            wire(nameof(GpuInfo.IsDriverMissing),       new[] { nameof(IsDriverMissing), nameof(DriverMissingLabel),
                                                                 nameof(IsRunning), nameof(IsSleeping), nameof(PowerStatusText) });
            wire(nameof(GpuInfo.DriverMissingLabel),    new[] { nameof(DriverMissingLabel) });
            wire(nameof(GpuInfo.SpecTierLabel),       new[] { nameof(SpecTierLabel), nameof(ReferenceNote), nameof(HasReferenceGuess) });
            wire(nameof(GpuInfo.SpecMatchTier),         new[] { nameof(ReferenceNote), nameof(HasReferenceGuess) });
            wire(nameof(GpuInfo.IsReferenceNominal),    new[] { nameof(IsReferenceNominal) });
            wire(nameof(GpuInfo.ShaderUnitLabel),       new[] { nameof(ShaderUnitsText) });
            // These model properties drive no view-model text. Mapping them to empty arrays makes
            // their raises do nothing instead of falling into the wildcard full refresh.
            foreach (var name in new[] {
                nameof(GpuInfo.ChipDie),                 nameof(GpuInfo.HasEccSupport),       nameof(GpuInfo.TgpRange),
                nameof(GpuInfo.PcieInterface),           nameof(GpuInfo.AiPerformanceTops),    nameof(GpuInfo.DisplayOutputs),
                nameof(GpuInfo.VulkanVersion),           nameof(GpuInfo.IsvCertified),         nameof(GpuInfo.ProcessNodeText),
                nameof(GpuInfo.RtCoreGen),               nameof(GpuInfo.OpenGlVersion),        nameof(GpuInfo.OpenClVersion),
                nameof(GpuInfo.DirectXApiLevel),         nameof(GpuInfo.AiFrameworks),         nameof(GpuInfo.IsWorkstationGpu),
                nameof(GpuInfo.VideoEngineName),         nameof(GpuInfo.Codename),             nameof(GpuInfo.TransistorsMillion),
                nameof(GpuInfo.TdpWatts),                nameof(GpuInfo.ShadersCount),         nameof(GpuInfo.RopsCount),
                nameof(GpuInfo.TmusCount),               nameof(GpuInfo.Fp32Tflops),            nameof(GpuInfo.BaseClockMhz),
                nameof(GpuInfo.BoostClockMhz),           nameof(GpuInfo.ShaderUnitName),       nameof(GpuInfo.DirectMlAvailable),
                nameof(GpuInfo.AiPciId),                 nameof(GpuInfo.GoogleSearchUrl),      nameof(GpuInfo.GeminiPrompt),
                nameof(GpuInfo.NeedsAiLookup),           nameof(GpuInfo.PnpInstanceId),        nameof(GpuInfo.PnpCaption),
                nameof(GpuInfo.ClockRangeText),          nameof(GpuInfo.SharedMemoryTotalBytes) }) {
                // The guard keeps earlier real wiring, such as ClockRangeText and
                // SharedMemoryTotalBytes, from being replaced by an empty list.
                if (!map.ContainsKey(name)) wire(name, new string[0]);
            }
            // The spec rows are wired after the empty-list loop, and wire overwrites entries, so
            // these mappings take effect even if a name ever appears in both places.
            wire(nameof(GpuInfo.Architecture),           new[] { nameof(ArchitectureText) });
            wire(nameof(GpuInfo.ProcessNm),              new[] { nameof(ProcessText) });
            wire(nameof(GpuInfo.PcieLinkCurrent),        new[] { nameof(PcieText) });
            wire(nameof(GpuInfo.PcieLinkMax),            new[] { nameof(PcieText) });
            wire(nameof(GpuInfo.MemoryType),             new[] { nameof(MemoryTypeText), nameof(VramSubText), nameof(VramSummaryText) });
            wire(nameof(GpuInfo.BusWidthBits),           new[] { nameof(BusWidthText) });
            wire(nameof(GpuInfo.BandwidthGbps),          new[] { nameof(BandwidthText) });
            wire(nameof(GpuInfo.CudaComputeCapability),  new[] { nameof(ComputeCapabilityText) });
            wire(nameof(GpuInfo.CudaCoresCount),         new[] { nameof(ShaderUnitsText) });
            wire(nameof(GpuInfo.RayTracingCoresCount),   new[] { nameof(RayTracingText) });
            wire(nameof(GpuInfo.TensorCoresCount),       new[] { nameof(TensorText) });
            wire(nameof(GpuInfo.TensorCoreGen),          new[] { nameof(TensorText) });
            wire(nameof(GpuInfo.EstimatedInt8DenseTops), new[] { nameof(AiTopsText) });
            wire(nameof(GpuInfo.DirectMlStatus),         new[] { nameof(DirectMlText) });
            wire(nameof(GpuInfo.DriverVersion),          new[] { nameof(DriverText) });
            wire(nameof(GpuInfo.DriverDate),             new[] { nameof(DriverText) });
            wire(nameof(GpuInfo.DriverProvider),         new[] { nameof(DriverText) });
            wire(nameof(GpuInfo.DirectXVersion),         new[] { nameof(DirectXText) });
            wire(nameof(GpuInfo.DirectXFeatureLevel),    new[] { nameof(DirectXText) });
            wire(nameof(GpuInfo.VideoCodecsSupported),   new[] { nameof(CodecsText) });
            return map;
        }

        /// <summary>
        /// The names raised on a wildcard flush. A new bindable property must be added here too, or
        /// it misses full refreshes.
        /// </summary>
        private static readonly string[] AllProperties = new[] {
            nameof(TabIcon), nameof(ShortName), nameof(TabHeader), nameof(FullName), nameof(VendorText), nameof(GpuTypeText),
            nameof(PciIdText), nameof(AdapterLuidText),
            nameof(IsTelemetrySuspended), nameof(PowerStateText), nameof(LoadPercent), nameof(LoadText),
            nameof(VramUsagePercent), nameof(VramText), nameof(SharedMemoryText),
            nameof(TemperatureText), nameof(HotspotText), nameof(GraphicsClockText), nameof(MemoryClockText), nameof(PowerText),
            nameof(ArchitectureText), nameof(ProcessText), nameof(ShaderUnitsText), nameof(RayTracingText),
            nameof(TensorText), nameof(AiTopsText), nameof(BusWidthText),
            nameof(BandwidthText), nameof(MemoryTypeText), nameof(PcieText), nameof(ComputeCapabilityText),
            nameof(DirectMlText),
            nameof(ReferenceNote), nameof(HasReferenceGuess),
            nameof(DriverText), nameof(DirectXText), nameof(CodecsText),
            nameof(VramSubText), nameof(VramSummaryText),
            nameof(TemperatureLevel), nameof(TemperatureSubText), nameof(ClockSubText), nameof(WddmText),
            nameof(IsPowerSaving), nameof(PowerSavingLabel),
            nameof(IsDriverMissing), nameof(DriverMissingLabel), nameof(SpecTierLabel), nameof(IsReferenceNominal),
            nameof(IsOnboard), nameof(IsDiscrete), nameof(SelectorTitle), nameof(RoleBadgeText),
            nameof(IsRunning), nameof(IsSleeping), nameof(PowerStatusText), nameof(StatusText) };

        /// <summary>The rows <see cref="HasReferenceGuess"/> reads.</summary>
        private static readonly string[] GuessRows = { nameof(ArchitectureText), nameof(ProcessText), nameof(ShaderUnitsText),
            nameof(RayTracingText), nameof(TensorText), nameof(AiTopsText), nameof(BusWidthText), nameof(BandwidthText),
            nameof(MemoryTypeText), nameof(PcieText), nameof(ComputeCapabilityText) };

        /// <summary>
        /// Runs on whatever thread the model raises from. A null event or a null name is stored as
        /// "", which makes Flush take the wildcard path.
        /// </summary>
        private void OnGpuPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (_disposed) return;
            lock (_pendingLock) {
                _pending.Add(e == null || e.PropertyName == null ? string.Empty : e.PropertyName);
                // A flush is already queued and will drain this name too, so the dispatcher gets
                // one queued item per batch.
                if (_flushScheduled) return;
                _flushScheduled = true;
            }
            var d = _dispatcher;
            // With no dispatcher, or when already on the UI thread, Flush runs inline at once; the
            // flag was set above, so Flush clears it normally.
            if (d == null || d.CheckAccess()) { Flush(); return; }
            // Background priority runs the flush after input and rendering work, so a burst of
            // model updates is raised in one pass.
            d.BeginInvoke(DispatcherPriority.Background, (Action)Flush);
        }

        /// <summary>UI-thread flush: drain pending names, map each through DependencyMap to the
        /// VM names that need a beat, and dedupe into one PropertyChangedEventArgs per name.
        /// Wildcard names ("" / null, produced by NotifyAll) and unknown names fall back to AllProperties.</summary>
        private void Flush() {
            // Drains under the lock and clears the flag there. A raise that arrives during the
            // event loop below queues a fresh flush instead of being lost.
            string[] drained;
            lock (_pendingLock) {
                drained = new string[_pending.Count];
                _pending.CopyTo(drained);
                _pending.Clear();
                _flushScheduled = false;
            }
            // Checked after draining so names queued before Dispose are still cleared, while no
            // events are raised for a disposed view model.
            if (_disposed) return;

            var dirty = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            bool wildcard = false;
            foreach (var name in drained) {
                string[] deps;
                // Example: "GpuLoadPercentage" and "GpuTemperatureCSource" in one batch give
                // LoadPercent, LoadText, TemperatureText, TemperatureLevel and TemperatureSubText,
                // each raised once.
                if (!string.IsNullOrEmpty(name) && DependencyMap.TryGetValue(name, out deps)) {
                    foreach (var d in deps) dirty.Add(d);
                } else {
                    // One empty or unmapped name is enough for a full refresh, so the rest of the
                    // batch need not be mapped.
                    wildcard = true;
                    break;
                }
            }
            // A spec row that changed (e.g. re-applied from the database) can turn the guess notice on or off.
            if (!wildcard && dirty.Overlaps(GuessRows)) dirty.Add(nameof(HasReferenceGuess));
            // The cast lets the fixed AllProperties array and the per-batch HashSet share one
            // loop.
            var names = wildcard ? AllProperties : (System.Collections.Generic.IEnumerable<string>)dirty;
            var handler = PropertyChanged;
            if (handler == null) return;
            // The handler is read once into a local, so a subscriber leaving mid-loop cannot cause
            // a null call.
            foreach (var n in names) handler(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>Manual cleanup helper for tests/tear-down so a ViewModel going away cannot keep
        /// the GpuInfo alive with phantom handlers.</summary>
        public void Dispose() {
            // Repeated calls do nothing. Setting the flag before unhooking lets a flush already
            // queued on the dispatcher see it and return without raising.
            if (_disposed) return;
            _disposed = true;
            // Removes the model's reference to this view model; without it a longer-lived GpuInfo
            // would keep it reachable and keep queuing flushes.
            _gpu.PropertyChanged -= OnGpuPropertyChanged;
        }
    }
}
