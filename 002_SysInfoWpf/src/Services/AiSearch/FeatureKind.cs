namespace SysInfoWpf.Services.AiSearch;

/// <summary>Kind of a feature found by the AI search.</summary>
public enum FeatureKind
{
    Page,
    Tool,
    Settings,
    Install,
    NewPc,
    Symptom,
    Tweak,
}
