using System;
using System.Threading;
using System.Threading.Tasks;

namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Installs one package version (SoftwareInstallEngine, SoftwareInstallService); the queue and the hub work through it.</summary>
public interface ISoftwareInstaller
{
    /// <summary>Why this version cannot be installed here, or None.</summary>
    SoftwareInstallError CanInstall(SoftwarePackage package, SoftwareVersion version);

    Task<SoftwareInstallResult> InstallAsync(
        SoftwareInstallRequest request,
        IProgress<SoftwareInstallProgress>? progress,
        CancellationToken ct);
}
