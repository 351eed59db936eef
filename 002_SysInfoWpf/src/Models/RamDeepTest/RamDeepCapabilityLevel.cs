namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>How far a RAM deep-test capability has been validated; records start NotValidated.</summary>
public enum RamDeepCapabilityLevel
{
    NotValidated,
    Validated,
}
