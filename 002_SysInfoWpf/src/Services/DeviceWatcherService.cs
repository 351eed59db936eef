using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace SysInfoWpf.Services;

/// <summary>
/// Tells the main window when storage or GPU hardware changes. MainWindow feeds it the
/// WM_DEVICECHANGE messages it receives (TriggerStorageChange / TriggerGpuChange, debounced so a
/// burst of messages gives one rescan); a volume poll catches what sends no message (a quick
/// format, a new drive letter). Events may be raised on a thread-pool thread.
/// </summary>
public static class DeviceWatcherService
{
    public const int WM_DEVICECHANGE = 0x0219;
    public const int DBT_DEVNODES_CHANGED = 0x0007;
    public const int DBT_DEVICEARRIVAL = 0x8000;
    public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

    /// <summary>Delay that merges a burst of storage messages into one rescan.</summary>
    public const int StorageDebounceMs = 1000;
    /// <summary>Interval of the volume poll.</summary>
    public const int VolumePollMs = 5000;

    /// <summary>Disks or volumes may have changed: rescan the storage rows.</summary>
    public static event Action? OnStorageDevicesChanged;
    /// <summary>Display adapters may have changed.</summary>
    public static event Action? OnGpuDevicesChanged;
    /// <summary>A rescan found a different disk/volume layout (partition views reload).</summary>
    public static event Action? OnStorageLayoutChanged;

    private static readonly object _lock = new();
    private static Timer? _storageTimer, _gpuTimer, _pollTimer;
    private static string? _volumeSig;

    public static void TriggerStorageChange()
    {
        lock (_lock)
        {
            _storageTimer ??= new Timer(_ => Raise(OnStorageDevicesChanged, "storage"));
            _storageTimer.Change(StorageDebounceMs, Timeout.Infinite);
        }
    }

    public static void TriggerGpuChange(int delayMs)
    {
        lock (_lock)
        {
            _gpuTimer ??= new Timer(_ => Raise(OnGpuDevicesChanged, "gpu"));
            _gpuTimer.Change(Math.Max(0, delayMs), Timeout.Infinite);
        }
    }

    public static void RaiseStorageLayoutChanged() => Raise(OnStorageLayoutChanged, "layout");

    /// <summary>Polls the volume list and asks for a storage rescan when it changes.</summary>
    public static void StartVolumePoll()
    {
        lock (_lock)
        {
            if (_pollTimer != null) return;
            _volumeSig = VolumeSignature();
            _pollTimer = new Timer(_ =>
            {
                var now = VolumeSignature();
                string? before;
                lock (_lock) { before = _volumeSig; _volumeSig = now; }
                if (before != null && now != before) TriggerStorageChange();
            }, null, VolumePollMs, VolumePollMs);
        }
    }

    public static void Stop()
    {
        lock (_lock)
        {
            _pollTimer?.Dispose(); _pollTimer = null;
            _storageTimer?.Dispose(); _storageTimer = null;
            _gpuTimer?.Dispose(); _gpuTimer = null;
            _volumeSig = null;
        }
    }

    /// <summary>
    /// "disks#volumes": the part before '#' changes only when physical disks come or go (the main
    /// window then refreshes sensors too); the part after it follows volumes, labels and sizes.
    /// </summary>
    public static string ComputeStorageSignature() => DiskSignature() + "#" + VolumeSignature();

    /// <summary>Joins the parts in a fixed order so the same hardware always gives the same text.</summary>
    public static string Join(IEnumerable<string> parts)
        => string.Join("|", (parts ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrEmpty(p)).OrderBy(p => p, StringComparer.Ordinal));

    private static string DiskSignature()
    {
        var parts = new List<string>();
        try
        {
            using var s = new ManagementObjectSearcher("SELECT DeviceID, Model, SerialNumber, Size FROM Win32_DiskDrive");
            foreach (ManagementObject mo in s.Get())
                using (mo)
                    parts.Add($"{mo["DeviceID"]}/{mo["Model"]}/{(mo["SerialNumber"] as string)?.Trim()}/{mo["Size"]}");
        }
        catch (Exception ex) { Diag.Silent("DeviceWatcher.Disks", ex); }
        return Join(parts);
    }

    private static string VolumeSignature()
    {
        var parts = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                    parts.Add(d.IsReady ? $"{d.Name}/{d.DriveFormat}/{d.TotalSize}/{d.VolumeLabel}" : d.Name + "/-");
                }
                catch (Exception) { parts.Add(d.Name + "/?"); }
            }
        }
        catch (Exception ex) { Diag.Silent("DeviceWatcher.Volumes", ex); }
        return Join(parts);
    }

    private static void Raise(Action? handlers, string what)
    {
        if (handlers == null) return;
        foreach (Action h in handlers.GetInvocationList())
        {
            try { h(); }
            catch (Exception ex) { Diag.Silent("DeviceWatcher.Raise." + what, ex); }
        }
    }
}
