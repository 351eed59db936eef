namespace SysInfoWpf.Services.NewPc;

/// <summary>Runs the new-PC tasks it handles; NewPcRunLogic hands each task to the first executor that handles it.</summary>
public interface INewPcExecutor
{
    bool Handles(NewPcTask t);
    Task<NewPcResult> RunAsync(NewPcTask t, IProgress<string>? log, CancellationToken ct);
}
