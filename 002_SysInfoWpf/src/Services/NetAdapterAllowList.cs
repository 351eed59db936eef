using System.Net.NetworkInformation;

namespace SysInfoWpf.Services;

/// <summary>
/// Decides which Libre Hardware Monitor adapters to show, in the same terms the
/// Network Monitor page's picker uses, so its graph dropdown only offers what the
/// page itself would list.
///
/// LHM publishes every device its drivers enumerate, including ones that were
/// never switched on (Bluetooth PAN without a paired device, a VPN adapter with
/// its service stopped). The page lists physical network interfaces that are up,
/// so this asks the .NET enumeration the same thing and passes the ids of those
/// interfaces to the filter.
/// </summary>
public sealed class NetAdapterAllowList
{
    /// <summary>Refresh the GUID set at most this often; a network change clears it early.</summary>
    public const int RefreshMs = 60_000;

    private HashSet<string> _ids = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starting far in the past makes the first call scan. Halving long.MinValue keeps now - _at
    /// from overflowing.
    /// </summary>
    private long _at = long.MinValue / 2;
    /// <summary>
    /// Volatile because the network-change handlers set it from other threads. Starting true also
    /// forces the first scan.
    /// </summary>
    private volatile bool _dirty = true;
    private bool _hooked;

    public bool Allows(string lhmIdentifier)
    {
        long now = Environment.TickCount64;
        // Handlers are attached once, on first use. If attaching fails, only the 60 s refresh
        // applies.
        if (!_hooked)
        {
            _hooked = true;
            try
            {
                NetworkChange.NetworkAddressChanged += (s, e) => _dirty = true;
                NetworkChange.NetworkAvailabilityChanged += (s, e) => _dirty = true;
            }
            catch (Exception ex) { Diag.Silent("NetAdapterAllowList.Hook", ex); }
        }
        if (_dirty || (now - _at) >= RefreshMs)
        {
            // Cleared before the scan, so a change event that arrives during the scan causes
            // another scan on the next call.
            _dirty = false;
            _ids = Scan();
            _at = now;
        }
        return NetAdapterFilter.Allows(lhmIdentifier, _ids);
    }

    private static HashSet<string> Scan()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var n in nics)
                if (NetAdapterFilter.IsPhysicalUp(n.Name, n.Description, n.NetworkInterfaceType, n.OperationalStatus))
                    ids.Add(n.Id);
        }
        catch (Exception ex) { Diag.Silent("NetAdapterAllowList.Scan", ex); }
        return ids;
    }
}
