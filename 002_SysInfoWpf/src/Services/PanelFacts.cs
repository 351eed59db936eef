/*
 * Merges display-panel facts for one monitor by picking a single source: a found web cache entry
 * wins, otherwise an exact offline3 match, otherwise an exact offline4 match. Resolve is the only
 * place that fills the object, since every setter is private. The derived members (HasRecord,
 * SourceKey, State, Label) read only Origin and Verified.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

// Hợp nhất thông số tấm nền từ các nguồn: kết quả tra web (ưu tiên), rồi CSDL tấm nền offline,
// rồi dữ liệu theo từ khóa đầy đủ của màn hình.
public sealed class PanelFacts
{
    static readonly Regex RxCheck = new Regex(@"Đối chiếu:\s*(cao|vừa|thấp)\s*-\s*([^;]{3,160})", RegexOptions.CultureInvariant);

    public int Nits { get; private set; }
    public string NitsText { get; private set; } = "";
    public string PanelType { get; private set; } = "";
    public string Contrast { get; private set; } = "";
    public string Gamut { get; private set; } = "";
    public int RefreshHz { get; private set; }
    public bool Verified { get; private set; }
    public bool KnownUnknown { get; private set; }
    public string Origin { get; private set; } = "";      // web / offline3 / offline4
    public string SourceText { get; private set; } = "";
    public string SourceUrl { get; private set; } = "";
    public string Variant { get; private set; } = "";
    public string CheckNote { get; private set; } = "";
    public string RetryText { get; private set; } = "";

    public bool HasRecord => Origin.Length > 0;

    public ProvenanceSource SourceKey =>
        HasRecord ? (Verified ? ProvenanceSource.QA98Db : ProvenanceSource.QA98Web) : ProvenanceSource.None;

    public string State => Verified ? "" : "Est";

    public string Label(string v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        return Verified ? v : "Phỏng đoán " + v;
    }

    public static PanelFacts Resolve(PanelCacheEntry? live, PanelMatch? offline3, PanelMatch? offline4, string datasetSource)
    {
        var facts = new PanelFacts();
        // A not-found web entry does not end the lookup: the retry text is kept, and the offline
        // sources below can still fill Origin, so KnownUnknown and a record can both be set.
        if (live != null && !live.Found)
        {
            facts.KnownUnknown = true;
            facts.RetryText = HwDbCache.PanelRetryText(live);
        }
        if (live != null && live.Found)
        {
            facts.Origin = "web";
            facts.Verified = live.Verified;
            facts.Nits = live.Nits.GetValueOrDefault();
            facts.NitsText = facts.Nits > 0 ? facts.Nits.ToString(CultureInfo.InvariantCulture) + " nits (cd/m²)" : "";
            facts.PanelType = live.PanelType ?? "";
            facts.Contrast = live.Contrast ?? "";
            facts.Gamut = live.Gamut ?? "";
            facts.RefreshHz = live.RefreshHz.GetValueOrDefault();
            facts.SourceUrl = live.SourceUrl ?? "";
            facts.SourceText = "CSDL màn hình EVVOVO (" + (live.Verified ? "đã xác thực theo datasheet" : "phỏng đoán") + ", tra theo khóa nhận dạng màn hình)";
            return facts;
        }

        // Only exact matches with at least one row are accepted, and offline3 is tried before
        // offline4; a prefix match from either source leaves the result empty.
        PanelMatch? m = offline3 != null && offline3.Exact && offline3.Items.Count > 0 ? offline3 : null;
        string origin = "offline3";
        if (m == null && offline4 != null && offline4.Exact && offline4.Items.Count > 0)
        {
            m = offline4;
            origin = "offline4";
        }
        if (m == null) return facts;

        PanelSpec first = m.Items[0];
        facts.Origin = origin;
        // Offline data counts as verified only when it comes from offline3, the first row's Note
        // begins with the verified tag, and the panel dataset is not flagged as estimated;
        // offline4 is never verified.
        facts.Verified = origin == "offline3"
            && (first.Note ?? "").StartsWith("[Đã xác thực]", StringComparison.Ordinal)
            && !HwDbCache.IsEstimatedDataset("panel");
        // Nits is the highest positive value across variant rows, while NitsText shows the range,
        // e.g. rows of 300 and 400 give Nits 400 and "300 - 400 nits (cd/m²) tùy biến thể".
        facts.Nits = m.MaxNits;
        facts.NitsText = PanelSpecDb.NitsText(m);
        facts.PanelType = m.Common(i => i.PanelType);
        facts.Contrast = m.Common(i => i.Contrast);
        facts.Gamut = m.Common(i => i.Gamut);
        // The first run of 2 to 4 digits in the first row's refresh text is used, e.g. "165Hz"
        // gives 165; without a run RefreshHz stays 0.
        if (int.TryParse(Regex.Match(first.RefreshHz ?? "", @"\d{2,4}").Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hz))
            facts.RefreshHz = hz;

        PanelSpec? withUrl = m.Items.FirstOrDefault(i => (i.Url ?? "").Length > 0);
        // The first row with any URL supplies the link, but search-result links leave SourceUrl
        // empty.
        facts.SourceUrl = withUrl != null && withUrl.Url.IndexOf("google.com/search", StringComparison.OrdinalIgnoreCase) < 0 ? withUrl.Url : "";
        facts.Variant = origin == "offline4" ? first.Model ?? "" : "";

        var check = RxCheck.Match(first.Note ?? "");
        if (check.Success)
            facts.CheckNote = "  ·  Độ tin cậy " + check.Groups[1].Value + " (" + check.Groups[2].Value.Trim() + ")";

        facts.SourceText = datasetSource + (origin == "offline3"
            ? (facts.Verified ? " (CSDL màn hình EVVOVO - đã xác thực, bản offline)" : " (CSDL màn hình EVVOVO - phỏng đoán, bản offline)")
            : " (dữ liệu web - phỏng đoán theo từ khóa đầy đủ)");
        return facts;
    }
}
