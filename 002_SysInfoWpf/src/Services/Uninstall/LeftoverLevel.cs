namespace SysInfoWpf.Services.Uninstall;

/// <summary>How deep the leftover scan after an uninstall goes.</summary>
public enum LeftoverLevel
{
    None,
    Safe,
    Standard,
    Moderate,
    Advanced,
}
