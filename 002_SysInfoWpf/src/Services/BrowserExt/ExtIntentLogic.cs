/*
 * Turns a free-text query into English search terms using a table of keyword phrases, then uses
 * those terms to build store queries, test text for hits, merge result lists, and score and rank
 * catalog extensions. EnglishTerms is the shared step: IntentHit, EnglishQuery, StoreQueries and
 * Score all call it, so changing the table or its matching changes all of them. Scoring and
 * acceptance are delegated to FeatureRank, taking the best score over the raw query and each
 * intent term. The only state is the read-only table and its sorted copy Flat, built once when the
 * type initializes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SysInfoWpf.Services.AiSearch;

namespace SysInfoWpf.Services.BrowserExt
{
    public static class ExtIntentLogic
    {
        /// <summary>
        /// Each entry pairs keyword phrases with English terms. The first English term is what
        /// EnglishQuery returns and what EnglishTerms compares the whole query against.
        /// </summary>
        private static readonly (string[] Vi, string[] En)[] Intents = {
            (new[]{"chan quang cao","an quang cao","diet quang cao","loc quang cao","tat quang cao","bo quang cao","quang cao","chan ads"},
             new[]{"ad blocker","block ads","adblock","ads"}),
            (new[]{"dich trang","dich web","dich van ban","dich tieng anh","dich tu","dich cau","phien dich","dich thuat"},
             new[]{"translate","translation","translator"}),
            (new[]{"tai video","luu video","tai clip","tai phim","download video"},
             new[]{"video downloader","download videos","download video"}),
            (new[]{"tai nhac","tai mp3","tai am thanh"},
             new[]{"music downloader"}),
            (new[]{"che do toi","nen toi","giao dien toi","mau toi","che do dem"},
             new[]{"dark mode","dark theme"}),
            (new[]{"quan ly mat khau","luu mat khau","nho mat khau","mat khau"},
             new[]{"password manager","passwords"}),
            (new[]{"chup man hinh","chup anh man hinh","chup trang web","chup anh trang"},
             new[]{"screenshot","screen capture"}),
            (new[]{"quay man hinh","quay video man hinh"},
             new[]{"screen recorder"}),
            (new[]{"kiem tra chinh ta","chinh ta","ngu phap"},
             new[]{"grammar checker","grammar","spell checker"}),
            (new[]{"doi ip","an ip","fake ip","vuot chan"},
             new[]{"vpn"}),
            (new[]{"chan theo doi","chong theo doi","bao ve rieng tu","rieng tu"},
             new[]{"privacy tracker blocker","tracker blocker","privacy"}),
            (new[]{"tiet kiem ram","giam ram","quan ly tab","ngu tab","treo tab","nhieu tab"},
             new[]{"tab manager"}),
            (new[]{"go tieng viet","bo go tieng viet","bo go"},
             new[]{"vietnamese keyboard"}),
            (new[]{"tang toc video","toc do video","tua nhanh video"},
             new[]{"video speed controller"}),
            (new[]{"ghi chu"},
             new[]{"notes"}),
            (new[]{"tu dien","tra tu"},
             new[]{"dictionary"}),
            (new[]{"doc pdf","sua pdf","chuyen pdf"},
             new[]{"pdf"}),
            (new[]{"ma giam gia","san sale","so sanh gia","san ma"},
             new[]{"coupon"}),
            (new[]{"chan trang web","chan web","tap trung lam viec"},
             new[]{"website blocker","block websites","block sites"}),
            (new[]{"lay mau","bang mau","chon mau"},
             new[]{"color picker"}),
            (new[]{"doc van ban","doc trang","doc thanh tieng","doc to"},
             new[]{"text to speech"}),
            (new[]{"tai anh","luu anh","tai hinh"},
             new[]{"image downloader"}),
            (new[]{"luu trang","doc sau"},
             new[]{"read later"}),
        };

        // Longest (most specific) keyword terms first so e.g. "chan trang web"
        // matches before the shorter "chan web".
        private static readonly (string Term, string[] English)[] Flat =
            Intents.SelectMany(i => i.Vi.Select(v => (v, i.En)))
                   .OrderByDescending(t => t.Item1.Length)
                   .ToArray();

        /// <summary>
        /// Returns the English terms of the first Flat phrase found in the query. Because Flat is
        /// ordered longest first, the first hit is the most specific phrase. OrderByDescending is
        /// stable, so phrases of equal length keep table order.
        /// </summary>
        public static IReadOnlyList<string> EnglishTerms(string q)
        {
            var f = BrowserExtLogic.Fold(q ?? "");
            // Runs of spaces are collapsed and the query is padded with one space on each side, so
            // a phrase only matches on whole-word boundaries. For example, " bo go " is found in "
            // bo go tieng viet ", but "o go" is not.
            var qt = " " + string.Join(" ", f.Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";
            // A query with fewer than two non-space characters, such as "a", yields no terms.
            if (qt.Trim().Length < 2) return Array.Empty<string>();
            foreach (var (term, en) in Flat)
                if (qt.Contains(" " + term + " ", StringComparison.Ordinal))
                {
                    // If the user already typed the English name, no intent needed.
                    if (string.Equals(qt.Trim(), en[0], StringComparison.Ordinal)) return Array.Empty<string>();
                    // This is the table's own array, so every call returns the same instance.
                    return en;
                }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Folds and space-collapses both the text and the term, then looks for the term as a
        /// whole-word run in the padded text. A term that folds to empty returns false instead of
        /// matching every text.
        /// </summary>
        public static bool TermHit(string? text, string term)
        {
            var tf = string.Join(" ", BrowserExtLogic.Fold(term).Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (tf.Length == 0) return false;
            var tt = " " + string.Join(" ", BrowserExtLogic.Fold(text).Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";
            return tt.Contains(" " + tf + " ", StringComparison.Ordinal);
        }
        /// <summary>
        /// False when the query has no intent, because the term list is then empty.
        /// </summary>
        public static bool IntentHit(string? text, string q) => EnglishTerms(q).Any(t => TermHit(text, t));
        public static string? EnglishQuery(string q) => EnglishTerms(q) is { Count: > 0 } t ? t[0] : null;

        /// <summary>
        /// Puts the English query first and the normalized original second, skipping the original
        /// when it equals the English query ignoring case. For "chan quang cao", if NormalizeQuery
        /// leaves it unchanged, this gives ["ad blocker", "chan quang cao"]. A query that
        /// normalizes to null gives an empty list.
        /// </summary>
        public static List<string> StoreQueries(string q)
        {
            var queries = new List<string>();
            var qn = ExtWebSearchLogic.NormalizeQuery(q);
            if (qn is null) return queries;
            var en = EnglishQuery(qn);
            if (en is not null && ExtWebSearchLogic.NormalizeQuery(en) is { } enq) queries.Add(enq);
            if (!queries.Contains(qn, StringComparer.OrdinalIgnoreCase)) queries.Add(qn);
            return queries;
        }

        /// <summary>
        /// Flattens the lists in order and keeps the first item seen for each Id, using ordinal
        /// comparison. Null lists, null items and items with an empty Id are skipped. Because the
        /// count is checked after adding, a max of zero or less still returns the first valid item.
        /// </summary>
        public static List<ExtWebItem> Merge(IEnumerable<IEnumerable<ExtWebItem>>? lists, int max = 100)
        {
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            var merged = new List<ExtWebItem>();
            foreach (var list in lists ?? Enumerable.Empty<IEnumerable<ExtWebItem>>())
                foreach (var it in list ?? Enumerable.Empty<ExtWebItem>())
                    if (it is not null && !string.IsNullOrEmpty(it.Id) && seen.Add(it.Id))
                    {
                        merged.Add(it);
                        if (merged.Count >= max) return merged;
                    }
            return merged;
        }
        /// <summary>
        /// Appends the English name after a middle dot only when it is non-empty and differs from
        /// Name. For example, "A" and "B" give "A · B", while "A" and "A" give "A".
        /// </summary>
        private static string NameText(BrowserExtension e)
            => e.NameEn.Length != 0 && e.NameEn != e.Name ? e.Name + " · " + e.NameEn : e.Name;

        /// <summary>External-signal score: the best ExternalScore over the query
        /// and each of its English intent terms.</summary>
        public static double Score(BrowserExtension e, string q, float cos = float.NaN, string groupText = "")
        {
            // A null extension or a blank query scores 0 without calling FeatureRank.
            if (e is null || string.IsNullOrWhiteSpace(q)) return 0;
            var other = e.DescriptionVi + " · " + e.DescriptionEn + " · " + e.Publisher + " · " + groupText;
            // The name and the joined descriptions, publisher and group text go to FeatureRank as
            // separate fields. The score for each intent term is computed the same way, and the
            // maximum is kept.
            double s = FeatureRank.ExternalScore(q, NameText(e), other, cos, "hub.browserext");
            foreach (var term in EnglishTerms(q))
                s = Math.Max(s, FeatureRank.ExternalScore(term, NameText(e), other, cos, "hub.browserext"));
            return s;
        }

        public static bool Accept(BrowserExtension e, string q, float cos = float.NaN, string groupText = "")
            => FeatureRank.ExternalAccept(Score(e, q, cos, groupText));

        public static List<BrowserExtension> RankApproved(IEnumerable<BrowserExtension> catalog, string q,
            IReadOnlyDictionary<string, float>? cos = null, Func<BrowserExtension, string>? groupText = null, int max = 30)
        {
            // A null catalog or a blank query returns an empty list.
            if (catalog is null || string.IsNullOrWhiteSpace(q)) return new List<BrowserExtension>();
            // The catalog position i breaks ties, so extensions with equal scores keep catalog
            // order. A missing cos entry becomes NaN, a null groupText becomes "", and a negative
            // max returns nothing.
            return catalog.Where(e => e is not null)
                          .Select((e, i) => (e, i, score: Score(e, q, cos != null && cos.TryGetValue(e.Id, out var c) ? c : float.NaN, groupText?.Invoke(e) ?? "")))
                          .Where(x => FeatureRank.ExternalAccept(x.score))
                          .OrderByDescending(x => x.score)
                          .ThenBy(x => x.i)
                          .Take(Math.Max(0, max))
                          .Select(x => x.e)
                          .ToList();
        }
    }
}
