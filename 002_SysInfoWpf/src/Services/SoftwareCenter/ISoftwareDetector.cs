namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Detects whether a catalog package is installed on this machine (registry evidence only);
/// the real one is <c>SoftwareDetectService</c>.</summary>
public interface ISoftwareDetector
{
    SoftwareDetectResult Detect(SoftwarePackage package, SoftwareVersion version);
}
