namespace SysInfoWpf.Services.Phien5;

/// <summary>Phase parsed from winget progress output.</summary>
public enum WingetPhase
{
    Preparing,
    Downloading,
    Installing,
}
