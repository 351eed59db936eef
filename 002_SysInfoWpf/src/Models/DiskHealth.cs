namespace SysInfoWpf.Models;

/// <summary>Status chip shown for a drive.</summary>
public sealed class DiskChip(string icon, string text, string tip, string tone)
{
    /// <summary>
    /// Null icon, text and tone become empty or Neutral, but an empty tone stays empty. Text is
    /// translated once at construction, so a chip built before a language switch keeps its old
    /// wording until rebuilt.
    /// </summary>
    public string Icon { get; } = icon ?? "";
    /// <summary>Display text — translated at construction.</summary>
    public string Text { get; } = SysInfoWpf.Services.LanguageManager.IsEnglish
                                    ? SysInfoWpf.Services.LanguageManager.Translate(text ?? "", true)
                                    : (text ?? "");
    /// <summary>Tooltip text, translated when building this chip in English.</summary>
    public string? ToolTip { get; } = string.IsNullOrEmpty(tip) ? null
                                    : (SysInfoWpf.Services.LanguageManager.IsEnglish
                                       ? SysInfoWpf.Services.LanguageManager.Translate(tip, true) : tip);
    /// <summary>Semantic color key; defaults to Neutral.</summary>
    public string Tone { get; } = tone ?? "Neutral";
    public override string ToString() => Text ?? "";
}

/// <summary>One cell of the segmented consumption bar.</summary>
public sealed class DiskSegment
{
    public string Name { get; set; } = "";
    public double Weight { get; set; }            // relative length
    public double UsedPercent { get; set; }
    public string Detail { get; set; } = "";
    public string ToolTip { get; set; } = "";
    public bool IsOther { get; set; }
    public string Color { get; set; } = "#94A3B8";
    /// <summary>
    /// ARGB form of Color with alpha 0x40, about 25% opacity, so change both together.
    /// </summary>
    public string SoftColor { get; set; } = "#4094A3B8";
    public override string ToString() => string.IsNullOrEmpty(Detail) ? (Name ?? "") : $"{Name} · {Detail}";
}
