/*
 * Loads the panel dataset, matches a panel code against it and turns the matched rows into display
 * values. All parses the cached gzip TSV once through Parse and keeps the list until Reload clears
 * it. Find returns the rows whose normalized key equals the code, or up to 12 rows sharing it as a
 * prefix, and Filter then drops rows that disagree with the measured size, resolution or refresh
 * rate. PanelMatch merges the surviving rows for display, while BuildKeyword and KeywordKey build
 * a normalized keyword and key from monitor identification strings.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

// CSDL tra cứu độ sáng tấm nền (nits) cho màn hình laptop.
// - Nits là DỮ LIỆU ĐO THẬT từ datasheet hãng - app KHÔNG tự ước tính (không suy luận từ OLED/glossy).
// - Tra theo tiền tố mã PANEL - mã dài hơn thường là thêm hậu tố
//   (touch/DC dimming/tần số...), không phải tấm khác. Trùng >1 dòng = nhiều biến thể model.

public sealed class PanelSpec
{
    public string Key { get; set; } = "";   // ModelCode đã NormKey (A-Z0-9)
    public string Model { get; set; } = "";
    public string Brand { get; set; } = "";
    public string SizeIn { get; set; } = "";
    public string Resolution { get; set; } = "";
    public string PanelType { get; set; } = "";
    public int Nits { get; set; }
    public string Contrast { get; set; } = "";
    public string Gamut { get; set; } = "";
    public string RefreshHz { get; set; } = "";
    public string Bits { get; set; } = "";
    public string Url { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>
/// Holds the rows found for one code; Exact tells whether they matched the whole key or only began
/// with it.
/// </summary>
public sealed class PanelMatch
{
    public bool Exact { get; set; }
    public IReadOnlyList<PanelSpec> Items { get; set; } = System.Array.Empty<PanelSpec>();

    /// <summary>
    /// Rows with zero nits are ignored here; when no row has a positive value both MinNits and
    /// MaxNits return 0 instead of throwing.
    /// </summary>
    public int MinNits => System.Linq.Enumerable.Min(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Items, i => i.Nits > 0), i => i.Nits), 0));
    public int MaxNits => System.Linq.Enumerable.Max(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Items, i => i.Nits > 0), i => i.Nits), 0));
    public string Models => string.Join(", ", System.Linq.Enumerable.Select(Items, i => i.Model));

    // Số mục bị loại vì không khớp nhận dạng màn hình.
    public int Rejected { get; set; }

    /// <summary>
    /// True when every row has the same nits value (zero counts as a value) and, ignoring blanks,
    /// case and spaces, there is at most one resolution, panel type and gamut; an empty match is
    /// never unique.
    /// </summary>
    public bool Unique =>
        Items.Count > 0
        && System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(Items, i => i.Nits))) == 1
        && System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Items, i => (i.Resolution ?? "").Replace(" ", "").ToLowerInvariant()), v => v.Length > 0))) <= 1
        && System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Items, i => (i.PanelType ?? "").Trim().ToUpperInvariant()), v => v.Length > 0))) <= 1
        && System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Items, i => (i.Gamut ?? "").Trim().ToUpperInvariant()), v => v.Length > 0))) <= 1;

    /// <summary>
    /// Returns the one shared value when the non-blank values agree ignoring case; otherwise it
    /// lists every non-blank row with its model, so rows IPS/A, IPS/B, OLED/C give "IPS (A) / IPS
    /// (B) / OLED (C)".
    /// </summary>
    public string Common(System.Func<PanelSpec, string> f)
    {
        var vals = new List<string>(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Items, i => (f(i) ?? "").Trim()), v => v.Length > 0), System.StringComparer.OrdinalIgnoreCase));
        if (vals.Count == 0) return "";
        if (vals.Count == 1) return vals[0];
        return string.Join(" / ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(Items, i => (f(i) ?? "").Trim().Length > 0), i => (f(i) ?? "").Trim() + " (" + i.Model + ")"));
    }
}

public static class PanelSpecDb
{
    /// <summary>
    /// Null means not loaded yet; Reload sets it back to null so the next access to All parses the
    /// dataset again.
    /// </summary>
    static volatile List<PanelSpec>? _all;
    static string _source = "";
    public const string KeywordReportPrefix = "KW: ";
    public const string NeedLookupText = "Cần tra cứu đối chiếu";

    public static void Reload() => _all = null;
    /// <summary>
    /// Reading All first forces the load, because _source is only written as a side effect of
    /// loading.
    /// </summary>
    public static string Source { get { _ = All; return _source ?? ""; } }
    public static int Count => All.Count;

    // Từ khóa TỔNG HỢP - không đoán: nối MonitorName, MonitorID, Descriptor,
    // MonitorType (gộp khoảng trắng). Trống hoặc N/A thì bỏ qua.
    public static string BuildKeyword(string? monitorName, string? monitorId, string? descriptor, string? monitorType,
                                      string? brand = null, string? panelCode = null)
    {
        var parts = new List<string>();
        // Collapses whitespace runs to one space and skips empty values and any value that starts
        // with N/A.
        void add(string? v)
        {
            string s = Regex.Replace(v ?? "", @"\s+", " ").Trim();
            if (s.Length == 0 || s.StartsWith("N/A", System.StringComparison.OrdinalIgnoreCase)) return;
            parts.Add(s);
        }
        add(monitorName); add(monitorId); add(descriptor); add(monitorType);
        string kw = string.Join(" ", parts);
        // Mã tấm nền (vd N130BGN-E42) đủ 5 ký tự thì đặt đầu từ khóa; bỏ qua khi chuỗi đã chứa sẵn.
        string k = (panelCode ?? "").Trim();
        // The panel code goes first only when its normalized form is absent from the normalized
        // keyword, so "N130BGN-E42" is not added when a part already contains "N130BGNE42".
        if (k.Length >= 5 && NormKey(kw).IndexOf(NormKey(k), StringComparison.Ordinal) < 0)
            parts.Insert(0, k);
        // Thêm hãng vào đầu chuỗi khi MonitorName trống/N/A, hãng hợp lệ và chuỗi chưa bắt đầu bằng hãng.
        string brandClean = (brand ?? "").Trim();
        // The brand is prepended only when monitorName is blank or N/A, the brand does not contain
        // "không", and the keyword does not already start with it; since this runs after the code
        // insert, the brand ends up ahead of the code.
        if ((string.IsNullOrWhiteSpace(monitorName) || monitorName!.Trim().StartsWith("N/A", StringComparison.OrdinalIgnoreCase))
            && brandClean.Length > 0 && brandClean.IndexOf("không", StringComparison.OrdinalIgnoreCase) < 0)
            if (!string.Join(" ", parts).StartsWith(brandClean, StringComparison.OrdinalIgnoreCase))
                parts.Insert(0, brandClean);
        return string.Join(" ", parts);
    }

    // Khóa ổn định theo từ khóa đã chuẩn hóa: tiền tố KW, tối đa 64 ký tự.
    public static string KeywordKey(string keyword)
    {
        // E.g. "AUO B156HAN" normalizes to "AUOB156HAN" and yields "KWAUOB156HAN"; fewer than 5
        // letters and digits yield an empty key.
        string k = NormKey(keyword);
        if (k.Length < 5) return "";
        k = "KW" + k;
        return k.Length <= 64 ? k : k.Substring(0, 64);
    }
    static readonly Regex RxRes = new Regex(@"(\d{3,4})\s*[x×*]\s*(\d{3,4})");

    /// <summary>
    /// Uppercases with the invariant culture and keeps only ASCII A-Z and 0-9, so "n130bgn-e42"
    /// becomes "N130BGNE42"; other letters and all punctuation are dropped.
    /// </summary>
    public static string NormKey(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        string u = s.ToUpperInvariant();
        for (int i = 0; i < u.Length; i++)
        {
            char c = u[i];
            if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
        }
        return sb.ToString();
    }

    // Đọc bộ dữ liệu "panel" đã xác thực từ HwDbCache; lỗi thì dùng danh sách rỗng.
    static List<PanelSpec> All => _all ?? (_all = new Func<List<PanelSpec>>(() =>
    {
        List<PanelSpec> list = new List<PanelSpec>();
        string src = "";
        try
        {
            // A null read leaves the list empty; any exception, including missing columns raised
            // by Parse, also gives an empty list, and that result stays cached until Reload.
            byte[]? dat = HwDbCache.TryReadVerified("panel", out int ver);
            if (dat != null)
            {
                list = Parse(dat);
                if (list.Count > 0)
                    src = "Dữ liệu tấm nền EVVOVO (bộ panel v" + ver.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", theo datasheet hãng)";
            }
        }
        catch (Exception) { list = new List<PanelSpec>(); }
        // Source stays empty when nothing was read or no row parsed.
        _source = src;
        return list;
    })());
    public static List<PanelSpec> Parse(byte[] gz)
    {
        var (cols, rows) = HwDbCache.ParseTsvGz(gz);
        int Ix(string n) => System.Array.IndexOf(cols, n);
        static string C(string[] r, int i) => i >= 0 && i < r.Length ? (r[i] ?? "").Trim() : "";
        int kCode = Ix("Key"), kModel = Ix("Model"), kNits = Ix("Nits");
        // Columns are located by header name, so their order is free; Key, Model and Nits are
        // required, while any other missing column reads as empty through C.
        if (kCode < 0 || kModel < 0 || kNits < 0)
            throw new InvalidDataException("Thiếu cột Key / Model / Nits");

        int kBrand = Ix("Brand"), kSize = Ix("SizeIn"), kRes = Ix("Resolution"), kPT = Ix("PanelType");
        int kCon = Ix("Contrast"), kGam = Ix("Gamut"), kHz = Ix("RefreshHz"), kBit = Ix("Bits");
        int kUrl = Ix("Url"), kNote = Ix("Note");
        var list = new List<PanelSpec>();
        foreach (var row in rows)
        {
            string key = NormKey(C(row, kCode));
            string model = C(row, kModel);
            // Rows whose normalized key is under 4 characters or whose model is empty are skipped.
            if (key.Length < 4 || model.Length == 0) continue;
            int nits = 0;
            // An unparsable value leaves nits at 0, and values below 0 or above 10000 are reset to
            // 0, which the nits helpers treat as unknown.
            int.TryParse(C(row, kNits), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out nits);
            if (nits < 0 || nits > 10000) nits = 0;
            list.Add(new PanelSpec
            {
                Key = key,
                Model = model, Brand = C(row, kBrand), SizeIn = C(row, kSize), Resolution = C(row, kRes),
                PanelType = C(row, kPT), Nits = nits, Contrast = C(row, kCon), Gamut = C(row, kGam),
                RefreshHz = C(row, kHz), Bits = C(row, kBit), Url = SafeUrl(C(row, kUrl)), Note = C(row, kNote)
            });
        }
        return list;
    }

    // Chỉ giữ Url tuyệt đối http/https.
    static string SafeUrl(string u)
        => Uri.TryCreate(u, UriKind.Absolute, out var z)
           && (z.Scheme == Uri.UriSchemeHttps || z.Scheme == Uri.UriSchemeHttp)
           ? z.AbsoluteUri : "";

    /// <summary>
    /// Gives the usable row count, or 0 when parsing throws, so callers see 0 for both empty and
    /// broken data.
    /// </summary>
    public static int Validate(byte[] gz)
    {
        try { return Parse(gz).Count; }
        catch (Exception) { return 0; }
    }

    public static PanelMatch? Find(string panelCode) => Find(All, panelCode);

    // Tra có lọc theo nhận dạng màn hình; loại mục lệch kích thước quá 0,2",
    // khác độ phân giải (cho phép xoay) hoặc lệch tần số quét quá 2 Hz.
    public static PanelMatch? Find(string panelCode, double sizeIn, int resW, int resH, int maxHz)
        => Filter(Find(All, panelCode), sizeIn, resW, resH, maxHz);

    /// <summary>
    /// Returns null when no row survives; otherwise a new match that keeps Exact and records the
    /// dropped count in Rejected.
    /// </summary>
    public static PanelMatch? Filter(PanelMatch? m, double sizeIn, int resW, int resH, int maxHz)
    {
        if (m == null) return null;
        var keep = new List<PanelSpec>();
        foreach (var i in m.Items)
            if (Fits(i, sizeIn, resW, resH, maxHz)) keep.Add(i);
        if (keep.Count == 0) return null;
        return new PanelMatch { Items = keep, Exact = m.Exact, Rejected = m.Items.Count - keep.Count };
    }

    static bool Fits(PanelSpec p, double sizeIn, int w, int h, int maxHz)
    {
        // Size is compared only when both the measured size and the row's size parse as positive,
        // and a comma decimal is accepted, e.g. "15,6" against 15.6 passes while 14.0 fails.
        if (sizeIn > 0 && double.TryParse((p.SizeIn ?? "").Replace(",", "."), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double s) && s > 0 && System.Math.Abs(s - sizeIn) > 0.2)
            return false;
        if (w > 0 && h > 0)
        {
            // A row without a WxH pattern is kept; a match in either orientation passes, e.g.
            // 1920x1080 fits a measured 1080 by 1920.
            var mm = RxRes.Match(p.Resolution ?? "");
            if (mm.Success)
            {
                int rw = int.Parse(mm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                int rh = int.Parse(mm.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                if ((rw != w || rh != h) && (rw != h || rh != w)) return false;
            }
        }
        // Reads the first 2 or 3 digit run; a row with no number is kept, and rates within 2 Hz
        // pass, e.g. 144 against 146, while 120 against 144 fails.
        if (maxHz > 0 && int.TryParse(Regex.Match(p.RefreshHz ?? "", @"\d{2,3}").Value,
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int hz)
            && hz > 0 && System.Math.Abs(hz - maxHz) > 2) return false;
        return true;
    }

    public static PanelMatch? Find(IReadOnlyList<PanelSpec> all, string panelCode)
    {
        string k = NormKey(panelCode);
        // Codes with fewer than 5 letters and digits after NormKey, or an empty list, give null.
        if (k.Length < 5 || all == null || all.Count == 0) return null;
        var exact = new List<PanelSpec>();
        foreach (var p in all) if (p.Key == k) exact.Add(p);
        // Any exact key match wins, and prefix matches are not consulted at all.
        if (exact.Count > 0) return new PanelMatch { Items = exact, Exact = true };
        var pre = new List<PanelSpec>();
        foreach (var p in all) if (p.Key.StartsWith(k, System.StringComparison.Ordinal)) pre.Add(p);
        pre = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(pre, p => p.Key, System.StringComparer.Ordinal));
        // Prefix candidates are sorted by key ordinally and returned only when there are 1 to 12
        // of them; more than 12 returns null.
        if (pre.Count > 0 && pre.Count <= 12) return new PanelMatch { Items = pre, Exact = false };
        return null;
    }

    public sealed class PanelTypeResult
    {
        public string Text { get; set; } = "";
        public string State { get; set; } = "";          // "" / Est / NA
        public string Source { get; set; } = "";
        public ProvenanceSource? SourceKey { get; set; }
        public bool Known => State != "NA";
    }

    // Công nghệ tấm nền (IPS/VA/TN/OLED): ưu tiên datasheet khớp chính xác mã, rồi dữ liệu theo từ khóa,
    // rồi các biến thể cùng mã gốc.
    public static PanelTypeResult PanelTypeOf(PanelMatch? byKeyword, PanelMatch? byCode)
    {
        // An exact-code datasheet value wins; the keyword match comes next, and a prefix code
        // match is used last and labelled as a variant estimate.
        string cv = byCode != null ? byCode.Common(i => i.PanelType) : "";
        if (cv.Length > 0 && byCode!.Exact)
            return new PanelTypeResult { Text = cv, State = "", Source = "Datasheet tấm nền " + byCode.Models + (Source.Length > 0 ? " - " + Source : "") };

        string kv = byKeyword != null ? byKeyword.Common(i => i.PanelType) : "";
        if (kv.Length > 0)
            return new PanelTypeResult { Text = "Phỏng đoán " + kv, State = "Est", Source = "Dữ liệu web EVVOVO tra theo từ khóa đầy đủ của màn hình (phỏng đoán)", SourceKey = ProvenanceSource.QA98Web };

        if (cv.Length > 0)
            return new PanelTypeResult { Text = "Phỏng đoán " + cv + " (biến thể " + byCode!.Models + ")", State = "Est", Source = "Datasheet các biến thể cùng mã gốc - chưa xác định đúng biến thể" };

        // With no value from any source, State NA makes Known false.
        return new PanelTypeResult
        {
            Text = NeedLookupText,
            State = "NA",
            Source = "EDID không khai báo công nghệ tấm nền; mã chưa có trong cơ sở dữ liệu"
        };
    }

    // Chuỗi nits hiển thị - không tự phỏng đoán theo công nghệ
    public static string NitsText(PanelMatch? m)
    {
        // A null match or no positive nits gives an empty string; a single distinct value prints
        // alone, and differing values print as a low to high range.
        if (m == null || m.MaxNits <= 0) return "";
        int lo = m.MinNits, hi = m.MaxNits;
        if (lo != hi) return lo.ToString(System.Globalization.CultureInfo.InvariantCulture) + " - " + hi.ToString(System.Globalization.CultureInfo.InvariantCulture) + " nits (cd/m²) tùy biến thể";
        return lo.ToString(System.Globalization.CultureInfo.InvariantCulture) + " nits (cd/m²)";
    }
}
