namespace SysInfoWpf.Services;

/// <summary>A bilingual text pair (Vietnamese, English) used by the help catalog.</summary>
public sealed record Bi(string Vi, string En)
{
    /// <summary>The English text when <paramref name="en"/> is set, else the Vietnamese; never null.</summary>
    public string Get(bool en) => (en ? En : Vi) ?? "";

    /// <summary>Both texts are blank.</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Vi) && string.IsNullOrWhiteSpace(En);
}
