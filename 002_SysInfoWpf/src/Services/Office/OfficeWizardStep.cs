namespace SysInfoWpf.Services.Office;

/// <summary>Steps of the deploy wizard, in order (OfficeWizardLogic.Index relies on it).</summary>
public enum OfficeWizardStep { Pick, Review, Running, Result }
