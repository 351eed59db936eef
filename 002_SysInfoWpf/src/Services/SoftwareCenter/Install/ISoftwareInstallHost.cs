using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>The machine side of <see cref="SoftwareInstallEngine"/>: architecture, winget path, free
/// space, Authenticode check and running an installer. The real one is <c>WindowsInstallHost</c>;
/// tests pass their own.</summary>
public interface ISoftwareInstallHost
{
    CpuArch MachineArch { get; }
    /// <summary>Full path of winget.exe, or empty when it is not installed.</summary>
    string FindWinget();
    /// <summary>Free bytes on the volume holding <paramref name="dir"/>; null when unknown.</summary>
    long? FreeBytes(string dir);
    SignatureCheck? CheckSignature(string path);
    Task<InstallRunOutcome> RunAsync(InstallCommand cmd, CancellationToken ct = default);
}
