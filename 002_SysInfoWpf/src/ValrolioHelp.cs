using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;

namespace SysInfoWpf
{
    /// <summary>The ONE and only info popup.</summary>
    public sealed class ValrolioTip : INotifyPropertyChanged
    {
        // ---- the screen-height ceiling ------------------------------------
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out PtN pt);
        /// <summary>
        /// The point is passed by value in device pixels, as GetCursorPos returns it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(PtN pt, uint flags);   // DPI-agnostic device px
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoN info);
        [StructLayout(LayoutKind.Sequential)] private struct PtN { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct RectN { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MonitorInfoN
        {
            public int cbSize;
            public RectN rcMonitor;
            public RectN rcWork;
            public int dwFlags;
        }

        /// <summary>
        /// Starts at the upper bound of ScreenBodyMaxHeight's 200..420 range.
        /// </summary>
        private double _bodyMaxHeight = 420;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Icon { get; private set; }

        public double BodyMaxHeight { get { return _bodyMaxHeight; } }

        public void FitToScreen(DependencyObject anchor)
        {
            double cap = ScreenBodyMaxHeight(anchor);
            // Changes under half a DIP are ignored, so repeated fits at the same size raise no
            // notification.
            if (Math.Abs(cap - _bodyMaxHeight) < 0.5) return;
            _bodyMaxHeight = cap;
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs("BodyMaxHeight"));
        }

        public static double ScreenBodyMaxHeight(DependencyObject anchor)
        {
            try
            {
                double scale = 1.0;
                var vis = anchor as System.Windows.Media.Visual;
                if (vis != null)
                    scale = System.Windows.Media.VisualTreeHelper.GetDpi(vis).DpiScaleY;
                // A zero or negative scale would divide by zero below, so it becomes 1.0.
                if (scale <= 0) scale = 1.0;

                // Native work area in DEVICE pixels (immune to layout-DIP lag).
                double workDevice = NativeWorkAreaHeightPx();
                // Example: a work area of 1040 device px at 150 % gives 693.3 DIP, minus 230 is
                // 463.3, clamped to 420. At 125 % with 728 px it gives 582.4 DIP and a cap of
                // 352.4.
                double work = workDevice > 0
                    ? workDevice / scale                       // → logical DIPs
                    : SystemParameters.WorkArea.Height;        // fallback

                // Leave room for the rest of the popup. Bound 200..420.
                double cap = work - 230.0;
                // 200 is kept even when the screen leaves less room than that.
                return Math.Max(200, Math.Min(420, cap));
            }
            catch (Exception)
            {
                // Same formula on WPF's primary-screen work area when anything above throws.
                return Math.Max(200, Math.Min(420, SystemParameters.WorkArea.Height - 230));
            }
        }

        /// <summary>
        /// The monitor is the one under the mouse cursor, not the anchor's. Any Win32 failure
        /// returns 0, so the caller falls back to SystemParameters.WorkArea.
        /// </summary>
        private static double NativeWorkAreaHeightPx()
        {
            PtN p;
            if (!GetCursorPos(out p)) return 0;
            IntPtr m = MonitorFromPoint(p, 2 /*MONITOR_DEFAULTTONEAREST*/);
            if (m == IntPtr.Zero) return 0;
            // GetMonitorInfo requires cbSize to be set to the struct size before the call.
            var mi = new MonitorInfoN { cbSize = Marshal.SizeOf(typeof(MonitorInfoN)) };
            if (!GetMonitorInfo(m, ref mi)) return 0;
            // rcWork is the monitor area minus the taskbar, in device pixels.
            return mi.rcWork.Bottom - mi.rcWork.Top;           // device px
        }

        public string Title { get; private set; }
        public string Abbr { get; private set; }
        public string Tier1Label { get; private set; }
        public string Tier1 { get; private set; }
        public string ValueLabel { get; private set; }
        public string Value { get; private set; }
        public string MeaningLabel { get; private set; }
        public string Meaning { get; private set; }
        public string Tier2Label { get; private set; }
        public string Tier2 { get; private set; }
        public string SourceLabel { get; private set; }
        public string SourceTag { get; private set; }
        public string SourceText { get; private set; }

        /// <summary>
        /// These Visibility getters have no notifications of their own. They refresh through the
        /// all-properties change raised by Set and RaiseAll.
        /// </summary>
        public Visibility AbbrVisibility { get { return Vis(Abbr); } }
        public Visibility Tier1Visibility { get { return Vis(Tier1); } }
        public Visibility ValueVisibility { get { return Vis(Value); } }
        public Visibility MeaningVisibility { get { return Vis(Meaning); } }
        public Visibility Tier2Visibility { get { return Vis(Tier2); } }
        public Visibility TagVisibility { get { return Vis(SourceTag); } }
        public Visibility SourceVisibility
        {
            // The source row shows if either the tag or the text is present.
            get { return string.IsNullOrEmpty(SourceTag) && string.IsNullOrEmpty(SourceText) ? Visibility.Collapsed : Visibility.Visible; }
        }
        private static Visibility Vis(string s) { return string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible; }

        // ---- the "is this value OK?" card ---------------------------------
        /// <summary>Name of the value the verdict is about ("Nhiệt độ hiện tại").</summary>
        public string ValueCardLabel { get; private set; } = string.Empty;
        /// <summary>Verdict text. Empty = no verdict.</summary>
        public string VerdictText { get; private set; } = string.Empty;
        /// <summary>Verdict label, e.g. "Ổn". Empty = no verdict.</summary>
        public string VerdictLabel { get; private set; } = string.Empty;
        /// <summary>"Ok" / "Warn" / "Bad" — drives the colour via a style trigger.</summary>
        public string VerdictLevel { get; private set; } = string.Empty;
        public Visibility VerdictVisibility { get { return Vis(VerdictLabel); } }
        public Visibility ValueCardVisibility
        {
            get
            {
                // The card stays visible if any one of value, meaning or verdict is non-empty.
                return string.IsNullOrEmpty(Value) && string.IsNullOrEmpty(Meaning) && string.IsNullOrEmpty(VerdictLabel)
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        // ---- the toggle's state card --------------------------------------
        // What the value lets you CHANGE: header + the current state + the consequence
        // of flipping each way.

        /// <summary>"ANTI (MLAA / FXAA…)" — collapsed on a value with no toggle.</summary>
        public string StateHeader { get; private set; } = string.Empty;
        /// <summary>The measured current state, e.g. "Điều khiển bật trong app: 0x02F..." .</summary>
        public string StateCurrent { get; private set; } = string.Empty;
        public string StateOnTitle { get; private set; } = string.Empty;
        public string StateOnText { get; private set; } = string.Empty;
        public string StateOffTitle { get; private set; } = string.Empty;
        public string StateOffText { get; private set; } = string.Empty;
        public Visibility StateCardVisibility
        {
            get { return string.IsNullOrEmpty(StateHeader) ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>Loads the toggle's state card. Pass <c>null</c> to clear.</summary>
        public void SetStateToggle(StateToggleInfo info)
        {
            if (info == null)
            {
                // Clearing to empty collapses the card, because StateCardVisibility keys off
                // StateHeader.
                StateHeader = StateCurrent = StateOnTitle = StateOnText = StateOffTitle = StateOffText = string.Empty;
            }
            else
            {
                StateHeader = info.Header ?? string.Empty;
                StateCurrent = info.CurrentState ?? string.Empty;
                StateOnTitle = info.WhenOnTitle ?? string.Empty;
                StateOnText = info.WhenOnText ?? string.Empty;
                StateOffTitle = info.WhenOffTitle ?? string.Empty;
                StateOffText = info.WhenOffText ?? string.Empty;
            }
            RaiseAll();
        }

        // ---- the app's reading of the chip, with the work it showed ----------
        /// <summary>The inference — guarded cores, a decode × shaders-per-core product — with
        /// every operand, the evidence and the limits behind it. Null = nothing inferred.</summary>
        public GuessDetail Guess { get; private set; }
        public Visibility GuessVisibility
        {
            get { return Guess == null ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>Loads the verdict card. Pass <paramref name="verdict"/> = null (or
        /// <see cref="HelpLevel.None"/>) to clear it — the card then collapses.</summary>
        public void SetVerdict(string valueCardLabel, HelpVerdict verdict, bool en)
        {
            ValueCardLabel = valueCardLabel ?? string.Empty;
            if (verdict == null || verdict.Level == HelpLevel.None)
            {
                VerdictLevel = VerdictLabel = VerdictText = string.Empty;
            }
            else
            {
                // Style triggers expect these exact strings. Every level other than Ok and Warn
                // maps to "Bad".
                VerdictLevel = verdict.Level == HelpLevel.Ok ? "Ok"
                    : verdict.Level == HelpLevel.Warn ? "Warn" : "Bad";
                // With no label of its own, the verdict uses the generic text for its level.
                VerdictLabel = verdict.Label.IsEmpty
                    ? HelpCatalog.LevelText(verdict.Level, en) : verdict.Label.Get(en);
                VerdictText = verdict.Text.Get(en);
            }
            RaiseAll();
        }

        /// <summary>Loads the app's-reading card. Pass <c>null</c> to clear it.</summary>
        public void SetGuess(GuessDetail guess, string label)
        {
            Guess = guess;
            GuessLabel = label ?? string.Empty;
            RaiseAll();
        }

        /// <summary>Title of <see cref="Guess"/>'s card ("Nhân đã tính từ các số trên").</summary>
        public string GuessLabel { get; private set; } = string.Empty;
        private void RaiseAll()
        {
            var h = PropertyChanged;
            // An empty property name tells WPF that every property changed, which also refreshes
            // the derived Visibility getters.
            if (h != null) h(this, new PropertyChangedEventArgs(string.Empty));   // all bindings
        }

        // ---- the "look it up" card ----------------------------------------
        /// <summary>The vendor page for THIS value (TechPowerUp / ark.intel / AMD).
        /// Empty = no card. We never fetch it — the user opts in with the button.</summary>
        public string LookupUrl { get; private set; } = string.Empty;
        /// <summary>Button text, e.g. "Tra TechPowerUp".</summary>
        public string LookupText { get; private set; } = string.Empty;
        public Visibility LookupVisibility { get { return Vis(LookupUrl); } }

        public void SetLookup(string url, string text)
        {
            // Only a URL that InfoRow.IsSafeWebUrl accepts is kept. Anything else becomes empty,
            // which collapses the lookup card.
            url = !string.IsNullOrEmpty(url) && InfoRow.IsSafeWebUrl(url) ? url : string.Empty;
            text = text ?? string.Empty;
            if (string.Equals(LookupUrl, url, StringComparison.Ordinal)
                && string.Equals(LookupText, text, StringComparison.Ordinal)) return;
            LookupUrl = url;
            LookupText = text;
            var h = PropertyChanged;
            if (h != null)
            {
                // LookupVisibility is raised by name because it derives from LookupUrl.
                h(this, new PropertyChangedEventArgs("LookupUrl"));
                h(this, new PropertyChangedEventArgs("LookupText"));
                h(this, new PropertyChangedEventArgs("LookupVisibility"));
            }
        }

        /// <summary>Loads the tip's text; raises one change for all bindings if anything differs.</summary>
        public void Set(string title, string abbr, string tier1Label, string tier1,
                        string valueLabel, string value, string meaningLabel, string meaning,
                        string tier2Label, string tier2,
                        string sourceLabel, string sourceTag, string sourceText)
        {
            // The non-short-circuit |= keeps every field updating after the first one that
            // changed.
            bool changed = false;
            changed |= Upd(Title, title, v => Title = v);
            changed |= Upd(Abbr, abbr, v => Abbr = v);
            changed |= Upd(Tier1Label, tier1Label, v => Tier1Label = v);
            changed |= Upd(Tier1, tier1, v => Tier1 = v);
            changed |= Upd(ValueLabel, valueLabel, v => ValueLabel = v);
            changed |= Upd(Value, value, v => Value = v);
            changed |= Upd(MeaningLabel, meaningLabel, v => MeaningLabel = v);
            changed |= Upd(Meaning, meaning, v => Meaning = v);
            changed |= Upd(Tier2Label, tier2Label, v => Tier2Label = v);
            changed |= Upd(Tier2, tier2, v => Tier2 = v);
            changed |= Upd(SourceLabel, sourceLabel, v => SourceLabel = v);
            changed |= Upd(SourceTag, sourceTag, v => SourceTag = v);
            changed |= Upd(SourceText, sourceText, v => SourceText = v);
            if (changed)
            {
                var h = PropertyChanged;
                if (h != null) h(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        public void SetIcon(string icon)
        {
            icon = icon ?? string.Empty;
            if (string.Equals(Icon, icon, StringComparison.Ordinal)) return;
            Icon = icon;
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs("Icon"));
        }

        /// <summary>
        /// Example: with maxChars 40 and a 60-char brief whose last space at or before 40 is at 35,
        /// the result is the first 35 chars plus "…". If that space falls before index 20, or there
        /// is none, the cut is a hard one at 40. The result can therefore be maxChars + 1 long.
        /// </summary>
        internal static string Brief(string text, int maxSentences, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // Split on ". / ! /?" followed by whitespace AND a capital (not inside "i9-12900H"),
            // and on line breaks. Symbols like (1.8V) and version codes like 16.0 / 10-16 are never broken.
            var parts = SentenceSplit.Split(text.Trim());
            int take = Math.Min(parts.Length, maxSentences);
            string brief = string.Join(" ", parts, 0, take).Trim();
            if (brief.Length > maxChars)
            {
                int cut = brief.LastIndexOf(' ', maxChars);
                if (cut < maxChars / 2) cut = maxChars;
                brief = brief.Substring(0, cut).TrimEnd(',', ';', ':', ' ') + "…";
            }
            return brief;
        }

        /// <summary>Splits at . ! ? + whitespace before a capital (not after i9- / 12900H), or at line breaks.</summary>
        static readonly Regex SentenceSplit = new Regex(
            @"(?<=[.!?])\s+(?=[\p{Lu}\(\[])|\s*\n+\s*", RegexOptions.Compiled);

        private static bool Upd(string old, string val, Action<string> set)
        {
            // Null and empty compare equal, so passing null where "" is stored raises nothing.
            val = val ?? string.Empty;
            if (string.Equals(old, val, StringComparison.Ordinal)) return false;
            set(val);
            return true;
        }
    }

    public static class ValrolioIcons
    {
        public static string For(string key)
        {
            // The first match wins, so order matters: "gpu_core_clock" gets ⏱ before the "core"
            // test is reached, and "memclock" gets 🧠.
            string k = (key ?? string.Empty).ToLowerInvariant();
            if (k.Contains("temp") || k.Contains("tjmax")) return "🌡";
            if (k.Contains("vram") || k.Contains("mem") || k.Contains("cache")) return "🧠";
            if (k.Contains("clock") || k.Contains("freq")) return "⏱";
            if (k.Contains("power") || k.Contains("tdp") || k.Contains("watt")) return "⚡";
            if (k.Contains("fp32") || k.Contains("shader") || k.Contains("core")
                || k.Contains("tmu") || k.Contains("rop")) return "⚙";
            if (k.Contains("codec") || k.Contains("video") || k.Contains("decode")) return "🎬";
            if (k.Contains("directml") || k.Contains("npu")) return "🤖";
            if (k.Contains("process") || k.Contains("isa") || k.Contains("socket")) return "🔬";
            if (k.Contains("name") || k.Contains("cpuid")) return "💻";
            return "🔹";
        }
    }

    public static class ValrolioSource
    {
        /// <summary>
        /// Unknown codes, including null, give an empty label.
        /// </summary>
        public const string Live = "LIVE";  // LIVE-MEASURED ON THIS PC
        public const string Os = "OS";  // DO WINDOWS / DRIVER BÁO
        public const string Soc = "SOC";  // ĐO CHUNG CẢ CHIP
        public const string Ref = "REF";  // THÔNG SỐ HÃNG CÔNG BỐ
        public const string Calc = "CALC"; // PHẦN MỀM TỰ TÍNH RA
        public const string Est = "EST";  // ƯỚC CHỪNG - KHÔNG ĐO ĐƯỢC

        public static string Label(string code)
        {
            // The language is read on each call, so labels follow a language switch the next time
            // they are built.
            bool en = LanguageManager.IsEnglish;
            switch (code)
            {
                case Live: return en ? "MEASURED ON THIS PC (LIVE)" : "ĐO TRỰC TIẾP TRÊN MÁY NÀY";
                case Os: return en ? "REPORTED BY WINDOWS / DRIVER" : "DO WINDOWS / DRIVER BÁO";
                case Soc: return en ? "MEASURED ON THE SHARED CHIP" : "ĐO CHUNG CẢ CHIP (CPU + CARD)";
                case Ref: return en ? "MANUFACTURER SPEC" : "THÔNG SỐ HÃNG CÔNG BỐ";
                case Calc: return en ? "CALCULATED BY THE APP" : "PHẦN MỀM TỰ TÍNH RA";
                case Est: return en ? "ESTIMATE - NOT MEASURED" : "ƯỚC CHỪNG - KHÔNG ĐO ĐƯỢC";
                default: return string.Empty;
            }
        }
    }
}
