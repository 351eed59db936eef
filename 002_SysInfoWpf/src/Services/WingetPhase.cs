namespace SysInfoWpf.Services;

/// <summary>Phase parsed from winget progress output.</summary>
public enum WingetPhase
{
    Preparing,
    Downloading,
    Installing,
}
