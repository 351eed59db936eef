/*
 * Turns a help dot into card content, chosen by the dot's own Key or else by the type of its
 * DataContext. Each path goes through Build, which reads the catalog entry, merges row-specific
 * text, translates it when English is active, and adds a verdict and lookup link. When the row or
 * spec is a guess, its GuessDetail is attached to the tip, or returned alone if no tip could be
 * built. The result is either a ValrolioTip, a GuessDetail, or null.
 */
using System;
using System.Text.RegularExpressions;
using SysInfoWpf.Models;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls
{
    /// <summary>
    /// Builds card content for a help dot: a ValrolioTip, a GuessDetail, or null when nothing
    /// applies.
    /// </summary>
    public static class HelpContent
    {
        private static bool En => LanguageManager.IsEnglish;

        public static object For(HelpDot dot)
        {
            if (dot == null) return null;
            // An explicit Key on the dot takes priority over its DataContext; a DataContext of any
            // other type yields null.
            if (!string.IsNullOrEmpty(dot.Key))
                return ForKey(dot.Key, dot.Value, dot.Subject);
            switch (dot.DataContext)
            {
                case InfoRow r: return ForRow(r);
                case SpecItem s: return ForSpec(s);
                case SmartRowVm m: return ForSmart(m);
            }
            return null;
        }

        public static object ForRow(InfoRow r)
        {
            if (r == null) return null;
            try
            {
                ValrolioTip tip = null;
                string key = r.HelpKey;
                // Branch order matters: "cpu." keys on the cpu page use CpuHelpText, "gen." keys
                // pass the row's Tip as the meaning and its Field as the title, and other keys use
                // the catalog hint and pass Field only for judging. With no key, only a non-guess
                // row in Warn or Error state gets the generic "state.warn" card.
                if (key != null && key.StartsWith("cpu.", StringComparison.Ordinal) &&
                    string.Equals(r.Page, "cpu", StringComparison.Ordinal))
                {
                    tip = CpuHelpText.Build(r);
                }
                else if (key != null && key.StartsWith("gen.", StringComparison.Ordinal))
                {
                    tip = Build(key, r.DisplayValue, r.Value, r.Tip, r.Source,
                        r.HasGoogleLookup ? r.GoogleUrl : null, r.Field, r.Field);
                }
                else if (key != null)
                {
                    tip = Build(key, r.DisplayValue, r.Value, null, r.Source,
                        r.HasGoogleLookup ? r.GoogleUrl : null, null, r.Field);
                }
                else if (!r.IsGuess && (r.EffectiveState == "Warn" || r.EffectiveState == "Error"))
                {
                    tip = Build("state.warn", r.DisplayValue, r.Value, r.Tip, r.Source,
                        r.HasGoogleLookup ? r.GoogleUrl : null, r.Field, null);
                }

                var g = r.IsGuess ? r.BuildGuessDetail() : null;
                // With no tip, a guess detail alone is returned, and null when the row is not a
                // guess.
                if (tip == null) return g;
                if (g != null) tip.SetGuess(g, HelpCatalog.Ui("guess", En));
                return tip;
            }
            catch (Exception ex)
            {
                Diag.Silent("HelpContent.Row", ex);
                return null;
            }
        }

        public static object ForSpec(SpecItem s)
        {
            if (s == null) return null;
            // An empty spec shows a blank value, but its raw Value is still passed on for judging.
            var tip = (s.HelpKey != null) ? Build(s.HelpKey,
                s.IsEmpty ? "" : s.Value, s.Value, null, null, s.CheckUrl,
                null, s.Label) : null;
            var g = s.IsGuess ? s.BuildGuessDetail() : null;
            if (tip == null) return g;
            if (g != null) tip.SetGuess(g, HelpCatalog.Ui("guess", En));
            return tip;
        }

        public static object ForSmart(SmartRowVm m)
        {
            if (m?.HelpKey == null) return null;
            // Shows the formatted value and appends the raw value only when the raw text is longer
            // than one character; with ValueText "35 °C" and RawText "35" this gives "35 °C   (Raw
            // 35)". An empty ValueText shows RawText alone.
            var shown = m.ValueText.Length > 0 ? m.ValueText + (m.RawText.Length > 1 ? "   (Raw " + m.RawText + ")" : "") : m.RawText;
            return Build(m.HelpKey, shown, m.JudgeValue, null, null, null);
        }

        public static object ForKey(string key, string value, string subject)
        {
            // A non-blank subject becomes a spec search link on the card.
            var url = string.IsNullOrWhiteSpace(subject) ? null : InfoRow.GoogleSpecSearchUrl(subject);
            return Build(key, value, value, null, null, url);
        }

        /// <summary>
        /// Returns null for a key that has no catalog entry. The source code label falls back to
        /// "OS", and the row's source is appended in parentheses unless the catalog source text
        /// already contains it, ignoring case; "WMI" and "Registry" give "WMI\n(Registry)". A title
        /// override is shown as "Override  ·  Entry title".
        /// </summary>
        public static ValrolioTip Build(string key, string shown, string raw, string meaning,
            string rowSource, string lookupUrl, string titleOverride = null,
            string field = null)
        {
            var e = HelpCatalog.Get(key);
            if (e == null) return null;
            bool en = En;

            var code = string.IsNullOrEmpty(e.Src) ? "OS" : e.Src;
            var source = e.SrcText.Get(en);
            var rs = (rowSource ?? "").Trim();
            if (rs.Length > 0 && source.IndexOf(rs, StringComparison.OrdinalIgnoreCase) < 0)
                source = source + (source.Length > 0 ? "\n" : "") + "(" + rs + ")";

            var tip = new ValrolioTip();

            var titleRow = !string.IsNullOrWhiteSpace(titleOverride)
                ? (en ? LanguageManager.Translate(titleOverride.Trim(), true) : titleOverride.Trim())
                : null;
            var title = !string.IsNullOrWhiteSpace(titleRow) ? titleRow + "  ·  " + e.Title.Get(en) : e.Title.Get(en);
            var shownVal = en ? LanguageManager.Translate(Clean(shown), true) : Clean(shown);
            // A meaning passed in wins over the catalog hint; with neither, the meaning is empty.
            var meaningVal = meaning != null ? (en ? LanguageManager.Translate(meaning, true) : meaning)
                : (e.Hint.IsEmpty ? string.Empty : e.Hint.Get(en));
            var sourceVal = en ? LanguageManager.Translate(source, true) : source;

            tip.Set(
                title, e.Abbr, HelpCatalog.Ui("tier1", en), e.Tech.Get(en), string.Empty,
                shownVal, HelpCatalog.Ui("meaning", en), meaningVal, string.Empty, string.Empty,
                HelpCatalog.Ui("source", en), ValrolioSource.Label(code), sourceVal);
            tip.SetIcon(e.Icon);
            // Judging and enrichment use the raw value when it is given and fall back to the shown
            // text, and use the field when it is given and fall back to the title override.
            tip.SetVerdict(HelpCatalog.Ui("value", en), HelpCatalog.Judge(key, raw ?? shown, field ?? titleOverride), en);
            HelpEvaluator.Enrich(tip, key, field ?? titleOverride, raw ?? shown, en);

            if (!string.IsNullOrEmpty(lookupUrl)) tip.SetLookup(lookupUrl, HelpCatalog.Ui("lookup", en));
            return tip;
        }

        /// <summary>
        /// Collapses runs of whitespace to two spaces, removes a trailing parenthesised note that
        /// starts with one of the listed phrases, and caps the result at 160 characters: a
        /// 200-character value becomes its first 157 characters plus "...".
        /// </summary>
        private static string Clean(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return string.Empty;
            var s = Regex.Replace(v.Trim(), @"\s{2,}", "  ");
            s = Regex.Replace(s, @"\s*\((?:Bấm vào đây|Bấm để)[^)]*\)\s*$", "");
            return s.Length <= 160 ? s : s.Substring(0, 157) + "...";
        }
    }
}
