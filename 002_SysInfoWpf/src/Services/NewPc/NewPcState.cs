namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// State of one new-PC task line: what the probe found, or what the run made of it.
/// Checkpoints store the names (NewPcCheckpoint), so a rename breaks saved files.
/// </summary>
public enum NewPcState
{
    /// <summary>To do: not on the machine yet.</summary>
    Pending,
    /// <summary>On the machine, but a newer version is offered.</summary>
    UpdateAvailable,
    /// <summary>Already on the machine (or already set) before the run.</summary>
    Present,
    /// <summary>Running now.</summary>
    Running,
    /// <summary>Handed on and still going (an install in the hub queue).</summary>
    Waiting,
    /// <summary>Done by this run.</summary>
    Success,
    /// <summary>Done, but Windows needs a restart to finish it.</summary>
    NeedsReboot,
    Failed,
    /// <summary>Needs the user (admin rights, terms, a browser...).</summary>
    NeedsAction,
    /// <summary>Not possible on this machine.</summary>
    Unsupported,
    /// <summary>Not run: stopped, cancelled, postponed or skipped by a rule.</summary>
    Skipped,
}
