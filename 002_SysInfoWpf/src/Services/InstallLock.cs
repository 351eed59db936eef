using System;
using System.Threading;

namespace SysInfoWpf.Services;

// Single-instance lock spanning the whole setup→install→launch window:
// a named system mutex, acquired before the first version-sensitive
// operation and held until disposed.
// Global\ spans user sessions.
public sealed class InstallLock : IDisposable
{
    public const string DefaultName = @"Global\QA98_InstallLock";
    private readonly Mutex _mutex;
    private int _released;

    private InstallLock(Mutex m) => _mutex = m;

    /// <summary>Blocking — bounded by <paramref name="timeout"/>.
    /// null if the timeout elapsed. For launcher paths use TryAcquire() —
    /// blocking on the main thread would hang the shell.</summary>
    public static InstallLock Acquire(TimeSpan timeout) => Take(DefaultName, timeout);

    /// <summary>Non-blocking try (timeout zero): null if another
    /// instance/setup is already running — the launcher's early-exit signal.</summary>
    public static InstallLock? TryAcquire() => Take(DefaultName, TimeSpan.Zero);

    internal static InstallLock? Take(string name, TimeSpan timeout)
    {
        Mutex? mutex;
        // A creation failure returns null, the same result as a held lock.
        try { mutex = new Mutex(initiallyOwned: false, name); }
        catch (Exception ex) { Diag.Silent("InstallLock.create", ex); return null; }

        bool held;
        try
        {
            // Negative timeouts, Timeout.InfiniteTimeSpan included, become zero, so this never
            // waits unbounded and WaitOne never sees an out-of-range value.
            held = mutex.WaitOne(timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout);
        }
        catch (AbandonedMutexException)
        {
            held = true; // prior owner crashed — we own it now
        }
        catch (Exception ex)
        {
            Diag.Silent("InstallLock.wait", ex);
            held = false;
        }

        if (held) return new InstallLock(mutex);
        // Not acquired, so drop our handle and keep no reference to the named mutex.
        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        // Release is idempotent; the mutex can only be released by its owning thread
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        // Throws ApplicationException off the acquiring thread; the handle is still disposed.
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException ex) { Diag.Silent("InstallLock.release", ex); }
        finally { _mutex.Dispose(); }
    }
}
