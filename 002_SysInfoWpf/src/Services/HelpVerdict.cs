namespace SysInfoWpf.Services;

/// <summary>A help catalog judgement of one value: its level, a short label and a sentence,
/// each in Vietnamese and English.</summary>
public sealed class HelpVerdict
{
    public HelpLevel Level { get; }
    public Bi Label { get; }
    public Bi Text { get; }

    public HelpVerdict(HelpLevel level, string labelVi, string labelEn, string textVi, string textEn)
    {
        Level = level;
        Label = new Bi(labelVi ?? "", labelEn ?? "");
        Text = new Bi(textVi ?? "", textEn ?? "");
    }
}
