namespace SysInfoWpf.Services.Office;

/// <summary>
/// Licence state as Microsoft's own diagnostic tools (vNextDiag.ps1 / OSPP.VBS) report it.
/// Read only: nothing here activates or changes a licence.
/// </summary>
public enum OfficeLicenseState
{
    Unknown,
    NotInstalled,
    NotSignedIn,
    NeedsActivation,
    NotActivated,
    GraceExpired,
    ActivatedPerMicrosoft,
    Error,
}
