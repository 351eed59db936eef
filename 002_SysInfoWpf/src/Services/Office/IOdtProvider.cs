namespace SysInfoWpf.Services.Office;

/// <summary>Downloads and verifies the Office Deployment Tool; returns the path of its setup.exe.</summary>
public interface IOdtProvider
{
    Task<string> EnsureOdtAsync(string workDir, IProgress<OfficeProgress>? progress, CancellationToken ct);
}
