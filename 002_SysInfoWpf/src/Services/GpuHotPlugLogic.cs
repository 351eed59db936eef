using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>
/// Represents a candidate adapter retrieved from a DXGI enumeration.
/// </summary>
public readonly struct RawAdapterCandidate
{
    public readonly long Luid;
    public readonly uint VendorId;
    public readonly uint DeviceId;
    public readonly bool Dx12Ready;

    public RawAdapterCandidate(long luid, uint vendorId, uint deviceId, bool dx12Ready)
    {
        Luid = luid;
        VendorId = vendorId;
        DeviceId = deviceId;
        Dx12Ready = dx12Ready;
    }
}

/// <summary>
/// Result of diffing DXGI adapters against existing runtimes.
/// </summary>
public sealed class GpuDxgiDiffResult<T>
{
    public List<T> Kept { get; } = new List<T>();
    public List<RawAdapterCandidate> AddedCandidates { get; } = new List<RawAdapterCandidate>();
    public List<T> Removed { get; } = new List<T>();
    /// <summary>
    /// When this is set, Kept, Removed and AddedCandidates are all empty, so applying the result
    /// removes nothing.
    /// </summary>
    public bool IsTransientEmpty { get; set; }
    public bool HasPendingNewAdapter { get; set; }
    public bool ShouldScheduleRetry { get; set; }
    public int NextRetryCount { get; set; }
}

/// <summary>
/// Result of diffing PnP-only devices.
/// </summary>
public sealed class GpuPnpDiffResult<TRuntime, TPnp>
{
    public List<TRuntime> Kept { get; } = new List<TRuntime>();
    public List<TPnp> AddedDevices { get; } = new List<TPnp>();
    public List<TRuntime> Removed { get; } = new List<TRuntime>();
}

public static class GpuHotPlugLogic
{
    public const int DefaultMaxRetries = 3;

    /// <summary>
    /// Normalizes WMI PnP device tokens (e.g. "PCI\VEN_10DE&amp;DEV_2786&amp;...") into a stable string.
    /// </summary>
    public static string BuildDisplaySignature(IEnumerable<string> deviceTokens)
    {
        // A null input yields an empty signature, which HasSignatureChanged always reports as
        // changed.
        if (deviceTokens == null) return string.Empty;
        // Sorting, trimming, upper-casing and deduplicating make the signature independent of
        // order and case. For example, [" pci\a", "PCI\B", "PCI\A"] gives "PCI\A;PCI\B".
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var t in deviceTokens)
        {
            if (string.IsNullOrWhiteSpace(t)) continue;
            set.Add(t.Trim().ToUpperInvariant());
        }
        return string.Join(";", set);
    }

    public static bool HasSignatureChanged(string? previousSignature, string? currentSignature)
    {
        // An empty or missing signature on either side counts as changed, so an unknown state
        // forces a rescan.
        if (string.IsNullOrEmpty(previousSignature) || string.IsNullOrEmpty(currentSignature))
            return true;
        return !string.Equals(previousSignature, currentSignature, StringComparison.Ordinal);
    }

    /// <summary>
    /// Determines whether a WMI PnP enumeration scan should run, given throttle state and
    /// current display signatures.
    /// </summary>
    /// <param name="force">If true, always scan.</param>
    /// <param name="lastScanTick">Tick at which the last WMI scan started (0 = never).</param>
    /// <param name="nowTick">Current tick.</param>
    /// <param name="previousSignature">Signature recorded before WMI scan.</param>
    /// <param name="currentSignature">Display signature right now.</param>
    /// <param name="minIntervalMs">Minimum interval between polled (non-forced) scans.</param>
    /// <returns>True when WMI should be invoked.</returns>
    public static bool ShouldScanWmiPnp(
        bool force,
        long lastScanTick,
        long nowTick,
        string? previousSignature,
        string? currentSignature,
        int minIntervalMs = 5000)
    {
        if (force) return true;

        bool changed = HasSignatureChanged(previousSignature, currentSignature);
        // An unchanged signature never triggers a scan unless it is forced, however long ago the
        // last scan ran.
        if (!changed) return false;

        if (lastScanTick == 0) return true;

        // With the default 5000 ms and a last scan at 10000, a now of 14000 gives false and 15000
        // gives true.
        return nowTick - lastScanTick >= minIntervalMs;
    }

    /// <summary>
    /// Computes the diff between the current LUID-keyed adapter list and freshly enumerated
    /// DXGI hardware adapters.
    /// </summary>
    /// <param name="existingRuntimes">Current adapter runtime list from the owning service.</param>
    /// <param name="rawAdapters">Adapters returned by the latest DXGI scan (already filtered
    /// by caller to exclude Software).</param>
    /// <param name="getLuid">Projects runtime object to its LUID.</param>
    /// <param name="isPnpOnly">True when runtime is a PnP-only placeholder kept for management links.</param>
    /// <param name="currentRetryCount">How many consecutive empty-enumeration retries happened so far.</param>
    /// <param name="maxRetries">Upper bound for transient empty-enumeration retries.</param>
    public static GpuDxgiDiffResult<T> DiffDxgiAdapters<T>(
        IReadOnlyList<T> existingRuntimes,
        IReadOnlyList<RawAdapterCandidate> rawAdapters,
        Func<T, long> getLuid,
        Func<T, bool> isPnpOnly,
        int currentRetryCount,
        int maxRetries = DefaultMaxRetries)
    {
        var result = new GpuDxgiDiffResult<T>();
        var existingList = existingRuntimes ?? Array.Empty<T>();
        var rawList = rawAdapters ?? Array.Empty<RawAdapterCandidate>();

        // If DXGI returns nothing while managed runtimes still exist and contain a hardware
        // adapter, treat it as a transient pre-D3D12-ready or Display Change state.
        bool hasNonPnpRuntime = false;
        for (int i = 0; i < existingList.Count; i++)
        {
            if (!isPnpOnly(existingList[i])) { hasNonPnpRuntime = true; break; }
        }

        // An empty enumeration with only PnP-only runtimes falls through. Nothing is removed then,
        // because PnP-only runtimes are skipped below.
        if (rawList.Count == 0 && hasNonPnpRuntime)
        {
            result.IsTransientEmpty = true;
            // Retries count up to maxRetries. After that the result is still transient and removes
            // nothing, but no further retry is requested.
            if (currentRetryCount < maxRetries)
            {
                result.ShouldScheduleRetry = true;
                result.NextRetryCount = currentRetryCount + 1;
            }
            else
            {
                result.ShouldScheduleRetry = false;
                result.NextRetryCount = currentRetryCount;
            }
            return result;
        }

        var rawLuidSet = new HashSet<long>();
        bool anyPending = false;

        for (int i = 0; i < rawList.Count; i++)
        {
            var candidate = rawList[i];
            // Duplicate LUIDs in one scan are handled once; the first candidate wins.
            if (!rawLuidSet.Add(candidate.Luid)) continue;

            // A PnP-only runtime can also match here, since isPnpOnly is not checked.
            T existingMatch = default!;
            bool found = false;
            for (int j = 0; j < existingList.Count; j++)
            {
                if (getLuid(existingList[j]) == candidate.Luid)
                {
                    existingMatch = existingList[j];
                    found = true;
                    break;
                }
            }

            if (found)
            {
                result.Kept.Add(existingMatch);
            }
            else if (!candidate.Dx12Ready && currentRetryCount < maxRetries)
            {
                // Physically present but D3D12 state not yet queryable — defer without retiring.
                anyPending = true;
            }
            else
            {
                // A not-ready adapter is added once the retry count reaches maxRetries, so the
                // deferral is bounded.
                result.AddedCandidates.Add(candidate);
            }
        }

        for (int i = 0; i < existingList.Count; i++)
        {
            var runtime = existingList[i];
            if (isPnpOnly(runtime)) continue;
            // PnP-only runtimes are never removed here; DiffPnpOnly decides their fate.
            if (!rawLuidSet.Contains(getLuid(runtime))) result.Removed.Add(runtime);
        }

        result.HasPendingNewAdapter = anyPending;
        if (anyPending)
        {
            result.ShouldScheduleRetry = true;
            result.NextRetryCount = currentRetryCount + 1;
        }
        else
        {
            result.ShouldScheduleRetry = false;
            // Any pass with nothing pending resets the retry count to 0.
            result.NextRetryCount = 0;
        }

        return result;
    }

    /// <summary>
    /// Computes which PnP-only runtimes persist or retire given the latest WMI scan and the
    /// active DXGI PCI IDs.
    /// </summary>
    public static GpuPnpDiffResult<TRuntime, TPnp> DiffPnpOnly<TRuntime, TPnp>(
        IReadOnlyList<TRuntime> oldPnpRuntimes,
        IReadOnlyList<(uint VendorId, uint DeviceId)> activeDxgiPciIds,
        IReadOnlyList<TPnp> scannedPnpDevices,
        Func<TRuntime, string> getRuntimeInstanceId,
        Func<TPnp, string> getPnpInstanceId,
        Func<TPnp, (uint VendorId, uint DeviceId)> getPnpPciId)
    {
        var result = new GpuPnpDiffResult<TRuntime, TPnp>();
        var oldList = oldPnpRuntimes ?? Array.Empty<TRuntime>();

        var activeIds = activeDxgiPciIds ?? Array.Empty<(uint, uint)>();
        var scannedList = scannedPnpDevices ?? Array.Empty<TPnp>();

        // Membership uses the default equality of TRuntime.
        var matchedRuntimes = new HashSet<TRuntime>();

        for (int s = 0; s < scannedList.Count; s++)
        {
            var pnp = scannedList[s];
            var pci = getPnpPciId(pnp);

            bool isActive = false;
            for (int a = 0; a < activeIds.Count; a++)
            {
                if (activeIds[a].VendorId == pci.VendorId && activeIds[a].DeviceId == pci.DeviceId)
                {
                    isActive = true;
                    break;
                }
            }
            // A device whose vendor/device pair is active in DXGI is neither kept nor added, so an
            // old runtime for it ends in Removed. The pair match treats every device of the same
            // model as active.
            if (isActive) continue;

            // A null instance ID is compared as an empty string, and the comparison ignores case.
            var pnpInstanceId = getPnpInstanceId(pnp) ?? string.Empty;

            TRuntime matched = default!;
            bool foundOld = false;
            for (int r = 0; r < oldList.Count; r++)
            {
                var runtime = oldList[r];
                if (string.Equals(getRuntimeInstanceId(runtime), pnpInstanceId, StringComparison.OrdinalIgnoreCase))
                {
                    matched = runtime;
                    foundOld = true;
                    break;
                }
            }

            if (foundOld)
            {
                result.Kept.Add(matched);
                matchedRuntimes.Add(matched);
            }
            else
            {
                result.AddedDevices.Add(pnp);
            }
        }

        for (int r = 0; r < oldList.Count; r++)
        {
            var runtime = oldList[r];
            // Every old runtime not matched in this scan retires, including all of them when the
            // scan is empty.
            if (!matchedRuntimes.Contains(runtime)) result.Removed.Add(runtime);
        }

        return result;
    }
}
