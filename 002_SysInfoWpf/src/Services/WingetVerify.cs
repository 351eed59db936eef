namespace SysInfoWpf.Services;

/// <summary>Result of checking a winget action afterwards.</summary>
public enum WingetVerify
{
    Unverified,
    Verified,
    NotFound,
    Outdated,
}
