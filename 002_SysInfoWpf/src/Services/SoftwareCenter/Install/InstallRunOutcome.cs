#nullable enable
using System;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>What could come out of launching an installer, and every way it ends badly.</summary>
public sealed class InstallRunOutcome
{
    /// <summary>
    /// ExitCode is nullable, so a run that never produced one differs from exit code 0.
    /// </summary>
    public int? ExitCode;
    public bool UacDeclined;
    public bool Cancelled;
    public bool TimedOut;
    /// <summary>The run ended because the installer sat silent for too long, and was stopped.</summary>
    public bool Stalled;
    /// <summary>The cap in force, so a timeout can say "30 min" rather than "the usual cap".</summary>
    public TimeSpan Cap;
    public string Error = "";
}
