/*
 * Holds one queued package's mutable state, download progress, bilingual detail text and its own
 * cancellation source; the queue writes these fields while installing and reads the derived
 * properties to allow retry or cancel.
 */
using System.Threading;

namespace SysInfoWpf.Services.SoftwareCenter;

/// Một gói trong hàng đợi cài, kèm trạng thái/tiến độ và token hủy riêng.
public sealed class SoftwareQueueItem
{
    public PackageView View = null!;
    public QueueState State;
    public SoftwareInstallStage Stage;
    public long? BytesDone;
    public long? BytesTotal;
    public SoftwareInstallResult? Result;
    public SoftwareInstallError LocalError;
    public string DetailVi = "";
    public string DetailEn = "";
    internal CancellationTokenSource Cts = new();

    public string Slug => View.Package.Slug;
    /// <summary>
    /// Uses the installer result's error whenever a Result exists and falls back to LocalError only
    /// when Result is null.
    /// </summary>
    public SoftwareInstallError Error => Result?.Error ?? LocalError;
    public bool CanRetry => State is QueueState.Warning or QueueState.Failed or QueueState.Cancelled;
    public bool CanCancel => State is QueueState.Pending or QueueState.Running;
}
