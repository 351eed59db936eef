using System;
using System.Globalization;
using System.Text.RegularExpressions;
using SysInfoWpf.Services;

namespace SysInfoWpf.Models
{
    /// <summary>
    /// One label/value row of a disk spec. Label, value and tooltip are translated once, at
    /// construction, when English is on.
    /// </summary>
    public sealed class SpecItem : IGuessSource
    {
        public const string Dash = "—";
        private readonly string _rawLabel;
        public string Label { get; }
        public string Value { get; }
        public bool IsEmpty { get; }

        /// <summary>
        /// Plain "Label: Value" text, translated when English is on.
        /// </summary>
        public override string ToString()
        {
            string l = Label ?? "";
            string v = Value ?? "";
            if (LanguageManager.IsEnglish)
            {
                l = LanguageManager.Translate(l);
                v = LanguageManager.Translate(v);
            }
            return l + ": " + v;
        }

        public string ToolTip { get; }

        /// <summary>
        /// The page opened from the model-name link. Only absolute https URLs are kept.
        /// </summary>
        public string CheckUrl { get; }
        public bool HasCheckUrl => CheckUrl != null;

        public bool IsGuess { get; }

        /// <summary>
        /// Ước tính popup title and note.
        /// </summary>
        public string GuessTitleText => GuessNotice.Title(GuessContext.Disk);
        public string GuessNoteText => GuessNotice.Note(GuessContext.Disk);

        /// <summary>
        /// The reasoning line behind an estimated value.
        /// </summary>
        public string GuessBasis { get; }

        /// <summary>Bare model parsed from GuessBasis; "" when none is named.</summary>
        public string GuessModel { get; }
        public bool HasGuessModel => !string.IsNullOrEmpty(GuessModel);

        /// <summary>Confidence word from GuessBasis for the popup chip.</summary>
        public string GuessConfidenceText { get; }
        /// <summary>High/Medium/Low tone level for the chip colour.</summary>
        public string GuessConfidenceLevel { get; }
        /// <summary>
        /// Safe on every row, because the constructor always sets GuessConfidenceText to at least
        /// "".
        /// </summary>
        public bool HasGuessConfidence => GuessConfidenceText.Length > 0;

        /// <summary>True when GuessBasis says the guess comes from machine info.</summary>
        public bool GuessUsesMachineInfo { get; }

        // Optional subject override for the guess popup.
        public string GuessSubject { get; set; }

        public bool IsEstimateOnly => false;

        public GuessDetail BuildGuessDetail()
        {
            if (!IsGuess)
                return null;
            // A drive-size row passes no heading.
            string head = (Label ?? "").StartsWith("Kích thước ổ", StringComparison.OrdinalIgnoreCase) ? "" : Label;
            return GuessNotice.Build(GuessContext.Disk, head, Value, GuessBasis, CheckUrl, GuessSubject);
        }

        /// <summary>
        /// Example: "… (ABC 123, độ chắc: cao)" gives model "ABC 123" and confidence High. The
        /// model part may not contain a comma or parentheses.
        /// </summary>
        private static readonly Regex RxGuessModel = new Regex(@"\(\s*([^,()]+?)\s*,\s*độ chắc\s*:\s*([^)]+?)\s*\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Looks up the untranslated label, so help still resolves when the shown label is in
        /// English.
        /// </summary>
        public string HelpKey => HelpCatalog.SpecKey(_rawLabel ?? Label);
        public bool HasHelp => HelpKey != null || IsGuess;

        /// <summary>Disk spec "Ước tính" tag.</summary>
        public string GuessTagText => GuessNotice.TagText;

        // A row that is only a plain tooltip, not a guess.
        public bool IsPlainTip => ToolTip != null && !IsGuess;
        /// <summary>
        /// A guess row always has a tip, even without a ToolTip.
        /// </summary>
        public bool HasTip => ToolTip != null || IsGuess;

        // toolTip is optional and markup-free: it is rendered as TextBlock Text, never
        // parsed as XAML.
        public SpecItem(string label, string value, string toolTip = null, string checkUrl = null, string guessBasis = null)
        {
            _rawLabel = label;
            bool en = LanguageManager.IsEnglish;
            Label = en ? LanguageManager.Translate(label) : label;
            IsEmpty = string.IsNullOrWhiteSpace(value);
            // A blank value shows Dash, and Dash is never translated.
            string v = IsEmpty ? Dash : value.Trim();
            Value = !IsEmpty && en ? LanguageManager.Translate(v) : v;
            // A blank tooltip becomes null, which is what IsPlainTip and HasTip test.
            ToolTip = string.IsNullOrWhiteSpace(toolTip) ? null : (en ? LanguageManager.Translate(toolTip) : toolTip);
            CheckUrl = Uri.TryCreate(checkUrl ?? "", UriKind.Absolute, out Uri parsed)
                       && parsed.Scheme == Uri.UriSchemeHttps ? parsed.AbsoluteUri : null;
            // Any non-null basis, even "", marks the row as a guess.
            IsGuess = guessBasis != null;
            GuessBasis = (guessBasis ?? "").Trim();
            GuessModel = "";
            GuessConfidenceText = "";
            GuessConfidenceLevel = "";
            if (IsGuess)
            {
                var mm = RxGuessModel.Match(GuessBasis);
                if (mm.Success)
                {
                    GuessModel = mm.Groups[1].Value.Trim();
                    string conf = mm.Groups[2].Value.Trim();
                    switch (conf.ToLowerInvariant())
                    {
                        case "high":
                        case "cao":
                            GuessConfidenceLevel = "High";
                            GuessConfidenceText = en ? "High" : "Cao";
                            break;
                        case "med":
                        case "medium":
                        case "trung bình":
                            GuessConfidenceLevel = "Medium";
                            GuessConfidenceText = en ? "Medium" : "Trung bình";
                            break;
                        case "thấp":
                        case "low":
                            GuessConfidenceLevel = "Low";
                            GuessConfidenceText = en ? "Low" : "Thấp";
                            break;
                        // An unrecognised word is shown as written, with an empty level, so the
                        // chip has no tone.
                        default:
                            GuessConfidenceText = conf;
                            break;
                    }
                }
                // Set only for guesses; other rows keep false.
                GuessUsesMachineInfo = GuessBasis.IndexOf("thông tin thật", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }

    public sealed class SmartRowVm
    {
        public string Id { get; }
        public string Name { get; }

        /// <summary>
        /// Plain "Id Name: Value" text, the name translated when English is on.
        /// </summary>
        public override string ToString()
        {
            // The name passes through Translate a second time here, because Name is already
            // translated in the constructor when English is on.
            string nm = LanguageManager.IsEnglish ? LanguageManager.Translate(Name ?? "") : (Name ?? "");
            return Id + " " + nm + ": " + ValueText;
        }

        public string RawText { get; }
        public string ValueText { get; }
        /// <summary>Numeric columns for the SMART table (Cur / Worst / Thr).</summary>
        public string CurrentText { get; }
        public string WorstText { get; }
        public string ThresholdText { get; }

        /// <summary>Bad if Cur &lt;= Thr (Thr &gt; 0 only), or if attribute 01 without
        /// numeric columns has a nonzero raw value.</summary>
        public string RowLevel { get; }
        public string HelpKey { get; }
        public bool HasHelp => HelpKey != null;

        public string JudgeValue { get; }

        public SmartRowVm(SmartAttribute a)
        {
            Id = a.Id ?? "";
            string rawName = a.Name ?? "";
            // Keyed on the raw Id and name, before translation, so help works in both languages.
            HelpKey = HelpCatalog.SmartKey(Id, rawName);
            bool en = LanguageManager.IsEnglish;
            Name = en ? LanguageManager.Translate(rawName) : rawName;
            // A row without a raw value shows "—".
            RawText = a.RawHex.Length > 0 ? a.RawHex : "—";
            ValueText = en ? LanguageManager.Translate(a.Display ?? "") : (a.Display ?? "");
            CurrentText = a.Current.HasValue ? a.Current.Value.ToString(CultureInfo.InvariantCulture) : "";
            WorstText = a.Worst.HasValue ? a.Worst.Value.ToString(CultureInfo.InvariantCulture) : "";
            ThresholdText = a.Threshold.HasValue ? a.Threshold.Value.ToString(CultureInfo.InvariantCulture) : "";
            bool hasNumeric = a.Current.HasValue;
            // Example: "Cur 100   Worst 100   Thr 10   Raw 000000000000   (0)". Rows without a Cur
            // column show only the display text.
            JudgeValue = hasNumeric
                ? $"Cur {CurrentText}   Worst {WorstText}   Thr {(ThresholdText.Length > 0 ? ThresholdText : "-")}   Raw {RawText}   ({ValueText})"
                : ValueText;
            // A threshold of 0 never flags a row. Cur 10 with Thr 10 is Bad, because the
            // comparison is inclusive.
            if (hasNumeric && a.Threshold.HasValue && a.Threshold.Value > 0 && a.Current.Value <= a.Threshold.Value)
                RowLevel = "Bad";
            else if (!hasNumeric && a.Id == "01" && a.Raw.HasValue && a.Raw.Value != 0)
                RowLevel = "Bad";
            else
                RowLevel = "";
        }
    }
}
