namespace SysInfoWpf.Services.NewPc;

/// <summary>End-of-run counts of a plan view (see NewPcWording.SummaryParts).</summary>
public readonly record struct NewPcPlanTotals(int Installed, int Applied, int Present, int InstallFailed, int DownloadFailed, int Stopped);
