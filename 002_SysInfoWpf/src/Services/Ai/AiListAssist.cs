using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Services.BrowserExt;

namespace SysInfoWpf.Services.Ai
{
    /// <summary>
    /// Xếp lại danh sách ở ô tìm khi bật "tìm bằng AI": khớp tên trước, kết quả AI (✦) xếp sau theo điểm.
    /// Không bật/không có kết quả thì y nguyên như trước; trùng tên thì vẫn là kết quả khớp chữ.
    /// </summary>
    internal sealed class AiListAssist<T>
    {
        /// <summary>
        /// Lists that are empty or longer than this skip AI and get only the text filter.
        /// </summary>
        public const int MaxItems = 3000;
        private readonly string _source;
        private readonly Func<T, string> _key;
        private readonly Func<T, string> _text;
        private string _ver = "";

        public AiListAssist(string sourceId, Func<T, string> key, Func<T, string> text)
            => (_source, _key, _text) = (sourceId, key, text);

        /// <summary>
        /// A blank query returns every candidate unfiltered, and null candidates give an empty
        /// list. An item matching both text and AI appears once, among the text matches.
        /// </summary>
        public List<T> Apply(IReadOnlyCollection<T> all, IEnumerable<T> candidates, Func<T, bool> textMatch, string query, Action refilter)
        {
            var baseList = candidates?.ToList() ?? new List<T>();
            var q = (query ?? "").Trim();
            if (q.Length == 0) return baseList;

            AiResult result = null;
            if (all != null && all.Count > 0 && all.Count <= MaxItems)
            {
                var items = all.Select(x => new SemanticItem(_key(x) ?? "", new[] { _text(x) ?? "" }))
                               .Where(x => x.Key.Length > 0 && x.Texts.Length > 0).ToList();
                // A content hash of every key and text. The source is registered again only when
                // this changes, so refiltering an unchanged list skips re-registering.
                var ver = SemanticIndexFile.Hash(string.Join("\n", items.Select(x => x.Key + "\t" + x.Text))).ToString("x");
                if (ver != _ver) { _ver = ver; SemanticSearchService.Instance.Register(_source, () => (ver, items)); }
                result = SemanticSearchService.Instance.Result(_source, q, refilter);
            }

            var list = baseList.Where(textMatch).ToList();
            // No AI result means plain text filtering.
            if (result == null) return list;
            var hits = result.Hits;
            list = SemanticRank.OrderByRelevance(list, _ => 0, _key, result.Scores);
            var have = new HashSet<T>(list);
            // AI-only hits are taken from candidates, not from all, and follow in hit order. Keys
            // absent from the hits are left out.
            return list.Concat(baseList.Where(x => !have.Contains(x) && SemanticRank.AiOrder(hits, _key(x)) != int.MaxValue)
                                          .OrderBy(x => SemanticRank.AiOrder(hits, _key(x)))).ToList();
        }
    }

    /// <summary>
    /// Reorders the children of the first row's parent panel, which assumes every row element
    /// shares that parent. Shown rows come first in result order, then the rest in original order,
    /// so no element leaves the panel. The rest are collapsed.
    /// </summary>
    internal static class AiPanelFilter
    {
        public static void Apply<T>(IReadOnlyList<T> rows, Func<T, FrameworkElement> el, AiListAssist<T> ai, Func<T, bool> textMatch, string query, Action refilter)
        {
            if (rows == null || rows.Count == 0) return;
            var shown = ai.Apply(rows, rows, textMatch, query, refilter);
            var on = new HashSet<T>(shown);
            if (el(rows[0])?.Parent is Panel panel)
            {
                panel.Children.Clear();
                foreach (var r in shown.Concat(rows.Where(r => !on.Contains(r))))
                    panel.Children.Add(el(r));
            }
            foreach (var r in rows)
                el(r).Visibility = on.Contains(r) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Gắn vào phần tử cha: đổi giữa bật/tắt AI là tự lọc lại.</summary>
    internal static class AiSearchHook
    {
        public static void Attach(FrameworkElement owner, Action refilter)
        {
            if (owner == null || refilter == null) return;
            var last = SemanticSearchService.Instance.IsReady;
            void OnState() { var on = SemanticSearchService.Instance.IsReady && SemanticSearchService.Instance.Enabled; if (on == last) return; last = on; refilter(); }
            // Removing before adding keeps one subscription across repeated Loaded events.
            // Unloaded drops it so the static event stops holding the owner.
            owner.Loaded += (_, __) => { SemanticSearchService.Instance.Changed -= OnState; SemanticSearchService.Instance.Changed += OnState; };
            owner.Unloaded += (_, __) => SemanticSearchService.Instance.Changed -= OnState;
            // An owner that is already loaded gets no Loaded event until it reloads.
            if (owner.IsLoaded) SemanticSearchService.Instance.Changed += OnState;
        }

        /// <summary>Lowest <see cref="FuzzyScore"/> that counts as a match.</summary>
        public const double FuzzyPass = 0.75;

        /// <summary>
        /// How closely the query matches the haystack, 0..1. Both are folded (lower case, Vietnamese
        /// marks removed) and split into words; each query word scores against its closest haystack
        /// word: 1 when found inside it, else 1 - edit distance / longer length (two swapped letters
        /// cost one edit). The score is the mean over the query words; an empty side scores 0.
        /// </summary>
        public static double FuzzyScore(string query, string hay)
        {
            var qw = BrowserExtLogic.Fold(query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var hw = BrowserExtLogic.Fold(hay ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (qw.Length == 0 || hw.Length == 0) return 0;
            return qw.Average(q => hw.Max(h => h.Contains(q, StringComparison.Ordinal) ? 1d
                : 1d - (double)EditDistance(q, h) / Math.Max(q.Length, h.Length)));
        }

        static int EditDistance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                {
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                        d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            return d[a.Length, b.Length];
        }

        /// <summary>Longest wait for the index build and the query before RunAsync gives up.</summary>
        static readonly TimeSpan RunLimit = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Asks the AI index registered as <paramref name="sourceId"/> for <paramref name="question"/>
        /// and hands the ranked ids to <paramref name="onIds"/> and a short line to
        /// <paramref name="answer"/> (question, text), on the box's UI thread. While the index or the
        /// query is still being prepared it waits; it stops without a word once the box no longer
        /// holds <paramref name="query"/> or is hidden. AI search off answers "" (nothing to show);
        /// no match, or no result within <see cref="RunLimit"/>, answers <paramref name="noneText"/>.
        /// </summary>
        public static async Task RunAsync(TextBox box, string query, string question, string sourceId, string noneText,
            Action<IReadOnlyList<string>> onIds, Action<string, string> answer)
        {
            var svc = SemanticSearchService.Instance;
            var deadline = DateTime.UtcNow + RunLimit;
            bool Current() => box == null || (box.IsVisible && box.Text.Trim() == (query ?? "").Trim());
            void Ui(Action a)
            {
                if (box == null || box.Dispatcher.CheckAccess()) a();
                else box.Dispatcher.BeginInvoke(a);
            }
            try
            {
                while (true)
                {
                    if (!svc.Enabled || !svc.IsReady || !SemanticRank.WorthAsking(question))
                    { Ui(() => answer?.Invoke(question, "")); return; }
                    var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var ids = svc.Hits(sourceId, question, () => ready.TrySetResult(true));
                    if (ids != null)
                    {
                        string text = ids.Count == 0 ? noneText ?? ""
                            : LanguageManager.IsEnglish ? $"AI: {ids.Count} close matches" : $"AI: {ids.Count} kết quả gần nghĩa";
                        Ui(() => { onIds?.Invoke(ids); answer?.Invoke(question, text); });
                        return;
                    }
                    // Null means the index or the query is being prepared; onReady then asks again.
                    while (!ready.Task.IsCompleted)
                    {
                        if (!Current()) return;
                        if (DateTime.UtcNow > deadline) { Ui(() => answer?.Invoke(question, noneText ?? "")); return; }
                        await Task.WhenAny(ready.Task, Task.Delay(500));
                    }
                    if (!Current()) return;
                }
            }
            catch (Exception ex) { Diag.Silent("AiSearchHook.RunAsync", ex); }
        }
    }
}
