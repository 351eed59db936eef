namespace SysInfoWpf.Services.Office;

/// <summary>Where an installed Office product came from.</summary>
public enum OfficeProductSource { Unknown, ClickToRun, Msi, Store }
