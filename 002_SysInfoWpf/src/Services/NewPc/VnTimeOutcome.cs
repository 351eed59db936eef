namespace SysInfoWpf.Services.NewPc;

/// <summary>Result of a time fix.</summary>
public readonly record struct VnTimeOutcome(
    NewPcState State,
    string Vi,
    string En,
    bool TimeZoneOk,
    string TzMethod,
    double? DriftBefore,
    double? DriftAfter,
    string Source);
