namespace SysInfoWpf.Services.Office;

/// <summary>Plans and runs Office removal (OfficeUninstallService).</summary>
public interface IOfficeUninstaller
{
    /// <summary>
    /// progress is nullable, so callers may pass null to get no reports.
    /// </summary>
    IReadOnlyList<OfficeUninstallPlanItem> Plan(OfficeUninstallMode mode, IReadOnlyList<OfficeInstalledProduct> selected);
    Task<OfficeUninstallResult> RunAsync(OfficeUninstallRequest request, IProgress<OfficeUninstallProgress>? progress, CancellationToken ct);
}
