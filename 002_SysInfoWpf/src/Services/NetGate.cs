using System.Net.NetworkInformation;

namespace SysInfoWpf.Services;

/// <summary>
/// Gate for the background network watchers: they run only while the network
/// is up and the app is in use, as the schedule decides.
/// </summary>
public static class NetGate
{
    /// <summary>
    /// Wait, rechecking every 30 s, while the schedule says to pause (no network,
    /// or the app's windows hidden a while).
    /// </summary>
    public static async Task WaitUsableAsync(CancellationToken ct, bool essential = false)
    {
        while (NetSchedule.ShouldPause(Online(), essential, HiddenForMs()))
        {
            await Task.Delay(30_000, ct).ConfigureAwait(false);
        }
    }

    private static bool Online()
    {
        // If availability cannot be read, the app is treated as online, so the check itself never
        // holds the watchers back.
        try { return NetworkInterface.GetIsNetworkAvailable(); }
        catch (Exception) { return true; }
    }

    private static long _hiddenSinceMs = -1;

    /// <summary>Ms all of this app's windows have been hidden or minimized; 0 otherwise.</summary>
    private static long HiddenForMs()
    {
        bool hidden = false;
        try
        {
            // Window state is read on the UI thread with a 2 s timeout. No application, no
            // windows, or any failure counts as not hidden.
            hidden = System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                System.Windows.Application.Current.Windows.Count > 0 &&
                System.Linq.Enumerable.All(
                    System.Linq.Enumerable.Cast<System.Windows.Window>(System.Windows.Application.Current.Windows),
                    w => !w.IsVisible || w.WindowState == System.Windows.WindowState.Minimized),
                System.Windows.Threading.DispatcherPriority.Background,
                CancellationToken.None, TimeSpan.FromSeconds(2)) == true;
        }
        catch (Exception) { hidden = false; }
        long now = Environment.TickCount64;
        if (!hidden)
        {
            System.Threading.Interlocked.Exchange(ref _hiddenSinceMs, -1);
            return 0;
        }
        // Only the first hidden check stores its time, and later checks measure from it. The first
        // hidden call therefore returns 0.
        long prev = System.Threading.Interlocked.CompareExchange(ref _hiddenSinceMs, now, -1);
        return prev >= 0 ? now - prev : 0;
    }
}
