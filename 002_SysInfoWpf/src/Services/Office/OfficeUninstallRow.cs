namespace SysInfoWpf.Services.Office;

/// <summary>Outcome shown on one product row after a removal run.</summary>
public enum OfficeUninstallRow { Removed, StillPresent, ToolNotFinished, NotSupported, Failed, Stopped }
