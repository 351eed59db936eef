using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Models
{
    public sealed class InfoRow : INotifyPropertyChanged, IGuessSource
    {
        private string _field;
        private string _value;

        // Nguồn gốc dữ liệu, gắn dưới ô TRỊ. `SourceKey` là nhãn CHUẨN HOÁ (ProvenanceSource),
        // dùng khi enforce khoá i18n / so khớp chính xác; rỗng → PageStatus vẫn suy được nguồn từ tip.
        public string Source { get; set; }
        public ProvenanceSource? SourceKey { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        // Tóm tắt để chẩn đoán (AIDiagnosis): "Nhãn: Giá trị", hoặc phần nào có thì gồm phần đó.
        public override string ToString()
        {
            // Null parts count as empty; with both empty the result is "".
            var field = DisplayField ?? "";
            var value = DisplayValue ?? "";
            if (field.Length > 0 && value.Length > 0) return field + ": " + value;
            return field.Length > 0 ? field : value;
        }

        // Bắn cho mọi Binding đang nghe; PropertyChangedEventArgs được cache theo tên để không cấp phát lại
        // mỗi lần giá trị đổi theo giây.
        private static readonly ConcurrentDictionary<string, PropertyChangedEventArgs> ArgsCache = new();

        /// <summary>
        /// Handlers run synchronously when the caller is already on the UI thread, or when there is
        /// no Application (for example under tests). Any other thread is marshalled to the
        /// dispatcher. The args cache is static and shared by every row, keyed only by property
        /// name, so it holds at most one entry per distinct name.
        /// </summary>
        private void Raise(string n)
        {
            var h = PropertyChanged;
            if (h == null) return;
            var args = ArgsCache.GetOrAdd(n, k => new PropertyChangedEventArgs(k));
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d == null || d.CheckAccess()) { h(this, args); return; }
            // The call is async: handlers may run after later changes. PropertyChanged is read
            // again at that point, so a handler removed in the meantime is skipped.
            d.InvokeAsync(() => PropertyChanged?.Invoke(this, args));
        }

        public string Page
        {
            get; set;
        }

        public string Section
        {
            get; set;
        }

        public string Icon
        {
            get; set;
        }

        public string DisplaySection => LanguageManager.IsEnglish ? LanguageManager.Translate(Section, true) : Section;
        public string DisplayField => LanguageManager.IsEnglish ? LanguageManager.Translate(_field, true) : _field;

        public string Field
        {
            get => _field;
            set
            {
                // Gán cùng giá trị thì KHÔNG Raise. _tempDone/_helpKeyDone reset để giá trị mới
                // được infer lại.
                if (string.Equals(_field, value, StringComparison.Ordinal)) return;
                // TempLevel depends on Field and HelpKey on Page + Field, so both caches are
                // dropped here. Same-value assignment returns early and keeps them.
                _field = value; _tempDone = false; _temp = null; _helpKeyDone = false;
                Raise(nameof(Field));
                Raise(nameof(DisplayField));
                Raise(nameof(TempLevel));      // phân loại ấm/nóng/cao phụ thuộc Field
                Raise(nameof(HelpKey));
                Raise(nameof(HasHelp));
                Raise(nameof(Help));
            }
        }

        // Đọc nhãn HIỆN TẠI của hàng; mặc định null → field tĩnh.
        public Func<string> LiveField
        {
            get; set;
        }

        public string Value
        {
            get => _value;
            set
            {
                if (string.Equals(_value, value, StringComparison.Ordinal)) return;
                // Every derived cache is cleared before the Raise calls, so bindings that read
                // back inside a handler see values computed from the new text.
                _value = value;
                // Reset TẤT CẢ derived cache vì chúng phụ thuộc Value:
                _mono = null; _tempDone = false; _temp = null;
                _auto = null;       // EffectiveState auto từ chữ
                _unitDone = false; _unit = null;
                Raise(nameof(Value));
                Raise(nameof(DisplayValue));
                Raise(nameof(HasValueText));
                Raise(nameof(UseMono));
                Raise(nameof(TempLevel));
                Raise(nameof(EffectiveState));
                Raise(nameof(StateText));
                Raise(nameof(UnitText));
                Raise(nameof(IsGuess));
                Raise(nameof(IsEstimate));
                Raise(nameof(HasHelp));
                Raise(nameof(ShowGuessTag));        // tag "Đoán" phụ thuộc IsGuess (giá trị)
                Raise(nameof(ShowProvenanceTag));   // tag "Phần cứng/Database" cũng phụ thuộc giá trị
                Raise(nameof(ProvenanceKind));
            }
        }

        /// <summary>
        /// True for web-search guess text, or when the effective state is "Est", whether explicit
        /// or inferred.
        /// </summary>
        public bool IsGuess => IsWebGuess || string.Equals(EffectiveState, "Est", StringComparison.Ordinal);

        // Giá trị hiển thị (qua GuessNotice), dịch sang tiếng Anh khi ngôn ngữ hiện hành là Anh.
        public string DisplayValue
        {
            get
            {
                var shown = GuessNotice.DisplayValue(_value);
                return LanguageManager.IsEnglish ? LanguageManager.Translate(shown, true) : shown;
            }
        }

        // "Google" ngắn gọn — nhãn link cột Tra cứu web (tooltip đầy đủ ở GoogleTip)
        public string GoogleShortText => "Google";

        // Giá trị là PHỎNG ĐOÁN web-search; suy thuần từ Value nên luôn đúng.
        public bool IsWebGuess => GuessNotice.IsWebGuessText(_value);

        /// <summary>
        /// An NA state always cancels the estimate tag, even for web-guess text.
        /// </summary>
        public bool IsEstimate => !string.Equals(EffectiveState, "NA", StringComparison.Ordinal)
                                  && (IsGuess || MeasuredText.IsEstimateMarker(_value));

        // Nhãn tag ước tính theo ngôn ngữ hiện hành.
        public string EstimateTagText => LanguageManager.IsEnglish ? "~ estimate" : "~ ước tính";

        // Ước lượng không đến từ web-search.
        public bool IsEstimateOnly => !IsWebGuess && string.Equals(EffectiveState, "Est", StringComparison.Ordinal);

        // Ngữ cảnh ước lượng — nếu null, suy từ Page.
        public GuessContext? GuessCtx { get; set; }

        // Nếu rỗng, dùng UI text (GuessTitleText).
        public string GuessTitleOverride { get; set; }

        // Nếu rỗng, dùng UI text.
        public string GuessNoteOverride { get; set; }

        // Dùng cho title/note UI (GuessCtx nếu có, ngược lại heuristic theo Page).
        private GuessContext EffectiveGuessCtx => GuessCtx ?? GuessNotice.Infer(Page);

        public string GuessTitleText => string.IsNullOrEmpty(GuessTitleOverride)
            ? GuessNotice.Title(EffectiveGuessCtx)
            : GuessTitleOverride;

        public string GuessNoteText => string.IsNullOrEmpty(GuessNoteOverride)
            ? GuessNotice.Note(EffectiveGuessCtx)
            : GuessNoteOverride;

        // null khi ô không phải guess — thẻ giải trình ẩn.
        public GuessDetail BuildGuessDetail()
        {
            // Same condition that shows the guess tag; without it there is no detail card.
            if (!ShowGuessTag) return null;
            // Estimate-only rows always use the Estimate context, ignoring GuessCtx and the Page
            // heuristic.
            var ctx = IsEstimateOnly ? GuessContext.Estimate : EffectiveGuessCtx;
            var d = GuessNotice.Build(ctx, Field, Value, Source, GoogleUrl, Section);
            // The note override replaces the built caution text too, not only the UI note.
            if (!string.IsNullOrEmpty(GuessNoteOverride)) d.Caution = GuessNoteOverride;
            return d;
        }

        // Hàm trả chuỗi giá trị sống; nơi đồng bộ gọi Live() ?? Value mỗi giây.
        public Func<string> Live
        {
            get; set;
        }

        public bool LiveLight { get; set; }

        private string _navigateUrl;
        private bool? _isHyperlink;

        public string NavigateUrl
        {
            get => _navigateUrl;
            // Blank input is stored as null; other input is trimmed.
            set => _navigateUrl = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        // Mặc định là liên kết khi có ClickAction hoặc URL http(s) hợp lệ.
        public bool IsHyperlink
        {
            // An explicit assignment, including false, overrides the derived default; only the
            // unset null derives it.
            get => _isHyperlink ?? (ClickAction != null || IsSafeWebUrl(_navigateUrl));
            set => _isHyperlink = value;
        }

        private string _googleUrl;
        private string _googleText;

        public const string GoogleDefaultText = "Tra cứu trên Google để đối chiếu thông số chuẩn";
        public const string GoogleButtonTip = "Bấm vào đây để mở Google tìm kiếm và đối chiếu thông số kỹ thuật chuẩn xác từ các nguồn uy tín trên web";

        public string GoogleUrl
        {
            get => _googleUrl;
            set
            {
                // No equality check: every assignment raises, even with the same URL.
                _googleUrl = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                Raise(nameof(GoogleUrl));
                Raise(nameof(HasGoogleLookup));
                Raise(nameof(GoogleQuery));
                Raise(nameof(GoogleTip));
            }
        }

        // Từ khóa tra cứu (phần ?q= của URL), dùng cho ToolTip.
        public string GoogleQuery => QueryOf(_googleUrl);

        public string GoogleTip
        {
            get
            {
                var btn = LanguageManager.IsEnglish ? LanguageManager.Translate(GoogleButtonText, true) : GoogleButtonText;
                var q = GoogleQuery;
                // Query line is appended only when the URL yields search words.
                return q.Length > 0
                    ? btn + (LanguageManager.IsEnglish ? "\nSearch query: " : "\nTừ khóa: ") + q
                    : btn;
            }
        }

        public static string QueryOf(string url)
        {
            if (string.IsNullOrEmpty(url) || url.IndexOf("google.", StringComparison.OrdinalIgnoreCase) < 0) return "";
            var i = url.IndexOf("?q=", StringComparison.Ordinal);
            if (i < 0) i = url.IndexOf("&q=", StringComparison.Ordinal);
            if (i < 0) return "";
            var q = url.Substring(i + 3);
            var amp = q.IndexOf('&');
            if (amp >= 0) q = q.Substring(0, amp);
            try { return Uri.UnescapeDataString(q.Replace('+', ' ')); } catch (Exception) { return ""; }
        }

        public string GoogleButtonText
        {
            get
            {
                var value = _googleText;
                return !string.IsNullOrWhiteSpace(value) ? value : GoogleDefaultText;
            }
            set { _googleText = value; Raise(nameof(GoogleButtonText)); Raise(nameof(GoogleTip)); }
        }

        /// <summary>
        /// Only absolute http/https URLs count. OpenGoogle returns false otherwise and launches
        /// nothing.
        /// </summary>
        public bool HasGoogleLookup => IsSafeWebUrl(_googleUrl);

        public bool HasValueText => !string.IsNullOrWhiteSpace(_value);

        // Manual external lookup only.
        public bool OpenGoogle() => OpenExternal(_googleUrl);

        // Google tìm THÔNG SỐ THIẾT BỊ: tên gọn + "thông số kỹ thuật"/"specs";
        // (R)/(TM)/CPU/Processor/tần số sau @/Gen-số thứ-tự là nhiễu được khử. Null nếu không có tên thiết bị.
        public static string GoogleSpecSearchUrl(string deviceName)
        {
            // Example: "12th Gen Intel(R) Core(TM) i5-12400" becomes "Intel Core i5-12400", and
            // "Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz" becomes "Intel Core i7-8700".
            var s = deviceName ?? string.Empty;
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\((?:R|TM)\)|®|™|\bCPU\b|\bProcessor\b|@.*$|\bwith\s+Radeon.*$",
                " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\b\d+(?:st|nd|rd|th)\s+Gen\b", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            // Also null when the name held only noise words, e.g. "CPU".
            if (s.Length == 0) return null;
            var words = (s + " thông số kỹ thuật specs").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Each word is escaped on its own and joined with '+'. QueryOf reverses exactly this
            // form.
            for (int i = 0; i < words.Length; i++) words[i] = Uri.EscapeDataString(words[i]);
            return "https://www.google.com/search?q=" + string.Join("+", words);
        }

        public string Url
        {
            get => _navigateUrl;
            // Alias of NavigateUrl; goes through the same trim and blank-to-null rule.
            set => NavigateUrl = value;
        }

        private System.Windows.Input.ICommand _openCmd;

        public bool IsLink
        {
            get; set;
        }
        public Func<string> ClickAction
        {
            get; set;
        }

        // Dùng để bind tooltip: "Mở tải Driver ↗".
        public string ActionHint
        {
            get; set;
        }

        public string LinkHint => _navigateUrl ?? ActionHint;
        public string DisplayLinkHint => LanguageManager.IsEnglish ? LanguageManager.Translate(LinkHint, true) : LinkHint;

        public System.Windows.Input.ICommand OpenLinkCommand => _openCmd ??= new RelayCmd(() => OpenLink(),
                                                                () => IsHyperlink);

        // Chỉ chấp nhận URL tuyệt đối http/https.
        public static bool IsSafeWebUrl(string url)
            => !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
               && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

        public bool OpenLink()
        {
            return OpenExternal(_navigateUrl);
        }

        // Lỗi luôn qua Diag.Log; trả false để caller tự xử lý.
        public static bool OpenExternal(string url)
        {
            try
            {
                if (!IsSafeWebUrl(url)) return false;
                // The shell receives the canonical AbsoluteUri form, not the raw trimmed input.
                // The check runs inside the try, so nothing here throws to the caller.
                var safeUrl = new Uri(url.Trim()).AbsoluteUri;
                if (!ShellLaunch.Open(safeUrl))
                { Diag.Log("InfoRow", "Warn", "Mở URL lỗi: " + safeUrl, null); return false; }
                return true;
            }
            catch (Exception ex) { Diag.Log("InfoRow", "Warn", "Mở URL lỗi: " + ex.Message, ex); return false; }
        }

        // `Section` giữ cho Detail; `SectionIcon` là metadata riêng.
        public string SectionIcon
        {
            get; set;
        }

        // Bản sao đầy đủ của hàng với Section mới.
        public InfoRow CloneWithSection(string section) => new()
        {
            Page = Page,
            Section = section,
            Icon = Icon,
            _field = _field,
            _value = _value,
            Url = _navigateUrl,
            _isHyperlink = _isHyperlink,
            _googleUrl = _googleUrl,
            _googleText = _googleText,
            IsLink = IsLink,
            IsHighlight = IsHighlight,
            State = State,
            Source = Source,
            SourceKey = SourceKey,
            Live = Live,
            ClickAction = ClickAction,
            ActionHint = ActionHint,
            UsedPercentage = UsedPercentage,
            LiveLight = LiveLight,
            LiveField = LiveField,
            Tip = Tip,
            LiveState = LiveState,
            // Giữ ngữ cảnh ước lượng / override title-note; nếu không clone sẽ trả lại heuristic theo Page.
            GuessCtx = GuessCtx,
            GuessTitleOverride = GuessTitleOverride,
            GuessNoteOverride = GuessNoteOverride,
        };

        public bool IsHighlight
        {
            get; set;
        }

        // Trạng thái tường minh. `null` là "chưa đặt" → suy từ chữ.
        private string _state;
        private string _auto;

        public string State
        {
            get => _state;
            set
            {
                if (string.Equals(_state, value, StringComparison.Ordinal)) return;
                _state = value; _auto = null;   // đổi override → EffectiveState phải suy lại; cache auto vô hiệu
                Raise(nameof(State));
                Raise(nameof(EffectiveState));
                Raise(nameof(StateText));
                Raise(nameof(IsGuess));
                Raise(nameof(IsEstimate));
                Raise(nameof(HasHelp));
                Raise(nameof(ShowGuessTag));
                Raise(nameof(ShowProvenanceTag));
                Raise(nameof(ProvenanceKind));
            }
        }

        private string _tip;

        // Mô tả thêm cho trạng thái (hiện tooltip).
        public string Tip
        {
            get => _tip;
            set
            {
                if (string.Equals(_tip, value, StringComparison.Ordinal)) return;
                _tip = value;
                Raise(nameof(Tip));
                Raise(nameof(DisplayTip));
            }
        }

        public string DisplayTip => LanguageManager.IsEnglish ? LanguageManager.Translate(_tip, true) : _tip;

        private string _helpKey;
        private bool _helpKeyDone;

        // Khóa trợ giúp theo Page + Field; null nếu không mô tả được.
        public string HelpKey
        {
            get
            {
                // Computed once and cached until Field changes.
                if (!_helpKeyDone) { _helpKey = HelpCatalog.KeyFor(Page, Field); _helpKeyDone = true; }
                return _helpKey;
            }
        }

        // Gợi ý (?) chỉ có khi hàng thuộc trang nghiệp vụ (không bắt đầu bằng "_") và có khóa trợ giúp,
        // là phỏng đoán, hoặc ở trạng thái Warn/Error.
        public bool HasHelp => !string.IsNullOrEmpty(Page)
                               && !Page.StartsWith("_", StringComparison.Ordinal)
                               && (HelpKey != null || IsGuess || EffectiveState == "Warn" || EffectiveState == "Error");

        public object Help => HasHelp ? HelpContent.ForRow(this) : null;

        // Phân loại nguồn dữ liệu ủy quyền cho Provenance.Kind.
        public ProvenanceKind ProvenanceKind => Provenance.Kind(SourceKey, Source, Tip, IsGuess);

        /// <summary>
        /// Also true when provenance classifies the row as a guess, even if the value text is not
        /// one.
        /// </summary>
        public bool ShowGuessTag => IsGuess || ProvenanceKind == ProvenanceKind.Guess;

        // Tag Phần cứng/Database chỉ khi không phải phỏng đoán.
        public bool ShowProvenanceTag => !IsGuess && (ProvenanceKind == ProvenanceKind.Hw || ProvenanceKind == ProvenanceKind.Db);

        public string GuessTagText => HelpCatalog.Ui("tag.guess", LanguageManager.IsEnglish);
        public string GuessTagTip => HelpCatalog.Ui("tag.guess.tip", LanguageManager.IsEnglish);
        public string ProvenanceText => HelpCatalog.Ui(ProvenanceKind == ProvenanceKind.Db ? "tag.db" : "tag.hw", LanguageManager.IsEnglish);
        public string ProvenanceTip => HelpCatalog.Ui(ProvenanceKind == ProvenanceKind.Db ? "tag.db.tip" : "tag.hw.tip", LanguageManager.IsEnglish);

        // Nhãn CHUNG duy nhất cho mọi thứ "tra thay vì đo".
        public bool IsLookedUp => Provenance.IsLookedUp(ProvenanceKind, IsEstimateOnly, IsHyperlink, EffectiveState);

        public string LookedUpText =>
            ProvenanceKind != ProvenanceKind.Guess
                ? (LanguageManager.IsEnglish ? "Looked up — may be inaccurate" : "Tra cứu — có thể không chính xác")
                : (LanguageManager.IsEnglish ? "Estimated — may be inaccurate" : "Phỏng đoán — có thể không chính xác");

        public string LookedUpTip =>
            ProvenanceKind != ProvenanceKind.Guess
                ? (LanguageManager.IsEnglish
                    ? "Spec looked up from a database by model ID, not measured on this PC; the diagnosis may be inaccurate."
                    : "Thông số tra từ cơ sở dữ liệu theo mã máy, không đo trên máy này; chẩn đoán có thể không chính xác.")
                : (LanguageManager.IsEnglish
                    ? "Estimated from web / AI data by model ID, not measured on this PC; the diagnosis may be inaccurate."
                    : "Số phỏng đoán từ dữ liệu web / AI theo mã máy, không đo trên máy này; chẩn đoán có thể không chính xác.");

        // Trạng thái + tip sống.
        public Func<(string State, string Tip)> LiveState
        {
            get; set;
        }

        // Phần trăm đã dùng: nếu có, cột Trị vẽ thanh. UsageValue = % kẹp [0,100];
        // UsageLevel: >90 Crit, >=80 Warn, còn lại Ok; rỗng khi không có %.
        public double? UsedPercentage
        {
            get; set;
        }
        public bool HasUsage => UsedPercentage.HasValue;
        /// <summary>
        /// Clamped for the bar: 120 gives 100, -5 gives 0, and no percentage gives 0.
        /// </summary>
        public double UsageValue => Math.Max(0, Math.Min(100, UsedPercentage ?? 0));
        /// <summary>
        /// Boundaries: 79.9 gives Ok, 80 and 90 give Warn, 90.5 gives Crit.
        /// </summary>
        public string UsageLevel => !UsedPercentage.HasValue ? "" : UsedPercentage.Value > 90 ? "Crit" : UsedPercentage.Value >= 80 ? "Warn" : "Ok";

        // Font mono chỉ khi giá trị trông như số đo.
        private bool? _mono;
        public bool UseMono => _mono ??= ComputeMono(Value);

        private static bool ComputeMono(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            var s = v.Trim();
            if (s.Length > 60) return false;                      // câu dài — là chữ
            // Phải bắt đầu bằng chữ số (hoặc dấu +/- liền chữ số).
            char c = s[0];
            if (!(char.IsDigit(c) || ((c == '+' || c == '-') && s.Length > 1 && char.IsDigit(s[1])))) return false;
            // Spaces are left out of the total. Example: "3200 MT/s" has 8 counted chars, 4 of
            // them digits, which is 50%, so mono. "1 Samsung" has 1 digit in 8, which is 12.5%, so
            // text.
            int digits = 0, total = 0;
            foreach (char ch in s)
            {
                if (ch == ' ') continue;
                total++;
                if (char.IsDigit(ch)) digits++;
            }
            // The integer cross-multiply avoids floating point: digits/total ≥ 0.35.
            return total > 0 && digits * 100 >= total * 35;      // ≥35% ký tự là chữ số
        }

        // Bậc nhiệt trong cột "Trị"; null = giá trị không phải nhiệt độ đo được.
        private string _temp;
        private bool _tempDone;

        public string TempLevel
        {
            get
            {
                if (!_tempDone) { _tempDone = true; _temp = InferTemp(); }
                return _temp;
            }
        }

        // CHỈ hàng NHIỆT ĐỘ đo được (Trị = "56 °C", "46 °C (TjMax 105 °C)"): giá trị ngưỡng/TjMax/
        // tối đa được loại trừ theo nhãn.
        private string InferTemp()
        {
            // Temperature parse runs first. The label must also contain "nhiệt" or "temp", and any
            // limit word rejects it. For example, "Nhiệt độ tối đa" gives null, and so does
            // "TjMax" after lowercasing.
            if (!Controls.TempScale.TryParse(Value, out double c)) return null;
            var f = (Field ?? "").ToLowerInvariant(); if (f.IndexOf("nhiệt", StringComparison.Ordinal) < 0 && f.IndexOf("temp", StringComparison.Ordinal) < 0) return null;
            foreach (var limitWord in new[] { "tjmax", "tối đa", "max", "giới hạn", "limit", "critical", "ngưỡng", "threshold" })
                if (f.IndexOf(limitWord, StringComparison.Ordinal) >= 0) return null;
            return Controls.TempScale.Level(c);
        }

        // Đơn vị tách riêng khỏi giá trị ("5 ngày" → "ngày"), dịch sang tiếng Anh khi cần.
        private bool _unitDone;
        private string _unit;
        public string UnitText
        {
            get
            {
                // The cache holds the untranslated unit; translation runs on every read, so a
                // language switch needs no cache reset. An empty Value is passed through
                // unchanged.
                if (!_unitDone) { _unitDone = true; _unit = ValueUnit.ColumnUnit(Value, string.IsNullOrEmpty(Value) ? Value : GuessNotice.DisplayValue(Value)); }
                if (!LanguageManager.IsEnglish || string.IsNullOrEmpty(_unit)) return _unit;

                switch (_unit.ToLowerInvariant())      // exact-match (Contains("phút") sẽ bắt nhầm).
                {
                    case "giờ": return "hours";
                    case "phút": return "min";
                    case "ngày": return "days";
                    case "chu kỳ": return "cycles";
                    default: return _unit;
                }
            }
        }

        /// <summary>
        /// Exact list compares the whole trimmed text; prefix list also catches forms like "n/a
        /// (driver)".
        /// </summary>
        private static readonly string[] NaExact = { "-", "n/a", "unknown", "unsupported", "not detected", "not exposed",
                                                     "không xác định", "không rõ" };
        private static readonly string[] NaPrefix = { "n/a", "unsupported", "not exposed", "chưa hỗ trợ", "không đọc được", "không hỗ trợ" };

        // Relay command tối giản cho row link trực tiếp.
        private sealed class RelayCmd : System.Windows.Input.ICommand
        {
            private readonly Action _run; private readonly Func<bool> _can;
            public RelayCmd(Action run, Func<bool> can) { _run = run; _can = can; }
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object p) => _can == null || _can();
            public void Execute(object p) => _run();
        }

        // Suy trạng thái từ chữ của giá trị.
        private static string Infer(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return "NA";
            var s = v.Trim();
            foreach (var t in NaExact) if (string.Equals(s, t, StringComparison.OrdinalIgnoreCase)) return "NA";
            foreach (var t in NaPrefix) if (s.StartsWith(t, StringComparison.OrdinalIgnoreCase)) return "NA";
            if (s.IndexOf("CẢNH BÁO", StringComparison.Ordinal) >= 0 || s.IndexOf("nghi ngờ", StringComparison.OrdinalIgnoreCase) >= 0) return "Warn";
            if (s.IndexOf("ước lượng", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("estimated", StringComparison.OrdinalIgnoreCase) >= 0) return "Est";
            if (s.IndexOf("phỏng đoán", StringComparison.OrdinalIgnoreCase) >= 0) return "Est";
            return "";
        }

        /// <summary>
        /// A non-null State always wins, even "", so an explicit empty State turns off text
        /// inference. A null _auto means "not inferred yet"; a cached "" means "inferred, no
        /// state".
        /// </summary>
        public string EffectiveState => State ?? _auto ?? (_auto = Infer(Value));

        // Nhãn trạng thái theo ngôn ngữ hiện hành.
        public string StateText
        {
            get
            {
                var en = LanguageManager.IsEnglish;   // i18n
                switch (EffectiveState)
                {
                    case "Ok": return "OK";
                    // With a usage bar, Warn/Error read as fullness levels instead of generic
                    // warning/error.
                    case "Warn": return HasUsage ? (en ? "Almost full" : "Sắp đầy") : (en ? "Warning" : "Cảnh báo");
                    case "Error": return HasUsage ? (en ? "Critically full" : "Gần đầy") : (en ? "Error" : "Lỗi");
                    case "NA": return "N/A";
                    case "Est": return IsWebGuess ? (en ? "Estimated (Web)" : "Phỏng đoán") : (en ? "Estimated" : "Ước lượng");
                    case "Record": return en ? "Recorded" : "Ghi nhận";
                    default: return "";
                }
            }
        }

        // Khi đổi ngôn ngữ: báo lại mọi thuộc tính hiển thị phụ thuộc ngôn ngữ.
        public void NotifyLanguageChanged()
        {
            // Raw properties are raised too, for bindings that use them directly. No cache is
            // cleared; UnitText and the Display* values translate on read.
            Raise(nameof(Section));
            Raise(nameof(DisplaySection));
            Raise(nameof(Field));
            Raise(nameof(DisplayField));
            Raise(nameof(Value));
            Raise(nameof(DisplayValue));
            Raise(nameof(Tip));
            Raise(nameof(DisplayTip));
            Raise(nameof(LinkHint));
            Raise(nameof(DisplayLinkHint));
            Raise(nameof(StateText));
            Raise(nameof(UnitText));
            Raise(nameof(GoogleTip));
            Raise(nameof(GuessTagText));
            Raise(nameof(GuessTagTip));
            Raise(nameof(ProvenanceText));
            Raise(nameof(ProvenanceTip));
            Raise(nameof(GuessTitleText));
            Raise(nameof(GuessNoteText));
            Raise(nameof(Help));
            Raise(nameof(EstimateTagText));
        }
    }
}
