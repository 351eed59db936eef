using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>Tóm tắt đầu trang: tiêu đề, phụ đề và các chip thông số.</summary>
public sealed class HeroFacts
{
    public string Title = "", Subtitle = "";
    public List<KeyValuePair<string, string>> Chips = new();
    /// <summary>Có tiêu đề hoặc ít nhất một chip.</summary>
    public bool Any => Title.Length > 0 || Chips.Count > 0;
    /// <summary>
    /// A missing label yields the default pair, whose null Value becomes "". With duplicate labels
    /// the first one wins.
    /// </summary>
    public string Chip(string label) => Chips.FirstOrDefault(c => c.Key == label).Value ?? "";
}

/// <summary>Rút tóm tắt đầu trang từ các dòng thông tin phần cứng.</summary>
public static class PageHero
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Các <c>Regex</c> dùng chung, biên dịch một lần.</summary>
    private static readonly Regex RxInt = new(@"\d+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The \b rejects a unit like "Wh": "45W cTDP" matches, "45 Wh" does not.
    /// </summary>
    private static readonly Regex RxW = new(@"(\d+(?:[.,]\d+)?)\s*W\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RxGhz = new(@"(\d+(?:[.,]\d+)?)\s*GHz", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RxMb = new(@"(\d+(?:[.,]\d+)?)\s*MB", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Cache Regex theo pattern để không biên dịch lại mỗi lần gọi.
    private static readonly Dictionary<string, Regex> _findCache = new(StringComparer.Ordinal);
    private static readonly object _findCacheLock = new();
    private static Regex FindRx(string pattern)
    {
        lock (_findCacheLock)
        {
            if (_findCache.TryGetValue(pattern, out var hit)) return hit;
            var rx = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            // Once more than 128 patterns are held the whole cache is emptied, so it never exceeds
            // 129 entries. The lock lets callers on different threads share it.
            if (_findCache.Count > 128) _findCache.Clear();   // cap
            _findCache[pattern] = rx;
            return rx;
        }
    }
    /// <summary>Tìm giá trị đầu tiên có nhãn khớp <paramref name="pattern"/>, bỏ qua ô trống/N/A.
    /// Ưu tiên giá trị đo thật; giá trị phỏng đoán từ web chỉ dùng khi không có gì khác.</summary>
    private static string Find(IEnumerable<KeyValuePair<string, string>> rows, string pattern)
    {
        var rx = FindRx(pattern);
        string fallback = "";
        foreach (var row in rows)
        {
            var v = (row.Value ?? "").Trim();
            // Blank cells, cells starting with N/A, and lone dashes are skipped before the label
            // is tested.
            if (v.Length == 0 || v.StartsWith("N/A", StringComparison.OrdinalIgnoreCase) || v == "-" || v == "—") continue;
            if (!rx.IsMatch(row.Key ?? "")) continue;
            // The first non-guess value returns immediately, even if a web-guess row came earlier.
            // If only guesses match, the first guess is returned.
            if (!GuessNotice.IsWebGuessText(v)) return v;       // ưu tiên dòng đo/ghi thật trước
            if (fallback.Length == 0) fallback = v;             // dự phòng là dòng web-guess
        }
        return fallback;
    }

    /// <summary>Đánh dấu chip là phỏng đoán khi giá trị gốc đến từ web-guess.</summary>
    private static string Mark(string raw, string chip) =>
        chip.Length > 0 && GuessNotice.IsWebGuessText(raw) ? "≈ " + chip + " (phỏng đoán)" : chip;

    private static int? FirstInt(string v)
    {
        var m = RxInt.Match(v ?? "");
        // Only the first digit run counts: "8 P-core + 4 E-core" gives 8. A run too large for int
        // gives null.
        return m.Success && int.TryParse(m.Value, NumberStyles.Integer, Inv, out var n) ? n : null;
    }
    private static string Watts(string v)        // "45 W" / "45W cTDP" → "45 W"
    {
        var m = RxW.Match(v ?? "");
        // A decimal comma becomes a dot: "3,5 W" gives "3.5 W".
        return m.Success ? m.Groups[1].Value.Replace(',', '.') + " W" : "";
    }
    private static string Ghz(string v)
    {
        var m = RxGhz.Match(v ?? "");
        return m.Success ? m.Groups[1].Value.Replace(',', '.') + " GHz" : "";
    }

    /// <summary>Tóm tắt CPU: tên, vi kiến trúc/tiến trình/socket và các chip nhân, luồng, công suất, xung, cache.</summary>
    public static HeroFacts Cpu(IEnumerable<KeyValuePair<string, string>> rowsIn)
    {
        var rows = (rowsIn ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
        var f = new HeroFacts { Title = Find(rows, @"^Tên đầy đủ") };

        var arch = Find(rows, @"^(Vi kiến trúc|Tên mã|Code ?name)");
        var proc = Find(rows, @"^Tiến trình");
        var sock = Find(rows, @"^Socket");
        // Empty parts and parts longer than 60 characters are left out of the subtitle.
        f.Subtitle = string.Join("  ·  ", new[] { arch, proc, sock }.Where(x => x.Length > 0 && x.Length <= 60));

        int? cores = FirstInt(Find(rows, @"^(Số nhân \(theo hãng\)|Tổng số lõi)"));
        int? p = FirstInt(Find(rows, @"^Số P-core"));
        int? e = FirstInt(Find(rows, @"^Số E-core"));
        var corePhrase = Find(rows, @"^Số nhân \(theo hãng\)");       // "8 P-core + 4 E-core + 2 LP E-core"
        int? lp = null;
        // Dedicated P/E rows take precedence, and the combined phrase only fills gaps. The LP
        // count always comes from the phrase.
        if (p is null) { var m = Regex.Match(corePhrase, @"(\d+)\s*P-core", RegexOptions.IgnoreCase); if (m.Success) p = int.Parse(m.Groups[1].Value, Inv); }
        if (e is null) { var m = Regex.Match(corePhrase, @"(\d+)\s*E-core", RegexOptions.IgnoreCase); if (m.Success) e = int.Parse(m.Groups[1].Value, Inv); }
        {
            var m = Regex.Match(corePhrase, @"(\d+)\s*LP E-core", RegexOptions.IgnoreCase);
            if (m.Success) lp = int.Parse(m.Groups[1].Value, Inv);
        }
        if (cores is not null)
        {
            // With 14 cores, P=8, E=4 and LP=2 the chip reads "14  (8P + 4E + 2LP-E)". The split
            // is dropped when P is unknown or E+LP is 0.
            var split = (p is not null && (e ?? 0) + (lp ?? 0) > 0)
                ? "  (" + p + "P + " + (e ?? 0) + "E" + (lp is > 0 ? " + " + lp + "LP-E" : "") + ")"
                : "";
            f.Chips.Add(new("Nhân", cores + split));
        }

        var thr = Find(rows, @"^(Tổng số luồng|Số luồng \(theo hãng\))");
        var threads = FirstInt(thr);
        if (threads is not null) f.Chips.Add(new("Luồng", Mark(thr, threads.Value.ToString(Inv))));

        var tdpRaw = Find(rows, @"^(Processor Base Power|Default TDP|Công suất mặc định|Công suất cơ bản)");
        var tdp = Watts(tdpRaw);
        if (tdp.Length > 0) f.Chips.Add(new("TDP", Mark(tdpRaw, tdp)));

        var pl2Raw = Find(rows, @"^(Maximum Turbo Power|Giới hạn công suất Turbo|Giới hạn công suất tối đa)");
        var pl2 = Watts(pl2Raw);
        // The PL2 chip is omitted when its text equals the TDP text.
        if (pl2.Length > 0 && pl2 != tdp) f.Chips.Add(new("Turbo (PL2)", Mark(pl2Raw, pl2)));

        var maxRaw = Find(rows, @"^Xung (nhịp )?tối đa");
        var max = Ghz(maxRaw);
        if (max.Length > 0) f.Chips.Add(new("Xung tối đa", Mark(maxRaw, max)));

        // "Cache$" matches only a label that is exactly "Cache".
        var l3raw = Find(rows, @"^(Cache L3|Cache$)");
        var l3 = RxMb.Match(l3raw);
        if (l3.Success) f.Chips.Add(new("Cache", Mark(l3raw, l3.Groups[1].Value.Replace(',', '.') + " MB")));

        return f;
    }

    /// <summary>Tóm tắt NPU: tên, kiến trúc và các chip trạng thái, TOPS, driver, mô hình driver.</summary>
    public static HeroFacts Npu(IEnumerable<KeyValuePair<string, string>> rowsIn)
    {
        var rows = (rowsIn ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToList();
        var name = Find(rows, @"^NPU \((bộ xử lý AI|Bộ xử lý AI chuyên dụng)\)");
        var status = Find(rows, @"^Trạng thái NPU");
        // Có thể gộp "tên   —   trạng thái" trong một ô.
        const string SEP = "   —   ";
        // cut > 0 requires a name before the separator. The trailing status is used only when no
        // separate status row exists.
        var cut = name.IndexOf(SEP, StringComparison.Ordinal);
        if (cut > 0)
        {
            if (status.Length == 0) status = name[(cut + SEP.Length)..].Trim();
            name = name[..cut].Trim();
        }

        var f = new HeroFacts();
        // A missing NPU leaves Title and Chips empty, so Any is false. A "Không thấy" text is kept
        // as the subtitle, while "Không có" or an empty name gets the default message.
        if (name.Length == 0 || name.StartsWith("Không thấy", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Không có", StringComparison.OrdinalIgnoreCase))
        {
            f.Subtitle = name.Length > 0 && name.StartsWith("Không thấy", StringComparison.OrdinalIgnoreCase)
                ? name : "Không thấy NPU trên máy này";
            return f;
        }
        f.Title = name;

        var arch = Find(rows, @"^Kiến trúc NPU");
        var tops = Find(rows, @"^Kiến trúc & Sức tính toán AI");
        if (arch.Length == 0 && tops.Length > 0)
            arch = tops.Split(new[] { "   ·   " }, StringSplitOptions.None)[0].Trim();
        f.Subtitle = arch;
        if (status.Length > 0) f.Chips.Add(new("Trạng thái", status));

        var mtp = Find(rows, @"^NPU \(TOPS");
        bool guessed = mtp.Length == 0 && tops.Length > 0;   // không có dòng TOPS riêng → lấy từ dòng kiến trúc
        if (guessed) mtp = tops;
        // A range such as "40 – 50 TOPS" becomes "40–50" once whitespace is removed.
        var tm = Regex.Match(mtp, @"(\d+(?:\s*[–-]\s*\d+)?)\s*TOPS", RegexOptions.IgnoreCase);
        if (tm.Success)
            f.Chips.Add(new("TOPS", Regex.Replace(tm.Groups[1].Value, @"\s+", "") +
                (guessed || mtp.Contains("theo dòng") || Regex.IsMatch(mtp, @"^≈") ? " (theo dòng chip)" : "")));

        var drv = Find(rows, @"^Driver NPU");
        if (drv.Length == 0)
        {
            var fallback = Find(rows, @"^Driver & Thông số kỹ thuật NPU");
            // When no driver row exists, the version is taken from "Driver 1.2.3" inside the
            // combined specs row.
            var man = Regex.Match(fallback, @"Driver\s+([\d.]+)");
            if (man.Success) drv = man.Groups[1].Value;
        }
        // Only the leading digits and dots are shown. Driver text not starting with a digit
        // produces no chip.
        var numv = Regex.Match(drv, @"^[\d.]+");
        if (numv.Success) f.Chips.Add(new("Driver", numv.Value));
        var model = Find(rows, @"^Mô hình driver NPU");
        // A model chip appears only when the text begins with "MCDM " followed by a version.
        var m = Regex.Match(model, @"^MCDM [\d.]+");
        if (m.Success) f.Chips.Add(new("Mô hình", m.Value));
        return f;
    }
}
