/*
 * Builds the names a program's leftovers are searched by and grades how well a candidate name
 * matches them. Names cleans the product and publisher, takes a folder name from the install dirs
 * and the main exe name, and splits the product into non-generic tokens. Classify returns Exact,
 * Publisher, AllWords, OneWord or None, trying the strongest grade first. InAny and ImageOf are
 * path helpers: containment in a dir list, and the image file from a service or driver command
 * line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services.Uninstall
{
    /// <summary>
    /// השמות שלפיהם מחפשים שאריות של התוכנה.
    /// </summary>
    internal sealed class DeepNames
    {
        public string Product = "";         // שם התצוגה
        public string Publisher = "";
        public string Folder = "";          // שם התיקיה הראשית
        public string Exe = "";             // שם קובץ ההפעלה הראשי בלי סיומת
        /// <summary>
        /// Filled by DeepMatch.Names from the cleaned product with Generic words removed.
        /// </summary>
        public List<string> Tokens = new();

        /// <summary>האם יש כאן משהו שראוי לחפש לפיו בכלל.</summary>
        public bool Distinctive =>
            Tokens.Any(t => t.Length >= 4) || Tokens.Count >= 2 ||
            DeepMatch.Norm(Product).Length >= 4;
    }

    /// <summary>השוואת שמות של שאריות מול שמות התוכנה.</summary>
    internal static class DeepMatch
    {
        /// <summary>
        /// After ToolsSearchCore.Normalize, every run of characters other than letters, digits and
        /// '+' is removed, so spaces, dots and dashes vanish while '+' keeps Notepad++ distinct
        /// from Notepad.
        /// </summary>
        public static string Norm(string s) => Regex.Replace(ToolsSearchCore.Normalize(s ?? ""), @"[^\p{L}\p{N}+]+", "");

        public static string Clean(string name)
        {
            // Example: Foo Viewer (x64) v2.1.3 beta loses "(x64)" here, " v2.1.3 beta" on the next
            // line, giving Foo Viewer; a bare number without a dot, as in Foo 2, is kept.
            string s = Regex.Replace(name ?? "", @"\s*[\(\[].*?[\)\]]", "");             // נספחים בסוגריים
            s = Regex.Replace(s, @"\s+v?\d+(\.\d+)+.*$", "", RegexOptions.IgnoreCase);    // גרסה ואילך
            s = Regex.Replace(s, @"\s+(x64|x86|64-bit|32-bit)$", "", RegexOptions.IgnoreCase);
            return s.Trim();
        }

        /// <summary>
        /// שם החברה בלי הסיומות המוכרות ("Inc", "LLC", "Ltd", "GmbH", "s.r.o" וכדומה).
        /// </summary>
        public static string CleanPublisher(string p)
        {
            // Example: Acme Software, Inc. becomes Acme Software  Inc. after the comma swap, then
            // the suffix regex removes "Inc.", and the last steps collapse spaces to Acme
            // Software.
            string s = Clean(p).Replace(",", " ");
            s = Regex.Replace(s, @"\b(inc|llc|ltd|limited|corp|corporation|gmbh|co|s\.?\s*r\.?\s*o|spol|a\.?s|ag|bv|sa|pte|plc)\b\.?", " ",
                RegexOptions.IgnoreCase);
            // Trims spaces, dots and dashes left at the ends after suffixes are removed.
            s = Regex.Replace(s, @"\s+", " ").Trim(' ', '.', '-');
            return s;
        }

        /// <summary>
        /// Generic words are removed case-insensitively.
        /// </summary>
        public static List<string> Tokens(string s) =>
            DesktopShortcutLogic.Tokens(s).Where(t => !Generic.Contains(t)).ToList();

        /// <summary>
        /// Folder comes from the first dir whose last segment is non-empty and passes
        /// LeftoverRules.OkName; trailing backslashes are trimmed, so C:\Apps\Foo\ gives Foo.
        /// </summary>
        public static DeepNames Names(string name, string publisher, IEnumerable<string> dirs, string mainExe)
        {
            var n = new DeepNames { Product = Clean(name), Publisher = CleanPublisher(publisher) };
            n.Folder = (dirs ?? Enumerable.Empty<string>())
                .Select(d => Path.GetFileName((d ?? "").TrimEnd('\\'))).FirstOrDefault(f => !string.IsNullOrEmpty(f) && LeftoverRules.OkName(f)) ?? "";
            n.Exe = string.IsNullOrEmpty(mainExe) ? "" : Path.GetFileNameWithoutExtension(mainExe);
            // Tokens come from the cleaned product, so version and architecture words never become
            // tokens.
            n.Tokens = Tokens(n.Product); return n;
        }

        // מילים גנריות שמשותפות לתוכנות רבות ואינן מזהות תוכנה.
        public static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
        {
            "microsoft","windows","update","updater","updates","common","files","file","program","programs","software",
            "the","for","and","app","apps","application","free","inc","llc","ltd","corp","corporation","company","co",
            "gmbh","sa","bv","ag","limited","x64","x86","64","32","bit","version","edition","setup","installer","install",
            "data","system","systems","tools","tool","service","services","helper","client","desktop",
            "runtime","driver","drivers","package","packages","component","components","plugin","plugins","pro","professional","home",
            "standard","user","local","temp","cache","logs","log","config","settings","support","manager","center","centre",
            "security","technologies","technology","international","group","studio","developer","development","games","game",
            "online","web","net","en","us","vn","and","of","by"
        };

        /// <summary>
        /// עד כמה שם המועמד תואם את שמות התוכנה.
        /// </summary>
        public static NameHit Classify(string candidate, DeepNames n)
        {
            if (n == null || string.IsNullOrWhiteSpace(candidate)) return NameHit.None;
            // c is the cleaned, normalized candidate and raw is the candidate normalized without
            // cleaning; a program-side name matches either, but only when it has at least 3
            // normalized characters.
            string c = Norm(Clean(candidate)), raw = Norm(candidate);
            bool Matches(string x) { string nx = Norm(x); return nx.Length >= 3 && (nx == c || nx == raw); }
            // Candidates shorter than 3 characters after cleaning, or a generic word, never match.
            if (c.Length < 3 || Generic.Contains(c)) return NameHit.None;
            // Exact also covers publisher plus product joined: with publisher Acme and product
            // Viewer, a folder AcmeViewer matches. The exe name counts only at 4 or more
            // characters.
            if (Matches(n.Product) || Matches(n.Folder) || (Norm(n.Exe).Length >= 4 && Matches(n.Exe))
                || (n.Publisher.Length > 0 && Matches(n.Publisher + " " + n.Product)))
                return NameHit.Exact;
            // A bare publisher match counts only when the publisher is not itself a generic word.
            if (n.Publisher.Length > 0 && Matches(n.Publisher) && !Generic.Contains(Norm(n.Publisher)))
                return NameHit.Publisher;

            // Token grades use the original candidate text with DesktopShortcutLogic.HasWord; with
            // tokens [acme, viewer], Acme Viewer Cache gets AllWords.
            var toks = n.Tokens;
            if (toks.Count == 0) return NameHit.None;
            // כל המילים: דורש שתי מילים לפחות, או מילה אחת של 4 תווים ומעלה.
            if ((toks.Count >= 2 || toks[0].Length >= 4) && toks.All(t => DesktopShortcutLogic.HasWord(candidate, t))) return NameHit.AllWords;
            // מילה אחת: רק מילה של 4 תווים ומעלה.
            if (toks.Any(t => t.Length >= 4 && DesktopShortcutLogic.HasWord(candidate, t))) return NameHit.OneWord;
            return NameHit.None;
        }

        /// <summary>האם הנתיב נכלל באחת התיקיות.</summary>
        public static bool InAny(string path, IEnumerable<string> dirs)
        {
            // Only the path has quotes trimmed; each dir just loses trailing backslashes before
            // the equality or LeftoverRules.Inside test.
            if (string.IsNullOrWhiteSpace(path)) return false;
            string p = path.Trim().Trim('"').TrimEnd('\\');
            return (dirs ?? Enumerable.Empty<string>()).Any(d => !string.IsNullOrWhiteSpace(d) &&
                (string.Equals(p, d.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || LeftoverRules.Inside(p, d)));
        }

        /// <summary>קובץ התמונה מתוך שורת פקודה של שירות או מנהל התקן.</summary>
        public static string ImageOf(string cmd, string windowsDir)
        {
            string s = (cmd ?? "").Trim();
            // The \??\ prefix is dropped, and \SystemRoot\ (12 characters) is replaced by
            // windowsDir: \SystemRoot\System32\drivers\foo.sys with C:\Windows gives
            // C:\Windows\System32\drivers\foo.sys.
            if (s.StartsWith("\\??\\")) s = s.Substring(4);
            if (s.StartsWith("\\SystemRoot\\", StringComparison.OrdinalIgnoreCase)) s = Path.Combine(windowsDir ?? "", s.Substring(12));
            else if (s.StartsWith("system32\\", StringComparison.OrdinalIgnoreCase) || s.StartsWith("SysWOW64\\", StringComparison.OrdinalIgnoreCase)) s = Path.Combine(windowsDir ?? "", s);
            string m = UninstallLogic.ExePart(s);
            // An empty result from UninstallLogic.ExePart gives "".
            if (m.Length == 0) return "";
            if (!m.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // For an unquoted command whose part is not an .exe, the text is cut after the
                // earliest .sys or .dll, so C:\Drv\foo.sys /arg gives C:\Drv\foo.sys.
                int sys = s.IndexOf(".sys", StringComparison.OrdinalIgnoreCase);
                int dll = s.IndexOf(".dll", StringComparison.OrdinalIgnoreCase);
                // Positions at index 0 or not found are dropped; -1 remains when neither extension
                // appears, and no cut is made.
                int first = new[] { sys, dll }.Where(i => i > 0).DefaultIfEmpty(-1).Min();
                if (first > 0 && !s.StartsWith("\"")) m = s.Substring(0, first + 4);
            }
            // Surrounding quotes are removed from the result.
            return m.Trim('"');
        }
    }
}
