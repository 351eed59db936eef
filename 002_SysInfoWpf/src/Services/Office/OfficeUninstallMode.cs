namespace SysInfoWpf.Services.Office;

/// <summary>Standard removal, or deep removal with Microsoft's tools plus leftover cleaning.</summary>
public enum OfficeUninstallMode { Standard, DeepOfficial }
