namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Licence label of a package (FREE, OPEN_SOURCE, TRIAL, PAID).</summary>
public enum LicenseLabel
{
    Unknown,
    Free,
    OpenSource,
    Trial,
    Paid,
}
