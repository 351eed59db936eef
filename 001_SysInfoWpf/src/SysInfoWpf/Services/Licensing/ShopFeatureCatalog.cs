/*
 * Holds a fixed list of shop features, each with an id, a display name and a default mode, and
 * looks them up by id through a dictionary built from that list. Unknown ids fall back to License
 * for the mode and to the id itself for the name. Helpers turn a tools page tag into a feature id
 * and a piece of text into a mode.
 */
using System;
using System.Collections.Generic;
using Localization;

namespace SysInfoWpf.Services.Licensing
{
    public static class ShopFeatureCatalog
    {
        private static Entry Create(string id, string name, ShopFeatureMode mode)
            => new Entry { Id = id, Name = name, Default = mode };

        /// <summary>
        /// Keys are ordinal and case-sensitive. If an id appeared twice, the later entry would win
        /// in the index while All would still list both.
        /// </summary>
        private static Dictionary<string, Entry> BuildIndex()
        {
            var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (var entry in Entries) map[entry.Id] = entry;
            return map;
        }

        /// <summary>
        /// Returns the array itself, in its declared order.
        /// </summary>
        public static IReadOnlyList<Entry> All => Entries;

        public static bool IsKnown(string id) => id != null && ById.ContainsKey(id);

        /// <summary>
        /// Unknown or null ids default to License.
        /// </summary>
        public static ShopFeatureMode DefaultOf(string id) => id != null && ById.TryGetValue(id, out var entry) ? entry.Default : ShopFeatureMode.License;

        /// <summary>
        /// Unknown ids return themselves, and a null id returns StringResource1.
        /// </summary>
        public static string NameOf(string id) => id != null && ById.TryGetValue(id, out var entry) ? entry.Name : id ?? StringTable.StringResource1();

        public static string ToolsPageFeatureId(string tag)
        {
            // Null, empty or whitespace tags give StringResource1.
            if (string.IsNullOrWhiteSpace(tag)) return StringTable.StringResource1();
            var t = tag.Trim();
            // One tag, matched ignoring case, is renamed to StringResource70 before the prefix
            // StringResource71 is added. Every other tag is trimmed and lowercased, so " Foo " and
            // "foo" map to the same id.
            if (string.Equals(t, StringTable.StringResource69(), StringComparison.OrdinalIgnoreCase)) t = StringTable.StringResource70();
            return StringTable.StringResource71() + t.ToLowerInvariant();
        }

        public static ShopFeatureMode ParseMode(string? s, ShopFeatureMode fallback)
        {
            // Input is trimmed and lowercased before it is compared with the three table strings.
            // Null, empty or any other text returns the caller's fallback.
            var t = (s ?? StringTable.StringResource1()).Trim().ToLowerInvariant();
            return t switch
            {
                var _ when t == StringTable.StringResource72() => ShopFeatureMode.Free,
                var _ when t == StringTable.StringResource73() => ShopFeatureMode.License,
                var _ when t == StringTable.StringResource74() => ShopFeatureMode.Off,
                _ => fallback,
            };
        }

        /// <summary>
        /// There are 24 entries: 15 default to License and 9 to Free, and none to Off.
        /// </summary>
        private static readonly Entry[] Entries = new[]
        {
            Create(StringTable.StringResource75(), StringTable.StringResource76(), ShopFeatureMode.License),
            Create(StringTable.StringResource77(), StringTable.StringResource78(), ShopFeatureMode.License),
            Create(StringTable.StringResource79(), StringTable.StringResource80(), ShopFeatureMode.License),
            Create(StringTable.StringResource81(), StringTable.StringResource82(), ShopFeatureMode.License),
            Create(StringTable.StringResource83(), StringTable.StringResource84(), ShopFeatureMode.License),
            Create(StringTable.StringResource85(), StringTable.StringResource86(), ShopFeatureMode.License),
            Create(StringTable.StringResource87(), StringTable.StringResource88(), ShopFeatureMode.License),
            Create(StringTable.StringResource89(), StringTable.StringResource90(), ShopFeatureMode.License),
            Create(StringTable.StringResource91(), StringTable.StringResource92(), ShopFeatureMode.License),
            Create(StringTable.StringResource93(), StringTable.StringResource94(), ShopFeatureMode.License),
            Create(StringTable.StringResource95(), StringTable.StringResource96(), ShopFeatureMode.License),
            Create(StringTable.StringResource97(), StringTable.StringResource98(), ShopFeatureMode.License),
            Create(StringTable.StringResource99(), StringTable.StringResource100(), ShopFeatureMode.License),
            Create(StringTable.StringResource101(), StringTable.StringResource102(), ShopFeatureMode.License),
            Create(StringTable.StringResource103(), StringTable.StringResource104(), ShopFeatureMode.Free),
            Create(StringTable.StringResource105(), StringTable.StringResource106(), ShopFeatureMode.Free),
            Create(StringTable.StringResource107(), StringTable.StringResource108(), ShopFeatureMode.License),
            Create(StringTable.StringResource109(), StringTable.StringResource110(), ShopFeatureMode.Free),
            Create(StringTable.StringResource111(), StringTable.StringResource112(), ShopFeatureMode.Free),
            Create(StringTable.StringResource113(), StringTable.StringResource114(), ShopFeatureMode.Free),
            Create(StringTable.StringResource115(), StringTable.StringResource116(), ShopFeatureMode.Free),
            Create(StringTable.StringResource117(), StringTable.StringResource118(), ShopFeatureMode.Free),
            Create(StringTable.StringResource119(), StringTable.StringResource120(), ShopFeatureMode.Free),
            Create(StringTable.StringResource121(), StringTable.StringResource122(), ShopFeatureMode.Free),
        };

        /// <summary>
        /// This must stay below Entries. Static initializers run in text order, so BuildIndex would
        /// otherwise read a null Entries and the type would fail to initialize.
        /// </summary>
        private static readonly Dictionary<string, Entry> ById = BuildIndex();

        /// <summary>
        /// The fields are public and mutable, and each instance is shared by All and the index.
        /// </summary>
        public sealed class Entry
        {
            public string Id, Name;
            public ShopFeatureMode Default;
        }
    }
}
