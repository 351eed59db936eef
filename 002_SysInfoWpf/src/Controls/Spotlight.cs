using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace SysInfoWpf.Controls {

    /// <summary>What one result does.</summary>
    public sealed class SpotlightItem {
        /// <summary>
        /// Text fields start as empty strings rather than null.
        /// </summary>
        public string Title = "";
        public string Subtitle = "";
        public string IconKey = "info";
        public string Group = "";
        public string Badge = "";
        public ImageSource? Icon;
        public Action? Open;
    }

    /// <summary>Everything the palette needs to know about the current search field.</summary>
    public sealed class SpotlightOptions {
        public string Placeholder = "Tìm công cụ, cài đặt…";
        /// <summary>
        /// Starts as an empty array so chips can be iterated without a null check.
        /// </summary>
        public string[] Chips = new string[0];
        public Func<string, string, List<SpotlightItem>>? Search;

        /// <summary>Items offered for an EMPTY query.</summary>
        public Func<string, List<SpotlightItem>>? Suggestions;

        public Func<string, List<string>>? DidYouMean;
        public Action? Closed;

        /// <summary>The AI tier's source tag.</summary>
        public string? AiSource;

        /// <summary>
        /// Every callback here is optional and may be left null.
        /// </summary>
        public Func<IReadOnlyList<string>, string, List<SpotlightItem>>? AiItems;
        public Action? RequestRefresh;
    }
}
