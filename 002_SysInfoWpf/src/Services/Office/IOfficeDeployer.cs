namespace SysInfoWpf.Services.Office;

/// <summary>Deploys Office with the Office Deployment Tool (OfficeDeployService).</summary>
public interface IOfficeDeployer
{
    Task<OfficeRunResult> RunAsync(OfficeInstallRequest request, IProgress<OfficeProgress>? progress, CancellationToken ct);
}
