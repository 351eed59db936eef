/*
 * Maps a browser's install state to a status chip and its Vietnamese and English label, flattens
 * whitespace to one line, and orders store search results. Chip picks the chip kind, and ChipText
 * then labels it for one browser. ExtWebItem holds the listing fields that Sort orders by and that
 * ExtIntentLogic.Merge dedupes on Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.BrowserExt
{
    public static class ExtRowLogic
    {
        public static ExtChipKind? Chip(ExtBrowserState s, bool waitingEnable)
        {
            // A pending enable overrides the installed state, so even an installed extension shows
            // Waiting.
            if (waitingEnable) return ExtChipKind.Waiting;
            return s switch
            {
                ExtBrowserState.Installed or ExtBrowserState.InstalledByQa => ExtChipKind.Have,
                ExtBrowserState.Pending => ExtChipKind.Waiting,
                ExtBrowserState.NotInstalled => ExtChipKind.Missing,
                _ => null,
            };
        }

        public static (string Vi, string En) ChipText(BrowserKind b, ExtChipKind k)
        {
            // Any browser other than Chrome is labelled "Edge".
            string l = b == BrowserKind.Chrome ? "Chrome" : "Edge";
            return k switch
            {
                ExtChipKind.Have => (l + ": Đã có", l + ": Installed"),
                ExtChipKind.Waiting => (l + ": Chờ bật", l + ": Waiting to enable"),
                _ => (l + ": Chưa cài", l + ": Not installed"),
            };
        }

        private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Replaces each run of whitespace, newlines included, with one space and trims the ends.
        /// Null becomes "".
        /// </summary>
        public static string OneLine(string? s) => Spaces.Replace(s ?? "", " ").Trim();

        /// <summary>
        /// Drops null items. The original index is the last sort key, so ties keep input order. For
        /// example, 4.5 stars with 10 ratings sorts after 4.5 stars with 200 ratings. Sort values
        /// other than Rating and Users return the list in input order.
        /// </summary>
        public static List<ExtWebItem> Sort(IEnumerable<ExtWebItem>? items, ExtSort sort)
        {
            var list = (items ?? System.Linq.Enumerable.Empty<ExtWebItem>()).Where(i => i is not null).ToList();
            return sort switch
            {
                ExtSort.Rating => list.Select((x, i) => (x, i)).OrderByDescending(p => p.x.Rating).ThenByDescending(p => p.x.Ratings).ThenBy(p => p.i).Select(p => p.x).ToList(),
                ExtSort.Users => list.Select((x, i) => (x, i)).OrderByDescending(p => p.x.Users).ThenBy(p => p.i).Select(p => p.x).ToList(),
                _ => list,
            };
        }
    }

    public sealed class ExtWebItem
    {
        public string Id = "", Name = "", IconUrl = "", Description = "", Site = "", Version = "", HeroUrl = "";
        public double Rating;
        public long Ratings, Users;
        public bool Curated;
        public System.Collections.Generic.List<string> Permissions = new();
    }
}
