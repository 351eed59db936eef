using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services.AiSearch;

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
    }
}
