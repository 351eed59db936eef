namespace SysInfoWpf.Services.Wizard;

/// <summary>State of one item (card) during a wizard run.</summary>
public enum WizardItemKind
{
    Pending,
    Waiting,
    Running,
    Done,
    Skipped,
    Failed,
    Stopped,
}
