namespace SysInfoWpf.Services.Wizard;

/// <summary>The three steps of a Pick → Review → Run wizard.</summary>
public enum WizardStep
{
    Pick,
    Review,
    Run,
}
