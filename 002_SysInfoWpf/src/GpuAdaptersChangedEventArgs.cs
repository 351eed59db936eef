/*
 * Carries one adapter-change notification: the GPUs added, the GPUs removed and the full current
 * list, each set only by the constructor.
 */
namespace SysInfoWpf;

public sealed class GpuAdaptersChangedEventArgs : EventArgs
{
    public GpuAdaptersChangedEventArgs(IReadOnlyList<GpuInfo> added, IReadOnlyList<GpuInfo> removed, IReadOnlyList<GpuInfo> current)
    {
        Added = added;
        Removed = removed;
        Current = current;
    }

    public IReadOnlyList<GpuInfo> Added { get; private set; }

    public IReadOnlyList<GpuInfo> Removed { get; private set; }

    public IReadOnlyList<GpuInfo> Current { get; private set; }
}
