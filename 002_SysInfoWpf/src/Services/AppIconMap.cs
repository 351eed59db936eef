/*
 * Turns an app's or extension's identifying text into an icon key. A key is either a plain name
 * such as "globe" or a "g:hex:color" glyph string. Category and ExtGroup lowercase and tokenize
 * their inputs, then test an ordered list of keyword rules, and the first rule that matches
 * decides the key. Installed checks its boolean flags first and only then searches the raw
 * lowercased name for keywords.
 */
using System;
using System.Linq;
using System.Windows;

namespace SysInfoWpf.Services
{
    /// <summary>Tokenize slug + tên EN rồi map KEY→NHÓM biểu tượng.</summary>
    internal static class AppIconMap
    {
        public const string AppDefault = "apps";
        public const string ExtensionDefault = "puzzle";
        public const string StoreKey = "g:E719:#0078D4";
        public const string RuntimeKey = "g:E7B8:#7C3AED";
        public const string DriverKey = "driver";
        public const string SystemKey = "os";
        public const string AiKey = "ai";

        /// <summary>
        /// Builds a glyph key, for example Glyph("E8A5", "#D83B01") gives "g:E8A5:#D83B01";
        /// StoreKey and RuntimeKey are written in the same form.
        /// </summary>
        public static string Glyph(string hex, string color) => "g:" + hex + ":" + color;

        /// <summary>
        /// A null input becomes an empty token array, and runs of separators leave no empty tokens.
        /// </summary>
        private static string[] Tokens(string s) =>
            (s ?? "").ToLowerInvariant().Split(new[] { ' ', '-', '_', '/', '&', ',', '.', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Uses an ordinal substring test on the joined text, so a key also matches inside a longer
        /// token, for example "note" inside "notepad".
        /// </summary>
        private static bool Has(string all, params string[] keys) => keys.Any(k => all.Contains(k, StringComparison.Ordinal));

        public static string Category(string slug, string nameEn = "")
        {
            // t.Contains tests whole tokens, while Has tests substrings; so "ai" only matches a
            // token that is exactly "ai", and "mail" skips the AI rule and falls through to the
            // mail rule.
            var t = Tokens(slug + " " + nameEn);
            var all = string.Join(" ", t);
            // Rule order is precedence: "photo-ai" returns AiKey before the photo rule is ever
            // checked.
            if (t.Contains(AiKey) || t.Contains("llm") || Has(all, "artificial", "chatbot", "copilot")) return AiKey;
            if (Has(all, "archive", "zip", "compress")) return "folder";
            if (Has(all, "browser")) return "globe";
            if (Has(all, "office", "pdf", "document", "productiv", "note")) return Glyph("E8A5", "#D83B01");
            if (Has(all, "music", "audio")) return Glyph("E8D6", "#DB2777");
            if (Has(all, "photo", "image", "graphic", "design", "draw")) return Glyph("E790", "#C026D3");
            if (Has(all, "media", "video", "player", "movie", "stream")) return Glyph("E714", "#E11D48");
            // "ide" is tested as a whole token rather than with Has.
            if (t.Contains("ide") || Has(all, "dev", "code", "program")) return Glyph("E943", "#512BD4");
            if (Has(all, "social")) return Glyph("E716", "#2563EB");
            if (Has(all, "chat", "messag", "comm", "mail")) return Glyph("E8BD", "#0891B2");
            if (Has(all, "remote", "network", "vpn")) return "net";
            if (Has(all, "secur", "antivirus", "privacy")) return "sec";
            if (Has(all, "backup", "cloud", "sync")) return Glyph("E753", "#0284C7");
            if (Has(all, "download", "torrent")) return Glyph("E896", "#0284C7");
            if (Has(all, "runtime", "framework", "redist", "librar")) return RuntimeKey;
            if (Has(all, DriverKey, "hardware")) return DriverKey;
            if (Has(all, "input", "keyboard", "language", "font")) return "key";
            if (Has(all, "game")) return Glyph("E7FC", "#107C41");
            if (Has(all, "educat", "learn", "school", "dictionar")) return Glyph("E7BE", "#CA8A04");
            if (Has(all, "system", "util", "tool", "maint", "clean")) return "tools";
            // Reached when no rule matched, which includes empty or null slug and name.
            return AppDefault;
        }

        public static string ExtGroup(string id, string nameEn = "")
        {
            var t = Tokens(id + " " + nameEn);
            var all = string.Join(" ", t);
            if (t.Contains(AiKey) || Has(all, "artificial", "chatbot")) return AiKey;
            // Tokens are joined with single spaces, so Vietnamese phrases written without accents,
            // such as "quang cao", can match across two tokens.
            if (t.Contains("ads") || t.Contains("ad") || Has(all, "quang cao", "adblock")) return "sec"; // chặn quảng cáo = bảo mật
            if (Has(all, "mat khau", "password")) return Glyph("E72E", "#0D9488");
            if (Has(all, "bao mat", "rieng tu", "privacy", "secur")) return "sec";
            if (Has(all, "dich", "translat", "ngon ngu", "language")) return "globe";
            if (t.Contains("hoc") || Has(all, "educat", "learn")) return Glyph("E7BE", "#CA8A04");
            if (Has(all, "tai xuong", "download")) return Glyph("E896", "#0284C7");
            if (t.Contains("anh") || Has(all, "chup", "screenshot", "image", "photo")) return Glyph("E722", "#C026D3");
            if (Has(all, "video", "media", "youtube", "nhac", "music")) return Glyph("E714", "#E11D48");
            if (Has(all, "mua sam", "shopping", "coupon")) return Glyph("E719", "#EA580C");
            if (Has(all, "ghi chu", "note", "nang suat", "productiv", "cong viec", "work")) return Glyph("E8A5", "#D83B01");
            if (Has(all, "tab", "quan ly", "manage")) return "dash";
            if (Has(all, "mang xa hoi", "social")) return Glyph("E716", "#0891B2");
            if (t.Contains("dev") || Has(all, "lap trinh", "developer", "code")) return Glyph("E943", "#512BD4");
            // Fallback when nothing matched, including empty input.
            return ExtensionDefault;
        }

        public static string Installed(bool store, bool runtime, bool systemComp, string name, string publisher = "")
        {
            // The name is not tokenized, so ".net " matches literally, including its trailing
            // space.
            var n = (name ?? "").ToLowerInvariant();
            // The flags and checks take precedence in order: the store flag wins over runtime,
            // runtime over driver, and driver over system.
            if (store) return StoreKey;
            if (runtime || Has(n, "redistributable", "runtime", ".net ", "directx", "framework")) return RuntimeKey;
            if (Has(n, DriverKey, "chipset", "firmware")) return DriverKey;
            if (systemComp || Has(n, "update for", "security update", "hotfix")) return SystemKey;
            return AppDefault;
        }
    }
}
