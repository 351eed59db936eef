namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Probes the install watchdog reads while an installer runs (log growth, child
/// processes, Windows Installer busy). Any failure is read as "no evidence" by the engine.
/// The real one is <c>WindowsInstallEnvironment</c>.</summary>
public interface IInstallEnvironment
{
    /// <summary>Current size of the installer log; 0 when it does not exist yet.</summary>
    long LogBytes(string logPath);
    /// <summary>A number that changes when the installer's child processes change or work;
    /// 0 when it has none.</summary>
    long ChildSignature(int processId);
    /// <summary>Last part of the installer log as text; null when unreadable.</summary>
    string? LogTail(string logPath);
    /// <summary>True while another Windows Installer transaction runs.</summary>
    bool MsiBusy();
    /// <summary>True when Windows waits for a restart.</summary>
    bool RebootPending();
}
