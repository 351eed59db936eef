namespace SysInfoWpf.Services;

/// <summary>
/// Stand-in for the D3D12 device set-up of the VRAM engine (adapter pick, device, queue,
/// compute pipeline, fence), which is not in the source: opening refuses with a clear message,
/// so Run reports the error and the window shows no result instead of a fake one.
/// </summary>
public static partial class GpuVramDevice
{
    private sealed partial class Engine
    {
        public void Open(long preferLuid)
        {
            throw new EngineException(L(
                "Không mở được thiết bị Direct3D 12 cho VRAM Auto-Max trên máy này.",
                "Could not open a Direct3D 12 device for VRAM Auto-Max on this machine."));
        }

        private string LostText(int hr) => hr switch
        {
            DXGI_ERROR_DEVICE_HUNG => L("Card đồ họa bị treo khi đang thử VRAM (0x887A0006).", "The graphics card hung during the VRAM test (0x887A0006)."),
            DXGI_ERROR_DEVICE_RESET => L("Card đồ họa bị reset khi đang thử VRAM (0x887A0007).", "The graphics card was reset during the VRAM test (0x887A0007)."),
            _ => L($"Mất kết nối với card đồ họa (0x{hr:X8}).", $"The graphics card was lost (0x{hr:X8})."),
        };

        // The D3D12 steps below need the device that Open would create; with no device they stop
        // the run with the same message as Open.
        private static EngineException NoDevice() => new(L(
            "Chưa mở thiết bị Direct3D 12.", "No Direct3D 12 device is open."));

        private bool QueryMem(out long budget, out long usage) { budget = 0; usage = 0; return false; }
        private Blk? CreateBlock(long bytes, out int hr) { hr = 0; throw NoDevice(); }
        private nint BeginList() => throw NoDevice();
        private void Transition(nint list, nint res, int before, int after) => throw NoDevice();
        private void Copy(nint list, nint dst, ulong dstOffset, nint src, ulong srcOffset, ulong bytes) => throw NoDevice();
        private ulong Submit(nint list) => throw NoDevice();
        private void WaitFence(ulong value) => throw NoDevice();
        private ulong Completed() => throw NoDevice();
        private void RunPass(GpuVramAutoMax.PassSpec pass, int nBlocks, int batch) => throw NoDevice();

        public void Dispose()
        {
            foreach (var b in _blocks) b.Dispose();
            _blocks.Clear();
            for (int i = 0; i < Ring; i++) { Rel(ref _list[i]); Rel(ref _alloc[i]); }
            Rel(ref _rb); Rel(ref _up); Rel(ref _err); Rel(ref _fence);
            Rel(ref _pso); Rel(ref _rootSig); Rel(ref _queue); Rel(ref _dev); Rel(ref _adapter3);
            if (_event != 0) { CloseHandle(_event); _event = 0; }
        }
    }
}
