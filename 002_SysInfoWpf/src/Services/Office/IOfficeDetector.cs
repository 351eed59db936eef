namespace SysInfoWpf.Services.Office;

/// <summary>Reads installed Office and its licence state (OfficeDetectService).</summary>
public interface IOfficeDetector
{
    InstalledOffice Detect();
    OfficeLicenseState ReadLicenseState();
}
