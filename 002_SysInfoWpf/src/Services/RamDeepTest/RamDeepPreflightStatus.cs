namespace SysInfoWpf.Services.RamDeepTest;

/// <summary>Result of one readiness check before a boot-time RAM test.</summary>
public enum RamDeepPreflightStatus { Pass, Warn, Fail }
