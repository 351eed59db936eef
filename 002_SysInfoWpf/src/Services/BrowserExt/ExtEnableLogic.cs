using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.BrowserExt
{
    /// <summary>
    /// LOGIC20.08 — Q25-23: pure merge / prune / remove / count rules for the
    /// "user ticked a checkbox for a missing store item" pending list.
    /// No WPF, no registry — unit-testable. Each item is a
    /// (BrowserExtension, ordered set of BrowserKind) tuple.
    /// </summary>
    public static class ExtEnableLogic
    {
        /// <summary>
        /// Merge <paramref name="added"/> into <paramref name="have"/>,
        /// deduping on BrowserExtension.Id. Order: existing items first (in
        /// their order), then newly added items in their order. Each item's
        /// BrowserKind set is the union, ordered along the
        /// BrowserExtSnapshot.Browsers axis.
        /// </summary>
        public static List<(BrowserExtension Extension, IReadOnlyList<BrowserKind> Kinds)> Merge(
            IEnumerable<(BrowserExtension Extension, IReadOnlyList<BrowserKind> Kinds)>? have,
            IEnumerable<(BrowserExtension Extension, IReadOnlyList<BrowserKind> Kinds)>? added)
        {
            // The list fixes the output order: each Id keeps the position where it was first seen,
            // whether it came from existing or added items.
            var order = new List<string>();
            var map = new Dictionary<string, (BrowserExtension Extension, HashSet<BrowserKind> Kinds)>(StringComparer.Ordinal);
            foreach (var t in (have ?? Enumerable.Empty<(BrowserExtension, IReadOnlyList<BrowserKind>)>())
                              .Concat(added ?? Enumerable.Empty<(BrowserExtension, IReadOnlyList<BrowserKind>)>()))
            {
                // Entries with no extension, no kinds or an empty kinds list are skipped, so they
                // never take a slot in the order.
                if (t.Extension == null || t.Kinds == null || t.Kinds.Count == 0) continue;
                // A null Id shares its key with an empty Id, so all such items fold into one
                // entry.
                var key = t.Extension.Id ?? "";
                if (!map.TryGetValue(key, out var cur))
                {
                    order.Add(key);
                    cur = (t.Extension, new HashSet<BrowserKind>());
                }
                cur.Extension = t.Extension; // keep latest metadata but keep first id key
                cur.Kinds.UnionWith(t.Kinds);
                // The entry is a value tuple, so it must be written back or the new Extension is
                // lost. The kinds set is shared by reference and would keep its union anyway.
                map[key] = cur;
            }
            return order.Select(id => (Extension: map[id].Extension,
                                        Kinds: (IReadOnlyList<BrowserKind>)Ordered(map[id].Kinds)))
                         .ToList();
        }

        /// <summary>
        /// Remove browser axes that are now ON. If <paramref name="isOn"/>
        /// returns true for (browser, extension), drop that axis. Items left
        /// with at least one axis stay; items left with none are dropped.
        /// </summary>
        public static List<(BrowserExtension Extension, IReadOnlyList<BrowserKind> Kinds)> Prune(
                IEnumerable<(BrowserExtension Extension, IReadOnlyList<BrowserKind> Kinds)>? items,
                Func<BrowserKind, BrowserExtension, bool> isOn)
        {
            var out_ = new List<(BrowserExtension, IReadOnlyList<BrowserKind>)>();
            foreach (var x in items ?? Enumerable.Empty<(BrowserExtension, IReadOnlyList<BrowserKind>)>())
            {
                if (x.Extension == null || x.Kinds == null) continue;
                // A null isOn counts every axis as still off. Distinct drops repeated kinds from
                // the input list.
                var keep = x.Kinds.Where(b => !(isOn?.Invoke(b, x.Extension) ?? false)).Distinct().ToList();
                // Items whose kinds list is empty or fully ON are dropped here.
                if (keep.Count > 0) out_.Add((x.Extension, keep));
            }
            return out_;
        }

        /// <summary>
        /// Remove explicit (Browser, ExtId) pairs, matching either the
        /// browser-specific id or the extension id. Items with no
        /// surviving axis are dropped.
        /// </summary>
        public static List<(BrowserExtension Extension, IReadOnlyList<BrowserKind> Kinds)> Remove(
                IEnumerable<(BrowserExtension Extension, IReadOnlyList<BrowserKind> Kinds)>? items,
                IEnumerable<(BrowserKind Kind, string ExtId)>? removed)
        {
            // Pairs with a null or empty id are ignored, so they never match an extension whose id
            // is empty.
            var gone = (removed ?? Enumerable.Empty<(BrowserKind, string)>())
                       .Where(r => !string.IsNullOrEmpty(r.ExtId)).ToList();
            // A pair removes one axis only when its Kind matches and its id equals either the
            // browser-specific id or the base Id.
            return Prune(items, (b, e) => gone.Any(r => r.Kind == b
                                                        && (String.Equals(r.ExtId, e.IdFor(b), StringComparison.Ordinal)
                                                            || String.Equals(r.ExtId, e.Id, StringComparison.Ordinal))));
        }

        /// <summary>
        /// Pending count = number of items with at least one BrowserKind axis
        /// not yet ON. isOn(b, e) returns true if that pair is currently
        /// ON. Items whose every axis is ON contribute 0.
        /// </summary>
        public static int PendingCount(
                IEnumerable<(BrowserExtension Extension, IReadOnlyList<BrowserKind> Kinds)>? items,
                Func<BrowserKind, BrowserExtension, bool> isOn)
            => (items ?? Enumerable.Empty<(BrowserExtension, IReadOnlyList<BrowserKind>)>())
                .Count(x => x.Extension != null && x.Kinds != null
                            && x.Kinds.Any(b => !(isOn?.Invoke(b, x.Extension) ?? false)));

        /// <summary>
        /// Kinds in the order of BrowserExtSnapshot.Browsers first, then any kinds missing from
        /// that list in enum order, so none are lost. For example, {Edge, Chrome} comes out in
        /// whatever order Browsers lists them.
        /// </summary>
        private static List<BrowserKind> Ordered(IEnumerable<BrowserKind> set)
        {
            var h = new HashSet<BrowserKind>(set);
            var known = BrowserExtSnapshot.Browsers.Where(h.Contains).ToList();
            known.AddRange(h.Where(b => !known.Contains(b)).OrderBy(b => b));
            return known;
        }
    }
}
