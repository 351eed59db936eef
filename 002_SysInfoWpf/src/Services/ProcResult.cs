namespace SysInfoWpf.Services;

/// <summary>
/// Result of running an external process (winget, tools): whether it started, timed out, its exit
/// code and captured output. A process that never started has ExitCode -1 and the reason in Err.
/// </summary>
public sealed class ProcResult
{
    public bool Started { get; set; }
    public bool TimedOut { get; set; }
    public int ExitCode { get; set; } = -1;
    public string Out { get; set; } = "";
    public string Err { get; set; } = "";

    /// <summary>Processes of the run still alive after it returned, handed to the caller (who
    /// disposes them); null when none.</summary>
    public InstallerProcessTree? Leftover { get; set; }

    /// <summary>Started, finished in time and exited with 0.</summary>
    public bool Ok => Started && !TimedOut && ExitCode == 0;

    /// <summary>A run that could not start; why goes to Err.</summary>
    public static ProcResult NotStarted(string why) => new() { Started = false, ExitCode = -1, Err = why ?? "" };
}
