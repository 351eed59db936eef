namespace SysInfoWpf.Services;

/// <summary>Judgement of a value in a help card (HelpVerdict.Level): none, good, warning, bad.</summary>
public enum HelpLevel
{
    None,
    Ok,
    Warn,
    Bad,
}
