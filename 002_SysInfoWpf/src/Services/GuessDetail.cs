/*
 * Holds the text and flags for the detail view shown when Guess Color matches a model in the
 * dataset. Most members are settable strings defaulting to empty; the Has* properties turn blank
 * text into visibility switches, GoogleTip derives a tooltip from the query in GoogleUrl, and
 * HasGoogle accepts only absolute http or https URLs.
 */
using System.Windows;

namespace SysInfoWpf.Services;

/// <summary>Thông tin hiển thị khi Guess Color tra trúng model trong
/// dataset: tóm tắt + model + độ tin cậy + ghi chú + nguồn + nút tìm Google.</summary>
public sealed class GuessDetail
{
    public string Icon { get; set; } = "✨";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string BadgeText { get; set; } = "";
    public string Summary { get; set; } = "";
    public string ResultHeader { get; set; } = "";
    public string ValueText { get; set; } = "";
    public string ModelLabel { get; set; } = "";
    public string ModelText { get; set; } = "";
    public string ConfidenceLabel { get; set; } = "";
    public string ConfidenceText { get; set; } = "";
    public string ConfidenceLevel { get; set; } = "";
    public string MachineInfoText { get; set; } = "";
    public string NoteHeader { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Caution { get; set; } = "";
    public string SourceHeader { get; set; } = "";
    public string SourceText { get; set; } = "";
    public string GoogleButtonText { get; set; } = "";
    /// <summary>URL tìm kiếm Google.</summary>
    public string? GoogleUrl { get; set; }
    /// <summary>Tooltip nút Google: phần query của URL đã giải mã.</summary>
    public string GoogleTip
    {
        get
        {
            // Takes the text after the first "?q=" up to the next '&', turns '+' into spaces and
            // unescapes it: "...?q=ssd+1TB&hl=en" shows "Search: ssd 1TB". If unescaping throws,
            // the raw URL is shown.
            var u = GoogleUrl ?? "";
            int i = u.IndexOf("?q=", StringComparison.Ordinal);
            // Without a query part, the whole URL (possibly empty) becomes the tooltip.
            if (i < 0) return u;
            var q = u.Substring(i + 3);
            int amp = q.IndexOf('&');
            if (amp >= 0) q = q.Substring(0, amp);
            try { return (LanguageManager.IsEnglish ? "Search: " : "Từ khóa: ") + Uri.UnescapeDataString(q.Replace('+', ' ')); }
            catch (Exception) { return u; }
        }
    }
    public bool HasGoogle
    {
        get
        {
            // A relative, malformed or non-web URL hides the Google button.
            return Uri.TryCreate(GoogleUrl ?? "", UriKind.Absolute, out var u)
                && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
        }
    }
    /// <summary>Nút cập nhật dữ liệu từ máy chủ.</summary>
    public string RefreshText { get; set; } = LanguageManager.IsEnglish ? "↻ Update from web data" : "↻ Cập nhật dữ liệu từ web";
    /// <summary>
    /// The language is chosen when the object is created, so an existing instance does not follow a
    /// later language switch.
    /// </summary>
    public string RefreshHint { get; set; } = LanguageManager.IsEnglish ? "Check the EVVOVO server now. If it already has verified data, this estimate is replaced automatically." : "Kiểm tra máy chủ EVVOVO ngay. Nếu web đã có số liệu được kiểm chứng, số phỏng đoán này sẽ tự được thay.";
    public double BodyMaxHeight { get; set; } = 420;
    /// <summary>
    /// Whitespace-only text counts as absent for all these flags.
    /// </summary>
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
    public bool HasSummary => !string.IsNullOrWhiteSpace(Summary);
    public bool HasModel => !string.IsNullOrWhiteSpace(ModelText);
    public bool HasConfidence => !string.IsNullOrWhiteSpace(ConfidenceText);
    public bool HasMachineInfo => !string.IsNullOrWhiteSpace(MachineInfoText);
    public bool HasCaution => !string.IsNullOrWhiteSpace(Caution);
    public bool HasSource => !string.IsNullOrWhiteSpace(SourceText);
}
