namespace SysInfoWpf.Services.Wizard;

/// <summary>How the wizard's cards are picked: several, one, or none (each card is an action of its own, no selection bar).</summary>
public enum PickMode
{
    Multi,
    Single,
    Action,
}
