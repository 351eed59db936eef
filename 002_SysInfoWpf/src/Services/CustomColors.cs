namespace SysInfoWpf.Services;

/// <summary>
/// The four core colours of the custom theme (accent, background, card, text) plus its light or
/// dark base. ThemeCustom.Core derives the full palette from them; theme_custom.txt stores them
/// through ThemeCustom.Serialize/Parse.
/// </summary>
public sealed class CustomColors
{
    public bool Dark { get; set; }
    public string Accent { get; set; } = "#2563EB";
    public string Background { get; set; } = "#F3F5F9";
    public string Surface { get; set; } = "#FFFFFF";
    public string Text { get; set; } = "#0F172A";

    /// <summary>Default colours for a light or dark base (the first entry of each preset list).</summary>
    public static CustomColors Defaults(bool dark) => dark
        ? new CustomColors { Dark = true, Accent = "#2563EB", Background = "#0F172A", Surface = "#1E293B", Text = "#E2E8F0" }
        : new CustomColors();
}
