/*
 * Starts the service's background work: it subscribes to network address changes, starts a timer
 * that fires every five minutes, and then runs one recompute-and-save pass. It also exposes an
 * on-demand activity check. All errors are logged and swallowed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DeviceSecurity;

namespace SysInfoWpf.Services.Licensing;

public sealed partial class ShopLicenseService
{
    private async Task RunBackgroundLoopAsync()
    {
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnRetryRequested;
            refreshTimer = new Timer(OnSaveTick, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog("RelayNetworkRefreshInit", ex);
        }

        // This is a separate try so that a failure to hook the event or timer still lets the
        // initial sync run.
        try
        {
            await RecomputeAndSaveAsync(true, false).ConfigureAwait(false);
        }
        catch (Exception ex) { LicenseLog.WriteSilentLog("RelaySync", ex); }
    }

    public async Task<bool> CheckActiveAsync()
    {
        try
        {
            EnsureLoadStarted();
            try
            {
                await RefreshTask.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            await RecomputeAndSaveAsync(true, false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog("RelayActiveCheck", ex);
        }
        // The status is read from the snapshot even when the refresh failed, so a failure returns
        // whatever state was last stored.
        return GetSnapshot().Status2.IsActive;
    }
}
