using System;

namespace SysInfoWpf.Services;

/// <summary>One help catalog topic: title, abbreviation, technical and plain texts, where the
/// value comes from, and optionally a judge that turns a value into a verdict.</summary>
public sealed class HelpEntry
{
    public string Key { get; }
    public string Icon { get; }
    public Bi Title { get; }
    public string Abbr { get; }
    public Bi Tech { get; }
    public Bi Plain { get; }
    /// <summary>Source tag (HelpCatalog.SrcOs, SrcLive...).</summary>
    public string Src { get; }
    public Bi SrcText { get; }
    /// <summary>Judges a value alone; null = no verdict.</summary>
    public Func<string, HelpVerdict>? Judge { get; set; }
    /// <summary>Judges a value with its field name; preferred over <see cref="Judge"/>.</summary>
    public Func<string, string, HelpVerdict>? Strength { get; set; }
    /// <summary>Short tip shown under the texts.</summary>
    public Bi? Hint { get; set; }

    public HelpEntry(string key, string icon, Bi title, string abbr, Bi tech, Bi plain,
                     string src, Bi srcText, Func<string, HelpVerdict>? judge)
    {
        Key = key; Icon = icon; Title = title; Abbr = abbr ?? "";
        Tech = tech; Plain = plain; Src = src ?? ""; SrcText = srcText; Judge = judge;
    }
}
