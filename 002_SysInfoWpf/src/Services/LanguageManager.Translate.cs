using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

public static partial class LanguageManager
{
    /// <summary>
    /// Returns true if the text still holds any Vietnamese letter after listed proper names are
    /// removed. The result decides whether a translation is accepted or logged as missing.
    /// </summary>
    public static bool HasVietnamese(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        // Proper names are stripped first so a name spelled with Vietnamese letters never marks
        // English output as untranslated.
        foreach (var p in _properNames)
            if (s.IndexOf(p, StringComparison.Ordinal) >= 0)
                s = s.Replace(p, "");
        const string _viChars =
            "àáạảãâầấậẩẫăằắặẳẵèéẹẻẽêềếệểễìíịỉĩòóọỏõôồốộổỗơờớợởỡùúụủũưừứựửữỳýỵỷỹđ" +
            "ÀÁẠẢÃÂẦẤẬẨẪĂẰẮẶẲẴÈÉẸẺẼÊỀẾỆỂỄÌÍỊỈĨÒÓỌỎÕÔỒỐỘỔỖƠỜỚỢỞỠÙÚỤỦŨƯỪỨỰỬỮỲÝỴỶỸĐ";
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // The range test is a cheap filter, so ASCII characters never reach the slower IndexOf
            // scan over _viChars.
            if (c >= 0xC0 && c <= 0x1EF9 && _viChars.IndexOf(c) >= 0) return true;
        }
        return false;
    }

    /// <summary>Dịch một chuỗi theo người dùng đang chọn ngôn ngữ trong cài đặt.</summary>
    public static string Translate(string? text)
        => Translate(text, IsEnglish);

    /// <summary>toEnglish=true: Việt → Anh. toEnglish=false: Anh → Việt, ngược lại với bản đồ.</summary>
    public static string Translate(string? text, bool toEnglish)
    {
        // Null and empty input come back unchanged, including null.
        if (string.IsNullOrEmpty(text)) return text!;
        // Chuẩn hoá "\r\n" → "\n" trước khi tra bảng.
        var key = text.Contains('\r', StringComparison.Ordinal) ? text.Replace("\r\n", "\n") : text;
        if (!toEnglish)
        {
            if (_enToVi.TryGetValue(key, out var viExact))
                return viExact;
            // If the exact key misses, retry on the trimmed text and keep the original padding.
            // For example, "  Open " becomes key[..2] + translation + " ".
            var enCore = key.Trim();
            if (enCore.Length > 0 && _enToVi.TryGetValue(enCore, out var viCore))
            {
                var enCoreIndex = key.IndexOf(enCore, StringComparison.Ordinal);
                return key[..enCoreIndex] + viCore + key[(enCoreIndex + enCore.Length)..];
            }
            return text;
        }
        if (_dynamicCache.TryGetValue(key, out var cached))
            return cached;
        var translated = TranslateCore(key, 0);
        // The cache is cleared completely at 5000 entries to bound its memory. Misses are cached
        // too, so repeated untranslatable text skips the rule chain.
        if (_dynamicCache.Count >= 5000)
            _dynamicCache.Clear();
        _dynamicCache.TryAdd(key, translated);
        // Còn sót tiếng Việt sau khi dịch → ghi sổ (chỉ khi LogMissing bật).
        if (HasVietnamese(translated))
            ReportMissing(key);
        return translated;
    }

    /// <summary>Thay toàn cụm nguyên-từ (cả hai đầu không phải chữ cái): "ổ game" → "game drive"
    /// nhưng "nổ gameboy"/"ổ gameplay" giữ nguyên.</summary>
    private static string ReplaceWholeWords(string s, string vi, string en)
    {
        var sb = new System.Text.StringBuilder(s.Length + 16);
        int i = 0;
        while (true)
        {
            int j = s.IndexOf(vi, i, StringComparison.Ordinal);
            if (j < 0) break;
            int end = j + vi.Length;
            // A boundary is checked only where the phrase itself begins or ends with a letter. A
            // phrase edge that is punctuation may touch a letter.
            bool okL = j == 0 || !char.IsLetter(s[j - 1]) || !char.IsLetter(vi[0]);
            bool okR = end >= s.Length || !char.IsLetter(s[end]) || !char.IsLetter(vi[^1]);
            sb.Append(s, i, j - i).Append(okL && okR ? en : vi);
            // The scan moves past every match, accepted or not. This only advances when vi is
            // non-empty.
            i = end;
        }
        // If i is still 0, nothing matched and the input string is returned without building a new
        // one.
        return i == 0 ? s : sb.Append(s, i, s.Length - i).ToString();
    }

    /// <summary>Dựng template từ các cặp có tham số `{n}`: phần chữ cố định được escape, mỗi tham số thành
    /// một nhóm bắt; tham số lặp lại phải khớp cùng giá trị. Trả về mọi template (mẫu dài trước)
    /// và riêng các template thuần Anh.</summary>
    private static (MsgTemplate[] All, MsgTemplate[] Plain) BuildTemplates(IEnumerable<KeyValuePair<string, string>> pairs)
    {
        var list = new List<MsgTemplate>();
        var placeholder = new Regex(@"\{(\d+)\}");
        foreach (var kv in pairs)
        {
            // Split with a capture group alternates literal text and placeholder digits. "Lỗi {0}
            // ở {1}" gives ["Lỗi ", "0", " ở ", "1", ""]: even slots are literal, odd slots are
            // indexes.
            var parts = placeholder.Split(kv.Key);
            var pattern = new StringBuilder("^");
            var anchor = "";
            var seen = new HashSet<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 0)
                {
                    pattern.Append(Regex.Escape(parts[i]));
                    if (parts[i].Trim().Length > anchor.Trim().Length)
                        anchor = parts[i];
                }
                else if (seen.Add(parts[i]))
                    pattern.Append("(?<g").Append(parts[i]).Append(">.*?)");
                else
                    pattern.Append(@"\k<g").Append(parts[i]).Append('>');
            }
            pattern.Append('$');
            // A template with no fixed text would match any string, so it is dropped.
            if (anchor.Trim().Length == 0) continue;
            list.Add(new MsgTemplate
            {
                Rx = new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)),
                Anchor = anchor,
                En = kv.Value,
                Plain = !HasVietnamese(kv.Key) && Regex.IsMatch(placeholder.Replace(kv.Key, " "), @"\p{L}{2,}"),
            });
        }
        // Longer patterns are tried first so a more specific template wins over a shorter one.
        var all = list.OrderByDescending(t => t.Rx.ToString().Length).ToArray();
        return (all, all.Where(t => t.Plain).ToArray());
    }

    private static string? TryTemplates(string core, int depth)
        => TryTemplates(_templates, core, depth);

    private static string? TryTemplates(MsgTemplate[] templates, string core, int depth)
    {
        foreach (var t in templates)
        {
            // The anchor pre-check avoids running the regex on text that cannot match.
            if (core.IndexOf(t.Anchor, StringComparison.Ordinal) < 0) continue;
            Match m;
            // A match that times out after 100 ms skips only this template.
            try { m = t.Rx.Match(core); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!m.Success) continue;
            bool ok = true;
            var result = _phIndex.Replace(t.En, pm =>
            {
                var g = m.Groups["g" + pm.Groups[1].Value];
                // A placeholder in the English text with no matching group stays as literal "{n}".
                if (!g.Success) return pm.Value;
                var value = g.Value;
                // Captured values without Vietnamese, such as numbers or names, are copied as they
                // are.
                if (!HasVietnamese(value)) return value;
                var sub = TranslateCore(value, depth + 1);
                // An argument that cannot be translated rejects this template, and the next one is
                // tried.
                if (HasVietnamese(sub)) ok = false;
                return sub;
            });
            if (ok && !HasVietnamese(result)) return result;
        }
        return null;
    }

    /// <summary>Đường dẫn file log các chuỗi tiếng Việt còn sót phát hiện lúc chạy.</summary>
    public static string MissingLogPath
        => Path.Combine(SettingsDir, "i18n_missing.txt");

    /// <summary>true: ghi log chuỗi tiếng Việt còn sót sau khi dịch.</summary>
    public static bool LogMissing { get; set; }

    private static void ReportMissing(string text)
    {
        if (!LogMissing) return;
        try
        {
            lock (_missingSeen)
            {
                // Each text is logged once per run, up to 5000 distinct entries. The set is locked
                // because Translate can run on several threads.
                if (_missingSeen.Count >= 5000 || !_missingSeen.Add(text)) return;
            }
            // Newlines are escaped so each entry stays on one line of the log.
            var line = text.Replace("\n", @"\n") + Environment.NewLine;
            // Ghi nền, không chặn luồng gọi.
            System.Threading.Tasks.Task.Run(() =>
            {
                try { lock (_missingFileLock) { Directory.CreateDirectory(SettingsDir); File.AppendAllText(MissingLogPath, line); } }
                catch { /* ghi-log — không được ném */ }
            });
        }
        catch { /* ghi-log — không được ném */ }
    }

    private static string TranslateCore(string s, int depth)
    {
        // Depth is capped at 6 because the steps below recurse into pieces of the text.
        if (string.IsNullOrEmpty(s) || depth > 6) return s;
        var res = TranslateCoreRaw(s, depth);
        // All or nothing: any leftover Vietnamese returns the input, so callers never get
        // mixed-language text.
        return HasVietnamese(res) ? s : res;
    }

    /// <summary>
    /// Steps run from the most exact to the loosest. Each step returns only when its result has no
    /// Vietnamese left.
    /// </summary>
    private static string TranslateCoreRaw(string s, int depth)
    {
        if (_viToEn.TryGetValue(s, out var whole)) return whole;
        int a = 0, b = s.Length;
        while (a < b && (s[a] == ' ' || s[a] == '\t' || s[a] == '\u200b')) a++;
        while (b > a && (s[b - 1] == ' ' || s[b - 1] == '\t' || s[b - 1] == '\u200b')) b--;
        // Text made only of spaces, tabs or zero-width spaces is returned as is.
        if (a >= b) return s;
        var ws = a > 0 ? s[..a] : "";
        var we = b < s.Length ? s[b..] : "";
        var core = (a > 0 || b < s.Length) ? s[a..b] : s;
        if (_viToEn.TryGetValue(core, out var whole2)) return ws + whole2 + we;
        if (_viToEnIgnoreCase.TryGetValue(core, out var ic))
            return ws + ic + we;
        // Text that is already English only tries the plain English templates; otherwise it is
        // returned unchanged.
        if (!HasVietnamese(core))
        {
            var noVi = _plainTemplates.Length > 0 ? TryTemplates(_plainTemplates, core, depth) : null;
            return noVi is null ? s : ws + noVi + we;
        }

        var hit = TryTemplates(core, depth);
        if (hit is not null) return ws + hit + we;
        if (core.IndexOf('\n') >= 0)
        {
            var lines = core.Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = TranslateCore(lines[i], depth + 1);
            return ws + string.Join("\n", lines) + we;
        }
        foreach (var pr in _prefixes)
            if (core.StartsWith(pr, StringComparison.Ordinal) && core.Length > pr.Length)
            {
                var tail = TranslateCore(core[pr.Length..], depth + 1);
                if (!HasVietnamese(tail)) return ws + pr + tail + we;
            }
        foreach (var rule in _rxRules!)
            if (rule.Rx.IsMatch(core))
            {
                var applied = rule.Rx.Replace(core, rule.En);
                if (!HasVietnamese(applied)) return ws + applied + we;
            }
        foreach (var sep in _separators)
            if (core.IndexOf(sep, StringComparison.Ordinal) > 0)
            {
                var parts = core.Split(sep);
                for (int i = 0; i < parts.Length; i++) parts[i] = TranslateCore(parts[i], depth + 1);
                var joined = string.Join(sep, parts);
                if (!HasVietnamese(joined)) return ws + joined + we;
            }
        int j = core.IndexOf(": ", StringComparison.Ordinal);
        if (j > 0 && j < core.Length - 2 && !core.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            var keyRaw = core[..j];
            // The "key:" form is looked up first. Its colon is trimmed because ": " is added back.
            var head = _viToEn.TryGetValue(keyRaw + ":", out var tried)
                ? tried.TrimEnd(':')
                : TranslateCore(keyRaw, depth + 1);
            var applied = head + ": " + TranslateCore(core[(j + 2)..], depth + 1);
            if (!HasVietnamese(applied)) return ws + applied + we;
        }
        // Only the last " (" is split off. "Ổ đĩa (C:)" is translated as "Ổ đĩa" plus "C:".
        int pe = core.LastIndexOf(" (", StringComparison.Ordinal);
        if (pe > 0 && core.EndsWith(")", StringComparison.Ordinal))
        {
            var applied = TranslateCore(core[..pe], depth + 1) + " (" + TranslateCore(core[(pe + 2)..^1], depth + 1) + ")";
            if (!HasVietnamese(applied)) return ws + applied + we;
        }

        var rest = core;
        foreach (var (vi, en) in _phraseRules)
            if (WordCount(vi) >= 3 && rest.IndexOf(vi, StringComparison.Ordinal) >= 0)
            {
                rest = ReplaceWholeWords(rest, vi, en);
                if (!HasVietnamese(rest)) return ws + rest + we;
            }
        return s;
    }

    /// <summary>Số từ (cụm ký tự chữ cái liên tiếp, ngăn cách bởi ký tự không phải chữ).</summary>
    private static int WordCount(string? s)
    {
        int n = 0; bool inWord = false;
        // Example: "ổ game" counts 2 and "a-b c" counts 3.
        foreach (char c in s!)
        {
            bool l = char.IsLetter(c);
            if (l && !inWord) n++;
            inWord = l;
        }
        return n;
    }

    /// <summary>
    /// Captured groups are inserted untranslated, so a rule is only accepted when the captures hold
    /// no Vietnamese.
    /// </summary>
    private static (Regex Rx, string En)[] RxRulesExtra() => new (Regex, string)[]
    {
        (new Regex(@"^Chưa đọc được (.+?):$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "Could not read ${1} yet:"),
        (new Regex(@"^Khóa điều phối \((.+?)\)$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "Orchestrator lock (${1})"),
        (new Regex(@"^Mã lỗi: (.+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "Error code: ${1}"),
        (new Regex(@"^Mã lỗi: (.+?) · (.+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "Error code: ${1} · ${2}"),
        (new Regex(@"^Mở (.+?): (.+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "Open ${1}: ${2}"),
        (new Regex(@"^\[reg\.exe] lỗi khi đọc (.+?): (.+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "[reg.exe] error reading ${1}: ${2}"),
        (new Regex(@"^dải PCI Device ID 0x(.+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "PCI Device ID range 0x${1}"),
        (new Regex(@"^· khởi tạo (.+?) ms$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "· init ${1} ms"),
        (new Regex(@"^Đo kỹ — lượt (.+?)/(.+?)…$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "Thorough measurement — pass ${1}/${2}…"),
        (new Regex(@"^Đã phát \((.+?)\)$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "Played (${1})"),
        (new Regex(@"^Đã thu: (.+?)s$", RegexOptions.Compiled | RegexOptions.CultureInvariant), "Recorded: ${1}s"),
    };

    private sealed class MsgTemplate
    {
        public Regex Rx = null!;          // ^ ... $, Singleline + CultureInvariant
        public string Anchor = null!;     // đoạn cố định dài nhất (phải có trong câu)
        public string En = null!;         // bản dịch với tham số {n}
        public bool Plain;                // khoá thuần Anh (không có chữ Việt)
    }
}

/// <summary>
/// Lookup tables the translator (LanguageManager.RxRules/.Translate) works from, all built once from the
/// [vi, en] string table: exact maps both ways, the message templates with {n} parameters, the
/// phrase list, and the regex rules.
/// </summary>
public static partial class LanguageManager
{
    private static readonly Regex _phIndex = new(@"\{(\d+)\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>[vi, en] pairs of the table; a Vietnamese text listed twice keeps its first English.</summary>
    private static readonly Lazy<KeyValuePair<string, string>[]> _pairs = new(() =>
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<KeyValuePair<string, string>>();
        foreach (var v in _table.Value.Values)
        {
            if (v == null || v.Length < 2 || string.IsNullOrEmpty(v[0]) || v[1] == null) continue;
            var vi = v[0].Replace("\r\n", "\n");
            if (seen.Add(vi)) list.Add(new KeyValuePair<string, string>(vi, v[1].Replace("\r\n", "\n")));
        }
        return list.ToArray();
    }, LazyThreadSafetyMode.ExecutionAndPublication);

    private static readonly Lazy<Dictionary<string, string>> _viToEnLazy = new(() =>
        _pairs.Value.Where(p => !_phIndex.IsMatch(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));

    private static readonly Lazy<Dictionary<string, string>> _viToEnIcLazy = new(() =>
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _viToEnLazy.Value) d.TryAdd(kv.Key, kv.Value);
        return d;
    });

    private static readonly Lazy<Dictionary<string, string>> _enToViLazy = new(() =>
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in _pairs.Value)
            if (!_phIndex.IsMatch(kv.Key) && kv.Value.Length > 0) d.TryAdd(kv.Value, kv.Key);
        return d;
    });

    /// <summary>Exact Vietnamese → English.</summary>
    private static Dictionary<string, string> _viToEn => _viToEnLazy.Value;
    private static Dictionary<string, string> _viToEnIgnoreCase => _viToEnIcLazy.Value;
    /// <summary>Exact English → Vietnamese (the reverse map).</summary>
    private static Dictionary<string, string> _enToVi => _enToViLazy.Value;

    /// <summary>Translations already worked out (hits and misses).</summary>
    private static readonly ConcurrentDictionary<string, string> _dynamicCache = new(StringComparer.Ordinal);

    private static readonly Lazy<(MsgTemplate[], MsgTemplate[])> _tplLazy = new(() =>
    {
        var r = BuildTemplates(_pairs.Value.Where(p => _phIndex.IsMatch(p.Key)));
        return (r.All, r.Plain);
    }, LazyThreadSafetyMode.ExecutionAndPublication);

    private static readonly Lazy<(Regex Rx, string En)[]> _rxRulesLazy = new(() =>
        RxRulesBase().Select(r => (r.Item1, r.Item2)).Concat(RxRulesExtra()).ToArray(),
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>Phrases of three or more words, longest first, replaced inside longer text.</summary>
    private static readonly Lazy<(string Vi, string En)[]> _phraseRulesLazy = new(() =>
        _viToEn.Where(kv => kv.Value.Length > 0 && WordCount(kv.Key) >= 3 && !kv.Key.Contains('\n'))
               .OrderByDescending(kv => kv.Key.Length)
               .Select(kv => (kv.Key, kv.Value)).ToArray());

    private static (string Vi, string En)[] _phraseRules => _phraseRulesLazy.Value;

    /// <summary>Leading marks kept as they are while the rest of the text is translated.</summary>
    private static readonly string[] _prefixes =
    {
        "• ", "- ", "– ", "— ", "→ ", "· ", "✔ ", "✓ ", "✗ ", "⚠ ", "🔒 ", "★ ", "▶ ", "► ", "» ", "* ",
    };

    /// <summary>Separators at which a text is split and each part translated on its own.</summary>
    private static readonly string[] _separators =
    {
        "   -   ", "   ·   ", " · ", " — ", " – ", " | ", " / ", " - ", "; ",
    };

    /// <summary>Names spelled with Vietnamese letters that stay as they are in English text.</summary>
    private static readonly string[] _properNames =
    {
        "Tiếng Việt", "Việt Nam",
    };

    /// <summary>Texts already written to the missing-translation log this run.</summary>
    private static readonly HashSet<string> _missingSeen = new(StringComparer.Ordinal);
    private static readonly object _missingFileLock = new();
}
